using System;
using System.Text;

namespace HEXReader
{
    /// <summary>
    /// Converts between bytes and their text form as two hex digits each.
    /// </summary>
    public class HexEncoding
    {
        /// <summary>
        /// Turns hex digits into bytes, two digits a byte. Characters that are not hex digits are
        /// skipped and counted in discarded, as is a last digit without its pair.
        /// </summary>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            StringBuilder digits = new StringBuilder();
            discarded = 0;
            foreach (char c in hexString)
            {
                if (Uri.IsHexDigit(c))
                {
                    digits.Append(c);
                }
                else
                {
                    discarded++;
                }
            }
            if (digits.Length % 2 != 0)
            {
                discarded++;
                digits.Length--;
            }
            return Convert.FromHexString(digits.ToString());
        }

        public static string ToString(byte[] bytes)
        {
            return ToString(bytes, false);
        }

        /// <summary>
        /// Two upper-case hex digits a byte, with a space between bytes when spaced is true.
        /// </summary>
        public static string ToString(byte[] bytes, bool spaced)
        {
            return spaced ? BitConverter.ToString(bytes).Replace('-', ' ') : Convert.ToHexString(bytes);
        }
    }
}
