/*
 * Registers the plugin's objects as singletons built ahead of time. One CustomTitleRetreiver
 * instance is registered both as IDocumentRetreiver and under its own type. It holds the same
 * JumpListRecentFileRetriever that is registered, so every consumer of these registrations shares
 * one object of each.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(jumpListRecentFileRetriever);

            // Passing the registered retriever instance makes the enabled flag set by the plugin
            // apply to this retriever too.
            var customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);

            services.AddSingleton(customTitleRetreiver);
        }
    }
}
