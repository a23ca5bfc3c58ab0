using AddonGateway.Core.Licensing;
using AddonGateway.Core.Licensing.Models;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Session;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AddonGateway.Core.Tests;

/// <summary>
/// Builds the Core services the way a host does (AddAddonGatewayCore over a configuration), with
/// settings that keep every call on this machine.
/// </summary>
internal static class TestServices
{
    public static ServiceProvider Build(IDictionary<string, string?>? settings = null, string? directory = null)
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
        var services = new ServiceCollection().AddAddonGatewayCore(configuration);
        if (directory is not null)
        {
            // The same classes, kept in the test's own folder instead of the output folder.
            services.AddSingleton(sp => new ProviderRecipeRegistry(sp.GetRequiredService<ILogger<ProviderRecipeRegistry>>(), Path.Combine(directory, "providers")));
            services.AddSingleton(sp => Create<SessionStorage>(sp, Path.Combine(directory, "sessions")));
            services.AddSingleton(sp => Create<LicenseManager>(sp, directory));
        }

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Creates a service whose constructor also takes a folder, as the host would with its own path.
    /// </summary>
    public static T Create<T>(IServiceProvider services, string directory) =>
        ActivatorUtilities.CreateInstance<T>(services, directory);

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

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
