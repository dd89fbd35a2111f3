/*
 * Stores and queries queue entries, queue definitions and routing rules through one injected
 * Entity Framework context. Each write method stages its change on the context's sets and then
 * calls SaveChanges, so every call saves on its own. Reads run LINQ queries and materialize them
 * with ToList, SingleOrDefault, FirstOrDefault or Count. The paginated listings build a filtered
 * query, apply one of three orderings, then run it twice: once to count all matches and once to
 * fetch a single page. Save methods choose between insert and update by whether the entity's
 * string key is empty.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RadZen.DCMQ.Common.Data;

namespace RadZen.DCMQ.Database.Services {
    /// <summary>
    /// A IDatabaseService implementation using Entity Framework.
    /// </summary>
    [Obsolete]
    public class EntityFrameworkDatabaseService : IDatabaseService {
        private readonly ILogger<EntityFrameworkDatabaseService> logger;
        /// <summary>
        /// Shared by every method; its change tracker holds the Add, Update and Remove state until
        /// the SaveChanges call that each write method makes.
        /// </summary>
        private readonly ApplicationDbContext dbContext;

        public EntityFrameworkDatabaseService(ILogger<EntityFrameworkDatabaseService> logger, ApplicationDbContext dbContext) {
            this.logger = logger;
            this.dbContext = dbContext;
        }

        public void DeleteAllQueueEntries() {
            // AsEnumerable loads every row as a tracked entity so RemoveRange can mark each one
            // deleted before SaveChanges issues the deletes; on an empty table there is nothing to
            // remove.
            var allEntries = dbContext.QueueEntries.AsEnumerable();
            dbContext.QueueEntries.RemoveRange(allEntries);
            dbContext.SaveChanges();
        }

        public void DeleteQueueEntry(QueueEntry entry) {
            // Remove marks the passed entry deleted, and the key it carries decides which row
            // goes.
            dbContext.QueueEntries.Remove(entry);
            dbContext.SaveChanges();
        }

        public QueueEntry GetQueueEntry(string entryId) {
            // FirstOrDefault returns null when no entry has this ID and does not throw if several
            // match, unlike the two-argument overload further down.
            return dbContext.QueueEntries
                .Where(e => e.QueueEntryID == entryId)
                .FirstOrDefault();
        }

        public IEnumerable<QueueEntry> ListQueueEntries() {
            return dbContext.QueueEntries.ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename) {
            return dbContext.QueueEntries
                .Where(e => e.Filename == filename).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(QueueStatus status) {
            return dbContext.QueueEntries
                .Where(e => e.Status == status).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status) {
            // Contains on the passed collection becomes a membership test on Status; an empty
            // collection matches no entries.
            return dbContext.QueueEntries
                .Where(e => status.Contains(e.Status)).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByUIDs(string studyUID, string instanceUID) {
            return dbContext.QueueEntries
               .Where(e => e.StudyUID == studyUID && e.InstanceUID == instanceUID).ToList();
        }

        public void PerformDatabaseMaintenance() {
        }

        /// <summary>
        /// CleanNulls runs before the entry is tracked, so whatever it changes is part of the saved
        /// state.
        /// </summary>
        public void SaveQueueEntry(QueueEntry entry, bool isNew = false) {
            entry.CleanNulls();
            // The single | evaluates both operands, and either an empty ID or isNew forces an
            // insert. Example: an entry with ID "x" and isNew true gets a fresh GUID and is added
            // as a new row, and any row keyed "x" is left as it was.
            if (String.IsNullOrEmpty(entry.QueueEntryID) | isNew) {
                entry.QueueEntryID = System.Guid.NewGuid().ToString();
                dbContext.QueueEntries.Add(entry);
            } else {
                // Update marks the whole entity modified, so all of its properties are written.
                dbContext.QueueEntries.Update(entry);
            }
            dbContext.SaveChanges();
        }

        public QueueDefinition GetQueueDefinition(string id) {
            // Include loads the DataTransformRules navigation by name so the rules come back with
            // the definition; SingleOrDefault returns null on no match and throws if two
            // definitions share the ID.
            return dbContext.QueueDefinitions.Include("DataTransformRules")
               .Where(d => d.QueueID == id)
               .SingleOrDefault();
        }

        public IEnumerable<QueueDefinition> ListQueueDefinitions() {
            return dbContext.QueueDefinitions.Include("DataTransformRules").ToList();
        }

        /// <summary>
        /// There is no isNew flag here: a definition with a non-empty QueueID always takes the
        /// update path, so a new definition must arrive with an empty ID.
        /// </summary>
        public void SaveQueueDefinition(QueueDefinition queueDef) {
            if (String.IsNullOrEmpty(queueDef.QueueID)) {
                queueDef.QueueID = System.Guid.NewGuid().ToString();
                dbContext.QueueDefinitions.Add(queueDef);
            } else {
                dbContext.QueueDefinitions.Update(queueDef);
            }
            dbContext.SaveChanges();
        }

        public void DeleteQueueDefinition(string id) {
            var queueDef = dbContext.QueueDefinitions.Where(d => d.QueueID == id).SingleOrDefault();
            // An ID with no matching definition leaves the method without a save.
            if (queueDef is not null) {
                dbContext.QueueDefinitions.Remove(queueDef);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Filters to one queue, orders by one of the three QueueEntryListOrder cases in the chosen
        /// direction, and returns one page together with the total number of matches.
        /// </summary>
        public PaginatedList<QueueEntry> ListQueueEntries(string queueId, int startRecord = 0, int pageSize = 500, QueueEntryListOrder orderBy = QueueEntryListOrder.ByReceivedDateTimeAsc, ListOrder order = ListOrder.Ascending) {
            var query = dbContext.QueueEntries
                .Where(e => e.QueueID == queueId);
            switch (orderBy) {
                case QueueEntryListOrder.ByPriority:
                    if (order == ListOrder.Ascending) {
                        // Entries with equal priority fall back to ascending ReceivedDateTime.
                        query = query.OrderBy(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        // Only the primary key is reversed; the tie-break stays ascending by
                        // ReceivedDateTime.
                        query = query.OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
                // This case still follows order, so with Descending it sorts by ReceivedDateTime
                // in descending order despite its name.
                case QueueEntryListOrder.ByReceivedDateTimeAsc:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.ReceivedDateTime);
                    }
                    break;
                case QueueEntryListOrder.ByStatusAndReceivedDateTime:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
            }
            // Count runs on the filtered, ordered query without paging, so RecordCount is the full
            // total; Skip and Take then fetch one page. Example: 1,234 matches with startRecord
            // 1000 and pageSize 500 give RecordCount 1234 and 234 Items. The two calls are
            // separate queries.
            return new PaginatedList<QueueEntry>() {
                StartRecord = startRecord,
                PageSize = pageSize,
                RecordCount = query.Count(),
                Items = query.Skip(startRecord).Take(pageSize).ToList(),
            };
        }

        /// <summary>
        /// Same ordering and paging as the queue listing, filtered by a single status.
        /// </summary>
        public PaginatedList<QueueEntry> ListQueueEntriesByStatus(QueueStatus status, string? queueId = null, int startRecord = 0, int pageSize = 500, QueueEntryListOrder orderBy = QueueEntryListOrder.ByReceivedDateTimeAsc, ListOrder order = ListOrder.Ascending) {
            IQueryable<QueueEntry> query = dbContext.QueueEntries.AsQueryable();
            // A null or empty queueId drops the queue filter, so matching entries from all queues
            // are listed.
            if (!string.IsNullOrEmpty(queueId)) {
                query = query.Where(e => e.QueueID == queueId);
            }
            query = query.Where(e => e.Status == status);
            switch (orderBy) {
                case QueueEntryListOrder.ByPriority:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
                case QueueEntryListOrder.ByReceivedDateTimeAsc:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.ReceivedDateTime);
                    }
                    break;
                case QueueEntryListOrder.ByStatusAndReceivedDateTime:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
            }
            return new PaginatedList<QueueEntry>() {
                StartRecord = startRecord,
                PageSize = pageSize,
                RecordCount = query.Count(),
                Items = query.Skip(startRecord).Take(pageSize).ToList(),
            };
        }

        /// <summary>
        /// Takes a set of statuses instead of one; an empty set gives RecordCount 0 and no Items.
        /// </summary>
        public PaginatedList<QueueEntry> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status, string? queueId = null, int startRecord = 0, int pageSize = 500, QueueEntryListOrder orderBy = QueueEntryListOrder.ByReceivedDateTimeAsc, ListOrder order = ListOrder.Ascending) {
            IQueryable<QueueEntry> query = dbContext.QueueEntries.AsQueryable();
            if (!string.IsNullOrEmpty(queueId)) {
                query = query.Where(e => e.QueueID == queueId);
            }
            query = query.Where(e => status.Contains(e.Status));
            switch (orderBy) {
                case QueueEntryListOrder.ByPriority:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
                case QueueEntryListOrder.ByReceivedDateTimeAsc:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.ReceivedDateTime);
                    }
                    break;
                case QueueEntryListOrder.ByStatusAndReceivedDateTime:
                    if (order == ListOrder.Ascending) {
                        query = query.OrderBy(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    } else {
                        query = query.OrderByDescending(r => r.Status).ThenBy(r => r.ReceivedDateTime);
                    }
                    break;
            }
            return new PaginatedList<QueueEntry>() {
                StartRecord = startRecord,
                PageSize = pageSize,
                RecordCount = query.Count(),
                Items = query.Skip(startRecord).Take(pageSize).ToList(),
            };
        }

        /// <summary>
        /// Counts one queue's entries, optionally narrowed by send time and status.
        /// </summary>
        public int GetQueueEntryCount(string queueId, DateTime? sentAfterDateTime, params QueueStatus[] status) {
            IQueryable<QueueEntry> query = dbContext.QueueEntries.Where(e => e.QueueID == queueId);
            if (sentAfterDateTime.HasValue) {
                // SentDateTime is compared with the cutoff's Ticks, so it is held as a tick count;
                // the test is strictly greater, so an entry sent exactly at the cutoff is not
                // counted.
                query = query.Where(e => e.SentDateTime > sentAfterDateTime.Value.Ticks);
            }
            // With no statuses passed, params yields an empty array and every status is counted;
            // the null test covers a caller passing null explicitly.
            if (status is not null && status.Length > 0) {
                query = query.Where(e => status.Contains(e.Status));
            }
            return query.Count();
        }

        public QueueEntry GetQueueEntry(string queueId, string entryId) {
            // Both the queue and the entry ID must match; SingleOrDefault throws if more than one
            // row does.
            return dbContext.QueueEntries.Where(e => e.QueueID == queueId && e.QueueEntryID == entryId).SingleOrDefault();
        }

        public void DeleteAllQueueEntries(string queueId) {
            // Only this queue's entries are loaded and marked deleted, and the single save removes
            // them together.
            var allQIds = dbContext.QueueEntries.Where(e => e.QueueID == queueId).ToList();
            dbContext.QueueEntries.RemoveRange(allQIds);
            dbContext.SaveChanges();
        }

        #region Routing Rules

        public RoutingRule GetRoutingRule(string ruleId) {
            return dbContext.RoutingRules.Where(r => r.RuleID == ruleId).SingleOrDefault();
        }

        public IEnumerable<RoutingRule> ListRoutingRules() {
            return dbContext.RoutingRules.ToList();
        }

        public void SaveRoutingRule(RoutingRule rule) {
            // As with definitions, an empty RuleID means insert with a new GUID and any other
            // value means update.
            if (String.IsNullOrEmpty(rule.RuleID)) {
                rule.RuleID = System.Guid.NewGuid().ToString();
                dbContext.RoutingRules.Add(rule);
            } else {
                dbContext.RoutingRules.Update(rule);
            }
            dbContext.SaveChanges();
        }

        public void DeleteRoutingRule(string ruleId) {
            var rule = dbContext.RoutingRules.Where(r => r.RuleID == ruleId).SingleOrDefault();
            if (rule is not null) {
                // Removing through the context rather than the RoutingRules set marks the entity
                // deleted in the same way.
                dbContext.Remove(rule);
                dbContext.SaveChanges();
            }
        }

        #endregion

    }

}
