/*
 * Stores application configuration objects in a LiteDB file, one document per configuration type
 * in the "config" collection, matched by the type's short name. The constructor works out the
 * database file and connection string once. Each operation then opens the database, works on the
 * collection and disposes it. Reads go through a size-limited in-memory cache, so only a cache
 * miss touches the file. A static semaphore keeps database work apart from backups, and a backup
 * holds it from BeginBackup until EndBackup.
 */
using LiteDB;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration.Data;
using RadZen.Common.Configuration.OptionModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace RadZen.Common.Configuration
{
    /// <summary>
    /// Application configuration service. Persists .NET objects to a LiteDB database.
    /// </summary>
    public partial class ConfigurationService : IConfigurationService
    {
        private readonly ILogger<ConfigurationService> logger;

        /// <summary>
        /// Static, so it is shared by every instance in the process.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Taken for database reads, resets and migrations, and held for a whole backup, so the
        /// backup stream is not read while these methods touch the file; static, so it is shared by
        /// all instances.
        /// </summary>
        private static readonly SemaphoreSlim backupSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Process-wide flag: the Name index is created on the first collection access and skipped
        /// afterwards.
        /// </summary>
        private static bool indexEnsured = false;
        private string connectionString;
        private string dbFilename;

        /// <summary>
        /// Each entry is added with Size 1, so SizeLimit 80 allows at most 80 cached configuration
        /// types at once.
        /// </summary>
        private readonly MemoryCache configCache;

        /// <summary>
        /// An entry expires after 30 seconds without a read and after 5 minutes in any case, so
        /// even a value read every few seconds is reloaded from the file at least every 5 minutes.
        /// </summary>
        private const int cacheSlidingExpirationSeconds = 30;
        private const int cacheAbsoluteExpirationMinutes = 5;

        /// <summary>
        /// the options, bound and injected by ASP.NET Core
        /// </summary>
        private readonly ConfigurationServiceOptions options;

        private static string DefaultStoragePath
        {
            get
            {
                // Relative to the process working directory, e.g. /app/data/db when started in
                // /app.
                return Path.Combine(Directory.GetCurrentDirectory(), @"data", @"db");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="options">The options. (Strict) DI must be available for this parameter.</param>
        public ConfigurationService(ILogger<ConfigurationService> logger, IOptions<ConfigurationServiceOptions> options)
        {
            this.logger = logger;

            this.options = options?.Value;

            this.configCache = new MemoryCache(new MemoryCacheOptions() { SizeLimit = 80 });

            // With no configured ConnectionString, the default names config.db under
            // DefaultStoragePath and opens it in exclusive mode.
            this.connectionString = this.options?.ConnectionString ?? "Filename=" + Path.Combine(DefaultStoragePath, "config.db") + "; Mode=Exclusive;";

            if (!string.IsNullOrEmpty(connectionString))
            {
                // Captures the path after Filename= up to the next semicolon or the end of the
                // string.
                var rx = new Regex("Filename\\s*=\\s*([^;]+)\\s*(?:;|$)");
                var m = rx.Match(connectionString);
                if (m.Success && m.Groups.Count > 1)
                {
                    string filename = m.Groups[1].Value;

                    // A relative path is made absolute against the working directory and written
                    // back into the connection string, so the database and the backup use the same
                    // file: Filename=data/config.db run from /app becomes
                    // Filename=/app/data/config.db.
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

            // Reached when the connection string is empty or has no Filename= part. Then the
            // obsolete ConfigurationStoragePath, or else the default path, gives the directory,
            // and the file path alone becomes the connection string.
            if (string.IsNullOrEmpty(dbFilename))
            {
                string path = this.options?.ConfigurationStoragePath ?? DefaultStoragePath;

                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(Directory.GetCurrentDirectory(), path);
                }

                dbFilename = Path.Combine(path, "config.db");
                connectionString = dbFilename;
            }

            logger.LogInformation($"Initialised configuration service. Database file: {dbFilename}");
        }

        /// <summary>
        /// Creates the file's directory if it is absent. The caller owns the returned database and
        /// must dispose it.
        /// </summary>
        private LiteDatabase LoadDatabase()
        {
            logger.LogDebug($"Loading configuration database.");
            string path = Path.GetDirectoryName(dbFilename);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return new LiteDatabase(connectionString);
        }

        private ILiteCollection<BsonDocument> GetConfigCollection(LiteDatabase db)
        {
            logger.LogDebug($"Retrieving configuration collection.");
            var configCollection = db.GetCollection("config");

            if (!indexEnsured)
            {
                configCollection.EnsureIndex("Name", false);
                indexEnsured = true;
            }

            return configCollection;
        }

        /// <summary>
        /// A new options object on each call; its Size of 1 counts against the cache's SizeLimit.
        /// </summary>
        private MemoryCacheEntryOptions DefaultCacheEntryOptions
        {
            get
            {
                return new MemoryCacheEntryOptions()
                {
                    Size = 1,
                    SlidingExpiration = TimeSpan.FromSeconds(cacheSlidingExpirationSeconds),
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpirationMinutes)
                };
            }
        }

        /// <summary>
        /// Migrate
        /// </summary>
        public void MigrateConfiguration<T>(string oldTypeName, string oldAssemblyName)
        {
            logger.LogDebug($"Migrating configuration.");

            // Held so a backup copy does not read a half-migrated file.
            backupSemaphore.Wait();
            try
            {
                using (var db = LoadDatabase())
                {
                    var configCollection = GetConfigCollection(db);
                    // Picks documents whose stored LiteDB _type contains both old names and
                    // replaces them with T's full name and assembly full name, so the documents
                    // map to T again.
                    var configs = configCollection.Find(Query.And(Query.Contains("_type", oldTypeName), Query.Contains("_type", oldAssemblyName)));
                    foreach (var c in configs)
                    {
                        c["_type"] = c["_type"].AsString.Replace(oldTypeName, typeof(T).FullName).Replace(oldAssemblyName, typeof(T).Assembly.FullName);
                        configCollection.Update(c);
                    }
                }
            }
            finally
            {
                backupSemaphore.Release();
            }
        }

        /// <summary>
        /// Retrieve an application configuration section by type name.
        /// </summary>
        public T GetConfig<T>() where T : ConfigurationData, new()
        {
            // Delegates to the non-generic overload; the new() constraint guarantees LoadConfig
            // can build a default.
            return GetConfig(typeof(T)) as T;
        }

        public object GetConfig(Type configType)
        {
            string typeName = configType.Name;

            logger.LogDebug($"Retrieving configuration [{typeName}].");

            // A hit returns the cached object itself, so callers share one instance until it
            // expires.
            if (!configCache.TryGetValue(typeName, out object config))
            {
                // Only a miss takes the backup lock, so cached reads go ahead during a backup.
                backupSemaphore.Wait();
                try
                {
                    using (var db = LoadDatabase())
                    {
                        config = LoadConfig(db, configType);
                    }

                    // A default created for a missing record is cached too, although nothing is
                    // written to the database.
                    configCache.Set(typeName, config, DefaultCacheEntryOptions);
                }
                finally
                {
                    backupSemaphore.Release();
                }
            }

            return config;
        }

        protected object LoadConfig(LiteDatabase db, Type configType)
        {
            string typeName = configType.Name;

            logger.LogDebug($"Loading configuration [{typeName}] from database.");
            var configCollection = GetConfigCollection(db);
            // Matches on the Name field against the type's short name. The filtering runs in
            // memory after every document is read.
            var configs = configCollection.FindAll().Where(c => c["Name"].AsString == typeName);
            var config = configs.FirstOrDefault();

            // Duplicate records are all deleted and a fresh default is returned: two documents
            // named MailSettings leave none, and the caller gets a new MailSettings().
            if (configs.Count() > 1)
            {
                configCollection.DeleteMany(c => c["Name"].AsString == typeName);
                config = null;
            }

            if (config != null)
            {
                logger.LogDebug($"Un-serializing configuration [{typeName}].");
                // The database's BsonMapper rebuilds an object of configType from the document.
                return db.Mapper.ToObject(configType, config);
            }
            else
            {
                logger.LogDebug($"Configuration [{typeName}] not found. Creating a default one.");
                // Builds the default through the public parameterless constructor.
                return configType.GetConstructor(new Type[] { }).Invoke(new object[] { });
            }
        }

        public void ResetConfig<T>()
        {
            backupSemaphore.Wait();
            try
            {
                var typeName = typeof(T).Name;
                logger.LogDebug($"Resetting configuration [{typeName}].");

                // Locks are taken in the order backupSemaphore, then semaphore.
                semaphore.Wait();
                try
                {
                    using (var db = LoadDatabase())
                    {
                        var configCollection = GetConfigCollection(db);
                        configCollection.DeleteMany(c => c["Name"].AsString == typeName);
                    }
                }
                finally
                {
                    semaphore.Release();
                }

                // Evicting the entry makes the next GetConfig read the database, which now yields
                // a new default.
                configCache.Remove(typeName);
            }
            finally
            {
                backupSemaphore.Release();
            }
        }

        public bool CanBackup
        {
            get
            {
                return true;
            }
        }

        public Stream BeginBackup()
        {
            // The lock stays held after this returns. Each call must be matched by one EndBackup,
            // and until then cache misses, resets and migrations wait. The caller owns the stream.
            backupSemaphore.Wait();

            logger.LogInformation($"Starting backup of Configuration database.");

            // Opens the resolved database path read-only.
            return new FileStream(this.dbFilename, FileMode.Open, FileAccess.Read);
        }

        public void EndBackup()
        {
            // Releases the lock taken in BeginBackup; it does not close the backup stream.
            backupSemaphore.Release();

            logger.LogInformation($"Ending backup of Configuration database.");
        }
    }
}
