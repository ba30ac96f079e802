// Stand-in for the part of SharpCompress that this project uses: the kinds of compression an
// archive entry can be stored with (here, those that ZIP compression methods map to).

namespace SharpCompress.Common
{
    public enum CompressionType
    {
        /// <summary>
        /// Stored as is (ZIP method 0).
        /// </summary>
        None,

        /// <summary>
        /// ZIP method 8.
        /// </summary>
        Deflate,

        /// <summary>
        /// ZIP method 9.
        /// </summary>
        Deflate64,

        /// <summary>
        /// ZIP method 12.
        /// </summary>
        BZip2,

        /// <summary>
        /// ZIP method 14.
        /// </summary>
        LZMA,

        /// <summary>
        /// ZIP method 93.
        /// </summary>
        ZStandard,

        /// <summary>
        /// ZIP method 95.
        /// </summary>
        Xz,

        /// <summary>
        /// ZIP method 98.
        /// </summary>
        PPMd,

        /// <summary>
        /// Any other method, WinZip AES encryption (method 99) included.
        /// </summary>
        Unknown
    }
}
