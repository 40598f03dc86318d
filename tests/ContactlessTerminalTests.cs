/*
 * Drives the contactless MIFARE terminals against simulated cards. Each case builds a card image
 * with the Cards helpers, opens a terminal on it through a reader name and calls one terminal
 * method. It then compares 16-byte blocks, written as spaced hex, of the card the reader now
 * holds. Theories fed by Readers must pass on both proxies; the two facts cover NeptunCL alone.
 * Byte offsets are the block index times 16, and on a 1K card every block whose index is 3 modulo
 * 4 is a sector trailer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartTerminal.Terminals;
using Xunit;

namespace SmartTerminal.Tests
{
    /// <summary>
    /// The MIFARE terminals, each case over both proxies where they share the path.
    /// </summary>
    public class ContactlessTerminalTests
    {
        /// <summary>
        /// Zeros and Empty matter to data-card reads: an all-zero block counts as a record, while
        /// the first all-FF block ends the list.
        /// </summary>
        const string Zeros = "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00";
        const string Empty = "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF";
        const string Data = "01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10";
        /// <summary>
        /// Block 2 of the customer card. ReadBonus reads it as number 12345678, category 31 and
        /// validity 31 12 99, and WriteDatenkarte with number 12345678 is expected to write these
        /// same bytes.
        /// </summary>
        const string Block2 = "31 96 FF 39 31 12 99 20 38 37 36 35 34 33 32 31";

        /// <summary>
        /// Each row is one reader name, so every theory runs once on XX7XRF and once on NeptunCL.
        /// </summary>
        public static IEnumerable<object[]> Readers()
        {
            yield return new object[] { Cards.XX7XRF };
            yield return new object[] { Cards.NeptunCL };
        }

        /// <summary>
        /// Two readers times two sector 1 trailers gives four rows of reader and trailer; reader[0]
        /// unwraps the single value of a Readers row.
        /// </summary>
        public static IEnumerable<object[]> ReadersAndSector1Trailers()
        {
            return Readers().SelectMany(reader => new[] { Cards.BlankTrailer, Cards.CustomerTrailer }.Select(trailer => new[] { reader[0], trailer }));
        }

        /// <summary>
        /// Dumps a block of the card as the named reader holds it after the terminal's calls.
        /// </summary>
        static string Block(string reader, int block)
        {
            return Cards.Block(Cards.Card(reader), block);
        }

        /// <summary>A customer card whose block 2 holds category 31, validity 31.12.99 and card number 12345678.</summary>
        static byte[] Customer()
        {
            byte[] card = Cards.Customer();
            Cards.Put(card, 2 * 16, Block2);
            return card;
        }

        [Theory, MemberData(nameof(Readers))]
        public void Balance_IsWrittenToBlock5AndReadBackWithBlock2(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Customer());

            // The amount is in hundredths: 1250 reads back as 12.50m.
            Assert.True(terminal.WriteBoerse(1, 1250));

            Assert.Equal("00 12 00 00 00 00 00 50 00 00 00 00 50 12 00 00", Block(reader, 5));
            string cardNumber, kategorie, gueltigkeit, falseNumber;
            bool error;
            // The five-out overload adds falseNumber, which stays empty when the number needs no
            // repair, as the second check shows.
            Assert.Equal(12.50m, terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit));
            Assert.Equal(new object[] { "12345678", "31", false, "31 12 99" }, new object[] { cardNumber, kategorie, error, gueltigkeit });
            Assert.Equal(12.50m, terminal.ReadBonus(out cardNumber, out kategorie, out error, out falseNumber, out gueltigkeit));
            Assert.Equal(new object[] { "12345678", "31", false, "", "31 12 99" }, new object[] { cardNumber, kategorie, error, falseNumber, gueltigkeit });
            Assert.Equal(Block2, Block(reader, 2));
        }

        [Theory, MemberData(nameof(Readers))]
        public void Balance_IsRefusedOnASectorWithOtherKeys(string reader)
        {
            byte[] card = Customer();
            // Block 7 is the trailer of sector 1, which holds block 5. With other bytes there the
            // write fails, block 5 stays zero and the balance reads 0.
            Cards.Put(card, 7 * 16, "11 22 33 44 55 66 78 77 88 69 11 22 33 44 55 66");
            ITerminalObject terminal = Cards.Open(reader, card);
            string cardNumber, kategorie, gueltigkeit;
            bool error;

            Assert.False(terminal.WriteBoerse(1, 1250));

            Assert.Equal(Zeros, Block(reader, 5));
            Assert.Equal(0m, terminal.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit));
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadBonus_RepairsAReversedCardNumber_AndKeepsCategoryAndValidity(string reader)
        {
            byte[] card = Customer();
            Cards.Put(card, 2 * 16, "49 96 FF 39 30 06 25 20 37 36 35 34 33 32 31 30");
            ITerminalObject terminal = Cards.Open(reader, card);
            string cardNumber, kategorie, gueltigkeit, falseNumber;
            bool error;

            terminal.ReadBonus(out cardNumber, out kategorie, out error, out falseNumber, out gueltigkeit);

            // The stored tail reads as 01234567 and comes back as falseNumber, while cardNumber
            // gets 76543210. Block 2 is rewritten with the tail bytes ascending, and category and
            // validity are untouched.
            Assert.Equal(new[] { "01234567", "76543210", "49", "30 06 25" }, new[] { falseNumber, cardNumber, kategorie, gueltigkeit });
            Assert.Equal("49 96 FF 39 30 06 25 20 30 31 32 33 34 35 36 37", Block(reader, 2));

            // The repaired number is read in order now, and block 2 stays as it is.
            terminal.ReadBonus(out cardNumber, out kategorie, out error, out falseNumber, out gueltigkeit);
            Assert.Equal("49 96 FF 39 30 06 25 20 30 31 32 33 34 35 36 37", Block(reader, 2));
        }

        [Theory, MemberData(nameof(Readers))]
        public void WriteInitKarte_WritesBlocks1And4To6(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Customer());

            terminal.WriteInitKarte(false, "07", "12 34", "0041", "80470019", "05 00", "30", "10 00", "20 00", "00 50", false, "102030");

            byte[] card = Cards.Card(reader);
            Assert.Equal("00 00 00 00 00 00 00 00 00 00 00 00 00 00 50 49", Cards.Block(card, 1));
            Assert.Equal("30 20 10 FF 31 34 12 50 00 07 50 80 04 61 61 61", Cards.Block(card, 4));
            Assert.Equal("30 30 30 30 39 31 30 30 37 34 30 38 31 34 30 30", Cards.Block(card, 5));
            Assert.Equal("00 20 00 10 30 00 05 30 80 04 00 00 31 31 31 31", Cards.Block(card, 6));
        }

        [Fact]
        public void WriteInitKarteTuerleser_WritesTheDoorReaderBlocks()
        {
            ITerminalObject terminal = Cards.Open(Cards.NeptunCL, Customer());

            terminal.WriteInitKarteTuerleser(false, "07", "12 34", "0041", "80470019", "05 00", "30", "10 00", "20 00", "00 50", true, "102030");

            // Compared with the WriteInitKarte case, which passed false as the eleventh argument,
            // only byte 14 of block 1 and bytes 3 and 10 of block 4 differ.
            Assert.Equal("00 00 00 00 00 00 00 00 00 00 00 00 00 00 54 49", Block(Cards.NeptunCL, 1));
            Assert.Equal("30 20 10 33 31 34 12 50 00 07 54 80 04 61 61 61", Block(Cards.NeptunCL, 4));
        }

        [Theory, MemberData(nameof(ReadersAndSector1Trailers))]
        public void WriteKundenkarte_WritesBlocks1And4To7_WhateverKeysSector1Had(string reader, string sector1Trailer)
        {
            byte[] blank = Customer();
            // Sector 1 starts with either trailer and block 4 with Data, so the write must work
            // under both trailers and clear the stale block.
            Cards.Put(blank, 7 * 16, sector1Trailer);
            Cards.Put(blank, 4 * 16, Data);
            ITerminalObject terminal = Cards.Open(reader, blank);

            terminal.WriteKundenkarte("0041", "80470019");

            byte[] card = Cards.Card(reader);
            Assert.Equal("39 31 30 30 37 34 30 38 31 34 30 30 43 26 44 4B", Cards.Block(card, 1));
            Assert.Equal(new[] { Zeros, Zeros, "00 00 00 00 00 00 00 00 FF FF FF FF FF FF FF 31" }, new[] { Cards.Block(card, 4), Cards.Block(card, 5), Cards.Block(card, 6) });
            Assert.Equal("61 24 30 61 24 30 78 77 88 69 2A 63 5A 3C 21 72", Cards.Block(card, 7));
            // ReadBlock gives block 1 as text, while ReadBlockBytes gives the same spaced hex as
            // Cards.Block.
            Assert.Equal("KD&C004180470019", terminal.ReadBlock(1));
            Assert.Equal(Cards.Block(card, 1), terminal.ReadBlockBytes(1));
            Assert.Equal(Cards.Block(card, 6), terminal.ReadBlockBytes(6));
        }

        [Theory, MemberData(nameof(Readers))]
        public void WriteDatumKarte_WritesTimeWeekdayAndDateIntoBlock1(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Customer());

            terminal.WriteDatumKarte(new DateTime(2024, 3, 15), "14:30");

            // From byte 8: minute 30 and hour 14 from "14:30", then a weekday byte, then day 15,
            // month 03 and year 24. Each decimal number is written as the hex byte with the same
            // digits.
            Assert.Equal("00 00 00 00 00 00 00 00 30 14 04 15 03 24 44 55", Block(reader, 1));
        }

        [Theory, MemberData(nameof(Readers))]
        public void WriteBlock_WritesCategoryAndValidityIntoBlock2_AndTheCategoryIntoAnotherBlock(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Customer());

            // Category 49 goes into byte 0 and 30.06.2025 into bytes 4 to 6 as 30 06 25; the other
            // bytes, card number included, stay as in Block2.
            Assert.True(terminal.WriteBlock(2, 49, new DateTime(2025, 6, 30)));
            Assert.Equal("49 96 FF 39 30 06 25 20 38 37 36 35 34 33 32 31", Block(reader, 2));

            // Any other block gets only the category in byte 0, the rest zero, and block 2 keeps
            // the first call's result.
            Assert.True(terminal.WriteBlock(1, 39, new DateTime(2025, 6, 30)));
            Assert.Equal("39 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", Block(reader, 1));
            Assert.Equal("49 96 FF 39 30 06 25 20 38 37 36 35 34 33 32 31", Block(reader, 2));
        }

        [Theory, MemberData(nameof(Readers))]
        public void Blacklist_FillsSectors1To15_AndResetSperrungRewritesBlock2(string reader)
        {
            byte[] blank = Customer();
            // Every trailer of sectors 1 to 15 (blocks 7, 11 and so on up to 63) gets the customer
            // trailer. Block 1 gets the bytes WriteKundenkarte writes for 0041 and 80470019.
            for (int sector = 1; sector < 16; sector++)
                Cards.Put(blank, (sector * 4 + 3) * 16, Cards.CustomerTrailer);
            Cards.Put(blank, 16, "39 31 30 30 37 34 30 38 31 34 30 30 43 26 44 4B");
            ITerminalObject terminal = Cards.Open(reader, blank);

            Assert.True(terminal.WriteBlacklist(1, new[] { "12345678", "87654321" }, 1));

            byte[] card = Cards.Card(reader);
            Assert.Equal("39 31 30 30 37 34 30 38 31 34 30 30 43 26 4B 4C", Cards.Block(card, 1));
            Assert.Equal("38 37 36 35 34 33 32 31 31 32 33 34 35 36 37 38", Cards.Block(card, 4));
            Assert.Equal("23 FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF", Cards.Block(card, 5));
            // Block 62, the last data block, stays Empty; of block 1 only the last two bytes
            // change.
            Assert.Equal(Empty, Cards.Block(card, 62));
            for (int sector = 1; sector < 16; sector++)
                Assert.Equal("61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72", Cards.Block(card, sector * 4 + 3));

            // ResetSperrung rewrites block 2's card number with ascending bytes, as the repair
            // above does, keeping category and validity.
            Assert.True(terminal.ResetSperrung("12345678"));
            Assert.Equal("31 96 FF 39 31 12 99 20 31 32 33 34 35 36 37 38", Block(reader, 2));
        }

        [Theory, MemberData(nameof(Readers))]
        public void DoorAccess_IsTheByteAfterTheAmountsInBlock6(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Customer());
            Assert.False(terminal.HasAccess());

            // Access is byte 9 of block 6, which holds 33 when granted.
            Assert.True(terminal.WriteHasAccess(true));
            Assert.Equal("00 00 00 00 00 00 00 00 00 33 00 00 00 00 00 00", Block(reader, 6));
            Assert.True(terminal.HasAccess());

            Assert.True(terminal.WriteHasAccess(false));
            Assert.False(terminal.HasAccess());

            // With no card, both calls return false rather than throwing.
            Cards.Eject(reader);
            Assert.False(terminal.HasAccess());
            Assert.False(terminal.WriteHasAccess(true));
        }

        [Theory, MemberData(nameof(Readers))]
        public void DataCard_IsLaidOutAndReadUntilTheFirstEmptyBlock(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Cards.Mifare(1024));

            Assert.True(terminal.WriteDatenkarte(0, "0041", "80470019", "12345678"));

            byte[] card = Cards.Card(reader);
            Assert.Equal("39 31 30 30 37 34 30 38 31 34 30 30 43 26 41 44", Cards.Block(card, 1));
            Assert.Equal(Block2, Cards.Block(card, 2));
            // Sector 0's trailer differs from the other trailers only in its last two bytes, which
            // match the end of block 1.
            Assert.Equal("61 24 30 61 24 30 FF 07 80 69 FF FF FF FF 41 44", Cards.Block(card, 3));
            for (int block = 4; block < 64; block++)
                Assert.Equal(block % 4 == 3 ? "61 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF" : Empty, Cards.Block(card, block));

            // Two records as a reader adds them.
            Cards.Put(card, 4 * 16, Data);
            Cards.Put(card, 5 * 16, Zeros);
            Cards.Insert(reader, card);
            // Block 6 is the first all-FF block, so the list stops there and the all-zero block 5
            // still counts; Elemente gives the same list.
            Assert.Equal(new[] { Data, Zeros }, terminal.ReadDatenkarte());
            Assert.Equal(new[] { Data, Zeros }, terminal.Elemente());
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadDatenkarte_OnA4KCard_GoesOnWithSectors32To39(string reader)
        {
            // Sectors 1 to 31 get Data in their three data blocks, 93 records.
            byte[] card = Cards.Mifare(4096);
            for (int sector = 1; sector < 32; sector++)
                for (int block = 0; block < 3; block++)
                    Cards.Put(card, (sector * 4 + block) * 16, Data);
            // Block 128 opens sector 32, the first 16-block sector of the 4K layout. Zeros there
            // and Empty in block 129 add one record, 94 in all.
            Cards.Put(card, 128 * 16, Zeros + Empty);

            List<string> records = Cards.Open(reader, card).ReadDatenkarte();

            Assert.Equal(31 * 3 + 1, records.Count);
            Assert.Equal(Zeros, records.Last());
        }

        [Theory, MemberData(nameof(Readers))]
        public void RawBlocks_AreWrittenAndReadBack_OnASectorStillOnTheDefaultKeys(string reader)
        {
            ITerminalObject terminal = Cards.Open(reader, Cards.Mifare(1024));

            // Blocks 8 to 10 are sector 2's data blocks. Each command has the PC/SC Update Binary
            // shape, e.g. "FF D6 00 09 10" followed by 16 data bytes for block 9, where 10 hex is
            // the length.
            foreach (int block in new[] { 8, 9, 10 })
                terminal.WriteDataBlock(block, string.Format("FF D6 00 {0:X2} 10 {1}", block, Data));
            Assert.Equal(new[] { Data, Data, Data }, new[] { Block(reader, 8), Block(reader, 9), Block(reader, 10) });
            Assert.Equal(Data, terminal.ReadBlockN(9));

            // WriteBlockN returns the hex it wrote.
            Assert.Equal(Empty, terminal.WriteBlockN(8, Empty));
            Assert.Equal(Zeros, terminal.WriteBlockN(9, Zeros));
            Assert.Equal(new[] { Empty, Zeros }, new[] { Block(reader, 8), Block(reader, 9) });
        }

        [Fact]
        public void WriteBlockN_OnNeptun_WritesBlock8WithKeyBWhenKeyADiffers()
        {
            byte[] card = Cards.Mifare(1024);
            // Block 11 is sector 2's trailer; with key A changed there, the write to block 8 must
            // still land.
            Cards.Put(card, 11 * 16, "11 22 33 44 55 66 78 77 88 69 2A 63 5A 3C 21 72");

            Cards.Open(Cards.NeptunCL, card).WriteBlockN(8, Data);

            Assert.Equal(Data, Block(Cards.NeptunCL, 8));
        }

        [Theory, MemberData(nameof(Readers))]
        public void ReadBlockBytes_ReadsBlock19(string reader)
        {
            byte[] card = Customer();
            Cards.Put(card, 19 * 16, Cards.CustomerTrailer);

            // Block 19 is sector 4's trailer; the expected hex equals block 7 after
            // WriteKundenkarte.
            Assert.Equal("61 24 30 61 24 30 78 77 88 69 2A 63 5A 3C 21 72", Cards.Open(reader, card).ReadBlockBytes(19));
        }
    }
}
