/*
 * Serves a file held by the emulated system as an HTTP download. The name comes from the query
 * string, the bytes come from System.GetLocalFile, and the whole buffer is written in one response
 * with an exact Content-Length and an attachment Content-Disposition.
 */
using System;
using System.Net;

namespace Quatezo.Emulator.ApiCommands {
    public class DownloadLocalFileCommand : ApiCommand {

        public DownloadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database) : base (system, database) {
        }

        public override void Dispatch(HttpServerRequest request) {
            using (HttpServerResponse response = request.CreateResponse()) {
                // Without the downloadFileName parameter, "download_local_file" is used as both
                // the lookup key and the attachment filename sent back to the client.
                var fileName = request.QueryString["downloadFileName"] ?? "download_local_file";
                byte[] fileContents = System.GetLocalFile(fileName);
                // A missing file ends the request with an exception before any status or header
                // has been set on the response.
                if (fileContents == null) {
                    throw new Exception();
                }
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.ContentType = "text/plain";
                response.ContentLength = fileContents.Length;
                response.Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
                using (var outputStream = response.OpenResponseStream()) {
                    outputStream.Write(fileContents, 0, fileContents.Length);
                }
            }
        }

    }
}
