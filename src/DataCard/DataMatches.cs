using System.Text.RegularExpressions;

namespace ICardServerCode.DataCard
{
    /// <summary>
    /// The 48-byte header of a data card dump in hex: "data" (64617461) at byte 0, the used length
    /// at bytes 6-7, cc at 27 and acceptance at 31.
    /// </summary>
    public class DataHeader : Regex
    {
        internal const string Pattern = "^64617461[0-9A-F]{88}";

        public DataHeader() : base(Pattern)
        {
        }
    }

    /// <summary>
    /// The header, then each 16-byte record from byte 48 on. A record starts on a 16-byte boundary
    /// of the dump, and an all-FF entry (unused space) is no record.
    /// </summary>
    public class DataMatches : Regex
    {
        public DataMatches() : base(DataHeader.Pattern + "|(?!(?:FF){16})(?<=^(?:[0-9A-F]{32}){3,})[0-9A-F]{32}")
        {
        }
    }
}
