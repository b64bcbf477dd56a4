using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The end-to-end tests start editor-server stand-ins and share the registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// Registers the editor-server stand-in (stubs/EditorServer) in the checkout's own Mono
    /// registry folder and makes managers that use it.
    /// </summary>
    internal static class StandIn
    {
        internal static readonly string RepoRoot = FindRepoRoot();
        internal static readonly string ServerExe = Path.Combine(RepoRoot, "stubs", "EditorServer", "bin", "DiagramEditorStandIn.exe");

        static StandIn()
        {
            // Read by Mono on the first registry access, and handed on to the stand-ins.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RepoRoot, ".registry"));
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "DiagrammingAPI.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Leaves one registered server (none where apis is null).
        /// </summary>
        internal static void Register(string apis = "2,3,4", string serverPath = null)
        {
            // The stand-ins of the test before end when their pipes close, a moment after Dispose.
            WaitFor(() => Running().Count == 0);
            Registry.ClassesRoot.DeleteSubKeyTree("DiagrammingApiServer", false);
            if (apis == null)
                return;
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"DiagrammingApiServer\1.0.0.0"))
            {
                key.SetValue("API", apis);
                key.SetValue("Server", serverPath ?? ServerExe);
            }
        }

        /// <summary>
        /// A path in the tests' temporary folder where no file is.
        /// </summary>
        internal static string TempPath(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "DiagrammingAPI.Tests");
            Directory.CreateDirectory(dir);
            File.Delete(Path.Combine(dir, name));
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// A manager of the registered stand-in whose log entries are collected in log.
        /// </summary>
        internal static EditorManager Manager(List<LogItem> log = null, string apis = "2,3,4")
        {
            Register(apis);
            return new EditorManager(TempPath("manager.log"), (LogItem item) => { if (log != null) lock (log) log.Add(item); });
        }

        /// <summary>
        /// Process ids of running stand-ins started with a pipe root.
        /// </summary>
        internal static List<int> Running()
        {
            var pids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    if (Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal) &&
                        args.Any(a => a.EndsWith("DiagramEditorStandIn.exe", StringComparison.Ordinal)) &&
                        args.Any(a => a.StartsWith("--IPC=", StringComparison.Ordinal)))
                        pids.Add(int.Parse(Path.GetFileName(dir)));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
                {
                }
            }
            return pids;
        }

        /// <summary>
        /// Kills the running stand-ins, as a crash of the editor program would end them.
        /// </summary>
        internal static void Kill()
        {
            foreach (int pid in Running())
                System.Diagnostics.Process.GetProcessById(pid).Kill();
        }

        internal static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        internal const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"><circle cx=\"5\" cy=\"5\" r=\"4\" /></svg>";
    }
}
