/*
 * Obsolete exception that only carries a message; LicenseValidationException replaces it.
 */
using System;

namespace Soltelin.Common.License
{
    [Obsolete("Use LicenseValidationException instead.")]
    public class LicenseException : Exception
    {
        public LicenseException(string msg) : base(msg)
        {
        }
    }
}
