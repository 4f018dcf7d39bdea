/*
 * Wraps a byte stream to handle HTTP text framing: ReadRequestLine and repeated ReadHeaderLine
 * calls pull CRLF-terminated ASCII lines through a private buffer. Read then returns whatever that
 * buffer still holds before touching the inner stream again. The buffer is the shared state, so
 * calls should follow protocol order: line parsing first, body bytes after. Writes pass straight
 * through, with WriteLine appending CRLF, and seeking is not supported.
 */
using System;
using System.Text;
using System.IO;

namespace Quatezo.Emulator
{
    public class HttpStream : Stream
    {
        private Stream _stream;
        /// <summary>
        /// Holds bytes read ahead of the current line; ReadLine doubles it when a line fills it.
        /// </summary>
        private byte[] _buffer = new byte[16384];
        /// <summary>
        /// Count of valid bytes, always packed at the start of _buffer.
        /// </summary>
        private int _bytesInBuffer;

        public HttpStream(Stream stream)
        {
            _stream = stream;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        /// <summary>
        /// Bytes buffered past the headers are returned first, and such a call never mixes them
        /// with fresh stream bytes. With 10 buffered and count 4, it copies 4 and shifts the other
        /// 6 down.
        /// </summary>
        public override int Read(byte[] array, int offset, int count)
        {
            if (_bytesInBuffer > 0)
            {
                if (count > _bytesInBuffer)
                    count = _bytesInBuffer;
                Array.Copy(_buffer, 0, array, offset, count);
                for (int a = count; a < _bytesInBuffer; ++a)
                    _buffer[a - count] = _buffer[a];
                _bytesInBuffer -= count;
                return count;
            }
            else
                return _stream.Read(array, offset, count);
        }

        private string ReadLine()
        {
            char[] delim = new char[] { '\r', '\n' };
            // lookPos is kept across refills so already scanned bytes are not rescanned; matchPos
            // tracks progress through the CR LF pair.
            int lookPos = 0, matchPos = 0;

            while (true)
            {
                for (; lookPos < _bytesInBuffer; ++lookPos)
                {
                    if (_buffer[lookPos] == delim[matchPos])
                    {
                        if (++matchPos == delim.Length)
                        {
                            // The returned text excludes the CR LF: for "GET\r\n", lookPos is 4
                            // and the length is 4 - 2 + 1 = 3.
                            string result = Encoding.ASCII.GetString(_buffer, 0, lookPos - delim.Length + 1);
                            for (int a = lookPos + 1; a < _bytesInBuffer; ++a)
                                _buffer[a - lookPos - 1] = _buffer[a];
                            _bytesInBuffer -= (lookPos + 1);
                            return result;
                        }
                    }
                    else
                        matchPos = 0;
                }

                if (_bytesInBuffer == _buffer.Length)
                {
                    var newBuffer = new byte[_buffer.Length * 2];
                    Array.Copy(_buffer, newBuffer, _bytesInBuffer);
                    _buffer = newBuffer;
                }
                int read = _stream.Read(_buffer, _bytesInBuffer, _buffer.Length - _bytesInBuffer);
                // A zero-byte read means the peer closed before a full line arrived.
                if (read == 0)
                    throw new EndOfStreamException();
                _bytesInBuffer += read;
            }
        }

        public bool ReadHeaderLine(out string headerName, out string value)
        {
            headerName = null;
            value = null;
            var line = ReadLine();
            // An empty line marks the end of the header block.
            if (line.Length == 0)
                return false;
            int colonPos = line.IndexOf(':');
            if (colonPos < 0)
                throw new InvalidDataException("Badly formatted header line");
            headerName = line.Substring(0, colonPos);
            // Only leading spaces of the value are trimmed; the name keeps any whitespace before
            // the colon.
            value = line.Substring(colonPos + 1).TrimStart(' ');
            return true;
        }

        /// <summary>
        /// Expects exactly three single-space-separated parts, so a double space also fails.
        /// </summary>
        public void ReadRequestLine(out string method, out string path, out string version)
        {
            var requestParts = ReadLine().Split(' ');
            if (requestParts.Length != 3)
                throw new InvalidDataException("Badly formatted HTTP request line");
            method = requestParts[0];
            path = requestParts[1];
            version = requestParts[2];
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// ASCII encoding turns characters outside ASCII into '?'.
        /// </summary>
        public void WriteLine(string text)
        {
            var buffer = Encoding.ASCII.GetBytes(text + "\r\n");
            Write(buffer, 0, buffer.Length);
        }

        public void WriteLine(string format, params object[] args)
        {
            var buffer = Encoding.ASCII.GetBytes(string.Format(format, args) + "\r\n");
            Write(buffer, 0, buffer.Length);
        }
    }
}
