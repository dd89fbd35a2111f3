/*
 * Declares building a code string from values and per-value lengths, reading values back from a
 * code with lengths, and random integers.
 */
using System;

namespace Soltelin.Common.Services
{
    public interface ICodeService
    {
        public string Generate(long[] values, int[] lengths, int groupLength = 4, int? codedOffset = null);

        public long[] Degenerate(int[] lengths, string code);

        public int Random();

        public int Random(int maxValue);
    }
}
