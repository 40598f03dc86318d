/*
 * Wraps a Smart.CherryXX44 terminal, created and connected in the constructor, and reads or writes
 * hex and ASCII fields at fixed byte offsets of card 0 and of a larger area addressed as card 1.
 * Purse balances are stored as eight decimal digits packed two per byte. The bonus purse keeps a
 * second copy at four scattered offsets, which TestControlBits reads into ControlValue so GetBonus
 * can compare both, and WriteValue writes both together. ReadDatenkarte dumps card 1 into
 * OUTPUT.txt in 256-byte chunks, then ProcessData scans the dump with DataMatches and adds each
 * match to the Elemente collection.
 */
using ApiLibrary;
using ICardServerCode.DataCard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SmartTerminal.Terminals
{

    /// <summary>
    /// Every card access goes through the single terminal field. Card argument 0 addresses the main
    /// card fields, and 1 addresses the area that ReadDatenkarte dumps and WriteBlockData fills.
    /// </summary>
    public class CherryXX44Proxy : ITerminalObject
    {
        /// <summary>
        /// Created and connected once in the constructor. Only the control-bit tests check it for
        /// null; every other method uses it directly.
        /// </summary>
        private Smart.CherryXX44 terminal;


        /// <summary>
        /// Returns the field itself, so bound views see the matches ProcessData adds. Nothing in
        /// this class clears it, so repeated card reads keep appending.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> Elemente()
        {
            return elemente;
        }

        private System.Collections.ObjectModel.ObservableCollection<string> elemente = new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// Connecting here lets every method use terminal directly; if Connect throws, construction
        /// fails with it.
        /// </summary>
        public  CherryXX44Proxy()
        {

            terminal = new Smart.CherryXX44();
			terminal.Connect();
		}

		public List<string> ReadDatenkarte()
		{
            // A failed length read leaves length at 0. The loop then reads nothing, and
            // OUTPUT.txt is recreated empty.
            int length = 0;
            try
            {
                // GetMaxPos reads the 16-bit length at position 6 of card 1. WriteBlockData stores
                // 0030 there, so a freshly written area reports 48 bytes.
                length = GetMaxPos();
            }
            catch
            {
                length = 0;
            }
            // Deleting first matters because AppendText would otherwise add this dump to the end
            // of the previous one.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            }
            StreamWriter streamWriter = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            int startIndex = 0;
            int chunks = 0;
            // Reads 256 bytes at a time until startIndex reaches length, with 32768 as a hard cap.
            // For length 600 the chunks start at 0, 256 and 512, and 768 ends the loop; for length
            // 48 only the chunk at 0 is read.
            while (startIndex < 32768)
            {
                if (startIndex >= length)
                	break;
                chunks++;
                // Each chunk comes back as hex text, two characters per byte, and is written
                // without separators, so OUTPUT.txt holds one continuous hex string.
                string chunk = terminal.Read(1, startIndex, 256, Target.Hex);
                streamWriter.Write(chunk);
                startIndex += 256;
            }
            streamWriter.Flush();
            streamWriter.Close();
            
            // The parsed values go into the Elemente collection; the list returned from
            // ProcessData is empty on both of its exits.
            return ProcessData();
		}

		/// <summary>
		/// Synchronously queues an empty delegate at Background priority. The call returns only
		/// after the dispatcher has handled pending higher-priority work such as input and
		/// rendering, which keeps the WPF window responsive during the long file and regex steps.
		/// Without a running Application it does nothing.
		/// </summary>
		public static void DoEvents()
		{
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate
				{
				}));
		}

		/// <summary>
		/// Reads the hex dump back from OUTPUT.txt, runs DataMatches over it and adds each match's
		/// text to elemente.
		/// </summary>
		private List<string> ProcessData()
		{
            int errors = 0;
            // Without a dump file the user sees a message and gets an empty list.
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
            {
                MessageBox.Show("Keine Daten!", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return new List<string>();
            }
            
            DoEvents();
            StreamReader streamReader = File.OpenText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            string input = streamReader.ReadToEnd();
            streamReader.Close();
            DoEvents();
            int length = input.Length;
            DataMatches dataMatches = new DataMatches();
            // The first match only fixes a start point. Matches scans from one character after its
            // start, so that match itself is not in the collection. With no match, Index is 0 and
            // the scan starts at the second character.
            Match match = dataMatches.Match(input);
            MatchCollection matchCollection = dataMatches.Matches(input, match.Index + 1);
            DoEvents();
            DoEvents();
            DoEvents();
            // INDEX is opened for appending and is never deleted here, so its error lines
            // accumulate across reads, unlike OUTPUT.txt.
            StreamWriter streamWriter = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\INDEX");
            int index = -1;
            errors = 0;
            foreach (Match current in matchCollection)
            {
                index++;
                DoEvents();
                try
                {
                    try
                    {
                        // Match values are added in the order they occur in the dump; a failing
                        // Add only increases the error count.
                        elemente.Add(current.Value);
                    }
                    catch (Exception)
                    {
                        errors++;
                    }
                }
                catch (Exception)
                {
                    // Values in which DataHeader finds a match are not logged as errors.
                    DataHeader dataHeader = new DataHeader();
                    if (dataHeader.Matches(current.Value).Count == 0)
                    {
                        streamWriter.WriteLine("Error: " + current.Index.ToString() + "\t -- " + current.Value);
                        errors++;
                    }
                    index--;
                }
            }
            DoEvents();
            streamWriter.Close();
            DoEvents();
            return new List<string>();
        }

        /// <summary>
        /// Reads validity, card number and category before the bonus. GetBonus runs last and, as a
        /// side effect, sets ControlValue and may write the purse back.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string gueltigkeit)
        {
            gueltigkeit = GetGueltigkeit();
            cardNumber = GetCardNumber();
            kategorie = GetCategory();
            return GetBonus(out error);
        }

        /// <summary>
        /// falseNumber is always empty. The preset gueltigkeit is replaced by the inner call, so
        /// the caller receives the card's validity.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string falseNumber, out string gueltigkeit)
		{
			falseNumber = string.Empty;
            gueltigkeit = string.Format("{0} {1} {2}", 31, 12, 99);
            return ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
        }
        
        /// <summary>
        /// Category is fixed at 39. Card numbers starting with 88 are read from the purse at
        /// positions 60 to 63; all others are read from the three bytes at 121. Neither path checks
        /// control bytes.
        /// </summary>
        public decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error)
        {
            cardNumber = GetCardNumber();
            kategorie = "39";
            if (!cardNumber.StartsWith("88"))
            	return GetBonusAboPlus(out error);
            return GetBoerseAboPlus(out error);
        }
        

        /// <summary>
        /// Pads the value to eight decimal digits so WriteValue can split it into four byte pairs.
        /// For example, 1250 becomes 00001250 and is written as the bytes 00, 00, 12 and 50.
        /// </summary>
        public bool WriteBoerse(int boerse, int boerseValue)
        {
            return WriteValue(boerse, boerseValue.ToString().PadLeft(8, '0'));
        }

        /// <summary>
        /// Only block 1 is read. It yields the card identifier (9 shown as KK), then 00, then the
        /// full customer identification, which already ends with its own identifier and 00. Any
        /// other block gives sixteen zeros.
        /// </summary>
        public string ReadBlock(int block)
        {
            switch (block)
            {
            case 1:
                string kartenkennung = GetKartenkennung();
                if (kartenkennung == "9")
                {
                    kartenkennung = "KK";
                }
                string customerIdentification = GetCustomerIdentification();
                return kartenkennung + "00" + customerIdentification;
            }
            return "0000000000000000";
        }

        /// <summary>
        /// Ignores block and returns the customer identification.
        /// </summary>
        public string ReadBlockBytes(int block)
        {
            return GetCustomerIdentification();
        }

        /// <summary>
        /// Block 2 also writes the validity date; every block writes the category.
        /// </summary>
        public bool WriteBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            return WriteKartenBlock(block, kategorie, gueltigkeit);
        }

        public void WriteKundenkarte(string cc, string acceptance)
        {
            RestoreKundenkarte(cc, acceptance);
        }

        /// <summary>
        /// Builds twelve digits: year minus 2000, month, day, a weekday code from Monday 00 to
        /// Sunday 06, then hour and minute taken from zeit. zeit needs at least five characters
        /// with the minutes at index 3; for example, 09:30 contributes 0930.
        /// </summary>
        public void WriteDatumKarte(DateTime date, string zeit)
        {
            string day = "00";
            switch(date.DayOfWeek)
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
            string datum = string.Format("{0}{1:MM}{2:dd}{3}{4}{5}", date.Year - 2000, date, date, day, zeit.Substring(0, 2), zeit.Substring(3, 2));
			// The twelve digits fill six bytes starting at position 55.
			WriteDatum(datum);
		}

		public void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
		{
			WriteInitKarteProxy(datenSpeicher, leserNr, dgvnr, cc, acc, firstBetrag, min, secondBetrag, thirdBetrag, fourthBetrag, isTuerleser, seconds);
		}

		public void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
		{
		}

		/// <summary>
		/// block and cardNumber are not used, and the result is true whatever the writes return.
		/// </summary>
		public bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber)
		{
			WriteBlockData(cc, acceptance);
			return true;
		}

		/// <summary>
		/// Proceeds only when the first byte at 54 reads 31 or FF; a card in any other state
		/// returns false and is left unchanged. ResetSperrung stores 31 and ResetLastEntry stores
		/// FF there, and both values allow the write.
		/// </summary>
		public bool WriteLastEntry()
		{
            string entry = terminal.Read(0, 54, 4, Target.Hex);
            if (entry.Substring(0, 2) != "31" && entry.Substring(0, 2) != "FF")
            {
                return false; 
            }
            
			// Stores FF followed by the current time as two-digit decimal pairs; at 14:05:09 the
			// four bytes become FF140509. Because the first byte is FF, the check above passes
			// again on the next call.
			terminal.Write(0, 54, 4, 1, string.Format("{0}{1:00}{2:00}{3:00}", "FF", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second), Target.Hex);
			return true;
		}

		public void ResetLastEntry()
		{
            // Sets all four bytes to FF, which WriteLastEntry accepts as a starting state.
            terminal.Write(0, 54, 4, 1, string.Format("{0}{1}{2}{3}", "FF", "FF", "FF", "FF"), Target.Hex);
		}

		public bool HasAccess()
		{
			return false;
		}

		public bool WriteHasAccess(bool hasAccess)
		{
			return true;
		}

		public void WriteDataBlock(int block, string blockbytes)
		{
		}
        /// <summary>
        /// After TestControlBits, this holds the four control bytes joined in read order (positions
        /// 78, 56, 112, 55). GetBonus falls back on it when they disagree with the purse.
        /// </summary>
        public string ControlValue { get; set; }

        public bool Error { get; set; }


        /// <summary>
        /// Pads to four decimal digits and stores them packed in the two bytes at 128; 7 becomes
        /// 0007.
        /// </summary>
        public void SetDGV(int dgv)
        {
            terminal.Write(0, 128, 2, 0, dgv.ToString().PadLeft(4, '0'), Target.Hex);
        }

        /// <summary>
        /// Writes six digits into the three bytes at 121, the same field GetBonusAboPlus reads. A
        /// terminal result of 0 counts as success.
        /// </summary>
        public bool WriteBoerseAboPlus(int newVal)
        {
            return terminal.Write(0, 121, 3, 0, newVal.ToString().PadLeft(6, '0'), Target.Hex) == 0;
        }
        
        public string ReadBonusData(int index)
        {
            return terminal.Read(0, index, 4, Target.Hex);
        }

        public string ReadByte(int index)
        {
            return terminal.Read(0, index, 1, Target.Hex);
        }

        public string ReadBytes(int index, int count)
        {
            return terminal.Read(0, index, count, Target.Hex);
        }

        /// <summary>
        /// Overwrites the four bytes at index with FF.
        /// </summary>
        public void WriteFF(int index)
        {
            terminal.Write(0, index, 4, 1, "F".PadRight(8, 'F'), Target.Hex);
        }

        /// <summary>
        /// Overwrites the four bytes at index with 00.
        /// </summary>
        public void Write00(int index)
        {
            terminal.Write(0, index, 4, 1, "0".PadRight(8, '0'), Target.Hex);
        }
        
		/// <summary>
		/// Reads the one-byte identifier at 51 as ASCII. WriteDatum and WriteBlacklist both
		/// overwrite this byte.
		/// </summary>
		private string GetKartenkennung()
		{
			return terminal.Read(0, 51, 1, Target.ASCII);
		}

        /// <summary>
        /// Builds twelve ASCII characters from position 27, then an identifier, then 00. The
        /// identifier is the byte at 51, with 9 turned into KK, and it is replaced by IP when bytes
        /// 8 and 9 read IP, so IP takes priority.
        /// </summary>
        public string GetCustomerIdentification()
        {
            string cardIdentifier = GetKartenkennung();
            if (cardIdentifier == "9")
            	cardIdentifier = "KK";
            string ip = GetIPKennung();
            if (ip == "IP")
            	cardIdentifier = "IP";
            string customerNumberStart = terminal.Read(0, 27, 12, Target.ASCII);
            return customerNumberStart + cardIdentifier + "00";
        }

        private string GetIPKennung()
		{
			return terminal.Read(0, 8, 2, Target.ASCII);
		}

        /// <summary>
        /// Eight ASCII characters at 39; ReadBonusAboPlus tests their first two.
        /// </summary>
        private string GetCardNumber()
        {
            return terminal.Read(0, 39, 8, Target.ASCII);
        }

        private string GetCategory()
		{
			// One byte at 65 as two hex characters; WriteKartenBlock and RestoreKundenkarte write
			// this byte.
			return terminal.Read(0, 65, 1, Target.Hex);
		}

		/// <summary>
		/// Three bytes give six hex characters, and all FF is treated as an empty purse. All-digit
		/// text is taken directly as cents; otherwise each byte pair is decoded below.
		/// </summary>
		private decimal GetBonusAboPlus(out bool error)
        {
            error = false;
            string bonus = terminal.Read(0, 121, 3, Target.Hex);
            if (bonus == "FFFFFF")
            {
                bonus = "00000000";
            }
            StringBuilder stringBuilder = new StringBuilder();
            // For the six- or eight-character fields read here, TestOnChar is true exactly when
            // the text contains a non-digit, so plain digits skip the decoding.
            if (TestOnChar(bonus))
            {
                int byteValue = 0;

                // Converts each hex byte to its numeric value and appends it in decimal, padded to
                // two digits. For example, 1A gives 26.
                for (int i = 0; i < bonus.Length; i = i + 2)
                {
                    string pair = bonus.Substring(i, 2);
                    for (int j = 0; j < 2; j++)
                    {
                        // The first character sets byteValue to sixteen times its value and the
                        // second character adds its own. An unknown character in either place
                        // resets the byte to 0.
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
                            if (j == 0)
                            {
                                byteValue = int.Parse(pair[j].ToString()) * 16;
                            }
                            else
                            {
                                byteValue += int.Parse(pair[j].ToString());
                            }
                            break;
                        case "A":
                            if (j == 0)
                            {
                                byteValue = 160;
                            }
                            else
                            {
                                byteValue += 10;
                            }
                            break;
                        case "B":
                            if (j == 0)
                            {
                                byteValue = 176;
                            }
                            else
                            {
                                byteValue += 11;
                            }
                            break;
                        case "C":
                            if (j == 0)
                            {
                                byteValue = 192;
                            }
                            else
                            {
                                byteValue += 12;
                            }
                            break;
                        case "D":
                            if (j == 0)
                            {
                                byteValue = 208;
                            }
                            else
                            {
                                byteValue += 13;
                            }
                            break;
                        case "E":
                            if (j == 0)
                            {
                                byteValue = 224;
                            }
                            else
                            {
                                byteValue += 14;
                            }
                            break;
                        case "F":
                            if (j == 0)
                            {
                                byteValue = 240;
                            }
                            else
                            {
                                byteValue += 15;
                            }
                            break;
                        default:
                            byteValue = 0;
                            break;
                        }
                    }
                    stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
                }
                bonus = stringBuilder.ToString();
            }
            // The result is in hundredths, so 00001250 gives 12.50.
            return decimal.Parse(bonus) / 100.00M;
        }

        /// <summary>
        /// Reads the purse at 90 to 93 and checks it against the control copy before using it.
        /// </summary>
        private decimal GetBonus(out bool error)
		{
			error = false;
			string bonus = terminal.Read(0, 90, 4, Target.Hex);
			// FFFFFFFF is an unset purse and is read as zero; the control bytes are then compared
			// against zeros.
			if (bonus == "FFFFFFFF")
            {
                bonus = "00000000";
            }
			// On a mismatch the error flag is set and the smaller of the two all-digit values is
			// returned. For example, 00001250 against a control copy of 00001200 yields 12.00.
			if (!TestControlBits(bonus))
			{
				error = true;
				if (IsNumber(ControlValue) && IsNumber(bonus))
                {
                    if (decimal.Parse(ControlValue) < decimal.Parse(bonus))
                        return decimal.Parse(ControlValue) / 100.00M;
                    else
                        return decimal.Parse(bonus) / 100.00M;
                }
				if (IsNumber(ControlValue))
                {
                    return decimal.Parse(ControlValue) / 100.00M;
                }
				if (IsNumber(bonus))
                {
                    return decimal.Parse(bonus) / 100.00M;
                }
                // -1.00 is returned only when neither copy is all digits, so callers can tell it
                // apart from any real balance.
                return -1.00M;
			}
			else
			{
				// Hex letters are decoded only when both copies agree. The decoded digits are then
				// written back, so both copies hold plain digits next time.
				StringBuilder stringBuilder = new StringBuilder();
				if (TestOnChar(bonus))
				{
					int byteValue = 0;
					// Same byte-by-byte decoding as GetBonusAboPlus: 00001A0A becomes 00, 00, 26,
					// 10, which is 00002610, giving 26.10.
					for (int i = 0; i < bonus.Length; i += 2)
					{
						string pair = bonus.Substring(i, 2);
						for (int j = 0; j < 2; j++)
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
								if (j == 0)
								{
									byteValue = int.Parse(pair[j].ToString()) * 16;
								}
								else
								{
									byteValue += int.Parse(pair[j].ToString());
								}
								break;
							case "A":
								if (j == 0)
								{
									byteValue = 160;
								}
								else
								{
									byteValue += 10;
								}
								break;
							case "B":
								if (j == 0)
								{
									byteValue = 176;
								}
								else
								{
									byteValue += 11;
								}
								break;
							case "C":
								if (j == 0)
								{
									byteValue = 192;
								}
								else
								{
									byteValue += 12;
								}
								break;
							case "D":
								if (j == 0)
								{
									byteValue = 208;
								}
								else
								{
									byteValue += 13;
								}
								break;
							case "E":
								if (j == 0)
								{
									byteValue = 224;
								}
								else
								{
									byteValue += 14;
								}
								break;
							case "F":
								if (j == 0)
								{
									byteValue = 240;
								}
								else
								{
									byteValue += 15;
								}
								break;
							default:
								byteValue = 0;
								break;
							}
						}
						stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
					}
					bonus = stringBuilder.ToString();
					// WriteBoerse pads to eight digits and writes the purse and control positions
					// together, so TestControlBits matches on the next read.
					WriteBoerse(2, int.Parse(bonus));
				}
				return decimal.Parse(bonus) / 100.00M;
			}
		}

        /// <summary>
        /// Accepts only strings made entirely of numeric characters; an empty string passes because
        /// no character fails.
        /// </summary>
        private bool IsNumber(string controlValue)
        {
            foreach(var i in controlValue)
            {
                if (!Char.IsNumber(i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when realData does not parse as an int, which for the fixed-length fields
        /// here means it contains a hex letter or other non-digit.
        /// </summary>
        private static bool TestOnChar(string realData)
        {
            int result = -1;
            if (int.TryParse(realData, out result))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads and compares the same four positions as TestControlBits and fills ControlValue the
        /// same way.
        /// </summary>
        private bool TestControlBitsAboPlus(string realwert)
        {
            ControlValue = string.Empty;
            if (terminal != null)
            {
                string controlBits1 = terminal.Read(0, 78, 1, Target.Hex);
                ControlValue = controlBits1;
                string controlBits2 = terminal.Read(0, 56, 1, Target.Hex);
                ControlValue += controlBits2;
                string controlBits3 = terminal.Read(0, 112, 1, Target.Hex);
                ControlValue += controlBits3;
                string controlBits4 = terminal.Read(0, 55, 1, Target.Hex);
                ControlValue += controlBits4;
                if (controlBits1 == realwert.Substring(0, 2))
                {
                    if (controlBits2 == realwert.Substring(2, 2))
                    {
                        if (controlBits3 == realwert.Substring(4, 2))
                        {
                            if (controlBits4 == realwert.Substring(6, 2))
                            {
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            
			return false;
        }

        /// <summary>
        /// Reads all four control bytes and records them in ControlValue, then compares them in
        /// order with the four byte pairs of realwert; all four must match. Because every read
        /// happens before any comparison, ControlValue is complete even on a mismatch. realwert
        /// needs at least eight characters.
        /// </summary>
        private bool TestControlBits(string realwert)
        {
            ControlValue = string.Empty;
            if (terminal != null)
            {
                string controlBits1 = terminal.Read(0, 78, 1, Target.Hex);
                ControlValue = controlBits1;
                string controlBits2 = terminal.Read(0, 56, 1, Target.Hex);
                ControlValue += controlBits2;
                string controlBits3 = terminal.Read(0, 112, 1, Target.Hex);
                ControlValue += controlBits3;
                string controlBits4 = terminal.Read(0, 55, 1, Target.Hex);
                ControlValue += controlBits4;
                if (controlBits1 == realwert.Substring(0, 2))
                {
                    if (controlBits2 == realwert.Substring(2, 2))
                    {
                        if (controlBits3 == realwert.Substring(4, 2))
                        {
                            if (controlBits4 == realwert.Substring(6, 2))
                            {
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Writes to card 0 in hex with 1 as the fourth argument; the ziel argument is not passed
        /// on.
        /// </summary>
        public int WriteX(int position, int laenge, string ergebnisT, Target ziel)
        {
            return Write(0, position, laenge, 1, ergebnisT, Target.Hex);
        }
        
        /// <summary>
        /// Returns the terminal's result unchanged; callers that check it treat 0 as success.
        /// </summary>
        private int Write(int card, int position, int laenge, int p_2, string ergebnisT, Target target)
        {
            return terminal.Write(card, position, laenge, p_2, ergebnisT, target);
        }

        /// <summary>
        /// Writes each byte pair to two positions. Purse 1 goes to 60–63 with copies at 110, 89, 76
        /// and 59. Purse 2 goes to 90–93 with the control copies at 78, 56, 112 and 55 that
        /// TestControlBits reads. Purse 1 needs at least eight characters in ew, while purse 2 pads
        /// it first. Purses 3 and 4 write nothing, and every case returns true regardless of write
        /// results.
        /// </summary>
        private bool WriteValue(int boerse, string ew)
        {
            switch (boerse)
            {
                case 1:
                    string pair = ew.Substring(0, 2);
                    WriteX(60, 1, pair.PadLeft(2, '0'), Target.Hex);
                    WriteX(110, 1, pair.PadLeft(2, '0'), Target.Hex);
                    pair = ew.Substring(2, 2);
                    WriteX(61, 1, pair.PadLeft(2, '0'), Target.Hex);
                    WriteX(89, 1, pair.PadLeft(2, '0'), Target.Hex);
                    pair = ew.Substring(4, 2);
                    WriteX(62, 1, pair.PadLeft(2, '0'), Target.Hex);
                    WriteX(76, 1, pair.PadLeft(2, '0'), Target.Hex);
                    pair = ew.Substring(6, 2);
                    WriteX(63, 1, pair.PadLeft(2, '0'), Target.Hex);
                    WriteX(59, 1, pair.PadLeft(2, '0'), Target.Hex);
                    break;
                case 2:
                    pair = ew.PadLeft(8, '0').Substring(0, 2);
                    WriteX(78, 1, pair, Target.Hex);
                    WriteX(90, 1, pair, Target.Hex);
                    pair = ew.PadLeft(8, '0').Substring(2, 2);
                    WriteX(56, 1, pair, Target.Hex);
                    WriteX(91, 1, pair, Target.Hex);
                    pair = ew.PadLeft(8, '0').Substring(4, 2);
                    WriteX(112, 1, pair, Target.Hex);
                    WriteX(92, 1, pair, Target.Hex);
                    pair = ew.PadLeft(8, '0').Substring(6, 2);
                    WriteX(55, 1, pair, Target.Hex);
                    WriteX(93, 1, pair, Target.Hex);
                    break;
                case 3:
                    break;
                case 4:
                    break;
            }
            return true;
        }

        /// <summary>
        /// yyyyMMdd gives eight digits, stored packed in the four bytes at 47; GetGueltigkeit later
        /// reads only the last three of those bytes. The return value reflects only the category
        /// write.
        /// </summary>
        private bool WriteKartenBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            if (block == 2)
			{
				WriteX(47, 4, string.Format("{0:yyyyMMdd}", gueltigkeit), Target.Hex);
			}
            return Write(0,65,1,1, kategorie.ToString().PadLeft(2, '0'), Target.Hex) == 0;
        }

        /// <summary>
        /// Writes a fixed set of values at card 0 offsets; cc and acceptance are not written. FFFF
        /// at 8 is what IsNotKundenkarte checks. The final WriteBoerse(2, 0) zeroes the bonus purse
        /// together with its control copies, so the next GetBonus finds them matching.
        /// </summary>
        private void RestoreKundenkarte(string cc, string acceptance)
        {
            Write(0, 8, 2, 1, "FFFF", Target.Hex);
			Write(0, 47, 4, 1, "20991231", Target.Hex);
			Write(0, 51, 1, 1, "39", Target.Hex);
			Write(0, 52, 2, 1, "2643", Target.Hex);
			Write(0, 54, 1, 1, "FF", Target.Hex);
			Write(0, 64, 1, 1, "96", Target.Hex);
			Write(0, 65, 1, 1, "31", Target.Hex);
			Write(0, 78, 1, 1, "00", Target.Hex);
			Write(0, 80, 3, 1, "FFFFFF", Target.Hex);
			Write(0, 89, 1, 1, "00", Target.Hex);
			Write(0, 114, 1, 1, "FF", Target.Hex);
			Write(0, 115, 1, 1, "31", Target.Hex);
			// Four zero bytes from 120 also clear the three-byte purse at 121 that GetBonusAboPlus
			// reads.
			Write(0, 120, 4, 1, "00000000", Target.Hex);
			Write(0, 128, 2, 1, "0000", Target.Hex);
			Write(0, 134, 2, 1, "0000", Target.Hex);
			// Today's date as eight digits, packed into four bytes.
			Write(0, 136, 4, 1, string.Format("{0:yyyyMMdd}", DateTime.Now.Date), Target.Hex);
			Write(0, 192, 1, 1, "FF", Target.Hex);
			Write(0, 193, 15, 1, "FF".PadLeft(30, 'F'), Target.Hex);
			WriteBoerse(2, 0);
        }

        /// <summary>
        /// mm must hold twelve hex digits for the six bytes at 55. The bytes at 51 and 52 are then
        /// set to fixed values, which changes what GetKartenkennung reads.
        /// </summary>
        private void WriteDatum(string mm)
		{
			Write(0, 55, 6, 1, mm, Target.Hex);
			Write(0, 51, 1, 1, "55", Target.Hex);
			Write(0, 52, 1, 1, "44", Target.Hex);
		}

        /// <summary>
        /// Parses the two hex bytes at card 1 position 6 as one unsigned number, so 0030 gives 48
        /// and 0258 gives 600. Non-hex text throws, and ReadDatenkarte turns that into a length of
        /// 0.
        /// </summary>
        private int GetMaxPos()
        {
            return (int)Convert.ToUInt32(Read(1, 6, 2, Target.Hex), 16);
        }

        /// <summary>
        /// card is not passed on; every read through this helper goes to card 1.
        /// </summary>
        private string Read(int card, int position, int length, Target target)
		{
			return terminal.Read(1, position, length, target);
		}

        /// <summary>
        /// Converts each digit of cc and acceptance into the two hex characters of its ASCII code,
        /// so 1234 becomes 31323334; any other characters are dropped. cc fills 4 bytes at 27 and
        /// acceptance fills 8 bytes at 31, the same split that the GetCustomerIdentification
        /// overload checks on card 0.
        /// </summary>
        private void WriteBlockData(string cc, string acceptance)
        {
            StringBuilder tmpCc = new StringBuilder();
            StringBuilder tmpAcc = new StringBuilder();
            foreach (char c in cc)
            {
                switch (c)
                {
                case '0':
                    tmpCc.Append("30");
                    break;
                case '1':
                    tmpCc.Append("31");
                    break;
                case '2':
                    tmpCc.Append("32");
                    break;
                case '3':
                    tmpCc.Append("33");
                    break;
                case '4':
                    tmpCc.Append("34");
                    break;
                case '5':
                    tmpCc.Append("35");
                    break;
                case '6':
                    tmpCc.Append("36");
                    break;
                case '7':
                    tmpCc.Append("37");
                    break;
                case '8':
                    tmpCc.Append("38");
                    break;
                case '9':
                    tmpCc.Append("39");
                    break;
                }
            }
            foreach (char c2 in acceptance)
            {
                switch (c2)
                {
                case '0':
                    tmpAcc.Append("30");
                    break;
                case '1':
                    tmpAcc.Append("31");
                    break;
                case '2':
                    tmpAcc.Append("32");
                    break;
                case '3':
                    tmpAcc.Append("33");
                    break;
                case '4':
                    tmpAcc.Append("34");
                    break;
                case '5':
                    tmpAcc.Append("35");
                    break;
                case '6':
                    tmpAcc.Append("36");
                    break;
                case '7':
                    tmpAcc.Append("37");
                    break;
                case '8':
                    tmpAcc.Append("38");
                    break;
                case '9':
                    tmpAcc.Append("39");
                    break;
                }
            }
            Write(1, 0, 4, 1, "64617461", Target.Hex);
			// 0030 becomes the length GetMaxPos reports, so a later ReadDatenkarte reads a single
			// 256-byte chunk.
			Write(1, 6, 2, 1, "0030", Target.Hex);
			Write(1, 8, 1, 1, "00", Target.Hex);
			Write(1, 27, 4, 1, tmpCc.ToString(), Target.Hex);
			Write(1, 31, 8, 1, tmpAcc.ToString(), Target.Hex);
			// 100 bytes need 200 hex characters, so each fill string is padded to that length.
			Write(1, 47, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
			Write(1, 147, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
			// Fills the rest in 100-byte blocks starting at 247, 325 blocks in all. A failing
			// block is skipped so the fill continues.
			for (int i = 247; i < 32704; i += 100)
			{
				try
				{
					Write(1, i, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
				}
				catch
				{
				}
			}
		}

        /// <summary>
        /// Writes a full set of card 0 fields: fixed values, reader number, three bytes from
        /// seconds, the ASCII-hex cc and acc, four amounts and flags. seconds needs at least six
        /// characters, and its three pairs go to 77, 78 and 79 in either branch.
        /// </summary>
        private void WriteInitKarteProxy(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
		{
			// 4950 at 8 is not FFFF, so IsNotKundenkarte reports true for a card written here.
			Write(0, 8, 2, 1, "4950", Target.Hex);
			Write(0, 47, 4, 1, "20991231", Target.Hex);
			Write(0, 52, 2, 1, "2643", Target.Hex);
			Write(0, 64, 3, 1, "616161", Target.Hex);
			Write(0, 67, 2, 1, "0368", Target.Hex);
			Write(0, 69, 1, 1, "50", Target.Hex);
			// leserNr is padded to two digits for a single byte, so 7 becomes 07.
			Write(0, 73, 1, 1, leserNr.PadLeft(2, '0'), Target.Hex);
			Write(0, 74, 3, 1, "FFFFFF", Target.Hex);
			if (isTuerleser)
			{
				Write(0, 77, 1, 1, seconds.Substring(0, 2), Target.Hex);
				Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
				Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
			}
			else
			{
				Write(0, 77, 1, 1, seconds.Substring(0, 2), Target.Hex);
				Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
				Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
			}
            StringBuilder tmpCc = new StringBuilder();
            StringBuilder tmpAcc = new StringBuilder();
            foreach (char c in cc)
            {
                switch (c)
                {
                case '0':
                    tmpCc.Append("30");
                    break;
                case '1':
                    tmpCc.Append("31");
                    break;
                case '2':
                    tmpCc.Append("32");
                    break;
                case '3':
                    tmpCc.Append("33");
                    break;
                case '4':
                    tmpCc.Append("34");
                    break;
                case '5':
                    tmpCc.Append("35");
                    break;
                case '6':
                    tmpCc.Append("36");
                    break;
                case '7':
                    tmpCc.Append("37");
                    break;
                case '8':
                    tmpCc.Append("38");
                    break;
                case '9':
                    tmpCc.Append("39");
                    break;
                }
            }
            foreach (char c2 in acc)
            {
                switch (c2)
                {
                case '0':
                    tmpAcc.Append("30");
                    break;
                case '1':
                    tmpAcc.Append("31");
                    break;
                case '2':
                    tmpAcc.Append("32");
                    break;
                case '3':
                    tmpAcc.Append("33");
                    break;
                case '4':
                    tmpAcc.Append("34");
                    break;
                case '5':
                    tmpAcc.Append("35");
                    break;
                case '6':
                    tmpAcc.Append("36");
                    break;
                case '7':
                    tmpAcc.Append("37");
                    break;
                case '8':
                    tmpAcc.Append("38");
                    break;
                case '9':
                    tmpAcc.Append("39");
                    break;
                }
            }
            // cc becomes 4 bytes at 80 and acc becomes 8 bytes at 84, using the same
            // digit-to-ASCII-hex encoding as WriteBlockData.
            Write(0, 80, 4, 1, tmpCc.ToString().Replace(" ", ""), Target.Hex);
			Write(0, 84, 8, 1, tmpAcc.ToString().Replace(" ", ""), Target.Hex);
			Write(0, 100, 2, 1, "0000", Target.Hex);
			Write(0, 102, 2, 1, "0368", Target.Hex);
			// Amounts lose their spaces and are padded to four digits for two bytes each, so 5
			// becomes 0005.
			Write(0, 105, 2, 1, firstBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
			Write(0, 107, 1, 1, "01", Target.Hex);
			Write(0, 108, 2, 1, secondBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
			Write(0, 110, 2, 1, thirdBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
			Write(0, 112, 2, 1, fourthBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);
			// dgvnr only loses its spaces and is not padded, so it must already be four hex
			// characters for the two bytes.
			Write(0, 114, 2, 1, dgvnr.Replace(" ", ""), Target.Hex);
			// The byte at 116 becomes FF when datenSpeicher is set and 30 otherwise.
			Write(0, 116, 1, 1, datenSpeicher ? "FF" : "30", Target.Hex);
			Write(0, 117, 12, 1, "FFFFFFFFFFFFFFFFFFFFFFFF", Target.Hex);
		}


        public bool TestWrite(int index, int bytes)
        {
            return false;
        }

        /// <summary>
        /// Any value other than FFFF in bytes 8 and 9 means the card is not a customer card.
        /// RestoreKundenkarte writes FFFF there.
        /// </summary>
        public bool IsNotKundenkarte()
        {
            string cardIdentifier = terminal.Read(0, 8, 2, Target.Hex);
            if (cardIdentifier != "FFFF")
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

        /// <summary>
        /// Returns the customer identification read afterwards, as ReadBlockN does, not the data
        /// passed in.
        /// </summary>
        public string WriteBlockN(int block, string data)
        {
            WriteDataBlock(block, data);
            return ReadBlockN(block);
        }

        /// <summary>
        /// Compares the first four characters of the customer identification with countryCode and
        /// the next eight with acceptance; both must match.
        /// </summary>
        public bool GetCustomerIdentification(string countryCode, string acceptance)
        {
            string customerIdentification = GetCustomerIdentification();
            if (countryCode != customerIdentification.Substring(0, 4))
            	return false;
            if (acceptance != customerIdentification.Substring(4, 8))
            	return false;
            return true;
        }

        public string Leser { get; set; }

        /// <summary>
        /// Writes a 4-byte header at 51, chosen by whether lfd is 1 or less. Each card number then
        /// takes nine bytes from 55 onward: entry n starts at 55 + 9n, so the second entry starts
        /// at 64.
        /// </summary>
        public bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd)
        {
            terminal.Write(0, 51, 4, 0, lfd <= 1 ? "4C31FF31" : "4C32FF31", Target.Hex);
            int index = 0;
            foreach (string i in take)
            {
                // Adding 30 to a digit and printing the sum in decimal gives the hex of that
                // digit's ASCII code, so 7 becomes 37 and 12345678 becomes 3132333435363738. Each
                // entry needs at least eight digits, or int.Parse throws.
                string entry = (int.Parse(i.Substring(0, 1)) + 30).ToString() + (int.Parse(i.Substring(1, 1)) + 30).ToString() + (int.Parse(i.Substring(2, 1)) + 30).ToString() + (int.Parse(i.Substring(3, 1)) + 30).ToString() + (int.Parse(i.Substring(4, 1)) + 30).ToString() + (int.Parse(i.Substring(5, 1)) + 30).ToString() + (int.Parse(i.Substring(6, 1)) + 30).ToString() + (int.Parse(i.Substring(7, 1)) + 30).ToString();
                // Stops at the first write that does not return 0; entries already written stay on
                // the card.
                if (terminal.Write(0, 55 + index * 9, 9, 0, entry + "2A", Target.Hex) != 0)
                    return false;
                index += 1;
            }
            return true;
        }

        public void ResetPosition80()
        {
            terminal.Write(0, 80, 3, 1, "FFFFFF", Target.Hex);
        }

        /// <summary>
        /// cardNumber is not used. The byte at 54 is set to 31, one of the two values
        /// WriteLastEntry accepts.
        /// </summary>
        public bool ResetSperrung(string cardNumber)
        {
            int result = WriteX(54, 1, "31", Target.Hex);
            if (result == 0) return true;
            return false;
        }
        
	
        /// <summary>
        /// Reads bytes 48 to 50, skipping the first date byte at 47, and reverses them with spaces,
        /// so YYMMDD becomes DD MM YY. A result shorter than six characters makes Substring throw.
        /// </summary>
        private string GetGueltigkeit()
        {
            string source = terminal.Read(0, 48, 3, Target.Hex);
            return source.Substring(4, 2) + " " + source.Substring(2, 2) + " " + source.Substring(0, 2);
        }
        
        /// <summary>
        /// Reads purse 1 at 60 to 63, which WriteValue case 1 fills. FFFFFFFF counts as zero, and
        /// decoding follows GetBonus but without a control check or write-back.
        /// </summary>
        public decimal GetBoerseAboPlus(out bool error)
        {
            error = false;
            string boerse = terminal.Read(0, 60, 4, Target.Hex);
            if (boerse == "FFFFFFFF")
            {
                boerse = "00000000";
            }
            StringBuilder stringBuilder = new StringBuilder();
            if (TestOnChar(boerse))
            {
                int byteValue = 0;
                for (int i = 0; i < boerse.Length; i = i + 2)
                {
                    string pair = boerse.Substring(i, 2);
                    for (int j = 0; j < 2; j++)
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
                                if (j == 0)
                                {
                                    byteValue = int.Parse(pair[j].ToString()) * 16;
                                }
                                else
                                {
                                    byteValue += int.Parse(pair[j].ToString());
                                }
                                break;
                            case "A":
                                if (j == 0)
                                {
                                    byteValue = 160;
                                }
                                else
                                {
                                    byteValue += 10;
                                }
                                break;
                            case "B":
                                if (j == 0)
                                {
                                    byteValue = 176;
                                }
                                else
                                {
                                    byteValue += 11;
                                }
                                break;
                            case "C":
                                if (j == 0)
                                {
                                    byteValue = 192;
                                }
                                else
                                {
                                    byteValue += 12;
                                }
                                break;
                            case "D":
                                if (j == 0)
                                {
                                    byteValue = 208;
                                }
                                else
                                {
                                    byteValue += 13;
                                }
                                break;
                            case "E":
                                if (j == 0)
                                {
                                    byteValue = 224;
                                }
                                else
                                {
                                    byteValue += 14;
                                }
                                break;
                            case "F":
                                if (j == 0)
                                {
                                    byteValue = 240;
                                }
                                else
                                {
                                    byteValue += 15;
                                }
                                break;
                            default:
                                byteValue = 0;
                                break;
                        }
                    }
                    stringBuilder.Append(byteValue.ToString().PadLeft(2, '0'));
                }
                boerse = stringBuilder.ToString();
            }
            return decimal.Parse(boerse) / 100.00M;
        }
        
    }
}
