using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace RadZen.Common.EmailNotifier.Tests
{
    /// <summary>Accepts one SMTP session on 127.0.0.1 and keeps the envelope recipients and the message.</summary>
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public List<string> Recipients { get; } = new List<string>();
        public Task<MimeMessage> Received { get; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            listener.Start();
            Received = Task.Run(Serve);
        }

        private async Task<MimeMessage> Serve()
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            MimeMessage message = null;
            await writer.WriteLineAsync("220 localhost");
            for (var line = await reader.ReadLineAsync(); line != null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
            {
                if (line.StartsWith("RCPT TO:"))
                    Recipients.Add(line.Substring(8).Trim('<', '>', ' '));
                if (line == "DATA")
                {
                    await writer.WriteLineAsync("354 go ahead");
                    var data = new StringBuilder();
                    for (var l = await reader.ReadLineAsync(); l != "."; l = await reader.ReadLineAsync())
                        data.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                    message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString())));
                }
                await writer.WriteLineAsync("250 ok");
            }
            await writer.WriteLineAsync("221 bye");
            return message;
        }

        public void Dispose() => listener.Stop();
    }
}
