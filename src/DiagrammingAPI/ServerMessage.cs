namespace DiagrammingAPI
{
    // Convenience class for passing return values as output parameters.
    // This is mainly helpful when needing to pass multiple values back
    // from a function call. Also, structures cross run-time environments
    // better than custom classes or Tuples.
    public class ServerMessage
    {
        /// <summary>
        /// A null or empty message is stored as "", so message is never null.
        /// </summary>
        public ServerMessage(TransportResult res, string msg = "")
        {
            this.result = res;
            this.message = string.IsNullOrEmpty(msg) ? "" : msg;
        }

        public TransportResult result { get; set; }
        public string message { get; set; }
    }
}
