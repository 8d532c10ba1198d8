/*
 * Runs the gateway against a real HTTPS server process that StandInServer starts once per class,
 * serving the service on 8443 and the console on 443. The tests cover probe, connect with
 * certificate pinning, login with remembered passwords, the mirrored Forward path and the network
 * scan. Port 8446 is left closed to produce "offline" results.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace VelvaRex.Tests;

/// <summary>The stand-in server of stubs/, as service on 8443 and VISU console on 443.</summary>
public sealed class StandInServer : IDisposable
{
    public readonly string Fingerprint;
    readonly Process _process;

    public StandInServer()
    {
        // Climbs five levels from the test output folder (net10.0, Debug, bin, VelvaRex.Tests,
        // tests) to the root. The server DLL must already be built there.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root, "stubs/IndustryServer/bin/Debug/net10.0/IndustryServer.dll"), "8443", "443" },
            RedirectStandardOutput = true,
        })!;
        var line = _process.StandardOutput.ReadLine()!;
        // The server's first stdout line ends with "certificate {fingerprint}", so the text after
        // the last space is the hex fingerprint.
        Fingerprint = line[(line.LastIndexOf(' ') + 1)..];
        // Waits at most 100 × 100 ms for port 443. If the port never opens, the constructor
        // returns anyway and the tests fail later.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", 443); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { _process.Kill(); _process.WaitForExit(); }
}

public sealed class ServerTests : TempEnv, IClassFixture<StandInServer>
{
    /// <summary>
    /// OtherPin has a SHA-256 hex shape but matches no certificate here, and is used to pin a wrong
    /// certificate.
    /// </summary>
    static readonly string OtherPin = new('A', 64);
    readonly StandInServer _server;
    /// <summary>
    /// The server process is shared through IClassFixture, while each test gets its own gateway and
    /// folders.
    /// </summary>
    readonly GatewayClient _g = new();

    public ServerTests(StandInServer server) => _server = server;

    public override void Dispose()
    {
        _g.Dispose();
        base.Dispose();
    }

    Task<(HttpStatusCode Status, JsonElement Body)> Connect(string url, string? trust, string user = "admin")
        => _g.Api("connect", new { url, mode = "server", name = "Plant", user, trust });

    /// <summary>
    /// Str returns null for a missing property and throws for a value that is not a string.
    /// </summary>
    static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;

    [Fact]
    public async Task ProbeShowsCertificateAndServerIdentity()
    {
        // Server mode with no port means 8443. The observed fingerprint matches the one the server
        // reports via /api/about. chainValid is false because the certificate is self-signed, and
        // there is no "changed" because nothing is pinned yet.
        var (_, p) = await _g.Api("probe", new { address = "127.0.0.1", mode = "server" });
        Assert.Equal("https://127.0.0.1:8443", Str(p, "url"));
        Assert.Equal(_server.Fingerprint, Str(p, "fingerprint"));
        Assert.Equal(_server.Fingerprint, Str(p, "serverFingerprint"));
        Assert.Equal(LocalGateway.Pretty(_server.Fingerprint), Str(p, "fingerprintPretty"));
        Assert.Equal("Brirevan INDUSTRY Server", Str(p, "product"));
        Assert.Equal("3.2.0", Str(p, "version"));
        Assert.False(p.GetProperty("chainValid").GetBoolean());
        Assert.False(p.TryGetProperty("changed", out _));

        var (_, closed) = await _g.Api("probe", new { address = "127.0.0.1:8446", mode = "visu" });
        Assert.Equal("offline", Str(closed, "error"));
        Assert.NotEmpty(Str(closed, "detail")!);

        // Probing visu with no port is expected to report port 443, where the console listens.
        var (_, visu) = await _g.Api("probe", new { address = "127.0.0.1", mode = "visu" });
        Assert.Equal("https://127.0.0.1:443", Str(visu, "url"));
        Assert.Equal("Brirevan INDUSTRY VISU Console", Str(visu, "product"));

        Assert.Equal(HttpStatusCode.BadRequest, (await _g.Api("probe", new { address = "" })).Status);

        // After pinning OtherPin, the certificate the server presents differs from the pin, so
        // probe reports changed.
        await Connect("127.0.0.1", OtherPin);
        var (_, changed) = await _g.Api("probe", new { address = "127.0.0.1" });
        Assert.True(changed.GetProperty("changed").GetBoolean());
    }

    [Fact]
    public async Task ConnectPinsOnlyATrustedServer()
    {
        // Connecting with no trust to a server that is not pinned is refused with "unknownServer".
        var (status, body) = await Connect("127.0.0.1", null);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("unknownServer", Str(body, "message"));

        ServerEntry? changed = null;
        _g.Gateway.CurrentChanged = s => changed = s;
        // Trust is given in the colon form and in lower case, yet it is saved as plain upper-case
        // hex.
        await Connect("127.0.0.1", LocalGateway.Pretty(_server.Fingerprint).ToLowerInvariant());
        var saved = SavedSettings().GetProperty("servers")[0];
        Assert.Equal(_server.Fingerprint, Str(saved, "fingerprint"));
        Assert.Equal("admin", Str(saved, "lastUser"));
        Assert.Equal("Plant", changed!.Name);

        var s = AppConfig.Load();
        s.Servers[0].SavedPassword = SecretBox.Protect("industry");
        AppConfig.Save(s);
        // Connecting as a different user drops the saved password.
        await Connect("127.0.0.1", null, "novak");
        Assert.Null(AppConfig.Load().Servers[0].SavedPassword);
    }

    [Fact]
    public async Task LoginRemembersPasswordEncryptedAndDropsARejectedOne()
    {
        Assert.Equal("noServer", Str((await _g.Api("login", new { user = "admin", password = "industry" })).Body, "message"));
        await Connect("127.0.0.1", _server.Fingerprint);

        // The reply wraps the server's status and data. The Czech text shows that the language
        // reached the server, which picks its message from Accept-Language.
        var (_, wrong) = await _g.Api("login", new { user = "admin", password = "x", language = "cs" });
        Assert.Equal(401, wrong.GetProperty("status").GetInt32());
        Assert.Equal("Neplatné jméno nebo heslo.", Str(wrong.GetProperty("data"), "message"));

        var (_, ok) = await _g.Api("login", new { user = "admin", password = "industry", remember = true });
        Assert.Equal(200, ok.GetProperty("status").GetInt32());
        Assert.NotEmpty(Str(ok.GetProperty("data"), "apiKey")!);
        var stored = AppConfig.Load().Servers[0].SavedPassword!;
        Assert.StartsWith("v1:", stored);
        Assert.DoesNotContain("industry", stored);

        // An empty password with remember set uses the stored one and leaves it unchanged.
        var (_, auto) = await _g.Api("login", new { user = "admin", password = "", remember = true });
        Assert.Equal(200, auto.GetProperty("status").GetInt32());
        Assert.Equal(stored, AppConfig.Load().Servers[0].SavedPassword);

        var s = AppConfig.Load();
        s.Servers[0].SavedPassword = SecretBox.Protect("changed-on-server");
        AppConfig.Save(s);
        // When the stored password is refused, the reply flags storedInvalid and the saved
        // password is deleted.
        var (_, rejected) = await _g.Api("login", new { user = "admin", password = "" });
        Assert.Equal(401, rejected.GetProperty("status").GetInt32());
        Assert.True(rejected.GetProperty("storedInvalid").GetBoolean());
        Assert.Null(AppConfig.Load().Servers[0].SavedPassword);

        // A wrong pin on a live server gives "cert". The same pin on the closed port gives
        // "offline".
        await Connect("127.0.0.1", OtherPin);
        Assert.Equal("cert", Str((await _g.Api("login", new { user = "admin", password = "industry" })).Body, "error"));
        await Connect("127.0.0.1:8446", OtherPin);
        Assert.Equal("offline", Str((await _g.Api("login", new { user = "admin", password = "industry" })).Body, "error"));

        // A server that takes the connection but never answers is "offline" after 20 s.
        using var key = ECDsa.Create();
        using var cert = new CertificateRequest("CN=silent", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The listener completes the TLS handshake but never answers HTTP. The certificate is
        // pinned via Sha256, so the failure can only be the timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        TcpClient? held = null;
        _ = Task.Run(async () =>
        {
            held = await silent.AcceptTcpClientAsync();
            await new SslStream(held.GetStream()).AuthenticateAsServerAsync(cert);
        });
        await Connect($"127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", LocalGateway.Sha256(cert));
        Assert.Equal("offline", Str((await _g.Api("login", new { user = "admin", password = "industry" })).Body, "error"));
        // held stays null if no connection was ever accepted.
        held?.Dispose();
        silent.Stop();
    }

    [Fact]
    public async Task MirrorPassesThroughThePinnedClientOnly()
    {
        await Connect("127.0.0.1", _server.Fingerprint);
        var key = Str((await _g.Api("login", new { user = "admin", password = "industry" })).Body.GetProperty("data"), "apiKey");
        // "/" is forwarded to the server's page, and X-Api-Key passes through. A call without the
        // key gets the server's 401 back unchanged.
        Assert.Contains("/_app/ping", await _g.Http.GetStringAsync("/"));
        using var status = new HttpRequestMessage(HttpMethod.Get, "/api/status");
        status.Headers.Add("X-Api-Key", key);
        var resp = await _g.Http.SendAsync(status);
        Assert.Equal("admin", Str(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement, "user"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _g.Http.GetAsync("/api/status")).StatusCode);

        // With a wrong pin, "/" is redirected and the state records lastError "cert".
        await Connect("127.0.0.1", OtherPin);
        resp = await _g.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
        Assert.Equal("cert", Str((await _g.Api("state")).Body, "lastError"));
    }

    [Fact]
    public async Task ScanFindsTheStandInOnTheTestNetwork()
    {
        // Every non-loopback IPv4 address must fall in the first eight addresses of the test
        // subnet. Otherwise the test fails outright instead of scanning a real network.
        var outside = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && (a.Address.GetAddressBytes() is var b
                        && !(b[0] == 10 && b[1] == 200 && b[2] == 0 && b[3] < 8)))
            .ToList();
        if (outside.Count > 0) Assert.Fail("Not in .ci/run's network namespace: " + string.Join(", ", outside.Select(a => a.Address)));

        // Connecting first makes the server known, which is why found.known is true.
        await Connect("10.200.0.1", _server.Fingerprint);
        var (_, scan) = await _g.Api("scan", new { mode = "server" });
        Assert.Equal("10.200.0.0/29", scan.GetProperty("networks")[0].GetString());
        // A /29 spans eight addresses, and the expected six is that range without its first and
        // last address.
        Assert.Equal(6, scan.GetProperty("scanned").GetInt32());
        var found = scan.GetProperty("servers").EnumerateArray().Single();
        Assert.Equal("https://10.200.0.1:8443", Str(found, "url"));
        Assert.Equal("INDUSTRY", Str(found, "product"));
        Assert.True(found.GetProperty("local").GetBoolean());
        Assert.True(found.GetProperty("known").GetBoolean());
    }
}
