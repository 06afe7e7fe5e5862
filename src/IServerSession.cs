namespace Stingray.UserManagement.Sso.Client;

/// <summary>
/// The signed-in session as an app's components see it: the access token for API calls, and
/// relative links into the sign-in, sign-out and download routes.
/// </summary>
public interface IServerSession
{
    /// <summary>
    /// The session's access token, renewed when it is about to expire; null when not signed in.
    /// </summary>
    ValueTask<string?> GetAccessTokenAsync();
    /// <summary>
    /// Signs in and comes back to returnUrl; switchAccount makes the realm ask for the user again.
    /// </summary>
    string SignInPath(string returnUrl, bool switchAccount);
    string SignOutPath { get; }
    /// <summary>
    /// Fetches an API path listed in Downloads with the session's access token.
    /// </summary>
    string DownloadPath(string apiPathAndQuery);
}
