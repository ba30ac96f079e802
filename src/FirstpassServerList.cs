/*
 * FirstpassServerItem is one server record stored as a single JSON line. FirstpassServers.Load is
 * a coroutine: it downloads the server list file from the configured folder URL. If the download
 * fails, it reads the copy cached in persistentDataPath. The parsed items go into a static list,
 * and Load sets loaded or loadError. Queries filter that list by server type and network type. The
 * CDN and footstep addresses are each picked at random once and cached until the network type
 * changes or Reset runs.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 更新服务器的一个条目
/// </summary>
[Serializable]
public class FirstpassServerItem
{
    public int ID;

    /// <summary>
    /// 显示的名称
    /// </summary>
    public string Name;

    /// <summary>
    /// 地址
    /// </summary>
    public string Address;

    /// <summary>
    /// 类型
    /// </summary>
    public int Type;

    /// <summary>
    /// Compared with a FirstpassNetworkType cast to int in GetServerListByType.
    /// </summary>
    public int NetworkType;


    public FirstpassServerItem()
    {

    }

    /// <summary>
    /// JsonUtility writes the public fields, giving the one-line form that Parse reads back with
    /// FromString.
    /// </summary>
    public override string ToString()
    {
        return JsonUtility.ToJson(this);
    }

    public static FirstpassServerItem FromString(string s)
    {
        return JsonUtility.FromJson<FirstpassServerItem>(s);
    }
}

/// <summary>
/// 首包服务器列表的操作类
/// </summary>
public static class FirstpassServers
{
    /// <summary>
    /// Null means not chosen yet. An empty string is a real cached choice for "no server", so the
    /// getters test for null, not empty.
    /// </summary>
    static string s_CachedCDNServer = null;
    static string s_CachedFootStepServer = null;

    static FirstpassNetworkType s_NetworkType = FirstpassNetworkType.Inner;

    /// <summary>
    /// 设置内测外测，由Config决定
    /// </summary>
    public static FirstpassNetworkType networkType { get { return s_NetworkType; }
        set
        {
            // Only an actual change clears the cached picks, so assigning the same value keeps the
            // chosen servers.
            if(value != s_NetworkType)
            {
                s_NetworkType = value;

                s_CachedCDNServer = null;
                s_CachedFootStepServer = null;
            }
        }
    }

    /// <summary>
    /// 是否已加载
    /// </summary>
    public static bool loaded { get; private set; }

    /// <summary>
    /// 加载服务器的错误信息
    /// </summary>
    public static string loadError { get; private set; }


    /// <summary>
    /// 编辑器下替换url，目前直接返回原值
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static string ReplaceURLForEditor(string url)
    {
        return url;
    }

    public static string serverListFolderURL { get { return OverridedConfig.ServerListURL; } }

    /// <summary>
    /// 服务器列表URL: 这是在60项目里首包服务器列表文件的url
    /// 以及go_server
    /// </summary>
    public static string firstpassServerListURL { get { return string.Format("{0}/firstpass_serverlist.bytes", serverListFolderURL); } }
    /// <summary>
    /// Rewritten after each successful download and read only when a download reports an error.
    /// </summary>
    public static string CachedFirstpassServerListPath { get { return string.Format("{0}/firstpass_serverlist.bytes", Application.persistentDataPath); } }

    public static string gameServerListURL { get { return string.Format("{0}/serverlist.bytes", serverListFolderURL); } }

    /// <summary>
    /// 重置
    /// </summary>
    public static void Reset()
    {
        loaded = false;
        loadError = null;
        s_ServerList.Clear();

        s_CachedCDNServer = null;
        s_CachedFootStepServer = null;
    }

    /// <summary>
    /// 加载
    /// </summary>
    /// <returns></returns>
    public static IEnumerator Load()
    {
        // Once loaded, Load returns at once. Call Reset to force a new download.
        if (loaded)
            yield break;

        // 从web上加载
        string url = HotUpdateURLs.EncodeURL(firstpassServerListURL, DateTime.Now);
        Debug.LogFormat("Downloading '{0}'...", url);

        using (TimeoutWWW www = new TimeoutWWW(url, TimeoutWWW.defaultTimeout))
        {
            // Passes each progress value on, so the calling coroutine waits for the download to
            // finish.
            foreach (var wwwProgress in www.CheckLoad())
                yield return wwwProgress;

            try
            {
                byte[] bytesData = null;
                // On a download error the cached copy is parsed, and loaded still becomes true.
                // With no cache, only loadError is set and loaded stays false.
                if (!string.IsNullOrEmpty(www.error))
                {
                    if (File.Exists(CachedFirstpassServerListPath))
                    {
                        Debug.LogError(string.Format("{0} occur in {1}", www.error, www.url));
                        Debug.LogErrorFormat("Load firstpass serverlist error :{0}, we trying to load from cached:{1}", firstpassServerListURL, CachedFirstpassServerListPath);
                        bytesData = File.ReadAllBytes(CachedFirstpassServerListPath);

                        Parse(bytesData);
                    }
                    else
                    {
                        loadError = string.Format("{0} occur in {1}", www.error, www.url);
                        yield break;
                    }
                }
                else
                {
                    bytesData = www.bytes;
                    Parse(bytesData);
                    // The download is cached only after Parse succeeds, because a parse exception
                    // skips this write.
                    File.WriteAllBytes(CachedFirstpassServerListPath, bytesData);
                }
            }
            catch (Exception e)
            {
                // Any exception from reading, parsing or writing ends up here. loadError holds the
                // text and loaded stays false.
                loadError = e.ToString();
                yield break;
            }

            loaded = true;
        }
    }

    private static void Parse(byte[] bytes)
    {
        using (MemoryStream stream = new MemoryStream(bytes))
        {
            Parse(stream);
        }
    }

    private static void Parse(Stream stream)
    {
        StreamReader sr = new StreamReader(stream, Encoding.UTF8);
        // Cleared before reading, so a reload replaces the list instead of appending to it.
        s_ServerList.Clear();

        while (!sr.EndOfStream)
        {
            string text = sr.ReadLine();
            // Blank lines and lines starting with "#" are skipped. Every other line must be valid
            // JSON, or FromJson throws and Load reports the error.
            if (string.IsNullOrEmpty(text) || text.StartsWith("#"))
                continue;

            FirstpassServerItem item = FirstpassServerItem.FromString(text);
            s_ServerList.Add(item);
        }

        sr.Close();
    }

    static List<FirstpassServerItem> s_ServerList = new List<FirstpassServerItem>();

    /// <summary>
    /// Keeps file order. When nothing matches, it logs a warning and returns an empty array, never
    /// null.
    /// </summary>
    public static FirstpassServerItem[] GetServerListByType(FirstpassServerType type, FirstpassNetworkType networkType)
    {
        int stype = (int)type;
        int nType = (int)networkType;
        List<FirstpassServerItem> list = new List<FirstpassServerItem>();

        for (int i = 0, imax = s_ServerList.Count; i < imax; ++i)
        {
            FirstpassServerItem sitem = s_ServerList[i];
            if (sitem.Type == stype && sitem.NetworkType == nType)
            {
                list.Add(sitem);
            }
        }

        if (list.Count == 0)
        {
            Debug.LogWarningFormat("不存在任何服务器类型为'{0}'，网络类型为'{1}'的服务器！！", type, networkType);
        }

        return list.ToArray();
    }

    public static FirstpassServerItem[] GetServerListByType(FirstpassServerType type)
    {
        return GetServerListByType(type, networkType);
    }

    /// <summary>
    /// 根据服务器类型获取一个随机服务器
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static FirstpassServerItem GetRandomServerByType(FirstpassServerType type)
    {
        FirstpassServerItem[] items = GetServerListByType(type);
        if (items.Length == 0)
        {
            return null;
        }
        // A single match is returned without drawing a random number.
        if (items.Length == 1)
        {
            return items[0];
        }

        // The integer Random.Range excludes its upper bound. For example, 3 items give an index of
        // 0, 1 or 2.
        return items[UnityEngine.Random.Range(0, items.Length)];
    }

    public static string GetHotUpdateCDNServer()
    {
        // Once chosen, the same address is returned even when it is empty, so no new pick is made
        // until the cache is cleared.
        if (s_CachedCDNServer != null)
            return s_CachedCDNServer;

        FirstpassServerItem item = GetRandomServerByType(FirstpassServerType.HotUpdate);
        // 允许HotUpdate Server为空。
        string source = item != null ? item.Address : string.Empty;

        // ReplaceURLForEditor currently returns its input unchanged.
        s_CachedCDNServer = ReplaceURLForEditor(source);
        Debug.LogFormat("选中的CDN服务器：{0}", s_CachedCDNServer);
        return s_CachedCDNServer;
    }

    public static string GetFirstpassFootStepServer()
    {
        if (s_CachedFootStepServer != null)
            return s_CachedFootStepServer;

        FirstpassServerItem item = GetRandomServerByType(FirstpassServerType.Footstep);
        // 允许埋点服务器为空。
        string source = item != null ? item.Address : string.Empty;
        s_CachedFootStepServer = ReplaceURLForEditor(source);

        Debug.LogFormat("选中的埋点服务器：{0}", s_CachedFootStepServer);
        return s_CachedFootStepServer;
    }
}
