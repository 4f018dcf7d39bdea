/*
 * Accepts a multipart upload and stores its first part with System.PutLocalFile, under the
 * filename taken from that part's Content-Disposition header. It then echoes the same bytes back
 * as text/plain with an exact Content-Length.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Quatezo.Emulator.ApiCommands {
    public class ReadLocalFileCommand : ApiCommand {
        private Regex _boundaryRE = new Regex("boundary=(.+)$", RegexOptions.Compiled);
        private Regex _filenameRE = new Regex("filename=\"([^\"]+)\"", RegexOptions.Compiled);

        public ReadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database) : base (system, database) {
        }

        public override void Dispatch(HttpServerRequest request) {
            // The whole body is read before any response is created. A stream that ends early
            // throws EndOfStreamException, and since this class is not a JsonCommand, nothing here
            // turns that exception into an error response.
            int numBytes = request.ContentLength;
            byte[] input = new byte[numBytes];
            int numRead = 0;
            using (var stream = request.GetRequestStream()) {
                while (numRead < numBytes) {
                    int got = stream.Read(input, numRead, numBytes - numRead);
                    if (got <= 0)
                        throw new EndOfStreamException();
                    numRead += got;
                }
            }

            var contentType = request.Headers["Content-Type"];
            var boundary = _boundaryRE.Match(contentType).Groups[1].Value;
            // Only the first decoded part is used: Item1 holds its headers and Item2 holds its
            // bytes.
            var parts = MultipartDecoder.Decode(input, boundary);
            var contentDisp = parts[0].Item1["Content-Disposition"];
            var fileName = _filenameRE.Match(contentDisp).Groups[1].Value;
            var fileContents = parts[0].Item2;

            // The file is stored before the response is opened, so the echo is sent only after
            // PutLocalFile has returned.
            this.System.PutLocalFile(fileName, fileContents);

            using (HttpServerResponse response = request.CreateResponse()) {
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.ContentType = "text/plain";
                response.ContentLength = fileContents.Length;
                using (var outputStream = response.OpenResponseStream()) {
                    outputStream.Write(fileContents, 0, fileContents.Length);
                }
            }
        }

    }

}
