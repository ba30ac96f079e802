/*
 * Runs app startup as a coroutine. It keeps the screen awake, opens logging and sets the language.
 * It shows the loading panel and checks device memory. It picks inner or outer servers and loads
 * the server list, then hands control to the hot update panel. When the update finishes, StartGame
 * points FileRepertory at the updated files and starts background extraction. It then loads the
 * script assembly from bytes, adds its GameMain component and waits for loading progress to reach
 * 1. Finally it removes itself and the panel. It also handles the Escape exit dialog and flushes
 * logs on focus loss and quit.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class GameStart : MonoBehaviour
{
    [NonSerialized]
    public static bool isShowingExitBox = false;
    /// <summary>
    /// Updated only by SetLoadingProgress. LoadAndRun waits until it reaches 1.
    /// </summary>
    float m_LoadingProgress;
    /// <summary>        
    /// 热更面板
    /// </summary>                
    private HotUpdatePanel m_HotUpdatePanel;

    /// <summary>
    /// 入口方法
    /// </summary>
    /// <returns></returns>
    IEnumerator Start()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        // 【启动日志】
        StartLog();

        // 【初始化本地化】
        InitLocalization();

        // 【初始界面】
        InitView();

        // 【检查设备信息】
        if (!TestDeviceInfo())
        {
            // Startup stops here, and only the dialog is left. Pressing OK quits the game.
            yield break;
        }

        // 设置内外测
        FirstpassServers.networkType = Config.IsExternalRelease ? FirstpassNetworkType.Outer : FirstpassNetworkType.Inner;
        ShowConnectingTips();
        // 加载serverlist
        yield return StartCoroutine(FirstpassServers.Load());

        HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameStart, null);

        UpdateAndStartGame();
    }

    private void ShowConnectingTips()
    {
        if (m_HotUpdatePanel)
        {
            m_HotUpdatePanel.SetViewType(HotUpdatePanel.ViewType.MainStepLoading);
            m_HotUpdatePanel.ShowTips(FirstpassLanguage.ConnectingTips);
        }
    }

    void InitView()
    {
        GameObject prefab = Resources.Load<GameObject>("HotUpdatePanel");
        GameObject obj = GameObject.Instantiate<GameObject>(prefab);
        obj.transform.SetParent(GameObject.Find("MainCanvas").transform, false);
        obj.SetActive(true);
        m_HotUpdatePanel = obj.AddComponent<HotUpdatePanel>();
    }

    void StartLog()
    {
        Log.Open();
        if (OverridedConfig.IsExternalRelease)
        {
            Log.filterLogType = Debug.isDebugBuild ? LogType.Log : LogType.Error;
        }
        else
        {
            Log.filterLogType = LogType.Log;
        }
    }

    /// <summary>
    /// 检查设备是否符合要求
    /// </summary>
    bool TestDeviceInfo()
    {
        // systemMemorySize is in megabytes and is divided by 1000, not 1024. For example, 3072 MB
        // gives 3.072, which passes a limit of 3.
        float memSizeGB = SystemInfo.systemMemorySize / 1000f;
        bool success = memSizeGB >= Config.MemLimit;
        if (!success)
        {
            isShowingExitBox = true;
            FirstpassMessageBox.Show(Localization.LanguageManager.Instance.GetString("Firstpass", "TestSystem"),
                AskForExitDialogResult, FirstpassMessageBox.MessageBoxType.OK);
        }
        return success;
    }

    void InitLocalization()
    {
        Localization.LanguageManager.Init();
        AdditionalLanguageSupport.SyncToConfig();
        Debug.LogFormat("全部支持语言：{0}", string.Join(";", OverridedConfig.GetSupportedLanguages()));

        // 获取机器语言
        SystemLanguage systemLanguage = Application.systemLanguage;
        // 简体中文统一视为中文
        if (systemLanguage == SystemLanguage.ChineseSimplified)
        {
            // Simplified Chinese is treated as Chinese for the support checks and the chosen
            // language.
            systemLanguage = SystemLanguage.Chinese;
        }

        // 参考语言
        SystemLanguage referLanguage = (SystemLanguage)Enum.Parse(typeof(SystemLanguage), Config.Language);
        // In the editor the current language is not changed here; only the fallback below is set.
        if (!Application.isEditor)
        {
            // 跟随系统，如果游戏内支持，则执行
            if (OverridedConfig.IsLanguageSupported(systemLanguage) &&
                Localization.LanguageManager.Instance.IsLanguageSupported(systemLanguage))
            {
                Localization.LanguageManager.Instance.currentLanguage = systemLanguage;
            }
            else
            {
                // 不支持，使用参考语言
                Debug.LogWarningFormat("游戏不支持当前系统语言：{0}，将设置为Config参考语言！", systemLanguage);

                Localization.LanguageManager.Instance.currentLanguage = referLanguage;
            }
        }

        // Set in every case, so texts missing from the current language can come from the config
        // language.
        Localization.LanguageManager.Instance.fallbackLanguage = referLanguage;

        Debug.LogFormat("操作系统语言：{0}，配置参考语言：{1}，游戏当前语言：{2}", systemLanguage, referLanguage,
            Localization.LanguageManager.Instance.currentLanguageInfo);

    }

    void UpdateAndStartGame()
    {
        // 热更新、其他初始化
        StreamingAssetsReader.Init();

        // 热更新组建
        m_HotUpdatePanel.onUpdateFinished = StartGame;
        m_HotUpdatePanel.StartUpdate();
    }


    public void SetViewToLoadingMain()
    {
        if (m_HotUpdatePanel)
            m_HotUpdatePanel.SetViewToLoadingMain();
    }
    public float SetLoadingProgress(float progress)
    {
        if (m_HotUpdatePanel)
            m_HotUpdatePanel.SetLoadingProgress(progress);
        m_LoadingProgress = progress;
        return m_LoadingProgress;
    }


    /// <summary>
    /// 开始游戏
    /// </summary>
    public void StartGame()
    {
        // SetInfo has to come first; without a manifest, StartBackgroundTask only logs and
        // returns.
        FileRepertory.SetInfo(HotUpdateURLs.targetManifestFilePath, HotUpdateURLs.targetAssetBundlesPath);
        FileRepertory.StartBackgroundTask();
        StartCoroutine(LoadAndRun());
    }

    /// <summary>
    /// 加载脚本程序集
    /// </summary>
    /// <returns>The scripts.</returns>
    Assembly LoadScripts()
    {
        // 加载脚本，启动游戏
        string assetBundleName = "Assembly-CSharp.bytes";
        // If the manifest has no entry for this name, it is read directly from under the asset
        // bundle root.
        byte[] dll = FileRepertory.LoadFileAllBytes(assetBundleName);
        return Assembly.Load(dll);
    }

    IEnumerator LoadAndRun()
    {
        Assembly asm = LoadScripts();

        SetViewToLoadingMain();
        // The loop below ends only once something calls SetLoadingProgress with a value of 1 or
        // more.
        gameObject.AddComponent(asm.GetType("GameMain"));

        while (m_LoadingProgress < 1.0f)
        {
            yield return null;
        }
        // Destroy(this) removes only this component, so the GameMain component added to the same
        // object keeps running.
        Destroy(this);
        Destroy(m_HotUpdatePanel.gameObject);
    }

    void OnApplicationFocus(bool focusStatus)
    {
        if (!focusStatus)
        {
            // Logs are flushed whenever the app loses focus.
            Log.Flush();
        }

    }

    void OnApplicationQuit()
    {
        StreamingAssetsReader.Deinit();
        Log.Close();
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    void Update()
    {
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            QuitByEscape();
        }

        Log.Update();
    }

    void QuitByEscape()
    {
        // Ignores Escape while an exit or memory dialog is already open.
        if (isShowingExitBox) return;

        isShowingExitBox = true;
        FirstpassMessageBox.Show(Localization.LanguageManager.Instance.GetString("Firstpass", "QueryExit"),
            AskForExitDialogResult, FirstpassMessageBox.MessageBoxType.OKCANCEL,
            Localization.LanguageManager.Instance.GetString("Firstpass", "OK"),
            Localization.LanguageManager.Instance.GetString("Firstpass", "Cancel"));
    }

    void AskForExitDialogResult(FirstpassMessageBox.DialogResult result)
    {
        if (result == FirstpassMessageBox.DialogResult.OK)
            QuitGame();
        // Cleared for every result. Cancel and Close leave the game running.
        isShowingExitBox = false;
    }

    public void SDKInitFailureCallBack(string _errCode)
    {
        // An error code that is not numeric throws a FormatException before any dialog appears.
        int errCode = Convert.ToInt32(_errCode);
        FirstpassMessageBox.Show(Localization.LanguageManager.Instance.GetString("Firstpass", "SDKInitFailure") + errCode,
            SDKInitFailureDialogResult, FirstpassMessageBox.MessageBoxType.OK, Localization.LanguageManager.Instance.GetString("Firstpass", "QuitGame"));
    }

    void SDKInitFailureDialogResult(FirstpassMessageBox.DialogResult result)
    {
        // Only OK quits; closing the box with its close button leaves the game running.
        if (result == FirstpassMessageBox.DialogResult.OK)
            QuitGame();
    }
}
