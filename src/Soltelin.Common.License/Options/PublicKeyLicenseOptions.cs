/*
 * Options holder with one settable string-to-string dictionary, PublicKeys, and no logic of its
 * own.
 */
using System.Collections.Generic;

namespace Soltelin.Common.License.Options
{
    public class PublicKeyLicenseOptions
    {
        public IDictionary<string, string> PublicKeys { get; set; }
    }
}
