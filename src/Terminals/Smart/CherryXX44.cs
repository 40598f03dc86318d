using ApiLibrary;
using System;
using Terminal.Tools;

namespace SmartTerminal.Terminals.Smart
{
    /// <summary>
    /// Wrapper for one named PC/SC reader with every card call going through CherryClassicApi. Card
    /// type 0 uses the SCard2WBP calls and any other value the I2C calls.
    /// </summary>
    internal sealed class CherryXX44
    {
        /// <summary>
        /// SCardConnect receives this name unchanged, so it has to equal the reader name Windows
        /// lists, index included.
        /// </summary>
        private const string ReaderName = "Cherry SmartTerminal XX44 0";

        /// <summary>
        /// Smartcardleser öffenen
        /// </summary>
        /// <returns></returns>
        private IntPtr scardcontext;
        private uint currentProtocol;

        private int cardHandle;

        /// <summary>
        /// Smartcard neu einlesen
        /// </summary>
        /// <returns></returns>
        internal uint ReConnect()
        {
            /// Disconnect Reader
            DisConnect();
            // Released and zeroed so that SCardEstablishContext writes a new context into it. The
            // disconnect result is not used.
            UnsafeNativeMethods.ReleaseContext(scardcontext);
            scardcontext = IntPtr.Zero;

            ///Greife erneut auf den Reader zu.
            return WinApi.SCardEstablishContext(Constants.SCARD_SCOPE_SYSTEM,
                IntPtr.Zero, IntPtr.Zero, ref scardcontext);
        }
        /// <summary>
        /// Smartcard Lesegeraet trennen.
        /// </summary>
        /// <returns></returns>
        internal uint DisConnect()
        {
            return WinApi.SCardDisconnect(cardHandle, Constants.SCARD_LEAVE_CARD);
        }

        /// <summary>
        /// Initialisierung
        /// </summary>
        /// <returns></returns>
        internal bool SCI2C_Init()
        {
            int i2cspeed = 0;
            // i2cspeed is passed as 0 by ref. Only status 0 returns true.
            int result = CherryClassicApi.SCardI2CInit(cardHandle, ref i2cspeed, 3);
            if (result == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Verbindung mit Smartcardlesegeraet herstellen.
        /// </summary>
        /// <returns></returns>
        internal uint Connect()
        {
            //Reader neu einlesen
            ReConnect();
            //Initialisierung
            currentProtocol = 0;
            // Handle and protocol are filled by SCardConnect through ref, so both are reset before
            // the call.
            cardHandle = 0;
            //Reader Verbindung herstellen.
            return WinApi.SCardConnect(scardcontext, ReaderName, 2u,
                3u, ref cardHandle, ref currentProtocol);
        }

        /// <summary>
        /// Daten auf Smartcard lesen.
        /// </summary>
        /// <param name="cardType"></param>
        /// <param name="pos"></param>
        /// <param name="length"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        internal string Read(int cardType, int pos, int length, Target target)
        {
            uint result = 1;
            // length must be 1 or more, since ref buff[0] on an empty array throws
            // IndexOutOfRangeException.
            byte[] buff = new byte[length];

            if (cardType == 0)
            {
                result = CherryClassicApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                // On a failed read the reader is reconnected once and the read is repeated once,
                // with no further retry.
                if (result != 0)
                {
                    if (Connect() == 0)
                        result = CherryClassicApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                }
            }
            else
            {
                // The I2C read is skipped when bus init fails, leaving result non-zero.
                if (SCI2C_Init())
                    result = (uint)CherryClassicApi.SCardI2CReadData(cardHandle, ref buff[0], length, pos, length);
            }

            // A failed read returns an empty string, as do targets outside the three cases.
            if (result != 0)
                return string.Empty;
            ConvertBytes convert = new ConvertBytes();
            switch (target)
            {
                case Target.ASCII:
                    return convert.ConvertToASC(buff);
                case Target.Decimal:
                    return convert.ConvertToDEC(buff);
                case Target.Hex:
                    return convert.ConvertToHEX(buff);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Daten auf Smartcard schreiben
        /// </summary>
        /// <param name="card"></param>
        /// <param name="position"></param>
        /// <param name="laenge"></param>
        /// <param name="p_2"></param>
        /// <param name="text"></param>
        /// <param name="target"></param>
        /// <returns>Rückgabe 0 Schreiben OK</returns>
        internal int Write(int card, int position, int laenge, int p_2, string text, Target target)
        {
            // Verify is evaluated before the card check, so a PIN is presented even for card 1.
            // Card 1 writes proceed whether or not it succeeds.
            if (Verify() == 0 || card == 1)
            {
                long result;
                byte[] buff = new byte[laenge];
                int hd = 0;

                // Two hex characters make one byte, e.g. "FF01" with laenge 4 gives {0xFF, 0x01,
                // 0x00, 0x00}. Input beyond laenge bytes is ignored. An odd length within that
                // range throws ArgumentOutOfRangeException, and non-hex input throws
                // FormatException.
                for (int x = 0; x < text.Length; x += 2)
                {
                    if (hd < laenge)
                    {
                        buff[hd] = Convert.ToByte(text.Substring(x, 2), 16);
                        hd += 1;
                    }
                }
                if (card == 0)
                    result = CherryClassicApi.SCard2WBPWriteData(cardHandle, laenge, ref buff[0], position);
                else
                {
                    // The init result is discarded and the write is tried anyway.
                    SCI2C_Init();
                    result = CherryClassicApi.SCardI2CWriteData(cardHandle, ref buff[0], laenge, position, laenge);
                }
                if (result == 0)
                    return 0;
            }
            // Returned for a refused PIN on card 0 as well as for a failed write call.
            return 1;
        }

        /// <summary>
        /// Smartcard Verfizieren
        /// </summary>
        /// <returns></returns>
        private int Verify()
        {
            long result = 0;

            // Two 3-byte keys are tried in this order. 0 means one was accepted, and 1 means both
            // were refused.
            byte[] key = new byte[3] { 255, 255, 255 };
            byte[] key2 = new byte[3] { 0x00, 0x00, 0x00 };
            result = CherryClassicApi.SCard2WBPPresentPIN(cardHandle, 3, ref key[0]);
            if (result == 0)
                return 0;
            else
            {
                result = CherryClassicApi.SCard2WBPPresentPIN(cardHandle, 3, ref key2[0]);
                if (result == 0)
                    return 0;
            }
            return 1;
        }
    }
}
