/*
 * Reads the raw bytes of packaged streaming assets on Android and writes them to files, either as
 * stored or zstd-decompressed. Init must run first: it caches the streaming assets path, decides
 * whether assets sit inside an OBB zip or are read through the native asset manager calls, indexes
 * the OBB entries when needed, and builds the shared decompressor with the optional zdict.bytes
 * dictionary. LoadAllBytes routes every read to one of the two sources. DecompressTo,
 * DecompressData and ExtractTo build on it, and Deinit releases the archive and the decompressor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

using UnityEngine;

using SharpCompress.Compressor;
using SharpCompress.Compressor.Zstd;
using SharpCompress.Archive;
using SharpCompress.Archive.Zip;
using SharpCompress.Archive.Rar;
using SharpCompress.Common;
using minilzo;

using Debug = UnityEngine.Debug;

public static class StreamingAssetsReader
{
    // Android API
    private const string DllName = "zstd";

    public const string zdictFileName = "zdict.bytes";

    // Obb asset
    private static object s_AndroidAssetManagerLock = new object();
    /// <summary>
    /// Guards the shared OBB archive and its entry index, which are read and replaced across
    /// threads.
    /// </summary>
    private static object s_ObbArchiveLock = new object();
    private static bool s_IsObbAssets = false;
    private static string s_ObbFilePath = null;
    private static ZipArchive s_ObbArchive = null;
    /// <summary>
    /// Maps each zip entry key, such as "assets/x.bytes", to its entry, so lookups need no scan of
    /// the archive.
    /// </summary>
    private static Dictionary<string, IArchiveEntry> s_ObbEntries = null;

    /// <summary>
    /// Makes repeated Init or Deinit calls return early.
    /// </summary>
    private static bool s_Init = false;

    /// <summary>
    /// 小文件解压的实例，多线程使用时需加锁。
    /// 当一个Frame的解压任务较多时，可能会等待解压。
    /// 在主线程中滥用 StreamingAssetsReader.DecompressTo 进行同步的解压操作会引起性能下降。
    /// </summary>
    private static Decompressor s_SmallFileDecompress = null;

    [DllImport(DllName, EntryPoint = "Android_GetAssetStreamData", CallingConvention = CallingConvention.Cdecl)]
    extern static int Android_GetAssetStreamData(string assetPath, int offset, IntPtr buf, int bufOffset, int length);

    [DllImport(DllName, EntryPoint = "Android_GetAssetLength", CallingConvention = CallingConvention.Cdecl)]
    extern static int Android_GetAssetLength(string assetPath);

    /// <summary>
    /// 从Android的assetmanager接口中获取asset数据的指定部分
    /// </summary>
    /// <param name="assetPath"></param>
    /// <param name="offset"></param>
    /// <param name="buf"></param>
    /// <param name="bufOffset"></param>
    /// <param name="length"></param>
    /// <returns>实际读取的数据量。-1代表出错。</returns>
    private static int Android_GetAssetStreamData_CS(string assetPath, int offset, byte[] buf, int bufOffset, int length)
    {
        var result = 0;
        // buf is handed to the native call as a pointer made by ArraySegmentPtr, and the using
        // block disposes it after the call returns.
        using (var bufPtr = new ArraySegmentPtr(new ArraySegment<byte>(buf)))
        {
            lock (s_AndroidAssetManagerLock)
            {
                // The caller treats a negative result as failure.
                result = Android_GetAssetStreamData(assetPath, offset, (IntPtr)bufPtr, bufOffset, length);
            }
        }
        return result;
    }

    /// <summary>
    /// 从Android的assetmanager接口中获取asset的实际长度
    /// </summary>
    /// <param name="assetPath"></param>
    /// <returns>asset数据流的长度。-1代表出错。</returns>
    private static int Android_GetAssetLength_CS(string assetPath)
    {
        var result = -1;
        lock (s_AndroidAssetManagerLock)
        {
            result = Android_GetAssetLength(assetPath);
        }
        return result;
    }

    /// <summary>
    /// 调用MainActivity的函数
    /// </summary>
    /// <param name="methodName"></param>
    /// <param name="args"></param>
    static T CallOnMainActivity<T>(string methodName, params System.Object[] args)
    {
        // Both Java references are disposed after the call, and the method runs on whatever
        // activity is current at that moment.
        using (var playerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        using (var playerActivityContext = playerClass.GetStatic<AndroidJavaObject>("currentActivity"))
        {
            return playerActivityContext.Call<T>(methodName, args);
        }
    }

    /// <summary>
    /// 从Android的原生接口中获取asset的原始数据
    /// </summary>
    /// <param name="assetPath"></param>
    /// <returns></returns>
    static byte[] ExtractAssetDataFromAndroid(string assetPath)
    {
        byte[] result = null;
        // The length is fetched first so the whole asset can be read into one buffer, starting
        // from offset 0.
        var length = Android_GetAssetLength_CS(assetPath);
        if (length < 0)
        {
            Debug.LogErrorFormat("Get asset length '{0}' from Android NATIVE Failed!! Result = {1}.", assetPath, length);
            return null;
        }
        result = new byte[length];
        var r = Android_GetAssetStreamData_CS(assetPath, 0, result, 0, length);
        // Only a negative result is treated as failure.
        if (r < 0)
        {
            Debug.LogErrorFormat("Get asset data '{0}' from Android NATIVE Failed!! Result = {1}.", assetPath, r);
            return null;
        }

        return result;
    }

    /// <summary>
    /// 从obb中获取asset的原始数据
    /// </summary>
    /// <param name="assetPath"></param>
    /// <returns></returns>
    static byte[] ExtractAssetDataFromObb(string assetPath)
    {
        // 在Obb中的文件路径含有 assets/ 的固定前缀
        var key = string.Format("assets/{0}", assetPath);
        byte[] result = null;
        lock (s_ObbArchiveLock)
        {
            IArchiveEntry entry = null;
            if (s_ObbEntries.TryGetValue(key, out entry))
            {
                var length = entry.Size;
                // The buffer is sized to the entry's size, and the MemoryStream over it receives
                // the extracted bytes.
                result = new byte[length];
                using (var ms = new MemoryStream(result))
                {
                    entry.WriteTo(ms);
                }
            }
            else
            {
                // A missing key returns null after this error, the same as a failed native read.
                Debug.LogErrorFormat("Obb file does not contains key :{0}", key);
            }
        }
        return result;
    }

    /// <summary>
    /// 初始化obb目录的访问器
    /// </summary>
    static void InitObbArchive()
    {
        lock (s_ObbArchiveLock)
        {
            // 先通过unity的plugin，获取obb文件的路径 
            s_ObbFilePath = CallOnMainActivity<string>("GetAPKExpansionFile");
            Debug.LogFormat("Android OBB file path:{0}", s_ObbFilePath);
            // 初始化压缩包文件对象
            s_ObbArchive = ZipArchive.Open(s_ObbFilePath, (string)null);
            s_ObbEntries = new Dictionary<string, IArchiveEntry>();
            foreach (var entry in s_ObbArchive.Entries)
            {
                s_ObbEntries.Add(entry.Key, entry);
            }
        }
    }

    /// <summary>
    /// 销毁obb的访问器
    /// </summary>
    static void DeinitObbArchive()
    {
        lock (s_ObbArchiveLock)
        {
            if (s_ObbArchive != null)
            {
                // Only the archive is disposed here. The entry index stays set until the next
                // InitObbArchive replaces it.
                s_ObbArchive.Dispose();
                s_ObbArchive = null;
            }
        }
    }
    #region Public

    static string streamingAssetsPath = null;
    /// <summary>
    /// 启用功能
    /// </summary>
    public static void Init()
    {
        if (s_Init)
        {
            return;
        }
        // 初始化streamingAssetsPath，避免多线程调用造成的异常
        streamingAssetsPath = Application.streamingAssetsPath;
        // A path ending in ".obb!/assets" points inside an expansion file, which selects the OBB
        // source for every later read.
        s_IsObbAssets = streamingAssetsPath.EndsWith(".obb!/assets");
        if (s_IsObbAssets)
        {
            // The OBB index must exist before the dictionary load below, because LoadAllBytes
            // reads that index whenever s_IsObbAssets is set.
            InitObbArchive();
        }
        Debug.LogFormat("SteamingAssetPath:{0}", streamingAssetsPath);

        // When zdict.bytes cannot be read, zdict is null and the decompressor is built without a
        // dictionary, as the next log line reports.
        var zdict = LoadAllBytes(zdictFileName);

        // 初始化解压使用的实例
        s_SmallFileDecompress = new Decompressor(new DecompressionOptions(zdict));
        Debug.LogFormat("Create decompressor {0} finished.", zdict != null ? "with dictionary" : "without dictionary");

        // Set last, so an exception earlier in Init leaves s_Init false and a later Init runs
        // again.
        s_Init = true;
    }

    /// <summary>
    /// 停用功能，清理资源
    /// </summary>
    public static void Deinit()
    {
        if (!s_Init)
        {
            return;
        }

        if (s_IsObbAssets)
        {
            DeinitObbArchive();
        }
        // The shared decompressor's native context is released; the next Init makes a new one.
        lock (s_SmallFileDecompress)
        {
            s_SmallFileDecompress.Dispose();
        }

        s_Init = false;
    }
    static byte[] LoadFromFileIO(string assetPath)
    {
        // Joins the cached path and assetPath with '/', and returns null when no such file exists.
        string path = string.Format("{0}/{1}", streamingAssetsPath, assetPath);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    static bool DecompressByStream(byte[] data, string targetPath)
    {
        // The streams are closed on both paths. On failure the target file may be left partly
        // written, and StreamingDecompressor's length check then treats it as not done.
        MemoryStream ms = new MemoryStream(data);
        FileStream fs = null;
        ZstdStream zs = null;
        try
        {
            zs = new ZstdStream(ms, SharpCompress.Compressor.CompressionMode.Decompress);
            // FileMode.Create truncates any existing file, and FileShare.Read lets other readers
            // open it while it is being written.
            fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            TransferStream(zs, fs);
            fs.Close();
            zs.Close();
            ms.Close();
        }
        catch(Exception e)
        {
            Debug.LogError(e.ToString());
            if(fs != null)
            {
                fs.Close();
            }
            if(zs != null)
            {
                zs.Close();
            }
            if(ms != null)
            {
                ms.Close();
            }
            return false;
        }
        return true;
    }

    static long TransferStream(Stream source, Stream destination)
    {
        // Copies in 128 KiB chunks until Read returns 0, so only one buffer is held regardless of
        // file size. The return value is the total number of bytes copied.
        var array = new byte[BufferSize];
        int count;
        long total = 0;
        while ((count = source.Read(array, 0, array.Length)) != 0)
        {
            total += count;
            destination.Write(array, 0, count);
        }
        return total;
    }

    /// <summary>
    /// 从资源包中获取文件数据
    /// </summary>
    /// <param name="assetPath"></param>
    /// <returns></returns>
    public static byte[] LoadAllBytes(string assetPath)
    {
        // Neither branch checks s_Init. Without Init, s_IsObbAssets is false and reads go to the
        // native asset manager.
        byte[] result = null;
        if (s_IsObbAssets)
        {
            result = ExtractAssetDataFromObb(assetPath);
        }
        else
        {
            result = ExtractAssetDataFromAndroid(assetPath);
        }

        return result;
    }

    /// <summary>
    /// 从资源包中加载UTF8编码的数据
    /// </summary>
    /// <param name="assetPath"></param>
    /// <returns></returns>
    public static string LoadAsUTF8String(string assetPath)
    {
        var data = LoadAllBytes(assetPath);
        if (data != null)
        {
            return Encoding.UTF8.GetString(data);
        }

        // Returns null rather than an empty string when the asset could not be read.
        return null;
    }

    /// <summary>
    /// 小文件解压时的缓冲区大小
    /// </summary>
    private const int BufferSize = 0x20000;

    /// <summary>
    /// 从资源包中直接解压文件
    /// </summary>
    /// <param name="assetPath">assetPath</param>
    /// <param name="targetPath">targetPath</param>
    /// <param name="useStream">是否使用流式压缩，超大文件可能需要使用这个选项，其他情况使用一次性解压（节省内存）。</param>
    /// <returns></returns>
    public static bool DecompressTo(string assetPath, string targetPath, bool useStream)
    {
        // Timing is measured only when Config.IsExternalRelease is false; a null stopwatch turns
        // the timing below off.
        var sw = Config.IsExternalRelease ? null : Stopwatch.StartNew();
        var data = LoadAllBytes(assetPath);
        if (data == null)
        {
            if (sw != null)
            {
                sw.Stop();
            }
            return false;
        }

        // Missing parent directories are created so the write does not fail for a new nested path.
        var targetDir = Path.GetDirectoryName(targetPath);
        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        bool result = false;

        if (!useStream)
        {
            byte[] ns = null;
            // One decompressor instance is shared by every thread, so it is locked here. The whole
            // decompressed output is held in memory before it is written.
            lock (s_SmallFileDecompress)
            {
                ns = s_SmallFileDecompress.Unwrap(data, ulong.MaxValue);
            }

            File.WriteAllBytes(targetPath, ns);
            result = true;
        }
        else
        {
            result = DecompressByStream(data, targetPath);
        }

        if (sw != null)
        {
            sw.Stop();
            // Only calls slower than 50 ms are logged; for example, 0.08 s is reported and 0.03 s
            // is not.
            if (sw.Elapsed.TotalSeconds > 0.05)
            {
                UnityEngine.Debug.LogFormat("Decompress asset form {0} to {1} cost {2}s.", assetPath, targetPath, sw.Elapsed.TotalSeconds);
            }
        }

        return result;
    }

    /// <summary>
    /// 直接解压数据
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static byte[] DecompressData(byte[] data)
    {
        byte[] ns = null;
        // Uses the same lock as DecompressTo, so calls from several threads take turns on the one
        // decompressor.
        lock (s_SmallFileDecompress)
        {
            ns = s_SmallFileDecompress.Unwrap(data, ulong.MaxValue);
        }
        return ns;
    }

    /// <summary>
    /// 从资源包中直接释放文件
    /// </summary>
    /// <param name="assetPath">assetPath</param>
    /// <param name="targetPath">targetPath</param>
    /// <returns></returns>
    public static bool ExtractTo(string assetPath, string targetPath)
    {
        var data = LoadAllBytes(assetPath);
        if (data == null)
        {
            return false;
        }

        var targetDir = Path.GetDirectoryName(targetPath);
        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        // The asset is written as stored, without decompression, and replaces any existing file.
        File.WriteAllBytes(targetPath, data);
        return true;
    }

    #endregion // Public
}
