/*
 * Each audit entry is an information-level structured log message whose first two template values
 * are AuditUser and ClientIp, followed by the caller's own values.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace RadZen.Identity.Core.Services;

/// <summary>Writes account events to the log, prefixed with the user and the client address.</summary>
public class AuditLoggingService<TUser, TKey> where TUser : IdentityUser<TKey> where TKey : IEquatable<TKey>
{
    private readonly ILogger logger;

    public AuditLoggingService(ILogger<AuditLoggingService<TUser, TKey>> logger)
    {
        this.logger = logger;
    }

    public void LogAudit(string userName, IPAddress clientIp, string message, params object[] args)
    {
        // The caller's message is appended to the prefix, so its placeholders take args after the
        // user and address. For example, LogAudit("admin", ip, "Role {Role} added", "Editor") logs
        // the values admin, the ip text and Editor. A null address logs as null.
        logger.LogInformation("[{AuditUser}] [{ClientIp}] " + message, new object[] { userName, clientIp?.ToString() }.Concat(args).ToArray());
    }

    /// <summary>
    /// A null user gives a null user name rather than throwing.
    /// </summary>
    public void LogAudit(TUser user, IPAddress clientIp, string message, params object[] args) => LogAudit(user?.UserName, clientIp, message, args);

    /// <summary>
    /// Requests with no known user are logged under the name "anonymous".
    /// </summary>
    public void LogAudit(IPAddress clientIp, string message, params object[] args) => LogAudit("anonymous", clientIp, message, args);
}
