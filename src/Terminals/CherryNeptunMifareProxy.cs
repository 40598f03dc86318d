using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SpringPCSCAPI;
using Microsoft.VisualBasic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace SmartTerminal.Terminals
{
    /// <summary>
    /// Implementiert Funktionen, die für das Lesen und Schreiben der MiFare Karte relevant sind
    /// </summary>
    public class CherryNeptunMifareProxy : ITerminalObject
    {
        #region Private Fields
        /// <summary>
        /// Live list handed out through ITerminalObject.Elemente. ReadDatenkarte appends every
        /// block string that isn't all FF, and nothing here ever clears it, so repeated dumps keep
        /// adding entries to the same list.
        /// </summary>
        private ObservableCollection<string> elemente = new ObservableCollection<string>();
        #endregion
        #region Interface

        /// <summary>
        /// Returns the field itself, not a copy, so anyone observing the collection sees blocks as
        /// ReadDatenkarte appends them.
        /// </summary>
        ObservableCollection<string> ITerminalObject.Elemente()
        {
            return elemente;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Takes the DGV number required by the interface and ignores it; no state changes.
        /// </summary>
        public void SetDGV(int dgv)
        {
        }

        /// <summary>
        /// Dumps the card's data blocks as hex strings. It walks the 4-block sectors 1 to 31 and
        /// then the eight 16-block sectors, and stops at the first block that is sixteen FF bytes.
        /// Sector 0 is never read because the outer loop starts at 1. Each returned string is also
        /// appended to elemente.
        /// </summary>
        public List<string> ReadDatenkarte()
        {
            List<string> values = new List<string>();
            #region Datenkarte
            try
            {
                string result = String.Empty;
                // i is the sector number. Its trailer is block i*4+3, e.g. sector 1 gives 7 and
                // "0007", sector 31 gives 127 and "007F". Conversion.Hex returns uppercase hex
                // without padding, so PadLeft produces the four characters that Authenticate and
                // ReadBlockBytes split into P1 and P2.
                for (int i = 1; i < 32; i++)
                {
                    //reading data blocks
                    string block_number = "0000";
                    block_number = Conversion.Hex(i * 4 + 3).PadLeft(4, '0');
                    // Authenticate opens a new session and authenticates the trailer. MIFARE
                    // Classic grants access per sector, so this one authentication covers the
                    // three data blocks read below. When both candidate keys fail, the whole
                    // sector is skipped.
                    bool _tempAuth = Authenticate(block_number);
                    if (_tempAuth)
                    {
                        if (i < 32)
                        {
                            string block = String.Empty;
                            for (int j = 0; j < 3; j++)
                            {
                                // Data blocks of sector i are i*4 to i*4+2, e.g. sector 2 gives
                                // "0008", "0009" and "000A"; the trailer itself is never read.
                                block = Conversion.Hex(i * 4 + j).PadLeft(4, '0');
                                result = String.Empty;
                                
                                // A failed read triggers one re-authentication and one retry. If
                                // either fails, continue moves on to the next block of the same
                                // sector, so the dump can have gaps without any indication.
                                if (!ReadBlockBytes(block, out result))
                                {
                                    if (!Authenticate(block_number)) continue;
                                    else if (!ReadBlockBytes(block, out result)) continue;
                                }
                                // Sixteen FF bytes count as the end of the data: the method
                                // returns at once and reads neither later sectors nor the large
                                // sectors. WriteDatenkarte fills erased blocks with exactly this
                                // value. The comparison depends on DataOutStr using uppercase
                                // pairs separated by single spaces.
                                if (result != "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF")
                                {

                                    
                                    // ProcessDataBlock returns its input unchanged, so elemente
                                    // and values receive identical strings.
                                    elemente.Add(result);
                                    values.Add( ProcessDataBlock(result));
                                    
                                }
                                else
                                {
                                    return values;
                                }
                            }
                        }
                    }
                }
                //reading key blocks
                for (int i = 0; i < 8; i++)
                {
                    string block_number = "0000";
                    // The second pass covers the eight 16-block sectors that start at block 128 on
                    // a MIFARE Classic 4K card. For i=0 the trailer is 143 ("008F") and the data
                    // blocks are 128 to 142. For i=7 the trailer is 255 ("00FF").
                    block_number = Conversion.Hex(i * 16 + 15 + 128).PadLeft(4, '0');
                    bool _tempAuth = Authenticate(block_number);
                    if (_tempAuth)
                    {
                        string block = String.Empty;
                        
                        // Each large sector has fifteen data blocks ahead of its trailer, hence j
                        // from 0 to 14.
                        for (int j = 0; j < 15; j++)
                        {
                            block = Conversion.Hex(i * 16 + j + 128).PadLeft(4, '0');
                            result = String.Empty;
                            
                            // Same single re-authenticate-and-retry rule as in the small sectors;
                            // a block that still fails is skipped.
                            if (!ReadBlockBytes(block, out result))
                            {
                                if (!Authenticate(block_number)) continue;
                                else
                                {
                                    result = String.Empty;
                                    if (!ReadBlockBytes(block, out result)) continue;
                                }
                            }
                            // The all-FF stop rule also applies here, ending the dump in the
                            // middle of a large sector.
                            if (result != "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF")
                            {
                               
                                elemente.Add(result);
                                values.Add(ProcessDataBlock(result));
                                
                            }
                            else
                            {
                                return values;
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Runs on every exit, including the early returns at an all-FF block, so the
                // session left open by the last Authenticate is always closed. Exceptions from the
                // reader wrapper or from string handling are swallowed by the empty catch, and the
                // caller gets whatever was collected up to that point.
                SPCSC.Disconnect();
            }
            // Reached only when no all-FF block was found, after every sector has been tried.
            return values;
            #endregion
        }


        /// <summary>
        /// Öffnet einen Kanal zu dem Leser und
        /// liest die KartenNr, Gültigkeit und Kategorie
        /// </summary>
        /// <param name="kategorie"><see cref="string"/> Kategorie wird mit Standard Wert initialisiert</param>
        /// <param name="error">validation status of savely read bonus</param>
        /// <returns></returns>
        public decimal ReadBonus(out string cardNumber, out string kategorie,
            out bool error, out string falseNumber,out string gueltigkeit)
        {
            // Defaults are returned when block 2 can't be read: category "31" and validity "31 12
            // 99", in the same space-separated byte form that is parsed from the card below. error
            // is never set to anything but false.
            falseNumber = String.Empty;
            error = false;
            kategorie = "31";
            gueltigkeit = String.Format("{0} {1} {2}",31,12,99);
            

            // Each session starts by selecting the reader by its fixed name; ConnectCard has to
            // come before any Transmit.
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            // FF 82 loads a six-byte key into reader slot 01 (P2). The FF 86 that follows
            // authenticates block 02 as key A (60) from slot 01. The read is sent even if these
            // steps fail, and its status word decides whether anything is parsed.
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rspBlock = Transmit(send);
            }
            //read the Block
            send = new APDUCmd("FF B0 00 02 10");
            // FF B0 00 02 10 asks for the 16 bytes of block 02.
            rspBlock = Transmit(send);
            string readoutBlock = cardNumber = string.Empty;

            // APDUArray.Length > 2 requires data besides the two status bytes. DataOutStr is read
            // as hex pairs, three characters per byte: Substring(0,2) is byte 0, the category.
            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {

                //get category code
                kategorie = rspBlock.DataOutStr.Substring(0, 2);
                byte[] tempByte = new byte[8];
                int _count = 0;
                // Copies bytes 15 down to 8 into tempByte, so the number is stored last character
                // first. For example, bytes 8 to 15 of 38 37 36 35 34 33 32 31 decode as ASCII to
                // "12345678".
                for (int i = 15; i > 7; i--)
                {
                    tempByte[_count] = rspBlock.DataOut[i];
                    _count++;
                }

                // Characters 12 to 19 of the text are bytes 4 to 6 with their separating spaces,
                // e.g. "31 12 99".
                gueltigkeit = rspBlock.DataOutStr.Substring(12, 8);

                cardNumber = Encoding.ASCII.GetString(tempByte, 0, tempByte.Length);
                // int.Parse on the first two characters throws on non-digits, and nothing here
                // catches it. For "00" to "10", the original number is kept in falseNumber and
                // rewritten through the first WriteBlock2 overload, which returns the reversed
                // text, e.g. "10345678" becomes "87654301". Otherwise the second overload writes
                // the same number back. The 23 characters passed as head are bytes 0 to 7, which
                // are rewritten unchanged.
                if (int.Parse(cardNumber.Substring(0, 2)) < 11)
                {
                    falseNumber = cardNumber;
                    cardNumber = WriteBlock2(cardNumber, rspBlock.DataOutStr.Substring(0, 23));
                }
                else
                {
                    cardNumber = WriteBlock2(cardNumber, true, rspBlock.DataOutStr.Substring(0, 23));
                }
            }
            // WriteBlock2 disconnects only on its success path. Disconnecting here and
            // reconnecting without SetReader gives the purse read a fresh session on the reader
            // already selected.
            SPCSC.Disconnect();
            // Authenticates block 05 as key A from slot 01 without loading a key again. It relies
            // on the key loaded at the start of this method still being in that reader slot.
            send = new APDUCmd("FF 86 00 00 05 01 00 05 60 01");
            SPCSC.ConnectCard();
            rspBlock = Transmit(send);
            send = new APDUCmd("FF B0 00 05 10");
            rspBlock = Transmit(send);
            decimal value = 0.00M;
            readoutBlock = string.Empty;

            // The purse value sits in bytes 12 to 15; with no valid response the method returns 0.
            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {

                
                // Removing the spaces leaves 32 hex characters. Characters 24 to 31 are bytes 12
                // to 15, and their pairs are reversed. Decimal.Parse then reads the hex digits as
                // decimal digits. For example, bytes "10 27 00 00" give "00002710", which is 2710,
                // and /100 gives 27.10. A byte containing A to F makes Decimal.Parse throw.
                readoutBlock = rspBlock.DataOutStr.Replace(" ", "").Substring(24, 8);
                string tempstring = readoutBlock.Substring(6, 2) + readoutBlock.Substring(4, 2) + readoutBlock.Substring(2, 2) + readoutBlock.Substring(0, 2);
                value = Decimal.Parse(tempstring) / 100.00M;
            }

            return value;
        }

        /// <summary>
        /// Rewrites block 2 with head as bytes 0 to 7 and cardNumber's digits in their given order
        /// as bytes 8 to 15. It returns cardNumber reversed, which is what ReadBonus reads from the
        /// new block. For example, "10345678" writes 31 30 33 34 35 36 37 38 and returns
        /// "87654301". cardNumber needs at least eight digit characters, otherwise indexing or
        /// int.Parse throws.
        /// </summary>
        private string WriteBlock2(string cardNumber, string head = "31 96 FF 39 31 12 99 20")
        {

            string card = string.Empty;
            for (int i = 7; i >= 0; i--)
            {
                card += cardNumber[i].ToString();

            }
            // Each digit plus 30 is printed in decimal and read by the APDU as a hex byte, so '5'
            // becomes 35, which is byte 0x35. Since card is reversed, {0} is cardNumber[0] and
            // lands in byte 8.
            string tempSend = String.Format("FF D6 00 02 10 {8} {0} {1} {2} {3} {4} {5} {6} {7}",
                int.Parse(card.Substring(7, 1)) + 30, int.Parse(card.Substring(6, 1)) + 30,int.Parse(card.Substring(5, 1)) + 30,int.Parse(card.Substring(4, 1)) + 30,
                int.Parse(card.Substring(3, 1)) + 30,int.Parse(card.Substring(2, 1)) + 30,int.Parse(card.Substring(1, 1)) + 30,
                int.Parse(card.Substring(0, 1)) + 30, head);
            // Closes the caller's session and reopens it so that block 2 can be authenticated from
            // scratch. The session is closed again only when the write is actually sent.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //Datenkarte
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(tempSend);
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }
            return card;
        }

        /// <summary>
        /// Same write as the other overload, except that bytes 8 to 15 receive cardNumber last
        /// digit first. ReadBonus therefore reads the number back unchanged, and the returned
        /// string is simply cardNumber's first eight characters. ngueltigkeit does nothing except
        /// select this overload.
        /// </summary>
        private string WriteBlock2(string cardNumber, bool ngueltigkeit, string head)
        {

            string card = string.Empty;
            for (int i = 0; i <= 7; i++)
            {
                card += cardNumber[i].ToString();

            }
            string tempSend = String.Format("FF D6 00 02 10 {8} {0} {1} {2} {3} {4} {5} {6} {7}",
                int.Parse(card.Substring(7, 1)) + 30,
                int.Parse(card.Substring(6, 1)) + 30,
                int.Parse(card.Substring(5, 1)) + 30,
                int.Parse(card.Substring(4, 1)) + 30,
                int.Parse(card.Substring(3, 1)) + 30,
                int.Parse(card.Substring(2, 1)) + 30,
                int.Parse(card.Substring(1, 1)) + 30,
                int.Parse(card.Substring(0, 1)) + 30, head);
            // Same session sequence as the other overload: reselect, load the key into slot 01,
            // authenticate block 02 as key A, write, and disconnect only after the write.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //Datenkarte
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(tempSend);
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }
            return card;
        }

        /// <summary>
        /// Öffnet einen Kanal zu dem Lesert und
        /// liest die KartenNr, Gültigkeit und Kategorie
        /// </summary>
        /// <param name="kategorie"><see cref="string"/> Kategorie wird mit Standard Wert initialisiert</param>
        /// <param name="error">validation status of safely read bonus</param>
        /// <returns></returns>
        public decimal ReadBonus(out string cardNumber, out string kategorie, out bool error,out string gueltigkeit)
        {
            // Variant without the card-number correction. It reads block 2 and block 5 in one
            // session and never writes to the card.
            error = false;
            kategorie = "31";
            gueltigkeit = String.Format("{0} {1} {2}", 31, 12, 99);
            

            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                rspBlock = Transmit(send);
            }
            //read the Block
            send = new APDUCmd("FF B0 00 02 10");
            rspBlock = Transmit(send);
            string readoutBlock = cardNumber = string.Empty;

            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
               
                kategorie = rspBlock.DataOutStr.Substring(0, 2);
                byte[] tempByte = new byte[8];
                int _count = 0;
                for (int i = 15; i > 7; i--)
                {
                    tempByte[_count] = rspBlock.DataOut[i];
                    _count++;
                }
                gueltigkeit = rspBlock.DataOutStr.Substring(12, 8);
                cardNumber = Encoding.ASCII.GetString(tempByte, 0, tempByte.Length);
            }
            // No disconnect between the two reads: block 05 is authenticated in the same session,
            // using the key still held in slot 01.
            send = new APDUCmd("FF 86 00 00 05 01 00 05 60 01");
            rspBlock = Transmit(send);
            send = new APDUCmd("FF B0 00 05 10");
            rspBlock = Transmit(send);
            decimal value = 0.00M;
            readoutBlock = string.Empty;

            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {

               
                // Same decoding as in the other overload: bytes 12 to 15 are reversed and read as
                // decimal digits, then divided by 100.
                readoutBlock = rspBlock.DataOutStr.Replace(" ", "").Substring(24, 8);
                string tempstring = readoutBlock.Substring(6, 2) + readoutBlock.Substring(4, 2) + readoutBlock.Substring(2, 2) + readoutBlock.Substring(0, 2);
                value = Decimal.Parse(tempstring) / 100.00M;
            }

            return value;
        }

        /// <summary>
        /// Turns pairs of hex digits into characters, e.g. "4142" gives "AB". An odd trailing digit
        /// is dropped because the count is Length/2, and a pair that isn't hex makes
        /// Convert.ToUInt16 throw.
        /// </summary>
        public static string Hex2String(string hex)
        {

            string res = "";
            int i = hex.Length / 2;
            for (int j = 0; j < i; j++)
            {
                string substr = hex.Substring(j * 2, 2);
                res += (char)Convert.ToUInt16(substr, 16);
            }
            return res;
        }

        /// <summary>
        /// Every APDU in the class goes through here. It sends the command with a fresh response
        /// object and returns that response; it never throws on a bad status word.
        /// </summary>
        private APDURsp Transmit(APDUCmd ApduIn)
        {
            APDURsp ApduOut = new APDURsp();

            SPCSC.Transmit(ApduIn, ref ApduOut);

            String ApduStr = ApduIn.APDUStr;
            String ApduOutStr = ApduOut.APDUStr + " - " + SPCSC.StatusWordsToStr(ApduOut.SW1, ApduOut.SW2);

            // Anything other than 90 00 is written to the console together with the command and
            // the decoded status words. Deciding what to do about it is left to the caller.
            if (ApduOut.SW1 != 0x90 || ApduOut.SW2 != 0x00)
            {
                String error = "Error while sending " + ApduIn.APDUStr + " :\n " + ApduOut.APDUStr + " - " + SPCSC.StatusWordsToStr(ApduOut.SW1, ApduOut.SW2);
                Console.WriteLine(error + "\n");
            }
            return ApduOut;
        }

        /// <summary>
        /// Writes the purse value into block 05 in the layout that ReadBonus decodes, and returns
        /// whether the last APDU sent came back 90 00. boerse1 takes no part in the write.
        /// </summary>
        public bool WriteBoerse(int boerse1,int boerseValue)
        {
            
                // Closes any earlier session so that the key load below runs on a new connection.
                SPCSC.Disconnect();
                SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                // Loads into slot 10 the same key that WriteKundenkarte stores as key B of sector
                // 1. Block 05 is then authenticated as key B (61) from slot 10. If this load is
                // refused, the else branch reconnects and tries the FF key in slot 10 instead.
                APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                Int32 connectStatus = SPCSC.ConnectCard();
                APDURsp rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        // The value is padded to eight decimal digits and placed as BCD-style
                        // pairs. For example, 2710 gives "00002710", so bytes 12 to 15 become "10
                        // 27 00 00", and ReadBonus turns them back into 27.10. Bytes 1, 4, 7 and
                        // 10 carry the pairs in a different order. A value with more than eight
                        // digits isn't truncated, so its pairs shift.
                        string value_tostring = boerseValue.ToString().PadLeft(8, '0');
                        send = new APDUCmd(string.Format("FF D6 00 05 10 00 {0} 00 00 {1} 00 00 {2} 00 00 {3} 00 {4} {5} {6} {7}",
                            value_tostring.Substring(4, 2),
                            value_tostring.Substring(2, 2),
                            value_tostring.Substring(6, 2),
                            value_tostring.Substring(0, 2),
                            value_tostring.Substring(6, 2),
                            value_tostring.Substring(4, 2),
                            value_tostring.Substring(2, 2),
                            value_tostring.Substring(0, 2)));
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    // Fallback path: the same block layout is written, authenticated with the FF
                    // key loaded into slot 10.
                    SPCSC.Disconnect();
                    send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            string value_tostring = boerseValue.ToString().PadLeft(8, '0');
                            send = new APDUCmd(string.Format("FF D6 00 05 10 00 {0} 00 00 {1} 00 00 {2} 00 00 {3} 00 {4} {5} {6} {7}",
                                value_tostring.Substring(4, 2),
                                value_tostring.Substring(2, 2),
                                value_tostring.Substring(6, 2),
                                value_tostring.Substring(0, 2),
                                value_tostring.Substring(6, 2),
                                value_tostring.Substring(4, 2),
                                value_tostring.Substring(2, 2),
                                value_tostring.Substring(0, 2)));
                            rspBlock = Transmit(send);
                            SPCSC.Disconnect();
                        }
                    }
                }

                // True only when the final response was 90 00. If authentication fails, that
                // failed response is the last one sent, so the result is false.
                return rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00;
            
        }

        /// <summary>
        /// Writes the in parameter to the card change
        /// </summary>
        /// <param name="blockbytes"> string of eight hex values
        /// representing the change value</param>
        /// <returns> true on success</returns>
        private bool WriteDataCardBlock(string block,string blockbytes)
        {
            // block is a hex block number without prefix. "8" or "08" is routed to WriteBlock8;
            // anything else, e.g. "2", becomes "0002" and is split into MSB "00" and LSB "02" for
            // the authenticate command. blockbytes has to be a complete FF D6 APDU, not just the
            // data.
            if (block.PadLeft(2, '0') == "08")
                return WriteBlock8(blockbytes);
            block = block.PadLeft(4, '0');
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            
            // Slot 01 receives the sector key and slot 02 the FF key. The status of the slot 01
            // load is overwritten without being checked, so only the slot 02 load decides whether
            // authentication is attempted.
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);


            //Defaultkey
            send = new APDUCmd("FF 82 20 02 06 FF FF FF FF FF FF");
            rspBlock = Transmit(send);

            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send =
                    new APDUCmd("FF 86 00 00 05 01 " + block.Substring(0, 2) + " " + block.Substring(2, 2) + " 60 01");
                rspBlock = Transmit(send);

                Debug.Assert(rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00,
                    "Authentication KEY 1 BLOCK " + block + " failed");

                // Key A from slot 01 is tried first and key A from slot 02 second. Debug.Assert
                // only reports in debug builds and doesn't stop the retry.
                if (rspBlock.SW1 != 0x90 || rspBlock.SW2 != 0x00)
                {
                    send = new APDUCmd("FF 86 00 00 05 01 " + block.Substring(0, 2) + " " + block.Substring(2, 2) +
                                       " 60 02");
                    rspBlock = Transmit(send);
                    Debug.Assert(rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00,
                        "Authentication KEY 2 BLOCK " + block + " failed");
                }

                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    // Sends the caller's APDU as is; a failed write produces console output and a
                    // debug assertion but doesn't change the return value.
                    send = new APDUCmd(blockbytes);
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 != 0x90 || rspBlock.SW2 != 0x00)
                    {
                        Console.WriteLine();
                    }
                    Debug.Assert(rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00, "Schreibvorgang fehlgeschlagen: " + blockbytes);
                }
            }
            SPCSC.Disconnect();
            // Returns true whatever happened on the card.
            return true;
        }

        /// <summary>
        /// Writes the in parameter to Block 1 of the card
        /// </summary>
        /// <param name="blockbytes"> string of bytes to write 
        /// single byte are in hex values</param>
        /// <returns> true on success</returns>
        private bool WriteBlock1(string blockBytes)
        {
            // blockBytes is the 16 data bytes as space-separated hex; the write header for block
            // 01 is added here. Authentication is key A from slot 01.
            blockBytes = "FF D6 00 01 10 " + blockBytes;
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //Datenkarte
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(blockBytes);
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }
            // Returns true regardless. The session is closed only after a write attempt, so a
            // failed load or authentication leaves it open.
            return true;
        }

        private bool WriteBlock4(string blockbytes)
        {
            // Sends one complete APDU for block 04 in sector 1. It loads the key that
            // WriteKundenkarte puts into sector 1's trailer as key B and authenticates as key B
            // from slot 10. If that authentication is refused, it reconnects and tries the FF key
            // in slot 10. The return value is true even when nothing was written.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                // A refused load is retried once after a reconnect, with the same key.
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    // Fallback for a sector whose trailer still holds the FF key as key B.
                    SPCSC.Disconnect();
                    send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                    SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            // Callers such as WriteInitKarte chain on this result, which is always true, so later
            // blocks are attempted even if this write failed.
            return true;
        }

        private bool WriteBlock5(string blockbytes)
        {
            // Same two-key sequence as WriteBlock4, applied to block 05, the purse block that
            // WriteBoerse writes and ReadBonus decodes.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    SPCSC.Disconnect();
                    send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                    SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same two-key sequence as WriteBlock4, applied to block 06, whose byte 9 HasAccess reads.
        /// </summary>
        private bool WriteBlock6(string blockbytes)
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    SPCSC.Disconnect();
                    send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                    SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        private bool WriteBlock14(string blockbytes)
        {
            // Writes one APDU with block 0E authenticated as key B from slot 10, trying the FF key
            // first.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //try to connect with keyB
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {//make authentification with keyB
                send = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {//write to the card
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                // Reached whether or not the first write was sent, so a successful write is
                // followed by a second pass with the other key, and the same APDU can be written
                // twice.
                SPCSC.Disconnect();
                //retry with keyA
                SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    // Drops and reopens the connection, then resends the load command still held
                    // in send, before authenticating block 0E.
                    SPCSC.Disconnect();
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    send = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {

                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(blockbytes);
                            rspBlock = Transmit(send);
                            SPCSC.Disconnect();
                        }
                    }
                }
            }
            return true;
        }

        private bool WriteBlock15(string blockbytes)
        {
            // Tries only the FF key in slot 10, as key B on block 0F. If the load or the
            // authentication is refused, no write is sent, and the method still returns true.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 0F 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                    else
                    {
                        SPCSC.Disconnect();
                        SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                        send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd("FF 86 00 00 05 01 00 0F 61 10");
                            rspBlock = Transmit(send);
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                {
                                    send = new APDUCmd(blockbytes);
                                    rspBlock = Transmit(send);
                                    SPCSC.Disconnect();
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool WriteBlock7(string blockbytes)
        {
            // Writes block 07, the trailer of sector 1, with the same two-key sequence as
            // WriteBlock4. Because the trailer holds the sector's keys, a successful write changes
            // which key later sessions for blocks 4 to 6 need.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 07 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    SPCSC.Disconnect();
                    send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                    SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 07 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        private bool WriteBlock8(string blockbytes)
        {
            // Runs Authenticate on block 11 (the sector 2 trailer) first. Its session is dropped
            // by the Disconnect below, so its lasting effect is that reader slot 01 holds the
            // candidate key it loaded last.
            string block_number = "0000";
            block_number = Conversion.Hex(11).PadLeft(4, '0');
            bool _tempAuth = Authenticate(block_number);
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            // Loads into slot 10 and falls back to the FF key if refused. This only decides
            // whether to continue, because the authentication of block 08 below uses key A from
            // slot 01, the slot just filled by Authenticate.
            APDUCmd send = new APDUCmd("FF 82 20 10 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                //try to connect with keyB
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {//make authentification with keyA
                send = new APDUCmd("FF 86 00 00 05 01 00 08 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {//write to the card
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    // If key A from slot 01 is refused, the method reselects the reader, loads the
                    // other key into slot 10, reconnects, sends the load again and authenticates
                    // block 08 as key B from slot 10.
                    SPCSC.Disconnect();
                    //retry with keyA
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        SPCSC.Disconnect();
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        send = new APDUCmd("FF 86 00 00 05 01 00 08 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool WriteBlock9(string blockbytes)
        {
            // Tries the FF key in slot 10 as key B on block 09, loading it twice if the first load
            // is refused. If authentication is refused, it reconnects and tries the other key
            // once. Returns true regardless.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 09 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    // Fallback with the other key: after the reconnect, the load command still in
                    // send is repeated before authenticating.
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        SPCSC.Disconnect();
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        send = new APDUCmd("FF 86 00 00 05 01 00 09 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }

            return true;
        }

        private bool WriteBlock10(string blockbytes)
        {
            // Tries the FF key in slot 10 as key B on block 0A. If loading or authentication is
            // refused, no write is sent; the method returns true either way.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 0A 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                    else
                    {
                        SPCSC.Disconnect();
                        SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                        send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            SPCSC.Disconnect();
                            connectStatus = SPCSC.ConnectCard();
                            rspBlock = Transmit(send);
                            send = new APDUCmd("FF 86 00 00 05 01 00 0A 61 10");
                            rspBlock = Transmit(send);
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                {
                                    send = new APDUCmd(blockbytes);
                                    rspBlock = Transmit(send);
                                    SPCSC.Disconnect();
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes a sector trailer during WriteBlacklist's open session; block is two hex digits,
        /// e.g. "07". It loads the FF key into slot 10 on the current connection, reconnecting once
        /// after a refusal, and authenticates as key B. If that is refused, it loads the other key
        /// on the same connection and retries. If the FF key never loads, it reselects the reader
        /// and goes straight to the other key. Returns true regardless.
        /// </summary>
        private bool WriteBlockKey(string block, string blockbytes)
        {
            //try to connect with keyB
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus;
            // Sent on whatever connection is open, with no Disconnect or ConnectCard first, so
            // this method depends on the caller having connected.
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                // Pauses for a fixed 150 ms between reconnecting and the first command of the new
                // session.
                System.Threading.Thread.Sleep(150);
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    Debug.WriteLine("{0}: Kontakt zum Leser erfolgreich hergestellt", block);
                }
                else
                {
                    Debug.WriteLine("{0}: kein Kontakt zum Leser ", block);
                }
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {//make authentification with keyB
                send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {//write to the card
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //retry with keyA
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            else
            {
                // Used only when even the reconnected FF-key load was refused; this path selects
                // the reader by name again before connecting.
                SPCSC.Disconnect();
                SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(blockbytes);
                            rspBlock = Transmit(send);
                            SPCSC.Disconnect();
                        }
                    }
                }
            }

            return true;
        }

        private bool WriteBlock11(string blockbytes)
        {
            // Tries the FF key in slot 10 as key B on block 0B, the sector 2 trailer. If that
            // authentication is refused, it reselects, reconnects and tries the other key once.
            // Returns true regardless.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 0B 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd("FF 86 00 00 05 01 00 0B 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool WriteBlock12(string blockbytes)
        {
            // Authenticate on block 15, the sector 3 trailer, runs first, and its session is
            // closed by the Disconnect below. The rest follows the pattern of WriteBlock14 for
            // block 0C: FF key as key B, then a second pass with the other key inside the same
            // success branch, so the APDU can be sent twice.
            string block_number = "0000";
            block_number = Conversion.Hex(15).PadLeft(4, '0');
            bool _tempAuth = Authenticate(block_number);
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //try to connect with keyB
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {//make authentification with keyB
                send = new APDUCmd("FF 86 00 00 05 01 00 0C 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {//write to the card
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                    //retry with keyA
                    SPCSC.Disconnect();
                    // Runs right after the first attempt, whether or not that write was sent.
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        SPCSC.Disconnect();
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        send = new APDUCmd("FF 86 00 00 05 01 00 0C 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool WriteBlock13(string blockbytes)
        {
            // Writes with key B authenticated on block 0D, then repeats with the other key
            // authenticated on block 0E. Both blocks lie in sector 3, and MIFARE Classic
            // authentication covers the whole sector, so the block named inside the APDU decides
            // what is overwritten.
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 0D 61 10");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                    // The second pass runs even after a successful first write.
                    SPCSC.Disconnect();
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        SPCSC.Disconnect();
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        // Authenticates block 0E, not 0D, before resending the same APDU.
                        send = new APDUCmd("FF 86 00 00 05 01 00 0E 61 10");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Always reports a customer card; nothing is read from the card.
        /// </summary>
        public bool IsKundenkarte()
        {
            return true;
            

        }

        /// <summary>
        /// opens a connection to the reader and reads from MiFare a block
        /// </summary>
        /// <param name="block">the block number</param>
        /// <returns></returns>
        public string ReadBlock(int block)
        {
            // Only blocks 1 to 3 are authenticated, as key A from slot 01. For any other number,
            // the read is sent with no authentication, gated only by the status of the key load.
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                // Cases exist only for blocks 1, 2 and 3; any other value leaves rspBlock holding
                // the load-key response.
                switch (block)
                {
                    case 1:
                        send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                        rspBlock = Transmit(send);
                        break;
                    case 2:
                        send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                        rspBlock = Transmit(send);
                        break;
                    case 3:
                        send = new APDUCmd("FF 86 00 00 05 01 00 03 60 01");
                        rspBlock = Transmit(send);
                        break;
                }

                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    //read the Block
                    send = new APDUCmd("FF B0 00 " + block.ToString().PadLeft(2, '0') + " 10");
                    // The block number goes into P2 as decimal text, so block 12 would be sent as
                    // P2 "12", which is 0x12.
                    rspBlock = Transmit(send);

                    if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        byte[] tempByte = new byte[16];
                        int _count = 0;
                        // Reverses all 16 bytes before ASCII decoding, so a block stored last byte
                        // first reads in natural order. Bytes above 0x7F come out as '?' because
                        // of Encoding.ASCII's replacement fallback.
                        for (int i = 15; i >= 0; i--)
                        {
                            tempByte[_count] = rspBlock.DataOut[i];
                            _count++;
                        }
                        string readoutBlock = Encoding.ASCII.GetString(tempByte, 0, tempByte.Length);
                        // When the text contains this digit sequence, WriteInitLc rewrites block 1
                        // and returns it read again. After a successful write the text ends in
                        // "004180470019", which no longer matches, so the re-read inside
                        // WriteInitLc doesn't trigger another rewrite.
                        if (readoutBlock.Contains("004380470019"))
                            readoutBlock = WriteInitLc("0041", "80470019");
                        return readoutBlock;
                    }

                }
            }
            return string.Empty;
        }

        private bool WriteBlockWithNumber(int blockNumber, string blockBytes)
        {
            // Writes 16 bytes into one block with key A from slot 01 and reports the status of the
            // write itself. blockNumber is formatted as two hex digits, e.g. 1 gives "01" and 19
            // gives "13".
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");

            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            
            Int32 connectStatus = SPCSC.ConnectCard();
            // Unlike most writers here, it checks ConnectCard and treats 0 as connected; any other
            // value returns false at once.
            if (connectStatus == 0)
            {
                APDURsp rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd("FF 86 00 00 05 01 00 " + blockNumber.ToString("X2") + " 60 01");
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(string.Format("FF D6 00 {0} 10 {1}", blockNumber.ToString("X2"), blockBytes.Trim(' ')));
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            SPCSC.Disconnect();
                            return true;
                        }
                        // The session is closed after the write attempt on both outcomes. After a
                        // refused load or authentication, however, false is returned with the
                        // connection still open.
                        SPCSC.Disconnect();
                        return false;
                    }
                }
            }
            return false;
        }

        private string WriteInitLc(string la, string ac)
        {
            // ac must have eight characters, written last character first as "3" plus the
            // character, so '9' becomes "39". For example, "80470019" gives "39 31 30 30 37 34 30
            // 38".
            StringBuilder tempAC = new StringBuilder();
            tempAC.Append("3" + ac[7].ToString() + " ");
            tempAC.Append("3" + ac[6].ToString() + " ");
            tempAC.Append("3" + ac[5].ToString() + " ");
            tempAC.Append("3" + ac[4].ToString() + " ");
            tempAC.Append("3" + ac[3].ToString() + " ");
            tempAC.Append("3" + ac[2].ToString() + " ");
            tempAC.Append("3" + ac[1].ToString() + " ");
            tempAC.Append("3" + ac[0].ToString());

            // la must have four characters, reversed the same way. Together with ac's eight bytes
            // and four fixed bytes, block 1 gets exactly 16.
            StringBuilder tempLa = new StringBuilder();
            tempLa.Append("3" + la[3].ToString() + " ");
            tempLa.Append("3" + la[2].ToString() + " ");
            tempLa.Append("3" + la[1].ToString() + " ");
            tempLa.Append("3" + la[0].ToString());
            // The write result isn't checked; the returned text comes from reading block 1 again.
            bool tempTest = WriteBlockWithNumber(1, tempAC.ToString() + " " + tempLa.ToString() + " 43 26 44 4B");
            return ReadBlock(1);
        }

        /// <summary>
        /// Reads the block with the given number and returns the readed value or an empty
        /// string
        /// </summary>
        /// <param name="block">the block number to read from</param>
        /// <returns></returns>
        public string ReadBlockBytes(int block)
        {
            // Returns block contents as DataOutStr (hex pairs) or an empty string. Blocks below 4
            // use key A from slot 01. Blocks 4 and up load a different key into slot 10 and
            // authenticate as key B. The session is left open on every path.
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            // Only 0 to 3 enter this branch, and for those values the decimal PadLeft used in the
            // read command gives the same digits as hex.
            if (block < 4)
            {
                //Datenkarte
                APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
                Int32 connectStatus = SPCSC.ConnectCard();
                APDURsp rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    switch (block)
                    {
                        case 0:
                            send = new APDUCmd("FF 86 00 00 05 01 00 00 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 1:
                            send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 2:
                            send = new APDUCmd("FF 86 00 00 05 01 00 02 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 3:
                            send = new APDUCmd("FF 86 00 00 05 01 00 03 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 6:
                            send = new APDUCmd("FF 86 00 00 05 01 00 06 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 8:
                            send = new APDUCmd("FF 86 00 00 05 01 00 08 60 01");
                            rspBlock = Transmit(send);
                            break;
                        case 19:
                            send = new APDUCmd("FF 86 00 00 05 01 00 13 60 01");
                            rspBlock = Transmit(send);
                            break;
                    }

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        //read the Block
                        send = new APDUCmd("FF B0 00 " + block.ToString().PadLeft(2, '0') + " 10");
                        rspBlock = Transmit(send);

                        if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            return rspBlock.DataOutStr;
                        }

                    }
                }
            }
            else
            {
                // The same key that the WriteBlock4 family tries first goes into slot 10. Blocks
                // 4, 5, 6 and 19 are authenticated with it; block 8 has its own sequence; any
                // other block is read without authentication.
                APDUCmd send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                Int32 connectStatus = SPCSC.ConnectCard();
                APDURsp rspBlock = Transmit(send);

                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    switch (block)
                    {
                        case 4:
                            send = new APDUCmd("FF 86 00 00 05 01 00 04 61 10");
                            rspBlock = Transmit(send);
                            break;
                        case 5:
                            send = new APDUCmd("FF 86 00 00 05 01 00 05 61 10");
                            rspBlock = Transmit(send);
                            break;
                        case 6:
                            send = new APDUCmd("FF 86 00 00 05 01 00 06 61 10");
                            rspBlock = Transmit(send);
                            break;
                        case 8:
                            // Block 8 restarts the session. It loads the FF key into slot 10 (once
                            // more after a reconnect if refused) and authenticates block 08 as key
                            // B; if refused, it reconnects with the other key. The empty inner
                            // branches exist only to leave rspBlock holding the last status, which
                            // gates the read below.
                            string block_number = "0000";
                            block_number = Conversion.Hex(11).PadLeft(4, '0');
                            SPCSC.Disconnect();
                            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                            send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                            connectStatus = SPCSC.ConnectCard();
                            rspBlock = Transmit(send);
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            { }
                            else
                            {
                                SPCSC.Disconnect();
                                //try to connect with keyB
                                send = new APDUCmd("FF 82 20 10 06 FF FF FF FF FF FF");
                                connectStatus = SPCSC.ConnectCard();
                                rspBlock = Transmit(send);
                            }
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd("FF 86 00 00 05 01 00 08 61 10");
                                rspBlock = Transmit(send);
                                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                {
                                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                    {
                                    }
                                }
                                else
                                {
                                    SPCSC.Disconnect();
                                    //retry with keyA
                                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                                    send = new APDUCmd("FF 82 20 10 06 2A 63 5A 3C 21 72");
                                    connectStatus = SPCSC.ConnectCard();
                                    rspBlock = Transmit(send);
                                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                    {
                                        SPCSC.Disconnect();
                                        connectStatus = SPCSC.ConnectCard();
                                        rspBlock = Transmit(send);
                                        send = new APDUCmd("FF 86 00 00 05 01 00 08 61 10");
                                        rspBlock = Transmit(send);
                                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                        {

                                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        case 19:
                            send = new APDUCmd("FF 86 00 00 05 01 00 13 61 10");
                            rspBlock = Transmit(send);
                            break;
                    }

                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        //read the Block
                        send = new APDUCmd("FF B0 00 " + block.ToString("X2") + " 10");
                        // Here the block is written as hex with X2, e.g. 19 gives "13", matching
                        // the authenticate commands above.
                        rspBlock = Transmit(send);

                        if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            return rspBlock.DataOutStr;
                        }

                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the block with the given number and returns the readed value or an empty
        /// string
        /// </summary>
        /// <param name="block">the block number to read from</param>
        /// <returns></returns>
        public bool ReadBlockBytes(string block, out string bytes)
        {
            // Raw read on whatever session is open; the caller must already have authenticated the
            // block's sector, as ReadDatenkarte does through Authenticate. block is four hex
            // digits split into P1 and P2, e.g. "008F" gives FF B0 00 8F 10. It returns false,
            // with bytes empty, on a short or non-90 00 response.
            bytes = String.Empty;
            APDUCmd send = new APDUCmd(String.Format("FF B0 {0} {1} 10", block.Substring(0, 2),
                block.Substring(2, 2)));

            APDURsp rspBlock = Transmit(send);

            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                bytes = rspBlock.DataOutStr;
                return true;
            }
            return false;
        }

        /// <summary>
        /// changes the given block of data
        /// </summary>
        /// <param name="block">the block to change from ->cc->acceptance->valid date</param>
        /// <param name="kategorie">the kategorie range for input is [0,16] only!!!</param>
        /// <param name="gueltigkeit">the valid for time</param>
        /// <returns></returns>
        public bool WriteBlock(int block, int kategorie, DateTime gueltigkeit)
        {
            // Reads the old contents first through the session logic of ReadBlockBytes. If the
            // read fails and returns an empty string, the Substring calls below throw.
            string oldBlock = ReadBlockBytes(block);
            string _kategorie = kategorie.ToString();
            string blockBytes = String.Empty;
            // For any block other than 2, only byte 0 changes: Substring(3) drops the first "XX "
            // and keeps bytes 1 to 15. kategorie is inserted as decimal text, so 16 becomes byte
            // 0x16.
            if (!(block == 2))
                blockBytes = _kategorie + " " + oldBlock.Substring(3, oldBlock.Length - 3);
            else
                blockBytes = _kategorie + " 96 FF 39 " +
                             String.Format("{0:00} {1:00} {2:00}", gueltigkeit.Day, gueltigkeit.Month,
                                 gueltigkeit.Year.ToString().PadLeft(4, '0').Substring(2, 2)) + " " +
                             oldBlock.Substring(21, oldBlock.Length - 21);
            #region Datenkarte

            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            //Datenkarte
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                // For block 2, bytes 0 to 6 are rebuilt as category, three fixed bytes, and then
                // day, month and the last two year digits as decimal digits in hex bytes (day 9
                // gives "09"). Substring(21) keeps bytes 7 to 15, which hold the card number.
                // ReadBonus reads bytes 4 to 6 back as the validity. {0:X2} formats the block
                // number for both the authenticate and the write commands.
                send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0:X2} 60 01", block));
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(string.Format("FF D6 00 {0:X2} 10 {1}", block, blockBytes));
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }
            #endregion
            // Returns true whether or not the write went through.
            return true;
        }

        /// <summary>
        /// this method write a new customer card and clears all blocks
        /// </summary>
        /// <param name="cc"> coutnry code of the card to write</param>
        /// <param name="acceptance">the acceptance code of the card to write</param>
        public void WriteKundenkarte(string cc, string acceptance)
        {
            // Each digit becomes a byte: the digit plus 30 is printed in decimal and read as hex,
            // so '7' gives 37, which is byte 0x37, the ASCII code of '7'. A non-digit makes
            // int.Parse throw.
            string cc_koma = string.Empty;
            foreach (char item in cc)
            {
                cc_koma += (int.Parse(item.ToString()) + 30).ToString();
                cc_koma += " ";
            }

            string acceptance_koma = String.Empty;
            foreach (char item in acceptance)
            {
                acceptance_koma += (int.Parse(item.ToString()) + 30).ToString();
                acceptance_koma += " ";
            }

            // cc and acceptance together must supply 12 digits so that, with the four fixed
            // leading bytes, block 1 gets exactly 16 bytes.
            string card_koma = "4B 44 26 43 " + cc_koma + acceptance_koma.TrimEnd(' ');
            string sendString = String.Empty;
            var charKoma = card_koma.Split(' ');
            // Reversing the tokens moves the fixed bytes into positions 12 to 15 and the last
            // acceptance digit into byte 0.
            var revCard = charKoma.Reverse();
            foreach (var item in revCard)
            {
                sendString += item;
                sendString += " ";
            }

            //Datenkarte
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(string.Format("FF D6 00 01 10 {0}", sendString.TrimEnd(' ')));
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
                //Data Card
                WriteBlock7(string.Format("FF D6 00 07 10 {0}", "61 24 30 61 24 30 78 77 88 69 2A 63 5A 3C 21 72"));
                // Blocks 4 to 6 come after block 7, the trailer of sector 1, written just above.
                // Its first six bytes equal the key loaded into slot 01 elsewhere, and its last
                // six equal the key WriteBlock4 to WriteBlock6 try first in slot 10. The
                // zero-filled blocks 4 and 5 also clear the purse. Block 6 gets FF in byte 9, so
                // HasAccess reports false afterwards. These writes run whenever the slot 01 load
                // succeeded, even if block 1's write did not.
                WriteBlock4("FF D6 00 04 10 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00");
                WriteBlock5("FF D6 00 05 10 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00");
                WriteBlock6("FF D6 00 06 10 00 00 00 00 00 00 00 00 FF FF FF FF FF FF FF 31");

            }
            #endregion
        }


        public void WriteDatumKarte(DateTime date, string zeit)
        {
            // Maps Monday to 00 through Sunday to 06. This differs from DayOfWeek's own numbering,
            // in which Sunday is 0.
            string weekday = "00";
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    weekday = "00";
                    break;
                case DayOfWeek.Tuesday:
                    weekday = "01";
                    break;
                case DayOfWeek.Wednesday:
                    weekday = "02";
                    break;
                case DayOfWeek.Thursday:
                    weekday = "03";
                    break;
                case DayOfWeek.Friday:
                    weekday = "04";
                    break;
                case DayOfWeek.Saturday:
                    weekday = "05";
                    break;
                case DayOfWeek.Sunday:
                    weekday = "06";
                    break;
            }
            // zeit is read as "HH?MM": characters 3 and 4 are the minutes and characters 0 and 1
            // the hours, e.g. "14:35" gives "35 14". The block is eight zero bytes, minute, hour,
            // weekday, day, month, two-digit year and two fixed bytes, 16 in all. A zeit shorter
            // than five characters throws.
            string temp_datumsblock = "00 00 00 00 00 00 00 00 " + zeit.Substring(3, 2) + " " + zeit.Substring(0, 2)
                                      + " " + weekday + string.Format(" {0:dd MM yy}", date) + " 44 55";
            //Datenkarte
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    // Written to block 01 as key A from slot 01; the status of the write isn't
                    // used.
                    send = new APDUCmd(string.Format("FF D6 00 01 10 {0}", temp_datumsblock));
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                    }
                    SPCSC.Disconnect();
                }
            }
        }

        /// <summary>
        /// cleanup the mifare card for reuse
        /// </summary>
        /// <param name="datenSpeicher">is the card a data card and shall save all data</param>
        /// <param name="leserNr">the reader identification</param>
        /// <param name="dgvnr">the dgv number to make payments with</param>
        /// <param name="cc">contry code</param>
        /// <param name="acc">acceptance code</param>
        /// <param name="firstBetrag"></param>
        /// <param name="min">the timesum ins minutes</param>
        /// <param name="secondBetrag">the second increment money value</param>
        /// <param name="thirdBetrag">the overall value to pay for the token</param>
        /// <param name="fourthBetrag">the dimension of the token value -> signal type </param>
        /// <param name="isTuerleser">is used to display the door opener in the history display of app</param>
        public void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr, string cc, string acc,
            string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag, bool isTuerleser, string seconds)
        {
            // The 16-byte pattern for block 1 is reversed token by token, so its two leading bytes
            // end up in bytes 14 and 15.
            string block_la = "49 50 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

            var inputLa = block_la.Split(' ');
            var outputLa = inputLa.Reverse();
            var sendStringLa = string.Empty;
            foreach (var item in outputLa)
            {
                sendStringLa += item;
                sendStringLa += " ";
            }

            //Datenkarte
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                // Block 01 is authenticated as key A from slot 01, and the reversed pattern is
                // written in the same session.
                send = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    send = new APDUCmd(string.Format("FF D6 00 01 10 {0}", sendStringLa.TrimEnd(' ')));
                    rspBlock = Transmit(send);


                    //mit Betrag
                    string temp_datum = "61 61 61 04 80 50 " + leserNr + 
                                        " "+ fourthBetrag +" "+ dgvnr +" 31 FF " +
                                        String.Format("{0} {1} {2}",seconds.Substring(0,2),
                                        seconds.Substring(2,2),seconds.Substring(4,2));
                    // temp_datum needs 16 tokens: eleven fixed or seconds tokens, plus five
                    // supplied by leserNr, fourthBetrag and dgvnr together, each a space-separated
                    // hex string. seconds needs six characters, or Substring throws. After
                    // reversal, seconds' last pair becomes byte 0.
                    var input = temp_datum.Split(' ');
                    var output = input.Reverse();
                    var sendString = string.Empty;
                    foreach (var item in output)
                    {
                        sendString += item;
                        sendString += " ";
                    }

                    // WriteBlock4 opens its own slot 10 session and always returns true, so blocks
                    // 5 and 6 are attempted whatever happened to block 4.
                    if (WriteBlock4(string.Format("FF D6 00 04 10 {0}", sendString.TrimEnd(' '))))
                    {
                        // Only the third and fourth digits of cc are used, after two fixed 30
                        // bytes, e.g. "1234" gives "30 30 33 34". acc must have at least eight
                        // digits. Followed by four 30 bytes, that makes 16, which are then
                        // reversed into block 5.
                        string cc_kart = "30 30 " + (int.Parse(cc.Substring(2, 1)) + 30) + " " + (int.Parse(cc.Substring(3, 1)) + 30);
                        string acc_kart = (int.Parse(acc.Substring(0, 1)) + 30) + " " + (int.Parse(acc.Substring(1, 1)) + 30) +
                                          " " + (int.Parse(acc.Substring(2, 1)) + 30) + " " + (int.Parse(acc.Substring(3, 1)) + 30) + " " +
                                          (int.Parse(acc.Substring(4, 1)) + 30) + " " + (int.Parse(acc.Substring(5, 1)) + 30) + " " +
                                          (int.Parse(acc.Substring(6, 1)) + 30) + " " + (int.Parse(acc.Substring(7, 1)) + 30) + " 30 30 30 30";
                        string block_koma = cc_kart + " " + acc_kart;
                        input = block_koma.Split(' ');
                        output = input.Reverse();
                        sendString = string.Empty;
                        foreach (var item in output)
                        {
                            sendString += item;
                            sendString += " ";
                        }

                        if (WriteBlock5(string.Format("FF D6 00 05 10 {0}", sendString.TrimEnd(' '))))
                        {
                            // cash_block has nine fixed tokens, so firstBetrag, min, secondBetrag
                            // and thirdBetrag must together supply the other seven, as
                            // space-separated hex pairs.
                            string cash_block = "31 31 31 31 00 00 04 80 30 " + firstBetrag + " " + min + " " +
                                                secondBetrag + " " + thirdBetrag;
                            input = cash_block.Split(' ');
                            output = input.Reverse();
                            sendString = string.Empty;
                            foreach (var item in output)
                            {
                                sendString += item;
                                sendString += " ";
                            }

                            if (WriteBlock6(string.Format("FF D6 00 06 10 {0}", sendString.TrimEnd(' '))))
                            { }
                        }
                    }
                }
            }
            // Closes the session on paths where a step was refused before one of the WriteBlock
            // methods disconnected.
            SPCSC.Disconnect();
        }

        /// <summary>
        /// cleanup the mifare card for reuse
        /// </summary>
        /// <param name="datenSpeicher">is the card a data card and shall save all data</param>
        /// <param name="leserNr">the reader identification</param>
        /// <param name="dgvnr">the dgv number to make payments with</param>
        /// <param name="cc">contry code</param>
        /// <param name="acc">acceptance code</param>
        /// <param name="firstBetrag"></param>
        /// <param name="min">the timesum ins minutes</param>
        /// <param name="secondBetrag">the second increment money value</param>
        /// <param name="thirdBetrag">the overall value to pay for the token</param>
        /// <param name="fourthBetrag">the dimension of the token value -> signal type </param>
        /// <param name="isTuerleser">is used to display the door opener in the history display of app</param>
        public void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr, string cc,
            string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag
            , bool isTuerleser, string seconds)
        {
            // Same sequence for blocks 1, 4, 5 and 6 as WriteInitKarte, with a different block 1
            // pattern.
            string block_la = "49 54 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

            var inputLa = block_la.Split(' ');
            var outputLa = inputLa.Reverse();
            var sendStringLa = string.Empty;
            foreach (var item in outputLa)
            {
                sendStringLa += item;
                sendStringLa += " ";
            }
            //Datenkarte
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd cmd = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(cmd);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                cmd = new APDUCmd("FF 86 00 00 05 01 00 01 60 01");
                rspBlock = Transmit(cmd);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    cmd = new APDUCmd(string.Format("FF D6 00 01 10 {0}", sendStringLa.TrimEnd(' ')));
                    rspBlock = Transmit(cmd);


                    //mit Betrag
                    string temp_datum = "61 61 61 04 80 50 " + leserNr + " " + fourthBetrag +
                                        " " + dgvnr + " 31 FF " + seconds.Substring(0, 2) + " " +
                                        seconds.Substring(2, 2) + " " + seconds.Substring(4, 2);

                    // isTuerleser swaps two fixed bytes of block 4; everything else in the block
                    // is the same as in the default layout.
                    if (isTuerleser)
                    {
                        temp_datum = "61 61 61 04 80 54 " + leserNr + " " + fourthBetrag +
                                     " " + dgvnr + " 31 33 " + seconds.Substring(0, 2) + " " +
                                     seconds.Substring(2, 2) + " " + seconds.Substring(4, 2);
                    }
                    var input = temp_datum.Split(' ');
                    var output = input.Reverse();
                    var sendString = string.Empty;
                    foreach (var item in output)
                    {
                        sendString += item;
                        sendString += " ";
                    }

                    if (WriteBlock4(string.Format("FF D6 00 04 10 {0}", sendString.TrimEnd(' '))))
                    {
                        string cc_kart = "30 30 " + (int.Parse(cc.Substring(2, 1)) + 30) + " " + (int.Parse(cc.Substring(3, 1)) + 30);
                        string acc_kart = (int.Parse(acc.Substring(0, 1)) + 30) + " " + (int.Parse(acc.Substring(1, 1)) + 30) +
                                          " " + (int.Parse(acc.Substring(2, 1)) + 30) + " " + (int.Parse(acc.Substring(3, 1)) + 30) + " " +
                                          (int.Parse(acc.Substring(4, 1)) + 30) + " " + (int.Parse(acc.Substring(5, 1)) + 30) + " " +
                                          (int.Parse(acc.Substring(6, 1)) + 30) + " " + (int.Parse(acc.Substring(7, 1)) + 30) + " 30 30 30 30";
                        string block_koma = cc_kart + " " + acc_kart;
                        input = block_koma.Split(' ');
                        output = input.Reverse();
                        sendString = string.Empty;
                        foreach (var item in output)
                        {
                            sendString += item;
                            sendString += " ";
                        }

                        if (WriteBlock5(string.Format("FF D6 00 05 10 {0}", sendString.TrimEnd(' '))))
                        {
                            string cash_block = "31 31 31 31 00 00 04 80 30 " + firstBetrag + " " + min + " " +
                                                secondBetrag + " " + thirdBetrag;
                            input = cash_block.Split(' ');
                            output = input.Reverse();
                            sendString = string.Empty;
                            foreach (var item in output)
                            {
                                sendString += item;
                                sendString += " ";
                            }

                            if (WriteBlock6(string.Format("FF D6 00 06 10 {0}", sendString.TrimEnd(' '))))
                            { }
                        }
                    }
                }
            }
            SPCSC.Disconnect();
        }

        /// <summary>
        /// this method write a new customer card and clears all blocks
        /// </summary>
        /// <param name="block">the beginning of the block sectors</param>
        /// <param name="cc">coutnry code of the card to write</param>
        /// <param name="acceptance">the acceptance code of the card to write</param>
        /// <param name="cardNumber">the id oft he writen card</param>
        public bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber)
        {
            // Formats the whole card. For each 4-block sector 0 to 31 it authenticates the trailer
            // and rewrites it with WriteKey, then either writes the identity blocks 1 to 3 (sector
            // 0) or sets blocks i*4 to i*4+2 to FF. Sectors whose authentication or trailer write
            // fails are skipped. The large sectors follow. block takes no part in the process.
            for (int i = 0; i < 32; i++)
            {
                string block_number = "0000";
                // Same trailer numbering as ReadDatenkarte: sector i has its trailer at i*4+3, as
                // four hex digits.
                block_number = Conversion.Hex((i * 4 + 3)).PadLeft(4, '0');
                // Authenticate opens a new session each time. That matters after sector 0, whose
                // writes through WriteDataCardBlock end with a Disconnect.
                var _tempAuth = Authenticate(block_number);
                if (_tempAuth)
                {
                    // WriteKey writes on the session Authenticate just opened. The new trailer's
                    // first six bytes equal candidate 1 of TestAuthentificationKey, so a later
                    // Authenticate can still match the sector through its second try.
                    if (!WriteKey(block_number))
                        continue;
                    //first block for the datacard
                    if (i == 0)
                    {

                        
                        //this block is special with the write process
                        string tempCC = String.Empty;
                        // cardNumber needs eight digits so that block 2 gets 16 bytes; each
                        // becomes a 0x30 to 0x39 byte.
                        foreach (char item in cardNumber)
                        {
                            tempCC += (int.Parse(item.ToString()) + 30).ToString();
                            tempCC += " ";
                        }
                        tempCC = tempCC.TrimEnd(' ');
                        string tempCoko = String.Empty;
                        foreach (char item in cc)
                        {
                            tempCoko += (int.Parse(item.ToString()) + 30).ToString();
                            tempCoko += " ";
                        }

                        string tempACC = String.Empty;
                        foreach (char item in acceptance)
                        {
                            tempACC += (int.Parse(item.ToString()) + 30).ToString();
                            tempACC += " ";
                        }

                        // cc and acceptance must supply 12 digits together. The reversed block is
                        // written to block 1 in the still-open session.
                        string card_koma = "44 41 26 43 " + tempCoko + tempACC.TrimEnd(' ');
                        string sendString = String.Empty;
                        var charKoma = card_koma.Split(' ');
                        var revCard = charKoma.Reverse();
                        foreach (var item in revCard)
                        {
                            sendString += item;
                            sendString += " ";
                        }

                        //Datenkarte

                        APDUCmd cmd = new APDUCmd(String.Format("FF D6 00 01 10 {0}", sendString.TrimEnd(' ')));
                        // Sent without authenticating block 1 separately; it lies in sector 0,
                        // which Authenticate just covered.
                        APDURsp rspBlock = Transmit(cmd);

                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {


                            // After reversal, bytes 0 to 7 are "31 96 FF 39 31 12 99 20", the same
                            // as WriteBlock2's default head. Bytes 8 to 15 hold cardNumber last
                            // digit first, which ReadBonus reads back in order. Byte 0 is the
                            // category and bytes 4 to 6 the validity that ReadBonus parses.
                            card_koma = tempCC + " 20 99 12 31 39 FF 96 31";
                            sendString = String.Empty;
                            charKoma = card_koma.Split(' ');
                            revCard = charKoma.Reverse();
                            foreach (var item in revCard)
                            {
                                sendString += item;
                                sendString += " ";
                            }

                            // WriteDataCardBlock reconnects with its own key sequence and
                            // disconnects at the end.
                            if (WriteDataCardBlock("02",String.Format("FF D6 00 02 10 {0}", sendString.TrimEnd(' '))))
                            {
                                // Block 3 is sector 0's trailer; this replaces the trailer
                                // WriteKey wrote moments earlier.
                                card_koma = "44 41 FF FF FF FF 69 80 07 FF 30 24 61 30 24 61";
                                sendString = String.Empty;
                                charKoma = card_koma.Split(' ');
                                revCard = charKoma.Reverse();
                                foreach (var item in revCard)
                                {
                                    sendString += item;
                                    sendString += " ";
                                }
                                // The result is ignored; the sector 0 branch never aborts the
                                // format.
                                if (WriteDataCardBlock("03",String.Format("FF D6 00 03 10 {0}", sendString.TrimEnd(' '))))
                                {
                                }
                            }
                        }
                    }
                    //next blocks
                    else
                    {
                        if (i < 32)
                        {
                            string blockHex = String.Empty;
                            for (int j = 0; j < 3; j++)
                            {
                                blockHex = Conversion.Hex((i * 4 + j)).PadLeft(4, '0');
                                // A failed write gets one re-authentication and retry. A second
                                // failure returns false and aborts the format, leaving the earlier
                                // sectors already changed.
                                if (!WriteEmptyBlock(blockHex))
                                {
                                    if (!Authenticate(block_number))
                                    {
                                        Console.WriteLine();
                                        return false;
                                    }
                                    else
                                    {
                                        if (!WriteEmptyBlock(blockHex))
                                            return false;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine();
                                    continue;
                                }
                            }
                        }
                    }
                }
                else
                {
                    continue;
                }
            }

            for (int i = 0; i < 8; i++)
            {
                string block_number = "0000";
                // The large sectors from block 128, numbered as in ReadDatenkarte: the trailer is
                // i*16+143 and the data blocks are 128+i*16 to 142+i*16.
                block_number = Conversion.Hex((i * 16 + 15 + 128)).PadLeft(4, '0');
                bool _tempAuth = Authenticate(block_number);
                if (_tempAuth)
                {
                    // A failed trailer write only asserts in debug builds; the sector's data
                    // blocks are then left untouched.
                    if (!WriteKey(block_number))
                    {
                        Debug.Assert(false, "Key schreiben: " + block_number);
                    }
                    else
                    {
                        string blockHex = String.Empty;

                        for (int j = 0; j < 15; j++)
                        {
                            blockHex = Conversion.Hex((i * 16 + j + 128)).PadLeft(4, '0');
                            // Same single retry rule as the small sectors; a second failure ends
                            // the method with false.
                            if (!WriteEmptyBlock(blockHex))
                            {
                                if (!Authenticate(block_number))
                                {
                                    Console.WriteLine();
                                    return false;
                                }
                                else
                                {
                                    if (!WriteEmptyBlock(blockHex))
                                        return false;
                                }
                            }
                            else
                            {
                                Console.WriteLine();
                            }
                        }
                    }
                }
                else
                {
                    continue;
                }
            }
            // Reached when every attempted block either succeeded or belonged to a skipped sector.
            return true;
        }

        public bool WriteLastEntry()
        {
            return true;
        }

        public void ResetLastEntry()
        {
        }

        #region HasAccess
        public bool HasAccess()
        {
            // Block 6 is read through the key-B path of ReadBlockBytes; an empty string means the
            // read failed.
            string tempSchreibSperre = ReadBlockBytes(6);
            if (tempSchreibSperre == string.Empty)
                return false;
            string tempBlock = ReadBlockBytes(3);
            // (6*3)+9 = 27 is where byte 9 starts in "XX XX ..." text, at three characters per
            // byte.
            string tempBytes = tempSchreibSperre.Substring((6 * 3) + 9, 2);
            // Only "33" grants access. WriteKundenkarte leaves FF in that byte, so a freshly
            // written customer card reports false.
            if (tempBytes == "33")
                return true;
            return false;
        }

        public bool WriteHasAccess(bool hasAccess)
        {
            // A failed read returns false without writing anything.
            string tempSchreibSperre = ReadBlockBytes(6);
            if (tempSchreibSperre == string.Empty)
                return false;
            string tempSchreibSperreNeu = hasAccess ? "33" : "FF";

            // Splices the new byte into the text: characters 0 to 26 (bytes 0 to 8), the two new
            // characters, then everything from character 29 on (a space and bytes 10 to 15).
            string Block6 = tempSchreibSperre.Substring(0, (6 * 3) + 9) + tempSchreibSperreNeu +
                            tempSchreibSperre.Substring((6 * 3) + 11);
            WriteBlock6(string.Format("FF D6 00 06 10 {0}", Block6.TrimEnd(' ')));

            // A fresh HasAccess read is the only check that the write took effect, since
            // WriteBlock6 always returns true.
            return hasAccess == HasAccess();
        }

        #endregion

        #region Börsentest 

        public bool WriteBoerseTestBlock7_Transport()
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            // Loads the FF key into slot 01, replacing whatever key an earlier session left there,
            // and authenticates block 0B, the trailer of sector 2, as key A.
            APDUCmd send = new APDUCmd("FF 82 20 01 06 FF FF FF FF FF FF");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                send = new APDUCmd("FF 86 00 00 05 01 00 0B 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    // A fixed 16-byte trailer is written to block 0B; the method returns true
                    // regardless.
                    string block = "61 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";
                    send = new APDUCmd(string.Format("FF D6 00 0B 10 {0}", block));
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }

            return true;
        }

        public bool WriteBoerseTestBlock6_SC()
        {
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                // Authenticates block 0B but writes block 08. Both are in sector 2, so the one
                // authentication covers the write.
                send = new APDUCmd("FF 86 00 00 05 01 00 0B 60 01");
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    string block = "22 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";
                    send = new APDUCmd(string.Format("FF D6 00 08 10 {0}", block));
                    rspBlock = Transmit(send);
                    SPCSC.Disconnect();
                }
            }

            return true;
        }

        #endregion

        #region Budgetpass

        public void WriteDataBlock(int block, string blockbytes)
        {
            // Conversion.Hex gives unpadded uppercase hex, so 8 gives "8" and goes to WriteBlock8,
            // while 10 gives "A" and becomes "000A". blockbytes must be a complete FF D6 APDU.
            WriteDataCardBlock(Conversion.Hex(block), blockbytes);
        }

        public string ReadBlockN(int block)
        {
            // Authenticates the trailer of sector 2 (block 11, "000B") whatever block is
            // requested, so the read runs under sector 2's authentication.
            string block_number = "0000";
            block_number = Conversion.Hex(11).PadLeft(4, '0');
            string block1 = Conversion.Hex(block).PadLeft(4, '0');
            bool _tempAuth = Authenticate(block_number);
            #region Datenkarte
            string readoutBlock = string.Empty;
            //read the Block
            APDUCmd send = new APDUCmd(string.Format("FF B0 {0} {1} 10", block1.Substring(0, 2), block1.Substring(2, 2)));
            // block1 supplies P1 and P2, e.g. 9 gives "0009" and FF B0 00 09 10. An empty string
            // comes back if the read is refused.
            APDURsp rspBlock = Transmit(send);

            if (rspBlock.APDUArray.Length > 2 && rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                readoutBlock = rspBlock.DataOutStr;
                return readoutBlock;
            }
            #endregion
            return readoutBlock;
        }

        /// <summary>
        /// Writes the data into a custom mifare block
        /// if it is a data block or the key for the block
        /// to write to is currently in memory all good
        /// </summary>
        /// <param name="block">number of the block to write can range from 0-64</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public string WriteBlockN(int block, string data)
        {
            // Wraps data in an FF D6 APDU with the block as two hex digits (10 gives "0A") and
            // always goes through WriteBlock8, which authenticates block 08. Since authentication
            // is per sector, the card accepts the write only within sector 2. The block is then
            // read back through ReadBlockN, and that text is returned.
            bool success = WriteBlock8(string.Format("FF D6 00 {0:X2} 10 {1}", block, data));
            string result = ReadBlockN(block);
            return result;
        }

        #endregion

        #region BonusAboPlus
        /// <summary>
        /// Fixed values without card access: number "00000000", category "39", error true and a
        /// zero amount.
        /// </summary>
        public decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error)
        {
            cardNumber = "00000000";
            kategorie = "39";
            error = true;
            return 0.00M;
        }

        /// <summary>
        /// Reports success without writing anything.
        /// </summary>
        public bool WriteBoerseAboPlus(int newVal)
        {
            return true;
        }

        #endregion
        /// <summary>
        /// ReadBonusData, ReadByte and ReadBytes return fixed values and never touch the card.
        /// </summary>
        public string ReadBonusData(int index)
        {

            return "FFFFFFFF";
        }
        public string ReadByte(int index)
        {

            return "31";
        }
        public string ReadBytes(int index, int count)
        {
            // count 3 gives "FFFFFF". count 0 still gives "F", because PadRight never shortens a
            // string, and a negative count throws.
            return "F".PadRight(count * 2, 'F');
        }
        public void WriteFF(int index)
        {
        }
        public void Write00(int index)
        {
        }
        /// <summary>
        /// Always reports that the test write failed; nothing is sent.
        /// </summary>
        public bool TestWrite(int index, int bytes)
        {
            return false;
        }

        public bool IsNotKundenkarte()
        {
            return false;
        }

        /// <summary>
        /// Always accepts the given country code and acceptance without reading the card.
        /// </summary>
        public bool GetCustomerIdentification(string countryCode, string acceptance)
        {
            return true;
        }
        #region Properties

        /// <summary>
        /// Reader name for the interface. Every session here selects the reader by its fixed name
        /// and doesn't read this property.
        /// </summary>
        public string Leser
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// responsible for the kategorie blacklist
        /// this method writes the ban list of ov-card information to the card
        /// </summary>
        /// <param name="kategorie"> is the kategorie of the BL</param>
        /// <param name="take"> a set of up to 90 blacklist card numbers</param>
        /// <param name="lfd"> the sequence number of the blacklist</param>
        /// <returns></returns>
        public bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd)
        {
            //block 1
            var blacklistInfos = ReadBlockBytes(1);
            // The last five characters are the final "XX XX", so bytes 14 and 15 of block 1 become
            // "4B 4C" and bytes 0 to 13 stay as read. An empty read makes Substring throw.
            blacklistInfos = blacklistInfos.Substring(0, blacklistInfos.Length - 5);
            blacklistInfos += "4B 4C";
            WriteBlock1(blacklistInfos);

            #region Datenkarte
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
            // This slot 01 load only gates the rest. The writes below use slot 10 through
            // WriteBlockKey and WriteBlockWithKeyB on this open connection.
            APDUCmd send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
            Int32 connectStatus = SPCSC.ConnectCard();
            APDURsp rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                string stringToWrite = string.Empty;
                int i = 0;

                // Each item needs at least eight digits. They become eight 0x30 to 0x39 bytes,
                // last digit first, e.g. "12345678" gives "38 37 36 35 34 33 32 31", with ';'
                // between entries. i counts the items.
                foreach (string item in take)
                {
                    i++;
                    stringToWrite +=
                        (int.Parse(item.Substring(7, 1)) + 30) + " " +
                        (int.Parse(item.Substring(6, 1)) + 30) + " " +
                        (int.Parse(item.Substring(5, 1)) + 30) + " " +
                        (int.Parse(item.Substring(4, 1)) + 30) + " " +
                        (int.Parse(item.Substring(3, 1)) + 30) + " " +
                        (int.Parse(item.Substring(2, 1)) + 30) + " " +
                        (int.Parse(item.Substring(1, 1)) + 30) + " " +
                        (int.Parse(item.Substring(0, 1)) + 30) + ";";

                }
                // Padding entries: the first pad entry begins with 23 and the rest are all FF.
                string tempBlank = "FF FF FF FF FF FF FF FF;";
                string tempHalf = "23 FF FF FF FF FF FF FF;";
                int j = 0;
                // Pads to 90 entries. With 2 items, entry 2 is the 23 entry and entries 3 to 89
                // are blank. With 90 or more items nothing is added, and only the first 90 entries
                // are written.
                for (int k = i + 1; k <= 90; k++)
                {
                    if (j == 0)
                        stringToWrite += tempHalf;
                    else
                        stringToWrite += tempBlank;
                    j++;
                }

                stringToWrite = stringToWrite.TrimEnd(';');
                char[] splitkoma = { ';' };
                // Each data block takes two 8-byte entries, three blocks per sector, sectors 1 to
                // 15: 15 × 3 × 2 = 90. For each sector, WriteBlockKey first rewrites the trailer
                // (07, 0B, up to 3F). The trailer's last six bytes, key B, equal the key passed to
                // WriteBlockWithKeyB for that sector's three data blocks, so they authenticate
                // with the key just written.
                string[] takestring = stringToWrite.Split(splitkoma);

                //use key 07 for writing blocks 04-05-06
                WriteBlockKey("07", String.Format("FF D6 00 {0} 10 {1}", "07",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 4
                WriteBlockWithKeyB("04", string.Format("FF D6 00 {0} 10 {1}", "04",
                    takestring[0] + " " + takestring[1]), "2A 63 5A 3C 21 72");
                //block 5
                WriteBlockWithKeyB("05", string.Format("FF D6 00 {0} 10 {1}", "05",
                    takestring[2] + " " + takestring[3]), "2A 63 5A 3C 21 72");
                //block 6
                WriteBlockWithKeyB("06", string.Format("FF D6 00 {0} 10 {1}", "06",
                    takestring[4] + " " + takestring[5]), "2A 63 5A 3C 21 72");

                //use key 0B for writing blocks 08-09-0A
                WriteBlockKey("0B", String.Format("FF D6 00 {0} 10 {1}", "0B",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 8
                WriteBlockWithKeyB("08", string.Format("FF D6 00 {0} 10 {1}", "08",
                    takestring[6] + " " + takestring[7]), "2A 63 5A 3C 21 72");
                //block 9
                WriteBlockWithKeyB("09", string.Format("FF D6 00 {0} 10 {1}", "09",
                    takestring[8] + " " + takestring[9]), "2A 63 5A 3C 21 72");
                //block 10
                WriteBlockWithKeyB("0A", string.Format("FF D6 00 {0} 10 {1}", "0A",
                    takestring[10] + " " + takestring[11]), "2A 63 5A 3C 21 72");

                //authentication 0F
                WriteBlockKey("0F", String.Format("FF D6 00 {0} 10 {1}", "0F",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 12
                WriteBlockWithKeyB("0C", string.Format("FF D6 00 {0} 10 {1}", "0C",
                    takestring[12] + " " + takestring[13]), "2A 63 5A 3C 21 72");
                //block 13
                WriteBlockWithKeyB("0D", string.Format("FF D6 00 {0} 10 {1}", "0D",
                    takestring[14] + " " + takestring[15]), "2A 63 5A 3C 21 72");
                //block 14
                WriteBlockWithKeyB("0E", string.Format("FF D6 00 {0} 10 {1}", "0E",
                    takestring[16] + " " + takestring[17]), "2A 63 5A 3C 21 72");

                //authentication 13
                WriteBlockKey("13", String.Format("FF D6 00 {0} 10 {1}", "13",
                   "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 16
                WriteBlockWithKeyB("10", string.Format("FF D6 00 {0} 10 {1}", "10",
                    takestring[18] + " " + takestring[19]), "2A 63 5A 3C 21 72");
                //block 17
                WriteBlockWithKeyB("11", string.Format("FF D6 00 {0} 10 {1}", "11",
                    takestring[20] + " " + takestring[21]), "2A 63 5A 3C 21 72");
                //block 18
                WriteBlockWithKeyB("12", string.Format("FF D6 00 {0} 10 {1}", "12",
                    takestring[22] + " " + takestring[23]), "2A 63 5A 3C 21 72");

                //authentication 17
                WriteBlockKey("17", String.Format("FF D6 00 {0} 10 {1}", "17",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 20
                WriteBlockWithKeyB("14", string.Format("FF D6 00 {0} 10 {1}", "14",
                    takestring[24] + " " + takestring[25]), "2A 63 5A 3C 21 72");
                //block 21
                WriteBlockWithKeyB("15", string.Format("FF D6 00 {0} 10 {1}", "15",
                    takestring[26] + " " + takestring[27]), "2A 63 5A 3C 21 72");
                //block 22
                WriteBlockWithKeyB("16", string.Format("FF D6 00 {0} 10 {1}", "16",
                    takestring[28] + " " + takestring[29]), "2A 63 5A 3C 21 72");

                //authentication 1B
                WriteBlockKey("1B", String.Format("FF D6 00 {0} 10 {1}", "1B",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 24
                WriteBlockWithKeyB("18", string.Format("FF D6 00 {0} 10 {1}", "18",
                    takestring[30] + " " + takestring[31]), "2A 63 5A 3C 21 72");
                //block 25
                WriteBlockWithKeyB("19", string.Format("FF D6 00 {0} 10 {1}", "19",
                    takestring[32] + " " + takestring[33]), "2A 63 5A 3C 21 72");
                //block 26
                WriteBlockWithKeyB("1A", string.Format("FF D6 00 {0} 10 {1}", "1A",
                    takestring[34] + " " + takestring[35]), "2A 63 5A 3C 21 72");

                //authentication 1F
                WriteBlockKey("1F", String.Format("FF D6 00 {0} 10 {1}", "1F",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 28
                WriteBlockWithKeyB("1C", string.Format("FF D6 00 {0} 10 {1}", "1C",
                    takestring[36] + " " + takestring[37]), "2A 63 5A 3C 21 72");
                //block 29
                WriteBlockWithKeyB("1D", string.Format("FF D6 00 {0} 10 {1}", "1D",
                    takestring[38] + " " + takestring[39]), "2A 63 5A 3C 21 72");
                //block 30
                WriteBlockWithKeyB("1E", string.Format("FF D6 00 {0} 10 {1}", "1E",
                    takestring[40] + " " + takestring[41]), "2A 63 5A 3C 21 72");

                //authentication 23
                WriteBlockKey("23", String.Format("FF D6 00 {0} 10 {1}", "23",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 32
                WriteBlockWithKeyB("20", string.Format("FF D6 00 {0} 10 {1}", "20",
                    takestring[42] + " " + takestring[43]), "2A 63 5A 3C 21 72");
                //block 33
                WriteBlockWithKeyB("21", string.Format("FF D6 00 {0} 10 {1}", "21",
                    takestring[44] + " " + takestring[45]), "2A 63 5A 3C 21 72");
                //block 34
                WriteBlockWithKeyB("22", string.Format("FF D6 00 {0} 10 {1}", "22",
                    takestring[46] + " " + takestring[47]), "2A 63 5A 3C 21 72");

                //authentication 27
                WriteBlockKey("27", String.Format("FF D6 00 {0} 10 {1}", "27",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 36
                WriteBlockWithKeyB("24", string.Format("FF D6 00 {0} 10 {1}", "24",
                    takestring[48] + " " + takestring[49]), "2A 63 5A 3C 21 72");
                //block 37
                WriteBlockWithKeyB("25", string.Format("FF D6 00 {0} 10 {1}", "25",
                    takestring[50] + " " + takestring[51]), "2A 63 5A 3C 21 72");
                //block 38
                WriteBlockWithKeyB("26", string.Format("FF D6 00 {0} 10 {1}", "26",
                    takestring[52] + " " + takestring[53]), "2A 63 5A 3C 21 72");

                //authentication 2B
                WriteBlockKey("2B", String.Format("FF D6 00 {0} 10 {1}", "2B",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 40 
                WriteBlockWithKeyB("28", string.Format("FF D6 00 {0} 10 {1}", "28",
                    takestring[54] + " " + takestring[55]), "2A 63 5A 3C 21 72");
                //block 41
                WriteBlockWithKeyB("29", string.Format("FF D6 00 {0} 10 {1}", "29",
                    takestring[56] + " " + takestring[57]), "2A 63 5A 3C 21 72");
                //block 42
                WriteBlockWithKeyB("2A", string.Format("FF D6 00 {0} 10 {1}", "2A",
                    takestring[58] + " " + takestring[59]), "2A 63 5A 3C 21 72");

                //authentication 2F
                WriteBlockKey("2F", String.Format("FF D6 00 {0} 10 {1}", "2F",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 44
                WriteBlockWithKeyB("2C", string.Format("FF D6 00 {0} 10 {1}", "2C",
                    takestring[60] + " " + takestring[61]), "2A 63 5A 3C 21 72");
                //block 45
                WriteBlockWithKeyB("2D", string.Format("FF D6 00 {0} 10 {1}", "2D",
                    takestring[62] + " " + takestring[63]), "2A 63 5A 3C 21 72");
                //block 46
                WriteBlockWithKeyB("2E", string.Format("FF D6 00 {0} 10 {1}", "2E",
                    takestring[64] + " " + takestring[65]), "2A 63 5A 3C 21 72");

                //authentication 33
                WriteBlockKey("33", String.Format("FF D6 00 {0} 10 {1}", "33",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 48
                WriteBlockWithKeyB("30", string.Format("FF D6 00 {0} 10 {1}", "30",
                    takestring[66] + " " + takestring[67]), "2A 63 5A 3C 21 72");
                //block 49
                WriteBlockWithKeyB("31", string.Format("FF D6 00 {0} 10 {1}", "31",
                    takestring[68] + " " + takestring[69]), "2A 63 5A 3C 21 72");
                //block 50
                WriteBlockWithKeyB("32", string.Format("FF D6 00 {0} 10 {1}", "32",
                    takestring[70] + " " + takestring[71]), "2A 63 5A 3C 21 72");

                //authentication 37
                WriteBlockKey("37", String.Format("FF D6 00 {0} 10 {1}", "37",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 52
                WriteBlockWithKeyB("34", string.Format("FF D6 00 {0} 10 {1}", "34",
                    takestring[72] + " " + takestring[73]), "2A 63 5A 3C 21 72");
                //block 53
                WriteBlockWithKeyB("35", string.Format("FF D6 00 {0} 10 {1}", "35",
                    takestring[74] + " " + takestring[75]), "2A 63 5A 3C 21 72");
                //block 54
                WriteBlockWithKeyB("36", string.Format("FF D6 00 {0} 10 {1}", "36",
                    takestring[76] + " " + takestring[77]), "2A 63 5A 3C 21 72");

                //authentication 3B
                WriteBlockKey("3B", String.Format("FF D6 00 {0} 10 {1}", "3B",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 56
                WriteBlockWithKeyB("38", string.Format("FF D6 00 {0} 10 {1}", "38",
                    takestring[78] + " " + takestring[79]), "2A 63 5A 3C 21 72");
                //block 57
                WriteBlockWithKeyB("39", string.Format("FF D6 00 {0} 10 {1}", "39",
                    takestring[80] + " " + takestring[81]), "2A 63 5A 3C 21 72");
                //block 58
                WriteBlockWithKeyB("3A", string.Format("FF D6 00 {0} 10 {1}", "3A",
                    takestring[82] + " " + takestring[83]), "2A 63 5A 3C 21 72");

                //authentication 3F
                WriteBlockKey("3F", String.Format("FF D6 00 {0} 10 {1}", "3F",
                    "61 24 30 61 24 30 FF 07 80 69 2A 63 5A 3C 21 72"));
                //block 60
                WriteBlockWithKeyB("3C", string.Format("FF D6 00 {0} 10 {1}", "3C",
                    takestring[84] + " " + takestring[85]), "2A 63 5A 3C 21 72");
                //block 61
                WriteBlockWithKeyB("3D", string.Format("FF D6 00 {0} 10 {1}", "3D",
                    takestring[86] + " " + takestring[87]), "2A 63 5A 3C 21 72");
                //block 62
                WriteBlockWithKeyB("3E", string.Format("FF D6 00 {0} 10 {1}", "3E",
                    takestring[88] + " " + takestring[89]), "2A 63 5A 3C 21 72");
            }
            #endregion

            // Returns true regardless; the results of the individual block writes aren't
            // collected.
            return true;
        }

        /// <summary>
        /// this method is used to reset a single card to default settings
        /// normaly not needed -> only use for debugging
        /// </summary>
        public void ResetPosition80()
        {
        }

        /// <summary>
        /// Stellt die Sperrung wieder zurück
        /// </summary>
        /// <param name="cardNumber"> die kartennummer der karte</param>
        /// <returns></returns>
        public bool ResetSperrung(string cardNumber)
        {
            // Rewrites block 2 with WriteBlock2's default head, the same bytes 0 to 7 that
            // WriteDatenkarte writes. Bytes 8 to 15 get cardNumber in its given order, so
            // ReadBonus, which reads from byte 15 down, then reports the digits reversed.
            // cardNumber needs eight digits.
            WriteBlock2(cardNumber);
            return true;
        }

        /// <summary>
        /// Writes any block for any key <see cref="string"/>
        /// </summary>
        /// <param name="block"></param>
        /// <param name="blockbytes"></param>
        /// <param name="keyB"></param>
        /// <returns></returns>
        private bool WriteBlockWithKeyB(string block, string blockbytes, string keyB)
        {
            //try to connect with keyB
            APDUCmd send = new APDUCmd(String.Format("FF 82 20 10 06 {0}", keyB));
            // Used by WriteBlacklist on its open session right after WriteBlockKey. It loads keyB
            // into slot 10 (reconnecting once if refused), authenticates the block, given as two
            // hex digits, as key B, and sends the full APDU. Returns true regardless.
            Int32 connectStatus;
            var rspBlock = Transmit(send);
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            { }
            else
            {
                SPCSC.Disconnect();
                send = new APDUCmd(String.Format("FF 82 20 10 06 {0}", keyB));
                connectStatus = SPCSC.ConnectCard();
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {
                    Debug.WriteLine("{0}: Kontakt zum Leser erfolgreich hergestellt", block);
                }
                else
                {
                    Debug.WriteLine("{0}: kein Kontakt zum Leser ", block);
                }
            }
            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {  //make authentification with keyB
                send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                rspBlock = Transmit(send);
                if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                {//write to the card
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        send = new APDUCmd(blockbytes);
                        rspBlock = Transmit(send);
                        SPCSC.Disconnect();
                    }
                }
                else
                {
                    //retry with keyA
                    SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");
                    // On refusal, the one key WriteBlacklist passes is swapped for the FF key, and
                    // any other key is retried unchanged. ConnectCard is called here without a
                    // Disconnect first.
                    if (keyB == "2A 63 5A 3C 21 72")
                        keyB = "FF FF FF FF FF FF";
                    send = new APDUCmd(String.Format("FF 82 20 10 06 {0}", keyB));
                    connectStatus = SPCSC.ConnectCard();
                    rspBlock = Transmit(send);
                    if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                    {
                        SPCSC.Disconnect();
                        connectStatus = SPCSC.ConnectCard();
                        rspBlock = Transmit(send);
                        send = new APDUCmd(string.Format("FF 86 00 00 05 01 00 {0} 61 10", block));
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                send = new APDUCmd(blockbytes);
                                rspBlock = Transmit(send);
                                SPCSC.Disconnect();
                            }
                        }
                    }
                }
            }
            // The caller can't tell from the result whether the block was written.
            return true;
        }

        internal int TestAuthentificationKey(int keyIndex, string block)
        {
            // Returns keyIndex (0 to 3) when that candidate key, loaded into slot 01,
            // authenticates block as key A. It returns -1 when the load or the authentication is
            // refused, and -2 when ConnectCard doesn't return 0 or the index has no case. block is
            // padded to four hex digits, e.g. "B" gives "000B".
            block = block.PadLeft(4, '0');
            SPCSC.Disconnect();
            SPCSC.SetReader("Cherry Smartcard Terminal TC 13xx-CL 0");

            // Every call starts a fresh session, and on success leaves it open and authenticated
            // for the caller's next raw command.
            int connectStatus = SPCSC.ConnectCard();

            if (connectStatus == 0)
            {
                switch (keyIndex)
                {
                    case 0:
                        APDUCmd send = new APDUCmd("FF 82 20 01 06 FF FF FF FF FF FF");
                        var rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2),
                                block.Substring(2, 2)));
                            rspBlock = Transmit(send);

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {

                                return keyIndex;
                            }
                            return -1;
                        }
                        return -1;

                    case 1:
                        send = new APDUCmd("FF 82 20 01 06 61 24 30 61 24 30");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2),
                                block.Substring(2, 2)));
                            rspBlock = Transmit(send);

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                return 1;
                            }
                            return -1;
                        }
                        return -1;

                    case 2:
                        send = new APDUCmd("FF 82 20 01 06 AA AA AA AA AA AA");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2),
                                block.Substring(2, 2)));
                            rspBlock = Transmit(send);

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {
                                return 2;
                            }
                            return -1;
                        }
                        return -1;

                    case 3:
                        send = new APDUCmd("FF 82 20 01 06 BB BB BB BB BB BB");
                        rspBlock = Transmit(send);
                        if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                        {
                            send = new APDUCmd(string.Format("FF 86 00 00 05 01 {0} {1} 60 01", block.Substring(0, 2),
                                block.Substring(2, 2)));
                            rspBlock = Transmit(send);

                            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
                            {

                                return 3;
                            }
                            return -1;
                        }
                        return -1;

                }

            }
            // Also reached for keyIndex outside 0 to 3, which Authenticate treats the same as a
            // failed connect.
            return -2;
        }

        /// <summary>
        /// write a key to the card memory 
        /// </summary>
        /// <param name="sectorTrailer"></param>
        /// <returns></returns>
        internal bool WriteKey(string sectorTrailer)
        {
            // The payload follows the MIFARE Classic trailer layout: six bytes of key A, four
            // access bytes, six bytes of key B. Key A equals candidate 1 of
            // TestAuthentificationKey and key B is six FF bytes. It is written on the current
            // session, with sectorTrailer's four hex digits as P1 and P2.
            string key = "61 24 30 61 24 30 FF 07 80 69 FF FF FF FF FF FF";

            APDUCmd send = new APDUCmd(String.Format("FF D6 {0} {1} 10 {2}",
                sectorTrailer.Substring(0, 2), sectorTrailer.Substring(2, 2), key));
            APDURsp rspBlock = Transmit(send);

            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                return true;
            }
            return false;
        }



        internal bool Authenticate(string sectorTrailer)
        {
            // Tries candidate 0, then candidate 1. The last attempt's session stays open and slot
            // 01 keeps the last key loaded, which WriteBlock8 and the raw helpers rely on. A -2
            // from the first try still leads to the second, which reconnects.
            int _authReturn = TestAuthentificationKey(0, sectorTrailer);
            if (_authReturn < 0)
            {
                _authReturn = TestAuthentificationKey(1, sectorTrailer);
            }

            return _authReturn >= 0 ? true : false;
        }

        internal bool WriteEmptyBlock(string blockToWrite)
        {
            // Sixteen FF bytes, the value ReadDatenkarte treats as the end of the data. The
            // block's sector must already be authenticated on the open session.
            string blockbytes = "FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF";

            //Datenkarte
            APDUCmd send = new APDUCmd(String.Format("FF D6 {0} {1} 10 {2}", blockToWrite.Substring(0, 2),
                blockToWrite.Substring(2, 2), blockbytes));
            APDURsp rspBlock = Transmit(send);

            if (rspBlock.SW1 == 0x90 && rspBlock.SW2 == 0x00)
            {
                return true;
            }
            return false;


        }

        private string ProcessDataBlock(string result)
        {
            // Passes the block text through unchanged, so ReadDatenkarte's values and elemente
            // hold the same strings.
            return result;
        }
    }
}
