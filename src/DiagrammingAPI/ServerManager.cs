using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace DiagrammingAPI
{
    /// <summary>
    /// Manages the Node and Electron AutoSceneDraw process and its lifecycle.
    /// </summary>
    public class ServerManager
    {
        /// <summary>The current state of the AutoSceneDrawNET node process.</summary>
        internal ServerState EditorServerState
        {
            // Reads and writes go through one lock, so the init task, the exit callback and caller
            // threads all see the latest state.
            get
            {
                lock (_editorServerStateLock)
                {
                    return _editorServerState;
                }
            }
            set
            {
                lock (_editorServerStateLock)
                {
                    _editorServerState = value;
                }
            }
        }

        /// <summary>A user-friendly product version name.</summary>
        public static string EditorServerProductName
        {
            get { return "AutoScene Draw NET"; }
      }

        /// <summary>True if the server is initializing.</summary>
        public bool IsServerInitTaskRunning
        {
            get
            {
                return (_initializeServerTask != null &&
                  !_initializeServerTask.IsCanceled &&
                  !_initializeServerTask.IsCompleted &&
                  !_initializeServerTask.IsFaulted);
            }
        }

    /// <summary>
    /// Pairs the state a server exit moves to with a log message; {ServerName} and {API} are
    /// replaced when the message is used.
    /// </summary>
    private class ServerExit
    {
      public ServerState State {get; private set; }
      public string Message {get; private set; }
      public ServerExit(ServerState state, string msg)
      {
        State = state;
        Message = msg;
      }
    }

    ServerState _editorServerState = ServerState.ServerUnstarted;
    object _editorServerStateLock = new object();

    /// <summary>
    /// Keyed by exit code. Codes above licensingErrorBase that have no entry of their own are
    /// folded into the licensingErrorBase entry by SetServerExitState.
    /// </summary>
    readonly Dictionary<ServerExitCode /*exit code*/, ServerExit> ServerExitMap = new Dictionary<ServerExitCode, ServerExit>()
    {
      { ServerExitCode.normal, new ServerExit(ServerState.ServerTerminated, "{ServerName} normal exit") },
      { ServerExitCode.forceQuit, new ServerExit(ServerState.ServerTerminated, "{ServerName} terminated") },
      { ServerExitCode.apiVersionUnsupported, new ServerExit(ServerState.ServerIncompatible, "{ServerName} does not support API version {API}") },
      { ServerExitCode.apiInitFailed, new ServerExit(ServerState.ServerUnstartable, "{ServerName} failed to initialize API version {API}") },
      { ServerExitCode.invalidCommandLineArguments, new ServerExit(ServerState.ServerUnstartable, "{ServerName} command line argument error") },
      { ServerExitCode.exception, new ServerExit(ServerState.ServerTerminated, "{ServerName} terminated due to exception") },
      { ServerExitCode.licensingErrorBase, new ServerExit(ServerState.ServerTerminated, "{ServerName} terminated due to license error") },
    };

    readonly Dictionary<ServerState, string> ServerStateMap = new Dictionary<ServerState, string>()
    {
      { ServerState.ServerStateUnknown, "{ServerName} state is unknown" },
      { ServerState.ServerUnstarted, "{ServerName} is unstarted" },
      { ServerState.ServerStarting, "{ServerName} is starting" },
      { ServerState.ServerConnected, "{ServerName} is connected" },
      { ServerState.ServerOperational, "{ServerName} is operational" },
      { ServerState.ServerNotInstalled, "{ServerName} is not installed" },
      { ServerState.ServerUnstartable, "{ServerName} is not startable" },
      { ServerState.ServerNoConnection, "{ServerName} failed to connect" },
      { ServerState.ServerIncompatible, "{ServerName} does not support API version {API}" },
      { ServerState.ServerTerminated, "{ServerName} has terminated" },
    };

    EditorManager _editorManager;
    Process _serverProcess;
    string _serverCommunicationToken = "";
    LogContext Log;

    Task _initializeServerTask;


        /// <summary>Constructs a new ServerManager.</summary>
        /// <param name="mgr">The EditorManager that holds this server manager instance.</param>
        /// <param name="serverCommunicationToken">Unique communication token used by client and server.</param>
        /// <param name="logContext">The log item context for this logger.</param>
        public ServerManager(EditorManager mgr, string serverCommunicationToken, LogContext logContext)
      {
        _editorManager = mgr;
        _serverCommunicationToken = serverCommunicationToken;
        Log = logContext;
      }

        public void EnsureServerInit()
      {
        // The comparisons here depend on the enum order: states below ServerOperational are still
        // in progress, and states above it are failures.
        if (EditorServerState < ServerState.ServerOperational)
        {
          // Only an unstarted server gets started, and StartEditorServer itself never creates a
          // second init task.
          if (EditorServerState == ServerState.ServerUnstarted)
            StartEditorServer();

          // While the init task runs, the state may still be ServerStarting, so verifying then
          // would throw before a connection had a chance to happen.
          if (!IsServerInitTaskRunning)
          {
            VerifyServerOperational();
          }
        }
      }

        public void EnsureServerOperational()
      {
        if (EditorServerState < ServerState.ServerOperational)
        {
          EnsureServerInit();

          if (IsServerInitTaskRunning)
          {
            // block execution until task actually completes. stay blocked until we connect 
            // or fail to connect or halt execution if the connection attempt stalls
            try
            {
              // Waits at most StartupTimeout. A stall becomes ServerNoConnection, and the call
              // after this block then throws.
              if (!_initializeServerTask.Wait(EditorManager.StartupTimeout))
                EditorServerState = ServerState.ServerNoConnection;
            }
            catch (ObjectDisposedException e)
            {
              Log.Error(EditorServerProductName + " startup failed: " + e.Message);
              EditorServerState = ServerState.ServerNoConnection;
            }
            catch (AggregateException e)
            {
              // Faults from the init task come wrapped in an AggregateException, so each inner
              // error is logged before the state is set.
              foreach (var e2 in e.Flatten().InnerExceptions)
              {
                Log.Error(EditorServerProductName + " startup failed: " + e2.Message);
              }
              EditorServerState = ServerState.ServerNoConnection;
            }
          }
        }
        // Runs on every path, so this method either returns with the server operational or throws.
        VerifyServerOperational();
      }

        public async Task EnsureServerOperationalAsync()
      {
        if (EditorServerState < ServerState.ServerOperational)
        {
          if (EditorServerState == ServerState.ServerUnstarted)
            StartEditorServer();

          if (IsServerInitTaskRunning)
          {
            // ConfigureAwait(true) resumes on the caller's context after the await. Faults from
            // the init task are rethrown here, not logged.
            await _initializeServerTask.ConfigureAwait(true);
          }
        }
        VerifyServerOperational();
      }

      string GetServerStateDescription()
      {
        string msg;
        if (!ServerStateMap.TryGetValue(EditorServerState, out msg))
          ServerStateMap.TryGetValue(ServerState.ServerStateUnknown, out msg);
        // InvariantCulture keeps the API number free of locale formatting in the message.
        string strApiNum = _editorManager.ApiVersionNegotiated.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return msg.Replace("{ServerName}", EditorServerProductName).Replace("{API}", strApiNum);
      }

        internal void StartEditorServer()
      {
        // A second call while a task exists, whether running or finished, does nothing, so at most
        // one process is ever launched per ServerManager.
        if (_initializeServerTask != null)
          return;

        Log.Info(EditorServerProductName + " init task is starting");
        // The state is only set to ServerStarting, by StartServer, after the process has launched.
        EditorServerState = ServerState.ServerUnstarted;
        _initializeServerTask = Task.Run(() => {
          if (_editorManager.ServerStartConfig.ProcessStartDelayMs > 0)
            Thread.Sleep(_editorManager.ServerStartConfig.ProcessStartDelayMs);
          // start the process
          var connectionWaitCancel = new CancellationTokenSource();
          var startResult = _editorManager.ServerStartConfig.StartServer(_editorManager.ApiVersionNegotiated, _serverCommunicationToken, (exitCode) => {
              // The state is captured before SetServerExitState overwrites it. That lets the code
              // tell an exit during start-up, which must cancel the connection wait, from a later
              // exit.
              ServerState state = EditorServerState;
              SetServerExitState((ServerExitCode)exitCode);
              // if this function gets invoked, the process has exited
              if (ServerState.ServerStarting == state)
                if (connectionWaitCancel != null)
                  if (connectionWaitCancel.Token.CanBeCanceled)
                    connectionWaitCancel.Cancel();
              // The callback runs on the process's Exited event, on another thread or inside the
              // init task's HasExited check. It releases the process only while it is stored; the
              // init task releases the one it has taken.
              Interlocked.Exchange(ref _serverProcess, null)?.Dispose();
            }, Log);
          // The state is set first, so the exit state of a callback that runs at once stays.
          EditorServerState = startResult.Item2;
          _serverProcess = startResult.Item1;

          // process did not start
          if (_serverProcess == null)
            return;

          Log.Info(EditorServerProductName + " process is starting");
          // Short pause so a process that quits straight away has already exited when HasExited is
          // checked below.
          Thread.Sleep(500);
          // The process is taken while it is checked, so an exit callback meanwhile does not
          // release it. An exit before was handled, and the process released, by the callback.
          Process process = Interlocked.Exchange(ref _serverProcess, null);
          if (process == null)
            return;

          // Refresh drops cached process information so that HasExited and ExitCode reflect the
          // current state.
          process.Refresh();
          // check that it's running, to prevent the case when the process quits on its own
          // e.g. running in Electron as admin will quit immediately
          if (process.HasExited)
          {
              SetServerExitState((ServerExitCode)process.ExitCode);
              process.Dispose();
              return;
          }
          _serverProcess = process;

          // wait for NET layer to connect
          _editorManager.OnServerStarted(EditorServerProductName, connectionWaitCancel);

        }); // _initializeServerTask Task

        TaskScheduler ts = null;
        try
        {
          // Throws InvalidOperationException when the current thread has no synchronization
          // context, for example on a thread-pool thread. In that case the completion log is
          // skipped.
          ts = TaskScheduler.FromCurrentSynchronizationContext();
        }
        catch (System.InvalidOperationException)
        {
          Log.Info("TaskScheduler is not available in this environment");
        }
        if (ts != null)
        {
          try
          {
            _initializeServerTask.ContinueWith(t => {
              // report task status
              Log.Info(EditorServerProductName + " init task is complete");
              if (t.IsFaulted)
                Log.Error(t.Exception.InnerException.Message);
            }, ts);
          }
          catch (System.ObjectDisposedException)
          {
          }
        }
      }

      /// <summary>
      /// Process the exit code of the server, setting its state to reflect the reason it exited.
      /// </summary>
      /// <param name="exitCode"></param>
      void SetServerExitState(ServerExitCode exitCode)
      {
        ServerExitCode code = exitCode;
        // An unmapped code above licensingErrorBase is treated as a licensing error. Lower codes
        // that are not mapped fall through to the generic message at the end.
        if (!ServerExitMap.TryGetValue(exitCode, out ServerExit exit) && exitCode > ServerExitCode.licensingErrorBase)
          code = ServerExitCode.licensingErrorBase;

        if (ServerExitMap.TryGetValue(code, out exit))
        {
          string message = exit.Message.Replace("{ServerName}", EditorServerProductName).Replace("{API}", _editorManager.ApiVersionNegotiated.ToString(System.Globalization.CultureInfo.InvariantCulture));

          // Only a normal exit is logged at Info level; every other mapped code is logged as an
          // error.
          if (exitCode == ServerExitCode.normal)
            Log.Info(message);
          else
            Log.Error(message);
          EditorServerState = exit.State;
          return;
        }
        // handle exitMap gaps for unmapped exitCodes
        Log.Error(EditorServerProductName + " terminated with exit code " + ((int)exitCode).ToString(CultureInfo.InvariantCulture));
        EditorServerState = ServerState.ServerTerminated;
      }


      
      private void ThrowEditorException(string msg, Exception eInner = null)
      {
          Log.Error(msg + (eInner == null ? "" : " " + eInner.Message));
          throw new EditorException(msg, eInner);
      }

      private void ThrowEditorNotInstalledException(string msg, Exception eInner = null)
      {
          Log.Error(msg + (eInner == null ? "" : " " + eInner.Message));
          throw new EditorNotInstalledException(msg, eInner);
      }

    /// <summary>
    /// Verify the server is ready to accept API commands. Throws if not.
    /// </summary>
          internal void VerifyServerOperational()
      {
        VerifyServerHealth();

        // verify the server is in an operational state
        if (ServerState.ServerOperational != EditorServerState)
        {
              // The profile's FailureMessage, set when the server could not be found, takes
              // priority over the generic state text.
              ThrowEditorException(_editorManager.ServerStartConfig.FailureMessage ?? (EditorServerProductName + " is not operational. State is " + EditorServerState.ToString()));
        }
      }

    /// <summary>
    /// Only verify the server launched successfully. Throws if not.
    /// </summary>
          internal void VerifyServerHealth()
      {
        switch (EditorServerState)
        {
          case ServerState.ServerNotInstalled:
          case ServerState.ServerUnstartable:
          case ServerState.ServerIncompatible:
                                // These three states are reported as not-installed, so callers can
                                // tell a missing or unsuitable install apart from a runtime
                                // failure.
                                ThrowEditorNotInstalledException(GetServerStateDescription());
                break;

          case ServerState.ServerNoConnection:
          case ServerState.ServerTerminated:
                                ThrowEditorException(GetServerStateDescription());
                               break;
  
          // ServerStarting is allowed through, so waiting callers can call this while start-up is
          // still in progress.
          case ServerState.ServerStarting:       //don't throw here, wait for server ready    
          case ServerState.ServerOperational:    //all good
              break;
  
              default:
                  // States below ServerOperational that are not listed here, such as unstarted or
                  // connected, pass without throwing. Unknown states above it throw.
                  if (EditorServerState > ServerState.ServerOperational)
                      ThrowEditorException(_editorManager.ServerStartConfig.FailureMessage ?? GetServerStateDescription());
              break;
        }

      }
  }
}
