using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagrammingAPI
{
    /// <summary>
    /// JSON-RPC 2.0 client over one IpcPipeTransport. Answers are matched to requests by id.
    /// Completions and callbacks never run on the pipe's listener thread, so they may call the
    /// same client again.
    /// </summary>
    public class RpcClient : IDisposable
    {
        private readonly LogContext Log;
        private IpcPipeTransport _transport;
        private int _defaultLifetimeMs;
        private int _lastRequestId;
        private volatile bool _pipeClosed;
        private bool _disposed;
        private readonly ConcurrentDictionary<int, PendingCall> _pendingCalls = new ConcurrentDictionary<int, PendingCall>();

        /// <summary>
        /// Dates in results and log entries stay text, as the editor wrote them.
        /// </summary>
        private static readonly JsonSerializerSettings _readSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private class PendingCall
        {
            public string Method;
            public readonly TaskCompletionSource<RpcResponse> Completion =
                new TaskCompletionSource<RpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Timer LifetimeTimer;
        }

        public RpcClient(LogContext logContext)
        {
            Log = logContext;
        }

        public bool IsConnected
        {
            get { return !_pipeClosed && _transport != null && _transport.IsConnected; }
        }

        /// <summary>
        /// Creates the pipes and returns their name root; defaultLifetimeMs is the lifetime of a
        /// request sent with lifetime 0.
        /// </summary>
        public string InitializePipes(int defaultLifetimeMs)
        {
            _defaultLifetimeMs = defaultLifetimeMs;
            _transport = new IpcPipeTransport(Log);
            return _transport.Initialize(OnMessage, OnPipeClosed);
        }

        public bool WaitForConnection(int timeoutMs, CancellationToken ct)
        {
            return _transport.WaitForConnection(timeoutMs, ct);
        }

        public Task<bool> WaitForConnectionAsync(int timeoutMs)
        {
            return _transport.WaitForConnectionAsync(timeoutMs);
        }

        /// <summary>
        /// Sends the request and blocks until its answer. lifetimeMs 0 takes the default given to
        /// InitializePipes, -1 waits without limit. An error answer throws.
        /// </summary>
        public RpcResponse Call(RpcRequest req, int lifetimeMs = 0)
        {
            return Send(req, lifetimeMs).GetAwaiter().GetResult();
        }

        public Task<RpcResponse> CallAsync(RpcRequest req, int lifetimeMs = 0)
        {
            return Send(req, lifetimeMs);
        }

        /// <summary>
        /// Returns once the request is sent; the answer is awaited without limit, as its window
        /// stays open until the user closes it. A failure to send throws here; an error answer or
        /// a closed pipe reaches onError.
        /// </summary>
        public void Call(RpcRequest req, Action<RpcResponse> onSuccess, Action<EditorException> onError)
        {
            Send(req, -1).ContinueWith((Task<RpcResponse> t) =>
            {
                if (t.IsFaulted)
                {
                    onError?.Invoke(t.Exception.InnerException as EditorException ??
                                    new EditorException("Request failed: " + req.method, t.Exception.InnerException));
                }
                else
                {
                    onSuccess?.Invoke(t.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        private Task<RpcResponse> Send(RpcRequest req, int lifetimeMs)
        {
            if (req == null) throw new ArgumentNullException("req");
            if (_pipeClosed)
            {
                throw new EditorException("Pipe is closed: " + req.method);
            }
            req.id = Interlocked.Increment(ref _lastRequestId);
            var pending = new PendingCall() { Method = req.method };
            _pendingCalls[req.id] = pending;

            int lifetime = lifetimeMs == 0 ? _defaultLifetimeMs : lifetimeMs;
            if (lifetime > 0)
            {
                int id = req.id;
                pending.LifetimeTimer = new Timer((state) =>
                    Fail(id, new EditorException("Request timed out: " + pending.Method)), null, lifetime, Timeout.Infinite);
            }
            try
            {
                _transport.SendMessage(req.ToString());
            }
            catch (Exception)
            {
                Remove(req.id);
                throw;
            }
            if (_pipeClosed)
            {
                Fail(req.id, new EditorException("Pipe closed before the answer came"));
            }
            return pending.Completion.Task;
        }

        private PendingCall Remove(int id)
        {
            if (_pendingCalls.TryRemove(id, out PendingCall pending))
            {
                pending.LifetimeTimer?.Dispose();
                return pending;
            }
            return null;
        }

        private void Fail(int id, EditorException exc)
        {
            PendingCall pending = Remove(id);
            if (pending != null)
            {
                Log.Error(exc.Message);
                pending.Completion.TrySetException(exc);
            }
        }

        /// <summary>
        /// Runs on the listener thread for each whole message: an answer, an acknowledgement, or a
        /// log entry from the editor.
        /// </summary>
        private void OnMessage(string message)
        {
            JObject json;
            try
            {
                json = JsonConvert.DeserializeObject<JObject>(message, _readSettings);
            }
            catch (JsonException exc)
            {
                Log.Error("Unreadable message from the editor: " + exc.Message);
                return;
            }
            if (json == null)
            {
                return;
            }

            JToken idToken = json["id"];
            if (idToken == null || idToken.Type == JTokenType.Null)
            {
                if ("log" == (string)json["method"] && json["params"] is JObject logEntry)
                {
                    try
                    {
                        Log.Writer.Write(new LogItem(logEntry.ToObject<Dictionary<string, object>>(), Log.Context));
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Editor log entry rejected: " + exc.Message);
                    }
                }
                return;
            }

            int id = idToken.Value<int>();
            bool hasAnswer = json["result"] != null || json["error"] != null;
            if (!hasAnswer && json.Value<bool?>("acknowledge") == true)
            {
                // An acknowledged request waits for its answer without a lifetime.
                if (_pendingCalls.TryGetValue(id, out PendingCall acknowledged))
                {
                    acknowledged.LifetimeTimer?.Dispose();
                }
                return;
            }

            PendingCall pending = Remove(id);
            if (pending == null)
            {
                Log.Error("Answer to no pending request, id " + id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            RpcResponse response;
            try
            {
                response = json.ToObject<RpcResponse>(JsonSerializer.Create(_readSettings));
            }
            catch (JsonException exc)
            {
                pending.Completion.TrySetException(new EditorException("Unreadable answer to " + pending.Method, exc));
                return;
            }
            if (response.error == null)
            {
                pending.Completion.TrySetResult(response);
            }
            else if (response.error.code == JsonRpcErrorCode.License)
            {
                pending.Completion.TrySetException(new EditorNotLicensedException(response.GetExceptionMessage(false)));
            }
            else
            {
                pending.Completion.TrySetException(new EditorException(response));
            }
        }

        /// <summary>
        /// Called when the listener ends: every pending call fails.
        /// </summary>
        private void OnPipeClosed()
        {
            _pipeClosed = true;
            foreach (int id in _pendingCalls.Keys)
            {
                Fail(id, new EditorException("Pipe closed before the answer came"));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _transport?.Dispose();
                    OnPipeClosed();
                }
                _disposed = true;
            }
        }
    }
}
