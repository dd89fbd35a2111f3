/*
 * Adds an access token key setting to the inherited secure-token options.
 */
namespace RadZen.Common.Models.OptionModels
{
  public class BearerTokenOptions : Soltelin.Common.Services.OptionModels.SecureTokenOptions
  {
    public string AccessTokenKey { get; set; }
  }
}
