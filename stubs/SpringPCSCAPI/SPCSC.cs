// Stand-in for SpringPCSCAPI, the outside PC/SC library the contactless proxies use, which
// can't be had here. It has only the members those proxies call and does their work through
// WINSCARD.DLL: it connects to the reader set by SetReader and sends APDUs with SCardTransmit.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SpringPCSCAPI
{
    public static class SPCSC
    {
        static IntPtr context;
        static int card;
        static string reader;

        public static void SetReader(string name)
        {
            reader = name;
        }

        /// <summary>Connects to the card in the set reader; 0 on success, else the PC/SC code.</summary>
        public static int ConnectCard()
        {
            Disconnect();
            if (context == IntPtr.Zero)
            {
                uint established = SCardEstablishContext(2, IntPtr.Zero, IntPtr.Zero, ref context);
                if (established != 0)
                    return (int)established;
            }
            uint protocol = 0;
            return (int)SCardConnect(context, reader, 2, 3, ref card, ref protocol);
        }

        public static void Disconnect()
        {
            if (card != 0)
                SCardDisconnect(card, 0);
            card = 0;
        }

        /// <summary>Sends the command; without a connection the answer is 6F 00.</summary>
        public static void Transmit(APDUCmd command, ref APDURsp response)
        {
            byte[] buffer = new byte[258];
            int length = buffer.Length;
            if (card == 0 || SCardTransmit(card, IntPtr.Zero, command.Bytes, command.Bytes.Length, IntPtr.Zero, buffer, ref length) != 0)
            {
                buffer = new byte[] { 0x6F, 0x00 };
                length = 2;
            }
            response = new APDURsp(buffer.Take(length).ToArray());
        }

        public static string StatusWordsToStr(byte sw1, byte sw2)
        {
            switch (sw1 << 8 | sw2)
            {
                case 0x9000: return "Success";
                case 0x6300: return "Authentication failed";
                case 0x6700: return "Wrong length";
                case 0x6982: return "Security status not satisfied";
                case 0x6A82: return "Block not found";
                case 0x6D00: return "Instruction not supported";
                default: return "Error";
            }
        }

        internal static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }

        [DllImport("WINSCARD.DLL")]
        static extern uint SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context);

        [DllImport("WINSCARD.DLL", CharSet = CharSet.Unicode)]
        static extern uint SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, ref int cardHandle, ref uint activeProtocol);

        [DllImport("WINSCARD.DLL")]
        static extern uint SCardDisconnect(int cardHandle, int disposition);

        [DllImport("WINSCARD.DLL")]
        static extern uint SCardTransmit(int cardHandle, IntPtr sendPci, byte[] send, int sendLength, IntPtr receivePci, [Out] byte[] receive, ref int receiveLength);
    }

    /// <summary>A command APDU from hex bytes separated by spaces.</summary>
    public class APDUCmd
    {
        internal readonly byte[] Bytes;

        public APDUCmd(string apdu)
        {
            Bytes = apdu.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        public string APDUStr
        {
            get { return SPCSC.ToHex(Bytes); }
        }
    }

    /// <summary>A response APDU: the data, then SW1 and SW2.</summary>
    public class APDURsp
    {
        public APDURsp() : this(new byte[0])
        {
        }

        internal APDURsp(byte[] response)
        {
            APDUArray = response;
        }

        public byte[] APDUArray { get; private set; }

        public byte SW1
        {
            get { return APDUArray.Length < 2 ? (byte)0 : APDUArray[APDUArray.Length - 2]; }
        }

        public byte SW2
        {
            get { return APDUArray.Length < 2 ? (byte)0 : APDUArray[APDUArray.Length - 1]; }
        }

        public byte[] DataOut
        {
            get { return APDUArray.Take(Math.Max(0, APDUArray.Length - 2)).ToArray(); }
        }

        public string DataOutStr
        {
            get { return SPCSC.ToHex(DataOut); }
        }

        public string APDUStr
        {
            get { return SPCSC.ToHex(APDUArray); }
        }
    }
}
