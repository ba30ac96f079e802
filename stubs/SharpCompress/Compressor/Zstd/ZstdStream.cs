// Stand-in for the part of SharpCompress that this project uses: a stream that decompresses
// Zstandard data read from another stream, handed on to ZstdSharp.Port.

using System;
using System.IO;

namespace SharpCompress.Compressor.Zstd
{
    /// <summary>
    /// Read-only: reads the decompressed data of all the frames in the base stream (the project
    /// only decompresses). Closing it closes the base stream too.
    /// </summary>
    public class ZstdStream : Stream
    {
        private readonly ZstdSharp.DecompressionStream m_Zstd;

        public ZstdStream(Stream stream, CompressionMode mode)
        {
            m_Zstd = new ZstdSharp.DecompressionStream(stream, leaveOpen: false);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_Zstd.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Zstd.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
