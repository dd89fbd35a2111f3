/*
 * Plain status holder; RadzenDicomServer.Status builds a new one from the current settings on
 * every read.
 */
namespace RadZen.Common.DicomServer.Models
{
    public class ServerStatusModel : IServerStatusModel
    {
        public bool IsRunning { get; set; }
        public bool RequireTLS { get; set; }
        public string AETitle { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
    }
}
