/*
 * Holds the settings for the server-side sign-in session: the identity realm and client, cookie
 * and idle-timeout rules, the routes to map, and the API root and relative targets that the
 * download proxy may fetch.
 */
using Microsoft.AspNetCore.Http;

namespace Stingray.UserManagement.ServerSession;

public sealed class ServerSessionOptions
{
    public string? Authority { get; set; }
    public string? ClientId { get; set; }
    public string? CookieName { get; set; }
    public CookieSecurePolicy CookieSecurePolicy { get; set; } = CookieSecurePolicy.Always;
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(30);
    public string CallbackPath { get; set; } = "/signin-usermgmt";
    public string LoginPath { get; set; } = "/login";
    public string SignInRoute { get; set; } = "/sign-in";
    public string SignOutRoute { get; set; } = "/sign-out";
    public string DownloadRoute { get; set; } = "/usermanagement/download";
    public string ApiRoot { get; set; } = string.Empty;
    /// <summary>
    /// Compared ordinally, so an entry must match the path part of a download target exactly, case
    /// included, with no query.
    /// </summary>
    public ISet<string> Downloads { get; } = new HashSet<string>(StringComparer.Ordinal);
    public IList<string> Scopes { get; } = ["openid", "profile"];
}
