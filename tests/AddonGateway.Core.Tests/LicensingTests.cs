using System.Security.Cryptography;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Licensing.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AddonGateway.Core.Tests;

public class LicensingTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// The caller's settings are given the generated public key. The manager is created for the
    /// temporary folder, which is why tests look for license.lic there.
    /// </summary>
    private static (ServiceProvider Services, LicenseManager Manager, string PrivateKey, string Dir) Build(Dictionary<string, string?>? settings = null)
    {
        var (publicKey, privateKey) = RsaSignatureVerifier.GenerateKeyPair();
        settings ??= [];
        settings["Licensing:RsaPublicKeyXml"] = publicKey;
        var services = TestServices.Build(settings);
        var dir = TestServices.TempDir();
        return (services, TestServices.Create<LicenseManager>(services, dir), privateKey, dir);
    }

    private static string Hwid(ServiceProvider services) => services.GetRequiredService<HwidGenerator>().GetHwid();

    [Fact]
    public async Task ApplyToken_RejectsForgedForeignExpiredAndMalformedTokens()
    {
        var (services, manager, privateKey, dir) = Build();
        using var _ = services;
        // Tokens signed with this second key cannot match the configured public key.
        var (_, otherKey) = RsaSignatureVerifier.GenerateKeyPair();
        var hwid = Hwid(services);
        var future = DateTimeOffset.UtcNow.AddDays(5);

        // Each rejection maps to its own status: another key to InvalidSignature, another HWID to
        // InvalidHwid, an expiry one minute ago to Expired. A string that is not a token also
        // yields InvalidSignature.
        Assert.Equal(LicenseStatus.InvalidSignature, (await manager.ApplyTokenAsync(TestServices.SignToken(otherKey, hwid, future))).Status);
        Assert.Equal(LicenseStatus.InvalidHwid, (await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, "HWID-0000-0000-0000-0000", future))).Status);
        Assert.Equal(LicenseStatus.Expired, (await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, hwid, DateTimeOffset.UtcNow.AddMinutes(-1)))).Status);
        Assert.Equal(LicenseStatus.InvalidSignature, (await manager.ApplyTokenAsync("not.a.token.at.all")).Status);

        var valid = TestServices.SignToken(privateKey, hwid, future);
        // The last four characters are swapped for a value that surely differs from the current
        // one, so the signature no longer matches.
        var tampered = valid[..^4] + (valid.EndsWith("AAA=") ? "BBB=" : "AAA=");
        Assert.Equal(LicenseStatus.InvalidSignature, (await manager.ApplyTokenAsync(tampered)).Status);

        // No rejected token activates the licence or writes the licence file.
        Assert.False(manager.CurrentStatus.IsActive);
        Assert.False(File.Exists(Path.Combine(dir, "license.lic")));
    }

    [Fact]
    public void HwidAndSignatureVerifier_AcceptTheirFormats()
    {
        using var services = TestServices.Build();
        var generator = services.GetRequiredService<HwidGenerator>();
        Assert.Matches("^HWID-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", generator.GetHwid());
        // The HWID is kept in hwid.dat in the output folder, and later calls return the same
        // value.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hwid.dat")), generator.GetHwid());
        // A lowercase copy still matches, while an HWID generated from another salt does not.
        Assert.True(generator.IsMatchingHwid(generator.GetHwid().ToLowerInvariant()));
        Assert.False(generator.IsMatchingHwid(generator.GenerateHwid("another-salt")));

        using var rsa = RSA.Create(2048);
        var signature = RsaSignatureVerifier.SignData("payload", rsa.ToXmlString(true));
        // The verifier accepts a PEM public key, a Base64 DER public key, or an XML public key.
        // Loading an invalid key afterwards leaves the configured key working.
        foreach (var key in new[] { rsa.ExportSubjectPublicKeyInfoPem(), Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), rsa.ToXmlString(false) })
        {
            using var verifier = new RsaSignatureVerifier(Options.Create(new LicensingConfig { RsaPublicKeyXml = key }), NullLogger<RsaSignatureVerifier>.Instance);
            verifier.LoadPublicKey("not a key");
            Assert.True(verifier.VerifySignature("payload", signature));
            Assert.False(verifier.VerifySignature("payload2", signature));
        }
    }

    [Fact]
    public async Task TrustedTime_ComesFromTheServerDateAndDetectsClockRollback()
    {
        using var services = TestServices.Build(new Dictionary<string, string?>
        {
            ["Security:EnforceTrustedTime"] = "true",
            ["Licensing:ServerUrl"] = standIn.BaseUrl,
        });
        var time = services.GetRequiredService<TrustedTimeProvider>();

        var now = await time.GetTrustedTimeAsync();
        Assert.True(now.IsSuccess);
        // The time lies within five seconds before now, and its milliseconds are 0 because the
        // HTTP Date header has one-second resolution.
        Assert.InRange(now.Value, DateTimeOffset.UtcNow.AddSeconds(-5), DateTimeOffset.UtcNow);
        Assert.Equal(0, now.Value.Millisecond);
        // A time 9 minutes behind the trusted time passes, while one an hour behind is reported as
        // tampering. The threshold lies somewhere in between.
        Assert.False(time.IsClockTampered(now.Value.AddMinutes(-9), out _));
        Assert.True(time.IsClockTampered(now.Value.AddHours(-1), out var details));
        Assert.StartsWith("System clock was moved backwards", details);
    }

    [Fact]
    public async Task SuspendLicense_RevokesAndDeletesTheCachedToken()
    {
        var (services, manager, privateKey, dir) = Build();
        using var _ = services;
        await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, Hwid(services), DateTimeOffset.UtcNow.AddDays(3)));

        // Suspending sets the status and message, clears the token and deletes the cached file.
        // Revalidating then finds no token and reports Unregistered.
        manager.SuspendLicense("Tunggakan pembayaran");

        Assert.Equal((LicenseStatus.Suspended, "Tunggakan pembayaran"), (manager.CurrentStatus.Status, manager.CurrentStatus.Message));
        Assert.Null(manager.CurrentToken);
        Assert.False(File.Exists(Path.Combine(dir, "license.lic")));
        Assert.Equal(LicenseStatus.Unregistered, (await manager.RevalidateAsync()).Status);
    }

    [Fact]
    public async Task PushedSuspension_FromTheStream_RevokesAnActiveLicence()
    {
        var (services, manager, privateKey, dir) = Build(new Dictionary<string, string?>
        {
            ["Licensing:WebSocketStreamUrl"] = standIn.BaseUrl.Replace("http://", "ws://") + "/client-stream",
        });
        using var _ = services;
        await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, Hwid(services), DateTimeOffset.UtcNow.AddDays(3)));
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // event-raising code.
        var suspended = new TaskCompletionSource<LicenseVerificationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.OnLicenseStatusChanged += result =>
        {
            if (result.Status == LicenseStatus.Suspended) suspended.TrySetResult(result);
        };

        await manager.InitializeAsync();

        // The ten-second limit makes the test fail rather than hang when no push arrives.
        var result = await suspended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("tidak terdaftar (SUSPENDED)", result.Message);
        Assert.False(File.Exists(Path.Combine(dir, "license.lic")));
        // Disposing closes the stream connection opened by InitializeAsync.
        await manager.DisposeAsync();
    }

    [Fact]
    public async Task SyncFromServer_RefusedByTheServer_KeepsAnActiveLicenceAndRewordsAnInactiveOne()
    {
        var (services, manager, privateKey, _) = Build(new Dictionary<string, string?> { ["Licensing:ServerUrl"] = standIn.BaseUrl });
        using var _ = services;

        // Without a local licence, the server's refusal comes back as Unregistered, with the
        // server's message passed through unchanged.
        var refused = await manager.SyncLicenseFromServerAsync();
        Assert.Equal(LicenseStatus.Unregistered, refused.Status);
        Assert.Equal($"HWID '{Hwid(services)}' belum terdaftar di server lisensi.", refused.Message);

        await manager.ApplyTokenAsync(TestServices.SignToken(privateKey, Hwid(services), DateTimeOffset.UtcNow.AddDays(3)));
        // Once a valid token is applied, the same refusal from the server leaves the licence
        // active.
        Assert.True((await manager.SyncLicenseFromServerAsync()).IsActive);
    }
}
