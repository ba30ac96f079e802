namespace SharpCompress.Common
{
    /// <summary>
    /// Supported archive types
    /// </summary>
    public enum ArchiveType
    {
        /// <summary>
        /// Values are implicit, Rar = 0 through GZip = 4; keep the order.
        /// </summary>
        Rar,

        Zip,

        Tar,

        SevenZip,

        GZip
    }
}
