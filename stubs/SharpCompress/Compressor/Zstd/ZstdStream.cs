// Stand-in for the part of SharpCompress that this project uses: a stream that decompresses
// Zstandard data read from another stream (or compresses data written to it), handed on to
// ZstdSharp.Port.

using System;
using System.IO;

namespace SharpCompress.Compressor.Zstd
{
    /// <summary>
    /// In Decompress mode it is read-only and reads the decompressed data of all the frames in
    /// the base stream; in Compress mode it is write-only and writes one frame to the base stream,
    /// ended when the ZstdStream is closed. Closing it closes the base stream too.
    /// </summary>
    public class ZstdStream : Stream
    {
        private Stream m_BaseStream;
        private Stream m_Zstd;
        private readonly CompressionMode m_Mode;

        public ZstdStream(Stream stream, CompressionMode mode)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            m_BaseStream = stream;
            m_Mode = mode;
            if (mode == CompressionMode.Decompress)
            {
                m_Zstd = new ZstdSharp.DecompressionStream(stream);
            }
            else
            {
                m_Zstd = new ZstdSharp.CompressionStream(stream);
            }
        }

        public override bool CanRead
        {
            get { return m_Zstd != null && m_Mode == CompressionMode.Decompress; }
        }

        public override bool CanWrite
        {
            get { return m_Zstd != null && m_Mode == CompressionMode.Compress; }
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
            CheckNotDisposed();
            if (m_Mode != CompressionMode.Decompress)
            {
                throw new NotSupportedException("A compressing ZstdStream cannot be read.");
            }
            return m_Zstd.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckNotDisposed();
            if (m_Mode != CompressionMode.Compress)
            {
                throw new NotSupportedException("A decompressing ZstdStream cannot be written.");
            }
            m_Zstd.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            CheckNotDisposed();
            if (m_Mode == CompressionMode.Compress)
            {
                m_Zstd.Flush();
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

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && m_Zstd != null)
                {
                    // Disposing a compression stream ends its frame, so it goes before the base
                    // stream.
                    m_Zstd.Dispose();
                    m_BaseStream.Dispose();
                }
            }
            finally
            {
                m_Zstd = null;
                m_BaseStream = null;
                base.Dispose(disposing);
            }
        }

        private void CheckNotDisposed()
        {
            if (m_Zstd == null)
            {
                throw new ObjectDisposedException(typeof(ZstdStream).FullName);
            }
        }
    }
}
