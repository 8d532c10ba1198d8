/*
 * Drives the gateway's /_app surface over real HTTP through GatewayClient, with no remote server.
 * It covers the token and Origin checks, the ping and state documents, settings, forget and
 * disconnect with the CurrentChanged callback, the save and open bridges to the desktop, the
 * uninstall from the UI, and Forward when nothing is selected. Each test has fresh folders from
 * TempEnv and a gateway on a free port.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace VelvaRex.Tests;

public sealed class GatewayTests : TempEnv
{
    readonly GatewayClient _g = new();

    /// <summary>
    /// The gateway is disposed before base.Dispose deletes the temporary folders.
    /// </summary>
    public override void Dispose()
    {
        _g.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Name comes from the URL's host, and daysAgo sets LastUsedUtc so that tests control the
    /// order. The fingerprint "AABBCC" comes back as "AA:BB:CC" in the state document.
    /// </summary>
    static ServerEntry Entry(string url, int daysAgo) =>
        new() { Name = new Uri(url).Host, Url = url, Fingerprint = "AABBCC", LastUsedUtc = DateTime.UtcNow.AddDays(-daysAgo) };

    /// <summary>
    /// No X-App-Token is sent, only Origin, so this exercises the origin path alone.
    /// </summary>
    async Task<HttpResponseMessage> PostFromOrigin(string path, string origin, HttpContent content)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        msg.Headers.Add("Origin", origin);
        return await _g.Http.SendAsync(msg);
    }

    [Fact]
    public async Task AppApiNeedsTokenOrOwnOriginForSaveAndOpen()
    {
        // Api with no body sends a GET carrying the token scraped from the page.
        Assert.Equal(HttpStatusCode.OK, (await _g.Api("state")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _g.Api("state", token: "wrong")).Status);

        StringContent json() => new("{\"url\":\"ftp://x\"}", Encoding.UTF8, "application/json");
        // The gateway's own origin is enough for open (and, later, save), but not for disconnect,
        // which stays forbidden without the token.
        Assert.Equal(HttpStatusCode.OK, (await PostFromOrigin("/_app/api/open", _g.Gateway.BaseUrl, json())).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostFromOrigin("/_app/api/open", "https://evil.example", json())).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostFromOrigin("/_app/api/disconnect", _g.Gateway.BaseUrl, json())).StatusCode);

        // The token page is refused to frames and to foreign Host names.
        using var frame = new HttpRequestMessage(HttpMethod.Get, "/_app/");
        // A page fetched for a frame gets 404. A request with a foreign Host name gets 400.
        frame.Headers.Add("Sec-Fetch-Dest", "iframe");
        Assert.Equal(HttpStatusCode.NotFound, (await _g.Http.SendAsync(frame)).StatusCode);
        using var rebound = new HttpRequestMessage(HttpMethod.Get, "/_app/");
        rebound.Headers.Host = "attacker.example";
        Assert.Equal(HttpStatusCode.BadRequest, (await _g.Http.SendAsync(rebound)).StatusCode);
    }

    [Fact]
    public async Task PingTellsTheWebAppItRunsInTheDesktopProgram()
    {
        // Select sets the current server without connecting. Ping then reports host:port as server
        // and the bare host as serverName.
        _g.Gateway.Select(Entry("https://plant.local:8443", 0));
        var ping = JsonDocument.Parse(await _g.Http.GetStringAsync("/_app/ping")).RootElement;
        Assert.True(ping.GetProperty("app").GetBoolean());
        Assert.Equal(Program.Version, ping.GetProperty("version").GetString());
        Assert.Equal("linux", ping.GetProperty("platform").GetString());
        Assert.Equal("plant.local:8443", ping.GetProperty("server").GetString());
        Assert.Equal("plant.local", ping.GetProperty("serverName").GetString());
    }

    [Fact]
    public async Task StateListsServersNewestFirst()
    {
        // old is the LastServerUrl, but recent was used more recently. Servers are listed by
        // LastUsedUtc, newest first, while lastServer still names old.
        var old = Entry("https://old.local:8443", 5);
        var recent = Entry("https://new.local:8446", 1);
        recent.Mode = "visu";
        recent.LastUser = "operator";
        recent.SavedPassword = "v1:x";
        AppConfig.Save(new AppSettings { Servers = { old, recent }, LastServerUrl = old.Url });

        var (status, state) = await _g.Api("state");
        Assert.Equal(HttpStatusCode.OK, status);
        var servers = state.GetProperty("servers").EnumerateArray().ToList();
        Assert.Equal(recent.Url, servers[0].GetProperty("url").GetString());
        Assert.Equal("visu", servers[0].GetProperty("mode").GetString());
        Assert.Equal("AA:BB:CC", servers[0].GetProperty("fingerprint").GetString());
        Assert.Equal("operator", servers[0].GetProperty("lastUser").GetString());
        // The saved password is reported only as a boolean. A server with no Mode comes back as
        // "server".
        Assert.True(servers[0].GetProperty("savedPassword").GetBoolean());
        Assert.Equal("server", servers[1].GetProperty("mode").GetString());
        Assert.False(servers[1].GetProperty("savedPassword").GetBoolean());
        Assert.Equal(old.Url, state.GetProperty("lastServer").GetString());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("current").ValueKind);
        Assert.True(state.GetProperty("integration").GetProperty("canInstall").GetBoolean());
    }

    [Fact]
    public async Task SettingsKeepOnlyKnownLanguages()
    {
        // "fr" is not a known language, so the second call leaves "de" both in the file and in the
        // state.
        await _g.Api("settings", new { language = "de" });
        await _g.Api("settings", new { language = "fr" });
        Assert.Equal("de", SavedSettings().GetProperty("language").GetString());
        Assert.Equal("de", (await _g.Api("state")).Body.GetProperty("language").GetString());
    }

    [Fact]
    public async Task ForgetRemovesServerAndDisconnectsIt()
    {
        var a = Entry("https://a.local:8443", 1);
        var b = Entry("https://b.local:8446", 2);
        AppConfig.Save(new AppSettings { Servers = { a, b }, LastServerUrl = a.Url, LastVisuServerUrl = b.Url });
        _g.Gateway.Select(a);
        ServerEntry? changed = a;
        // changed starts out as a, so the later Assert.Null proves the callback ran with null.
        _g.Gateway.CurrentChanged = s => changed = s;

        await _g.Api("forget", new { url = "a.local" });
        var saved = SavedSettings();
        Assert.Equal(b.Url, saved.GetProperty("servers").EnumerateArray().Single().GetProperty("url").GetString());
        Assert.False(saved.TryGetProperty("lastServerUrl", out _));
        Assert.Equal(b.Url, saved.GetProperty("lastVisuServerUrl").GetString());
        Assert.Null(_g.Gateway.Current);
        Assert.Null(changed);
    }

    [Fact]
    public async Task DisconnectClearsCurrentServer()
    {
        _g.Gateway.Select(Entry("https://a.local:8443", 0));
        // changed starts out as the current server, so Assert.Null below shows that the callback
        // fired.
        ServerEntry? changed = _g.Gateway.Current;
        _g.Gateway.CurrentChanged = s => changed = s;
        Assert.Equal(HttpStatusCode.OK, (await _g.Api("disconnect", new { })).Status);
        Assert.Null(_g.Gateway.Current);
        Assert.Null(changed);
        Assert.Equal(JsonValueKind.Null, (await _g.Api("state")).Body.GetProperty("current").ValueKind);
    }

    [Fact]
    public async Task SaveHandsNameAndBytesToTheDialog()
    {
        string? gotName = null;
        byte[]? gotData = null;
        string? answer = "/home/u/Downloads/report.csv";
        // The dialog delegate returns the chosen path, or null when the user cancels.
        _g.Gateway.SaveFile = (n, d) => { gotName = n; gotData = d; return Task.FromResult(answer); };

        // The folder parts of "../x/report.csv" are stripped, so the dialog gets "report.csv".
        var resp = await PostFromOrigin("/_app/api/save?name=../x/report.csv", _g.Gateway.BaseUrl, new ByteArrayContent([1, 2, 3]));
        var body = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("report.csv", gotName);
        Assert.Equal(new byte[] { 1, 2, 3 }, gotData);
        Assert.Equal(answer, body.GetProperty("saved").GetString());
        Assert.False(body.GetProperty("cancelled").GetBoolean());

        answer = null;
        // An empty name falls back to "export.dat", and a null answer is reported as cancelled.
        resp = await PostFromOrigin("/_app/api/save?name=", _g.Gateway.BaseUrl, new ByteArrayContent([]));
        Assert.True(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("cancelled").GetBoolean());
        Assert.Equal("export.dat", gotName);
    }

    [Fact]
    public async Task OpenHandsWebLinksToXdgOpen()
    {
        // A fake xdg-open script appends its first argument to a log. Its folder is put first on
        // PATH, and PATH is restored in finally.
        var bin = Path.Combine(Root, "bin");
        var log = Path.Combine(Root, "opened.txt");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$1\" >> '" + log + "'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // The file and javascript URLs are expected never to reach xdg-open. The https and
            // mailto URLs are, and the space in the https URL arrives escaped as %20.
            await _g.Api("open", new { url = "file:///etc/passwd" });
            await _g.Api("open", new { url = "javascript:alert(1)" });
            await _g.Api("open", new { url = "https://vendor.example/docs?a=1 2" });
            await _g.Api("open", new { url = "mailto:support@vendor.example" });
            // Opening happens asynchronously. The loop polls up to 50 × 100 ms for two lines, then
            // waits 200 ms more so that a wrongly opened third URL would still be logged. Order()
            // is used because launch order is not fixed.
            for (var i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) await Task.Delay(100);
            await Task.Delay(200);
            Assert.Equal(new[] { "https://vendor.example/docs?a=1%202", "mailto:support@vendor.example" }, File.ReadAllLines(log).Order());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task UninstallFromUiRemovesMenuEntryAndIconOnly()
    {
        // Uninstalling from the UI removes the menu entry and the icon, but leaves the installed
        // executable.
        Assert.Equal(0, Program.Main(["--install"]));
        var (status, _) = await _g.Api("uninstall", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(File.Exists(Path.Combine(DataDir, "applications", "brirevan-industry.desktop")));
        Assert.False(File.Exists(Path.Combine(DataDir, "icons", "hicolor", "256x256", "apps", "brirevan-industry.png")));
        Assert.True(File.Exists(Path.Combine(DataDir, "brirevan-industry", "VelvaRex")));
        Assert.False((await _g.Api("state")).Body.GetProperty("integration").GetProperty("installed").GetBoolean());
    }

    [Fact]
    public async Task ForwardWithoutServerSendsPagesHomeAndApiCallsAnError()
    {
        // With no server selected, an HTML page request is redirected to /_app/. A plain GET
        // /api/status gets 502 with the message "noServer".
        using var page = new HttpRequestMessage(HttpMethod.Get, "/plants");
        page.Headers.Add("Accept", "text/html");
        var resp = await _g.Http.SendAsync(page);
        Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
        Assert.Equal("/_app/", resp.Headers.Location!.OriginalString);

        resp = await _g.Http.GetAsync("/api/status");
        Assert.Equal(HttpStatusCode.BadGateway, resp.StatusCode);
        Assert.Equal("noServer", JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
    }
}
