/*
 * Drives EditorManager, Editor and Utility end to end against the server program named by
 * StandIn.ServerExe, which each test registers under the DiagrammingApiServer registry key through
 * StandIn.Register. What is registered decides what EditorManager.EditorAppPath finds and which
 * API versions a manager can negotiate, so most tests call Register or StandIn.Manager first.
 * StandIn.Running finds server processes by their command lines, so a test can check that Dispose
 * ends them. The static ApiVersionFullFunction and the PATH variable are changed in places and put
 * back in finally blocks, because the tests run one at a time in one shared process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// Finding, starting and commanding the editor server, through the library against the
    /// registered stand-in.
    /// </summary>
    public class ManagerJobTests
    {
        [Fact]
        public void RegisteredEditorIsFoundAndItsApiNegotiated()
        {
            // Register(null) deletes every registration, so the path is empty and the editor
            // counts as not installed.
            StandIn.Register(null);
            Assert.Equal("", EditorManager.EditorAppPath);
            Assert.False(EditorManager.IsEditorInstalled);

            // The stand-in registers itself as an installer would.
            using (var register = Process.Start(new ProcessStartInfo("mono", "\"" + StandIn.ServerExe + "\" --register") { UseShellExecute = false }))
                register.WaitForExit();
            // The server's own --register run writes the registration, and the lookup then returns
            // the server's executable.
            Assert.Equal(StandIn.ServerExe, EditorManager.EditorAppPath);
            Assert.True(EditorManager.IsEditorInstalled);
            // An installation left without its "Server" value is passed over.
            using (var broken = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"DiagrammingApiServer\0.9"))
                broken.SetValue("API", "2,3,4");
            // A key with API values but no Server value does not change the path that is found.
            Assert.Equal(StandIn.ServerExe, EditorManager.EditorAppPath);

            // The registration is present, but its Server path names no file, and
            // IsEditorInstalled is expected to be false.
            StandIn.Register("2,3,4", "/nonexistent/editor.exe");
            Assert.False(EditorManager.IsEditorInstalled);

            // With APIs 2,3,4 listed, the negotiated version is 4. With only 2 listed, it falls to
            // 2.
            using (var manager = StandIn.Manager())
                Assert.Equal(4, manager.ApiVersionNegotiated);
            using (var manager = StandIn.Manager(apis: "2"))
            {
                Assert.Equal(2, manager.ApiVersionNegotiated);
                // At API version 2 the template calls throw without any server process being
                // started, which the empty Running list confirms.
                Assert.Throws<EditorCapabilityNotSupportedException>(() => manager.EnableCustomTemplates(true, "/tmp"));
                Assert.Throws<EditorCapabilityNotSupportedException>(() => manager.DisableCustomTemplates());
                Assert.Empty(StandIn.Running());
            }
        }

        [Fact]
        public void LogFileAndHostCallbackGetTheEntries()
        {
            // TempPath deletes any earlier file, so the lines read below come only from this run.
            string logPath = StandIn.TempPath("callback.log");
            var log = new List<LogItem>();
            StandIn.Register();
            using (var manager = new EditorManager(logPath, log.Add, LogEntryType.Verbose))
            {
                manager.Initialize(true);
                manager.ExecuteCommand("zoomToFit");
                // Entries from the pipe's thread reach the host with the next entry written here.
                manager.NewEditor().Dispose();
            }
            Assert.Contains(log, i => i.MessageBody.Contains("EditorManager Initializing"));
            // The context "Mgr" and the empty brackets show the manager's own log context and the
            // empty argument list of a command given no arguments.
            Assert.Contains(log, i => i.Context == "Mgr" && i.MessageBody == "Command zoomToFit []");
            string[] lines = File.ReadAllLines(logPath);
            Assert.Contains(lines, l => l.Contains("Command zoomToFit []"));
            // The last non-empty line must be the Disposing entry, so nothing is expected to be
            // written after it.
            Assert.Contains("EditorManager Disposing", lines.Last(l => l.Length > 0));
        }

        [Fact]
        public void UtilityEnsuresManagerAndEditor()
        {
            var log = new List<LogItem>();
            StandIn.Register(null);
            EditorManager manager = null;
            // With no server registered EnsureEditorManager throws, and manager is still disposed
            // in case it was assigned before the throw.
            Assert.Throws<EditorNotInstalledException>(() => Utility.EnsureEditorManager(ref manager, log.Add));
            manager?.Dispose();

            StandIn.Register();
            manager = null;
            Utility.EnsureEditorManager(ref manager, log.Add);
            using (manager)
            {
                Editor editor = null;
                // Without a manager, EnsureEditor leaves editor null instead of throwing. Given
                // one, it creates an editor that returns the SVG unchanged through Load and Store.
                Utility.EnsureEditor(null, ref editor, log.Add);
                Assert.Null(editor);
                Utility.EnsureEditor(manager, ref editor, log.Add);
                using (editor)
                {
                    editor.Load(StandIn.Svg);
                    Assert.Equal(StandIn.Svg, editor.Store());
                }
            }
            // Utility reports its progress through the same log callback.
            Assert.Contains(log, i => i.MessageBody == "Preparing to start the editor server.");
        }

        [Fact]
        public void InitializeBlockingOrNotAndAsync()
        {
            using (var manager = StandIn.Manager())
            {
                manager.Initialize(true);
                Assert.Equal("1.0.0.0", manager.EditorVersion);
            }
            using (var manager = StandIn.Manager())
            {
                manager.Initialize(false);
                Assert.Equal("1.0.0.0", manager.EditorVersion);
            }
            using (var manager = StandIn.Manager())
            {
                manager.InitializeAsync().Wait();
                Assert.Equal("1.0.0.0", manager.EditorVersion);
            }
        }

        [Fact]
        public void FailedStartsThrowWithTheStateText()
        {
            // A missing registration and a registered path with no file both give a message ending
            // "is not installed".
            StandIn.Register(null);
            using (var manager = new EditorManager(StandIn.TempPath("failed.log")))
                Assert.EndsWith("is not installed", Assert.Throws<EditorNotInstalledException>(() => manager.Initialize(true)).Message);

            StandIn.Register("2,3,4", "/nonexistent/editor.exe");
            using (var manager = new EditorManager(StandIn.TempPath("failed.log")))
                Assert.EndsWith("is not installed", Assert.Throws<EditorNotInstalledException>(() => manager.Initialize(true)).Message);

            // The stand-in exits at once (code 5) on an argument it does not know.
            using (var manager = StandIn.Manager())
            {
                // OtherArguments is passed to the server on its command line.
                manager.ServerStartConfig.OtherArguments = "--unknown";
                Assert.EndsWith("is not startable", Assert.Throws<EditorNotInstalledException>(() => manager.Initialize(true)).Message);
            }

            // ... and with code 3 on an API version it does not support.
            int fullFunction = EditorManager.ApiVersionFullFunction;
            // Raising the static to 5, with the server listing 2,5, makes the manager ask for
            // version 5. The finally block restores it so later tests negotiate as before.
            EditorManager.ApiVersionFullFunction = 5;
            try
            {
                using (var manager = StandIn.Manager(apis: "2,5"))
                    Assert.EndsWith("does not support API version 5",
                        Assert.Throws<EditorNotInstalledException>(() => manager.InitializeAsync().GetAwaiter().GetResult()).Message);
            }
            finally
            {
                EditorManager.ApiVersionFullFunction = fullFunction;
            }
        }

        [Fact]
        public void DisposeEndsTheEditorProcess()
        {
            var manager = StandIn.Manager();
            manager.Initialize(true);
            Assert.Single(StandIn.Running());
            manager.Dispose();
            // The process ends a short while after Dispose, so Running is polled for up to ten
            // seconds instead of being checked once.
            Assert.True(StandIn.WaitFor(() => StandIn.Running().Count == 0));
        }

        [Fact]
        public void DevModeProfileStartsThroughNpm()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder is searched first for programs started by name, and the old PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StandIn.RepoRoot, "stubs") + ":" + path);
            try
            {
                StandIn.Register(null);
                using (var manager = new EditorManagerCI())
                {
                    // ServerStartConfig is given as JSON text here, with an empty ServerPath and a
                    // ProjectPath, while no server is registered.
                    manager.ServerStartConfig = "{\"ServerPath\":\"\",\"ProjectPath\":\"" +
                        Path.Combine(StandIn.RepoRoot, "stubs", "npm-project") + "\",\"OtherArguments\":\"\"}";
                    manager.Initialize(StandIn.TempPath("npm.log"), LogEntryType.Info, 0xA00000, true, 0);
                    Assert.Equal("1.0.0.0", manager.EditorVersion);
                    Assert.Single(StandIn.Running());
                }
                Assert.True(StandIn.WaitFor(() => StandIn.Running().Count == 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ManagerCommandsAndTemplates()
        {
            string templates = Path.GetDirectoryName(StandIn.TempPath("x"));
            using (var manager = StandIn.Manager())
            {
                // UIEnabled starts true and then reads back the value set.
                Assert.True(manager.UIEnabled);
                manager.UIEnabled = false;
                Assert.False(manager.UIEnabled);

                manager.ExecuteCommand("showGrid", true);
                // An unknown command comes back as an EditorException whose message contains the
                // server's text.
                Assert.Contains("Unknown command: spin", Assert.Throws<EditorException>(() => manager.ExecuteCommand("spin")).Message);

                manager.SetTemplateLocation(templates);
                manager.EnableCustomTemplates(true);
                manager.DisableCustomTemplates();
                // A template folder that does not exist is rejected, unless the third argument is
                // true.
                Assert.Throws<EditorException>(() => manager.EnableCustomTemplates(true, "/nonexistent/templates"));
                manager.EnableCustomTemplates(true, "/nonexistent/templates", true);
            }
        }

        [Fact]
        public void LicenseStatusActivationAndNetworkFolder()
        {
            using (var manager = StandIn.Manager())
            {
                LicenseStatusInfo status = manager.GetLicenseStatus();
                // A fresh server reports Unlicensed both directly and through the async call, and
                // activation with these values throws EditorNotLicensedException.
                Assert.Equal(LicenseState.Unlicensed, status.Status);
                Assert.Equal(LicenseState.Unlicensed, manager.GetLicenseStatusAsync().Result.Status);
                Assert.Throws<EditorNotLicensedException>(() => manager.ActivateLicense(12345, "ABCD1234", "test"));
                // A license folder that does not exist throws, while the system temp folder is
                // accepted.
                Assert.Throws<EditorException>(() => manager.SetNetworkLicenseDir("/nonexistent/licenses"));
                manager.SetNetworkLicenseDir(Path.GetTempPath());
            }
        }

        [Fact]
        public void LicenseWindowAsyncAndModeless()
        {
            using (var manager = StandIn.Manager())
            {
                Task window = manager.OpenLicenseWindowAsync(new IntPtr(0x1234));
                // The task stays pending while the window is open, here for at least 300 ms, and
                // completes once CloseLicenseWindow is called.
                Assert.False(window.Wait(300));
                manager.CloseLicenseWindow();
                Assert.True(window.Wait(5000));

                var closed = new ManualResetEventSlim();
                var errors = new List<string>();
                // The modeless call reports through its callbacks: closed.Set runs when the window
                // closes, and each failure's message goes to errors.
                manager.OpenLicenseWindowModeless(IntPtr.Zero, closed.Set, e => errors.Add(e.Message));
                // A second window while one is open: the editor refuses it.
                var refused = new ManualResetEventSlim();
                manager.OpenLicenseWindowModeless(IntPtr.Zero, () => { }, e => { errors.Add(e.Message); refused.Set(); });
                Assert.True(refused.Wait(5000));
                // The refused second call leaves the first window open, and its message is the
                // only error collected.
                Assert.False(closed.IsSet);
                manager.CloseLicenseWindow();
                Assert.True(closed.Wait(5000));
                Assert.Equal(new[] { "The license window is already open" }, errors);
            }
        }
    }
}
