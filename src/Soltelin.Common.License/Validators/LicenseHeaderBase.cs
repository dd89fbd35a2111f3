/*
 * Carries the license header version number that V2 reads before verifying.
 */
namespace Soltelin.Common.License.Validators
{
    public class LicenseHeaderBase
    {
        public int V { get; set; }
    }
}
