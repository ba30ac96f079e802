using System.IO;
using System.Reflection;
using Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Firstpass.Tests
{
    /// <summary>The language manager over the language files under Resources.</summary>
    public class LocalizationTests : LaunchTest
    {
        /// <summary>
        /// For example, English and Test give &lt;dataPath&gt;/Resources/Language/English/Test.txt.
        /// </summary>
        static string LanguageFile(string language, string file)
        {
            return Path.Combine(Host.dataPath, "Resources", "Language", language, file + ".txt");
        }

        static void WriteLanguageFile(string language, string file, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile(language, file)));
            File.WriteAllText(LanguageFile(language, file), json);
        }

        static Text NewText()
        {
            return new GameObject("Label").AddComponent<Text>();
        }

        /// <summary>Forgets the manager, as a new launch does.</summary>
        static void Relaunch()
        {
            // The field is found by name through reflection; if it is renamed, GetField gives null
            // and SetValue throws.
            typeof(LanguageManager).GetField("s_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        [Fact]
        public void LooksUpCurrentThenFallbackThenDefault()
        {
            WriteLanguageFile("English", "Test", "{\"a\":\"A-en\",\"b\":\"B-en\",\"c\":\"C-en\"}");
            WriteLanguageFile("ChineseTraditional", "Test", "{\"b\":\"B-tw\",\"c\":\"C-tw\"}");
            WriteLanguageFile("Chinese", "Test", "{\"b\":\"\",\"c\":\"C-zh\"}");
            LanguageManager manager = LanguageManager.Instance;
            manager.currentLanguage = SystemLanguage.Chinese;
            manager.fallbackLanguage = SystemLanguage.ChineseTraditional;

            Assert.Equal("C-zh", manager.GetString("Test", "c"));
            // An empty string counts as missing.
            Assert.Equal("B-tw", manager.GetString("Test", "b"));
            // a is missing from both Chinese files and comes from English.
            Assert.Equal("A-en", manager.GetString("Test", "a"));
            // z is in no file, which gives null rather than the key.
            Assert.Null(manager.GetString("Test", "z"));
        }

        [Fact]
        public void EditsReachBothLanguagesAndRefreshBoundTexts()
        {
            LanguageManager manager = LanguageManager.Instance;
            manager.currentLanguage = SystemLanguage.Chinese;
            Assert.True(manager.AddEmptyFile("New", "Resources/Language"));
            // A second file of the same name is refused.
            Assert.False(manager.AddEmptyFile("New", "Resources/Language"));
            Assert.Equal("Resources/Language", manager.GetFileLocation("New"));

            // The third argument is the default string and the fourth the current language's. With
            // no fourth, as for k2 below, lookup falls back to the default.
            manager.SetString("New", "k", "default", "current");
            manager.SetString("New", "k2", "default2");
            Text text = NewText();
            text.SetLocalizationString("New", "k");
            Assert.Equal("current", text.text);
            Assert.Equal("default2", manager.GetString("New", "k2"));

            // A null default leaves default in place while the current string changes, and the
            // bound Text follows at once.
            manager.SetString("New", "k", null, "changed");
            Assert.Equal("changed", text.text);
            Assert.Equal("default", manager.GetDefaultString("New", "k"));

            Assert.True(manager.DeleteString("New", "k"));
            Assert.Null(manager.GetString("New", "k"));
            manager.ClearStrings("New");
            // ClearStrings empties the file in memory, but the file itself stays known until
            // RemoveFile.
            Assert.Equal(0, manager.GetStringCount("New"));
            Assert.Null(manager.GetString("New", "k2"));

            Assert.True(manager.RemoveFile("New"));
            Assert.False(manager.ContainsFile("New"));
            // Removing a file that is already gone returns false.
            Assert.False(manager.RemoveFile("New"));
        }

        [Fact]
        public void SavedFilesLoadBackThroughResourcesWithNumberedKeysInOrder()
        {
            LanguageManager manager = LanguageManager.Instance;
            manager.currentLanguage = SystemLanguage.Chinese;
            manager.AddEmptyFile("Saved", "Resources/Language");
            // item10 is added before item2, and as plain strings item10 would also sort first.
            manager.SetString("Saved", "item10", "ten", "十");
            manager.SetString("Saved", "item2", "two", "二");
            manager.SaveLanguageFile("Saved");

            string english = File.ReadAllText(LanguageFile("English", "Saved"));
            // Yet the saved English file lists item2 first, so keys are ordered by their numbers,
            // 2 before 10.
            Assert.True(english.IndexOf("\"item2\"") < english.IndexOf("\"item10\""), english);
            Assert.True(File.Exists(LanguageFile("Chinese", "Saved")));

            // Clearing memory first shows that the values below come back from the saved files.
            manager.ClearStrings("Saved");
            Assert.Null(manager.GetString("Saved", "item2"));
            manager.LoadLanguageFile("Saved");
            Assert.Equal("二", manager.GetString("Saved", "item2"));
            Assert.Equal("ten", manager.GetDefaultString("Saved", "item10"));
        }

        [Fact]
        public void SwitchingLanguageRefreshesTextsAndIsKept()
        {
            Text text = NewText();
            // Returns the string for the current language, here OK.
            Assert.Equal("OK", text.SetLocalizationString("Firstpass", "OK"));

            LanguageManager.Instance.currentLanguage = SystemLanguage.Chinese;
            Assert.Equal("确定", text.text);
            // The choice is stored in PlayerPrefs under Language.Current as the enum's int value.
            Assert.Equal((int)SystemLanguage.Chinese, PlayerPrefs.GetInt("Language.Current"));

            // Not in the language settings: refused.
            LanguageManager.Instance.currentLanguage = SystemLanguage.German;
            Assert.Equal(SystemLanguage.Chinese, LanguageManager.Instance.currentLanguage);

            Relaunch();
            // A new manager starts with Chinese again, the kept choice.
            Assert.Equal(SystemLanguage.Chinese, LanguageManager.Instance.currentLanguage);
        }

        [Fact]
        public void TextChangedOutsideStopsLocalizationUntilEnabled()
        {
            Text text = NewText();
            // Loading_A2 is formatted with the arguments 3 and 10.
            Assert.Equal("Loading 3/10", text.SetLocalizationString("Firstpass", "Loading_A2", 3, 10));
            Assert.True(text.IsLocalizationTextValid());

            // Setting text from outside disables the LocalizationText component, so the language
            // change below leaves typed alone.
            text.text = "typed";
            Assert.False(text.GetComponent<LocalizationText>().enabled);
            Assert.False(text.IsLocalizationTextValid());
            LanguageManager.Instance.currentLanguage = SystemLanguage.Chinese;
            Assert.Equal("typed", text.text);

            // Enabling it again reapplies the key with the same arguments, 3 and 10, now in
            // Chinese.
            text.EnableLocalizationText();
            Assert.Equal("正在加载 3/10", text.text);
            Assert.True(text.IsLocalizationTextValid());

            // Disabling marks the text as no longer localized.
            text.DisableLocalizationText();
            Assert.False(text.IsLocalizationTextValid());
        }
    }
}
