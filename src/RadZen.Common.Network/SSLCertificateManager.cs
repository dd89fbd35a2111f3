/*
 * Keeps PFX certificates as files named after the certificate under one folder, with each name's
 * password held in memory by this instance. GetCertificate reads the file when it exists. When it
 * does not, CreateSelfSignedServerCertificate generates an RSA server certificate and stores it
 * through StoreCertificate, which also registers the password. It then calls GetCertificate again
 * to load the certificate back from disk. The files outlive the process; the registered passwords
 * do not.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace RadZen.Common.Network {
    /// <summary>Named PFX certificates kept in <see cref="SSLOptions.CertificatePath"/>; passwords registered per name.</summary>
    public class SSLCertificateManager : ISSLCertificateManager {
        private readonly string certificatePath;
        private readonly ConcurrentDictionary<string, string> passwords = new ConcurrentDictionary<string, string>();

        public SSLCertificateManager(IOptions<SSLOptions> options) {
            // Resolved once to an absolute path, so a relative setting such as the default
            // data/certs folder is fixed against the working directory at construction. A missing
            // options value falls back to that default.
            certificatePath = Path.GetFullPath(options?.Value?.CertificatePath ?? new SSLOptions().CertificatePath);
        }

        public string GetCertificateFile(string certName) {
            return Path.Combine(certificatePath, certName + ".pfx");
        }

        public string GetCertificatePassword(string certName) {
            return passwords.TryGetValue(certName, out string password) ? password : null;
        }

        public void Register(string certName, string password) {
            passwords[certName] = password;
        }

        /// <summary>Loads the named certificate; makes a self-signed one under that name when none is stored.</summary>
        public X509Certificate2 GetCertificate(string certName, string password = null) {
            password ??= GetCertificatePassword(certName);
            string file = GetCertificateFile(certName);
            if (!File.Exists(file)) {
                return CreateSelfSignedServerCertificate(certName, password);
            }
            // Exportable lets the private key be exported again, which cert.Export with the PFX
            // format in StoreCertificate relies on.
            return X509CertificateLoader.LoadPkcs12FromFile(file, password, X509KeyStorageFlags.Exportable);
        }

        public X509Certificate2 CreateSelfSignedServerCertificate(string certName, string password) {
            string hostName = Dns.GetHostName();
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=" + hostName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(hostName);
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            // The certificate is valid from one day ago for ten years. The code blocks on the
            // async store, then reloads from the written PFX instead of returning cert, which its
            // using disposes when the method ends.
            StoreCertificate(certName, cert, password).GetAwaiter().GetResult();
            return GetCertificate(certName, password);
        }

        public async Task StoreCertificate(string certName, Stream certStream) {
            // Creates the folder on first store. FileMode.Create replaces any existing file of
            // that name.
            Directory.CreateDirectory(certificatePath);
            using FileStream file = new FileStream(GetCertificateFile(certName), FileMode.Create);
            await certStream.CopyToAsync(file);
        }

        public async Task StoreCertificate(string certName, X509Certificate2 cert, string password = null) {
            Register(certName, password);
            using MemoryStream pfx = new MemoryStream(cert.Export(X509ContentType.Pfx, password));
            await StoreCertificate(certName, pfx);
        }
    }
}
