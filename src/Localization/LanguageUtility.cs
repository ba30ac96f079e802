using System.Collections.Generic;
using System;
using System.Text;
using UnityEngine;
using System.IO;
using UnityEngine.UI;

namespace Localization {
	/// <summary>
	/// This class provides sorts of handy methods for language system and program that use language system
	/// </summary>
	public static class LanguageUtility {
		/// <summary>
		/// The json string builder capicity.
		/// </summary>
		const int JsonStringBuilderCapicity = 1024 * 512;

		/// <summary>
		/// The prefab text file name.
		/// </summary>
		public const string PrefabTextFileName = "PrefabText";

		/// <summary>
		/// The name of the language file location key, this will be stored in json. Please don't change it.
		/// </summary>
		public const string LanguageFileLocationKey = "__location__";

		/// <summary>
		/// Gets the localization text. Add LocalizationText to text if there haven't one
		/// </summary>
		/// <returns>The localization text.</returns>
		/// <param name="textComp">Text component.</param>
		public static LocalizationText GetLocalizationText(this UnityEngine.UI.Text textComp) {
			// Returns the existing component when there is one, so repeated calls never stack
			// components; the component itself also forbids duplicates.
			var localization = textComp.GetComponent<LocalizationText>();
			if (!localization) {
				// On an active object AddComponent runs OnEnable at once; with no file or key set
				// yet, the new component writes a null override text.
				localization = textComp.gameObject.AddComponent<LocalizationText>();
			}
			return localization;
		}

		/// <summary>
		/// Determines whether text has LocalizationText
		/// </summary>
		/// <returns><c>true</c> if this instance has localization text the specified textComp; otherwise, <c>false</c>.</returns>
		/// <param name="textComp">Text component.</param>
		public static bool HasLocalizationText(this UnityEngine.UI.Text textComp) {
			return textComp.GetComponent<LocalizationText>() != null;
		}

		/// <summary>
		/// Determines whether text has valid LocalizationText
		/// </summary>
		/// <returns><c>true</c> if this instance is localization text valid the specified textComp; otherwise, <c>false</c>.</returns>
		/// <param name="textComp">Text component.</param>
		public static bool IsLocalizationTextValid(this UnityEngine.UI.Text textComp) {
			var localization = textComp.GetComponent<LocalizationText>();
			// Valid means enabled, file and key both set, and the Text override still equal to
			// what this component last wrote. Text rewritten by other code counts as invalid even
			// while the component is enabled.
			return localization	&& localization.enabled && !string.IsNullOrEmpty(localization.file) && !string.IsNullOrEmpty(localization.key) && !localization.changedOutside;
		}

		/// <summary>
		/// Disables the localization text for UI.Text
		/// </summary>
		/// <param name="textComp">Text component.</param>
		public static void DisableLocalizationText(this UnityEngine.UI.Text textComp) {
			var localization = textComp.GetComponent<LocalizationText>();
			if (localization && localization.enabled) {
				// Turning the component off runs its OnDisable, which unregisters it and clears
				// its last written value, so a later enable refreshes the text.
				localization.enabled = false;
			}
		}

		/// <summary>
		/// Disables the localization text for game object, include all its children
		/// </summary>
		/// <param name="go">Go.</param>
		public static void DisableLocalizationText(this GameObject go) {
			// Passing true includes components on inactive children.
			var localizations = go.GetComponentsInChildren<LocalizationText>(true);
			for (int i = 0, count = localizations.Length; i < count; i++) {
				var localization = localizations[i];
				if (localization && localization.enabled) {
					localization.enabled = false;
				}
			}
		}

		/// <summary>
		/// Enables the localization text for UI.Text
		/// </summary>
		/// <param name="textComp">Text component.</param>
		public static void EnableLocalizationText(this UnityEngine.UI.Text textComp) {
			var localization = textComp.GetComponent<LocalizationText>();
			if (localization && !localization.enabled) {
				localization.enabled = true;
			}
		}

