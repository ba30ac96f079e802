/// <summary>
/// Fisrt Driver playerPref keys
/// </summary>
public static class FirstPlayerPrefKeys
{
    /// <summary>
    /// 当前游戏版本
    /// </summary>
    public const string GameVersion = "DRIVER_GameVersion";
    /// <summary>
    /// 原始分包游戏版本
    /// </summary>
    public const string OriginalGameVersion = "DRIVER_OriginalGameVersion";
    /// <summary>
    /// 分包识别，用于区分代码分包和资源分包
    /// </summary>
    public const string GamePackageFlag = "DRIVER_GamePackageFlag";
    /// <summary>
    /// 主包是否完整，主要用于再次启动时检测主包是否完整
    /// </summary>
    public const string IsPackageComplete = "DRIVER_IsPackageComplete";
    /// <summary>
    /// 执行过切换服操作，如果为true，则需要强制整包下载
    /// </summary>
    public const string IsActiveUpdate = "DRIVER_IsActiveUpdate";
    /// <summary>
    /// 是否已经执行了整包下载
    /// </summary>
    public const string IsForceUpdate = "DRIVER_IsForceUpdate";
    /// <summary>
    /// 额外支持的语言类型
    /// </summary>
    public const string AdditionSupportedLanguages = "DRIVER_AdditionSupportedLanguages";
}
