// Stand-in for the licence server, which can't be had here. It always refuses: every HWID is
// unregistered, and the push stream sends LICENSE_SUSPENDED. Kestrel's Date header on every
// response is what TrustedTimeProvider reads as trusted time.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace AddonGateway.StandIns;

public static class LicenseServer
{
    public static void Map(WebApplication app)
    {
        // The licence portal page the dashboard opens (MainViewModel.OpenPortal); nothing can be bought here.
        app.MapGet("/", (string? hwid) => Results.Content(
            $"<html><body><h1>Portal Lisensi</h1><p>HWID {WebUtility.HtmlEncode(hwid)} belum terdaftar. Pembelian lisensi tidak tersedia.</p></body></html>",
            "text/html"));

        app.MapGet("/api/v1/client/verify", (string? hwid) => Results.Json(new
        {
            registered = false,
            status = "UNREGISTERED",
            message = $"HWID '{hwid}' belum terdaftar di server lisensi.",
        }));

        app.Map("/client-stream", async (HttpContext context, string? hwid) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var push = JsonSerializer.Serialize(new
            {
                @event = "LICENSE_SUSPENDED",
                reason = $"Lisensi untuk HWID '{hwid}' tidak terdaftar (SUSPENDED).",
            });
            await socket.SendAsync(Encoding.UTF8.GetBytes(push), WebSocketMessageType.Text, true, context.RequestAborted);

            // Hold the socket open until the client closes it.
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bye", CancellationToken.None);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // The client went away without a close handshake.
            }

            return Results.Empty;
        });
    }
}