		/// <summary>
		/// Enables the localization text for game object, include all its children
		/// </summary>
		/// <param name="go">Go.</param>
		public static void EnableLocalizationText(this GameObject go) {
			// On inactive children only the flag changes now; OnEnable and the refresh wait until
			// the object becomes active.
			var localizations = go.GetComponentsInChildren<LocalizationText>(true);
			for (int i = 0, count = localizations.Length; i < count; i++) {
				var localization = localizations[i];
				if (localization && !localization.enabled) {
					localization.enabled = true;
				}
			}
		}

		/// <summary>
		/// Sets the localization string to UI.Text, this method will automatically add LocalizationText component if there haven't one.
		/// </summary>
		/// <returns>The localization string.</returns>
		/// <param name="textComp">Text component.</param>
		/// <param name="file">File.</param>
		/// <param name="key">Key.</param>
		/// <param name="args">Arguments.</param>
		public static string SetLocalizationString(this UnityEngine.UI.Text textComp, string file ,string key, params object[] args) {
			var localization = GetLocalizationText(textComp);
			localization.SetString(file, key, args);
			// Enabled after SetString, so OnEnable finds the text just written, counts it as
			// unchanged and keeps the component on.
			localization.enabled = true;
			return localization.value;
		}

		/// <summary>
		/// Converts the string dictionary to json class
		/// </summary>
		/// <returns>The dictionary to json.</returns>
		/// <param name="dict">Dict.</param>
		public static SimpleJSON.JSONClass StringDictionaryToJson(Dictionary<string, string> dict) {
			var jsonClass = new SimpleJSON.JSONClass();
			foreach (var item in dict) {
				jsonClass.Add(item.Key, new SimpleJSON.JSONData(item.Value)); 
			}
			return jsonClass;
		}

		/// <summary>
		/// Converts string dictionary to json string.
		/// </summary>
		/// <returns>The dictionary to json string.</returns>
		/// <param name="dict">Dict.</param>
		public static string StringDictionaryToJsonString(Dictionary<string, string> dict) {
			// The builder starts as "{", so Length > 2 is false only before the first entry.
			// Entries a=1 and b=2 give "{", then "a":"1", and "b":"2" on their own lines, then
			// "}". An empty dictionary gives "{" and "}" on two lines. The capacity of 524288
			// chars is reserved up front.
			var builder = new StringBuilder("{", JsonStringBuilderCapicity);
			foreach (var item in dict) {
				builder.Append(builder.Length > 2 ? ",\n" : "\n");
				builder.Append("\"");
				builder.Append(SimpleJSON.JSONNode.Escape(item.Key));
				builder.Append("\":\"");
				builder.Append(SimpleJSON.JSONNode.Escape(item.Value));
				builder.Append("\"");
			}
			builder.Append("\n}");
			return builder.ToString();
		}

		/// <summary>
		/// Converts string dictionary to utf8 bytes
		/// </summary>
		/// <returns>The dictionary to U TF8 bytes.</returns>
		/// <param name="dict">Language text dictionary.</param>
		public static byte[] StringDictionaryToUTF8Bytes(Dictionary<string, string> dict) {
			// GetBytes adds no byte order mark.
			return Encoding.UTF8.GetBytes(StringDictionaryToJsonString(dict));
		}

		/// <summary>
		/// Strings from a dictionary json.
		/// </summary>
		/// <param name="stringDict">String dict.</param>
		/// <param name="jsonClass">Json class.</param>
		public static void StringDictionaryFromJson(Dictionary<string, string> stringDict, SimpleJSON.JSONClass jsonClass) {
			// Emptied first, so the dictionary ends up holding only this file's entries, including
			// the entry under LanguageFileLocationKey.
			stringDict.Clear();
			foreach (KeyValuePair<string, SimpleJSON.JSONNode> item in jsonClass)
			{
				stringDict.Add(item.Key, item.Value);
			}
		}

