/*
 * Produces random data from the platform's cryptographic generator: GenerateString maps each
 * random byte onto a 62-character alphanumeric alphabet, and GenerateBytes returns the raw bytes.
 * Each call creates and disposes its own generator.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Soltelin.Common
{
    public static class Randomness
    {
        public static String GenerateString(int n)
        {
            var sb = new StringBuilder();

            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[n];
                rng.GetBytes(bytes);

                foreach(var i in bytes)
                {
                    // Each byte, from 0 to 255, is reduced modulo 62, so byte 200 gives index 14,
                    // the letter O.
                    int index = i % StringComponents.Length;

                    sb.Append(StringComponents[index]);
                }
            }

            return sb.ToString();
        }

        public static byte[] GenerateBytes(int n)
        {
           using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[n];
                rng.GetBytes(bytes);

                return bytes;
            } 
        }

        static readonly String StringComponents = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    }
}
