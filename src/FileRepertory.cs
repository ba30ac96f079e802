/*
 * Resolves game data files against an update manifest and a root folder on disk, extracting them
 * from StreamingAssets when they are missing. SetInfo must run first: it parses the manifest and
 * sets the root path, and the other methods rely on that static state. A manifest entry either
 * stands alone at a hash-named path under the root or lives inside a package file at a byte
 * offset. Entries at or above the large-file threshold are queued on a shared streaming
 * decompressor by StartBackgroundTask. Smaller files are extracted on demand when a load finds
 * them missing or the wrong size.
 */
using System.IO;
using System.Collections.Generic;

public class FileRepertory
{
    /// <summary>
    /// Stays null until SetInfo runs. GetFileEntry then returns null and IsAnyFileMissing reports
    /// true.
    /// </summary>
    static UpdateManifest s_UpdateManifest = null;
    
    /// <summary>
    /// 大型文件的阈值      
    /// </summary>
    public const long largeFileThreshold = 1 << 20; // 1M

    static string s_AssetbundleRootPath;

    public FileRepertory()
    {

    }

    public static string assetbundleRootPath
    {
        get { return s_AssetbundleRootPath; }
    }

    /// <summary>
    /// Created once by StartBackgroundTask. While it is null, DecompressIfNeed extracts even large
    /// files itself through StreamingAssetsReader.
    /// </summary>
    static StreamingDecompressor s_StreamingDecompressor;

    /// <summary>
    /// Call this before StartBackgroundTask or any load. Until then the root path is null and no
    /// manifest entries can be found.
    /// </summary>
    public static void SetInfo(string manifestPath, string assetbundleRootPath)
    {
        s_UpdateManifest = UpdateManifest.Parse(manifestPath);
        s_AssetbundleRootPath = assetbundleRootPath;
    }

    /// <summary>
    /// A null result sends the load methods down their fallback path, which treats the key as a
    /// plain path under the root.
    /// </summary>
    public static UpdateFileEntry GetFileEntry(string key)
    {
        if (s_UpdateManifest == null)
        {
            return null;
        }
        return s_UpdateManifest.GetFileEntry(key);
    }

    /// <summary>
    /// Reads the manifest bundled in StreamingAssets and parses it from bytes. The updated manifest
    /// comes from a file path instead.
    /// </summary>
    static UpdateManifest LoadOriginalManifest()
    {
        byte[] manifestContent = StreamingAssetsReader.LoadAllBytes(HotUpdateURLs.manifestFileName);
        return UpdateManifest.Parse(manifestContent);
    }

    /// <summary>
    /// Answers true as soon as one required file is absent, and also when no manifest has been set.
    /// </summary>
    public static bool IsAnyFileMissing()
    {
        if (s_UpdateManifest == null)
        {
            return true;
        }

        // 从StreamingAssets取出原生（未更新）的manifest以比较
        HashSet<string> checkSet = new HashSet<string>();
        UpdateManifest originalManifest = LoadOriginalManifest();

        // 获取「原生（未被更新的）」文件区的文件，检查是否全部存在
        UpdateFileEntry[] fileEntries = originalManifest.GetNewFiles(s_UpdateManifest, true);
        for (int i = 0, imax = fileEntries.Length; i < imax; ++i)
        {
            UpdateFileEntry fileEntry = fileEntries[i];
            string filePath = string.IsNullOrEmpty(fileEntry.PackageName) ? Path.Combine(s_AssetbundleRootPath, fileEntry.HashPath)
                 : Path.Combine(s_AssetbundleRootPath, fileEntry.PackageName);
            // Many entries can share one package file, so each path is tested once. For example,
            // ten entries in one package cost a single File.Exists.
            if (checkSet.Contains(filePath))
                continue;

            if (!File.Exists(filePath))
                return true;

            checkSet.Add(filePath);
        }

        return false;
    }


    /// <summary>
    /// Decides whether a file is extracted by streaming. For example, 2,000,000 bytes gives true
    /// and 500,000 gives false.
    /// </summary>
    public static bool ShouldDecompressBySteam(long targetFileLength)
    {
        return targetFileLength >= largeFileThreshold;
    }

    /// <summary>
    /// Queues every large manifest entry for background extraction. A second call only logs,
    /// because the decompressor already exists.
    /// </summary>
    public static void StartBackgroundTask()
    {
        if (s_UpdateManifest == null)
        {
            UnityEngine.Debug.LogFormat("Manifest is empty, please use SetInfo() to set the params first.");
            return ;
        }

        if (s_StreamingDecompressor != null)
        {
            UnityEngine.Debug.LogFormat("Background task is aready running...");
            return;
        }
        s_StreamingDecompressor = new StreamingDecompressor(null);

        UpdateFileEntry[] fileEntries =  s_UpdateManifest.GetAllFileEntries();
        for(int i = 0, imax = fileEntries.Length; i < imax; ++i)
        {
            UpdateFileEntry fileEntry = fileEntries[i];

            // The source path is relative inside StreamingAssets. The target is the hash-named
            // file under the root, the same path the load methods read.
            string assetPath = GetAssetBundleAssetPath(fileEntry.Key);
            string targetPath = System.IO.Path.Combine(s_AssetbundleRootPath, fileEntry.HashPath);

            // Only large entries are queued here. Small ones are extracted lazily the first time
            // they are loaded.
            if(ShouldDecompressBySteam(fileEntry.FileSize))
            {
                s_StreamingDecompressor.AddTarget(assetPath, targetPath, fileEntry.FileSize);
            }
        }

        s_StreamingDecompressor.StartBackgroundTask();
    }

