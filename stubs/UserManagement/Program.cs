// Stand-in for the User Management realm and the app's API, not the real service: a plain, small
// OpenID Connect provider (code flow with PKCE, refresh tokens, end-session) and a file API, kept in
// memory, so that the library's own code runs for real on this machine.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

const string UserCookie = "stand-in-user";
var app = WebApplication.CreateBuilder(args).Build();
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "stand-in" };
var codes = new ConcurrentDictionary<string, Grant>();
var accessTokens = new ConcurrentDictionary<string, (string User, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, string>();
string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string NewToken() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
IResult InvalidGrant() => Results.Json(new { error = "invalid_grant" }, statusCode: 400);

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = Issuer(request);
    return Results.Json(new
    {
        issuer,
        authorization_endpoint = issuer + "/authorize",
        token_endpoint = issuer + "/token",
        end_session_endpoint = issuer + "/end-session",
        jwks_uri = issuer + "/jwks",
        response_types_supported = new[] { "code" },
        subject_types_supported = new[] { "public" },
        id_token_signing_alg_values_supported = new[] { "RS256" },
        code_challenge_methods_supported = new[] { "S256" }
    });
});

app.MapGet("/jwks", () =>
{
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
});

// GET shows the form unless the stand-in's cookie names a user and prompt=login is not asked for;
// the form posts the name back to the same address, query included.
app.MapMethods("/authorize", ["GET", "POST"], async (HttpContext http) =>
{
    var query = http.Request.Query;
    var redirect = query["redirect_uri"].ToString();
    string? name = http.Request.HasFormContentType ? (await http.Request.ReadFormAsync())["name"].ToString()
        : query["prompt"] == "login" ? null : http.Request.Cookies[UserCookie];
    if (name is null)
    {
        return Results.Content("<form method=\"post\"><label>User name <input name=\"name\" autofocus></label> <button>Sign in</button></form>", "text/html");
    }
    if (name.Length == 0)
    {
        return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["error"] = "access_denied", ["state"] = query["state"] }));
    }
    http.Response.Cookies.Append(UserCookie, name, new CookieOptions { HttpOnly = true });
    var code = NewToken();
    // Whatever client_id and redirect_uri arrive are stored for the token request to match, with
    // no registered client to check them against, unlike an OpenID Connect provider, which refuses
    // a redirect_uri not registered for the client.
    codes[code] = new Grant(query["client_id"].ToString(), redirect, query["nonce"], query["code_challenge"].ToString(), name);
    return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
});

app.MapPost("/token", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    string? user, nonce = null;
    if (form["grant_type"] == "authorization_code")
    {
        var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
        if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != form["client_id"]
            || grant.RedirectUri != form["redirect_uri"] || grant.Challenge != Base64UrlEncoder.Encode(SHA256.HashData(verifier)))
        {
            return InvalidGrant();
        }
        (user, nonce) = (grant.User, grant.Nonce);
    }
    else if (form["grant_type"] != "refresh_token" || !refreshTokens.TryRemove(form["refresh_token"].ToString(), out user))
    {
        return InvalidGrant();
    }
    var lifetime = app.Configuration.GetValue<int>("TokenLifetimeSeconds");
    var issued = DateTime.UtcNow;
    var expires = issued.AddSeconds(lifetime);
    var claims = new Dictionary<string, object> { ["sub"] = user, ["preferred_username"] = user };
    if (nonce is not null)
    {
        claims["nonce"] = nonce;
    }
    var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer(http.Request),
        Audience = form["client_id"],
        IssuedAt = issued,
        Expires = expires,
        Claims = claims,
        SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
    });
    var (access, refresh) = (NewToken(), NewToken());
    accessTokens[access] = (user, expires);
    refreshTokens[refresh] = user;
    return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = lifetime, refresh_token = refresh, id_token = idToken });
});

app.MapGet("/end-session", (HttpContext http, string post_logout_redirect_uri) =>
{
    var user = http.Request.Cookies[UserCookie];
    http.Response.Cookies.Delete(UserCookie);
    foreach (var ended in refreshTokens.Where(t => t.Value == user))
    {
        refreshTokens.TryRemove(ended.Key, out _);
    }
    // Any post_logout_redirect_uri is followed, with no id_token_hint or registration check,
    // whereas OpenID Connect RP-initiated logout requires the address to be registered for the
    // client.
    return Results.Redirect(post_logout_redirect_uri);
});

// The app's API: files from the folder beside this program, for a live access token issued here.
app.MapGet("/files/{name}", (HttpRequest request, string name) =>
{
    var bearer = request.Headers.Authorization.ToString();
    if (!bearer.StartsWith("Bearer ") || !accessTokens.TryGetValue(bearer[7..], out var token) || token.Expires < DateTimeOffset.UtcNow)
    {
        return Results.Unauthorized();
    }
    var path = Path.Combine(app.Environment.ContentRootPath, "files", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.Run();

record Grant(string ClientId, string RedirectUri, string? Nonce, string Challenge, string User);
