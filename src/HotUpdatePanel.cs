/*
 * Runs the startup update flow for a Unity panel. CheckUpdate is started once through StartUpdate.
 * It first reconciles the bundled package with what PlayerPrefs and persistent storage record,
 * then fetches the CDN version and runs an Updater component to download changed files. Progress
 * comes back two ways: Update polls the active WWW or Updater each frame to move the sliders, and
 * Updater events switch the view and set the tips. Errors go through HandleException, which
 * records the error, marks the run done and shows a Retry/Quit dialog. Only a run marked done with
 * no error lets Update disable the panel and fire onUpdateFinished.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

using Debug = UnityEngine.Debug;

public class HotUpdatePanel : MonoBehaviour
{
    /// <summary>
    /// MainStepLoading and Loading keep the loading root visible, and Loading also swaps the main
    /// tips for the sub progress tips. The failure and update-content values hide the loading root
    /// and rely on message boxes.
    /// </summary>
    public enum ViewType
    {
        MainStepLoading,
        ShowUpdateContent,

        ShowVersionFailure,
        ShowDownloadFailure,

        Loading,
    }

    /// <summary>
    /// Read by ShouldShowProgress; only the Loading value lets Update feed Updater progress into
    /// the sliders.
    /// </summary>
    private ViewType mCurrentViewType = ViewType.MainStepLoading;
    /// <summary>
    /// Invoked from Update after the flow completes without error; the component disables itself
    /// first, so the callback cannot fire again while it stays disabled.
    /// </summary>
    public Action onUpdateFinished;

    private Transform mLoadingTrans;
    private Transform mProgressTrans;
    private Slider mSlider;
    private Text mSliderText;
    private Text mTips;

    private Transform mSubProgressTrans;
    private Slider mSubSlider;
    private Text mSubSliderText;
    private Text mSubTips;
    private Text mVersionText;

    /// <summary>
    /// Sub tip text without the speed suffix, kept so ShowSubTipsWithBPS can re-append the latest
    /// mCurrentSpeedText each frame.
    /// </summary>
    private string mCurrentSubTipsText = string.Empty;
    private string mCurrentSpeedText = string.Empty;

    /// <summary>
    /// Non-null while a CheckUpdate run is owned; StartUpdate refuses a second run and Reset clears
    /// it so Retry can start again.
    /// </summary>
    private Coroutine mUpdateCoroutine;
    private Updater.UpdateError mUpdateError;
    private Updater mCurrentUpdater;
    private UpdateManifest mFirstUpdateManifest;
    /// <summary>
    /// Set only while LoadCDNVersion waits on the version request; while non-null, Update shows its
    /// download progress instead of Updater progress.
    /// </summary>
    private WWW mCurrentWWW;
    /// <summary>
    /// True during LoadFromCDN; selects the speed suffix in Update and the Updating tip in
    /// UpdaterExecuteStateChanged.
    /// </summary>
    private bool mLoadingFromCDN;
    /// <summary>
    /// Set when CheckUpdate ends or HandleException runs; Update pairs it with mUpdateError to
    /// decide between finishing and waiting on a dialog.
    /// </summary>
    private bool mAllProcessDone = false;
    /// <summary>
    /// Assigned only when the reinstall check reaches ImportantFileMissing; picks the reinstall tip
    /// while packages load.
    /// </summary>
    private bool mImportantFileMissing;

    void Awake()
    {
        this.InitView();
    }

    void Update()
    {
        // The version request runs before any Updater exists, so its own progress drives the main
        // slider.
        if (this.mCurrentWWW != null)
        {
            this.ShowProgress(this.mCurrentWWW.progress);
        }
        else if (this.ShouldShowProgress())
        {
            this.ShowSubProgress(this.mCurrentUpdater.currentStepProgress);
            this.ShowProgress(this.mCurrentUpdater.progress);
            if (this.mLoadingFromCDN)
            {
                this.mCurrentSpeedText = string.Format(" {0}/S", HotUpdateUtility.GetReadableSizeString(this.mCurrentUpdater.loadingBPS));
                this.ShowSubTipsWithBPS();
            }
        }

        // An error also sets mAllProcessDone, so checking the error keeps the panel waiting for
        // the dialog's Retry or Quit.
        if (this.mAllProcessDone && this.mUpdateError == Updater.UpdateError.None)
        {
            this.enabled = false;
            this.Reset();
            if (this.onUpdateFinished != null)
            {
                this.onUpdateFinished();
            }
        }
    }

    private bool ShouldShowProgress()
    {
        // Updater values are shown only in the Loading view and only once the Updater has left
        // NotInit.
        return this.mCurrentViewType == ViewType.Loading && this.mCurrentUpdater != null && this.mCurrentUpdater.excuteState != Updater.ExecuteState.NotInit;
    }

    /// <summary>
    /// Returns run state to its starting values and destroys any live Updater; PlayerPrefs and
    /// files are untouched. The coroutine reference is only cleared, which lets StartUpdate begin a
    /// new CheckUpdate.
    /// </summary>
    private void Reset()
    {
        this.mUpdateError = Updater.UpdateError.None;
        if(this.mCurrentUpdater != null)
        {
            this.mCurrentUpdater.Destroy();
            this.mCurrentUpdater = null;
        }
        this.mCurrentWWW = null;
        this.mAllProcessDone = false;
        this.mImportantFileMissing = false;
        this.mLoadingFromCDN = false;
        this.mUpdateCoroutine = null;
    }

    private IEnumerator CheckUpdate()
    {
        this.SetViewType(ViewType.MainStepLoading);
        this.ShowTips(FirstpassLanguage.CheckingVersion);

        // Three versions are compared: the bundled one in streaming assets, the bundled one
        // recorded at the last install, and the current one after earlier hot updates.
        GameVersion savedOriginalVersion = GameVersion.LoadFromPlayerPrefs(FirstPlayerPrefKeys.OriginalGameVersion);
        GameVersion currentVersion = GameVersion.LoadFromPlayerPrefs();

        byte[] buf = StreamingAssetsReader.LoadAllBytes(HotUpdateURLs.versionFileName);
        GameVersion originalVersion = GameVersion.Parse(buf);
        // The check below takes the reinstall branch for a fresh install, a changed bundled
        // version, or missing files. Because of short-circuiting, ImportantFileMissing runs only
        // when the first two are false, so otherwise mImportantFileMissing keeps its reset value
        // of false.
        Debug.LogFormat("已保存原始版本号：{0}，当前原始版本号：{1}", savedOriginalVersion, originalVersion);

        // a missing saved version means the game has just been installed
        if (savedOriginalVersion == null || originalVersion != savedOriginalVersion || (this.mImportantFileMissing = this.ImportantFileMissing()))
        {
            // do package partition update
            if (savedOriginalVersion != null)
            {
                // The persistent manifest and all known prefs belong to the older install, so both
                // are dropped before the new package's data is written.
                File.Delete(HotUpdateURLs.targetManifestFilePath);
                this.ResetGamePrefsForNewPackage();
            }

            buf = StreamingAssetsReader.LoadAllBytes(HotUpdateURLs.signFileName);
            {
                GameSign sign = GameSign.Parse(buf);
                // Written after the prefs wipe; IsFirstPackage reads this flag back later.
                PlayerPrefs.SetInt(FirstPlayerPrefKeys.GamePackageFlag, sign.packageFlag);
                Debug.Log("包标志：" + sign.packageFlag);

                bool isFirstPackage = sign.packageFlag == GameSign.PackageFlag.FIRST_PACKAGE_FLAG;

                // if game is a empty package, download the original resource;
                // or just extract the manifest file from streaming assets.
                if (sign.IsEmptyPackage())
                {
                    yield return StartCoroutine(this.LoadOriginalFromCDN());
                }
                else
                {
                    // A package that is not empty already holds its files, so only its manifest is
                    // copied to persistent storage.
                    StreamingAssetsReader.ExtractTo(HotUpdateURLs.manifestFileName, HotUpdateURLs.targetManifestFilePath);
                    yield return null;
                }

                // True only if HandleException ran; the install version is then left unrecorded
                // (it was null or wiped above), so the next run repeats this branch.
                if (this.mAllProcessDone)
                {
                    yield break;
                }

                // Recording the bundled version as both original and current marks the install
                // done; later hot updates compare against it.
                originalVersion.SaveToPlayerPrefs(FirstPlayerPrefKeys.OriginalGameVersion);
                savedOriginalVersion = originalVersion;
                currentVersion = savedOriginalVersion;
                currentVersion.SaveToPlayerPrefs();

                // extract the first manifest file if game is a first package
                if (isFirstPackage)
                {
                    // First packages also need the first-package manifest in persistent storage;
                    // extraction errors are only logged and the flow goes on.
                    yield return StartCoroutine(this.ExtractWWWFileToPersistentPath(HotUpdateURLs.originalFirstPackageManifestFilePath, HotUpdateURLs.targetFirstPackageManifestFilePath));
                }
                else
                {
                    // Other packages count as complete at once, so ShouldUpdateForFirstPackage
                    // stays false for them.
                    PlayerPrefs.SetInt(FirstPlayerPrefKeys.IsPackageComplete, 1);
                }

            }
        }

        // Reached when an original version was saved earlier but no current version is stored; the
        // original then serves as current.
        if (currentVersion == null)
        {
            currentVersion = savedOriginalVersion;
            currentVersion.SaveToPlayerPrefs();
        }

        this.ShowVersion(currentVersion);

        yield return null;

        // load first pass servers.
        if (!FirstpassServers.loaded)
        {
            Debug.LogWarning("Load firstpass servers failed! Try to load again.");
            FirstpassServers.Reset();
            yield return StartCoroutine(FirstpassServers.Load());
        }

        // Any server list load error stops the flow as a network error, which offers Retry.
        if (!string.IsNullOrEmpty(FirstpassServers.loadError))
        {
            Debug.LogError(FirstpassServers.loadError);
            this.HandleException(Updater.UpdateError.NetworkException);
            yield break;
        }


        // do cdn update
        if (Config.EnableCDNUpdate)
        {
            Debug.Log("开始执行CDN热更新流程...");
            this.SetViewType(ViewType.MainStepLoading);
            this.ShowTips(FirstpassLanguage.CheckingVersion);

            GameVersion newVersion = null;
            // LoadCDNVersion is stepped by hand, not via StartCoroutine, so the GameVersion it
            // yields can be caught. Every yielded object, progress floats and the version
            // included, is still passed on to Unity, which waits one frame for values that are not
            // yield instructions.
            IEnumerator loadEnumerator = this.LoadCDNVersion();
            while (loadEnumerator.MoveNext())
            {
                object enumObj = loadEnumerator.Current;
                if (enumObj != null && enumObj is GameVersion)
                {
                    newVersion = enumObj as GameVersion;
                }
                yield return enumObj;
            }

            // No version was yielded: both attempts failed, or the first one failed in an external
            // release.
            if (newVersion == null)
            {
                this.HandleException(Updater.UpdateError.NetworkException);
                yield break;
            }

            Debug.LogFormat("当前游戏版本号：{0}，网络最新版本号：{1}", currentVersion, newVersion);

            bool isFirstPackageUpdate = false;
            bool isForceUpdate = false;

            if (newVersion != null)
            {
                // Each flag is assigned only when the checks before it are false. If the CDN
                // version is newer, neither prefs flag is read and both stay false; if a
                // first-package update is pending, the force flag is not read. With none of the
                // three true, nothing is downloaded and the flow ends as done.
                if (!(newVersion > currentVersion) &&
                    !(isFirstPackageUpdate = this.ShouldUpdateForFirstPackage()) &&
                    !(isForceUpdate = this.IsForceUpdate()))
                {
                    this.mAllProcessDone = true;
                    yield break;
                }

                if (isFirstPackageUpdate)
                {
                    Debug.Log("触发首包更新的强制更新！！");
                }
                else if (isForceUpdate)
                {
                    Debug.Log("触发强制更新！！");
                }

                // An incompatible version opens the version failure dialog without setting
                // mAllProcessDone, so Update never finishes; the dialog offers the app store or
                // quitting.
                if (!newVersion.IsCompatiblyWith(currentVersion))
                {
                    this.SetViewType(HotUpdatePanel.ViewType.ShowVersionFailure);
                    yield break;
                }
                
                // the update process might be broken (interrupted by force quit) during last execution for some reason.
                if (this.IsFirstPackage() && !this.IsPackageComplete() && !isFirstPackageUpdate)
                {
                    // The manifest parsed below gets each downloaded entry through
                    // PostLoadFileEntry. It is written back by SaveFirstUpdateManifest after the
                    // download, and also when the app loses focus or quits.
                    Debug.Log("更新带首包功能并未更新完整包的资源...");
                    // set a first package manifest for releasing all files correctly.
                    this.mFirstUpdateManifest = UpdateManifest.Parse(HotUpdateURLs.targetFirstPackageManifestFilePath);
                }

                // A first-package update writes its manifest to the first-package path; other
                // updates write the main manifest.
                yield return StartCoroutine(this.LoadFromCDN(isFirstPackageUpdate));

                // Set by HandleException on an Updater error; the new version is then not saved,
                // so the next run tries again.
                if (this.mAllProcessDone)
                {
                    yield break;
                }

                this.SaveFirstUpdateManifest();
                this.mFirstUpdateManifest = null;
                // The force flag is cleared and the version saved only after a successful
                // download, so an interrupted update stays pending.
                this.SetForceUpdate(false);
                newVersion.SaveToPlayerPrefs();

                this.ShowVersion(newVersion);
                yield return null;

                if (isFirstPackageUpdate)
                {
                    Debug.Log("首包强制更新完成！！");
                    // The completed first-package manifest overwrites the main manifest. Marking
                    // the package complete stops ShouldUpdateForFirstPackage from triggering
                    // again.
                    File.Copy(HotUpdateURLs.targetFirstPackageManifestFilePath,
                        HotUpdateURLs.targetManifestFilePath, true);
                    PlayerPrefs.SetInt(FirstPlayerPrefKeys.IsPackageComplete, 1);
                    HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kEndHotUpdateDownload, null);
                }
            }
        }

        // Reaching here without an error lets Update finish the panel on its next frame.
        this.mAllProcessDone = true;
    }

    /// <summary>
    /// Yields WWW progress values and then, on success, the parsed GameVersion as its last item. At
    /// most two attempts are made. Outside external releases a failure flips the network type
    /// between Inner and Outer and retries; an external release stops after the first failure
    /// without yielding a version.
    /// </summary>
    private IEnumerator LoadCDNVersion()
    {
        GameVersion cdnVersion = null;
        int tryTimes = 0;
        while (tryTimes < 2)
        {
            tryTimes++;

            using (TimeoutWWW www = new TimeoutWWW(HotUpdateURLs.cdnVersionFilePath, TimeoutWWW.defaultTimeout)) 
            {
                // Exposed so Update can show the request's progress; cleared as soon as loading
                // ends, before the error check.
                this.mCurrentWWW = www.request;
                foreach(var wwwProgress in www.CheckLoad())
                {
                    yield return wwwProgress;
                }
                this.mCurrentWWW = null;

                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.LogErrorFormat("{0} occur in :{1}, network type is '{2}'", www.error, www.url, FirstpassServers.networkType);

                    if (!Config.IsExternalRelease)
                    {
                        if (FirstpassServers.networkType == FirstpassNetworkType.Inner)
                        {
                            FirstpassServers.networkType = FirstpassNetworkType.Outer;
                        }
                        else
                        {
                            FirstpassServers.networkType = FirstpassNetworkType.Inner;
                        }

                        Debug.LogWarningFormat("We give the another chance to change the network type to '{0}' and try again.", FirstpassServers.networkType);
                        continue;
                    }

                    break;
                }

                cdnVersion = GameVersion.Parse(www.bytes);
                yield return cdnVersion;
                break;
            }

        }
    }

    private IEnumerator LoadOriginalFromCDN()
    {
        throw new NotImplementedException("空包功能在现有版本已经被弃用!!");
    }

    /// <summary>
    /// Configures an Updater in package mode with sources in streaming assets, using the
    /// first-package manifest source and target when asked. It then waits frame by frame until the
    /// Updater finishes or aborts.
    /// </summary>
    private IEnumerator LoadOriginal(bool isFirstPackage = false)
    {
        this.mCurrentUpdater = this.gameObject.AddComponent<Updater>();

        // manifest
        this.mCurrentUpdater.isPackageUpdate = true;

        this.mCurrentUpdater.sourceManifestURL = isFirstPackage ? 
            HotUpdateURLs.originalFirstPackageManifestFilePath : HotUpdateURLs.originalManifestFilePath;

        this.mCurrentUpdater.sourceAssetBundleURL = HotUpdateURLs.originalAssetBundlesPath;

        this.mCurrentUpdater.targetManifestPath = isFirstPackage ?
            HotUpdateURLs.targetFirstPackageManifestFilePath : HotUpdateURLs.targetManifestFilePath;

        this.mCurrentUpdater.targetAssetBundlePath = HotUpdateURLs.targetAssetBundlesPath;

        // Handlers are attached right after AddComponent, so state changes from the Updater reach
        // this panel.
        this.mCurrentUpdater.executeStateChanged += this.UpdaterExecuteStateChanged;
        this.mCurrentUpdater.preLoadPackageEntry += this.PreLoadPackageEntry;
        this.mCurrentUpdater.preUncompressPackageEntry += this.PreUncompressPackageEntry;

        while (this.mCurrentUpdater.excuteState != Updater.ExecuteState.Finished && this.mCurrentUpdater.excuteState != Updater.ExecuteState.Abort)
        {
            yield return null;
        }


        // Destroy runs after either outcome, which leaves the field null for Reset and Update.
        this.mCurrentUpdater.Destroy();
        this.mCurrentUpdater = null;
    }

    /// <summary>
    /// Follows the same pattern as LoadOriginal, but in file mode from the CDN. The speed display
    /// is turned on, and the update size prompt goes to OnShowUpdateContent.
    /// </summary>
    private IEnumerator LoadFromCDN(bool isFirstPackageUpdate)
    {
        this.mLoadingFromCDN = true;
        this.mCurrentUpdater = this.gameObject.AddComponent<Updater>();

        // manifest
        this.mCurrentUpdater.isPackageUpdate = false;

        // from cdn
        this.mCurrentUpdater.sourceManifestURL = HotUpdateURLs.cdnManifestFilePath;
        this.mCurrentUpdater.sourceAssetBundleURL = HotUpdateURLs.cdnAssetBundlesPath;
        this.mCurrentUpdater.updateContentURL = HotUpdateURLs.cdnUpdateContentFilePath;

        // to
        this.mCurrentUpdater.targetManifestPath = isFirstPackageUpdate ?
            HotUpdateURLs.targetFirstPackageManifestFilePath : HotUpdateURLs.targetManifestFilePath;
        this.mCurrentUpdater.targetAssetBundlePath = HotUpdateURLs.targetAssetBundlesPath;

        this.mCurrentUpdater.executeStateChanged += this.UpdaterExecuteStateChanged;
        this.mCurrentUpdater.preLoadFileEntry += this.PreLoadFileEntry;
        this.mCurrentUpdater.postLoadFileEntry += this.PostLoadFileEntry;
        this.mCurrentUpdater.onShowUpdateContent += this.OnShowUpdateContent;

        // Polled once per frame with no timeout, so the loop ends only when the Updater reaches
        // Finished or Abort.
        while (this.mCurrentUpdater.excuteState != Updater.ExecuteState.Finished && this.mCurrentUpdater.excuteState != Updater.ExecuteState.Abort)
        {
            yield return null;
        }

        this.mCurrentUpdater.Destroy();
        this.mCurrentUpdater = null;
        this.mLoadingFromCDN = false;
    }

    /// <summary>
    /// Copies a file readable through WWW, such as a streaming assets path, into persistent
    /// storage. Download and write errors are only logged, so the caller carries on either way.
    /// </summary>
    private IEnumerator ExtractWWWFileToPersistentPath(string wwwPath, string persistentPath)
    {
        using (WWW www = new WWW(wwwPath))
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError(www.error);
                yield break;
            }

            try
            {
                File.WriteAllBytes(persistentPath, www.bytes);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>
    /// 检查是否存在关键文件丢失，如清单或处理模式的更新，这样的话就需要重新安装包
    /// </summary>
    /// <returns><c>true</c> if this instance is any file missing; otherwise, <c>false</c>.</returns>
    private bool ImportantFileMissing()
    {
        // The first-package manifest counts only for first packages. The slower per-file check
        // through FileRepertory runs only when the manifests exist.
        bool missing = !File.Exists(HotUpdateURLs.targetManifestFilePath) || (this.IsFirstPackage() && !File.Exists(HotUpdateURLs.targetFirstPackageManifestFilePath));
        if (!missing)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            FileRepertory.SetInfo(HotUpdateURLs.targetManifestFilePath, HotUpdateURLs.targetAssetBundlesPath);
            missing = FileRepertory.IsAnyFileMissing();
            sw.Stop();
            Debug.LogFormat("Check missing files takes {0}s.", sw.Elapsed.TotalSeconds);
        }
        return missing;
    }

    private bool IsFirstPackage()
    {
        // With no stored flag, the default 0 is compared against FIRST_PACKAGE_FLAG.
        return PlayerPrefs.GetInt(FirstPlayerPrefKeys.GamePackageFlag) == GameSign.PackageFlag.FIRST_PACKAGE_FLAG;
    }

    private bool IsActiveUpdate()
    {
        // Only the exact stored value 1 counts as set, here and in IsForceUpdate.
        return PlayerPrefs.GetInt(FirstPlayerPrefKeys.IsActiveUpdate, 0) == 1;

    }

    private bool IsForceUpdate()
    {
        return PlayerPrefs.GetInt(FirstPlayerPrefKeys.IsForceUpdate, 0) == 1;
    }

    private void SetForceUpdate(bool forceUpdate)
    {
        PlayerPrefs.SetInt(FirstPlayerPrefKeys.IsForceUpdate, forceUpdate ? 1 : 0);
    }

    private bool IsPackageComplete()
    {
        // Any non-zero value counts as complete, unlike the flags above, which need exactly 1.
        return PlayerPrefs.GetInt(FirstPlayerPrefKeys.IsPackageComplete, 0) != 0;
    }

    private bool ShouldUpdateForFirstPackage()
    {
        // True only for an unfinished first package whose active-update flag is set.
        return this.IsFirstPackage() && this.IsActiveUpdate() && !this.IsPackageComplete();
    }

    private void ResetGamePrefsForNewPackage()
    {
        // Every public field of FirstPlayerPrefKeys whose value is a non-empty string is treated
        // as a key and deleted. Adding such a field there adds it to this wipe.
        var fs = typeof(FirstPlayerPrefKeys).GetFields();
        for(int i = 0, count = fs.Length; i < count; i++)
        {
            var key = fs[i].GetValue(null) as string;
            if (!string.IsNullOrEmpty(key))
            {
                PlayerPrefs.DeleteKey(key);
            }
        }
    }

    private void SaveFirstUpdateManifest()
    {
        // Null except while an unfinished first package is being repaired, so this is a no-op
        // otherwise.
        if (this.mFirstUpdateManifest != null)
        {
            this.mFirstUpdateManifest.SaveTo(HotUpdateURLs.targetFirstPackageManifestFilePath);
        }
    }

    private void UpdaterExecuteStateChanged(Updater updater)
    {
        // Each Updater state change arrives here. The two PreLoadAll states switch to the Loading
        // view, which lets Update start showing Updater progress.
        switch (updater.excuteState)
        {
            case Updater.ExecuteState.Abort:
                this.HandleException(updater.error);
                break;
            case Updater.ExecuteState.PreLoadManifest:
                this.ShowTips(FirstpassLanguage.LoadingManifest);
                break;
            case Updater.ExecuteState.PreLoadAllPackages:
                if (!this.mLoadingFromCDN)
                {
                    // Outside the CDN path, package loading is an install; the reinstall text
                    // appears when the missing-file check triggered it.
                    this.ShowTips(this.mImportantFileMissing ? FirstpassLanguage.MissingReinstall : FirstpassLanguage.Installing);
                }
                else
                {
                    this.ShowTips(FirstpassLanguage.Updating);
                }
                this.SetViewType(ViewType.Loading);
                break;
            case Updater.ExecuteState.PostLoadAllPackages:
                HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameDecompress, null);
                break;
            case Updater.ExecuteState.PreLoadAllFiles:
                this.ShowTips(FirstpassLanguage.Updating);
                this.SetViewType(ViewType.Loading);
                break;
            default:
                break;
        }
    }

    private void HandleException(Updater.UpdateError error)
    {
        // Recording the error stops Update from treating the run as finished.
        this.mUpdateError = error;

        switch(error)
        {
            case Updater.UpdateError.IOException:
            case Updater.UpdateError.UnauthorizedAccessException:
                FirstpassMessageBox.Show(FirstpassLanguage.FailedIO, this.DownloadFailedHandler, 
                    FirstpassMessageBox.MessageBoxType.OKCANCEL, FirstpassLanguage.GetString("Retry"),
                    FirstpassLanguage.GetString("QuitGame"), false, null, TextAnchor.MiddleCenter);
                this.SetViewType(ViewType.ShowDownloadFailure);
                break;
            case Updater.UpdateError.NetworkException:
                FirstpassMessageBox.Show(FirstpassLanguage.FailedNetwork, this.DownloadFailedHandler, 
                    FirstpassMessageBox.MessageBoxType.OKCANCEL, FirstpassLanguage.GetString("Retry"),
                    FirstpassLanguage.GetString("QuitGame"), false, null, TextAnchor.MiddleCenter);
                this.SetViewType(ViewType.ShowDownloadFailure);
                break;
            case Updater.UpdateError.Unknown:
                FirstpassMessageBox.Show(FirstpassLanguage.FailedUnknown, this.DownloadFailedHandler, 
                    FirstpassMessageBox.MessageBoxType.OKCANCEL, FirstpassLanguage.GetString("Retry"),
                    FirstpassLanguage.GetString("QuitGame"), false, null, TextAnchor.MiddleCenter);
                this.SetViewType(ViewType.ShowDownloadFailure);
                break;
            // Any other value, None included, shows no dialog; with None, Update then completes
            // the run normally.
            default:
                break;
        }

        this.mAllProcessDone = true;
    }

    private void PreLoadPackageEntry(Updater updater, UpdatePackageEntry entry)
    {
        // True when the source is the bundled manifest: files are then extracted from the package
        // instead of downloaded.
        bool isLoadingFromPackage = updater.sourceManifestURL == HotUpdateURLs.originalManifestFilePath;
        // The first-package source path does not match this comparison, so it is labelled as
        // loading.
        string pointText = string.Format(isLoadingFromPackage ? FirstpassLanguage.Extracting_A1 : FirstpassLanguage.Loading_A1, entry.Key);

        this.ShowSubTips(pointText);
    }

    private void PreUncompressPackageEntry(Updater updater, UpdatePackageEntry entry)
    {
        string tips = string.Format(FirstpassLanguage.Uncompressing_A1, entry.Key);
        this.ShowSubTips(tips);
    }

    private void PreLoadFileEntry(Updater updater, UpdateFileEntry entry)
    {
        // Shown 1-based for the file about to load: finishedStep 2 and totalStep 10 give
        // Updating(3/10), and Update then appends the speed.
        string currentDownloadingText = string.Format("{0}({1}/{2})", FirstpassLanguage.Updating,  updater.finishedStep + 1, updater.totalStep);
        this.ShowSubTipsWithBPS(currentDownloadingText);
    }

    private void PostLoadFileEntry(Updater updater, UpdateFileEntry entry)
    {
        if(this.mFirstUpdateManifest != null)
        {
            // Each downloaded entry is passed to the first-package manifest being repaired.
            this.mFirstUpdateManifest.RefreshFileEntry(entry);
        }
    }

    private void OnShowUpdateContent(Updater updater, long size, string content)
    {
        // compare to MB
        if (size < (long)(Config.HotupdateTipsThreshold * 1024f * 1024f))
        {
            // The threshold is in megabytes. A value of 5 gives 5 × 1024 × 1024 = 5242880 bytes,
            // so a 3000000-byte update continues without asking.
            updater.continueFromInqury = true;
            return;
        }

        // Larger updates wait on this dialog: OK sets continueFromInqury through
        // ShowUpdateContentHandler, and Cancel quits.
        FirstpassMessageBox.Show(FirstpassLanguage.GetString("UpdateTips", HotUpdateUtility.GetReadableSizeString(size)),
            ShowUpdateContentHandler, FirstpassMessageBox.MessageBoxType.OKCANCEL, FirstpassLanguage.GetString("StartLoad"),
            FirstpassLanguage.GetString("QuitGame"), false, null, TextAnchor.MiddleCenter);
        this.SetViewType(ViewType.ShowUpdateContent);
    }

    /// <summary>
    /// Looks up fixed child names under the panel; if a child is missing, Find returns null and the
    /// next call throws. The slider listeners keep the percent texts in step with every value
    /// change.
    /// </summary>
    void InitView()
    {
        Transform rootTs = this.transform;
        this.mVersionText = rootTs.Find("VersionText").GetComponent<Text>();
        this.mLoadingTrans = rootTs.Find("Loading");

        this.mProgressTrans = this.mLoadingTrans.Find("Progress");
        this.mSlider = this.mProgressTrans.Find("Slider").GetComponent<Slider>();
        this.mSliderText = this.mSlider.transform.Find("Text").GetComponent<Text>();
        this.mSlider.onValueChanged.AddListener(this.OnSliderValueChanged);
        this.mSlider.value = 0;
        this.mTips = this.mProgressTrans.Find("Tips").GetComponent<Text>();


        this.mSubProgressTrans = this.mLoadingTrans.Find("SubProgress");
        this.mSubSlider = this.mSubProgressTrans.Find("Slider").GetComponent<Slider>();
        this.mSubSliderText = this.mSubSlider.transform.Find("Text").GetComponent<Text>();
        this.mSubSlider.onValueChanged.AddListener(this.OnSubSliderValueChanged);
        this.mSubSlider.value = 0;
        this.mSubTips = this.mSubProgressTrans.Find("Tips").GetComponent<Text>();
    }

    /// <summary>
    /// Affects only a live Updater; with none, the click does nothing.
    /// </summary>
    void OnDownloadUpdateButtonClick()
    {
        if (this.mCurrentUpdater != null)
        {
            this.mCurrentUpdater.continueFromInqury = true;
        }
    }

    void OnDownloadGameButtonClick()
    {
        HotUpdateUtility.OpenAppStore();
    }

    /// <summary>
    /// Serves as Retry: state is cleared, then a fresh CheckUpdate starts from the version check.
    /// </summary>
    void OnContinueButtonClick()
    {
        this.Reset();
        this.StartUpdate();
    }

    void OnQuitGameButtonClick()
    {
        Application.Quit();
    }

    void ShowVersionFailedHandler(FirstpassMessageBox.DialogResult result)
    {
        if (result == FirstpassMessageBox.DialogResult.OK)
        {
            OnDownloadGameButtonClick();
        }
        else
        {
            OnQuitGameButtonClick();
        }
    }

    void ShowUpdateContentHandler(FirstpassMessageBox.DialogResult result)
    {
        if (result == FirstpassMessageBox.DialogResult.OK)
        {
            OnDownloadUpdateButtonClick();
        }
        else
        {
            OnQuitGameButtonClick();
        }
    }

    void DownloadFailedHandler(FirstpassMessageBox.DialogResult result)
    {
        if (result == FirstpassMessageBox.DialogResult.OK)
        {
            OnContinueButtonClick();
        }
        else
        {
            OnQuitGameButtonClick();
        }
    }

    /// <summary>
    /// Formats a 0–1 fraction as a whole percent in the current culture; 0.456 becomes 46 percent.
    /// </summary>
    static string ProgressToPercentText(float p)
    {
        return string.Format("{0:p0}", p);
    }

    void OnSliderValueChanged(float v)
    {
        this.mSliderText.text = ProgressToPercentText(v);
    }

    void OnSubSliderValueChanged(float v)
    {
        this.mSubSliderText.text = ProgressToPercentText(v);
    }

    /// <summary>
    /// Sets the view type.
    /// </summary>
    public void SetViewType(ViewType vt)
    {
        // The loading root shows only in the two loading views.
        this.mLoadingTrans.gameObject.SetActive(vt == ViewType.MainStepLoading || vt == ViewType.Loading);
        this.mTips.gameObject.SetActive(vt != ViewType.Loading);

        this.mSubProgressTrans.gameObject.SetActive(vt == ViewType.Loading);
        // The sub slider is hidden in every view, though ShowSubProgress still sets its value.
        this.mSubSlider.gameObject.SetActive(false);
        this.mSubTips.gameObject.SetActive(vt == ViewType.Loading);

        // A version failure opens its dialog here, so SetViewType with this value is the only step
        // needed to show it.
        if (vt == ViewType.ShowVersionFailure)
        {
            FirstpassMessageBox.Show(FirstpassLanguage.GetString("FailedVersion"), this.ShowVersionFailedHandler, 
                FirstpassMessageBox.MessageBoxType.OKCANCEL, FirstpassLanguage.GetString("StartLoad"),
                FirstpassLanguage.GetString("QuitGame"), false, null, TextAnchor.MiddleCenter);
        }
        
        this.mCurrentViewType = vt;
    }


    public void ShowProgress(float progress)
    {
        // Unity's bool conversion skips a slider that is unassigned or destroyed.
        if (this.mSlider)
        {
            this.mSlider.value = progress;
        }
    }

    public void ShowSubProgress(float progress)
    {
        if (this.mSubSlider)
        {
            this.mSubSlider.value = progress;
        }
    }

    public void ShowTips(string msg)
    {
        if (this.mTips)
        {
            this.mTips.text = msg;
        }
    }

    void ShowVersion(GameVersion version)
    {
        this.mVersionText.text = FirstpassLanguage.GetString("GameVersion", version.ToShortString(), version.buildTimeString);
    }

    public void ShowSubTips(string msg)
    {
        if (this.mSubTips)
        {
            // Storing the text drops any speed suffix from the display until ShowSubTipsWithBPS
            // runs again.
            this.mCurrentSubTipsText = msg;
            this.mSubTips.text = this.mCurrentSubTipsText;
        }
    }

    void ShowSubTipsWithBPS(string msg)
    {
        this.mCurrentSubTipsText = msg;
        this.ShowSubTipsWithBPS();
    }

    void ShowSubTipsWithBPS()
    {
        if (this.mSubTips)
        {
            // Update rebuilds mCurrentSpeedText each frame during CDN loading; afterwards it keeps
            // its last value.
            this.mSubTips.text = this.mCurrentSubTipsText + this.mCurrentSpeedText;
        }
    }

    /// <summary>
    /// Sets to loading main.
    /// </summary>
    public void SetViewToLoadingMain()
    {
        // Public entry for reusing the panel as a loading screen; the guard skips the work before
        // Awake has found the children.
        if (this.mLoadingTrans)
        {
            this.SetViewType(ViewType.MainStepLoading);
            this.ShowTips(FirstpassLanguage.Loading);
            this.ShowProgress(0);
        }
    }

    /// <summary>
    /// Sets the loading progress.
    /// </summary>
    public void SetLoadingProgress(float progress)
    {
        this.ShowProgress(progress);
    }

    /// <summary>
    /// A call while a run is owned returns the same coroutine, so callers can still yield on it.
    /// </summary>
    public Coroutine StartUpdate()
    {
        if (this.mUpdateCoroutine != null)
        {
            Debug.LogWarning("HotUpdatePanel is already working...");
        }
        else
        {
            this.mUpdateCoroutine = StartCoroutine(this.CheckUpdate());
        }

        return this.mUpdateCoroutine;
    }

    /// <summary>
    /// Losing focus or quitting writes out the first-package manifest being repaired.
    /// </summary>
    void OnApplicationFocus(bool focusStatus)
    {
        if (!focusStatus)
        {
            this.SaveFirstUpdateManifest();
        }
    }

    void OnApplicationQuit()
    {
        this.SaveFirstUpdateManifest();
    }
}
