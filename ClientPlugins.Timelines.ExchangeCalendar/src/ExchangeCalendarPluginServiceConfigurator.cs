/*
 * Registers the calendar plugin's authentication, credential, calendar service, loader, fetcher
 * and data access types with the dependency container as single shared instances. The add-source
 * view model is transient, so each resolution gets a fresh one.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator: IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365CalendarService>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<DataAccessApi>();
    }
}
