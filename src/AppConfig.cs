/*
 * Stores window size, language and a history of servers as one indented JSON file in a per-user
 * folder chosen by operating system. Load and Save share one lock, so within the process a read
 * never overlaps a write. Load returns default settings whenever the file is missing, holds null
 * or cannot be read, while errors from Save reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvaRex;

public sealed class ServerEntry
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTime? LastUsedUtc { get; set; }
    public string? LastUser { get; set; }
    public string? SavedPassword { get; set; }
    public string? Mode { get; set; }
}

/// <summary>Paměť okna – rozměry, poslední server a historie serverů.</summary>
public sealed class AppSettings
{
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 860;
    public string? LastServerUrl { get; set; }
    public string? LastVisuServerUrl { get; set; }
    public bool Maximized { get; set; }
    public string? Language { get; set; }
    public List<ServerEntry> Servers { get; set; } = new();
}

public static class AppConfig
{
    /// <summary>Per-user složka: %APPDATA%\Brirevan\INDUSTRY na Windows,
    /// ~/Library/Application Support/Brirevan INDUSTRY na macOS, $XDG_CONFIG_HOME/brirevan-industry na Linuxu.
    /// Přepsatelné proměnnou prostředí INDUSTRY_DESKTOP_DIR.</summary>
    public static string Dir
    {
        get
        {
            // A non-empty INDUSTRY_DESKTOP_DIR always wins; an empty XDG_CONFIG_HOME is treated
            // like an unset one.
            var d = Environment.GetEnvironmentVariable("INDUSTRY_DESKTOP_DIR");
            if (string.IsNullOrEmpty(d))
            {
                if (OperatingSystem.IsWindows()) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brirevan", "INDUSTRY");
                else if (OperatingSystem.IsMacOS()) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Brirevan INDUSTRY");
                else
                {
                    var x = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(x)) x = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    d = Path.Combine(x, "brirevan-industry");
                }
            }
            // Runs on every read of Dir, so FilePath and the log can write straight into the
            // folder without checking it first.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    static string FilePath => Path.Combine(Dir, "desktop.json");
    static readonly object Sync = new();
    /// <summary>
    /// Load and Save use the same options, so camelCase names such as lastServerUrl match both
    /// ways, and null optional values are left out of the file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static AppSettings Load()
    {
        lock (Sync)
            try
            {
                // A file holding just null deserializes to null and is replaced by defaults.
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
            }
            catch (Exception e) { Log.Write("Nastavení nelze načíst (" + e.Message + ") – použije se výchozí."); }
        return new AppSettings();
    }

    public static void Save(AppSettings s)
    {
        lock (Sync)
        {
            var tmp = FilePath + ".tmp";
            // Writing to a side file and then moving it over the target leaves the previous
            // desktop.json intact if serialization or the write fails.
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            File.Move(tmp, FilePath, true);
        }
    }
}
