/*
 * Runs whole update flows end to end: each test writes an installed package at 1.0.0, puts a
 * version and files on the local CDN server, starts the game scene, answers the message boxes and
 * checks installed files, the saved manifest, the version kept in PlayerPrefs and the requests the
 * server saw. The flows cover the size prompt and quitting on cancel, retrying after failed
 * downloads, the inner and outer network choice when the CDN version cannot be fetched, and a CDN
 * version too new to be compatible.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Firstpass.Tests
{
    public class UpdateTests : DriverTest
    {
        [Fact]
        public void HotUpdatesTheChangedFilesFromTheCdn()
        {
            // About 1 KB, so the 2 KB update asks first.
            Config.HotupdateTipsThreshold = 0.001f;
            byte[] old = Bytes(100, 1);
            // The changed data/a and the English font add up to 1536 + 512 = 2048 bytes, shown as
            // 2KB; the 1024-byte French file is not counted.
            byte[] updated = Bytes(1536, 2);
            byte[] english = Bytes(512, 3);
            WriteGamePackage(("data/a", old));
            // data/a as FileRepertory unpacked it from the package on an earlier launch.
            string oldFile = Installed("data/a", old);
            Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
            // The old bytes sit where their installed copy lives, so the later check can show the
            // update removed them.
            File.WriteAllBytes(oldFile, old);
            // French is not among Config.SupportedLanguages.
            PutCdn(NewVersion, ("data/a", updated), ("fonts/english/y", english), ("fonts/french/x", Bytes(1024, 4)));

            GameStart start = StartGame();
            Assert.Equal("An update of 2KB is ready. Download it now?", WaitForBox());
            Assert.Equal("Download", ButtonLabel("OKButton"));
            // Cancelling quits the game rather than starting it without the update.
            Answer("CancelButton");
            Assert.True(Host.hasQuit);

            // The next launch asks again.
            Relaunch();
            // The threshold is set again for the new launch.
            Config.HotupdateTipsThreshold = 0.001f;
            start = StartGame();
            Assert.Equal("An update of 2KB is ready. Download it now?", WaitForBox());
            Answer("OKButton");
            // Waits up to 10 seconds for the panel to show the new version and its build time.
            Assert.True(Host.RunUntil(() => PanelText("VersionText") == "Version 1.0.1 (202402011200)", 10f));
            AssertStarted(start);

            Assert.Equal(updated, File.ReadAllBytes(Installed("data/a", updated)));
            Assert.Equal(english, File.ReadAllBytes(Installed("fonts/english/y", english)));
            Assert.False(File.Exists(oldFile));
            // The French font is never requested, not just left uninstalled.
            Assert.DoesNotContain(server.requests, r => r.Contains("french"));
            UpdateManifest saved = UpdateManifest.Parse(Path.Combine(persistent, "manifest.bytes"));
            Assert.Equal(Md5(updated), saved.GetFileEntry("data/a").Hash);
            Assert.Null(saved.GetFileEntry("fonts/french/x"));
            // PlayerPrefs keeps the version as main.minor.patch.buildtime.
            Assert.Equal("1.0.1.202402011200", PlayerPrefs.GetString("DRIVER_GameVersion"));
        }

        [Fact]
        public void UpdateFailuresOfferRetryUntilTheUpdateSucceeds()
        {
            byte[] updated = Bytes(200, 2);
            string path = Cdn + "AssetBundles/data/a";
            WriteGamePackage();
            PutCdn(NewVersion, ("data/a", updated));
            // A null body makes the server answer 404 for the file.
            server.Put(path, (byte[])null);

            GameStart start = StartGame();
            // No download here throws other than an IO error: the updater is handed an
            // unexpected exception, as its download loop would.
            Updater updater = null;
            // Polls until the update panel exists and captures its Updater.
            Assert.True(Host.RunUntil(() => (updater = GameObject.Find("HotUpdatePanel(Clone)")?.GetComponent<Updater>()) != null, 10f));
            // Reflection picks the private HandleException overload that takes an Exception.
            typeof(Updater).GetMethod("HandleException", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(Exception) })
                .Invoke(updater, new object[] { new InvalidOperationException() });
            Assert.Equal(FailedUnknownText, WaitForBox());
            Assert.Equal("Retry", ButtonLabel("OKButton"));
            Assert.Equal("Quit", ButtonLabel("CancelButton"));

            Answer("OKButton");
            // With the file still answering 404, the retry fails with the network message.
            Assert.Equal(FailedNetworkText, WaitForBox());

            // Retried, the download is cut short: it fails its size check and is not kept.
            server.Put(path, Bytes(150, 2));
            Answer("OKButton");
            Assert.Equal(FailedIOText, WaitForBox());
            Assert.False(File.Exists(Installed("data/a", updated)));
            // A failed update leaves the saved version at the package's.
            Assert.Equal("1.0.0.202401011200", PlayerPrefs.GetString("DRIVER_GameVersion"));

            server.Put(path, updated);
            Answer("OKButton");
            AssertStarted(start);
            Assert.Equal(updated, File.ReadAllBytes(Installed("data/a", updated)));
            Assert.Equal("1.0.1.202402011200", PlayerPrefs.GetString("DRIVER_GameVersion"));
        }

        /// <summary>CDN servers under /inner and /outer, footstep servers under /fs.</summary>
        void PutServerListByNetwork()
        {
            // HotUpdate servers differ by network, while both footstep entries point at the same
            // /fs path.
            PutServerList(
                ServerLine(1, server.url + "/inner", FirstpassServerType.HotUpdate, FirstpassNetworkType.Inner),
                ServerLine(2, server.url + "/outer", FirstpassServerType.HotUpdate, FirstpassNetworkType.Outer),
                ServerLine(3, server.url + "/fs", FirstpassServerType.Footstep, FirstpassNetworkType.Inner),
                ServerLine(4, server.url + "/fs", FirstpassServerType.Footstep, FirstpassNetworkType.Outer));
        }

        [Fact]
        public void AFailedCdnVersionSwitchesNetworkOutsideExternalReleases()
        {
            PutServerListByNetwork();
            WriteGamePackage();
            // Only the outer server has version.bytes, so the inner one answers 404.
            server.Put("/outer" + Cdn + "version.bytes", PackageVersion);

            GameStart start = StartGame();
            AssertStarted(start);

            // The inner network, the one ResetStatics sets, is tried first before the switch to
            // Outer.
            Assert.Contains(server.requests, r => r.StartsWith("/inner" + Cdn + "version.bytes"));
            Assert.Equal(FirstpassNetworkType.Outer, FirstpassServers.networkType);
        }

        [Fact]
        public void AFailedCdnVersionFailsAtOnceInExternalReleases()
        {
            Config.IsExternalRelease = true;
            PutServerListByNetwork();
            WriteGamePackage();
            // Only the inner server has the version, yet an external release uses the outer
            // network from the start and never tries inner.
            server.Put("/inner" + Cdn + "version.bytes", PackageVersion);

            StartGame();
            Assert.Equal(FailedNetworkText, WaitForBox());
            Assert.Equal(FirstpassNetworkType.Outer, FirstpassServers.networkType);
            Assert.DoesNotContain(server.requests, r => r.StartsWith("/inner"));

            Answer("CancelButton");
            Assert.True(Host.hasQuit);
        }

        [Fact]
        public void AnIncompatibleCdnVersionSendsThePlayerToTheStoreOrQuits()
        {
            WriteGamePackage();
            // Minor 1 differs from the package's 1.0.0, so this version is incompatible.
            PutCdn("1.1.0\n202402011200\n");

            StartGame();
            Assert.Equal(FailedVersionText, WaitForBox());
            Answer("OKButton");
            // OK opens the store page for this application's identifier and does not quit.
            Assert.Equal(new[] { "market://details?id=" + Application.identifier }, Host.openedURLs);
            Assert.False(Host.hasQuit);
            // No manifest is fetched once the version is found incompatible.
            Assert.DoesNotContain(server.requests, r => r.Contains("manifest.bytes"));

            // The next launch shows the same box, and Cancel then quits.
            Relaunch();
            StartGame();
            Assert.Equal(FailedVersionText, WaitForBox());
            Answer("CancelButton");
            Assert.True(Host.hasQuit);
        }
    }
}
