using System.Net;

namespace AddonGateway.Core.Providers.Session;

/// <summary>
/// JSON serializable state containing authentication tokens and cookies for a specific provider account.
/// </summary>
public sealed class SessionState
{
    /// <summary>
    /// Unique provider identifier (e.g., "matrix99", "telkomsel", "kiosbank").
    /// </summary>
    public string ProviderId { get; set; } = string.Empty;

    /// <summary>
    /// Serialized list of cookies returned by the provider upstream server.
    /// </summary>
    public List<SerializableCookie> Cookies { get; set; } = new();

    /// <summary>
    /// Optional manual Authorization header or Bearer token if provider does not use standard cookie sessions.
    /// </summary>
    public string? AuthToken { get; set; }

    /// <summary>
    /// Account email or login username associated with this session.
    /// </summary>
    public string? AccountName { get; set; }

    /// <summary>
    /// UTC timestamp of the last successful login or keep-alive ping.
    /// </summary>
    public DateTimeOffset LastUpdated { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Checks whether the session contains any valid cookies or an authorization token.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(AuthToken) || Cookies.Count > 0;

    /// <summary>
    /// Creates a configured <see cref="CookieContainer"/> from the serialized cookies list.
    /// </summary>
    /// <param name="targetUri">Optional target URI to associate cookies with.</param>
    /// <returns>A populated <see cref="CookieContainer"/> instance.</returns>
    public CookieContainer ToCookieContainer(string? targetUri = null)
    {
        // Cookies that fail to build or add are skipped one by one, so the container may hold
        // fewer cookies than the list.
        var container = new CookieContainer();

        foreach (var sc in Cookies)
        {
            try
            {
                var cookie = new Cookie(sc.Name, sc.Value, sc.Path, sc.Domain)
                {
                    Secure = sc.Secure,
                    HttpOnly = sc.HttpOnly
                };

                if (sc.Expires.HasValue)
                {
                    // The expiry is taken as UTC, so the stored offset is kept.
                    cookie.Expires = sc.Expires.Value.UtcDateTime;
                }

                // A valid targetUri ties every cookie to that URI; without one, cookies with no
                // Domain cannot be added and are dropped.
                if (!string.IsNullOrEmpty(targetUri) && Uri.TryCreate(targetUri, UriKind.Absolute, out var uri))
                {
                    container.Add(uri, cookie);
                }
                else if (!string.IsNullOrEmpty(sc.Domain))
                {
                    container.Add(cookie);
                }
            }
            catch
            {
                // Ignore invalid cookies during container construction
            }
        }

        return container;
    }
}

/// <summary>
/// Serializable representation of an HTTP cookie.
/// </summary>
public sealed class SerializableCookie
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "/" so a cookie built from partial JSON still applies to the whole site.
    /// </summary>
    public string Path { get; set; } = "/";
    public bool Secure { get; set; }
    public bool HttpOnly { get; set; }
    public DateTimeOffset? Expires { get; set; }
}
