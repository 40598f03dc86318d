using System;
using System.Threading;
using SmartTerminal;
using SmartTerminal.Terminals;

namespace Example
{
    /// <summary>
    /// Does the host program's part: watches the readers, creates the proxy that serves the
    /// active reader, writes a balance on the inserted card and reads it back. With a number of
    /// seconds as argument it then goes on printing cards inserted and ejected for that long.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            SmartCardManager manager = SmartCardManager.GetManager();
            manager.CardInserted += (sender, e) => Console.WriteLine("Card inserted in " + manager.ActiveReaderName);
            manager.CardEjected += (sender, e) => Console.WriteLine("Card ejected");

            Console.WriteLine("Readers: " + string.Join(", ", manager.ListReaders()));
            // A reader that GetActiveReader does not pick becomes active once the watch sees its card.
            for (int i = 0; i < 20 && manager.ActiveReaderName == null; i++)
                Thread.Sleep(100);
            Console.WriteLine("Active reader: " + manager.ActiveReaderName);

            ITerminalObject terminal = CreateTerminal(manager.ActiveReaderName);
            if (terminal != null)
            {
                terminal.WriteKundenkarte("0041", "80470019");
                terminal.WriteBoerse(2, 1250);
                string cardNumber, kategorie, gueltigkeit;
                bool error;
                decimal balance = terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
                Console.WriteLine("Wrote 12.50, read back " + balance.ToString("0.00") + (error ? " (control copy differs)" : ""));
            }

            if (args.Length > 0)
                Thread.Sleep(int.Parse(args[0]) * 1000);
            manager.Dispose();
        }

        static ITerminalObject CreateTerminal(string reader)
        {
            if (reader == null)
                return null;
            if (reader.Contains("XX7X-RF"))
                return new CherryMifareProxy();
            if (reader.Contains("-CL"))
                return new CherryNeptunMifareProxy();
            if (reader.Contains("XX44"))
                return new CherryXX44Proxy();
            if (reader.Contains("XX7X"))
                return new CherryXX7XProxy();
            if (reader.Contains("Neptun"))
                return new CherryNeptunProxy();
            return null;
        }
    }
}
