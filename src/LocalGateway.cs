/*
 * Runs a loopback-only HTTP server that serves an embedded UI under /_app and passes every other
 * path to Forward, which talks to the currently selected server. Start binds Kestrel, and Handle
 * is the single entry point for all requests: it checks the Host header, sends /_app paths to
 * HandleApp and HandleAppApi, and turns unexpected errors into a JSON 500. The API operations
 * probe, connect and login lead the user from an address to a trusted, stored server entry and
 * then to a session. Select replaces _current and _client together under _sync, so readers take
 * both under the same lock and always see a matching pair. The TLS check built by CreateClient
 * compares against the entry's stored SHA-256 fingerprint when one exists, and otherwise accepts
 * only a certificate the OS chain validated without errors.
 */
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace VelvaRex;

/// <summary>
/// Lokální brána: malý HTTP server na 127.0.0.1, který
/// 1) servuje rozhraní aplikace (/_app/*),
/// 2) zrcadlí vybraný server.
/// TLS se ověřuje proti otisku SHA-256 certifikátu, pokud je u serveru uložen,
/// jinak proti řetězu certifikátů operačního systému.
/// </summary>
public sealed partial class LocalGateway : IDisposable
{
    /// <summary>
    /// Random per-process secret of 48 hex characters (24 bytes). It is written into index.html and
    /// must come back in X-App-Token on every /_app/api call, except save or open POSTs whose
    /// Origin passes the check.
    /// </summary>
    readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// Guards _current, _client and _lastError together. The lock is held only for short field
    /// reads and swaps, and no await happens inside it.
    /// </summary>
    readonly object _sync = new();

    WebApplication? _app;
    ServerEntry? _current;
    /// <summary>
    /// Built fresh by Select for each entry, so its certificate callback is tied to that entry's
    /// fingerprint.
    /// </summary>
    HttpClient? _client;
    string? _lastError;

    /// <summary>Výchozí port služby (port 8443).</summary>
    public const int ServerPort = 8443;
    /// <summary>Výchozí port konzole VISU (port 8446).</summary>
    public const int VisuPort = 8446;

