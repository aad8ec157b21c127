// Stand-in for the Unity engine: UnityWebRequest and its handlers, over System.Net.Http.HttpClient for real. The request
// runs on a background task; the operation that SendWebRequest returns is done when the answer (or the failure) is in,
// so a coroutine can yield on it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] received = Array.Empty<byte>();

        /// The body received, as bytes.
        public byte[] data => received;

        /// The body received, as UTF-8 text (a byte-order mark is left out).
        public string text
        {
            get
            {
                byte[] b = received;
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }

        internal void Receive(byte[] body) { received = body ?? Array.Empty<byte>(); }

        public void Dispose() { received = Array.Empty<byte>(); }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload = Array.Empty<byte>();

        /// Content-Type sent with the body unless the request sets its own.
        public string contentType { get; set; } = "application/octet-stream";

        public void Dispose() { payload = Array.Empty<byte>(); }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data ?? Array.Empty<byte>(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        /// <summary>
        /// No cookies are stored or sent in this stub, unlike Unity, whose requests keep a cookie
        /// cache that UnityWebRequest.ClearCookieCache empties.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            MaxAutomaticRedirections = 32,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url;
        readonly string method;
        readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        long code;
        string failure;
        int state = (int)Result.InProgress;

        /// Requests sent and not yet answered (Host.Settle waits for none).
        internal static int InFlight;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        /// Seconds before the request is given up (ConnectionError); 0 waits for ever.
        public int timeout { get; set; }

        /// The HTTP status of the answer; 0 until one came.
        public long responseCode => Interlocked.Read(ref code);

        public Result result => (Result)Volatile.Read(ref state);

        /// What went wrong, or null when the request succeeded or is still running.
        public string error => Volatile.Read(ref failure);

        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be changed");
            requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            lock (responseHeaders) return responseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one");
            operation = new UnityWebRequestAsyncOperation();
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            string contentType = null;
            foreach (var h in requestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? uploadHandler.contentType);
            }
            Interlocked.Increment(ref InFlight);
            Task.Run(() => Run(message));
            return operation;
        }

        async Task Run(HttpRequestMessage message)
        {
            Result outcome;
            string why = null;
            using var timer = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, abort.Token);
            try
            {
                using HttpResponseMessage response = await client.SendAsync(message, linked.Token).ConfigureAwait(false);
                lock (responseHeaders)
                {
                    foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                }
                Interlocked.Exchange(ref code, (long)response.StatusCode);
                byte[] body = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                downloadHandler?.Receive(body);
                int status = (int)response.StatusCode;
                if (status >= 400)
                {
                    outcome = Result.ProtocolError;
                    why = "HTTP/" + response.Version.ToString(2) + " " + status + " " + response.ReasonPhrase;
                }
                else outcome = Result.Success;
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                why = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                outcome = Result.ConnectionError;
                why = e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound
                    || s.SocketErrorCode == SocketError.TryAgain || s.SocketErrorCode == SocketError.NoData)
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                outcome = Result.DataProcessingError;
                why = e.Message;
            }
            finally { message.Dispose(); }
            Volatile.Write(ref failure, why);
            Volatile.Write(ref state, (int)outcome);
            operation.Complete();
            Interlocked.Decrement(ref InFlight);
        }

        /// Escapes text for a URL as a form does: UTF-8, '+' for a space, %xx for the rest.
        public static string EscapeURL(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            return System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8);
        }

        /// Stops the request if it still runs and lets go of its handlers.
        public void Dispose()
        {
            if (operation != null && result == Result.InProgress) abort.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
