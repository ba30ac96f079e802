/*
 * Describes hot-update content as a manifest of packages and files, each with a size and a hash,
 * and stores it as UTF-8 text. The text holds a count line, that many comma-separated package
 * lines, then a second count line and that many file lines. Parse and SaveTo read and write this
 * format, and AddAssetbundleFiles builds entries from a build output folder. GetNewFiles,
 * GetNewPackages and IsAnyFileNew compare an old manifest with a new one to choose what to
 * download. The size helpers total those choices, and StripFiles prunes entries by key.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

/// <summary>
/// One file in the manifest. PackageName and PackageOffset are set only when the file is stored
/// inside a package.
/// </summary>
public class UpdateFileEntry
{
    public string Key { get; set; }
    public long FileSize { get; set; }
    public string Hash { get; set; }
    public string PackageName { get; set; }
    public long PackageOffset { get; set; }

    /// <summary>
    /// Swaps the file name for the hash and keeps the directory: Key "a/b/c.ab" with Hash "h1"
    /// gives "a/b/h1". A key with no directory gives the bare hash.
    /// </summary>
    public string HashPath
    {
        get
        {
            // 适应5.3.4加入打AB's hash进文件名
            var parent = Path.GetDirectoryName(Key);
            if (string.IsNullOrEmpty(parent))
            {
                return Hash;
            }
            return string.Format("{0}/{1}", parent, Hash);
        }
    }

    public UpdateFileEntry()
    {

    }

    /// <summary>
    /// Expects "key,size,hash" or "key,size,hash,package,offset". Fewer than three fields throws,
    /// and so does a non-numeric size. Package fields are read only when there are more than four
    /// fields, so a line with exactly four ignores its fourth. A key containing a comma would be
    /// split wrongly.
    /// </summary>
    public static UpdateFileEntry Parse(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        var entry = new UpdateFileEntry();
        var att = s.Split(new[] { ',' });
        entry.Key = att[0];
        entry.FileSize = Convert.ToInt64(att[1]);
        entry.Hash = att[2];
        if (att.Length > 4)
        {
            entry.PackageName = att[3];
            entry.PackageOffset = Convert.ToInt64(att[4]);
        }
        return entry;
    }

    public override string ToString()
    {
        // An empty PackageName writes only three fields. An entry added with the default ""
        // therefore reads back with a null PackageName.
        if (!string.IsNullOrEmpty(this.PackageName))
        {
            return string.Format("{0},{1},{2},{3},{4}", this.Key, this.FileSize, this.Hash, this.PackageName, this.PackageOffset);
        }
        return string.Format("{0},{1},{2}", this.Key, this.FileSize, this.Hash);
    }
}

public class UpdatePackageEntry
{
    public string Key { get; set; }
    public long FileSize { get; set; }
    public long UncompressSize { get; set; }
    public string Hash { get; set; }

    public UpdatePackageEntry()
    {

    }

    /// <summary>
    /// Needs exactly the order key, compressed size, uncompressed size, hash, which is the order
    /// ToString writes.
    /// </summary>
    public static UpdatePackageEntry Parse(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        var entry = new UpdatePackageEntry();
        var att = s.Split(new[] { ',' });
        entry.Key = att[0];
        entry.FileSize = Convert.ToInt64(att[1]);
        entry.UncompressSize = Convert.ToInt64(att[2]);
        entry.Hash = att[3];
        return entry;
    }

    public override string ToString()
    {
        return string.Format("{0},{1},{2},{3}", this.Key, this.FileSize, this.UncompressSize, this.Hash);
    }
}

/// <summary>
/// Keeps entries in two dictionaries keyed by Key, so each key appears once per kind. Add methods
/// refuse duplicates, and Refresh methods overwrite an existing entry.
/// </summary>
public class UpdateManifest
{
    private Dictionary<string, UpdatePackageEntry> mPackages = new Dictionary<string, UpdatePackageEntry>();
    private Dictionary<string, UpdateFileEntry> mFiles = new Dictionary<string, UpdateFileEntry>();

    public UpdateManifest()
    {
    }

    public long TotalPackageSize
    {
        get
        {
            long size = 0;
            foreach (var item in mPackages.Values)
            {
                size += item.FileSize;
            }
            return size;
        }
    }

    public long TotalPackageUncompressSize
    {
        get
        {
            long size = 0;
            foreach (var item in mPackages.Values)
            {
                size += item.UncompressSize;
            }
            return size;
        }
    }

    public long TotalFileSize
    {
        get
        {
            long size = 0;
            foreach (var item in mFiles.Values)
            {
                size += item.FileSize;
            }
            return size;
        }
    }

    /// <summary>
    /// Returns null when there are no files or every size is 0. On equal sizes the first one
    /// enumerated is kept.
    /// </summary>
    public UpdateFileEntry FileWithMaxSize
    {
        get
        {
            UpdateFileEntry afileEntry = null;
            long size = 0;
            foreach (var item in mFiles.Values)
            {
                if (item.FileSize > size)
                {
                    size = item.FileSize;
                    afileEntry = item;
                }
            }

            return afileEntry;
        }
    }

    public void ClearPackages()
    {
        mPackages.Clear();
    }

    public void ClearFiles()
    {
        mFiles.Clear();
    }

    /// <summary>
    /// On a duplicate key it logs a warning, returns null and leaves the existing entry untouched.
    /// </summary>
    public UpdatePackageEntry AddPackageEntry(string key, long fileSize, long uncompressSize, string hash)
    {
        if (mPackages.ContainsKey(key))
        {
            Debug.LogWarning(string.Format("Package Entry {0} is already exist.", key));
            return null;
        }
        var entry = new UpdatePackageEntry();
        entry.Key = key;
        entry.FileSize = fileSize;
        entry.UncompressSize = uncompressSize;
        entry.Hash = hash;
        mPackages[key] = entry;
        return entry;
    }

    public UpdatePackageEntry AddPackageEntry(UpdatePackageEntry e)
    {
        if (mPackages.ContainsKey(e.Key))
        {
            Debug.LogWarning(string.Format("Package Entry {0} is already exist.", e.Key));
            return null;
        }

        mPackages.Add(e.Key, e);
        return e;
    }

    /// <summary>
    /// Updates the existing instance in place, so anyone already holding that entry sees the new
    /// values.
    /// </summary>
    public UpdatePackageEntry RefreshPackageEntry(string key, long fileSize, long uncompressSize, string hash)
    {
        UpdatePackageEntry entry = null;
        if (!mPackages.TryGetValue(key, out entry))
        {
            entry = new UpdatePackageEntry();
            entry.Key = key;
            mPackages.Add(key, entry);
        }
        entry.FileSize = fileSize;
        entry.UncompressSize = uncompressSize;
        entry.Hash = hash;
        return entry;
    }

    public UpdatePackageEntry RefreshPackageEntry(UpdatePackageEntry newEntry)
    {
        return RefreshPackageEntry(newEntry.Key, newEntry.FileSize, newEntry.UncompressSize, newEntry.Hash);
    }

    public bool RemovePackageEntry(string key)
    {
        return mPackages.Remove(key);
    }

    /// <summary>
    /// The empty packageName default means "not in a package", which ToString writes as a
    /// three-field line.
    /// </summary>
    public UpdateFileEntry AddFileEntry(string key, long fileSize, string hash, string packageName = "", long packageOffset = 0)
    {
        if (mFiles.ContainsKey(key))
        {
            Debug.LogWarning(string.Format("File Entry {0} is already exist.", key));
            return null;
        }
        var entry = new UpdateFileEntry();
        entry.Key = key;
        entry.FileSize = fileSize;
        entry.Hash = hash;
        entry.PackageName = packageName;
        entry.PackageOffset = packageOffset;
        mFiles[key] = entry;
        return entry;
    }

    public UpdateFileEntry AddFileEntry(UpdateFileEntry e)
    {
        if (mFiles.ContainsKey(e.Key))
        {
            Debug.LogWarning(string.Format("File Entry {0} is already exist.", e.Key));
            return null;
        }
        mFiles.Add(e.Key, e);
        return e;
    }

    /// <summary>
    /// Calling this without package arguments resets any package name and offset already recorded
    /// on the entry.
    /// </summary>
    public UpdateFileEntry RefreshFileEntry(string key, long fileSize, string hash, string packageName = "", long packageOffset = 0)
    {
        UpdateFileEntry entry = null;
        if (!mFiles.TryGetValue(key, out entry))
        {
            entry = new UpdateFileEntry();
            entry.Key = key;
            mFiles.Add(key, entry);
        }
        entry.FileSize = fileSize;
        entry.Hash = hash;
        entry.PackageName = packageName;
        entry.PackageOffset = packageOffset;
        return entry;
    }

    /// <summary>
    /// Copies values field by field rather than sharing instances, so later edits to the source
    /// entries do not reach this manifest.
    /// </summary>
    public void RefreshFileEntries(UpdateFileEntry[] files)
    {
        for (int i = 0, imax = files.Length; i < imax; ++i)
        {
            RefreshFileEntry(files[i]);
        }
    }

    public void RefreshFileEntries(UpdateManifest otherManifest)
    {
        RefreshFileEntries(otherManifest.GetAllFileEntries());
    }

    public UpdateFileEntry RefreshFileEntry(UpdateFileEntry newEntry)
    {
        return RefreshFileEntry(newEntry.Key, newEntry.FileSize, newEntry.Hash, newEntry.PackageName, newEntry.PackageOffset);
    }

    public bool RemoveFileEntry(string key)
    {
        return mFiles.Remove(key);
    }

    public UpdatePackageEntry GetPackageEntry(string key)
    {
        UpdatePackageEntry e = null;
        mPackages.TryGetValue(key, out e);
        return e;
    }

    public UpdateFileEntry GetFileEntry(string key)
    {
        UpdateFileEntry entry = null;
        mFiles.TryGetValue(key, out entry);
        return entry;
    }

    public bool ContainsPackageEntry(string key)
    {
        return mPackages.ContainsKey(key);
    }

    public bool ContainsFileEntry(string key)
    {
        return mFiles.ContainsKey(key);
    }

    /// <summary>
    /// Returns a fresh array of the live entry objects; changing an element changes the manifest.
    /// </summary>
    public UpdatePackageEntry[] GetAllPackageEntries()
    {
        var entries = new UpdatePackageEntry[mPackages.Count];
        int ii = 0;
        foreach (UpdatePackageEntry entry in mPackages.Values)
        {
            entries[ii++] = entry;
        }
        return entries;
    }

    public UpdateFileEntry[] GetAllFileEntries()
    {
        var entries = new UpdateFileEntry[mFiles.Count];
        int ii = 0;
        foreach (UpdateFileEntry entry in mFiles.Values)
        {
            entries[ii++] = entry;
        }
        return entries;
    }

    /// <summary>
    /// The "AssetBundles" manifest file is hashed with MD5, while each bundle uses the hash
    /// recorded in the AssetBundleManifest. The manifest file must exist or FileInfo.Length throws.
    /// A bundle missing on disk is skipped with a warning.
    /// </summary>
    public void AddAssetbundleFiles(string assetbundleDir, AssetBundleManifest abManifest)
    {
        string key = "AssetBundles";
        string fpath = Path.Combine(assetbundleDir, key);
        FileInfo fileInfo = new FileInfo(fpath);
        AddFileEntry(key, fileInfo.Length, CalculateFileMD5(fpath));

        string[] abList = abManifest.GetAllAssetBundles();
        for (int ii = 0, iimax = abList.Length; ii < iimax; ++ii)
        {
            key = abList[ii];
            fpath = Path.Combine(assetbundleDir, key);
            fileInfo = new FileInfo(fpath);

            if (fileInfo.Exists)
            {
                AddFileEntry(key, fileInfo.Length, abManifest.GetAssetBundleHash(key).ToString());
            }
            else
            {
                Debug.LogWarningFormat("{0} is not exist.", fpath);
            }
        }
    }

    /// <summary>
    /// Produces 32 lowercase hex characters, two per byte of the 16-byte MD5. The file must already
    /// exist.
    /// </summary>
    public static string CalculateFileMD5(string filePath)
    {
        FileStream fileStream = new FileStream(filePath, FileMode.Open);
        System.Security.Cryptography.MD5 md5Calculator = System.Security.Cryptography.MD5.Create();
        byte[] hash = md5Calculator.ComputeHash(fileStream);
        fileStream.Close();

        var hashStr = new StringBuilder();
        for (int ii = 0, iimax = hash.Length; ii < iimax; ++ii)
        {
            hashStr.AppendFormat("{0:x2}", hash[ii]);
        }
        return hashStr.ToString();
    }

    /// <summary>
    /// An empty entry line gives a null entry, which the Add call then dereferences, so parsing
    /// throws. A duplicate key keeps the first line and logs a warning. Closing the reader also
    /// closes the caller's stream.
    /// </summary>
    public static UpdateManifest Parse(Stream stream)
    {
        var reader = new StreamReader(stream, Encoding.UTF8);
        var m = new UpdateManifest();

        string s = reader.ReadLine();
        int num = Convert.ToInt32(s);
        for (int i = 0; i < num; ++i)
        {
            s = reader.ReadLine();
            m.AddPackageEntry(UpdatePackageEntry.Parse(s));
        }

        s = reader.ReadLine();
        num = Convert.ToInt32(s);
        for (int i = 0; i < num; ++i)
        {
            s = reader.ReadLine();
            m.AddFileEntry(UpdateFileEntry.Parse(s));
        }
        reader.Close();
        return m;
    }

    /// <summary>
    /// Returns null when the file is absent rather than an empty manifest.
    /// </summary>
    public static UpdateManifest Parse(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }
        using (FileStream fs = new FileStream(filePath, FileMode.Open))
        {
            return Parse(fs);
        }
    }

    public static UpdateManifest Parse(byte[] bytes)
    {
        MemoryStream ms = new MemoryStream(bytes);
        var m = Parse(ms);
        ms.Close();
        return m;
    }

    /// <summary>
    /// Writes packages before files to match the order Parse reads. Closing the writer flushes it
    /// and also closes the stream passed in.
    /// </summary>
    public void SaveTo(Stream stream)
    {
        StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);

        writer.WriteLine(mPackages.Count);
        foreach (UpdatePackageEntry item in mPackages.Values)
        {
            writer.WriteLine(item.ToString());
        }

        writer.WriteLine(mFiles.Count);
        foreach (UpdateFileEntry item in mFiles.Values)
        {
            writer.WriteLine(item.ToString());
        }

        writer.Close();
    }

    public void SaveTo(string filePath)
    {
        FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        this.SaveTo(fs);
        fs.Close();
    }

    public UpdateFileEntry[] GetNewFiles(UpdateManifest newManifest, bool includeHashDifferentFiles = true)
    {
        return GetNewFiles(this, newManifest, includeHashDifferentFiles);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a file is new if its key is absent from the old
    /// manifest, or if hash differences are included and the hash changed. With the flag false, a
    /// changed file whose key already exists is skipped. Files present only in the old manifest are
    /// never reported.
    /// </summary>
    public static UpdateFileEntry[] GetNewFiles(UpdateManifest oldManifest, UpdateManifest newManifest, bool includeHashDifferentFiles = true)
    {
        List<UpdateFileEntry> list = new List<UpdateFileEntry>();
        foreach (UpdateFileEntry item in newManifest.mFiles.Values)
        {
            var oldEntry = oldManifest.GetFileEntry(item.Key);
            if (oldEntry == null || includeHashDifferentFiles && oldEntry.Hash != item.Hash)
            {
                list.Add(item);
            }
        }
        return list.ToArray();
    }

    public UpdatePackageEntry[] GetNewPackages(UpdateManifest newManifest)
    {
        return GetNewPackages(this, newManifest);
    }

    /// <summary>
    /// Unlike files, packages are always compared by hash as well as by key.
    /// </summary>
    public static UpdatePackageEntry[] GetNewPackages(UpdateManifest oldManifest, UpdateManifest newManifest)
    {
        List<UpdatePackageEntry> list = new List<UpdatePackageEntry>();
        foreach (UpdatePackageEntry item in newManifest.mPackages.Values)
        {
            var oldEntry = oldManifest.GetPackageEntry(item.Key);
            if (oldEntry == null || oldEntry.Hash != item.Hash)
            {
                list.Add(item);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Uses the same test as GetNewFiles with hash differences included, but stops at the first
    /// match.
    /// </summary>
    public static bool IsAnyFileNew(UpdateManifest oldManifest, UpdateManifest newManifest)
    {
        foreach (UpdateFileEntry item in newManifest.mFiles.Values)
        {
            var oldEntry = oldManifest.GetFileEntry(item.Key);
            if (oldEntry == null || oldEntry.Hash != item.Hash)
            {
                return true;
            }
        }
        return false;
    }

    public static long CalculatePackagesSize(UpdatePackageEntry[] packages)
    {
        long size = 0;
        for (int ii = 0, iimax = packages.Length; ii < iimax; ++ii)
        {
            size += packages[ii].FileSize;
        }
        return size;
    }

    public static long CalculateFilesSize(UpdateFileEntry[] files)
    {
        long size = 0;
        for (int ii = 0, iimax = files.Length; ii < iimax; ++ii)
        {
            size += files[ii].FileSize;
        }
        return size;
    }

    /// <summary>
    /// With stripExist false, every file not listed in stripReference is removed. With it true,
    /// only the listed files are removed.
    /// </summary>
    public static void StripFiles(UpdateManifest source, List<string> stripReference, bool stripExist = false)
    {
        // Loops over a snapshot array, because removing from the dictionary while enumerating it
        // would throw.
        var sourceFiles = source.GetAllFileEntries();
        for (int i = 0, imax = sourceFiles.Length; i < imax; ++i)
        {
            var file = sourceFiles[i];
            bool shouldRemove = stripExist ? stripReference.Contains(file.Key) : !stripReference.Contains(file.Key);

            if (shouldRemove)
            {
                source.RemoveFileEntry(file.Key);
            }
        }
    }

    public void StripFiles(List<string> stripReference, bool stripExist = false)
    {
        StripFiles(this, stripReference, stripExist);
    }
}
