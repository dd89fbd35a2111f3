/*
 * Keeps queue entries in an embedded LiteDB file behind the same IDatabaseService calls as the
 * relational store. The constructor works out an absolute file path from the configured or default
 * connection string. LoadDatabase then creates the folder, opens the database and ensures indexes
 * on the queried fields. Every operation fetches the queueEntries collection through
 * GetQueueEntriesCollection, which waits on a static semaphore that PerformDatabaseMaintenance
 * holds while it rebuilds the file. Read methods check Count first and give an empty list, or null
 * for a single lookup, when the collection is empty.
 */
using RadZen.ImageInterchange.Common.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.ImageInterchange.Common.OptionModels;
using LiteDB;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace RadZen.ImageInterchange.Services
{
    public class LiteDbDatabaseService : IDatabaseService
    {
        private readonly ILogger<LiteDbDatabaseService> logger;
        private readonly DatabaseServiceOptions databaseOptions;

        private readonly string connectionString;
        private readonly string dbFilename;
        private LiteDatabase db;

        /// <summary>
        /// Evaluated on each read against the process's current directory, e.g. a current directory
        /// of /srv gives /srv/data/db.
        /// </summary>
        private static string DefaultStoragePath => Path.Combine(Directory.GetCurrentDirectory(), "data", "db");
        /// <summary>
        /// Static, so the rebuild lock is shared by every instance in the process.
        /// </summary>
        private static SemaphoreSlim dbMaintenanceSemaphore = new SemaphoreSlim(1, 1);

        public LiteDbDatabaseService(ILogger<LiteDbDatabaseService> logger, IOptions<DatabaseServiceOptions> databaseOptions)
        {
            this.logger = logger;
            this.databaseOptions = databaseOptions.Value;

            // With no configured connection string, a shared-mode app.db under DefaultStoragePath
            // is used; that path is already rooted, so the block below keeps it unchanged.
            connectionString = string.IsNullOrEmpty(this.databaseOptions?.ConnectionString) ? $@"Filename={Path.Combine(DefaultStoragePath, "app.db")}; Mode=Shared;" : this.databaseOptions.ConnectionString;
            if (!string.IsNullOrEmpty(connectionString))
            {
                // Captures the text after Filename= up to the next semicolon or the end. For
                // example, Filename=data/app.db;Mode=Shared with current directory /srv gives
                // dbFilename /srv/data/app.db, and that absolute path is written back into the
                // connection string so LiteDB opens the same file the log names.
                var re = new Regex(@"Filename\s*=\s*([^;]+)\s*(?:;|$)");
                var m = re.Match(connectionString);
                if (m.Success && m.Groups.Count > 1)
                {
                    var filename = m.Groups[1].Value;
                    if (!Path.IsPathRooted(filename))
                    {
                        dbFilename = Path.Combine(Directory.GetCurrentDirectory(), filename);
                        connectionString = connectionString.Replace(filename, dbFilename);
                    }
                    else
                    {
                        dbFilename = filename;
                    }
                }
            }

            LoadDatabase();
            logger.LogInformation("Initialised application database service. Database file: " + dbFilename);
        }

        public void PerformDatabaseMaintenance()
        {
            dbMaintenanceSemaphore.Wait();
            try
            {
                // Rebuild rewrites the database file; holding the semaphore makes
                // GetQueueEntriesCollection calls wait until it ends.
                db.Rebuild();
            }
            finally
            {
                dbMaintenanceSemaphore.Release();
            }
        }

        private void LoadDatabase()
        {
            logger.LogDebug("Loading application database.");
            var directory = Path.GetDirectoryName(dbFilename);
            // Creates the folder first, so a fresh path such as the default data/db can receive a
            // new file.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            db = new LiteDatabase(connectionString, null);

            var queueEntriesCollection = GetQueueEntriesCollection(db);
            // Non-unique indexes, set by the false argument, on the fields the Find queries below
            // filter by.
            queueEntriesCollection.EnsureIndex(x => x.QueueEntryID, false);
            queueEntriesCollection.EnsureIndex(x => x.Status, false);
            queueEntriesCollection.EnsureIndex(x => x.Filename, false);
            queueEntriesCollection.EnsureIndex(x => x.InstanceUID, false);
        }

        public ILiteCollection<QueueEntry> GetQueueEntriesCollection(LiteDatabase db)
        {
            dbMaintenanceSemaphore.Wait();
            try
            {
                return db.GetCollection<QueueEntry>("queueEntries");
            }
            finally
            {
                dbMaintenanceSemaphore.Release();
            }
        }

        public IEnumerable<QueueEntry> ListQueueEntries()
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                return col.FindAll().ToList();
            }
            return new List<QueueEntry>();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(QueueStatus status)
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                // Status is matched by its enum name text, not its number, which fits LiteDB's
                // default mapping of enums to strings.
                return col.Find(Query.EQ(nameof(QueueEntry.Status), status.ToString())).ToList();
            }
            return new List<QueueEntry>();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status)
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                // Each status becomes a name string for an IN query; an empty set matches nothing.
                IEnumerable<BsonValue> statusValues = status.Select(s => new BsonValue(s.ToString()));
                return col.Find(Query.In(nameof(QueueEntry.Status), statusValues)).ToList();
            }
            return new List<QueueEntry>();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename)
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                return col.Find(Query.EQ(nameof(QueueEntry.Filename), filename)).ToList();
            }
            return new List<QueueEntry>();
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByUIDs(string studyUID, string instanceUID)
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                return col.Find(Query.And(
                    Query.EQ(nameof(QueueEntry.StudyUID), studyUID),
                    Query.EQ(nameof(QueueEntry.InstanceUID), instanceUID))).ToList();
            }
            return new List<QueueEntry>();
        }

        public QueueEntry GetQueueEntry(string entryId)
        {
            ILiteCollection<QueueEntry> col = GetQueueEntriesCollection(db);
            if (col.Count() > 0)
            {
                return col.FindOne(Query.EQ(nameof(QueueEntry.QueueEntryID), entryId));
            }
            return null;
        }

        public void CreateQueueEntry(QueueEntry entry)
        {
            GetQueueEntriesCollection(db).Insert(entry);
        }

        public void UpdateQueueEntry(QueueEntry entry)
        {
            GetQueueEntriesCollection(db).Update(entry);
        }

        public void DeleteQueueEntry(QueueEntry entry)
        {
            // Deletes by the LiteDB document Id, not by QueueEntryID, so the passed entry must
            // carry the Id it was stored with.
            GetQueueEntriesCollection(db).Delete(entry.Id);
        }

        public void DeleteAllQueueEntries()
        {
            var col = GetQueueEntriesCollection(db);
            // Removes documents one at a time by Id; an empty collection leaves the loop with
            // nothing to do.
            foreach (var objId in col.FindAll().Select(e=>e.Id))
            {
                col.Delete(objId);
            }
        }
    }
}
