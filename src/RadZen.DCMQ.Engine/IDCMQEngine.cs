/*
 * Adds queue management to the engine that the host runs in the background: reading and
 * reconfiguring queue definitions, removing queues, pausing or resuming their processors, and
 * reading an outbound queue's status.
 */
using RadZen.Common.StartUp;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine
{
    /// <summary>The DCMQ engine: runs the servers and queue processors, and manages queue definitions.</summary>
    public interface IDCMQEngine : IApplicationEngine
    {
        OutboundQueueStatusModel GetOutboundQueueStatus(string queueId);

        Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel model);

        Task RemoveQueue(string queueId);

        void PauseQueueProcessor(string queueId, bool toggle = false);

        void ResumeQueueProcessor(string queueId);

        Task<QueueDefinitionModel> GetQueueDefinition(string queueId);

        Task<IEnumerable<QueueDefinitionModel>> ListQueueDefinitions();
    }
}
