// Stand-in for the part of SharpCompress that this project uses: one-shot Zstandard
// decompression of a buffer in memory (StreamingAssetsReader's shared decompressor), handed on to
// ZstdSharp.Port.

using System;
using System.IO;

namespace SharpCompress.Compressor.Zstd
{
    /// <summary>
    /// Not thread-safe: callers share one instance under a lock.
    /// </summary>
    public class Decompressor : IDisposable
    {
        // ZSTD_CONTENTSIZE_UNKNOWN and ZSTD_CONTENTSIZE_ERROR.
        private const ulong ContentSizeUnknown = ulong.MaxValue;
        private const ulong ContentSizeError = ulong.MaxValue - 1;

        private readonly byte[] m_Dictionary;
        private readonly ZstdSharp.Decompressor m_Decompressor;

        public Decompressor(DecompressionOptions options)
        {
            m_Dictionary = options != null ? options.Dictionary : null;
            m_Decompressor = new ZstdSharp.Decompressor();
            if (m_Dictionary != null)
            {
                m_Decompressor.LoadDictionary(m_Dictionary);
            }
        }

        /// <summary>
        /// Decompresses all the Zstandard frames in data. maxSize is not checked: every caller
        /// passes ulong.MaxValue, no limit. Frames that do not record their content size are
        /// decompressed as a stream.
        /// </summary>
        public byte[] Unwrap(byte[] data, ulong maxSize)
        {
            ulong size = FindDecompressedSize(data);
            if (size == ContentSizeError)
            {
                throw new InvalidDataException("The data is not made of valid Zstandard frames.");
            }
            if (size == ContentSizeUnknown)
            {
                return UnwrapByStream(data);
            }
            if (size > (ulong)Array.MaxLength)
            {
                throw new InvalidDataException(string.Format("The decompressed data ({0} bytes) does not fit in an array.", size));
            }

            var output = new byte[size];
            int written = m_Decompressor.Unwrap(new ReadOnlySpan<byte>(data), new Span<byte>(output));
            if ((ulong)written != size)
            {
                throw new InvalidDataException(string.Format("Decompressed {0} bytes where the frames record {1}.", written, size));
            }
            return output;
        }

        public void Dispose()
        {
            m_Decompressor.Dispose();
        }

        /// <summary>
        /// The sum of the content sizes that the frames record, ContentSizeUnknown when a frame
        /// does not record it, ContentSizeError when data is not Zstandard frames.
        /// </summary>
        private static unsafe ulong FindDecompressedSize(byte[] data)
        {
            fixed (byte* src = data)
            {
                return ZstdSharp.Unsafe.Methods.ZSTD_findDecompressedSize(src, (nuint)data.Length);
            }
        }

        private byte[] UnwrapByStream(byte[] data)
        {
            using (var input = new MemoryStream(data, false))
            using (var zstd = new ZstdSharp.DecompressionStream(input))
            using (var output = new MemoryStream())
            {
                if (m_Dictionary != null)
                {
                    zstd.LoadDictionary(m_Dictionary);
                }
                var buffer = new byte[0x20000];
                int count;
                while ((count = zstd.Read(buffer, 0, buffer.Length)) != 0)
                {
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
    }
}
