/*
 * Extends the inherited secure-token options with one extra string setting, FilePathClaimID.
 */
namespace RadZen.Common.Models.OptionModels
{
  public class LogFileTokenOptions : Soltelin.Common.Services.OptionModels.SecureTokenOptions
  {
    public string FilePathClaimID { get; set; }
  }
}
