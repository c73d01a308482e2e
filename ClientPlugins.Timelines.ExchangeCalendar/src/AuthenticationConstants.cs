namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    // The Client ID is used by the application to uniquely identify itself to Azure AD.
    public const string ClientId = "YOUR_CLIENT_ID";

    // The Redirect URI is the URI the identity provider will send the application to after successful authentication
    public const string ReplyUri = "http://localhost";

    /// <summary>
    /// Both scopes are requested on interactive and silent calls alike; changing them forces the
    /// silent path to fail and prompt the user.
    /// </summary>
    public static string[] GraphScopes = { "User.Read", "Calendars.Read" };
}
