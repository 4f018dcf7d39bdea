using System;
using System.IO;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Reads at most a given number of bytes from the inner stream, such as the body of one request
    /// on a connection that goes on serving requests. Disposing it leaves the inner stream open.
    /// </summary>
    public class LimitedStream : Stream
    {
        private Stream _stream;
        /// <summary>
        /// This is the number of bytes still allowed. Once it reaches zero, Read returns 0 as at
        /// the end of the stream.
        /// </summary>
        private int _remaining;

        public LimitedStream(Stream stream, int length)
        {
            _stream = stream;
            _remaining = length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }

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

        /// <summary>
        /// Nothing is buffered or written, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_remaining <= 0)
                return 0;

            // The inner stream is never asked for more than remains, so bytes past the limit stay
            // unread for whoever reads next. For example, with 10 remaining and count 4096, at
            // most 10 bytes are read.
            int read = _stream.Read(buffer, offset, Math.Min(count, _remaining));
            _remaining -= read;
            return read;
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
            throw new NotSupportedException();
        }
    }
}
