/*
 * Gives every test a fresh launch and a local HTTP server. LaunchTest makes a unique temp root
 * with persistent, streaming and data folders, copies Resources from the test output into data,
 * points Host and the UNITY_STREAMING_ASSETS environment variable at them, and resets the
 * project's statics, Config included, through reflection. Its helpers write streaming files, lay
 * out a full Zstandard-packed package with its manifest, and find, read and click the open message
 * box. TestServer takes a free loopback port, answers from a background thread with bytes put by
 * path, and records the path and query of every request. Since all of this is static state, the
 * assembly turns off parallel test runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The project keeps its state in statics, as the game does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firstpass.Tests
{
    /// <summary>
    /// A fresh launch: an empty scene, new persistent, data and streaming folders, the project's
    /// statics as at start-up and Config as its settings file has it.
    /// </summary>
    public abstract class LaunchTest : IDisposable
    {
        protected readonly string root;
        protected readonly string persistent;
        protected readonly string streaming;

        /// <summary>
        /// Config's public static values in GetFields order, captured on the first RestoreConfig
        /// and kept for the whole process.
        /// </summary>
        static object[] s_ConfigValues;

        [DllImport("libc", EntryPoint = "setenv")]
        static extern int setenv(string name, string value, int overwrite);

        protected LaunchTest()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test has its own root
            // and never sees files left by another.
            root = Path.Combine(Path.GetTempPath(), "firstpass-tests", Guid.NewGuid().ToString("N"));
            persistent = Path.Combine(root, "persistent");
            streaming = Path.Combine(root, "streaming");
            Directory.CreateDirectory(persistent);
            Directory.CreateDirectory(streaming);
            string data = Path.Combine(root, "data");
            // Directory.GetFiles throws if Resources is missing from the test output; if it has no
            // files, no data folder is created.
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "Resources"), Path.Combine(data, "Resources"));

            Host.Reset();
            Host.persistentDataPath = persistent;
            Host.dataPath = data;
            SetStreamingAssets(streaming);
            Host.systemLanguage = SystemLanguage.English;
            Host.systemMemorySize = 4096;
            // Statics are reset last, once Host already points at the new folders.
            ResetStatics();
        }

        /// <summary>The native asset reads look the folder up in the process environment.</summary>
        protected static void SetStreamingAssets(string path)
        {
            Host.streamingAssetsPath = path;
            // An overwrite flag of 1 replaces the value a previous test set; the return code is
            // not checked.
            setenv("UNITY_STREAMING_ASSETS", path, 1);
        }

        static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // GetRelativePath keeps the subfolder layout; File.Copy without overwrite would
                // throw on an existing target, which a fresh root does not have.
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        static void SetStatic(Type type, string field, object value)
        {
            // A misspelt or renamed field makes GetField return null and SetValue throw
            // NullReferenceException, so the test fails at once.
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        protected static void ResetStatics()
        {
            // The log and the reader are shut down here too, so anything a previous test left open
            // is closed before its fields are cleared.
            Log.Close();
            StreamingAssetsReader.Deinit();
            FirstpassServers.Reset();
            FirstpassServers.networkType = FirstpassNetworkType.Inner;
            // Private singletons go back to null and private lists to new empty ones.
            SetStatic(typeof(Localization.LanguageManager), "s_instance", null);
            SetStatic(typeof(Localization.LanguageManager), "s_LocalizationTextList", new HashSet<Localization.LocalizationText>());
            SetStatic(typeof(HttpFootStep), "inst", null);
            SetStatic(typeof(FileRepertory), "s_UpdateManifest", null);
            SetStatic(typeof(FileRepertory), "s_StreamingDecompressor", null);
            SetStatic(typeof(FirstpassMessageBox), "messageBoxList", new List<FirstpassMessageBox>());
            SetStatic(typeof(OverridedConfig), "s_AdditionalLanguages", new List<string>());
            GameStart.isShowingExitBox = false;
            RestoreConfig();
            Debug.logger.filterLogType = LogType.Log;
        }

        /// <summary>
        /// Sets Config back to what it loaded from its settings file on first use, so one test's
        /// changes do not reach the next.
        /// </summary>
        static void RestoreConfig()
        {
            FieldInfo[] fields = typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Static);
            // The ?? means values are read only on the first call; as tests run one at a time,
            // that first call comes from a LaunchTest constructor before any test body changes
            // Config.
            s_ConfigValues = s_ConfigValues ?? Array.ConvertAll(fields, field => field.GetValue(null));
            for (int i = 0; i < fields.Length; i++)
            {
                // Every later call only writes the captured values back.
                fields[i].SetValue(null, s_ConfigValues[i]);
            }
        }

        public virtual void Dispose()
        {
            Log.Close();
            StreamingAssetsReader.Deinit();
            Host.Reset();
        }

        protected static byte[] Zstd(byte[] data)
        {
            using (var compressor = new ZstdSharp.Compressor())
            {
                // Packed without a dictionary, unlike the dictionary payload in
                // StreamingAssetsReaderTests.
                return compressor.Wrap(data).ToArray();
            }
        }

        protected static string Md5(byte[] data)
        {
            // Lower-case hex, 32 characters, the hash format WritePackage puts into manifest
            // entries.
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant();
        }

        protected void WriteStreaming(string assetPath, byte[] data)
        {
            string path = Path.Combine(streaming, assetPath);
            // Creates subfolders such as AssetBundles before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Lays out a full package: version.bytes, sign.bytes, manifest.bytes and each file
        /// Zstandard-compressed under AssetBundles, listed with its size and MD5.
        /// </summary>
        protected UpdateManifest WritePackage(string version, IDictionary<string, byte[]> files)
        {
            WriteStreaming(HotUpdateURLs.versionFileName, Encoding.UTF8.GetBytes(version));
            // The sign file holds the full-package flag followed by a newline.
            WriteStreaming(HotUpdateURLs.signFileName, Encoding.UTF8.GetBytes(GameSign.PackageFlag.FULL_PACKAGE_FLAG + "\n"));
            var manifest = new UpdateManifest();
            foreach (var file in files)
            {
                WriteStreaming("AssetBundles/" + file.Key, Zstd(file.Value));
                // The manifest lists the uncompressed length and the MD5 of the uncompressed
                // bytes, while the file written is the Zstandard-packed form.
                manifest.AddFileEntry(file.Key, file.Value.Length, Md5(file.Value));
            }
            var ms = new MemoryStream();
            // The manifest is serialized into memory and written as the manifest file; it is also
            // returned so tests can compare against it.
            manifest.SaveTo(ms);
            WriteStreaming(HotUpdateURLs.manifestFileName, ms.ToArray());
            return manifest;
        }

        /// <summary>The game assembly stand-in, as the package ships it.</summary>
        protected static byte[] GameAssembly()
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"));
        }

        /// <summary>The scene the game starts with: MainCanvas and an object with GameStart.</summary>
        protected static GameStart StartGame()
        {
            // MainCanvas is created first so it already exists when GameStart is added.
            new GameObject("MainCanvas").AddComponent<Canvas>();
            return new GameObject("GameStart").AddComponent<GameStart>();
        }

        /// <summary>The open message box, or null.</summary>
        protected static GameObject MessageBox()
        {
            // Unity adds "(Clone)" to the names of instantiated objects.
            return GameObject.Find("FirstpassMessageBox(Clone)");
        }

        protected static string MessageText()
        {
            GameObject box = MessageBox();
            // Unity's bool conversion is false for a null or destroyed object, so no open box
            // gives null.
            return box ? box.transform.Find("Content/Label/Text").GetComponent<UnityEngine.UI.Text>().text : null;
        }

        /// <summary>Clicks OKButton, CancelButton or CloseButton of the open box.</summary>
        protected static void Click(string button)
        {
            // CloseButton sits straight under Content; OKButton and CancelButton sit under
            // Content/Buttons.
            string path = button == "CloseButton" ? "Content/CloseButton" : "Content/Buttons/" + button;
            // Runs the button's listeners directly; with no box open, MessageBox() is null and
            // this throws.
            MessageBox().transform.Find(path).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 serving files by path, and recording each request's URL.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();
        public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        public readonly List<string> requests = new List<string>();
        public readonly string url;

        public TestServer()
        {
            int port;
            // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
            // bind it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port;
            // HttpListener prefixes have to end with "/".
            m_Listener.Prefixes.Add(url + "/");
            m_Listener.Start();
            // A background thread does not keep the process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose stops the listener, and returning then ends
                    // the thread.
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                lock (requests)
                {
                    // The query is kept, so tests can match requests with StartsWith or Contains.
                    requests.Add(context.Request.Url.PathAndQuery);
                }
                byte[] body;
                lock (files)
                {
                    // Lookup uses AbsolutePath without the query; a path put with a null body
                    // answers 404, as does an unknown one.
                    files.TryGetValue(context.Request.Url.AbsolutePath, out body);
                }
                try
                {
                    context.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null)
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away or the server was stopped while answering.
                }
            }
        }

        public void Put(string path, byte[] body)
        {
            lock (files)
            {
                // Putting the same path again replaces its body, which tests use to change a
                // response between retries.
                files[path] = body;
            }
        }

        public void Put(string path, string body)
        {
            Put(path, Encoding.UTF8.GetBytes(body));
        }

        public void Dispose()
        {
            m_Listener.Stop();
            m_Listener.Close();
        }
    }
}
