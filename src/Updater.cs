/*
 * Drives a coroutine-based content update. DoLoad downloads the remote manifest unless one is
 * preset, diffs it against the local one and can show update notes, waiting for
 * continueFromInqury. It then fetches either whole packages, unpacked through DecompressThreads,
 * or single files written under targetAssetBundlePath. Failures from downloads, disk writes or
 * decompression only set error and mShouldProcessError; each stage checks error to stop, and
 * Update later reports the failure and switches to Abort. Progress, byte counts and a sampled
 * download rate are exposed as properties and pushed through progressNotification each frame
 * during the loading states.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 用于沙盘自动更新
/// </summary>
public class Updater : MonoBehaviour
{
    public UpdateManifest targetManifest;
    /// <summary>
    /// 目标差异更新配置文件本地存放路径
    /// 配置文件会在更新完成前后各保存一次
    /// </summary>
    public string targetManifestPath;
    public UpdateManifest sourceManifest;
    /// <summary>
    /// 源差异更新配置文件URL
    /// </summary>
    public string sourceManifestURL;
    /// <summary>
    /// 更新内容URL
    /// </summary>
    public string updateContentURL;
    /// <summary>
    /// 源更新包文件URL
    /// </summary>
    public string sourceAssetBundleURL;
    /// <summary>
    /// 资源本地存放路径
    /// </summary>
    public string targetAssetBundlePath;
    /// <summary>
    /// 是否用资源包的格式进行更新
    /// </summary>
    public bool isPackageUpdate = false;

    /// <summary>
    /// States follow the stages of DoLoad. NotInit is the default value before Start runs. Abort is
    /// set only by HandleException(), and Finished ends both paths, including the early exit when
    /// nothing differs.
    /// </summary>
    public enum ExecuteState
    {
        NotInit,
        Start,
        PreLoadManifest,
        PreLoadUpdateContent,
        PreLoadAllPackages,
        PostLoadAllPackages,
        PreLoadAllFiles,
        Abort,
        Finished
    }

    public enum UpdateError
    {
        None,
        NetworkException,
        IOException,
        UnauthorizedAccessException,
        /// <summary>
        /// Covers any exception that is neither an IOException nor an UnauthorizedAccessException.
        /// </summary>
        Unknown = ushort.MaxValue
    }

    protected DecompressThreads mDecompressThreads;
    /// <summary>
    /// Holds the request only while it is being awaited, so the progress getters can read its live
    /// progress. It is cleared right after each yield.
    /// </summary>
    protected WWW mCurrentStepWWW;
    protected float mCurrentStepProgress = 0;
    /// <summary>
    /// Interval in seconds over which CountBytesPerSecond samples loadedFileSize.
    /// </summary>
    private const float loadingSamplePeriod = 0.5F;

    /// <summary>
    /// Raised by either HandleException overload, including when it is called back from
    /// DecompressThreads. Update consumes it, so reporting and the Abort state change happen from
    /// Update.
    /// </summary>
    protected bool mShouldProcessError = false;

    /// <summary>
    /// Exception处理事件
    /// </summary>
    public Action<Updater> exceptionHandler;

    /// <summary>
    /// 当前执行状态改变事件
    /// </summary>
    public Action<Updater> executeStateChanged;
    /// <summary>
    /// 显示更新大小和更新内容
    /// </summary>
    public Action<Updater, long, string> onShowUpdateContent;
    /// <summary>
    /// 进度改变事件
    /// 事件参数为当前进度和总进度(除PreLoadUpdateContent/PostLoadAllPackages/Completed状态之外)
    /// 使用asset_list时，每压缩包的进度
    /// 使用sdp时，每文件的进度
    /// </summary>
    public Action<Updater, float, float> progressNotification;

    /// <summary>
    /// Per-package hooks fire in this order: before the download, before the bytes are handed to
    /// decompression, and after the decompression job is queued rather than after it completes.
    /// </summary>
    public Action<Updater, UpdatePackageEntry> preLoadPackageEntry;
    public Action<Updater, UpdatePackageEntry> preUncompressPackageEntry;
    public Action<Updater, UpdatePackageEntry> postLoadPackageEntry;

    /// <summary>
    /// postLoadFileEntry fires only after a file was written, because every failure breaks out of
    /// the loop first.
    /// </summary>
    public Action<Updater, UpdateFileEntry> preLoadFileEntry;
    public Action<Updater, UpdateFileEntry> postLoadFileEntry;

    public ExecuteState excuteState { get; protected set; }
    /// <summary>
    /// 当前总进度
    /// </summary>
    public float progress
    {
        get
        {
            // With fewer than two steps, including zero before any loading starts, overall
            // progress is just the current step's progress.
            if(totalStep < 2)
            return currentStepProgress;

            // Package mode sums finished steps, the running decompression total and the live
            // download fraction. Example: 3 packages give totalStep 6; with 2 finished steps, 0.4
            // decompression and a download at 0.5, progress is 2.9 / 6, about 0.48.
            if(mDecompressThreads != null)
            {
                float stepProgress = (mCurrentStepWWW == null ? 0 : mCurrentStepWWW.progress);
                return Math.Min(1.0F, (finishedStep + decompressTotalProgress + stepProgress) / totalStep);
            }
            else
            {
                // File mode has one step per file, and the result is clamped to 1.
                return Math.Min(1.0F, (finishedStep + currentStepProgress) / totalStep);
            }
        }
    }

    /// <summary>
    /// 失败原因
    /// </summary>
    public string errorMessage { get; protected set; }
    public UpdateError error { get; protected set; }
    /// <summary>
    /// 当前进度
    /// </summary>
    public float currentStepProgress
    {
        get
        {
            // While a request is in flight, its own progress takes precedence over the stored
            // value.
            if (mCurrentStepWWW != null)
                return mCurrentStepWWW.progress;
            else
                return mCurrentStepProgress;
        }
        protected set
        {
            mCurrentStepProgress = value;
        }
    }
    public float decompressTotalProgress { get; protected set; }
    /// <summary>
    /// 已完成的步数
    /// </summary>
    public int finishedStep { get; protected set; }
    /// <summary>
    /// 总步数
    /// </summary>
    public int totalStep { get; protected set; }

    public float fileSizeProgress
    {
        get
        {
            // Avoids dividing by zero before sizes are known or when the entries report no size.
            if(totalFileSize <= 0)
            {
                return 0;
            }

            // The in-flight item counts by its completed share. Example: 30 MB loaded plus a 10 MB
            // file at 0.5, out of 100 MB, gives 0.35. The double arithmetic keeps the long sums
            // from losing precision in float.
            return (float)((loadedFileSize + (double)loadingFileSize * currentStepProgress) / totalFileSize);
        }
    }

    public long loadingFileSize { get; protected set; }
    public long loadedFileSize { get; protected set; } 
    public long totalFileSize { get; protected set; }

    public int loadingBPS { get; protected set; } // Byte per second

    /// <summary>
    /// The onShowUpdateContent listener, or any other code, sets this to true to let
    /// LoadAndShowUpdateContent resume. It is reset to false before the listener is called.
    /// </summary>
    public bool continueFromInqury {get;set;}

    /// <summary>
    /// The rate sampler and the load pipeline run as separate coroutines on this component, so
    /// destroying it or deactivating its GameObject stops both.
    /// </summary>
    protected virtual void Start()
    {
        ChangeExecuteState(ExecuteState.Start);
        StartCoroutine(CountBytesPerSecond());
        StartCoroutine(DoLoad());
    }

    /// <summary>
    /// Pumps the decompression workers each frame, then pushes progress and any deferred error
    /// report.
    /// </summary>
    protected virtual void Update()
    {
        if(mDecompressThreads != null)
        {
            mDecompressThreads.Update();
        }

        if(ShouldNofityProgress())
        {
            PerformAction<float, float>(progressNotification, currentStepProgress, progress);
        }

        if(mShouldProcessError)
        {
            HandleException();
        }
    }

    protected bool ShouldNofityProgress()
    {
        // Progress is pushed only in loading states, not in Start, PostLoadAllPackages, Abort or
        // Finished.
        return progressNotification != null && (excuteState == ExecuteState.PreLoadManifest ||
            excuteState == ExecuteState.PreLoadUpdateContent || excuteState == ExecuteState.PreLoadAllPackages ||
            excuteState == ExecuteState.PreLoadAllFiles);
    }
    
    /// <summary>
    /// 计算下载速度
    /// </summary>
    private IEnumerator CountBytesPerSecond()
    {
        // Runs for the component's lifetime. loadedFileSize only grows when a whole file or
        // package finishes downloading, so the rate reads 0 between completions and jumps when one
        // ends. Real time is used, so Time.timeScale has no effect.
        while(true)
        {
            long lastLoadedFileSize = loadedFileSize;
            float lastTime = Time.realtimeSinceStartup;
            yield return new WaitForSeconds(loadingSamplePeriod);

            float timeSpan = Time.realtimeSinceStartup - lastTime;
            long loadSize = loadedFileSize - lastLoadedFileSize;
            // Example: 2,000,000 new bytes over 0.5 s gives 4,000,000 bytes per second.
            loadingBPS = Mathf.RoundToInt(loadSize / timeSpan);
        }
    }

    /// <summary>
    /// 下载
    /// </summary>
    protected virtual IEnumerator DoLoad()
    {
        yield return null;

        IEnumerator loadCoroutine = null;
        // A preset sourceManifest skips the download. A failed manifest load stops the pipeline
        // here and leaves the switch to Abort to Update.
        if (sourceManifest == null)
        {
            loadCoroutine = LoadManifest();
            // Nested coroutines are stepped by hand, so every yielded instruction reaches Unity
            // and the error check runs as soon as the nested one ends.
            while (loadCoroutine.MoveNext())
                yield return loadCoroutine.Current;

            if (error != UpdateError.None)
                yield break;
        }

        if (targetManifest == null)
        {
            // If Parse gives null, GetFilesToUpdate and GetPackagesToUpdate treat every remote
            // entry as new.
            targetManifest = UpdateManifest.Parse(targetManifestPath);
        }

        UpdatePackageEntry[] packagesToUpdate = null;
        UpdateFileEntry[] filesToUpdate = null;
        if (isPackageUpdate)
        {
            packagesToUpdate = GetPackagesToUpdate(sourceManifest, targetManifest);
            if (packagesToUpdate == null || packagesToUpdate.Length == 0)
            {
                this.ChangeExecuteState(ExecuteState.Finished);
                yield break;
            }
        }
        else
        {
            filesToUpdate = GetFilesToUpdate(sourceManifest, targetManifest);
            // Stripping runs before the empty check, so if it removes every entry the update
            // finishes without downloading.
            filesToUpdate = HotUpdateUtility.StripForLocalization(filesToUpdate);
            if (filesToUpdate == null || filesToUpdate.Length == 0)
            {
                this.ChangeExecuteState(ExecuteState.Finished);
                yield break;
            }
            // Delete old files as the old is bound with the content
            if (targetManifest != null)
                CleanOldFiles(filesToUpdate, targetManifest);
        }

        // This total feeds fileSizeProgress and is passed to the update-notes listener.
        totalFileSize = isPackageUpdate ? UpdateManifest.CalculatePackagesSize(packagesToUpdate) : UpdateManifest.CalculateFilesSize(filesToUpdate);
        // The notes step runs only when both a URL and a listener exist. It blocks until
        // continueFromInqury becomes true.
        if (!string.IsNullOrEmpty(updateContentURL) && onShowUpdateContent != null)
        {
            loadCoroutine = LoadAndShowUpdateContent(totalFileSize);
            while (loadCoroutine.MoveNext())
                yield return loadCoroutine.Current;
            if (error != UpdateError.None)
                yield break;
        }
        // From here targetManifest must be non-null, because the loaders and the decompression
        // callback refresh entries on it.
        targetManifest = targetManifest ?? new UpdateManifest();

        if (isPackageUpdate)
        {
            loadCoroutine = LoadAllPackages(packagesToUpdate);
        }
        else
        {
            loadCoroutine = LoadAllFiles(filesToUpdate);
        }

        while (loadCoroutine.MoveNext())
            yield return loadCoroutine.Current;

        if (error != UpdateError.None)
            yield break;

        if (isPackageUpdate)
        {
            // In package mode, file entries are copied from the remote manifest only after every
            // package has been unpacked.
            targetManifest.RefreshFileEntries(sourceManifest);
        }
        // After this final save the field is cleared, which makes later SaveManifest calls from
        // focus loss, quit or OnDestroy do nothing, so they cannot overwrite this result.
        targetManifest.SaveTo(targetManifestPath);
        targetManifest = null;

        this.ChangeExecuteState(ExecuteState.Finished);
    }

    /// <summary>
    /// 删除原有文件
    /// </summary>
    /// <param name="filesToUpdate"></param>
    /// <param name="oldManifest"></param>
    protected void CleanOldFiles(UpdateFileEntry[] filesToUpdate, UpdateManifest oldManifest)
    {
        // Looks up each entry by Key in the old manifest and deletes the file at the old entry's
        // HashPath. Paths that resolve outside targetAssetBundlePath are skipped, and delete
        // failures are only logged, so cleaning never stops the update.
        for(int i = 0, cnt = filesToUpdate.Length; i < cnt; i++)
        {
            UpdateFileEntry entryToDelete = oldManifest.GetFileEntry(filesToUpdate[i].Key);
            if (entryToDelete != null)
            {
                //删除旧文件
                string filePath = string.Format("{0}/{1}", targetAssetBundlePath, entryToDelete.HashPath);
                if(!IsInsideAssetFolder(filePath))
                {
                    Debug.LogErrorFormat("Skipping file outside asset folder:{0}", filePath);
                    continue;
                }
                if(File.Exists(filePath))
                {
                    try
                    {
                        Debug.LogFormat("Deleting old file:{0}", filePath);
                        File.Delete(filePath);
                    }
                    catch(Exception ex)
                    {
                        Debug.LogError(ex);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// On a network error it records the failure and returns without setting sourceManifest; DoLoad
    /// detects this through error.
    /// </summary>
    protected IEnumerator LoadManifest()
    {
        ChangeExecuteState(ExecuteState.PreLoadManifest);
        using (WWW www = new WWW(sourceManifestURL))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;
            if (!string.IsNullOrEmpty(www.error))
            {
                HandleException(www);
                yield break;
            }
            else
            {
                sourceManifest = UpdateManifest.Parse(www.bytes);
            }
        }
    }

    /// <summary>
    /// Unlike the manifest, a failed notes download is only logged. The listener is still called,
    /// with null content, and the update goes on.
    /// </summary>
    protected IEnumerator LoadAndShowUpdateContent(long totalUpdateSize)
    {
        string updateContent = null;
        ChangeExecuteState(ExecuteState.PreLoadUpdateContent);
        using (WWW www = new WWW(updateContentURL))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;
            if (string.IsNullOrEmpty(www.error))
            {
                updateContent = Encoding.UTF8.GetString(www.bytes);
            }
            else
            {
                Debug.LogErrorFormat("{0} occur in :{1}", www.error, www.url);
            }
        }
        // Reset before the listener runs, so a listener that sets it synchronously lets the
        // coroutine continue without waiting a frame.
        continueFromInqury = false;
        onShowUpdateContent(this, totalUpdateSize, updateContent);
        while (!continueFromInqury)
            yield return null;
    }

    /// <summary>
    /// Packages download one after another, but their decompression is queued on DecompressThreads
    /// and may overlap later downloads. Each package counts as two steps: one when its download
    /// ends and one when its decompression finishes.
    /// </summary>
    protected IEnumerator LoadAllPackages(UpdatePackageEntry[] packagesToUpdate)
    {
        string assetBundlePath = sourceAssetBundleURL;

        totalStep = packagesToUpdate.Length * 2;
        finishedStep = 0;
        loadingFileSize = 0;
        loadedFileSize = 0;

        ChangeExecuteState(ExecuteState.PreLoadAllPackages);
        float timeStamp = Time.realtimeSinceStartup;

        IEnumerator subCoroutine = null;
        // An existing worker pool is reused. The pool is stopped and dropped at the end, which
        // switches the progress getter back to the file formula.
        if (mDecompressThreads == null)
        {
            mDecompressThreads = new DecompressThreads();
            mDecompressThreads.exceptionHandler = HandleException;
            mDecompressThreads.onProgressUpdate = OnNotifyDecompressProgress;
            mDecompressThreads.onFinishOne = OnFinishDecompressOnePackage;
        }

        for (int i = 0, cnt = packagesToUpdate.Length; i < cnt; i++)
        {
            UpdatePackageEntry entry = packagesToUpdate[i];
            loadingFileSize = entry.FileSize;
            subCoroutine = LoadPackage(assetBundlePath, entry);
            while (subCoroutine.MoveNext())
                yield return subCoroutine.Current;

            if (error != UpdateError.None)
                yield break;

            // loadedFileSize counts downloaded bytes, not unpacked ones.
            loadedFileSize += loadingFileSize;

            // Persists whatever package entries finished decompressions have recorded so far, in
            // case the app stops mid-update.
            SaveManifest();
        }

        // Waits for all queued decompressions. An error raised by a worker is checked only after
        // this wait and after the pool is stopped.
        while(mDecompressThreads.undoneCount > 0)
        {
            yield return null;
        }
        SaveManifest();

        mDecompressThreads.StopAll();
        mDecompressThreads = null;
        if (error != UpdateError.None)
            yield break;

        Debug.LogFormat("Load all {0} packages takes {1}s.", packagesToUpdate.Length, Time.realtimeSinceStartup - timeStamp);
        ChangeExecuteState(ExecuteState.PostLoadAllPackages);
    }

    protected IEnumerator LoadPackage(string packageDir, UpdatePackageEntry entry)
    {
        //准备存储资源，并开启解压缩线程
        string targetPath = targetAssetBundlePath;
        //构建资源包对象
        string sourcePath = packageDir + "/" + entry.Key;

        // Package URLs get the hash as a v= parameter only when HotUpdateURLs allows it, while
        // single files always get one.
        if (HotUpdateURLs.ShouldAddTimestampToURL(sourcePath))
        {
            sourcePath = HotUpdateURLs.EncodeURL(sourcePath, new string[] { string.Format("v={0}", entry.Hash) });
        }

        MemoryStream zipStream = null;

        PerformAction<UpdatePackageEntry>(preLoadPackageEntry, entry);

        using (WWW www = new WWW(sourcePath))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;

            // The download step is counted before the error check, so it also counts when the
            // request failed.
            FinishPackagesLoadStep();

            if (!string.IsNullOrEmpty(www.error))
            {
                HandleException(www);
                yield break;
            }
            zipStream = new MemoryStream(www.bytes);
        }

        // The downloaded bytes stay in memory until a worker slot frees up.
        while (mDecompressThreads.isRunningMaxThread)
            yield return null;

        PerformAction<UpdatePackageEntry>(preUncompressPackageEntry, entry);
        // The stream is passed to the worker and not disposed here.
        mDecompressThreads.Create(zipStream, targetPath, entry, true);

        if (error != UpdateError.None)
            yield break;

        // Forces a full collection and finalizer run after each package to reclaim large download
        // buffers before the next one.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        PerformAction<UpdatePackageEntry>(postLoadPackageEntry, entry);
    }
    
    /// <summary>
    /// Called once when a package's download ends and again when its decompression ends. The
    /// fractional part of the running decompression total becomes the current step's progress; for
    /// example, 1.25 gives 0.25.
    /// </summary>
    protected void FinishPackagesLoadStep()
    {
        finishedStep++;
        decompressTotalProgress = mDecompressThreads.decompressingTotalProgress;
        currentStepProgress = decompressTotalProgress - Mathf.Floor(decompressTotalProgress);
    }

    protected void OnNotifyDecompressProgress()
    {
        // Same split as FinishPackagesLoadStep, without counting a step.
        decompressTotalProgress = mDecompressThreads.decompressingTotalProgress;
        currentStepProgress = decompressTotalProgress - Mathf.Floor(decompressTotalProgress);
    }

    /// <summary>
    /// Reads the package back from the job's userData. The package is recorded in targetManifest
    /// only here, once unpacking is done, so an unfinished package is never marked as present.
    /// </summary>
    protected void OnFinishDecompressOnePackage(DecompressThread thread)
    {
        FinishPackagesLoadStep();
        targetManifest.RefreshPackageEntry(thread.userData as UpdatePackageEntry);
    }

    /// <summary>
    /// One step per file. A download error, a path outside the asset folder, a size mismatch or a
    /// write failure records the error and breaks out. The entry is refreshed in targetManifest
    /// only after its bytes are written.
    /// </summary>
    protected IEnumerator LoadAllFiles(UpdateFileEntry[] filesToUpdate)
    {
        totalStep = filesToUpdate.Length;
        finishedStep = 0;
        loadingFileSize = 0;
        loadedFileSize = 0;

        ChangeExecuteState(ExecuteState.PreLoadAllFiles);
        string sourceAssetBundlePath = sourceAssetBundleURL;
        for (int i = 0, cnt = filesToUpdate.Length; i < cnt; i++)
        {
            UpdateFileEntry entry = filesToUpdate[i];
            loadingFileSize = entry.FileSize;
            PerformAction<UpdateFileEntry>(preLoadFileEntry, entry);

            string sourcePath = string.Format("{0}/{1}", sourceAssetBundlePath, entry.Key);//服务器存储使用的是原始的文件名
            sourcePath = HotUpdateURLs.EncodeURL(sourcePath, new string[]{string.Format("v={0}", entry.Hash)});
            if(!OverridedConfig.IsExternalRelease)
                Debug.LogFormat("[Updater]<{0}>Loading '{1}'", i+ 1, sourcePath);
            using (WWW www = new WWW(sourcePath))
            {
                mCurrentStepWWW = www;
                yield return www;
                mCurrentStepWWW = null;
                
                if (!string.IsNullOrEmpty(www.error))
                {
                    HandleException(www);
                    break;
                }
                else
                {
                    string targetFilePath = string.Format("{0}/{1}", targetAssetBundlePath, entry.HashPath);
                    try
                    {
                        if(!IsInsideAssetFolder(targetFilePath))
                        {
                            throw new IOException(string.Format("文件'{0}'的存放路径'{1}'不在资源目录内！", entry.Key, targetFilePath));
                        }
                        // A body whose length differs from the manifest is rejected before
                        // anything is written to disk.
                        if(www.bytes.LongLength != entry.FileSize)
                        {
                            throw new IOException(string.Format("下载文件'{0}'大小不对应({1}/{2})，文件可能已经损坏！源地址：{3}", 
                                entry.Key , www.bytes.LongLength, entry.FileSize, sourcePath));
                        }
                        SaveBytesToFile(www.bytes, targetFilePath);
                    }
                    catch(Exception ex)
                    {
                        HandleException(ex);
                        break;
                    }
                }
                targetManifest.RefreshFileEntry(entry);
            }

            // Reached only when the file was saved, because every failure path breaks out of the
            // loop first.
            loadedFileSize += loadingFileSize;
            PerformAction<UpdateFileEntry>(postLoadFileEntry, entry);
            FinishedOneStep();
        }
    }
    
    /// <summary>
    /// Resolves both paths to absolute form so '..' segments collapse, then requires the file to
    /// lie strictly below the root, using an ordinal, case-sensitive comparison. An empty root
    /// becomes '/', and any path error counts as outside. Example: with root /data/ab, the HashPath
    /// ../x resolves to /data/x and is rejected.
    /// </summary>
    private bool IsInsideAssetFolder(string filePath)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(targetAssetBundlePath) ? "/" : targetAssetBundlePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(filePath);
            // Appending the separator stops a sibling such as /data/ab2 from matching the root
            // /data/ab.
            return fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
        catch(Exception)
        {
            return false;
        }
    }

    protected void ChangeExecuteState(ExecuteState targetState)
    {
        // The state is stored first, so listeners can read it from excuteState during the
        // callback.
        excuteState = targetState;
        PerformAction(executeStateChanged);
    }
    
    protected void FinishedOneStep()
    {
        finishedStep++;
        currentStepProgress = 0;
    }

    /// <summary>
    /// Each PerformAction overload returns whether a listener was present; HandleException() uses
    /// this to fall back to logging.
    /// </summary>
    protected bool PerformAction(Action<Updater> action)
    {
        if(action != null)
        {
            action(this);
        }
        return action != null;
    }

    protected bool PerformAction<T>(Action<Updater, T> action, T arg)
    {
        if(action != null)
        {
            action(this, arg);
        }
        return action != null;
    }

    protected bool PerformAction<T1, T2>(Action<Updater, T1, T2> action, T1 arg1, T2 arg2)
    {
        if(action != null)
        {
            action(this, arg1, arg2);
        }
        return action != null;
    }

    /// <summary>
    /// Maps the exception type to an UpdateError and keeps its text, then leaves the reporting to
    /// Update. Subclasses of IOException map to IOException.
    /// </summary>
    protected void HandleException(Exception e)
    {
        if (e is IOException)
        {
            error = UpdateError.IOException;
        }
        else if (e is UnauthorizedAccessException)
        {
            error = UpdateError.UnauthorizedAccessException;
        }
        else
        {
            error = UpdateError.Unknown;
        }
        errorMessage = e.ToString();
        mShouldProcessError = true;
    }

    /// <summary>
    /// When the request shows no error, the flag is still raised but error stays as it was.
    /// </summary>
    protected void HandleException(WWW www)
    {
        if (!string.IsNullOrEmpty(www.error))
        {
            errorMessage = string.Format("{0} occur in {1}", www.error, www.url);
            error = UpdateError.NetworkException;
        }
        mShouldProcessError = true;
    }

    /// <summary>
    /// While error is None this returns without clearing the flag, so Update keeps calling it. Once
    /// an error is set, it clears the flag, reports once through the handler or the log, and enters
    /// Abort.
    /// </summary>
    protected void HandleException()
    {
        if(error == UpdateError.None)
        {
            return;
        }
        mShouldProcessError = false;

        if (!PerformAction(exceptionHandler))
        {
            Debug.LogError(string.Format("更新错误：{0}->{1}", error, errorMessage));
        }

        this.ChangeExecuteState(ExecuteState.Abort);
    }

    /// <summary>
    /// 保存资源文件描述
    /// </summary>
    public void SaveManifest()
    {
        // Does nothing when there is no manifest or no path, and only logs write failures, so
        // lifecycle callbacks never throw from here.
        if(targetManifest != null && !string.IsNullOrEmpty(targetManifestPath))
        {
            try
            {
                targetManifest.SaveTo(targetManifestPath);
            }
            catch(Exception e)
            {
                Debug.LogErrorFormat("Save Manifest Error!!\nError={0}", e);
            }
        }
    }

    /// <summary>
    /// 销毁该组件
    /// </summary>
    public void Destroy()
    {
        UnityEngine.Object.Destroy(this);
    }

    private void OnApplicationFocus(bool focusStatus)
    {
        // Saving when focus is lost, and on quit, keeps partial progress if the app is
        // backgrounded or closed mid-update.
        if(!focusStatus)
        {
            SaveManifest();
        }
    }

    private void OnApplicationQuit()
    {
        SaveManifest();
    }

    protected virtual void OnDestroy()
    {
        if(mDecompressThreads != null)
        {
            // Stops the decompression workers, then saves whatever entries have been recorded.
            mDecompressThreads.StopAll();
        }

        SaveManifest();
        targetManifest = null;
    }


    #region 静态方法
    /// <summary>
    /// 比较新旧配置文件，找出需要更新的文件列表
    /// </summary>
    /// <param name="newManifest">新的配置文件</param>
    /// <param name="oldManifest">旧的配置文件</param>
    /// <returns></returns>
    public static UpdateFileEntry[] GetFilesToUpdate(UpdateManifest newManifest, UpdateManifest oldManifest)
    {
        UpdateFileEntry[] filesToUpdate = null;
        // With no local manifest, every entry of the new manifest is returned; otherwise the old
        // manifest computes the difference.
        if (oldManifest == null)
        {
            filesToUpdate = newManifest.GetAllFileEntries();
        }
        else
        {
            filesToUpdate = oldManifest.GetNewFiles(newManifest, true);
        }
        return filesToUpdate;
    }

    /// <summary>
    /// 比较新旧配置文件，找出需要更新的包文件列表
    /// </summary>
    /// <param name="newManifest"></param>
    /// <param name="oldManifest"></param>
    /// <returns></returns>
    public static UpdatePackageEntry[] GetPackagesToUpdate(UpdateManifest newManifest, UpdateManifest oldManifest)
    {
        UpdatePackageEntry[] packagesToUpdate = null;
        // Same rule as GetFilesToUpdate, applied to package entries.
        if (oldManifest == null)
        {
            packagesToUpdate = newManifest.GetAllPackageEntries();
        }
        else
        {
            packagesToUpdate = oldManifest.GetNewPackages(newManifest);
        }
        return packagesToUpdate;
    }

    public static void SaveBytesToFile(byte[] data, string filePath)
    {
        // Creates any missing parent folders, then replaces any existing file with the data in one
        // write.
        string folderPath = Path.GetDirectoryName(filePath);
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }
        File.WriteAllBytes(filePath, data);
    }
    #endregion
}
