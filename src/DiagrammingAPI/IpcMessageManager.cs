/*
 * Reassembles messages from text that arrives in pieces of any size, and hands each finished
 * message to a callback in arrival order. Text collects in one buffer until a full header is
 * present: the signature followed by a 16-digit decimal length. The header then starts a builder,
 * which takes the following text until that length is met, and any surplus goes back in as the
 * start of the next frame. Text that doesn't begin with the signature is dropped up to the next
 * signature, keeping a short tail in case a signature was split between pieces. One instance keeps
 * the state of one stream.
 */
using System;

namespace DiagrammingAPI
{
    //Represents a semi-structured message received via IPC, supports multiple
    //concurrent streams to support the timing patterns of multi-threading, async
    //I/O, etc. To use this class, construct a manager object with the header signature
    //(port) and the client callback that is fired when a complete message has
    //been received. (This support class requires a specific message structure,
    //with a custom header that identifies the start of a message, the length of
    //the message, and then the message itself.)
    public class IpcMessageManager
    {
        public IpcMessageManager(string signature, Action< string > messageCallback, LogContext logContext)
        {
            this._signature = signature != null ? signature : "";
            this._messageCallback = messageCallback;
            this.Log = logContext;
            // Header size is counted in characters. For the 36-character GUID signature the
            // transport passes, it is 36 + 16 = 52.
            this._headerSize = this._signature.Length + IpcMessageManager._messageLengthDigits;
        }

        public void OnData(string incomingContent)
        {
            // Each pass either looks for a header or feeds text to the open builder. The loop ends
            // once no text is left: either too little is buffered for a header, or the builder
            // took all of it.
            while (!string.IsNullOrEmpty(incomingContent))
            {
                if (null == this._messageUnderConstruction)
                {
                    // Only header searching uses the buffer; text for an already open builder
                    // skips it and goes straight to Append below.
                    this._unparsedContent += incomingContent;
                    string contentAfterHeader;
                    this._messageUnderConstruction = ParseMessageHeader(out contentAfterHeader);
                    if (null == this._messageUnderConstruction)
                    {
                        // No full header yet. The text is already held in _unparsedContent, so it
                        // waits there for the next OnData call.
                        incomingContent = "";
                    }
                    else
                    {
                        incomingContent = contentAfterHeader;
                    }
                }
                if (null != this._messageUnderConstruction)
                {
                    // The builder returns the text beyond its message. That becomes the next
                    // pass's input, so it may begin another frame.
                    incomingContent = this._messageUnderConstruction.Append(incomingContent);
                    if (this._messageUnderConstruction.IsComplete)
                    {
                        this._messageCallback(this._messageUnderConstruction.ToString());
                        this._messageUnderConstruction = null;
                        // loop only continues if there is leftover content
                    }
                }
            }
        }

        private IpcMessageBuilder ParseMessageHeader(out string contentAfterHeader)
        {
            contentAfterHeader = "";
            IpcMessageBuilder messageBuilder = null;
            // Loops until a header is accepted, or until fewer than _headerSize characters remain,
            // which stay buffered for later. Accepting a header empties the buffer, which also
            // ends the loop.
            while (this._unparsedContent.Length >= this._headerSize)
            {
                if ( true == this._unparsedContent.StartsWith(this._signature, StringComparison.Ordinal))
                {
                    // Example: the signature followed by "0000000000000042" gives a message length
                    // of 42.
                    string messageLengthString = this._unparsedContent.Substring(this._signature.Length, _messageLengthDigits);
                    int messageLength = 0;
                    if (int.TryParse(messageLengthString, out messageLength))
                    {
                        // Everything after the header goes back to OnData as message text. The
                        // buffer is emptied because the builder now takes the rest.
                        contentAfterHeader = _unparsedContent.Substring(this._headerSize);
                        this._unparsedContent = "";

                        messageBuilder = new IpcMessageBuilder(messageLength, Log);
                    }
                    else
                    {
                        Log.Error("IpcMessageBuilder: message length parse failure, source data: " + messageLengthString);
                        // Only the signature is dropped, so the text after a bad length field is
                        // searched again for the next signature.
                        this._unparsedContent = this._unparsedContent.Substring(this._signature.Length);
                        RepairUnparsedContent();
                    }
                }
                else
                {
                    Log.Error("IpcMessageManager: header signature not found: " + this._unparsedContent);
                    RepairUnparsedContent();
                }
            }

            return messageBuilder;
        }

        private void RepairUnparsedContent()
        {
            // Below header size nothing is discarded, because later text could still complete a
            // valid header.
            if (this._unparsedContent.Length >= _headerSize)
            {
                int signatureIndex = this._unparsedContent.IndexOf(
                                                this._signature, StringComparison.Ordinal);
                if (-1 == signatureIndex)
                {
                    // No signature found, so only the last signature-length-minus-one characters
                    // are kept; they may be the start of a signature cut off by the read. Example:
                    // 60 buffered characters and a 36-character signature keep the last 35, which
                    // is under the 52-character header, so parsing waits for more text.
                    signatureIndex = this._unparsedContent.Length - (this._signature.Length - 1);
                }
                this.Log.Error("IpcMessageManager: discarding unrecognized content: " +
                               this._unparsedContent.Substring(0, signatureIndex));
                this._unparsedContent = _unparsedContent.Substring(signatureIndex);
            }
        }

        private string _signature;
        private int _headerSize;
        /// <summary>
        /// Must match the 16-digit zero padding that SendMessage in IpcPipeTransport writes.
        /// </summary>
        private const int _messageLengthDigits = 16;
        private IpcMessageBuilder _messageUnderConstruction = null;
        private string _unparsedContent = "";
        private Action<string> _messageCallback;
        private LogContext Log;
    }
}
