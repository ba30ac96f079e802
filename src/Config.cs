/*
 * Reads the build settings once, from the JSON text asset "Config" under Resources, and exposes
 * them as public static fields. A private serializable mirror class receives the parsed JSON; the
 * static constructor then copies each of its fields into the matching static field. Other code
 * reads these fields, and tests may overwrite them after the constructor has run.
 */
using System;
using UnityEngine;

/// <summary>
/// 构建配置，从Resources/Config读取；测试可以直接修改这些值
/// </summary>
public static class Config
{
    [Serializable]
    class Settings
    {
        public bool IsExternalRelease;
        public float MemLimit;
        public string Language;
        public bool EnableCDNUpdate;
        public float HotupdateTipsThreshold;
        public string ServerListURL;
        public string[] SupportedLanguages;
    }

    /// <summary>
    /// 是否外网发布版本
    /// </summary>
    public static bool IsExternalRelease;
    /// <summary>
    /// 最低内存要求（GB）
    /// </summary>
    public static float MemLimit;
    /// <summary>
    /// 参考语言，SystemLanguage的名字
    /// </summary>
    public static string Language;
    /// <summary>
    /// 是否执行CDN热更新
    /// </summary>
    public static bool EnableCDNUpdate;
    /// <summary>
    /// 更新大小超过该值（MB）时提示玩家
    /// </summary>
    public static float HotupdateTipsThreshold;
    /// <summary>
    /// 服务器列表所在的URL目录
    /// </summary>
    public static string ServerListURL;
    /// <summary>
    /// 支持的语言，SystemLanguage的名字
    /// </summary>
    public static string[] SupportedLanguages;

    static Config()
    {
        // The static constructor runs before the first access to any field of Config. JsonUtility
        // leaves any field the JSON omits at its default: false, 0 or null. If the asset is
        // missing, Resources.Load returns null, so reading text throws inside the type
        // initializer.
        Settings settings = JsonUtility.FromJson<Settings>(Resources.Load<TextAsset>("Config").text);
        IsExternalRelease = settings.IsExternalRelease;
        MemLimit = settings.MemLimit;
        Language = settings.Language;
        EnableCDNUpdate = settings.EnableCDNUpdate;
        HotupdateTipsThreshold = settings.HotupdateTipsThreshold;
        ServerListURL = settings.ServerListURL;
        SupportedLanguages = settings.SupportedLanguages;
    }
}
