// Stand-in for the part of SharpCompress that this project uses: writing an archive entry's
// decompressed data to a stream (IArchiveEntry.WriteTo, called by StreamingAssetsReader).

using System.IO;

namespace SharpCompress.Archive
{
    public static class ArchiveEntryExtensions
    {
        /// <summary>
        /// Writes the entry's decompressed data to stream, from the stream's current position.
        /// </summary>
        public static void WriteTo(this IArchiveEntry entry, Stream stream)
        {
            using (Stream source = entry.OpenEntryStream())
            {
                source.CopyTo(stream);
            }
        }
    }
}
