using System.Net;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Utils;
using AddonGateway.StandIns;
using Microsoft.AspNetCore.Builder;

namespace AddonGateway.Core.Tests;

/// <summary>
/// Runs the stand-in portal and licence server in-process on a free loopback port.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _app = StandInServers.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// A fresh folder holding the shipped recipe, pointed at this stand-in's port.
    /// </summary>
    public string NewGatewayFolder()
    {
        var dir = TestServices.TempDir();
        var shipped = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(shipped, "providers", "demo-portal.json")))
        {
            shipped = Path.GetDirectoryName(shipped.TrimEnd('/'))!;
        }

        Directory.CreateDirectory(Path.Combine(dir, "providers"));
        var recipe = File.ReadAllText(Path.Combine(shipped, "providers", "demo-portal.json")).Replace("http://127.0.0.1:5080", BaseUrl);
        File.WriteAllText(Path.Combine(dir, "providers", "demo-portal.json"), recipe);
        return dir;
    }

    /// <summary>
    /// Logs in through the portal's form and returns what the login dialog would capture.
    /// </summary>
    public async Task<SessionState> LoginAsync(string account)
    {
        var cookies = new CookieContainer();
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });
        using var response = await client.PostAsync($"{BaseUrl}/portal/login",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = account, ["password"] = "rahasia" }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);

        var captured = cookies.GetAllCookies().Select(CookieHelper.ToSerializable).ToList();
        return new SessionState { ProviderId = "demo-portal", AuthToken = captured.Single().Value, Cookies = captured };
    }
}
