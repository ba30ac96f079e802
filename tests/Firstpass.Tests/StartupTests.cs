using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Firstpass.Tests
{
    /// <summary>
    /// A launch against a TestServer that serves the server list, the CDN and the footstep
    /// server: CDN servers at the server's root and footstep servers under /fs, on both networks.
    /// </summary>
    public abstract class DriverTest : LaunchTest
    {
        protected const string PackageVersion = "1.0.0\n202401011200\n";
        protected const string NewVersion = "1.0.1\n202402011200\n";
        protected const string Cdn = "/_AssetBundles/Android/";

        // The English texts of src/Resources/Language/English/Firstpass.txt.
        protected const string FailedNetworkText = "Network error. Check the connection and try again.";
        protected const string FailedIOText = "Could not write the game files. Check the free storage and try again.";
        protected const string FailedUnknownText = "The update failed. Please try again.";
        protected const string FailedVersionText = "A new version of the game is out. Please download it from the store.";
        protected const string QueryExitText = "Quit the game?";

        protected readonly TestServer server = new TestServer();
        readonly List<string> m_Errors = new List<string>();

        protected DriverTest()
        {
            Config.ServerListURL = server.url;
            PutServerList(
                ServerLine(1, server.url, FirstpassServerType.HotUpdate, FirstpassNetworkType.Inner),
                ServerLine(2, server.url, FirstpassServerType.HotUpdate, FirstpassNetworkType.Outer),
                ServerLine(3, server.url + "/fs", FirstpassServerType.Footstep, FirstpassNetworkType.Inner),
                ServerLine(4, server.url + "/fs", FirstpassServerType.Footstep, FirstpassNetworkType.Outer));
            Application.logMessageReceived += KeepErrors;
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= KeepErrors;
            base.Dispose();
            server.Dispose();
        }

        void KeepErrors(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                m_Errors.Add(type + " " + condition);
            }
        }

        /// <summary>
        /// The player starts the game again: a new scene and the statics as at start-up, while
        /// the persistent folder (PlayerPrefs, installed files, cached server list) stays.
        /// </summary>
        protected void Relaunch()
        {
            Host.Reset();
            ResetStatics();
            Config.ServerListURL = server.url;
        }

        protected static string ServerLine(int id, string address, FirstpassServerType type, FirstpassNetworkType network)
        {
            return string.Format("{{\"ID\":{0},\"Name\":\"s{0}\",\"Address\":\"{1}\",\"Type\":{2},\"NetworkType\":{3}}}",
                id, address, (int)type, (int)network);
        }

        protected void PutServerList(params string[] lines)
        {
            server.Put("/firstpass_serverlist.bytes", string.Join("\n", lines) + "\n");
        }

        protected static byte[] Bytes(int size, byte fill)
        {
            return Enumerable.Repeat(fill, size).ToArray();
        }

        /// <summary>The package as shipped: the game assembly and the given files.</summary>
        protected void WriteGamePackage(params (string key, byte[] data)[] files)
        {
            var all = new Dictionary<string, byte[]> { { "Assembly-CSharp.bytes", GameAssembly() } };
            foreach (var file in files)
            {
                all.Add(file.key, file.data);
            }
            WritePackage(PackageVersion, all);
        }

        /// <summary>Publishes a version on the CDN, with a manifest listing the files and the files.</summary>
        protected void PutCdn(string version, params (string key, byte[] data)[] files)
        {
            server.Put(Cdn + "version.bytes", version);
            var manifest = new UpdateManifest();
            foreach (var file in files)
            {
                manifest.AddFileEntry(file.key, file.data.Length, Md5(file.data));
                server.Put(Cdn + "AssetBundles/" + file.key, file.data);
            }
            var ms = new MemoryStream();
            manifest.SaveTo(ms);
            server.Put(Cdn + "manifest.bytes", ms.ToArray());
        }

        /// <summary>Where a file with these bytes is installed: its hash beside its folder.</summary>
        protected string Installed(string key, byte[] data)
        {
            return Path.Combine(persistent, "AssetBundles", Path.GetDirectoryName(key), Md5(data));
        }

        protected void AssertStarted(GameStart start)
        {
            Assert.True(Host.RunUntil(() => !start, 10f), "The game did not start.\n" + string.Join("\n", m_Errors));
        }

        /// <summary>
        /// Waits for a message box, then lets a few frames pass, as a player takes a moment
        /// before answering (the failed run's coroutines end in the frames after the box shows);
        /// returns its text.
        /// </summary>
        protected string WaitForBox()
        {
            Assert.True(Host.RunUntil(() => MessageBox(), 10f), "No message box.\n" + string.Join("\n", m_Errors));
            for (int i = 0; i < 5; i++)
            {
                Host.Step();
            }
            return MessageText();
        }

        /// <summary>Clicks a button of the open box and ends the frame, which removes the box.</summary>
        protected static void Answer(string button)
        {
            Click(button);
            Host.Step();
        }

        protected static string ButtonLabel(string button)
        {
            return MessageBox().transform.Find("Content/Buttons/" + button + "/Text").GetComponent<Text>().text;
        }

        /// <summary>A text of the update panel, empty while there is no panel.</summary>
        protected static string PanelText(string path)
        {
            GameObject panel = GameObject.Find("HotUpdatePanel(Clone)");
            return panel ? panel.transform.Find(path).GetComponent<Text>().text : string.Empty;
        }
    }

    public class StartupTests : DriverTest
    {
        [Fact]
        public void StartsTheGameFromThePackage()
        {
            // Exactly Config.MemLimit: 1.5 GB counted as 1500 MB is enough.
            Host.systemMemorySize = 1500;
            WriteGamePackage();
            PutCdn(PackageVersion);

            GameStart start = StartGame();
            GameObject go = start.gameObject;
            AssertStarted(start);

            Assert.False(GameObject.Find("HotUpdatePanel(Clone)"));
            Assert.Equal("GameMain", go.GetComponent<MonoBehaviour>().GetType().Name);
        }

        [Fact]
        public void RefusesADeviceUnderTheMemoryLimit()
        {
            Host.systemMemorySize = 1499;
            WriteGamePackage();

            StartGame();
            Assert.Equal("This device does not have enough memory to run the game.", WaitForBox());
            Answer("OKButton");

            Assert.True(Host.hasQuit);
            // The start-up stopped before the server list.
            Assert.Empty(server.requests);
        }

        [Fact]
        public void InstallsThePackageAndReinstallsWhenAFileIsMissingOrThePackageChanges()
        {
            byte[] updated = Bytes(200, 2);
            WriteGamePackage(("data/a", Bytes(100, 1)));
            PutCdn(NewVersion, ("data/a", updated));

            AssertStarted(StartGame());
            Assert.Equal("1.0.0.202401011200", PlayerPrefs.GetString("DRIVER_OriginalGameVersion"));
            Assert.Equal("1.0.1.202402011200", PlayerPrefs.GetString("DRIVER_GameVersion"));
            Assert.Equal(GameSign.PackageFlag.FULL_PACKAGE_FLAG, PlayerPrefs.GetInt("DRIVER_GamePackageFlag", -1));
            Assert.Equal(1, PlayerPrefs.GetInt("DRIVER_IsPackageComplete"));
            PlayerPrefs.SetInt(FirstPlayerPrefKeys.IsActiveUpdate, 1);

            // The file updated from the CDN is lost: the next launch reinstalls the package, and
            // the update after it brings the file back.
            string file = Installed("data/a", updated);
            File.Delete(file);
            Relaunch();
            AssertStarted(StartGame());

            Assert.Equal(updated, File.ReadAllBytes(file));
            Assert.Equal("1.0.1.202402011200", PlayerPrefs.GetString("DRIVER_GameVersion"));
            Assert.False(PlayerPrefs.HasKey(FirstPlayerPrefKeys.IsActiveUpdate));

            // A new package version installs again, over the CDN's older version.
            WritePackage("1.0.2\n202403011200\n", new Dictionary<string, byte[]> { { "Assembly-CSharp.bytes", GameAssembly() } });
            Relaunch();
            AssertStarted(StartGame());
            Assert.Equal("1.0.2.202403011200", PlayerPrefs.GetString("DRIVER_OriginalGameVersion"));
        }

        [Fact]
        public void EscapeAsksBeforeQuitting()
        {
            WriteGamePackage();
            PutCdn(PackageVersion);
            StartGame();

            Host.ReleaseKey(KeyCode.Escape);
            Host.Step();
            Assert.Equal(QueryExitText, MessageText());
            Answer("CancelButton");
            Assert.False(MessageBox());

            // The start-up goes on past the install, which shows the version.
            Assert.True(Host.RunUntil(() => PanelText("VersionText") != string.Empty, 10f));
            Assert.False(Host.hasQuit);

            Host.ReleaseKey(KeyCode.Escape);
            Host.Step();
            Assert.Equal(QueryExitText, MessageText());
            Answer("OKButton");
            Assert.True(Host.hasQuit);
        }

        [Fact]
        public void SdkInitFailureShowsTheCodeAndQuits()
        {
            WriteGamePackage();
            GameStart start = StartGame();
            Host.Step();

            start.SDKInitFailureCallBack("7");
            Assert.Equal("The SDK failed to start, error code: 7", MessageText());
            Assert.Equal("Quit", ButtonLabel("OKButton"));
            Answer("OKButton");

            Assert.True(Host.hasQuit);
        }

        [Fact]
        public void ShowsTheDownloadSpeedThenTheGamesLoadingProgress()
        {
            WriteGamePackage();
            PutCdn(NewVersion, ("data/a", Bytes(200, 2)));
            GameStart start = StartGame();
            GameObject go = start.gameObject;

            Assert.True(Host.RunUntil(() => PanelText("Loading/SubProgress/Tips").EndsWith("/S"), 10f));

            // GameStart adds GameMain after SetViewToLoadingMain; GameMain then reports 0.25 a frame.
            Assert.True(Host.RunUntil(() => go.GetComponentsInChildren<MonoBehaviour>().Any(b => b.GetType().Name == "GameMain"), 10f));
            Assert.Equal("Loading...", PanelText("Loading/Progress/Tips"));
            Host.Step();
            Assert.Contains("25", PanelText("Loading/Progress/Slider/Text"));
            Host.Step();
            Assert.Contains("50", PanelText("Loading/Progress/Slider/Text"));
        }
    }
}
