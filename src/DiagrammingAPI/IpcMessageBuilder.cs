/*
 * Rebuilds one message of known length from pieces that arrive in chunks. Each Append stores at
 * most the characters still expected and returns any overflow, which belongs to the next message,
 * so a reader can pass the leftover to a new builder. IsComplete becomes true once the count
 * received equals the expected length, and ToString then gives the message.
 */
using System;
using System.Text;

namespace DiagrammingAPI
{
    public class IpcMessageBuilder
    {
        private LogContext Log;
        private string _logEntryPrefix;
        private int _messagePartsReceived;

        private StringBuilder _contentBuilder;
        private Int32 _lengthExpected;
        private Int32 _lengthReceived;

        public IpcMessageBuilder(Int32 messageLengthExpected, LogContext logContext)
        {
            _lengthExpected = messageLengthExpected;
            _lengthReceived = 0;
            _logEntryPrefix = "<==";
            _contentBuilder = new StringBuilder(messageLengthExpected);
            _messagePartsReceived = 0;
            Log = logContext;
        }

        public string Append(string incomingContent)
        {
            // Null or empty pieces return an empty string without counting as a part.
            if (string.IsNullOrEmpty(incomingContent))
            {
                return "";
            }

            // Once the message is complete, all input is returned unchanged as overflow.
            if (IsComplete)
            {
                return incomingContent;
            }

            Int32 remainingContentLength = _lengthExpected - _lengthReceived;
            _messagePartsReceived++;
            if (Log.Writer.IsEnabled && Log.Writer.Level >= LogEntryType.Debug)
            {
                // Every tenth piece adds one '=' to the debug log prefix.
                if (_messagePartsReceived % 10 == 0)
                {
                    _logEntryPrefix += "=";
                }
                Log.Debug(_logEntryPrefix + " " + incomingContent);
            }
            if (incomingContent.Length <= remainingContentLength)
            {
                _contentBuilder.Append(incomingContent);
                _lengthReceived += incomingContent.Length;
                return "";
            }
            else
            {
                // Example: expecting 10 with 7 received leaves 3, so a 5-character piece stores
                // its first 3 and returns the last 2.
                _contentBuilder.Append(incomingContent.Substring(0, remainingContentLength));
                _lengthReceived = _lengthExpected;
                return incomingContent.Substring(remainingContentLength);
            }
        }

        public Boolean IsComplete
        {
            get
            {
                return _lengthReceived == _lengthExpected;
            }

        }
        public override string ToString()
        {
            return _contentBuilder.ToString();
        }

    }
}
