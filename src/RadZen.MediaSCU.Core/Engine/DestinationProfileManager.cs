/*
 * Keeps the list of destination profiles and tracks the one currently chosen. It also remembers
 * the most recently chosen profile across runs by storing its ID in AppConfiguration. The list is
 * loaded from the database on first access and then cached, and saving or removing a profile
 * updates both the cache and the database. Saving any profile also copies its AE titles, host and
 * port onto every queued entry and persists each one.
 */
using Autofac;
using Dicom.Log;
using Soltelin.DependencyInjection;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RadZen.MediaSCU.Engine
{
    public class DestinationProfileManager : IDestinationProfileManager
    {
        private readonly IDatabaseService databaseService;
        private readonly IQueueEntryManager queueEntryManager;

        private DestinationProfile currentDestinationProfile;
        private List<DestinationProfile> destinationProfiles;

        public DestinationProfileManager()
        {
            databaseService = ContainerManager.Instance.ApplicationContainer.Resolve<IDatabaseService>();
            queueEntryManager = ContainerManager.Instance.ApplicationContainer.Resolve<IQueueEntryManager>();
        }

        #region Properties

        public DestinationProfile CurrentDestinationProfile { 
            get => currentDestinationProfile; 
            set
            {
                // A null value clears the current profile but leaves the stored most-recent ID as
                // it was.
                currentDestinationProfile = value;
                if(value != null)
                {
                    MostRecentDestinationProfile = value;
                }
            }
        }

        public List<DestinationProfile> DestinationProfiles {
            get
            {
                // Loaded only on first access. Later reads return the same list instance, which
                // Save and Remove edit in place.
                if (destinationProfiles == null)
                {
                    destinationProfiles = databaseService.ListDestinationProfiles().ToList();
                }
                return destinationProfiles;
            }
        }

        public DestinationProfile MostRecentDestinationProfile {
            get
            {
                // Rereads the config from the database on each access, then looks the ID up in the
                // cached list. An ID with no matching profile also yields null.
                var profileID = databaseService.GetConfig<AppConfiguration>().MostRecentDestinationProfileID;
                if (string.IsNullOrEmpty(profileID))
                {
                    return null;
                }      

                return GetDestinationProfile(profileID);
            }
            private set
            {
                if (value != null)
                {
                    // Rereads the stored config so that only the profile ID changes before the
                    // whole record is saved.
                    var appConfig = databaseService.GetConfig<AppConfiguration>();
                    appConfig.MostRecentDestinationProfileID = value.ProfileID;
                    databaseService.SaveConfig(appConfig);
                }
            }
        }

        #endregion

        #region Methods

        public DestinationProfile GetDestinationProfile(string profileID)
        {
            return DestinationProfiles.Where(d => d.ProfileID == profileID).FirstOrDefault();
        }

        public void SaveDestinationProfile(DestinationProfile profile)
        {
            bool isNewProfile = false;
            // An empty ID marks a new profile: it gets a new GUID string and joins the cached list
            // before the database write. Profiles that already have an ID are only written to the
            // database.
            if(string.IsNullOrEmpty(profile.ProfileID))
            {
                profile.ProfileID = Guid.NewGuid().ToString();
                isNewProfile = true;
                DestinationProfiles.Add(profile);
            }

            databaseService.SaveDestinationProfile(profile);

            // Foreach queued QueueEntry, update the send settings
            foreach(var queueEntry in queueEntryManager.QueuedQueueEntries)
            {
                // The saved profile's settings overwrite these fields on every queued entry,
                // whichever profile it was queued under. ProfileID is left unchanged.
                queueEntry.SourceAETitle = profile.LocalAETitle;
                queueEntry.DestAETitle = profile.RemoteAETitle;
                queueEntry.DestHost = profile.RemoteHost;
                queueEntry.DestPort = profile.RemotePort;

                queueEntryManager.SaveQueueEntry(queueEntry);
            }

            if (isNewProfile)
            {
                // Making a new profile current also stores its ID as the most recent one in the
                // config.
                CurrentDestinationProfile = profile; 
            }
        }

        public void RemoveDestinationProfile(DestinationProfile profile)
        {
            // Removes it from the cache first, then deletes the stored record. A profile with no
            // database Id is only dropped from the cache.
            DestinationProfiles.Remove(profile);
            databaseService.DeleteDestinationProfile(profile);
        }

        #endregion
    }
}
