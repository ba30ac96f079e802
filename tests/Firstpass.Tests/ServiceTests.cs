using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using UnityEngine;
using Xunit;

namespace Firstpass.Tests
{
    public class ServerListTests : DriverTest
    {
        [Fact]
        public void CachesTheServerListFallsBackToItAndPicksServersByTypeAndNetwork()
        {
            // Nothing listens on port 1: the launch can only work through the inner CDN servers.
            string list = string.Join("\n",
                ServerLine(1, server.url, FirstpassServerType.HotUpdate, FirstpassNetworkType.Inner),
                ServerLine(2, server.url, FirstpassServerType.HotUpdate, FirstpassNetworkType.Inner),
                ServerLine(3, "http://127.0.0.1:1", FirstpassServerType.HotUpdate, FirstpassNetworkType.Outer),
                ServerLine(4, server.url + "/fs", FirstpassServerType.Footstep, FirstpassNetworkType.Inner),
                ServerLine(5, "http://127.0.0.1:1", FirstpassServerType.Footstep, FirstpassNetworkType.Outer)) + "\n";
            server.Put("/firstpass_serverlist.bytes", list);
            WriteGamePackage();
            PutCdn(PackageVersion);

            AssertStarted(StartGame());
            Assert.Equal(list, File.ReadAllText(Path.Combine(persistent, "firstpass_serverlist.bytes")));
            for (int i = 0; i < 20; i++)
            {
                Assert.Contains(FirstpassServers.GetRandomServerByType(FirstpassServerType.HotUpdate).ID, new[] { 1, 2 });
            }
            Assert.Equal(4, FirstpassServers.GetRandomServerByType(FirstpassServerType.Footstep).ID);
            FirstpassServers.networkType = FirstpassNetworkType.Outer;
            Assert.Equal(3, FirstpassServers.GetRandomServerByType(FirstpassServerType.HotUpdate).ID);
            Assert.Equal(5, FirstpassServers.GetRandomServerByType(FirstpassServerType.Footstep).ID);

            // The list server fails on the next launch: the cached list serves.
            server.Put("/firstpass_serverlist.bytes", (byte[])null);
            Relaunch();
            AssertStarted(StartGame());
        }

        [Fact]
        public void AServerListThatCannotBeReadStopsTheUpdateWithANetworkError()
        {
            // The CDN server is read before the second line fails, and there is no cache.
            PutServerList(ServerLine(1, server.url, FirstpassServerType.HotUpdate, FirstpassNetworkType.Inner), "not a server");
            WriteGamePackage();
            PutCdn(PackageVersion);

            StartGame();
            Assert.Equal(FailedNetworkText, WaitForBox());
            Assert.False(string.IsNullOrEmpty(FirstpassServers.loadError));
            Assert.DoesNotContain(server.requests, r => r.StartsWith(Cdn));
        }
    }

    public class FootstepTests : DriverTest
    {
        /// <summary>The query of each request that reached the footstep server.</summary>
        List<NameValueCollection> Footsteps()
        {
            lock (server.requests)
            {
                return server.requests.Where(r => r.StartsWith("/fs/platform/api/getClient/?"))
                    .Select(r => HttpUtility.ParseQueryString(r.Substring(r.IndexOf('?'))))
                    .ToList();
            }
        }

        int StepCount(kBeforeGameRecord step)
        {
            return Footsteps().Count(q => q["step"] == ((int)step).ToString());
        }

        [Fact]
        public void SendsTheSignedGameStartStepToTheFootstepServer()
        {
            Host.deviceUniqueIdentifier = "device-1";
            WriteGamePackage();
            PutCdn(PackageVersion);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            StartGame();
            Assert.True(Host.RunUntil(() => StepCount(kBeforeGameRecord.kGameStart) > 0, 10f));

            NameValueCollection query = Footsteps().First(q => q["step"] == "107");
            Assert.Equal("device-1", query["phone"]);
            Assert.Equal("100", query["log_type"]);
            Assert.Equal(Application.identifier, query["str"]);
            // Seconds since 1970, give or take a time zone.
            Assert.InRange(long.Parse(query["time"]), now - 86400, now + 86400);
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("device-1" + "100" + "107" + HttpFootStep.md5Key));
            Assert.Equal(Convert.ToHexString(hash), query["key"]);
        }

