using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// Casebooks and diagrams edited through the editor as a COM host uses them: an
    /// EditorManagerCI, Casebook.Initialize(EditorManagerCI), its Diagrams and each Diagram.
    /// </summary>
    public class CasebookEditorTests
    {
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private static string SvgWith(string text)
        {
            return "<svg xmlns=\"http://www.w3.org/2000/svg\"><text>" + text + "</text></svg>";
        }

        private static EditorManagerCI Manager(string apis = "2,3,4")
        {
            StandIn.Register(apis);
            var manager = new EditorManagerCI();
            manager.Initialize(StandIn.TempPath("casebook.log"), LogEntryType.Info, 0xA00000, true, 0);
            return manager;
        }

        private static byte[] DesktopBytes(string svg)
        {
            return CompoundFileSignature.Concat(Encoding.UTF8.GetBytes("...." + svg + "....")).ToArray();
        }

        /// <summary>
        /// ExportImage answers "data:image/svg+xml;base64," followed by the encoded SVG; this takes
        /// everything after the first comma and decodes it back to the SVG text.
        /// </summary>
        private static string SvgOf(string dataUrl)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1)));
        }

        [Fact]
        public void DesktopCasebooksAndEncodedTextGoThroughTheEditor()
        {
            string desktopPath = StandIn.TempPath("desktop.cbk");
            File.WriteAllBytes(desktopPath, DesktopBytes(SvgWith("desktop")));
            string encoded = Convert.ToBase64String(DesktopBytes(SvgWith("encoded")));

            using (var manager = Manager())
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                casebook.LoadFromFile(desktopPath);
                Assert.Equal(1, casebook.Diagrams.Count);
                Assert.Equal(SvgWith("desktop"), casebook.Diagrams.GetDiagram(0).Svg);
                Assert.Equal("desktop", casebook.Diagrams.GetDiagram(0).Title);
                Assert.Equal(desktopPath, casebook.CasebookPath);
                Assert.False(casebook.IsDirty);

                casebook.Load(encoded);
                Assert.Equal(SvgWith("encoded"), casebook.Diagrams.GetDiagram(0).Svg);
                Assert.Throws<EditorException>(() => casebook.Load("no casebook at all"));

                casebook.Description = "two diagrams";
                casebook.Diagrams.Add().Svg = SvgWith("second");
                using (var copy = new Casebook())
                {
                    copy.Initialize(manager);
                    // A Store and Load round trip is expected to keep both diagrams in order and
                    // the description; EraseCasebook clears both, and the byte form then gives the
                    // same two diagrams back.
                    copy.Load(casebook.Store());
                    Assert.Equal(new[] { SvgWith("encoded"), SvgWith("second") }, Svgs(copy));
                    Assert.Equal("two diagrams", copy.Description);
                    copy.EraseCasebook();
                    Assert.Equal(0, copy.Diagrams.Count);
                    Assert.Equal("", copy.Description);
                    copy.LoadBytes(casebook.StoreBytes());
                    Assert.Equal(new[] { SvgWith("encoded"), SvgWith("second") }, Svgs(copy));
                }
            }

            using (var manager = Manager("2"))
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                // With only API 2 registered, both loads are expected to fail before reaching the
                // editor's casebook reading.
                Assert.Throws<EditorCapabilityNotSupportedException>(() => casebook.LoadFromFile(desktopPath));
                Assert.Throws<EditorCapabilityNotSupportedException>(() => casebook.Load(encoded));
            }
        }

        private static List<string> Svgs(Casebook casebook)
        {
            var svgs = new List<string>();
            casebook.Diagrams.ForEach(d => svgs.Add(d.Svg));
            return svgs;
        }

        [Fact]
        public async Task EditorLoadFallsBackToCasebooks()
        {
            using (var manager = Manager())
            using (var casebook = new Casebook())
            using (EditorCI editor = manager.NewEditor("{}"))
            {
                casebook.Initialize(manager);
                casebook.Diagrams.Add().Svg = SvgWith("first");
                casebook.Diagrams.Add().Svg = SvgWith("second");

                // The casebook's stored text is not one SVG; the editor is still expected to end
                // up holding the first of the two diagrams.
                editor.Load(casebook.Store());
                Assert.Equal(SvgWith("first"), editor.Store(""));
                editor.EraseEditor();
                editor.LoadFromByteArray(casebook.StoreBytes());
                Assert.Equal(SvgWith("first"), editor.Store(""));
                Assert.Equal("Not an SVG diagram", Assert.Throws<EditorException>(() => editor.Load("neither")).Message);
                Assert.Equal("Not an SVG diagram", Assert.Throws<EditorException>(() => editor.LoadFromByteArray(new byte[] { 1, 2, 3 })).Message);

                // manager._editorManager gives the async Editor underneath the COM wrapper; it is
                // made outside the using list, so it is disposed by hand at the end.
                Editor inner = manager._editorManager.NewEditor();
                await inner.LoadAsync(casebook.Store());
                Assert.Equal(SvgWith("first"), await inner.StoreAsync());
                await inner.EraseAsync();
                await inner.LoadAsync((byte[])casebook.StoreBytes());
                Assert.Equal(SvgWith("first"), await inner.StoreAsync());
                Assert.Equal("Not an SVG diagram", (await Assert.ThrowsAsync<EditorException>(() => inner.LoadAsync("neither"))).Message);
                inner.Dispose();
            }
        }

        [Fact]
        public async Task EditDiagramKeepsOrDropsTheEditorsChanges()
        {
            using (var manager = Manager())
            using (var casebook = new Casebook())
            {
                // These are set before Initialize. The expected properties show each one reaching
                // the editor as its JSON text, under caseData, userSettings and gisConfiguration.
                manager.EditorStartupOptions = "{\"caseData\":{\"caseNumber\":\"C3\"}}";
                manager.EditorUserSettings = "{\"units\":\"metric\"}";
                manager.EditorGisConfiguration = "{\"tiles\":\"none\"}";
                casebook.Initialize(manager);
                Diagram diagram = casebook.Diagrams.Add();
                diagram.Svg = SvgWith("start");
                casebook.Store();

                var events = new List<string>();
                // An AutoResetEvent lets each WaitOne take exactly one Set, so every edit below
                // has to raise its own event before the next wait passes.
                var done = new AutoResetEvent(false);
                diagram.OnEditDiagramComplete += () => { events.Add("complete"); done.Set(); };
                diagram.OnEditDiagramError += (string message) => { events.Add(message); done.Set(); };

                diagram.EditDiagram(0, "{}");
                Assert.True(diagram.IsEditorWindowOpen);
                Assert.Equal("{\"caseNumber\":\"C3\"}", diagram.GetEditorProperty("caseData"));
                Assert.Equal("{\"units\":\"metric\"}", diagram.GetEditorProperty("userSettings"));
                Assert.Equal("{\"tiles\":\"none\"}", diagram.GetEditorProperty("gisConfiguration"));
                diagram.ExecuteCommand("addText", "kept");
                diagram.CloseEditorWindow(true);
                Assert.True(done.WaitOne(5000));
                Assert.Contains(">kept</text>", diagram.Svg);
                Assert.True(casebook.IsDirty);

                string kept = diagram.Svg;
                diagram.EditDiagram(0, "");
                diagram.ExecuteCommand("addText", "dropped");
                diagram.CloseEditorWindow(false);
                Assert.True(done.WaitOne(5000));
                Assert.Equal(kept, diagram.Svg);
                // The editor still held the dropped change; it reloads Svg before the next call.
                Assert.Equal(kept, SvgOf(diagram.ExportImage("")));

                // A change to Svg reaches the editor before the next call.
                diagram.Svg = SvgWith("replaced");
                Assert.Equal(SvgWith("replaced"), SvgOf(diagram.ExportImage("")));

                // The task of EditDiagramAsync ends only when the window closes, so the test polls
                // IsEditorWindowOpen before sending a command into the window.
                Task edit = diagram.EditDiagramAsync(0, "{}");
                Assert.True(StandIn.WaitFor(() => diagram.IsEditorWindowOpen));
                await diagram.ExecuteCommandAsync("addText", "async");
                diagram.CloseEditorWindowAsync(true);
                await edit;
                Assert.Contains(">async</text>", diagram.Svg);

                diagram.EditDiagram(0, "{}");
                StandIn.Kill();
                Assert.True(done.WaitOne(10000));
                Assert.Equal(new[] { "complete", "complete", "Pipe closed before the answer came" }, events);
            }
        }

        [Fact]
        public void DiagramCalls()
        {
            using (var manager = Manager())
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                Diagram empty = casebook.Diagrams.Add();
                Assert.True(empty.IsEmpty());
                Diagram diagram = casebook.Diagrams.Add();
                diagram.Svg = SvgWith("calls");
                Assert.False(diagram.IsEmpty());

                // The JSON object gives x="4" and the default y="0"; plain text becomes a text
                // element with both at 0; a shape with only a type gives an empty rect. Each one
                // is appended after the existing text.
                diagram.ExecuteCommand("addText", "{\"text\":\"json\",\"x\":4}");
                diagram.ExecuteCommand("addText", "plain");
                diagram.ExecuteCommand("showGrid", "TRUE");
                Assert.Equal("true", diagram.GetEditorProperty("showGrid"));
                diagram.ExecuteCommand("showGrid", "false");
                Assert.Equal("false", diagram.GetEditorProperty("showGrid"));
                diagram.AddShapesFromJSON("[{\"type\":\"rect\"}]");

                string svg = SvgOf(diagram.ExportImage("{}"));
                Assert.Contains("<text x=\"4\" y=\"0\">json</text><text x=\"0\" y=\"0\">plain</text><rect />", svg);
                string exported = StandIn.TempPath("diagram.svg");
                diagram.ExportToFile(exported, "{}");
                // ExportToFile writes the same SVG string that ExportImage encodes, so the file
                // matches the decoded image.
                Assert.Equal(svg, File.ReadAllText(exported));

                diagram.SetEditorProperty("caseData", "{\"caseNumber\":\"X\"}");
                Assert.Equal("{\"caseNumber\":\"X\"}", diagram.GetEditorProperty("caseData"));
                // A value that is not JSON is expected back as the same plain text.
                diagram.SetEditorProperty("note", "plain text");
                Assert.Equal("plain text", diagram.GetEditorProperty("note"));

                Assert.Contains("\"Name\": \"rect\"", diagram.GetFieldMeasurements());
                Assert.Contains("\"WMI\": \"1FT\"", diagram.LookupVINs("{\"vin\":\"1FTFW1ET5DFC10312\"}"));
            }
        }

        [Fact]
        public async Task DiagramCallsAsync()
        {
            using (var manager = Manager())
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                Diagram diagram = casebook.Diagrams.Add();
                Assert.True(await diagram.IsEmptyAsync());
                diagram.Svg = SvgWith("calls");
                Assert.False(await diagram.IsEmptyAsync());

                await diagram.ExecuteCommandAsync("addText", "{\"text\":\"json\"}");
                await diagram.AddShapesFromJSONAsync("[{\"type\":\"path\"}]");
                string svg = SvgOf(await diagram.ExportImageAsync("{}"));
                // The path, added after the addText command, is the last child before </svg>.
                Assert.Contains(">json</text><path /></svg>", svg);
                string exported = StandIn.TempPath("diagram-async.svg");
                await diagram.ExportToFileAsync(exported, "{}");
                Assert.Equal(svg, File.ReadAllText(exported));
                Assert.Contains("\"Name\": \"path\"", await diagram.GetFieldMeasurementsAsync());
                Assert.Contains("\"VDS\": \"FW1ET5\"", await diagram.LookupVINsAsync("{\"vin\":\"1FTFW1ET5DFC10312\"}"));
            }
        }
    }
}
