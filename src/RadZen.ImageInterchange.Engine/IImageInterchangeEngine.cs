/*
 * The application engine for image interchange, which can also report queue status, reconfigure
 * the queue and pause it.
 */
using RadZen.Common.StartUp;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine
{
    public interface IImageInterchangeEngine : IApplicationEngine
    {
        QueueStatusModel GetQueueStatus();
        void ReconfigureQueue();
        void PauseQueue(bool toggle = false);
    }
}
