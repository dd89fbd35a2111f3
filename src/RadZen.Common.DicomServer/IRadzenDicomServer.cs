/*
 * Declares what a DICOM server offers callers: a long-running execution loop, its live status, its
 * configuration (read, saved with a certificate stream, or reset for the SSL certificate) and the
 * local addresses it can list.
 */
using RadZen.Common.DicomServer.Models;
using RadZen.Common.Models;

namespace RadZen.Common.DicomServer
{
    public interface IRadzenDicomServer
    {
        IServerStatusModel Status { get; }
        Task ExecuteAsync(CancellationToken cancellationToken);
        ServerConfigurationModel GetConfiguration();
        Task SaveConfiguration(ServerConfigurationModel model, Stream certificateStream);
        Task<ServerConfigurationModel> ResetSSLCertificate();
        IEnumerable<LocalAddressModel> ListLocalAddresses(bool includeAnyAddress);
    }
}
