namespace RadZen.Identity.Core.Interfaces;

/// <summary>An entry of the account manage menu: an Identity-area action (RouteValues) or a plain Url.</summary>
public interface IManageItem
{
    /// <summary>
    /// Only one of RouteValues or Url is meant to target an entry.
    /// </summary>
    int Order { get; }
    string Label { get; }
    object RouteValues { get; }
    string Url { get; }
}
