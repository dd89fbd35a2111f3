/*
 * Reads and saves queue settings and passes pause and status requests to the queue processor.
 * Every save is followed by Configure on the processor, so the processor is reconfigured right
 * after the new settings are stored.
 */
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.Data;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine
{
    public class QueueManager : IQueueManager
    {
        private readonly ILogger logger;
        private readonly IConfigurationService configurationService;
        private readonly IQueueProcessor queueProcessor;

        public QueueManager(ILogger<QueueManager> logger, IConfigurationService configurationService, IQueueProcessor queueProcessor)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            this.queueProcessor = queueProcessor;
        }

        public QueueConfigurationModel GetQueueConfiguration()
        {
            var config = configurationService.GetConfig<QueueConfiguration>();

            return config.ToModel();
        }

        public QueueConfigurationModel SaveQueueConfiguration(QueueConfigurationModel model)
        {
            // A missing configuration is replaced by a new one with default values before the
            // model's three settings are copied in.
            var config = configurationService.GetConfig<QueueConfiguration>() ?? new QueueConfiguration();

            config.MaxRetries = model.MaxRetries;
            config.RunIntervalSeconds = model.RunIntervalSeconds;
            config.ProcessorTypeID = model.ProcessorTypeID;

            configurationService.SaveConfig(config);

            // Configure is called only after SaveConfig, so the processor is reconfigured once the
            // new settings have been stored.
            queueProcessor.Configure();

            return config.ToModel();
        }

        public IQueueProcessorConfigurationModel GetQueueProcessorConfiguration()
        {
            return queueProcessor.GetProcessorConfiguration();
        }

        public IQueueProcessorConfigurationModel SaveQueueProcessorConfiguration(IQueueProcessorConfigurationModel model)
        {
            queueProcessor.SaveProcessorConfiguration(model);
            // Processor-specific settings follow the same order, saving first and then calling
            // Configure. The input model is returned as it was passed in.
            queueProcessor.Configure();
            return model;
        }

        public QueueStatusModel PauseQueue()
        {
            // Toggles instead of always pausing, so a second call resumes the queue; the returned
            // status shows the state after the toggle.
            queueProcessor.TogglePause();

            return queueProcessor.Status;
        }

        public QueueStatusModel GetQueueStatus()
        {
            return queueProcessor.Status;
        }
    }
}
