using System.Runtime.InteropServices;

namespace ApiLibrary
{
    /// <summary>
    /// The reader's synchronous memory-card API: SCard2WBP* address the 256-byte memory card,
    /// SCardI2C* the I2C data card. Each returns 0 on success.
    /// </summary>
    internal class CherryClassicApi
    {
        [DllImport("scardsyn.dll")]
        internal static extern uint SCard2WBPReadData(int cardHandle, int length, ref byte data, int address);

        [DllImport("scardsyn.dll")]
        internal static extern int SCard2WBPWriteData(int cardHandle, int length, ref byte data, int address);

        [DllImport("scardsyn.dll")]
        internal static extern int SCard2WBPPresentPIN(int cardHandle, int length, ref byte pin);

        [DllImport("scardsyn.dll")]
        internal static extern int SCardI2CInit(int cardHandle, ref int speed, int cardType);

        [DllImport("scardsyn.dll")]
        internal static extern int SCardI2CReadData(int cardHandle, ref byte data, int bufferLength, int address, int length);

        [DllImport("scardsyn.dll")]
        internal static extern int SCardI2CWriteData(int cardHandle, ref byte data, int bufferLength, int address, int length);
    }

    /// <summary>
    /// The dual-interface readers use the same synchronous-card API.
    /// </summary>
    internal class CherryDualApi : CherryClassicApi
    {
    }
}
