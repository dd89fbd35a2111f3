/*
 * Reuses the inherited secure-token options unchanged as a distinct options type.
 */
namespace RadZen.Common.Models.OptionModels
{
  public class DownloadTokenOptions : Soltelin.Common.Services.OptionModels.SecureTokenOptions
  {
  }
}
