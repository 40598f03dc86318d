/*
 * Declares the PC/SC scope and disposition constants and the WINSCARD.DLL calls the Smart readers
 * use to open a context, connect to a named reader and disconnect from it.
 */
using System;
using System.Runtime.InteropServices;

namespace ApiLibrary
{
    internal static class Constants
    {
        internal const uint SCARD_SCOPE_SYSTEM = 2;
        /// <summary>
        /// Passed as the disposition to SCardDisconnect, it leaves the card as it is, with no
        /// reset, power-down or eject.
        /// </summary>
        internal const int SCARD_LEAVE_CARD = 0;
    }

    /// <summary>
    /// The PC/SC calls the Smart readers make. Each returns the PC/SC result code, 0 on success.
    /// </summary>
    internal static class WinApi
    {
        [DllImport("WINSCARD.DLL", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context);

        /// <summary>
        /// Unicode marshals the reader name as a wide string, so the runtime binds the
        /// SCardConnectW entry point.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, ref int cardHandle, ref uint activeProtocol);

        [DllImport("WINSCARD.DLL", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint SCardDisconnect(int cardHandle, int disposition);
    }
}
