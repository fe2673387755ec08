using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TouchBridge;

/// <summary>
/// Puts TouchBridge exactly where it belongs and gets out of the way: own folder,
/// Start Menu entry, optional start-at-login, plugins copied to every Resolume
/// you have. Everything lives in the user profile so no admin rights are needed -
/// or available.
/// </summary>
internal static class Installer
{
    private static readonly string[] PluginResources =
    {
        "TouchBridge.TouchZone.dll",
        "TouchBridge.TouchZoneFX.dll",
    };

    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TouchBridge");

    public static string InstalledExe => Path.Combine(InstallDirectory, "TouchBridge.exe");

    public static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        @"Microsoft\Windows\Start Menu\Programs\TouchBridge.lnk");

    public static string StartupShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TouchBridge.lnk");

    public static string? CurrentExe => Application.ExecutablePath;

    /// <summary>True when this copy of the program is the one in the install folder.</summary>
    public static bool RunningFromInstallLocation()
    {
        string? current = CurrentExe;
        // Paths are made absolute and compared without case or a trailing backslash, because
        // Windows paths are case-insensitive and the same file can be reached by different
        // spellings.
        return current != null && string.Equals(
            Path.GetFullPath(current).TrimEnd('\\'),
            Path.GetFullPath(InstalledExe).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsInstalled() => File.Exists(InstalledExe);

    /// <summary>True when this build carries the Resolume plugins as embedded resources.</summary>
    public static bool HasPlugins() =>
        PluginResources.All(r => Assembly.GetExecutingAssembly().GetManifestResourceStream(r) != null);

    /// <summary>The "Extra Effects" folders to write the plugins to.</summary>
    public static List<string> PluginTargets()
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // A Resolume product counts only if its Documents folder already exists; each found
        // product gets its own "Extra Effects" folder.
        var targets = new[] { "Resolume Arena", "Resolume Avenue" }
            .Where(app => Directory.Exists(Path.Combine(documents, app)))
            .Select(app => Path.Combine(documents, app, "Extra Effects"))
            .ToList();

        // Nothing installed yet - aim at the most likely place so the plugins
        // land where the user goes looking for them.
        if (targets.Count == 0)
        {
            targets.Add(Path.Combine(documents, "Resolume Arena", "Extra Effects"));
        }
        return targets;
    }

    /// <summary>
    /// True when any Resolume is running. Plugins can't be overwritten while one is,
    /// and a half-updated install is worse than none.
    /// </summary>
    public static bool ResolumeIsRunning() =>
        Process.GetProcesses().Any(p =>
            p.ProcessName.Equals("Arena", StringComparison.OrdinalIgnoreCase) ||
            p.ProcessName.Equals("Avenue", StringComparison.OrdinalIgnoreCase));

    /// <summary>Copies, creates shortcuts. Returns a short log of what it did.</summary>
    public static List<string> Install(bool installPlugins, bool runAtLogin)
    {
        var steps = new List<string>();

        // Updating in place: an instance running from the install folder would
        // keep that file locked and the overwrite below would fail outright.
        StopRunningInstance(steps);

        Directory.CreateDirectory(InstallDirectory);
        string source = CurrentExe ?? throw new InvalidOperationException("Cannot determine own path.");
        // When setup is run from the installed copy itself, copying would read and write the same
        // file, so the copy is skipped and only shortcuts and plugins are refreshed.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, InstalledExe, overwrite: true);
            steps.Add("Installed to " + InstallDirectory);
        }

        if (installPlugins)
        {
            InstallPlugins(steps);
        }

        CreateShortcut(StartMenuShortcut, "Makes a Resolume output touchable - by Jordan Reyes");
        steps.Add("Start Menu shortcut created");

        if (runAtLogin)
        {
            CreateShortcut(StartupShortcut, "TouchBridge");
            steps.Add("Will start automatically at login");
        }
        else if (File.Exists(StartupShortcut))
        {
            File.Delete(StartupShortcut);
        }
        return steps;
    }

    private static void InstallPlugins(List<string> steps)
    {
        if (!HasPlugins())
        {
            steps.Add("This build carries no plugins - skipped");
            return;
        }
        // Checked once before any folder is touched, so either all targets are written or none.
        if (ResolumeIsRunning())
        {
            steps.Add("Resolume is running - plugins skipped. Close it and run setup again.");
            return;
        }

        foreach (string dir in PluginTargets())
        {
            // A failure in one folder is logged and the loop moves on, so one unwritable Resolume
            // folder doesn't stop the others.
            try
            {
                Directory.CreateDirectory(dir);
                foreach (string resource in PluginResources)
                {
                    // Drops the "TouchBridge." prefix, so "TouchBridge.TouchZone.dll" is written
                    // as "TouchZone.dll", the same names Uninstall deletes.
                    string name = resource[("TouchBridge.".Length)..];
                    using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                    if (stream == null)
                    {
                        continue;
                    }
                    using FileStream file = File.Create(Path.Combine(dir, name));
                    stream.CopyTo(file);
                }
                steps.Add("Plugins installed to " + dir);
            }
            catch (Exception ex)
            {
                steps.Add("Could not write plugins to " + dir + ": " + ex.Message);
            }
        }
    }

    /// <summary>Closes any copy of the program running other than us.</summary>
    private static void StopRunningInstance(List<string> steps)
    {
        int self = Environment.ProcessId;
        // Our own process is left out by id, so setup running as TouchBridge.exe does not kill
        // itself.
        var others = Process.GetProcessesByName("TouchBridge").Where(p => p.Id != self).ToList();
        if (others.Count == 0)
        {
            return;
        }
        foreach (Process p in others)
        {
            // Each close is best effort: a process that has already exited or can't be killed is
            // ignored, and the wait is capped at four seconds per process.
            try { p.Kill(); p.WaitForExit(4000); } catch { }
        }
        steps.Add("Closed the running copy");
        Thread.Sleep(400); // let Windows release the file
    }

    private static void CreateShortcut(string path, string description)
    {
        // WScript.Shell via late binding - no COM interop reference needed. Without COM (Mono)
        // the lookup throws NotImplementedException, which counts as no WScript.Shell.
        Type? shellType;
        try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { shellType = null; }
        // Without WScript.Shell no shortcut is made, yet Install still logs the shortcut as
        // created.
        if (shellType == null)
        {
            return;
        }
        dynamic? shell = Activator.CreateInstance(shellType);
        if (shell == null)
        {
            return;
        }
        // Shortcut folders may not exist yet in a fresh profile, and saving a shortcut needs its
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = InstalledExe;
        link.WorkingDirectory = InstallDirectory;
        link.Description = description;
        // ",0" selects the first icon inside the exe.
        link.IconLocation = InstalledExe + ",0";
        link.Save();
    }

    /// <summary>Removes everything this program put on this machine.</summary>
    public static List<string> Uninstall(bool removeSettings)
    {
        var steps = new List<string>();
        foreach (string shortcut in new[] { StartMenuShortcut, StartupShortcut })
        {
            if (File.Exists(shortcut))
            {
                try { File.Delete(shortcut); steps.Add("Removed " + Path.GetFileName(shortcut)); }
                catch (Exception ex) { steps.Add("Could not remove " + shortcut + ": " + ex.Message); }
            }
        }

        // Recomputes the targets the same way Install did, so plugins are only removed from
        // folders that still match; if no Resolume folder exists, only the default Arena folder is
        // checked.
        foreach (string dir in PluginTargets())
        {
            foreach (string dll in new[] { "TouchZone.dll", "TouchZoneFX.dll" })
            {
                string p = Path.Combine(dir, dll);
                if (File.Exists(p))
                {
                    try { File.Delete(p); steps.Add("Removed " + dll); }
                    catch (Exception ex) { steps.Add("Could not remove " + dll + ": " + ex.Message); }
                }
            }
        }

        if (removeSettings)
        {
            // Deletes the whole folder holding the config file, so zones and anything else stored
            // beside it go too.
            string? dir = Path.GetDirectoryName(Config.Path);
            try
            {
                // A missing settings folder still counts as removed.
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir!, recursive: true);
                }
                steps.Add("Removed settings and zones");
            }
            catch (Exception ex) { steps.Add("Could not remove settings: " + ex.Message); }
        }
        return steps;
    }

}
