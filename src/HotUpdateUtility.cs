/*
 * Gives the hot-update flow three helpers: a byte count formatted for display, removal of
 * localized files whose language is not supported, and a jump to the app's store page. The check
 * in ShouldStripForLocalization asks OverridedConfig whether a language is supported, and
 * StripForLocalization applies that check to a whole file list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class HotUpdateUtility
{
    /// <summary>
    /// Uses binary units: 1536 becomes 1536 / 1024.0 = 1.5, shown as "1.5KB". The "###.##" format
    /// drops trailing zeros, so exactly 2048 shows as "2KB".
    /// </summary>
    public static string GetReadableSizeString(long size)
    {
        if (size < 1024)
        {
            return string.Format("{0}B", size);
        }
        else if (size < 1048576)
        {
            return string.Format("{0:###.##}KB", size / 1024.0);
        }
        else if (size < 1073741824)
        {
            return string.Format("{0:###.##}MB", size / 1048576.0);
        }
        else
        {
            return string.Format("{0:###.##}GB", size / 1073741824.0);
        }
    }

    private static string[] s_localizationPaths = new []{ "atlas/localization/", "fonts/", "resources/language/" };

    /// <summary>
    /// A key is stripped only if it starts with a listed prefix and the segment between that prefix
    /// and the next '/' names a language OverridedConfig rejects. For "fonts/&lt;lang&gt;/a.ttf"
    /// that segment is &lt;lang&gt;; a key with no '/' after the prefix, or an empty segment, is
    /// kept.
    /// </summary>
    public static bool ShouldStripForLocalization(UpdateFileEntry file)
    {
        // The bundle manifest and the script assembly must always be downloaded, whatever their
        // path.
        if (file.Key.EndsWith("AssetBundles") || file.Key.EndsWith("Assembly-CSharp.bytes"))
        {
            return false;
        }

        for (int i = 0, count = s_localizationPaths.Length; i < count; ++i)
        {
            var path = s_localizationPaths[i];

            if (file.Key.StartsWith(path))
            {
                var leftPath = file.Key.Substring(path.Length);
                var index = leftPath.IndexOf('/');

                if (index != -1)
                {
                    var lang = leftPath.Substring(0, index);

                    if (!string.IsNullOrEmpty(lang)
                        && !OverridedConfig.IsLanguageSupported(lang))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Null or empty input comes back as the same reference. When nothing is stripped the original
    /// array is returned rather than a copy.
    /// </summary>
    public static UpdateFileEntry[] StripForLocalization(UpdateFileEntry[] files)
    {
        if (files == null || files.Length == 0)
            return files;

        var list = new List<UpdateFileEntry>(files);

        for (int i = 0, count = files.Length; i < count; ++i)
        {
            UpdateFileEntry file = files[i];

            if (ShouldStripForLocalization(file))
            {
                Debug.LogFormat("Strip unsupported language file:{0}", file.Key);
                // UpdateFileEntry does not override Equals, so this removes the first occurrence
                // of this same instance.
                list.Remove(file);
            }
        }

        if (files.Length == list.Count)
        {
            return files;
        }

        return list.ToArray();
    }

    /// <summary>
    /// Opens the store page for this app's identifier through a market link.
    /// </summary>
    public static void OpenAppStore()
    {
        // 新版本可能已发布，跳转到app store
        var appId = Application.identifier;
        Application.OpenURL("market://details?id=" + appId);    
    }
}
