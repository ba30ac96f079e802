// Stand-in for the part of SharpCompress that this project uses: the entry of an archive, as read
// by StreamingAssetsReader through IArchiveEntry.

namespace SharpCompress.Common
{
    /// <summary>
    /// One entry of an archive.
    /// </summary>
    public interface IEntry
    {
        /// <summary>
        /// The entry's size once decompressed.
        /// </summary>
        long Size { get; }

        /// <summary>
        /// The entry's size as stored in the archive.
        /// </summary>
        long CompressedSize { get; }

        /// <summary>
        /// How the entry is stored in the archive; None when it is stored as is.
        /// </summary>
        CompressionType CompressionType { get; }
    }
}
