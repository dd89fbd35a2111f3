/*
 * Stored settings for one send destination: AE titles, remote host and port, timing and size
 * limits, association tuning, TLS options and transform rules, plus a display label.
 */
using LiteDB;
using RadZen.MediaSCU.Globals;

namespace RadZen.MediaSCU.Data;

public class DestinationProfile : Entity
{
    public string ProfileID { get; set; }
    public string Name { get; set; }
    public string LocalAETitle { get; set; } = "mediascu";
    public string RemoteAETitle { get; set; }
    public string RemoteHost { get; set; }
    public int RemotePort { get; set; } = 104;
    public long MinSendDurationSecs { get; set; } = 3;
    /// <summary>
    /// 128*1024 kilobytes equals 131072 KB, that is 128 MB.
    /// </summary>
    public long MaxImageSizeKilobytes { get; set; } = 128*1024;
    public int MaxPDVsPerPDU { get; set; }
    public int MaxAsyncOpsInvoked { get; set; } = 1;
    public int MaxAsyncOpsPerformed { get; set; } = 1;
    public bool EnableTCPNoDelay { get; set; } = true;
    public long SendTimeoutSecs { get; set; } = 3600;
    public bool RequireTLS { get; set; }
    public bool IgnoreSSLPolicyErrors { get; set; }
    public string DefaultImagePath { get; set; }
    /// <summary>
    /// For example, Name Main, RemoteAETitle STORE, RemoteHost host and port 104 give Main
    /// (STORE@host:104).
    /// </summary>
    public string PresentationName => $"{Name} ({RemoteAETitle}@{RemoteHost}:{RemotePort})";
    public ICollection<DataTransformRule> DataTransformRules { get; set; }
}
