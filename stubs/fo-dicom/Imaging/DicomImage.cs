// Stand-in for fo-dicom 4 (not served): renders a frame to 8-bit RGBA (PS3.3 C.7.6.3 image pixel, C.11.1 modality LUT, C.11.2 VOI window).
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Dicom.Imaging
{
    public class DicomImagingException : DicomDataException
    {
        public DicomImagingException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>A rendered frame.</summary>
    public interface IImage : IDisposable
    {
        Image<Rgba32> AsSharpImage();
    }

    public abstract class ImageManager
    {
        public static ImageManager Implementation { get; private set; } = ImageSharpImageManager.Instance;

        public static void SetImplementation(ImageManager impl) => Implementation = impl ?? ImageSharpImageManager.Instance;
    }

    /// <summary>The only implementation here: rendering always produces an ImageSharp image.</summary>
    public sealed class ImageSharpImageManager : ImageManager
    {
        public static readonly ImageSharpImageManager Instance = new ImageSharpImageManager();
    }

    public class DicomImage
    {
        private readonly int frame;

        public DicomImage(DicomDataset dataset, int frame = 0)
        {
            Dataset = dataset;
            this.frame = frame;
        }

        public DicomDataset Dataset { get; }

        public int Width => Dataset.GetSingleValue<int>(DicomTag.Columns);

        public int Height => Dataset.GetSingleValue<int>(DicomTag.Rows);

        public int NumberOfFrames => Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);

        /// <summary>Uncompressed grayscale/RGB/YBR_FULL pixel data; encapsulated frames only when ImageSharp decodes them (JPEG baseline).</summary>
        public IImage RenderImage(int frame = -1)
        {
            frame = frame < 0 ? this.frame : frame;
            DicomItem pixels = Dataset.GetDicomItem<DicomItem>(DicomTag.PixelData) ?? throw new DicomImagingException("No pixel data");
            if (pixels is DicomFragmentSequence frags)
            {
                return new RenderedImage(DecodeEncapsulated(frags, frame));
            }
            byte[] data = ((DicomElement)pixels).Buffer;
            int w = Width, h = Height;
            int spp = Dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
            int bitsAllocated = Dataset.GetSingleValue<int>(DicomTag.BitsAllocated);
            int bitsStored = Dataset.GetSingleValueOrDefault(DicomTag.BitsStored, bitsAllocated);
            int highBit = Dataset.GetSingleValueOrDefault(DicomTag.HighBit, bitsStored - 1);
            bool signed = Dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
            string photometric = Dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            int bytes = bitsAllocated / 8;
            if (bitsAllocated % 8 != 0 || bytes > 4) throw new DicomImagingException($"Bits Allocated {bitsAllocated} not supported");
            long frameSize = (long)w * h * spp * bytes;
            if ((frame + 1) * frameSize > data.Length) throw new DicomImagingException($"Pixel data too short for frame {frame}");

            int shift = highBit + 1 - bitsStored;
            double Sample(long i)
            {
                long o = frame * frameSize + i * bytes;
                uint raw = bytes == 1 ? data[o] : bytes == 2 ? BitConverter.ToUInt16(data, (int)o) : BitConverter.ToUInt32(data, (int)o);
                long v = (raw >> shift) & ((1L << bitsStored) - 1);
                return signed && (v & (1L << (bitsStored - 1))) != 0 ? v - (1L << bitsStored) : v;
            }

            var image = new Image<Rgba32>(w, h);
            int n = w * h;
            if (photometric.StartsWith("MONOCHROME"))
            {
                double slope = Dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
                double intercept = Dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
                var values = new double[n];
                for (int i = 0; i < n; i++) values[i] = Sample(i) * slope + intercept;
                double center, width;
                if (Dataset.GetValueOrDefault(DicomTag.WindowWidth, 0, 0.0) > 0)
                {
                    center = Dataset.GetValueOrDefault(DicomTag.WindowCenter, 0, 0.0);
                    width = Dataset.GetValueOrDefault(DicomTag.WindowWidth, 0, 0.0);
                }
                else
                {
                    double min = values.Length > 0 ? values.Min() : 0, max = values.Length > 0 ? values.Max() : 0;
                    center = (min + max + 1) / 2;
                    width = max - min + 1;
                }
                bool invert = photometric == "MONOCHROME1";
                for (int i = 0; i < n; i++)
                {
                    double x = values[i];
                    double y = width <= 1 ? (x < center - 0.5 ? 0 : 255)
                        : x <= center - 0.5 - (width - 1) / 2 ? 0
                        : x > center - 0.5 + (width - 1) / 2 ? 255
                        : ((x - (center - 0.5)) / (width - 1) + 0.5) * 255;
                    byte g = (byte)Math.Round(invert ? 255 - y : y);
                    image[i % w, i / w] = new Rgba32(g, g, g);
                }
            }
            else if (spp == 3 && (photometric == "RGB" || photometric == "YBR_FULL"))
            {
                bool planar = Dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1;
                double scale = 255.0 / ((1L << bitsStored) - 1);
                for (int i = 0; i < n; i++)
                {
                    double s(int c) => Sample(planar ? c * (long)n + i : i * 3L + c) * scale;
                    double a = s(0), b = s(1), c = s(2);
                    if (photometric == "YBR_FULL")
                    {
                        (a, b, c) = (a + 1.402 * (c - 128), a - 0.344136 * (b - 128) - 0.714136 * (c - 128), a + 1.772 * (b - 128));
                    }
                    image[i % w, i / w] = new Rgba32(Clamp(a), Clamp(b), Clamp(c));
                }
            }
            else
            {
                image.Dispose();
                // Palette colour and YBR_FULL_422 data end up here and throw in this stub, while
                // fo-dicom renders them.
                throw new DicomImagingException($"Photometric interpretation {photometric} ({spp} samples) not supported");
            }
            return new RenderedImage(image);
        }

        private static byte Clamp(double v) => (byte)Math.Round(Math.Clamp(v, 0, 255));

        private Image<Rgba32> DecodeEncapsulated(DicomFragmentSequence frags, int frame)
        {
            // Multi-frame data stored in more fragments than there are frames throws in this stub,
            // while fo-dicom splits such fragments into frames.
            IEnumerable<byte[]> parts = NumberOfFrames == 1 ? frags.Fragments.Skip(1)
                : frags.Fragments.Count - 1 == NumberOfFrames ? new[] { frags.Fragments[frame + 1] }
                : throw new DicomImagingException("Multi-frame fragments without one fragment per frame are not supported");
            try
            {
                return Image.Load<Rgba32>(parts.SelectMany(p => p).ToArray());
            }
            catch (Exception e)
            {
                throw new DicomImagingException($"Cannot decode pixel data in {Dataset.InternalTransferSyntax}", e);
            }
        }

        private sealed class RenderedImage : IImage
        {
            private readonly Image<Rgba32> image;

            public RenderedImage(Image<Rgba32> image)
            {
                this.image = image;
            }

            /// <summary>A copy, which the caller disposes.</summary>
            public Image<Rgba32> AsSharpImage() => image.Clone();

            public void Dispose() => image.Dispose();
        }
    }
}
