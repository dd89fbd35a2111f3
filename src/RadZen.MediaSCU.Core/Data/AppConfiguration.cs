/*
 * Defines named configuration records stored as entities: an abstract base holding a Name, plus
 * types for window size and recent selections and for license data. Each concrete type sets Name
 * to its own class name in its constructor.
 */
using LiteDB;
using System.Text.Json;

namespace RadZen.MediaSCU.Data
{
    public abstract class Configuration : Entity
    {
        public string Name { get; set; }

        protected Configuration() { }
    }

    public class AppConfiguration : Configuration
    {
        public string MostRecentDestinationProfileID { get; set; }

        public string MostRecentFolder { get; set; }

        public double MainWindowWidth { get; set; }

        public double MainWindowHeight { get; set; }

        public AppConfiguration() 
        {
            // Every AppConfiguration instance gets the same Name, the class name.
            this.Name = typeof(AppConfiguration).Name;
        }
    }

    public class LicenseConfiguration : Configuration
    {
        public string InstallationID { get; set; }

        public string License { get; set; }

        public LicenseConfiguration()
        {
            this.Name = typeof(LicenseConfiguration).Name;
        }
    }
}
