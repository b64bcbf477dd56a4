// Stand-in for the diagram editor program: one pipe pair to the library, with its own framing and
// JSON-RPC code so that a fault in the library's side shows.
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagramEditorStandIn
{
    /// <summary>
    /// An error answer: code and message of a JSON-RPC error.
    /// </summary>
    internal class RpcFault : Exception
    {
        public const int License = -32002;
        public const int Method = -32601;
        public const int Parms = -32600;

        public int Code { get; }

        public RpcFault(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// What a connection serves: the main pipe pair or an editor's. A request runs in the order it
    /// came until it waits (a window stays open while the next requests are answered).
    /// </summary>
    internal interface IService
    {
        Task<JToken> Dispatch(Connection connection, string method, JArray args);
        void OnClosed();
    }

    internal class Connection
    {
        private static readonly string[] LogLevels = { "error", "warn", "info", "verbose", "debug", "silly" };
        // Nothing is logged until ConfigureLog names a level.
        private static volatile int _logLevel = -1;

        private readonly string _root;
        private readonly IService _service;
        private readonly object _writeLock = new object();
        private NamedPipeClientStream _requests;
        private NamedPipeClientStream _responses;

        public Connection(string root, IService service)
        {
            _root = root;
            _service = service;
        }

        public static void ConfigureLog(string level)
        {
            int index = Array.IndexOf(LogLevels, level);
            if (index < 0)
                throw new RpcFault(RpcFault.Parms, "Unknown log level: " + level);
            _logLevel = index;
        }

        /// <summary>
        /// The library writes on "&lt;root&gt;-Request" and reads "&lt;root&gt;-Response"; this side is
        /// the client of both.
        /// </summary>
        public void Connect()
        {
            _requests = new NamedPipeClientStream(".", _root + "-Request", PipeDirection.In);
            _responses = new NamedPipeClientStream(".", _root + "-Response", PipeDirection.Out);
            _requests.Connect(30000);
            _responses.Connect(30000);
        }

        /// <summary>
        /// Reads frames until the library closes the pipe; each request is a task of its own.
        /// A frame is the root, the body's length in UTF-16 characters as 16 digits, then the body.
        /// </summary>
        public void Serve()
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[32768];
            var chars = new char[32768];
            var pending = new StringBuilder();
            int headerLength = _root.Length + 16;
            int read;
            while ((read = _requests.Read(bytes, 0, bytes.Length)) > 0)
            {
                int count = decoder.GetChars(bytes, 0, read, chars, 0);
                pending.Append(chars, 0, count);
                while (pending.Length >= headerLength)
                {
                    string text = pending.ToString();
                    int start = text.IndexOf(_root, StringComparison.Ordinal);
                    if (start != 0)
                    {
                        // Skips what is not a frame, keeping a tail that may begin the next root.
                        pending.Remove(0, start > 0 ? start : pending.Length - _root.Length + 1);
                        continue;
                    }
                    int bodyLength = int.Parse(text.Substring(_root.Length, 16));
                    if (pending.Length < headerLength + bodyLength)
                        break;
                    string body = text.Substring(headerLength, bodyLength);
                    pending.Remove(0, headerLength + bodyLength);
                    _ = Handle(body);
                }
            }
            _service.OnClosed();
        }

        private async Task Handle(string body)
        {
            JObject request;
            try
            {
                request = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException exc)
            {
                Log("error", "Unreadable request: " + exc.Message);
                return;
            }
            JToken id = request["id"];
            string method = (string)request["method"];
            if (request.Value<bool?>("acknowledge") == true)
                Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["acknowledge"] = true });
            try
            {
                JToken result = await _service.Dispatch(this, method, request["params"] as JArray ?? new JArray());
                Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result ?? JValue.CreateNull() });
            }
            catch (Exception exc)
            {
                RpcFault fault = exc as RpcFault ?? new RpcFault(-32001, method + " failed: " + exc.Message);
                Log("error", method + ": " + fault.Message);
                Send(new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["error"] = new JObject { ["code"] = fault.Code, ["message"] = fault.Message }
                });
            }
        }

        /// <summary>
        /// Sends a log entry at the configured level or above (more severe).
        /// </summary>
        public void Log(string level, string body)
        {
            if (Array.IndexOf(LogLevels, level) > _logLevel)
                return;
            Send(new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "log",
                ["params"] = new JObject
                {
                    ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                    ["level"] = level,
                    ["body"] = body
                }
            });
        }

        private void Send(JObject message)
        {
            string body = message.ToString(Formatting.None);
            byte[] frame = Encoding.UTF8.GetBytes(_root + body.Length.ToString("D16") + body);
            lock (_writeLock)
            {
                try
                {
                    _responses.Write(frame, 0, frame.Length);
                    _responses.Flush();
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine("Write failed: " + exc.Message);
                }
            }
        }
    }
}
