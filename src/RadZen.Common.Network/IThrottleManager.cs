/*
 * Declares storing and reading a bits-per-second rate keyed by remote host, remote port and local
 * host.
 */
namespace RadZen.Common.Network {
    public interface IThrottleManager {
        int ChunkSizeBytes { get; }
        void Register(string remoteHost, int remotePort, string localHost, long rateBitsPerSecond);
        long Get(string remoteHost, int remotePort, string localHost);
    }
}
