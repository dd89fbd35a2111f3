/*
 * Lifecycle states of a queue entry and its send priority levels.
 */
namespace RadZen.MediaSCU.Globals;

public enum QueueStatus
{
    None,
    Queued,
    InProgress,
    Sent,
    Cancelled,
    Error
}

public enum QueuePriority
{
    Low = 0,
    Medium = 5,
    High = 10
}
