namespace RadZen.ImageInterchange.Models
{
    /// <summary>Marker for a queue processor's configuration model.</summary>
    public interface IQueueProcessorConfigurationModel
    {
    }

    /// <summary>Marker for a queue processor's status model.</summary>
    public interface IQueueProcessorStatusModel
    {
    }
}
