// Stand-in for the part of SharpCompress that this project uses: reading a ZIP file (the Android
// OBB expansion file opened by StreamingAssetsReader). The reading is handed on to
// System.IO.Compression.ZipArchive; only the entries' compression methods, which it does not
// expose, are read here from the central directory.

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using SharpCompress.Common;

namespace SharpCompress.Archive.Zip
{
    public class ZipArchive : IArchive
    {
        private const uint EndOfCentralDirectorySignature = 0x06054b50;
        private const uint CentralDirectoryHeaderSignature = 0x02014b50;
        private const int EndOfCentralDirectorySize = 22;
        private const int MaxCommentLength = 0xFFFF;

        private FileStream m_File;
        private System.IO.Compression.ZipArchive m_Archive;
        private List<ZipArchiveEntry> m_Entries;

        private ZipArchive(FileStream file)
        {
            m_File = file;
            List<ushort> methods = ReadCompressionMethods(file);
            file.Position = 0;
            m_Archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read, true);

            var entries = m_Archive.Entries;
            if (entries.Count != methods.Count)
            {
                throw new InvalidDataException(string.Format("The central directory lists {0} entries, but {1} were read.", methods.Count, entries.Count));
            }
            m_Entries = new List<ZipArchiveEntry>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                m_Entries.Add(new ZipArchiveEntry(this, entries[i], ToCompressionType(methods[i])));
            }
        }

        /// <summary>
        /// Opens the ZIP file at filePath for reading. Encrypted archives are not supported: the
        /// caller passes a null password.
        /// </summary>
        public static ZipArchive Open(string filePath, string password)
        {
            FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                return new ZipArchive(file);
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The entries in the order of the central directory, directories included (their keys
        /// end with '/').
        /// </summary>
        public IEnumerable<ZipArchiveEntry> Entries
        {
            get
            {
                CheckNotDisposed();
                return m_Entries;
            }
        }

        public void Dispose()
        {
            if (m_Archive != null)
            {
                m_Archive.Dispose();
                m_Archive = null;
            }
            if (m_File != null)
            {
                m_File.Dispose();
                m_File = null;
            }
        }

        internal void CheckNotDisposed()
        {
            if (m_Archive == null)
            {
                throw new ObjectDisposedException(typeof(ZipArchive).FullName);
            }
        }

        private static CompressionType ToCompressionType(ushort method)
        {
            return method == 0 ? CompressionType.None : method == 8 ? CompressionType.Deflate : CompressionType.Unknown;
        }

        /// <summary>
        /// Reads the compression method of each central directory record, in order.
        /// </summary>
        private static List<ushort> ReadCompressionMethods(Stream stream)
        {
            var reader = new BinaryReader(stream);
            long eocd = FindEndOfCentralDirectory(stream);

            stream.Position = eocd + 10;
            ulong count = reader.ReadUInt16();
            stream.Position = eocd + 16;
            ulong offset = reader.ReadUInt32();

            var methods = new List<ushort>();
            stream.Position = (long)offset;
            for (ulong i = 0; i < count; i++)
            {
                if (reader.ReadUInt32() != CentralDirectoryHeaderSignature)
                {
                    throw new InvalidDataException("Bad central directory record.");
                }
                // Fixed part: 46 bytes, the method at 10, the three variable lengths at 28.
                reader.ReadBytes(6);
                methods.Add(reader.ReadUInt16());
                reader.ReadBytes(16);
                int nameLength = reader.ReadUInt16();
                int extraLength = reader.ReadUInt16();
                int commentLength = reader.ReadUInt16();
                stream.Position += 12 + nameLength + extraLength + commentLength;
            }
            return methods;
        }

        /// <summary>
        /// Returns the position of the end of central directory record, searching backwards from
        /// the end over the longest possible archive comment.
        /// </summary>
        private static long FindEndOfCentralDirectory(Stream stream)
        {
            long tailStart = Math.Max(0, stream.Length - EndOfCentralDirectorySize - MaxCommentLength);
            var tail = new byte[stream.Length - tailStart];
            stream.Position = tailStart;
            stream.ReadExactly(tail, 0, tail.Length);
            for (int i = tail.Length - EndOfCentralDirectorySize; i >= 0; i--)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(tail, i, 4)) == EndOfCentralDirectorySignature)
                {
                    return tailStart + i;
                }
            }
            throw new InvalidDataException("No end of central directory record: not a ZIP file.");
        }
    }
}
