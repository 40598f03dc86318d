using ApiLibrary;
using System;
using Terminal.Tools;

namespace SmartTerminal.Terminals.Smart
{
    /// <summary>
    /// Wrapper for one named PC/SC reader. Card type 0 goes through the SCard2WBP calls and every
    /// other value through the I2C calls.
    /// </summary>
    internal sealed class CherryXX7X
    {
        /// <summary>
        /// The name is handed to SCardConnect verbatim and must match the installed reader name
        /// exactly.
        /// </summary>
        private const string ReaderName = "Cherry SmartTerminal XX7X 0";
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
            // Released and reset so that SCardEstablishContext stores a new context. The
            // disconnect status is dropped.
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
        /// Verbindung mit Smartcardlesegeraet herstellen.
        /// </summary>
        /// <returns></returns>
        internal uint Connect()
        {
            //Reader neu einlesen
            ReConnect();
            //Initialisierung
            currentProtocol = 0;
            // Both are outputs of SCardConnect by ref and are cleared before it runs.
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
            // A length of 0 makes ref buff[0] throw IndexOutOfRangeException, so at least 1 is
            // required.
            byte[] buff = new byte[length];

            if (cardType == 0)
            {
                result = CherryDualApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                // One reconnect and one repeated read follow a failure. Nothing more is tried
                // after that.
                if (result != 0)
                {
                    if (Connect() == 0)
                        result = CherryDualApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                }
            }
            else
            {
                // If bus init fails the I2C read does not run, and result stays non-zero.
                if (SCI2C_Init())
                    result = (uint)CherryDualApi.SCardI2CReadData(cardHandle, ref buff[0], length, pos, length);
            }

            // A failed read returns an empty string, and so does any other target.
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
            // Verify always runs first, so a PIN is presented for card 1 too, though card 1 writes
            // happen either way.
            if (Verify() == 0 || card == 1)
            {
                long result;
                byte[] buff = new byte[laenge];
                int hd = 0;

                // Each pair of hex characters becomes one byte. For example "0102" with laenge 2
                // gives {0x01, 0x02}. Extra characters past laenge bytes are skipped. An odd
                // length within range throws ArgumentOutOfRangeException and non-hex characters
                // throw FormatException.
                for (int x = 0; x < text.Length; x += 2)
                {
                    if (hd < laenge)
                    {
                        buff[hd] = Convert.ToByte(text.Substring(x, 2), 16);
                        hd += 1;
                    }
                }
                if (card == 0)
                    result = CherryDualApi.SCard2WBPWriteData(cardHandle, laenge, ref buff[0], position);
                else
                {
                    // The write is attempted even when bus init reports failure.
                    SCI2C_Init();
                    result = CherryDualApi.SCardI2CWriteData(cardHandle, ref buff[0], laenge, position, laenge);
                }
                if (result == 0)
                    return 0;
            }
            // 1 is returned both when card 0 refuses both keys and when the write call fails.
            return 1;
        }

        /// <summary>
        /// Initialisierung
        /// </summary>
        /// <returns></returns>
        internal bool SCI2C_Init()
        {
            int i2cspeed = 0;
            // Init uses CherryClassicApi although the data calls in this class use CherryDualApi.
            // Only status 0 is success.
            int result = CherryClassicApi.SCardI2CInit(cardHandle, ref i2cspeed, 3);
            if (result == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Smartcard Verfizieren
        /// </summary>
        /// <returns></returns>
        private int Verify()
        {
            long result = 0;
            // Two 3-byte keys are presented in turn, and the first accepted one ends the check
            // with 0.
            byte[] key = new byte[3] { 255, 255, 255 };
            byte[] key2 = new byte[3] { 0x00, 0x00, 0x00 };
            result = CherryDualApi.SCard2WBPPresentPIN(cardHandle, 3, ref key[0]);
            if (result == 0)
                return 0;
            else
            {
                result = CherryDualApi.SCard2WBPPresentPIN(cardHandle, 3, ref key2[0]);
                if (result == 0)
                    return 0;
            }
            return 1;
        }
    }
}
