/*
 * Tests the local file routes through an EmulatorHost. A file that is uploaded or posted in a form
 * comes back byte for byte on download. A missing file gives 500, and the multipart decoder
 * returns each part's body.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    public class LocalFileTests
    {
        [Fact]
        public void AnUploadedFileIsDownloaded()
        {
            using (var host = new EmulatorHost())
            {
                Assert.Equal("{\"result\":true}", host.Send("POST", "/api/upload_local_file?uploadFileName=notes.txt", "one\r\ntwo", "text/plain").Item2);

                var download = host.Send("GET", "/api/download_local_file?downloadFileName=notes.txt");

                Assert.Equal(Tuple.Create(HttpStatusCode.OK, "one\r\ntwo"), download);

                using (var client = new TcpClient(IPAddress.Loopback.ToString(), host.Server.HttpPort.Value))
                {
                    // Written by hand with a lower-case content-length header and no Host or
                    // Content-Type, so the upload must be read however the header is cased.
                    var request = Encoding.ASCII.GetBytes("POST /api/upload_local_file?uploadFileName=lower.txt HTTP/1.1\r\ncontent-length: 5\r\n\r\nthree");
                    client.GetStream().Write(request, 0, request.Length);
                    // Reading one byte waits for the server's answer, so the upload has finished
                    // before the download below.
                    client.GetStream().ReadByte();
                }
                Assert.Equal("three", host.Send("GET", "/api/download_local_file?downloadFileName=lower.txt").Item2);
            }
        }

        [Fact]
        public void AMissingFileIsAServerError()
        {
            using (var host = new EmulatorHost())
                Assert.Equal(HttpStatusCode.InternalServerError, host.Send("GET", "/api/download_local_file?downloadFileName=none.txt").Item1);
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("line 1\r\nline 2\r\n")]
        public void AReadFileIsKeptAndEchoedWhole(String text)
        {
            using (var host = new EmulatorHost())
            {
                // The CRLF before the closing boundary belongs to the form, so text that ends in
                // its own CRLF must come back with that CRLF intact.
                Assert.Equal(text, host.PostFile("/api/read_local_file", "a.txt", text).Item2);
                Assert.Equal(text, host.Send("GET", "/api/download_local_file?downloadFileName=a.txt").Item2);
            }
        }

        [Fact]
        public void EveryPartOfAPostedFormIsDecoded()
        {
            var body = "--BB\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\none\r\n--BB\r\nContent-Disposition: form-data; name=\"b\"\r\n\r\ntwo\r\n--BB--\r\n";

            var parts = MultipartDecoder.Decode(Encoding.ASCII.GetBytes(body), "BB");

            // Each part's bytes leave out the CRLF that comes before the next boundary.
            Assert.Equal(new[] { "one", "two" }, parts.Select(part => Encoding.ASCII.GetString(part.Item2)));
        }
    }
}
