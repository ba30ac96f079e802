using System;
namespace SharpCompress.Common
{
    /// <summary>
    /// Extraction Options
    /// </summary>
    [Flags]
    public enum ExtractOptions
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Overwrite
        /// </summary>
        Overwrite = 1,
        /// <summary>
        /// ExtractFullPath
        /// </summary>
        ExtractFullPath = 2,
        /// <summary>
        /// PreserveFileTime
        /// </summary>
        PreserveFileTime = 4,
        /// <summary>
        /// PreserveAttributes
        /// </summary>
        PreserveAttributes = 8,
    }
}
