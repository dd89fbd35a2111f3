/*
 * Wraps a byte array as an identifier that can be random, built from given bytes, or parsed from
 * and rendered to text through Base16. Equality and hashing compare the byte contents rather than
 * the array reference.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Soltelin.Common
{
    public class StorageId
    {
        byte[] bytes;

        /// <summary>
        /// The default identifier is 8 random bytes, which is enough for GetUInt64Value and for
        /// segments 0 to 3.
        /// </summary>
        public StorageId()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                bytes = new byte[8];
                rng.GetBytes(bytes);
            }
        }

        public StorageId(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public StorageId(string base16)
        {
            this.bytes = Base16.Base16ToBytes(base16);
        }

        public ulong GetUInt64Value()
        {
            // Reads the first 8 bytes in the machine's byte order; BitConverter throws if fewer
            // than 8 bytes are held.
            return BitConverter.ToUInt64(this.bytes, 0);
        }

        public String Value
        {
            set {
                this.bytes = Base16.Base16ToBytes(value);
            }
            get {
                return Base16.BytesToBase16(this.bytes);
            }
        }

        public String EncodeSegment(int segment)
        {
            var slice = new byte[2];
            // Segment n covers bytes 2n and 2n+1, so segment 1 encodes bytes 2 and 3;
            // ConstrainedCopy throws when that range runs past the array.
            Array.ConstrainedCopy(this.bytes, segment * 2, slice, 0, 2);
            return Base16.BytesToBase16(slice);
        }

        public override String ToString()
        {
            return this.Value;
        }

        public static StorageId FromString(String storageIdString)
        {
            return new StorageId(storageIdString);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (var b in this.bytes)
                hash = hash * 31 + b;
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is StorageId))
                return false;

            var other = ((StorageId)obj).bytes;
            return object.Equals(other, this.bytes) || (other != null && this.bytes != null && other.SequenceEqual(this.bytes));
        }
    }
}
