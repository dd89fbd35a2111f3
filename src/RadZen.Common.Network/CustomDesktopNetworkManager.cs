/*
 * Limits outgoing DICOM traffic per peer. For each new connection, the network manager asks the
 * throttle manager for a rate keyed by remote host, port and local host. A positive rate wraps the
 * connection so its writes pass through ThrottledStream; zero or less leaves the stream unchanged.
 * ThrottledStream passes reads straight through and paces writes against an average measured since
 * its own creation.
 */
using System.Diagnostics;
using Dicom.Network;

namespace RadZen.Common.Network {
    /// <summary>fo-dicom network manager whose outgoing streams keep to the rate <see cref="IThrottleManager"/> holds for their peer.</summary>
    public class CustomDesktopNetworkManager : DesktopNetworkManager {
        private readonly IThrottleManager throttleManager;

        public CustomDesktopNetworkManager(IThrottleManager throttleManager) {
            this.throttleManager = throttleManager;
        }

        protected override INetworkStream CreateNetworkStreamImpl(string host, int port, bool useTls, bool noDelay, bool ignoreSslPolicyErrors, int millisecondsTimeout) {
            INetworkStream stream = base.CreateNetworkStreamImpl(host, port, useTls, noDelay, ignoreSslPolicyErrors, millisecondsTimeout);
            long rate = throttleManager.Get(host, port, stream.LocalHost);
            return rate > 0 ? new ThrottledNetworkStream(stream, new ThrottledStream(stream.AsStream(), rate, throttleManager.ChunkSizeBytes)) : stream;
        }

        private sealed class ThrottledNetworkStream : INetworkStream {
            private readonly INetworkStream inner;
            private readonly Stream stream;

            public ThrottledNetworkStream(INetworkStream inner, Stream stream) {
                this.inner = inner;
                this.stream = stream;
            }

            public string RemoteHost => inner.RemoteHost;
            public string LocalHost => inner.LocalHost;
            public int RemotePort => inner.RemotePort;
            public int LocalPort => inner.LocalPort;
            public Stream AsStream() => stream;
            /// <summary>
            /// Disposes only the inner network stream; the ThrottledStream built around that stream
            /// is not disposed here.
            /// </summary>
            public void Dispose() => inner.Dispose();
        }
    }

    /// <summary>Writes in chunks and waits so that no more than the given bits per second go out.</summary>
    public class ThrottledStream : Stream {
        private readonly Stream inner;
        /// <summary>
        /// Must be positive, since it divides the byte count; the manager builds this stream only
        /// when the rate is above 0.
        /// </summary>
        private readonly long rateBitsPerSecond;
        private readonly int chunkSizeBytes;
        /// <summary>
        /// Started at construction, so pacing tracks the average rate since the stream was made.
        /// Idle time builds up an allowance, and the next writes go out unpaced until the total
        /// catches up.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long bytesWritten;

        public ThrottledStream(Stream inner, long rateBitsPerSecond, int chunkSizeBytes) {
            this.inner = inner;
            this.rateBitsPerSecond = rateBitsPerSecond;
            // At least 1, because a chunk size of 0 would never advance the write loop's offset.
            this.chunkSizeBytes = Math.Max(1, chunkSizeBytes);
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => inner.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) {
            // Blocks on the async path, so synchronous writes are paced the same way.
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancellationToken).AsTask();
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) {
            for (int offset = 0; offset < buffer.Length; offset += chunkSizeBytes) {
                ReadOnlyMemory<byte> chunk = buffer.Slice(offset, Math.Min(chunkSizeBytes, buffer.Length - offset));
                await inner.WriteAsync(chunk, cancellationToken);
                bytesWritten += chunk.Length;
                // This is the time the bytes so far should take at this rate, minus the time
                // already elapsed. Example: at 8,000,000 bits/s with 100,000-byte chunks, the
                // first chunk is due at 0.1 s; if 0.02 s have passed, the loop waits 0.08 s.
                TimeSpan due = TimeSpan.FromSeconds(bytesWritten * 8.0 / rateBitsPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero) {
                    await Task.Delay(due, cancellationToken);
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
