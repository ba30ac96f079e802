using System.IO;
using SharpCompress.Common;

namespace SharpCompress.Archive {
	/// <summary>
	/// Entry of an opened archive, adding a stream, a completeness check and an owner over IEntry.
	/// </summary>
	public interface IArchiveEntry : IEntry {
		/// <summary>
		/// Opens the current entry as a stream that will decompress as it is read.
		/// Read the entire stream or use SkipEntry on EntryStream.
		/// </summary>
		Stream OpenEntryStream();

		/// <summary>
		/// The archive can find all the parts of the archive needed to extract this entry.
		/// </summary>
		bool IsComplete { get; }

		/// <summary>
		/// The archive this entry belongs to.
		/// </summary>
		IArchive Archive { get; }
	}
}
