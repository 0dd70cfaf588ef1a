/*
 * Wraps another stream and inverts every bit of each byte passing through it, so bytes written are
 * stored complemented in the inner stream and bytes read are complemented back; for example 0x0F
 * is stored as 0xF0. Seeking, length, position and flushing go straight to the inner stream, since
 * the byte count never changes.
 */
using System.IO;

namespace AntiDebugging
{
    internal class ComplementStream : Stream
    {
        private Stream innerStream;

        internal ComplementStream(Stream innerStream)
        {
            this.innerStream = innerStream;
        }

        public override bool CanRead { get { return innerStream.CanRead; } }

        public override bool CanSeek { get { return innerStream.CanSeek; } }

        public override bool CanWrite { get { return innerStream.CanWrite; } }

        public override void Flush()
        {
            innerStream.Flush();
        }

        public override long Length { get { return innerStream.Length; } }

        public override long Position
        {
            get
            {
                return innerStream.Position;
            }
            set
            {
                innerStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = innerStream.Read(buffer, offset, count);
            for (int i = 0; i < bytesRead; i++)
            {
                // Only the bytesRead bytes actually filled are inverted; a return of zero at end
                // of stream leaves the buffer untouched.
                buffer[offset + i] = (byte)~buffer[offset + i];
            }
            return bytesRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return innerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            innerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A separate buffer is used so the caller's array is not altered by the inversion.
            var inverted = new byte[count];
            for (int i = 0; i < count; i++)
            {
                inverted[i] = (byte)~buffer[offset + i];
            }
            innerStream.Write(inverted, 0, count);
        }
    }
}
