/*
 * Shows a locally served web application in a native Photino window and adds the native pieces it
 * needs: install and uninstall switches, save dialogs, message boxes and password encryption. Main
 * handles the command-line switches and otherwise calls Run, which starts the gateway, builds the
 * window from saved settings and blocks until the window closes. Gateway callbacks for title
 * changes, file saves and close requests are marshalled onto the window thread through Invoke.
 * SecretBox stores a password as a prefixed string: "dp:" for DPAPI on Windows, and "v1:" for
 * AES-GCM with a per-user key file elsewhere.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Photino.NET;

namespace VelvaRex;

/// <summary>
/// Native desktop wrapper around the Brirevan INDUSTRY web application.
/// A local gateway (LocalGateway) serves the application, which is shown in a native window
/// through Photino.NET.
/// </summary>
public static class Program
{
    public const string Title = "Brirevan INDUSTRY";
    private const int PreferredPort = 48121;
    private static PhotinoWindow? _window;

    public static string Version
    {
        get
        {
            // Any build metadata after '+' is dropped, so "1.2.0+abc" becomes "1.2.0". A missing
            // attribute falls back to the literal, and a string that starts with '+' (i == 0) is
            // returned unchanged.
            var v = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "1.1.2";
            var i = v.IndexOf('+');
            return i > 0 ? v[..i] : v;
        }
    }

    /// <summary>
    /// Any system other than Windows or macOS is reported as "linux".
    /// </summary>
    public static string PlatformName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // The switches are matched case-insensitively anywhere in args, and --uninstall is
            // checked first, so it wins when both are given.
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
                return DesktopIntegration.UninstallFromCommandLine();
            if (args.Contains("--install", StringComparer.OrdinalIgnoreCase))
            {
                // Install errors go to stderr and give exit code 1; the installed copy is not
                // launched.
                var err = DesktopIntegration.Install(out _, launchInstalled: false);
                if (err != null) Console.Error.WriteLine(err);
                return err == null ? 0 : 1;
            }
            return Run(args);
        }
        catch (Exception ex)
        {
            // Any exception from Run or the install paths ends here. On non-Windows systems
            // NativeMessage writes to stderr, and the message points to desktop.log in the config
            // directory.
            Log.Write("Neošetřená chyba: " + ex);
            NativeMessage.Error(Title, "Aplikaci nelze spustit:\n" + ex.Message + "\n\nPodrobnosti: "
                + Path.Combine(AppConfig.Dir, "desktop.log"));
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        Log.Write($"Start {Title} {Version} ({RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture})");
        // These settings only give the starting size. The closing handler reads them again from
        // disk.
        var settings = AppConfig.Load();

        using var gateway = new LocalGateway();
        // BaseUrl is read only after Start, so the start URL uses whatever address the gateway
        // ended up with.
        gateway.Start(PreferredPort);
        var startUrl = gateway.BaseUrl + "/_app/";

        // WebView temporary files live under the config directory, and the folder is created
        // before the window uses it.
        var webLocation = Path.Combine(AppConfig.Dir, "webview");
        Directory.CreateDirectory(webLocation);

        // Saved sizes are raised to at least 800x560, so a saved 600x400 opens at 800x560. Dev
        // tools are on only with --devtools, certificate errors are not ignored and browser
        // permissions are not granted.
        _window = new PhotinoWindow(null)
            .SetTitle(WindowTitle(gateway.Current))
            .SetUseOsDefaultSize(false)
            .SetSize(Math.Max(800, settings.Width), Math.Max(560, settings.Height))
            .SetMinSize(720, 480)
            .Center()
            .SetResizable(true)
            .SetTemporaryFilesPath(webLocation)
            .SetDevToolsEnabled(args.Contains("--devtools", StringComparer.OrdinalIgnoreCase))
            .SetContextMenuEnabled(true)
            .SetIgnoreCertificateErrorsEnabled(false)
            .SetGrantBrowserPermissions(false);

        // Application icon (used in the title bar and on the Windows taskbar).
        var iconFile = DesktopIntegration.EnsureIconFile();
        // EnsureIconFile can return null, in which case the window keeps its default icon.
        if (iconFile != null) _window.SetIconFile(iconFile);

        if (settings.Maximized) _window.SetMaximized(true);

        // These callbacks come from the gateway and post their work to the window thread. Any
        // exception is discarded, so a callback never throws back into the gateway.
        gateway.CurrentChanged = s => { try { _window?.Invoke(() => _window.SetTitle(WindowTitle(s))); } catch { } };
        gateway.SaveFile = SaveFileAsync;
        gateway.CloseRequested = () => { try { _window?.Invoke(() => _window.Close()); } catch { } };

        // Settings are reloaded from disk so that only the window fields change. The size is
        // stored only when the window is not maximized and is at least 400x300, so a maximized
        // close keeps the previous restored size.
        _window.RegisterWindowClosingHandler((_, _) =>
        {
            try
            {
                var s = AppConfig.Load();
                s.Maximized = _window!.Maximized;
                if (!_window.Maximized && _window.Width >= 400 && _window.Height >= 300)
                {
                    s.Width = _window.Width;
                    s.Height = _window.Height;
                }
                AppConfig.Save(s);
            }
            catch (Exception ex) { Log.Write("Uložení velikosti okna: " + ex.Message); }
            return false; // allow close
        });

        // WaitForClose blocks until the window is gone. The gateway is then disposed by its using
        // declaration.
        _window.Load(new Uri(startUrl));
        _window.WaitForClose();
        Log.Write("Konec");
        return 0;
    }

    /// <summary>
    /// With no current server, the title is the plain title. Otherwise the server's Name is
    /// appended, or its Url when the name is blank.
    /// </summary>
    private static string WindowTitle(ServerEntry? s) =>
        s is null ? Title : Title + " – " + (string.IsNullOrWhiteSpace(s.Name) ? s.Url : s.Name);

    // ----- ukládání souborů systémovým dialogem ----------

    private static Task<string?> SaveFileAsync(string name, byte[] data)
    {
        // With RunContinuationsAsynchronously, the caller's awaiting code does not run inline on
        // the window thread inside Invoke. The task yields null on cancel and faults if the dialog
        // or the write throws.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _window!.Invoke(() =>
        {
            try
            {
                var path = AskSavePath(name);
                if (path != null) { File.WriteAllBytes(path, data); Log.Write("Uloženo " + path + " (" + data.Length + " B)"); }
                tcs.TrySetResult(path);
            }
            catch (Exception ex) { Log.Write("Uložení souboru: " + ex); tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    private static string? AskSavePath(string name)
    {
        // The extension is reduced to lower case without its dot, so "Report.PDF" gives "pdf", and
        // a name without an extension gives "".
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var initial = DownloadsDir();
        if (OperatingSystem.IsWindows())
            return WinSaveDialog.Show(_window!.WindowHandle, name, ext, initial);
        // A filter is passed only on Linux and only when there is an extension, for example
        // ("PDF", ["*.pdf"]).
        var filters = OperatingSystem.IsLinux() && ext.Length > 0 ? new[] { (ext.ToUpperInvariant(), new[] { "*." + ext }) } : null;
        var path = _window!.ShowSaveFile(Title, Path.Combine(initial, name), filters);
        if (string.IsNullOrEmpty(path)) return null;
        // A returned directory gets the suggested name appended, and a path without an extension
        // gets the original one, so "/home/u/report" with "pdf" becomes "/home/u/report.pdf".
        if (Directory.Exists(path)) path = Path.Combine(path, name);
        if (ext.Length > 0 && Path.GetExtension(path).Length == 0) path += "." + ext;
        return path;
    }

    /// <summary>
    /// Starts from the home folder's "Downloads" subfolder. On Windows the known-folder lookup
    /// replaces it when the call returns 0, and the string it allocates is freed right away. The
    /// home folder is used if the chosen directory does not exist.
    /// </summary>
    private static string DownloadsDir()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dl = Path.Combine(home, "Downloads");
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var g = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
                if (SHGetKnownFolderPath(ref g, 0, IntPtr.Zero, out var p) == 0)
                {
                    dl = Marshal.PtrToStringUni(p)!;
                    Marshal.FreeCoTaskMem(p);
                }
            }
            catch { }
        }
        return Directory.Exists(dl) ? dl : home;
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags, nint token, out nint path);
}

/// <summary>Systémový dialog Uložit jako (Windows) – místní cesta do Stažených / na vybrané místo.</summary>
internal static class WinSaveDialog
{
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetSaveFileNameW(ref OPENFILENAME ofn);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENFILENAME
    {
        /// <summary>
        /// The field order and types must match the native OPENFILENAMEW layout, since the struct
        /// is marshalled sequentially and its size is passed in lStructSize.
        /// </summary>
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public string? lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public nint lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    /// <summary>
    /// The flags ask before overwriting, hide the read-only box, keep the process current directory
    /// unchanged, require an existing folder and use the Explorer-style dialog.
    /// </summary>
    private const int OFN_OVERWRITEPROMPT = 0x2, OFN_HIDEREADONLY = 0x4, OFN_NOCHANGEDIR = 0x8, OFN_PATHMUSTEXIST = 0x800, OFN_EXPLORER = 0x80000;

    public static string? Show(nint owner, string name, string ext, string initialDir)
    {
        // 8192 bytes hold 4096 UTF-16 characters, matching nMaxFile. The name is cut to 4095
        // characters so the zero-filled array always ends in a terminator.
        var buffer = Marshal.AllocCoTaskMem(8192);
        try
        {
            var init = new char[4096];
            name.CopyTo(0, init, 0, Math.Min(name.Length, 4095));
            Marshal.Copy(init, 0, buffer, 4096);

            // The filter is made of NUL-separated description and pattern pairs ending in a double
            // NUL, for example "PDF (*.pdf)\0*.pdf\0*.*\0*.*\0\0". nFilterIndex 1 selects the
            // first pair.
            var filter = (ext.Length > 0 ? ext.ToUpperInvariant() + " (*." + ext + ")\0*." + ext + "\0" : "") + "*.*\0*.*\0\0";
            var ofn = new OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<OPENFILENAME>(),
                hwndOwner = owner,
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = 4096,
                lpstrInitialDir = initialDir,
                lpstrDefExt = ext.Length > 0 ? ext : null,
                Flags = OFN_OVERWRITEPROMPT | OFN_HIDEREADONLY | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER,
            };
            // False covers both cancel and dialog failure, and both give null. The buffer is freed
            // in every case by the finally block.
            if (!GetSaveFileNameW(ref ofn)) return null; // zrušeno
            return Marshal.PtrToStringUni(buffer);
        }
        finally { Marshal.FreeCoTaskMem(buffer); }
    }
}

/// <summary>Nativní chybové/informační okno, když ještě neběží UI.</summary>
internal static class NativeMessage
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private const uint MB_OK = 0x0, MB_YESNO = 0x4, MB_ICONERROR = 0x10, MB_ICONQUESTION = 0x20, MB_ICONINFO = 0x40;

    public static void Error(string title, string text)
    {
        // The box has no owner window because it is used when no UI may exist yet.
        if (OperatingSystem.IsWindows()) MessageBoxW(nint.Zero, text, title, MB_ICONERROR);
        else Console.Error.WriteLine(title + ": " + text);
    }

    public static void Info(string title, string text)
    {
        if (OperatingSystem.IsWindows()) MessageBoxW(nint.Zero, text, title, MB_ICONINFO);
        else Console.WriteLine(text);
    }

    /// <summary>
    /// On non-Windows systems this returns true without asking. On Windows it is true only when the
    /// user picks Yes.
    /// </summary>
    public static bool Ask(string title, string text) =>
        !OperatingSystem.IsWindows() || MessageBoxW(nint.Zero, text, title, MB_YESNO | MB_ICONQUESTION) == 6 /*IDYES*/;
}

