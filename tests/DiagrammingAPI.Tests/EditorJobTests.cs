/*
 * Tests Editor through an EditorManager from StandIn.Manager(). The cases cover properties set
 * before and after startup, including a Set made on a thread with a single-threaded
 * SynchronizationContext, and content loaded from strings, bytes, SVG, desktop, compound-file and
 * casebook files. They also cover commands, export, measurements and VIN lookups in sync and async
 * forms, a large non-ASCII diagram, the editor window in async and modeless forms, and modeless
 * windows that stay open past RequestTimeout. The helpers write temporary files in the formats
 * LoadFromFile recognizes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// Editors, their properties, diagram content and the editor window, through the library
    /// against the registered stand-in.
    /// </summary>
    public class EditorJobTests
    {
        /// <summary>
        /// A 17-character VIN used by both the sync and the async lookup.
        /// </summary>
        private const string Vin = "1FTFW1ET5DFC10312";

        /// <summary>
        /// Wraps text in an SVG root so each load has distinct content that can be compared after
        /// Store.
        /// </summary>
        private static string SvgWith(string text)
        {
            return "<svg xmlns=\"http://www.w3.org/2000/svg\"><text>" + text + "</text></svg>";
        }

        /// <summary>
        /// A desktop file (first byte 1, or the compound-file signature) with the diagram's SVG
        /// text inside.
        /// </summary>
        private static string DesktopFile(string svg, params byte[] head)
        {
            // Each call uses the same file name, so a later call overwrites the previous file.
            string path = StandIn.TempPath("desktop.esd");
            // With no head given, the file starts with 1, 0, 0, 0; the compound-file case passes
            // its 8-byte signature instead.
            var bytes = new List<byte>(head.Length > 0 ? head : new byte[] { 1, 0, 0, 0 });
            bytes.AddRange(Encoding.UTF8.GetBytes(svg));
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        /// <summary>
        /// Writes a one-diagram casebook with the given manager. The casebook is disposed before
        /// the path is returned, and each call overwrites single.cbkx.
        /// </summary>
        private static string CbkxFile(EditorManager manager, string svg)
        {
            string path = StandIn.TempPath("single.cbkx");
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                casebook.Diagrams.Add().Svg = svg;
                casebook.StoreToFile(path);
            }
            return path;
        }

        [Fact]
        public void EditorsBeforeAndAfterStartKeepTheirProperties()
        {
            // progress collects the values passed to the editor's callback, and must end up as
            // exactly true then false.
            var progress = new List<bool>();
            using (var manager = StandIn.Manager())
            using (Editor early = manager.NewEditor("{\"caseData\":{\"caseNumber\":\"A1\"}}", progress.Add))
            {
                // Before Startup a Set is kept and read back from the queue.
                early.Set("units", "metric");
                // Get returns null for a name that was never set.
                Assert.Equal("metric", early.Get("units"));
                Assert.Null(early.Get("absent"));
                early.VehicleData = "{\"makeCode\":\"FORD\"}";
                Assert.Equal("{\"makeCode\":\"FORD\"}", early.VehicleData);

                // Initialize(true) starts the manager; the late editor, made afterwards, loads and
                // stores straight away.
                manager.Initialize(true);
                using (Editor late = manager.NewEditor())
                {
                    late.Load(StandIn.Svg);
                    Assert.Equal(StandIn.Svg, late.Store());
                }

                // The early editor's first request makes it start and apply what was queued.
                early.StoreAsync().Wait();
                Assert.Equal(new[] { true, false }, progress);
                // The queued values were set after Startup.
                Assert.Equal("metric", early.Get("units"));
                // GetString returns the same value as Get for a string property.
                Assert.Equal("metric", early.GetString("units"));
                Assert.Equal("{\"caseNumber\":\"A1\"}", early.CaseData);
                Assert.Equal("{\"makeCode\":\"FORD\"}", early.VehicleData);

                early.CaseData = "{\"caseNumber\":\"B2\"}";
                early.Preferences = "{\"grid\":true}";
                early.DiagramLocation = "{\"lat\":1.5,\"lon\":2.5}";
                early.RequiredSymbols = "{\"names\":[\"car\"]}";
                early.GisConfiguration = "{\"tiles\":\"none\"}";
                early.UserSettings = "{\"units\":\"metric\"}";
                Assert.Equal("{\"caseNumber\":\"B2\"}", early.CaseData);
                Assert.Equal("{\"grid\":true}", early.Preferences);
                Assert.Equal("{\"lat\":1.5,\"lon\":2.5}", early.DiagramLocation);
                Assert.Equal("{\"names\":[\"car\"]}", early.RequiredSymbols);
                Assert.Equal("{\"tiles\":\"none\"}", early.GisConfiguration);
                Assert.Equal("{\"units\":\"metric\"}", early.UserSettings);
                // The Manifest lists the commands the editor accepts, in this order.
                Assert.Equal("{\"commands\":[\"addText\",\"showGrid\",\"zoomToFit\"]}", early.Manifest);

                // A UI host sets a property while the editor's async startup holds the lock.
                using (Editor ui = manager.NewEditor())
                    OnUiThread((UiContext context) =>
                    {
                        // StoreAsync begins the new editor's startup. Set must return without
                        // waiting for it, because the startup's continuations are posted to this
                        // thread and only run inside RunUntil; a blocking Set would hang until the
                        // Join timeout fails the test.
                        Task<string> store = ui.StoreAsync();
                        ui.Set("units", "imperial");
                        context.RunUntil(store);
                        Assert.Equal("imperial", ui.Get("units"));
                    });
            }
        }

        /// <summary>
        /// Like a UI thread's, runs continuations only while its thread pumps them.
        /// </summary>
        private sealed class UiContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks posted to this context, waiting for RunUntil to run them on the owning
            /// thread.
            /// </summary>
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

            /// <summary>
            /// Post only queues the callback; nothing runs until the owning thread pumps.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { _queue.Add(() => d(state)); }

            /// <summary>
            /// TryTake waits at most 50 ms, so the task's completion is checked again at least that
            /// often.
            /// </summary>
            public void RunUntil(Task task) { while (!task.IsCompleted) if (_queue.TryTake(out Action a, 50)) a(); }
        }

        private static void OnUiThread(Action<UiContext> body)
        {
            Exception error = null;
            // The thread is a background thread, so a hang cannot keep the process alive. Any
            // exception from body is stored and reported through Assert.Null after the join.
            var thread = new Thread(() =>
            {
                var context = new UiContext();
                SynchronizationContext.SetSynchronizationContext(context);
                try { body(context); } catch (Exception e) { error = e; }
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(20000), "The UI thread is blocked.");
            Assert.Null(error);
        }

        [Fact]
        public void DiagramContent()
        {
            using (var manager = StandIn.Manager())
            using (Editor editor = manager.NewEditor())
            {
                // Not started: empty and clean without asking the editor.
                Assert.True(editor.IsDiagramEmpty);
                Assert.False(editor.IsDiagramDirty);

                editor.Load(SvgWith("string"));
                Assert.Equal(SvgWith("string"), editor.Store());
                editor.Load(Encoding.UTF8.GetBytes(SvgWith("bytes")));
                Assert.Equal(SvgWith("bytes"), editor.Store());
                string svgPath = StandIn.TempPath("content.svg");
                File.WriteAllText(svgPath, SvgWith("svg file"));
                editor.LoadFromFile(svgPath);
                Assert.Equal(SvgWith("svg file"), editor.Store());
                editor.LoadFromFile(DesktopFile(SvgWith("desktop file")));
                Assert.Equal(SvgWith("desktop file"), editor.Store());
                // The file head is the compound-file signature, followed by the SVG text as in the
                // desktop case.
                editor.LoadFromFile(DesktopFile(SvgWith("compound file"), 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1));
                Assert.Equal(SvgWith("compound file"), editor.Store());
                // A path that cannot be read throws EditorException with this exact message.
                Assert.Equal("File open or read failure", Assert.Throws<EditorException>(() => editor.LoadFromFile("/nonexistent/diagram.svg")).Message);
                editor.LoadFromFile(CbkxFile(manager, SvgWith("casebook")));
                Assert.Equal(SvgWith("casebook"), editor.Store());
                // After a load from a file the editor is clean and not empty.
                Assert.False(editor.IsDiagramDirty);
                Assert.False(editor.IsDiagramEmpty);

                // A command argument can be a plain string. Shape JSON that does not parse throws
                // EditorException, like an unknown command.
                editor.ExecuteCommand("addText", "hello");
                editor.AddShapesFromJSON("[{\"type\":\"rect\",\"x\":1,\"y\":2}]");
                Assert.True(editor.IsDiagramDirty);
                Assert.Throws<EditorException>(() => editor.ExecuteCommand("spin"));
                Assert.Throws<EditorException>(() => editor.AddShapesFromJSON("not shapes"));

                string stored = StandIn.TempPath("stored.svg");
                // StoreToFile clears IsDirty.
                editor.StoreToFile(stored);
                Assert.False(editor.IsDiagramDirty);
                string svg = File.ReadAllText(stored);
                Assert.Contains(">hello</text>", svg);
                Assert.Contains("<rect x=\"1\" y=\"2\" />", svg);

                string image = editor.ExportImage();
                // Everything after the first comma of the image string is Base64 that decodes to
                // the stored SVG.
                Assert.Equal(svg, Encoding.UTF8.GetString(Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1))));
                string exported = StandIn.TempPath("exported.svg");
                editor.ExportToFile(exported, "{\"format\":\"svg\"}");
                Assert.Equal(svg, File.ReadAllText(exported));

                // Whitespace and line breaks are stripped because the measurements JSON comes back
                // indented.
                Assert.Contains("{\"Name\":\"rect\",\"Items\":[{\"Value\":1,", editor.GetFieldMeasurements().Replace(" ", "").Replace("\r", "").Replace("\n", ""));
                // LookupVINs accepts an object as well as JSON text; a VIN that is too short
                // throws.
                Assert.Contains("\"WMI\": \"1FT\"", editor.LookupVINs(new { vin = Vin, makeCode = "FORD" }));
                Assert.Throws<EditorException>(() => editor.LookupVINs("{\"vin\":\"short\"}"));

                // Erase leaves the diagram empty but dirty.
                editor.Erase();
                Assert.True(editor.IsDiagramEmpty);
                Assert.True(editor.IsDiagramDirty);
            }
        }

        [Fact]
        public void LargeNonAsciiDiagramCrossesThePipesWhole()
        {
            // Answers span many reads, so multi-byte characters fall across read boundaries.
            var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\">");
            // Each repeat is 26 characters but 34 UTF-8 bytes, since é, ü, ï and ø take 2 bytes
            // and € takes 3. The 5000 repeats come to 170,000 bytes, which must come back
            // unchanged and leave the editor clean.
            for (int i = 0; i < 5000; i++)
                svg.Append("<text>été ünïcødé €</text>");
            svg.Append("</svg>");
            using (var manager = StandIn.Manager())
            using (Editor editor = manager.NewEditor())
            {
                editor.Load(svg.ToString());
                Assert.Equal(svg.ToString(), editor.Store());
                Assert.False(editor.IsDiagramDirty);
            }
        }

        [Fact]
        public async Task DiagramContentAsync()
        {
            using (var manager = StandIn.Manager())
            using (Editor editor = manager.NewEditor())
            {
                await editor.LoadAsync(SvgWith("string"));
                Assert.Equal(SvgWith("string"), await editor.StoreAsync());
                await editor.LoadAsync(Encoding.UTF8.GetBytes(SvgWith("bytes")));
                Assert.Equal(SvgWith("bytes"), await editor.StoreAsync());
                await editor.LoadFromFileAsync(DesktopFile(SvgWith("desktop file")));
                Assert.Equal(SvgWith("desktop file"), await editor.StoreAsync());
                await editor.LoadFromFileAsync(CbkxFile(manager, SvgWith("casebook")));
                Assert.Equal(SvgWith("casebook"), await editor.StoreAsync());

                // The JObject argument's x of 3 shows up as x="3" on the stored text element, with
                // y="0".
                await editor.ExecuteCommandAsync("addText", new Newtonsoft.Json.Linq.JObject { ["text"] = "hello", ["x"] = 3 });
                await editor.AddShapesFromJSONAsync("[{\"type\":\"line\"}]");
                string stored = StandIn.TempPath("stored.svg");
                await editor.StoreToFileAsync(stored);
                string svg = File.ReadAllText(stored);
                Assert.Contains("<text x=\"3\" y=\"0\">hello</text><line /></svg>", svg);
                Assert.EndsWith(Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)), await editor.ExportImageAsync());
                string exported = StandIn.TempPath("exported.svg");
                await editor.ExportToFileAsync(exported);
                Assert.Equal(svg, File.ReadAllText(exported));
                Assert.Contains("\"Name\": \"line\"", await editor.GetFieldMeasurementsAsync());
                Assert.Contains(Vin, await editor.LookupVINsAsync("{\"vin\":\"" + Vin + "\"}"));
                await editor.EraseAsync();
                Assert.True(editor.IsDiagramEmpty);
            }
        }

        [Fact]
        public async Task WindowAsyncAndModeless()
        {
            using (var manager = StandIn.Manager())
            using (Editor editor = manager.NewEditor())
            {
                editor.Load(StandIn.Svg);
                // The task ends when the window closes and gives the keep value passed to
                // CloseWindow.
                Task<bool> window = editor.OpenWindowAsync(new IntPtr(0x42));
                Assert.True(StandIn.WaitFor(() => editor.IsWindowOpen));
                // A second open while the window is open throws at once.
                Assert.Throws<EditorException>(() => editor.OpenWindowModeless(IntPtr.Zero, (bool b) => { }, (EditorException e) => { }));
                // A command sent while the window is open is kept, because the window is closed
                // with true.
                editor.ExecuteCommand("addText", "kept");
                editor.CloseWindow(true);
                Assert.True(await window);
                Assert.False(editor.IsWindowOpen);
                Assert.Contains("kept", editor.Store());

                var closes = new List<bool>();
                var closed = new ManualResetEventSlim();
                editor.OpenWindowModeless(IntPtr.Zero, (bool keep) => { closes.Add(keep); closed.Set(); }, (EditorException e) => { });
                editor.ExecuteCommand("addText", "dropped");
                // Closing with false discards the "dropped" text, and the close callback gets
                // false.
                await editor.CloseWindowAsync(false);
                Assert.True(closed.Wait(5000));
                Assert.Equal(new[] { false }, closes);
                Assert.DoesNotContain("dropped", editor.Store());

                // The editor program ends while the window is open: onError, not onEditorClose.
                string error = null;
                var failed = new ManualResetEventSlim();
                // The error callback gets the pipe message, and the close callback is not called,
                // so closes keeps its single entry. Afterwards the window counts as closed and
                // Store throws.
                editor.OpenWindowModeless(IntPtr.Zero, (bool keep) => closes.Add(keep), (EditorException e) => { error = e.Message; failed.Set(); });
                StandIn.Kill();
                Assert.True(failed.Wait(10000));
                Assert.Equal("Pipe closed before the answer came", error);
                Assert.Single(closes);
                Assert.False(editor.IsWindowOpen);
                Assert.Throws<EditorException>(() => editor.Store());
            }
        }

        [Fact]
        public void ModelessEditorAndLicenseWindowsOutliveTheRequestTimeoutAndEndInTheirCloseCallbacks()
        {
            // RequestTimeout is static, so the old value is saved here and restored in finally for
            // other tests.
            int requestTimeout = EditorManager.RequestTimeout;
            EditorManager.RequestTimeout = 1500;
            try
            {
                using (var manager = StandIn.Manager())
                using (Editor editor = manager.NewEditor())
                {
                    editor.Load(StandIn.Svg);
                    var results = new List<string>();
                    var done = new CountdownEvent(2);
                    Action<string> end = (string result) => { lock (results) results.Add(result); done.Signal(); };
                    editor.OpenWindowModeless(IntPtr.Zero, (bool keep) => end("window closed"), (EditorException e) => end(e.Message));
                    manager.OpenLicenseWindowModeless(IntPtr.Zero, () => end("license closed"), (EditorException e) => end(e.Message));
                    // The 2500 ms sleep is longer than the 1500 ms timeout, and neither window may
                    // report anything before being closed.
                    Thread.Sleep(2500);
                    Assert.Empty(results);
                    editor.CloseWindow(true);
                    manager.CloseLicenseWindow();
                    Assert.True(done.Wait(5000));
                    // The two callbacks can arrive in either order, so the results are sorted
                    // before comparing.
                    results.Sort(StringComparer.Ordinal);
                    Assert.Equal(new[] { "license closed", "window closed" }, results);
                }
            }
            finally
            {
                EditorManager.RequestTimeout = requestTimeout;
            }
        }
    }
}
