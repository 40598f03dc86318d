/*
 * Wraps a CherryXX7X terminal connection and maps card operations onto fixed byte offsets. Card 0
 * holds the customer-card fields: identifiers, validity, category, purses and the entry stamp.
 * Card 1 holds a data area that WriteBlockData initialises and ReadDatenkarte dumps in 256-byte
 * chunks. Every access goes through terminal.Read or terminal.Write with a position, a byte count
 * and a Target, and values travel as hex strings with two characters per byte. Purse 2 is stored
 * twice, at 90–93 and at bytes 78, 56, 112 and 55; WriteValue writes both copies and GetBonus
 * compares them before trusting the value. The constructor connects the terminal, and every other
 * member relies on that connection.
 */
using ApiLibrary;
using ICardServerCode.DataCard;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Text.RegularExpressions;
using SmartTerminal.Terminals.Smart;

namespace SmartTerminal.Terminals
{
    public class CherryXX7XProxy : ITerminalObject
    {
        /// <summary>
        /// Created and connected in the constructor. Almost every member dereferences it directly;
        /// TestControlBits is the only one that checks it for null.
        /// </summary>
        private CherryXX7X terminal;

        public string Leser { get; set; }

        /// <summary>
        /// Writes a header at 51, then one 9-byte record per entry starting at 55. It stops and
        /// returns false at the first record whose write returns nonzero, and records already
        /// written stay on the card. Each entry must hold at least eight decimal digits, or
        /// Substring or int.Parse throws.
        /// </summary>
        public bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd)
        {
            // The header value depends only on whether lfd is at most 1 or greater than 1.
            Write(0, 51, 4, 0, lfd <= 1 ? "4C31FF31" : "4C32FF31", Target.Hex);

            int i = 0;
            foreach (var d in take)
            {
                // Each digit plus 30 gives the two hex characters of that digit's ASCII code, so
                // "12345678" becomes "3132333435363738".
                string b = (int.Parse(d.Substring(0, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(1, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(2, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(3, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(4, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(5, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(6, 1)) + 30).ToString() +
                           (int.Parse(d.Substring(7, 1)) + 30).ToString();
                // Records are 9 bytes apart: eight digit bytes plus the trailing 2A byte. The
                // first goes to 55, the second to 64, the third to 73.
                if (Write(0, 55 + i * 9, 9, 0, b + "2A", Target.Hex) != 0)
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// Writes one byte at 54 and reports success only when the terminal returns 0. This is the
        /// same byte that WriteLastEntry checks for 31.
        /// </summary>
        public bool ResetSperrung(string cardNumber)
        {
            int result = WriteX(54, 1, "31", Target.Hex);
            if (result == 0)
                return true;
            else
                return false;
        }

        public void ResetPosition80()
        {
            // Writes the same three FF bytes at 80 that RestoreKundenkarte writes.
            Write(0, 80, 3, 1, "FFFFFF", Target.Hex);
        }

        private string GetKartenkennung()
        {
            return terminal.Read(0, 51, 1, Target.ASCII);
        }

        /// <summary>
        /// Builds the string that GetCustomerIdentification(countryCode, acceptance) and
        /// ReadBlockBytes use. It is 12 ASCII characters from 27, then a card identifier, then
        /// "00".
        /// </summary>
        private string GetCustomerIdentification()
        {
            string cardIdentifier = GetKartenkennung();

            if (cardIdentifier == "9")
            {
                cardIdentifier = "KK";
            }

            // An "IP" marker at bytes 8–9 wins over the category byte, so such cards always get
            // "IP" as the identifier.
            string ip = GetIPKennung();
            if (ip == "IP")
            {
                cardIdentifier = "IP";
            }
            string customerNumberStart = terminal.Read(0, 27, 12, Target.ASCII);

            // Example: if 27–38 read "264300001234" and byte 51 is "9", the result is
            // "264300001234KK00". The public overload splits this into 4 country characters and 8
            // acceptance characters.
            return customerNumberStart + cardIdentifier + "00";
        }

        private string GetIPKennung()
        {
            return terminal.Read(0, 8, 2, Target.ASCII);
        }

        private string GetCardNumber()
        {
            return terminal.Read(0, 39, 8, Target.ASCII);
        }

        private string GetCategory()
        {
            return terminal.Read(0, 65, 1, Target.Hex);
        }

        /// <summary>
        /// Reads purse 1 at 60–63 and returns it in currency units, with the last two decimal
        /// digits as cents. The error flag is always false here.
        /// </summary>
        private decimal GetBoerseAboPlus(out bool error)
        {
            error = false;
            string boerse = terminal.Read(0, 60, 4, Target.Hex);

            // An all-FF purse counts as empty, so it parses to 0.
            if (boerse == "FFFFFFFF")
            {
                boerse = "00000000";
            }

            var builder = new StringBuilder();

            // Plain decimal digits such as "00001234" skip the conversion and give 12.34. The loop
            // runs only when a hex letter makes the string fail int parsing.
            if (TestOnChar(boerse))
            {
                var myval = 0;

                // Each byte pair is converted from hex to its decimal value. For example,
                // "00000A0F" becomes 00 00 10 15, joined as "00001015", which is 10.15.
                for (var i = 0; i < boerse.Length; i += 2)
                {
                    var work = boerse.Substring(i, 2);
                    for (var n = 0; n < work.Length; n++)
                    {
                        switch (work[n].ToString().ToUpper())
                        {
                            case "0": case "1": case "2":
                            case "3": case "4": case "5": 
                            case "6": case "7": case "8": 
                            case "9":
                                if (n == 0)
                                {
                                    myval = int.Parse(work[n].ToString()) * 16;
                                }
                                else
                                {
                                    myval += int.Parse(work[n].ToString());
                                }
                                break;
                            case "A":
                                if (n == 0)
                                    myval = 160;
                                else
                                    myval += 10;
                                break;
                            case "B":
                                if (n == 0)
                                    myval = 176;
                                else
                                    myval += 11;
                                break;
                            case "C":
                                if (n == 0)
                                    myval = 192;
                                else
                                    myval += 12;
                                break;
                            case "D":
                                if (n == 0)
                                    myval = 208;
                                else
                                    myval += 13;
                                break;
                            case "E":
                                if (n == 0)
                                    myval = 224;
                                else
                                    myval += 14;
                                break;
                            case "F":
                                if (n == 0)
                                    myval = 240;
                                else
                                    myval += 15;
                                break;
                            // Any character outside 0–9 and A–F resets the byte value to 0.
                            default:
                                myval = 0;
                                break;
                        }
                    }
                    // A byte value of 100 or more appends three digits, so the joined string can
                    // be longer than the input.
                    builder.Append(myval.ToString().PadLeft(2, '0'));
                }
                boerse = builder.ToString();
            }

            // decimal.Parse throws if the joined string is not numeric.
            return decimal.Parse(boerse)/100.00M;
        }

        /// <summary>
        /// Same conversion as GetBoerseAboPlus, but it reads the 3 bytes at 121–123 that
        /// WriteBoerseAboPlus writes. For example, "001234" gives 12.34.
        /// </summary>
        private decimal GetBonusAboPlus(out bool error)
        {
            error = false;
            string bonus = terminal.Read(0, 121, 3, Target.Hex);

            // The all-FF case is replaced by eight zeros. The loop handles any even length, so the
            // 6-to-8 change does not matter.
            if (bonus == "FFFFFF")
            {
                bonus = "00000000";
            }

            var builder = new StringBuilder();

            if (TestOnChar(bonus))
            {
                var myval = 0;

                for (var i = 0; i < bonus.Length; i += 2)
                {
                    var work = bonus.Substring(i, 2);
                    for (var n = 0; n < work.Length; n++)
                    {
                        switch (work[n].ToString().ToUpper())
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
                                if (n == 0)
                                {
                                    myval = int.Parse(work[n].ToString()) * 16;
                                }
                                else
                                {
                                    myval += int.Parse(work[n].ToString());
                                }
                                break;
                            case "A":
                                if (n == 0)
                                    myval = 160;
                                else
                                    myval += 10;
                                break;
                            case "B":
                                if (n == 0)
                                    myval = 176;
                                else
                                    myval += 11;
                                break;
                            case "C":
                                if (n == 0)
                                    myval = 192;
                                else
                                    myval += 12;
                                break;
                            case "D":
                                if (n == 0)
                                    myval = 208;
                                else
                                    myval += 13;
                                break;
                            case "E":
                                if (n == 0)
                                    myval = 224;
                                else
                                    myval += 14;
                                break;
                            case "F":
                                if (n == 0)
                                    myval = 240;
                                else
                                    myval += 15;
                                break;
                            default:
                                myval = 0;
                                break;
                        }
                    }
                    builder.Append(myval.ToString().PadLeft(2, '0'));
                }
                bonus = builder.ToString();
            }

            return decimal.Parse(bonus)/100.00M;
        }

        /// <summary>
        /// Reads purse 2 at 90–93 and checks it against the mirror bytes read by TestControlBits.
        /// On a mismatch it sets error and returns a fallback; on a match it normalises any hex
        /// form and returns the value divided by 100.
        /// </summary>
        private decimal GetBonus(out bool error)
        {
            error = false;
            string bonus;
            
            bonus = terminal.Read(0, 90, 4, Target.Hex); 

            if (bonus == "FFFFFFFF")
            {
                bonus = "00000000";
            }

            // A mismatch also leaves ControlValue holding the mirror bytes in the order 78, 56,
            // 112, 55.
            if (!TestControlBits(bonus))
            {
                error = true;

                if (IsNumber(ControlValue))
                {
                    if (IsNumber(bonus))
                    {
                        // When both copies are numeric, the smaller one is returned. Example:
                        // control "00001000" and bonus "00001234" give 10.00.
                        return decimal.Parse(ControlValue) < decimal.Parse(bonus) ? decimal.Parse(ControlValue) / 100.00M : decimal.Parse(bonus) / 100.00M;
                    }
                    else
                    {
                        return decimal.Parse(ControlValue) / 100.00M;
                    }
                }
                else
                    if (IsNumber(bonus))
                    {
                        return decimal.Parse(bonus) / 100.00M;
                    }
                    else
                        return -1.00M;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                // A value that contains hex letters is converted to decimal digits as in
                // GetBoerseAboPlus. It is then written back through WriteBoerse(2, …), so both
                // copies now hold the digit form.
                if (TestOnChar(bonus))
                {
                    int myval = 0;

                    for (int i = 0; i < bonus.Length; i += 2)
                    {
                        string work = bonus.Substring(i, 2);
                        for (int n = 0; n < work.Length; n++)
                        {
                            switch (work[n].ToString().ToUpper())
                            {
                                case "0": case "1": case "2":
                                case "3": case "4": case "5": 
                                case "6": case "7": case "8": 
                                case "9":
                                    if (n == 0)
                                    {
                                        myval = int.Parse(work[n].ToString()) * 16;
                                    }
                                    else
                                    {
                                        myval += int.Parse(work[n].ToString());
                                    }
                                    break;
                                case "A":
                                    if (n == 0)
                                        myval = 160;
                                    else
                                        myval += 10;
                                    break;
                                case "B":
                                    if (n == 0)
                                        myval = 176;
                                    else
                                        myval += 11;
                                    break;
                                case "C":
                                    if (n == 0)
                                        myval = 192;
                                    else
                                        myval += 12;
                                    break;
                                case "D":
                                    if (n == 0)
                                        myval = 208;
                                    else
                                        myval += 13;
                                    break;
                                case "E":
                                    if (n == 0)
                                        myval = 224;
                                    else
                                        myval += 14;
                                    break;
                                case "F":
                                    if (n == 0)
                                        myval = 240;
                                    else
                                        myval += 15;
                                    break;
                                default:
                                    myval = 0;
                                    break;
                            }
                        }
                        builder.Append(myval.ToString().PadLeft(2, '0'));
                    }
                    bonus = builder.ToString();
                    // int.Parse throws if a three-digit byte value pushes the joined string past
                    // int range.
                    WriteBoerse(2, int.Parse(bonus));
                }

                return decimal.Parse(bonus) / 100.00M;
            }
        }

        /// <summary>
        /// True when every character is a Unicode numeric character. An empty string also counts as
        /// a number.
        /// </summary>
        private bool IsNumber(string controlValue)
        {
            foreach (var c in controlValue)
            {
                if (!char.IsNumber(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when the string does not parse as an int. In this file that means it contains hex
        /// letters or is out of int range. Example: "0000001A" gives true and "00001234" gives
        /// false.
        /// </summary>
        private static bool TestOnChar(string realData)
        {
            var x = -1;
            if (int.TryParse(realData, out x))
                return false;
            return true;
        }

        /// <summary>
        /// Reads the four mirror bytes of purse 2 and compares them pairwise with realwert. Bytes
        /// 78, 56, 112 and 55 must equal characters 0–1, 2–3, 4–5 and 6–7. realwert needs at least
        /// 8 characters, or Substring throws.
        /// </summary>
        private bool TestControlBits(string realwert)
        {
            // Cleared first, so a null terminal leaves ControlValue empty rather than holding a
            // previous card's bytes.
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

                // The first differing pair returns false, but all four bytes have already been
                // read into ControlValue.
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
                            else return false;
                        }
                        else return false;
                    }
                    else return false;
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Always writes to card 0 with fourth argument 1 and as hex, whatever target is passed.
        /// </summary>
        public int WriteX(int position, int laenge, string ergebnisT, Target ziel)
        {
            return Write(0, position, laenge, 1, ergebnisT, Target.Hex);
        }

        /// <summary>
        /// Thin pass-through; the int result is treated as success when 0 throughout this class.
        /// </summary>
        private int Write(int card, int position, int laenge, int p_2, string ergebnisT, Target target)
        {
            return terminal.Write(card, position, laenge, p_2, ergebnisT, target);
        }

        /// <summary>
        /// Splits an 8-character digit string into four byte pairs and writes each pair to two
        /// offsets. The return value is true even when a write fails.
        /// </summary>
        private bool WriteValue(int boerse, string ew)
        {
            switch (boerse)
            {
                // Purse 1: the pairs go to 60–63, with copies at 110, 89, 76 and 59.
                case 1:
                    string work = ew.Substring(0, 2);
                    WriteX(60, 1, work.PadLeft(2, '0'), Target.Hex);
                    WriteX(110, 1, work.PadLeft(2, '0'), Target.Hex);
                    work = ew.Substring(2, 2);
                    WriteX(61, 1, work.PadLeft(2, '0'), Target.Hex);
                    WriteX(89, 1, work.PadLeft(2, '0'), Target.Hex);
                    work = ew.Substring(4, 2);
                    WriteX(62, 1, work.PadLeft(2, '0'), Target.Hex);
                    WriteX(76, 1, work.PadLeft(2, '0'), Target.Hex);
                    work = ew.Substring(6, 2);
                    WriteX(63, 1, work.PadLeft(2, '0'), Target.Hex);
                    WriteX(59, 1, work.PadLeft(2, '0'), Target.Hex);
                    break;
                // Purse 2: for example, 1234 arrives as "00001234". 78 and 90 get "00", 56 and 91
                // get "00", 112 and 92 get "12", and 55 and 93 get "34". GetBonus then reads
                // 12.34.
                case 2:
                    var pair = ew.PadLeft(8, '0').Substring(0, 2);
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
                // Purse numbers 3 and 4, and any other number, write nothing.
                case 3:
                    break;
                case 4:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Only block 2 also writes the validity date as yyyyMMdd, four bytes at 47–50. The result
        /// comes only from the category write; the date write's result is not checked.
        /// </summary>
        private bool WriteKartenBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            if (block == 2)
            {
                WriteX(47, 4, string.Format("{0:yyyyMMdd}", gueltigkeit), Target.Hex);
            }

            // The category is padded to two digits, for example 5 becomes "05". GetCategory reads
            // it back from byte 65.
            return Write(0, 65, 1, 1, kategorie.ToString().PadLeft(2, '0'), Target.Hex) == 0 ? true : false;
        }

        /// <summary>
        /// Kundenkarte zurücksetzen
        /// </summary>
        /// <param name="cc">Ländercode</param>
        /// <param name="acceptance">Annahmestellencode</param>
        private void RestoreKundenkarte(string cc, string acceptance)
        {
            // Resets card 0 to its customer-card defaults. Bytes 8–9 become FFFF, which is what
            // IsKundenkarte tests for.
            Write(0,   8, 2, 1, "FFFF",                                             Target.Hex);  // Kartenkennung
            Write(0,  47, 4, 1, "20991231",                                         Target.Hex);  // Gültigkeit als jjjjmmtt
            Write(0,  51, 1, 1, "39",                                               Target.Hex);  // Kartenkategorie
            Write(0,  52, 2, 1, "2643",                                             Target.Hex);  // Länder/ Annahmestellenkennung
            Write(0,  54, 1, 1, "FF",                                               Target.Hex);  // Fehlerkennung
            Write(0,  64, 1, 1, "96",                                               Target.Hex);  // nicht beschrieben (ergänzende Informationen)
            Write(0,  65, 1, 1, "31",                                               Target.Hex);  // Servicekennung
            Write(0,  78, 1, 1, "00",                                               Target.Hex);  // Steuerungsbits 0
            Write(0,  80, 3, 1, "FFFFFF",                                           Target.Hex);
            Write(0,  89, 1, 1, "00",                                               Target.Hex);  // Börse 1 Verwendungskennung
            Write(0, 114, 1, 1, "FF",                                               Target.Hex);  // Fehlerkennung
            Write(0, 115, 1, 1, "31",                                               Target.Hex);   // Servicekennung
            // This 4-byte write also covers 121–123, so the AboPlus bonus read by GetBonusAboPlus
            // becomes zero.
            Write(0, 120, 4, 1, "00000000",                                         Target.Hex);  // gesammelter Bonus
            Write(0, 128, 2, 1, "0000",                                             Target.Hex);  // dgv 3
            Write(0, 134, 2, 1, "0000",                                             Target.Hex);  // dgv 3, zusatzpunkte
            Write(0, 136, 4, 1, string.Format("{0:yyyyMMdd}", DateTime.Now.Date),   Target.Hex);  // datum jjjjmmtt
            Write(0, 192, 1, 1, "FF",                                               Target.Hex);  // Fehlerkennung (Integer)
            Write(0, 193, 15, 1, "FF".PadLeft(30, 'F'),                             Target.Hex);  // Integer Payload
            // Comes last so that purse 2 and all four mirror bytes end up as matching zeros,
            // letting the next GetBonus pass TestControlBits.
            WriteBoerse(2, 0);
        }

        /// <summary>
        /// Aktuelles Datum schreiben
        /// </summary>
        private void WriteDatum(string mm)
        {
            // Expects 12 hex characters for the 6 bytes at 55–60, as built by WriteDatumKarte,
            // then sets bytes 51 and 52.
            Write(0, 55, 6, 1, mm, Target.Hex);
            Write(0, 51, 1, 1, "55", Target.Hex);
            Write(0, 52, 1, 1, "44", Target.Hex);
        }

        /// <summary>
        /// Parses the 2-byte length field at card-1 offset 6 as hex. After WriteBlockData writes
        /// "0030", this returns 48.
        /// </summary>
        private int GetMaxPos()
        {
            return (int)Convert.ToUInt32(Read(1, 6, 2, Target.Hex), 16);
        }

        /// <summary>
        /// Always reads from card 1, whatever card argument is passed; GetMaxPos depends on that.
        /// </summary>
        private string Read(int card, int position, int length, Target target)
        {
            return terminal.Read(1, position, length, target);
        }

        /// <summary>
        /// Dateninhalt für Datenblock schreiben
        /// </summary>
        /// <param name="cc">Ländercode</param>
        /// <param name="acceptance">Annahmestellencode</param>
        private void WriteBlockData(string cc, string acceptance)
        {
            // Converts each decimal digit to the hex pair of its ASCII code and drops any other
            // character. So "2643" becomes "32363433", filling the 4 bytes at 27.
            var tmpCc = new StringBuilder();
            var tmpAcc = new StringBuilder();

            foreach (char item in cc)
            {
                switch (item)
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

            foreach (char item in acceptance)
            {
                switch (item)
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

            // Header of the card-1 data area: signature, end position, usage code, country code
            // and acceptance code.
            Write(1,   0, 4, 1, "64617461", Target.Hex);	    // Signatur
            Write(1,   6, 2, 1, "0030", Target.Hex);		    // Endposition
            Write(1,   8, 1, 1, "00", Target.Hex);              // Verwendungscode
            Write(1,  27, 4, 1, tmpCc.ToString(), Target.Hex);  // Ländercode
            Write(1,  31, 8, 1, tmpAcc.ToString(), Target.Hex); // Annahmestellencode
            // These two writes, together with the loop below, set every byte from 47 to 32746 to
            // FF in 100-byte writes.
            Write(1,  47, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
            Write(1, 147, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);

            // The loop runs from 247 in steps of 100 while pos is below 32704. The last write
            // starts at 32647, giving 325 writes in the loop.
            int pos = 247;
            do
            {
                // A failed chunk is ignored and pos still advances, so one bad write does not stop
                // the rest of the fill.
                try
                {
                    Write(1, pos, 100, 1, "F".PadLeft(200, 'F'), Target.Hex);
                }
                catch
                {
                }
                finally
                {
                    pos += 100;
                }
            } while (pos < 32704);
        }

        /// <summary>
        /// Lays out an initialised card on card 0. It writes fixed markers, reader number, time,
        /// encoded country and acceptance codes, up to four amounts, a DGV value and a data-change
        /// flag.
        /// </summary>
        private void WriteInitKarteProxy(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            Write(0,  8, 2, 1, "4950", Target.Hex);                         // Kartenkennung
            Write(0, 47, 4, 1, "20991231", Target.Hex);                     // Gültigkeit als jjjjmmtt
            Write(0, 52, 2, 1, "2643", Target.Hex);                         // Länder/ Annahmestellenkennung
            Write(0, 64, 3, 1, "616161", Target.Hex);                       // nicht beschrieben (ergänzende Informationen)
            Write(0, 67, 2, 1, "0368", Target.Hex);                         // Ausgabedatum
            Write(0, 69, 1, 1, "50", Target.Hex);
            // The reader number is padded to two characters, for example "3" becomes "03", filling
            // one byte.
            Write(0, 73, 1, 1, leserNr.PadLeft(2, '0'), Target.Hex);        // Kanalnummer
            Write(0, 74, 3, 1, "FFFFFF", Target.Hex);                       // nicht belegt
            if (!isTuerleser)
            {
                // seconds must hold at least 6 characters; each pair fills one of bytes 77–79.
                Write(0, 77, 1, 1, seconds.Substring(0,2), Target.Hex);     //Uhr für 77 bis 79
                Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
                Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
            }
            else
            {
                Write(0, 77, 1, 1, seconds.Substring(0, 2), Target.Hex);     //Uhr für 77 bis 79
                Write(0, 78, 1, 1, seconds.Substring(2, 2), Target.Hex);
                Write(0, 79, 1, 1, seconds.Substring(4, 2), Target.Hex);
            }

            StringBuilder tmpCc = new StringBuilder();

            foreach (char item in cc)
            {
                switch (item)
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

            StringBuilder tmpAcc = new StringBuilder();

            foreach (char item in acc)
            {
                switch (item)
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

            // Spaces are already excluded by the digit mapping, so the country code needs 4 digits
            // and the acceptance code 8 digits to fill these fields.
            Write(0, 80, 4, 1, tmpCc.ToString().Replace(" ", ""), Target.Hex);      // Ländercode
            Write(0, 84, 8, 1, tmpAcc.ToString().Replace(" ", ""), Target.Hex);     // Annahmestellencode
            Write(0, 100, 2, 1, "0000", Target.Hex);                                // Verwendungsnachweis
            Write(0, 102, 2, 1, "0368", Target.Hex);                                // Zeitstempel letzte Transaktion

            // Amounts are padded to 4 hex characters for 2 bytes, for example "150" becomes
            // "0150". Longer values are not truncated.
            Write(0, 105, 2, 1, firstBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);     // Eintrittskarte: verwendeter Betrag in ct        	
            Write(0, 107, 1, 1, "01", Target.Hex);                                // Eintrittskarte, Role
            Write(0, 108, 2, 1, secondBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);     // erstes Speisen
            Write(0, 110, 2, 1, thirdBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);      // zweites Speisen
            Write(0, 112, 2, 1, fourthBetrag.Replace(" ", "").PadLeft(4, '0'), Target.Hex);     // drittes Speisen
            Write(0, 114, 2, 1, dgvnr.Replace(" ", ""), Target.Hex);                            // DGV

            // A true flag writes FF into byte 116; false writes 30.
            Write(0, 116, 1, 1, datenSpeicher ? "FF" : "30", Target.Hex);                       // Datenänderung
            Write(0, 117, 12, 1, "FFFFFFFFFFFFFFFFFFFFFFFF", Target.Hex);                        // nicht belegt
        }

        /// <summary>
        /// Raw hex accessors for card 0: 4 bytes, 1 byte, or any count starting at index.
        /// </summary>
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
        /// Fills the 4 bytes at index with FF; Write00 fills them with 00.
        /// </summary>
        public void WriteFF(int index)
        {
            terminal.Write(0, index, 4, 1, "F".PadRight(8, 'F'), Target.Hex);
        }

        public void Write00(int index)
        {
            terminal.Write(0, index, 4, 1, "0".PadRight(8, '0'), Target.Hex);
        }

        /// <summary>
        /// Stamps bytes 54–57 with 31 plus the current time, but only when byte 54 already holds 31
        /// or FF. Any other value returns false and writes nothing.
        /// </summary>
        public bool WriteLastEntry()
        {
            string entry = terminal.Read(0, 54, 4, Target.Hex);
            if ((entry.Substring(0, 2) != "31") && (entry.Substring(0, 2) != "FF"))
            {
                return false;
            }
            // Example: at 9:05:07 the value written is "31090507".
            terminal.Write(0, 54, 4, 1, string.Format("{0}{1:00}{2:00}{3:00}", "31", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second), Target.Hex);
            return true;
        }

        /// <summary>
        /// Keeps the 31 marker and clears the time bytes to FF, so a later WriteLastEntry still
        /// passes its check.
        /// </summary>
        public void ResetLastEntry()
        {
            terminal.Write(0, 54, 4, 1, string.Format("{0}{1}{2}{3}", "31", "FF", "FF", "FF"), Target.Hex);
        }

        /// <summary>
        /// Reports false regardless of the card; WriteHasAccess and TestWrite also return constants
        /// without touching the card.
        /// </summary>
        public bool HasAccess()
        {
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

        /// <summary>
        /// Bytes 8–9 equal to FFFF mark a customer card. RestoreKundenkarte writes that value,
        /// while WriteInitKarteProxy writes 4950, so an initialised card is treated as not a
        /// customer card.
        /// </summary>
        public bool IsNotKundenkarte()
        {
            string cardIdentifier = terminal.Read(0, 8, 2, Target.Hex);
            if (cardIdentifier != "FFFF")
                return true;
            else return false;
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
        /// The returned string comes from ReadBlockN, which ignores the block number and returns
        /// the customer identification string.
        /// </summary>
        public string WriteBlockN(int block, string data)
        {
            WriteDataBlock(block, data);
            return ReadBlockN(block);
        }

        /// <summary>
        /// Checks the first 4 characters of the identification against countryCode and the next 8
        /// against acceptance. The identification string must hold at least 12 characters.
        /// </summary>
        public bool GetCustomerIdentification(string countryCode, string acceptance)
        {
            string customerNumber = GetCustomerIdentification();

            if (countryCode != customerNumber.Substring(0, 4))
                return false;
            else if (acceptance != customerNumber.Substring(4, 8))
                return false;
            return true;
        }

        /// <summary>
        /// Holds the concatenated mirror bytes from the last TestControlBits call; GetBonus reads
        /// it as the fallback value.
        /// </summary>
        public string ControlValue { get; set; }

        /// <summary>
        /// Writes the DGV as decimal digits packed into 2 hex bytes at 128, for example 12 becomes
        /// "0012".
        /// </summary>
        public void SetDGV(int dgv)
        {
            terminal.Write(0, 128, 2, 0, dgv.ToString().PadLeft(4, '0'), Target.Hex);
        }

        /// <summary>
        /// Filled by ProcessData and exposed by Elemente(). Nothing here clears it, so repeated
        /// reads keep adding entries.
        /// </summary>
        private ObservableCollection<string> elemente = new ObservableCollection<string>();

        public ObservableCollection<string> Elemente()
        {
            return elemente;
        }

        /// <summary>
        /// Creates and connects the terminal immediately, so creating a proxy opens the connection.
        /// </summary>
        public CherryXX7XProxy()
        {
            terminal = new CherryXX7X();
            terminal.Connect();
        }

        /// <summary>
        /// Dumps card 1 into OUTPUT.txt in the application folder as hex text, then parses it
        /// through ProcessData. The number of bytes dumped comes from GetMaxPos, capped at 32768.
        /// </summary>
        public List<string> ReadDatenkarte()
        {
            int length = 0;
            try
            {
                // If the length field cannot be read or parsed, length 0 means no chunk is read
                // and the file stays empty.
                length = GetMaxPos();
            }
            catch
            {
                length = 0;
            }

            // The old file is deleted first, so the file is appended to from empty and holds only
            // this card's data.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");

            var outputFile = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");

            int startIndex = 0;
            int chunks = 0;
            // Chunks of 256 bytes are read while startIndex is below length. A length of 48 still
            // reads one full chunk, and a length of 300 reads two.
            while (startIndex < 32768)
            {
                if (startIndex >= length)
                    break;

                chunks++;
                var chunk = terminal.Read(1, startIndex, 256, Target.Hex);
                outputFile.Write(chunk);
                startIndex += 256;
            }
            outputFile.Flush();
            outputFile.Close();
            return ProcessData();
        }

        /// <summary>
        /// Card numbers starting with "88" read purse 1 at 60–63; all others read the 3-byte bonus
        /// at 121–123. The category is always reported as "39".
        /// </summary>
        public decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error)
        {
            cardNumber = GetCardNumber();

            kategorie = "39";

            if (!cardNumber.StartsWith("88"))
                return GetBonusAboPlus(out error);
            else
                return GetBoerseAboPlus(out error);
        }

        /// <summary>
        /// Runs an empty delegate synchronously at Background priority, so queued dispatcher work
        /// of higher priority runs first. Without a WPF Application it does nothing.
        /// </summary>
        public static void DoEvents()
        {
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
        }

        /// <summary>
        /// Reads OUTPUT.txt and adds each DataMatches match to elemente. The list it returns is
        /// always empty; callers get the results from Elemente().
        /// </summary>
        private List<string> ProcessData()
        {
            var errors = 0;

            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt"))
            {
                MessageBox.Show("Keine Daten!", "", MessageBoxButton.OK, MessageBoxImage.Information);
                return new List<string>(); 
            }


            DoEvents();

            StreamReader inputFile = File.OpenText(AppDomain.CurrentDomain.BaseDirectory + "\\OUTPUT.txt");
            string content = inputFile.ReadToEnd();
            inputFile.Close();

            DoEvents();

            var length = content.Length;
            Regex dataRegex = new DataMatches();

            Match dataFirst = dataRegex.Match(content);
            // The search starts one character after the first match's index, so that first match
            // is not added. With no match, the index is 0 and the search starts at 1.
            MatchCollection dataMatches = dataRegex.Matches(content, dataFirst.Index + 1);

            DoEvents();
            DoEvents();
            DoEvents();

            // Opens INDEX in append mode, which creates the file if it is missing, and closes it
            // after the loop.
            var sw = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\INDEX");
            int i = -1;
            errors = 0;

            foreach (Match dataMatch in dataMatches)
            {
                i++;
                DoEvents();
                try
                {
                    // An exception while adding is counted in errors and the loop continues.
                    elemente.Add(dataMatch.Value);
                }
                catch (Exception)
                {
                    errors++;
                }
            }

            DoEvents();
            sw.Close();

            DoEvents();
            return new List<string>();
        }

        /// <summary>
        /// Fills the validity date, card number and category, then reads purse 2. The order matters
        /// because GetBonus can rewrite the purse bytes.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string gueltigkeit)
        {
            error = false;

            gueltigkeit = GetGueltigkeit();

            cardNumber = GetCardNumber();

            kategorie = GetCategory();

            return GetBonus(out error);
        }

        /// <summary>
        /// The preset gueltigkeit is replaced when the inner overload assigns it from the card.
        /// falseNumber is always empty.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string falseNumber, out string gueltigkeit)
        {
            falseNumber = string.Empty;

            gueltigkeit = string.Format("{0} {1} {2}", 31, 12, 99);

            return ReadBonus(out cardNumber, out kategorie, out error, out gueltigkeit);
        }

        /// <summary>
        /// Pads the value to 8 digits before splitting it into byte pairs. A value with more than 8
        /// digits is not truncated, so only its first 8 characters are written.
        /// </summary>
        public bool WriteBoerse(int boerse, int boerseValue)
        {
            return WriteValue(boerse, boerseValue.ToString().PadLeft(8, '0'));
        }

        /// <summary>
        /// Block 1 returns the card identifier, "00", then the full identification string, so the
        /// identifier appears twice. Any other block returns 16 zeros.
        /// </summary>
        public string ReadBlock(int block)
        {
            switch (block)
            {
                case 1:

                    string cardIdentifier = GetKartenkennung();

                    if (cardIdentifier == "9")
                    {
                        cardIdentifier = "KK";
                    }

                    string customerNumber = GetCustomerIdentification();

                    // Example: "KK00" followed by "264300001234KK00".
                    return cardIdentifier + "00" + customerNumber;
                default: 
                    break;
            }

            return "0000000000000000";
        }

        /// <summary>
        /// Returns the same identification string for every block number.
        /// </summary>
        public string ReadBlockBytes(int block)
        {
            return GetCustomerIdentification();
        }

        public bool WriteBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            return WriteKartenBlock(block, kategorie, gueltigkeit);
        }

        public void WriteKundenkarte(string cc, string acceptance)
        {
            RestoreKundenkarte(cc, acceptance);
        }

        /// <summary>
        /// Writes a 6-byte date and time record: year minus 2000, month, day, a weekday code from
        /// 00 for Monday to 06 for Sunday, hour, and minute. zeit must look like "HH?mm", with the
        /// hour at characters 0–1 and the minute at 3–4.
        /// </summary>
        public void WriteDatumKarte(DateTime date, string zeit)
        {
            string day = "00";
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

            // The year is not padded, so a year below 2010 gives one digit and the record falls
            // one character short of 12.
            string datum = string.Format("{0}{1:MM}{2:dd}{3}{4}{5}", date.Year - 2000, date, date, day, zeit.Substring(0, 2), zeit.Substring(3, 2));

            WriteDatum(datum);
        }

        public void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            WriteInitKarteProxy(datenSpeicher, leserNr, dgvnr, cc, acc, firstBetrag, min, secondBetrag, thirdBetrag, fourthBetrag, isTuerleser, seconds);
        }

        public void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
        }

        public bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber)
        {
            WriteBlockData(cc, acceptance);

            return true;
        }

        /// <summary>
        /// Packs the value as 6 decimal digits into the 3 bytes at 121, which GetBonusAboPlus reads
        /// back. For example, 1234 becomes "001234", read as 12.34.
        /// </summary>
        public bool WriteBoerseAboPlus(int newVal)
        {
            return terminal.Write(0, 121, 3, 0, newVal.ToString().PadLeft(6, '0'), Target.Hex) == 0;
        }

        /// <summary>
        /// Bytes 48–50 are the last three bytes of the yyyyMMdd validity at 47–50, so the read
        /// gives yyMMdd. The pairs are reversed into "dd MM yy".
        /// </summary>
        private string GetGueltigkeit()
        {
            var date = terminal.Read(0, 48, 3, Target.Hex);
            return date.Substring(4, 2) + " " + date.Substring(2, 2) + " " + date.Substring(0, 2);
        }

        public void WriteDataBlock(int block, string blockbytes)
        {
        }
    }
}
