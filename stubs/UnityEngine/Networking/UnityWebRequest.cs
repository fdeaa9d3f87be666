// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (and AsyncOperation, Awaitable): real fetches, http(s)
// through one shared HttpClient and file:// or absolute paths from disk, on the thread pool; the outcome is published
// on the main thread (the PlayerLoopHost SynchronizationContext) so isDone flips during a frame.
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class AsyncOperation
    {
        Action<AsyncOperation> done;
        public bool isDone { get; private set; }
        public virtual float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else done += value; }
            remove { done -= value; }
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            var d = done;
            done = null;
            d?.Invoke(this);
        }

        // Completes when the operation is done; on cancel a web request is aborted and the task is cancelled.
        internal Task WhenDone(CancellationToken ct)
        {
            var tcs = new TaskCompletionSource();
            if (ct.CanBeCanceled)
            {
                var reg = ct.Register(() => { if (tcs.TrySetCanceled(ct)) (this as UnityWebRequestAsyncOperation)?.webRequest.Abort(); });
                tcs.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
            }
            completed += _ => tcs.TrySetResult();
            return tcs.Task;
        }
    }

    public class Awaitable
    {
        readonly Task task;
        internal Awaitable(Task task) { this.task = task; }
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
        public static Awaitable FromAsyncOperation(AsyncOperation op, CancellationToken cancellationToken = default) => new Awaitable(op.WhenDone(cancellationToken));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest.downloadProgress;
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public bool isDone { get; internal set; }
        public byte[] data => bytes;
        /// <summary>
        /// Always decodes as UTF-8 in this stub; Unity's DownloadHandler takes the charset from the
        /// response's Content-Type header and falls back to UTF-8 only when none is given.
        /// </summary>
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        /// <summary>
        /// Does nothing in this stub; in Unity, Dispose releases the handler's native memory.
        /// </summary>
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";

        static readonly HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        UnityWebRequestAsyncOperation op;
        SynchronizationContext mainContext;
        CancellationTokenSource cts;
        long received, total = -1;

        public UnityWebRequest(string url, string method = kHttpVerbGET, DownloadHandler downloadHandler = null)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer());

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => op != null && op.isDone;
        public float downloadProgress
        {
            get
            {
                if (op == null) return -1f;
                if (op.isDone) return 1f;
                long t = Interlocked.Read(ref total);
                return t > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / t) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            mainContext = SynchronizationContext.Current;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            Task.Run(async () =>
            {
                var (r, err, code) = await Fetch(token);
                OnMain(() => Publish(r, err, code));
            });
            return op;
        }

        public void Abort() => OnMain(() =>
        {
            if (op == null || op.isDone) return;
            cts.Cancel();
            Publish(Result.ConnectionError, "Request aborted", responseCode);
        });

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
        }

        void OnMain(Action a)
        {
            if (mainContext == null || SynchronizationContext.Current == mainContext) a();
            else mainContext.Post(_ => a(), null);
        }

        void Publish(Result r, string err, long code)
        {
            if (op.isDone) return;
            result = r;
            error = err;
            responseCode = code;
            if (downloadHandler != null) downloadHandler.isDone = true;
            op.Complete();
        }

        // Runs on the thread pool; the body lands in downloadHandler.bytes before the outcome is published.
        async Task<(Result, string, long)> Fetch(CancellationToken ct)
        {
            long code = 0;
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return (Result.ConnectionError, "Malformed URL", 0);
                if (u.IsFile)
                {
                    if (!File.Exists(u.LocalPath)) return (Result.ConnectionError, "Cannot connect to destination host", 0);
                    using var fs = File.OpenRead(u.LocalPath);
                    Interlocked.Exchange(ref total, fs.Length);
                    await Receive(fs, ct);
                    return (Result.Success, null, 200);
                }
                if (u.Scheme != "http" && u.Scheme != "https") return (Result.ConnectionError, "Unsupported Protocol", 0);
                using var req = new HttpRequestMessage(new HttpMethod(method), u);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                code = (long)resp.StatusCode;
                Interlocked.Exchange(ref total, resp.Content.Headers.ContentLength ?? -1);
                using (var body = await resp.Content.ReadAsStreamAsync(ct)) await Receive(body, ct);
                return resp.IsSuccessStatusCode ? (Result.Success, null, code)
                    : (Result.ProtocolError, $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}", code);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return (Result.ConnectionError, "Request aborted", code); // Abort has published already
            }
            catch (HttpRequestException e)
            {
                return (Result.ConnectionError, e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host"
                    : code == 0 ? "Cannot connect to destination host" : "Failed to receive data", code);
            }
            catch (Exception e)
            {
                return (code == 0 ? Result.ConnectionError : Result.DataProcessingError, e.Message, code);
            }
        }

        async Task Receive(Stream source, CancellationToken ct)
        {
            var buffer = new byte[81920];
            var target = new MemoryStream();
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                target.Write(buffer, 0, n);
                Interlocked.Add(ref received, n);
            }
            if (downloadHandler != null) downloadHandler.bytes = target.ToArray();
        }
    }
}
