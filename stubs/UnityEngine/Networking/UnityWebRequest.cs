// Stand-in for the Unity engine (not Unity's code): UnityWebRequest over .NET HttpClient, completing on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>An HTTP request whose work runs in the background and whose result is applied on the main thread.</summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>Outcome of a request.</summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient SharedClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private Dictionary<string, string> _responseHeaders;
        private UnityWebRequestAsyncOperation _op;
        private CancellationTokenSource _cts;
        private volatile bool _aborted;

        /// <summary>Target address.</summary>
        public string url { get; set; }
        /// <summary>HTTP verb.</summary>
        public string method { get; set; }
        /// <summary>Seconds before the request gives up; 0 means never.</summary>
        public int timeout { get; set; }
        /// <summary>Receives the response body.</summary>
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Supplies the request body.</summary>
        public UploadHandler uploadHandler { get; set; }
        /// <summary>When set, decides alone whether the server certificate is accepted.</summary>
        public CertificateHandler certificateHandler { get; set; }
        /// <summary>Dispose the certificate handler with the request.</summary>
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        /// <summary>Dispose the download handler with the request.</summary>
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        /// <summary>True once the result has been applied.</summary>
        public bool isDone { get; private set; }
        /// <summary>Outcome; InProgress until done.</summary>
        public Result result { get; private set; }
        /// <summary>Unity-style error text, or null on success.</summary>
        public string error { get; private set; }
        /// <summary>HTTP status code (0 when no response).</summary>
        public long responseCode { get; private set; }
        /// <summary>0 until the body has arrived, then 1.</summary>
        public float downloadProgress => isDone ? 1f : 0f;

        /// <summary>Creates a request with the given verb and handlers.</summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler = null, UploadHandler uploadHandler = null)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>GET request with a buffer download handler.</summary>
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer()); }

        /// <summary>PUT request sending raw bytes.</summary>
        public static UnityWebRequest Put(string uri, byte[] bodyData) { return new UnityWebRequest(uri, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData)); }

        /// <summary>PUT request sending UTF-8 text.</summary>
        public static UnityWebRequest Put(string uri, string bodyData) { return Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData)); }

        /// <summary>POST request sending UTF-8 text with the given content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData)) { contentType = contentType };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), upload);
        }

        /// <summary>Sets a request header.</summary>
        public void SetRequestHeader(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>A response header, or null.</summary>
        public string GetResponseHeader(string name)
        {
            return _responseHeaders != null && _responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>Starts the request; yield or poll the returned operation.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            _op = new UnityWebRequestAsyncOperation(this);
            _cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var headers = _headers.ToArray();
            byte[] body = uploadHandler?.data;
            string contentType = uploadHandler?.contentType;
            HttpClient client = SharedClient;
            if (certificateHandler != null)
            {
                CertificateHandler ch = certificateHandler;
                client = new HttpClient(new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (m, cert, chain, errors) => cert != null && ch.Validate(cert.GetRawCertData())
                }) { Timeout = Timeout.InfiniteTimeSpan };
            }
            string u = url, verb = method;
            CancellationToken token = _cts.Token;
            Task.Run(() => RunAsync(client, u, verb, headers, body, contentType, token));
            return _op;
        }

        private async Task RunAsync(HttpClient client, string u, string verb, KeyValuePair<string, string>[] headers, byte[] body, string contentType, CancellationToken token)
        {
            Result res = Result.ConnectionError;
            string err = null;
            long code = 0;
            byte[] data = null;
            var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(verb ?? "GET"), new Uri(u, UriKind.Absolute));
                if (body != null)
                {
                    msg.Content = new ByteArrayContent(body);
                    if (contentType != null)
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                foreach (var h in headers)
                {
                    if (msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        continue;
                    msg.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token);
                code = (long)resp.StatusCode;
                foreach (var h in resp.Headers)
                    responseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers)
                    responseHeaders[h.Key] = string.Join(", ", h.Value);
                data = await resp.Content.ReadAsByteArrayAsync(token);
                res = code >= 400 ? Result.ProtocolError : Result.Success;
                if (res == Result.ProtocolError)
                    err = $"HTTP/1.1 {code} {resp.ReasonPhrase}".TrimEnd();
            }
            catch (Exception e)
            {
                res = Result.ConnectionError;
                err = ErrorText(e);
            }
            finally
            {
                if (client != SharedClient)
                    client.Dispose();
            }
            EngineHost.Post(() => Complete(res, err, code, data, responseHeaders));
        }

        private string ErrorText(Exception e)
        {
            if (e is OperationCanceledException)
                return _aborted ? "Request aborted" : "Request timeout";
            if (e is UriFormatException || e is InvalidOperationException)
                return "Malformed URL";
            if (e is HttpRequestException h)
            {
                switch (h.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError: return "Cannot resolve destination host";
                    case HttpRequestError.SecureConnectionError: return "Unable to complete SSL connection";
                    case HttpRequestError.ConnectionError: return "Cannot connect to destination host";
                }
            }
            return "Unknown Error";
        }

        private void Complete(Result res, string err, long code, byte[] data, Dictionary<string, string> headers)
        {
            if (isDone)
                return;
            responseCode = code;
            _responseHeaders = headers;
            if (downloadHandler != null && data != null)
            {
                string handlerError = downloadHandler.Receive(data, res == Result.Success);
                if (handlerError != null)
                {
                    res = Result.DataProcessingError;
                    err = handlerError;
                }
            }
            result = res;
            error = err;
            isDone = true;
            _op.SetDone();
        }

        /// <summary>Stops a request in progress; it ends as a ConnectionError "Request aborted".</summary>
        public void Abort()
        {
            if (_op == null || isDone)
                return;
            _aborted = true;
            _cts.Cancel();
            Complete(Result.ConnectionError, "Request aborted", 0, null, null);
        }

        /// <summary>Aborts if running and releases the handlers.</summary>
        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose)
                downloadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose)
                certificateHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    /// <summary>The operation returned by SendWebRequest.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        /// <summary>The request this operation belongs to.</summary>
        public UnityWebRequest webRequest { get; }
    }

    /// <summary>Helpers creating texture requests.</summary>
    public static class UnityWebRequestTexture
    {
        /// <summary>GET request decoding the body into a Texture2D.</summary>
        public static UnityWebRequest GetTexture(string uri) { return GetTexture(uri, false); }

        /// <summary>GET request decoding the body into a Texture2D.</summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) { return new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(!nonReadable)); }
    }
}
