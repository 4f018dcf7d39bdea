/*
 * Tests the server end to end over loopback through an EmulatorHost. Each simple route answers
 * with its command's JSON, and an unknown path gives 404. A malformed request drops its
 * connection, and HTTPS serves on its own port. Both event streams deliver device events, and
 * devices of one type fill in their own names and serials.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    public class ApiRouteTests
    {
        [Theory]
        [InlineData("/api/session", "session_key")]
        [InlineData("/api/status", "storage")]
        [InlineData("/api/version", "setup_version")]
        [InlineData("/api/system/get_datetime", "yday")]
        [InlineData("/api/system/acknowledge_notify", "result")]
        public async Task EachRouteAnswersFromItsCommand(String path, String property)
        {
            using (var host = new EmulatorHost())
            {
                var response = host.Send("GET", path);

                Assert.Equal(HttpStatusCode.OK, response.Item1);
                Assert.NotNull(JObject.Parse(response.Item2).Property(property));
                // The same path is fetched again through HttpClient, so a request formed by a
                // standard client is answered too, not only the host's hand-built one.
                using (var client = new System.Net.Http.HttpClient())
                    Assert.NotNull(JObject.Parse(await client.GetStringAsync("http://127.0.0.1:" + host.Server.HttpPort + path)).Property(property));
            }
        }

        [Fact]
        public void AnUnknownPathIsNotFound()
        {
            using (var host = new EmulatorHost())
                Assert.Equal(HttpStatusCode.NotFound, host.Send("GET", "/api/nothing").Item1);
        }

        [Fact]
        public void ABadlyFormedRequestClosesItsConnection()
        {
            using (var host = new EmulatorHost())
            using (var client = new TcpClient(IPAddress.Loopback.ToString(), host.Server.HttpPort.Value) { ReceiveTimeout = 5000 })
            {
                var request = Encoding.ASCII.GetBytes("hello\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);

                // -1 means the server closed the connection. Had it stayed open, the five-second
                // receive timeout would throw instead and fail the test.
                Assert.Equal(-1, client.GetStream().ReadByte());
            }
        }

        [Fact]
        public void HttpsServesOnItsPort()
        {
            using (var host = new EmulatorHost())
            using (var client = new TcpClient(IPAddress.Loopback.ToString(), host.Server.HttpsPort.Value))
            using (var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                // The handshake succeeds whatever certificate the server presents, since the
                // validation callback always returns true.
                ssl.AuthenticateAsClient("cx23r-eeeeee");
                var writer = new StreamWriter(ssl);
                writer.Write("GET /api/version HTTP/1.1\r\nHost: cx23r-eeeeee\r\n\r\n");
                writer.Flush();

                Assert.Equal("HTTP/1.1 200 OK", new StreamReader(ssl).ReadLine());
            }
        }

        [Fact]
        public void TheCometStreamGivesTheAddEventOfAnAddedDevice()
        {
            using (var host = new EmulatorHost())
            {
                bool added = false;
                // Returning true ends ReadStream. If no line ever matches, it throws
                // TimeoutException after ten seconds.
                host.ReadStream("/api/comet", line =>
                {
                    // A live event comes only once the stream listens to the system.
                    if (!added && line.StartsWith("data: [[\"#device_live\""))
                    {
                        host.System.AddDevice(new EmulatedDevice("MX840", "mx840-000007", 7));
                        // The flag keeps later live events from adding the same device again.
                        added = true;
                    }
                    return line.StartsWith("data: [[\"#device_add\"") && line.Contains("\"name\":\"mx840-000007\",\"serial\":7");
                });
            }
        }

        [Fact]
        public void TheIframeStreamWrapsEachEventInAScript()
        {
            // Passes once a line starts with the C( wrapper around a device add event and contains
            // cx23r-eeeeee.
            using (var host = new EmulatorHost())
                host.ReadStream("/api/comet_iframe", line => line.StartsWith("C([[\"#device_add\"") && line.Contains("cx23r-eeeeee"));
        }

        [Fact]
        public void TwoDevicesOfOneTypeSendTheirOwnEvents()
        {
            var first = new EmulatedDevice("MX471", "mx471-000001", 1);
            var second = new EmulatedDevice("MX471", "mx471-000002", 2);

            // NotEqual compares the two sequences element by element. They differ because each
            // line carries its own device's name and serial.
            Assert.NotEqual(first.GetLiveEvents(), second.GetLiveEvents());
            // Single also asserts that the type has exactly one remove event line.
            Assert.Contains("\"name\":\"mx471-000002\",\"serial\":2", Assert.Single(second.GetRemoveEvents()));
        }
    }
}
