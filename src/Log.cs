/*
 * Mirrors Unity log messages, and messages sent through Print, Warning and Error, into log.txt
 * under the persistent data path. Messages can arrive on any thread through
 * logMessageReceivedThreaded, and they are formatted into a locked queue. Update must be called
 * regularly after Open; it drains that queue into the file, and Flush and Close drain it before
 * writing out. Registered callbacks are invoked for each message that reaches UnityMessageReceived
 * and passes the Unity logger's filter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 日志输出帮助类
/// </summary>
public static class Log
{
    #region 变量或属性

    #region 公共变量或属性

    /// <summary>
    /// 打印日志的回调
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="stackTrace"></param>
    /// <param name="type"></param>
    public delegate void LogCallbackDelegate(string condition, string stackTrace, LogType type);

    //调试输出文件
    static StreamWriter s_Writer;
    // 打印日志完毕的回调函数
    static event LogCallbackDelegate s_LogCallback;

    /// <summary>
    /// 是否开启日志输出
    /// </summary>
    public static bool logEnabled
    {
        get { return UnityEngine.Debug.logger.logEnabled; }
        set { UnityEngine.Debug.logger.logEnabled = value; }
    }

    /// <summary>
    /// 日志输出过滤级 Log,Warning,Assert,Error,Exception
    /// </summary>
    public static LogType filterLogType
    {
        get { return UnityEngine.Debug.logger.filterLogType; }
        set { UnityEngine.Debug.logger.filterLogType = value; }
    }

    /// <summary>
    /// 注册日志输出成功的回调
    /// </summary>
    /// <param name="handler"></param>
    public static void RegisterLogCallback(LogCallbackDelegate handler)
    {
        if (handler != null)
        {
            s_LogCallback += handler;
        }
    }

    /// <summary>
    /// 反注册日志输出成功的回调
    /// </summary>
    /// <param name="handler"></param>
    public static void UnregisterLogCallback(LogCallbackDelegate handler)
    {
        if (handler != null)
        {
            s_LogCallback -= handler;
        }
    } 

    /// <summary>
    /// 开启日志打印输出
    /// </summary>
    public static void Open()
    {
        if (s_Writer == null)
        {
            //路径为控制台在本地IO输出打印Log的路径  
            s_Writer = new StreamWriter(Application.persistentDataPath + "/log.txt");
            // The threaded event can fire from worker threads, which is why messages go through
            // the locked queue instead of straight to the writer. The handler is subscribed only
            // when the writer is first created, so it is never added twice.
            Application.logMessageReceivedThreaded += UnityMessageReceived;
        }
    }

    /// <summary>
    /// 关闭日志输出
    /// </summary>
    public static void Close()
    {
        if (s_Writer != null)
        {
            // Unsubscribing before the final Flush stops further Unity messages from being queued
            // for this writer.
            Application.logMessageReceivedThreaded -= UnityMessageReceived;
            Flush();
            s_Writer.Close();
            s_Writer = null;
        }
    }

    /// <summary>
    /// 将日志队列的信息刷新到本地IO路径上
    /// </summary>
    public static void Flush()
    {
        if (s_Writer != null)
        {
            // Update writes out everything queued, and then the writer's own buffer goes to disk.
            Update();
            s_Writer.Flush();
        }
    }

    /// <summary>
    /// 每帧渲染
    /// </summary>
    public static void Update()
    {
        // Without a writer the queue is left untouched. Messages queued before Open, including
        // those from Print, Warning and Error, are written on the first Update after Open.
        if (s_Writer == null)
        {
            return;
        }

        lock (s_MessageQueue)
        {
            while (s_MessageQueue.Count > 0)
            {
                //输出打印日志信息  
                s_Writer.WriteLine(s_MessageQueue.Dequeue());
            }
        }
    }

    #endregion

    #region 私有变量或属性

    // 打印日志输出队列
    static Queue<string> s_MessageQueue = new Queue<string>();
    #endregion

    #endregion

    #region 日志输出函数

    /// <summary>
    /// 判断该log级别是否接收
    /// </summary>
    /// <param name="logType"></param>
    /// <returns></returns>
    public static bool IsLogTypeAllowed(LogType logType)
    {
        // Relies on Unity's own logger state, so this is false when logEnabled is off or when
        // filterLogType filters out the type.
        return UnityEngine.Debug.logger.IsLogTypeAllowed(logType);
    }

    /// <summary>
    /// unity引擎日志输出回调
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="stackTrace"></param>
    /// <param name="type"></param>
    public static void UnityMessageReceived(string condition, string stackTrace, LogType type)
    {
        // Filtered messages are neither queued nor passed to callbacks.
        if (!IsLogTypeAllowed(type))
        {
            return;
        }

        switch (type)
        {
            case LogType.Log:
                PutMessage(condition, stackTrace, "Log");
                break;
            case LogType.Assert:
                PutMessage(condition, stackTrace, "Assert");
                break;
            case LogType.Warning:
                PutMessage(condition, stackTrace, "Warning");
                break;
            case LogType.Exception:
                PutMessage(condition, stackTrace, "Exception");
                break;
            case LogType.Error:
                PutMessage(condition, stackTrace, "Error");
                break;
            // Any other LogType value is not written to the file but still reaches the callbacks.
            default:
                break;
        }

        // 完成日志打印输出的回调
        if (s_LogCallback != null)
        {
            s_LogCallback(condition, stackTrace, type);
        }
    }

    /// <summary>
    /// 放入这个debug信息到队列当中
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="stackTrace"></param>
    /// <param name="type"></param>
    static void PutMessage(string condition, string stackTrace, string type)
    {
        string message;
        if (String.IsNullOrEmpty(stackTrace))
        {
            // A message without a stack trace becomes one line of the form
            // "[Warning][timestamp]text". When a trace exists, it follows on the next lines.
            message = string.Format("[{0}][{1}]{2}", type, Now(), condition);
        }
        else
        {
            message = string.Format("[{0}][{1}]{2}\n{3}", type, Now(), condition, stackTrace);
        }

        lock (s_MessageQueue)
        {
            s_MessageQueue.Enqueue(message);
        }
    }

    /// <summary>
    /// 返回指定的日期和时间格式
    /// </summary>
    /// <returns></returns>
    public static string Now()
    {
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");
    }

    /// <summary>
    /// 处理非Unity的日志
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="logType"></param>
    static void ProcessNotUnityLog(string msg,LogType logType)
    {
        // Goes straight to the handler with an empty stack trace. These messages never pass
        // through the Unity console, and their file entry has no trace.
        UnityMessageReceived(msg, string.Empty,logType);
    }

    /// <summary>
    /// 输出普通信息，同Debug.Log。Editor和Android模式下都可以输出。
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="debug">Default false.Android模式下，是否直接Debug.Log,此时不走事件消息，因此不会打印到日志文件和被委托接收。</param>
    public static void Print(string msg, bool debug = false)
    {
        if (debug)
        {
            // Going through Unity sends the message to the console. It reaches the file and the
            // callbacks only through the event, so only while Open is in effect.
            UnityEngine.Debug.Log(msg);
        }
        else
        {
            ProcessNotUnityLog(msg, LogType.Log);
        }
    }

    /// <summary>
    /// 输出警告信息，同Debug.LogWarning。Editor和Android模式下都可以输出。
    /// </summary>
    /// <param name="msg"></param>
    public static void Warning(string msg)
    {
        ProcessNotUnityLog(msg, LogType.Warning);
    }

    /// <summary>
    /// 输出错误信息，同Debug.LogError。Editor和Android模式下都可以输出。
    /// </summary>
    /// <param name="msg"></param>
    public static void Error(string msg)
    {
        ProcessNotUnityLog(msg, LogType.Error);
    }
    #endregion
}