    /// <summary>
    /// The port actually bound, read back after start. It can differ from the requested port after
    /// a fallback or when port 0 was asked for, and Handle compares the Host header against it.
    /// </summary>
    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Lookups ignore case, so "host" and "Host" match. The set holds connection-level headers plus
    /// browser-context ones such as Origin, Cookie and the Sec-Fetch family.
    /// </summary>
    static readonly HashSet<string> HopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade", "Proxy-Connection",
        "Proxy-Authorization", "TE", "Trailer",
        "Origin", "Referer", "Cookie", "Sec-Fetch-Site", "Sec-Fetch-Mode", "Sec-Fetch-Dest",
    };

    /// <summary>
    /// The camelCase policy makes an anonymous member such as x.Name appear as "name" in every JSON
    /// reply written by Json.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Set by the host. SaveFile gets a sanitized name and the body bytes and returns a path; a
    /// null result is reported to the browser as cancelled.
    /// </summary>
    public Func<string, byte[], Task<string?>>? SaveFile;
    public Action<ServerEntry?>? CurrentChanged;
    public Action? CloseRequested;

    /// <summary>
    /// Tries the preferred port first. If binding fails and that port was not 0, the half-built app
    /// is disposed, waiting at most 2 s, and StartOn(0) lets the OS pick a free port. A failure on
    /// port 0 is not caught, because the exception filter excludes it.
    /// </summary>
    public void Start(int preferredPort)
    {
        try { StartOn(preferredPort); }
        catch (Exception ex) when (preferredPort != 0)
        {
            Log.Write($"Port {preferredPort} je obsazený ({Inner(ex).Message}) – použije se náhodný.");
            try { _app?.DisposeAsync().AsTask().Wait(2000); } catch { }
            StartOn(0);
        }
    }

    private void StartOn(int port)
    {
        // Logging providers are cleared, and only the loopback address is bound, so machines on
        // the network cannot reach this listener.
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            // Caps request bodies at 512 MiB (536,870,912 bytes), which also bounds what the save
            // operation buffers in memory.
            k.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        });

        _app = b.Build();
        // Every request, whatever its path, goes to Handle; there is no routing table.
        _app.Run(Handle);
        // Blocks until Kestrel is listening, so Port is valid by the time Start returns.
        _app.StartAsync().GetAwaiter().GetResult();

        var url = _app.Services.GetService<IServer>()!
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(url).Port;
        Log.Write($"Propust běží na {BaseUrl}");
    }

    public ServerEntry? Current { get { lock (_sync) return _current; } }

    public void Select(ServerEntry? s)
    {
        HttpClient? old;
        // The old client is captured inside the lock and disposed outside it. _lastError is
        // cleared because it belonged to the previous server, and passing null disconnects.
        lock (_sync) { _current = s; old = _client; _client = s == null ? null : CreateClient(s); _lastError = null; }
        old?.Dispose();
        // Listeners are notified after the lock is released, on the thread that called Select.
        CurrentChanged?.Invoke(s);
    }

    /// <summary>SHA-256 otisk certifikátu jako hex.</summary>
    public static string Sha256(X509Certificate cert) =>
        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>AA:BB:CC:… pro lidské oči.</summary>
    public static string Pretty(string hex)
    {
        // Null or empty input gives an empty string instead of throwing.
        if (string.IsNullOrEmpty(hex)) return "";
        var sb = new StringBuilder();
        // Joins pairs of characters with colons: "ABCDEF" becomes "AB:CD:EF". With an odd length
        // the last group has one character, so "ABC" becomes "AB:C".
        for (int i = 0; i < hex.Length; i += 2)
        {
            if (i > 0) sb.Append(':');
            sb.Append(hex, i, Math.Min(2, hex.Length - i));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The callback closes over s and reads s.Fingerprint at each TLS handshake. Redirects and
    /// cookies are not handled here, and with decompression off the response bytes pass through
    /// exactly as the server sent them.
    /// </summary>
    static HttpClient CreateClient(ServerEntry s) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,                       // autorizační cookie žijí v prohlížeči
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
        SslOptions =
        {
            RemoteCertificateValidationCallback = (_, cert, _, errors) =>
            {
                // Without a certificate there is nothing to check, so the handshake is rejected.
                if (cert is null) return false;
                // With no pin, the certificate is accepted only when the OS chain and name checks
                // reported no errors at all.
                if (string.IsNullOrEmpty(s.Fingerprint)) return errors == SslPolicyErrors.None;
                // With a pin, chain errors are ignored and only the hex SHA-256 of the raw
                // certificate decides. The comparison ignores case, so a lower-case stored value
                // still matches the upper-case output of Convert.ToHexString.
                return string.Equals(Sha256(cert), s.Fingerprint, StringComparison.OrdinalIgnoreCase);
            },
        },
    })
    {
        // There is no overall timeout, so long forwarded responses are not cut off. The handler
        // limits only the connect phase, to 10 s, and login adds its own 20 s cancellation.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    // ------------------------------------------------------------- test spojení

    /// <summary>
    /// Jednorázově ověří adresu: vrací identitu serveru z /api/about a otisk
    /// certifikátu, který server předložil.
    /// </summary>
    static async Task<Dictionary<string, object?>> Probe(string url)
    {
        // The result is returned as JSON by the probe operation. Keys are added only as they
        // become known, so most of them may be absent.
        var res = new Dictionary<string, object?> { ["url"] = url };
        // Set by the TLS callback during the request and read after the request finishes or fails.
        X509Certificate2? seen = null;
        SslPolicyErrors seenErrors = SslPolicyErrors.None;

        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // Wraps the presented certificate in a new X509Certificate2 so its subject and
                    // expiry can be read after the request. Returning true accepts any certificate
                    // for this single call.
                    if (cert != null) seen = new X509Certificate2(cert);
                    seenErrors = errors;
                    return true;  // otisk se zde jen zjišťuje, důvěru potvrzuje uživatel
                },
            },
        };

        // A 12 s overall timeout applies on top of the 8 s connect limit, and the client is
        // disposed when the block ends.
        using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) })
        try
        {
            // Any transport or TLS failure goes to the outer catch as "offline", with the
            // innermost exception message as detail.
            var resp = await client.GetAsync(url + "/api/about");
            var body = await resp.Content.ReadAsStringAsync();

            // A body that is not JSON, or a JSON value that is not an object, makes TryGetProperty
            // or Parse throw, and the result is marked "notIndustry" instead of an HTTP error.
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                // productFull is preferred over product; when both are missing the value is "".
                res["product"] = r.TryGetProperty("productFull", out var pf) ? pf.GetString()
                    : r.TryGetProperty("product", out var p) ? p.GetString() : "";
                res["version"] = r.TryGetProperty("version", out var v) ? v.GetString() : "";
                // tlsFingerprint is taken only when it is a JSON string, otherwise null.
                res["serverFingerprint"] = r.TryGetProperty("tlsFingerprint", out var f) && f.ValueKind == JsonValueKind.String
                    ? f.GetString() : null;
            }
            catch { res["error"] = "notIndustry"; }
            // A non-2xx status is reported only when parsing raised no error; for example, a 404
            // with valid JSON gives "http 404".
            if (!resp.IsSuccessStatusCode && !res.ContainsKey("error")) res["error"] = "http " + (int)resp.StatusCode;
        }
        catch (Exception ex)
        {
            res["error"] = "offline";
            res["detail"] = Inner(ex).Message;
        }

        // Certificate details are filled in whenever a certificate was seen, even if the request
        // failed later, so the user can still inspect it. chainValid tells whether the OS chain
        // check passed.
        if (seen != null)
        {
            var hex = Sha256(seen);
            res["fingerprint"] = hex;
            res["fingerprintPretty"] = Pretty(hex);
            res["chainValid"] = seenErrors == SslPolicyErrors.None;
            res["subject"] = seen.GetNameInfo(X509NameType.SimpleName, false);
            res["notAfter"] = seen.NotAfter.ToString("yyyy-MM-dd");
        }
        // Computed from the URL text alone, regardless of whether a certificate was seen.
        res["https"] = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        return res;
    }

    /// <summary>
    /// Walks to the deepest InnerException; for example, an HttpRequestException wrapping an
    /// IOException wrapping a SocketException yields the SocketException.
    /// </summary>
    static Exception Inner(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }

    // Selhání TLS (i neshoda otisku) je "cert", ostatní selhání spojení "offline".
    static string FailureKind(HttpRequestException ex) =>
        Inner(ex) is AuthenticationException || ex.HttpRequestError == HttpRequestError.SecureConnectionError ? "cert" : "offline";

    /// <summary>
    /// Null-safe and case-insensitive: "VISU" and "visu" match, null does not.
    /// </summary>
    public static bool IsVisu(string? mode) => string.Equals(mode, "visu", StringComparison.OrdinalIgnoreCase);

    /// <summary>Služba je na portu 8443 (implicitní), konzole na 8446.</summary>
    public static string? NormalizeUrl(string? input, string? mode = null)
        => NormalizeUrlCore(input, IsVisu(mode) ? VisuPort : ServerPort);

    /// <summary>
    /// Uri reports the scheme's default port whether or not it was typed, so this method checks the
    /// authority text itself. With https, "host:443" gives true and "host" gives false.
    /// </summary>
    static bool HasExplicitPort(string? input)
    {
        var s = (input ?? "").Trim().TrimEnd('/');
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return false;
        // The authority text between "://" and the first slash, including any port or IPv6
        // brackets.
        var a = s[(s.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('/')[0];
        return a.EndsWith(":" + u.Port, StringComparison.Ordinal);
    }

    static string? NormalizeUrlCore(string? input, int defaultHttps)
    {
        var s = (input ?? "").Trim().TrimEnd('/');
        // Empty or whitespace input gives null, which the API reports as badAddress.
        if (s.Length == 0) return null;
        // A bare host name is treated as https.
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
        // Only http and https with a non-empty host are accepted.
        if ((u.Scheme != "https" && u.Scheme != "http") || string.IsNullOrEmpty(u.Host)) return null;
        int port = !u.IsDefaultPort || input!.Contains(":" + u.Port)
            ? u.Port
            : (u.Scheme == "https" ? defaultHttps : 8099);
        // IPv6 hosts are put back in brackets so that the returned address parses again.
        var host = u.HostNameType == UriHostNameType.IPv6 ? "[" + u.Host.Trim('[', ']') + "]" : u.Host;
        return $"{u.Scheme}://{host}:{port}";
    }

    // ---------------------------------------------------------------- hlavní pipeline

    async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;

        // Rebinding ochrana – Host: je vždy jen naše adresa.
        if (!string.Equals(req.Host.Value, $"127.0.0.1:{Port}", StringComparison.OrdinalIgnoreCase))
        { ctx.Response.StatusCode = 400; return; }

        // The path without the query string; null becomes "/".
        var path = req.Path.Value ?? "/";

        try
        {
            // Only "/_app" itself or paths below "/_app/" belong to the local UI, so "/_appx"
            // falls through to Forward.
            if (path == "/_app" || path.StartsWith("/_app/", StringComparison.Ordinal))
            {
                await HandleApp(ctx, path);
                return;
            }

            // Answered locally with 404, so a script at this path is never delivered from this
            // origin.
            if (path == "/sw.js") { ctx.Response.StatusCode = 404; return; }

            await Forward(ctx);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Logs the full exception. A JSON 500 is written only if the response has not started,
            // because the status cannot change after headers are sent.
            Log.Write($"Chyba požadavku {path}: {ex}");
            if (!ctx.Response.HasStarted)
                await Json(ctx, 500, new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// The Accept header is matched by substring, so "text/html,application/xhtml+xml" counts; GET
    /// on "/" or "/index.html" counts regardless of Accept.
    /// </summary>
    static bool WantsHtml(HttpRequest r)
        => r.Method == "GET" && (r.Headers.Accept.ToString().Contains("text/html") ||
            r.Path == "/" || r.Path == "/index.html");

    Task HandleApp(HttpContext ctx, string path)
    {
        // The redirect adds the trailing slash so that relative asset URLs in index.html resolve
        // under /_app/.
        if (path == "/_app")
        {
            ctx.Response.Redirect("/_app/");
            return Task.CompletedTask;
        }

        if (path == "/_app/ping")
        {
            // ping needs no token and reveals only version, platform and the current server's name
            // and authority.
            var cur = Current;
            return Json(ctx, 200, new
            {
                app = true,
                version = Program.Version,
                platform = Program.PlatformName,
                server = cur == null ? null : new Uri(cur.Url).Authority,
                serverName = cur?.Name,
            });
        }
        if (path.StartsWith("/_app/api/", StringComparison.Ordinal))
        {
            var op = path["/_app/api/".Length..];
            // Exact ordinal comparison against the per-process secret.
            var tokenOk = string.Equals(ctx.Request.Headers["X-App-Token"].ToString(), _token, StringComparison.Ordinal);
            // save and open may skip the token when a POST carries an Origin equal to this
            // gateway's own base URL.
            var userGesture = ctx.Request.Method == "POST" && (op == "save" || op == "open") &&
                              string.Equals(ctx.Request.Headers.Origin.ToString(), BaseUrl, StringComparison.OrdinalIgnoreCase);
            if (!tokenOk && !userGesture) return Json(ctx, 403, new { success = false, message = "Neplatný token aplikace." });
            return HandleAppApi(ctx, op);
        }

        // For "/_app/" the remainder is empty and maps to index.html.
        var rel = path["/_app/".Length..];
        if (rel.Length == 0) rel = "index.html";
        // Only flat file names are served. Any slash or ".." gives 404, which keeps lookups inside
        // the appui resource prefix.
        if (rel.Contains('/') || rel.Contains("..")) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }

        // index.html carries the token, so it is served only to top-level document loads. A
        // Sec-Fetch-Dest such as script or iframe gets 404, while a missing header is allowed.
        var dest = ctx.Request.Headers["Sec-Fetch-Dest"].ToString();
        if (rel == "index.html" && dest.Length > 0 && dest != "document")
        { ctx.Response.StatusCode = 404; return Task.CompletedTask; }

        // Manifest resource names are "appui/" plus the file name.
        var bytes = Resource("appui/" + rel);
        if (bytes == null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
        // The token placeholder is replaced on every request; other files are sent byte for byte.
        if (rel == "index.html") bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("{{TOKEN}}", _token));

        var rp = ctx.Response;
        // Scripts, styles and fetches are limited to this origin, framing is forbidden, and forms
        // cannot submit anywhere.
        rp.Headers["Content-Security-Policy"] =
            "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; " +
            "connect-src 'self'; form-action 'none'; base-uri 'none'; frame-ancestors 'none'";
        rp.Headers["X-Content-Type-Options"] = "nosniff";
        rp.Headers["Cache-Control"] = "no-store";
        // The content type is chosen by file extension; unknown extensions fall back to
        // application/octet-stream.
        rp.ContentType = rel.EndsWith(".html") ? "text/html; charset=utf-8"
            : rel.EndsWith(".js") ? "text/javascript; charset=utf-8"
            : rel.EndsWith(".css") ? "text/css; charset=utf-8"
            : rel.EndsWith(".svg") ? "image/svg+xml"
            : "application/octet-stream";
        return rp.Body.WriteAsync(bytes).AsTask();
    }

    async Task HandleAppApi(HttpContext ctx, string op)
    {
        var req = ctx.Request;

        // The whole body is buffered in memory before it is handed to SaveFile. Without a handler,
        // saved is null and the reply says cancelled.
        if (op == "save" && req.Method == "POST")
        {
            var name = SafeFileName(req.Query["name"].ToString());
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            string? saved = SaveFile == null ? null : await SaveFile(name, ms.ToArray());
            await Json(ctx, 200, new { success = true, saved, cancelled = saved == null });
            return;
        }

        // For non-POST requests body stays default (Undefined), so S returns null for every key.
        // Clone keeps the element usable after the document is disposed.
        var body = default(JsonElement);
        if (req.Method == "POST")
            using (var doc = await JsonDocument.ParseAsync(req.Body))
                body = doc.RootElement.Clone();
        // Returns a value only when the body is an object and the property is a JSON string;
        // numbers, booleans and missing keys give null.
        string? S(string k) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

        // Settings are reloaded on each API call, and each branch that changes them saves the
        // whole object back.
        var settings = AppConfig.Load();

        switch (op)
        {
            case "state":
                string? lastError;
                lock (_sync) lastError = _lastError;
                // Servers are listed most recently used first. The response includes only a pretty
                // fingerprint and a savedPassword flag, not the stored password itself.
                await Json(ctx, 200, new
                {
                    servers = settings.Servers.OrderByDescending(x => x.LastUsedUtc)
                        .Select(x => new { x.Name, x.Url, pinned = !string.IsNullOrEmpty(x.Fingerprint),
                                           fingerprint = Pretty(x.Fingerprint), x.LastUsedUtc, x.LastUser,
                                           savedPassword = !string.IsNullOrEmpty(x.SavedPassword),
                                           mode = IsVisu(x.Mode) ? "visu" : "server" }),
                    current = Current?.Url,
                    lastServer = settings.LastServerUrl,
                    lastVisuServer = settings.LastVisuServerUrl,
                    lastError,
                    language = settings.Language,
                    version = Program.Version, platform = Program.PlatformName,
                    integration = DesktopIntegration.Status(),
                });
                return;

            case "probe":
                // The address is normalized with the default port for its mode; one that does not
                // parse gets 400 badAddress.
                var pUrl = NormalizeUrl(S("address"), S("mode"));
                if (pUrl == null) { await Json(ctx, 400, new { success = false, message = "badAddress" }); return; }
                var info = await Probe(pUrl);
                if (IsVisu(S("mode")) && info.TryGetValue("error", out var pe) && (string?)pe == "offline"
                    && pUrl.StartsWith("https://", StringComparison.Ordinal) && !HasExplicitPort(S("address")))
                {
                    var u = new Uri(pUrl);
                    var alt = "https://" + (u.HostNameType == UriHostNameType.IPv6 ? "[" + u.Host.Trim('[', ']') + "]" : u.Host) + ":443";
                    var pInfo = await Probe(alt);
                    if (!pInfo.ContainsKey("error")) { info = pInfo; pUrl = alt; }
                }
                // For a saved address that has a pin, changed reports whether the certificate just
                // seen differs from it. Unsaved or unpinned entries get no changed key.
                var matching = settings.Servers.FirstOrDefault(x => x.Url.Equals(pUrl, StringComparison.OrdinalIgnoreCase));
                if (matching != null && info.TryGetValue("fingerprint", out var fp) && !string.IsNullOrEmpty(matching.Fingerprint))
                    info["changed"] = !string.Equals(matching.Fingerprint, (string?)fp, StringComparison.OrdinalIgnoreCase);
                // success is true even when info has an error; the error key tells the UI what
                // failed.
                info["success"] = true;
                await Json(ctx, 200, info);
                return;

            case "connect":
            {
                string? cmode = S("mode");
                var url = NormalizeUrl(S("url"), cmode);
                if (url == null) { await Json(ctx, 400, new { success = false, message = "badAddress" }); return; }

                var existing = settings.Servers.FirstOrDefault(x => x.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
                var trust = S("trust");
                // A new address is accepted only together with trust, while a known one can
                // reconnect without it.
                if (existing == null && trust == null)
                { await Json(ctx, 400, new { success = false, message = "unknownServer" }); return; }

                if (existing == null) { existing = new ServerEntry { Url = url }; settings.Servers.Add(existing); }
                // trust may be in pretty form: "ab:cd" is stored as "ABCD". Trust sent for a known
                // server replaces its pin, and an empty string removes the pin so OS chain
                // validation applies.
                if (trust != null) existing.Fingerprint = trust.Replace(":", "").ToUpperInvariant();
                var name = S("name");
                if (!string.IsNullOrWhiteSpace(name)) existing.Name = name.Trim();
                // Without a given name, the host part of the URL becomes the display name.
                if (string.IsNullOrWhiteSpace(existing.Name)) existing.Name = new Uri(url).Host;

                // Uložené heslo patří jednomu uživateli.
                var user = S("user");
                // A different user name clears the saved password, because that password was
                // stored for the previous user. The comparison is case-sensitive.
                if (!string.IsNullOrWhiteSpace(user))
                {
                    if (!string.Equals(existing.LastUser, user.Trim(), StringComparison.Ordinal)) existing.SavedPassword = null;
                    existing.LastUser = user.Trim();
                }

                existing.LastUsedUtc = DateTime.UtcNow;
                // Mode is stored as "visu" or null, and the last-used URL is tracked separately
                // for each mode.
                existing.Mode = IsVisu(cmode) ? "visu" : null;
                if (IsVisu(cmode)) settings.LastVisuServerUrl = url;
                else settings.LastServerUrl = url;
                // Settings are saved before Select, so the new entry is on disk when listeners
                // hear about the change.
                AppConfig.Save(settings);

                Select(existing);
                // The log line shows the first 16 characters of the pin, or notes that the OS
                // chain is used.
                Log.Write($"Připojeno k {url}" + (string.IsNullOrEmpty(existing.Fingerprint) ? " (řetěz OS)" : $" (otisk {existing.Fingerprint[..16]}…)"));
                await Json(ctx, 200, new { success = true });
                return;
            }

            case "forget":
            {
                // Normalized without a mode, so a bare host matches its 8443 form; a null URL
                // matches no entry.
                var url = NormalizeUrl(S("url"));
                settings.Servers.RemoveAll(x => x.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
                if (string.Equals(settings.LastServerUrl, url, StringComparison.OrdinalIgnoreCase)) settings.LastServerUrl = null;
                if (string.Equals(settings.LastVisuServerUrl, url, StringComparison.OrdinalIgnoreCase)) settings.LastVisuServerUrl = null;
                AppConfig.Save(settings);
                // Forgetting the active server also disconnects it.
                if (Current != null && Current.Url.Equals(url, StringComparison.OrdinalIgnoreCase)) Select(null);
                await Json(ctx, 200, new { success = true });
                return;
            }

            case "scan":
                // The scan stops after 20 s or when the browser aborts the request, whichever
                // comes first.
                using (var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted))
                {
                    scanCts.CancelAfter(TimeSpan.FromSeconds(20));
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var scanPort = IsVisu(S("mode")) ? VisuPort : ServerPort;
                    var (found, probed, networks) = await ServerScanner.ScanAsync(scanPort, scanCts.Token);
                    Log.Write($"Hledání serverů: {string.Join(", ", networks)} – {probed} adres, port {scanPort}, nalezeno {found.Count} ({sw.ElapsedMilliseconds} ms)");

                    // known marks results whose URL, ignoring case, matches a saved entry.
                    await Json(ctx, 200, new
                    {
                        success = true,
                        scanned = probed,
                        networks,
                        port = scanPort,
                        servers = found.Select(f => new
                        {
                            f.Url, f.Ip, f.Host, f.Product, f.Version,
                            f.Local,
                            known = settings.Servers.Any(x => x.Url.Equals(f.Url, StringComparison.OrdinalIgnoreCase)),
                        }),
                    });
                }
                return;

            case "login":
            {
                HttpClient? client;
                ServerEntry? cur;
                // Client and entry are read together, so the login goes through the client built
                // for this entry.
                lock (_sync) { client = _client; cur = _current; }
                if (client == null || cur == null) { await Json(ctx, 400, new { success = false, message = "noServer" }); return; }

                var u = (S("user") ?? "").Trim();
                var pass = S("password") ?? "";
                // Only a JSON true enables remember; any other value leaves it off.
                bool remember = body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty("remember", out var rv) && rv.ValueKind == JsonValueKind.True;
                bool autoLogin = false;

                var cached = settings.Servers.FirstOrDefault(x => x.Url.Equals(cur.Url, StringComparison.OrdinalIgnoreCase));
                // An empty password for the same user as last time triggers auto-login with the
                // stored password. A null from Unprotect leaves pass empty and autoLogin false.
                if (pass.Length == 0 && cached != null && string.Equals(cached.LastUser, u, StringComparison.Ordinal))
                {
                    pass = SecretBox.Unprotect(cached.SavedPassword) ?? "";
                    autoLogin = pass.Length > 0;
                }

                // Login is sent from here through the pinned client, not by the browser, so the
                // same certificate check applies.
                var msg = new HttpRequestMessage(HttpMethod.Post, cur.Url + "/api/login")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { username = u, password = pass }), Encoding.UTF8, "application/json"),
                };
                // The UI's language is passed through only when it is non-empty.
                if (S("language") is { Length: > 0 } lg) msg.Headers.TryAddWithoutValidation("Accept-Language", lg);

                string reply;
                int status;
                try
                {
                    // The request is cancelled after 20 s or when the browser aborts.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                    cts.CancelAfter(TimeSpan.FromSeconds(20));
                    using var resp = await client.SendAsync(msg, cts.Token);
                    status = (int)resp.StatusCode;
                    reply = await resp.Content.ReadAsStringAsync(cts.Token);
                }
                catch (HttpRequestException ex)
                {
                    // Transport failures return HTTP 200 with status 0 and error "cert" or
                    // "offline", so the UI always gets a JSON body.
                    await Json(ctx, 200, new { status = 0, error = FailureKind(ex) });
                    return;
                }
                catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
                {
                    // Server neodpověděl do 20 s – hlásí se jako nedostupný.
                    await Json(ctx, 200, new { status = 0, error = "offline" });
                    return;
                }

                // The server reply is returned parsed when it is JSON, otherwise as the raw
                // string.
                object? parsed = null;
                bool gotKey = false, needsNewPassword = false;
                try
                {
                    using var doc = JsonDocument.Parse(reply);
                    parsed = doc.RootElement.Clone();
                    // Success means status 200 plus a string apiKey; needsNewPassword is set only
                    // by a JSON true in mustChangePassword.
                    gotKey = status == 200 && doc.RootElement.TryGetProperty("apiKey", out var ak) && ak.ValueKind == JsonValueKind.String;
                    needsNewPassword = doc.RootElement.TryGetProperty("mustChangePassword", out var mc) && mc.ValueKind == JsonValueKind.True;
                }
                catch { parsed = reply; }

                bool savedLoginLost = false;
                // Only saved servers store passwords. On success, no remember or a forced change
                // clears the stored password, a typed password with remember is encrypted and
                // stored, and an auto-login keeps the current one. A failed auto-login clears it
                // only on 401 or 403, so timeouts and 5xx replies keep it.
                if (cached != null)
                {
                    if (gotKey)
                    {
                        if (!remember || needsNewPassword) cached.SavedPassword = null;
                        else if (!autoLogin) cached.SavedPassword = SecretBox.Protect(pass);
                        AppConfig.Save(settings);
                    }
                    else if (autoLogin)
                    {
                        // Server uložené heslo nepřijal – údaj se smaže.
                        if (status is 401 or 403)
                        {
                            cached.SavedPassword = null;
                            savedLoginLost = true;
                            AppConfig.Save(settings);
                        }
                    }
                }
                // The plaintext is dropped from this local variable once it is no longer needed.
                pass = "";

                await Json(ctx, 200, new { status, data = parsed, storedInvalid = savedLoginLost });
                return;
            }

            case "settings":
            {
                var lg = S("language");
                // Only cs, en or de are accepted; any other value leaves the language unchanged,
                // but the settings are still saved.
                if (lg == "cs" || lg == "en" || lg == "de") settings.Language = lg;
                AppConfig.Save(settings);
                await Json(ctx, 200, new { success = true });
                return;
            }

            case "open":
            {
                var raw = S("url") ?? "";
                // Only absolute http, https or mailto URLs are opened. Anything else is ignored,
                // and the reply still reports success.
                if (Uri.TryCreate(raw, UriKind.Absolute, out var ou) &&
                    (ou.Scheme == "https" || ou.Scheme == "http" || ou.Scheme == "mailto"))
                    DesktopIntegration.OpenExternal(ou.AbsoluteUri);
                await Json(ctx, 200, new { success = true });
                return;
            }

            case "install":
            {
                // After a successful install that requires a relaunch, CloseRequested fires about
                // 400 ms after the reply, which gives the response time to reach the browser.
                var err = DesktopIntegration.Install(out var done, true);
                await Json(ctx, err == null ? 200 : 500, new { success = err == null, message = err, relaunch = done });
                if (err == null && done)
                    _ = Task.Delay(400).ContinueWith(_ => CloseRequested?.Invoke());
                return;
            }

            case "uninstall":
            {
                // A non-null string from Uninstall is an error message and turns the reply into a
                // 500.
                var err = DesktopIntegration.Uninstall(false);
                await Json(ctx, err == null ? 200 : 500, new { success = err == null, message = err });
                return;
            }

            case "disconnect":
                Select(null);
                await Json(ctx, 200, new { success = true });
                return;

            default:
                // An unknown operation gets a JSON 404.
                await Json(ctx, 404, new { success = false, message = "?" });
                return;
        }
    }

    /// <summary>
    /// Path.GetFileName drops any directory part, so "../x/a.csv" becomes "a.csv". Invalid
    /// characters become underscores, and a blank result falls back to "export.dat".
    /// </summary>
    static string SafeFileName(string? n)
    {
        n = Path.GetFileName(n ?? "");
        foreach (var c in Path.GetInvalidFileNameChars())
            n = n.Replace(c, '_');
        return string.IsNullOrWhiteSpace(n) ? "export.dat" : n;
    }

    /// <summary>
    /// Every API reply goes through this helper, so all of them carry no-store and UTF-8 JSON.
    /// </summary>
    static async Task Json(HttpContext ctx, int status, object o)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(o, JsonOpts));
    }

    /// <summary>
    /// Returns null for a missing resource, so callers can answer 404.
    /// </summary>
    public static byte[]? Resource(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (s is null) return null;
        using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }

    public void Dispose()
    {
        // Stops Kestrel, waiting at most 2 s and ignoring errors, then disposes the current
        // client.
        try { _app?.StopAsync().Wait(2000); } catch { }
        _client?.Dispose();
    }
}
