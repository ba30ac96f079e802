/*
 * Caches one language's strings in memory as file name to key to text, filled from every text
 * asset under Resources Language/<language> when the state is built. Edits through the public
 * methods change the cache and then raise events, which LanguageManager watches on the current
 * language's state to refresh texts. Loads from JSON, bytes or files raise no events. A file's
 * location is kept inside its own table under LanguageManager.LanguageFileLocationKey. Conversion
 * and file I/O are handed to LanguageUtility.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

namespace Localization
{
    public class LanguageState
    {
        /// <summary>
        /// A copy of the entry, so later edits to the settings array do not reach it.
        /// </summary>
        private LanguageEntry m_LanguageInfo;
        private Dictionary<string, Dictionary<string, string>> m_FileCache = new Dictionary<string, Dictionary<string, string>>();

        #region CONSTRUCTOR_METHODS
        public LanguageState(LanguageEntry languageEntry)
        {
            SetLanguage(languageEntry);
        }
        #endregion

        #region PROPERTIES

        public LanguageEntry languageInfo
        {
            get
            {
                return m_LanguageInfo;
            }
        }

        #endregion

        #region EVENTS

        public event LanguageKeyValueHandler OnSetString;
        public event LanguageKeyHandler OnDeleteString;
        public event LanguageFileHandler OnClearStrings;
        public event LanguageFileHandler OnAddFile;
        public event LanguageFileHandler OnRemoveFile;

        #endregion

        #region PRIVATE_METHODS

        /// <summary>
        /// 设置语言
        /// </summary>
        private void SetLanguage(LanguageEntry languageEntry)
        {
            m_LanguageInfo = languageEntry;
            // Unknown skips loading and leaves the cache empty.
            if (m_LanguageInfo.language != SystemLanguage.Unknown)
            {
                Refresh();
            }
        }



        #endregion

        #region PUBLIC_METHODS

        /// <summary>
        /// Reloads from Resources, dropping unsaved edits and files added only in memory; no events
        /// are raised.
        /// </summary>
        public void Refresh()
        {
            LoadAllFiles();
        }

        /// <summary>
        /// Returns null when either the file or the key is missing, and never creates a table for a
        /// missing file.
        /// </summary>
        private static string GetStringInternal(Dictionary<string, Dictionary<string, string>> dict, string file, string key)
        {
            string str = null;
            Dictionary<string, string> strings;
            if (dict.TryGetValue(file, out strings))
            {
                // 检查db中是否已经有指定的翻译文本
                if (false == strings.TryGetValue(key, out str))
                {
                    str = null;
                }
            }
            return str;
        }

        private static void SetStringInternal(Dictionary<string, Dictionary<string, string>> dict, string file, string key, string value)
        {
            Dictionary<string, string> strings = GetStringDictInternal(dict, file);
            strings[key] = value;
        }

        /// <summary>
        /// Creates and registers an empty table for an unknown file, so setters and loaders work
        /// with a new file name.
        /// </summary>
        private static Dictionary<string, string> GetStringDictInternal(Dictionary<string, Dictionary<string, string>> dict, string file)
        {
            Dictionary<string, string> strings;
            if (false == dict.TryGetValue(file, out strings))
            {
                strings = new Dictionary<string, string>();
                dict.Add(file, strings);
            }
            return strings;
        }

        public string GetString(string file, string key)
        {
            return GetStringInternal(m_FileCache, file, key);
        }

        public int GetStringCount(string file)
        {
            int count = 0;
            Dictionary<string, string> strings;
            if (m_FileCache.TryGetValue(file, out strings))
            {
                count = strings.Count;
            }
            return count;
        }

        /// <summary>
        /// The file's table is created if it is missing, and the event fires after the value is
        /// stored.
        /// </summary>
        public void SetString(string file, string key, string value)
        {
            SetStringInternal(m_FileCache, file, key, value);
            if (null != OnSetString)
            {
                OnSetString(this, file, key, value);
            }
        }

        private static bool DeleteStringInternal(Dictionary<string, Dictionary<string, string>> dict, string file, string key)
        {
            Dictionary<string, string> strings;
            if (dict.TryGetValue(file, out strings))
            {
                return strings.Remove(key);
            }
            return false;
        }

        public bool DeleteString(string file, string key)
        {
            // The event fires even when nothing was removed.
            bool ret = DeleteStringInternal(m_FileCache, file, key);
            if (null != OnDeleteString)
            {
                OnDeleteString(this, file, key);
            }
            return ret;
        }

        private static void ClearStringsInternal(Dictionary<string, Dictionary<string, string>> dict, string file)
        {
            Dictionary<string, string> strings;
            if (dict.TryGetValue(file, out strings))
            {
                strings.Clear();
            }
        }

        public void ClearStrings(string file)
        {
            // The file's table stays in place, now empty, and the event fires even for an unknown
            // file.
            ClearStringsInternal(m_FileCache, file);
            if (null != OnClearStrings)
            {
                OnClearStrings(this, file);
            }
        }

        public bool ContainsKey(string file, string key)
        {
            Dictionary<string, string> strings;
            if (false == m_FileCache.TryGetValue(file, out strings))
            {
                return false;
            }
            return strings.ContainsKey(key);
        }

        public bool AddEmptyFile(string file, string location)
        {
            if (m_FileCache.ContainsKey(file))
            {
                Debug.LogFormat("File {0} is already exist.", file);
                return false;
            }

            m_FileCache.Add(file, new Dictionary<string, string>());
            // The location is written through SetString, so OnSetString fires before OnAddFile and
            // GetStringCount for the new file is 1.
            SetString(file, LanguageManager.LanguageFileLocationKey, location);
            if (null != OnAddFile)
            {
                OnAddFile(this, file);
            }
            return true;
        }

        public string GetFileLocation(string file)
        {
            if(false == m_FileCache.ContainsKey(file))
            {
                Debug.LogFormat("File {0} does not exist.", file);
                // Empty string for an unknown file; null for a known file with no location entry.
                return string.Empty;
            }
            return GetString(file, LanguageManager.LanguageFileLocationKey);
        }

        public int fileCount
        {
            get
            {
                return m_FileCache.Count;
            }
        }

        public string[] GetAllFileNames()
        {
            // The order follows the dictionary's enumeration.
            string[] files = new string[m_FileCache.Count];
            int index = 0;
            foreach(string key in m_FileCache.Keys)
            {
                files[index++] = key;
            }
            return files;
        }

        public bool ContainsFile(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            return m_FileCache.ContainsKey(file);
        }

        public bool RemoveFile(string file)
        {
            // The event fires whether or not the file existed.
            bool ret = m_FileCache.Remove(file);
            if (null != OnRemoveFile)
            {
                OnRemoveFile(this, file);
            }
            return ret;
        }

        public IEnumerable<KeyValuePair<string, string>> GetStringEnumerable(string file)
        {
            Dictionary<string, string> strings;
            if (m_FileCache.TryGetValue(file, out strings))
            {
                return strings;
            }

            return null;
        }

        public JSONClass StringsToJson(string file)
        {
            // The indexer throws KeyNotFoundException for an unknown file; the same applies to the
            // other StringsTo methods and to SaveLanguageFile.
            return LanguageUtility.StringDictionaryToJson(m_FileCache[file]);
        }

        public string StringsToJsonString(string file)
        {
            return LanguageUtility.StringDictionaryToJsonString(m_FileCache[file]);
        }

        public byte[] StringsToUTF8Bytes(string file)
        {
            return LanguageUtility.StringDictionaryToUTF8Bytes(m_FileCache[file]);
        }

        public void StringsFromJson(string file, JSONClass jsonNode)
        {
            // Fills the file's existing table or a new one, without raising events.
            Dictionary<string, string> strings = GetStringDictInternal(m_FileCache, file);
            LanguageUtility.StringDictionaryFromJson(strings, jsonNode);
        }

        public void StringsFromJsonString(string file, string jsonString)
        {
            Dictionary<string, string> strings = GetStringDictInternal(m_FileCache, file);
            LanguageUtility.StringDictionaryFromJsonString(strings, jsonString);
        }

        public void StringsFromUTF8Bytes(string file, byte[] bytes)
        {
            Dictionary<string, string> strings = GetStringDictInternal(m_FileCache, file);
            LanguageUtility.StringDictionaryFromUTF8Bytes(strings, bytes);
        }

        public string SaveLanguageFile(string file)
        {
            return LanguageUtility.SaveLanguageFile(m_FileCache[file], file, m_LanguageInfo.language);
        }

        public bool LoadLanguageFile(string file)
        {
            Dictionary<string, string> strings = GetStringDictInternal(m_FileCache, file);
            return LanguageUtility.LoadLanguageFile(strings, file, m_LanguageInfo.language);
        }

        public void LoadAllFiles()
        {
            // The folder uses the enum name, for example Language/English for
            // SystemLanguage.English.
            string loc = string.Format("Language/{0}", m_LanguageInfo.language);
            TextAsset[] assets = Resources.LoadAll<TextAsset>(loc);
            // The cache is cleared only after the assets are loaded, and each asset's name then
            // becomes a file key.
            m_FileCache.Clear();
            for (int i = 0, imax = assets.Length; i < imax; ++i)
            {
                byte[] buffer = LanguageUtility.ReadLanguageFileBytes(assets[i]);
                StringsFromUTF8Bytes(assets[i].name, buffer);
            }
        }

        #endregion
    } 
}
