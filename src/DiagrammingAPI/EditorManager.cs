using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using System.Globalization;
using System.Linq;

namespace DiagrammingAPI
{
    /// <summary>
    /// Minimum negotiated API version each gated call needs; ApiRequire compares these against
    /// ApiVersionNegotiated before sending the request.
    /// </summary>
    class EditorApiVersion
    {
        internal const int LoadCasebookFromFile = 3;
        internal const int LoadCasebookFromString = 3;
        internal const int EnableCustomTemplates = 3;
        internal const int DisableCustomTemplates = 3;
    }
    /// <summary>
    /// Main EditorManager class, to manage AutoScene Draw NET editor instances.
    /// DiagrammingAPI assembly is both a .NET and a COM/VB compatible wrapper. 
    /// </summary>
    public class EditorManager : IDisposable
    {

        /// <summary>
        /// Highest API version this assembly speaks; used as-is when no server registration is
        /// found.
        /// </summary>
        internal static int ApiVersionFullFunction = 4;
        /// <summary>
        /// Lowest API version accepted when looking up a compatible installed server.
        /// </summary>
        internal static int ApiVersionMinimum = 2;

        /// <summary>
        /// Maps an API version to the first editor release that implemented it, only to word the
        /// capability error; a version missing here gives the plain numeric message.
        /// </summary>
        private static Dictionary<int, string> EditorApiFirstImplementation = new Dictionary<int, string>()
        {
            { 2, "7.3" },
            { 3, "7.5" },
            { 4, "8.1" }
        };

        /// <summary>
        /// Milliseconds; also bounds the synchronous wait for the license-info utility.
        /// </summary>
        public static int RequestTimeout { get; set; } = 30000;   // 30 second default
        /// <summary>
        /// Milliseconds; bounds both the connection wait and the first GetVersion call after the
        /// server starts.
        /// </summary>
        public static int StartupTimeout { get; set; } = 90000;   // 90 second default

        // Custom configuration string, syntax determined
        // by the version of AutoScene Draw NET being targeted.
        public string EditorGisConfiguration { get; set; } = "";

        // Startup options string, syntax determined
        // by the version of AutoScene Draw NET being targeted.
        public string EditorStartupOptions { get; set; } = "";

        // JSON values used to register a pathname when saving a casebook using 
        // the editor's general store system, added here as a manager-level convenience.
        public string EditorStoreOptions { get; set; } = "";

        // Custom user settings string, syntax determined
        // by the version of AutoScene Draw NET being targeted.
        public string EditorUserSettings { get; set; } = "";

        /// <summary>
        /// Set once in the constructor from the server registration; compared against
        /// EditorApiVersion values by ApiRequire.
        /// </summary>
        public int ApiVersionNegotiated;

        internal LogContext Log;

        private int _NextEditorId = 1;
        // Editor objects can be created any time after construction, but if the editor server
        // is not started, these instances will remain (tracked here) until the server is started.
        private List<Editor> _editorsWaiting = new List<Editor>();
        /// <summary>
        /// Guards _editorsWaiting together with the server state change in OnServerStarted, so an
        /// editor created during startup is either queued before the queue is drained or sent
        /// NewEditor directly, never lost between the two.
        /// </summary>
        private readonly AsyncLock _editorsWaitingMutex = new AsyncLock();

        private RpcClient _mainRpcClient;
        private Action<LogItem> _hostLogCallback;
        private object _logWriteLock = new object();
        private StreamWriter _logStream;
        private bool _disposed;

        private ServerManager _serverManager;


        /// <summary>
        /// Maximum size in bytes of one log file, default 10 Megabytes.
        /// Used for initial log filename determination only.
        /// </summary>
        private int LogSizeMax { get; set; } = 0xA00000;
        private ModalWindowHelper _modalHelper = new ModalWindowHelper();

