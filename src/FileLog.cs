namespace TouchBridge;

// A small text log next to the settings file, so someone testing the exe can watch
// the plugin heartbeats, presses and OSC sends without running from a console.
// Overwritten on each launch (previous session renamed to .1), so it never grows
// without bound and always contains the session in question. Safe to lose: any
// IO failure silently drops the line.
internal static class FileLog
{
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>
    /// Computed once, in the same folder as the settings file.
    /// </summary>
    public static string Path => _path ??= System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(Config.Path)!, "touchbridge.log");

    public static void Start()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            if (System.IO.File.Exists(Path))
            {
                string previous = Path + ".1";
                System.IO.File.Delete(previous);
                System.IO.File.Move(Path, previous);
            }
            Write($"=== TouchBridge started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
        }
        catch { }
    }

    public static void Write(string line)
    {
        // The lock serialises appends from any thread, so lines from concurrent callers are never
        // interleaved.
        lock (Gate)
        {
            try { System.IO.File.AppendAllText(Path, line + Environment.NewLine); }
            catch { }
        }
    }
}
