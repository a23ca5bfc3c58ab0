// Runs the gateway without the window: the host's part of App.OnStartup and
// MainViewModel.InitializeAsync (licence, recipes, listener, keep-alive), until Ctrl+C.
using AddonGateway.Core;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The path is resolved before the host is built so that AddJsonFile gets an absolute file. Because
// it is optional, the host still starts when the returned path does not exist.
var configPath = ResolveConfigPath();
// The default builder adds its own configuration sources first. Sources added later win for the
// same key, so values in config.json override those earlier sources.
using var host = Host.CreateDefaultBuilder(args)
    .ConfigureAppConfiguration((_, config) => config.AddJsonFile(configPath, optional: true))
    .ConfigureServices((context, services) => services.AddAddonGatewayCore(context.Configuration))
    .Build();
// StartAsync starts the hosted services and returns without blocking, so the startup steps below
// run while the host is up.
await host.StartAsync();

var licenseManager = host.Services.GetRequiredService<LicenseManager>();
var recipeRegistry = host.Services.GetRequiredService<ProviderRecipeRegistry>();
var keepAliveDaemon = host.Services.GetRequiredService<KeepAliveDaemon>();
var orchestrator = host.Services.GetRequiredService<GatewayOrchestrator>();

// The handlers are attached before anything is started, so transactions and balance updates from
// the first cycle reach the console.
orchestrator.OnTransactionCompleted += (request, response, _) =>
    Console.WriteLine($"[TRX] [{response.Status}] {request.RawCommand} -> {response.FormattedReply}");
keepAliveDaemon.OnBalanceUpdated += (providerId, balance) => Console.WriteLine($"[KEEPALIVE] {providerId}: Rp {balance}");

await licenseManager.InitializeAsync();
Console.WriteLine($"[LICENSE] {licenseManager.CurrentStatus.Status}: {licenseManager.CurrentStatus.Message}");

await orchestrator.StartAsync();
// Every recipe in the registry is registered before the daemon starts.
foreach (var recipe in recipeRegistry.GetAllRecipes())
{
    keepAliveDaemon.RegisterProvider(recipe);
}
await keepAliveDaemon.StartAsync();

Console.WriteLine($"[CONFIG] {configPath}. Press Ctrl+C to stop.");
// This returns once the host shuts down, for example on Ctrl+C. The daemon and orchestrator are
// then stopped in the reverse order of starting, before the host is disposed.
await host.WaitForShutdownAsync();
await keepAliveDaemon.StopAsync();
await orchestrator.StopAsync();

// The first config.json in the output folder or any folder above it, as the dashboard finds it.
static string ResolveConfigPath()
{
    // The search starts at the output folder and climbs one parent per pass until the root, where
    // Parent is null. For example, bin/Debug/net8.0 is tried first, then bin/Debug, then bin.
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
    {
        var candidate = Path.Combine(dir.FullName, "config.json");
        if (File.Exists(candidate))
        {
            return candidate;
        }
    }

    // When no folder has the file, the path in the output folder is returned anyway, and the
    // optional AddJsonFile then loads nothing.
    return Path.Combine(AppContext.BaseDirectory, "config.json");
}
