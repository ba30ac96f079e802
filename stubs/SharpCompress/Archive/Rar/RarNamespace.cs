// Stand-in for the part of SharpCompress that this project uses: the namespace
// SharpCompress.Archive.Rar is imported by StreamingAssetsReader and StreamingDecompressor, and
// nothing in it is called. This empty type only makes the namespace exist.

namespace SharpCompress.Archive.Rar
{
    internal static class RarNamespace
    {
    }
}
