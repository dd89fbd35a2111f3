/*
 * Finds queue processor services by type id, describes a service instance's type, and lists the
 * available processor types.
 */
using RadZen.ImageInterchange.Engine.Services;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine
{
    public interface IQueueProcessorServiceRegistry
    {
        IQueueProcessorService GetProcessor(string typeId);
        QueueProcessorServiceTypeModel GetProcessorServiceInfo(IQueueProcessorService serviceInstance);
        IEnumerable<QueueProcessorServiceTypeModel> ListProcessorTypes();
    }
}
