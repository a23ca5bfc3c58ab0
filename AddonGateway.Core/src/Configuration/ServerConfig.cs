using System.Collections.Generic;

namespace AddonGateway.Core.Configuration;

/// <summary>
/// Server network bindings.
/// </summary>
public sealed class ServerConfig
{
    public const string SectionName = "Server";

    /// <summary>
    /// IP address to listen on (e.g., '127.0.0.1' or 'localhost').
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// TCP Port number.
    /// </summary>
    public int Port { get; set; } = 8080;

    /// <summary>
    /// List of allowed clients (RensaVo) IP addresses. Ignored if Security.EnableIpFilter is false.
    /// </summary>
    public List<string> AllowedHosts { get; set; } = new() { "127.0.0.1", "localhost" };

    /// <summary>
    /// Maximum allowed time to wait for an incoming RensaVo request to be processed.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// The fully qualified HttpListener URL prefix (e.g. http://127.0.0.1:8080/).
    /// </summary>
    public string GetListeningPrefix() => $"http://{Host}:{Port}/";
}
