/*
 * Runs the library from start to end. It checks for one argument and makes a temp output folder.
 * It starts an EditorManager that logs to a file and to the console, then prints the version and
 * license. It then opens an editor, sets case and vehicle data, loads the SVG, adds a shape,
 * stores it and exports it. Last, it puts the stored SVG into a one-diagram casebook and writes it
 * as .cbkx. The nested using blocks dispose the casebook, then the editor, then the manager.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DiagrammingAPI;

// A host program using the library: starts the editor server, edits the SVG file named on the
// command line, exports it and keeps it in a casebook.
class Program
{
    static async Task<int> Main(string[] args)
    {
        // Zero or several arguments print the usage line and exit with code 2.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe <diagram.svg>");
            return 2;
        }
        // Resolved against the current directory, so the editor gets an absolute path.
        string svgPath = Path.GetFullPath(args[0]);
        string outDir = Path.Combine(Path.GetTempPath(), "DiagrammingAPI-example");
        // Does nothing when the folder already exists, so each run overwrites the same output
        // files.
        Directory.CreateDirectory(outDir);

        using (var manager = new EditorManager(Path.Combine(outDir, "example.log"),
                   (LogItem item) => Console.WriteLine("log: " + item)))
        {
            manager.Initialize(blockUntilConnected: true);
            Console.WriteLine("EditorVersion: " + manager.EditorVersion);
            LicenseStatusInfo license = manager.GetLicenseStatus();
            Console.WriteLine("License: " + license.Status + ", days left " + license.DaysLeft);

            using (Editor editor = manager.NewEditor("{}", (bool busy) => Console.WriteLine("progress: " + busy)))
            {
                editor.CaseData = "{\"caseNumber\":\"C-17\"}";
                editor.VehicleData = "{\"makeCode\":\"FORD\"}";
                Console.WriteLine("CaseData: " + editor.CaseData);

                // VehicleData is printed again after the load, to show what the loaded file leaves
                // in it.
                await editor.LoadFromFileAsync(svgPath);
                Console.WriteLine("Manifest: " + editor.Manifest);
                Console.WriteLine("VehicleData: " + editor.VehicleData);
                editor.AddShapesFromJSON("[{\"type\":\"rect\",\"x\":10,\"y\":10,\"width\":40,\"height\":20}]");
                Console.WriteLine("IsDiagramDirty: " + editor.IsDiagramDirty);
                // This SVG text is reused below as the casebook diagram's content.
                string svg = editor.Store();
                Console.WriteLine("Store: " + svg);

                string exportPath = Path.Combine(outDir, "example-export.svg");
                editor.ExportToFile(exportPath);
                Console.WriteLine("ExportToFile: " + exportPath + " (" + new FileInfo(exportPath).Length + " bytes)");

                using (var casebook = new Casebook())
                {
                    // The casebook must have a manager before it creates diagram editors; without
                    // one it throws EditorException.
                    casebook.Initialize(manager);
                    casebook.Description = "Example casebook";
                    Diagram diagram = casebook.Diagrams.Add();
                    diagram.Title = Path.GetFileNameWithoutExtension(svgPath);
                    diagram.Svg = svg;
                    string cbkxPath = Path.Combine(outDir, "example.cbkx");
                    // Writes a zip holding metadata.json (description and diagram identities) plus
                    // each diagram, clears IsDirty and sets CasebookPath.
                    casebook.StoreToFile(cbkxPath);
                    Console.WriteLine("Casebook: " + cbkxPath + " (" + casebook.Diagrams.Count + " diagram, " +
                                      new FileInfo(cbkxPath).Length + " bytes)");
                }
            }
        }
        return 0;
    }
}
