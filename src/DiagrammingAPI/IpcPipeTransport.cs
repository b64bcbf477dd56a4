/*
 * Creates two named pipe servers, named from a random GUID, waits for the editor to connect to
 * both, and then exchanges framed UTF-8 text. SendMessage puts the GUID and a 16-digit length
 * before each request. A background listener reads the response pipe, decodes the bytes and passes
 * the text to IpcMessageManager, which calls the response callback once per whole message. Calls
 * go Initialize, then one of the wait methods, then SendMessage. The listener runs until the pipe
 * closes, Dispose cancels its read, or a pipe disconnects, and it then calls the termination
 * callback.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace DiagrammingAPI
{
    /// <summary>
    /// Owns two one-way named pipes to the editor process: requests go out on one, responses come
    /// in on the other. Each pipe allows one client, and on Windows only the current user gets
    /// read/write access.
    /// </summary>
    public class IpcPipeTransport : IDisposable
    {
        /// <summary>
        /// Created in Initialize and null before it; the request pipe only writes, the response
        /// pipe below only reads.
        /// </summary>
        private NamedPipeServerStream _requestPipeServer;
        private NamedPipeServerStream _responsePipeServer;
        private Task _messageListenerTask;
        private IpcMessageManager _messageManager;
        private readonly Decoder _responseDecoder = UTF8Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Created in Initialize. Its token cancels the listener's blocking read, and Dispose
        /// triggers it.
        /// </summary>
        private CancellationTokenSource _messageListenerCancel;
        private Action<string> _responseMessageCallback;
        private Action _terminationCallback;

        private readonly LogContext Log;

        private bool _disposed;

        public bool IsConnected
        {
            get
            {
                return _requestPipeServer != null && _requestPipeServer.IsConnected &&
                       _responsePipeServer != null && _responsePipeServer.IsConnected;
            }
        }

        /// <summary>
        /// GUID in "D" form, 36 characters. It names both pipes and is also the framing signature
        /// in both directions, which makes the header 52 characters.
        /// </summary>
        private string _strPipeNameRoot = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);

        public IpcPipeTransport(LogContext logContext)
        {
            this.Log = logContext;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup runs once; later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                try
                {
                    // Cancelling first makes the listener's blocked read return. Without it, the
                    // Wait below would last until the editor closed the response pipe.
                    if (_messageListenerCancel != null)
                    {
                        if (_messageListenerCancel.Token.CanBeCanceled)
                        {
                            Log.Info("Terminating IPC listener task");
                            _messageListenerCancel.Cancel();
                        }
                    }

                    if (_messageListenerTask != null)
                    {
                        _messageListenerTask.Wait();
                        DisposeTask(_messageListenerTask);
                    }
                    _messageListenerCancel.Dispose();

                    // The pipes close only after the listener has ended, so it never reads a
                    // closed pipe. Failures in this block are logged, not thrown.
                    if (_responsePipeServer != null)
                    {
                        _responsePipeServer.Dispose();
                    }
                    if (_requestPipeServer != null)
                    {
                        _requestPipeServer.Dispose();
                    }
                }
                catch (Exception exc)
                {
                    Log.Error("Exception in IpcPipeTransport.Dispose: " + exc.Message);
                }
            }
            _disposed = true;
        }
        /// <summary>
        /// Task.Dispose throws on a task that hasn't finished, so only tasks in a final state are
        /// disposed. A still-pending connect or read task is left alone.
        /// </summary>
        static void DisposeTask(Task task)
        {
            if (task != null)
            {
                if (task.IsCompleted || task.IsCanceled || task.IsFaulted)
                {
                    task.Dispose();
                }
            }
        }

        /// <summary>
        /// Must run before either wait method, because it creates the pipes, the cancellation
        /// source and the message manager they use. Each pipe takes at most one client. Returns the
        /// GUID root; the pipe names are that root plus "-Request" and "-Response". A creation
        /// failure becomes an EditorException.
        /// </summary>
        public string Initialize(Action< string> responseMessageCallback, Action terminationCallback)
        {
            string strPipeRequestName = _strPipeNameRoot + "-Request";
            string strPipeResponseName = _strPipeNameRoot + "-Response";

            try
            {
                // Off Windows the pipes are in byte mode with no access rule (each frame carries
                // its own length); Windows keeps message mode and the current-user rule.
                PipeSecurity pipeSecurity = null;
                if (IsWindows)
                {
                    pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                                     PipeAccessRights.ReadWrite, AccessControlType.Allow));
                }
                PipeTransmissionMode mode = IsWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;

                // Request pipe: out only, WriteThrough, 32 KB out buffer. The response pipe below
                // is in only, asynchronous, with a 32 KB in buffer.
                this._requestPipeServer = new NamedPipeServerStream(strPipeRequestName, PipeDirection.Out, 1,
                    mode, PipeOptions.WriteThrough, 256, OUT_BUF_SIZE, pipeSecurity);
                this._responsePipeServer = new NamedPipeServerStream(strPipeResponseName, PipeDirection.In, 1,
                       mode, PipeOptions.Asynchronous, IN_BUF_SIZE, 256, pipeSecurity);
            }
            catch (Exception exc)
            {
                throw new EditorException("Failed to create named pipe", exc);
            }
            _messageListenerCancel = new CancellationTokenSource();
            _responseMessageCallback = responseMessageCallback;
            _terminationCallback = terminationCallback;
            // The manager gets the pipe name root as its signature, matching the header
            // SendMessage builds. It calls the response callback directly on the listener thread.
            _messageManager = new IpcMessageManager(_strPipeNameRoot, _responseMessageCallback, Log);
            return _strPipeNameRoot;
        }

        /// <summary>
        /// Runs one listener on the thread pool. It releases the semaphore first so the caller
        /// knows it started. If the caller has already given up and disposed the semaphore, Release
        /// throws and the error is only logged.
        /// </summary>
        void StartMessageListenerTask(SemaphoreSlim taskRunningSignal)
        {
            // spin up a task for reading pipe responses from the server
            _messageListenerTask = Task.Run(() =>
            {
                try
                {
                    taskRunningSignal.Release();
                }
                catch(Exception exc)
                {
                    Log.Error("IPC pipe message listener failed to release. " + exc?.ToString());
                }
                byte[] messageBuffer = new Byte[IN_BUF_SIZE];
                bool messageLoopActive = true;
                // The loop ends on a closed pipe, on cancellation, or when either pipe
                // disconnects. Any other failure is logged and the next read is tried.
                while (messageLoopActive && IsConnected)
                {
                    try
                    {
                        TransportResult readResult = TransportResult.success;
                        // Blocks until the read finishes or the token is cancelled. A failed read
                        // gives a non-success result and is not processed.
                        Task<int> pipeReadTask = RunReceiveMessageTask(_messageListenerCancel.Token, ref messageBuffer, ref readResult);
                        if (TransportResult.success == readResult)
                        {
                            readResult = ProcessMessageReceiveResult(pipeReadTask, ref messageBuffer);
                        }

                        if (TransportResult.pipeClosed == readResult)
                        {
                            Log.Info("Pipe closed");
                            messageLoopActive = false;
                        }
                        else if (TransportResult.operationCancelled == readResult)
                        {
                            Log.Info("Listener task cancelled (1)");
                            messageLoopActive = false;
                        }
                        DisposeTask(pipeReadTask);
                    }
                    catch (AggregateException aggEx)
                    {
                        // handle exceptions fired by task.Wait
                        foreach (Exception ex in aggEx.Flatten().InnerExceptions)
                        {
                            if (ex is TaskCanceledException)
                            {
                                Log.Info("Listener task cancelled (2)");
                                messageLoopActive = false;
                            }
                            else
                            {
                                Log.Error("Pipe message receive error: " + ex?.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Pipe message receive error: " + e?.ToString());
                    }
                }
                Log.Info("Pipe message listener task ended.");
                // Runs on the listener thread whenever the loop ends. The callback passed to
                // Initialize is invoked with no null check, so it must be set.
                _terminationCallback.Invoke();
            });
        }

        /// <summary>
        /// Waits up to timeoutMs for the editor to connect to both pipes, then starts the listener
        /// and waits up to EditorManager.RequestTimeout for its signal. Returns false on a connect
        /// timeout, a cancelled wait, or a listener that doesn't signal. Other connect failures
        /// throw EditorException.
        /// </summary>
        public bool WaitForConnection(int timeoutMs, CancellationToken ct)
        {
            bool bConnected = false;
            Task[] connectTasks =
                {
                    this._requestPipeServer.WaitForConnectionAsync(),
                    this._responsePipeServer.WaitForConnectionAsync()
                };
            try
            {
                Log.Info("Waiting for server connections");
                // Task.WaitAll returns false on timeout and throws OperationCanceledException when
                // ct is cancelled.
                bConnected = Task.WaitAll(connectTasks, timeoutMs, ct);
                Log.Info("Server is connected");
            }
            catch (OperationCanceledException)
            {
                bConnected = false;
                Log.Info("Connection wait has been cancelled");
            }
            catch (Exception exc)
            {
                ThrowEditorException("Connection wait failed. ", exc);
            }
            finally
            {
                // Connect tasks still pending after a timeout are not disposed, since DisposeTask
                // skips them.
                foreach (Task task in connectTasks)
                {
                    DisposeTask(task);
                }
            }
            if (bConnected)
            {
                // The semaphore starts at 0 with a maximum of 1, so the Wait below can only
                // succeed through the listener's single Release.
                using (SemaphoreSlim listenerTaskRunning = new SemaphoreSlim(0, 1))
                {
                    StartMessageListenerTask(listenerTaskRunning);
                    bConnected = listenerTaskRunning.Wait(EditorManager.RequestTimeout, _messageListenerCancel.Token);
                    if (bConnected)
                    {
                        Log.Info("IPC listener is active");
                    }
                    else
                    {
                        Log.Error(_messageListenerCancel.IsCancellationRequested ? "IPC listener has been cancelled" :
                                                                                    "IPC listener startup timed out");
                    }
                }
            }
            return bConnected;
        }

        /// <summary>
        /// Unlike WaitForConnection, failures here are only logged and give false; nothing throws.
        /// The same two-stage check then applies. Nothing here resumes on the caller's context, so
        /// an editor's startup, which waits here under its lock, never needs a blocked UI thread.
        /// </summary>
        public async Task<bool> WaitForConnectionAsync(int timeoutMs)
        {
            bool bConnected = false;
            // The blocking WaitAll runs on a pool thread, so the awaiting caller's thread isn't
            // held during the connect wait.
            await Task.Run(() =>
            {
                Task[] connectTasks =
                {
                    this._requestPipeServer.WaitForConnectionAsync(),
                    this._responsePipeServer.WaitForConnectionAsync()
                };
                if (connectTasks != null)
                {
                    try
                    {
                        Log.Info("Waiting for server connections");
                        bConnected = Task.WaitAll(connectTasks, timeoutMs);
                        Log.Info("Server is connected");
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Connection wait failed: " + exc.Message);
                    }
                    finally
                    {
                        foreach (Task task in connectTasks)
                        {
                            DisposeTask(task);
                        }
                    }
                }
            }).ConfigureAwait(false);
            if (bConnected)
            {
                using (SemaphoreSlim listenerTaskRunning = new SemaphoreSlim(0, 1))
                {
                    StartMessageListenerTask(listenerTaskRunning);
                    bConnected = await listenerTaskRunning.WaitAsync(EditorManager.RequestTimeout,
                                                _messageListenerCancel.Token).ConfigureAwait(false);
                    if (bConnected)
                    {
                        Log.Info("IPC listener is active");
                    }
                    else
                    {
                        Log.Error(_messageListenerCancel.IsCancellationRequested ? "IPC listener has been cancelled" :
                                                                                    "IPC listener startup timed out");
                    }
                }
            }
            return bConnected;
        }

        /// <summary>
        /// Example: ("==&gt;", "ok") gives "==&gt; ok". A null or empty prefix returns the content
        /// unchanged.
        /// </summary>
        private static string ComposeMessageBody(string prefix, string content)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                return prefix + " " + content;
            }
            return content;
        }

        /// <summary>
        /// Writes one frame synchronously. A null message throws ArgumentNullException. A
        /// disconnected request pipe, or a failed encode or write, throws EditorException after
        /// logging.
        /// </summary>
        public void SendMessage(string message)
        {
            if (message == null) throw new ArgumentNullException("message");
            if ( false == _requestPipeServer.IsConnected )
            {
                ThrowEditorException("Request pipe is not connected");
            }

            Log.Debug(ComposeMessageBody("==>", message));

            // The length counts UTF-16 characters, not encoded bytes, which matches the
            // character-based framing on the reading side. Example: a 42-character message gets
            // the root followed by "0000000000000042".
            string messageHeader = _strPipeNameRoot + message.Length.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(16, '0');
            byte[] messageData = null;
            try
            {
                // Header and body go into one buffer so that a single Write sends the whole frame;
                // in Windows message mode that is one pipe message.
                messageData = UTF8Encoding.UTF8.GetBytes(messageHeader + message);
            }
            catch (Exception exc)
            {
                Log.Error(ComposeMessageBody("Request encode failed", message));
                throw new EditorException("Request encode failed. ", exc);
            }
            try
            {
                _requestPipeServer.Write(messageData, 0, messageData.Length);
                _requestPipeServer.Flush();
            }
            catch (Exception exc)
            {
                Log.Error(ComposeMessageBody("Request write failed", message));
                throw new EditorException("Request write failed. ", exc);
            }
        }

        /// <summary>
        /// Starts an asynchronous read of up to 32 KB into the buffer and blocks on it.
        /// Cancellation sets operationCancelled. Any other exception sets otherError and is logged,
        /// and the task, if one was created, is still returned so the caller can dispose it. A null
        /// task means ReadAsync threw before giving a task.
        /// </summary>
        private Task<int>RunReceiveMessageTask(CancellationToken ct, ref byte[] messageBuffer, ref TransportResult result)
        {
            Task<int> pipeReadTask = null;

            const string Rx = "<==";

            try
            {
                pipeReadTask = this._responsePipeServer.ReadAsync(messageBuffer, 0, IN_BUF_SIZE, ct);
                pipeReadTask.Wait(ct);
                result = TransportResult.success;
            }
            catch (OperationCanceledException)
            {
                result = TransportResult.operationCancelled;
            }
            catch (Exception exc)
            {
                result = TransportResult.otherError;
                Log.Error(ComposeMessageBody(Rx, "Pipe ReadAsync exception: " + exc.Message));
            }
            if (pipeReadTask == null)
            {
                result = TransportResult.otherError;
                Log.Error(ComposeMessageBody(Rx, "Pipe task creation failure"));
            }
            return pipeReadTask;
        }

        /// <summary>
        /// A read of zero bytes on a pipe that is no longer connected means the editor closed it.
        /// On Windows, a pipe that is still connected only counts it as an error, and the loop goes
        /// on; elsewhere the pipe stays connected after the editor closes it, so zero bytes always
        /// mean closed.
        /// </summary>
        private TransportResult ProcessMessageReceiveResult(Task<int> pipeReadTask, ref byte[] messageBuffer)
         {
            TransportResult result = TransportResult.success;

            const string Rx = "<==";

            if (pipeReadTask.IsCompleted)
            {
                // Result is the number of bytes read into messageBuffer, and only that many are
                // decoded.
                if (pipeReadTask.Result > 0)
                {
                    // One decoder for the whole stream keeps a multi-byte UTF-8 character that is
                    // split across two reads whole. Framing across reads is handled by
                    // IpcMessageManager, which works on characters.
                    char[] newContent = new char[_responseDecoder.GetCharCount(messageBuffer, 0, pipeReadTask.Result)];
                    _responseDecoder.GetChars(messageBuffer, 0, pipeReadTask.Result, newContent, 0);
                    _messageManager.OnData(new string(newContent));
                }
                else if (IsConnected && IsWindows)
                {
                    Log.Error(ComposeMessageBody(Rx, "ZERO LENGTH MESSAGE RECEIVED"));
                    result = TransportResult.otherError;
                }
                else
                {
                    Log.Error(ComposeMessageBody(Rx, "Pipe closed while waiting for message"));
                    result = TransportResult.pipeClosed;
                }
            }
            else if (pipeReadTask.IsCanceled)
            {
                result = TransportResult.operationCancelled;
            }
            else
            {
                result = TransportResult.otherError;
            }

            return result;
        }

        /// <summary>
        /// Logs the message with the inner exception's message appended, then throws. It never
        /// returns, so code after a call to it doesn't run on that path.
        /// </summary>
        private void ThrowEditorException(string msg, Exception eInner = null)
        {
            Log.Error(msg + (null == eInner ? "" : " " + eInner.Message));
            throw new EditorException(msg, eInner);
        }

        /// <summary>
        /// Evaluated once per process; Win32NT is the platform value for NT-based Windows.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// One read takes at most 32 KB. Longer frames span several reads, and IpcMessageManager
        /// joins them.
        /// </summary>
        private const int IN_BUF_SIZE = 32768;
        private const int OUT_BUF_SIZE = 32768;
    }
}
