/*
 * Converts byte arrays to lowercase hexadecimal text and back, two characters per byte, using a
 * pair of static lookup tables that the first conversion call fills.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Soltelin.Common
{
    public class Base16
    {
        static IDictionary<byte, string> btos = new Dictionary<byte, string>();
        static IDictionary<string, byte> stob = new Dictionary<string, byte>();

        static void GenerateLookup()
        {
            // The counter is a short because a byte counter can never exceed 255, so the loop
            // would never end.
            for (short i = 0; i <= 255; i++)
            {
                btos[(byte)i] = i.ToString("X2").ToLower();
                stob[i.ToString("X2").ToLower()] = (byte)i;
            }
        }

        public static string BytesToBase16(byte[] bytes)
        {
            if (btos.Count == 0)
            {
                GenerateLookup();
            }

            StringBuilder b = new StringBuilder();
            foreach (byte octet in bytes)
            {
                b.Append(btos[octet]);
            }
            return b.ToString();
        }

        public static byte[] Base16ToBytes(string base16)
        {
            if (stob.Count == 0)
            {
                GenerateLookup();
            }

            base16 = base16.ToLower();
            List<byte> l = new List<byte>();

            // Reads two characters per byte, so the input must have even length and hold only hex
            // digits; for example "0aFF" is lowered to "0aff" and becomes bytes 10 and 255.
            for (int i = 0; i < base16.Length; i += 2)
            {
                l.Add(stob[base16.Substring(i, 2)]);
            }
            return l.ToArray();
        }
    }
}