    /// <summary>
    /// 获取要放进集合里的，原始AB文件（非StreamingAssetsPath下）的相对路径
    /// 如：AssetBundles/Scripts/scripts.assetbundle
    /// 不负责拼接StreamingAssetsPath路径
    /// </summary>
    /// <param name="relativePath"></param>
    /// <returns></returns>
    static string GetAssetBundleAssetPath(string relativePath)
    {
        return Path.Combine(HotUpdateURLs.assetBundlesFolderName, relativePath);
    }

    /// <summary>
    /// Returns whatever the chosen extractor reports, or false when the target already exists with
    /// the expected length.
    /// </summary>
    static bool DecompressIfNeed(string assetPath, string targetPath, long targetFileLength)
    {
        bool shouldDecompressBySteam = ShouldDecompressBySteam(targetFileLength);
        // A large file is only handed to the decompressor once the background task exists, since
        // that decompressor already holds it as a target.
        if(s_StreamingDecompressor != null && shouldDecompressBySteam)
        {
            return s_StreamingDecompressor.DecompressIfNeed(assetPath, targetPath, targetFileLength);
        }
        else
        {
            // Existence and byte length are the only checks; the content is not compared. For
            // example, a 300,000-byte file expected at 310,000 bytes is extracted again.
            if(!File.Exists(targetPath) || new System.IO.FileInfo(targetPath).Length != targetFileLength)
            {
                return StreamingAssetsReader.DecompressTo(assetPath, targetPath, shouldDecompressBySteam);
            }
            return false;
        }
    }

    /// <summary>
    /// 加载AssetBundle文件的二进制数据
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static byte[] LoadFileAllBytes(string name)
    {
        // Three cases follow: a name the manifest doesn't know, a standalone manifest entry, and
        // an entry stored inside a package.
        UpdateFileEntry fileEntry = GetFileEntry(name);
        byte[] bytes = null;
        if (fileEntry == null || string.IsNullOrEmpty(fileEntry.PackageName))
        {
            string fileFullPath = null;

            if (fileEntry == null)
            {
                // The name is not in the manifest, so it is read as a relative path under the root
                // without any extraction.
                fileFullPath = Path.Combine(s_AssetbundleRootPath, name);
            }
            else
            {
                fileFullPath = Path.Combine(s_AssetbundleRootPath, fileEntry.HashPath);
                // Makes sure the hash-named file is present and the right size before it is read.
                // The return value is not used.
                DecompressIfNeed(GetAssetBundleAssetPath(fileEntry.Key), fileFullPath, fileEntry.FileSize);
            }



            bytes = File.ReadAllBytes(fileFullPath);
        }
        else
        {
            string fileFullPath = Path.Combine(s_AssetbundleRootPath, fileEntry.PackageName);
            using (FileStream fileStream = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, (int)fileEntry.FileSize))
            {
                bytes = new byte[fileEntry.FileSize];
                // An entry occupies FileSize bytes starting at PackageOffset. For example, offset
                // 4096 and size 1000 cover bytes 4096 to 5095.
                fileStream.Seek(fileEntry.PackageOffset, SeekOrigin.Begin);
                fileStream.Read(bytes, 0, bytes.Length);
            }
        }
        return bytes;
    }

    /// <summary>
    /// 加载AssetBundle
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static UnityEngine.AssetBundle LoadAssetBundle(string name)
    {
        UnityEngine.AssetBundle assetBundle = null;
        UpdateFileEntry fileEntry = GetFileEntry(name);

        // Path selection matches LoadFileAllBytes, but the path is handed to Unity instead of
        // being read into memory.
        if (fileEntry == null || string.IsNullOrEmpty(fileEntry.PackageName))
        {
            string fileFullPath = null;

            if (fileEntry == null)
            {
                fileFullPath = Path.Combine(s_AssetbundleRootPath, name);
            }
            else
            {
                fileFullPath = Path.Combine(s_AssetbundleRootPath, fileEntry.HashPath);
                DecompressIfNeed(GetAssetBundleAssetPath(fileEntry.Key), fileFullPath, fileEntry.FileSize);
            }

            assetBundle = UnityEngine.AssetBundle.LoadFromFile(fileFullPath);
        }
        else
        {
            string fileFullPath = Path.Combine(s_AssetbundleRootPath, fileEntry.PackageName);
            // A CRC of 0 skips Unity's CRC check, and the offset makes Unity read the bundle from
            // inside the package file.
            assetBundle = UnityEngine.AssetBundle.LoadFromFile(fileFullPath, 0, (ulong)fileEntry.PackageOffset);

        }
        return assetBundle;
    }

}
