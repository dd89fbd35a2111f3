/*
 * Each test builds a fresh MediaSCUApp, drives the engine or one of its managers, and then checks
 * both the in-memory queue and what the database holds. The tests cover adding and scanning files,
 * queuing for a destination, cancelling and removing entries, licence handling, destination
 * profiles and saved configuration.
 */
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Engine;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Services;
using Xunit;

namespace RadZen.MediaSCU.Tests;

// ContainerManager is static: the tests of this class run one after another
public class MediaSCUEngineTests
{
    [Fact]
    public void AddFiles_QueuesEachFileWithItsTags()
    {
        using var app = new MediaSCUApp();
        // Port 104 is never contacted in this test.
        var profile = app.AddDestination(104);
        var file = MediaSCUApp.WriteDicomFile(app.Folder, "a.dcm", "P1", "CT");

        app.Engine.AddFiles(new[] { file });

        var entry = Assert.Single(app.Get<IQueueEntryManager>().ActiveQueueEntries);
        // Compares every tag copied into the entry in one tuple. The SOP class name is expected to
        // be resolved from the file's SOP class UID.
        Assert.Equal((file, QueueStatus.None, "P1", "Doe^Jane", "1.2.3.4", "1.2.3.4.5", "2", "7", "CT", "Secondary Capture Image Storage"),
            (entry.Filename, entry.Status, entry.PatientID, entry.PatientName, entry.StudyUID, entry.SeriesUID, entry.SeriesNumber, entry.InstanceNumber, entry.Modality, entry.SOPClassName));
        Assert.Equal(entry.QueueEntryID, app.Get<IDatabaseService>().ListQueueEntries(QueueStatus.None).Single().QueueEntryID);
        // Adding a file is expected to remember its folder as the most recent one.
        Assert.Equal(app.Folder, app.Get<IAppConfigurationManager>().MostRecentFolder);
    }

    [Fact]
    public void ScanFolder_QueuesTheDicomFilesOfAllSubfoldersAndSkipsOthers()
    {
        using var app = new MediaSCUApp();
        app.AddDestination(104);
        var root = Path.Combine(app.Folder, "media");
        var a = MediaSCUApp.WriteDicomFile(root, "a.dcm", "P1");
        // The second file has no extension and sits in a subfolder, so it is found by content and
        // recursion, not by name.
        var b = MediaSCUApp.WriteDicomFile(Path.Combine(root, "sub"), "IMG0001", "P2");
        File.WriteAllText(Path.Combine(root, "readme.txt"), "not DICOM");
        // DICOMDIR is a valid DICOM copy of a.dcm, yet only a and b are expected in the queue.
        File.Copy(a, Path.Combine(root, "DICOMDIR"));

        app.Engine.ScanFolder(root);

        // Sorting puts the root's a.dcm before the subfolder's file.
        Assert.Equal(new[] { a, b }, app.Get<IQueueEntryManager>().ActiveQueueEntries.Select(e => e.Filename).Order());
    }

    [Fact]
    public void QueueAllForSend_QueuesEveryEntryForTheDestination()
    {
        using var app = new MediaSCUApp();
        var profile = app.AddDestination(11112);
        app.Engine.AddFiles(new[] { MediaSCUApp.WriteDicomFile(app.Folder, "a.dcm", "P1"), MediaSCUApp.WriteDicomFile(app.Folder, "b.dcm", "P2") });

        app.Get<IQueueEntryManager>().QueueAllForSend(profile);

        var queued = app.Get<IDatabaseService>().ListQueueEntries(QueueStatus.Queued).ToList();
        Assert.Equal(2, queued.Count);
        // Each queued entry is expected to copy the profile's ID, AE title, host and port.
        Assert.All(queued, e => Assert.Equal((profile.ProfileID, "PEER", "127.0.0.1", 11112), (e.ProfileID, e.DestAETitle, e.DestHost, e.DestPort)));
    }

    [Fact]
    public void CancelSendAndRemove_ResetAndDeleteEntries()
    {
        using var app = new MediaSCUApp();
        var profile = app.AddDestination(104);
        app.Engine.AddFiles(new[] { MediaSCUApp.WriteDicomFile(app.Folder, "a.dcm", "P1"), MediaSCUApp.WriteDicomFile(app.Folder, "b.dcm", "P2") });
        var queue = app.Get<IQueueEntryManager>();
        var database = app.Get<IDatabaseService>();
        queue.QueueAllForSend(profile);

        app.Engine.CancelSend();
        // Cancelling is expected to return every entry to None and clear its ProfileID.
        Assert.All(database.ListAllQueueEntries(), e => Assert.Equal((QueueStatus.None, null), (e.Status, e.ProfileID)));

        // Removing one of the two entries leaves one in the database; clearing then leaves none.
        queue.RemoveQueuedEntry(queue.ActiveQueueEntries[0]);
        Assert.Single(database.ListAllQueueEntries());

        queue.ClearQueuedEntries();
        Assert.Empty(database.ListAllQueueEntries());
    }

