/*
 * Supplies the throttle chunk size in bytes and lets an environment variable override the
 * property.
 */
using System;

namespace RadZen.Common.Network {
    public class ThrottleOptions {
        public int ChunkSizeBytes { get; set; } = 1024;
        public int GetChunkSizeBytes() {
            // Any integer text wins, even zero or a negative number; an unset or non-numeric
            // variable falls back to ChunkSizeBytes.
            if (Int32.TryParse(Environment.GetEnvironmentVariable("THROTTLE_CHUNK_SIZE_BYTES"), out int value)) {
                return value;
            }
            return ChunkSizeBytes;
        }
    }
}
