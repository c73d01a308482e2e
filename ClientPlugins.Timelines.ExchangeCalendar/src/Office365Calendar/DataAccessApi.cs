using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars, calendar views and the mailbox time zone from Microsoft Graph. The address comes
/// from the host setting Plugin.ExchangeCalendar.GraphAddress, by default Graph v1.0.
/// </summary>
public class DataAccessApi
{
    public const string GraphAddressSetting = "Plugin.ExchangeCalendar.GraphAddress";
    private const string DefaultGraphAddress = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// One static client is shared by every instance. Authorization is set per request, never as a
    /// default header, so different tokens cannot mix.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Web defaults match Graph's camelCase JSON without regard to case, which is how the Value
    /// property reads the value array.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Uri baseAddress;

    public DataAccessApi(GlobalAppSettings appSettings)
    {
        // The address is read once when the object is built, so later setting changes do not reach
        // this instance. It must end with a slash, or relative paths replace its last segment.
        baseAddress = new Uri(appSettings.GetSnapshot().Get<string>(GraphAddressSetting) ?? DefaultGraphAddress);
    }

    public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
    {
        return await GetPages<Models.Office365Calendar>(accessToken, "me/calendars").ToArrayAsync().ConfigureAwait(false);
    }

    /// <summary>The calendar's items that overlap from..to.</summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        return GetPages<CalendarItem>(accessToken, $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={FormatUtc(from)}&endDateTime={FormatUtc(to)}");
    }

    /// <summary>The values of every page, following Graph's next links.</summary>
    private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string address)
    {
        // Paging stops when a page has no next link. That link is absolute, and new
        // Uri(baseAddress, address) keeps an absolute address unchanged.
        while (address != null)
        {
            var page = await Get<Page<T>>(accessToken, address).ConfigureAwait(false);
            foreach (var item in page.Value)
            {
                yield return item;
            }

            address = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        return Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");
    }

    /// <summary>
    /// ToUniversalTime treats an Unspecified kind as local time. The result is written in
    /// round-trip form ending in Z and escaped for use in the query string.
    /// </summary>
    private static string FormatUtc(DateTime time) => Uri.EscapeDataString(time.ToUniversalTime().ToString("o"));

    private async Task<T> Get<T>(string accessToken, string address)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, address));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which ends the page enumeration at
        // that page.
        response.EnsureSuccessStatusCode();
        await using var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<T>(content, JsonOptions).ConfigureAwait(false);
    }

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
