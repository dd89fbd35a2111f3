/*
 * Event argument types that carry a queue change action and the affected entry, which may be null:
 * one for before the change and one for after it.
 */
using System;
using RadZen.MediaSCU.Models;

namespace RadZen.MediaSCU.Engine
{
    internal class BeforeQueueEntriesChangedEventArgs : EventArgs
    {
        public QueueEntriesChangeAction Action { get; set; }
        public QueueEntryModel? Data { get; set; }
    }

    internal class QueueEntriesChangedEventArgs : EventArgs
    {
        public QueueEntriesChangeAction Action { get; set; }
        public QueueEntryModel? Data { get; set; }
    }
}