/// <summary>
/// Šifrování uloženého hesla. Windows: DPAPI (vázáno na uživatelský účet).
/// Linux/macOS: AES-GCM se 256bitovým klíčem uloženým v profilu uživatele (práva 0600). Soubor tak nikdy
/// neobsahuje heslo v čitelné podobě.
/// </summary>
internal static class SecretBox
{
    /// <summary>
    /// Serves as DPAPI optional entropy and as AES-GCM associated data. Changing it makes every
    /// stored value unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Brirevan.INDUSTRY.Desktop.Login.v1");

    public static string Protect(string plain)
    {
        // Null is treated as "". The plaintext bytes are zeroed in finally on every path.
        var data = Encoding.UTF8.GetBytes(plain ?? "");
        try
        {
            if (OperatingSystem.IsWindows())
                return "dp:" + Convert.ToBase64String(Dpapi(data, protect: true));

            // Each call uses a fresh 12-byte nonce. The blob is nonce, then 16-byte tag, then
            // ciphertext, so an 8-byte password gives 36 bytes before Base64.
            var key = Key(create: true)!;
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[data.Length];
            using (var aes = new AesGcm(key, 16))
                aes.Encrypt(nonce, data, cipher, tag, Entropy);
            var blob = new byte[12 + 16 + cipher.Length];
            nonce.CopyTo(blob, 0); tag.CopyTo(blob, 12); cipher.CopyTo(blob, 28);
            return "v1:" + Convert.ToBase64String(blob);
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    public static string? Unprotect(string enc)
    {
        try
        {
            // Returns null for an empty input, an unknown prefix, "dp:" on non-Windows, a missing
            // or wrongly sized key, or a blob that is too short. It also returns null for any
            // failure, such as a tag mismatch, which is logged.
            if (string.IsNullOrEmpty(enc)) return null;
            if (enc.StartsWith("dp:", StringComparison.Ordinal))
                return OperatingSystem.IsWindows() ? Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(enc[3..]), protect: false)) : null;
            if (enc.StartsWith("v1:", StringComparison.Ordinal))
            {
                var key = Key(create: false);
                if (key == null) return null;
                var blob = Convert.FromBase64String(enc[3..]);
                // 28 bytes is the nonce plus tag. Anything shorter cannot be a valid blob.
                if (blob.Length < 28) return null;
                var nonce = blob.AsSpan(0, 12);
                var tag = blob.AsSpan(12, 16);
                var cipher = blob.AsSpan(28);
                var plain = new byte[cipher.Length];
                using (var aes = new AesGcm(key, 16))
                    aes.Decrypt(nonce, cipher, tag, plain, Entropy);
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch (Exception ex) { Log.Write("Uložené heslo nejde rozšifrovat: " + ex.Message); }
        return null;
    }

    private static byte[]? Key(bool create)
    {
        // An existing file must be exactly 32 bytes, or null is returned. Such a file is not
        // replaced, even when create is true.
        var path = Path.Combine(AppConfig.Dir, "secret.key");
        if (File.Exists(path))
        {
            var k = File.ReadAllBytes(path);
            return k.Length == 32 ? k : null;
        }
        if (!create) return null;
        var fresh = RandomNumberGenerator.GetBytes(32);
        // On Unix the config directory is limited to its owner. The key is created with CreateNew
        // and mode 0600, so it throws instead of overwriting if the file appeared in the meantime.
        if (!OperatingSystem.IsWindows())
        {
            try { File.SetUnixFileMode(AppConfig.Dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }
            using var fs = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            fs.Write(fresh);
        }
        else File.WriteAllBytes(path, fresh);
        return fresh;
    }

    private static byte[] Dpapi(byte[] input, bool protect)
    {
        // Pinning keeps both arrays at fixed addresses while native code reads them through the
        // blobs. Both handles are freed in finally.
        var inH = GCHandle.Alloc(input, GCHandleType.Pinned);
        var entH = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var dIn = new Blob { cbData = input.Length, pbData = inH.AddrOfPinnedObject() };
            var ent = new Blob { cbData = Entropy.Length, pbData = entH.AddrOfPinnedObject() };
            var dOut = new Blob();
            const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
            var ok = protect
                ? CryptProtectData(ref dIn, "INDUSTRY", ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dOut)
                : CryptUnprotectData(ref dIn, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dOut);
            // On failure the last Win32 error is thrown. On success the system-allocated output is
            // copied into a managed array and then released with LocalFree.
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var output = new byte[dOut.cbData];
                Marshal.Copy(dOut.pbData, output, 0, dOut.cbData);
                return output;
            }
            finally { LocalFree(dOut.pbData); }
        }
        finally { inH.Free(); entH.Free(); }
    }

    /// <summary>
    /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int cbData; public nint pbData; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob pDataIn, string szDataDescr, ref Blob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref Blob pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob pDataIn, nint ppszDataDescr, ref Blob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref Blob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);
}
