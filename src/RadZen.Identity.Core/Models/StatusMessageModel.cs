/*
 * Holds an operation's outcome, a success flag and message text, which the constructor sets
 * together.
 */
namespace RadZen.Identity.Core.Models;

public class StatusMessageModel
{
    public StatusMessageModel(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; set; }

    public string Message { get; set; }
}
