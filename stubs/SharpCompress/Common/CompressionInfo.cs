// Stand-in for the part of SharpCompress that this project uses: the compression settings that
// IWritableArchive.SaveTo takes. Nothing in the project saves an archive, so it holds none.

namespace SharpCompress.Common
{
    public class CompressionInfo
    {
    }
}
