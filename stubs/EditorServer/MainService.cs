// Stand-in for the diagram editor program: the requests of the main pipe pair.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DiagramEditorStandIn
{
    internal class MainService : IService
    {
        private bool _uiEnabled = true;
        private string _templateLocation;
        private TaskCompletionSource<bool> _licenseWindow;

        public async Task<JToken> Dispatch(Connection connection, string method, JArray args)
        {
            switch (method)
            {
                case "GetVersion":
                    return Program.Version;
                case "ConfigureLog":
                    Connection.ConfigureLog((string)args[0]);
                    return true;
                case "NewEditor":
                    return NewEditor(connection, (string)args[0]);
                case "Get":
                    RequireUiEnabled((string)args[0]);
                    return _uiEnabled;
                case "Set":
                    RequireUiEnabled((string)args[0]);
                    _uiEnabled = (bool)args[1];
                    return true;
                case "ExecuteCommand":
                    EditorService.RequireKnownCommand(connection, args);
                    return true;
                case "SetTemplateLocation":
                    _templateLocation = (string)args[0];
                    return true;
                case "EnableCustomTemplates":
                    return EnableCustomTemplates((string)args[1] ?? _templateLocation, (bool)args[2]);
                case "DisableCustomTemplates":
                    return true;
                case "GetLicenseStatus":
                    // Unlicensed: there is no licence here.
                    return new JObject
                    {
                        ["returnCode"] = 0,
                        ["message"] = "",
                        ["licenseTypeVal"] = 0,
                        ["daysLeft"] = 0,
                        ["isLicenseValid"] = false,
                        ["features"] = new JArray()
                    };
                case "ActivateLicense":
                    throw new RpcFault(RpcFault.License, "License activation refused: no licence server is reachable");
                case "SetNetworkLicenseDir":
                    string dir = (string)args[0];
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                        throw new RpcFault(RpcFault.Parms, "Network license folder does not exist: " + dir);
                    return true;
                case "PrepareLicenseWindow":
                    // No window here: handle 0.
                    return "0";
                case "OpenLicenseWindow":
                    return await OpenLicenseWindow();
                case "CloseLicenseWindow":
                    Interlocked.Exchange(ref _licenseWindow, null)?.TrySetResult(true);
                    return true;
                case "DestroyLicenseWindow":
                    // Releases what PrepareLicenseWindow made; an open window stays open.
                    return true;
                case "LoadCasebookFromFile":
                    string path = (string)args[0];
                    if (!File.Exists(path))
                        throw new RpcFault(RpcFault.Parms, "Casebook file not found: " + path);
                    return CasebookJson(Path.GetFileNameWithoutExtension(path), System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
                case "LoadCasebookFromString":
                    return CasebookJson("", Svg.Decode((string)args[0]));
                default:
                    throw new RpcFault(RpcFault.Method, "Unknown method: " + method);
            }
        }

        public void OnClosed()
        {
            // The library closed the main pipe: the editor program ends.
            Environment.Exit(0);
        }

        private static void RequireUiEnabled(string name)
        {
            if (name != "uiEnabled")
                throw new RpcFault(RpcFault.Parms, "Unknown property: " + name);
        }

        private static JToken NewEditor(Connection connection, string token)
        {
            var editor = new Connection(token, new EditorService());
            editor.Connect();
            Task.Factory.StartNew(editor.Serve, TaskCreationOptions.LongRunning);
            connection.Log("info", "New editor " + token);
            return true;
        }

        private static JToken EnableCustomTemplates(string location, bool successWhenLocationUnavailable)
        {
            if (!successWhenLocationUnavailable && (string.IsNullOrEmpty(location) || !Directory.Exists(location)))
                throw new RpcFault(RpcFault.Parms, "Template location does not exist: " + location);
            return true;
        }

        /// <summary>
        /// Stays open until CloseLicenseWindow.
        /// </summary>
        private Task<bool> OpenLicenseWindow()
        {
            var window = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Interlocked.CompareExchange(ref _licenseWindow, window, null) != null)
                throw new RpcFault(RpcFault.Parms, "The license window is already open");
            return window.Task;
        }

        /// <summary>
        /// A casebook of one diagram holding the SVG found in the text.
        /// </summary>
        private static JToken CasebookJson(string title, string text)
        {
            string svg = Svg.Find(text);
            if (svg == null)
                throw new RpcFault(RpcFault.Parms, "No diagram found in the casebook");
            return new JObject
            {
                ["Description"] = "",
                ["Diagrams"] = new JArray(new JObject { ["Title"] = title, ["Description"] = "", ["Svg"] = svg })
            };
        }
    }
}
