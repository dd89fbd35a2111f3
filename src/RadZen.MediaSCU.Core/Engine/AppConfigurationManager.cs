/*
 * Wraps the stored AppConfiguration record in read/write properties. The record is loaded from the
 * database service once, in the constructor. Each property setter changes the in-memory record and
 * then saves the whole record back at once. Getters never reread the database, so changes that
 * other code writes to the stored config after construction are not seen here.
 */
using Autofac;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Services;
using SysEnv = System.Environment;

namespace RadZen.MediaSCU.Engine
{
    public class AppConfigurationManager : IAppConfigurationManager
    {
        private readonly IDatabaseService databaseService;

        /// <summary>
        /// Loaded once by Refresh. Every getter below reads it, and every setter writes it before
        /// Update persists it.
        /// </summary>
        private AppConfiguration appConfiguration;

        #region Properties

        public double MainWindowWidth {
            get => appConfiguration.MainWindowWidth;
            set 
            {
                appConfiguration.MainWindowWidth = value;
                Update();
            }
        }

        public double MainWindowHeight {
            get => appConfiguration.MainWindowHeight;
            set 
            {
                appConfiguration.MainWindowHeight = value;
                Update();
            } 
        }
        
        public string MostRecentFolder {
            get => appConfiguration.MostRecentFolder;
            set 
            {
                appConfiguration.MostRecentFolder = value;
                Update();
            }
        }

        public string MostRecentDestinationProfileID {
            get => appConfiguration.MostRecentDestinationProfileID;
            set 
            {
                appConfiguration.MostRecentDestinationProfileID = value;
                Update();
            }
        }

        #endregion Properties
        public AppConfigurationManager()
        {
            // The service must be resolvable from the application container before this manager is
            // built, because Refresh uses it right away.
            databaseService = Soltelin.DependencyInjection.ContainerManager.Instance.ApplicationContainer.Resolve<IDatabaseService>();

            Refresh();
        }

        #region Methods

        private void Refresh()
        {
            appConfiguration = databaseService.GetConfig<AppConfiguration>();
        }

        private void Update()
        {
            databaseService.SaveConfig(appConfiguration);
        }
        #endregion
    }
}
