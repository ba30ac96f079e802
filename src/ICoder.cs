/// <summary>
/// One method serves both directions; the bool reports whether coding succeeded.
/// </summary>
public interface ICoder
{
    /// <summary>
    /// 编解密方法
    /// </summary>
    bool Code(byte[] src, int offset, int length, out byte[] dst);
}
