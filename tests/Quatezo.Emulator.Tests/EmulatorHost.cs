/*
 * Starts a full emulator for one test: the system, a temporary database file, and a web server on
 * two free loopback ports, wired to an ApiDispatcher. It then waits until both ports accept
 * connections. Tests talk to it over raw TCP. Send writes one request and parses the status,
 * headers and body, whether sized by Content-Length or chunked. ReadStream reads an open event
 * stream line by line. Dispose disposes the server's container before the system and database,
 * then deletes the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quatezo.Emulator.Tests
{
    /// <summary>
    /// The program's parts joined as MainForm joins them, with the server on free loopback ports
    /// and the database in a temporary file.
    /// </summary>
    public sealed class EmulatorHost : IDisposable
    {
        private readonly Container _container = new Container();
        private readonly String _databaseFile = Path.GetTempFileName();

        public EmulatorHost()
        {
            // The program makes these on its UI thread, with a context of its own and the default task scheduler.
            Task.Run(() =>
            {
                // Whatever reads SynchronizationContext.Current during this setup sees this
                // context. It is cleared at the end, so the pool thread is handed back without it.
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                System = new EmulatedSystem();
                Database = new ArmadaDatabase(_databaseFile);
                Server = new WebServerComponent(_container);
                Server.HttpPort = FreePort();
                Server.HttpsPort = FreePort();
                Server.Dispatcher = new ApiDispatcher(System, Database).Dispatch;
                Server.Start();
                SynchronizationContext.SetSynchronizationContext(null);
            }).Wait();
            // Each port is probed until it accepts a connection, so no test sends a request before
            // its listener is ready.
            WaitUntilListening(Server.HttpPort.Value);
            WaitUntilListening(Server.HttpsPort.Value);
        }

        public EmulatedSystem System { get; private set; }
        public ArmadaDatabase Database { get; private set; }
        public WebServerComponent Server { get; private set; }

        /// <summary>Sends one request on a connection of its own and reads the response, chunked or not.</summary>
        public Tuple<HttpStatusCode, String> Send(String method, String path, String body = "", String contentType = "application/json")
        {
            using (var client = new TcpClient(IPAddress.Loopback.ToString(), Server.HttpPort.Value) { ReceiveTimeout = 10000 })
            {
                var stream = client.GetStream();
                WriteRequest(stream, method, path, body, contentType);
                // The status line "HTTP/1.1 200 OK" splits on spaces, and part 1, "200", is the
                // code.
                var status = (HttpStatusCode)Int32.Parse(ReadLine(stream).Split(' ')[1]);
                bool chunked = false;
                int length = 0;
                // Headers run until the first empty line. Names are matched case-sensitively, so a
                // header that differs in case is not seen.
                for (String header; (header = ReadLine(stream)).Length > 0; )
                {
                    chunked |= header == "Transfer-Encoding: chunked";
                    // 16 is the length of "Content-Length: ".
                    if (header.StartsWith("Content-Length: "))
                        length = Int32.Parse(header.Substring(16));
                }

                var content = new MemoryStream();
                // With neither header, length stays 0 and the body is read as empty.
                if (!chunked)
                    Copy(stream, content, length);
                else
                {
                    // Each chunk starts with its size in hex: "1A" means 26 bytes follow, then a
                    // CRLF. A size of 0 ends the body, and one more line after it is read below.
                    while ((length = Convert.ToInt32(ReadLine(stream), 16)) > 0)
                    {
                        Copy(stream, content, length);
                        ReadLine(stream);
                    }
                    ReadLine(stream);
                }
                return Tuple.Create(status, Encoding.UTF8.GetString(content.ToArray()));
            }
        }

        /// <summary>Posts one file as a browser's form does.</summary>
        public Tuple<HttpStatusCode, String> PostFile(String path, String fileName, String fileText)
        {
            var body = "--BB\r\nContent-Disposition: form-data; name=\"f\"; filename=\"" + fileName + "\"\r\n\r\n" + fileText + "\r\n--BB--\r\n";
            return Send("POST", path, body, "multipart/form-data; boundary=BB");
        }

        /// <summary>Reads the lines of the event stream at the path until isLast says so of one, or fails after ten seconds.</summary>
        public void ReadStream(String path, Func<String, bool> isLast)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            using (var client = new TcpClient(IPAddress.Loopback.ToString(), Server.HttpPort.Value) { ReceiveTimeout = 10000 })
            {
                var stream = client.GetStream();
                WriteRequest(stream, "GET", path, "", "text/plain");
                while (DateTime.UtcNow < deadline)
                {
                    // The deadline is checked only between lines. A single read that waits longer
                    // is ended by the ten-second receive timeout, which throws IOException.
                    if (isLast(ReadLine(stream)))
                        return;
                }
            }
            throw new TimeoutException("The stream at " + path + " gave no line looked for");
        }

        private static void WriteRequest(Stream stream, String method, String path, String body, String contentType)
        {
            var content = Encoding.UTF8.GetBytes(body);
            // Content-Length is always sent, 0 included, so every request states its body length.
            var head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: cx23r-eeeeee\r\nContent-Type: " + contentType + "\r\nContent-Length: " + content.Length + "\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        private static String ReadLine(Stream stream)
        {
            var line = new MemoryStream();
            // Reads byte by byte up to LF and drops every CR, so a line ends the same way with
            // CRLF or a bare LF. The end of the stream before an LF throws.
            for (int b; (b = stream.ReadByte()) != '\n'; )
            {
                if (b < 0)
                    throw new EndOfStreamException();
                if (b != '\r')
                    line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        private static void Copy(Stream from, Stream to, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked for, so this loops until count bytes have
            // arrived. A return of 0 means the peer closed early.
            for (int read = 0, got; read < count; read += got)
            {
                got = from.Read(buffer, read, count - read);
                if (got == 0)
                    throw new EndOfStreamException();
            }
            to.Write(buffer, 0, count);
        }

        public void Dispose()
        {
            // The server's container goes first, before the system and database that its
            // dispatcher uses.
            _container.Dispose();
            System.Dispose();
            Database.Dispose();
            File.Delete(_databaseFile);
        }

        private static UInt16 FreePort()
        {
            // Port 0 asks the OS for any free port. The listener is stopped at once so that the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (UInt16)port;
        }

        private static void WaitUntilListening(int port)
        {
            for (int attempt = 0; ; ++attempt)
            {
                try
                {
                    using (var client = new TcpClient())
                        client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    // Gives up after 101 failed attempts 50 ms apart, about five seconds, and
                    // rethrows the last SocketException.
                    if (attempt == 100)
                        throw;
                    Thread.Sleep(50);
                }
            }
        }
    }
}
