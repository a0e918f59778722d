/*
 * Holds a hub login as a ready basic-auth token. Create joins the user and password as
 * user:password, encodes the text as UTF-8 and then as base64, and HttpArtifactSource reads Token
 * when it builds the Authorization header.
 */
using System.Text;

namespace Sellezo.Updater.Downloader.Transport;

/// <summary>
/// Basic-auth credentials for the configured update hub. The token is held in memory for the
/// lifetime of one process and is never serialized, printed or put in an exception message.
/// </summary>
public sealed class HubCredentials
{
    private HubCredentials(string token) => Token = token;

    /// <summary>
    /// Internal, so only this assembly can read the encoded value.
    /// </summary>
    internal string Token { get; }

    /// <summary>
    /// Builds the authorization token from a user name and a password.
    /// </summary>
    /// <param name="user">The hub account name.</param>
    /// <param name="password">The hub account password.</param>
    /// <returns>The credentials, ready to be attached to hub requests.</returns>
    /// <exception cref="ArgumentNullException">When either argument is <see langword="null"/>.</exception>
    public static HubCredentials Create(string user, string password)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(password);

        // For example, user a with password b gives the bytes of a:b, which encode to YTpi.
        return new HubCredentials(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
    }

    /// <inheritdoc />
    public override string ToString() => "HubCredentials(***)";
}
