/*
 * An Entity Framework context for the queue entry table that can run on SQLite or PostgreSQL. When
 * built with a database type and connection string, it chooses the provider itself in
 * OnConfiguring. When built from DbContextOptions, it keeps the provider already in the options
 * and only points migrations at the matching assembly. Either way, migrations are taken from the
 * provider's assembly named by the two constants.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using RadZen.ImageInterchange.Common.Data;

namespace RadZen.ImageInterchange.Services.Database
{
    /// <summary>Queue entries in SQLite or PostgreSQL; migrations in ImageInterchange.Services.Sqlite / .Npgsql.</summary>
    public class ApplicationDbContext : DbContext
    {
        public const string SqliteMigrationsAssembly = "ImageInterchange.Services.Sqlite";
        public const string NpgsqlMigrationsAssembly = "ImageInterchange.Services.Npgsql";

        private readonly string dbType;
        private readonly string connectionString;

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public ApplicationDbContext(string dbType, string connectionString)
        {
            // The type is lower-cased once so matching ignores case: "PostgreSQL" matches
            // "postgresql". A null type selects the options path in OnConfiguring.
            this.dbType = dbType?.ToLowerInvariant();
            this.connectionString = connectionString;
        }

        public DbSet<QueueEntry> QueueEntries { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (dbType == "sqlite")
                optionsBuilder.UseSqlite(connectionString, o => o.MigrationsAssembly(SqliteMigrationsAssembly));
            else if (dbType == "npgsql" || dbType == "postgresql" || dbType == "postgres")
                optionsBuilder.UseNpgsql(connectionString, o => o.MigrationsAssembly(NpgsqlMigrationsAssembly));
            else if (dbType != null)
                throw new NotSupportedException("Unsupported database type: " + dbType);
            else if (optionsBuilder.Options.FindExtension<SqliteOptionsExtension>() != null)
                optionsBuilder.UseSqlite(o => o.MigrationsAssembly(SqliteMigrationsAssembly));
            else if (optionsBuilder.Options.FindExtension<NpgsqlOptionsExtension>() != null)
                optionsBuilder.UseNpgsql(o => o.MigrationsAssembly(NpgsqlMigrationsAssembly));

            // The migrations assemblies ship their migrations without a model snapshot.
            optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Maps to table QueueEntry keyed by QueueEntryID. The non-unique indexes serve lookups
            // by filename, by status and by the study and instance UID pair.
            modelBuilder.Entity<QueueEntry>().ToTable("QueueEntry").HasKey(e => e.QueueEntryID);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.Filename);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.Status);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => new { e.StudyUID, e.InstanceUID });
        }
    }
}
