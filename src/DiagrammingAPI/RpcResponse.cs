using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DiagrammingAPI
{
    /// <summary>
    /// An answer from the editor server: a result, or an error with a JsonRpcErrorCode.
    /// </summary>
    public class RpcResponse
    {
        public int id;
        public JToken result;
        public RpcError error;

        public class RpcError
        {
            public JsonRpcErrorCode code;
            public string message;
        }

        /// <summary>
        /// An object or array is returned as its JToken, a primitive as its .NET value, so that
        /// (bool)GetResult() works for a boolean result.
        /// </summary>
        public object GetResult()
        {
            if (result is JValue value)
            {
                return value.Value;
            }
            return result;
        }

        /// <summary>
        /// A string result as its text, anything else as compact JSON.
        /// </summary>
        public string GetResultString()
        {
            if (result == null)
            {
                return "";
            }
            if (result.Type == JTokenType.String)
            {
                return (string)result;
            }
            return result.ToString(Formatting.None);
        }

        /// <summary>
        /// The error's message, with its code when includeCode is set; null when there is no
        /// error.
        /// </summary>
        public string GetExceptionMessage(bool includeCode)
        {
            if (error == null)
            {
                return null;
            }
            string message = string.IsNullOrEmpty(error.message) ? "Unspecified error." : error.message;
            return includeCode ? message + " (" + error.code.ToString() + ")" : message;
        }
    }
}
