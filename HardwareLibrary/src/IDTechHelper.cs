/*
 * Static byte and text helpers for hex-encoded serial data. They parse two-character hex pairs
 * into bytes, test single bits, convert between hex strings and character text, and compute
 * one-byte XOR and additive check values. HexToBytes builds on getByte, and the other methods
 * stand alone.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace HardwareLibrary
{
    internal static class IDTechHelper
    {
        /// <summary>
        /// Reads the two characters at position as one hex byte, so "1F" gives 31. Fewer than two
        /// characters left throws ArgumentOutOfRangeException.
        /// </summary>
        internal static byte getByte(string swipe, int position)
        {                                
            var t = swipe.Substring(position, 2);             
            var b = byte.Parse(t, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            b = Convert.ToByte(t, 16);
            return b;
        }                                                               
        /// <summary>
        /// BitArray numbers bits from the least significant, so for b = 0x05 positions 0 and 2 are
        /// on and position 1 is off. Positions outside 0 to 7 throw.
        /// </summary>
        internal static bool isOn(byte b, int position)
        {
            byte[] bytes = new byte[1];
            bytes[0] = b;
            BitArray bits = new BitArray(bytes);
            return bits[position];              
        }
        internal static int getFromHex(string hex)
        {
            return int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }
        /// <summary>
        /// XORs character codes from index 1 onward, so the first character is left out; only the
        /// low byte of each code is kept.
        /// </summary>
        internal static byte lrc(string s)
        {
            byte chk = 0;
            for (int i = 1; i < s.Length; i++)
            {
                var ch = s[i];
                chk = (byte)(chk ^ ch);
            }
            return chk;
        }
        public static byte calculateLRC(byte[] bytes)
        {
            byte LRC = 0x00;
            for (var i = 0; i < bytes.Length; i++)
            {
                LRC = (byte)(LRC ^ bytes[i]);
            }
            return LRC;
        }
        /// <summary>
        /// Sum modulo 256: {0xF0, 0x20} gives 0x10, and an empty array gives 0.
        /// </summary>
        public static byte calculateCheckSum(byte[] bytes)
        {
            byte CS = 0x00;
            for (var i = 0; i < bytes.Length; i++)
            {
                CS = (byte)(CS + bytes[i]);
            }
            return CS;
        }
        public static byte calculateCheckSum(string ascii)
        {
            byte CS = 0x00;
            foreach (var c in ascii)
            {
                CS = (byte)(CS + c);
            }
            return CS;
        }
        /// <summary>
        /// Odd-length input drops its last character, so "0A1B2" gives {0x0A, 0x1B}.
        /// </summary>
        internal static byte[] HexToBytes(string hex)
        {
            var length = hex.Length / 2;
            var bytes = new byte[length];
            var j = 0;
            for (var i = 0; i < length; i++)
            {
                bytes[i] = getByte(hex, j);
                j += 2;
            }
            return bytes;
        }

        internal static string hexstring2Ascii(string hexstring)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i <= hexstring.Length - 2; i += 2)
            {
                sb.Append(Convert.ToString(Convert.ToChar(int.Parse(hexstring.Substring(i, 2), System.Globalization.NumberStyles.HexNumber))));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Each character code is turned into decimal text and parsed back by Convert.ToByte, so
        /// codes above 255 throw OverflowException. Output is lower-case hex, so "AB" gives "4142".
        /// </summary>
        internal static string asciiToHex(string asciistring)
        {
            var value = string.Empty;
            foreach (var c in asciistring)
            {
                var ic = (int)c;
                value += string.Format("{0:x2}", Convert.ToByte(ic.ToString()));                 
            }
            return value;
        }

    }
}
