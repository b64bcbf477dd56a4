// Stand-in for the diagram editor program (the editor server), which is not part of this project
// and cannot be had here. It serves the library's requests from what it was sent: no rendering,
// no licence server, no web lookup.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace DiagramEditorStandIn
{
    internal static class Program
    {
        // Exit codes the library reads (ServerExitCode).
        private const int ExitNormal = 0;
        private const int ExitApiVersionUnsupported = 3;
        private const int ExitInvalidCommandLineArguments = 5;

        internal static readonly int[] SupportedApis = { 2, 3, 4 };

        internal static string Version
        {
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; }
        }

        private static int Main(string[] args)
        {
            string ipcRoot = null;
            int api = 0;
            bool register = false;
            foreach (string arg in args)
            {
                if (arg == "--register")
                    register = true;
                else if (arg.StartsWith("--API=", StringComparison.Ordinal) && int.TryParse(arg.Substring(6), out int parsed))
                    api = parsed;
                else if (arg.StartsWith("--IPC=", StringComparison.Ordinal) && arg.Length > 6)
                    ipcRoot = arg.Substring(6);
                else
                {
                    Console.Error.WriteLine("Unknown argument: " + arg);
                    return ExitInvalidCommandLineArguments;
                }
            }
            if (register)
            {
                Register();
                return ExitNormal;
            }
            if (ipcRoot == null)
            {
                Console.Error.WriteLine("Missing --IPC=<pipe name root>");
                return ExitInvalidCommandLineArguments;
            }
            if (!SupportedApis.Contains(api))
            {
                Console.Error.WriteLine("Unsupported API version: " + api);
                return ExitApiVersionUnsupported;
            }

            // Serves the main pipe pair until the library closes it.
            var main = new Connection(ipcRoot, new MainService());
            main.Connect();
            main.Serve();
            return ExitNormal;
        }

        /// <summary>
        /// Registers this program as an installer would, under
        /// HKEY_CLASSES_ROOT\DiagrammingApiServer\&lt;version&gt;.
        /// </summary>
        private static void Register()
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"DiagrammingApiServer\" + Version))
            {
                key.SetValue("API", string.Join(",", SupportedApis));
                key.SetValue("Server", Assembly.GetExecutingAssembly().Location);
            }
            Console.WriteLine("Registered " + Version + ": " + Assembly.GetExecutingAssembly().Location);
        }
    }
}
