/*
 * Entity Framework Core context that chooses its database provider when options are built, using a
 * type string and a connection string. The configuration constructors read these from
 * "Database:Type" (default "Sqlite") and "Database:ConnectionString", while the third constructor
 * takes them as arguments. OnConfiguring turns them into a provider, and OnModelCreating maps the
 * five entity sets to tables with keys, indexes and cascading relationships.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Common.Data;

namespace RadZen.DCMQ.Database.Services
{
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// Every constructor assigns this, so the initializer value never survives construction.
        /// </summary>
        private readonly string DbType = "Sqlite";
        private readonly string ConnectionString;
        /// <summary>
        /// Used when options come from dependency injection; OnConfiguring still runs afterwards
        /// and adds the provider chosen from configuration.
        /// </summary>
        public ApplicationDbContext(IConfiguration configuration, DbContextOptions<ApplicationDbContext> options) : base(options)
        {
            DbType = configuration.GetValue<string>("Database:Type", "Sqlite");
            ConnectionString = configuration.GetValue<string>("Database:ConnectionString");
        }

        public ApplicationDbContext(IConfiguration configuration)
        {
            DbType = configuration.GetValue<string>("Database:Type", "Sqlite");
            ConnectionString = configuration.GetValue<string>("Database:ConnectionString");
        }

        public ApplicationDbContext(string dbType, string connectionString)
        {
            DbType = dbType;
            ConnectionString = connectionString;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Matching ignores case, so "SQLite" or "NPGSQL" also work; any other value adds no
            // provider, leaving only whatever the passed options already set.
            if (DbType.ToLowerInvariant() == "sqlite")
                optionsBuilder.UseSqlite(ConnectionString, d =>
                {
                    // Migrations for each provider are looked up in their own assembly rather than
                    // this one.
                    d.MigrationsAssembly("DCMQ.Database.Sqlite");
                });
            else if (DbType.ToLowerInvariant() == "npgsql")
                optionsBuilder.UseNpgsql(ConnectionString, d => d.MigrationsAssembly("DCMQ.Database.Npgsql"));
        }

        public DbSet<QueueDefinition> QueueDefinitions { get; set; }
        public DbSet<RoutingRule> RoutingRules { get; set; }
        public DbSet<RoutingRuleFilter> RoutingRuleFilters { get; set; }
        public DbSet<DataTransformRule> DataTransformRules { get; set; }
        public DbSet<QueueEntry> QueueEntries { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<QueueDefinition>().ToTable("QueueDefinition").HasKey(d => d.QueueID);
            modelBuilder.Entity<QueueDefinition>().HasIndex(d => d.Name);
            
            modelBuilder.Entity<DataTransformRule>().ToTable("DataTransformRule").HasKey(r => r.RuleID);
            // Deleting a QueueDefinition also deletes its transform rules.
            modelBuilder.Entity<DataTransformRule>()
                .HasOne(r => r.QueueDefinition)
                .WithMany(d => d.DataTransformRules)
                .HasForeignKey(r => r.QueueID)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<RoutingRule>().ToTable("RoutingRule").HasKey(r => r.RuleID);
            modelBuilder.Entity<RoutingRule>().HasIndex(e => e.QueueID);
            modelBuilder.Entity<RoutingRule>().HasIndex(e => e.SourceAETitle);
            modelBuilder.Entity<RoutingRule>().HasIndex(e => e.DestAETitle);
            modelBuilder.Entity<RoutingRule>().HasIndex(e => e.Modality);

            modelBuilder.Entity<RoutingRuleFilter>().ToTable("RoutingRuleFilter").HasKey(r => r.Id);
            modelBuilder.Entity<RoutingRuleFilter>().HasIndex(e => e.TagName);

            // Deleting a routing rule also deletes its filters.
            modelBuilder.Entity<RoutingRuleFilter>()
                .HasOne(r => r.RoutingRule)
                .WithMany(r => r.Filters)
                .HasForeignKey(r => r.RoutingRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            // An anonymous type with one member gives the same single-column key as QueueEntryID
            // alone.
            modelBuilder.Entity<QueueEntry>().ToTable("QueueEntry").HasKey(e => new { QueueEntryID = e.QueueEntryID });
            // Makes a QueueID and FileID pair unique, so adding the same file to one queue twice
            // fails when the changes are saved.
            modelBuilder.Entity<QueueEntry>().HasIndex(e => new { e.QueueID, e.FileID }).IsUnique();
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.QueueID);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => new { e.QueueID, e.SentDateTime });
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.Status);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.Filename);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => e.StudyID);
            modelBuilder.Entity<QueueEntry>().HasIndex(e => new { e.StudyUID, e.InstanceUID });
        }
    }
}