    [Fact]
    public void Licence_IsRefused()
    {
        using var app = new MediaSCUApp();
        var licenseManager = app.Get<ILicenseManager>();

        licenseManager.CheckLicense();
        Assert.False(licenseManager.LicenseStatus.IsLicenseValid);
        Assert.Equal("License is not valid. A valid license is not installed.", licenseManager.LicenseStatus.LicenseMessage);

        // A malformed licence is kept exactly as given but is still reported invalid. Off Windows,
        // asking for the licence ID throws.
        licenseManager.InstallLicense("{\"customer\":\"Clinic\"}.AAAA");
        Assert.False(licenseManager.LicenseStatus.IsLicenseValid);
        Assert.StartsWith("Unable to process the license.", licenseManager.LicenseStatus.LicenseMessage);
        Assert.Equal("{\"customer\":\"Clinic\"}.AAAA", licenseManager.GetLicenseConfig().License);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Throws<PlatformNotSupportedException>(() => licenseManager.GetLicenseID());
        }
    }

    [Fact]
    public async Task QueueProcessor_DoesNotSendWhileTheLicenceIsInvalid()
    {
        using var peer = new Peer(accept: true);
        using var app = new MediaSCUApp();
        var profile = app.AddDestination(peer.Port);
        app.Engine.AddFiles(new[] { MediaSCUApp.WriteDicomFile(app.Folder, "a.dcm", "P1") });
        var queue = app.Get<IQueueEntryManager>();
        queue.QueueAllForSend(profile);

        // A fresh app has no valid licence. So after Startup and a 1.5-second wait, no association
        // should reach the peer and the entry should still be Queued.
        app.Engine.Startup();
        await Task.Delay(1500);

        Assert.Equal(0, peer.Associations);
        Assert.Equal(QueueStatus.Queued, Assert.Single(queue.ActiveQueueEntries).Status);
    }

    [Theory]
    [InlineData(true, QueueStatus.Sent)]
    [InlineData(false, QueueStatus.Error)]
    public async Task DicomSender_SendsTheEntryAndMarksItsStatus(bool peerAccepts, QueueStatus expected)
    {
        using var peer = new Peer(peerAccepts);
        using var app = new MediaSCUApp();
        var profile = app.AddDestination(peer.Port);
        var file = MediaSCUApp.WriteDicomFile(app.Folder, "a.dcm", "P1");
        app.Engine.AddFiles(new[] { file });
        var queue = app.Get<IQueueEntryManager>();
        var entry = queue.ActiveQueueEntries.Single();
        queue.QueueForSend(entry, profile);
        // Created directly rather than through the container. Its status change is still expected
        // in the database.
        var sender = new DicomSender();

        if (peerAccepts)
        {
            await sender.SendEcho(profile);
        }
        else
        {
            // Echo throws against a rejecting peer, but SendEntry below returns normally and
            // reports the failure through Status and ErrorMessage.
            await Assert.ThrowsAnyAsync<Exception>(() => sender.SendEcho(profile));
        }
        var sent = await sender.SendEntry(profile, entry);

        Assert.Equal(expected, sent.Status);
        Assert.Equal(expected, app.Get<IDatabaseService>().GetQueueEntry(entry.QueueEntryID).Status);
        // On success, the peer holds exactly the file's SOP instance UID; on rejection, it holds
        // nothing.
        Assert.Equal(peerAccepts ? new[] { Dicom.DicomFile.Open(file).Dataset.GetSingleValue<string>(Dicom.DicomTag.SOPInstanceUID) } : Array.Empty<string>(), peer.Stored);
        Assert.Equal(peerAccepts, string.IsNullOrEmpty(sent.ErrorMessage));
    }

    [Fact]
    public void DestinationProfiles_AreSavedAndRemoved()
    {
        using var app = new MediaSCUApp();
        var manager = app.Get<IDestinationProfileManager>();
        var database = app.Get<IDatabaseService>();

        var profile = app.AddDestination(104);
        Assert.Equal(profile.ProfileID, database.ListDestinationProfiles().Single().ProfileID);
        Assert.Equal(profile.ProfileID, manager.MostRecentDestinationProfile.ProfileID);

        profile.RemotePort = 11112;
        // Saving with the same profile ID updates the stored profile rather than adding one.
        // Single fails if there are two.
        manager.SaveDestinationProfile(profile);
        Assert.Equal(11112, database.ListDestinationProfiles().Single().RemotePort);

        manager.RemoveDestinationProfile(profile);
        Assert.Empty(database.ListDestinationProfiles());
        Assert.Empty(manager.DestinationProfiles);
    }

    [Fact]
    public void AppConfiguration_IsKeptInTheDatabase()
    {
        using var app = new MediaSCUApp();

        // Setting a property is expected to write it to the database straight away, without an
        // explicit save.
        app.Get<IAppConfigurationManager>().MainWindowWidth = 800;
        app.Get<IAppConfigurationManager>().MainWindowHeight = 600;

        var saved = app.Get<IDatabaseService>().GetConfig<AppConfiguration>();
        Assert.Equal((800, 600), (saved.MainWindowWidth, saved.MainWindowHeight));
    }
}