        /// <summary>
        /// EditorManager class constructor
        /// </summary>
        /// <param name="logFilename">path and filename of the log file. if the parameter string is empty, the log file
        /// at the default folder will be used.</param>
        /// <param name="callback">host logging callback function to receive log event information.</param>
        /// <param name="logLevel">minimum log entry level for logging, default Info</param>
        /// <param name="logSizeMax">maximum size in bytes for one log file, default 10MB</param>
        public EditorManager(string logFilename = null, Action<LogItem> callback = null, LogEntryType logLevel = LogEntryType.Info, int logSizeMax = 0xA00000)
        {
            // The callback must be set before Log is created because the log lambda reads it on
            // every entry.
            _hostLogCallback = callback;
            LogSizeMax = logSizeMax;

            if (string.IsNullOrEmpty(logFilename))
            {
                OpenDefaultLogFile();
            }
            else
            {
                OpenCustomerLogFile(logFilename);
            }

            // Each entry is written and flushed to the file and then forwarded to the host under
            // one lock, so entries from different threads never interleave and Dispose cannot
            // close the stream mid-write.
            Action<LogItem> logCallbackAction = (LogItem item) =>
            {
                lock (_logWriteLock)
                {
                    if (_logStream != null)
                    {
                        _logStream.WriteLine(item.ToString());
                        _logStream.Flush();
                    }
                    if (_hostLogCallback != null)
                    {
                        _hostLogCallback(item);
                    }
                }
            };

            Log = new LogContext(new LogWriter(logCallbackAction, logLevel), "Mgr");
            Log.Info("========== EditorManager Initializing ==========");
            Log.Info("Full Function API Version: " + ApiVersionFullFunction.ToString(CultureInfo.InvariantCulture));
            Log.Info("Minimum API Version: " + ApiVersionMinimum.ToString(CultureInfo.InvariantCulture));

            // Without registry info the manager still works with an empty start profile and
            // assumes the full-function API; calls then fail later, at startup, rather than here.
            ServerRegistryInfo serverInfo = ServerRegistryInfo.GetCompatibleServerInfo(ApiVersionMinimum);
            if (serverInfo == null)
            {
                ServerStartConfig = new ServerStartProfile("", "", "");
                ApiVersionNegotiated = ApiVersionFullFunction;
                Log.Info("No server registration info found, using full-function API Version: " +
                     ApiVersionNegotiated.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                ServerStartConfig = new ServerStartProfile(serverInfo.ServerPath, "", "");
                // Negotiated within [ApiVersionMinimum, ApiVersionFullFunction], e.g. a server
                // offering 3 gives 3 and makes version-4 calls throw
                // EditorCapabilityNotSupportedException.
                ApiVersionNegotiated = serverInfo.GetTargetApi(ApiVersionMinimum, ApiVersionFullFunction);
                Log.Info("Negotiated API Version: " + ApiVersionNegotiated.ToString(CultureInfo.InvariantCulture));
            }

            Log.Info("DiagrammingAPI Assembly Version: " + AssemblyVersion);
        }
        /// <summary>
        /// Returns the DiagrammingAPI assembly version, read from the file's version
        /// resources, for tech support reporting.
        /// </summary>
        public static string AssemblyVersion { get { return GetAssemblyVersion(); } }
        /// <summary>
        /// Wraps any failure reading the file version (e.g. no file location) in EditorException so
        /// callers only need to catch one type.
        /// </summary>
        private static string GetAssemblyVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception ex)
            {
                throw new EditorException("AssemblyVersion access failed.", ex);
            }
        }

        /// <summary>
        /// Returns the pathname for the most compatible AutoScene Draw NET EXE found on 
        /// this system on which the DiagrammingAPI may create an Editor object.
        /// An editor instance can only be created if this editor EXE is emplaced, as
        /// this API only provides access to an installed AutoScene Draw NET editor.
        /// (May be empty string if the desired editor version is not found.) 
        /// </summary>
        public static string EditorAppPath
        {
            get
            {
                ServerRegistryInfo serverInfo = ServerRegistryInfo.GetCompatibleServerInfo(ApiVersionMinimum);
                return serverInfo != null ? serverInfo.ServerPath : "";
            }
        }

        /// <summary>
        /// Returns the version string of the currently-running AutoScene Draw NET editor process.
        /// </summary>
        public string EditorVersion { get { return Call(new RpcRequest("GetVersion", new object[] { })).result.ToString(); } }

        /// <summary>
        /// Returns true if any compatible editor exists on this system.
        /// </summary>
        public static bool IsEditorInstalled
        {
            get
            {
                string editorAppPath = EditorAppPath;
                // Both an empty path and a registered path with no file on disk count as not
                // installed.
                return (string.IsNullOrEmpty(editorAppPath) || !System.IO.File.Exists(editorAppPath)) ? false : true;
            }
        }

