using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace DiagrammingAPI
{
    /// <summary>
    /// Define how to start AutoSceneDrawNET, whether from registry or as an NPM DEV session.
    /// All JsonProperties must be set as public R/W.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ServerStartProfile
    {
      
      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="serverPath"></param>
      /// <param name="projectPath"></param>
      /// <param name="arguments"></param>
      public ServerStartProfile(string serverPath, string projectPath = "", string arguments = "")
      {
        ServerPath = serverPath;
        ProjectPath = projectPath;
        OtherArguments = arguments;
      }

      /// <summary> True if using NPM DEV session (which has no serverPath).</summary>
      public bool DevMode { get { return string.IsNullOrEmpty(ServerPath); } }

      /// <summary>
      /// An exe path that exists is required for a release start; DevMode ignores it.
      /// </summary>
      bool EditorExeExists { get { return (!string.IsNullOrEmpty(ServerPath)) && File.Exists(ServerPath); } }
      /// <summary>
      /// True if can start either the release AutoSceneDrawNET.exe or the NPM AutoSceneDrawNETNode project.
      /// </summary>
      public bool EditorIsStartable { get { return DevMode ? ProjectPathExists : EditorExeExists; } }

      bool ProjectPathExists { get { return !string.IsNullOrEmpty(ProjectPath) && Directory.Exists(ProjectPath); } }

      /// <summary>An error message explaining in what way the server profile is incorrect.</summary>
      public string FailureMessage { get; private set; }


      /// <summary>
      /// Path to the server (AutoSceneDraw.exe) application.
      /// </summary>
      [JsonProperty]
      public string ServerPath { get; set; }

      /// <summary>
      /// Path to the NPM project.
      /// </summary>
      [JsonProperty]
      public string ProjectPath { get; set; }

      /// <summary>
      /// Additional CLI arguments for the server.
      /// </summary>
      [JsonProperty]
      public string OtherArguments { get; set; }

      /// <summary>
      /// Milliseconds to sleep after the server process is started.
      /// </summary>
      public int ProcessStartDelayMs {get;set;}

      ProcessStartInfo GetNpmProcessStartInfo(string strArguments)
      {
        // Look for a few known valid locations of npm.cmd
        string npmPath = Utility.GetFullPathFromWindows("npm.cmd");

        // npm project must be qualified with a full path, environment errors if relative paths are used
        string workingDirectory = Path.GetFullPath(ProjectPath);

        // npm start wants a '--' before args
        return new ProcessStartInfo(npmPath)
        {
          Arguments = "start -- " + strArguments,
          CreateNoWindow = true,
          WorkingDirectory = workingDirectory,
        };
      }
      ProcessStartInfo GetReleaseProcessStartInfo(string strArguments)
      {
        return new ProcessStartInfo(ServerPath)
        {
          Arguments = strArguments,
          WorkingDirectory = Path.GetDirectoryName(ServerPath),
        };
      }

      /// <summary>Start the server by composing necessary parameters and CLI arguments.</summary>
      /// <param name="ApiVersion">Requested integer API version.</param>
      /// <param name="ipcResourceName">Shared memory resourse name.</param>
      /// <param name="onServerExit">Callback function to invoke if server exits.</param>
      /// <param name="Log">The LogContext, allowing node process results to be logged.</param>
      /// <returns>A Process instance, and a state resulting from the process start.</returns>
      internal Tuple<Process, ServerState> StartServer(int ApiVersion, string ipcResourceName, Action<int> onServerExit, LogContext Log)
      {
        // embed quotes
        string strArguments = "\"--API=" + ApiVersion.ToString(CultureInfo.InvariantCulture) + "\"" +
                              " \"--IPC=" + ipcResourceName + "\"";

        // append any user-specified arguments
        if (!string.IsNullOrEmpty(OtherArguments))
          strArguments += " " + OtherArguments;

        ProcessStartInfo psi;
        // If DevMode is set but the project path is missing, execution falls through to the exe
        // check. An empty ServerPath then ends in ServerNotInstalled.
        if (DevMode && ProjectPathExists)
          psi = GetNpmProcessStartInfo(strArguments);
        else if (EditorExeExists)
          psi = GetReleaseProcessStartInfo(strArguments);
        else
        {
          // FailureMessage is only ever set here, and ServerManager then reports it in place of
          // its own state text.
          FailureMessage = string.IsNullOrEmpty(ServerPath) ?
             ServerManager.EditorServerProductName + " is not installed" : ServerManager.EditorServerProductName + " does not exist at path: " + ServerPath;
          return new Tuple<Process, ServerState>(null, ServerState.ServerNotInstalled);
        }

        Log.Info("Starting " + psi.FileName + (string.IsNullOrEmpty(psi.WorkingDirectory) ? "" : (" in " + psi.WorkingDirectory)));
        Log.Info("Arguments: " + strArguments);
        // EnableRaisingEvents must be true, or the Exited handler below is never raised.
        var serverProcess = new Process() { EnableRaisingEvents = true, StartInfo = psi};

        // listener for if/when the process exits
        serverProcess.Exited += (sender, e) => 
        {
          // report the exit code of the process itself.
          onServerExit.Invoke(serverProcess.ExitCode);
        };

        try
        {
          // Process start-up errors, such as a missing file or access denied, become
          // ServerUnstartable rather than propagating.
          serverProcess.Start();
        }
        catch (Exception e)
        {
          Log.Error("Failed to start " + psi.FileName + ". " + e.Message);

          serverProcess.Dispose();
          return new Tuple<Process, ServerState>(null, ServerState.ServerUnstartable);
        }
        return new Tuple<Process, ServerState>(serverProcess, ServerState.ServerStarting);
      }

      public override string ToString()
      {
        // Only the [JsonProperty] members are written, because the class opts in: the paths and
        // the arguments.
        return JsonConvert.SerializeObject(this);
      }
    }
}
