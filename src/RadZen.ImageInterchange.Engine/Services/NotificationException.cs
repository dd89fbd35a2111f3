/*
 * An exception that carries the failing DICOM dataset and an optional exported-file path in
 * Exception.Data, for use in error notifications.
 */
using Dicom;

namespace RadZen.ImageInterchange.Engine.Services;

public class NotificationException : Exception
{
    public string? AttachmentPath => (string)this.Data["AttachmentPath"];

    public DicomDataset? Dataset => (DicomDataset)this.Data["Dataset"];

    public NotificationException()
        : base()
    {
    }

    public NotificationException(string msg)
        : base(msg)
    {
    }

    public NotificationException(string msg, Exception e)
    : base(msg, e)
    {
    }

    public NotificationException(string msg, Exception e, string? attachmentPath, DicomDataset dataset)
        : base(msg, e)
    {
        this.Data["Dataset"] = dataset;

        // A null or empty path is not stored, so AttachmentPath then reads null.
        if (!string.IsNullOrEmpty(attachmentPath))
        {
            this.Data["AttachmentPath"] = attachmentPath;
        }
    }
}
