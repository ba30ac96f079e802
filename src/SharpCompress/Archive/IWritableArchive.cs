using System;
using System.IO;
using SharpCompress.Common;

namespace SharpCompress.Archive {
	public interface IWritableArchive : IArchive, IDisposable {
		void RemoveEntry(IArchiveEntry entry);

		/// <summary>
		/// size defaults to 0 and modified to null when omitted; closeStream says whether source
		/// gets closed.
		/// </summary>
		IArchiveEntry AddEntry(string key, Stream source, bool closeStream, long size = 0, DateTime? modified = null);

		/// <summary>
		/// Saves the archive to the given stream.
		/// </summary>
		void SaveTo(Stream stream, CompressionInfo compressionType);
	}
}
