using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Manages a set of queue processors and their lifetimes.
    /// </summary>
    public class QueueProcessorManager
    {
        /// <summary>
        /// This list is public and unsynchronised. QueueIDs must stay unique because GetProcessor
        /// uses SingleOrDefault.
        /// </summary>
        public readonly List<OutboundQueueProcessor> Processors;
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Constructs a new queue processor manager.
        /// </summary>
        /// <param name="serviceProvider">The service provider injected by the DI engine.</param>
        public QueueProcessorManager(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            Processors = new List<OutboundQueueProcessor>();
        }

        /// <summary>
        /// Creates a new queue processor based upon the provided settings.
        /// </summary>
        /// <param name="queueDef">The queue definition settings to create a new processor with.</param>
        /// <returns>A new queue processor.</returns>
        public OutboundQueueProcessor Create(QueueDefinitionModel queueDef)
        {
            // No duplicate check is made here, and the processor is not started; the caller runs
            // ExecuteAsync.
            var processor = new OutboundQueueProcessor(serviceProvider, queueDef);
            Processors.Add(processor);

            return processor;
        }

        /// <summary>
        /// Gets an existing queue processor.
        /// </summary>
        /// <param name="queueId">The ID of the queue processor to get.</param>
        /// <returns>The queue processor, if it exists, otherwise null is returned.</returns>
        public OutboundQueueProcessor? GetProcessor(string queueId)
        {
            // Returns null when no processor matches, and throws InvalidOperationException when
            // two processors share the QueueID.
            return Processors.Where(p => p.QueueID == queueId).SingleOrDefault();
        }

        /// <summary>
        /// Removes the specified queue processor.
        /// </summary>
        /// <param name="processor">The queue processor to remove.</param>
        public void RemoveProcessor(OutboundQueueProcessor processor)
        {
            // Removal does not stop the processor. Its loop keeps running until Stop is called or
            // its token is cancelled.
            Processors.Remove(processor);
        }
    }
}
