using UnityEngine;
using System;

namespace Localization {
	/// <summary>
	/// A serializable structure for mapping formatted name labels to SystemLanguage enum values.
	/// </summary>
	[Serializable()]
	public struct LanguageEntry {
		/// <summary>
		/// The Unity SystemLanguage enum.
		/// </summary>
		public SystemLanguage language;

		/// <summary>
		/// The display name of the language.
		/// </summary>
		public string name;

		/// <summary>
		/// What Text components should multiply their current font size by, while using this language?
		/// </summary>
		public float fontSizeFactor;
		
		
		/// <summary>
		/// Constructor for LanguageEntry.
		/// </summary>
		public LanguageEntry(string name, SystemLanguage language, float fontSizeFactor) {
			this.name = name;
			this.language = language;
			this.fontSizeFactor = fontSizeFactor;
		}
		
		/// <summary>
		/// Produces names such as "English(English)", which GetLanguageFromFormattedName parses
		/// back.
		/// </summary>
		public override String ToString() {
			return string.Format("{0}({1})", name, language);
		}

		/// <summary>
		/// Takes the text between the last '(' and the last ')', so a display name that itself
		/// contains parentheses still works. For "Deutsch(German)" the start is 8 and the length 6,
		/// giving "German". Enum.Parse throws when that text names no SystemLanguage value.
		/// </summary>
		public static SystemLanguage GetLanguageFromFormattedName(string formattedName) {
			int first = formattedName.LastIndexOf('(') + 1;
			int last = formattedName.LastIndexOf(')');
			string languageString = formattedName.Substring(first, last - first);
			return (SystemLanguage) Enum.Parse(typeof(SystemLanguage), languageString);
		}

	}
}
