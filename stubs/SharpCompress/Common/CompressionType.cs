// Stand-in for the part of SharpCompress that this project uses: how an archive entry is stored.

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
        /// Any other method.
        /// </summary>
        Unknown
    }
}
