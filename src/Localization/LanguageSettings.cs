/*
 * Holds the supported language list and the default language as a Unity asset, with static helpers
 * that search any such list by enum value or display name. Lookups are linear scans that return
 * the first match, and -1 or null on a miss. SetToDefault fills a settings object when no asset
 * exists.
 */
using UnityEngine;

namespace Localization
{
    public class LanguageSettings : ScriptableObject
    {
        public LanguageEntry[] supportLanguages;

        public SystemLanguage defaultLanguage;

        /// <summary>
        /// The first entry whose language prints as the name checked below is rewritten to
        /// Hungarian. LanguageEntry is a struct, so the changed copy must be stored back into the
        /// array. The loop stops after one match.
        /// </summary>
        void OnEnable()
        {
            if(null != supportLanguages)
            {
                for(int i = 0, imax = supportLanguages.Length; i < imax; ++i)
                {
                    var entry = supportLanguages[i];
                    if(entry.language.ToString() == "Hugarian")
                    {
                        entry.language = SystemLanguage.Hungarian;
                        supportLanguages[i] = entry;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 返回指定语言在语言列表中的序号
        /// </summary>
        public static int GetLanguageIndex(LanguageEntry[] languages, SystemLanguage languageToFind)
        {
            // The array must not be null; with duplicate languages the first index wins.
            for (int i = 0, imax = languages.Length; i < imax; i++)
            {
                if (languageToFind == languages[i].language)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 返回指定语言在语言列表中的序号
        /// </summary>
        public static int GetLanguageIndex(LanguageEntry[] languages, string name)
        {
            for (int i = 0, imax = languages.Length; i < imax; i++)
            {
                // Names must match exactly, including case.
                if (name == languages[i].name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 查找指定语言
        /// </summary>
        public static LanguageEntry? GetLanguage(LanguageEntry[] languages, SystemLanguage languageToFind)
        {
            // Null on a miss, so callers must check HasValue before using .Value.
            LanguageEntry? info = null;
            int index = GetLanguageIndex(languages, languageToFind);
            if (-1 != index)
            {
                info = languages[index];
            }
            return info;
        }

        /// <summary>
        /// 查找指定语言
        /// </summary>
        public static LanguageEntry? GetLanguage(LanguageEntry[] languages, string name)
        {
            LanguageEntry? info = null;
            int index = GetLanguageIndex(languages, name);
            if (-1 != index)
            {
                info = languages[index];
            }
            return info;
        }

        /// <summary>
        /// 从当前设置中返回指定语言在语言列表中的序号
        /// </summary>
        public int GetSupportLanguageIndex(SystemLanguage language)
        {
            return GetLanguageIndex(supportLanguages, language);
        }

        /// <summary>
        /// 在当前设置中查找指定语言
        /// </summary>
        public LanguageEntry? GetSupportLanguage(SystemLanguage language)
        {
            return GetLanguage(supportLanguages, language);
        }

        /// <summary>
        /// 设置为默认
        /// </summary>
        public static void SetToDefault(LanguageSettings settings)
        {
            // Built-in list, used when no settings asset is found.
            settings.supportLanguages = new LanguageEntry[]
            {
                new LanguageEntry("简体中文", SystemLanguage.Chinese, 1.0f),
                new LanguageEntry("繁體中文", SystemLanguage.ChineseTraditional, 1.0f),
                new LanguageEntry("English", SystemLanguage.English, 0.6f)
            };
            // The default is the device language when it is one of the three entries, otherwise
            // the first entry. Example: a device set to English gives English; a device set to
            // French gives Chinese.
            bool bSupportCurrent = settings.GetSupportLanguageIndex(Application.systemLanguage) != -1;
            settings.defaultLanguage = bSupportCurrent ? Application.systemLanguage : settings.supportLanguages[0].language;
        }
    } 
}
