/*
 * Decompresses a list of streaming assets to target files on a background thread, skipping any
 * target whose file already has the expected length. AddTarget appends under a lock on the list
 * and skips asset paths already present. StartBackgroundTask runs one thread at a time; that
 * thread snapshots the list and calls DecompressIfNeed for each entry, which reads through
 * StreamingAssetsReader.
 */
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using UnityEngine;

using SharpCompress.Compressor;
using SharpCompress.Compressor.Zstd;
using SharpCompress.Archive;
using SharpCompress.Archive.Zip;
using SharpCompress.Archive.Rar;
using SharpCompress.Common;

public class StreamingDecompressor
{

    public struct Target
    {
        public string assetPath;
        public string targetPath;
        /// <summary>
        /// Expected size in bytes of the decompressed file. It is the only check for whether the
        /// work is done.
        /// </summary>
        public long targetLength;

        public Target(string assetPath, string targetPath, long targetLength)
        {
            this.assetPath = assetPath;
            this.targetPath = targetPath;
            this.targetLength = targetLength;
        }
    }

    private System.Threading.Thread m_BackgroundTask;
    private List<Target> m_Targets = new List<Target>();
    /// <summary>
    /// Makes decompression on this instance, from the background thread or from direct
    /// DecompressIfNeed calls, run one call at a time.
    /// </summary>
    private object m_DecompressLock = new object();

    public StreamingDecompressor(IEnumerable<Target> targets)
    {
        if (targets != null)
        {
            // Keeps every given target, repeats included; only AddTarget filters by assetPath.
            m_Targets.AddRange(targets);
        }
    }

    public void AddTarget(Target newTarget)
    {
        lock (m_Targets)
        {
            if (!ContainsTarget(newTarget.assetPath))
            {
                m_Targets.Add(newTarget);
            }
        }
    }

    public void AddTarget(string assetPath, string targetPath, long targetLength)
    {
        AddTarget(new Target(assetPath, targetPath, targetLength));
    }

    public bool ContainsTarget(string assetPath)
    {
        bool contains = false;
        lock (m_Targets)
        {
            for (int i = 0, imax = m_Targets.Count; i < imax; i++)
            {
                if (m_Targets[i].assetPath == assetPath)
                {
                    contains = true;
                    break;
                }
            }
        }
        return contains;
    }

    public void StartBackgroundTask()
    {
        // A call made while the thread is still alive only logs and starts nothing.
        if (m_BackgroundTask != null && m_BackgroundTask.IsAlive)
        {
            UnityEngine.Debug.Log("Background task is running...");
            return;
        }

        UnityEngine.Debug.LogFormat("Start decompress backgound task.");
        m_BackgroundTask = new Thread(this.TaskProcess);
        m_BackgroundTask.Start();
    }

    void TaskProcess()
    {
        var sw = Stopwatch.StartNew();
        Target[] targets = null;
        lock (m_Targets)
        {
            // The snapshot lets AddTarget run during decompression, but targets added after it are
            // left out of this pass.
            targets = m_Targets.ToArray();
        }

        for (int i = 0, imax = targets.Length; i < imax; i++)
        {
            var task = targets[i];
            try
            {
                // An exception is logged per target, and the loop moves on to the next one.
                DecompressIfNeed(task.assetPath, task.targetPath, task.targetLength);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogErrorFormat("Decompress asset '{0}' failed!error={1}", task.assetPath, e.ToString());
            }

        }

        sw.Stop();
        UnityEngine.Debug.LogFormat("[StreamingDecompressor]Decompress {0} assets in {1}s.", targets.Length, sw.Elapsed.TotalSeconds);
    }

    public bool DecompressIfNeed(string assetPath, string targetPath, long targetFileLength)
    {
        bool success = false;
        lock (m_DecompressLock)
        {
            // A file of exactly the expected length counts as done, so a partly written file is
            // decompressed again.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length == targetFileLength)
            {
                success = true;
            }
            else
            {
                success = StreamingAssetsReader.DecompressTo(assetPath, targetPath, true);
            }
        }
        return success;
    }
}
