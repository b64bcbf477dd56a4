using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagrammingAPI
{
    /// <summary>
    /// A JSON-RPC 2.0 request to the editor server. RpcClient assigns the id when it sends it.
    /// </summary>
    public class RpcRequest
    {
        [JsonProperty("jsonrpc")]
        public string jsonrpc = "2.0";

        [JsonProperty("id")]
        public int id;

        [JsonProperty("method")]
        public string method;

        [JsonProperty("params")]
        public List<object> parameters = new List<object>();

        /// <summary>
        /// Asks the server to acknowledge the request at once; an acknowledged request no longer
        /// times out and waits for its answer. Written only when set.
        /// </summary>
        [JsonProperty("acknowledge", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool acknowledge;

        public RpcRequest(string method, params object[] args)
        {
            this.method = method;
            AddArguments(args);
        }

        public void AddArgument(object arg)
        {
            parameters.Add(arg);
        }

        public void AddArguments(object[] args)
        {
            if (args != null)
            {
                parameters.AddRange(args);
            }
        }

        /// <summary>
        /// A JObject is returned as it is, a string is parsed as a JSON object (other text throws
        /// JsonReaderException), null or an empty string gives an empty object, and any other
        /// object is converted through JObject.FromObject.
        /// </summary>
        public static JObject ToJObject(object value)
        {
            if (value is JObject jobject)
            {
                return jobject;
            }
            if (value == null || (value is string empty && empty.Length == 0))
            {
                return new JObject();
            }
            if (value is string text)
            {
                return JObject.Parse(text);
            }
            return JObject.FromObject(value);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
