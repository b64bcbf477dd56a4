/*
 * Drives EditorManagerCI and EditorCI the way a COM host does, after StandIn.Register(). The
 * manager is initialized with a log callback, and its version and path properties, commands,
 * template calls and license calls are checked; its modeless license window then reports an error
 * and a close through events. An editor made by NewEditor has its string properties, content
 * loading, storing and exporting checked, and then its window events, ending with the server
 * killed while a window is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// EditorManagerCI and EditorCI used directly, as a COM host uses them, with their events.
    /// </summary>
    public class ComJobTests
    {
        [Fact]
        public void ManagerAndEditorFacesWithTheirEvents()
        {
            StandIn.Register();
            var log = new List<LogItem>();
            using (var manager = new EditorManagerCI())
            {
                // Items are added under a lock on log, and the list is read only once, after the
                // manager has been disposed.
                manager.OnLogEvent += (LogItem item) => { lock (log) log.Add(item); };
                manager.Initialize(StandIn.TempPath("ci.log"), LogEntryType.Info, 0xA00000, true, 0);
                Assert.Equal(StandIn.ServerExe, manager.EditorAppPath);
                Assert.True(manager.IsEditorInstalled);
                Assert.Equal("1.0.0.0", manager.EditorVersion);
                Assert.Equal("1.0.0.0", manager.AssemblyVersion);
                manager.UIEnabled = false;
                Assert.False(manager.UIEnabled);
                manager.ExecuteCommand("showGrid", "[true]");
                manager.ExecuteCommand("zoomToFit", "");
                // Known commands take a JSON array or an empty string as arguments; an unknown
                // name such as "spin" throws EditorException.
                Assert.Throws<EditorException>(() => manager.ExecuteCommand("spin", "[1]"));
                manager.SetTemplateLocation(Path.GetTempPath());
                manager.EnableCustomTemplates(true, null, false);
                manager.DisableCustomTemplates();
                Assert.Equal(LicenseState.Unlicensed, manager.GetLicenseStatus().Status);
                // With the license reported as Unlicensed, ActivateLicense throws
                // EditorNotLicensedException, and a network license directory that does not exist
                // throws EditorException.
                Assert.Throws<EditorNotLicensedException>(() => manager.ActivateLicense(1, "ABCD1234", ""));
                Assert.Throws<EditorException>(() => manager.SetNetworkLicenseDir("/nonexistent/licenses"));

                var licenseEvents = new List<string>();
                var licenseDone = new CountdownEvent(2);
                manager.OnLicenseWindowClosed += () => { licenseEvents.Add("closed"); licenseDone.Signal(); };
                manager.OnLicenseWindowError += (string message) => { licenseEvents.Add(message); licenseDone.Signal(); };
                manager.OpenLicenseWindowModeless(0);
                // Opening while the window is already open raises OnLicenseWindowError instead of
                // opening a second window. The test waits for that event before closing, which
                // fixes the order checked below.
                manager.OpenLicenseWindowModeless(0);
                Assert.True(StandIn.WaitFor(() => licenseEvents.Count == 1));
                // The license window is closed through the wrapped _editorManager field of the COM
                // manager.
                manager._editorManager.CloseLicenseWindow();
                Assert.True(licenseDone.Wait(5000));
                Assert.Equal(new[] { "The license window is already open", "closed" }, licenseEvents);

                // The JSON passed to NewEditor supplies caseData, which CaseData later returns as
                // the text of that inner object alone.
                using (EditorCI editor = manager.NewEditor("{\"caseData\":{\"caseNumber\":\"CI\"}}"))
                {
                    editor.SetProperty("note", "plain");
                    editor.Load(StandIn.Svg);
                    Assert.Equal("plain", editor.GetProperty("note"));
                    Assert.Equal("{\"caseNumber\":\"CI\"}", editor.CaseData);
                    editor.UserSettings = "{\"units\":\"metric\"}";
                    editor.Preferences = "{\"grid\":false}";
                    editor.DiagramLocation = "{\"streetAddress\":\"1 Main St\"}";
                    editor.VehicleData = "{\"makeCode\":\"FORD\"}";
                    editor.SetGisConfiguration("{\"tiles\":\"none\"}");
                    Assert.Equal("{\"units\":\"metric\"}", editor.UserSettings);
                    Assert.Equal("{\"grid\":false}", editor.Preferences);
                    Assert.Equal("{\"streetAddress\":\"1 Main St\"}", editor.DiagramLocation);
                    Assert.Equal("{\"makeCode\":\"FORD\"}", editor.VehicleData);
                    // The GIS configuration read back through GetProperty is reformatted with a
                    // space after the colon, so only a fragment is matched.
                    Assert.Contains("\"tiles\": \"none\"", editor.GetProperty("gisConfiguration"));
                    Assert.Contains("addText", editor.Manifest);

                    editor.ExecuteCommand("addText", "[{\"text\":\"from COM\"}]");
                    editor.AddShapesFromJSON("[{\"type\":\"ellipse\"}]");
                    Assert.True(editor.IsDiagramDirty);
                    string svg = editor.Store("");
                    // The stored SVG shows the command's text before the ellipse, in the order the
                    // two calls were made.
                    Assert.Contains(">from COM</text><ellipse /></svg>", svg);
                    Assert.Contains("\"Name\": \"ellipse\"", editor.GetFieldMeasurements());
                    Assert.Contains("\"ModelYearCode\": \"D\"", editor.LookupVINs("{\"vin\":\"1FTFW1ET5DFC10312\"}"));
                    // ExportImage ends with the Base64 form of the stored SVG's UTF-8 bytes.
                    Assert.EndsWith(Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)), editor.ExportImage(""));
                    string exported = StandIn.TempPath("ci-export.svg");
                    editor.ExportToFile(exported, "");
                    Assert.Equal(svg, File.ReadAllText(exported));
                    string stored = StandIn.TempPath("ci-store.svg");
                    editor.StoreToFile(stored, "");
                    Assert.Equal(svg, File.ReadAllText(stored));

                    // Loading from bytes and from the exported file each replace the content, so
                    // Store returns exactly what was loaded.
                    editor.LoadFromByteArray(Encoding.UTF8.GetBytes(StandIn.Svg));
                    Assert.Equal(StandIn.Svg, editor.Store(""));
                    editor.LoadFromFile(exported);
                    Assert.Equal(svg, editor.Store(""));
                    editor.EraseEditor();
                    Assert.True(editor.IsDiagramEmpty);

                    var windowEvents = new List<string>();
                    var windowDone = new CountdownEvent(2);
                    editor.OnWindowClosed += (bool keep) => { windowEvents.Add("closed " + keep); windowDone.Signal(); };
                    editor.OnWindowError += (string message) => { windowEvents.Add(message); windowDone.Signal(); };
                    editor.OpenWindowModeless(0, "{}");
                    Assert.True(editor.IsWindowOpen);
                    editor.CloseWindow(true);
                    // The close event, with keep true, has to arrive before the second window
                    // opens, so windowEvents has a fixed order.
                    Assert.True(StandIn.WaitFor(() => windowEvents.Count == 1));
                    editor.OpenWindowModeless(0, "{}");
                    // Killing the server while the second window is open raises OnWindowError with
                    // the pipe message and no close event.
                    StandIn.Kill();
                    Assert.True(windowDone.Wait(10000));
                    Assert.Equal(new[] { "closed True", "Pipe closed before the answer came" }, windowEvents);
                }
            }
            Assert.Contains(log, i => i.MessageBody.Contains("EditorManager Initializing"));
        }
    }
}