		/// <summary>
		/// Strings a dictionary from json string
		/// </summary>
		/// <param name="stringDict">String dict.</param>
		/// <param name="jsonString">Json string.</param>
		public static void StringDictionaryFromJsonString(Dictionary<string, string> stringDict, string jsonString) {
			// The root must be a JSON object. Any other root makes the cast null, and the loop
			// over it then throws after the dictionary has already been cleared.
			var jsonClass = SimpleJSON.JSON.Parse(jsonString) as SimpleJSON.JSONClass;
			StringDictionaryFromJson(stringDict, jsonClass);
		}

		/// <summary>
		/// Strings a dictionary from uft8 bytes
		/// </summary>
		/// <param name="stringDict">String dict.</param>
		/// <param name="bytes">Bytes.</param>
		public static void StringDictionaryFromUTF8Bytes(Dictionary<string, string> stringDict, byte[] bytes) {
			var jsonString = Encoding.UTF8.GetString(bytes);
			StringDictionaryFromJsonString(stringDict, jsonString);
		}

		/// <summary>
		/// Geta language file location from string dictionary
		/// </summary>
		/// <returns>The file location from string dictionary.</returns>
		/// <param name="dict">Dict.</param>
		public static string GetFileLocationFromStringDictionary(Dictionary<string, string> dict) {
			var location = string.Empty;
			// TryGetValue sets location to null when the key is absent, so the empty-string start
			// is never returned; callers test with IsNullOrEmpty.
			dict.TryGetValue(LanguageFileLocationKey, out location);
			return location;
		}

		/// <summary>
		/// Geta language file location from loaded file
		/// </summary>
		/// <returns>The file location from exist file.</returns>
		/// <param name="fileName">File name.</param>
		public static string GetFileLocationFromExistFile(string fileName) {
			// Fallback when no asset is named fileName. LoadAll searches the Language folder under
			// every Resources folder, all language subfolders included. The first asset whose name
			// matches wins, whatever its language.
			var location = "Resources/Language";
			var files = Resources.LoadAll<TextAsset>("Language");
			for (int i = 0, count = files.Length; i < count; i++) {
				var file = files[i];
				if (file.name == fileName) {
					var jsonClass = SimpleJSON.JSON.Parse(Encoding.UTF8.GetString(file.bytes)) as SimpleJSON.JSONClass;
					location = jsonClass[LanguageFileLocationKey];
					break;
				}
			}
			return location;
		}

		/// <summary>
		/// Saves the language file to "Assets/" + location + json file
		/// </summary>
		/// <returns>The language file.</returns>
		/// <param name="dict">string key - string value in pair.</param>
		/// <param name="file">File.</param>
		/// <param name="language">Language.</param>
		public static string SaveLanguageFile(Dictionary<string, string> dict, string file, SystemLanguage language) {
			var location = GetFileLocationFromStringDictionary(dict);
			if (string.IsNullOrEmpty(location)) {
				location = GetFileLocationFromExistFile(file);
				// Written back into dict, so the saved file carries its location and later saves
				// skip the asset search.
				dict[LanguageFileLocationKey] = location;
			}
			// Location "Resources/Language", English and file "PrefabText" give
			// dataPath/Resources/Language/English/PrefabText.txt, which LoadLanguageFile reads
			// back as Language/English/PrefabText.
			var filePath = string.Format("{0}/{1}/{2}/{3}.txt", Application.dataPath, location, language, file);
			return SaveLanguageFile(dict, file, filePath);
		}

		/// <summary>
		/// Saves the language file to specify file path
		/// </summary>
		/// <returns>The language file.</returns>
		/// <param name="dict">string key - string value in pair.</param>
		/// <param name="file">File.</param>
		/// <param name="filePath">File path.</param>
		public static string SaveLanguageFile(Dictionary<string, string> dict, string file, string filePath) {
			var directory = Path.GetDirectoryName(filePath);
			if (!Directory.Exists(directory)) {
				Directory.CreateDirectory(directory);
			}
			// Overwrites any existing file; with Encoding.UTF8 the StreamWriter writes a byte
			// order mark first.
			StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
			// Sorts the caller's dictionary in place; the returned object is the same one.
			dict = SortStringDictionary(dict, file);
			writer.Write(StringDictionaryToJsonString(dict));
			writer.Close();
			return filePath;
		}

