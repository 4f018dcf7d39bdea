/*
 * Wraps a stream so that each write goes out as one HTTP/1.1 chunk: a hex length line, the bytes,
 * then a CRLF. Nothing is buffered, so each write reaches the inner stream at once, which suits a
 * body sent while it is still being made. Disposing writes the zero-length last chunk and flushes.
 * It then disposes the inner stream unless leaveOpen was given. The stream can only be written,
 * not read or sought.
 */
using System;
using System.IO;
using System.Text;

namespace Quatezo.Common.Utilities.Networking
{
    /// <summary>
    /// Writes what it is given to the inner stream in the HTTP/1.1 chunked transfer coding.
    /// Disposing it writes the last chunk.
    /// </summary>
    public class ChunkedTransferEncodedStream : Stream
    {
        private Stream _stream;
        private bool _leaveOpen;
        private bool _closed;

        public ChunkedTransferEncodedStream(Stream stream, bool leaveOpen)
        {
            _stream = stream;
            _leaveOpen = leaveOpen;
        }

        public override bool CanRead { get { return false; } }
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

        protected override void Dispose(bool disposing)
        {
            // _closed keeps a second Dispose from writing the last chunk twice.
            if (disposing && !_closed)
            {
                _closed = true;
                WriteAscii("0\r\n\r\n");
                // Flushed so the last chunk is pushed on even when the inner stream is left open.
                _stream.Flush();
                if (!_leaveOpen)
                    _stream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return; // an empty chunk would end the body

            // The length is upper-case hex with no padding: a 26-byte write sends "1A\r\n", then
            // the 26 bytes, then "\r\n".
            WriteAscii(count.ToString("X") + "\r\n");
            _stream.Write(buffer, offset, count);
            WriteAscii("\r\n");
        }

        private void WriteAscii(String text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
        }
    }
}
