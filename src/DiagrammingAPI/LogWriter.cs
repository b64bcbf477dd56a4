namespace DiagrammingAPI
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// Log writer is used internally (API/editor) and is also used by the
    /// client programmer.
    ///
    /// Log messages may arrive via the IPC listener callback on another
    /// thread. Entries written from a thread other than the one that
    /// created the writer are queued, and are emitted by Flush() on the
    /// creating thread.
    /// </summary>
    public class LogWriter
    {
        public static int StringLengthMax { get; set; } = 512;

        /// <summary>
        /// With no callback, every write is dropped, including queued ones.
        /// </summary>
        public bool IsEnabled { get { return (null != _hostLogCallback); } }

        public LogEntryType Level { get; set; } = LogEntryType.Info;

        public LogWriter(Action<LogItem> logCallback, LogEntryType level = LogEntryType.Info)
        {
            _logThreadId = Thread.CurrentThread.ManagedThreadId;
            _hostLogCallback = logCallback;
            Level = level;
        }

        // Composes a log message from a prefix and a body, truncating the body to StringLengthMax.
        static public string ComposeMessage(string prefix, string body)
        {
            string msg = prefix != null ? prefix : "";
            if (!string.IsNullOrEmpty(body))
            {
                msg = msg + (body.Length <= StringLengthMax ? body : body.Substring(0, StringLengthMax) + "...");
            }
            return msg;
        }

        // Flush() is called automatically when Write() is called, but it
        // can also be called explicitly.
        public void Flush()
        {
            if (IsEnabled && _logThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                for (;;)
                {
                    LogItem pendingLogItem = null;
                    if (!_logEntriesPending.TryDequeue(out pendingLogItem))
                    {
                        break;
                    }
                    if (pendingLogItem != null)
                    {
                        _hostLogCallback(pendingLogItem);
                    }
                }
            }
        }

        // Writes a log entry with a context and message.
        public void Write(LogEntryType entryType, string context, string body)
        {
            // A lower enum value means more severe, and an entry passes if it is at least as
            // severe as Level. Errors skip truncation so the full text reaches the host.
            if (IsEnabled && entryType <= Level)
            {
                //NOTE: the editor prepends up to two prefix characters for editor errors,
                //      that are a duplicate of the error level character.  (EL31)
                var message = (LogEntryType.Error == entryType) ? body : ComposeMessage("", body);

                Write(new LogItem(entryType, context, message));
            }
        }

        // Writes a log item.
        public void Write(LogItem item)
        {
            if (null != item)
            {
                // Drains queued entries from other threads first, so the host sees them before
                // this one, in arrival order.
                Flush();
                if (IsEnabled && item.EntryType <= Level)
                {
                    if (_logThreadId == Thread.CurrentThread.ManagedThreadId)
                    {
                        _hostLogCallback(item);
                    }
                    else
                    {
                        // Entries from other threads wait here until Write or Flush runs on the
                        // creating thread. If that never happens, they are never delivered.
                        _logEntriesPending.Enqueue(item);
                    }
                }
            }
        }

        ConcurrentQueue<LogItem> _logEntriesPending = new ConcurrentQueue<LogItem>();
        private Action<LogItem> _hostLogCallback = null;
        private int _logThreadId = 0;
    }
}
