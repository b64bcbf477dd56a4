/*
 * Holds one log entry as a COM-visible object and formats it. Entries come either from local code,
 * stamped with the current time, or from a server log map whose date, level and body keys are
 * parsed. A fixed table maps the six levels to lowercase labels, used both to print levels and to
 * read them back from server entries. ToString gives one padded line for display, and
 * GetLogEntryItems gives the same fields unpadded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DiagrammingAPI
{
    [ComVisible(true)]
    [Guid("A8120A19-4C13-4C93-9B6C-04AEC0815BA3")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ILogItem))]
    [ProgId("DiagrammingAPI.LogItem")]
    public class LogItem : ILogItem
    {
        public DateTime Timestamp
        {
            get
            {
                return _timestamp;
            }
        }

        public LogEntryType EntryType
        {
            get
            {
                return _logEntryType;
            }
        }

        public string Context
        {
            get
            {
                return _context;
            }
        }

        public string MessageBody
        {
            get
            {
                return _messageBody;
            }
        }

        public LogItem()
        {
            _timestamp = DateTime.Now;
            _logEntryType = LogEntryType.Info;
            _context = "";
            _messageBody = "";
        }

        public LogItem(LogEntryType et, string context, string message)
        {
            _timestamp = DateTime.Now;
            _logEntryType = et;
            _context = context;
            _messageBody = message;
        }

        internal LogItem(Object serverLogItem, string context)
        {
            // Anything that isn't a dictionary is rejected with EditorException before the cast.
            if (serverLogItem.GetType().Name != "Dictionary`2")
            {
                throw new EditorException("Log info format error.");
            }
            this._context = context;
            Dictionary<string, Object> logItemMap = (Dictionary<string, Object>)serverLogItem;
            // A leading '@' is trimmed. AssumeUniversal reads a time without a zone as UTC and
            // returns it converted to local time, like the DateTime.Now stamps of the other
            // constructors.
            this._timestamp = DateTime.Parse(GetProperty("date", logItemMap).TrimStart('@'), null, DateTimeStyles.AssumeUniversal);
            // The level text must match a label exactly, case included, or ReverseLookup throws.
            this._logEntryType = ReverseLookup(GetProperty("level", logItemMap));
            this._messageBody = GetProperty("body", logItemMap);
        }

        /// <summary>
        /// Gives the longest label, 7 for "verbose", which sets the width of the level column.
        /// </summary>
        public static int DescriptionMaxLen()
        {
            int max = 0;
            foreach (KeyValuePair<LogEntryType, string> kvp in _entryTypeLookup)
            {
                max = Math.Max(max, Lookup(kvp.Key).Length);
            }
            return max;
        }

        static string GetProperty(string propName, Dictionary<string, Object> logItemMap)
        {
            Object propVal;
            if (logItemMap.TryGetValue(propName, out propVal))
            {
                return propVal.ToString();
            }
            // A missing key throws EditorException naming the key.
            throw new EditorException("Log entry " + propName + " lookup failed.");
        }

        static private Dictionary<LogEntryType, string> _entryTypeLookup = new Dictionary<LogEntryType, string>()
        {
            { LogEntryType.Error,   "error" },
            { LogEntryType.Warn,    "warn" },
            { LogEntryType.Info,    "info" },
            { LogEntryType.Verbose, "verbose" },
            { LogEntryType.Debug,   "debug" },
            { LogEntryType.Silly,   "silly" }
        };

        public static string Lookup(LogEntryType entryType)
        {
            string entryString = "    ";
            _entryTypeLookup.TryGetValue(entryType, out entryString);
            return entryString;
        }

        public static LogEntryType ReverseLookup(string entryType)
        {
            foreach (var item in _entryTypeLookup)
            {
                if (item.Value == entryType)
                {
                    return item.Key;
                }
            }
            throw new EditorException("Invalid log entry type: " + entryType);
        }

        public override string ToString()
        {
            string timestampFormatted = _timestamp.ToString("yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture);
            // Example: level Info prints as "info   " and context "ui" as "ui "; an empty context
            // prints three spaces. Literal backslash-n pairs in the body become real line breaks.
            return  "[" + timestampFormatted + "] [" + Lookup(_logEntryType).PadRight(DescriptionMaxLen()) + "] [" +
                    (string.IsNullOrEmpty(_context) ? "   " : _context.PadRight(3)) + "] " + _messageBody.Replace("\\n", "\r\n");
        }

        public string[] GetLogEntryItems()
        {
            string timestampFormatted = _timestamp.ToString("yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture);
            // Unlike ToString, nothing is padded or converted; a null context becomes an empty
            // string.
            return new string[] { timestampFormatted, Lookup(_logEntryType), _context != null ? _context : "", _messageBody };
        }

        private DateTime _timestamp;
        private LogEntryType _logEntryType;
        private string _context;
        private string _messageBody;
    }
}
