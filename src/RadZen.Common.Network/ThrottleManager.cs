/*
 * Holds transmission rates in a concurrent map whose key is the lowercased remote host, the port
 * and the lowercased local host. Get tries the exact local host, then the entry registered with a
 * null local host, and returns 0 (unlimited) when neither exists. ChunkSizeBytes is read from the
 * options.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;

namespace RadZen.Common.Network {
    /// <summary>Transmission rates (bits per second, 0 = unlimited) per remote host:port and local host.</summary>
    public class ThrottleManager : IThrottleManager {
        private readonly ThrottleOptions options;
        private readonly ConcurrentDictionary<string, long> rates = new ConcurrentDictionary<string, long>();

        public ThrottleManager(IOptions<ThrottleOptions> options) {
            this.options = options?.Value ?? new ThrottleOptions();
        }

        public int ChunkSizeBytes => options.GetChunkSizeBytes();

        public void Register(string remoteHost, int remotePort, string localHost, long rateBitsPerSecond) {
            rates[Key(remoteHost, remotePort, localHost)] = rateBitsPerSecond;
        }

        /// <summary>The rate for this local host, else the one registered for any local host.</summary>
        public long Get(string remoteHost, int remotePort, string localHost) {
            if (rates.TryGetValue(Key(remoteHost, remotePort, localHost), out long rate) || rates.TryGetValue(Key(remoteHost, remotePort, null), out rate)) {
                return rate;
            }
            return 0;
        }

        private static string Key(string remoteHost, int remotePort, string localHost) {
            return $"{remoteHost?.ToLowerInvariant()}:{remotePort}:{localHost?.ToLowerInvariant()}";
        }
    }
}
