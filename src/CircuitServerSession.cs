using Microsoft.AspNetCore.Components.Authorization;
using Stingray.UserManagement.Sso.Client;

namespace Stingray.UserManagement.ServerSession;

/// <summary>
/// <see cref="IServerSession"/> for Blazor Server-class apps. Blazor Server circuits are
/// SignalR connections that disconnect quickly on idle and aren't designed for this interaction
/// pattern (the browser leaves the app for IdP pages), so the session tokens are kept in a
/// server-side <see cref="ServerSessionStore"/> keyed by the session ID in the auth cookie.
/// </summary>
public sealed class CircuitServerSession(
    AuthenticationStateProvider authentication,
    ServerSessionTokens tokens,
    ServerSessionOptions settings)
    : IServerSession
{
    public async ValueTask<string?> GetAccessTokenAsync()
    {
        var key = ServerSessionStore.KeyOf((await authentication.GetAuthenticationStateAsync()).User);
        // With no session key there is no token, and the store is never queried.
        return key is null ? null : await tokens.GetAccessTokenAsync(key);
    }

    /// <summary>
    /// Leading slashes are trimmed so the link stays relative; "/signin" with returnUrl "/a?b=1"
    /// gives "signin?returnUrl=%2Fa%3Fb%3D1". Escaping keeps the return URL's own query from
    /// splitting this one.
    /// </summary>
    public string SignInPath(string returnUrl, bool switchAccount) =>
        $"{settings.SignInRoute.TrimStart('/')}?returnUrl={Uri.EscapeDataString(returnUrl)}{(switchAccount ? "&prompt=login" : "")}";

    public string SignOutPath => settings.SignOutRoute.TrimStart('/');

    public string DownloadPath(string apiPathAndQuery) =>
        $"{settings.DownloadRoute.TrimStart('/')}?target={Uri.EscapeDataString(apiPathAndQuery)}";
}
