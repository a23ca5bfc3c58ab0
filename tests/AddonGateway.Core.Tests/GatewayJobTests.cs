using System.Net;
using System.Text;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Engine;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server;
using AddonGateway.Core.Server.Models;
using Microsoft.Extensions.DependencyInjection;

namespace AddonGateway.Core.Tests;

public class GatewayJobTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// One static client is shared by all tests, so sockets are not opened per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    private (ServiceProvider Services, string PrivateKey, int Port) BuildGateway()
    {
        // The public key goes into configuration, so only tokens signed with the matching private
        // key verify for this gateway.
        var (publicKey, privateKey) = RsaSignatureVerifier.GenerateKeyPair();
        // A free port per gateway keeps separate listeners from colliding.
        var port = TestServices.FreePort();
        var services = TestServices.Build(new Dictionary<string, string?>
        {
            ["Licensing:RsaPublicKeyXml"] = publicKey,
            ["Server:Port"] = port.ToString(),
        }, standIn.NewGatewayFolder());
        return (services, privateKey, port);
    }

    /// <summary>
    /// The token is bound to this gateway's own HWID and expires in 30 days.
    /// </summary>
    private static Task ActivateLicenceAsync(ServiceProvider services, string privateKey) =>
        services.GetRequiredService<LicenseManager>().ApplyTokenAsync(
            TestServices.SignToken(privateKey, services.GetRequiredService<HwidGenerator>().GetHwid(), DateTimeOffset.UtcNow.AddDays(30)));

    [Fact]
    public async Task Transaction_RunsOverHttpAgainstThePortalAndDeductsTheDeposit()
    {
        var (services, privateKey, port) = BuildGateway();
        using var _ = services;
        var orchestrator = services.GetRequiredService<GatewayOrchestrator>();
        var completed = new List<RensavoTransactionResponse>();
        orchestrator.OnTransactionCompleted += (_, response, _) => completed.Add(response);
        await ActivateLicenceAsync(services, privateKey);
        // The session is saved before the request, so the recipe finds a logged-in portal account.
        await services.GetRequiredService<SessionStorage>().SaveSessionAsync(await standIn.LoginAsync("e2e"));
        await orchestrator.StartAsync();

        // The command is PRODUCT.NOMINAL.DESTINATION.REFID. The price is 10000 plus the 1500 PULSA
        // fee, giving 11500, and the deposit falls from 100000 to 88500. The SN is 14 timestamp
        // digits plus 6 random digits, 20 digits in all.
        var reply = await Http.GetStringAsync($"http://127.0.0.1:{port}/?command=PULSA.10000.0812345678.R001");
        Assert.Matches(@"^R#R001 SUKSES PULSA 10000 ke 0812345678 SN:SN\d{20} Harga:11500 Saldo:88500$", reply);

        var recipe = services.GetRequiredService<ProviderRecipeRegistry>().GetRecipe("demo-portal")!;
        var session = await services.GetRequiredService<SessionStorage>().LoadSessionAsync("demo-portal");
        // Reading the balance back through the engine confirms the deduction on the portal side.
        var balance = await services.GetRequiredService<IProviderEngine>().GetBalanceAsync(recipe, session!);
        Assert.Equal("88500", balance.Value);

        // The price of 90000 + 1500 = 91500 exceeds the 88500 balance. The portal refuses, and the
        // reply still carries the balance from the failure data.
        var refused = await Http.GetStringAsync($"http://127.0.0.1:{port}/?command=PULSA.90000.0812345678.R002");
        Assert.Equal("R#R002 GAGAL PULSA 90000 ke 0812345678, Ket: Saldo tidak mencukupi (saldo 88500, harga 91500). Saldo:88500", refused);
        // Both transactions raise the completion event, in the order they ran, whether they
        // succeed or fail.
        Assert.Equal([RensavoTransactionStatus.Success, RensavoTransactionStatus.Failed], completed.Select(r => r.Status));
        Assert.Equal((11500m, "88500"), (completed[0].Price, completed[0].RemainingBalance));
        await orchestrator.StopAsync();
    }

    [Fact]
    public async Task ProcessRequest_RefusesWithoutLicenceForUnknownCommandsAndWithoutSession()
    {
        var (services, privateKey, _) = BuildGateway();
        using var _ = services;
        var orchestrator = services.GetRequiredService<GatewayOrchestrator>();
        // The folder is new and no token is applied yet, so initialising leaves no licence and the
        // first command is refused on that ground.
        await services.GetRequiredService<LicenseManager>().InitializeAsync();
        Task<string> Reply(string command) =>
            orchestrator.ProcessRequestAsync(new RensavoTransactionRequest { RawCommand = command }).ContinueWith(t => t.Result.FormattedReply);

        Assert.Equal("GAGAL Lisensi Addon Tidak Aktif (No license installed on this machine.)", await Reply("PULSA.10000.0812345678.R1"));

        await ActivateLicenceAsync(services, privateKey);
        // With the licence active, the check order shows next. An unmatched command is refused
        // before any session check, while a matched one with no saved session is refused for the
        // missing login.
        Assert.Equal("GAGAL Format perintah 'SALDO' tidak dikenali oleh resep aktif manapun.", await Reply("SALDO"));
        Assert.Equal("GAGAL Sesi provider 'Demo Portal' belum login. Silakan buka jendela Login WebView2.", await Reply("PULSA.10000.0812345678.R1"));
    }

    [Fact]
    public async Task Listener_TakesCommandsFromQueryFormAndBodyAndAnswersHealth()
    {
        var (services, _, port) = BuildGateway();
        using var _ = services;
        var listener = services.GetRequiredService<LocalHttpListener>();
        // The handler is replaced so that only the listener's command parsing and error handling
        // are exercised. BOOM throws to test the 500 path.
        listener.TransactionHandler = request => request.RawCommand == "BOOM"
            ? throw new InvalidOperationException("rusak")
            : Task.FromResult(RensavoTransactionResponse.CreateSuccess(request.TransactionId, "OK " + request.RawCommand, ""));
        await listener.StartAsync();
        var url = $"http://127.0.0.1:{port}/";

        // The command is taken from the command key, from perintah among other keys (URL-decoded),
        // from a bare query string, from a cmd field in the body, or from a whole body that is not
        // a form.
        Assert.Equal("OK A.1", await Http.GetStringAsync(url + "?command=A.1"));
        Assert.Equal("OK B 2", await Http.GetStringAsync(url + "?x=1&perintah=B%202"));
        Assert.Equal("OK C.3", await Http.GetStringAsync(url + "?C.3"));
        Assert.Equal("OK D.4", await Post(url, "cmd=D.4"));
        Assert.Equal("OK {\"e\":5}", await Post(url, "{\"e\":5}"));
        // The /health path answers with JSON instead of being treated as a command.
        Assert.StartsWith("{\"status\":\"UP\"", await Http.GetStringAsync(url + "health"));

        // An empty command gives 400. A handler that throws gives 500, with the exception message
        // after "Ket:".
        using var empty = await Http.GetAsync(url + "?command=");
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        using var failing = await Http.GetAsync(url + "?c=BOOM");
        Assert.Equal(HttpStatusCode.InternalServerError, failing.StatusCode);
        Assert.Equal("GAGAL Perintah 'UNKNOWN', Ket: rusak", await failing.Content.ReadAsStringAsync());

        await listener.StopAsync();
        // The listener reports not running after it is stopped.
        Assert.False(listener.IsRunning);
    }

    private static async Task<string> Post(string url, string body)
    {
        // StringContent sends text/plain, so the listener finds "cmd=D.4" in the body text rather
        // than in a declared form post.
        using var response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8));
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task KeepAlive_ReportsBalanceAndExpiredSessions()
    {
        var (services, _, _) = BuildGateway();
        using var _ = services;
        var storage = services.GetRequiredService<SessionStorage>();
        var daemon = services.GetRequiredService<KeepAliveDaemon>();
        var events = new List<string>();
        daemon.OnBalanceUpdated += (id, balance) => events.Add($"balance {id} {balance}");
        daemon.OnSessionExpired += (id, reason) => events.Add($"expired {id} {reason}");
        daemon.RegisterProvider(services.GetRequiredService<ProviderRecipeRegistry>().GetRecipe("demo-portal")!);

        // No session is saved yet, so a cycle raises neither a balance nor an expiry event.
        await daemon.TriggerCycleAsync();
        Assert.Empty(events);

        await storage.SaveSessionAsync(await standIn.LoginAsync("keepalive"));
        await daemon.TriggerCycleAsync();
        // With a session, one cycle reports the full starting deposit of 100000.
        Assert.Equal("balance demo-portal 100000", Assert.Single(events));

        // A token the portal never issued is answered with 401. The daemon turns that into an
        // expiry event whose reason begins "GetBalance failed: Unauthorized".
        await storage.SaveSessionAsync(new SessionState { ProviderId = "demo-portal", AuthToken = "not-issued" });
        await daemon.TriggerCycleAsync();
        Assert.StartsWith("expired demo-portal GetBalance failed: Unauthorized", events[^1]);

        // After unregistering, a cycle raises nothing and the count stays at 2.
        daemon.UnregisterProvider("demo-portal");
        await daemon.TriggerCycleAsync();
        Assert.Equal(2, events.Count);
    }
}
