/*
 * Wraps a WWW request with a stall timeout. The request times out when its progress has not
 * changed for longer than the timeout, measured in real time. The caller steps CheckLoad once per
 * frame; it yields the current progress until the request finishes or stalls, and sets isTimeout
 * on a stall.
 */
using System;
using System.Collections;

using UnityEngine;
using Object = System.Object;

public class TimeoutWWW : IDisposable
{
    public const float defaultTimeout = 10f;

    protected WWW m_WWW;
    protected float m_Timeout;
    protected float m_LastProgress;
    protected float m_LastTime;

    public TimeoutWWW(string url, float timeout = defaultTimeout)
    {
        m_WWW = new WWW(url);
        m_Timeout = timeout;
        isTimeout = false;
        m_LastProgress = m_WWW.progress;
        // The stall clock starts here, so time before the first CheckLoad step counts toward the
        // timeout.
        m_LastTime = Time.realtimeSinceStartup;
    }

    public float timeout
    {
        get { return m_Timeout; }
    }

    public bool isTimeout { get; private set; }

    public WWW request
    {
        get { return m_WWW; }
    }

    public string error
    {
        get
        {
            if (m_WWW != null && !string.IsNullOrEmpty(m_WWW.error))
            {
                return m_WWW.error;
            }
            // A request error takes precedence over a timeout; null means neither happened.
            return isTimeout ? "Timeout" : null;
        }
    }

    public byte[] bytes
    {
        get { return m_WWW != null ? m_WWW.bytes : null; }
    }

    public string url
    {
        get { return m_WWW != null ? m_WWW.url : null; }
    }

    public IEnumerable CheckLoad()
    {
        if (m_WWW == null)
        {
            yield break;
        }

        while (!m_WWW.isDone)
        {
            var currentProgress = m_WWW.progress;
            if (m_LastProgress != currentProgress)
            {
                m_LastProgress = currentProgress;
                m_LastTime = Time.realtimeSinceStartup;
            }

            else if (Time.realtimeSinceStartup - m_LastTime > m_Timeout)
            {
                // With a 10 s timeout and progress stuck since 3.0 s, the check at 13.1 s sees
                // 10.1 > 10 and ends the loop here.
                isTimeout = true;
                yield break;
            }

            yield return currentProgress;
        }
    }

    public void Dispose()
    {
        if (m_WWW != null)
        {
            m_WWW.Dispose();
            m_WWW = null;
        }
    }
}
