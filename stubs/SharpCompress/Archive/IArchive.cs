// Stand-in for the part of SharpCompress that this project uses: an opened archive (ZipArchive),
// as IArchiveEntry.Archive gives it.

using System;

namespace SharpCompress.Archive
{
    public interface IArchive : IDisposable
    {
    }
}
