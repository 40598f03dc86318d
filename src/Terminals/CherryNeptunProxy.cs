/*
 * Wraps a CherryNeptun reader behind ITerminalObject and turns each card operation into byte reads
 * and writes at fixed positions. The constructor connects straight away and throws if the reader
 * reports an error, so every other member can use terminal without further checks. Reads come back
 * as hex or ASCII strings. Balances are parsed as digit strings in hundredths: hex letters are
 * converted pair by pair, and an all-F balance field counts as zero. Purse 2 is stored twice, at
 * 90–93 and at 78, 56, 112 and 55, and GetBonus compares the two copies through TestControlBits.
 * Data-card reads are staged in OUTPUT.txt next to the executable, which ProcessData then splits
 * into entries in elemente.
 */
using ApiLibrary;
using ICardServerCode.DataCard;
using SmartTerminal.Terminals.Smart;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SmartTerminal.Terminals
{
    public class CherryNeptunProxy : ITerminalObject
    {
        /// <summary>
        /// Assigned only in the constructor, and only kept once Connect has returned 0; every read
        /// and write in the class goes through it.
        /// </summary>
        private CherryNeptun terminal;

        /// <summary>
        /// Filled by TestControlBits with the four control bytes as hex, in read order (78, 56,
        /// 112, 55). GetBonus falls back to it when these bytes don't match the balance.
        /// </summary>
        public string ControlValue { get; set; }

        /// <summary>
        /// Pads the number to four decimal digits for the two bytes at 128, so 42 is written as
        /// "0042".
        /// </summary>
        public void SetDGV(int dgv)
        {
            terminal.Write(0, 128, 2, 0, dgv.ToString().PadLeft(4, '0'), Target.Hex);
        }

        /// <summary>
        /// Returns the collection ProcessData fills, not a copy, so callers see entries added
        /// later.
        /// </summary>
        public ObservableCollection<string> Elemente()
        {
            return this.elemente;
        }

        /// <summary>
        /// Only ever grows. ProcessData adds every match and nothing here clears it, so entries
        /// from earlier ReadDatenkarte calls stay.
        /// </summary>
        private ObservableCollection<string> elemente = new ObservableCollection<string>();

        public CherryNeptunProxy()
        {
            this.terminal = new CherryNeptun();
            // A nonzero code from Connect becomes a SystemException whose message is the matching
            // SmartcardErrorCode description.
            uint result = this.terminal.Connect();
            // Enum.Parse accepts the numeric string even when no member has that value;
            // GetEnumDescription then falls back to the number itself.
            if (result != 0U)
                throw new SystemException(this.GetEnumDescription((SmartcardErrorCode)Enum.Parse(typeof(SmartcardErrorCode), result.ToString())));
        }

        /// <summary>
        /// Looks up the field named after the enum value and returns its first Description
        /// attribute. When no field has that name, GetField yields null, the cast stays null and
        /// the plain ToString text is returned.
        /// </summary>
        public string GetEnumDescription(Enum value)
        {
            DescriptionAttribute[] descriptionAttributeArray = (DescriptionAttribute[])value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (descriptionAttributeArray != null && descriptionAttributeArray.Length != 0)
                return descriptionAttributeArray[0].Description;
            return value.ToString();
        }

        /// <summary>
        /// Copies file 1 of the card in 256-byte chunks into OUTPUT.txt, then hands over to
        /// ProcessData. The size comes from GetMaxPos and is capped at 32768 bytes, which is at
        /// most 128 chunks.
        /// </summary>
        public List<string> ReadDatenkarte()
        {
            int length = 0;
            // Any failure while reading or parsing the size counts as an empty card: length stays
            // 0, no chunk is read and OUTPUT.txt is left empty.
            try
            {
                length = this.GetMaxPos();
            }
            catch
            {
                length = 0;
            }
            // The old file is deleted first so that AppendText starts a new one and OUTPUT.txt
            // holds only this read.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            StreamWriter streamWriter = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            int startIndex = 0;
            int chunks = 0;
            // A chunk is read while its start is below length. With 48, the "0030" that
            // WriteBlockData stores, one chunk at 0 is read; with 300, chunks at 0 and 256 are
            // read.
            for (; startIndex < 32768; startIndex += 256)
            {
                if (startIndex < length)
                {
                    ++chunks;
                    // Each chunk is a full 256 bytes, so the last one can carry bytes beyond
                    // length into the file.
                    string chunk = this.terminal.Read(1, startIndex, 256, Target.Hex);
                    streamWriter.Write(chunk);
                }
                else
                    break;
            }
            streamWriter.Flush();
            streamWriter.Close();
            // ProcessData reads the file that was just closed, so this call must stay after Close.
            return this.ProcessData();
        }

        /// <summary>
        /// cardNumber is the eight ASCII bytes at 39 and kategorie is always "39". A number
        /// starting with "88" reads the four-byte value at 60; any other number reads the
        /// three-byte value at 121.
        /// </summary>
        public decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error)
        {
            cardNumber = this.GetCardNumber();
            kategorie = "39";
            if (cardNumber.StartsWith("88"))
                return this.GetBoerseAboPlus(out error);
            return this.GetBonusAboPlus(out error);
        }

        /// <summary>
        /// Invokes an empty action at Background priority and waits for it, so the dispatcher first
        /// runs pending work of higher priority, such as input and rendering. Without a WPF
        /// Application it returns at once.
        /// </summary>
        public static void DoEvents()
        {
            if (null == Application.Current)
                return;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
            }));
        }

        /// <summary>
        /// Splits OUTPUT.txt into entries with the DataMatches pattern and adds each match text to
        /// elemente. The returned list is always empty; callers get the entries through Elemente().
        /// </summary>
        private List<string> ProcessData()
        {
            int errors = 0;
            // If the file is missing, the user gets a message box, the method returns an empty
            // list and elemente is unchanged.
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
            {
                MessageBox.Show("Keine Daten!", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return new List<string>();
            }
            // The DoEvents calls between steps let the UI dispatcher catch up while a large file
            // is read and matched on the calling thread.
            CherryNeptunProxy.DoEvents();
            StreamReader streamReader = File.OpenText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            string input = streamReader.ReadToEnd();
            streamReader.Close();
            CherryNeptunProxy.DoEvents();
            int length = input.Length;
            DataMatches dataMatches = new DataMatches();
            Match match = dataMatches.Match(input);
            // Matches starts one character after the first match's index, so a match beginning at
            // that index is not collected again.
            MatchCollection matchCollection = dataMatches.Matches(input, match.Index + 1);
            CherryNeptunProxy.DoEvents();
            CherryNeptunProxy.DoEvents();
            CherryNeptunProxy.DoEvents();
            // INDEX is opened for appending and never deleted here, so its lines accumulate across
            // calls.
            StreamWriter streamWriter = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\INDEX");
            int index = -1;
            errors = 0;
            using (IEnumerator<Match> enumerator = matchCollection.Cast<Match>().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Match current = enumerator.Current;
                    ++index;
                    CherryNeptunProxy.DoEvents();
                    try
                    {
                        try
                        {
                            // Each match text becomes one entry. An exception while adding is
                            // caught here and only counted in errors.
                            this.elemente.Add(current.Value);
                        }
                        catch (Exception ex)
                        {
                            ++errors;
                        }
                    }
                    catch (Exception ex)
                    {
                        MatchCollection headerMatches = new DataHeader().Matches(current.Value);
                        if (headerMatches.Count == 0)
                        {
                            streamWriter.WriteLine("Error: " + current.Index + "\t -- " + current.Value);
                            ++errors;
                        }
                        --index;
                    }
                }
            }
            CherryNeptunProxy.DoEvents();
            streamWriter.Close();
            CherryNeptunProxy.DoEvents();
            return new List<string>();
        }

        /// <summary>
        /// Reads gueltigkeit, the card number and the category before the balance, then returns
        /// GetBonus's value in hundredths together with its error flag.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string gueltigkeit)
        {
            error = false;
            gueltigkeit = this.GetGueltigkeit();
            cardNumber = this.GetCardNumber();
            kategorie = this.GetCategory();
            return this.GetBonus(out error);
        }

        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string falseNumber, out string gueltigkeit)
        {
            // falseNumber is always empty. The preset gueltigkeit has the same three
            // space-separated two-digit groups as GetGueltigkeit, and the inner overload assigns
            // it again from the card.
            falseNumber = string.Empty;
            gueltigkeit = string.Format("{0} {1} {2}", 31, 12, 99);
            return this.ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
        }

        public bool WriteBoerse(int boerse, int boerseValue)
        {
            // Pads the value to eight decimal digits for WriteValue, so 12345 becomes "00012345".
            // WriteValue returns true for every purse number.
            return this.WriteValue(boerse, boerseValue.ToString().PadLeft(8, '0'));
        }

        public string ReadBlock(int block)
        {
            // Block 1 is the identifier byte at 51 ("9" shown as "KK"), then "00", then the
            // customer identification. Any other block number returns sixteen zeros without
            // reading the card.
            if (block == 1)
            {
                string kartenkennung = this.GetKartenkennung();
                if (kartenkennung == "9")
                    kartenkennung = "KK";
                return kartenkennung + "00" + this.GetCustomerIdentification();
            }
            return "0000000000000000";
        }

        public string ReadBlockBytes(int block)
        {
            // Returns GetCustomerIdentification for any block number.
            return this.GetCustomerIdentification();
        }

        public bool WriteBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            // The date is written only for block 2; the category is written for every block.
            return this.WriteKartenBlock(block, kategorie, gueltigkeit);
        }

        public void WriteKundenkarte(string cc, string acceptance)
        {
            // Resets file 0 to the fixed customer-card layout through RestoreKundenkarte.
            this.RestoreKundenkarte(cc, acceptance);
        }

        public void WriteDatumKarte(DateTime date, string zeit)
        {
            string day = "00";
            // Weekdays are numbered from Monday as "00" to Sunday as "06", unlike DayOfWeek, which
            // starts at Sunday = 0.
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    day = "00";
                    break;
                case DayOfWeek.Tuesday:
                    day = "01";
                    break;
                case DayOfWeek.Wednesday:
                    day = "02";
                    break;
                case DayOfWeek.Thursday:
                    day = "03";
                    break;
                case DayOfWeek.Friday:
                    day = "04";
                    break;
                case DayOfWeek.Saturday:
                    day = "05";
                    break;
                case DayOfWeek.Sunday:
                    day = "06";
                    break;
            }
            // zeit needs the hour at positions 0–1 and the minutes at 3–4, as in "14:30"; a string
            // shorter than five characters throws. Year 2024 becomes "24", and with a two-digit
            // month and day and a Wednesday ("02") the result has 12 digits. Years 2000–2009 give
            // a single year digit, so the string then has 11 characters.
            string datum = string.Format("{0}{1:MM}{2:dd}{3}{4}{5}", date.Year - 2000, date, date, day, zeit.Substring(0, 2), zeit.Substring(3, 2));
            // WriteDatum stores the string as six bytes starting at 55.
            this.WriteDatum(datum);
        }

        public void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            // Passes every argument unchanged to WriteInitKarteProxy.
            this.WriteInitKarteProxy(datenSpeicher, leserNr, dgvnr, cc, acc, firstBetrag, min, secondBetrag, thirdBetrag, fourthBetrag, isTuerleser, seconds);
        }

        public void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
        }

        public bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber)
        {
            // Writes the file-1 header and the FF fill through WriteBlockData. True is returned
            // once that finishes, because WriteBlockData reports no result.
            this.WriteBlockData(cc, acceptance);
            return true;
        }

        public bool WriteBoerseAboPlus(int newVal)
        {
            // Stores newVal as six decimal digits in the three bytes at 121 that GetBonusAboPlus
            // reads, so 1500 becomes "001500" and reads back as 15.00. Returns true when the
            // reader returns 0.
            return this.terminal.Write(0, 121, 3, 0, newVal.ToString().PadLeft(6, '0'), Target.Hex) == 0;
        }

        private string GetGueltigkeit()
        {
            string date = this.terminal.Read(0, 48, 3, Target.Hex);
            // Reads the three bytes at 48 as six hex characters and reverses the order of the
            // two-character groups, so "ABCDEF" becomes "EF CD AB".
            return date.Substring(4, 2) + " " + date.Substring(2, 2) + " " + date.Substring(0, 2);
        }

        public void WriteDataBlock(int block, string blockbytes)
        {
        }

        public string Leser { get; set; }

        public bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd)
        {
            // Writes a header into the four bytes at 51, using the first form when lfd is 1 or
            // less. After that comes one 9-byte entry per line, at 55, 64, 73 and so on.
            Write(0, 51, 4, 0, lfd <= 1 ? "4C31FF31" : "4C32FF31", Target.Hex);
            int index = 0;
            foreach (string line in take)
            {
                // Each of the first eight characters must be a digit. Adding 30 and printing the
                // sum gives a two-digit pair per digit, so "12345678" becomes "3132333435363738".
                // A shorter line or a non-digit throws.
                string entry = (int.Parse(line.Substring(0, 1)) + 30).ToString() + ((int.Parse(line.Substring(1, 1)) + 30)).ToString() + ((int.Parse(line.Substring(2, 1)) + 30)).ToString() + ((int.Parse(line.Substring(3, 1)) + 30)).ToString() + ((int.Parse(line.Substring(4, 1)) + 30)).ToString() + ((int.Parse(line.Substring(5, 1)) + 30)).ToString() + ((int.Parse(line.Substring(6, 1)) + 30)).ToString() + ((int.Parse(line.Substring(7, 1)) + 30)).ToString();
                // "2A" fills the ninth byte. The first failing write stops the loop with false,
                // and entries already written stay on the card.
                if (Write(0, 55 + index * 9, 9, 0, entry + "2A", Target.Hex) != 0)
                    return false;
                ++index;
            }
            return true;
        }

        public bool ResetSperrung(string cardNumber)
        {
            // Writes "31" to byte 54. That first byte is one of the two values WriteLastEntry
            // accepts.
            if (this.WriteX(54, 1, "31", Target.Hex) == 0)
                return true;
            return false;
        }

        public void ResetPosition80()
        {
            // Sets the three bytes at 80 to FF, the same value RestoreKundenkarte writes there.
            Write(0, 80, 3, 1, "FFFFFF", Target.Hex);
        }

        private string GetKartenkennung()
        {
            // One byte at 51 read as ASCII. ReadBlock and GetCustomerIdentification show "9" as
            // "KK".
            return this.terminal.Read(0, 51, 1, Target.ASCII);
        }

        private string GetCustomerIdentification()
        {
            // Returns the 12 ASCII bytes at 27, an identifier and "00". The identifier is "IP"
            // whenever bytes 8–9 read "IP"; otherwise it is "KK" for a "9" at 51, or else that
            // byte itself. A one-character identifier gives 15 characters in total; "KK" or "IP"
            // gives 16.
            string cardIdentifier = this.GetKartenkennung();
            if (cardIdentifier == "9")
                cardIdentifier = "KK";
            if (this.GetIPKennung() == "IP")
                cardIdentifier = "IP";
            return this.terminal.Read(0, 27, 12, Target.ASCII) + cardIdentifier + "00";
        }

        private string GetIPKennung()
        {
            // Reads the same two bytes that IsNotKundenkarte reads, but as ASCII instead of hex.
            return this.terminal.Read(0, 8, 2, Target.ASCII);
        }

        private string GetCardNumber()
        {
            return this.terminal.Read(0, 39, 8, Target.ASCII);
        }

        private string GetCategory()
        {
            // One byte at 65 as two hex characters; WriteKartenBlock writes the category there.
            return this.terminal.Read(0, 65, 1, Target.Hex);
        }

        private decimal GetBoerseAboPlus(out bool error)
        {
            error = false;
            // Reads the four bytes at 60, with an all-F value counting as zero. All-digit hex text
            // is used as it stands. Otherwise each pair becomes its byte value printed in decimal,
            // so "0000000A" becomes "00000010", which is 0.10.
            string realData = this.terminal.Read(0, 60, 4, Target.Hex);
            if (realData == "FFFFFFFF")
                realData = "00000000";
            StringBuilder stringBuilder = new StringBuilder();
            if (TestOnChar(realData))
            {
                int byteValue = 0;
                for (int i = 0; i < realData.Length; i = i + 2)
                {
                    string pair = realData.Substring(i, 2);
                    for (int j = 0; j < 2; ++j)
                    {
                        switch (pair[j].ToString().ToUpper())
                        {
                            case "0":
                            case "1":
                            case "2":
                            case "3":
                            case "4":
                            case "5":
                            case "6":
                            case "7":
                            case "8":
                            case "9":
                                // For the first character of a pair, the digit times 16 replaces
                                // byteValue; the second character adds to it. "3C" gives 48 + 12 =
                                // 60.
                                byteValue = j != 0 ? byteValue + int.Parse(pair[j].ToString()) : int.Parse(pair[j].ToString()) * 16;
                                continue;
                            case "A":
                                byteValue = j != 0 ? byteValue + 10 : 160;
                                continue;
                            case "B":
                                byteValue = j != 0 ? byteValue + 11 : 176;
                                continue;
                            case "C":
                                byteValue = j != 0 ? byteValue + 12 : 192;
                                continue;
                            case "D":
                                byteValue = j != 0 ? byteValue + 13 : 208;
                                continue;
                            case "E":
                                byteValue = j != 0 ? byteValue + 14 : 224;
                                continue;
                            case "F":
                                byteValue = j != 0 ? byteValue + 15 : 240;
                                continue;
                            default:
                                // A non-hex character sets byteValue to 0, which also drops the
                                // high half when it is the second character of the pair.
                                byteValue = 0;
                                continue;
                        }
                    }
                    // Byte values of 100 or more give three digits, so "FF" appends "255" and the
                    // string grows past eight characters.
                    stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
                }
                realData = stringBuilder.ToString();
            }
            // The stored number is read as hundredths. For example, "00012345" gives 123.45.
            return decimal.Parse(realData) / 100.00M;
        }

        private decimal GetBonusAboPlus(out bool error)
        {
            error = false;
            // Uses the same conversion as GetBoerseAboPlus on the three bytes at 121; an all-F
            // value is replaced by eight zeros. WriteBoerseAboPlus writes this field.
            string realData = this.terminal.Read(0, 121, 3, Target.Hex);
            if (realData == "FFFFFF")
                realData = "00000000";
            StringBuilder stringBuilder = new StringBuilder();
            if (TestOnChar(realData))
            {
                int byteValue = 0;
                for (int i = 0; i < realData.Length; i = i + 2)
                {
                    string pair = realData.Substring(i, 2);
                    for (int j = 0; j < 2; ++j)
                    {
                        switch (pair[j].ToString().ToUpper())
                        {
                            case "0":
                            case "1":
                            case "2":
                            case "3":
                            case "4":
                            case "5":
                            case "6":
                            case "7":
                            case "8":
                            case "9":
                                byteValue = j != 0 ? byteValue + int.Parse(pair[j].ToString()) : int.Parse(pair[j].ToString()) * 16;
                                continue;
                            case "A":
                                byteValue = j != 0 ? byteValue + 10 : 160;
                                continue;
                            case "B":
                                byteValue = j != 0 ? byteValue + 11 : 176;
                                continue;
                            case "C":
                                byteValue = j != 0 ? byteValue + 12 : 192;
                                continue;
                            case "D":
                                byteValue = j != 0 ? byteValue + 13 : 208;
                                continue;
                            case "E":
                                byteValue = j != 0 ? byteValue + 14 : 224;
                                continue;
                            case "F":
                                byteValue = j != 0 ? byteValue + 15 : 240;
                                continue;
                            default:
                                byteValue = 0;
                                continue;
                        }
                    }
                    stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
                }
                realData = stringBuilder.ToString();
            }
            return decimal.Parse(realData) / 100.00M;
        }

        private decimal GetBonus(out bool error)
        {
            error = false;
            // Reads purse 2 at 90–93 and checks it against its copy at 78, 56, 112 and 55 before
            // converting. After WriteBoerse(2, 12345) both copies hold "00012345", the check
            // passes and the result is 123.45.
            string realData = this.terminal.Read(0, 90, 4, Target.Hex);
            if (realData == "FFFFFFFF")
                realData = "00000000";
            // On a mismatch, error is set. If both copies are all digits, the smaller one is
            // returned; otherwise whichever one is all digits. With balance "00012345" and control
            // "00012000", the result is 120.00.
            if (!this.TestControlBits(realData))
            {
                error = true;
                if (this.IsNumber(this.ControlValue))
                {
                    if (this.IsNumber(realData))
                    {
                        return decimal.Parse(this.ControlValue) >= decimal.Parse(realData) ? decimal.Parse(realData) / 100.00M : decimal.Parse(this.ControlValue) / 100.00M;
                    }
                    return decimal.Parse(this.ControlValue) / 100.00M;
                }
                if (this.IsNumber(realData))
                    return decimal.Parse(realData) / 100.00M;
                // -1.00 is returned when neither the balance nor the control value is made of
                // digits only.
                return -1.00M;
            }
            StringBuilder stringBuilder = new StringBuilder();
            if (TestOnChar(realData))
            {
                int byteValue = 0;
                for (int i = 0; i < realData.Length; i = i + 2)
                {
                    string pair = realData.Substring(i, 2);
                    for (int j = 0; j < 2; ++j)
                    {
                        switch (pair[j].ToString().ToUpper())
                        {
                            case "0":
                            case "1":
                            case "2":
                            case "3":
                            case "4":
                            case "5":
                            case "6":
                            case "7":
                            case "8":
                            case "9":
                                byteValue = j != 0 ? byteValue + int.Parse(pair[j].ToString()) : int.Parse(pair[j].ToString()) * 16;
                                continue;
                            case "A":
                                byteValue = j != 0 ? byteValue + 10 : 160;
                                continue;
                            case "B":
                                byteValue = j != 0 ? byteValue + 11 : 176;
                                continue;
                            case "C":
                                byteValue = j != 0 ? byteValue + 12 : 192;
                                continue;
                            case "D":
                                byteValue = j != 0 ? byteValue + 13 : 208;
                                continue;
                            case "E":
                                byteValue = j != 0 ? byteValue + 14 : 224;
                                continue;
                            case "F":
                                byteValue = j != 0 ? byteValue + 15 : 240;
                                continue;
                            default:
                                byteValue = 0;
                                continue;
                        }
                    }
                    stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
                }
                realData = stringBuilder.ToString();
                // After a value with hex letters is converted, both copies are rewritten with the
                // decimal digits through WriteBoerse(2, …).
                this.WriteBoerse(2, int.Parse(realData));
            }
            return decimal.Parse(realData) / 100.00M;
        }

        /// <summary>
        /// Returns true when every character is a Unicode number character, and also for an empty
        /// string. char.IsNumber accepts more characters than 0–9.
        /// </summary>
        private bool IsNumber(string controlValue)
        {
            foreach (char c in controlValue)
            {
                if (!char.IsNumber(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the text doesn't parse as an int, as with a hex letter present.
        /// "00012345" gives false and "0000000A" gives true.
        /// </summary>
        private static bool TestOnChar(string realData)
        {
            int result = -1;
            if (int.TryParse(realData, out result))
                return false;
            return true;
        }

        private bool TestControlBits(string realwert)
        {
            // ControlValue is cleared first. All four bytes are read before any comparison, so
            // ControlValue ends up holding all eight characters whichever pair fails. realwert
            // must have at least eight characters.
            this.ControlValue = string.Empty;
            if (this.terminal == null)
                return false;
            string controlBits1 = this.terminal.Read(0, 78, 1, Target.Hex);
            this.ControlValue = controlBits1;
            string controlBits2 = this.terminal.Read(0, 56, 1, Target.Hex);
            this.ControlValue += controlBits2;
            string controlBits3 = this.terminal.Read(0, 112, 1, Target.Hex);
            this.ControlValue += controlBits3;
            string controlBits4 = this.terminal.Read(0, 55, 1, Target.Hex);
            this.ControlValue += controlBits4;
            if (!(controlBits1 == realwert.Substring(0, 2)))
                return false;
            if (!(controlBits2 == realwert.Substring(2, 2)))
                return false;
            if (!(controlBits3 == realwert.Substring(4, 2)))
                return false;
            return controlBits4 == realwert.Substring(6, 2);
        }

        public int WriteX(int position, int laenge, string ergebnisT, Target ziel)
        {
            // Shorthand for a file-0 write in Hex mode with 1 as the last numeric argument.
            return this.Write(0, position, laenge, 1, ergebnisT, Target.Hex);
        }

        private int Write(int card, int position, int laenge, int p_2, string ergebnisT, Target target)
        {
            // Returns the reader's code unchanged; the callers here treat 0 as success.
            return this.terminal.Write(card, position, laenge, p_2, ergebnisT, target);
        }

        private bool WriteValue(int boerse, string ew)
        {
            // Splits the eight-digit string into four hex pairs and writes each pair twice. Purse
            // 1 goes to 60–63 with copies at 110, 89, 76 and 59. Purse 2 goes to 90–93 with copies
            // at 78, 56, 112 and 55, the positions TestControlBits compares.
            switch (boerse)
            {
                case 1:
                    string pair1 = ew.Substring(0, 2);
                    this.WriteX(60, 1, pair1.PadLeft(2, '0'), Target.Hex);
                    this.WriteX(110, 1, pair1.PadLeft(2, '0'), Target.Hex);
                    string pair2 = ew.Substring(2, 2);
                    this.WriteX(61, 1, pair2.PadLeft(2, '0'), Target.Hex);
                    this.WriteX(89, 1, pair2.PadLeft(2, '0'), Target.Hex);
                    string pair3 = ew.Substring(4, 2);
                    this.WriteX(62, 1, pair3.PadLeft(2, '0'), Target.Hex);
                    this.WriteX(76, 1, pair3.PadLeft(2, '0'), Target.Hex);
                    string pair4 = ew.Substring(6, 2);
                    this.WriteX(63, 1, pair4.PadLeft(2, '0'), Target.Hex);
                    this.WriteX(59, 1, pair4.PadLeft(2, '0'), Target.Hex);
                    break;
                case 2:
                    // Case 2 pads to eight digits again, so shorter strings work here. Case 1
                    // needs at least eight characters, or Substring throws.
                    string pair5 = ew.PadLeft(8, '0').Substring(0, 2);
                    this.WriteX(78, 1, pair5, Target.Hex);
                    this.WriteX(90, 1, pair5, Target.Hex);
                    string pair6 = ew.PadLeft(8, '0').Substring(2, 2);
                    this.WriteX(56, 1, pair6, Target.Hex);
                    this.WriteX(91, 1, pair6, Target.Hex);
                    string pair7 = ew.PadLeft(8, '0').Substring(4, 2);
                    this.WriteX(112, 1, pair7, Target.Hex);
                    this.WriteX(92, 1, pair7, Target.Hex);
                    string pair8 = ew.PadLeft(8, '0').Substring(6, 2);
                    this.WriteX(55, 1, pair8, Target.Hex);
                    this.WriteX(93, 1, pair8, Target.Hex);
                    break;
                case 3:
                    break;
                case 4:
                    break;
            }
            return true;
        }

        private bool WriteKartenBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            // For block 2 the date goes as yyyyMMdd digits into the four bytes at 47. The category
            // is then written as two digits at 65 (7 becomes "07"), and that write's return code
            // decides the result.
            if (block == 2)
                this.WriteX(47, 4, string.Format("{0:yyyyMMdd}", gueltigkeit), Target.Hex);
            return this.Write(0, 65, 1, 1, kategorie.ToString().PadLeft(2, '0'), Target.Hex) == 0;
        }

        private void RestoreKundenkarte(string cc, string acceptance)
        {
            // Rewrites file-0 bytes to fixed values. FFFF at 8 is what IsKundenkarte tests, FF at
            // 54 is accepted by WriteLastEntry, and the current date goes to 136.
            this.Write(0, 8, 2, 1, "FFFF", Target.Hex);
            this.Write(0, 47, 4, 1, "20991231", Target.Hex);
            this.Write(0, 51, 1, 1, "39", Target.Hex);
            this.Write(0, 52, 2, 1, "2643", Target.Hex);
            this.Write(0, 54, 1, 1, "FF", Target.Hex);
            this.Write(0, 64, 1, 1, "96", Target.Hex);
            this.Write(0, 65, 1, 1, "31", Target.Hex);
            this.Write(0, 78, 1, 1, "00", Target.Hex);
            this.Write(0, 80, 3, 1, "FFFFFF", Target.Hex);
            this.Write(0, 89, 1, 1, "00", Target.Hex);
            this.Write(0, 114, 1, 1, "FF", Target.Hex);
            this.Write(0, 115, 1, 1, "31", Target.Hex);
            this.Write(0, 120, 4, 1, "00000000", Target.Hex);
            this.Write(0, 128, 2, 1, "0000", Target.Hex);
            this.Write(0, 134, 2, 1, "0000", Target.Hex);
            this.Write(0, 136, 4, 1, string.Format("{0:yyyyMMdd}", System.DateTime.Now.Date), Target.Hex);
            this.Write(0, 192, 1, 1, "FF", Target.Hex);
            this.Write(0, 193, 15, 1, "FF".PadLeft(30, 'F'), Target.Hex);
            // The restore ends with WriteBoerse(2, 0), which writes "00000000" through WriteValue
            // to purse 2 and its control copy.
            this.WriteBoerse(2, 0);
        }

        private void WriteDatum(string mm)
        {
            // Writes the 12-digit string into the six bytes at 55, then sets byte 51, which
            // GetKartenkennung reads, and byte 52.
            this.Write(0, 55, 6, 1, mm, Target.Hex);
            this.Write(0, 51, 1, 1, "55", Target.Hex);
            this.Write(0, 52, 1, 1, "44", Target.Hex);
        }

        private int GetMaxPos()
        {
            // Reads bytes 6–7 of file 1 and parses them as a hex number, so "0030" gives 48. A
            // non-hex reply throws, which ReadDatenkarte catches.
            return (int)Convert.ToUInt32(this.Read(1, 6, 2, Target.Hex), 16);
        }

        private string Read(int card, int position, int length, Target target)
        {
            // Always reads file 1, whatever card is.
            return this.terminal.Read(1, position, length, target);
        }

        private void WriteBlockData(string cc, string acceptance)
        {
            // Turns each digit of cc and acceptance into its two-character hex code, '0' as "30"
            // through '9' as "39", and drops every other character. It then writes the file-1
            // header and fills the rest with FF.
            StringBuilder tmpCc = new StringBuilder();
            StringBuilder tmpAcc = new StringBuilder();
            foreach (char ch in cc)
            {
                switch (ch)
                {
                    case '0':
                        tmpCc.Append("30");
                        continue;
                    case '1':
                        tmpCc.Append("31");
                        continue;
                    case '2':
                        tmpCc.Append("32");
                        continue;
                    case '3':
                        tmpCc.Append("33");
                        continue;
                    case '4':
                        tmpCc.Append("34");
                        continue;
                    case '5':
                        tmpCc.Append("35");
                        continue;
                    case '6':
                        tmpCc.Append("36");
                        continue;
                    case '7':
                        tmpCc.Append("37");
                        continue;
                    case '8':
                        tmpCc.Append("38");
                        continue;
                    case '9':
                        // '9' breaks out of the switch to reach the Append below; every other case
                        // continues with the next character.
                        break;
                    default:
                        continue;
                }
                tmpCc.Append("39");
            }
            foreach (char ch in acceptance)
            {
                switch (ch)
                {
                    case '0':
                        tmpAcc.Append("30");
                        continue;
                    case '1':
                        tmpAcc.Append("31");
                        continue;
                    case '2':
                        tmpAcc.Append("32");
                        continue;
                    case '3':
                        tmpAcc.Append("33");
                        continue;
                    case '4':
                        tmpAcc.Append("34");
                        continue;
                    case '5':
                        tmpAcc.Append("35");
                        continue;
                    case '6':
                        tmpAcc.Append("36");
                        continue;
                    case '7':
                        tmpAcc.Append("37");
                        continue;
                    case '8':
                        tmpAcc.Append("38");
                        continue;
                    case '9':
                        break;
                    default:
                        continue;
                }
                tmpAcc.Append("39");
            }
            this.Write(1, 0, 4, 1, "64617461", Target.Hex);
            // Bytes 6–7 get "0030", which GetMaxPos reads back as 48, so a later ReadDatenkarte
            // reads one chunk.
            this.Write(1, 6, 2, 1, "0030", Target.Hex);
            this.Write(1, 8, 1, 1, "00", Target.Hex);
            // cc fills four bytes and acceptance eight, which matches four and eight digits.
            this.Write(1, 27, 4, 1, tmpCc.ToString(), Target.Hex);
            this.Write(1, 31, 8, 1, tmpAcc.ToString(), Target.Hex);
            // Each 200-character F string fills 100 bytes.
            this.Write(1, 47, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
            this.Write(1, 147, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
            int startIndex = 247;
            // Fills from 247 in 100-byte blocks while the start is below 32704, so the last block
            // starts at 32647. A block that throws is skipped and the loop continues.
            do
            {
                try
                {
                    this.Write(1, startIndex, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
                }
                catch
                {
                }
                finally
                {
                    startIndex += 100;
                }
            }
            while (startIndex < 32704);
        }

        private void WriteInitKarteProxy(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            // Writes the init layout to file 0: fixed bytes at 8–76, three bytes from seconds at
            // 77–79, cc and acc digits at 80 and 84, four amounts at 105–113, dgvnr at 114 and the
            // datenSpeicher flag at 116.
            this.Write(0, 8, 2, 1, "4950", Target.Hex);
            this.Write(0, 47, 4, 1, "20991231", Target.Hex);
            this.Write(0, 52, 2, 1, "2643", Target.Hex);
            this.Write(0, 64, 3, 1, "616161", Target.Hex);
            this.Write(0, 67, 2, 1, "0368", Target.Hex);
            this.Write(0, 69, 1, 1, "50", Target.Hex);
            this.Write(0, 73, 1, 1, leserNr.PadLeft(2, '0'), Target.Hex);
            this.Write(0, 74, 3, 1, "FFFFFF", Target.Hex);
            if (!isTuerleser)
            {
                // seconds needs at least six characters, two for each byte.
                this.Write(0, 77, 1, 1, seconds.Substring(0, 2), Target.Hex);
                // Byte 78 is also one of the control bytes that TestControlBits compares with
                // purse 2.
                this.Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
                this.Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
            }
            else
            {
                this.Write(0, 77, 1, 1, seconds.Substring(0, 2), Target.Hex);
                this.Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
                this.Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
            }
            StringBuilder tmpCc = new StringBuilder();
            StringBuilder tmpAcc = new StringBuilder();
            foreach (char ch in cc)
            {
                switch (ch)
                {
                    case '0':
                        tmpCc.Append("30");
                        continue;
                    case '1':
                        tmpCc.Append("31");
                        continue;
                    case '2':
                        tmpCc.Append("32");
                        continue;
                    case '3':
                        tmpCc.Append("33");
                        continue;
                    case '4':
                        tmpCc.Append("34");
                        continue;
                    case '5':
                        tmpCc.Append("35");
                        continue;
                    case '6':
                        tmpCc.Append("36");
                        continue;
                    case '7':
                        tmpCc.Append("37");
                        continue;
                    case '8':
                        tmpCc.Append("38");
                        continue;
                    case '9':
                        break;
                    default:
                        continue;
                }
                tmpCc.Append("39");
            }
            foreach (char ch in acc)
            {
                switch (ch)
                {
                    case '0':
                        tmpAcc.Append("30");
                        continue;
                    case '1':
                        tmpAcc.Append("31");
                        continue;
                    case '2':
                        tmpAcc.Append("32");
                        continue;
                    case '3':
                        tmpAcc.Append("33");
                        continue;
                    case '4':
                        tmpAcc.Append("34");
                        continue;
                    case '5':
                        tmpAcc.Append("35");
                        continue;
                    case '6':
                        tmpAcc.Append("36");
                        continue;
                    case '7':
                        tmpAcc.Append("37");
                        continue;
                    case '8':
                        tmpAcc.Append("38");
                        continue;
                    case '9':
                        break;
                    default:
                        continue;
                }
                tmpAcc.Append("39");
            }
            // cc's four digits fill bytes 80–83 and acc's eight fill 84–91, using the same
            // digit-to-hex mapping as WriteBlockData.
            this.Write(0, 80, 4, 1, tmpCc.ToString().Replace(" ", ""), Target.Hex);
            this.Write(0, 84, 8, 1, tmpAcc.ToString().Replace(" ", ""), Target.Hex);
            this.Write(0, 100, 2, 1, "0000", Target.Hex);
            this.Write(0, 102, 2, 1, "0368", Target.Hex);
            // Spaces are removed and each amount is padded to four characters for its two bytes,
            // so "50" becomes "0050".
            this.Write(0, 105, 2, 1, firstBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
            this.Write(0, 107, 1, 1, "01", Target.Hex);
            this.Write(0, 108, 2, 1, secondBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
            this.Write(0, 110, 2, 1, thirdBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
            this.Write(0, 112, 2, 1, fourthBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
            // dgvnr is written as given, without padding, so it needs four hex characters for its
            // two bytes.
            this.Write(0, 114, 2, 1, dgvnr.Replace(" ", ""), Target.Hex);
            // A true datenSpeicher writes FF; false writes "30".
            this.Write(0, 116, 1, 1, datenSpeicher ? "FF" : "30", Target.Hex);
            this.Write(0, 117, 12, 1, "FFFFFFFFFFFFFFFFFFFFFFFF", Target.Hex);
        }

        public string ReadBonusData(int index)
        {
            // Returns four bytes of file 0 starting at index, as eight hex characters.
            return this.terminal.Read(0, index, 4, Target.Hex);
        }

        public string ReadByte(int index)
        {
            return this.terminal.Read(0, index, 1, Target.Hex);
        }

        public string ReadBytes(int index, int count)
        {
            return this.terminal.Read(0, index, count, Target.Hex);
        }

        public void WriteFF(int index)
        {
            // Sets four bytes to FF; "F".PadRight(8, 'F') gives eight F characters.
            this.terminal.Write(0, index, 4, 1, "F".PadRight(8, 'F'), Target.Hex);
        }

        public void Write00(int index)
        {
            // Sets the four bytes at index to zero.
            this.terminal.Write(0, index, 4, 1, "0".PadRight(8, '0'), Target.Hex);
        }

        public bool WriteLastEntry()
        {
            // Proceeds only when byte 54 is "31" or "FF", as ResetSperrung, ResetLastEntry,
            // RestoreKundenkarte and this method itself leave it. It then writes "31" plus the
            // current hour, minute and second as two digits each, so 9:05:07 gives "31090507".
            string entry = this.terminal.Read(0, 54, 4, Target.Hex);
            if (!(entry.Substring(0, 2) == "31") && !(entry.Substring(0, 2) == "FF"))
                return false;
            this.terminal.Write(0, 54, 4, 1, string.Format("{0}{1:00}{2:00}{3:00}", "31", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second), Target.Hex);
            return true;
        }

        public void ResetLastEntry()
        {
            // Keeps "31" in the first byte and sets the time bytes to FF, so WriteLastEntry can
            // run again.
            this.terminal.Write(0, 54, 4, 1, string.Format("{0}{1}{2}{3}", "31", "FF", "FF", "FF"), Target.Hex);
        }

        public bool HasAccess()
        {
            // Returns false without reading the card.
            return false;
        }

        public bool WriteHasAccess(bool hasAccess)
        {
            return true;
        }

        public bool TestWrite(int index, int bytes)
        {
            return false;
        }

        public bool IsNotKundenkarte()
        {
            // Any value other than FFFF in bytes 8–9 counts as not a customer card.
            // RestoreKundenkarte writes FFFF there, while WriteInitKarteProxy writes "4950".
            if (this.terminal.Read(0, 8, 2, Target.Hex) != "FFFF")
                return true;
            return false;
        }

        public bool IsKundenkarte()
        {
            return !IsNotKundenkarte();
        }

        public string ReadBlockN(int block)
        {
            return ReadBlockBytes(block);
        }

        public string WriteBlockN(int block, string data)
        {
            // The result is read back through ReadBlockN, which returns the customer
            // identification for any block.
            WriteDataBlock(block, data);
            return ReadBlockN(block);
        }

        public bool GetCustomerIdentification(string countryCode, string acceptance)
        {
            // The first four characters must equal countryCode and the next eight must equal
            // acceptance exactly.
            string customerNumber = this.GetCustomerIdentification();
            if (!(countryCode == customerNumber.Substring(0, 4)))
                return false;
            if (!(acceptance == customerNumber.Substring(4, 8)))
                return false;
            return true;
        }
    }
}
