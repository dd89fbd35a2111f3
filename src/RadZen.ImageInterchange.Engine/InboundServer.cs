/*
 * Defines the named DICOM server that handles incoming storage requests through CStoreService. It
 * configures itself as soon as it is constructed, so it is ready before it is started.
 */
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.DicomServer;
using RadZen.Common.Network;
using RadZen.ImageInterchange.Engine.Services;

namespace RadZen.ImageInterchange.Engine
{
    public class InboundServer : RadzenDicomServer<CStoreService>
    {
        public override string Name => "server";

        public InboundServer(ILogger<InboundServer> logger, IConfigurationService configurationService, ISSLCertificateManager certificateManager) : base(logger, configurationService, certificateManager)
        {
            Configure();
        }
    }
}
