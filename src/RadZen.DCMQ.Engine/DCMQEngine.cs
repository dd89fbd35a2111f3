/*
 * Hosts the DICOM queue engine: ExecuteAsync runs the inbound DICOM server, license checker,
 * housekeeper, queue supervision and temp-file cleanup together under one linked cancellation
 * token. ManageQueues starts one OutboundQueueProcessor per stored queue definition and keeps
 * awaiting a shared list of processor tasks. ReconfigureQueue and LaunchQueueProcessor append to
 * that same list and store each processor's token by queue ID. The remaining public methods read
 * status, pause, resume, reconfigure or remove a queue through the processor manager and the
 * definition, entry and routing-rule managers. New processor tokens link to the token ManageQueues
 * stores, so processors started before ManageQueues has run are not tied to engine cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using RadZen.Common.Housekeeper;
using RadZen.Common.LicenseChecker;
using RadZen.Common.StartUp;

using Dicom;
using Dicom.Network;

using RadZen.Common.DicomServer;
using RadZen.DCMQ.Models;
using RadZen.DCMQ.Engine.Services;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Serves two interfaces from one instance, so the queue-control methods act on the same
    /// processor manager, task list and tokens that ExecuteAsync's loops use.
    /// </summary>
    public class DCMQEngine : IDCMQEngine, IApplicationEngine
    {
        private readonly ILogger _Logger;
        private readonly IRadzenDicomServer _InboundServer;
        private readonly IHousekeeper _Housekeeper;
        private readonly ILicenseChecker _LicenseChecker;
        private readonly QueueDefinitionManager _QueueDefManager;
        private readonly QueueEntryManager _QueueEntryManager;
        private readonly RoutingRuleManager _RoutingRuleManager;
        private readonly QueueProcessorManager _ProcessorManager;
        /// <summary>
        /// ManageQueues sets this true after starting processors, and the cancellation callback in
        /// ExecuteAsync sets it false; ManageQueues keeps looping while it is true or any processor
        /// task remains.
        /// </summary>
        private bool _Continue;
        /// <summary>
        /// The token ManageQueues receives; every per-queue token is linked to it, so cancelling
        /// the engine cancels all processors started from it.
        /// </summary>
        private CancellationToken _ManageQueueCancellationToken;
        /// <summary>
        /// Processor tasks not yet seen as completed; ManageQueues replaces the list with its
        /// unfinished members after each wait, and the other methods append to it.
        /// </summary>
        private List<Task> _ProcessorTasks = new List<Task>();
        /// <summary>
        /// The latest token handed to each processor, keyed by queue ID; a restart overwrites the
        /// entry for that ID.
        /// </summary>
        private readonly Dictionary<string, CancellationToken> _ProcessorCancellationTokens = new Dictionary<string, CancellationToken>();

        public DCMQEngine(ILogger<DCMQEngine> logger, QueueDefinitionManager queueDefManager, QueueEntryManager queueEntryManager, RoutingRuleManager routingRuleManager, QueueProcessorManager processorManager, 
            ILicenseChecker licenseChecker, IRadzenDicomServer inboundServer, IHousekeeper housekeeper, DesktopNetworkManager networkManager)
        {
            _Logger = logger;
            logger.LogInformation("Initialising DCMQEngine instance.");
            _QueueDefManager = queueDefManager;
            _QueueEntryManager = queueEntryManager;
            _RoutingRuleManager = routingRuleManager;
            _ProcessorManager = processorManager;
            _LicenseChecker = licenseChecker;
            _InboundServer = inboundServer;
            _Housekeeper = housekeeper;
            // NetworkManager is fo-dicom's static network layer, so this sets the implementation
            // for every DICOM client and server in the process.
            NetworkManager.SetImplementation(networkManager);
        }

        /// <summary>
        /// Writes every UID that fo-dicom lists as a SOP class to filepath as tab-separated,
        /// double-quoted rows after a header row, with IsImageStorage and IsRetired shown as Y or
        /// N.
        /// </summary>
        public static void DumpSupportedSOPClasses(string filepath)
        {
            using (FileStream s = File.OpenWrite(filepath))
            {
                StreamWriter sw = new StreamWriter(s, System.Text.Encoding.UTF8);
                
                sw.WriteLine("\"SOPClass\"\t\"UID\"\t\"StorageCategory\"\t\"IsImageStorage\"\t\"IsRetired\"");
                foreach (DicomUID item in DicomUID.Enumerate())
                {
                    if (item.Type == DicomUidType.SOPClass)
                    {
                        sw.WriteLine($"\"{item.Name}\"\t\"{item.UID}\"\t\"{item.StorageCategory}\"\t\"{(item.IsImageStorage ? "Y" : "N")}\"\t\"{(item.IsRetired ? "Y" : "N")}\"");
                    }
                }
                // The StreamWriter is never disposed, so this Flush is what pushes its buffered
                // text into the file stream before the stream closes.
                sw.Flush();

                s.Close();
            }
        }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _Logger.LogInformation("Starting application engine.");

            // Linking lets the callback below react to cancellation of the caller's token; all
            // five tasks share this one token.
            CancellationToken cancellationTokenLinked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken).Token;
            // Clearing _Continue lets ManageQueues leave its loop once the processor list empties,
            // rather than waiting for more tasks.
            cancellationTokenLinked.Register(() =>
            {
                _Continue = false;
            });

            // Completes only when every one of the five tasks has ended; a fault in any of them
            // surfaces here after all have finished.
            await Task.WhenAll(new List<Task>
            {
                _InboundServer.ExecuteAsync(cancellationTokenLinked),
                _LicenseChecker.ExecuteAsync(cancellationTokenLinked),
                _Housekeeper.ExecuteAsync(cancellationTokenLinked),
                ManageQueues(cancellationTokenLinked),
                CleanTempFiles(cancellationTokenLinked)
            });
        }

        private async Task ManageQueues(CancellationToken cancellationToken)
        {
            // Stored so that later calls to ReconfigureQueue and LaunchQueueProcessor can link new
            // processor tokens to it.
            _ManageQueueCancellationToken = cancellationToken;

            // There must be one (and only one) task for each queue
            IEnumerable<QueueDefinitionModel> queueDefs = await _QueueDefManager.ListQueueDefinitions();
            // Each definition gets a new processor from the manager and a token linked to the
            // engine token, and the processor's running task is appended to _ProcessorTasks.
            foreach (QueueDefinitionModel queueDef in queueDefs)
            {
                OutboundQueueProcessor newProcessor = _ProcessorManager.Create(queueDef);
                _ProcessorCancellationTokens[newProcessor.QueueID] = CancellationTokenSource.CreateLinkedTokenSource(_ManageQueueCancellationToken).Token;
                _ProcessorTasks.Add(newProcessor.ExecuteAsync(_ProcessorCancellationTokens[newProcessor.QueueID]));
            }

            // Now that tasks have been kicked off, start monitoring tasks
            _Continue = true;
            // Runs until cancellation has cleared _Continue and no processor task is left; for
            // example, with two processors still running after cancellation, the loop keeps
            // waiting until both finish.
            while (_Continue || _ProcessorTasks.Any())
            {
                // Wait until all tasks have completed
                if (_ProcessorTasks.Any())
                {
                    // Task.WhenAll takes a snapshot of the list, so tasks appended meanwhile by
                    // ReconfigureQueue or LaunchQueueProcessor are not awaited here; if any
                    // awaited task faults, this await throws and ManageQueues ends.
                    await Task.WhenAll(_ProcessorTasks);

                    // Keeps only the unfinished tasks, including ones appended during the wait, so
                    // the next pass awaits them.
                    _ProcessorTasks = _ProcessorTasks.Where(t => !t.IsCompleted).ToList();
                }
                else
                {
                    // With no processors, this polls every 3 seconds; the delay observes the
                    // engine token, so cancellation ends it with an OperationCanceledException.
                    await Task.Delay(3000, _ManageQueueCancellationToken);
                }

                // Yields so that a pass whose tasks were already complete still returns to the
                // scheduler before looping.
                await Task.Yield();
            }
        }

        private async Task CleanTempFiles(CancellationToken cancellationToken)
        {
            // MinValue makes the first pass clean immediately.
            DateTime lastRunTime = DateTime.MinValue;
            while (!cancellationToken.IsCancellationRequested)
            {
                DateTime now = DateTime.Now;
                // Cleanup runs at most once per 5 minutes, but the loop only wakes every minute,
                // so passes come 5 to 6 minutes apart.
                TimeSpan frequency = TimeSpan.FromMinutes(5);

                if (now > lastRunTime + frequency)
                {
                    lastRunTime = now;

                    try
                    {
                        _Logger.LogInformation("Clearing out temporary files.");
                        var tempFilePath = StoragePathHelper.GetTempFolderPath();
                        var filePaths = Directory.GetFiles(tempFilePath);
                        int count = 0;
                        foreach (var filePath in filePaths)
                        {
                            // Only files created more than 3 minutes ago are deleted, so recent
                            // files such as those just decompressed by DicomSender.SendFile are
                            // left for a later pass; a file created 2 minutes ago survives this
                            // pass.
                            if (DateTime.UtcNow - File.GetCreationTimeUtc(filePath) > TimeSpan.FromMinutes(3))
                            {
                                File.Delete(filePath);
                                count++;
                            }
                        }
                        _Logger.LogInformation("Removed {TempFileCount} temporary files.", count);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a missing folder or a locked file, ends this pass's
                        // deletions but not the loop; because lastRunTime was already set, the
                        // next attempt waits another 5 minutes.
                        _Logger.LogError(ex, "Failed to clear temporary files.");
                    }
                }

                // This delay ignores the token, so after cancellation the loop can take up to a
                // minute to exit.
                await Task.Delay(TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// An unknown queue ID gets a fresh status model holding just that ID, instead of null.
        /// </summary>
        public OutboundQueueStatusModel GetOutboundQueueStatus(string queueId)
        {
            OutboundQueueProcessor queueProcessor = _ProcessorManager.GetProcessor(queueId);
            if (queueProcessor != null)
            {
                return queueProcessor.Status;
            }

            return new OutboundQueueStatusModel(queueId);
        }

        /// <summary>
        /// Saves the definition first and works from the returned copy, so the processor gets
        /// whatever the definition manager stored. A known processor is reconfigured and restarted
        /// only if it is not running; an unknown queue ID gets a new processor launched.
        /// </summary>
        public async Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel model)
        {
            QueueDefinitionModel queueDef = await _QueueDefManager.SaveQueueDefinition(model);

            OutboundQueueProcessor queueProcessor = _ProcessorManager.GetProcessor(queueDef.QueueID);
            if (queueProcessor != null)
            {
                queueProcessor.Reconfigure(queueDef);
                if (!queueProcessor.Status.IsRunning)
                {
                    // A restart replaces the queue's stored token with a new one linked to the
                    // engine token.
                    _ProcessorCancellationTokens[queueProcessor.QueueID] = CancellationTokenSource.CreateLinkedTokenSource(_ManageQueueCancellationToken).Token;
                    _ProcessorTasks.Add(queueProcessor.ExecuteAsync(_ProcessorCancellationTokens[queueProcessor.QueueID]));
                }
            }
            else
            {
                LaunchQueueProcessor(queueDef);
            }

            return queueDef;
        }

        /// <summary>
        /// Throws before changing anything if the definition is missing. Otherwise it deletes the
        /// queue's entries, then its routing rules, then stops and forgets its processor, and
        /// deletes the definition last.
        /// </summary>
        public async Task RemoveQueue(string queueId)
        {
            QueueDefinitionModel definition = await _QueueDefManager.GetQueueDefinition(queueId);
            if (definition == null)
            {
                throw new Exception("Queue Definition not found.");
            }

            // Captured now because the definition is deleted before the final log line.
            string queueName = definition.Name;

            // Remove entries from queue
            await _QueueEntryManager.DeleteAllQueueEntries(queueId);

            // Remove rules that reference queue
            IEnumerable<RoutingRuleModel> rules = await _RoutingRuleManager.ListRoutingRules();
            // Checks every rule and deletes each one whose QueueID equals queueId exactly, with
            // one call per rule.
            foreach (var rule in rules)
            {
                if (rule.QueueID == queueId)
                {
                    await _RoutingRuleManager.DeleteRoutingRule(rule.RuleID);
                }
            }

            // Stop the processor if running
            OutboundQueueProcessor? processor = _ProcessorManager.GetProcessor(queueId);
            if (processor != null)
            {
                // Awaited so the processor has stopped before it is dropped from the manager and
                // its definition is deleted.
                await processor.Stop();

                // We need to remove from our records so we don't keep trying to access it
                _ProcessorManager.RemoveProcessor(processor);
            }

            // Remove the queue definition
            await _QueueDefManager.DeleteQueueDefinition(queueId);

            _Logger.LogInformation("[{QueueName}] queue removed.", queueName);
        }

        /// <summary>
        /// Reuses a processor the manager already holds for this queue ID, or creates one, and
        /// starts it only when its status says it is not running, so a repeated call does not start
        /// a second task for a running queue.
        /// </summary>
        private void LaunchQueueProcessor(QueueDefinitionModel queueDef)
        {
            // Find existing if one is already present
            OutboundQueueProcessor processor = _ProcessorManager.GetProcessor(queueDef.QueueID);

            // If we didn't find it, then create
            if (processor == null)
            {
                processor = _ProcessorManager.Create(queueDef);
            }

            if (!processor.Status.IsRunning)
            {
                _ProcessorCancellationTokens[processor.QueueID] = CancellationTokenSource.CreateLinkedTokenSource(_ManageQueueCancellationToken).Token;
                _ProcessorTasks.Add(processor.ExecuteAsync(_ProcessorCancellationTokens[processor.QueueID]));
            }
        }

        /// <summary>
        /// With toggle set, this flips the paused state; otherwise it pauses. An unknown queue ID
        /// is ignored, as in ResumeQueueProcessor.
        /// </summary>
        public void PauseQueueProcessor(string queueId, bool toggle = false)
        {
            OutboundQueueProcessor queueProcessor = _ProcessorManager.GetProcessor(queueId);
            if (queueProcessor != null)
            {
                if (toggle)
                {
                    queueProcessor.TogglePause();
                }
                else
                {
                    queueProcessor.Pause();
                }
            }
        }

        public void ResumeQueueProcessor(string queueId)
        {
            OutboundQueueProcessor queueProcessor = _ProcessorManager.GetProcessor(queueId);
            if (queueProcessor != null)
            {
                queueProcessor.Resume();
            }
        }

        /// <summary>
        /// Both lookups pass straight through to the definition manager without touching any
        /// processor.
        /// </summary>
        public Task<QueueDefinitionModel> GetQueueDefinition(string queueId)
        {
            return _QueueDefManager.GetQueueDefinition(queueId);
        }

        public Task<IEnumerable<QueueDefinitionModel>> ListQueueDefinitions()
        {
            return _QueueDefManager.ListQueueDefinitions();
        }
    }
}
