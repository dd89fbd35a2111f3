// Stands in for the PInvoke.Kernel32 package (not served): ACCESS_MASK and the last error of the advapi32 calls.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public enum Win32ErrorCode
    {
        ERROR_SERVICE_DOES_NOT_EXIST = 1060,
    }

    public static partial class Kernel32
    {
        /// <summary>The error code the last SetLastError P/Invoke call left on this thread.</summary>
        public static Win32ErrorCode GetLastError() => (Win32ErrorCode)Marshal.GetLastPInvokeError();

        [StructLayout(LayoutKind.Sequential)]
        public struct ACCESS_MASK
        {
            public uint Value;

            public ACCESS_MASK(uint value) => Value = value;

            public static implicit operator ACCESS_MASK(uint value) => new ACCESS_MASK(value);

            public static implicit operator ACCESS_MASK(GenericRight value) => new ACCESS_MASK((uint)value);

            public static implicit operator ACCESS_MASK(StandardRight value) => new ACCESS_MASK((uint)value);

            public enum GenericRight : uint
            {
                GENERIC_EXECUTE = 0x20000000,
                GENERIC_WRITE = 0x40000000,
            }

            public enum StandardRight : uint
            {
                DELETE = 0x00010000,
            }
        }
    }
}
