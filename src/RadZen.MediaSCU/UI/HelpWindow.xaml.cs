/*
 * Shows the user manual, embedded in the assembly as an XPS resource, in the window's document
 * viewer by copying it into memory and registering it as a package under a fresh URI.
 */
using System.IO;
using System.Windows;

namespace RadZen.MediaSCU.UI;
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();

            // Load the XPS file as a resource
            var resourceStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("RadZen.MediaSCU.Documentation.UserManual.xps");
            var seekableStream = new MemoryStream();
            resourceStream.CopyTo(seekableStream);
            resourceStream.Close();
            // Rewind after the copy, otherwise Package.Open would start reading from the end of
            // the stream.
            seekableStream.Seek(0, SeekOrigin.Begin);
            var package = System.IO.Packaging.Package.Open(seekableStream);
            // The GUID keeps each window's URI distinct, so opening help again does not reuse a
            // URI already added to PackageStore.
            var packageUri = $"memorystream://UserManual{System.Guid.NewGuid():N}.xps";
            System.IO.Packaging.PackageStore.AddPackage(new(packageUri), package);
            var doc = new System.Windows.Xps.Packaging.XpsDocument(package, 
                System.IO.Packaging.CompressionOption.Maximum, packageUri);
            docViewer.Document = doc.GetFixedDocumentSequence();
            docViewer.FitToWidth();
            doc.Close();
        }
} 
