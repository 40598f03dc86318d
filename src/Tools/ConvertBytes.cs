using System.Text;

namespace Terminal.Tools
{
    /// <summary>
    /// Turns bytes read from a card into text.
    /// </summary>
    public class ConvertBytes
    {
        /// <summary>Two upper-case hex characters a byte, no separators.</summary>
        public string ConvertToHEX(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            foreach (byte b in data)
                text.Append(b.ToString("X2"));
            return text.ToString();
        }

        /// <summary>One character a byte.</summary>
        public string ConvertToASC(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            foreach (byte b in data)
                text.Append((char)b);
            return text.ToString();
        }

        /// <summary>Three decimal digits a byte, no separators.</summary>
        public string ConvertToDEC(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            foreach (byte b in data)
                text.Append(b.ToString("D3"));
            return text.ToString();
        }
    }
}
