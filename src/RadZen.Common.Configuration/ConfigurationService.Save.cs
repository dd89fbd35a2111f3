/*
 * Stores a configuration under the name of its runtime type, replacing any copy already stored,
 * then puts the same object in the cache.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration.Data;

namespace RadZen.Common.Configuration
{
    public partial class ConfigurationService
    {
        /// <summary>
        /// Save (or update) a configuration object, keyed by its type name as <see cref="LoadConfig"/> finds it.
        /// </summary>
        public void SaveConfig(ConfigurationData config)
        {
            string typeName = config.GetType().Name;
            logger.LogDebug($"Saving configuration [{typeName}].");

            // Waits for backupSemaphore first and then semaphore, and releases them in reverse
            // order in finally, so both are freed even when the database write throws.
            backupSemaphore.Wait();
            semaphore.Wait();
            try
            {
                using (var db = LoadDatabase())
                {
                    var configCollection = GetConfigCollection(db);
                    // Deleting every document with this name first leaves exactly one per type. It
                    // also lets a kept Id be reused on a later save without a duplicate key.
                    configCollection.DeleteMany(c => c["Name"].AsString == typeName);
                    config.Id ??= LiteDB.ObjectId.NewObjectId();
                    var document = db.Mapper.ToDocument(config.GetType(), config);
                    document["Name"] = typeName;
                    configCollection.Insert(document);
                }

                configCache.Set(typeName, config, DefaultCacheEntryOptions);
            }
            finally
            {
                semaphore.Release();
                backupSemaphore.Release();
            }
        }
    }
}
