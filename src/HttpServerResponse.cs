/*
 * Writes an HTTP/1.1 status line and headers to the stream, either as a fixed-length response or
 * as the head of a chunked body. Until the caller changes them, the status is 500 Internal Server
 * Error. SendResponse writes the head directly, and OpenResponseStream sends it with chunked
 * encoding; Dispose sends it if neither has happened.
 */
using Quatezo.Common.Utilities.Networking;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Quatezo.Emulator
{
    public class HttpServerResponse : IDisposable
    {
        private HttpStream _stream;
        private Boolean _sent = false;
        private Boolean _chunked = false;

        internal HttpServerResponse(HttpStream stream)
        {
            _stream = stream;
            this.Headers = new HttpHeaders();
            this.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            this.StatusDescription = "Internal Server Error";
        }

        public void Dispose()
        {
            if (!_sent)
                SendResponse();
        }

        public Stream OpenResponseStream()
        {
            if (!_sent)
            {
                _chunked = true;
                SendResponse();
            }

            // Once the head has gone out, no headers are written here, but a new chunked stream
            // over the same HttpStream is still returned.
            return new ChunkedTransferEncodedStream(_stream, true);
        }

        public void SendResponse()
        {
            // The head can be written only once; a second call throws.
            if (_sent)
                throw new InvalidOperationException("The response has already been sent");

            // A body written to the response stream goes out chunked, so its length is not sent
            if (ContentLength >= 0 && !_chunked)
                Headers["Content-Length"] = ContentLength.ToString();

            if (_chunked)
            {
                // ContentType is written from the property only for chunked responses; otherwise
                // it must be set in Headers directly.
                Headers["Content-Type"] = ContentType;
                Headers["Transfer-Encoding"] = "chunked";
            }

            _stream.WriteLine("HTTP/1.1 {0} {1}", (int)StatusCode, StatusDescription);
            foreach (var header in Headers)
                _stream.WriteLine("{0}: {1}", header.Key, header.Value);
            // The blank line ends the head, and anything written afterwards is body.
            _stream.WriteLine("");

            _sent = true;
        }

        public long ContentLength { get; set; }
        public String ContentType { get; set; }
        public HttpHeaders Headers { get; private set; }
        public HttpStatusCode StatusCode { get; set; }
        public String StatusDescription { get; set; }
    }
}
