/*
 * Defines the exception thrown when a requested capability is not available. Each of its four
 * constructors, including the serialization one, stamps the same fixed HResult, so callers can
 * tell this failure apart from other EditorException errors by code alone.
 */
using System;
using System.Runtime.Serialization;

namespace DiagrammingAPI
{
    [Serializable]
    public class EditorCapabilityNotSupportedException : EditorException
    {
        public static int HResultCapabilityNotSupportedException { get; } = -2147160060;

        public EditorCapabilityNotSupportedException(string strError) : base(strError)
        {
            HResult = HResultCapabilityNotSupportedException;
        }
        public EditorCapabilityNotSupportedException(string strError, Exception eInner) : base(strError, eInner)
        {
            HResult = HResultCapabilityNotSupportedException;
        }
        protected EditorCapabilityNotSupportedException()
        {
            HResult = HResultCapabilityNotSupportedException;
        }
        /// <summary>
        /// Base state is restored first, then HResult is overwritten, so a deserialized instance
        /// still carries the fixed code.
        /// </summary>
        protected EditorCapabilityNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            HResult = HResultCapabilityNotSupportedException;
        }
    }
}
