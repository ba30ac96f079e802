/*
 * Keeps a persisted list of extra language names in PlayerPrefs as one semicolon-joined string,
 * which is read back and rewritten whole on each change. Add and Remove rebuild the list from
 * GetAll and store it through SetAll. SyncToConfig later passes every stored name to
 * OverridedConfig.
 */
using System.Collections.Generic;

using UnityEngine;

public static class AdditionalLanguageSupport
{
    public static void Add(SystemLanguage language)
    {
        // The enum's name is the stored string, so both overloads share one entry per language.
        Add(language.ToString());
    }

    public static void Add(string languageName)
    {
        var allSupportedLanguages = GetAll();
        var list = new List<string>(allSupportedLanguages);
        // Skipping names already present keeps Add from storing repeats.
        if (!list.Contains(languageName))
        {
            list.Add(languageName);
            SetAll(list.ToArray());
        }
    }

    public static bool Remove(SystemLanguage language)
    {
        return Remove(language.ToString());
    }

    public static bool Remove(string languageName)
    {
        var allSupportedLanguages = GetAll();
        var list = new List<string>(allSupportedLanguages);
        if (list.Contains(languageName))
        {
            list.Remove(languageName);
            SetAll(list.ToArray());
            return true;
        }
        return false;
    }

    public static void SetAll(string[] allSupportedLanguages)
    {
        var value = string.Join(";", allSupportedLanguages);
        PlayerPrefs.SetString(FirstPlayerPrefKeys.AdditionSupportedLanguages, value);
    }

    public static string[] GetAll()
    {
        var value = PlayerPrefs.GetString(FirstPlayerPrefKeys.AdditionSupportedLanguages, string.Empty);
        if (string.IsNullOrEmpty(value))
        {
            return new string[0];
        }

        // Empty pieces are dropped, so ";;German;" reads back as one entry. A name that contains
        // ';' would read back split in two.
        return value.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// 同步扩展语言列表到现有的语言配置。
    /// </summary>
    public static void SyncToConfig()
    {
        var allSupportedLanguages = GetAll();
        for (int i = 0, imax = allSupportedLanguages.Length; i < imax; i++)
        {
            OverridedConfig.AddSupportedLanguage(allSupportedLanguages[i]);
        }
    }
}
