/*
 * Holds the format and text of a barcode read from a scan.
 */
namespace Soltelin.DocumentServices.Models
{
    public class BarcodeScanResult
    {
        public string CodeFormat { get; set; }
        public string Text { get; set; }
    }
}
