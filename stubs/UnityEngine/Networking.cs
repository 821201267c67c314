// Stand-in for the Unity engine: UnityWebRequest doing real HTTP through HttpClient, without blocking the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] data) => ValidateCertificate(data);
        public void Dispose() { }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType;
        public byte[] data => payload;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        public string text => received == null ? "" : Encoding.UTF8.GetString(received);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private static int openRequests;

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>
        /// This handler is never consulted when sending, so certificates get HttpClient's default
        /// validation; in Unity a set certificateHandler has its ValidateCertificate called for
        /// each HTTPS connection.
        /// </summary>
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")) { contentType = "application/x-www-form-urlencoded" },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// Calling this a second time starts a new send in this stub, whereas Unity throws an
        /// InvalidOperationException for a request that has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Interlocked.Increment(ref openRequests);
            Task.Run(async () =>
            {
                try { await Send(); }
                finally
                {
                    isDone = true;
                    op.doneFlag = true;
                    Interlocked.Decrement(ref openRequests);
                }
            });
            return op;
        }

        private async Task Send()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.payload != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.payload);
                    if (uploadHandler.contentType != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.Content == null) continue;
                        request.Content.Headers.Remove("Content-Type");
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                // No certificateHandler callback is wired into the client, so a handler returning
                // true does not accept a certificate that the default validation rejects.
                using var response = await client.SendAsync(request, cts.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.received = body;
                if (responseCode >= 400)
                {
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                error = "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception e) when (e is HttpRequestException || e is System.Net.Sockets.SocketException || e is InvalidOperationException || e is UriFormatException)
            {
                error = e is HttpRequestException hre && hre.InnerException is System.Net.Sockets.SocketException
                    ? "Cannot connect to destination host"
                    : e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>Lets requests sent just before the end (such as an unregister) reach the server.</summary>
        public static void WaitForOpenRequests(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (Volatile.Read(ref openRequests) > 0 && DateTime.UtcNow < end) Thread.Sleep(10);
        }

        public void Dispose() { }
    }
}
