/*
 * Declares a contract for finding, registering, loading, self-signing and storing X509
 * certificates by name, each with an optional password.
 */
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading.Tasks;

namespace RadZen.Common.Network {
    public interface ISSLCertificateManager {
        string GetCertificateFile(string certName);
        string GetCertificatePassword(string certName);
        void Register(string certName, string password);

        /// <summary>
        /// Password defaults to null, so callers can load a certificate without passing one.
        /// </summary>
        X509Certificate2 GetCertificate(string certName, string password = null);
        X509Certificate2 CreateSelfSignedServerCertificate(string certName, string password);

        Task StoreCertificate(string certName, Stream certStream);
        Task StoreCertificate(string certName, X509Certificate2 cert, string password = null);
    }
}
