/*
 * Carries everything needed to upload one file: target collection and path, declared length and
 * content type, the content stream, owner and comment. AllowVersioning defaults to true unless a
 * caller sets it.
 */
using System.IO;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class FileUploadModel
    {
        public string CollectionNameOrId { get; set; }

        public string Path { get; set; }

        public long ContentLength { get; set; }

        public string ContentType { get; set; }

        public Stream ContentStream { get; set; }

        public string Owner { get; set; }

        public string Comment { get; set; }

        public bool AllowVersioning { get; set; } = true;
    }
}
