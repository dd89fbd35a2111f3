/*
 * Builds the application's container over a temp folder, and provides a loopback DICOM peer for
 * send tests. Redirecting the home or local-data variable before the container is built makes the
 * database land in the temp folder. Peer binds a free port and hands itself to each association's
 * Service as user state. Service counts association requests and records the SOP instance UID of
 * every stored instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Dicom;
using Dicom.Log;
using Dicom.Network;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Engine;

namespace RadZen.MediaSCU.Tests;

/// <summary>The engine as App.xaml.cs composes it (Startup() left to the test), over a LiteDB database in a temp folder.</summary>
public sealed class MediaSCUApp : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("mediascu").FullName;
    public IContainer Container { get; }
    public IMediaSCUEngine Engine { get; }

    public MediaSCUApp()
    {
        // DatabaseService keeps its database under %LocalAppData% on Windows, else under $HOME
        Environment.SetEnvironmentVariable(OperatingSystem.IsWindows() ? "LocalAppData" : "HOME", Folder);
        // Must follow the variable change, or the database would open in the real profile folder.
        Container = MediaSCUContainer.Build();
        Engine = Container.Resolve<IMediaSCUEngine>();
    }

    public T Get<T>() => Container.Resolve<T>();

    /// <summary>
    /// Saves a profile for a peer on loopback with a 10-second send timeout, and returns the same
    /// object that was saved.
    /// </summary>
    public DestinationProfile AddDestination(int port)
    {
        var profile = new DestinationProfile { Name = "Peer", RemoteAETitle = "PEER", RemoteHost = "127.0.0.1", RemotePort = port, SendTimeoutSecs = 10 };
        Get<IDestinationProfileManager>().SaveDestinationProfile(profile);
        return profile;
    }

    /// <summary>
    /// Every file shares one study and series UID; only the SOP instance UID, patient ID, file name
    /// and modality differ. The folder is created if it is absent, and the full path is returned.
    /// </summary>
    public static string WriteDicomFile(string folder, string name, string patientID, string modality = "OT")
    {
        var dataset = new DicomDataset();
        dataset.Add(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7");
        dataset.Add(DicomTag.SOPInstanceUID, DicomUID.Generate().UID);
        dataset.Add(DicomTag.StudyInstanceUID, "1.2.3.4");
        dataset.Add(DicomTag.SeriesInstanceUID, "1.2.3.4.5");
        dataset.Add(DicomTag.PatientID, patientID);
        dataset.Add(DicomTag.PatientName, "Doe^Jane");
        dataset.Add(DicomTag.Modality, modality);
        dataset.Add(DicomTag.SeriesNumber, "2");
        dataset.Add(DicomTag.InstanceNumber, "7");
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(folder);
        new DicomFile(dataset).Save(path);
        return path;
    }

    public void Dispose()
    {
        // Shuts the engine down before its files are deleted. An IOException leaves the folder
        // behind.
        Engine.Shutdown();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>A DICOM peer on 127.0.0.1 that accepts (or rejects) associations and keeps the instances stored.</summary>
public sealed class Peer : IDisposable
{
    /// <summary>
    /// Shared by all associations: Stored is locked and Associations is incremented with
    /// Interlocked, because services may run on different threads.
    /// </summary>
    public readonly List<string> Stored = new();
    public int Associations;
    private readonly bool accept;
    private readonly IDicomServer server;

    public int Port { get; }

    public Peer(bool accept)
    {
        this.accept = accept;
        // Binding port 0 lets the OS pick a free loopback port. The probe is stopped so the DICOM
        // server can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Passing this as user state lets each Service read it back through UserState.
        server = DicomServerFactory.Create<Service>("127.0.0.1", Port, this);
    }

    public void Dispose() => server.Dispose();

    public class Service : DicomService, IDicomServiceProvider, IDicomCEchoProvider, IDicomCStoreProvider
    {
        public Service(INetworkStream stream, Encoding fallbackEncoding, Logger log) : base(stream, fallbackEncoding, log) { }

        private Peer Peer => (Peer)UserState;

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            // Counted before the accept check, so rejected associations are counted too.
            Interlocked.Increment(ref Peer.Associations);
            if (!Peer.accept)
            {
                // A permanent rejection, so the sender is told not to retry the association.
                return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
            }
            foreach (var pc in association.PresentationContexts)
            {
                // Accepts every proposed context in explicit or implicit VR little endian only.
                pc.AcceptTransferSyntaxes(DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian);
            }
            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }

        public void OnConnectionClosed(Exception exception) { }

        public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request) => new DicomCEchoResponse(request, DicomStatus.Success);

        public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
        {
            lock (Peer.Stored)
            {
                // Records the instance UID and always answers Success.
                Peer.Stored.Add(request.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID));
            }
            return new DicomCStoreResponse(request, DicomStatus.Success);
        }

        public void OnCStoreRequestException(string tempFileName, Exception e) { }
    }
}
