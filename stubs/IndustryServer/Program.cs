// STAND-IN for the Brirevan INDUSTRY server, which this machine lacks. It is not the real server:
// it serves only what the desktop program calls (/api/about, /api/login, /api/status and a small
// web app at "/") over HTTPS with a self-signed certificate that it makes once and keeps.
// Usage: dotnet run --project stubs/IndustryServer [-- PORT...]   (default 8443 and 8446; the
// first port is the service, the others the VISU console)
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var ports = args.Length > 0 ? args.Select(int.Parse).ToArray() : [8443, 8446];
var dir = AppContext.BaseDirectory;
var cert = LoadOrCreateCertificate(Path.Combine(dir, "server.pfx"));
var fingerprint = Convert.ToHexString(SHA256.HashData(cert.RawData));
var keys = new ConcurrentDictionary<string, string>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var p in ports) k.Listen(IPAddress.Any, p, o => o.UseHttps(cert));
});
var app = builder.Build();

app.MapGet("/api/about", (HttpContext ctx) => Results.Json(new
{
    vendor = "brirevan",
    product = "INDUSTRY",
    productFull = ctx.Connection.LocalPort == ports[0] ? "Brirevan INDUSTRY Server" : "Brirevan INDUSTRY VISU Console",
    version = "3.2.0",
    tlsFingerprint = fingerprint,
}));

app.MapPost("/api/login", async (HttpContext ctx) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string? S(string k) => body.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    var users = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(dir, "users.json")));
    var user = users.EnumerateArray().FirstOrDefault(u =>
        u.GetProperty("username").GetString() == S("username") && u.GetProperty("password").GetString() == S("password"));
    if (user.ValueKind != JsonValueKind.Object)
    {
        var lang = ctx.Request.Headers.AcceptLanguage.ToString().Split(',', '-', ';')[0].Trim().ToLowerInvariant();
        var message = lang switch
        {
            "cs" => "Neplatné jméno nebo heslo.",
            "de" => "Benutzername oder Passwort ungültig.",
            _ => "Invalid user name or password.",
        };
        return Results.Json(new { message }, statusCode: 401);
    }
    var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    keys[key] = S("username")!;
    return Results.Json(new { apiKey = key, mustChangePassword = user.GetProperty("mustChangePassword").GetBoolean() });
});

app.MapGet("/api/status", (HttpContext ctx) =>
    keys.TryGetValue(ctx.Request.Headers["X-Api-Key"].ToString(), out var user)
        ? Results.Json(new { user, port = ctx.Connection.LocalPort, time = DateTime.UtcNow })
        : Results.Json(new { message = "Unauthorized" }, statusCode: 401));

app.MapGet("/", () => Results.File(Path.Combine(dir, "index.html"), "text/html; charset=utf-8"));

Console.WriteLine($"INDUSTRY stand-in on ports {string.Join(", ", ports)}, certificate {fingerprint}");
app.Run();

static X509Certificate2 LoadOrCreateCertificate(string file)
{
    if (!File.Exists(file))
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(file, made.Export(X509ContentType.Pfx));
    }
    return X509CertificateLoader.LoadPkcs12FromFile(file, null);
}
