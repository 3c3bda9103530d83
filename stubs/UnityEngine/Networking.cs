// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): a real GET through HttpClient for
// http/https, a file read for a plain path or file:// URL.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        string _url;

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { _url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Send(operation);
            return operation;
        }

        async void Send(UnityWebRequestAsyncOperation operation)
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var uri = new Uri(_url, UriKind.RelativeOrAbsolute);
                downloadHandler.data = uri.IsAbsoluteUri && uri.Scheme.StartsWith("http")
                    ? await Http.GetByteArrayAsync(uri, cts.Token)
                    : await File.ReadAllBytesAsync(uri.IsAbsoluteUri ? uri.LocalPath : _url, cts.Token);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is HttpRequestException { StatusCode: not null } ? Result.ProtocolError : Result.ConnectionError;
                error = e.Message;
            }
            operation.isDone = true;
        }

        /// <summary>
        /// Empty here; Unity's Dispose frees the request's native resources and its handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }
}
