/*
 * A distinct options type that inherits every secure-token setting unchanged.
 */
namespace RadZen.Common.Models.OptionModels
{
  public class ImageTokenOptions : Soltelin.Common.Services.OptionModels.SecureTokenOptions
  {
  }
}
