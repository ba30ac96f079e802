// Stand-in for Unity's WWW: an http(s) GET, or a local file read, in the background. The
// frame loop waits for it when a coroutine yields it.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        volatile bool m_IsDone;
        volatile float m_Progress;
        volatile string m_Error;
        byte[] m_Bytes = new byte[0];

        public WWW(string url)
        {
            this.url = url;
            Task.Run(Load);
        }

        public string url { get; private set; }

        public bool isDone
        {
            get { return m_IsDone; }
        }

        public float progress
        {
            get { return m_Progress; }
        }

        /// <summary>Null when the load succeeded.</summary>
        public string error
        {
            get { return m_Error; }
        }

        public byte[] bytes
        {
            get { return m_IsDone ? m_Bytes : new byte[0]; }
        }

        async Task Load()
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    await LoadHttp();
                }
                else
                {
                    string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
                    if (!File.Exists(path))
                    {
                        m_Error = "Couldn't open file " + path;
                    }
                    else
                    {
                        m_Bytes = File.ReadAllBytes(path);
                    }
                }
            }
            catch (Exception e)
            {
                m_Error = m_Cancel.IsCancellationRequested ? "Aborted" : e.Message;
            }
            if (m_Error == null)
            {
                m_Progress = 1f;
            }
            m_IsDone = true;
        }

        async Task LoadHttp()
        {
            using (HttpResponseMessage response = await s_Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, m_Cancel.Token))
            {
                if (!response.IsSuccessStatusCode)
                {
                    m_Error = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                    return;
                }
                long? length = response.Content.Headers.ContentLength;
                using (Stream stream = await response.Content.ReadAsStreamAsync(m_Cancel.Token))
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[16384];
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, m_Cancel.Token)) > 0)
                    {
                        ms.Write(buffer, 0, count);
                        if (length.HasValue && length.Value > 0)
                        {
                            m_Progress = Math.Min(0.99f, (float)ms.Length / length.Value);
                        }
                    }
                    m_Bytes = ms.ToArray();
                }
            }
        }

        public void Dispose()
        {
            m_Cancel.Cancel();
        }
    }
}
