/*
 * Hands out a session's access token, refreshing it at the provider's token endpoint when its
 * expiry is missing, unreadable or under 30 seconds away. Tickets are read from and written back
 * to the session store by key, so a renewed token serves every later request of that session.
 * Renewals for one key wait on a per-key semaphore. A refused or empty refresh removes the whole
 * session.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Stingray.UserManagement.ServerSession;

public sealed class ServerSessionTokens(ServerSessionStore store, IHttpClientFactory clients, IOptionsMonitor<OpenIdConnectOptions> oidc, TimeProvider time, ILogger<ServerSessionTokens> logger)
{
    public const string HttpClientName = "stingray-session-tokens";
    private static readonly TimeSpan RenewBefore = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> renewals = new(StringComparer.Ordinal);
    public async Task<string?> GetAccessTokenAsync(string key, CancellationToken cancellation = default)
    {
        var ticket = await store.RetrieveAsync(key);
        if (ticket is null)
        {
            return null;
        }
        // Fast path: a token that is still fresh needs no lock.
        if (!NeedsRenewal(ticket))
        {
            return ticket.Properties.GetTokenValue("access_token");
        }
        var gate = renewals.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellation);
        try
        {
            // Re-read after waiting, because a caller ahead in the queue may already have stored
            // new tokens. This caller then returns them instead of spending the refresh token a
            // second time.
            ticket = await store.RetrieveAsync(key);
            return ticket is null ? null : NeedsRenewal(ticket) ? await RenewAsync(key, ticket, cancellation) : ticket.Properties.GetTokenValue("access_token");
        }
        finally
        {
            // The gate is dropped as its holder leaves, after any renewal is stored, so gates do not
            // outlive their sessions; callers already queued on it still go one at a time.
            renewals.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, gate));
            gate.Release();
        }
    }
    /// <summary>
    /// For example, an expiry of 12:00:20 checked at 12:00:00 leaves 20 seconds, which is under 30,
    /// so the token is renewed.
    /// </summary>
    private bool NeedsRenewal(AuthenticationTicket ticket) =>
        !DateTimeOffset.TryParse(ticket.Properties.GetTokenValue("expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires)
        || expires - time.GetUtcNow() < RenewBefore;
    private async Task<string?> RenewAsync(string key, AuthenticationTicket ticket, CancellationToken cancellation)
    {
        var refresh = ticket.Properties.GetTokenValue("refresh_token");
        if (refresh is null)
        {
            logger.LogWarning("A signed-in User Management session has no renewal credential.");
            return null;
        }
        // Uses the options the registration built for the OpenID Connect scheme, for the client ID
        // and the discovery document's token endpoint.
        var options = oidc.Get(OpenIdConnectDefaults.AuthenticationScheme);
        var configuration = await options.ConfigurationManager!.GetConfigurationAsync(cancellation);
        var client = clients.CreateClient(HttpClientName);
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = options.ClientId!,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refresh
        });
        using var response = await client.PostAsync(configuration.TokenEndpoint, request, cancellation);
        if (!response.IsSuccessStatusCode)
        {
            // A rejected refresh ends the session, so the cookie no longer resolves and callers
            // get null, as if the user were signed out.
            await End(key);
            return null;
        }
        var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellation);
        if (tokens is null || string.IsNullOrEmpty(tokens.AccessToken))
        {
            await End(key);
            return null;
        }
        // For example, expires_in 3600 gives now plus one hour, while zero or a missing value
        // falls back to five minutes. The value is stored in round-trip format so NeedsRenewal can
        // parse it.
        var expires = time.GetUtcNow().AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : 300).ToUniversalTime();
        // Starts from the saved tokens, so any token the provider does not return again is carried
        // over.
        var values = ticket.Properties.GetTokens().ToDictionary(t => t.Name, t => t.Value);
        if (tokens.RefreshToken is not null)
        {
            values["refresh_token"] = tokens.RefreshToken;
        }
        if (tokens.IdToken is not null)
        {
            values["id_token"] = tokens.IdToken;
        }
        values["access_token"] = tokens.AccessToken;
        values["expires_at"] = expires.ToString("o", CultureInfo.InvariantCulture);
        // StoreTokens replaces the whole saved set, which is why the merged dictionary is written
        // back in full.
        ticket.Properties.StoreTokens(values.Select(t => new AuthenticationToken { Name = t.Key, Value = t.Value }));
        await store.RenewAsync(key, ticket);
        return tokens.AccessToken;
    }
    private async Task End(string key)
    {
        await store.RemoveAsync(key);
        // The gate is dropped too, so an ended session leaves no semaphore behind.
        renewals.TryRemove(key, out _);
    }
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("id_token")] string? IdToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}
