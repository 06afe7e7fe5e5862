/*
 * Wires up and maps a cookie-backed sign-in against an OpenID Connect provider. Tickets live in
 * the in-memory session store, and the browser keeps only the key. The sign-in and sign-out routes
 * drive the provider round trips. The download route proxies allow-listed API files using the
 * session's access token. AddUserManagementServerSession must run before
 * MapUserManagementServerSession, because mapping resolves the registered options singleton.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Stingray.UserManagement.Sso.Client;

namespace Stingray.UserManagement.ServerSession;

public static class ServerSessionRegistration
{
    private const string Oidc = OpenIdConnectDefaults.AuthenticationScheme;
    private const string Cookie = CookieAuthenticationDefaults.AuthenticationScheme;
    internal const string DownloadClient = "stingray-session-downloads";

    public static IServiceCollection AddUserManagementServerSession(this IServiceCollection services, Action<ServerSessionOptions> configure)
    {
        var settings = new ServerSessionOptions();
        configure(settings);
        // A trailing slash is trimmed first. HTTPS is accepted on any host, and plain HTTP only
        // when the host is loopback, such as localhost; a relative or otherwise malformed value
        // fails TryCreate and throws here.
        var authority = settings.Authority!.TrimEnd('/');
        if (!Uri.TryCreate(authority, UriKind.Absolute, out var issuer)
            || (issuer.Scheme != Uri.UriSchemeHttps
                && (issuer.Scheme != Uri.UriSchemeHttp || !issuer.IsLoopback)))
        {
            throw new InvalidOperationException("The User Management authority must be an HTTPS realm URL (HTTP only on loopback).");
        }
        if (string.IsNullOrWhiteSpace(settings.ClientId))
        {
            throw new InvalidOperationException("Configure the app's User Management client ID.");
        }
        // The same instance is later resolved by the mapped routes, the session store and the
        // download handler, so changes made inside configure are the ones they see.
        services.AddSingleton(settings);
        services.AddMemoryCache();
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ServerSessionStore>();
        services.AddSingleton<ServerSessionTokens>();
        services.AddHttpClient(ServerSessionTokens.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(10));
        services.AddHttpClient(DownloadClient, client => client.Timeout = TimeSpan.FromMinutes(5));
        services.AddScoped<IServerSession, CircuitServerSession>();
        services.AddAuthorization();
        // Cookie handler options are built from the container, so the session store singleton can
        // be injected here rather than created by hand.
        services.AddOptions<CookieAuthenticationOptions>(Cookie)
            .Configure<ServerSessionStore>((options, store) => options.SessionStore = store);
        var secure = settings.CookieSecurePolicy;
        services.AddAuthentication(options =>
            {
                options.DefaultScheme = Cookie;
                // Challenges go to the cookie scheme, whose redirect is replaced with a bare 401.
                // Protected endpoints therefore never start a provider round trip on their own;
                // only the sign-in route does.
                options.DefaultChallengeScheme = Cookie;
            })
            .AddCookie(Cookie, options =>
            {
                options.Cookie.Name = settings.CookieName;
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = secure;
                options.SlidingExpiration = true;
                options.ExpireTimeSpan = settings.IdleTimeout;
                options.Events.OnRedirectToLogin = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
            })
            .AddOpenIdConnect(Oidc, options =>
            {
                options.Authority = authority;
                // Metadata over HTTP is allowed only in the loopback case that the check above
                // lets through.
                options.RequireHttpsMetadata = issuer.Scheme == Uri.UriSchemeHttps;
                options.ClientId = settings.ClientId;
                options.ResponseType = "code";
                options.ResponseMode = "query";
                options.UsePkce = true;
                options.CallbackPath = settings.CallbackPath;
                options.SaveTokens = true;
                // Claims keep their raw JWT names, which is why the name claim is set to
                // preferred_username rather than a mapped claim type.
                options.MapInboundClaims = false;
                options.GetClaimsFromUserInfoEndpoint = false;
                options.Scope.Clear();
                foreach (var scope in settings.Scopes)
                {
                    options.Scope.Add(scope);
                }
                options.TokenValidationParameters.NameClaimType = "preferred_username";
                options.CorrelationCookie.SameSite = SameSiteMode.Lax;
                options.CorrelationCookie.SecurePolicy = secure;
                options.NonceCookie.SameSite = SameSiteMode.Lax;
                options.NonceCookie.SecurePolicy = secure;
                options.Events.OnRedirectToIdentityProviderForSignOut = context =>
                {
                    // Builds an absolute address back to the login page from the current request,
                    // keeping PathBase so the app works under a virtual directory.
                    context.ProtocolMessage.PostLogoutRedirectUri =
                        $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{settings.LoginPath}";
                    return Task.CompletedTask;
                };
                options.Events.OnRemoteFailure = context =>
                {
                    // Any failed or cancelled provider callback ends on the login page with a
                    // flag. HandleResponse stops the handler from raising the failure as an
                    // exception.
                    context.Response.Redirect($"{context.Request.PathBase}{settings.LoginPath}?signin=failed");
                    context.HandleResponse();
                    return Task.CompletedTask;
                };
            });
        return services;
    }
    public static IEndpointRouteBuilder MapUserManagementServerSession(this IEndpointRouteBuilder app)
    {
        var settings = app.ServiceProvider.GetRequiredService<ServerSessionOptions>();
        // The return URL goes through LocalUrl, so only same-site paths survive. prompt=login is
        // the only prompt value passed on, which asks the provider to re-authenticate.
        app.MapGet(settings.SignInRoute, (string? returnUrl, string? prompt) =>
        {
            var properties = new OpenIdConnectChallengeProperties { RedirectUri = LocalUrl(returnUrl) };
            if (prompt == "login")
            {
                properties.Prompt = "login";
            }
            return Results.Challenge(properties, [Oidc]);
        });
        app.MapGet(settings.SignOutRoute, async http =>
        {
            // Provider sign-out is attempted only for a live cookie session. It runs before the
            // cookie sign-out, while that session still authenticates.
            var signedIn = (await http.AuthenticateAsync(Cookie)).Succeeded;
            if (signedIn)
            {
                await http.SignOutAsync(Oidc, new AuthenticationProperties { RedirectUri = settings.LoginPath });
            }
            await http.SignOutAsync(Cookie);
            // With no session, there is no provider redirect, so this one sends the browser to the
            // login page instead.
            if (!signedIn)
            {
                http.Response.Redirect($"{http.Request.PathBase}{settings.LoginPath}");
            }
        });
        app.MapGet(settings.DownloadRoute, DownloadAsync);
        return app;
    }
    private static async Task<IResult> DownloadAsync(HttpContext http, string target, ServerSessionTokens tokens, IHttpClientFactory clients, ServerSessionOptions settings)
    {
        // For example, a target of "reports/a.csv?year=1" is checked as "reports/a.csv", and the
        // query still goes upstream. A null target gives a null path and a 400.
        var separator = target?.IndexOf('?') ?? -1;
        var path = separator < 0 ? target : target![..separator];
        if (path is null || !settings.Downloads.Contains(path) || target!.Contains('#'))
        {
            return Results.BadRequest();
        }
        if (!Uri.TryCreate(settings.ApiRoot, UriKind.Absolute, out var api))
        {
            return Results.Problem("The API address is not configured.");
        }
        // KeyOf yields null for an anonymous user, which skips the token lookup and gives a 401.
        var key = ServerSessionStore.KeyOf(http.User);
        var token = key is null ? null : await tokens.GetAccessTokenAsync(key, http.RequestAborted);
        if (token is null)
        {
            return Results.Unauthorized();
        }
        // The target resolves relative to ApiRoot by standard URI rules: without a trailing slash
        // on the root, its last segment is replaced rather than extended.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(api, target));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Only headers are awaited, so the body streams through instead of being buffered. The
        // response is disposed when the request ends rather than here, because the stream returned
        // below is read after this method returns.
        var response = await clients.CreateClient(DownloadClient).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, http.RequestAborted);
        http.Response.RegisterForDispose(response);
        if (!response.IsSuccessStatusCode)
        {
            // Upstream error codes pass through unchanged, without the upstream body.
            return Results.StatusCode((int)response.StatusCode);
        }
        http.Response.Headers.CacheControl = "no-store";
        return Results.Stream(await response.Content.ReadAsStreamAsync(http.RequestAborted), response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
    }
    /// <summary>
    /// Keeps "/" and paths like "/home". Rejects null, empty values, absolute URLs, and anything
    /// starting "//" or "/\" (both can be read as another host), replacing them with "/".
    /// </summary>
    internal static string LocalUrl(string? url) => !string.IsNullOrEmpty(url) && url.StartsWith('/') && (url.Length == 1 || (url[1] != '/' && url[1] != '\\')) ? url : "/";
}
