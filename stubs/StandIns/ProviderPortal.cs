// Stand-in for a provider's web portal, which can't be reached from here. A login form issues a
// session token (cookie "portal_session" and localStorage "portal_token"); the inquiry, purchase
// and balance endpoints refuse requests without an issued token (401), price a product from its
// nominal, keep each account's deposit in memory and deduct it on purchase.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace AddonGateway.StandIns;

public static class ProviderPortal
{
    private const string CookieName = "portal_session";
    private const decimal InitialDeposit = 100_000m;

    /// <summary>Admin fee added to the nominal, per product.</summary>
    private static readonly Dictionary<string, decimal> Fees = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PULSA"] = 1_500m,
        ["DATA"] = 2_000m,
        ["PLN"] = 2_500m,
    };

    private static readonly ConcurrentDictionary<string, string> AccountsByToken = new();
    private static readonly Dictionary<string, decimal> Deposits = new();
    private static readonly object DepositLock = new();

    public static void Map(WebApplication app)
    {
        var portal = app.MapGroup("/portal");

        portal.MapGet("/login", () => LoginPage(null));

        portal.MapPost("/login", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var username = form["username"].ToString().Trim();
            if (username.Length == 0 || string.IsNullOrEmpty(form["password"]))
            {
                return LoginPage("Username dan password wajib diisi.");
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            AccountsByToken[token] = username;
            lock (DepositLock)
            {
                Deposits.TryAdd(username, InitialDeposit);
            }

            context.Response.Cookies.Append(CookieName, token, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect("/portal/dashboard");
        });

        portal.MapGet("/dashboard", (HttpContext context) =>
        {
            var token = context.Request.Cookies[CookieName];
            if (token is null || !AccountsByToken.TryGetValue(token, out var account))
            {
                return Results.Redirect("/portal/login");
            }

            var html = $"""
                <html><body><h1>Dashboard {WebUtility.HtmlEncode(account)}</h1>
                <script>localStorage.setItem("portal_token", {JsonSerializer.Serialize(token)});</script>
                </body></html>
                """;
            return Results.Content(html, "text/html");
        });

        portal.MapPost("/api/inquiry", async (HttpContext context) =>
        {
            if (Authenticate(context) is null)
            {
                return Unauthorized();
            }

            var order = await ReadOrderAsync(context);
            if (order.Price is not { } price)
            {
                return Failed($"Produk '{order.Product}' tidak tersedia.", StatusCodes.Status400BadRequest);
            }

            return Results.Json(new
            {
                status = "OK",
                data = new { price, inquiry_id = "INQ" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant(), customer = order.Destination },
            });
        });

        portal.MapPost("/api/purchase", async (HttpContext context) =>
        {
            var account = Authenticate(context);
            if (account is null)
            {
                return Unauthorized();
            }

            var order = await ReadOrderAsync(context);
            if (order.Price is not { } price)
            {
                return Failed($"Produk '{order.Product}' tidak tersedia.", StatusCodes.Status400BadRequest);
            }

            lock (DepositLock)
            {
                var balance = Deposits[account];
                if (balance < price)
                {
                    return Results.Json(new
                    {
                        status = "FAILED",
                        message = $"Saldo tidak mencukupi (saldo {balance:0}, harga {price:0}).",
                        data = new { balance },
                    });
                }

                Deposits[account] = balance - price;
                var sn = $"SN{DateTime.UtcNow:yyyyMMddHHmmss}{RandomNumberGenerator.GetInt32(100_000, 1_000_000)}";
                return Results.Json(new
                {
                    status = "SUCCESS",
                    message = $"Transaksi {order.Product} {order.Nominal:0} ke {order.Destination} berhasil.",
                    data = new { sn, price, balance = balance - price, ref_id = order.RefId },
                });
            }
        });

        portal.MapGet("/api/balance", (HttpContext context) =>
        {
            var account = Authenticate(context);
            if (account is null)
            {
                return Unauthorized();
            }

            lock (DepositLock)
            {
                return Results.Json(new { status = "OK", data = new { balance = Deposits[account] } });
            }
        });
    }

    /// <summary>Returns the account of an issued token sent as a Bearer header or as the cookie.</summary>
    private static string? Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var bearer = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        foreach (var token in new[] { bearer, context.Request.Cookies[CookieName] })
        {
            if (!string.IsNullOrEmpty(token) && AccountsByToken.TryGetValue(token, out var account))
            {
                return account;
            }
        }

        return null;
    }

    private static async Task<Order> ReadOrderAsync(HttpContext context)
    {
        using var body = await JsonDocument.ParseAsync(context.Request.Body);
        string Text(string name) => body.RootElement.TryGetProperty(name, out var v) ? v.ToString() : string.Empty;

        var product = Text("product").ToUpperInvariant();
        decimal.TryParse(Text("nominal"), out var nominal);
        decimal? price = Fees.TryGetValue(product, out var fee) && nominal > 0 ? nominal + fee : null;
        return new Order(product, nominal, Text("destination"), Text("ref_id"), price);
    }

    private static IResult Unauthorized() =>
        Failed("Unauthorized: sesi tidak valid atau kedaluwarsa, silakan login ulang.", StatusCodes.Status401Unauthorized);

    private static IResult Failed(string message, int statusCode) =>
        Results.Json(new { status = "FAILED", message }, statusCode: statusCode);

    private static IResult LoginPage(string? error)
    {
        var html = $"""
            <html><body><h1>Login Portal</h1>
            <p style="color:red">{WebUtility.HtmlEncode(error ?? string.Empty)}</p>
            <form method="post" action="/portal/login">
            <input name="username" placeholder="Username"> <input name="password" type="password" placeholder="Password">
            <button type="submit">Masuk</button></form></body></html>
            """;
        return Results.Content(html, "text/html", statusCode: error is null ? 200 : 401);
    }

    private sealed record Order(string Product, decimal Nominal, string Destination, string RefId, decimal? Price);
}
