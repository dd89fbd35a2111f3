/*
 * Renders a DICOM dataset or image into a PNG, BMP, GIF or JPEG stream through fo-dicom with the
 * ImageSharp backend. The dataset overload wraps the dataset in a DicomImage and delegates to the
 * image overload.
 */
using Dicom;
using Dicom.Imaging;
using RadZen.ImageInterchange.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;

namespace RadZen.ImageInterchange.Engine
{
    public class ImageRenderingHelper
    {
        public static Stream GetImageFromDicomDataset(DicomDataset dataset, ImageFormat imageFormat, Stream outputStream = null)
        {
            return GetImageFromDicomDataset(new DicomImage(dataset), imageFormat, outputStream);
        }

        public static Stream GetImageFromDicomDataset(DicomImage image, ImageFormat imageFormat, Stream outputStream = null)
        {
            // Both calls replace process-wide static implementations on every render, which
            // affects every other fo-dicom user in the process.
            Dicom.IO.IOManager.SetImplementation(Dicom.IO.DesktopIOManager.Instance);
            ImageManager.SetImplementation(ImageSharpImageManager.Instance);

            // A new MemoryStream is created when no stream is passed in; in either case the caller
            // owns the returned stream and must dispose it.
            Stream outStream = outputStream ?? new MemoryStream();

            using (var bitmap = image.RenderImage())
            {
                using (var image_sharp = bitmap.AsSharpImage())
                {
                    // Any format without its own case falls back to JpegEncoder, and that includes
                    // JPEG itself.
                    IImageEncoder encoder = imageFormat switch
                    {
                        ImageFormat.PNG => new PngEncoder(),
                        ImageFormat.BMP => new BmpEncoder(),
                        ImageFormat.GIF => new GifEncoder(),
                        _ => new JpegEncoder()
                    };

                    image_sharp.Save(outStream, encoder);

                    // Rewinds the stream so the caller can read from the start; a non-seekable
                    // stream is left at its end position.
                    if (outStream.CanSeek)
                    {
                        outStream.Seek(0, SeekOrigin.Begin);
                    }
                }
            }

            return outStream;
        }
    }
}
