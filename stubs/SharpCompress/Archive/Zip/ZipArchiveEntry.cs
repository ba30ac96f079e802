// Stand-in for the part of SharpCompress that this project uses: an entry of a ZIP file opened
// with ZipArchive.Open, read through System.IO.Compression.

using System.IO;
using SharpCompress.Common;

namespace SharpCompress.Archive.Zip
{
    public class ZipArchiveEntry : IArchiveEntry
    {
        private readonly ZipArchive m_Archive;
        private readonly System.IO.Compression.ZipArchiveEntry m_Entry;
        private readonly CompressionType m_CompressionType;

        internal ZipArchiveEntry(ZipArchive archive, System.IO.Compression.ZipArchiveEntry entry, CompressionType compressionType)
        {
            m_Archive = archive;
            m_Entry = entry;
            m_CompressionType = compressionType;
        }

        /// <summary>
        /// The entry's full path in the archive, as written there.
        /// </summary>
        public string Key
        {
            get { return m_Entry.FullName; }
        }

        public long Size
        {
            get { return m_Entry.Length; }
        }

        public long CompressedSize
        {
            get { return m_Entry.CompressedLength; }
        }

        public CompressionType CompressionType
        {
            get { return m_CompressionType; }
        }

        /// <summary>
        /// Always true: a ZIP file opened from one path holds all of its entries' data.
        /// </summary>
        public bool IsComplete
        {
            get { return true; }
        }

        public IArchive Archive
        {
            get { return m_Archive; }
        }

        /// <summary>
        /// A read-only stream of the entry's decompressed data.
        /// </summary>
        public Stream OpenEntryStream()
        {
            m_Archive.CheckNotDisposed();
            return m_Entry.Open();
        }
    }
}
