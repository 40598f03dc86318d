using ApiLibrary;
using System;
using Terminal.Tools;
using System.Windows;

namespace SmartTerminal.Terminals
{
    #region Datensatz
    /// <summary>
    /// A value type, so assigning or passing it copies every field. Unset strings are null and
    /// unset DateTime fields are DateTime.MinValue.
    /// </summary>
    public struct DataCard_DataSet
    {
        /// <summary>1. Byte. (Conversion unknow)=(low)  and (U=unknow)=(higt)</summary>
        public string No;
        /// <summary>2. Byte (Conversion permission)=(low)  and (P=peymant and B= Refresh) =(higt)</summary>
        public string Marker;

        /// <summary>3. Byte. (Empfänger)</summary>
        public int Reader;
        /// <summary>4. Byte (System Card)</summary>
        public int CardNo;
        /// <summary>Gültigkeit Datum</summary>
        public DateTime Date;
        /// <summary>8. und 9. Wert  (hh:ss)</summary>
        public DateTime Time;
        public int RestMoney;
        public int Price;
        public string Typ;
    }

    #endregion
}
