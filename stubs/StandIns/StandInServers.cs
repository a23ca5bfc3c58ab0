// Builds the one web app that hosts both stand-ins: the provider web portal under /portal and the
// licence server under /api/v1/client and /client-stream.
namespace AddonGateway.StandIns;

public static class StandInServers
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        ProviderPortal.Map(app);
        LicenseServer.Map(app);
        return app;
    }
}
