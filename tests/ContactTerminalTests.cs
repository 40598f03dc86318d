/*
 * xUnit tests for the contact memory-card proxies: each theory runs once per reader from Readers,
 * inserts a prepared image through Cards, drives the proxy through ITerminalObject and then checks
 * the card file at fixed offsets. Card presets number, validity and category, Card(purse2, copy)
 * adds purse 2 and its scattered control copy, and Purse2 reassembles both for comparison. The
 * facts at the end call the Smart reader classes directly, covering raw reads and writes on memory
 * and data card, releasing the context on reconnect, and the error raised for a missing card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ICardServerCode.DataCard;
using SmartTerminal.Terminals;
using Xunit;

namespace SmartTerminal.Tests
{
    /// <summary>
    /// The memory-card terminals, each case over the three proxies.
    /// </summary>
    public class ContactTerminalTests
    {
        public static IEnumerable<object[]> Readers()
        {
            // Only the three contact readers; the MIFARE names are not used here.
            yield return new object[] { Cards.XX44 };
            yield return new object[] { Cards.XX7X };
            yield return new object[] { Cards.Neptun };
        }

        /// <summary>A blank card with card number 12345678, category 31 and validity 2099-12-31.</summary>
        static byte[] Card()
        {
            byte[] card = Cards.Memory();
            // Number as ASCII digits at 39, validity 20991231 at 47 and category 0x31 at 65;
            // ReadBonus returns these as "12345678", "31" and "31 12 99".
            Cards.Put(card, 39, "3132333435363738");
            Cards.Put(card, 47, "20991231");
            Cards.Put(card, 65, "31");
            return card;
        }

        /// <summary>Purse 2 at 90 and its control copy in bytes 78, 56, 112 and 55.</summary>
        static byte[] Card(string purse2, string copy)
        {
            byte[] card = Card();
            Cards.Put(card, 90, purse2);
            // The control copy is split over four non-adjacent bytes, with its first byte at 78,
            // then 56, 112 and 55.
            int[] copyAt = { 78, 56, 112, 55 };
            for (int i = 0; i < 4; i++)
                Cards.Put(card, copyAt[i], copy.Substring(2 * i, 2));
            return card;
        }

        static string[] Purse2(byte[] card)
        {
            // Purse 2 as stored next to its copy in the same byte order, so two equal strings mean
            // the purse and its copy agree.
            return new[] { Cards.Hex(card, 90, 4), Cards.Hex(card, 78, 1) + Cards.Hex(card, 56, 1) + Cards.Hex(card, 112, 1) + Cards.Hex(card, 55, 1) };
        }

        static decimal ReadBonus(ITerminalObject terminal, out bool error)
        {
            string cardNumber, kategorie, gueltigkeit;
            return terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
        }

        [Theory, MemberData(nameof(Readers))]
        public void Balance_WritesBothPursesWithTheirCopiesAndReadsPurse2Back(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Card());

            // Amounts are stored as decimal digits: 1250 becomes bytes 00 00 12 50 and reads back
            // as 12.50.
            Assert.True(terminal.WriteBoerse(2, 1250));
            Assert.True(terminal.WriteBoerse(1, 345));

            byte[] card = Cards.Card(reader);
            Assert.Equal(new[] { "00001250", "00001250" }, Purse2(card));
            Assert.Equal("00000345", Cards.Hex(card, 60, 4));
            // Purse 1 sits at 60, and its copy uses its own bytes, 110, 89, 76 and 59.
            Assert.Equal("00000345", Cards.Hex(card, 110, 1) + Cards.Hex(card, 89, 1) + Cards.Hex(card, 76, 1) + Cards.Hex(card, 59, 1));
            string cardNumber, kategorie, gueltigkeit, falseNumber;
            bool error;
            // ReadBonus reports purse 2, giving 12.50 rather than purse 1's 3.45.
            Assert.Equal(12.50m, terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit));
            Assert.Equal(new object[] { "12345678", "31", false, "31 12 99" }, new object[] { cardNumber, kategorie, error, gueltigkeit });
            // On this card the overload with falseNumber returns it empty.
            Assert.Equal(12.50m, terminal.ReadBonus(out cardNumber, out kategorie, out error, out falseNumber, out gueltigkeit));
            Assert.Equal(new object[] { "12345678", "31", false, "", "31 12 99" }, new object[] { cardNumber, kategorie, error, falseNumber, gueltigkeit });
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadBonus_WhenTheControlCopyDiffers_SetsErrorAndReturnsTheSmallerValue(string reader)
        {
            bool error;

            // Purse 20.00 against a copy of 15.00: error is set and the smaller value, 15.00, is
            // returned.
            Assert.Equal(15.00m, ReadBonus(Cards.Open(reader, Card("00002000", "00001500")), out error));
            Assert.True(error);
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadBonus_HexCodedPurse_IsReadByteByByteAndWrittenBackAsDigits(string reader)
        {
            bool error;

            // 0A and 0B are not decimal digits, so each byte counts as its value, 10 and 11,
            // giving 10.11; purse and copy are then rewritten as 00 00 10 11.
            Assert.Equal(10.11m, ReadBonus(Cards.Open(reader, Card("00000A0B", "00000A0B")), out error));
            Assert.False(error);
            Assert.Equal(new[] { "00001011", "00001011" }, Purse2(Cards.Card(reader)));
        }

        [Theory, MemberData(nameof(Readers))]
        public void AboPlus_WritesThePurseAt121AndReadsItBack(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Card());
            string cardNumber, kategorie;
            bool error;

            Assert.True(terminal.WriteBoerseAboPlus(1250));

            // The AboPlus purse is three bytes at 121, so 1250 is stored as 00 12 50.
            Assert.Equal("001250", Cards.Hex(Cards.Card(reader), 121, 3));
            Assert.Equal(12.50m, terminal.ReadBonusAboPlus(out cardNumber, out kategorie, out error));
            // AboPlus reports category "39", not the 0x31 stored at 65.
            Assert.Equal(new object[] { "12345678", "39", false }, new object[] { cardNumber, kategorie, error });
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadBonusAboPlus_ReadsABlankPurseAsZero_AndCard88FromThePurseAt60(string reader)
        {
            string cardNumber, kategorie;
            bool error;
            // A blank FF purse reads as 0.
            Assert.Equal(0m, Cards.Open(reader, Card()).ReadBonusAboPlus(out cardNumber, out kategorie, out error));

            byte[] card = Card();
            // With a card number starting 38 38, the balance comes from the four bytes at 60 (00
            // 00 03 45, so 3.45), since the purse at 121 is still blank FF.
            Cards.Put(card, 39, "3838");
            Cards.Put(card, 60, "00000345");
            Assert.Equal(3.45m, Cards.Open(reader, card).ReadBonusAboPlus(out cardNumber, out kategorie, out error));
        }

        [Theory, MemberData(nameof(Readers))]
        public void WriteInitKarte_WritesTheReaderSettings(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Cards.Memory());

            terminal.WriteInitKarte(true, "7", "12 34", "0041", "80470019", "05 00", "30", "10 00", "20 00", "00 50", false, "102030");

            byte[] card = Cards.Card(reader);
            Assert.Equal("4950", Cards.Hex(card, 8, 2));
            Assert.Equal("20991231", Cards.Hex(card, 47, 4));
            // Byte 73 is 07, 74 to 76 stay FF, 77 to 79 hold 10 20 30, and the two customer
            // numbers follow in ASCII from 80 and 84.
            Assert.Equal("07" + "FFFFFF" + "102030" + "30303431" + "3830343730303139", Cards.Hex(card, 73, 19));
            // The spaced hex arguments fill 105 onward, with 12 34 at 114 and FF at 116.
            Assert.Equal("0500" + "01" + "1000" + "2000" + "0050" + "1234" + "FF", Cards.Hex(card, 105, 12));
            // An init card does not count as a customer card, even with the customer numbers on
            // it.
            Assert.False(terminal.IsKundenkarte());
        }

        [Theory, MemberData(nameof(Readers))]
        public void CustomerCard_IsWrittenAndIdentified(string reader)
        {
            byte[] blank = Cards.Memory();
            // With 49 50 at 8, IsKundenkarte is false; WriteKundenkarte then sets those two bytes
            // to FF FF.
            Cards.Put(blank, 8, "4950");
            Cards.Put(blank, 27, "303034313830343730303139");
            ITerminalObject terminal = Cards.Open(reader, blank);
            Assert.False(terminal.IsKundenkarte());

            terminal.WriteKundenkarte("0041", "80470019");

            byte[] card = Cards.Card(reader);
            Assert.Equal("FFFF", Cards.Hex(card, 8, 2));
            // It also writes validity 20991231, category 0x39 and a zero purse 2 with a matching
            // copy.
            Assert.Equal("20991231" + "39", Cards.Hex(card, 47, 5));
            Assert.Equal(new[] { "00000000", "00000000" }, Purse2(card));
            Assert.True(terminal.IsKundenkarte());
            Assert.False(terminal.IsNotKundenkarte());
            Assert.True(terminal.GetCustomerIdentification("0041", "80470019"));
            // Both numbers must match: one digit off fails.
            Assert.False(terminal.GetCustomerIdentification("0041", "80470018"));
            Assert.Equal("004180470019KK00", terminal.ReadBlockBytes(1));
            // ReadBlock(1) puts KK00 in front of the 16 characters that ReadBlockBytes(1) returns.
            Assert.Equal("KK00" + "004180470019KK00", terminal.ReadBlock(1));
            Assert.Equal("0000000000000000", terminal.ReadBlock(2));
        }

        [Theory, MemberData(nameof(Readers))]
        public void WriteDatumKarte_StampsDateWeekdayAndTime(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Cards.Memory());

            // For Friday 15 March 2024, bytes 55 to 60 hold 24 03 15, the weekday byte 04, then 14
            // 30 from the time text; 51 and 52 get 55 44.
            terminal.WriteDatumKarte(new DateTime(2024, 3, 15), "14:30");

            byte[] card = Cards.Card(reader);
            Assert.Equal("5544", Cards.Hex(card, 51, 2));
            Assert.Equal("240315041430", Cards.Hex(card, 55, 6));
        }

        [Theory, MemberData(nameof(Readers))]
        public void CategoryValidityDgvAndPosition80_AreWritten(string reader)
        {
            byte[] blank = Card();
            Cards.Put(blank, 80, "010203");
            ITerminalObject terminal = Cards.Open(reader, blank);

            // Writes validity 20250630 at 47 and category 0x49 at 65, and ReadBonus then reports
            // both.
            Assert.True(terminal.WriteBlock(2, 49, new DateTime(2025, 6, 30)));
            // SetDGV(125) stores 01 25 at 128, and ResetPosition80 sets bytes 80 to 82 back to FF.
            terminal.SetDGV(125);
            terminal.ResetPosition80();

            byte[] card = Cards.Card(reader);
            Assert.Equal("20250630", Cards.Hex(card, 47, 4));
            Assert.Equal("49", Cards.Hex(card, 65, 1));
            Assert.Equal("FFFFFF", Cards.Hex(card, 80, 3));
            Assert.Equal("0125", Cards.Hex(card, 128, 2));
            string cardNumber, kategorie, gueltigkeit;
            bool error;
            terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
            Assert.Equal(new[] { "49", "30 06 25" }, new[] { kategorie, gueltigkeit });
        }

        [Theory, MemberData(nameof(Readers))]
        public void Blacklist_IsWritten_AndResetSperrungUnblocksTheCard(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Card());

            Assert.True(terminal.WriteBlacklist(1, new[] { "12345678", "87654321" }, 2));

            byte[] card = Cards.Card(reader);
            // Header 4C 32 FF 31 at 51 to 54, then each number in ASCII followed by 2A, 9 bytes an
            // entry.
            Assert.Equal("4C32FF31" + "31323334353637382A" + "38373635343332312A", Cards.Hex(card, 51, 22));
            Cards.Put(card, 54, "00");
            Cards.Insert(reader, card);
            // With byte 54 forced to 00, ResetSperrung for a listed number sets it back to 31.
            Assert.True(terminal.ResetSperrung("12345678"));
            Assert.Equal("31", Cards.Hex(Cards.Card(reader), 54, 1));
        }

        [Theory, MemberData(nameof(Readers))]
        public void LastEntry_IsRefusedUnlessByte54Allows_AndResetLastEntryAllowsIt(string reader)
        {
            byte[] blank = Card();
            Cards.Put(blank, 54, "00");
            ITerminalObject terminal = Cards.Open(reader, blank);

            // With byte 54 at 00 the write is refused and the card file stays byte-for-byte
            // unchanged.
            Assert.False(terminal.WriteLastEntry());
            Assert.Equal(blank, Cards.Card(reader));

            terminal.ResetLastEntry();
            // After ResetLastEntry, byte 54 is 31 or FF and 55 to 57 are FF; WriteLastEntry then
            // fills those three bytes with six decimal digits.
            Assert.Matches("^(31|FF)FFFFFF$", Cards.Hex(Cards.Card(reader), 54, 4));
            Assert.True(terminal.WriteLastEntry());
            Assert.Matches("^(31|FF)[0-9]{6}$", Cards.Hex(Cards.Card(reader), 54, 4));
        }

        [Theory, MemberData(nameof(Readers))]
        public void DataCard_HeaderIsWritten_AndItsDumpSplitsIntoRecords(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Cards.Memory());

            Assert.True(terminal.WriteDatenkarte(0, "0041", "80470019", "12345678"));

            byte[] card = Cards.Card(reader);
            int data = Cards.DataCard;
            Assert.Equal("64617461", Cards.Hex(card, data, 4));
            // Bytes 6 and 7 read 00 30, which is 48, the size of the header alone; the third byte
            // checked is byte 8.
            Assert.Equal("003000", Cards.Hex(card, data + 6, 3));
            Assert.Equal("30303431" + "3830343730303139", Cards.Hex(card, data + 27, 12));
            Assert.True(card.Skip(data + 47).Take(32700).All(b => b == 0xFF));

            // Two records as a reader appends them after the header.
            string[] records = { "0102030405060708090A0B0C0D0E0F10", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFF01" };
            // Records start at byte 48, the first 16-byte boundary after the header; the second
            // record ends in 01, so it is not all FF and still counts.
            Cards.Put(card, data + 48, records[0] + records[1]);
            string dump = Cards.Hex(card, data, 256);
            DataMatches matches = new DataMatches();
            Match header = matches.Match(dump);
            Assert.Equal(0, header.Index);
            Assert.True(new DataHeader().IsMatch(header.Value));
            // The dump has 512 hex characters. Starting at Index + 1 skips the header, since its
            // alternative is anchored at the string start; the all-FF rows after the two records
            // are excluded, so exactly these two matches remain.
            Assert.Equal(records, matches.Matches(dump, header.Index + 1).Cast<Match>().Select(m => m.Value));
        }

        [Theory, MemberData(nameof(Readers))]
        public void RawAccess_ReadsAndWritesBytes(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Card());

            // ReadBytes returns hex without separators; ReadByte returns one byte, and
            // ReadBonusData four bytes from the offset.
            Assert.Equal("3132333435363738", terminal.ReadBytes(39, 8));
            Assert.Equal("31", terminal.ReadByte(65));
            terminal.Write00(100);
            Assert.Equal("00000000", terminal.ReadBonusData(100));
            terminal.WriteFF(100);
            Assert.Equal("FFFFFFFF", terminal.ReadBonusData(100));

            byte[] card = Cards.Card(reader);
            string identification = terminal.ReadBlockBytes(1);
            Assert.Equal(identification, terminal.ReadBlockN(1));
            // WriteBlockN returns the block as read, and the unchanged card file shows that
            // nothing was written.
            Assert.Equal(identification, terminal.WriteBlockN(1, "00"));
            Assert.Equal(card, Cards.Card(reader));

            Cards.Eject(reader);
            // Once the card is ejected, reads return an empty string instead of throwing.
            Assert.Equal("", terminal.ReadBytes(39, 8));
        }

        [Theory, MemberData(nameof(Readers))]
        public void Write_WithARefusedPin_FailsAndLeavesTheCardUnchanged(string reader)
        {
            byte[] card = Card();
            // With 12 34 56 in the PIN bytes the proxy's PIN is refused: WriteBoerseAboPlus
            // returns false and WriteBoerse changes nothing.
            Cards.Put(card, Cards.Pin, "123456");
            ITerminalObject terminal = Cards.Open(reader, card);

            Assert.False(terminal.WriteBoerseAboPlus(1250));
            terminal.WriteBoerse(2, 1250);

            Assert.Equal(card, Cards.Card(reader));
        }

        [Fact]
        public void SmartReader_ReadsBackWhatItWroteOnBothCards()
        {
            Cards.Insert(Cards.XX44, Cards.Memory());
            Terminals.Smart.CherryXX44 reader = new Terminals.Smart.CherryXX44();

            Assert.Equal(0u, reader.Connect());
            Assert.Equal(0, reader.Write(0, 100, 2, 1, "4950", ApiLibrary.Target.Hex));
            // The first argument picks the memory card (0) or the data card (1); offset 32000 lies
            // beyond the 256 memory bytes, on the data card only.
            Assert.Equal(0, reader.Write(1, 32000, 2, 1, "4950", ApiLibrary.Target.Hex));

            // 49 50 read back as ASCII gives "IP" on both cards.
            Assert.Equal(new[] { "IP", "IP" }, new[] { reader.Read(0, 100, 2, ApiLibrary.Target.ASCII), reader.Read(1, 32000, 2, ApiLibrary.Target.ASCII) });
        }

        [Fact]
        public void SmartReaders_ReleaseTheFormerContextWhenTheyConnectAgain()
        {
            foreach (string name in new[] { Cards.XX44, Cards.XX7X, Cards.Neptun })
                Cards.Insert(name, Cards.Memory());
            Terminals.Smart.CherryXX44 xx44 = new Terminals.Smart.CherryXX44();
            Terminals.Smart.CherryXX7X xx7x = new Terminals.Smart.CherryXX7X();
            Terminals.Smart.CherryNeptun neptun = new Terminals.Smart.CherryNeptun();
            Func<uint>[] connects = { xx44.Connect, xx7x.Connect, neptun.Connect };

            foreach (Func<uint> connect in connects)
            {
                Assert.Equal(0u, connect());
                // Reflection reads the private scardcontext field, which holds the context the
                // first Connect established.
                IntPtr former = (IntPtr)connect.Target.GetType().GetField("scardcontext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connect.Target);
                Assert.Equal(0u, connect());
                // Released already: the PC/SC answer for an invalid handle.
                Assert.Equal(0x80100003u, UnsafeNativeMethods.ReleaseContext(former));
            }
        }

        [Fact]
        public void CherryNeptunProxy_WithoutACard_ThrowsTheReadersDescription()
        {
            Cards.Eject(Cards.Neptun);

            // With no card file in the reader, the constructor throws a SystemException whose
            // message is the Description text of NoSmartcard.
            SystemException e = Assert.Throws<SystemException>(() => new CherryNeptunProxy());

            Assert.Equal("The operation requires a smart card, but no smart card is currently in the device.", e.Message);
        }
    }
}
