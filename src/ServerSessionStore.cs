/*
 * Keeps authentication tickets in process memory, so the cookie carries only a random key. Each
 * entry slides with the idle timeout, like the cookie. Registration installs it as the cookie
 * scheme's session store, and the token service reads and rewrites tickets through it by the same
 * key.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Caching.Memory;

namespace Stingray.UserManagement.ServerSession;

public sealed class ServerSessionStore(IMemoryCache cache, ServerSessionOptions settings) : ITicketStore
{
    public const string SessionKeyClaim = "um_session";
    private static string CacheKey(string key) => "um-session:" + key;
    public Task<string> StoreAsync(AuthenticationTicket ticket)
    {
        // 32 random bytes become a 64-character hex key.
        var key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        if (ticket.Principal.Identity is ClaimsIdentity identity)
        {
            // Old key claims are removed first, so a ticket stored again carries exactly one: the
            // new key that KeyOf later reads.
            foreach (var claim in identity.FindAll(SessionKeyClaim).ToList())
            {
                identity.RemoveClaim(claim);
            }
            identity.AddClaim(new Claim(SessionKeyClaim, key));
        }
        Set(key, ticket);
        return Task.FromResult(key);
    }
    public Task RenewAsync(string key, AuthenticationTicket ticket)
    {
        Set(key, ticket);
        return Task.CompletedTask;
    }
    public Task<AuthenticationTicket?> RetrieveAsync(string key) =>
        Task.FromResult(cache.TryGetValue(CacheKey(key), out AuthenticationTicket? ticket) ? ticket : null);
    public Task RemoveAsync(string key)
    {
        cache.Remove(CacheKey(key));
        return Task.CompletedTask;
    }
    private void Set(string key, AuthenticationTicket ticket) => cache.Set(CacheKey(key), ticket, new MemoryCacheEntryOptions { SlidingExpiration = settings.IdleTimeout });
    /// <summary>
    /// An identity without an authentication type is unauthenticated, so no key is returned even if
    /// the claim exists.
    /// </summary>
    public static string? KeyOf(ClaimsPrincipal? user) => user?.Identity?.AuthenticationType is null ? null : user.FindFirst(SessionKeyClaim)?.Value;
}
