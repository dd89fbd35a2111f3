/*
 * Contract for the destination profile list and the currently selected profile, with lookup by
 * ProfileID string and saving or removing a profile.
 */
using RadZen.MediaSCU.Data;

namespace RadZen.MediaSCU.Engine;

public interface IDestinationProfileManager
{
    DestinationProfile CurrentDestinationProfile { get; set; }
    DestinationProfile MostRecentDestinationProfile { get; }
    List<DestinationProfile> DestinationProfiles { get; }

    DestinationProfile GetDestinationProfile(string profileID);
    void SaveDestinationProfile(DestinationProfile profile);
    void RemoveDestinationProfile(DestinationProfile profile);
}
