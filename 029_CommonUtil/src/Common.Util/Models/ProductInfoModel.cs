namespace RadZen.Common.Models
{
  public class ProductInfoModel
  {
    public string ProductName { get; set; }
    public string ProductCopyright { get; set; }
    public VersionInfoModel ProductVersion { get; set; }

    public ProductInfoModel() { }
  }
}
