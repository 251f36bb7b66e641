// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): a real HTTP request, sent on another thread; yielding
// its SendWebRequest() waits in a coroutine until the answer (or the error) is in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable { internal byte[] data; public void Dispose() { } }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = new byte[0];
        public byte[] data { get { return bytes; } }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Done when the request has finished; a coroutine that yields it resumes then.</summary>
    public class UnityWebRequestAsyncOperation : YieldInstruction, IEnumerator
    {
        internal Task task;
        public bool isDone { get { return task == null || task.IsCompleted; } }
        public object Current { get { return null; } }
        public bool MoveNext() { return !isDone; }
        public void Reset() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        public string url;
        public string method;
        public int timeout;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() }; }
        public void SetRequestHeader(string name, string value) { m_headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.InProgress;
            return new UnityWebRequestAsyncOperation { task = Task.Run(Send) };
        }

        async Task Send()
        {
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    string type;
                    if (m_headers.TryGetValue("Content-Type", out type)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                foreach (var h in m_headers) if (h.Key != "Content-Type") msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // A timeout of 0 means 100 seconds here, unlike Unity, where 0 means no timeout.
                using (var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? timeout * 1000 : 100000))
                using (var resp = await s_client.SendAsync(msg, cts.Token))
                {
                    responseCode = (long)resp.StatusCode;
                    byte[] body = await resp.Content.ReadAsByteArrayAsync();
                    if (downloadHandler != null) downloadHandler.bytes = body;
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                }
            }
            catch (TaskCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) { result = Result.ConnectionError; error = e.InnerException != null ? e.InnerException.Message : e.Message; }
        }

        public void Dispose() { }
    }
}
