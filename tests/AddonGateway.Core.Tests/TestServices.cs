using AddonGateway.Core.Licensing;
using AddonGateway.Core.Licensing.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AddonGateway.Core.Tests;

/// <summary>
/// Builds the Core services the way a host does (AddAddonGatewayCore over a configuration), with
/// settings that keep every call on this machine.
/// </summary>
internal static class TestServices
{
    public static ServiceProvider Build(IDictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["Security:EnforceTrustedTime"] = "false",
            ["Licensing:ServerUrl"] = "",
            ["Licensing:WebSocketStreamUrl"] = "",
            ["Logging:LogFilePath"] = Path.Combine(Path.GetTempPath(), "addon-gateway-tests", "log-.log"),
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
        {
            values[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        return new ServiceCollection().AddAddonGatewayCore(configuration).BuildServiceProvider();
    }

    /// <summary>
    /// Creates a service whose constructor also takes a folder, as the host would with its own path.
    /// </summary>
    public static T Create<T>(IServiceProvider services, string directory) =>
        ActivatorUtilities.CreateInstance<T>(services, directory);

    public static string TempDir() => Directory.CreateTempSubdirectory("addon-gateway").FullName;

    /// <summary>
    /// Signs a licence token with a key pair the calling test made for itself.
    /// </summary>
    public static string SignToken(string privateKeyXml, string hwid, DateTimeOffset expiresAt)
    {
        var payload = new LicensePayload
        {
            Hwid = hwid,
            OutletName = "Outlet Uji",
            IssuedAt = DateTimeOffset.UtcNow.AddDays(-1),
            ExpiresAt = expiresAt,
        };
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None);
        return LicenseToken.CreateRawToken(payload, RsaSignatureVerifier.SignData(json, privateKeyXml));
    }
}
