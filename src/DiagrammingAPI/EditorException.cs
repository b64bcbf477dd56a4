/*
 * Defines the editor's exception types, each stamping a fixed HResult so COM clients can tell
 * editor failures apart. A derived constructor runs the base constructor, which sets the generic
 * code, and then overwrites it with its own, so each type reports only its own HResult.
 */
using System;
using System.Runtime.Serialization;

namespace DiagrammingAPI
{
	/// <summary>
	/// Class to encapsulate Diagramming Editor exceptions.
	/// </summary>
	/// <remarks>
	/// Class captures exceptional events concering DiagrammingEditor. To be caught by clients when method calls fail.
	/// </remarks>
	[Serializable]
	public class EditorException : Exception
	{
		/// <summary>
		/// The unchecked cast is required because the hex value has its high bit set and does not
		/// fit a signed Int32 otherwise.
		/// </summary>
		public const int HResultEditorException = unchecked((Int32)0x8004F001);

		/// <summary>
		/// If resp is null or yields no message, the message falls back to "Unspecified error."
		/// </summary>
		public EditorException(RpcResponse resp)
			: base(resp?.GetExceptionMessage(false) ?? "Unspecified error.")
		{
			HResult = HResultEditorException;
		}

		public EditorException(RpcResponse resp, Exception eInner)
			: base(resp?.GetExceptionMessage(false) ?? "Unspecified error.", eInner)
		{
			HResult = HResultEditorException;
		}

		public EditorException(String strError)
			: base(strError)
		{
			HResult = HResultEditorException;
		}

		public EditorException(String strError, Exception eInner)
			: base(strError, eInner)
		{
			HResult = HResultEditorException;
		}

		protected EditorException()
		{
			HResult = HResultEditorException;
		}

		/// <summary>
		/// The HResult restored by base deserialization is overwritten with the fixed code.
		/// </summary>
		protected EditorException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			HResult = HResultEditorException;
		}
	}

	/// <summary>
	/// Editor.Load catches and rethrows this type before its general EditorException handler, so
	/// licensing failures skip the casebook-decoding retry.
	/// </summary>
	[Serializable]
	public class EditorNotLicensedException : EditorException
	{
		public static Int32 HResultNotLicensedException { get; } = unchecked((Int32)0x8004F002);

		public EditorNotLicensedException(String strError)
			: base(strError)
		{
			HResult = HResultNotLicensedException;
		}

		public EditorNotLicensedException(String strError, Exception eInner)
			: base(strError, eInner)
		{
			HResult = HResultNotLicensedException;
		}

		protected EditorNotLicensedException()
		{
			HResult = HResultNotLicensedException;
		}

		protected EditorNotLicensedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			HResult = HResultNotLicensedException;
		}
	}

	/// <summary>
	/// Callers catching EditorException also receive this type, identifiable by HResult.
	/// </summary>
	[Serializable]
	public class EditorNotInstalledException : EditorException
	{
		public static Int32 HResultNotInstalledException { get; } = unchecked((Int32)0x8004F003);

		public EditorNotInstalledException(String strError)
			: base(strError)
		{
			HResult = HResultNotInstalledException;
		}

		public EditorNotInstalledException(String strError, Exception eInner)
			: base(strError, eInner)
		{
			HResult = HResultNotInstalledException;
		}

		protected EditorNotInstalledException()
		{
			HResult = HResultNotInstalledException;
		}

		protected EditorNotInstalledException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			HResult = HResultNotInstalledException;
		}
	}
}
