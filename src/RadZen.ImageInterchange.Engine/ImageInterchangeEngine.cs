/*
 * Starts and coordinates the application's long-running parts: the inbound DICOM server, the queue
 * processor, the license checker and the housekeeper. The constructor installs the network manager
 * for fo-dicom. ExecuteAsync first resets in-progress queue entries and then runs all four loops
 * together under one cancellation token. The remaining methods pass status, reconfiguration and
 * pause requests through to the same processor instance.
 */
using Dicom.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.DicomServer;
using RadZen.Common.Housekeeper;
using RadZen.Common.LicenseChecker;
using RadZen.Common.StartUp;
using RadZen.ImageInterchange.Engine.Services;
using RadZen.ImageInterchange.Models;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RadZen.ImageInterchange.Engine
{
    public class ImageInterchangeEngine : IImageInterchangeEngine, IApplicationEngine
    {
        private readonly ILogger<ImageInterchangeEngine> logger;
        private readonly ILicenseChecker licenseChecker;
        private readonly IRadzenDicomServer inboundServer;
        private readonly IHousekeeper housekeeper;
        private IQueueProcessor queueProcessor;

        public ImageInterchangeEngine(ILogger<ImageInterchangeEngine> logger,
            ILicenseChecker licenseChecker,
            IRadzenDicomServer inboundServer,
            IQueueProcessor queueProcessor,
            IHousekeeper housekeeper,
            DesktopNetworkManager networkManager)
        {
            this.logger = logger;
            this.licenseChecker = licenseChecker;
            this.inboundServer = inboundServer;
            this.queueProcessor = queueProcessor;
            this.housekeeper = housekeeper;

            // Sets a process-wide static implementation in fo-dicom's NetworkManager, so it
            // affects all DICOM networking in the process and not only this engine.
            NetworkManager.SetImplementation(networkManager);
        }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Starting application engine.");

            // Runs synchronously before the processor loop starts, so entries still marked in
            // progress are dealt with before processing begins.
            queueProcessor.RequeueInProgressEntries();

            // Task.WhenAll completes only after all four tasks end; if any of them faults, the
            // await rethrows its exception once the rest have finished.
            await Task.WhenAll(new List<Task>()
            {
                inboundServer.ExecuteAsync(cancellationToken),
                queueProcessor.ExecuteAsync(cancellationToken),
                licenseChecker.ExecuteAsync(cancellationToken),
                housekeeper.ExecuteAsync(cancellationToken)
            });
        }

        public QueueStatusModel GetQueueStatus()
        {
            return queueProcessor?.Status ?? new QueueStatusModel();
        }

        public void ReconfigureQueue()
        {
            queueProcessor?.Configure();
        }

        public void PauseQueue(bool toggle = false)
        {
            if (toggle)
            {
                queueProcessor?.TogglePause();
            }
            else
            {
                queueProcessor?.Pause();
            }
        }
    }
}
