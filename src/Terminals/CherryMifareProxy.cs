using Microsoft.VisualBasic;
using SpringPCSCAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace SmartTerminal.Terminals
{
    /// <summary>
    /// Implements ITerminalObject for one reader selected by a fixed name. Every card operation
    /// goes through static SPCSC calls. The only instance state is elemente and Leser.
    /// </summary>
    public class CherryMifareProxy : ITerminalObject
    {
        /// <summary>
        /// Holds the raw hex string of each non-empty block that ReadDatenkarte reads. Nothing in
        /// this class clears it, so repeated dumps keep appending to the same collection.
        /// </summary>
        ObservableCollection<string> elemente = new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// Returns the live collection itself rather than a snapshot. A view bound to it sees later
        /// additions made by ReadDatenkarte.
        /// </summary>
        ObservableCollection<string> ITerminalObject.Elemente()
        {
            return elemente;
        }

        /// <summary>
        /// Required by the interface; this reader ignores the value.
        /// </summary>
        public void SetDGV(int dgv)
        {
        }

        /// <summary>
        /// Dumps the card's data area block by block and returns the hex text of each block read,
        /// stopping at the first block that reads back as sixteen FF bytes. The first loop covers
        /// sectors 1 to 31 with four blocks each, skipping sector 0. The second loop covers the
        /// eight sixteen-block sectors that start at block 128. Exceptions are swallowed, so a
        /// failure midway returns whatever was collected so far. The finally block closes the
        /// session on every path, including the early returns.
        /// </summary>
        public List<string> ReadDatenkarte()
        {
            List<string> temp = new List<string>();
            try
            {
                string result = string.Empty;
                // Sector i owns blocks 4i to 4i+3, and the last of these is its trailer. For i = 5
                // the trailer is block 23, Conversion.Hex gives 17 and padding yields 0017, which
                // ReadBlockBytes splits into P1 00 and P2 17.
                for (int i = 1; i < 32; i++)

                {
                    string sectorTrailer = "0000";
                    sectorTrailer = Conversion.Hex(i * 4 + 3).PadLeft(4, '0');
                    // Authenticate opens a new session and leaves it authenticated for this
                    // sector; the reads below run on that session. A sector that accepts neither
                    // key is skipped without notice.
                    bool auth = this.Authenticate(sectorTrailer);
                    if (auth == true)
                    {
                        if (i < 32)
                        {
                            string rb = string.Empty;
                            {
                                // Reads only the three data blocks 4i to 4i+2; the trailer is
                                // never read.
                                for (int j = 0; j < 3; j++)
                                {
                                    rb = Conversion.Hex(i * 4 + j).PadLeft(4, '0');
                                    result = string.Empty;
                                    // A failed read gets one retry after re-authenticating the
                                    // sector, which opens a new session. If either the
                                    // re-authentication or the second read fails, only this block
                                    // is skipped by continue and the dump goes on.
                                    if (this.ReadBlockBytes(rb, out result) == false)
                                    {
                                        if (Authenticate(sectorTrailer) == false)
                                        {
                                            continue;
                                        }
                                        if (this.ReadBlockBytes(rb, out result) == false)
                                        {
                                            continue;
                                        }
                                    }
                                    // Sixteen FF bytes count as the end of the data, and the
                                    // method returns at once, ignoring all later blocks and
                                    // sectors. The test is an exact string comparison, so it
                                    // depends on DataOutStr giving upper-case bytes separated by
                                    // single spaces.
                                    if (result != "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF")
                                    {
                                        // elemente receives the raw text and the returned list the
                                        // processed form. ProcessDataBlock returns its input
                                        // unchanged, so both hold the same strings.
                                        this.elemente.Add(result);
                                        temp.Add(this.ProcessDataBlock(result));
                                    }
                                    else
                                        return temp;
                                }
                            }
                        }
                    }

                }

                // Lese Sektoren 32 - 39, hexadezimal 0x80 - 0xFF
                //
                for (int i = 0; i < 8; i++)
                {
                    string sectorTrailer4k = "0000";
                    // The upper sectors start at block 128 with sixteen blocks each, and the
                    // trailer comes last. For i = 0 the trailer is 128 + 15 = 143, written 008F;
                    // for i = 7 it is 255, written 00FF.
                    sectorTrailer4k = Conversion.Hex(i * 16 + 15 + 128).PadLeft(4, '0');

                    bool auth = this.Authenticate(sectorTrailer4k);
                    if (auth == true)
                    {
                        string rb = string.Empty;
                        {
                            // Fifteen data blocks per upper sector, from 128 + 16i to 128 + 16i +
                            // 14.
                            for (int j = 0; j < 15; j++)
                            {
                                rb = Conversion.Hex(i * 16 + j + 128).PadLeft(4, '0');
                                result = string.Empty;
                                if (this.ReadBlockBytes(rb, out result) == false)
                                {
                                    if (Authenticate(sectorTrailer4k) == false)
                                    {
                                        continue;
                                    }
                                    result = string.Empty;
                                    if (this.ReadBlockBytes(rb, out result) == false)
                                    {
                                        continue;
                                    }
                                }
                                if (result != "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF")
                                {
                                    this.elemente.Add(result);
                                    temp.Add(this.ProcessDataBlock(result));
                                }
                                else
                                    return temp;
                            }
                        }
                    }

                }
            }
            catch { }
            finally
            {
                // Runs on every exit: after a normal finish, after an early return on an all-FF
                // block and after a swallowed exception.
                SPCSC.Disconnect();
            }

            return temp;

        }

        /// <summary>
        /// Reads the card number, category and validity from block 2 and the purse amount from
        /// block 5, rewriting block 2's card digits along the way. When the block 2 read fails
        /// these defaults survive: kategorie 31, gueltigkeit 31 12 99, and empty cardNumber and
        /// falseNumber. error is always false here. Exceptions from parsing or from an unexpected
        /// response are not caught and reach the caller.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string falseNumber, out string gueltigkeit)
        {
            falseNumber = string.Empty;
            error = false;
            kategorie = "31";
            gueltigkeit = string.Format("{0} {1} {2}", 31, 12, 99);
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            // Loads the first fixed key into slot 01. Block 2 is authenticated with Key A from
            // that slot only when the load succeeds; otherwise the read below is sent without
            // authentication, and its status decides what is filled in.
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rt = Transmit(ApduIn);
            }

            // Reads block 2. The layout used below: byte 0 is the category, bytes 4 to 6 the
            // validity, and bytes 8 to 15 the card number as digit characters.
            ApduIn = new APDUCmd("FF B0 00 02 10");
            rt = Transmit(ApduIn);
            string temp = cardNumber = string.Empty;
            // More than two bytes means data came back in addition to the two status words.
            if (rt.APDUArray.Length > 2)
            {
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // DataOutStr has three characters per byte (two hex digits and a space).
                    // Substring(0, 2) is therefore byte 0, and Substring(12, 8) covers bytes 4, 5
                    // and 6, for example 31 12 99.
                    kategorie = rt.DataOutStr.Substring(0, 2);
                    byte[] bufferArray = new byte[8];
                    int j = 0;
                    // Copies bytes 15 down to 8, so the card number is read back to front.
                    // Example: bytes 8 to 15 = 38 37 36 35 34 33 32 31 give the text 12345678. A
                    // byte above 7F becomes '?' in ASCII, which makes the int.Parse below throw.
                    for (int i = 15; i > 7; i--)
                    {
                        bufferArray[j] = rt.DataOut[i];
                        j++;
                    }

                    gueltigkeit = rt.DataOutStr.Substring(12, 8);
                    cardNumber = ASCIIEncoding.ASCII.GetString(bufferArray, 0, bufferArray.Length);


                    // The first two digits choose the rewrite. Below 11 (00 to 10), the number
                    // read is kept in falseNumber, block 2 is rewritten with its digits in the
                    // opposite order, and cardNumber becomes the reversed string (10456789 becomes
                    // 98765401). Otherwise block 2 is rewritten unchanged. Both calls pass the
                    // first 23 characters, the eight bytes 0 to 7, as head so that those bytes are
                    // preserved.
                    if (int.Parse(cardNumber.Substring(0, 2)) < 11)
                    {
                        falseNumber = cardNumber;

                        cardNumber = this.WriteBlock2(cardNumber, rt.DataOutStr.Substring(0, 23));
                    }
                    else
                    {
                        // Writes the same digits in the same stored order, so block 2 keeps its
                        // content and cardNumber stays as read.
                        cardNumber = this.WriteBlock2(cardNumber, true, rt.DataOutStr.Substring(0, 23));
                    }
                }
            }

            // WriteBlock2 disconnects only when its write goes through. This disconnect covers the
            // other paths before block 5 gets a fresh session.
            SPCSC.Disconnect();

            ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 60 01");
            // Block 5 is authenticated with Key A from slot 01 without loading a key first, so it
            // uses whatever slot 01 holds from the earlier load.
            int returnCode = SpringPCSCAPI.SPCSC.ConnectCard();
            rt = Transmit(ApduIn);

            ApduIn = new APDUCmd("FF B0 00 05 10");
            rt = Transmit(ApduIn);
            decimal borse = 0.00m;
            temp = string.Empty;
            if (rt.APDUArray.Length > 2)
            {
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // Removing the spaces makes every byte two characters wide, so characters 24
                    // to 31 are bytes 12 to 15, the purse field.
                    temp = rt.DataOutStr.Replace(" ", "").Substring(24, 8);

                    // Reverses the four bytes and reads their hex digits as decimal digits, in
                    // cents. Example: bytes 12 to 15 = 50 12 00 00 give 00001250, and 1250 / 100 =
                    // 12.50. A byte containing a digit from A to F makes decimal.Parse throw.
                    // WriteBoerse writes exactly this layout.
                    string bor = temp.Substring(6, 2) + temp.Substring(4, 2) + temp.Substring(2, 2) + temp.Substring(0, 2);
                    borse = decimal.Parse(bor) / 100m;

                }
            }

            // Stays 0.00 when the block 5 read fails or returns no data.
            return borse;
        }

        /// <summary>
        /// Writes block 2 as the eight head bytes followed by the first eight characters of
        /// cardNumber as digit bytes in their given order, and returns those eight characters
        /// reversed. Example: 10456789 puts 31 30 34 35 36 37 38 39 into bytes 8 to 15 and returns
        /// 98765401; ReadBonus then reads 98765401 from the card. With the default head, bytes 0 to
        /// 7 become category 31 and validity 31 12 99. Fewer than eight characters, or a non-digit,
        /// throws before anything is sent.
        /// </summary>
        private string WriteBlock2(string cardNumber, string head = "31 96 FF 39 31 12 99 20")
        {
            string cod = string.Empty;
            // cod is cardNumber reversed. The format below indexes cod from 7 down to 0, which
            // undoes the reversal, so the card receives the digits in cardNumber's order.
            for (int i = 7; i >= 0; i--)
            {
                cod += cardNumber[i].ToString();
            }

            string block = string.Format("FF D6 00 02 10 {8} {0} {1} {2} {3} {4} {5} {6} {7}",
                                                            int.Parse(cod.Substring(7, 1)) + 30,
                                                            int.Parse(cod.Substring(6, 1)) + 30,
                                                            int.Parse(cod.Substring(5, 1)) + 30,
                                                            int.Parse(cod.Substring(4, 1)) + 30,
                                                            int.Parse(cod.Substring(3, 1)) + 30,
                                                            int.Parse(cod.Substring(2, 1)) + 30,
                                                            int.Parse(cod.Substring(1, 1)) + 30,
                                                            int.Parse(cod.Substring(0, 1)) + 30, head);

            // Closes the caller's session and opens a fresh one for the write.
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            // The write is sent only after the key load and the Key A authentication of block 2
            // both succeed. Its status is not checked, and cod is returned in every case.
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(block);

                    rt = Transmit(ApduIn);

                    SPCSC.Disconnect();
                }
            }

            return cod;
        }

        /// <summary>
        /// Same sequence as the other WriteBlock2, but cod keeps cardNumber's order, so the digits
        /// reach the card back to front and the first eight characters come back unchanged.
        /// Example: 10456789 puts 39 38 37 36 35 34 30 31 into bytes 8 to 15, which ReadBonus reads
        /// as 10456789 again. The bool parameter serves only to select this overload.
        /// </summary>
        private string WriteBlock2(string cardNumber, bool ngueltigkeit, string head)
        {
            string cod = string.Empty;
            for (int i = 0; i <= 7; i++)
            {
                cod += cardNumber[i].ToString();
            }

            string block = string.Format("FF D6 00 02 10 {8} {0} {1} {2} {3} {4} {5} {6} {7}",
                                                            int.Parse(cod.Substring(7, 1)) + 30,
                                                            int.Parse(cod.Substring(6, 1)) + 30,
                                                            int.Parse(cod.Substring(5, 1)) + 30,
                                                            int.Parse(cod.Substring(4, 1)) + 30,
                                                            int.Parse(cod.Substring(3, 1)) + 30,
                                                            int.Parse(cod.Substring(2, 1)) + 30,
                                                            int.Parse(cod.Substring(1, 1)) + 30,
                                                            int.Parse(cod.Substring(0, 1)) + 30, head);

            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(block);

                    rt = Transmit(ApduIn);

                    SPCSC.Disconnect();
                }
            }

            return cod;
        }

        /// <summary>
        /// Read-only form of ReadBonus with the same defaults and the same block 2 and block 5
        /// parsing, but block 2 is never rewritten. Both blocks are read in one session, which is
        /// left open when the method returns.
        /// </summary>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string gueltigkeit)
        {
            error = false;
            kategorie = "31";
            gueltigkeit = string.Format("{0} {1} {2}", 31, 12, 99);
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();
            var rt = Transmit(ApduIn);
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rt = Transmit(ApduIn);
            }

            ApduIn = new APDUCmd("FF B0 00 02 10");
            rt = Transmit(ApduIn);
            string temp = cardNumber = string.Empty;
            if (rt.APDUArray.Length > 2)
            {
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    kategorie = rt.DataOutStr.Substring(0, 2);
                    byte[] bufferArray = new byte[8];
                    int j = 0;
                    for (int i = 15; i > 7; i--)
                    {
                        bufferArray[j] = rt.DataOut[i];
                        j++;
                    }

                    gueltigkeit = rt.DataOutStr.Substring(12, 8);
                    cardNumber = ASCIIEncoding.ASCII.GetString(bufferArray, 0, bufferArray.Length);
                }
            }

            // Block 5 is authenticated right after block 2 in the same session, again with Key A
            // from slot 01.
            ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 60 01");
            rt = Transmit(ApduIn);

            ApduIn = new APDUCmd("FF B0 00 05 10");
            rt = Transmit(ApduIn);
            decimal borse = 0.00m;
            temp = string.Empty;
            if (rt.APDUArray.Length > 2)
            {
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    temp = rt.DataOutStr.Replace(" ", "").Substring(24, 8);

                    string bor = temp.Substring(6, 2) + temp.Substring(4, 2) + temp.Substring(2, 2) + temp.Substring(0, 2);
                    borse = decimal.Parse(bor) / 100m;

                }
            }

            return borse;
        }

        /// <summary>
        /// Turns each pair of hex digits into one character: 4142 gives AB. An odd trailing digit
        /// is dropped because the length halves with rounding down. A pair that is not hex throws
        /// from Convert.ToUInt16.
        /// </summary>
        public static string Hex2String(string hex)
        {
            string result = "";
            int l = hex.Length / 2;
            for (int i = 0; i < l; i++)
            {
                string buf = hex.Substring(i * 2, 2);
                result += (char)Convert.ToUInt16(buf, 16);
            }
            return result;

        }

        /// <summary>
        /// Sends every APDU in this class and returns the response for the caller to check. A
        /// status other than 90 00 is only written to the console, never thrown, so each caller has
        /// to test SW1 and SW2 itself.
        /// </summary>
        private APDURsp Transmit(APDUCmd ApduIn)
        {
            APDURsp ApduOut = new APDURsp();
            SPCSC.Transmit(ApduIn, ref ApduOut);
            string kmd = ApduIn.APDUStr;
            string resp = ApduOut.APDUStr + " - " + SPCSC.StatusWordsToStr(ApduOut.SW1, ApduOut.SW2);
            if (ApduOut.SW1 != 0x90 || ApduOut.SW2 != 0x0)
            {
                string Err = "Error while sending " + ApduIn.APDUStr + " :\n " + ApduOut.APDUStr + " - " +
                  SPCSC.StatusWordsToStr(ApduOut.SW1, ApduOut.SW2);
                Console.WriteLine(Err + "\n");
            }

            return ApduOut;
        }

        /// <summary>
        /// Writes the purse amount, in cents, into block 5 using Key B from slot 10. The all-FF key
        /// is tried only when loading the second fixed key fails, not when authentication with that
        /// key fails. Returns true once authentication succeeded and the write was sent, whatever
        /// the write status. Returns false when the fallback load fails too or when authentication
        /// fails.
        /// </summary>
        public bool WriteBoerse(int boerse1, int boerseValue)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // Pads to eight decimal digits and splits them into pairs. Example: 1250
                    // becomes 00001250, pairs 00 00 12 50, and the block 00 12 00 00 00 00 00 50
                    // 00 00 00 00 50 12 00 00. Bytes 12 to 15 then hold the pairs in reverse
                    // order, as ReadBonus expects. A value with more than eight digits is not
                    // padded, and only its first eight digits are used.
                    string borse = boerseValue.ToString().PadLeft(8, '0');

                    ApduIn = new APDUCmd(string.Format("FF D6 00 05 10 00 {0} 00 00 {1} 00 00 {2} 00 00 {3} 00 {4} {5} {6} {7}",
                                                      borse.Substring(4, 2),
                                                      borse.Substring(2, 2),
                                                      borse.Substring(6, 2),
                                                      borse.Substring(0, 2),
                                                      borse.Substring(6, 2),
                                                      borse.Substring(4, 2),
                                                      borse.Substring(2, 2),
                                                      borse.Substring(0, 2)
                                                      ));
                    rt = Transmit(ApduIn);

                    SPCSC.Disconnect();
                    return true;
                }
            }
            else
            {
                //evtl. ist das Sektor der Karte auf einen anderen Schlüssel gesetzt. Wir versuchen es mit FFFFFFFFFFFF
                SPCSC.Disconnect();
                // Reached only when loading the second fixed key failed. It reconnects and loads
                // the all-FF key into the same slot 10 instead.
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                    rt = Transmit(ApduIn);

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        string borse = boerseValue.ToString().PadLeft(8, '0');

                        ApduIn = new APDUCmd(string.Format("FF D6 00 05 10 00 {0} 00 00 {1} 00 00 {2} 00 00 {3} 00 {4} {5} {6} {7}",
                                                          borse.Substring(4, 2),
                                                          borse.Substring(2, 2),
                                                          borse.Substring(6, 2),
                                                          borse.Substring(0, 2),
                                                          borse.Substring(6, 2),
                                                          borse.Substring(4, 2),
                                                          borse.Substring(2, 2),
                                                          borse.Substring(0, 2)
                                                          ));
                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Writes one block, given its number as a hex string and a complete write APDU in
        /// blockbytes. The number is padded to four characters, so 2 or 02 both become 0002. Loads
        /// the first fixed key into slot 01 and the all-FF key into slot 02, then authenticates
        /// with Key A from slot 01 and falls back to slot 02. Always returns true; failures surface
        /// only through Debug.Assert, which runs in debug builds.
        /// </summary>
        private bool WriteDataCardBlock(string block, string blockbytes)
        {
            block = block.PadLeft(4, '0');
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);
            ApduIn = new APDUCmd("FF 82 00 02 06 FF FF FF FF FF FF");
            rt = Transmit(ApduIn);


            // Only the result of the slot-02 load decides whether authentication is attempted.
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // The padded number becomes the two block-address bytes: 0002 gives MSB 00 and LSB
                // 02.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 " + block.Substring(0, 2) + " " + block.Substring(2, 2) + " 60 01");
                rt = Transmit(ApduIn);

                Debug.Assert((rt.SW1 == 0x90 && rt.SW2 == 0x00), "Authentication KEY 1 BLOCK " + block + " failed");

                if (rt.SW1 != 0x90 || rt.SW2 != 0)
                {
                    ApduIn = new APDUCmd("FF 86 00 00 05 01 " + block.Substring(0, 2) + " " + block.Substring(2, 2) + " 60 02");
                    rt = Transmit(ApduIn);

                    Debug.Assert((rt.SW1 == 0x90 && rt.SW2 == 0x00), "Authentication KEY 2 BLOCK " + block + " failed");
                }

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // blockbytes is sent unchanged, so its own address bytes decide which block is
                    // written; block only decides what gets authenticated.
                    ApduIn = new APDUCmd(blockbytes);


                    rt = Transmit(ApduIn);
                    if (rt.SW1 != 0x90 || rt.SW2 != 0)
                    {
                        Console.WriteLine();
                    }
                    Debug.Assert((rt.SW1 == 0x90 && rt.SW2 == 0x00), "Schreibvorgang fehlgeschlagen: " + blockbytes);
                }

            }

            SPCSC.Disconnect();
            return true;
        }

        /// <summary>
        /// Prefixes the write header for block 1 and sends the sixteen given bytes after loading
        /// the first fixed key and authenticating block 1 with Key A from slot 01. The write is
        /// skipped when either step fails, and true is returned in every case.
        /// </summary>
        private bool WriteBlock1(string blockBytes)
        {
            blockBytes = "FF D6 00 01 10 " + blockBytes;
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);



            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(blockBytes);


                    rt = Transmit(ApduIn);
                    SPCSC.Disconnect();
                }
            }

            return true;
        }

        /// <summary>
        /// Sends a complete write APDU after authenticating block 04 with Key B from slot 10. First
        /// the second fixed key is loaded; if that load fails, it is loaded once more on a new
        /// connection. If Key B authentication then fails, the all-FF key is loaded on a new
        /// connection and authentication is tried again. Always returns true, so callers such as
        /// WriteInitKarte carry on regardless.
        /// </summary>
        private bool WriteBlock4(string blockbytes)
        {
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            // A failed load is repeated once, with the same key, on a freshly connected session.
            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authentication uses Key B (61) with the key in slot 10, the slot the load above
                // filled.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //FF FF FF FF FF FF
                    SPCSC.Disconnect();
                    // Fallback when Key B authentication fails: the all-FF key replaces the
                    // slot-10 key on a new connection, and block 04 is authenticated again.
                    ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same key sequence as WriteBlock4, for block 05, the purse block that WriteBoerse and
        /// ReadBonus use.
        /// </summary>
        private bool WriteBlock5(string blockbytes)
        {
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 05 with Key B from slot 10 before sending blockbytes.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //FF FF FF FF FF FF
                    SPCSC.Disconnect();
                    // The all-FF key is tried only after Key B authentication with the second
                    // fixed key fails.
                    ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same key sequence as WriteBlock4, for block 06. WriteHasAccess, WriteInitKarte and
        /// WriteKundenkarte write that block through here.
        /// </summary>
        private bool WriteBlock6(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            //FF 82 00 10 06 2A 63 5A 3C 21 72
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 06 with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //FF FF FF FF FF FF
                    SPCSC.Disconnect();
                    // Fallback with the all-FF key on a new connection when Key B authentication
                    // fails.
                    ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes through block 0E with Key B from slot 10, starting with the all-FF key, which is
        /// retried once on a new connection if loading fails. The pass with the second fixed key is
        /// not in an else branch: whenever the all-FF load succeeds it runs after the first
        /// attempt, so a write that already went through is sent again with the other key. If both
        /// all-FF loads fail, nothing is written. Always returns true.
        /// </summary>
        private bool WriteBlock14(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            //FF 82 00 10 06 FF FF FF FF FF FF
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                //evtl. hat die Sektorkarte einen anderen Schlüssel
                //Kartenschlüssel auf 2A 63 5A 3C 21 72
                SPCSC.Disconnect();
                SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);


                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // After a successful load, the session is dropped and reopened, and the same
                    // key load is sent again before block 0E is authenticated.
                    SPCSC.Disconnect();

                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);

                    ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                    rt = Transmit(ApduIn);

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }



            return true;
        }

        /// <summary>
        /// Writes through block 0F: loads the all-FF key, authenticates with Key B from slot 10,
        /// and uses the second fixed key only when that authentication fails. A failed first load
        /// writes nothing, since there is no reconnect retry here. Always returns true.
        /// </summary>
        private bool WriteBlock15(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0F 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    // Fallback on a new session with the second fixed key, followed directly by a
                    // second Key B authentication of block 0F.
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0F 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }



            return true;
        }


        /// <summary>
        /// Same key sequence as WriteBlock4, for block 07, the trailer of the sector holding blocks
        /// 04 to 06. WriteKundenkarte sends its fixed trailer bytes through here.
        /// </summary>
        private bool WriteBlock7(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            //FF 82 00 10 06 2A 63 5A 3C 21 72
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 07 with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 07 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //FF FF FF FF FF FF
                    SPCSC.Disconnect();
                    // Fallback with the all-FF key when Key B authentication fails.
                    ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 07 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Writes through block 08. It first runs Authenticate on trailer 000B and then closes that
        /// session again. Next it loads the all-FF key, retried once on a new connection, and
        /// authenticates with Key B; on a failed authentication it switches to the second fixed
        /// key. WriteBlockN uses it for arbitrary blocks, since the APDU carries its own address.
        /// Always returns true.
        /// </summary>
        private bool WriteBlock8(string blockbytes)
        {
            string sectorTrailer = "0000";
            // Hex(11) is B, padded to 000B: the trailer of the sector holding blocks 8 to 11.
            sectorTrailer = Conversion.Hex(11).PadLeft(4, '0');
            var auth = this.Authenticate(sectorTrailer);
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            //FF 82 00 10 06 FF FF FF FF FF FF
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 08 with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 08 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    // Fallback with the second fixed key on a fresh session, entered only when Key
                    // B authentication with the all-FF key fails.
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        // After the load succeeds, the session is reopened and the same load is
                        // sent again before authenticating.
                        SPCSC.Disconnect();

                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 08 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);

                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same sequence as WriteBlock8 for block 09, without the preceding Authenticate call:
        /// all-FF key with one reconnect retry, then the second fixed key when Key B authentication
        /// fails. Always returns true.
        /// </summary>
        private bool WriteBlock9(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 09 with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 09 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        // Reopens the session and resends the second key load before
                        // authenticating block 09 again.
                        SPCSC.Disconnect();

                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 09 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same sequence as WriteBlock9, for block 0A. Always returns true.
        /// </summary>
        private bool WriteBlock10(string blockbytes)
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 0A with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0A 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);

                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {

                        // Reopens the session and resends the second key load before the second
                        // authentication of block 0A.
                        SPCSC.Disconnect();

                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0A 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes one block on the session the caller left open, without selecting the reader
        /// first; WriteBlacklist uses it for each sector trailer. It loads the all-FF key into slot
        /// 10; on failure it reconnects, waits 150 ms and tries once more, logging the outcome. It
        /// then authenticates with Key B. If that authentication fails, it loads the second fixed
        /// key on the same connection and authenticates again. Always returns true.
        /// </summary>
        private bool WriteBlockKey(string block, string blockbytes)
        {

            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode;
            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();
                // Waits 150 ms after reconnecting before repeating the key load.
                Thread.Sleep(150);
                rt = Transmit(ApduIn);
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    Debug.WriteLine("{0}: Kontakt zum Leser erfolgreich hergestellt", block);
                }
                else
                    Debug.WriteLine("{0}: kein Kontakt zum Leser ", block);
            }

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // block is inserted as the address LSB exactly as given, so it must be two hex
                // digits such as 07 or 1F. The MSB is fixed at 00, which limits this to blocks
                // below 256.
                ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);
                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    rt = Transmit(ApduIn);

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached when even the reconnect retry could not load the all-FF key. A fresh
                // session tries the second fixed key alone.
                SPCSC.Disconnect();
                SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);


                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {

                    ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                    rt = Transmit(ApduIn);

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(blockbytes);


                            rt = Transmit(ApduIn);

                            SPCSC.Disconnect();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes through block 0B: loads the all-FF key once, authenticates with Key B from slot
        /// 10, and switches to the second fixed key on a fresh session when that authentication
        /// fails. A failed first load writes nothing. Always returns true.
        /// </summary>
        private bool WriteBlock11(string blockbytes)
        {
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 0B with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0B 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    // Fallback with the second fixed key after a failed Key B authentication.
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0B 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Writes through block 0C. It first authenticates trailer 000F and then closes that
        /// session, and loads the all-FF key with one reconnect retry. The pass with the second
        /// fixed key sits inside the branch where the first authentication succeeded, so it only
        /// runs after a first write and sends the same bytes again. When the first authentication
        /// fails, nothing is written. Always returns true.
        /// </summary>
        private bool WriteBlock12(string blockbytes)
        {
            // Hex(15) is F, padded to 000F: the trailer of the sector holding blocks 12 to 15.
            string sectorTrailer = Conversion.Hex(15).PadLeft(4, '0');
            var auth = this.Authenticate(sectorTrailer);
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            //FF 82 00 10 06 FF FF FF FF FF FF
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 0C with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0C 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        // Reopens the session and resends the second key load before
                        // authenticating block 0C again.
                        SPCSC.Disconnect();

                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0C 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// Same structure as WriteBlock12, for block 0D, but with no Authenticate call first. The
        /// second-key pass runs only after a successful first authentication, and that pass
        /// authenticates block 0E before sending blockbytes. Always returns true.
        /// </summary>
        private bool WriteBlock13(string blockbytes)
        {
            SPCSC.Disconnect();
            //Kartenschlüssel auf A
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 != 0x90 || rt.SW2 != 0)
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd("FF 82 00 10 06 FF FF FF FF FF FF");
                ReturnCode = SPCSC.ConnectCard();

                rt = Transmit(ApduIn);
            }
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // Authenticates block 0D with Key B from slot 10.
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0D 61 10");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);


                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    //Kartenschlüssel auf 2A 63 5A 3C 21 72
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        // Reopens the session and resends the second key load before the second
                        // authentication.
                        SPCSC.Disconnect();
                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);

                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Reports every card as a customer card without touching the reader.
        /// </summary>
        public bool IsKundenkarte()
        {
            return true;
        }

        /// <summary>
        /// Reads one block and returns its sixteen bytes back to front as ASCII text, or an empty
        /// string on failure. Only blocks 1, 2 and 3 are authenticated, with Key A from slot 01
        /// after loading the first fixed key. For other numbers the switch does nothing, and the
        /// read follows the key load directly. The session stays open when the method returns.
        /// </summary>
        public string ReadBlock(int block)
        {
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                switch (block)
                {
                    case 1: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                        rt = Transmit(ApduIn);
                        break;
                    case 2: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                        rt = Transmit(ApduIn);
                        break;
                    case 3: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 03 60 01");
                        rt = Transmit(ApduIn);
                        break;
                }


                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    // The block number is padded as decimal text, for example 2 becomes 02.
                    ApduIn = new APDUCmd("FF B0 00 " + block.ToString().PadLeft(2, '0') + " 10");
                    rt = Transmit(ApduIn);

                    if (rt.APDUArray.Length > 2)
                    {
                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {

                            byte[] bufferArray = new byte[16];
                            int j = 0;
                            // Byte 15 becomes the first character. For block 2 holding 38 37 36 35
                            // 34 33 32 31 in bytes 8 to 15, the text starts with 12345678,
                            // followed by bytes 7 down to 0 as characters.
                            for (int i = 15; i >= 0; i--)
                            {
                                bufferArray[j] = rt.DataOut[i];
                                j++;
                            }

                            return ASCIIEncoding.ASCII.GetString(bufferArray, 0, bufferArray.Length);
                        }
                    }

                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Returns the raw hex text of one block, or an empty string on failure. Blocks below 4 use
        /// the first fixed key with Key A from slot 01. Higher blocks use the second fixed key with
        /// Key B from slot 10, authenticating only blocks 4, 5, 6 and 19; for any other number the
        /// read follows the key load directly. ConnectCard is called without disconnecting first,
        /// and the session is left open afterwards.
        /// </summary>
        public string ReadBlockBytes(int block)
        {
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            if (block < 4)
            {
                APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
                int ReturnCode = SPCSC.ConnectCard();

                var rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    switch (block)
                    {
                        case 0: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 00 60 01");
                            rt = Transmit(ApduIn);
                            break;
                        case 1: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                            rt = Transmit(ApduIn);
                            break;
                        case 2: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                            rt = Transmit(ApduIn);
                            break;
                        case 3: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 03 60 01");
                            rt = Transmit(ApduIn);
                            break;

                        case 6: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 06 60 01");
                            rt = Transmit(ApduIn);
                            break;
                        case 19: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 13 60 01");
                            rt = Transmit(ApduIn);
                            break;
                        case 4:
                        case 5:
                            break;
                    }

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd("FF B0 00 " + block.ToString().PadLeft(2, '0') + " 10");
                        rt = Transmit(ApduIn);

                        if (rt.APDUArray.Length > 2)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                return rt.DataOutStr;

                            }
                        }
                    }
                }
            }
            else
            {
                // From block 4 on, the second fixed key is loaded into slot 10.
                APDUCmd ApduIn = new APDUCmd("FF 82 00 10 06 2A 63 5A 3C 21 72");
                int ReturnCode = SPCSC.ConnectCard();

                var rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    switch (block)
                    {

                        case 4: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                            rt = Transmit(ApduIn);
                            break;
                        case 5: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                            rt = Transmit(ApduIn);
                            break;
                        case 6: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                            rt = Transmit(ApduIn);
                            break;

                        case 19: ApduIn = new APDUCmd("FF 86 00 00 05 01 00 13 61 10");
                            rt = Transmit(ApduIn);
                            break;
                    }

                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        // Above block 3 the number is written as two hex digits, so 19 becomes 13.
                        ApduIn = new APDUCmd("FF B0 00 " + block.ToString("X2") + " 10");
                        rt = Transmit(ApduIn);

                        if (rt.APDUArray.Length > 2)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                return rt.DataOutStr;

                            }
                        }
                    }
                }
            }


            return string.Empty;
        }

        /// <summary>
        /// Reads one block on the session the caller left open, so Authenticate on that block's
        /// sector must come first. block holds four hex digits, split into P1 and P2: 007F reads
        /// block 127. Returns false, with bytes left empty, when the status is not 90 00 or no data
        /// came back.
        /// </summary>
        public bool ReadBlockBytes(string block, out string bytes)
        {
            bytes = string.Empty;
            APDUCmd ApduIn = new APDUCmd(string.Format("FF B0 {0} {1} 10", block.Substring(0, 2), block.Substring(2, 2)));
            var rt = Transmit(ApduIn);

            if (rt.APDUArray.Length > 2)
            {
                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    bytes = rt.DataOutStr;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites the category, and for block 2 also the validity date, while keeping the rest of
        /// the block as read. Uses ReadBlockBytes for the current content, then a fresh session
        /// with the first fixed key and Key A from slot 01. Returns true even when authentication
        /// or the write fails. A failed read leaves an empty string, which makes the Substring
        /// calls throw.
        /// </summary>
        public bool WriteBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            string bytes = this.ReadBlockBytes(block);
            string kat = kategorie.ToString();
            string dataValue = string.Empty;
            if (block == 2)
            {
                // Block 2 layout: byte 0 is the category, bytes 1 to 3 are fixed 96 FF 39, and
                // bytes 4 to 6 are day, month and two-digit year. Bytes 7 to 15 keep their old
                // values, taken from character 21 onward. Example: kategorie 31 and 31.12.2025
                // give 31 96 FF 39 31 12 25 followed by the old bytes. The year is passed as a
                // string, so the 00 format leaves it as is, and Substring(2, 2) keeps the last two
                // of its four digits.
                dataValue = kat + " 96 FF 39 " + string.Format("{0:00} {1:00} {2:00}", gueltigkeit.Day, gueltigkeit.Month, gueltigkeit.Year.ToString().PadLeft(4, '0').Substring(2, 2)) + " " + bytes.Substring(21, bytes.Length - 21);
            }
            else dataValue = kat + " " + bytes.Substring(3, bytes.Length - 3);
            SPCSC.Disconnect();
            //Sektor 0
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                // The block number goes into the authenticate and write commands as two hex
                // digits.
                ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0:X2} 60 01", block));
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(string.Format("FF D6 00 {0:X2} 10 {1}", block, dataValue));
                    rt = Transmit(ApduIn);

                    SPCSC.Disconnect();
                }

            }

            return true;
        }

        /// <summary>
        /// Prepares a customer card. Block 1 gets four fixed bytes followed by the digits of cc and
        /// acceptance, reversed byte by byte. Blocks 7, 4, 5 and 6 are then written through their
        /// own helpers, each with its own session and key fallback. The helper writes run whenever
        /// the first key load succeeds, even if block 1 could not be authenticated or written.
        /// </summary>
        public void WriteKundenkarte(string cc, string acceptance)
        {
            string covert = string.Empty;
            foreach (char item in cc)
            {
                // Each digit becomes one digit byte, so 4 gives 34. A character that is not a
                // digit throws FormatException before anything is sent.
                covert += (int.Parse(item.ToString()) + 30).ToString();
                covert += " ";
            }

            string accept = string.Empty;
            foreach (char item in acceptance)
            {
                accept += (int.Parse(item.ToString()) + 30).ToString();
                accept += " ";
            }

            // The write header fixes the length at 10 hex, sixteen bytes. The four fixed bytes and
            // the digits of cc and acceptance fill exactly one block only when those two hold
            // twelve digits together.
            string line11 = "4B 44 26 43 " + covert + accept.TrimEnd(' ');

            string wort = string.Empty;
            string[] result = line11.Split(' ');
            // Reversing moves the last acceptance digit to byte 0 and the fixed bytes to the end,
            // in reverse. Example: 4B 44 26 43 31 32 becomes 32 31 43 26 44 4B.
            IEnumerable<string> reverse = result.Reverse();
            foreach (string item in reverse)
            {
                wort += item;
                wort += " ";
            }

            SPCSC.Disconnect();
            //Sektor 0
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(string.Format("FF D6 00 01 10 {0}", wort.TrimEnd(' ')));
                    rt = Transmit(ApduIn);


                    SPCSC.Disconnect();
                }



                // Block 7 is the trailer of the sector holding blocks 4 to 6; these fixed bytes
                // are written through WriteBlock7's key fallback.
                string dataValue1 = "61 24 30 61 24 30 78 77 88 69 2A 63 5A 3C 21 72";
                WriteBlock7(string.Format("FF D6 00 07 10 {0}", dataValue1));

                // Blocks 4 and 5 are zeroed. This also clears the purse field in bytes 12 to 15 of
                // block 5, so ReadBonus reports 0.00 afterwards.
                string cardNumber = string.Format("FF D6 00 04 10 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00");
                WriteBlock4(cardNumber);

                string datavalue = string.Format("FF D6 00 05 10 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00");
                WriteBlock5(datavalue);

                // Block 6 gets zeros in bytes 0 to 7, FF in bytes 8 to 14 and 31 in byte 15. Byte
                // 9 is FF, which HasAccess reads as no access.
                string dataValue6 = "FF D6 00 06 10 00 00 00 00 00 00 00 00 FF FF FF FF FF FF FF 31";
                WriteBlock6(dataValue6);


            }
        }
        /// <summary>
        /// erstellen der Tagesdatenkarte
        /// </summary>
        /// <param name="date"></param>
        /// <param name="zeit"></param>
        public void WriteDatumKarte(DateTime date, string zeit)
        {
            string momentTag = "00";
            // Weekday byte counting from Monday = 00 to Sunday = 06, unlike DayOfWeek, which
            // starts with Sunday = 0.
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday: { momentTag = "00"; break; }
                case DayOfWeek.Tuesday: { momentTag = "01"; break; }
                case DayOfWeek.Wednesday: { momentTag = "02"; break; }
                case DayOfWeek.Thursday: { momentTag = "03"; break; }
                case DayOfWeek.Friday: { momentTag = "04"; break; }
                case DayOfWeek.Saturday: { momentTag = "05"; break; }
                case DayOfWeek.Sunday: { momentTag = "06"; break; }

            }



            // Block 1 layout, written without reversal: eight zero bytes, then minute and hour
            // taken from zeit by position, then the weekday, day, month, two-digit year and the
            // fixed bytes 44 55. For 07:45, characters 3 and 4 give 45 and characters 0 and 1 give
            // 07; the digits go into the block unchanged as hex text. zeit shorter than five
            // characters throws.
            string line11 = string.Format("00 00 00 00 00 00 00 00 {0} {1} {2} {3:dd MM yy} 44 55", zeit.Substring(3, 2), zeit.Substring(0, 2), momentTag, date);


            SPCSC.Disconnect();
            //Sektor 0
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {

                    ApduIn = new APDUCmd(string.Format("FF D6 00 01 10 {0}", line11));
                    rt = Transmit(ApduIn);
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {

                    }

                    SPCSC.Disconnect();
                }



            }
        }
        /// <summary>
        /// Writes a configuration card. Block 1 gets a fixed marker, and blocks 4, 5 and 6 get
        /// bytes built from the arguments, each block reversed byte by byte before writing.
        /// leserNr, dgvnr, min and the amounts are inserted as hex text exactly as given. The
        /// digits of cc and acc become digit bytes, and seconds is split into three two-character
        /// bytes. Blocks 4 to 6 are written only when block 1's key load and authentication
        /// succeed; the helpers always return true, so a failed write does not stop the chain.
        /// </summary>
        public void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            // After reversal the marker sits at the end: bytes 14 and 15 become 50 and 49, and the
            // other bytes are zero.
            string line11 = "49 50 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

            string[] result = line11.Split(' ');
            IEnumerable<string> reverse = result.Reverse();
            string wort = string.Empty;
            foreach (string item in reverse)
            {
                wort += item;
                wort += " ";
            }

            SPCSC.Disconnect();

            //Sektor 0
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    ApduIn = new APDUCmd(string.Format("FF D6 00 01 10 {0}", wort.TrimEnd(' ')));
                    rt = Transmit(ApduIn);



                    // Six fixed bytes, then leserNr, fourthBetrag and dgvnr as given, then 31 FF
                    // and three bytes from seconds. seconds needs at least six characters: 123456
                    // gives 12 34 56.
                    string mySet = "61 61 61 04 80 50 " +
                        leserNr + " " +
                        fourthBetrag + " " +
                        dgvnr + " 31 FF " +
                        string.Format("{0} {1} {2}", seconds.Substring(0, 2), seconds.Substring(2, 2), seconds.Substring(4, 2));
                    result = mySet.Split(' ');
                    reverse = result.Reverse();
                    wort = string.Empty;
                    foreach (string item in reverse)
                    {
                        wort += item;
                        wort += " ";
                    }

                    // WriteBlock4 opens its own session with the second fixed key, replacing the
                    // one used for block 1.
                    if (this.WriteBlock4(string.Format("FF D6 00 04 10 {0}", wort.TrimEnd(' '))))
                    {
                        // Two 30 bytes, digits 3 and 4 of cc, eight digits of acc and four 30
                        // bytes: sixteen bytes in all. cc needs at least four digits and acc
                        // eight, or Substring throws.
                        string mySet2 = "30 30 " + (int.Parse(cc.Substring(2, 1)) + 30) + " " + (int.Parse(cc.Substring(3, 1)) + 30) + " " + (int.Parse(acc.Substring(0, 1)) + 30) + " " + (int.Parse(acc.Substring(1, 1)) + 30) + " " + (int.Parse(acc.Substring(2, 1)) + 30) + " " + (int.Parse(acc.Substring(3, 1)) + 30) + " " + (int.Parse(acc.Substring(4, 1)) + 30) + " " + (int.Parse(acc.Substring(5, 1)) + 30) + " " + (int.Parse(acc.Substring(6, 1)) + 30) + " " + (int.Parse(acc.Substring(7, 1)) + 30) + " 30 30 30 30";

                        result = mySet2.Split(' ');
                        reverse = result.Reverse();
                        wort = string.Empty;
                        foreach (string item in reverse)
                        {
                            wort += item;
                            wort += " ";
                        }
                        if (this.WriteBlock5(string.Format("FF D6 00 05 10 {0}", wort.TrimEnd(' '))))
                        {

                            // Nine fixed bytes followed by firstBetrag, min, secondBetrag and
                            // thirdBetrag as given, reversed before the write to block 6.
                            string mySet3 = "31 31 31 31 00 00 04 80 30 " + firstBetrag + " " + min + " " + secondBetrag + " " + thirdBetrag;


                            result = mySet3.Split(' ');
                            reverse = result.Reverse();
                            wort = string.Empty;
                            foreach (string item in reverse)
                            {
                                wort += item;
                                wort += " ";
                            }

                            if (this.WriteBlock6(string.Format("FF D6 00 06 10 {0}", wort.TrimEnd(' '))))
                            {
                            }
                        }

                    }
                }
            }

            // Closes whatever session the last step left open.
            SPCSC.Disconnect();
        }

        /// <summary>
        /// Writes nothing; it only closes the current session.
        /// </summary>
        public void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            SPCSC.Disconnect();
        }

        /// <summary>
        /// Formats the card as a data card. For each of the 32 four-block sectors it authenticates
        /// the trailer and writes the fixed trailer bytes with WriteKey. It then writes the header
        /// blocks 1 to 3 in sector 0, or fills the data blocks of any other sector with FF. The
        /// eight sixteen-block sectors from block 128 get the same trailer-then-fill treatment.
        /// Sectors that accept neither key, or whose trailer write fails, are skipped. A data block
        /// that fails twice, or a sector that cannot be re-authenticated, ends the method with
        /// false.
        /// </summary>
        public bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber)
        {
            int sector = 0;
            while (sector < 32)
            {
                string sectorTrailer = "0000";
                // Trailer of sector s at 4s + 3: sector 0 gives 0003 and sector 31 gives 007F.
                sectorTrailer = Conversion.Hex(sector * 4 + 3).PadLeft(4, '0');
                bool auth = this.Authenticate(sectorTrailer);
                if (auth == true)
                {
                    // WriteKey writes on the session Authenticate just opened. A sector whose
                    // trailer cannot be written is left as it is.
                    if (!this.WriteKey(sectorTrailer))
                    {
                        sector++;
                        continue;
                    }
                    if (sector == 0)
                    {
                        var crd = string.Empty;
                        // Card number digits become digit bytes, for example 12 becomes 31 32; a
                        // non-digit throws.
                        foreach (char item in cardNumber)
                        {
                            crd += (int.Parse(item.ToString()) + 30).ToString();
                            crd += " ";
                        }
                        crd = crd.TrimEnd(' ');
                        string covert = string.Empty;
                        foreach (char item in cc)
                        {
                            covert += (int.Parse(item.ToString()) + 30).ToString();
                            covert += " ";
                        }

                        string accept = string.Empty;
                        foreach (char item in acceptance)
                        {
                            accept += (int.Parse(item.ToString()) + 30).ToString();
                            accept += " ";
                        }

                        // Same block 1 layout as WriteKundenkarte, with 44 41 26 43 as the fixed
                        // bytes.
                        string line11 = "44 41 26 43 " + covert + accept.TrimEnd(' ');

                        string wort = string.Empty;
                        string[] result = line11.Split(' ');
                        IEnumerable<string> reverse = result.Reverse();
                        foreach (string item in reverse)
                        {
                            wort += item;
                            wort += " ";
                        }

						// Block 1 is written on the session still authenticated for sector 0.
						// Blocks 2 and 3 follow only if this write succeeds.
						APDUCmd ApduIn = new APDUCmd(string.Format("FF D6 00 01 10 {0}", wort.TrimEnd(' ')));
                        var rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {

                            // After reversal this is the block 2 layout ReadBonus parses: 31 96 FF
                            // 39 31 12 99 20 in bytes 0 to 7 (category 31, validity 31 12 99) and
                            // the card digits back to front in bytes 8 to 15. Example: 12345678
                            // puts 38 37 36 35 34 33 32 31 there, which ReadBonus turns back into
                            // 12345678.
                            line11 = crd + " 20 99 12 31 39 FF 96 31";
                            wort = string.Empty;
                            result = line11.Split(' ');
                            reverse = result.Reverse();
                            foreach (string item in reverse)
                            {
                                wort += item;
                                wort += " ";
                            }

                            // WriteDataCardBlock opens and authenticates its own session and
                            // always returns true, so block 3 is always attempted next.
                            if (this.WriteDataCardBlock("02", string.Format("FF D6 00 02 10 {0}", wort.TrimEnd(' '))))
                            {

                                // Block 3 is sector 0's trailer. These fixed bytes are written
                                // reversed, replacing what WriteKey stored there a moment earlier.
                                line11 = "44 41 FF FF FF FF 69 80 07 FF 30 24 61 30 24 61";
                                wort = string.Empty;
                                result = line11.Split(' ');
                                reverse = result.Reverse();
                                foreach (string item in reverse)
                                {
                                    wort += item;
                                    wort += " ";
                                }

                                if (this.WriteDataCardBlock("03", string.Format("FF D6 00 03 10 {0}", wort.TrimEnd(' '))))
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sector < 32)
                        {
                            string rb = string.Empty;

                            {
                                // Fills the three data blocks with FF, which ReadDatenkarte treats
                                // as the end of the data.
                                for (int j = 0; j < 3; j++)
                                {
                                    rb = Conversion.Hex(sector * 4 + j).PadLeft(4, '0');
                                    // On failure the sector is authenticated again and the write
                                    // retried once. A second failure returns false, leaving every
                                    // later sector untouched.
                                    if (this.WriteEmptyBlock(rb) == false)
                                    {
                                        if (Authenticate(sectorTrailer) == false)
                                        {
                                            Console.WriteLine();
                                            return false;
                                        }


                                        if (this.WriteEmptyBlock(rb) == false)
                                            return false;
                                    }
                                    else
                                    {
                                        Console.WriteLine();
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                }

                sector++;
            }


            // Schreibe Sektoren 32 - 39, hexadezimal 0x80 - 0xFF
            //
            for (int i = 0; i < 8; i++)
            {
                string sectorTrailer4k = "0000";
                // Trailer of upper sector i at 128 + 16i + 15, so 008F for i = 0.
                sectorTrailer4k = Conversion.Hex(i * 16 + 15 + 128).PadLeft(4, '0');
                var auth = this.Authenticate(sectorTrailer4k);
                if (auth == true)
                {
                    // A failed trailer write only raises Debug.Assert, and that sector's data
                    // blocks are not filled.
                    if (!this.WriteKey(sectorTrailer4k))
                        Debug.Assert(false, "Key schreiben: " + sectorTrailer4k);
                    else
                    {
                        {
                            string rb = string.Empty;

                            {
                                // Fifteen data blocks per upper sector, filled with FF and each
                                // retried once, as in the lower sectors.
                                for (int j = 0; j < 15; j++)
                                {
                                    rb = Conversion.Hex(i * 16 + j + 128).PadLeft(4, '0');
                                    if (this.WriteEmptyBlock(rb) == false)
                                    {
                                        if (Authenticate(sectorTrailer4k) == false)
                                        {
                                            Console.WriteLine();
                                            return false;
                                        }

                                        if (this.WriteEmptyBlock(rb) == false)
                                            return false;
                                    }
                                    else
                                    {
                                        Console.WriteLine();
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                }
            }


            // Reached after all sectors. Sectors skipped for failed authentication or a failed
            // trailer write still count as success.
            return true;
        }
        /// <summary>
        /// Stores nothing and reports success.
        /// </summary>
        public bool WriteLastEntry()
        {
            return true;
        }
        public void ResetLastEntry()
        {
        }

        /// <summary>
        /// Reads block 6 and grants access when byte 9, characters 27 and 28 of the hex text, is
        /// 33. Any other value, or a failed read, means no access.
        /// </summary>
        public bool HasAccess()
        {

            string bytes0 = this.ReadBlockBytes(6);
            if (bytes0 == string.Empty)
                return false;
            string bytes1 = this.ReadBlockBytes(3);
            string behav = bytes0.Substring(27, 2);
            if (behav == "33") return true;
            else return false;
        }

        /// <summary>
        /// Sets byte 9 of block 6 to 33 or FF, keeping the other fifteen bytes, writes the block
        /// through WriteBlock6 and reads it back through HasAccess. Returns true only when the
        /// read-back state matches the requested one, so a write that did not take effect shows up
        /// as false. A failed first read returns false without writing.
        /// </summary>
        public bool WriteHasAccess(bool hasAccess)
        {
            string data = this.ReadBlockBytes(6);
            if (data == string.Empty)
                return false;

            string acc = string.Empty;
            if (hasAccess == true)
                acc = "33";
            else
                acc = "FF";
            // Characters 0 to 26 are bytes 0 to 8 with their separators; characters from 29 on are
            // the space and bytes 10 to 15.
            string final = data.Substring(0, 27) + acc + data.Substring(29);

            WriteBlock6(string.Format("FF D6 00 06 10 {0}", final.TrimEnd(' ')));

            return hasAccess == HasAccess();
        }

        /// <summary>
        /// Loads the all-FF key into slot 01, authenticates block 0B with Key A and writes fixed
        /// trailer bytes to that trailer. Returns true whether or not any step succeeds.
        /// </summary>
        public bool WriteBoerseTestBlock7_Transport()
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 FF FF FF FF FF FF");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);



            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0B 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    string block = "61 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";
                    ApduIn = new APDUCmd(string.Format("FF D6 00 0B 10 {0}", block));
                    var results = Transmit(ApduIn);

                    SPCSC.Disconnect();
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the first fixed key, authenticates block 0B with Key A and writes fixed bytes into
        /// block 08 of that sector. Returns true regardless of the outcome.
        /// </summary>
        public bool WriteBoerseTestBlock6_SC()
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();

            var rt = Transmit(ApduIn);



            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd("FF 86 00 00 05 01 00 0B 60 01");
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    string block = "22 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";
                    ApduIn = new APDUCmd(string.Format("FF D6 00 08 10 {0}", block));
                    var results = Transmit(ApduIn);

                    SPCSC.Disconnect();
                }
            }

            return true;
        }
        /// <summary>
        /// Converts the number to hex without padding, so 10 becomes A, and WriteDataCardBlock pads
        /// it to 000A. blockbytes must be the complete write APDU.
        /// </summary>
        public void WriteDataBlock(int block, string blockbytes)
        {
            this.WriteDataCardBlock(Conversion.Hex(block), blockbytes);
        }

        /// <summary>
        /// Authenticates the trailer 000B and reads the given block in that session. The result is
        /// empty when the read fails. The number is converted to hex, so block 9 is read as 0009.
        /// </summary>
        public string ReadBlockN(int block)
        {
            string sectorTrailer = Conversion.Hex(11).PadLeft(4, '0');
            string rb = Conversion.Hex(block).PadLeft(4, '0');
            this.Authenticate(sectorTrailer);
            string result;
            this.ReadBlockBytes(rb, out result);
            return result;
        }

        /// <summary>
        /// Sends data to the given block through WriteBlock8's key handling and returns what
        /// ReadBlockN reads back, so a caller can compare the two. data must be sixteen
        /// space-separated hex bytes.
        /// </summary>
        public string WriteBlockN(int block, string data)
        {
            this.WriteBlock8(string.Format("FF D6 00 {0:X2} 10 {1}", block, data));
            return this.ReadBlockN(block);
        }

        public string Leser { get; set; }

        #region STSEdge
        /// <summary>
        /// Writes up to 90 card numbers into sectors 1 to 15 after marking block 1. Block 1 keeps
        /// its first fourteen bytes and gets 4B 4C as bytes 14 and 15. Each number becomes eight
        /// digit bytes in reverse digit order. The list is padded to 90 entries with one 23 FF
        /// marker entry followed by all-FF entries, and each data block holds two entries. Returns
        /// true whenever nothing throws.
        /// </summary>
        public bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd)
        {
            string data1 = this.ReadBlockBytes(1);
            // Drops the last five characters, the space and the last two bytes. An empty read
            // makes Substring throw.
            data1 = data1.Substring(0, data1.Length - 5);

            data1 += "4B 4C";
            this.WriteBlock1(data1);
            SPCSC.Disconnect();

            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            APDUCmd ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            int ReturnCode = SPCSC.ConnectCard();
            var rt = Transmit(ApduIn);

            // The list is written only if the first fixed key loads on this fresh session;
            // otherwise only block 1 has changed.
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                string data = string.Empty;
                int i = 0;
                foreach (string item in take)
                {
                    i++;
                    // Digits 7 down to 0, each plus 30: 12345678 becomes 38 37 36 35 34 33 32 31.
                    // Each item needs at least eight digit characters.
                    data += (int.Parse(item.Substring(7, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(6, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(5, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(4, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(3, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(2, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(1, 1)) + 30).ToString() + " " +
                            (int.Parse(item.Substring(0, 1)) + 30).ToString() + ";";
                }

                string lable1 = "FF FF FF FF FF FF FF FF;";
                string lable2 = "23 FF FF FF FF FF FF FF;";

                // Pads from i+1 to 90. With 3 numbers, 87 entries are added, the first being the
                // 23 marker, for exactly 90. An empty list gives the marker plus 89 all-FF
                // entries. With 90 or more numbers nothing is added, and only the first 90 reach
                // the card.
                int zaehler2 = 0;
                for (int j = i + 1; j <= 90; j++)
                {
                    if (zaehler2 == 0)
                        data += lable2;
                    else
                        data += lable1;
                    zaehler2++;
                }

                data = data.TrimEnd(';');
                // Entries 2k and 2k+1 share one block, which gives 45 data blocks in all.
                string[] dataArray = data.Split(';');

                // In each sector the trailer is written first through WriteBlockKey, then the
                // three data blocks through WriteBlockWithKeyB. Sector 1 here: trailer 07 and
                // entries 0 to 5 in blocks 04 to 06.
                string block = "07";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "04";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[0] + " " + dataArray[1])), "2A 63 5A 3C 21 72");

                block = "05";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[2] + " " + dataArray[3])), "2A 63 5A 3C 21 72");

                block = "06";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[4] + " " + dataArray[5])), "2A 63 5A 3C 21 72");



                // The same pattern repeats for sector 2 (trailer 0B, blocks 08 to 0A) and so on,
                // four blocks further each time.
                block = "0B";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "08";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[6] + " " + dataArray[7])), "2A 63 5A 3C 21 72");

                block = "09";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[8] + " " + dataArray[9])), "2A 63 5A 3C 21 72");

                block = "0A";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[10] + " " + dataArray[11])), "2A 63 5A 3C 21 72");

                block = "0F";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "0C";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[12] + " " + dataArray[13])), "2A 63 5A 3C 21 72");

                block = "0D";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[14] + " " + dataArray[15])), "2A 63 5A 3C 21 72");

                block = "0E";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[16] + " " + dataArray[17])), "2A 63 5A 3C 21 72");


                block = "13";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "10";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[18] + " " + dataArray[19])), "2A 63 5A 3C 21 72");

                block = "11";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[20] + " " + dataArray[21])), "2A 63 5A 3C 21 72");

                block = "12";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[22] + " " + dataArray[23])), "2A 63 5A 3C 21 72");

                block = "17";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "14";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[24] + " " + dataArray[25])), "2A 63 5A 3C 21 72");

                block = "15";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[26] + " " + dataArray[27])), "2A 63 5A 3C 21 72");

                block = "16";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[28] + " " + dataArray[29])), "2A 63 5A 3C 21 72");


                block = "1B";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "18";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[30] + " " + dataArray[31])), "2A 63 5A 3C 21 72");


                block = "19";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[32] + " " + dataArray[33])), "2A 63 5A 3C 21 72");


                block = "1A";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[34] + " " + dataArray[35])), "2A 63 5A 3C 21 72");


                block = "1F";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "1C";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[36] + " " + dataArray[37])), "2A 63 5A 3C 21 72");


                block = "1D";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[38] + " " + dataArray[39])), "2A 63 5A 3C 21 72");


                block = "1E";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[40] + " " + dataArray[41])), "2A 63 5A 3C 21 72");


                block = "23";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "20";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[42] + " " + dataArray[43])), "2A 63 5A 3C 21 72");


                block = "21";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[44] + " " + dataArray[45])), "2A 63 5A 3C 21 72");


                block = "22";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[46] + " " + dataArray[47])), "2A 63 5A 3C 21 72");


                block = "27";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "24";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[48] + " " + dataArray[49])), "2A 63 5A 3C 21 72");


                block = "25";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[50] + " " + dataArray[51])), "2A 63 5A 3C 21 72");


                block = "26";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[52] + " " + dataArray[53])), "2A 63 5A 3C 21 72");

                block = "2B";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "28";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[54] + " " + dataArray[55])), "2A 63 5A 3C 21 72");


                block = "29";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[56] + " " + dataArray[57])), "2A 63 5A 3C 21 72");


                block = "2A";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[58] + " " + dataArray[59])), "2A 63 5A 3C 21 72");


                block = "2F";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "2C";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[60] + " " + dataArray[61])), "2A 63 5A 3C 21 72");


                block = "2D";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[62] + " " + dataArray[63])), "2A 63 5A 3C 21 72");


                block = "2E";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[64] + " " + dataArray[65])), "2A 63 5A 3C 21 72");

                block = "33";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "30";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[66] + " " + dataArray[67])), "2A 63 5A 3C 21 72");


                block = "31";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[68] + " " + dataArray[69])), "2A 63 5A 3C 21 72");


                block = "32";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[70] + " " + dataArray[71])), "2A 63 5A 3C 21 72");

                block = "37";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "34";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[72] + " " + dataArray[73])), "2A 63 5A 3C 21 72");


                block = "35";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[74] + " " + dataArray[75])), "2A 63 5A 3C 21 72");


                block = "36";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[76] + " " + dataArray[77])), "2A 63 5A 3C 21 72");

                block = "3B";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "38";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[78] + " " + dataArray[79])), "2A 63 5A 3C 21 72");


                block = "39";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[80] + " " + dataArray[81])), "2A 63 5A 3C 21 72");


                block = "3A";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[82] + " " + dataArray[83])), "2A 63 5A 3C 21 72");

                // Last sector: trailer 3F, then entries 84 to 89 in blocks 3C to 3E.
                block = "3F";
                this.WriteBlockKey(block, string.Format("FF D6 00 {0} 10 {1}", block, "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));

                block = "3C";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[84] + " " + dataArray[85])), "2A 63 5A 3C 21 72");


                block = "3D";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[86] + " " + dataArray[87])), "2A 63 5A 3C 21 72");


                block = "3E";
                this.WriteBlockWithKeyB(block, string.Format("FF D6 00 {0} 10 {1}", block, (dataArray[88] + " " + dataArray[89])), "2A 63 5A 3C 21 72");
            }
            return true;
        }

        /// <summary>
        /// Has no effect for this reader.
        /// </summary>
        public void ResetPosition80()
        {
        }

        /// <summary>
        /// Rewrites block 2 with the default head (category 31, validity 31 12 99) and the number's
        /// digits in their given order. A later ReadBonus therefore returns the number reversed:
        /// 12345678 reads back as 87654321. Always returns true.
        /// </summary>
        public bool ResetSperrung(string cardNumber)
        {
            this.WriteBlock2(cardNumber);
            return true;
        }

        /// <summary>
        /// Writes one data block on the caller's session using Key B from slot 10 loaded with keyB.
        /// A failed load is retried once after reconnecting. If authentication fails, the key to
        /// load is chosen below, connected and loaded, then the session is reopened, the key
        /// reloaded and the block authenticated again. Returns true regardless of the outcome.
        /// </summary>
        private bool WriteBlockWithKeyB(string block, string blockbytes, string keyB)
        {
            APDUCmd ApduIn = new APDUCmd(string.Format("FF 82 00 10 06 {0}", keyB));
            int ReturnCode;
            var rt = Transmit(ApduIn);

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
            }
            else
            {
                SPCSC.Disconnect();
                ApduIn = new APDUCmd(string.Format("FF 82 00 10 06 {0}", keyB));
                ReturnCode = SPCSC.ConnectCard();
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    Debug.WriteLine("{0}: Kontakt zum Leser erfolgreich hergestellt", block);
                }
                else
                    Debug.WriteLine("{0}: kein Kontakt zum Leser ", block);
            }

            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                rt = Transmit(ApduIn);

                if (rt.SW1 == 0x90 && rt.SW2 == 0)
                {
                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        ApduIn = new APDUCmd(blockbytes);
                        rt = Transmit(ApduIn);

                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //evtl. hat die Sektorkarte einen anderen Schlüssel
                    SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
                    // Only the second fixed key has a substitute, the all-FF key; any other keyB
                    // is simply loaded again.
                    if (keyB == "2A 63 5A 3C 21 72")
                    {
                        keyB = "FF FF FF FF FF FF";
                    }
                    ApduIn = new APDUCmd(string.Format("FF 82 00 10 06 {0}", keyB));
                    ReturnCode = SPCSC.ConnectCard();

                    rt = Transmit(ApduIn);


                    if (rt.SW1 == 0x90 && rt.SW2 == 0)
                    {
                        SPCSC.Disconnect();
                        ReturnCode = SPCSC.ConnectCard();

                        rt = Transmit(ApduIn);

                        ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                        rt = Transmit(ApduIn);

                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                ApduIn = new APDUCmd(blockbytes);


                                rt = Transmit(ApduIn);

                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Opens a fresh session and tries one key on the given block, padded to four hex digits.
        /// Index 0 loads the all-FF key and index 1 the first fixed key, both into slot 01,
        /// followed by Key A authentication. Returns the index on success, -1 when the load or
        /// authentication fails, and -2 when ConnectCard returns non-zero or the index is neither 0
        /// nor 1. On success the session stays open and authenticated.
        /// </summary>
        internal int TestAuthentificationKey(int keyIndex, string block)
        {
            block = block.PadLeft(4, '0');
            SPCSC.Disconnect();
            //Sektor 0
            SPCSC.SetReader("Cherry SmartTerminal XX7X-RF 0");
            int ReturnCode = SPCSC.ConnectCard();

            if (ReturnCode == 0)
            {
                APDUCmd ApduIn;
                APDURsp rt;
                switch (keyIndex)
                {
                    case 0:
                        // Authentifizierungsschlüssel
                        ApduIn = new APDUCmd("FF 82 20 01 06 FF FF FF FF FF FF");
                        rt = Transmit(ApduIn);
                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2), block.Substring(2, 2)));
                            rt = Transmit(ApduIn);

                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
                                return keyIndex;
                            }
                            else return -1;
                        }
                        else
                            return -1;
                    case 1:
                        // Authentifizierungsschlüssel
                        ApduIn = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
                        rt = Transmit(ApduIn);
                        if (rt.SW1 == 0x90 && rt.SW2 == 0)
                        {
                            ApduIn = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2), block.Substring(2, 2)));
                            rt = Transmit(ApduIn);

                            if (rt.SW1 == 0x90 && rt.SW2 == 0)
                            {
									return 1;
                            }
                            else return -1;
                        }
                        else
                            return -1;

                }
            }

            return -2;
        }

        /// <summary>
        /// Writes the fixed sixteen trailer bytes to the given trailer block, passed as four hex
        /// digits, on the current session. A successful Authenticate on the same sector must come
        /// first. True only on status 90 00.
        /// </summary>
        internal bool WriteKey(string sectorTrailer)
        {
            string keys = "61 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";
            APDUCmd ApduIn = new APDUCmd(string.Format("FF D6 {0} {1} 10 {2}", sectorTrailer.Substring(0, 2), sectorTrailer.Substring(2, 2), keys));
            APDURsp rt = Transmit(ApduIn);
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Tries the all-FF key first, then the first fixed key, each in a new session, and returns
        /// true when either authenticates. The successful session stays open for the reads and
        /// writes that follow.
        /// </summary>
        internal bool Authenticate(string sectorTrailer)
        {
            int ret = this.TestAuthentificationKey(0, sectorTrailer);
            if (ret < 0)
            {
                ret = this.TestAuthentificationKey(1, sectorTrailer);
            }

            return (ret < 0 ? false : true);
        }

        /// <summary>
        /// Fills one block with sixteen FF bytes on the current authenticated session. True only on
        /// status 90 00.
        /// </summary>
        internal bool WriteEmptyBlock(string blockToWrite)
        {
            string keys = "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF";
            APDUCmd ApduIn = new APDUCmd(string.Format("FF D6 {0} {1} 10 {2}", blockToWrite.Substring(0, 2), blockToWrite.Substring(2, 2), keys));
            APDURsp rt = Transmit(ApduIn);
            if (rt.SW1 == 0x90 && rt.SW2 == 0)
            {
                return true;
            }
            else return false;
        }

		/// <summary>
		/// Passes the block text through unchanged.
		/// </summary>
		private string ProcessDataBlock(string result)
		{

			return result;
		}

        /// <summary>
        /// Returns fixed values with error set to true, without reading the card.
        /// </summary>
        public decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error)
        {
            cardNumber = "00000000";
            kategorie = "39";
            error = true;
            return 0.00m;
        }

        /// <summary>
        /// Reports success without writing.
        /// </summary>
        public bool WriteBoerseAboPlus(int newVal)
        {
            return true;
        }

        /// <summary>
        /// Always returns an all-F string.
        /// </summary>
        public string ReadBonusData(int index)
        {
            return "FFFFFFFF";
        }

        /// <summary>
        /// Always returns 31 without reading the card.
        /// </summary>
        public string ReadByte(int index)
        {
            return "31";
        }

        /// <summary>
        /// Returns count * 2 F characters, so 3 gives FFFFFF. For count 0 the single F is kept, and
        /// a negative count makes PadRight throw.
        /// </summary>
        public string ReadBytes(int index, int count)
        {
            return "F".PadRight(count * 2, 'F');
        }

        public void WriteFF(int index)
        {
        }

        public void Write00(int index)
        {
        }

        /// <summary>
        /// Reports every write test as failed.
        /// </summary>
        public bool TestWrite(int index, int bytes)
        {
            return false;
        }

        /// <summary>
        /// Always false, matching IsKundenkarte's true.
        /// </summary>
        public bool IsNotKundenkarte()
        {
            return false;
        }

        /// <summary>
        /// Accepts any country code and acceptance value without reading the card.
        /// </summary>
        public bool GetCustomerIdentification(string countryCode, string acceptance)
        {
            return true;
        }
    }
}
