/*
 * Seeds a source database of the given type with two queue entries and a target that already holds
 * entry b. It then runs MigrateDatabaseTypeTask.MigrateApplicationDb and checks that the target
 * ends with entry a copied and entry b unchanged. Each run uses its own temporary folder and, for
 * a PostgreSQL target, a freshly named database, and both are removed afterwards.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Services;
using RadZen.ImageInterchange.Services.Database;

namespace RadZen.ImageInterchange.Tests
{
    public class MigrateTests
    {
        /// <summary>PostgreSQL rows need INTERCHANGE_TEST_POSTGRES, e.g. "Host=127.0.0.1;Port=5432;Username=postgres"; without it they return at once.</summary>
        [Theory]
        [InlineData("sqlite", "sqlite")]
        [InlineData("litedb", "sqlite")]
        [InlineData("sqlite", "postgres")]
        public void MigrateAppDb_CopiesQueueEntriesIntoTheTarget_AndSkipsExistingOnes(string fromType, string toType)
        {
            var postgres = Environment.GetEnvironmentVariable("INTERCHANGE_TEST_POSTGRES");
            if (toType == "postgres" && string.IsNullOrEmpty(postgres))
            {
                return;
            }
            var folder = Directory.CreateTempSubdirectory("migrate").FullName;
            // LiteDB takes a Filename= connection string and SQLite takes Data Source=, while the
            // PostgreSQL target appends a random database name to the server string from the
            // environment.
            var from = fromType == "litedb" ? $"Filename={folder}/from.db" : $"Data Source={folder}/from.db";
            var to = toType == "postgres" ? $"{postgres};Database=interchange_{Guid.NewGuid():N}" : $"Data Source={folder}/to.db";
            // Entry a carries a trailing NUL in its patient name, and the assertion below expects
            // it to arrive without it.
            var entries = new[] { new QueueEntry { QueueEntryID = "a", PatientName = "Doe^Jane\0", Status = QueueStatus.Sent }, new QueueEntry { QueueEntryID = "b", Status = QueueStatus.Error } };
            if (fromType == "litedb")
            {
                using var source = new LiteDatabase(from);
                source.GetCollection<QueueEntry>("queueEntries").InsertBulk(entries);
            }
            else
            {
                using var source = new ApplicationDbContext(fromType, from);
                source.Database.Migrate();
                source.QueueEntries.AddRange(entries);
                source.SaveChanges();
            }
            using (var target = new ApplicationDbContext(toType, to))
            {
                target.Database.Migrate();
                target.QueueEntries.Add(new QueueEntry { QueueEntryID = "b", PatientName = "kept", Status = QueueStatus.Queued });
                target.SaveChanges();
            }

            new MigrateDatabaseTypeTask(fromType, from, toType, to).MigrateApplicationDb();

            using var check = new ApplicationDbContext(toType, to);
            // Entry b keeps the target's values ("kept", Queued) instead of the source's Error
            // status, so existing IDs are skipped and not overwritten.
            Assert.Equal(new[] { ("a", "Doe^Jane", QueueStatus.Sent), ("b", "kept", QueueStatus.Queued) },
                check.QueueEntries.OrderBy(e => e.QueueEntryID).AsEnumerable().Select(e => (e.QueueEntryID, e.PatientName, e.Status)));
            if (toType == "postgres")
            {
                check.Database.EnsureDeleted();
            }
            // Pooled SQLite connections keep the database files open, so the pools are cleared
            // before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }
}
