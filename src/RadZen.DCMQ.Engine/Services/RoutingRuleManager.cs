/*
 * Reads and writes routing rules and their filters through an ApplicationDbContext from a new
 * dependency-injection scope for each call, so no context is kept between calls. Reads use
 * AsNoTracking and convert entities with ToModel. SaveRoutingRule updates the rule with the given
 * RuleID, or adds one with a generated GUID, and always replaces its whole filter list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services
{
    public class RoutingRuleManager
    {
        private readonly ILogger logger;
        private readonly IServiceProvider serviceProvider;

        public RoutingRuleManager(ILogger<RoutingRuleManager> logger, IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
        }

        public async Task<IEnumerable<RoutingRuleModel>> ListRoutingRules()
        {
            using (var scope = serviceProvider.CreateScope())
            {
                return (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>()
                                .RoutingRules
                                .Include(r => r.Filters)
                                .AsNoTracking()
                                .ToListAsync())
                            .Select(r => r.ToModel())
                            .ToList();
            }
        }

        public Task<RoutingRuleModel> GetRoutingRule(string ruleId)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                // Runs the query synchronously and wraps the result in a completed task. An
                // unknown ruleId yields null.
                var data = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().RoutingRules
                                .Include(r => r.Filters)
                                .AsNoTracking()
                                .SingleOrDefault(r => r.RuleID == ruleId);

                return Task.FromResult(data?.ToModel());
            }
        }

        public async Task<RoutingRuleModel> SaveRoutingRule(RoutingRuleModel model)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                RoutingRule data = null;
                if (!string.IsNullOrEmpty(model.RuleID))
                    data = dbContext.RoutingRules.Include(r => r.Filters).Single(r => r.RuleID == model.RuleID);

                if (data == null)
                {
                    // A new rule gets a GUID string id and an empty filter list, so the
                    // RemoveRange below has a list to work on.
                    data = new RoutingRule() { RuleID = Guid.NewGuid().ToString(), Filters = new List<RoutingRuleFilter>() };
                    dbContext.RoutingRules.Add(data);
                }

                data.SourceAETitle = model.SourceAETitle;
                data.DestAETitle = model.DestAETitle;
                data.Modality = model.Modality;
                data.QueueID = model.QueueID;

                // Old filter rows are deleted and replaced by new rows with new Guid ids instead
                // of being matched and updated. A null filter list in the model leaves the rule
                // with no filters.
                dbContext.RoutingRuleFilters.RemoveRange(data.Filters);
                data.Filters = (model.Filters ?? new List<RoutingRuleFilterModel>()).Select(f => new RoutingRuleFilter()
                {
                    Id = Guid.NewGuid(),
                    TagName = f.TagName,
                    Op = f.Op,
                    FilterString = f.FilterString
                }).ToList();

                // One SaveChangesAsync writes the rule and the filter changes together.
                await dbContext.SaveChangesAsync();

                logger.LogInformation("Routing rule {RuleId} saved for queue {QueueId}.", data.RuleID, data.QueueID);

                return data.ToModel();
            }
        }

        public async Task DeleteRoutingRule(string ruleId)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // An unknown ruleId does nothing instead of throwing.
                var data = dbContext.RoutingRules.SingleOrDefault(r => r.RuleID == ruleId);
                if (data != null)
                {
                    dbContext.RoutingRules.Remove(data);
                    await dbContext.SaveChangesAsync();
                }
            }
        }
    }
}
