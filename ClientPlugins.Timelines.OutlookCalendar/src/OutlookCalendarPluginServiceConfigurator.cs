using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Transient so each run of the add-timeline wizard starts with fresh state.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
