using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Firstpass.Tests
{
    public class StartupTests : LaunchTest
    {
        readonly TestServer server = new TestServer();

        public StartupTests()
        {
            Config.ServerListURL = server.url;
            string line = "{{\"ID\":{0},\"Name\":\"s\",\"Address\":\"{1}\",\"Type\":{2},\"NetworkType\":{3}}}\n";
            server.Put("/firstpass_serverlist.bytes",
                string.Format(line, 1, server.url, 0, 0) + string.Format(line, 2, server.url, 1, 0));
        }

        public override void Dispose()
        {
            base.Dispose();
            server.Dispose();
        }

        [Fact]
        public void StartsTheGameFromThePackage()
        {
            WritePackage("1.0.0\n202401011200\n", new Dictionary<string, byte[]> { { "Assembly-CSharp.bytes", GameAssembly() } });
            server.Put("/_AssetBundles/Android/version.bytes", "1.0.0\n202401011200\n");

            var log = new List<string>();
            Application.logMessageReceived += (c, s, t) => log.Add(t + " " + c + " " + s);
            GameStart start = StartGame();
            GameObject go = start.gameObject;
            Assert.True(Host.RunUntil(() => !start, 30f), string.Join("\n", log));

            Assert.False(GameObject.Find("HotUpdatePanel(Clone)"));
            Assert.NotNull(go.GetComponent<MonoBehaviour>());
            Assert.Equal("1.0.0.202401011200", PlayerPrefs.GetString("DRIVER_GameVersion"));
        }
    }
}
