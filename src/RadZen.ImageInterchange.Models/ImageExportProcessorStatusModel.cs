namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Image export processor status model.
    /// </summary>
    public class ImageExportProcessorStatusModel : IQueueProcessorStatusModel
    {
    }
}
