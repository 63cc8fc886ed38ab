// Stand-in for the Unity engine: UnityWebRequest and its handlers, doing real HTTP through HttpClient in the background.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Each request runs on a background task through one shared HttpClient with no proxy, and its
    /// only time limit is the request's own timeout in seconds. A header that HttpClient rejects as
    /// a request header is moved onto the body content, and only when the request has a body.
    /// Dispose on the handlers does nothing, and DataProcessingError is never reported.
    /// </summary>
    public class UploadHandler : System.IDisposable
    {
        internal byte[] bytes;
        public string contentType { get; set; } = "application/octet-stream";
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public class DownloadHandler : System.IDisposable
    {
        internal byte[] bytes;
        public string text => bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    // What a coroutine yields on: the coroutine runner resumes it once isDone is true.
    public class UnityWebRequestAsyncOperation
    {
        internal volatile bool done;
        public UnityWebRequest webRequest { get; internal set; }
        public bool isDone => done;
    }

    public class UnityWebRequest : System.IDisposable
    {
        public const string kHttpVerbPOST = "POST";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly List<KeyValuePair<string, string>> headers = new();
        readonly CancellationTokenSource cancel = new();
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => operation != null && operation.isDone;

        public void SetRequestHeader(string name, string value) => headers.Add(new(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new System.InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _ = Run(operation);
            return operation;
        }

        async Task Run(UnityWebRequestAsyncOperation op)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.bytes != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.bytes);
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in headers)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                    { message.Content.Headers.Remove(h.Key); message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                if (timeout > 0) cancel.CancelAfter(System.TimeSpan.FromSeconds(timeout));
                using var response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
            }
            catch (System.OperationCanceledException) { result = Result.ConnectionError; error = cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted"; }
            catch (System.Exception e) when (e is HttpRequestException || e is System.IO.IOException) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            catch (System.Exception e) { result = Result.ConnectionError; error = e.Message; }
            finally { op.done = true; }
        }

        public void Abort() { if (!isDone) cancel.Cancel(); }

        public void Dispose()
        {
            Abort();
            uploadHandler?.Dispose(); downloadHandler?.Dispose();
        }
    }
}
