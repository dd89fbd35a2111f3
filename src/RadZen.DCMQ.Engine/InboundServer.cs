/*
 * Defines the DICOM server named "inbound" as a RadzenDicomServer parameterised with
 * CStoreService; its constructor passes logger, configuration and certificate manager to the base,
 * then calls Configure.
 */
using Microsoft.Extensions.Logging;

using RadZen.Common.Configuration;
using RadZen.Common.DicomServer;
using RadZen.Common.Network;

using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine
{
    public class InboundServer : RadzenDicomServer<CStoreService>
    {
        public override string Name
        {
            get { return "inbound"; }
        }

        public InboundServer(ILogger<InboundServer> logger, IConfigurationService configurationService, ISSLCertificateManager certificateManager) : base(logger, configurationService, certificateManager)
        {
            Configure();
        }
    }
}
