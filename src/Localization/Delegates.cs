/*
 * Handler signatures passing a sender with a file, plus optionally a key and value.
 */
namespace Localization {
	public delegate void LanguageFileHandler(object sender, string file);
	public delegate void LanguageKeyHandler(object sender, string file, string key);
	public delegate void LanguageKeyValueHandler(object sender, string file, string key, string value);
}
