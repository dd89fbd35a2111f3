/*
 * Options for generating a barcode, with defaults for text, foreground, background and format.
 */
namespace Soltelin.DocumentServices.Models
{
    public class GenerateBarcodeOptions
    {
        public string Text { get; set; } = "QRCode";
        public string Foreground { get; set; } = "000000";
        public string Background { get; set; } = "FFFFFF";
        public string Format { get; set; } = "QR_CODE";
    }
}
