/*
 * Base class for commands that answer with JSON. A subclass builds a JToken in GetResponseJson,
 * and Dispatch serializes it compactly as UTF-8 and writes it with an exact Content-Length. A null
 * result, or any exception thrown by the subclass, becomes a 500 with an empty body, and the
 * exception is traced together with the request method and path.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Quatezo.Emulator.ApiCommands {
    public abstract class JsonCommand : ApiCommand {

        public JsonCommand(EmulatedSystem system, ArmadaDatabase database)
            : base(system, database) {
        }

        /// <summary>
        /// Returning null is how a subclass rejects a request.
        /// </summary>
        protected abstract JToken GetResponseJson(HttpServerRequest request);

        public override void Dispatch(HttpServerRequest request) {
            using (HttpServerResponse response = request.CreateResponse()) {
                JToken json = null;
                try {
                    json = GetResponseJson(request);
                } catch (Exception e) {
                    Trace.TraceError("{0} {1}: {2}", request.Method, request.Path, e);
                }
                if (json == null) {
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    response.StatusDescription = "Internal Server Error";
                    // Returning inside the using block still disposes the response, so the 500 is
                    // sent without a body.
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.ContentLength = bytes.Length;
                response.ContentType = "application/json";
                using (Stream outputStream = response.OpenResponseStream()) {
                    outputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

    }


}
