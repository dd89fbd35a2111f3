using System.Threading;
using System.Threading.Tasks;
using RadZen.Common.Housekeeper.Models;

namespace RadZen.Common.Housekeeper
{
    /// <summary>
    /// System for cleaning up files in background.
    /// </summary>
    public interface IHousekeeper
    {
        /// <summary>Main execution process for housekeeping.</summary>
        /// <param name="cancellationToken">Cancellation token for cancellation.</param>
        Task ExecuteAsync(CancellationToken cancellationToken);
        /// <summary>Forces a configuration reload.</summary>
        void Configure();
        /// <summary>Get configuration.</summary>
        HousekeeperConfigurationModel GetConfiguration();
        /// <summary>Save configuration.</summary>
        HousekeeperConfigurationModel SaveConfiguration(HousekeeperConfigurationModel model);
        /// <summary>Status model for the background system. Most useful for debugging.</summary>
        IHousekeeperStatusModel Status { get; }
    }
}
