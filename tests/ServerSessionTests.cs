extern alias StandIn;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Stingray.UserManagement.Sso.Client;
using Xunit;

namespace Stingray.UserManagement.ServerSession.Tests;

/// <summary>
/// The example app and the stand-in realm run on Kestrel at free loopback ports; an HttpClient that
/// keeps cookies and follows redirects plays the browser.
/// </summary>
public sealed class ServerSessionTests : IDisposable
{
    /// <summary>
    /// A relative link to the download route for /files/report.txt, escaped the way DownloadPath
    /// escapes, so it resolves against each client's BaseAddress.
    /// </summary>
    private const string Report = "usermanagement/download?target=%2Ffiles%2Freport.txt";
    private readonly List<IDisposable> hosts = [];

    /// <summary>
    /// Differs from a plain factory only in the settings, applied with UseSetting so they reach the
    /// app's configuration.
    /// </summary>
    private sealed class Host<T>(params (string Key, string? Value)[] settings) : WebApplicationFactory<T> where T : class
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        }
    }

    /// <summary>
    /// The host is recorded before it starts, so Dispose still reaches one that fails to start.
    /// Port 0 lets the system pick a free port; after StartServer the BaseAddress carries the bound
    /// port and a trailing slash, which realm + "authorize" relies on.
    /// </summary>
    private Uri Start<T>(params (string Key, string? Value)[] settings) where T : class
    {
        var host = new Host<T>(settings);
        hosts.Add(host);
        host.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        host.StartServer();
        return host.ClientOptions.BaseAddress;
    }

    private Uri Realm(int tokenLifetime = 60) => Start<StandIn::Program>(("TokenLifetimeSeconds", tokenLifetime.ToString()));

    private Uri Example(Uri realm, params (string Key, string? Value)[] settings) =>
        Start<Program>([("UserManagement:Authority", realm.ToString()), ("UserManagement:ApiRoot", realm.ToString()), .. settings]);

    /// <summary>
    /// Each client without a shared container is a separate browser; a test passes one in to read
    /// or restore the session cookie, and turns redirects off to read Location itself.
    /// </summary>
    private static HttpClient Browser(Uri example, CookieContainer? cookies = null, bool redirects = true) =>
        new(new HttpClientHandler { CookieContainer = cookies ?? new(), AllowAutoRedirect = redirects }) { BaseAddress = example };

    /// <summary>
    /// Starts sign-in and answers the realm's form with the name; ends where the browser ends.
    /// </summary>
    private static async Task<HttpResponseMessage> SignIn(HttpClient browser, string name, string query = "returnUrl=%2F")
    {
        // Following redirects, this ends on the realm's form, and RequestUri is that final address
        // with the realm's query, so the post goes where a browser's would.
        var form = await browser.GetAsync("sign-in?" + query);
        return await browser.PostAsync(form.RequestMessage!.RequestUri, new FormUrlEncodedContent([new("name", name)]));
    }

    /// <summary>
    /// The example page's user name and access token, null where it shows none.
    /// </summary>
    private static async Task<(string? Name, string? Token)> Page(HttpClient browser)
    {
        var html = await browser.GetStringAsync("/");
        // Find gives capture group 1 of the first match or null: "Signed in as ann." yields ann,
        // and the text of the first code element is the token.
        string? Find(string pattern) => Regex.Match(html, pattern) is { Success: true } match ? match.Groups[1].Value : null;
        return (Find("Signed in as ([^.]+)\\."), Find("<code>([^<]+)</code>"));
    }

    public void Dispose() => hosts.ForEach(host => host.Dispose());

    [Theory]
    [InlineData("http://sso.example.com/realms/app", "app", true)]
    [InlineData("https://sso.example.com/realms/app", " ", true)]
    [InlineData("http://127.0.0.1:8080/realms/app/", "app", false)]
    [InlineData("https://sso.example.com/realms/app/", "app", false)]
    public void Register_RefusesAnAuthorityOffHttpsAndAMissingClientId(string authority, string clientId, bool refused)
    {
        // The failure must come from AddUserManagementServerSession itself, since no service
        // provider is built; the lambda lets Assert.Throws catch it.
        var register = () => new ServiceCollection().AddUserManagementServerSession(settings =>
        {
            settings.Authority = authority;
            settings.ClientId = clientId;
        });
        if (refused)
        {
            Assert.Throws<InvalidOperationException>(register);
        }
        else
        {
            register();
        }
    }

    [Fact]
    public async Task SignIn_EndsAtTheReturnUrl_WithTheTicketOnTheServer()
    {
        var example = Example(Realm());
        var cookies = new CookieContainer();
        using var browser = Browser(example, cookies);

        // returnUrl decodes to /login?x=1, and its query has to survive the round trip.
        var end = await SignIn(browser, "ann", "returnUrl=%2Flogin%3Fx%3D1");

        Assert.Equal(new Uri(example, "/login?x=1"), end.RequestMessage!.RequestUri);
        var page = await Page(browser);
        Assert.Equal("ann", page.Name);
        Assert.NotNull(page.Token);
        // A fresh token is handed out again as it is.
        Assert.Equal(page.Token, (await Page(browser)).Token);
        // The cookie carries the session key alone; a ticket with its tokens would be thousands long.
        Assert.InRange(cookies.GetCookies(example)["example-session"]!.Value.Length, 1, 1000);
    }

    [Fact]
    public async Task SignIn_KeepsOnlyLocalReturnUrls_PassesPromptLogin_AndEndsAFailureAtLogin()
    {
        var example = Example(Realm());
        using var browser = Browser(example);
        await SignIn(browser, "ann");

        // The realm remembers the user, so these come straight back.
        foreach (var returnUrl in new[] { "%2F%2Fevil.example", "%2F%5Cevil.example", "https%3A%2F%2Fevil.example%2F" })
        {
            var end = await browser.GetAsync("sign-in?returnUrl=" + returnUrl);
            Assert.Equal(new Uri(example, "/"), end.RequestMessage!.RequestUri);
        }
        var failed = await SignIn(browser, "", "returnUrl=%2F&prompt=login");
        Assert.Equal(new Uri(example, "/login?signin=failed"), failed.RequestMessage!.RequestUri);
    }

    [Fact]
    public async Task SignOut_GoesThroughTheRealmAndRemovesTheServerSession()
    {
        var realm = Realm();
        var example = Example(realm);
        var cookies = new CookieContainer();
        using var browser = Browser(example, cookies);
        await SignIn(browser, "ann");
        var session = cookies.GetCookies(example)["example-session"]!;

        var end = await browser.GetAsync("sign-out");

        Assert.Equal(new Uri(example, "/login"), end.RequestMessage!.RequestUri);
        // The realm forgot the user, and the old session cookie no longer finds a ticket.
        Assert.StartsWith(realm + "authorize", (await browser.GetAsync("sign-in?returnUrl=%2F")).RequestMessage!.RequestUri!.ToString());
        // Restoring the old cookie shows the ticket was deleted on the server, not just dropped
        // from the browser.
        cookies.Add(example, session);
        Assert.Equal((null, null), await Page(browser));
        // Without a session, sign-out still redirects, straight to /login; with redirects off, the
        // Location header shows the realm is skipped.
        using var stranger = Browser(example, redirects: false);
        Assert.Equal("/login", (await stranger.GetAsync("sign-out")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Renewal_StoresTheNewToken_AndARefusedRenewalEndsTheSession()
    {
        // Tokens that live 20 s are under the 30 s margin, so every request renews them.
        var example = Example(Realm(tokenLifetime: 20));
        using var first = Browser(example);
        using var second = Browser(example);
        await SignIn(first, "ann");
        await SignIn(second, "ann");

        var before = await Page(first);
        var after = await Page(first);
        Assert.NotEqual(before.Token, after.Token);
        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync(Report)).StatusCode);

        // Signing out at the realm ends the user's refresh tokens, so the other session's renewal is refused.
        await second.GetAsync("sign-out");
        // The request that meets the refusal still renders the user but no token; the next one
        // finds the session gone.
        Assert.Equal(("ann", null), await Page(first));
        Assert.Equal((null, null), await Page(first));
        // The second session renewed and then signed out; neither session leaves a renewal gate behind.
        var tokens = hosts.OfType<WebApplicationFactory<Program>>().Single().Services.GetRequiredService<ServerSessionTokens>();
        // renewals is a private field of ServerSessionTokens read by reflection, so renaming or
        // retyping it breaks this check.
        Assert.Empty((System.Collections.IDictionary)typeof(ServerSessionTokens).GetField("renewals", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tokens)!);
    }

    [Fact]
    public async Task Download_StreamsAListedFileWithTheSessionToken()
    {
        using var browser = Browser(Example(Realm()));
        await SignIn(browser, "ann");

        var response = await browser.GetAsync(Report);

        Assert.Equal("A small report served by the stand-in API.\n", await response.Content.ReadAsStringAsync());
        Assert.True(response.Headers.CacheControl!.NoStore);
    }

    [Fact]
    public async Task Download_RefusesWhatItMayNotForward_AndPassesTheApiFailureOn()
    {
        var realm = Realm();
        // Listing missing.txt at index 1 of Downloads lets it pass the app's check, so the 404
        // below is the file API's own.
        var example = Example(realm, ("UserManagement:Downloads:1", "/files/missing.txt"));
        using var stranger = Browser(example);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync(Report)).StatusCode);
        using var browser = Browser(example);
        await SignIn(browser, "ann");

        Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("usermanagement/download?target=%2Ffiles%2Fother.txt")).StatusCode);
        // This target decodes to /files/report.txt?a=1#b and is refused although the bare path is
        // allowed.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync(Report + "%3Fa%3D1%23b")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("usermanagement/download?target=%2Ffiles%2Fmissing.txt")).StatusCode);
        using var unconfigured = Browser(Example(realm, ("UserManagement:ApiRoot", "")));
        var problem = await unconfigured.GetAsync(Report);
        Assert.Equal(HttpStatusCode.InternalServerError, problem.StatusCode);
        Assert.Equal("application/problem+json", problem.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public void Links_AreRelativeAndEscapeTheirArguments()
    {
        // Building the links needs no request or realm, so the factory's services alone are used
        // and no settings are given.
        using var example = new WebApplicationFactory<Program>();
        using var scope = example.Services.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IServerSession>();

        Assert.Equal("sign-in?returnUrl=%2Fa%3Fb%3D1&prompt=login", session.SignInPath("/a?b=1", true));
        Assert.Equal("sign-in?returnUrl=%2F", session.SignInPath("/", false));
        Assert.Equal("sign-out", session.SignOutPath);
        // The whole path and query, with ?, = and & included, is escaped into the single target
        // value.
        Assert.Equal("usermanagement/download?target=%2Ffiles%2Fr.txt%3Fx%3D1%26y%3D2", session.DownloadPath("/files/r.txt?x=1&y=2"));
    }

    [Fact]
    public async Task AnUnauthenticatedRequest_Gets401_WithoutAskingTheRealm()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Nothing listens at the realm's address, so a challenge sent there would fail the request.
        builder.Services.AddUserManagementServerSession(settings =>
        {
            settings.Authority = "http://127.0.0.1:9";
            settings.ClientId = "app";
            settings.CookieName = "app-session";
        });
        await using var app = builder.Build();
        app.MapUserManagementServerSession();
        app.MapGet("/private", () => "private").RequireAuthorization();
        await app.StartAsync();

        var response = await app.GetTestClient().GetAsync("/private");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // No Location header means the challenge did not redirect toward the realm.
        Assert.Null(response.Headers.Location);
    }
}
