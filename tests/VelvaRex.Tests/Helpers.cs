/*
 * Shared fixtures for the tests. TempEnv gives each test its own temporary root and points
 * INDUSTRY_DESKTOP_DIR and XDG_DATA_HOME into it. Because these are process-wide variables,
 * parallel test execution is disabled. GatewayClient starts a gateway on a free port, loads /_app/
 * once to scrape the 48-hex-digit token from the page, and sends API calls the way the UI page
 * does.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// AppConfig.Dir and DesktopIntegration read environment variables set per test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvaRex.Tests;

/// <summary>Each test gets its own settings and data folders.</summary>
public abstract class TempEnv : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so Root exists before the environment
    /// variables point into it.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("velvarex-").FullName;
    protected string ConfigDir => Path.Combine(Root, "config");
    protected string DataDir => Path.Combine(Root, "data");
    protected string SettingsFile => Path.Combine(ConfigDir, "desktop.json");

    protected TempEnv()
    {
        Environment.SetEnvironmentVariable("INDUSTRY_DESKTOP_DIR", ConfigDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
    }

    protected JsonElement SavedSettings() => JsonDocument.Parse(File.ReadAllText(SettingsFile)).RootElement;

    public virtual void Dispose()
    {
        // Failures to delete the folder are ignored so that cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>The gateway on a free port, called as the UI page calls it.</summary>
public sealed class GatewayClient : IDisposable
{
    public readonly LocalGateway Gateway = new();
    public readonly HttpClient Http;
    public readonly string Token;

    public GatewayClient()
    {
        // Port 0 lets the OS pick a free port, and BaseUrl reflects the port that was actually
        // chosen.
        Gateway.Start(0);
        // Automatic redirects are off so that tests can assert on 302 responses.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Gateway.BaseUrl) };
        // The call blocks with .Result because a constructor cannot await.
        var page = Http.GetStringAsync("/_app/").Result;
        // When the pattern does not match, Groups[1].Value is empty, and the assert below catches
        // that.
        Token = Regex.Match(page, "content=\"([0-9A-F]{48})\"").Groups[1].Value;
        Assert.NotEqual("", Token);
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Api(string op, object? body = null, string? token = null)
    {
        using var msg = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "/_app/api/" + op);
        msg.Headers.Add("X-App-Token", token ?? Token);
        if (body != null) msg.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(msg);
        // Clone gives an element that does not depend on the parsed document. A body that is not
        // JSON throws here.
        return (resp.StatusCode, JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    public void Dispose()
    {
        Http.Dispose();
        Gateway.Dispose();
    }
}
