namespace RadZen.ImageInterchange.Common.Data
{
    /// <summary>Marker for the stored configuration of a queue processor.</summary>
    public interface IQueueProcessorConfiguration
    {
    }
}
