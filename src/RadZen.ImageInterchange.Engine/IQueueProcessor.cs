/*
 * Declares the background processor that works the queue: status properties, configuration get and
 * save, an async run that takes a cancellation token, pause and stop controls, requeueing and
 * housekeeping.
 */
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine;

public interface IQueueProcessor
{
    QueueStatusModel Status { get; }
    IQueueProcessorStatusModel ProcessorStatus { get; }

    IQueueProcessorConfigurationModel GetProcessorConfiguration();
    void SaveProcessorConfiguration(IQueueProcessorConfigurationModel model);
    Task ExecuteAsync(CancellationToken cancellationToken);

    Task Stop();
    void Pause();
    void Resume();
    void TogglePause();

    void Configure();

    void RequeueInProgressEntries();

    Task Housekeeping();
}
