/*
 * Result codes of the LZO routines: zero means success, and each failure has its own negative
 * value.
 */
namespace minilzo
{
    /// <summary>
    /// LZO的返回值
    /// </summary>
    public enum MiniLZOError
    {
        OK = 0,
        Error = -1,
        OutOfMemory = -2,
        NotCompressible = -3,
        InputOverrun = -4,
        OutputOverrun = -5,
        LookbehindOverrun = -6,
        EOFNotFound = -7,
        InputNotConsumed = -8,
        NotYetImplemented = -9,
        InvalidArgument = -10
    }
}
