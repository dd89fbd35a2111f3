using System.Collections.Generic;
using System.Linq;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for detailing Recovery codes.
    /// </summary>
    public class ShowRecoveryCodesModel
    {
        /// <summary>
        /// Defaults to an empty sequence, so the list never starts out null.
        /// </summary>
        public IEnumerable<string> RecoveryCodes { get; set; } = Enumerable.Empty<string>();
    }
}
