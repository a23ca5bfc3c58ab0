/*
 * Builds the gateway's service container in one extension call. It binds configuration sections to
 * options types, builds a Serilog logger from the Logging section and makes it the only logging
 * provider, and registers a named HttpClient whose timeout comes from the Server section. It then
 * registers the parser, formatter, listener, provider engine, session, licensing, registry and
 * orchestrator types as singletons, so the orchestrator and the listener resolved from it share
 * one listener instance. Some values are read only once, when the services are registered, from an
 * AppConfig bound eagerly here.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using AddonGateway.Core.Configuration;
using AddonGateway.Core.Licensing;
using AddonGateway.Core.Providers;
using AddonGateway.Core.Providers.Engine;
using AddonGateway.Core.Providers.Session;
using AddonGateway.Core.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace AddonGateway.Core;

public static class DependencyInjection
{
    /// <summary>
    /// Registers all core AddonGateway services, configurations, and background daemons in the DI container.
    /// </summary>
    public static IServiceCollection AddAddonGatewayCore(this IServiceCollection services, IConfiguration configuration)
    {
        // 1. Bind Options Configurations
        services.Configure<AppConfig>(configuration);
        // Each section is also bound on its own so that classes can take IOptions of just that
        // section, as LocalHttpListener does with Server and Security.
        services.Configure<ServerConfig>(configuration.GetSection("Server"));
        services.Configure<SecurityConfig>(configuration.GetSection("Security"));
        services.Configure<LicensingConfig>(configuration.GetSection("Licensing"));
        services.Configure<KeepAliveConfig>(configuration.GetSection("KeepAlive"));
        services.Configure<LoggingConfig>(configuration.GetSection("Logging"));

        // Register raw AppConfig instance for easier injection
        var fullConfig = new AppConfig();
        // This copy is filled once, at registration, so later changes to the configuration do not
        // reach it; the logger and the HttpClient timeout below both read from it.
        configuration.Bind(fullConfig);
        services.AddSingleton(fullConfig);

        // 2. Configure Serilog & Logging
        var loggingConfig = fullConfig.Logging;
        // Parsed ignoring case, so "debug" gives Debug; an unknown or empty value falls back to
        // Information.
        var logLevel = Enum.TryParse<LogEventLevel>(loggingConfig.LogLevel, true, out var parsedLevel) 
            ? parsedLevel 
            : LogEventLevel.Information;

        // Console lines show only the time of day, while the file sink adds the full timestamp and
        // source context, rolls daily, keeps at most RetainDays files and caps each file at 1 GB.
        var serilogLogger = new LoggerConfiguration()
            .MinimumLevel.Is(logLevel)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: loggingConfig.LogFilePath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: loggingConfig.RetainDays,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB per file
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        services.AddLogging(builder =>
        {
            // Removing the default providers means every ILogger writes only through the Serilog
            // logger built above.
            builder.ClearProviders();
            // dispose: true ties the Serilog logger to the logging provider, so its file sink is
            // flushed and closed when the container is disposed.
            builder.AddSerilog(serilogLogger, dispose: true);
        });

        // 3. Register Generic HttpClient for provider control/session check connections
        services.AddHttpClient("GatewayClient", client =>
        {
            // The value is taken from the eagerly bound copy, e.g. RequestTimeoutSeconds 30 gives
            // each request made with this client a 30-second timeout.
            client.Timeout = TimeSpan.FromSeconds(fullConfig.Server.RequestTimeoutSeconds);
        });

        // 4. Register Core Orchestration & Server Modules (Singletons)
        services.AddSingleton<RensavoParser>();
        services.AddSingleton<RensavoResponseFormatter>();
        services.AddSingleton<LocalHttpListener>();

        // 5. Register Web Provider Engine & Keep-Alive Daemons
        services.AddSingleton<TemplateEngine>();
        services.AddSingleton<ResponseEvaluator>();
        // Consumers such as GatewayOrchestrator depend on the interface, so the engine
        // implementation is chosen here alone.
        services.AddSingleton<IProviderEngine, WebProviderEngine>();

        services.AddSingleton<SessionStorage>();
        services.AddSingleton<KeepAliveDaemon>();

        // 6. Register Licensing System
        services.AddSingleton<HwidGenerator>();
        services.AddSingleton<RsaSignatureVerifier>();
        services.AddSingleton<TrustedTimeProvider>();
        services.AddSingleton<WebSocketLicenseStream>();
        services.AddSingleton<LicenseManager>();

        // 7. Register Registries
        services.AddSingleton<ProviderRecipeRegistry>();

        // 8. Register GatewayOrchestrator (connects Local Listener to Provider Engine)
        services.AddSingleton<GatewayOrchestrator>();

        return services;
    }
}
