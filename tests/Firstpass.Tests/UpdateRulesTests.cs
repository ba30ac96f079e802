/*
 * Unit-tests the rules an update follows: how GameVersion orders versions and which ones it counts
 * as compatible, what UpdateManifest reports as new and how it strips files, and how added
 * languages and the localization filter decide which files stay. Manifests here are built from
 * "key,size,hash" lines read by UpdateFileEntry.Parse. Each class starts from a fresh launch, so
 * languages and PlayerPrefs begin empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            // The two differ only in the last digit of the build time.
            var b = new GameVersion(1, 2, 3, "202401011201");
            Assert.True(a < b);
            Assert.True(b > a);
            // Minor 3 beats minor 2 despite a build time decades older, so the numbers are
            // compared before the time.
            Assert.True(new GameVersion(1, 3, 0, "200001010000") > b);
            // An equal version is not greater.
            Assert.False(a > new GameVersion(1, 2, 3, "202401011200"));
        }

        [Fact]
        public void CompatibleOnlyWithinTheSameMainAndMinorVersion()
        {
            var current = new GameVersion(1, 2, 3, "202401011200");
            // Patch 9 with an older build is still compatible; only main and minor must match.
            Assert.True(new GameVersion(1, 2, 9, "202001010000").IsCompatiblyWith(current));
            Assert.False(new GameVersion(1, 3, 3, "202401011200").IsCompatiblyWith(current));
            Assert.False(new GameVersion(2, 2, 3, "202401011200").IsCompatiblyWith(current));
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
            // Ordinal sorting makes the result independent of the order the manifest enumerates
            // its entries in.
            return files.Select(f => f.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void NewFilesAreMissingOrChangedOnes()
        {
            UpdateManifest old = Manifest("a,1,h1", "b,1,h2", "gone,1,h0");
            UpdateManifest next = Manifest("a,1,h1", "b,1,h3", "c,1,h4");
            // a has the same hash and is left out, b's hash changed, c is new, and gone, found
            // only in the old manifest, is not reported.
            Assert.Equal(new[] { "b", "c" }, Keys(old.GetNewFiles(next)));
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
            // p2 differs only in its last field, which is enough to count as changed.
            Assert.Equal(new[] { "p2", "p3" }, old.GetNewPackages(next).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void StripFilesKeepsOrRemovesTheListedKeys()
        {
            var listed = new List<string> { "a", "c" };
            UpdateManifest keep = Manifest("a,1,h", "b,1,h", "c,1,h");
            // By default only the listed keys stay; passing true removes them instead.
            keep.StripFiles(listed);
            Assert.Equal(new[] { "a", "c" }, Keys(keep.GetAllFileEntries()));

            UpdateManifest remove = Manifest("a,1,h", "b,1,h", "c,1,h");
            remove.StripFiles(listed, true);
            Assert.Equal(new[] { "b" }, Keys(remove.GetAllFileEntries()));
        }
    }

    public class LanguageSupportTests : LaunchTest
    {
        [Fact]
        public void AddedLanguagesAreKeptAndJoinTheConfigLanguages()
        {
            AdditionalLanguageSupport.Add("French");
            AdditionalLanguageSupport.Add(SystemLanguage.German);
            // Adding French again leaves one copy; removing the enum Thai drops the string "Thai",
            // and Italian, never added, gives false.
            AdditionalLanguageSupport.Add("French");
            AdditionalLanguageSupport.Add("Thai");
            Assert.True(AdditionalLanguageSupport.Remove(SystemLanguage.Thai));
            Assert.False(AdditionalLanguageSupport.Remove("Italian"));
            // The list is stored in PlayerPrefs joined with ";" in insertion order.
            Assert.Equal("French;German", PlayerPrefs.GetString("DRIVER_AdditionSupportedLanguages"));
            Assert.Equal(new[] { "French", "German" }, AdditionalLanguageSupport.GetAll());

            AdditionalLanguageSupport.SyncToConfig();
            // Syncing twice adds each language only once.
            AdditionalLanguageSupport.SyncToConfig();
            // Chinese and English come from Config as its settings file has it, restored for each
            // test.
            Assert.Equal(new[] { "Chinese", "English", "French", "German" }, OverridedConfig.GetSupportedLanguages());

            AdditionalLanguageSupport.SetAll(new[] { "Korean" });
            Assert.Equal(new[] { "Korean" }, AdditionalLanguageSupport.GetAll());
        }

        [Fact]
        public void StripsFilesOfUnsupportedLanguagesOnly()
        {
            // German joins the supported languages here, alongside English and Chinese.
            OverridedConfig.AddSupportedLanguage("German");
            UpdateFileEntry[] files = new[]
            {
                "fonts/english/main.ttf", "fonts/french/main.ttf", "fonts/common.ttf",
                "resources/language/german/Firstpass.txt", "atlas/localization/thai/icons",
                "atlas/localization/thai/AssetBundles", "ui/french/panel",
            }.Select(k => UpdateFileEntry.Parse(k + ",1,h")).ToArray();

            UpdateFileEntry[] kept = HotUpdateUtility.StripForLocalization(files);
            // atlas/localization/thai/AssetBundles stays while .../thai/icons goes, and
            // ui/french/panel stays while fonts/french/main.ttf goes, so the filter depends on
            // where a language name sits in the path, not merely on its presence.
            Assert.Equal(new[] { "fonts/english/main.ttf", "fonts/common.ttf", "resources/language/german/Firstpass.txt",
                "atlas/localization/thai/AssetBundles", "ui/french/panel" }, kept.Select(f => f.Key));

            UpdateFileEntry[] supported = kept.Take(3).ToArray();
            // With nothing to strip, the very same array instance is returned, not a copy.
            Assert.Same(supported, HotUpdateUtility.StripForLocalization(supported));
        }
    }
}
