// Stand-in for the part of SharpCompress that this project uses: the settings of a Zstandard
// Decompressor, which are only its dictionary.

namespace SharpCompress.Compressor.Zstd
{
    public class DecompressionOptions
    {
        /// <summary>
        /// dict is the Zstandard dictionary the data was compressed with, or null for none.
        /// </summary>
        public DecompressionOptions(byte[] dict)
        {
            Dictionary = dict;
        }

        public byte[] Dictionary { get; private set; }
    }
}
