// Stand-in for the diagram editor program: the requests of one editor's pipe pair. The diagram is
// SVG text; commands and shapes add elements to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagramEditorStandIn
{
    internal class EditorService : IService
    {
        private static readonly string[] KnownCommands = { "addText", "showGrid", "zoomToFit" };

        private readonly object _lock = new object();
        private readonly Dictionary<string, JToken> _properties = new Dictionary<string, JToken>();
        private string _svg = "";
        private string _savedSvg = "";
        private TaskCompletionSource<bool> _window;

        public async Task<JToken> Dispatch(Connection connection, string method, JArray args)
        {
            switch (method)
            {
                case "Startup":
                    lock (_lock)
                        foreach (var option in (JObject)args[0])
                            _properties[option.Key] = option.Value;
                    return "0";
                case "Get":
                    if ((string)args[0] == "manifest")
                        return new JObject { ["commands"] = new JArray(KnownCommands) };
                    lock (_lock)
                        return _properties.TryGetValue((string)args[0], out JToken value) ? value : null;
                case "Set":
                    lock (_lock)
                        _properties[(string)args[0]] = args[1];
                    return true;
                case "Load":
                    return Load(Svg.Decode((string)args[0]));
                case "LoadFromFile":
                    string path = (string)args[0];
                    if (!File.Exists(path))
                        throw new RpcFault(RpcFault.Parms, "File not found: " + path);
                    return Load(Svg.Find(System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path))));
                case "Store":
                    lock (_lock)
                        return _savedSvg = _svg;
                case "StoreToFile":
                    lock (_lock)
                        File.WriteAllText((string)args[0], _savedSvg = _svg);
                    return true;
                case "ExportImage":
                    lock (_lock)
                        return "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_svg));
                case "ExportToFile":
                    lock (_lock)
                        File.WriteAllText((string)args[0], _svg);
                    return true;
                case "Erase":
                    lock (_lock)
                        _svg = "";
                    return true;
                case "IsDiagramDirty":
                    lock (_lock)
                        return _svg != _savedSvg;
                case "IsDiagramEmpty":
                    lock (_lock)
                        return Svg.Elements(_svg).Count == 0;
                case "ExecuteCommand":
                    ExecuteCommand(connection, args);
                    return true;
                case "GetFieldMeasurements":
                    return FieldMeasurements();
                case "LookupVINs":
                    return LookupVINs((JObject)args[0]);
                case "AddShapesFromJSON":
                    AddShapes((string)args[0]);
                    return true;
                case "OpenEditorWindow":
                    return await OpenWindow();
                case "CloseWindow":
                    Interlocked.Exchange(ref _window, null)?.TrySetResult((bool)args[0]);
                    return true;
                default:
                    throw new RpcFault(RpcFault.Method, "Unknown method: " + method);
            }
        }

        public void OnClosed()
        {
            // The editor was disposed; a window still open closes without keeping changes.
            Interlocked.Exchange(ref _window, null)?.TrySetResult(false);
        }

        private JToken Load(string svg)
        {
            if (svg == null || !Svg.IsSvg(svg))
                throw new RpcFault(RpcFault.Parms, "Not an SVG diagram");
            lock (_lock)
                _svg = _savedSvg = svg;
            return true;
        }

        internal static void RequireKnownCommand(Connection connection, JArray args)
        {
            string name = (string)args[0];
            if (!KnownCommands.Contains(name))
                throw new RpcFault(RpcFault.Method, "Unknown command: " + name);
            connection.Log("info", "Command " + name + " " + new JArray(args.Skip(1)).ToString(Formatting.None));
        }

        /// <summary>
        /// addText adds a text element (plain text, or an object with text, x and y); showGrid sets
        /// the showGrid property; zoomToFit changes nothing here and is only logged.
        /// </summary>
        private void ExecuteCommand(Connection connection, JArray args)
        {
            RequireKnownCommand(connection, args);
            JToken arg = args.Count > 1 ? args[1] : null;
            switch ((string)args[0])
            {
                case "addText":
                    JObject options = arg as JObject ?? new JObject { ["text"] = arg };
                    AddElement(new XElement(Svg.Ns + "text",
                        new XAttribute("x", (string)options["x"] ?? "0"),
                        new XAttribute("y", (string)options["y"] ?? "0"),
                        (string)options["text"] ?? ""));
                    break;
                case "showGrid":
                    if (arg == null || arg.Type != JTokenType.Boolean)
                        throw new RpcFault(RpcFault.Parms, "showGrid takes true or false");
                    lock (_lock)
                        _properties["showGrid"] = arg;
                    break;
            }
        }

        /// <summary>
        /// One element for each shape: {"type":"rect","x":1,...} gives &lt;rect x="1" .../&gt;.
        /// </summary>
        private void AddShapes(string shapeData)
        {
            JArray shapes;
            try
            {
                shapes = JArray.Parse(shapeData);
            }
            catch (JsonException exc)
            {
                throw new RpcFault(RpcFault.Parms, "Shape data is not a JSON array: " + exc.Message);
            }
            foreach (JObject shape in shapes.OfType<JObject>())
            {
                string type = (string)shape["type"];
                if (string.IsNullOrEmpty(type))
                    throw new RpcFault(RpcFault.Parms, "A shape has no type");
                AddElement(new XElement(Svg.Ns + type, shape.Properties()
                    .Where(p => p.Name != "type")
                    .Select(p => new XAttribute(p.Name, p.Value.ToString()))));
            }
        }

        private void AddElement(XElement element)
        {
            lock (_lock)
            {
                XElement root = string.IsNullOrEmpty(_svg) ? new XElement(Svg.Ns + "svg") : XElement.Parse(_svg);
                root.Add(element);
                _svg = root.ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// One measurement for each kind of element in the diagram, with its count.
        /// </summary>
        private JToken FieldMeasurements()
        {
            List<XElement> elements;
            lock (_lock)
                elements = Svg.Elements(_svg);
            return new JObject
            {
                ["Measurements"] = new JArray(elements.GroupBy(e => e.Name.LocalName).Select(g => new JObject
                {
                    ["Name"] = g.Key,
                    ["Items"] = new JArray(new JObject
                    {
                        ["Value"] = g.Count(),
                        ["Confidence"] = 1.0,
                        ["Text"] = g.Count() + " " + g.Key,
                        ["Threshold"] = 0,
                        ["Color"] = new JArray(0, 0, 0)
                    })
                }))
            };
        }

        /// <summary>
        /// Splits the VIN that the vehicle data gives into its parts; nothing is looked up.
        /// </summary>
        private static JToken LookupVINs(JObject vehicleData)
        {
            string vin = (string)vehicleData["vin"];
            if (vin == null || vin.Length != 17)
                throw new RpcFault(RpcFault.Parms, "Vehicle data has no 17-character vin");
            return new JObject
            {
                ["Results"] = new JArray(new JObject
                {
                    ["VIN"] = vin,
                    ["WMI"] = vin.Substring(0, 3),
                    ["VDS"] = vin.Substring(3, 6),
                    ["ModelYearCode"] = vin.Substring(9, 1),
                    ["MakeCode"] = vehicleData["makeCode"]
                })
            };
        }

        /// <summary>
        /// Stays open until CloseWindow: true keeps the changes made meanwhile, false drops them.
        /// </summary>
        private async Task<bool> OpenWindow()
        {
            var window = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Interlocked.CompareExchange(ref _window, window, null) != null)
                throw new RpcFault(RpcFault.Parms, "The editor window is already open");
            string before;
            lock (_lock)
                before = _svg;
            bool keep = await window.Task;
            if (!keep)
                lock (_lock)
                    _svg = before;
            return keep;
        }
    }

    internal static class Svg
    {
        public static readonly XNamespace Ns = "http://www.w3.org/2000/svg";

        /// <summary>
        /// A "data:...;base64," URI or plain base64 is decoded; other text is taken as it is.
        /// </summary>
        public static string Decode(string text)
        {
            if (text == null)
                return null;
            string payload = text.StartsWith("data:", StringComparison.Ordinal) && text.Contains(";base64,")
                ? text.Substring(text.IndexOf(";base64,", StringComparison.Ordinal) + 8) : text;
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// The first &lt;svg ...&gt;...&lt;/svg&gt; in the text, or null.
        /// </summary>
        public static string Find(string text)
        {
            int start = text.IndexOf("<svg", StringComparison.Ordinal);
            int end = text.LastIndexOf("</svg>", StringComparison.Ordinal);
            return start >= 0 && end > start ? text.Substring(start, end + 6 - start) : null;
        }

        public static bool IsSvg(string text)
        {
            try
            {
                return XElement.Parse(text).Name.LocalName == "svg";
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        public static List<XElement> Elements(string svg)
        {
            return string.IsNullOrEmpty(svg) ? new List<XElement>() : XElement.Parse(svg).Descendants().ToList();
        }
    }
}
