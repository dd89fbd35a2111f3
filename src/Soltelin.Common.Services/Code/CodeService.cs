using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Soltelin.Common.Services.Code
{
    public class CodeService : ICodeService
    {
        private Random randomGenerator;
        private string[] tokens = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        private int[] offsets = new int[] { 3, 42, 35, 19, 27, 102, 42, 63, 192, 173, 12, 131, 641, 99, 19, 511, 903, 342, 29, 9 };

        public CodeService()
        {
            randomGenerator = new Random(DateTime.UtcNow.GetHashCode());
        }

        private string Encode(int len, long n)
        {
            StringBuilder sb = new StringBuilder();
            long en = n, b = tokens.Length;
            for (int i = len - 1; i >= 0; i--)
            {
                // Digits are written most significant first in base 34 (the token count),
                // left-padded with "0" to exactly len characters. For example, Encode(2, 35) gives
                // "11" and Encode(3, 35) gives "011".
                long p = (long)Math.Pow(b, i);
                // At the last digit the remainder must be a single symbol, so reaching here with
                // en still 34 or more means the value needs more than len digits.
                if (p <= 1 && en >= b) { throw new Exception(string.Format("Encoding length too large. len={0}; n={1}; en={2}.", len, n, en)); }
                long a = en / p;
                en -= (a * p);

                try
                {
                    // A leading digit of 34 or more means the value does not fit in len digits,
                    // which lands here as an out-of-range index.
                    sb.Append(tokens[a]);
                }
                catch (IndexOutOfRangeException)
                {
                    throw new Exception(string.Format("Index out of range. len={0}; n={1}; i={2}; b={3}; en={4}; a={5}; p={6}.", len, n, i, b, en, a, p));
                }
            }

            if (en > 0) { throw new Exception("Number could not be entirely encoded."); }

            return sb.ToString();
        }

        private long Decode(string s)
        {
            long retVal = 0, b = tokens.Length;
            List<string> leg = new List<string>(tokens.ToArray());
            var l = s.Length - 1;
            for (int i = 0; i <= l; i++)
            {
                // The first character carries the highest power, mirroring Encode, so leading "0"
                // padding does not change the value.
                var p = (long)Math.Pow(b, l - i);
                var v = leg.IndexOf(s.Substring(i, 1));
                retVal += v * p;
            }

            return retVal;
        }

        /// <summary>
        /// Each character is shifted by the offset digit plus a fixed per-position amount, wrapped
        /// into 0 to 33. For example, "1" at position 5 with offset "5" gives 1+5+102=108, and
        /// 108-3*34=6, so the result is "6".
        /// </summary>
        private string OffsetUp(string code, string by)
        {
            StringBuilder output = new StringBuilder();
            var baseLength = tokens.Length;
            // Positions index offsets, so a single segment is limited to 20 characters. Each value
            // starts again at offsets[0].
            if (offsets.Length < code.Length)
            {
                throw new Exception("Insufficient offsets provided for code length");
            }
            long offBy = Decode(by);
            for (int i = 0; i < code.Length; i++)
            {
                string c = code.Substring(i, 1);
                long t = Decode(c);
                t = t + offBy + offsets[i];
                while (t > (baseLength - 1)) { t -= baseLength; }
                output.Append(Encode(1, t));
            }

            return output.ToString();
        }

        /// <summary>
        /// This exactly undoes OffsetUp. For example, "6" at position 5 with offset "5" gives
        /// 6-5-102=-101, and -101+3*34=1.
        /// </summary>
        private string OffsetDown(string code, string by)
        {
            StringBuilder output = new StringBuilder();
            if (offsets.Length < code.Length)
            {
                throw new Exception("Insufficient offsets provided for code length");
            }
            var baseLength = tokens.Length;
            long offBy = Decode(by);
            for (int i = 0; i < code.Length; i++)
            {
                string c = code.Substring(i, 1);
                long t = Decode(c);
                t = t - offBy - offsets[i];
                while (t < 0)
                {
                    t += baseLength;
                }
                output.Append(Encode(1, t));
            }

            return output.ToString();
        }

        #region Public Methods

        /// <summary>
        /// Generates a sharable code with the provided number values. The encoding method is designed to allow these codes to be generated without a database
        /// call - not for the purpose of creating secrity codes, only sharability codes that can be generated quickly.
        /// </summary>
        /// <param name="values">List of values to encode into the code.</param>
        /// <param name="lengths">
        /// List of lengths to encode the values into. Counts do not have to match the number of provided values, but the lengths of each value must be sufficient
        /// to encode that value.
        /// </param>
        /// <param name="groupLength">
        /// The length of character groups for human readability. These are seperated by hyphens ("-") and can be optionally removed by the client during the code
        /// parse.
        /// </param>
        /// <param name="codedOffset">
        /// The offset value that is added to every character of the code and stored as its last character. This would typically be a random value, but to
        /// allow consistency a deterministic value may also be chosen by the caller.
        /// </param>
        /// <returns>A sharable code.</returns>
        public string Generate(long[] values, int[] lengths, int groupLength = 4, int? codedOffset = null)
        {
            if (values.Length != lengths.Length)
            {
                throw new ArgumentException("Value and Length lists must be the same length.");
            }

            // Next excludes its upper bound, so a random offset is between 0 and 18. A supplied
            // codedOffset must be between 0 and 33, or Encode(1, ...) throws.
            int tother = codedOffset ?? randomGenerator.Next(0, offsets.Length - 1);
            string b = Encode(1, tother);

            StringBuilder retVal = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                var v = values[i];
                var l = lengths[i];
                var se = Encode(l, v);
                var offset = OffsetUp(se, b);
                retVal.Append(offset);
            }
            // The offset character is appended unshifted as the last character, which is where
            // Degenerate reads it back.
            retVal.Append(b);
            return string.Join("-", SplitIntoGroups(retVal.ToString(), groupLength));
        }

        /// <summary>
        /// Degenerates a code into numeric values. The degeneration must be provided the order and length of the values originally encoding into the code,
        /// this way there are no ambiguities when degenerating a code. The information is not recorded in the code itself, so the caller must be responsible
        /// for managing and keeping the lengths and order of the degeneration, therefore different values can be mapped back out depending on the
        /// interpretation.
        /// </summary>
        /// <param name="lengths">The order and length of the values the caller expects to be encoded into the code.</param>
        /// <param name="code">The code to degenerate into the encoded values.</param>
        /// <returns>The encoded values.</returns>
        public long[] Degenerate(int[] lengths, string code)
        {
            List<long> retVal = new List<long>();
            // Hyphens and lowercase are accepted here, so group separators and letter case do not
            // matter to the caller.
            code = code.Replace("-", "").ToUpper();
            var pointer = 0;
            // The offset character is expected directly after the summed value lengths. Lengths
            // that disagree with the generated code read the wrong character.
            var o = code.Substring(lengths.Sum(), 1);
            code = code.Substring(0, code.Length - 1);

            for (int i = 0; i < lengths.Length; i++)
            {
                int l = lengths[i];
                var cc = OffsetDown(code.Substring(pointer, l), o);
                var de = Decode(cc);
                retVal.Add(de);
                pointer += l;
            }
            return retVal.ToArray();
        }

        private string[] SplitIntoGroups(string code, int groupLength)
        {
            List<string> retVal = new List<string>();
            // The last group holds whatever remains. For example, 9 characters with groupLength 4
            // give "ABCD-EFGH-J".
            for (var i = 0; i < code.Length; i += groupLength)
            {
                var l = Math.Min(code.Length - i, groupLength);
                retVal.Add(code.Substring(i, l));
            }
            return retVal.ToArray();
        }

        public int Random()
        {
            return this.randomGenerator.Next();
        }

        public int Random(int maxValue)
        {
            return this.randomGenerator.Next(maxValue);
        }

        #endregion
    }
}
