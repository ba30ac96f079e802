// Stand-in for the part of SharpCompress that this project uses: the direction a compressing
// stream (ZstdStream) works in.

namespace SharpCompress.Compressor
{
    public enum CompressionMode
    {
        Decompress
    }
}