		/// <summary>
		/// Loads the language file to specify dictionary.
		/// </summary>
		/// <returns><c>true</c>, if file was loaded , <c>false</c> otherwise.</returns>
		/// <param name="dict">Dictioary get loaded result.</param>
		/// <param name="file">File name.</param>
		/// <param name="language">Language.</param>
		public static bool LoadLanguageFile(Dictionary<string, string> dict, string file, SystemLanguage language) {
			// Resources paths take no extension, and the folder is the SystemLanguage enum name,
			// such as English.
			var relativePath = string.Format("Language/{0}/{1}", language, file);
			var textAsset = Resources.Load<TextAsset>(relativePath);
			if (!textAsset) {
				return false;
			}
			StringDictionaryFromUTF8Bytes(dict, ReadLanguageFileBytes(textAsset));
			return true;
		}

		/// <summary>
		/// Reads the language file.
		/// </summary>
		/// <returns>The language file.</returns>
		/// <param name="textAsset">Text asset.</param>
		public static byte[] ReadLanguageFileBytes(TextAsset textAsset) {
			return textAsset.bytes;
		}

		/// <summary>
		/// Sorts the string dictionary by key
		/// </summary>
		/// <returns>The string dictionary.</returns>
		/// <param name="stringDict">String dict.</param>
		/// <param name="file">File.</param>
		/// <param name="isAscending">If set to <c>true</c> is ascending.</param>
		public static Dictionary<string, string> SortStringDictionary(Dictionary<string, string> stringDict, string file, bool isAscending = true) {
			var list = new List<KeyValuePair<string, string>>(stringDict);
			if (isAscending) {
				list.Sort(StringDictAscendingComparision);
			}
			else {
				list.Sort(StringDictDescendingComparision);
			}
			// Re-adding in sorted order into the cleared dictionary is what orders the output.
			// Dictionary enumerates in insertion order while nothing is removed, and the JSON
			// writer follows that enumeration.
			stringDict.Clear();
			for (int i = 0, count = list.Count; i < count; i++) {
				var item = list[i];
				stringDict.Add(item.Key, item.Value);
			}
			return stringDict;
		}

		/// <summary>
		/// String dictionary ascending comparision
		/// </summary>
		/// <returns>The dictionary ascending comparision.</returns>
		/// <param name="p1">P1.</param>
		/// <param name="p2">P2.</param>
		private static int StringDictAscendingComparision(KeyValuePair<string, string> p1, KeyValuePair<string, string> p2) {
			var key1 = p1.Key;
			var key2 = p2.Key;
			var length1 = key1.Length;
			var length2 = key2.Length;
			// Equal lengths compare char codes, as unequal lengths do, not culture rules.
			if (length1 == length2) {
				return string.CompareOrdinal(key1, key2);
			}
			for (int i = 0; i < length1 && i < length2; i++) {
				char c1 = key1[i];
				char c2 = key2[i];
				if (c1 != c2) {
					// Differing digit pairs are skipped, so keys that differ only in numbers fall
					// through to the length test. "item2" against "item10" skips '2' against '1'
					// and ends on lengths 5 and 6, so item2 comes first.
					if (!char.IsDigit(c1) || !char.IsDigit(c2)) {
						return c1 > c2 ? 1 : -1;
					}
				}
			}
			return length1.CompareTo(length2);
		}

		/// <summary>
		/// String dictionary descending comparision
		/// </summary>
		/// <returns>The dictionary descending comparision.</returns>
		/// <param name="p1">P1.</param>
		/// <param name="p2">P2.</param>
		private static int StringDictDescendingComparision(KeyValuePair<string, string> p1, KeyValuePair<string, string> p2) {
			// Arguments are swapped, so descending is exactly the reverse of ascending.
			return StringDictAscendingComparision(p2, p1);
		}
	}
}
