/*
 * Decompresses Zstandard package streams into files on background threads, one DecompressThread
 * per package. A worker shares only its isDone flag, its stored exception and an interlocked byte
 * counter. The owner calls DecompressThreads.Update repeatedly: it removes finished workers and
 * raises exceptionHandler or onFinishOne from the caller's thread, then onProgressUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using SharpCompress.Compressor;
using SharpCompress.Compressor.Zstd;

/// <summary>
/// 解压一个资源包的线程：把Zstandard数据流解压为 目标目录/包名
/// </summary>
public class DecompressThread
{
    private const int BufferSize = 0x20000;

    public object userData;
    public Exception exception { get; private set; }
    public bool isDone { get; private set; }

    private UpdatePackageEntry mEntry;
    private string mTargetFilePath;
    private Stream mStream;
    private bool mCloseStream;
    private long mWrittenBytes;
    private volatile bool mStopped;
    private Thread mThread;

    /// <summary>
    /// userData starts as the entry, so an onFinishOne handler can tell which package finished.
    /// closeStream decides whether Run closes the stream when it ends.
    /// </summary>
    public DecompressThread(Stream stream, string targetFolder, UpdatePackageEntry entry, bool closeStream)
    {
        mStream = stream;
        mCloseStream = closeStream;
        mEntry = entry;
        userData = entry;
        mTargetFilePath = string.Format("{0}/{1}", targetFolder, entry.Key);
    }

    /// <summary>
    /// 已写入的字节数占解压后大小的比例
    /// </summary>
    public float progress
    {
        get
        {
            // With no usable size the ratio cannot be computed, so progress is 0 until the worker
            // is done and 1 afterwards.
            if (mEntry.UncompressSize <= 0)
            {
                return isDone ? 1 : 0;
            }
            // Interlocked.Read avoids a torn 64-bit read while the worker adds to the counter. For
            // example, 98304 bytes written against a declared 65536 gives 1.5, capped to 1.
            return Math.Min(1.0F, (float)Interlocked.Read(ref mWrittenBytes) / mEntry.UncompressSize);
        }
    }

    public void Start()
    {
        mThread = new Thread(Run);
        mThread.IsBackground = true;
        mThread.Start();
    }

    /// <summary>
    /// The worker checks the flag only between chunks, so Join waits for the current chunk and for
    /// the stream to close. The file keeps whatever was written, and no exception is recorded.
    /// </summary>
    public void Stop()
    {
        mStopped = true;
        if (mThread != null)
        {
            mThread.Join();
        }
    }

    private void Run()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mTargetFilePath));
            using (var zs = new ZstdStream(mStream, CompressionMode.Decompress))
            using (var fs = new FileStream(mTargetFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                var buffer = new byte[BufferSize];
                int count;
                // The loop ends when Read returns 0 at the end of the data, or before the next
                // read once Stop is called.
                while (!mStopped && (count = zs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, count);
                    Interlocked.Add(ref mWrittenBytes, count);
                }
            }
        }
        catch (Exception e)
        {
            // The exception is stored rather than thrown; Update hands it to exceptionHandler.
            exception = e;
        }
        finally
        {
            if (mCloseStream)
            {
                mStream.Close();
            }
            // isDone is set last, after the stream is closed, and even after a failure; otherwise
            // Update would never remove this worker.
            isDone = true;
        }
    }
}

/// <summary>
/// 多线程解压资源包；回调都在主线程的Update中触发
/// </summary>
public class DecompressThreads
{
    /// <summary>
    /// Create does not enforce this limit; callers check isRunningMaxThread before they start
    /// another worker.
    /// </summary>
    public int maxThreadCount = 2;

    public Action<Exception> exceptionHandler;
    public Action onProgressUpdate;
    public Action<DecompressThread> onFinishOne;

    private List<DecompressThread> mThreads = new List<DecompressThread>();

    /// <summary>
    /// 尚未完成（或完成后尚未通知）的线程数
    /// </summary>
    public int undoneCount
    {
        get { return mThreads.Count; }
    }

    public bool isRunningMaxThread
    {
        get { return mThreads.Count >= maxThreadCount; }
    }

    /// <summary>
    /// 正在解压的各包进度之和
    /// </summary>
    public float decompressingTotalProgress
    {
        get
        {
            // This is a sum, not an average: two packages that are each half done give 1.0.
            float total = 0;
            for (int i = 0, cnt = mThreads.Count; i < cnt; i++)
            {
                total += mThreads[i].progress;
            }
            return total;
        }
    }

    public DecompressThread Create(Stream stream, string targetFolder, UpdatePackageEntry entry, bool closeStream)
    {
        var thread = new DecompressThread(stream, targetFolder, entry, closeStream);
        mThreads.Add(thread);
        thread.Start();
        return thread;
    }

    public void Update()
    {
        if (mThreads.Count == 0)
        {
            return;
        }

        // The loop works on a copy because Remove changes mThreads and callbacks may call Create.
        // Workers added by a callback are checked on the next Update.
        var threads = mThreads.ToArray();
        for (int i = 0, cnt = threads.Length; i < cnt; i++)
        {
            var thread = threads[i];
            if (!thread.isDone)
            {
                continue;
            }

            mThreads.Remove(thread);
            // A failed worker reaches exceptionHandler only, never onFinishOne; with no handler
            // set, its error is dropped.
            if (thread.exception != null)
            {
                if (exceptionHandler != null)
                {
                    exceptionHandler(thread.exception);
                }
            }
            else if (onFinishOne != null)
            {
                onFinishOne(thread);
            }
        }

        // This fires on every Update that starts with workers listed, whether or not any finished.
        if (onProgressUpdate != null)
        {
            onProgressUpdate();
        }
    }

    public void StopAll()
    {
        // Each Stop joins in turn, so StopAll blocks until every worker has ended. The cleared
        // workers raise no callbacks.
        for (int i = 0, cnt = mThreads.Count; i < cnt; i++)
        {
            mThreads[i].Stop();
        }
        mThreads.Clear();
    }
}
