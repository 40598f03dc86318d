using ApiLibrary;
using System;
using Terminal.Tools;

namespace SmartTerminal.Terminals.Smart
{
    /// <summary>
    /// Wrapper for one named PC/SC reader. Card type 0 uses the SCard2WBP calls and any other value
    /// uses the I2C calls.
    /// </summary>
    internal sealed class CherryNeptun
    {
        /// <summary>
        /// SCardConnect takes this name as it is, so it must match the reader name Windows reports,
        /// including the trailing index.
        /// </summary>
        private const string ReaderName = "Cherry Neptun Dual Interface Reader 0";
        private IntPtr scardcontext;
        private uint currentProtocol;
        private int cardHandle;

        /// <summary>
        /// Smartcard neu Einlesen
        /// </summary>
        /// <returns></returns>
        internal uint ReConnect()
        {
            /// Disconnect Reader
            DisConnect();
            // Released and cleared so that SCardEstablishContext writes a fresh context. The
            // disconnect status is not used.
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
            // SCardConnect fills both of these through ref, so they are reset before the call.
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
            // length must be at least 1, because the native calls get ref buff[0] and that throws
            // IndexOutOfRangeException on an empty array.
            byte[] buff = new byte[length];

            if (cardType == 0)
            {
                result = CherryDualApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                // A failed read gets one reconnect and one retry. A second failure is not retried.
                if (result != 0)
                {
                    if (Connect() == 0)
                        result = CherryDualApi.SCard2WBPReadData(cardHandle, length, ref buff[0], pos);
                }
            }
            else
            {
                // The I2C read runs only if bus init succeeds. Otherwise result stays non-zero.
                if (SCI2C_Init())
                    result = (uint)CherryDualApi.SCardI2CReadData(cardHandle, ref buff[0], length, pos, length);
            }

            // A failed read gives an empty string, and so does an unknown target.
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
        /// Daten auf Smartcard Schreiben.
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
            // Verify runs first even for card 1, so a PIN is always presented. For card 1 the
            // write goes ahead whatever Verify returns.
            if (Verify() == 0 || card == 1)
            {
                long result;
                byte[] buff = new byte[laenge];
                int hd = 0;

                // text is hex, two characters per byte. For example "0A1B" with laenge 3 gives
                // {0x0A, 0x1B, 0x00}. Characters past laenge bytes are skipped. An odd length
                // inside that range throws ArgumentOutOfRangeException, and non-hex characters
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
                    // The init status is ignored, so the write is attempted even if bus init
                    // failed.
                    SCI2C_Init();
                    result = CherryDualApi.SCardI2CWriteData(cardHandle, ref buff[0], laenge, position, laenge);
                }
                if (result == 0)
                    return 0;
            }
            // 1 covers both a refused PIN on card 0 and a non-zero write status.
            return 1;
        }

        /// <summary>
        /// Initialisierung
        /// </summary>
        /// <returns></returns>
        internal bool SCI2C_Init()
        {
            int i2cspeed = 0;
            // Bus init goes through CherryClassicApi while the data calls here use CherryDualApi.
            // i2cspeed goes in as 0 by ref, and only status 0 counts as success.
            int result = CherryClassicApi.SCardI2CInit(cardHandle, ref i2cspeed, 3);
            if (result == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Smartcard Verfizieren
        /// </summary>
        /// <returns></returns>
        int Verify()
        {
            long result = 0;
            // Two 3-byte keys are presented in this order. The first one accepted returns 0, and 1
            // means both were refused.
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
