/*
 * Checks that session storage persists a provider session to a file in its folder, keeps a
 * per-instance cache, and rebuilds saved cookies into a usable container. It also checks that the
 * cookie helpers convert between serializable and framework cookies, and that an applied licence
 * token is written to disk and read back by a new manager. Each test builds services through
 * TestServices with a fresh temp folder, so instances share state only through files.
 */
using System.Net;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Licensing.Models;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AddonGateway.Core.Tests;

public class SessionAndLicenceCacheTests
{
    /// <summary>
    /// The provider id holds a slash, so storage has to map it to a usable file path. The token
    /// doubles as the cookie value so both can be checked after loading.
    /// </summary>
    private static SessionState NewSession(string token) => new()
    {
        ProviderId = "demo/portal",
        AuthToken = token,
        Cookies = [new SerializableCookie { Name = "portal_session", Value = token, Domain = "127.0.0.1" }],
    };

    [Fact]
    public async Task SavedSession_IsLoadedByAnotherStorageOnTheSameFolder()
    {
        using var services = TestServices.Build();
        var dir = TestServices.TempDir();
        await TestServices.Create<SessionStorage>(services, dir).SaveSessionAsync(NewSession("tok-1"));

        var other = TestServices.Create<SessionStorage>(services, dir);
        Assert.True(other.HasSession("demo/portal"));
        var loaded = await other.LoadSessionAsync("demo/portal");

        Assert.Equal("tok-1", loaded!.AuthToken);
        Assert.Equal("tok-1", Assert.Single(loaded.Cookies).Value);
        // The saved file's text must not contain the token as written.
        Assert.DoesNotContain("tok-1", File.ReadAllText(other.GetSessionFilePath("demo/portal")));

        // A cookie saved for the host is sent for another path on that host once the container is
        // rebuilt against the base URL.
        var container = loaded.ToCookieContainer("http://127.0.0.1:5055/");
        Assert.Equal("tok-1", container.GetCookies(new Uri("http://127.0.0.1:5055/api/balance"))["portal_session"]?.Value);
    }

    [Fact]
    public async Task LoadSession_UsesCacheUntilForceReloadAndDeleteRemovesIt()
    {
        using var services = TestServices.Build();
        var dir = TestServices.TempDir();
        var first = TestServices.Create<SessionStorage>(services, dir);
        var second = TestServices.Create<SessionStorage>(services, dir);
        await first.SaveSessionAsync(NewSession("old"));
        await second.SaveSessionAsync(NewSession("new"));

        // Each instance caches what it saved, so first still returns old after second wrote new,
        // until forceReload rereads the file.
        Assert.Equal("old", (await first.LoadSessionAsync("demo/portal"))!.AuthToken);
        Assert.Equal("new", (await first.LoadSessionAsync("demo/portal", forceReload: true))!.AuthToken);

        // Deleting removes the file as well, since second finds nothing even on a forced reload.
        await first.DeleteSessionAsync("demo/portal");
        Assert.False(first.HasSession("demo/portal"));
        Assert.Null(await second.LoadSessionAsync("demo/portal", forceReload: true));
    }

    [Fact]
    public async Task LoadSession_ReturnsNullForGarbageOrMissingFile()
    {
        using var services = TestServices.Build();
        var storage = TestServices.Create<SessionStorage>(services, TestServices.TempDir());
        // Unreadable content loads as null instead of throwing, and so does an id with no file.
        File.WriteAllBytes(storage.GetSessionFilePath("broken"), new byte[64]);

        Assert.Null(await storage.LoadSessionAsync("broken"));
        Assert.Null(await storage.LoadSessionAsync("absent"));
    }

    [Fact]
    public void CookieHelper_ConvertsBetweenSerializableAndNetCookies()
    {
        var expires = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Local);
        // An empty cookie path becomes /, and HttpOnly and the local expiry survive the
        // conversion.
        var sc = CookieHelper.ToSerializable(new Cookie("a", "1", "", "portal.test") { Expires = expires, HttpOnly = true });
        Assert.Equal(("/", true, expires), (sc.Path, sc.HttpOnly, sc.Expires!.Value.DateTime));

        var container = new CookieContainer();
        CookieHelper.PopulateContainer(container, [sc, new SerializableCookie { Name = "b", Value = "2" }]);
        // Only the cookie with a domain enters the container, while the header string includes
        // both as name=value pairs joined by a semicolon and space.
        Assert.Equal(1, container.Count);
        Assert.Equal("a=1; b=2", CookieHelper.FormatCookieHeader([sc, new SerializableCookie { Name = "b", Value = "2" }]));
        Assert.Equal("portal.test", CookieHelper.ToNetCookie(sc).Domain);
    }

    [Fact]
    public async Task AppliedToken_IsCachedAndActiveAfterRestart()
    {
        // Each test makes a fresh key pair: only the public key goes into configuration, and the
        // private one signs the token.
        var (publicKey, privateKey) = RsaSignatureVerifier.GenerateKeyPair();
        using var services = TestServices.Build(new Dictionary<string, string?> { ["Licensing:RsaPublicKeyXml"] = publicKey });
        var dir = TestServices.TempDir();
        var hwid = services.GetRequiredService<HwidGenerator>().GetHwid();

        var manager = TestServices.Create<LicenseManager>(services, dir);
        await manager.InitializeAsync();
        // With no licence file in the fresh folder, the status is Unregistered.
        Assert.Equal(LicenseStatus.Unregistered, manager.CurrentStatus.Status);

        var applied = await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, hwid, DateTimeOffset.UtcNow.AddDays(10)));
        Assert.True(applied.IsActive);
        // The token carries the hardware id from the same services, and with its expiry ten days
        // ahead, DaysRemaining comes out as 10.
        Assert.Equal(10, applied.DaysRemaining);
        Assert.True(File.Exists(Path.Combine(dir, "license.lic")));

        // A new manager on the same folder reads license.lic during InitializeAsync and is active,
        // with the outlet name taken from the token payload.
        var restarted = TestServices.Create<LicenseManager>(services, dir);
        await restarted.InitializeAsync();
        Assert.True(restarted.CurrentStatus.IsActive);
        Assert.Equal("Outlet Uji", restarted.CurrentStatus.OutletName);
    }
}
