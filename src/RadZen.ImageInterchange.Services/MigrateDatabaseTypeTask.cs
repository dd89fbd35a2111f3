/*
 * Copies queue entries from one application database into another of a different kind, e.g. from a
 * LiteDB file into PostgreSQL. The constructor opens the source, either as a LiteDB file or as an
 * EF context, and opens the target as an EF context. It applies EF migrations to each EF context
 * so the schema is current; failures there are logged but not rethrown. MigrateApplicationDb then
 * reads every source entry and adds those whose QueueEntryID is not yet in the target. It saves
 * each entry on its own and counts the migrated, skipped and failed ones.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Npgsql;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Services.Database;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RadZen.ImageInterchange.Services
{
    public class MigrateDatabaseTypeTask
    {
        private readonly string fromType;
        private readonly string fromConnectionString;
        private readonly string toType;
        private readonly string toConnectionString;

        private readonly LiteDatabase fromLiteDb;
        private readonly ApplicationDbContext sourceDbContext;
        private readonly ApplicationDbContext targetDbContext;
        private readonly JsonSerializer jsonSerializer;
        /// <summary>
        /// Type names, compared in lower case, that are opened through ApplicationDbContext rather
        /// than LiteDB.
        /// </summary>
        private readonly string[] efDbTypes = new string[] { "npgsql", "postgresql", "postgres", "sqlite", "mysql", "sqlserver" };

        public MigrateDatabaseTypeTask(string fromType, string fromConnectionString, string toType, string toConnectionString)
        {
            this.fromType = fromType;
            this.fromConnectionString = fromConnectionString;
            this.toType = toType;
            this.toConnectionString = toConnectionString;

            LogInfo($"Initializing application DB migration [{fromType}] --> [{toType}].");
            try
            {
                // The null-conditional calls let a null type fall through every branch instead of
                // throwing.
                if (fromType?.ToLower() == "litedb")
                {
                    Log.Information("Loading SOURCE LiteDB database.");
                    fromLiteDb = new LiteDatabase(fromConnectionString, null);
                }

                if (efDbTypes.Contains(fromType?.ToLower()))
                {
                    LogInfo("Initializing SOURCE Entity Framework DB context.");
                    sourceDbContext = new ApplicationDbContext(fromType, fromConnectionString);
                    LogInfo("Applying SOURCE EF database migrations.");
                    sourceDbContext.Database.Migrate();
                }

                if (efDbTypes.Contains(toType?.ToLower()))
                {
                    LogInfo("Initializing TARGET Entity Framework DB context.");
                    targetDbContext = new ApplicationDbContext(toType, toConnectionString);
                    LogInfo("Applying TARGET EF database migrations.");
                    targetDbContext.Database.Migrate();
                }

                // Routes Npgsql's own log output to Serilog.
                NpgsqlLoggingConfiguration.InitializeLogging(new Serilog.Extensions.Logging.SerilogLoggerFactory());
                jsonSerializer = JsonSerializer.CreateDefault();
            }
            catch (Exception e)
            {
                LogError(e, "Failed to initialize migration.");
            }
        }

        public void MigrateApplicationDb()
        {
            LogInfo("Migrating queue entries.");
            try
            {
                var queueEntries = ListSourceQueueEntries();
                int migrated = 0;
                int skipped = 0;
                int errors = 0;
                foreach (var entry in queueEntries)
                {
                    // Entries already present in the target are counted as skipped rather than
                    // added twice, so a repeated run copies only what is missing.
                    if (!targetDbContext.QueueEntries.Where(e => e.QueueEntryID == entry.QueueEntryID).Any())
                    {
                        try
                        {
                            entry.CleanNulls();
                            targetDbContext.QueueEntries.Add(entry);
                            // Saving per entry confines a failure to that one entry instead of the
                            // whole batch.
                            targetDbContext.SaveChanges();
                            migrated++;
                        }
                        catch (Exception e)
                        {
                            LogError(e, "Unable to migrate Queue Entry.");
                            // Detaching drops the failed entry from the target context's tracking,
                            // so the next SaveChanges does not try to insert it again.
                            targetDbContext.Entry(entry).State = EntityState.Detached;
                            using (var writer = new StringWriter())
                            {
                                // Logs the entry's full content as JSON next to the error.
                                jsonSerializer.Serialize(writer, entry);
                                LogError(writer.ToString());
                                errors++;
                            }
                        }
                    }
                    else
                    {
                        LogInfo("Skipping Queue Entry [" + entry.QueueEntryID + "] - record already exists in target DB.");
                        skipped++;
                    }
                }
                LogInfo($"Migrated queue entries: {migrated}");
                LogInfo($"Skipped: {skipped}");
                LogInfo($"Errors: {errors}");
            }
            catch (Exception e)
            {
                LogError(e, "Failed to migrate Queue Entries.");
                // Errors outside the per-entry handling, such as reading the source, end the run
                // and reach the caller wrapped in a new exception.
                throw new Exception("Failed to migrate Queue Entries.", e);
            }
        }

        private IEnumerable<QueueEntry> ListSourceQueueEntries()
        {
            if (fromType?.ToLower() == "litedb")
            {
                return fromLiteDb.GetCollection<QueueEntry>("queueEntries").FindAll();
            }
            else if (efDbTypes.Contains(fromType?.ToLower()))
            {
                // The EF branch loads all rows into a list before the copy loop starts.
                return sourceDbContext.QueueEntries.ToList();
            }
            // Any other source type, including null, ends here and is wrapped by
            // MigrateApplicationDb.
            throw new NotSupportedException("Unsupported FROM database type.");
        }

        private void LogInfo(string message)
        {
            Log.Information(message);
        }

        private void LogError(string message)
        {
            Log.Error(message);
        }

        private void LogError(Exception e, string message)
        {
            Log.Error(e, message);
        }
    }
}
