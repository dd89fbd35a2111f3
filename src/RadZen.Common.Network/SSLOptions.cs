namespace RadZen.Common.Network {
    /// <summary>Options of the "SSL" section: where named PFX certificates are kept.</summary>
    public class SSLOptions {
        /// <summary>
        /// A relative default, resolved against the working directory by SSLCertificateManager.
        /// </summary>
        public string CertificatePath { get; set; } = Path.Combine("data", "certs");
    }
}
