/*
 * Declares resizing an image given by URL, returning the result as a stream. The enums list
 * resizing types, gravity and output formats with lowercase member names as written; resizing
 * types are numbered from 10, the other two from 0.
 */
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public enum ImgProxyResizingType
    {
        fit = 10,
        fill = 11,
        crop = 12
    }

    public enum ImgProxyGravity
    {
        no = 0,
        so = 1,
        ea = 2,
        we = 3,
        ce = 4,
        sm = 5
    }


    public enum ImgProxyOutputFormat
    {
        jpg = 0,
        png = 1,
        webp = 2
    }

    public interface IImgProxyService
    {
        Task<Stream> ResizeImage(
            string imageUrl,
            ImgProxyResizingType type,
            ImgProxyGravity gravity,
            int width,
            int height,
            bool enlarge,
            ImgProxyOutputFormat format);
    }
}
