/*
 * Registers the plugin's services with the dependency injection container. The calendar service,
 * importer, day view loader and activity fetcher are singletons, and the add-timeline wizard view
 * model is transient, so each resolution yields a new instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The service is built here by hand because it needs the plugin's content directory.
            services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
        }
    }
}
