/*
 * Opens a LiteDB file under the user's local data folder and exposes typed operations on three
 * collections: destination profiles, queue entries and configuration records. Initialise runs once
 * from the constructor; it creates the folder if needed, opens and rebuilds the file, and ensures
 * the indexes. Configuration records are stored as raw BSON documents found by a Name field
 * matching a type name. Profiles and queue entries are mapped classes, and their database Id
 * decides between insert and update.
 */
using Dicom.Log;
using LiteDB;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Globals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SysEnv = System.Environment;


namespace RadZen.MediaSCU.Services
{
    public class DatabaseService : IDatabaseService
    {
        private string dbFilename;
        private LiteDatabase db;

        private ILiteCollection<DestinationProfile> destinationProfileCollection;
        private ILiteCollection<QueueEntry> queueEntryCollection;
        private ILiteCollection<BsonDocument> configCollection;

        #region Properties
        /// <summary>
        /// On Windows the base is the LocalAppData variable, elsewhere HOME, giving for example
        /// HOME/RadZen MediaSCU/data/db. The chosen variable must be set, because Path.Combine
        /// throws on a null part.
        /// </summary>
        private static string DefaultStoragePath =>
           Path.Combine(
               Environment.GetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "LocalAppData" : "HOME"),
               "RadZen MediaSCU",
               "data",
               "db"
               );
        #endregion Properties

        #region  Constructors

        public DatabaseService()
        {
            Initialise();
        }
        #endregion

        private void Initialise()
        {
            string storagePath = DefaultStoragePath;

            if (!Directory.Exists(storagePath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(storagePath);
            }

            dbFilename = Path.Combine(storagePath, "mediascu.db");

            db = new LiteDatabase(dbFilename);
            // Rebuild rewrites the data file on every start, before any collection is opened.
            db.Rebuild();

            #region Destination Profile

            destinationProfileCollection = db.GetCollection<DestinationProfile>("destProfile");
            destinationProfileCollection.EnsureIndex(x => x.ProfileID);
            #endregion


            #region Queue Entries

            queueEntryCollection = db.GetCollection<QueueEntry>("queueEntries");

            queueEntryCollection.EnsureIndex(x => x.QueueEntryID);
            queueEntryCollection.EnsureIndex(x => x.PatientName);
            queueEntryCollection.EnsureIndex(x => x.ProfileID);
            queueEntryCollection.EnsureIndex(x => x.StudyUID);
            queueEntryCollection.EnsureIndex(x => x.Status);

            #endregion
            // Config uses untyped documents, so GetConfig can map each one to whichever class asks
            // for it. The Name index backs that lookup.
            configCollection = db.GetCollection("config");
            configCollection.EnsureIndex("Name");
        }

        #region Configuration
        public T GetConfig<T>() where T : new()
        {
            var typeName = typeof(T).Name;

            // Matches on the short type name, for example AppConfiguration. If no record exists, a
            // new T with default values is returned but not saved.
            var configItem = configCollection.Find(x => x["Name"].AsString == typeName).FirstOrDefault();
            if (configItem != null)
            {
                return db.Mapper.ToObject<T>(configItem);
            }
            return new T();
        }

        public void SaveConfig(Configuration config)
        {
            // A record without an Id gets a new ObjectId, so Upsert inserts it. Later saves carry
            // the same Id and replace the record.
            config.Id ??= ObjectId.NewObjectId();
            var bsonDoc = db.Mapper.ToDocument(config);
            configCollection.Upsert(bsonDoc);
        }


        #endregion

        #region Destination Profile Management

        public IEnumerable<DestinationProfile> ListDestinationProfiles()
        {
            return destinationProfileCollection.FindAll();
        }

        public DestinationProfile SaveDestinationProfile(DestinationProfile profile)
        {
            // A null Id means the profile is not stored yet. Insert returns the new Id, which is
            // kept on the object so the next save updates instead of inserting again.
            if (profile.Id == null)
            {
                profile.Id = destinationProfileCollection.Insert(profile);
            }
            else
            {
                destinationProfileCollection.Update(profile);
            }

            return profile;
        }

        public void DeleteDestinationProfile(DestinationProfile profile)
        {
            if (profile != null && profile.Id != null)
            {
                destinationProfileCollection.Delete(profile.Id);
            }
        }
        #endregion

        #region Queue Entry Management

        public QueueEntry GetQueueEntry(string queueEntryId)
        {
            // Skip 0 and limit int.MaxValue return every match; only the first is used.
            return queueEntryCollection.Find(r => r.QueueEntryID == queueEntryId, 0, int.MaxValue).FirstOrDefault();
        }

        public IEnumerable<QueueEntry> ListAllQueueEntries()
        {
            return queueEntryCollection.FindAll();
        }

        public IEnumerable<QueueEntry> ListQueueEntries(QueueStatus status)
        {
            return queueEntryCollection.Find(s => s.Status == status, 0, int.MaxValue);
        }

        public IEnumerable<QueueEntry> ListQueueEntries(params QueueStatus[] status)
        {
            // Loads all entries and filters them in memory; an empty status list returns nothing.
            return queueEntryCollection.FindAll().Where(s => status.Contains(s.Status));
        }

        public QueueEntry SaveQueueEntry(QueueEntry entry)
        {
            if (entry.Id == null)
            {
                entry.Id = queueEntryCollection.Insert(entry);
            }
            else
            {
                queueEntryCollection.Update(entry);
            }

            return entry;
        }

        public void DeleteQueueEntry(string queueEntryId)
        {
            // Removes every entry carrying this QueueEntryID, not just the first.
            queueEntryCollection.DeleteMany(r => r.QueueEntryID == queueEntryId);
        }

        public void DeleteQueueEntry(ObjectId entryId)
        {
            queueEntryCollection.Delete(entryId);
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename, QueueStatus status)
        {
            return queueEntryCollection.Find(s => s.Filename == filename && s.Status == status, 0, int.MaxValue);
        }

        public IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename, IEnumerable<QueueStatus> status)
        {
            // Filters by filename in the database, then by status in memory.
            return queueEntryCollection.Find(s => s.Filename == filename).Where(s => status.Contains(s.Status));
        }
        #endregion

    }
}
