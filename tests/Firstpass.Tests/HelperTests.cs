/*
 * Exercises helpers of the game against the stub engine: an update manifest built from an asset
 * bundle folder, a download that fails on a stall but not on slow progress, readable size strings,
 * a gradient mesh effect, GPU skinning event order and once-per-frame gating, text overriding
 * through IOverrideText, and two JSON readers. SlowServer is a one-shot local HTTP server. The
 * download test starts one server per request, so that the stall and the slow body are timed apart
 * from each other.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using Localization;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Firstpass.Tests
{
    /// <summary>The manifest of a built AssetBundles folder.</summary>
    public class ManifestBuildingTests : LaunchTest
    {
        [Fact]
        public void ListsTheBundleManifestAndEachBundleOnDisk()
        {
            string dir = Path.Combine(root, "build");
            string top = Path.Combine(dir, "AssetBundles");
            Directory.CreateDirectory(Path.Combine(dir, "ui"));
            // The manifest file names two bundles with their hashes, but only ui/main gets a file
            // on disk below, ten zero bytes long.
            File.WriteAllText(top, "ui/main 0a1b\nmissing 2c3d\n");
            File.WriteAllBytes(Path.Combine(dir, "ui/main"), new byte[10]);
            AssetBundleManifest built = AssetBundle.LoadFromFile(top).LoadAsset<AssetBundleManifest>("AssetBundleManifest");

            var manifest = new UpdateManifest();
            manifest.AddAssetbundleFiles(dir, built);

            // The top manifest file is listed with its own length and MD5, while ui/main carries
            // 0a1b, the hash from the built manifest, not a digest of its bytes.
            Assert.Equal(string.Format("AssetBundles,{0},{1}", new FileInfo(top).Length, Md5(File.ReadAllBytes(top))),
                manifest.GetFileEntry("AssetBundles").ToString());
            Assert.Equal("ui/main,10,0a1b", manifest.GetFileEntry("ui/main").ToString());
            // Only two entries: the bundle named missing has no file in dir, so it is left out.
            Assert.Equal(2, manifest.GetAllFileEntries().Length);
        }
    }

    /// <summary>The helpers the game calls.</summary>
    public class HelperTests : LaunchTest
    {
        [Fact]
        public void TimeoutWWWFailsAStalledRequestButNotASlowOne()
        {
            // The slow body takes 2.4 s in steps of 0.2 s, past its 2 s timeout of ten steps, so
            // only a pause of ten steps could fail it. The stalled request comes first and pays
            // for starting the HTTP client.
            using (var stalled = new SlowServer(0, 0))
            using (var slow = new SlowServer(12, 200))
            using (TimeoutWWW stalledWWW = Load(stalled.url, 0.3f))
            using (TimeoutWWW slowWWW = Load(slow.url, 2f))
            {
                // The stalled server reads the request and never sends a status line, so nothing
                // arrives within 0.3 s.
                Assert.True(stalledWWW.isTimeout);
                Assert.Equal("Timeout", stalledWWW.error);

                Assert.False(slowWWW.isTimeout);
                Assert.Null(slowWWW.error);
                // The body is 12 chunks of 4 bytes, hence 48.
                Assert.Equal(48, slowWWW.bytes.Length);
            }
        }

        /// <summary>Runs the stall check to its end, as the update coroutine does frame by frame.</summary>
        static TimeoutWWW Load(string url, float timeout)
        {
            var www = new TimeoutWWW(url, timeout);
            Stopwatch sw = Stopwatch.StartNew();
            // Each item that CheckLoad yields stands for one frame. The 5 ms sleep lets the
            // background download move between items, and the 10 s guard fails the test instead of
            // hanging it when the check never ends.
            foreach (object progress in www.CheckLoad())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 10, "CheckLoad never ended");
                Thread.Sleep(5);
            }
            return www;
        }

        [Fact]
        public void SizesReadInPowersOf1024()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Formatting follows the current culture, so it is pinned to invariant here to keep a
            // dot as the decimal separator, and it is put back in finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("1023B", HotUpdateUtility.GetReadableSizeString(1023));
                Assert.Equal("1KB", HotUpdateUtility.GetReadableSizeString(1024));
                // 1536 / 1024 = 1.5.
                Assert.Equal("1.5KB", HotUpdateUtility.GetReadableSizeString(1536));
                // 1023 << 10 is 1,047,552 bytes, one KB short of 1 MB, so the unit stays KB.
                Assert.Equal("1023KB", HotUpdateUtility.GetReadableSizeString(1023L << 10));
                Assert.Equal("5MB", HotUpdateUtility.GetReadableSizeString(5L << 20));
                // 9 << 28 is 2,415,919,104 bytes; divided by 1024 three times, that is 2.25.
                Assert.Equal("2.25GB", HotUpdateUtility.GetReadableSizeString(9L << 28));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GradientColoursGlyphQuadsAndBlendsOtherMeshes()
        {
            var top = new Color32(255, 0, 0, 255);
            var bottom = new Color32(0, 0, 255, 255);

            Gradient onText = new GameObject("Label").AddComponent<Text>().gameObject.AddComponent<Gradient>();
            onText.topColor = top;
            onText.bottomColor = bottom;
            // Two glyph quads of four vertices each, with the top pair first. The expected colours
            // show each quad shaded top to bottom on its own, even though the second quad sits
            // higher.
            VertexHelper glyphs = Mesh(10, 10, 0, 0, 30, 30, 20, 20);
            onText.ModifyMesh(glyphs);
            Assert.Equal(new[] { top, top, bottom, bottom, top, top, bottom, bottom }, Colours(glyphs));

            Gradient onImage = new GameObject("Image").AddComponent<Image>().gameObject.AddComponent<Gradient>();
            onImage.topColor = top;
            onImage.bottomColor = bottom;
            // A mesh under an Image, with heights 0 to 100. Here each vertex is blended by where
            // its height falls in the whole mesh, so 50 is halfway.
            VertexHelper shape = Mesh(0, 100, 50, 0);
            onImage.ModifyMesh(shape);
            // Halfway between red and blue, 255 / 2 = 127.5, and with the fraction dropped that
            // gives 127 in both channels.
            Assert.Equal(new[] { bottom, top, new Color32(127, 0, 127, 255), bottom }, Colours(shape));
        }

        /// <summary>
        /// Each height becomes one white vertex at x 0, so any other colour read back was set by
        /// the effect.
        /// </summary>
        static VertexHelper Mesh(params float[] heights)
        {
            var vh = new VertexHelper();
            foreach (float y in heights)
            {
                vh.AddVert(new Vector3(0, y), Color.white, new Vector2());
            }
            return vh;
        }

        /// <summary>
        /// Reads the vertex colours back out in vertex order through PopulateUIVertex.
        /// </summary>
        static Color32[] Colours(VertexHelper vh)
        {
            var colours = new Color32[vh.currentVertCount];
            var vertex = new UIVertex();
            for (int i = 0; i < colours.Length; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                colours[i] = vertex.color;
            }
            return colours;
        }

        [Fact]
        public void SkinningEventsSortByFrameAndWorkRunsOncePerFrame()
        {
            var events = new[]
            {
                new GPUSkinningAnimEvent { frameIndex = 5, eventId = 1 },
                new GPUSkinningAnimEvent { frameIndex = 2, eventId = 2 },
                new GPUSkinningAnimEvent { frameIndex = 9, eventId = 3 },
            };
            // Array.Sort uses the events' own ordering: frames 5, 2, 9 become 2, 5, 9, which
            // carries the ids 2, 1, 3.
            Array.Sort(events);
            Assert.Equal(new[] { 2, 1, 3 }, events.Select(e => e.eventId));

            GPUSkinningExecuteOncePerFrame once = new GPUSkinningMaterial().executeOncePerFrame;
            Host.Step();
            Assert.True(once.CanBeExecute());
            // Marking shuts the gate for the rest of this frame, and the Host.Step below opens it
            // again.
            once.MarkAsExecuted();
            Assert.False(once.CanBeExecute());
            Host.Step();
            Assert.True(once.CanBeExecute());
        }

        /// <summary>
        /// A component implementing IOverrideText, so that localization on the same object writes
        /// into overrideText.
        /// </summary>
        public class OverrideHolder : MonoBehaviour, IOverrideText
        {
            public string overrideText { get; set; }
        }

        [Fact]
        public void OverrideTextComponentTakesTheLocalizedText()
        {
            Text text = new GameObject("Label").AddComponent<Text>();
            text.text = "own";
            var holder = text.gameObject.AddComponent<OverrideHolder>();

            // With the holder present, the localized OK goes to overrideText, and the Text keeps
            // its own text, own.
            text.SetLocalizationString("Firstpass", "OK");
            Assert.Equal("OK", holder.overrideText);
            Assert.Equal("own", text.text);
            Assert.True(text.IsLocalizationTextValid());

            // Editing overrideText by hand makes it differ from the localized string, and the
            // validity check reports that.
            holder.overrideText = "typed";
            Assert.Equal("typed", text.GetOverrideText());
            Assert.False(text.IsLocalizationTextValid());
        }

        [Fact]
        public void JsonNumbersBecomeLongs()
        {
            JsonData data = JsonMapper.ToObject("{\"i\":7,\"d\":3.9,\"n\":-3.9,\"l\":5000000000}");
            Assert.Equal(7L, data["i"].ToNumber());
            // Fractions are cut toward zero: 3.9 gives 3 and -3.9 gives -3, not -4.
            Assert.Equal(3L, data["d"].ToNumber());
            Assert.Equal(-3L, data["n"].ToNumber());
            // 5,000,000,000 is above int.MaxValue, 2,147,483,647, and still comes back whole as a
            // long.
            Assert.Equal(5000000000L, data["l"].ToNumber());
        }

        [Fact]
        public void JsonArraysParseAndWriteBack()
        {
            JSONArray array = Assert.IsType<JSONArray>(JSON.Parse("[1, [true, null]]"));
            Assert.Equal(2, array.Count);
            // Index 7 is past the two elements, yet reading it does not throw, and its string form
            // is null.
            Assert.Null((string)array[7]);
            // When written back, each opening bracket and comma is followed by a space, and each
            // closing bracket is preceded by one.
            Assert.Equal("[ 1, [ true, null ] ]", array.ToString());
        }
    }

    /// <summary>
    /// Takes one HTTP request on 127.0.0.1 and either never answers (chunks 0) or sends a body
    /// of chunks * 4 bytes with its Content-Length, one chunk every delayMs.
    /// </summary>
    sealed class SlowServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after Start to build url.
        /// </summary>
        readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ManualResetEvent m_Stop = new ManualResetEvent(false);
        public readonly string url;

        public SlowServer(int chunks, int delayMs)
        {
            m_Listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/file";
            // It runs on a background thread, so a server still waiting cannot keep the test
            // process alive.
            new Thread(() => Serve(chunks, delayMs)) { IsBackground = true }.Start();
        }

        void Serve(int chunks, int delayMs)
        {
            try
            {
                using (TcpClient client = m_Listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var request = new StringBuilder();
                    var buffer = new byte[1024];
                    // Reads until the blank line that ends the request headers. A read of 0 means
                    // the client closed first, and the server then quits.
                    while (!request.ToString().Contains("\r\n\r\n"))
                    {
                        int count = stream.Read(buffer, 0, buffer.Length);
                        if (count == 0)
                        {
                            return;
                        }
                        request.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                    // With no chunks, the server answers nothing and waits until Dispose, and that
                    // is the stall.
                    if (chunks == 0)
                    {
                        m_Stop.WaitOne();
                        return;
                    }
                    // Content-Length is chunks × 4, which is 48 for 12 chunks, and Connection:
                    // close says the socket is not reused.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + chunks * 4 + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    // WaitOne(delayMs) is both the pause between chunks and the stop check. It
                    // returns false after the delay, so writing goes on, and true once Dispose
                    // sets m_Stop, which ends the loop.
                    for (int i = 0; i < chunks && !m_Stop.WaitOne(delayMs); i++)
                    {
                        stream.Write(new byte[4], 0, 4);
                    }
                }
            }
            catch (Exception)
            {
                // The test has ended and closed the listener.
            }
        }

        public void Dispose()
        {
            // Setting m_Stop first frees a Serve stuck waiting. Stopping the listener then makes a
            // pending AcceptTcpClient throw, which Serve catches.
            m_Stop.Set();
            m_Listener.Stop();
        }
    }
}
