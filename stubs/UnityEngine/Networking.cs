// Stand-in for the Unity engine: UnityWebRequest over HttpClient. The request runs off the main
// thread; its outcome is published on the main thread at the start of a frame.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] data = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] data = Array.Empty<byte>();
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data ?? Array.Empty<byte>(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Uri uri;
        readonly string method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation op;
        // Filled off-thread, published by Publish on the main thread.
        long pendingCode;
        byte[] pendingBody;
        Result pendingResult;

        public UnityWebRequest(Uri uri, string method) { this.uri = uri; this.method = method; }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Calling this a second time starts another request here, while Unity throws
        /// InvalidOperationException for a request that has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            op = new UnityWebRequestAsyncOperation { request = this };
            var msg = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            }
            foreach (var h in headers)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    msg.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                }
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                try
                {
                    using (var resp = await client.SendAsync(msg, cancel.Token))
                    {
                        pendingBody = await resp.Content.ReadAsByteArrayAsync(cancel.Token);
                        pendingCode = (long)resp.StatusCode;
                        // Any status outside 200 to 299 counts as ProtocolError here, while Unity
                        // reports ProtocolError only for response codes of 400 and up.
                        pendingResult = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    }
                }
                catch (Exception)
                {
                    pendingCode = 0;
                    pendingBody = Array.Empty<byte>();
                    pendingResult = Result.ConnectionError;
                }
                Engine.finishedRequests.Enqueue(this);
            });
            return op;
        }

        internal void Publish()
        {
            responseCode = pendingCode;
            result = pendingResult;
            if (downloadHandler != null) downloadHandler.data = pendingBody ?? Array.Empty<byte>();
            op.isDone = true;
        }

        public void Dispose()
        {
            if (result == Result.InProgress) cancel.Cancel();
        }
    }
}
