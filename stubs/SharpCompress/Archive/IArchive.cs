// Stand-in for the part of SharpCompress that this project uses: an opened archive, listing its
// entries.

using System;
using System.Collections.Generic;

namespace SharpCompress.Archive
{
    public interface IArchive : IDisposable
    {
        IEnumerable<IArchiveEntry> Entries { get; }
    }
}
