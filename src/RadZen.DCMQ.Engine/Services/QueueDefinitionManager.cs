/*
 * Stores and loads queue definitions and their data transform rules through ApplicationDbContext.
 * Each public method creates its own DI scope and resolves a fresh context, so no context or
 * tracked entity is shared between calls. Reads use AsNoTracking, include the rules, and map
 * entities to models with ToModel. Saving replaces a definition's whole rule set, gives new
 * definitions a GUID QueueID, and commits everything in one SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.DataTransform;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services
{
    public class QueueDefinitionManager
    {
        private readonly ILogger logger;
        private readonly IServiceProvider serviceProvider;

        public QueueDefinitionManager(ILogger<QueueDefinitionManager> logger, IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
        }

        public Task<QueueDefinitionModel?> GetQueueDefinition(string queueId)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                QueueDefinitionModel? model;

                // The id "orphan" never reaches the database; it yields a model built here with
                // only QueueID and Name set, so it exists even without a stored row.
                if (queueId != "orphan")
                {
                    var data = dbContext.QueueDefinitions
                                .Include(r => r.DataTransformRules)
                                .AsNoTracking()
                                .SingleOrDefault(r => r.QueueID == queueId);

                    // Null when no row matches; SingleOrDefault throws if more than one row has
                    // this QueueID.
                    model = data?.ToModel();
                }
                else
                {
                    //return special orphan queue to edit
                    model = new QueueDefinitionModel()
                    {
                        QueueID = "orphan",
                        Name = "Orphan Queue Entries",
                    };
                }

                // The query runs synchronously and the result is wrapped in a completed task; the
                // untracked model stays usable after the scope is disposed.
                return Task.FromResult(model);
            }
        }

        public async Task DeleteQueueDefinition(string queueId)
        {
            // Null or empty ids are rejected before any scope or database access.
            if (string.IsNullOrEmpty(queueId)) throw new Exception("Invalid queue ID.");

            logger.LogInformation("Deleting queue definition: {QueueId}", queueId);

            using (var scope = serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                var data = dbContext.QueueDefinitions.SingleOrDefault(d => d.QueueID == queueId);
                // An unknown id is ignored, so deleting the same queue twice does not fail.
                if (data != null)
                {
                    dbContext.QueueDefinitions.Remove(data);

                    await dbContext.SaveChangesAsync();
                }
            }
        }

        public async Task<IEnumerable<QueueDefinitionModel>> ListQueueDefinitions()
        {
            using (var scope = serviceProvider.CreateScope())
            {
                // ToListAsync loads every row before the Select and OrderBy run, so mapping and
                // sorting happen in memory. The result is ordered by Name, then RemoteAETitle.
                return (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>()
                                .QueueDefinitions
                                .Include(r => r.DataTransformRules)
                                .AsNoTracking()
                                .ToListAsync())
                            .Select((QueueDefinition data) =>
                            {
                                return data.ToModel();
                            })
                            .OrderBy((QueueDefinitionModel d) => d.Name)
                            .ThenBy((QueueDefinitionModel d) => d.RemoteAETitle);
            }
        }

        public async Task<QueueDefinitionModel> SaveQueueDefinition(QueueDefinitionModel model)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                QueueDefinition? data = null;
                // A non-empty QueueID must match exactly one row or Single throws; no new
                // definition is created for an unknown id. The entity is tracked so the
                // assignments below are saved.
                if (!string.IsNullOrEmpty(model.QueueID))
                    data = dbContext.QueueDefinitions.Include(r => r.DataTransformRules).Single(r => r.QueueID == model.QueueID);

                data ??= new QueueDefinition();

                // Every setting is copied from the model, so fields the caller leaves at default
                // overwrite stored values.
                data.Name = model.Name;
                data.LocalAETitle = model.LocalAETitle;
                data.MasqueradeAETitle = model.MasqueradeAETitle;
                data.RemoteAETitle = model.RemoteAETitle;
                data.RemoteHost = model.RemoteHost;
                data.RemotePort = model.RemotePort;
                data.RequireTLS = model.RequireTLS;
                data.IgnoreSSLPolicyErrors = model.IgnoreSSLPolicyErrors;
                data.MaxAsyncOpsInvoked = model.MaxAsyncOpsInvoked;
                data.MaxAsyncOpsPerformed = model.MaxAsyncOpsPerformed;
                data.MaxImageSizeKilobytes = model.MaxImageSizeKilobytes;
                data.EnableTCPNoDelay = model.EnableTCPNoDelay;
                data.MaxPDVsPerPDU = model.MaxPDVsPerPDU;
                data.MaxRetries = model.MaxRetries;
                data.MinSendDurationSecs = model.MinSendDurationSecs;
                data.TransmissionRate = model.TransmissionRate;
                data.SendTimeoutSecs = model.SendTimeoutSecs;
                data.IdleEchoIntervalSecs = model.IdleEchoIntervalSecs;
                data.IdleWaitIntervalMillisecs = model.IdleWaitIntervalMillisecs;

                // A new entity may start with a null collection, so it gets an empty list before
                // rules are added.
                if (data.DataTransformRules == null)
                {
                    data.DataTransformRules = new List<DataTransformRule>();
                }
                else
                {
                    // Removing from a collection while enumerating it would throw. Each rule is
                    // removed from both the navigation and the DbSet so its row is deleted.
                    var ruleDataQueue = new Queue<DataTransformRule>(data.DataTransformRules); //Use separate queue since we are modifying collection
                    while (ruleDataQueue.Count > 0)
                    {
                        var ruleData = ruleDataQueue.Dequeue();
                        data.DataTransformRules.Remove(ruleData);
                        dbContext.DataTransformRules.Remove(ruleData);
                    }
                }

                if (model.DataTransformRules != null)
                {
                    foreach (var rule in model.DataTransformRules)
                    {
                        // Validation allows the listed reserved names. The first invalid rule
                        // throws with its messages joined by newlines; because SaveChangesAsync
                        // has not run, nothing is persisted.
                        var validationResult = DataTransformRuleEvaluator.ValidateDataTransformRule(rule.TagPath, rule.TagName, rule.ActionName, rule.Value,
                                                                        new string[] { "_DateTime", "_SourceAETitle", "_QueueName" });

                        if (!validationResult.IsValid) throw new Exception(String.Join('\n', validationResult.ErrorMessages));

                        // Each saved rule gets a new GUID, so rule ids change on every save.
                        // Enum.Parse throws if ActionName names no DicomDataTransformAction
                        // member.
                        var ruleData = new DataTransformRule()
                        {
                            RuleID = Guid.NewGuid().ToString(),
                            TagName = rule.TagName,
                            Action = Enum.Parse<DicomDataTransformAction>(rule.ActionName),
                            Value = rule.Value,
                        };

                        dbContext.DataTransformRules.Add(ruleData);
                        data.DataTransformRules.Add(ruleData);
                    }
                }

                // Only a definition without an id is added; an existing one is already tracked.
                if (string.IsNullOrEmpty(data.QueueID))
                {
                    data.QueueID = Guid.NewGuid().ToString();
                    dbContext.QueueDefinitions.Add(data);
                }

                // One save commits the rule deletions, rule inserts, and field updates together.
                await dbContext.SaveChangesAsync();

                // The returned model carries any generated QueueID, which is how callers learn a
                // new definition's id.
                return data.ToModel();
            }
        }
    }
}
