using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu
{
    /// <summary>
    /// A configurator class that determines which services to be configured for ManicTime when the plugin
    /// gets loaded
    /// </summary>
    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Configures the specified services.
        /// </summary>
        /// <param name="services">The services.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton so the retriever's per-version caches survive between
            // lookups instead of being rebuilt on each one.
            services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
        }
    }
}
