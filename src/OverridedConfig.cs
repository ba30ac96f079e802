/*
 * Reports Config's values together with languages added at run time. The additions live only in
 * memory, and each query rebuilds the list: Config.SupportedLanguages first, then the additions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Config的值加上运行时的修改（如扩展支持的语言）
/// </summary>
public static class OverridedConfig
{
    static List<string> s_AdditionalLanguages = new List<string>();

    public static bool IsExternalRelease
    {
        get { return Config.IsExternalRelease; }
    }

    public static string ServerListURL
    {
        get { return Config.ServerListURL; }
    }

    public static void AddSupportedLanguage(string language)
    {
        // The check ignores case, so adding "english" when "English" is configured does nothing.
        if (!IsLanguageSupported(language))
        {
            s_AdditionalLanguages.Add(language);
        }
    }

    public static string[] GetSupportedLanguages()
    {
        // Config is read on each call, so a test's change to Config.SupportedLanguages takes
        // effect; callers get a fresh array.
        var languages = new List<string>(Config.SupportedLanguages);
        languages.AddRange(s_AdditionalLanguages);
        return languages.ToArray();
    }

    public static bool IsLanguageSupported(SystemLanguage language)
    {
        // The enum name is compared, for example SystemLanguage.English gives "English".
        return IsLanguageSupported(language.ToString());
    }

    /// <summary>
    /// 不区分大小写，资源目录中的语言名是小写的
    /// </summary>
    public static bool IsLanguageSupported(string language)
    {
        foreach (var supported in GetSupportedLanguages())
        {
            if (string.Equals(supported, language, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
