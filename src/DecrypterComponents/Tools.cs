/*
 * Extension helpers that render bytes as hex text in either case and turn Base64 text back into
 * bytes.
 */
using System;
using System.Text;

namespace DecrypterComponents
{
    public static class Tools
    {
        /// <summary>
        /// Two hex digits a byte, with no separators.
        /// </summary>
        public static string ToHexString(this byte[] bytes, bool upperCase)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // X2 gives "0A" and x2 gives "0a"; an empty array gives an empty string.
                hex.Append(b.ToString(upperCase ? "X2" : "x2"));
            }
            return hex.ToString();
        }

        public static byte[] Base64DecodeBytes(this string base64)
        {
            return Convert.FromBase64String(base64);
        }
    }
}
