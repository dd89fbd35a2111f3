/*
 * Engine startup and shutdown, adding files or scanning a folder, each also offered as Async, and
 * cancelling sends.
 */
namespace RadZen.MediaSCU.Engine;

public interface IMediaSCUEngine
{
    // Engine Control
    void Startup();
    void Shutdown();

    // File Actions
    void AddFilesAsync(string[] files);
    void AddFiles(string[] files);
    void ScanFolderAsync(string path);
    void ScanFolder(string path);

    // Send Actions
    void CancelSend();
}
