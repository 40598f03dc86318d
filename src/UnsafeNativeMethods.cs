/*
 * Declares the WinSCard entry points used for smart card access; each returns the raw status code
 * as an unsigned value.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartTerminal
{
	internal sealed class UnsafeNativeMethods
	{
		[DllImport("WINSCARD.DLL", EntryPoint = "SCardEstablishContext", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern uint EstablishContext(
			ScopeOption scope,
			IntPtr reserved1,
			IntPtr reserved2,
			ref SmartcardContextSafeHandle context);

		[DllImport("WINSCARD.DLL", EntryPoint = "SCardReleaseContext", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern uint ReleaseContext(
			IntPtr context);

		/// <summary>
		/// With a null readers buffer, the call only writes the needed length in characters to
		/// size; with a buffer, it writes the reader names, separated by '\0'.
		/// </summary>
		[DllImport("WINSCARD.DLL", EntryPoint = "SCardListReaders", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern uint ListReaders(
			SmartcardContextSafeHandle context,
			string groups,
			string readers,
			ref int size);

		/// <summary>
		/// Blocks until some reader's state differs from the CurrentState passed in, or until the
		/// timeout in milliseconds runs out, and writes the new EventState back into the array.
		/// </summary>
		[DllImport("WINSCARD.DLL", EntryPoint = "SCardGetStatusChange", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern uint GetStatusChange(
			[In, Out] SmartcardContextSafeHandle context,
			[In, Out] int timeout,
			[In, Out] ReaderState[] states,
			[In, Out] int count);
	}
}
