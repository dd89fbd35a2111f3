/*
 * Acts as a minimal SMTP server for tests. A listener on a free loopback port accepts connections
 * in a background loop and hands each client to Serve without awaiting it, so sessions can
 * overlap. Serve greets the client, answers every command line with 250, records RCPT TO
 * addresses, and parses the body after DATA with MimeKit. Recipients and the message list are
 * shared between sessions, so every write to them is locked. The first parsed message also
 * completes Received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace RadZen.Common.EmailNotifier.Tests
{
    /// <summary>An SMTP sink on 127.0.0.1: takes any number of sessions and keeps the envelope recipients and each message.</summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port. Port reads the chosen one back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Running continuations asynchronously keeps the test code that awaits Received from
        /// running inline on a session's thread.
        /// </summary>
        private readonly TaskCompletionSource<MimeMessage> first = new TaskCompletionSource<MimeMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<MimeMessage> messages = new List<MimeMessage>();
        public List<string> Recipients { get; } = new List<string>();
        /// <summary>The first message received.</summary>
        public Task<MimeMessage> Received => first.Task;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            listener.Start();
            // The accept loop runs until Dispose stops the listener, which makes the pending
            // accept throw and ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                    _ = Serve(await listener.AcceptTcpClientAsync());
            });
        }

        private async Task Serve(TcpClient client)
        {
            using var session = client;
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 localhost");
            // A session ends on QUIT or when the client closes the connection, which makes
            // ReadLineAsync return null.
            for (var line = await reader.ReadLineAsync(); line != null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
            {
                if (line.StartsWith("RCPT TO:"))
                    lock (Recipients) Recipients.Add(line.Substring(8).Trim('<', '>', ' '));
                if (line == "DATA")
                {
                    await writer.WriteLineAsync("354 go ahead");
                    var data = new StringBuilder();
                    // The body runs until a line holding only ".". A line that starts with ".."
                    // loses its first dot, which undoes SMTP dot-stuffing.
                    for (var l = await reader.ReadLineAsync(); l != "."; l = await reader.ReadLineAsync())
                        data.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                    var message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString())));
                    lock (messages) messages.Add(message);
                    // TrySetResult keeps the first message and ignores later ones without
                    // throwing.
                    first.TrySetResult(message);
                }
                // This 250 acknowledges both the end of DATA and every other command, including
                // MAIL FROM and RCPT TO.
                await writer.WriteLineAsync("250 ok");
            }
            await writer.WriteLineAsync("221 bye");
        }

        public string[] Subjects { get { lock (messages) return messages.Select(m => m.Subject).ToArray(); } }

        public void Dispose() => listener.Stop();
    }
}
