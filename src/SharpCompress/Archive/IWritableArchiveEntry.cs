/*
 * Internal contract exposing the Stream behind a writable archive entry.
 */
using System.IO;

namespace SharpCompress.Archive {
	internal interface IWritableArchiveEntry {
		Stream Stream { get; }
	}
}
