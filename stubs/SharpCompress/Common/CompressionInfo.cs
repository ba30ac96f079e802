// Stand-in for the part of SharpCompress that this project uses: the compression settings that
// IWritableArchive.SaveTo takes. Nothing in the project saves an archive, so it only names the
// kind of compression.

namespace SharpCompress.Common
{
    public class CompressionInfo
    {
        public CompressionType Type { get; set; }
    }
}
