/*
 * Runs Program.Main with --install and --uninstall against the per-test folders from TempEnv. The
 * tests check the copied executable with its user-execute bit, the .desktop menu entry with the
 * quoted Exec path, and the icon under XDG_DATA_HOME. An exit code of 0 means success, and 1 means
 * failure with a message on stderr.
 */
namespace VelvaRex.Tests;

public sealed class CommandLineTests : TempEnv
{
    string InstallDir => Path.Combine(DataDir, "brirevan-industry");
    string MenuEntry => Path.Combine(DataDir, "applications", "brirevan-industry.desktop");
    string Icon => Path.Combine(DataDir, "icons", "hicolor", "256x256", "apps", "brirevan-industry.png");

    [Fact]
    public void InstallCopiesProgramAndAddsMenuEntry()
    {
        Assert.Equal(0, Program.Main(["--install"]));
        var exe = Path.Combine(InstallDir, "VelvaRex");
        Assert.True(File.Exists(exe));
        Assert.True(File.GetUnixFileMode(exe).HasFlag(UnixFileMode.UserExecute));
        Assert.Contains("Exec=\"" + exe + "\"", File.ReadAllText(MenuEntry));
        Assert.True(File.Exists(Icon));
    }

    [Fact]
    public void InstallFailureIsReportedWithExitOne()
    {
        Directory.CreateDirectory(DataDir);
        // A file sitting where the install folder belongs makes the install fail.
        File.WriteAllText(InstallDir, "a file where the folder belongs");
        var err = new StringWriter();
        var stderr = Console.Error;
        // stderr is captured to check the message, and it is restored in finally so a failed
        // assert does not leave later tests writing into the StringWriter.
        Console.SetError(err);
        try { Assert.Equal(1, Program.Main(["--install"])); }
        finally { Console.SetError(stderr); }
        Assert.NotEqual("", err.ToString().Trim());
    }

    [Fact]
    public void UninstallRemovesEverythingButSettings()
    {
        Assert.Equal(0, Program.Main(["--install"]));
        // These saved settings must survive the uninstall, while everything else is removed.
        AppConfig.Save(new AppSettings { Language = "cs" });
        Assert.Equal(0, Program.Main(["--uninstall", "--quiet"]));
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(File.Exists(MenuEntry));
        Assert.False(File.Exists(Icon));
        Assert.True(File.Exists(SettingsFile));
    }
}
