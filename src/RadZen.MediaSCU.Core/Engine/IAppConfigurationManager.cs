/*
 * Remembered UI state: main window size, last folder and last chosen destination profile ID.
 */
using RadZen.MediaSCU.Models;

namespace RadZen.MediaSCU.Engine;

public interface IAppConfigurationManager
{
    double MainWindowWidth { get; set; }
    double MainWindowHeight { get; set; }
    string MostRecentFolder { get; set; }
    string MostRecentDestinationProfileID { get; set; }
}
