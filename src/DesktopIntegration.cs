/*
 * Installs the running app for the current user on Windows and Linux by copying either the single
 * executable or the whole app folder into a fixed per-user directory. It then adds Start menu and
 * desktop shortcuts plus an uninstall registry entry on Windows, or a .desktop file and an icon on
 * Linux. Status reports whether those pieces exist, and on macOS Status, Install and Uninstall
 * only report or return a message. Uninstall removes the same shortcuts and entries and can also
 * remove the folder. Install and Uninstall log exceptions and return their message, with null
 * meaning success.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace VelvaRex;

/// <summary>Instalace, zástupci a registrace odinstalace pro Windows a Linux (na macOS se aplikace jen přetáhne),
/// vždy jen pro aktuálního uživatele – bez práv administrátora.</summary>
public static partial class DesktopIntegration
{
    const string AppId = "VelvaRex";
    const string DisplayName = "Brirevan INDUSTRY";
    /// <summary>
    /// The key lives under HKEY_CURRENT_USER, so writing and deleting it needs no administrator
    /// rights.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;

    static string ExePath => Environment.ProcessPath!;
    /// <summary>
    /// Assembly.Location is empty in a single-file bundle, so this choice decides whether Install
    /// copies just the executable or the whole base directory.
    /// </summary>
    static bool IsSingleFile => string.IsNullOrEmpty(typeof(DesktopIntegration).Assembly.Location);
    static string ExeName => Path.GetFileName(ExePath);

    /// <summary>
    /// Null on macOS, which makes InstalledExe null and RunningInstalled false.
    /// </summary>
    static string? InstallDir => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", DisplayName)
        : OperatingSystem.IsLinux() ? Path.Combine(XdgDataHome, "brirevan-industry") : null;   // macOS bez instalátoru (přetáhne se)

    static string XdgDataHome
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return string.IsNullOrEmpty(d) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : d;
        }
    }

    /// <summary>
    /// In single-file mode Install copies the running executable to this exact name, whatever it
    /// was called. The folder copy keeps the original file names.
    /// </summary>
    static string? InstalledExe => InstallDir == null ? null
        : Path.Combine(InstallDir, OperatingSystem.IsWindows() ? AppId + ".exe" : AppId);

    static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName + ".lnk");
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DisplayName + ".lnk");
    static string LinuxDesktopFile => Path.Combine(XdgDataHome, "applications", "brirevan-industry.desktop");
    static string LinuxIcon => Path.Combine(XdgDataHome, "icons", "hicolor", "256x256", "apps", "brirevan-industry.png");

    /// <summary>
    /// Full paths are compared case-insensitively only on Windows, so C:\…\VELVAREX.EXE matches the
    /// installed path there.
    /// </summary>
    static bool RunningInstalled
        => InstalledExe != null && string.Equals(Path.GetFullPath(ExePath), Path.GetFullPath(InstalledExe),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Stav instalace pro uživatelské rozhraní. Na macOS se jen zjistí, zda aplikace leží ve složce Aplikace.</summary>
    public static object Status()
    {
        // The app counts as installed when its path starts with /Applications/ or ~/Applications/;
        // nothing can be installed from here.
        if (OperatingSystem.IsMacOS())
        {
            var p = ExePath ?? "";
            var bundled = p.StartsWith("/Applications/", StringComparison.Ordinal)
                || p.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications") + "/", StringComparison.Ordinal);
            return new { canInstall = false, installed = bundled, runningInstalled = bundled, hint = "macDrag" };
        }
        // Both files must exist. The desktop shortcut and the Linux icon are not checked, and
        // File.Exists returns false for a null path.
        var installed = OperatingSystem.IsWindows()
            ? File.Exists(InstalledExe) && File.Exists(StartMenuLink)
            : File.Exists(InstalledExe) && File.Exists(LinuxDesktopFile);
        return new { canInstall = true, installed, runningInstalled = RunningInstalled, installDir = InstallDir };
    }

    public static string? Install(out bool relaunch, bool launchInstalled)
    {
        relaunch = false;
        try
        {
            if (OperatingSystem.IsMacOS()) return "Na macOS přetáhněte „Brirevan INDUSTRY.app“ do složky Aplikace.";
            var dir = InstallDir!;
            Directory.CreateDirectory(dir);
            var copied = false;
            // Skipped when the app already runs from the install folder, because otherwise the
            // running files would be copied onto themselves.
            if (!RunningInstalled)
            {
                if (IsSingleFile) File.Copy(ExePath, InstalledExe!, true);
                else CopyDir(AppContext.BaseDirectory, dir);
                copied = true;
            }
            if (OperatingSystem.IsWindows()) InstallWindows(); else InstallLinux();
            Log.Write("Nainstalováno do " + dir + (copied ? " (zkopírováno z " + ExePath + ")" : ""));

            // A new process starts only when files were actually copied and the caller asked for
            // it; relaunch then tells the caller that the installed copy was started.
            if (copied && launchInstalled)
            {
                Process.Start(new ProcessStartInfo(InstalledExe!) { UseShellExecute = false, WorkingDirectory = dir });
                relaunch = true;
            }
            return null;
        }
        catch (IOException ex) when (OperatingSystem.IsWindows() && ex.HResult == unchecked((int)0x80070020))
        {
            // This one Windows I/O code gets a fixed user-facing message and is not logged. All
            // other failures are logged and their message is returned.
            return "Nainstalovaná kopie aplikace právě běží – zavřete ji a zkuste to znovu.";
        }
        catch (Exception ex) { Log.Write("Instalace selhala: " + ex); return ex.Message; }
    }

    /// <summary>
    /// Walks every file below from recursively, recreates its relative path under to and overwrites
    /// existing files. Empty directories are not recreated.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, f);
            // The test is on the start of the relative path, so any top-level file or folder whose
            // name begins with webview, in any letter case, is skipped.
            if (rel.StartsWith("webview", StringComparison.OrdinalIgnoreCase)) continue;   // složka webview se nekopíruje
            var dst = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(f, dst, true);
        }
    }

    /// <summary>Položka v Programy a funkcích + zástupci (ve Start i na ploše).</summary>
    static void InstallWindows()
    {
        var exe = InstalledExe!;
        var dir = InstallDir!;
        CreateShortcut(StartMenuLink, exe, dir, "Správa serveru Brirevan INDUSTRY");
        CreateShortcut(DesktopLink, exe, dir, "Správa serveru Brirevan INDUSTRY");

        // CreateSubKey opens the key if it exists, so reinstalling overwrites the values in place.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        k.SetValue("DisplayName", DisplayName);
        k.SetValue("DisplayVersion", Program.Version);
        k.SetValue("Publisher", "brirevan");
        k.SetValue("URLInfoAbout", "https://vendor.example/industry");
        k.SetValue("DisplayIcon", exe + ",0");
        k.SetValue("InstallLocation", dir);
        // The path is quoted because the install folder name contains a space. The same executable
        // with --uninstall serves UninstallFromCommandLine.
        k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
        k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size in KiB of the executable alone, truncated. For example, 52,428,800 bytes gives
        // 51200.
        k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        // Local date, for example 20240315 style yyyyMMdd.
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    static void InstallLinux()
    {
        // Sets rwxr-xr-x (0755) so the Exec line of the .desktop file can start the copied binary.
        File.SetUnixFileMode(InstalledExe!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        var icon = LocalGateway.Resource("icon/brirevan-mark.png");
        Directory.CreateDirectory(Path.GetDirectoryName(LinuxIcon)!);
        // Without the embedded icon no file is written, but the .desktop entry still names the
        // icon brirevan-industry.
        if (icon != null) File.WriteAllBytes(LinuxIcon, icon);
        Directory.CreateDirectory(Path.GetDirectoryName(LinuxDesktopFile)!);
        // Backslashes are doubled before quotes are escaped. In the other order, the backslash
        // added before each quote would be doubled too. For example, /a"b becomes /a\"b.
        var exe = InstalledExe!.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Written as UTF-8 without a byte order mark. The escaped path goes inside quotes on the
        // Exec line.
        File.WriteAllText(LinuxDesktopFile,
            "[Desktop Entry]\nType=Application\nVersion=1.0\nName=Brirevan INDUSTRY\n" +
            "GenericName=Industrial server management\nGenericName[cs]=Správa průmyslového serveru\nGenericName[de]=Verwaltung des Industrieservers\n" +
            "Comment=Brirevan INDUSTRY – OPC UA / OPC DA / Modbus / S7 server\n" +
            "Exec=\"" + exe + "\"\nIcon=brirevan-industry\nTerminal=false\nCategories=Utility;Network;Monitor;\n" +
            "Keywords=OPC;SCADA;PLC;Modbus;Siemens;\nStartupNotify=true\n", new UTF8Encoding(false));
        // Refreshes the desktop entry cache. TryRun ignores a missing tool or any failure.
        TryRun("update-desktop-database", "\"" + Path.GetDirectoryName(LinuxDesktopFile) + "\"");
    }

    public static string? Uninstall(bool removeFiles)
    {
        try
        {
            if (OperatingSystem.IsMacOS()) return "Na macOS přetáhněte aplikaci ze složky Aplikace do koše.";
            if (OperatingSystem.IsWindows())
            {
                TryDelete(StartMenuLink);
                TryDelete(DesktopLink);
                // With throwOnMissingSubKey false, uninstalling twice, or without a prior install,
                // does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
            else
            {
                TryDelete(LinuxDesktopFile);
                TryDelete(LinuxIcon);
                TryRun("update-desktop-database", "\"" + Path.GetDirectoryName(LinuxDesktopFile) + "\"");
            }
            // Shortcuts and the registry entry are removed in every case, but the folder only with
            // removeFiles. On Windows, when running from that folder, a hidden cmd waits for three
            // pings, about two seconds, before rmdir. It runs from the temp directory so its own
            // working directory is not inside the folder.
            if (removeFiles && Directory.Exists(InstallDir))
            {
                // Windows nesmaže složku s běžícím .exe – smaže ji až tento skrytý příkaz po konci běhu
                if (RunningInstalled && OperatingSystem.IsWindows())
                    Process.Start(new ProcessStartInfo("cmd.exe", "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + InstallDir + "\"")
                    { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                else
                {
                    // A failed delete is only logged, so Uninstall still returns null.
                    try { Directory.Delete(InstallDir!, true); }
                    catch (Exception e) { Log.Write("Složku nelze smazat: " + e.Message); }
                }
            }
            Log.Write("Odinstalováno" + (removeFiles ? " (vč. souborů)" : " (jen zástupci)"));
            return null;
        }
        catch (Exception ex) { Log.Write("Odinstalace selhala: " + ex); return ex.Message; }
    }

    /// <summary>Odinstalace z příkazové řádky (--uninstall, s --quiet bez dotazů).</summary>
    /// <returns>0 při úspěchu, 1 při zrušení nebo chybě.</returns>
    public static int UninstallFromCommandLine()
    {
        // --quiet is recognised anywhere on the command line, in any letter case.
        var quiet = Array.Exists(Environment.GetCommandLineArgs(),
            a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
        // Declining the question returns 1 before anything is removed.
        if (!quiet
            && !NativeMessage.Ask(DisplayName,
                "Odebrat aplikaci Brirevan INDUSTRY z tohoto počítače?\n\nOdebere se jen správcovská aplikace. Server Brirevan INDUSTRY ani jeho data se nemění."))
            return 1;

        // The command-line path always removes the installed files as well.
        var err = Uninstall(true);

        // In quiet mode no dialogs appear, and the result shows only in the exit code.
        if (!quiet)
        {
            if (err == null) NativeMessage.Info(DisplayName,
                "Aplikace byla odebrána.\n\nSeznam serverů a nastavení zůstaly v:\n" + AppConfig.Dir);
            else NativeMessage.Error(DisplayName, "Odinstalace selhala:\n" + err);
        }

        return err == null ? 0 : 1;
    }

    /// <summary>Ikona z vestavěných prostředků zapsaná do složky nastavení: Windows .ico, jinde .png;
    /// na macOS se nevytváří.</summary>
    public static string? EnsureIconFile()
    {
        try
        {
            if (OperatingSystem.IsMacOS()) return null;
            var file = OperatingSystem.IsWindows() ? "brirevan.ico" : "brirevan-mark.png";
            var bytes = LocalGateway.Resource("icon/" + file);
            if (bytes == null) return null;
            var p = Path.Combine(AppConfig.Dir, file);
            // The file is rewritten only when it is missing or its length differs from the
            // embedded resource; a file of equal length is kept as it is.
            if (!File.Exists(p) || new FileInfo(p).Length != bytes.Length) File.WriteAllBytes(p, bytes);
            return p;
        }
        catch (Exception e) { Log.Write("Ikona: " + e.Message); return null; }
    }

    /// <summary>Otevření odkazu ve výchozím prohlížeči systému.</summary>
    public static void OpenExternal(string url)
    {
        try
        {
            // On Windows the shell opens the URL. Elsewhere open or xdg-open receives it as one
            // ArgumentList entry, so no quoting is needed.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
                { UseShellExecute = false, ArgumentList = { url } });
        }
        catch (Exception e) { Log.Write("Odkaz nelze otevřít: " + e.Message); }
    }

    static void TryDelete(string p)
    {
        // Errors are logged, never thrown, so uninstalling continues past files it cannot delete.
        try { if (File.Exists(p)) File.Delete(p); }
        catch (Exception e) { Log.Write("Nelze smazat " + p + ": " + e.Message); }
    }

    static void TryRun(string exe, string args)
    {
        try
        {
            // Start errors are swallowed. It waits at most five seconds and then returns without
            // stopping the process.
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true });
            p?.WaitForExit(5000);
        }
        catch { }
    }

    // --- COM IShellLink (bez Microsoft.WindowsAPICodePack) ---

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        /// <summary>
        /// Members must stay in the native vtable order, because COM calls them by slot; reordering
        /// or removing one would call the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// A ComImport class with a Guid makes new create the matching COM object, and the cast below
    /// queries it for IShellLinkW.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>
    /// Sets the target, working directory, description and icon index 0 of the target, then saves
    /// through IPersistFile. The finally block releases the COM object even when Save throws.
    /// </summary>
    static void CreateShortcut(string lnk, string target, string workDir, string description)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetWorkingDirectory(workDir);
            link.SetDescription(description);
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }
}
