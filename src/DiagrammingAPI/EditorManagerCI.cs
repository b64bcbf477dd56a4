using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DiagrammingAPI
{
    /// <summary>
    /// COM-visible EditorManager class to manage editor instances
    /// </summary>
    [Guid("3722600A-870B-4A51-BBB5-237B9C38211E")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IEditorManagerEvents))]
    [ProgId("DiagrammingAPI.EditorManagerCI")]
    public class EditorManagerCI : IEditorManager, IDisposable
    {
        /// <summary>
        /// Static manager members are exposed as instance members because COM clients cannot call
        /// static members.
        /// </summary>
        public string AssemblyVersion { get { return EditorManager.AssemblyVersion; } }

        /// <summary>
        /// Returns the pathname for the most compatible AutoScene Draw NET EXE found on 
        /// this system on which the DiagrammingAPI may create an Editor object.
        /// An editor instance can only be created if this editor EXE is emplaced, as
        /// this API only provides access to an installed AutoScene Draw NET editor.
        /// (May be empty string if the desired editor version is not found.) 
        /// </summary>
        public string EditorAppPath { get { return EditorManager.EditorAppPath; } }

        /// <summary>
        /// Returns the version string of the currently-running AutoScene Draw NET editor process.
        /// </summary>
        public string EditorVersion { get { return _editorManager.EditorVersion; } }

        /// <summary>
        /// Returns true if any compatible editor exists on this system.
        /// </summary>
        public bool IsEditorInstalled { get { return EditorManager.IsEditorInstalled; } }

        /// <summary>
        /// Forwards to static properties, so setting the value here changes it for every manager in
        /// the process.
        /// </summary>
        public int RequestTimeout { get => EditorManager.RequestTimeout; set => EditorManager.RequestTimeout = value; }
        public int StartupTimeout { get => EditorManager.StartupTimeout; set => EditorManager.StartupTimeout = value; }

        /// <summary>
        /// If the editor server is running, this returns whether or not the editor program UI is enabled
        /// (for the next Editor object created). Setting this value when the editor server is running sets
        /// whether or not the editor program will have a UI (window), for the next Editor object created.
        /// Ignored and retains its value if the editor server is not running.
        /// </summary>
        public bool UIEnabled { get { return _editorManager.UIEnabled; } set { _editorManager.UIEnabled = value; } }

        /// <summary>
        /// ServerStartConfig JSON string, a list of named startup profiles (initially empty)
        /// These are server startup configuration profiles (not editor startup options.)
        /// 
        /// {
        ///		"editorVersion" : "8.0",     // desired editorVersion, versions older than the referencing client are ignored
        ///		"editorConfigPath" : "C:\\Program Files\\AutoScene Draw NET 8.0\\AutoSceneDrawNET 8.0.exe",  // path to the server .exe to start
        ///		"editorDataPath" : "",       //  optional: where to find startup data including configuration files (this field is under development)
        ///		"editorStartArgs" : [""],    //  optional: command line arguments to pass to the editor server at startup (this field is under development)
        ///		"rpcFlags" : "0"             //  optional: for internal development testing, server RPC API behavior flags
        /// }
        /// </summary>
        public string ServerStartConfig { get; set; }

        /// <summary>
        /// These forward to the inner manager, which exists only after Initialize; before that they
        /// throw NullReferenceException.
        /// </summary>
        public string EditorGisConfiguration { get { return _editorManager.EditorGisConfiguration; } set { _editorManager.EditorGisConfiguration = value; } }
        public string EditorStartupOptions { get { return _editorManager.EditorStartupOptions; } set { _editorManager.EditorStartupOptions = value; } }
        public string EditorStoreOptions { get { return _editorManager.EditorStoreOptions; } set { _editorManager.EditorStoreOptions = value; } }
        public string EditorUserSettings { get { return _editorManager.EditorUserSettings; } set { _editorManager.EditorUserSettings = value; } }

        /// <summary>
        /// Updates the licensing information for this machine/user, synchronously.
        /// </summary>
        /// <param name="licenseID">License ID number used to fetch the publisher update.</param>
        /// <param name="password">Eight-character Password or Code used to fetch the publisher update.</param>
        /// <param name="notation">Note or description of what this publisher update applied. Records in log.</param>
        public void ActivateLicense(int licenseID, string password, string notation)
        {
            _editorManager.ActivateLicense(licenseID, password, notation);
        }

        public void SetNetworkLicenseDir(string dirUNC)
        {
            _editorManager.SetNetworkLicenseDir(dirUNC);
        }

        /// <summary>
        /// Executes a named command.
        /// Throws an exception if the command failed for any reason.
        /// 
        /// Command names and respective arguments are exposed via the API. Command names are camelCase.
        /// Internal command names and parameters are captured via method name and args, such as
        /// ExecuteCommand("top",10).
        /// 
        /// args (input) string with JSON formatting, referencing an array of variables, with the first parameter
        /// being the command parameter. (The command execution parameters are shifted forward by one position compared
        /// to the remote-control rpc API syntax.)
        /// </summary>
        public void ExecuteCommand(string commandName, string args)
        {
            // args arrives as a JSON array string and is converted to the params list expected by
            // EditorManager.
            _editorManager.ExecuteCommand(commandName, Utility.JsonToList(args));
        }

        /// <summary>
        /// returns a license status info object, containing information about license status, 
        /// usage on the local system, and in a network scenario, additional license and
        /// machine usage information as well. A synchronous status check is made to the
        /// desired network share; stale information may be retrieved if the share is
        /// not available.
        /// </summary>
        public LicenseStatusInfo GetLicenseStatus()
        {
            return _editorManager.GetLicenseStatus();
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
        public void Initialize(string logFilename, LogEntryType logLevel, int logSizeMax, bool blockUntilConnected, int startDelayMs)
        {
            // Log entries are forwarded to the OnLogEvent COM event; with no subscriber they are
            // still written to the log file.
            _editorManager = new EditorManager(logFilename, (LogItem item) => { OnLogEvent?.Invoke(item); }, logLevel, logSizeMax);
            // When no profile string is set, the profile found by the EditorManager constructor is
            // kept.
            if (!string.IsNullOrEmpty(ServerStartConfig))
            {
                _editorManager.ServerStartConfig = JsonConvert.DeserializeObject<ServerStartProfile>(ServerStartConfig);
            }
            _editorManager.Initialize(blockUntilConnected, startDelayMs);
        }

        /// <summary>
        /// Returns an editor instance object, allowing limited access to the editor instance over RPC.
        /// 
        /// options (input) - Set of options to be used for this editor instance, JSON string, optional.
        /// Options will depend on the version of AutoScene Draw NET you are working with, in general
        /// options are content path(s) and configuration file path(s).
        /// 
        /// If the editor server is running and accepting requests, this call will block briefly and return quickly,
        /// and the speed of the call is mostly dependent on the desired project's size and complexity.
        /// 
        /// If the editor server is not yet running, this call will return immediately and an editor object is created
        /// but not usable until the editor server starts. Specify UIEnabled() to set the UI status for this editor
        /// according to server status. A server started config file and params may be considered before
        /// the first editor instance is created. To ensure a server startup, call Initialize().
        /// 
        /// This call will throw an exception if the editor manager object has not been initialized, or if the
        /// server is not available. Editor Startup Options are an optional json string of key :value pairs.
        /// </summary>
        public EditorCI NewEditor(string options)
        {
            EditorCI editor = new EditorCI();
            // The JSON options string is passed through unparsed as the editor's startup options
            // object.
            editor.Initialize(_editorManager.NewEditor(options));
            return editor;
        }
        
        [ComVisible(false)]
        public delegate void OnLicenseWindowClosedDel();
        [ComVisible(false)]
        public delegate void OnLicenseWindowErrorDel(string message);

        public event OnLicenseWindowClosedDel OnLicenseWindowClosed;
        public event OnLicenseWindowErrorDel OnLicenseWindowError;

        /// <summary>
        /// The handle arrives as a 32-bit int because that is what COM hosts pass; it is widened to
        /// IntPtr.
        /// </summary>
        public void OpenLicenseWindowModeless(int lOwnerWindowHandle)
        {
            IntPtr ownerWindowHandle = new IntPtr(lOwnerWindowHandle);
            // Events are suppressed once Dispose has begun, so a license window closing during
            // teardown does not call back into a host that is releasing this object.
            _editorManager.OpenLicenseWindowModeless(ownerWindowHandle, 
                () => { if (!_disposing) OnLicenseWindowClosed?.Invoke(); }, 
                (EditorException e) => { if (!_disposing) OnLicenseWindowError?.Invoke(e.Message); });
        }

        public void SetTemplateLocation(string templateLocation)
        {
            _editorManager.SetTemplateLocation(templateLocation);
        }

        public void EnableCustomTemplates(bool enableTemplateManagement, string templateLocation,
            bool successWhenLocationUnavailable)
        {
            _editorManager.EnableCustomTemplates(enableTemplateManagement, templateLocation, successWhenLocationUnavailable);
        }
        public void DisableCustomTemplates()
        {
            _editorManager.DisableCustomTemplates();
        }

#region IDisposable Support

        public event OnLogEventDel OnLogEvent;
        [ComVisible(false)]
        public delegate void OnLogEventDel(LogItem item);

        internal EditorManager _editorManager { get; private set; }

        private bool _disposing = false;
        private bool _disposed = false;
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Set before the manager is disposed so callbacks fired by that disposal see
                    // it and skip the COM events.
                    _disposing = true;
                    _editorManager?.Dispose();
                }

                _disposed = true;
            }
        }
        #endregion
    }
}
