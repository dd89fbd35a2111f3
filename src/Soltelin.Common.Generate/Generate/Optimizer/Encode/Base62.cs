/*
 * Converts bytes to a string of letters and digits and back, packing each three input bytes into
 * four 6-bit values. Values 0 to 60 map straight to a character in CODES; 61 to 63 are written as
 * the flag character followed by a letter, which Decode turns back into a value through
 * encodingMap. Encode builds its result in the shared static output buffer, clearing it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Soltelin.Generate.Optimizer.Encode
{
	/// <Summary>
	// Implements a URL base62 encoding.
	/// </Summary>
	public static class Base62
	{
		private static string CODES = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
		/// <summary>
		/// This is also the character at index 61 of CODES, so the value 61 is never written
		/// directly and a flag always starts a two-character escape.
		/// </summary>
		private static char encodingFlag = '9';

		private static StringBuilder output = new StringBuilder();

		static Dictionary<char, int> encodingMap = new Dictionary<char, int>() { {'A', 61}, {'B', 62}, {'C', 63} };
		
		/// <summary>
		/// Example: the value 63 is written as the flag plus CODES[2], giving "9C".
		/// </summary>
		private static void Append(int b) {
			if (b < 61) {
				output.Append(CODES[b]);
			}
			else {
				output.Append(encodingFlag);
				output.Append(CODES[b - 61]);
			}
		}

		public static string Encode(byte[] input) {
			output.Clear();
			{
				var numIterations = input.Length;
				var iteration = 0;
				while (iteration < numIterations) {
					int b = (input[iteration] & 0xfc) >> 2;
					Append(b);
					b = (input[iteration] & 0x03) << 4;
					// A short final group gives fewer characters and no padding: one byte yields
					// two characters, two bytes yield three.
					if (iteration + 1 < numIterations) {
						b |= (input[iteration+1] & 0xf0) >> 4;
						Append(b);
						b = (input[iteration + 1] & 0x0f) << 2;
						if (iteration + 2 < numIterations) {
							b |= (input[iteration + 2] & 0xc0) >> 6;
							Append(b);
							b = input[iteration + 2] & 0x3f;
							Append(b);
						}
						else {
							Append(b);
						}
					}
					else {
						Append(b);
					}
					iteration += 3;
				}
			}
			return output.ToString();
		}

		public static byte[] Decode(string inString) {
			return Decode(inString.ToArray());
		}
	
		public static byte[] Decode(char[] inChars) {
			var bytes = new List<byte>();
			int[] codes = new int[4];
			int length = inChars.Length;
			int ii = 0;
			int jj = 0;
			char current = '\0';
			char escaped = '\0';
			byte b = 0;
	 
			while (ii < length) {
				current = inChars[ii];
				if (current != encodingFlag) {
					codes[jj++] = CODES.IndexOf(current);
					ii++;
				} else {
					ii++;
					if (ii < length) {
						escaped = inChars[ii];
						if (escaped != encodingFlag) {
							codes[jj++] = encodingMap[escaped];
							ii++;
						}
					}
				}
				if (jj == 4) {
					b = (byte) ((codes[0] << 2) | (codes[1] >> 4));
					bytes.Add(b);
					b = (byte) ((codes[1] << 4) | (codes[2] >> 2));
					bytes.Add(b);
					b = (byte) ((codes[2] << 6) | codes[3]);
					bytes.Add(b);
					jj = 0;
				}
			}
			// Leftover codes rebuild only whole bytes: two codes give one byte, three give two.
			// Example: "9Cw" decodes to the codes 63 and 48, giving (63<<2)|(48>>4) = 255.
			if (jj != 0) {
				if (jj == 1) {
					b = (byte) (codes[0] << 2);
					bytes.Add(b);
				}
				else if (jj == 2) {
					b = (byte) ((codes[0] << 2) | (codes[1] >> 4));
					bytes.Add(b);
				}
				else if (jj == 3) {
					b = (byte) ((codes[0] << 2) | (codes[1] >> 4));
					bytes.Add(b);
					b = (byte) ((codes[1] << 4) | (codes[2] >> 2));
					bytes.Add(b);
				}
			}
			return bytes.ToArray();
		}
	}
}
