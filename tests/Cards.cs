/*
 * Builds a folder-backed set of readers for the tests: the static constructor creates a temp
 * folder for this process and points SCARD_READERS at it, each reader is a subfolder, and an
 * inserted card is the file "card" inside it. Tests build an image, insert it, open the proxy
 * picked by the reader name, run the call and then read the file back to compare bytes. Put and
 * Hex convert between hex text and image bytes at a given offset.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SmartTerminal.Terminals;

namespace SmartTerminal.Tests
{
    /// <summary>
    /// Readers and cards in the stand-in's folder, a fresh one for each test run.
    /// </summary>
    static class Cards
    {
        /// <summary>
        /// Each name matches one branch of Program.CreateTerminal; XX7XRF also contains XX7X, which
        /// is why XX7X-RF is checked first there.
        /// </summary>
        public const string XX44 = "Cherry SmartTerminal XX44 0";
        public const string XX7X = "Cherry SmartTerminal XX7X 0";
        public const string Neptun = "Cherry Neptun Dual Interface Reader 0";
        public const string XX7XRF = "Cherry SmartTerminal XX7X-RF 0";
        public const string NeptunCL = "Cherry Smartcard Terminal TC 13xx-CL 0";

        /// <summary>
        /// Offsets inside a memory-card image: 256 memory bytes, the PIN bytes at 256 to 258, then
        /// the data card from 259.
        /// </summary>
        public const int Pin = 256;
        public const int DataCard = 259;
        public const string BlankTrailer = "FFFFFFFFFFFFFF078069FFFFFFFFFFFF";
        public const string CustomerTrailer = "612430612430787788692A635A3C2172";

        /// <summary>
        /// The process id keeps concurrent test processes apart; as a static field initializer, it
        /// is set before the static constructor body runs.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "smartterminal-tests-" + Process.GetCurrentProcess().Id);

        static Cards()
        {
            Directory.CreateDirectory(Root);
            // Process-wide, so everything that runs after Cards is first touched sees this folder.
            Environment.SetEnvironmentVariable("SCARD_READERS", Root);
        }

        public static string Reader(string name)
        {
            string path = Path.Combine(Root, name);
            // CreateDirectory does nothing for an existing folder, so Insert, Eject and Card need
            // no prior setup.
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Insert(string reader, byte[] image)
        {
            File.WriteAllBytes(Path.Combine(Reader(reader), "card"), image);
        }

        public static void Eject(string reader)
        {
            // The folder always exists by now, so deleting a card file that is not there does not
            // throw.
            File.Delete(Path.Combine(Reader(reader), "card"));
        }

        public static byte[] Card(string reader)
        {
            // Throws when no card is inserted.
            return File.ReadAllBytes(Path.Combine(Reader(reader), "card"));
        }

        /// <summary>Inserts the card and creates the proxy that serves the reader.</summary>
        public static ITerminalObject Open(string reader, byte[] image)
        {
            Insert(reader, image);
            switch (reader)
            {
                case XX44: return new CherryXX44Proxy();
                case XX7X: return new CherryXX7XProxy();
                case Neptun: return new CherryNeptunProxy();
                case XX7XRF: return new CherryMifareProxy();
                // Any other name, NeptunCL included, gets the contactless Neptun proxy.
                default: return new CherryNeptunMifareProxy();
            }
        }

        /// <summary>A blank memory card: memory, PIN and data card all FF.</summary>
        public static byte[] Memory()
        {
            // 259 bytes of memory and PIN plus 32768 for the data card gives 33027 bytes, all FF.
            return Enumerable.Repeat((byte)0xFF, DataCard + 32768).ToArray();
        }

        /// <summary>A blank MIFARE card of 1024 or 4096 bytes.</summary>
        public static byte[] Mifare(int size)
        {
            byte[] image = new byte[size];
            // In the first 128 blocks a sector has 4 blocks and block | 3 finds its last, the
            // trailer; above that sectors have 16 blocks and block | 15 does. For example, block 7
            // gives 7 | 3 = 7 and is a trailer, block 6 gives 7 and is not, and block 143 gives
            // 143 | 15 = 143. Other blocks stay zero.
            for (int block = 0; block < size / 16; block++)
                if (block == (block < 128 ? block | 3 : block | 15))
                    Put(image, block * 16, BlankTrailer);
            return image;
        }

        /// <summary>A 1K card as issued: sector 0 on key A 612430612430, sector 1 on the customer keys.</summary>
        public static byte[] Customer()
        {
            byte[] image = Mifare(1024);
            // Blocks 3 and 7 are the trailers of sectors 0 and 1, replacing the blank ones.
            Put(image, 3 * 16, "612430612430FF078069FFFFFFFFFFFF");
            Put(image, 7 * 16, CustomerTrailer);
            return image;
        }

        public static void Put(byte[] image, int at, string hex)
        {
            // Spaces are dropped so callers may group bytes; an odd trailing digit is ignored
            // because the loop runs hex.Length / 2 times.
            hex = hex.Replace(" ", "");
            for (int i = 0; i < hex.Length / 2; i++)
                image[at + i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        }

        public static string Hex(byte[] image, int at, int count)
        {
            return BitConverter.ToString(image, at, count).Replace("-", "");
        }

        /// <summary>A MIFARE block in the proxies' form: hex bytes separated by spaces.</summary>
        public static string Block(byte[] image, int block)
        {
            // Block n spans bytes n*16 to n*16+15, so block 3 is bytes 48 to 63.
            return BitConverter.ToString(image, block * 16, 16).Replace('-', ' ');
        }
    }
}
