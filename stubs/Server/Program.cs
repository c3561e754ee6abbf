// Stand-in for the servers the program reaches on the internet: the game (play.melririx.com, Game.cs), the
// exit-IP echo (ip.echo.example) and the vendor's licence server (license.vendor.example), one HTTPS server on
// 127.0.0.1:443 answering by Host; it also runs the upstream proxies (Proxies.cs). Started by stubs/start.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

var dir = Environment.GetEnvironmentVariable("DRAVALIA_STUBS_DIR") ?? "/var/lib/dravalia-stubs";
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "server.crt"), Path.Combine(dir, "server.key"));
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapMethods("/", ["GET", "OPTIONS"], (HttpContext context) =>
{
    context.Response.Headers.AccessControlAllowOrigin = "*";
    if (HttpMethods.IsOptions(context.Request.Method))
    {
        context.Response.Headers.AccessControlAllowMethods = "GET";
        context.Response.Headers.AccessControlAllowHeaders = context.Request.Headers.AccessControlRequestHeaders;
        return Results.NoContent();
    }
    var ip = context.Connection.RemoteIpAddress!;
    return Results.Text((ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString());
}).RequireHost("ip.echo.example");

// The licence server refuses every key.
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
app.MapPost("/api/license/verify", () =>
    Results.Json(new { valid = false, expiresUtc = (string?)null, message = "Key không hợp lệ" }, json, statusCode: 403))
    .RequireHost("license.vendor.example");

Game.Map(app);
Proxies.Start();
app.Run();
