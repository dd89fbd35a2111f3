namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Image Formats identifiers.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// DICOM image format (original).
        /// </summary>
        DICOM,

        /// <summary>
        /// Uncompressed bitmap image format (BMP).
        /// </summary>
        BMP,

        /// <summary>
        /// Lossy compressed image format (JPEG).
        /// </summary>
        JPEG,

        /// <summary>
        /// Lossless compressed image format (PNG).
        /// </summary>
        PNG,

        /// <summary>
        /// 256 color compressed image format (GIF).
        /// </summary>
        GIF,

        /// <summary>
        /// Uncompressed TIFF image format (TIFF).
        /// </summary>
        TIFF,

        /// <summary>
        /// The aliases share the uppercase members' values, so parsing accepts both spellings.
        /// Which name ToString returns for a shared value is not defined.
        /// </summary>
        Dicom = DICOM,
        Bmp = BMP,
        Jpeg = JPEG,
        Png = PNG,
        Gif = GIF,
        Tiff = TIFF
    }
}
