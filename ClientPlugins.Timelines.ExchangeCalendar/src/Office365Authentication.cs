/*
 * Obtains Microsoft Graph tokens through MSAL and hands each result, with a serialized token
 * cache, to the shared Office365Credentials. Both interactive sign-in and silent refresh register
 * CaptureCache, so a changed cache reaches the serializedCache field before SetGlobalCredentials
 * reads it. Silent refresh first loads the stored cache from the credentials and restores it
 * through RestoreCache. It then tries the first cached account and falls back to interactive
 * sign-in when MSAL requires user interaction.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    readonly Office365Credentials globalCredentials;

    /// <summary>
    /// Shared by the cache callbacks and both acquire paths. It holds the cache bytes last loaded
    /// or captured; a callback that sees no change leaves them as they were.
    /// </summary>
    byte[]? serializedCache;

    /// <summary>
    /// Passed with the cache so stored data records the MSAL v3 format written by CaptureCache.
    /// </summary>
    const string TokenCacheFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        this.globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // Build protocol helper (PublicClientApplication)
        IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();
        
        // Registered before acquiring, so the cache written during this sign-in is captured in
        // time for the SetGlobalCredentials call below.
        publicClientApplication.UserTokenCache.SetAfterAccess(CaptureCache);
        
        AuthenticationResult result = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
        
        globalCredentials.SetGlobalCredentials(result, serializedCache, TokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            // Loaded before the branch, so an interactive sign-in that does not change the cache
            // still passes the stored bytes on.
            serializedCache = globalCredentials.SerializedTokenCache;
            
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // This hook fills the new in-memory cache from the stored bytes whenever MSAL reads
            // it, starting with GetAccountsAsync below.
            publicClientApplication.UserTokenCache.SetBeforeAccess(RestoreCache);

            var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

            publicClientApplication.UserTokenCache.SetAfterAccess(CaptureCache);

            // With no cached account this passes null, and MSAL then reports that user interaction
            // is needed, which the catch below handles.
            AuthenticationResult result = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

            globalCredentials.SetGlobalCredentials(result, serializedCache, TokenCacheFormat);
        }
        catch (Exception ex)
        {
            // Only a UI-required failure reopens interactive sign-in. Every other error is logged
            // and swallowed, leaving the global credentials untouched.
            if (ex is MsalUiRequiredException)
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                ApplicationLog.WriteError(ex);
        }
    }

    void RestoreCache(TokenCacheNotificationArgs args)
    {
        if (serializedCache != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(serializedCache);
            }
            catch (Exception ex)
            {   
                ApplicationLog.WriteError(ex);
                // Falls back to the older ADAL v3 format when the bytes are not MSAL v3. If both
                // fail, the cache stays empty and only the errors are logged.
                try
                {
                    args.TokenCache.DeserializeAdalV3(serializedCache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    // Triggered by
    // * when new token is acquired by MSAL.
    // * when token is retrieved from the cache (MSAL V3 internally handles refresh of access tokens)
    void CaptureCache(TokenCacheNotificationArgs args)
    {
        // Serializing only on change keeps the previously loaded bytes when a silent call returned
        // a token without altering the cache.
        if (args.HasStateChanged)
            serializedCache = args.TokenCache.SerializeMsalV3();
    }
}
