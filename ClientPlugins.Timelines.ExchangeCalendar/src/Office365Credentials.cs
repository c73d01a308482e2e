/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache. The values come from the constructor, an MSAL authentication result, or text stored in
 * timeline options.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat is not set here and stays null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email,
            byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// Leaves every property at its default until one of the Set methods runs.
        /// </summary>
        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Converting to UTC keeps ValidUntilUtc in UTC whatever offset ExpiresOn carries.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparseable expiry falls back to the earliest possible DateTimeOffset.
                this.ValidUntilUtc = DateTimeOffset.MinValue;
            }

            this.AccessToken = timeline.AccessToken;
            // Each element is cast to byte, keeping only its low 8 bits, so 0x141 becomes 0x41.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(x=>(byte)x).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
