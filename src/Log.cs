/*
 * Appends timestamped lines to desktop.log in the settings folder under a lock, swallowing all
 * errors.
 */
namespace VelvaRex;

/// <summary>Malý log do user data – při problému je jediný diagnostický zdroj.</summary>
public static class Log
{
    static readonly object Sync = new();

    public static void Write(string msg)
    {
        try
        {
            lock (Sync)
            {
                var file = Path.Combine(AppConfig.Dir, "desktop.log");
                var fi = new FileInfo(file);
                // Past 1,048,576 bytes the log is moved to desktop.log.1, replacing any older one.
                if (fi.Exists && fi.Length > 1_048_576) File.Move(file, file + ".1", true);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
        }
        catch { }
    }
}
