/*
 * Parses an HTTP request head from an HttpStream. ReadFrom reads the request line, splits off and
 * parses the query string, reads header lines until ReadHeaderLine returns false, and then derives
 * the content length and type from the headers. The body stays unread on the stream:
 * GetRequestStream wraps it in a LimitedStream bounded by ContentLength, and CreateResponse writes
 * the reply back to the same stream.
 */
using System;
using System.IO;

namespace Quatezo.Emulator
{
    public class HttpServerRequest
    {
        private HttpStream _stream;

        private HttpServerRequest(HttpStream stream)
        {
            _stream = stream;
            this.Headers = new HttpHeaders();
        }

        public HttpServerResponse CreateResponse()
        {
            return new HttpServerResponse(_stream);
        }

        public Stream GetRequestStream()
        {
            // Reads from the shared stream, so the body must be consumed before another request is
            // read from it.
            return new LimitedStream(this._stream, ContentLength);
        }

        public static HttpServerRequest ReadFrom(HttpStream stream)
        {
            HttpServerRequest r = new HttpServerRequest(stream);

            // Read status line.
            String method;
            String path;
            String httpVersion;
            stream.ReadRequestLine(out method, out path, out httpVersion);
            string queryString;
            QueryString.Split(ref path, out queryString);
            r.Method = method;
            r.Path = path;
            r.QueryString = Quatezo.Emulator.QueryString.Parse(queryString);

            // Read headers.
            while (true)
            {
                String headerName;
                String headerValue;
                if (!stream.ReadHeaderLine(out headerName, out headerValue))
                    break;
                // A header that appears more than once keeps only its last value.
                r.Headers[headerName] = headerValue;
            }

            // A missing Content-Length means no body, giving 0. A non-numeric value, or one too
            // large for Int32, makes Int32.Parse throw, and ReadFrom fails.
            r.ContentLength = Int32.Parse(r.Headers["Content-Length"] ?? "0");
            r.ContentType = r.Headers["Content-Type"];

            return r;
        }

        public int ContentLength { get; private set; }
        public String ContentType { get; private set; }
        public HttpHeaders Headers { get; private set; }
        public String Method { get; private set; }
        public String Path { get; private set; }
        public QueryString QueryString { get; private set; }
    }
}
