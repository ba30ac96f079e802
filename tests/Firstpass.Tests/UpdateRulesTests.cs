using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace Firstpass.Tests
{
    public class GameVersionTests : LaunchTest
    {
        [Fact]
        public void OrdersByNumbersThenBuildTime()
        {
            var a = new GameVersion(1, 2, 3, "202401011200");
            var b = new GameVersion(1, 2, 3, "202401011201");
            Assert.True(a < b);
            Assert.True(b > a);
            Assert.True(new GameVersion(1, 3, 0, "200001010000") > b);
            Assert.False(a > new GameVersion(1, 2, 3, "202401011200"));
        }

        [Fact]
        public void CompatibleOnlyWithinTheSameMainAndMinorVersion()
        {
            var current = new GameVersion(1, 2, 3, "202401011200");
            Assert.True(new GameVersion(1, 2, 9, "202001010000").IsCompatiblyWith(current));
            Assert.False(new GameVersion(1, 3, 3, "202401011200").IsCompatiblyWith(current));
            Assert.False(new GameVersion(2, 2, 3, "202401011200").IsCompatiblyWith(current));
        }

        [Fact]
        public void RoundTripsThroughBytesAndPlayerPrefsToTheMinute()
        {
            var version = new GameVersion(1, 2, 3) { buildTime = new DateTime(2024, 5, 6, 7, 8, 59) };
            var ms = new MemoryStream();
            version.SaveTo(ms);
            GameVersion read = GameVersion.Parse(ms.ToArray());
            Assert.Equal("1.2.3.202405060708", read.ToString());
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 0), read.buildTime);

            read.SaveToPlayerPrefs();
            Assert.Equal(read, GameVersion.LoadFromPlayerPrefs());
            Assert.Null(GameVersion.LoadFromPlayerPrefs("DRIVER_OriginalGameVersion"));
        }
    }

    public class UpdateManifestTests : LaunchTest
    {
        static UpdateManifest Manifest(params string[] files)
        {
            var manifest = new UpdateManifest();
            foreach (string line in files)
            {
                manifest.AddFileEntry(UpdateFileEntry.Parse(line));
            }
            return manifest;
        }

        static string[] Keys(IEnumerable<UpdateFileEntry> files)
        {
            return files.Select(f => f.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FileEntryReadsBothLineFormsAndNamesItsHashPath()
        {
            UpdateFileEntry loose = UpdateFileEntry.Parse("ui/main,120,ab12");
            Assert.Equal(120, loose.FileSize);
            Assert.True(string.IsNullOrEmpty(loose.PackageName));
            Assert.Equal("ui/ab12", loose.HashPath);
            Assert.Equal("ui/main,120,ab12", loose.ToString());

            UpdateFileEntry packed = UpdateFileEntry.Parse("AssetBundles,7,cd34,pack0,4096");
            Assert.Equal("pack0", packed.PackageName);
            Assert.Equal(4096, packed.PackageOffset);
            Assert.Equal("cd34", packed.HashPath);
            Assert.Equal("AssetBundles,7,cd34,pack0,4096", packed.ToString());
        }

        [Fact]
        public void SavedManifestParsesBack()
        {
            UpdateManifest manifest = Manifest("ui/main,120,ab12", "Assembly-CSharp.bytes,300,ef56,pack0,64");
            manifest.AddPackageEntry("pack0", 200, 364, "9a9a");
            var ms = new MemoryStream();
            manifest.SaveTo(ms);

            UpdateManifest read = UpdateManifest.Parse(ms.ToArray());
            Assert.Equal("pack0,200,364,9a9a", Assert.Single(read.GetAllPackageEntries()).ToString());
            Assert.Equal(
                manifest.GetAllFileEntries().Select(e => e.ToString()).OrderBy(s => s, StringComparer.Ordinal),
                read.GetAllFileEntries().Select(e => e.ToString()).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void NewFilesAreMissingOnesAndOptionallyChangedOnes()
        {
            UpdateManifest old = Manifest("a,1,h1", "b,1,h2", "gone,1,h0");
            UpdateManifest next = Manifest("a,1,h1", "b,1,h3", "c,1,h4");
            Assert.Equal(new[] { "b", "c" }, Keys(old.GetNewFiles(next)));
            Assert.Equal(new[] { "c" }, Keys(old.GetNewFiles(next, false)));
        }

        [Fact]
        public void NewPackagesAreMissingOrChangedOnes()
        {
            var old = new UpdateManifest();
            old.AddPackageEntry("p1", 1, 1, "x");
            old.AddPackageEntry("p2", 1, 1, "y");
            var next = new UpdateManifest();
            next.AddPackageEntry("p1", 1, 1, "x");
            next.AddPackageEntry("p2", 1, 1, "y2");
            next.AddPackageEntry("p3", 1, 1, "z");
            Assert.Equal(new[] { "p2", "p3" }, old.GetNewPackages(next).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void StripFilesKeepsOrRemovesTheListedKeys()
        {
            var listed = new List<string> { "a", "c" };
            UpdateManifest keep = Manifest("a,1,h", "b,1,h", "c,1,h");
            keep.StripFiles(listed);
            Assert.Equal(new[] { "a", "c" }, Keys(keep.GetAllFileEntries()));

            UpdateManifest remove = Manifest("a,1,h", "b,1,h", "c,1,h");
            remove.StripFiles(listed, true);
            Assert.Equal(new[] { "b" }, Keys(remove.GetAllFileEntries()));
        }
    }

    public class GameSignTests : LaunchTest
    {
        [Fact]
        public void ReadsThePackageFlag()
        {
            Assert.True(GameSign.Parse(Encoding.UTF8.GetBytes("2\n")).IsFirstPackage());
            Assert.True(GameSign.Parse(Encoding.UTF8.GetBytes("1")).IsEmptyPackage());
            Assert.True(GameSign.Parse(new byte[0]).IsFullPackage());

            var ms = new MemoryStream();
            new GameSign(GameSign.PackageFlag.FIRST_PACKAGE_FLAG).SaveTo(ms);
            GameSign read = GameSign.Parse(ms.ToArray());
            Assert.True(read.IsFirstPackage());
            Assert.False(read.IsFullPackage());
        }
    }

    public class LanguageSupportTests : LaunchTest
    {
        [Fact]
        public void AddedLanguagesAreKeptAndJoinTheConfigLanguages()
        {
            AdditionalLanguageSupport.Add("French");
            AdditionalLanguageSupport.Add(SystemLanguage.German);
            AdditionalLanguageSupport.Add("French");
            AdditionalLanguageSupport.Add("Thai");
            Assert.True(AdditionalLanguageSupport.Remove(SystemLanguage.Thai));
            Assert.False(AdditionalLanguageSupport.Remove("Italian"));
            Assert.Equal("French;German", PlayerPrefs.GetString("DRIVER_AdditionSupportedLanguages"));
            Assert.Equal(new[] { "French", "German" }, AdditionalLanguageSupport.GetAll());

            Assert.False(OverridedConfig.IsLanguageSupported(SystemLanguage.French));
            AdditionalLanguageSupport.SyncToConfig();
            AdditionalLanguageSupport.SyncToConfig();
            Assert.Equal(new[] { "Chinese", "English", "French", "German" }, OverridedConfig.GetSupportedLanguages());
            Assert.True(OverridedConfig.IsLanguageSupported(SystemLanguage.German));
            Assert.True(OverridedConfig.IsLanguageSupported("french"));
            Assert.True(OverridedConfig.IsLanguageSupported("chinese"));
            Assert.False(OverridedConfig.IsLanguageSupported(SystemLanguage.Thai));

            AdditionalLanguageSupport.SetAll(new[] { "Korean" });
            Assert.Equal(new[] { "Korean" }, AdditionalLanguageSupport.GetAll());
        }

        [Fact]
        public void StripsFilesOfUnsupportedLanguagesOnly()
        {
            OverridedConfig.AddSupportedLanguage("German");
            UpdateFileEntry[] files = new[]
            {
                "fonts/english/main.ttf", "fonts/french/main.ttf", "fonts/common.ttf",
                "resources/language/german/Firstpass.txt", "atlas/localization/thai/icons",
                "atlas/localization/thai/AssetBundles", "ui/french/panel",
            }.Select(k => UpdateFileEntry.Parse(k + ",1,h")).ToArray();

            UpdateFileEntry[] kept = HotUpdateUtility.StripForLocalization(files);
            Assert.Equal(new[] { "fonts/english/main.ttf", "fonts/common.ttf", "resources/language/german/Firstpass.txt",
                "atlas/localization/thai/AssetBundles", "ui/french/panel" }, kept.Select(f => f.Key));

            UpdateFileEntry[] supported = kept.Take(3).ToArray();
            Assert.Same(supported, HotUpdateUtility.StripForLocalization(supported));
        }
    }
}
