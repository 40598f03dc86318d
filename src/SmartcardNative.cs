/*
 * Native PC/SC support types: a SafeHandle that owns a context and releases it through
 * UnsafeNativeMethods.ReleaseContext, the reader-state record exchanged with SCardGetStatusChange,
 * and the PC/SC result codes. Each code carries a Description attribute, and the Neptun test
 * expects that text as the exception message when no card is present.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SmartTerminal
{
	/// <summary>
	/// A PC/SC context; releasing it calls SCardReleaseContext.
	/// </summary>
	internal sealed class SmartcardContextSafeHandle : SafeHandle
	{
		/// <summary>
		/// Starts at IntPtr.Zero and so counts as invalid; ownsHandle true makes disposal or
		/// finalization call ReleaseHandle once a real context has been stored.
		/// </summary>
		public SmartcardContextSafeHandle() : base(IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid
		{
			// A zero context means none was established, so disposing an unset handle never calls
			// ReleaseHandle.
			get { return handle == IntPtr.Zero; }
		}

		protected override bool ReleaseHandle()
		{
			// Succeeds only on result 0; releasing an already released context returns
			// InvalidHandle, which the reconnect test checks.
			return UnsafeNativeMethods.ReleaseContext(handle) == 0;
		}
	}

	/// <summary>
	/// The SCARD_READERSTATEW layout that SCardGetStatusChange reads and writes back.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct ReaderState
	{
		internal string Reader;
		internal IntPtr UserData;
		internal CardState CurrentState;
		/// <summary>
		/// SCardGetStatusChange compares CurrentState with the reader and writes what it finds into
		/// EventState.
		/// </summary>
		internal CardState EventState;
		internal int AtrLength;
		/// <summary>
		/// Fixed at 36 bytes to match the native struct; AtrLength says how many of them hold the
		/// ATR.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		internal byte[] Atr;
	}

	/// <summary>
	/// PC/SC result codes.
	/// </summary>
	internal enum SmartcardErrorCode : uint
	{
		[Description("The operation completed successfully.")]
		None = 0,
		[Description("The supplied handle was invalid.")]
		InvalidHandle = 0x80100003,
		[Description("The data buffer to receive returned data is too small for the returned data.")]
		InsufficientBuffer = 0x80100008,
		[Description("The specified reader name is not recognized.")]
		UnknownReader = 0x80100009,
		[Description("The user-specified timeout value has expired.")]
		Timeout = 0x8010000A,
		[Description("The operation requires a smart card, but no smart card is currently in the device.")]
		NoSmartcard = 0x8010000C,
		[Description("Cannot find a smart card reader.")]
		NoReadersAvailable = 0x8010002E,
		[Description("The smart card has been removed, so that further communication is not possible.")]
		RemovedCard = 0x80100069,
	}
}
