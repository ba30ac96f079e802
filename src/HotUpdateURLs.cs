/*
 * Builds the names and locations the hot update uses. Bundled files live under streaming assets,
 * installed copies under Application.persistentDataPath, and CDN files under
 * <server>/_AssetBundles/Android/. Each property rebuilds its string on every read. The CDN
 * version, manifest and update-content URLs get a fresh t=<ticks> query from DateTime.Now each
 * time, while the CDN asset bundle folder gets none.
 */
using System;
using UnityEngine;

public static class HotUpdateURLs
{
    public static readonly string versionFileName = "version.bytes";
    public static readonly string manifestFileName = "manifest.bytes";
    public static readonly string firstPackageManifestFileName = "firstmanifest.bytes";
    public static readonly string assetBundlesFolderName = "AssetBundles";
    public static readonly string signFileName = "sign.bytes";

    public static string cdnServerURL
    {
        get
        {
            return FirstpassServers.GetHotUpdateCDNServer();
        }
    }

    /// <summary>
    /// Fixed to Android, and part of every CDN path.
    /// </summary>
    public static string platformFolder
    {
        get
        {
            return "Android";
        }
    }

    public static string wwwStreamingAssetsPath
    {
        get
        {
            return Application.streamingAssetsPath;
        }
    }

    public static string GetFullResourcePath(string relativePath)
    {
        // For example, relative path version.bytes gives
        // <server>/_AssetBundles/Android/version.bytes.
        return string.Format("{0}/_AssetBundles/{1}/{2}", cdnServerURL, platformFolder, relativePath);
    }

    /// <summary>
    /// Only spaces are escaped, and args are joined with &amp; after a ?. So path a b with args t=5
    /// and x=1 gives a%20b?t=5&amp;x=1; with no args, only the spaces change.
    /// </summary>
    public static string EncodeURL(string path, params string[] args)
    {
        path = path.Replace(" ", "%20");
        if (args.Length > 0)
        {
            path = string.Format("{0}?{1}", path, string.Join("&", args));
        }
        return path;
    }

    public static string EncodeURL(string path, DateTime time)
    {
        // Ticks count 100-nanosecond units, so reads at different moments normally produce
        // different URLs.
        string tickTimeString = "t=" + time.Ticks;
        return EncodeURL(path, tickTimeString);
    }

    public static bool ShouldAddTimestampToURL(string url)
    {
        // The prefix check is case-sensitive, and local or streaming asset paths return false.
        return url.StartsWith("http://") || url.StartsWith("https://");
    }

    public static string originalVersionFilePath
    {
        get
        {
            return string.Format("{0}/{1}", wwwStreamingAssetsPath, versionFileName);
        }        
    }

    public static string cdnVersionFilePath
    {
        get
        {
            // DateTime.Now is local time; only its tick count goes into the query.
            return EncodeURL(GetFullResourcePath(versionFileName), DateTime.Now);
        }
    }

    public static string targetVersionFilePath
    {
        get
        {
            return string.Format("{0}/{1}", Application.persistentDataPath, versionFileName);
        }
    }

    public static string originalManifestFilePath
    {
        get
        {
            return string.Format("{0}/{1}", wwwStreamingAssetsPath, manifestFileName);
        }
    }

    public static string cdnManifestFilePath
    {
        get
        {
            return EncodeURL(GetFullResourcePath(manifestFileName), DateTime.Now);
        }
    }

    public static string targetManifestFilePath
    {
        get
        {
            return string.Format("{0}/{1}", Application.persistentDataPath, manifestFileName);
        }
    }

    public static string originalFirstPackageManifestFilePath
    {
        get
        {
            return string.Format("{0}/{1}", wwwStreamingAssetsPath, firstPackageManifestFileName);
        }
    }

    public static string targetFirstPackageManifestFilePath
    {
        get
        {
            return string.Format("{0}/{1}", Application.persistentDataPath, firstPackageManifestFileName);
        }
    }

    public static string originalAssetBundlesPath
    {
        get
        {
            return string.Format("{0}/{1}", wwwStreamingAssetsPath, assetBundlesFolderName);
        }
    }

    public static string cdnAssetBundlesPath
    {
        get
        {
            // Carries no timestamp, unlike the version, manifest and update-content URLs.
            return GetFullResourcePath(assetBundlesFolderName);
        }
    }

    public static string targetAssetBundlesPath
    {
        get
        {
            return string.Format("{0}/{1}", Application.persistentDataPath, assetBundlesFolderName);
        }
    }

    public static string cdnUpdateContentFilePath
    {
        get
        {
            return EncodeURL(GetFullResourcePath("updatecontent.bytes"), DateTime.Now);
        }
    }

    public static string originalSignFilePath
    {
        get
        {
            return string.Format("{0}/{1}", wwwStreamingAssetsPath, signFileName);
        }
    }
}
