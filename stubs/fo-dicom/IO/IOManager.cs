// Stand-in for fo-dicom 4 (not served): platform I/O selection; this stand-in always uses System.IO, so it is a pass-through.
namespace Dicom.IO
{
    public abstract class IOManager
    {
        public static IOManager Implementation { get; private set; } = DesktopIOManager.Instance;

        public static void SetImplementation(IOManager impl) => Implementation = impl ?? DesktopIOManager.Instance;
    }

    public sealed class DesktopIOManager : IOManager
    {
        public static readonly DesktopIOManager Instance = new DesktopIOManager();
    }
}