        public ServerStartProfile ServerStartConfig { get; set; }

        /// <summary>
        /// If the editor server is running, this returns whether or not the editor program UI is enabled
        /// (for the next Editor object created). Setting this value when the editor server is running sets
        /// whether or not the editor program will have a UI (window), for the next Editor object created.
        /// Ignored and retains its value if the editor server is not running.
        /// </summary>
        public bool UIEnabled
        {
            // Both accessors go through Call, so they start the server if needed rather than being
            // ignored; the getter throws if the result is not a bool.
            get { return (bool)Call(new RpcRequest("Get", new object[] { "uiEnabled" })).GetResult(); }
            set { Call(new RpcRequest("Set", new object[] { "uiEnabled", value })); }
        }

        /// <summary>
        /// Release all resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose pattern applied to support standard IDisposable handling in .NET and VB
        /// as well as COM clients.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // dispose managed objects only
                    _editorsWaitingMutex.Dispose();
                    _mainRpcClient?.Dispose();

                    // Taken under the log lock so no write can run against a closed stream; the
                    // closing banner is logged while the stream is still open.
                    lock (_logWriteLock)
                    {
                        if (_logStream != null)
                        {
                            Log.Info("========== EditorManager Disposing ==========");
                            _logStream.WriteLine();

                            _logStream.Close();
                            _logStream.Dispose();
                            _logStream = null;
                            // The host callback is cleared only when a log file was open, so with
                            // no stream the host keeps receiving entries after Dispose.
                            _hostLogCallback = null;
                        }
                    }
                }

                _disposed = true;
            }
        }


        /// <summary>
        /// Throws before any RPC is sent when the negotiated version is too old, naming the first
        /// editor release that has the call when it is known.
        /// </summary>
        internal void ApiRequire(string ApiName, int ApiRequiredMinimum)
        {
            if (ApiVersionNegotiated < ApiRequiredMinimum)
            {
                string errMsg = "API " + ApiName + " requires API version " +
                     ApiRequiredMinimum.ToString(CultureInfo.InvariantCulture);
                if (EditorApiFirstImplementation.TryGetValue(ApiRequiredMinimum, out string betterVersion))
                {
                    errMsg = "API " + ApiName + " requires AutoScene Draw NET " + betterVersion + " or later";
                }
                throw new EditorCapabilityNotSupportedException(errMsg);
            }
        }

        /// <summary>
        /// Every manager-level RPC passes through here so the server is started and connected on
        /// first use; requestLifetimeMs 0 leaves the timeout to RpcClient.
        /// </summary>
        private RpcResponse Call(RpcRequest req, int requestLifetimeMs = 0)
        {
            EnsureServerOperational();
            return _mainRpcClient.Call(req, requestLifetimeMs);
        }

        private async Task<RpcResponse> CallAsync(RpcRequest req, int requestLifetimeMs = 0)
        {
            await EnsureServerOperationalAsync().ConfigureAwait(true);
            return await _mainRpcClient.CallAsync(req, requestLifetimeMs).ConfigureAwait(true);
        }

        /// <summary>
        /// An empty path is rejected with ArgumentNullException as well as null, before the version
        /// check or any server start.
        /// </summary>
        internal string ComposeCasebookJsonFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) { throw new ArgumentNullException("filePath"); }
            ApiRequire("LoadCasebookFromFile", EditorApiVersion.LoadCasebookFromFile);
            return Call(new RpcRequest("LoadCasebookFromFile", new object[] { filePath })).GetResultString();
        }

        internal async Task<string> ComposeCasebookJsonFromFileAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) { throw new ArgumentNullException("filePath"); }
            ApiRequire("LoadCasebookFromFile", EditorApiVersion.LoadCasebookFromFile);
            return (await CallAsync(new RpcRequest("LoadCasebookFromFile", new object[] { filePath }))
                .ConfigureAwait(true)).GetResultString();
        }

        internal string ComposeCasebookJsonFromString(string encodedCasebook)
        {
            if (string.IsNullOrEmpty(encodedCasebook)) { throw new ArgumentNullException("encodedCasebook"); }
            ApiRequire("LoadCasebookFromString", EditorApiVersion.LoadCasebookFromString);
            return  Call(new RpcRequest("LoadCasebookFromString", new object[] { encodedCasebook })).GetResultString();
        }

        internal async Task<string> ComposeCasebookJsonFromStringAsync(string encodedCasebook)
        {
            if (string.IsNullOrEmpty(encodedCasebook)) { throw new ArgumentNullException("encodedCasebook"); }
            ApiRequire("LoadCasebookFromString", EditorApiVersion.LoadCasebookFromString);
            return (await CallAsync(new RpcRequest("LoadCasebookFromString", new object[] { encodedCasebook }))
                .ConfigureAwait(true)).GetResultString();
        }

        /// <summary>
        /// Creates the manager and starts the server without waiting for the connection; used when
        /// callers may queue editors.
        /// </summary>
        private void EnsureServerInit()
        {
            EnsureServerManager();
            _serverManager.EnsureServerInit();
        }
        /// <summary>
        /// Lazily creates the RPC client, its pipes and the ServerManager once; the pipe name is
        /// handed to ServerManager for the server it starts.
        /// </summary>
        private void EnsureServerManager()
        {
            if (_serverManager == null)
            {
                _mainRpcClient = new RpcClient(Log);
                string mainPipeName = _mainRpcClient.InitializePipes(RequestTimeout);
                _serverManager = new ServerManager(this, mainPipeName, Log);
            }
        }

        internal void EnsureServerOperational()
        {
            EnsureServerManager();
            _serverManager.EnsureServerOperational();
        }
        internal async Task EnsureServerOperationalAsync()
        {
            EnsureServerManager();
            await _serverManager.EnsureServerOperationalAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Runs after the server process starts; queued editors are registered only after
        /// GetVersion and ConfigureLog so the server knows the log level before any editor exists.
        /// </summary>
        internal void OnServerStarted(string serverProductName, CancellationTokenSource connectionWaitCancel)
        {

            Log.Info("Will await connection to " + serverProductName);
            bool connected = false;
            try
            {
                connected = WaitForConnection(connectionWaitCancel.Token);
            }
            catch (EditorException ex)
            {
                // A connection exception leaves _editorsWaiting untouched, unlike the
                // not-connected path below which clears it.
                _serverManager.EditorServerState = ServerState.ServerNoConnection;
                Log.Error(serverProductName + " failed to connect. " + ex);
                return;
            }

            // Blocks synchronously on the async lock; the lock must be held while the state
            // becomes Operational so NewEditor cannot slip between the state check and the queue
            // drain.
            using (_editorsWaitingMutex.LockAsync().Result)
            {
                if (!connected)
                {
                    // Cancellation is logged as info and leaves the server state unchanged; any
                    // other failure marks it ServerNoConnection.
                    if (connectionWaitCancel == null || !connectionWaitCancel.Token.IsCancellationRequested)
                    {
                        _serverManager.EditorServerState = ServerState.ServerNoConnection;
                        Log.Error(serverProductName + " failed to connect");
                    }
                    else
                    {
                        Log.Info(serverProductName + " startup cancelled");
                    }
                    // Queued editors are dropped without being notified; they stay unregistered on
                    // the server.
                    _editorsWaiting.Clear();
                    return;
                }

                string rpcVersion = "unknown";
                try
                {
                    // Uses StartupTimeout rather than RequestTimeout since the server may still be
                    // initializing; failure only leaves the logged version as "unknown".
                    rpcVersion = _mainRpcClient.Call(new RpcRequest("GetVersion", new object[] { }), StartupTimeout)
                        .GetResultString();
                }
                catch (EditorException ex)
                {
                    Log.Error(serverProductName + " GetVersion failure: " + ex);
                }
                Log.Info(serverProductName + " version " + rpcVersion);

                try
                {
                    // Forwards this manager's log level so server-side logging matches; a failure
                    // is logged and startup continues.
                    _mainRpcClient.Call(new RpcRequest("ConfigureLog", new object[] { LogItem.Lookup(Log.Writer.Level) }));
                }
                catch (EditorException ex)
                {
                    Log.Error(serverProductName + " ConfigureLog failure: " + ex);
                }

                // Set before draining the queue, while still holding the mutex, so editors created
                // from now on take the direct NewEditor path.
                _serverManager.EditorServerState = ServerState.ServerOperational;

                if (_editorsWaiting.Count > 0)
                {
                    foreach (Editor editorWaiting in _editorsWaiting)
                    {
                        try
                        {
                            // One editor failing to register is logged and does not stop the rest.
                            _mainRpcClient.Call(new RpcRequest("NewEditor", new object[]
                            { editorWaiting.CommunicationToken }));
                        }
                        catch (EditorException ex)
                        {
                            Log.Error("NewEditor request failure: " + ex.Message);
                        }
                    }
                    _editorsWaiting.Clear();
                }
            }
        }

        /// <summary>
        /// Appends to the given file with no rotation; failure to open throws EditorException from
        /// the constructor.
        /// </summary>
        private void OpenCustomerLogFile(string logFilename)
        {
            try
            {
                _logStream = System.IO.File.AppendText(logFilename);
            }
            catch (Exception ex)
            {
                throw new EditorException("Log file open failed. ", ex);
            }
        }

        /// <summary>
        /// Picks the first of EditorNetClient1.log..EditorNetClient64.log that can be opened; a
        /// file over LogSizeMax is moved to its .old.log name first, replacing an existing
        /// .old.log.
        /// </summary>
        private void OpenDefaultLogFile()
        {
            // Create the logging file 
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string consumer = "AutoScene Draw NET " +
                fileVersion.FileMajorPart.ToString() + "." +
                fileVersion.FileMinorPart.ToString();

            // Create the logging directory under the user's APPDATA folder.
            string logPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), consumer, "logs");

            try
            {
                System.IO.Directory.CreateDirectory(logPath);
            }
            catch (Exception)
            {
                // If the logs subfolder cannot be created, the product folder itself is used; if
                // that does not exist either, every open below fails.
                logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), consumer);
            }

            // Generate a new log file name, incremented to new name if existing files are over max size.
            string newfile = "EditorNetClient";
            // Stops as soon as a stream is opened; a slot that throws (e.g. locked by another
            // process) moves on to the next number, and if all 64 fail the manager runs with no
            // log file.
            for (int startnum = 1; _logStream == null && startnum <= 64; startnum++)
            {
                try
                {
                    //  Generate the logging file name.
                    string logfile = System.IO.Path.Combine(logPath, newfile + startnum.ToString(CultureInfo.InvariantCulture));
                    string logextfile = logfile + ".log";

                    // If the log file already exists, rename/delete before opening for append.
                    if (File.Exists(logextfile))
                    {
                        FileInfo finfo = new FileInfo(logextfile);

                        // Files at or under the limit are appended to, so a file may grow past
                        // LogSizeMax during one session; the limit is only checked when opening.
                        if (finfo != null && finfo.Length > LogSizeMax)
                        {
                            string oldLog = logfile + ".old.log";
                            if (File.Exists(oldLog))
                            {
                                File.Replace(logextfile, oldLog, null);
                            }
                            else
                            {
                                File.Move(logextfile, oldLog);
                            }
                        }
                    }
                    // don't overwrite, append
                    _logStream = System.IO.File.AppendText(logextfile);
                }
                catch (Exception)
                {
                    // continue
                }
            }
        }

        /// <summary>
        /// Returns false on timeout or cancellation rather than throwing; OnServerStarted tells the
        /// two apart by the token.
        /// </summary>
        internal bool WaitForConnection(CancellationToken ct)
        {
            return _mainRpcClient.WaitForConnection(StartupTimeout, ct);
        }

        private void ThrowEditorException(string msg)
        {
            Log.Error(msg);
            throw new EditorException(msg);
        }

        public void ActivateLicense(int licenseID, string password, string notation = "")
        {
            Call(new RpcRequest("ActivateLicense", new object[] {licenseID, password, notation}));
        }

        public void SetNetworkLicenseDir(string dirUNC)
        {
            Call(new RpcRequest("SetNetworkLicenseDir", new object[] { dirUNC }));
        }


        /// <summary>
        /// Executes a named command.
        /// Throws an exception if the command failed for any reason.
        /// 
        /// Command names and respective arguments are exposed via the API. Command names are camelCase.
        /// Internal command names and parameters are captured via method name and args, such as
        /// ExecuteCommand("top",10).
        /// </summary>
        public void ExecuteCommand(string commandName, params object[] args)
        {
            // ComposeRequest_ExecuteCommand builds the request shared with Editor, so the manager
            // and editors send commands in the same format.
            Call(Editor.ComposeRequest_ExecuteCommand(commandName, args));
        }

        /// <summary>
        /// Executes a named command.
        /// Throws an exception if the command failed for any reason.
        /// 
        /// Command names and respective arguments are exposed via the API. Command names are camelCase.
        /// Internal command names and parameters are captured via method name and args, such as
        /// ExecuteCommand("top",10).
        /// </summary>
        public async Task ExecuteCommandAsync(string commandName, params object[] args)
        {
            await CallAsync(Editor.ComposeRequest_ExecuteCommand(commandName, args)).ConfigureAwait(true);
        }

        /// <summary>
        /// While the server is not operational, the standalone license-info utility is tried first
        /// so status can be read without starting the server; if it is missing, times out or
        /// returns unparsable output, the RPC path below starts the server.
        /// </summary>
        public LicenseStatusInfo GetLicenseStatus()
        {
            LicenseStatusInfo info = null;
            string licenseJson;

            if (_serverManager == null || ServerState.ServerOperational != _serverManager.EditorServerState)
            {
                using (Process licenseQueryProcess = GetLicenseStatusProcess())
                {
                    if (licenseQueryProcess != null)
                    {
                        licenseJson = "";
                        // On timeout the task keeps running in the background while the using
                        // block disposes the process, and info may still be assigned late.
                        if (!Task.Run(() =>
                        {
                            licenseQueryProcess.Start();
                            licenseJson = licenseQueryProcess.StandardOutput.ReadToEnd();
                            try
                            {
                                // A parse failure leaves info null so the RPC fallback is used
                                // instead.
                                info = new LicenseStatusInfo(licenseJson);
                            }
                            catch (EditorException)
                            {
                                //skip
                            }
                            licenseQueryProcess.WaitForExit();
                        }).Wait(RequestTimeout))
                        {
                            Log.Error("LicenseInfo utility timed out");
                        }
                        else
                        {
                            if (info == null)
                            {
                                Log.Error("LicenseInfo response error: " + licenseJson);
                            }
                            else
                            {
                                Log.Verbose("LicenseInfo: " + licenseJson);
                            }
                        }
                    }
                }
            }

            if (info == null)
            {
                RpcResponse resp = Call(new RpcRequest("GetLicenseStatus", new object[] { }));
                info = new LicenseStatusInfo(resp.GetResultString());
            }

            return info;
        }

        public async Task<LicenseStatusInfo> GetLicenseStatusAsync()
        {
            LicenseStatusInfo info = null;
            string licenseJson;
            // Same flow as GetLicenseStatus but with no timeout on the utility; a hung utility
            // blocks this call.
            if (_serverManager == null || ServerState.ServerOperational != _serverManager.EditorServerState)
            {
                using (Process licenseQueryProcess = GetLicenseStatusProcess())
                {
                    if (licenseQueryProcess != null)
                    {
                        licenseJson = "";
                        await Task.Run(() =>
                        {
                            licenseQueryProcess.Start();
                            licenseJson = licenseQueryProcess.StandardOutput.ReadToEnd();
                            try
                            {
                                info = new LicenseStatusInfo(licenseJson);
                            }
                            catch (EditorException)
                            {
                                //skip
                            }
                            licenseQueryProcess.WaitForExit();
                        }).ConfigureAwait(true);

                        if (info == null)
                        {
                            Log.Error("LicenseInfo utility failed, response JSON: " + licenseJson);
                        }
                        else
                        {
                            Log.Verbose("LicenseInfo: " + licenseJson);
                        }
                    }
                }
            }

            if (info == null)
            {
                RpcResponse resp = await CallAsync(new RpcRequest("GetLicenseStatus", new object[] { })).ConfigureAwait(true);
                info = new LicenseStatusInfo(resp.GetResultString());
            }

            return info;
        }

        /// <summary>
        /// Probes three utility file names in the editor's bin folder in order and returns the
        /// first found, or null; the caller owns and disposes the returned process.
        /// </summary>
        private Process GetLicenseStatusProcess()
        {
            Process process = null;
            string editorAppPath = EditorAppPath;
            if (!string.IsNullOrEmpty(editorAppPath))
            {
                string licenseInfoPath = Path.GetDirectoryName(editorAppPath) + "\\bin\\AutoSceneDrawNETLicenseInfo.exe";
                string licenseInfoPathOld =  Path.GetDirectoryName(editorAppPath) + "\\bin\\DiagramEditorLicenseInfo.exe";
                string licenseInfoPathOldOld = Path.GetDirectoryName(editorAppPath) + "\\bin\\ESDrawEditorLicenseInfo.exe";
                if (File.Exists(licenseInfoPath))
                {
                    Log.Info("Will run LicenseInfo utility: " + licenseInfoPath);
                    process = new Process();
                    process.StartInfo.FileName = licenseInfoPath;
                    process.StartInfo.Arguments = "";
                    // Output redirection needs UseShellExecute false; stdout carries the license
                    // JSON.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                }
                else if (File.Exists(licenseInfoPathOld))
                {
                    Log.Info("Will run LicenseInfo utility: " + licenseInfoPathOld);
                    process = new Process();
                    process.StartInfo.FileName = licenseInfoPathOld;
                    process.StartInfo.Arguments = "";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                }
                else if (File.Exists(licenseInfoPathOldOld))
                {
                    Log.Info("Will run LicenseInfo utility: " + licenseInfoPathOldOld);
                    process = new Process();
                    process.StartInfo.FileName = licenseInfoPathOldOld;
                    process.StartInfo.Arguments = "";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                }
                else
                {
                    Log.Error("LicenseInfo utility not found: " + licenseInfoPath);
                }
            }
            return process;
        }

        /// <summary>
        /// this method must be called first by the api client.
        /// </summary>
        /// <param name="blockUntilConnected">if true, returns from this method after a connection to
        /// the editor server is fully negotiated. If false, the server's startup, if needed, continues as
        /// a background task, and the method call returns immediately. (API behavior between .NET and non-.NET
        /// environment is distinct here: .NET caller may call NewEditor() anytime after the constructor
        /// returns, Non-.NET caller must await initialization completion after construction.)</param>
        /// <param name="startDelayMs">specify a delay in milliseconds after the editor server's
        /// administration pipe is started. If blockUntilConnected is true, this setting should have no
        /// appreciable effect on this method. This is provided in case you have slow-initializing log sinks
        /// or otherwise must delay start of the editor instance(s).</param>
        public void Initialize(bool blockUntilConnected = false, int startDelayMs = 0)
        {
            // The delay is stored before any start so ServerManager applies it when launching the
            // process.
            ServerStartConfig.ProcessStartDelayMs = startDelayMs;
            // When the editor cannot be started by this manager, waiting for the connection is
            // forced even if blocking was not asked for.
            if (blockUntilConnected || !ServerStartConfig.EditorIsStartable)
            {
                EnsureServerOperational();
            }
            else
            {
                EnsureServerInit();
            }
        }

        /// <summary>
        /// This method must be called first by the API client.
        /// Returns when the separate process providing the editor service starts
        /// </summary>
        /// <param name="startDelayMs">specify a delay in milliseconds after the editor server's
        /// administration pipe is started. This is provided in case you have slow-initializing log sinks
        /// or otherwise must delay start of the editor instance(s).</param>
        public async Task InitializeAsync(int startDelayMs = 0)
        {
            ServerStartConfig.ProcessStartDelayMs = startDelayMs;
            // A startable editor is awaited asynchronously; otherwise the synchronous path is
            // used.
            if (ServerStartConfig.EditorIsStartable)
            {
                await EnsureServerOperationalAsync().ConfigureAwait(true);
            }
            else
            {
                EnsureServerOperational();
            }
        }

        /// <summary>
        /// Can be called before the server is connected: the editor is then queued and registered
        /// by OnServerStarted; afterwards NewEditor is sent at once. EnsureServerInit starts the
        /// server if Initialize was not called.
        /// </summary>
        public Editor NewEditor(object options = null, Action<bool> progressCallback = null)
        {
            EnsureServerInit();

            Editor newEditor = null;

            using (_editorsWaitingMutex.LockAsync().Result)
            {
                Log.Info("Creating new Editor");
                // Ids start at 1 and increase only under the mutex, so they are unique per
                // manager.
                newEditor = new Editor(this, _NextEditorId++, Log.Writer);
                newEditor.Initialize();
                newEditor.StartupOptions = options;
                if (progressCallback != null)
                {
                    newEditor.ProgressCallback = progressCallback;
                }
                // Relies on ServerState ordering, with every state before Operational meaning not
                // yet ready.
                if (_serverManager.EditorServerState < ServerState.ServerOperational)
                {
                    _editorsWaiting.Add(newEditor);
                }
                else
                {
                    // Reached only in Operational or a later state; VerifyServerOperational is
                    // called before the direct NewEditor RPC.
                    _serverManager.VerifyServerOperational();
                    _mainRpcClient.Call(new RpcRequest("NewEditor", new object[]
                        { newEditor.CommunicationToken }));
                }
            }

            return newEditor;
        }

        /// <summary>
        /// The server returns its license window handle as text; it is parsed and made modal over
        /// the owner window before the window is opened.
        /// </summary>
        private void LicenseWindowSetup(IntPtr ownerWindowHandle)
        {
            RpcResponse prepResponse = Call(new RpcRequest("PrepareLicenseWindow", new object[] { }));
            _modalHelper.SetTargetWindowHandle(ModalWindowHelper.ParseWindowHandle(prepResponse.result.ToString()));
            _modalHelper.ModalBegin(ownerWindowHandle);
        }
 
        /// <summary>
        /// Ends the modal state first, then asks the server to destroy the window only while the
        /// pipe is connected; a destroy failure is logged and not rethrown, so teardown never masks
        /// the original error.
        /// </summary>
        private void LicenseWindowTeardown()
        {
            if (_modalHelper.IsModal)
            {
                _modalHelper.ModalEnd();
            }
            if (_mainRpcClient.IsConnected)
            {
                try
                {
                    Call(new RpcRequest("DestroyLicenseWindow", new object[] { }));
                }
                catch (EditorException ex)
                {
                    Log.Error("DestroyLicenseWindow failed: " + ex.Message);
                }
            }
        }
        
        // Returns when the license UI window is closed.
        public async Task OpenLicenseWindowAsync(IntPtr ownerWindowHandle)
        {
            LicenseWindowSetup(ownerWindowHandle);

            try
            {
                // Lifetime -1 is passed because the call lasts until the user closes the window.
                await CallAsync(new RpcRequest("OpenLicenseWindow", new object[] { }), -1)
                    .ConfigureAwait(true);
            }
            catch (EditorException)
            {
                LicenseWindowTeardown();
                throw;
            }

            LicenseWindowTeardown();
        }

        // Returns immediately; onClose is called when the user closes the license window.
        public void OpenLicenseWindowModeless(IntPtr ownerWindowHandle, Action onClose, Action<EditorException> onError)
        {
            try
            {
                LicenseWindowSetup(ownerWindowHandle);
            }
            catch(EditorException ex)
            {
                onError?.Invoke(ex);
                return;
            }

            // The callback overload returns at once; teardown runs in either callback before the
            // host is notified, and also here if sending the request throws.
            try
            {
                _mainRpcClient.Call(new RpcRequest("OpenLicenseWindow", new object[] { }),
                (RpcResponse r) =>
                    {
                        LicenseWindowTeardown();
                        onClose?.Invoke();
                    },
                    (EditorException e) =>
                    {
                        LicenseWindowTeardown();
                        onError?.Invoke(e);
                    });
            }
            catch(EditorException ex)
            {
                LicenseWindowTeardown();
                onError?.Invoke(ex);
            }
        }

        public void SetTemplateLocation(string templateLocation = null)
        {
            Call(new RpcRequest("SetTemplateLocation", new object[] { templateLocation }));
        }

        public void EnableCustomTemplates(bool enableTemplateManagement = false, string templateLocation = null, 
            bool successWhenLocationUnavailable = false)
        {
            ApiRequire(nameof(EnableCustomTemplates), EditorApiVersion.EnableCustomTemplates);
            Call(new RpcRequest("EnableCustomTemplates", new object[]
            { enableTemplateManagement, templateLocation, successWhenLocationUnavailable }));
        }
        public void DisableCustomTemplates()
        {
            ApiRequire(nameof(DisableCustomTemplates), EditorApiVersion.DisableCustomTemplates);
            Call(new RpcRequest("DisableCustomTemplates", new object[]
            { }));
        }

        /// <summary>
        /// Goes through Call, so it starts the server if it is not running.
        /// </summary>
        public void CloseLicenseWindow()
        {
            Call(new RpcRequest("CloseLicenseWindow", new object[] { }));
        }

    }

}
