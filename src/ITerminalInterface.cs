using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;

namespace SmartTerminal
{
    /// <summary>
    /// Implementers raise Initialize and Unload around the service's lifetime. InitializeService
    /// reports success as a bool.
    /// </summary>
    public interface IService
    {
        bool InitializeService();
        event EventHandler Initialize;

        event EventHandler Unload;
    }
    /// <summary>
    /// Common contract for the terminal implementations. All out parameters must be assigned by
    /// every implementation on every return path, including error paths.
    /// </summary>
    public interface ITerminalObject
    {
        ObservableCollection<string> Elemente();

        /// <summary>Read เลขบัตร เงิน เครดิต เงื่อนไข ค่าใช้จ่าย วันที่</summary>
        List<string> ReadDatenkarte();

        void ResetPosition80();

        /// <summary>Read from card Bonus and Abo plus money </summary>
        /// <param name="cardNumber">Out put value. Card number</param>
        /// <param name="kategorie">Out put value. Card kategory</param>
        /// <returns>Return money value + tip value</returns>
        decimal ReadBonusAboPlus(out string cardNumber, out string kategorie, out bool error);

        /// <summary>Read from card Bonus and money </summary>
        /// <param name="cardNumber">Out put value. Card number</param>
        /// <param name="kategorie">Out put value. Card kategory</param>
        /// <returns>Return money value + tip value</returns>
        decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string gueltigkeit);

        /// <summary>
        /// This overload adds falseNumber as an extra output, and callers pick the overload by the
        /// outputs they need.
        /// </summary>
        decimal ReadBonus(out string cardNumber, out string kategorie, out bool error, out string falseNumber, out string gueltigkeit);

        /// <summary>
        /// Returns true when the purse write succeeded.
        /// </summary>
        bool WriteBoerse(int boerse, int boerseValue);
        void SetDGV(int dgv);

        bool IsKundenkarte();

        string ReadBlock(int block);

        string ReadBlockBytes(int block);

        bool WriteBlock(int block, int kategorie, DateTime gueltigkeit);

        void WriteKundenkarte(string cc, string acceptance);

        void WriteDatumKarte(DateTime date, string zeit);

        void WriteInitKarte(bool datenSpeicher, string leserNr, string dgvnr,
            string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag,
            bool isTuerleser, string seconds);

        /// <summary>
        /// The signature is identical to WriteInitKarte, so only the method name chooses between
        /// them.
        /// </summary>
        void WriteInitKarteTuerleser(bool datenSpeicher, string leserNr, string dgvnr,
            string cc, string acc, string firstBetrag, string min, string secondBetrag, string thirdBetrag, string fourthBetrag,
            bool isTuerleser, string seconds);

        /// <summary>
        /// The bool result reports whether the block write succeeded.
        /// </summary>
        bool WriteDatenkarte(int block, string cc, string acceptance, string cardNumber);

        bool WriteBoerseAboPlus(int newVal);

        string ReadBonusData(int index);

        /// <summary>
        /// Schreibt in den Index 00 oder FF
        /// </summary>
        /// <param name="index"></param>
        void Write00(int index);

        string ReadByte(int index);

        /// <summary>
        /// Counterpart of Write00 for writing FF at the index.
        /// </summary>
        void WriteFF(int index);

        string ReadBytes(int index, int count);

        /// <summary>
        /// The bool result reports whether the test write at index succeeded.
        /// </summary>
        bool TestWrite(int index, int bytes);

        string Leser { get; set; }//für Bezal || Tuer

        bool IsNotKundenkarte();

        bool GetCustomerIdentification(string countryCode, string acceptance);

        /// <summary>
        /// take supplies the entries to write, and lfd is passed through as given.
        /// </summary>
        bool WriteBlacklist(int kategorie, IEnumerable<string> take, int lfd);

        bool ResetSperrung(string cardNumber);

        bool WriteLastEntry();

        void ResetLastEntry();

        bool HasAccess();

        bool WriteHasAccess(bool HasAccess);

        void WriteDataBlock(int block, string blockbytes);

        string ReadBlockN(int block);

        /// <summary>
        /// This method returns a string rather than a bool, unlike the other block writes.
        /// </summary>
        string WriteBlockN(int block, string data);
    }
}
