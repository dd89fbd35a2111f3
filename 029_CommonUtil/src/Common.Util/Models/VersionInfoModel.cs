/*
 * Stores four version numbers and formats them as one dotted string.
 */
using System;

namespace RadZen.Common.Models
{
  public class VersionInfoModel
  {
    public int Major { get; set; }
    public int Minor { get; set; }
    public int Build { get; set; }
    public int Revision { get; set; }

    public string Version
    {
      get { return string.Format("{0}.{1}.{2}.{3}", this.Major, this.Minor, this.Build, this.Revision); }
    }

    public VersionInfoModel() { }
  }
}
