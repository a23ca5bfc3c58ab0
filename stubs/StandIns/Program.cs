// Starts the stand-in servers (provider web portal and licence server) on the address given with
// --urls, loopback only, e.g.: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5080
var app = AddonGateway.StandIns.StandInServers.Build(args);
app.Run();
