/*
 * Exposes a read-only view of a DICOM server's running state, TLS requirement, AE title, address
 * and port.
 */
namespace RadZen.Common.DicomServer
{
    public interface IServerStatusModel
    {
        bool IsRunning { get; }
        bool RequireTLS { get; }
        string AETitle { get; }
        string IPAddress { get; }
        int Port { get; }
    }
}
