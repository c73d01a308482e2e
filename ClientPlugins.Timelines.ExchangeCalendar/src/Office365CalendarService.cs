/*
 * Wraps the Office 365 calendar data API for calendar timelines. Each public fetch first runs
 * EnsureCredentialsAreValid, then calls DataAccessApi with the access token from the shared
 * credentials object. When a timeline is passed and the token had to be renewed, the new
 * credentials are copied into that timeline and saved through the message client. Calendar lists,
 * per-calendar items and the time zone setting all use this same order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication office365Authentication;
    /// <summary>
    /// Shared credential state: its expiry decides when to re-authenticate, and its token is read
    /// after that check on every API call.
    /// </summary>
    private readonly Office365Credentials office365Credentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi office365ApiService;

    public Office365CalendarService(Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {

        this.office365Credentials = globCredentials;
        office365Authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        office365ApiService = dataAccessApi;
    }

    /// <summary>
    /// Streams one CalendarWithItems per chosen calendar, loading each calendar's items fully
    /// before yielding it.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
    {
        await EnsureCredentialsAreValid(timeline!).ConfigureAwait(false);
        var allCalendars = await office365ApiService.GetCalendars(office365Credentials.AccessToken!).ConfigureAwait(false);
        var selectedCalendarIds = timeline?.SelectedCalendars;

        // A null or empty selection falls back to every calendar flagged IsDefault.
        var types = !EnumerableHelper.IsNullOrEmpty(selectedCalendarIds)
            ? allCalendars.Where(it => selectedCalendarIds!.Contains(it.Id)).ToList()
            : allCalendars.Where(it => it.IsDefault).ToList();

        foreach (var calendar in types)
        {
            var items = await office365ApiService.GetCalendarItemsForCalendar(office365Credentials.AccessToken!, calendar.Id!, from, to)
                .ToArrayAsync();
            yield return new CalendarWithItems(calendar, items);
        }
    }

    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureCredentialsAreValid(timeline!).ConfigureAwait(false);
        return await office365ApiService.GetCalendars(office365Credentials.AccessToken!).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed, so a renewed token is not saved to any timeline here.
        var items = await GetCalendars(null).ConfigureAwait(false);
        return items.Select(it => new Office365CalendarViewModelItem()
        {
            Id = it.Id!,
            Name = it.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(it.Color.IsNullOrEmpty()
                ? Office365DefaultCalendarColor.Get()
                : ColorHelper.ToArgb(it.Color!))
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureCredentialsAreValid(timeline!).ConfigureAwait(false);
        return await office365ApiService.GetCalendarTimeZoneSetting(office365Credentials.AccessToken!).ConfigureAwait(false);
    }

    private async Task EnsureCredentialsAreValid(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
    {
        // Renews when the token expires within five minutes: valid until 12:04 with the clock at
        // 12:00 gives 12:04 < 12:05, so it renews.
        if (office365Credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
        {
            // Without a serialized token cache it runs full authentication; otherwise it tries a
            // silent refresh.
            if (office365Credentials.SerializedTokenCache == null)
                await office365Authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                await office365Authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

            if (timeline != null)
            {
                SaveCredentialsToTimeline(timeline);
            }
        }
    }

    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = office365Credentials.AccessToken!;
        timeline.ValidUntilUtc = office365Credentials.ValidUntilUtc.FormatIso8601();
        // The token cache bytes are stored on the timeline as an int array, one value per byte.
        timeline.SerializedTokenCache = office365Credentials.SerializedTokenCache!.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = office365Credentials.SerializedTokenCacheFormat!;

        // The save is awaited synchronously, and its returned timestamp is copied onto the
        // in-memory timeline.
        var saveResult = _timelinesMessageClient
            .SaveTimeline(timeline, CancellationToken.None)
            .Result;

        timeline.Timestamp = saveResult.Timestamp;
    }
}
