/*
 * Tags log lines with a context string. Each level method passes its body, with that level and the
 * current Context, to the shared LogWriter, which does the level filtering and thread handling.
 */
namespace DiagrammingAPI
{
    /// <summary>
    /// Allows the client programmer to enter additional information that
    /// can be useful for searching and filtering.
    /// </summary>
    public class LogContext
    {
        public LogWriter Writer { get; }

        public string Context { get; set; } = "";

        public LogContext(LogWriter writer, string context)
        {
            Writer = writer;
            Context = context;
        }

        /// <summary>
        /// Writer is used without a null check, so the constructor must get a writer. Context is
        /// read on each call, so changing it only affects later entries.
        /// </summary>
        private void Write(LogEntryType entryType, string body)
        {
            Writer.Write(entryType, Context, body);
        }

        public void Error(string body)
        {
            Write(LogEntryType.Error, body);
        }

        public void Warn(string body)
        {
            Write(LogEntryType.Warn, body);
        }

        public void Info(string body)
        {
            Write(LogEntryType.Info, body);
        }

        public void Verbose(string body)
        {
            Write(LogEntryType.Verbose, body);
        }

        public void Debug(string body)
        {
            Write(LogEntryType.Debug, body);
        }

        public void Silly(string body)
        {
            Write(LogEntryType.Silly, body);
        }
    }
}
