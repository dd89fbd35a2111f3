/*
 * Declares queue-level operations: reading and saving the queue configuration and its processor
 * configuration, with each save returning a model, plus pausing the queue and reading its status.
 */
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine;

public interface IQueueManager
{
    QueueConfigurationModel GetQueueConfiguration();
    QueueConfigurationModel SaveQueueConfiguration(QueueConfigurationModel model);

    IQueueProcessorConfigurationModel GetQueueProcessorConfiguration();
    IQueueProcessorConfigurationModel SaveQueueProcessorConfiguration(IQueueProcessorConfigurationModel model);

    QueueStatusModel PauseQueue();
    QueueStatusModel GetQueueStatus();
}
