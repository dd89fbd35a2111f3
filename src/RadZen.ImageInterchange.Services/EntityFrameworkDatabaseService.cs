/*
 * Stores and queries queue entries through an Entity Framework context, turning each
 * IDatabaseService call into a LINQ query or a tracked change. The constructor applies pending
 * migrations before any query runs. A process-wide flag and semaphore guard that step, so once one
 * instance has migrated, later ones skip it. Each write method calls SaveChanges at once, so no
 * change waits for a later call.
 */
using Microsoft.EntityFrameworkCore;
using RadZen.ImageInterchange.Services.Database;
using RadZen.ImageInterchange.Common.Data;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace RadZen.ImageInterchange.Services
{
    public class EntityFrameworkDatabaseService : IDatabaseService
    {
        private readonly ILogger<EntityFrameworkDatabaseService> logger;
        private readonly ApplicationDbContext dbContext;

        /// <summary>
        /// Static, so it is shared by every instance in the process, whichever scope created it.
        /// </summary>
        private static bool isDatabaseCreated = false;
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public EntityFrameworkDatabaseService(ILogger<EntityFrameworkDatabaseService> logger, ApplicationDbContext dbContext)
        {
            this.logger = logger;
            this.dbContext = dbContext;

            //Note - this code is required to make automated migrations work
            semaphore.Wait();
            try
            {
                // The semaphore held here serialises this check, so two instances built at once in
                // different scopes cannot both run Migrate. The flag is set only after Migrate
                // returns, so if migration throws, the next instance tries again.
                if (!isDatabaseCreated)
                {
                    logger.LogInformation("Applying any required EF migrations.");
                    dbContext.Database.Migrate();
                    isDatabaseCreated = true;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void DeleteAllQueueEntries()
        {
            // Loads every row so the context tracks it; RemoveRange marks all of them deleted and
            // one SaveChanges removes them together.
            var entries = dbContext.QueueEntries.AsEnumerable();
            dbContext.QueueEntries.RemoveRange(entries);
            dbContext.SaveChanges();
        }

        public void DeleteQueueEntry(QueueEntry entry)
        {
            dbContext.QueueEntries.Remove(entry);
            dbContext.SaveChanges();
        }

        public QueueEntry GetQueueEntry(string entryId)
        {
            // Gives null when no entry has that ID.
            return dbContext.QueueEntries.Where(e => e.QueueEntryID == entryId).FirstOrDefault();
        }

        public IEnumerable<QueueEntry> ListQueueEntries()
        {
            return dbContext.QueueEntries.ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename)
        {
            return dbContext.QueueEntries.Where(e => e.Filename == filename).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(QueueStatus status)
        {
            return dbContext.QueueEntries.Where(e => e.Status == status).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status)
        {
            // Contains on the passed collection becomes an SQL IN list; an empty collection
            // matches no rows.
            return dbContext.QueueEntries.Where(e => status.Contains(e.Status)).ToList();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByUIDs(string studyUID, string instanceUID)
        {
            return dbContext.QueueEntries.Where(e => e.StudyUID == studyUID && e.InstanceUID == instanceUID).ToList();
        }

        public void PerformDatabaseMaintenance()
        {
        }

        public void CreateQueueEntry(QueueEntry entry)
        {
            // A caller-supplied ID is kept. Only a null or empty one is replaced by a new GUID
            // string, and that string is written back onto the passed entry.
            if(string.IsNullOrEmpty(entry.QueueEntryID))
            {
                entry.QueueEntryID = Guid.NewGuid().ToString();
            }
            dbContext.QueueEntries.Add(entry);
            dbContext.SaveChanges();
        }

        public void UpdateQueueEntry(QueueEntry entry)
        {
            // Update marks the whole entity as modified, so every column is written, not only the
            // changed ones.
            dbContext.QueueEntries.Update(entry);
            dbContext.SaveChanges();
        }
    }
}
