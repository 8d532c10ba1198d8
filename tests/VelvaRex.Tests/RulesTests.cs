/*
 * Checks three rules that need no network. NormalizeUrl must give one URL form per server.
 * SecretBox must round-trip a value and return null for tampered, unknown-prefix or keyless
 * values. AppConfig.Load must fall back to its defaults when the settings file is missing or
 * corrupt, and log that fallback.
 */
namespace VelvaRex.Tests;

public sealed class RulesTests : TempEnv
{
    /// <summary>
    /// Missing ports default to 8443 for server mode, 8446 for visu and 8099 for http, while an
    /// explicit port is kept. Whitespace, the path, the query and a trailing slash are dropped. An
    /// empty or non-http(s) input gives null.
    /// </summary>
    [Theory]
    [InlineData("plant.local", null, "https://plant.local:8443")]
    [InlineData(" plant.local/ ", "visu", "https://plant.local:8446")]
    [InlineData("https://plant.local/app?x=1", null, "https://plant.local:8443")]
    [InlineData("https://plant.local:443", "visu", "https://plant.local:443")]
    [InlineData("http://plant.local", null, "http://plant.local:8099")]
    [InlineData("10.0.0.5:9000", null, "https://10.0.0.5:9000")]
    [InlineData("[fe80::1]", null, "https://[fe80::1]:8443")]
    [InlineData("", null, null)]
    [InlineData("ftp://plant.local", null, null)]
    public void NormalizeUrlGivesOneFormPerServer(string input, string? mode, string? expected)
        => Assert.Equal(expected, LocalGateway.NormalizeUrl(input, mode));

    [Fact]
    public void SecretBoxEncryptsAndRefusesTamperedOrKeylessValues()
    {
        var enc = SecretBox.Protect("heslo123");
        Assert.StartsWith("v1:", enc);
        Assert.DoesNotContain("heslo123", enc);
        Assert.Equal("heslo123", SecretBox.Unprotect(enc));

        // The test strips the "v1:" prefix and flips the lowest bit of the last byte. Unprotect
        // must return null rather than throw.
        var blob = Convert.FromBase64String(enc[3..]);
        blob[^1] ^= 1;
        Assert.Null(SecretBox.Unprotect("v1:" + Convert.ToBase64String(blob)));
        Assert.Null(SecretBox.Unprotect("dp:AAAA"));

        // The key lives in ConfigDir, so deleting it makes earlier values unreadable.
        File.Delete(Path.Combine(ConfigDir, "secret.key"));
        Assert.Null(SecretBox.Unprotect(enc));
    }

    [Fact]
    public void AppConfigFallsBackToDefaults()
    {
        var missing = AppConfig.Load();
        // The defaults are 1280×860, not maximized.
        Assert.Equal((1280, 860, false), (missing.Width, missing.Height, missing.Maximized));

        // A corrupt file also falls back to the defaults, and Load writes a message to
        // desktop.log.
        File.WriteAllText(SettingsFile, "{ not json");
        var corrupt = AppConfig.Load();
        Assert.Equal((1280, 860), (corrupt.Width, corrupt.Height));
        Assert.Contains("Nastavení nelze načíst", File.ReadAllText(Path.Combine(ConfigDir, "desktop.log")));

        AppConfig.Save(new AppSettings { Width = 1000, Height = 700, Maximized = true });
        var saved = AppConfig.Load();
        Assert.Equal((1000, 700, true), (saved.Width, saved.Height, saved.Maximized));
    }
}