        [Fact]
        public void ANotDecompressStepRightAfterADecompressStepIsSwallowedOnce()
        {
            WriteGamePackage();
            PutCdn(PackageVersion);
            AssertStarted(StartGame());

            // As the game reports them.
            HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameDecompress);
            HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameNotDecompress);
            HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameNotDecompress);
            Assert.True(Host.RunUntil(() => StepCount(kBeforeGameRecord.kGameNotDecompress) > 0, 10f));
            // A later step, sent once those arrived, gives a stray request time to arrive too.
            HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kLoginSuss);
            Assert.True(Host.RunUntil(() => StepCount(kBeforeGameRecord.kLoginSuss) > 0, 10f));

            Assert.Equal(1, StepCount(kBeforeGameRecord.kGameDecompress));
            Assert.Equal(1, StepCount(kBeforeGameRecord.kGameNotDecompress));
        }
    }

    public class LogFileTests : DriverTest
    {
        /// <summary>
        /// Runs a launch until the game has started and an error was logged (the footstep
        /// server answers 404); returns what a registered callback heard.
        /// </summary>
        List<string> LaunchUntilAnError(Action whileRunning = null)
        {
            var heard = new List<string>();
            Log.LogCallbackDelegate onLog = (condition, stackTrace, type) =>
            {
                lock (heard)
                {
                    heard.Add(type + " " + condition);
                }
            };
            Log.RegisterLogCallback(onLog);
            try
            {
                GameStart start = StartGame();
                Host.Step();
                if (whileRunning != null)
                {
                    whileRunning();
                }
                Assert.True(Host.RunUntil(() => !start && heard.ToArray().Any(h => h.StartsWith("Error")), 10f));
            }
            finally
            {
                Log.UnregisterLogCallback(onLog);
            }
            return heard;
        }

        /// <summary>log.txt as it is on disk, also while the log still writes it.</summary>
        string LogFileText()
        {
            using (var reader = new StreamReader(new FileStream(Path.Combine(persistent, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The level of each entry of log.txt, such as "Log" for "[Log][time]text".</summary>
        string[] LogFileLevels()
        {
            return LogFileText().Split('\n')
                .Select(line => Regex.Match(line, @"^\[(\w+)\]\[\d{4}-\d\d-\d\d "))
                .Where(m => m.Success)
                .Select(m => m.Groups[1].Value)
                .ToArray();
        }

        [Fact]
        public void WritesTheLaunchToLogTxtAndTellsCallbacks()
        {
            // Not a supported language: a warning.
            Host.systemLanguage = SystemLanguage.French;
            WriteGamePackage();
            PutCdn(PackageVersion);

            List<string> heard = LaunchUntilAnError(() =>
            {
                // Each frame of GameStart writes the queue: most of a long line is on disk unflushed.
                Debug.Log(new string('x', 10000));
                Host.Step();
                Assert.Contains(new string('x', 4000), LogFileText());
                // Losing the focus flushes the rest.
                Debug.Log("before the focus is lost");
                Host.SetFocus(false);
                Assert.Contains("]before the focus is lost", LogFileText());
            });
            // GameStart, which wrote the queue each frame, is gone: closing the log writes this.
            Debug.Log("logged by the game");
            Log.Close();

            Assert.Contains(heard, h => h.StartsWith("Warning") && h.Contains("French"));
            Assert.Contains(heard, h => h.StartsWith("Log"));
            string[] levels = LogFileLevels();
            Assert.Contains("Log", levels);
            Assert.Contains("Warning", levels);
            Assert.Contains("Error", levels);
            Assert.Contains("]logged by the game", LogFileText());
        }

        [Fact]
        public void AnExternalReleaseLogsOnlyErrors()
        {
            Config.IsExternalRelease = true;
            Host.systemLanguage = SystemLanguage.French;
            WriteGamePackage();
            PutCdn(PackageVersion);

            List<string> heard = LaunchUntilAnError();
            // The log's own calls are filtered too.
            Log.Print("printed");
            Log.Warning("warned");
            Log.Close();

            Assert.All(heard, h => Assert.StartsWith("Error", h));
            string[] levels = LogFileLevels();
            Assert.NotEmpty(levels);
            Assert.All(levels, level => Assert.Equal("Error", level));
        }
    }
}
