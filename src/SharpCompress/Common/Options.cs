using System;
namespace SharpCompress.Common
{
    /// <summary>
    /// General options used when dealing with Archives.
    /// </summary>
    [Flags]
    public enum Options
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// KeepStreamsOpen
        /// </summary>
        KeepStreamsOpen = 1,

        /// <summary>
        /// LookForHeader
        /// </summary>
        LookForHeader = 2
    }
}
