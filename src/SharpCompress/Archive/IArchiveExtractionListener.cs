/*
 * Internal listener extending extraction events with entry loading and per-entry begin and end
 * notifications.
 */
using SharpCompress.Common;

namespace SharpCompress.Archive {
	internal interface IArchiveExtractionListener : IExtractionListener {
		void EnsureEntriesLoaded();
		void FireEntryExtractionBegin(IArchiveEntry entry);
		void FireEntryExtractionEnd(IArchiveEntry entry);
	}
}
