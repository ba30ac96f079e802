/*
 * Lazily creates a single manager that reads the language list from a settings asset and keeps one
 * cached LanguageState per language. It answers string lookups and edits across a default, a
 * current and an optional fallback language. Registered LocalizationText objects sit in a static
 * set, and the matching ones are told to Refresh when the current language changes or its state
 * raises an edit event. The current language is resolved on first read from PlayerPrefs or the
 * device language and saved on every change. Most methods read currentLanguage, so the first call
 * to any of them can trigger that resolution, a text refresh and the change callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

namespace Localization
{
    public class LanguageManager
    {
        #region Static_Variables
        public const string Version = "1.0.0";

        /// <summary>
        /// Reserved key under which AddEmptyFile stores a file's location inside that file's own
        /// string table, so it is counted and enumerated together with the real strings.
        /// </summary>
        public const string LanguageFileLocationKey = "__location__";

        /// <summary>
        /// PlayerPrefs key holding the current language as its integer enum value;
        /// UpdateCurrentLanguage writes it and the currentLanguage getter reads it while no
        /// language has been resolved.
        /// </summary>
        private const string CurrentLanguagePrefKey = "Language.Current";

        /// <summary>
        /// Created by Instance on first access; Reset clears and rebuilds it in the editor.
        /// </summary>
        private static LanguageManager s_instance = null;
        /// <summary>
        /// Static, so registrations outlive Reset and are seen by whichever instance is live; the
        /// HashSet holds each text at most once.
        /// </summary>
        private static HashSet<LocalizationText> s_LocalizationTextList = new HashSet<LocalizationText>(); 
        #endregion

        #region Variables

        /// <summary>
        /// 语言配置
        /// </summary>
        private LanguageSettings m_LanguageSettings = null;

        /// <summary>
        /// 保存当前的语言（来自设置）
        /// </summary>
        private SystemLanguage m_CurrentLanguage = SystemLanguage.Unknown;
        /// <summary>
        /// 保存当前后备的语言（来自设置）
        /// </summary>
        private SystemLanguage m_FallbackLanguage = SystemLanguage.Unknown;

        /// <summary>
        /// 保存语言信息
        /// </summary>
        private Dictionary<SystemLanguage, LanguageState> m_LanguageStates = new Dictionary<SystemLanguage, LanguageState>();

        /// <summary>
        /// 默认语言状态
        /// </summary>
        private LanguageState m_DefaultLanguageState = null;
        /// <summary>
        /// 后备语言状态
        /// </summary>
        private LanguageState m_FallbackLanguageState = null;
        /// <summary>
        /// 当前语言状态
        /// </summary>
        private LanguageState m_CurrentLanguageState = null;

        /// <summary>
        /// 当前语言改变的委托
        /// </summary>
        private System.Action<SystemLanguage> m_OnCurrentLanguageChanged = null;

        #endregion

        #region Public_Methods

        /// <summary>
        /// 获取实例
        /// </summary>
        public static LanguageManager Instance
        {
            get
            {
                if (null == s_instance)
                {
                    // The field is assigned before InternalInit runs, so anything reached from
                    // InternalInit that reads Instance gets this object rather than creating a
                    // second one.
                    s_instance = new LanguageManager();
                    s_instance.InternalInit();
                }
                return s_instance;
            }
        }

        public LanguageManager() { }

        /// <summary>
        /// 重置实例（编辑器下专用）
        /// </summary>
        public static void Reset()
        {
            if (false == UnityEngine.Application.isEditor)
            {
                UnityEngine.Debug.LogError("The operation can only works in editor.");
                return;
            }

            if (null != s_instance)
            {
                // Detaches the old instance's handlers from its current language state before
                // dropping it, so that state no longer calls back into the discarded manager.
                s_instance.RemoveCurrentLanguageEvents();
                s_instance = null;
            }

            // Rebuilds the instance at once, reloading the settings and every file of the default
            // language.
            Init();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init()
        {
            LanguageManager mgr = Instance;
            // Reading Instance is what creates and initializes the manager; this call only touches
            // the returned reference.
            mgr.GetHashCode();
        }

        /// <summary>
        /// 注册LocalizationText
        /// </summary>
        public static void RegisterLocalizationText(LocalizationText text)
        {
            // Null texts are ignored, and a repeat registration of the same text is a no-op.
            if (null == text || s_LocalizationTextList.Contains(text))
            {
                return;
            }
            s_LocalizationTextList.Add(text);
        }

        /// <summary>
        /// 反注册LocalizationText
        /// </summary>
        public static void UnregisterLocalizationText(LocalizationText text)
        {
            if (null == text)
            {
                return;
            }
            s_LocalizationTextList.Remove(text);
        }

        /// <summary>
        /// 注册语言改变的回调
        /// </summary>
        public void RegisterLanguageChangedHandler(System.Action<SystemLanguage> onChanged)
        {
            // Handlers run after all registered texts have refreshed for the new language, as
            // ordered in UpdateCurrentLanguage.
            m_OnCurrentLanguageChanged += onChanged;
        }

        /// <summary>
        /// 反注册语言改变的回调
        /// </summary>
        public void UnregisterLanguageChangedHandler(System.Action<SystemLanguage> onChanged)
        {
            m_OnCurrentLanguageChanged -= onChanged;
        }

        #endregion

        #region Initial_Methods

        private void InternalInit()
        {
            // When no LanguageSettings asset is found in Resources, an in-memory settings object
            // with the built-in defaults is used instead.
            LanguageSettings settings = Resources.Load("LanguageSettings") as LanguageSettings;
            if (null == settings)
            {
                settings = ScriptableObject.CreateInstance<LanguageSettings>();
                LanguageSettings.SetToDefault(settings);
            }
            m_LanguageSettings = settings;
            // The settings must be assigned first because defaultLanguage and GetLanguageInfo read
            // them. Building the default state loads all of that language's files at once. If the
            // default language is missing from supportLanguages, GetOrCreateLanguageState throws.
            m_DefaultLanguageState = GetOrCreateLanguageState(defaultLanguage);
        } 

        #endregion

        #region Language_Common_Methods

        public LanguageEntry[] supportLanguages
        {
            get
            {
                return m_LanguageSettings.supportLanguages;
            }
        }

        public SystemLanguage defaultLanguage
        {
            get
            {
                return m_LanguageSettings.defaultLanguage;
            }
        }

        public LanguageEntry defaultLanguageInfo
        {
            get
            {
                return m_DefaultLanguageState.languageInfo;
            }
        }

        public SystemLanguage currentLanguage
        {
            get
            {
                // Unknown marks a current language that has not been resolved yet; the first read
                // resolves and saves it.
                if (SystemLanguage.Unknown == m_CurrentLanguage)
                {
                    // Uses the saved choice, or the device language if nothing is saved, and falls
                    // back to the default when that language is not supported. Example: nothing
                    // saved, device French, supported Chinese and English, default Chinese; the
                    // value becomes Chinese and is saved.
                    SystemLanguage value = (SystemLanguage)PlayerPrefs.GetInt(CurrentLanguagePrefKey, (int)Application.systemLanguage);
                    if (false == IsLanguageSupported(value))
                    {
                        value = defaultLanguage;
                    }
                    UpdateCurrentLanguage(value);
                }
                return m_CurrentLanguage;
            }
            set
            {
                // Compares against the raw field, so a set made before any read still goes through
                // UpdateCurrentLanguage even if it names the language the getter would have
                // resolved.
                if (value == m_CurrentLanguage)
                {
                    return;
                }

                if (false == IsLanguageSupported(value))
                {
                    Debug.LogErrorFormat("The language {0} is not supported.", value);
                    return;
                }

                UpdateCurrentLanguage(value);
            }
        }

        public SystemLanguage fallbackLanguage
        {
            get
            {
                return m_FallbackLanguage;
            }
            set
            {
                // The state check lets the first assignment run even when the value equals the
                // initial Unknown.
                if(m_FallbackLanguageState != null && m_FallbackLanguage == value)
                {
                    return;
                }

                if (false == IsLanguageSupported(value))
                {
                    Debug.LogErrorFormat("The language {0} is not supported.", value);
                    return;
                }

                m_FallbackLanguage = value;
                // States are cached per language, so a fallback equal to the current or default
                // language shares that language's state object.
                m_FallbackLanguageState = GetOrCreateLanguageState(m_FallbackLanguage);
            }
        }

        /// <summary>
        /// Order matters here. Handlers come off the old state before the field and state are
        /// swapped and then go onto the new state. Texts refresh before the change callbacks, so
        /// listeners see texts that are already updated. When the new language is the default,
        /// m_CurrentLanguageState becomes the same object as m_DefaultLanguageState.
        /// </summary>
        private void UpdateCurrentLanguage(SystemLanguage newValue)
        {
            RemoveCurrentLanguageEvents();
            m_CurrentLanguage = newValue;
            // Saved on every change, including the first lazy resolution done by the getter.
            PlayerPrefs.SetInt(CurrentLanguagePrefKey, (int)m_CurrentLanguage);
            
            m_CurrentLanguageState = GetOrCreateLanguageState(m_CurrentLanguage);

            AddCurrentLanguageEvents();
            RefreshAllLocalizationTexts();
            OnCurrentLanguagedChanged(newValue);
        }

        private void RefreshAllLocalizationTexts()
        {
            foreach (LocalizationText text in s_LocalizationTextList)
            {
                if (null != text)
                {
                    text.Refresh();
                }
            }
        }

        /// <summary>
        /// Used for whole-file events, so every text bound to that file re-reads, whatever its key.
        /// </summary>
        private void RefreshLocalizationTextsInfile(string file)
        {
            foreach (LocalizationText text in s_LocalizationTextList)
            {
                if (null != text && text.file == file)
                {
                    text.Refresh();
                }
            }
        }

        private void RefreshLocalizationTextsWithKey(string file, string key)
        {
            foreach (LocalizationText text in s_LocalizationTextList)
            {
                if (null != text && text.file == file && text.key == key)
                {
                    text.Refresh();
                }
            }
        }

        /// <summary>
        /// Only the current language's state is observed. Edits made to the default or fallback
        /// state alone refresh nothing, unless that state is also the current one.
        /// </summary>
        private void AddCurrentLanguageEvents()
        {
            if (null == m_CurrentLanguageState)
            {
                return;
            }

            m_CurrentLanguageState.OnDeleteString += CurrentLanguageState_OnDeleteString;
            m_CurrentLanguageState.OnSetString += CurrentLanguageState_OnSetString;
            m_CurrentLanguageState.OnClearStrings += CurrentLanguageState_OnClearStrings;
            m_CurrentLanguageState.OnAddFile += CurrentLanguageState_OnAddFile;
            m_CurrentLanguageState.OnRemoveFile += CurrentLanguageState_OnRemoveFile;
        }

        /// <summary>
        /// Safe before any language is resolved, because the state is still null then.
        /// </summary>
        private void RemoveCurrentLanguageEvents()
        {
            if (null == m_CurrentLanguageState)
            {
                return;
            }

            m_CurrentLanguageState.OnDeleteString -= CurrentLanguageState_OnDeleteString;
            m_CurrentLanguageState.OnSetString -= CurrentLanguageState_OnSetString;
            m_CurrentLanguageState.OnClearStrings -= CurrentLanguageState_OnClearStrings;
            m_CurrentLanguageState.OnAddFile -= CurrentLanguageState_OnAddFile;
            m_CurrentLanguageState.OnRemoveFile -= CurrentLanguageState_OnRemoveFile;
        }

        private void CurrentLanguageState_OnClearStrings(object sender, string file)
        {
            RefreshLocalizationTextsInfile(file);
        }

        private void CurrentLanguageState_OnRemoveFile(object sender, string file)
        {
            RefreshLocalizationTextsInfile(file);
        }

        private void CurrentLanguageState_OnAddFile(object sender, string file)
        {
            RefreshLocalizationTextsInfile(file);
        }

        /// <summary>
        /// The new value is not passed on; each matching text re-reads it through its own Refresh.
        /// </summary>
        private void CurrentLanguageState_OnSetString(object sender, string file, string key, string value)
        {
            RefreshLocalizationTextsWithKey(file, key);
        }

        private void CurrentLanguageState_OnDeleteString(object sender, string file, string key)
        {
            RefreshLocalizationTextsWithKey(file, key);
        }

        private void OnCurrentLanguagedChanged(SystemLanguage language)
        {
            if (null != m_OnCurrentLanguageChanged)
            {
                m_OnCurrentLanguageChanged(language);
            }
        }

        public bool CurrentLanguageIsDefault
        {
            get
            {
                return (currentLanguage == defaultLanguage);
            }
        }

        public bool FallbackLanguageIsDefault
        {
            get
            {
                // Unknown counts as default. GetString relies on this to skip a fallback state
                // that was never created.
                return (fallbackLanguage == SystemLanguage.Unknown || fallbackLanguage == defaultLanguage);
            }
        }

        public bool CurrentLanguageIsFallback
        {
            get
            {
                return (currentLanguage == fallbackLanguage);
            }
        }

        public LanguageEntry currentLanguageInfo
        {
            get
            {
                // Reading currentLanguage first resolves the language, so m_CurrentLanguageState
                // is set before the second branch dereferences it.
                return currentLanguage == defaultLanguage ? m_DefaultLanguageState.languageInfo : m_CurrentLanguageState.languageInfo;
            }
        }

        public bool IsLanguageSupported(SystemLanguage language)
        {
            // A language is supported only if it appears in the settings list, found by a linear
            // scan.
            return LanguageSettings.GetLanguageIndex(supportLanguages, language) != -1;
        }

        public void SupportLanugage(LanguageEntry languageInfo)
        {
            // An unlisted language is appended by growing the settings array by one; a listed one
            // is replaced in place. Existing LanguageState objects keep the copy of the entry they
            // were built with.
            int index = LanguageSettings.GetLanguageIndex(supportLanguages, languageInfo.language);
            if (index == -1)
            {
                Array.Resize(ref m_LanguageSettings.supportLanguages, m_LanguageSettings.supportLanguages.Length + 1);
                m_LanguageSettings.supportLanguages[m_LanguageSettings.supportLanguages.Length - 1] = languageInfo;
            }
            else
            {
                m_LanguageSettings.supportLanguages[index] = languageInfo;
            }
        }

        public LanguageEntry? GetLanguageInfo(SystemLanguage language)
        {
            return LanguageSettings.GetLanguage(supportLanguages, language);
        }

        public LanguageState GetOrCreateLanguageState(SystemLanguage language)
        {
            // Unknown never gets a state; null is returned instead.
            if (language == SystemLanguage.Unknown)
            {
                return null;
            }

            LanguageState languageState;
            if(false == m_LanguageStates.TryGetValue(language, out languageState))
            {
                // A new state loads all of its files while it is constructed. .Value throws when
                // the language is not in supportLanguages, so callers check IsLanguageSupported
                // first.
                languageState = new LanguageState(GetLanguageInfo(language).Value);
                m_LanguageStates.Add(language, languageState);
            }

            return languageState;
        }

        #endregion

        #region Language_Strings_Operation_Methods

        public string GetDefaultString(string file, string key)
        {
            return m_DefaultLanguageState.GetString(file, key);
        }

        /// <summary>
        /// Lookup order is current language, then fallback, then default, and an empty string
        /// counts as missing at each step. Example: current Japanese, fallback English, default
        /// Chinese; a key empty in Japanese is tried in English, then in Chinese. The fallback is
        /// skipped when it is Unknown, equals the default, or equals the current language. The
        /// result is null when no language has the key.
        /// </summary>
        public string GetString(string file, string key)
        {
            string value = null;

            if (currentLanguage != defaultLanguage)
            {
                value = m_CurrentLanguageState.GetString(file, key);

                if(string.IsNullOrEmpty(value) && false == FallbackLanguageIsDefault && false == CurrentLanguageIsFallback)
                {
                    value = m_FallbackLanguageState.GetString(file, key);
                }
            }

            if (string.IsNullOrEmpty(value))
            {
                value = m_DefaultLanguageState.GetString(file, key);
            }

            return value;
        }

        /// <summary>
        /// Counts come from the default language only, and they include the location entry that
        /// AddEmptyFile stores.
        /// </summary>
        public int GetStringCount(string file)
        {
            return m_DefaultLanguageState.GetStringCount(file);
        }

        /// <summary>
        /// A null string leaves that language untouched, so either side can be updated alone. The
        /// current-language string is ignored while the current language is the default.
        /// </summary>
        public void SetString(string file, string key, string defaultLanguageString, string currentLanguageString = null)
        {
            if (null != defaultLanguageString)
            {
                m_DefaultLanguageState.SetString(file, key, defaultLanguageString);
            }

            if(currentLanguage != defaultLanguage && null != currentLanguageString)
            {
                m_CurrentLanguageState.SetString(file, key, currentLanguageString);
            }
        }

        public bool DeleteString(string file, string key)
        {
            // The result reports only the default language; the current language's delete result
            // is discarded.
            bool ret = m_DefaultLanguageState.DeleteString(file, key);

            if (currentLanguage != defaultLanguage)
            {
                m_CurrentLanguageState.DeleteString(file, key);
            }

            return ret;
        }

        public void ClearStrings(string file)
        {
            // Both states raise OnClearStrings, but only the current state's event reaches the
            // texts.
            m_DefaultLanguageState.ClearStrings(file);

            if(currentLanguage != defaultLanguage)
            {
                m_CurrentLanguageState.ClearStrings(file);
            }
        }

        public bool ContainsKey(string file, string key)
        {
            return m_DefaultLanguageState.ContainsKey(file, key);
        }

        #endregion

        #region Language_Strings_File_Operation_Methods

        /// <summary>
        /// True when the file was newly added to either language; a language that already has the
        /// file keeps it unchanged.
        /// </summary>
        public bool AddEmptyFile(string file, string location)
        {
            bool ret = m_DefaultLanguageState.AddEmptyFile(file, location);
            if(currentLanguage != defaultLanguage)
            {
                ret |= m_CurrentLanguageState.AddEmptyFile(file, location);
            }
            return ret;
        }

        public string GetFileLocation(string file)
        {
            return m_DefaultLanguageState.GetFileLocation(file);
        }

        public int GetAllFileCount()
        {
            return m_DefaultLanguageState.fileCount;
        }

        public string[] GetAllFileNames()
        {
            return m_DefaultLanguageState.GetAllFileNames();
        }

        public bool ContainsFile(string file)
        {
            return m_DefaultLanguageState.ContainsFile(file);
        }

        public bool RemoveFile(string file)
        {
            bool ret = m_DefaultLanguageState.RemoveFile(file);
            if(currentLanguage != defaultLanguage)
            {
                ret |= m_CurrentLanguageState.RemoveFile(file);
            }

            return ret;
        }

        /// <summary>
        /// Returns the state's live table, not a copy, or null when the file is unknown.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetDefaultStringEnumerable(string file)
        {
            return m_DefaultLanguageState.GetStringEnumerable(file);
        }

        public IEnumerable<KeyValuePair<string, string>> GetCurrentStringEnumerable(string file)
        {
            if (currentLanguage == defaultLanguage)
            {
                return GetDefaultStringEnumerable(file);
            }

            return m_CurrentLanguageState.GetStringEnumerable(file);
        }

        public byte[] DefaultLanguageToUTF8Bytes(string file)
        {
            return m_DefaultLanguageState.StringsToUTF8Bytes(file);
        }

        public byte[] CurrentLanguageToUTF8Bytes(string file)
        {
            // Current and default share one state in this case, so the default path gives the same
            // bytes.
            if(CurrentLanguageIsDefault)
            {
                return DefaultLanguageToUTF8Bytes(file);
            }

            return m_CurrentLanguageState.StringsToUTF8Bytes(file);
        }

        #endregion

        #region Language_Strings_File_IO_Methods

        public string SaveDefaultLanguageFile(string file)
        {
            return m_DefaultLanguageState.SaveLanguageFile(file);
        }

        public string SaveCurrentLanguageFile(string file)
        {
            if(currentLanguage == defaultLanguage)
            {
                return SaveDefaultLanguageFile(file);
            }

            return m_CurrentLanguageState.SaveLanguageFile(file);
        }

        /// <summary>
        /// Saves the default file, then the current one when it is a different language; the
        /// returned paths are dropped.
        /// </summary>
        public void SaveLanguageFile(string file)
        {
            SaveDefaultLanguageFile(file);
            if (false == CurrentLanguageIsDefault)
            {
                SaveCurrentLanguageFile(file);
            }
        }

        public void DefaultLanguageFileFromUTF8Bytes(string file, byte[] bytes)
        {
            m_DefaultLanguageState.StringsFromUTF8Bytes(file, bytes);
        }

        /// <summary>
        /// Writes into the state the fallback actually uses: the current state when they match,
        /// else the default state when the fallback is default or Unknown, else the fallback's own
        /// state. The current check comes first because current and fallback may also both be the
        /// default.
        /// </summary>
        public void FallbackLanguageFileFromUTF8Bytes(string file, byte[] bytes)
        {
            if(CurrentLanguageIsFallback)
            {
                CurrentLanguageFileFromUTF8Bytes(file, bytes);
                return;
            }

            if(FallbackLanguageIsDefault)
            {
                DefaultLanguageFileFromUTF8Bytes(file, bytes);
                return;
            }

            m_FallbackLanguageState.StringsFromUTF8Bytes(file, bytes);
        }

        public void CurrentLanguageFileFromUTF8Bytes(string file, byte[] bytes)
        {
            if(CurrentLanguageIsDefault)
            {
                DefaultLanguageFileFromUTF8Bytes(file, bytes);
                return;
            }

            m_CurrentLanguageState.StringsFromUTF8Bytes(file, bytes);
        }

        public bool LoadDefaultLanguageFile(string file)
        {
            return m_DefaultLanguageState.LoadLanguageFile(file);
        }

        public bool LoadCurrentLanguageFile(string file)
        {
            if(currentLanguage == defaultLanguage)
            {
                return LoadDefaultLanguageFile(file);
            }

            return m_CurrentLanguageState.LoadLanguageFile(file);
        }

        /// <summary>
        /// Default first, then the current language when it differs; load results are ignored and
        /// no events are raised, so registered texts are not refreshed.
        /// </summary>
        public void LoadLanguageFile(string file)
        {
            LoadDefaultLanguageFile(file);
            if(false == CurrentLanguageIsDefault)
            {
                LoadCurrentLanguageFile(file);
            }
        }

        public void LoadDefaultLanguageAllFiles()
        {
            m_DefaultLanguageState.LoadAllFiles();
        }

        public void LoadCurrentLanguageAllFiles()
        {
            if(currentLanguage == defaultLanguage)
            {
                LoadDefaultLanguageAllFiles();
                return;
            }

            m_CurrentLanguageState.LoadAllFiles();
        }

        /// <summary>
        /// Each state clears its cache and reloads from Resources, so edits not yet saved are lost;
        /// no text refresh follows.
        /// </summary>
        public void LoadAllFiles()
        {
            LoadDefaultLanguageAllFiles();
            if(false == CurrentLanguageIsDefault)
            {
                LoadCurrentLanguageAllFiles();
            }
        }

        #endregion






    } 
}
