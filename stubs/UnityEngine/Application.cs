// Stand-in for Unity's Application, Debug and logger, Time, Input, Screen, SystemInfo and the
// enums the project names. The device's values come from Host.
using System;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch,
        English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic,
        Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese,
        Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public enum KeyCode
    {
        Escape = 27
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub only stores the value. In Unity, setting it (for example to
        /// SleepTimeout.NeverSleep) changes whether the device screen dims and sleeps.
        /// </summary>
        public static int sleepTimeout { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Memory in MB.</summary>
        public static int systemMemorySize
        {
            get { return Host.systemMemorySize; }
        }

        public static string deviceUniqueIdentifier
        {
            get { return Host.deviceUniqueIdentifier; }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static string persistentDataPath
        {
            get { return Host.persistentDataPath; }
        }

        public static string dataPath
        {
            get { return Host.dataPath; }
        }

        public static string streamingAssetsPath
        {
            get { return Host.streamingAssetsPath ?? dataPath + "/StreamingAssets"; }
        }

        public static SystemLanguage systemLanguage
        {
            get { return Host.systemLanguage; }
        }

        public static bool isEditor
        {
            // This stub always gives false, unlike Unity, which gives true when the code runs
            // inside the Editor.
            get { return false; }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static RuntimePlatform platform
        {
            // This stub always gives Android, whatever machine runs it, unlike Unity, which
            // reports the platform the player actually runs on.
            get { return RuntimePlatform.Android; }
        }

        public static string identifier
        {
            get { return Host.identifier; }
        }

        public static string version
        {
            get { return Host.version; }
        }

        public static void OpenURL(string url)
        {
            // This stub only records the address in Host, unlike Unity, which hands it to the
            // system to open in a browser or another app.
            Host.openedURLs.Add(url);
        }

        /// <summary>Ends the frame loop after this frame, with OnApplicationQuit.</summary>
        public static void Quit()
        {
            Host.quitRequested = true;
        }

        internal static void CallLogCallbacks(string condition, string stackTrace, LogType type)
        {
            LogCallback threaded = logMessageReceivedThreaded;
            if (threaded != null)
            {
                threaded(condition, stackTrace, type);
            }
            // The plain event only hears the main thread, as in Unity.
            LogCallback main = logMessageReceived;
            if (main != null && (Host.s_MainThreadId == -1 || Host.s_MainThreadId == Thread.CurrentThread.ManagedThreadId))
            {
                main(condition, stackTrace, type);
            }
        }
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        bool IsLogTypeAllowed(LogType logType);
    }

    public class Logger : ILogger
    {
        public Logger()
        {
            logEnabled = true;
            filterLogType = LogType.Log;
        }

        public bool logEnabled { get; set; }
        public LogType filterLogType { get; set; }

        /// <summary>
        /// Exceptions always pass; otherwise a type passes when it is at most the filter, so
        /// Warning lets Error, Assert and Warning through.
        /// </summary>
        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled)
            {
                return false;
            }
            if (logType == LogType.Exception)
            {
                return true;
            }
            return filterLogType != LogType.Exception && logType <= filterLogType;
        }
    }

    public static class Debug
    {
        static readonly ILogger s_Logger = new Logger();

        public static ILogger logger
        {
            get { return s_Logger; }
        }

        public static bool isDebugBuild
        {
            // This stub always gives false, unlike Unity, which gives true for development builds
            // and in the Editor.
            get { return false; }
        }

        static void Send(LogType type, object message, string stackTrace)
        {
            if (s_Logger.IsLogTypeAllowed(type))
            {
                Application.CallLogCallbacks(message == null ? "Null" : message.ToString(), stackTrace, type);
            }
        }

        public static void Log(object message)
        {
            Send(LogType.Log, message, string.Empty);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Send(LogType.Log, string.Format(format, args), string.Empty);
        }

        public static void LogWarning(object message)
        {
            Send(LogType.Warning, message, string.Empty);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Send(LogType.Warning, string.Format(format, args), string.Empty);
        }

        public static void LogError(object message)
        {
            Send(LogType.Error, message, new StackTrace(1, false).ToString());
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Send(LogType.Error, string.Format(format, args), new StackTrace(1, false).ToString());
        }

        public static void LogException(Exception exception)
        {
            Send(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty);
        }
    }

    public static class Time
    {
        static int s_FrameCount;
        static float s_Time;

        internal static void BeginFrame()
        {
            s_Time = realtimeSinceStartup;
            s_FrameCount++;
        }

        public static float realtimeSinceStartup
        {
            get { return (float)Host.s_Clock.Elapsed.TotalSeconds; }
        }

        /// <summary>Time at the start of this frame.</summary>
        public static float time
        {
            get { return s_Time; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }
    }

    public static class Input
    {
        public static bool GetKeyUp(KeyCode key)
        {
            return Host.IsKeyUp(key);
        }
    }
}
