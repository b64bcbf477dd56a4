/*
 * Tests Casebook file handling: a three-diagram casebook is stored to a .cbkx file and loaded back
 * into a second casebook, list and diagram edits are checked against IsDirty, and LoadFromFile is
 * given a plain SVG file and then a zip whose metadata names a missing diagram entry. Each
 * casebook is given a manager from StandIn.Manager() through Initialize before any other call.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DiagrammingAPI.Tests
{
    /// <summary>
    /// The casebook's own zip work: no editor server runs.
    /// </summary>
    public class CasebookFileTests
    {
        [Fact]
        public void StoredCbkxLoadsBackInOrder()
        {
            string path = StandIn.TempPath("roundtrip.cbkx");
            using (var manager = StandIn.Manager())
            {
                // The storing casebook is disposed before the second one is made, so the load can
                // only get its data from the file at path.
                using (var casebook = new Casebook())
                {
                    casebook.Initialize(manager);
                    casebook.Description = "Crash on Main St";
                    for (int i = 0; i < 3; i++)
                    {
                        Diagram diagram = casebook.Diagrams.Add();
                        diagram.Title = "Title " + i;
                        diagram.Description = "Description " + i;
                        diagram.Svg = "<svg id=\"d" + i + "\"/>";
                    }
                    Assert.True(casebook.IsDirty);
                    casebook.StoreToFile(path);
                    // StoreToFile both clears IsDirty and records path as CasebookPath, and the
                    // loaded casebook is checked for the same two results.
                    Assert.False(casebook.IsDirty);
                    Assert.Equal(path, casebook.CasebookPath);
                }

                using (var loaded = new Casebook())
                {
                    loaded.Initialize(manager);
                    loaded.LoadFromFile(path);
                    Assert.Equal("Crash on Main St", loaded.Description);
                    Assert.Equal(3, loaded.Diagrams.Count);
                    for (int i = 0; i < 3; i++)
                    {
                        // Diagram i must carry "Title i", so loading keeps the order in which Add
                        // was called.
                        Diagram diagram = loaded.Diagrams.GetDiagram(i);
                        Assert.Equal("Title " + i, diagram.Title);
                        Assert.Equal("Description " + i, diagram.Description);
                        Assert.Equal("<svg id=\"d" + i + "\"/>", diagram.Svg);
                    }
                    Assert.False(loaded.IsDirty);
                    Assert.Equal(path, loaded.CasebookPath);
                }
            }
        }

        [Fact]
        public void ListAndDiagramChangesMarkTheCasebookDirty()
        {
            using (var manager = StandIn.Manager())
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                Diagram first = casebook.Diagrams.Add();
                first.Title = "first";
                // Store gives a clean starting point. Setting Title to its current value then
                // leaves IsDirty false, and only a real change, here to Svg, sets it.
                casebook.Store();
                Assert.False(casebook.IsDirty);

                first.Title = "first";
                Assert.False(casebook.IsDirty);
                first.Svg = "<svg/>";
                Assert.True(casebook.IsDirty);

                casebook.StoreBytes();
                // AddAt(0) puts the new diagram in front of first, so GetDiagram(0) is second and
                // first moves to index 1.
                Diagram second = casebook.Diagrams.AddAt(0);
                Assert.True(casebook.IsDirty);
                Assert.Same(second, casebook.Diagrams.GetDiagram(0));

                casebook.Store();
                // RemoveAt returns the removed diagram and does not dispose it, while DeleteAt at
                // the same index disposes first; both set IsDirty.
                Assert.Same(second, casebook.Diagrams.RemoveAt(0));
                Assert.True(casebook.IsDirty);
                Assert.False(second.IsDisposed());

                casebook.Store();
                casebook.Diagrams.DeleteAt(0);
                Assert.True(casebook.IsDirty);
                Assert.True(first.IsDisposed());

                // second is put back so that EraseCasebook has a diagram to dispose; erasing
                // empties the list and leaves the casebook dirty.
                casebook.Diagrams.Insert(0, second);
                casebook.Store();
                casebook.EraseCasebook();
                Assert.True(casebook.IsDirty);
                Assert.Equal(0, casebook.Diagrams.Count);
                Assert.True(second.IsDisposed());
            }
        }

        [Fact]
        public void SvgFileBecomesOneDiagramAndAMissingSvgEntryFails()
        {
            string svgPath = StandIn.TempPath("single.svg");
            File.WriteAllText(svgPath, StandIn.Svg);
            string brokenPath = StandIn.TempPath("broken.cbkx");
            // The zip holds only metadata.json, which lists one diagram named "gone" that has no
            // entry of its own.
            using (var zip = ZipFile.Open(brokenPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("metadata.json").Open()))
                writer.Write("{\"Description\":\"\",\"Diagrams\":[\"gone\"]}");

            using (var manager = StandIn.Manager())
            using (var casebook = new Casebook())
            {
                casebook.Initialize(manager);
                // A .svg path loads as exactly one diagram holding that SVG text, and the casebook
                // stays clean.
                casebook.LoadFromFile(svgPath);
                Assert.Equal(1, casebook.Diagrams.Count);
                Assert.Equal(StandIn.Svg, casebook.Diagrams.GetDiagram(0).Svg);
                Assert.False(casebook.IsDirty);

                Assert.Contains("Failed to load SVG", Assert.Throws<EditorException>(() => casebook.LoadFromFile(brokenPath)).Message);
            }
        }
    }
}
