// Stands in for the engine's UnityWebRequest and its handlers: real HTTP through one shared HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile Result outcome;

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result => outcome;
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Unity throws when SendWebRequest is called a second time on the same request; this stub
        /// has no such check and starts another send on every call.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            op.task = Task.Run(Run);
            return op;
        }

        async Task Run()
        {
            DownloadHandler download = downloadHandler;
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                foreach (var h in headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using HttpResponseMessage response = await client.SendAsync(request, cancel.Token).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(cancel.Token).ConfigureAwait(false);
                if (download != null) download.body = body;
                outcome = (int)response.StatusCode >= 400 ? Result.ProtocolError : Result.Success;
            }
            catch (Exception)
            {
                outcome = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Dispose here only cancels a send still in flight; Unity's Dispose also disposes the
        /// attached download and upload handlers by default.
        /// </summary>
        public void Dispose() => cancel.Cancel();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class DownloadHandler : IDisposable
    {
        internal volatile string body;

        internal DownloadHandler() { }

        public string text => body ?? "";

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] data;

        internal UploadHandler() { }

        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
