/*
 * Owns the process-wide services: the config loaded once, the OSC sender, the heartbeat server,
 * the Resolume API poller, the license manager, and a 500 ms UI timer. Press and Release gate each
 * touch on a zone. A press must pass the license limit and the live-clip check, echoes the pressed
 * state over the heartbeat, must pass the debounce, and then sends OSC through Fire. Log
 * timestamps each line, writes it to FileLog and raises Logged. Only one overlay form exists at a
 * time, and closing it normally moves edit mode back to run mode. The Reload methods push changed
 * Config values into the running services.
 */
namespace TouchBridge;

// The center of the program: configuration, the OSC output, the plugin heartbeats,
// the overlay. One instance lives for the whole process; the UI only calls into it.
public sealed class AppState : IDisposable
{
    /// <summary>
    /// The initializer runs before the constructor body, so License and every service below see the
    /// loaded config.
    /// </summary>
    public Config Config { get; } = Config.Load();
    public OscSender Osc { get; }
    public HeartbeatServer Heartbeat { get; }
    public ResolumeApi Resolume { get; }
    public LicenseManager License { get; }

    // Fires with one human line per event (activity feed).
    public event Action<string>? Logged;

    private OverlayForm? _overlay;
    private bool _overlayIsRun;
    private bool _suppressReopen;
    private readonly System.Windows.Forms.Timer _sweep;

    /// <summary>
    /// True only while a live, undisposed overlay exists and it was opened in run mode.
    /// </summary>
    public bool IsRunning => _overlay is { IsDisposed: false } && _overlayIsRun;

    public AppState()
    {
        License = new LicenseManager(Config, Log);
        Config.Save();
        Osc = new OscSender(Config.Host, Config.Port);
        Heartbeat = new HeartbeatServer(Log) { MinRenderWidth = Config.MinRenderWidth, Verbose = Config.VerboseRenders };
        Heartbeat.Start(Config.HeartbeatPort);
        Resolume = new ResolumeApi(Log);
        if (Config.UseResolumeApi)
            Resolume.Start(Config.ApiHost, Config.ApiPort, Config.ApiPollMs);

        // Periodic upkeep: sweep the plugin sources, re-assert the watermark flag.
        _sweep = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
        _sweep.Tick += (_, _) =>
        {
            Heartbeat.Sweep();
            Heartbeat.BroadcastFlags(License.ShowWatermark);
        };
    }

    public void Log(string message)
    {
        // Produces lines like "14:03:07.125  running on display 0…", with two spaces after the
        // time.
        string line = $"{DateTime.Now:HH:mm:ss.fff}  {message}";
        FileLog.Write(line);
        Logged?.Invoke(line);
    }

    // ---- triggering ----

    public bool CanFire(Zone zone) => IsWithinLicense(zone) &&
        (!zone.RequireLivePlugin || IsClipConnected(zone.Id));

    // The license only covers its first zones; the rest stay dormant rather than
    // being deleted.
    public bool IsWithinLicense(Zone zone)
    {
        int max = License.MaxZones;
        // int.MaxValue marks an unlimited license, which skips the list lookup.
        if (max == int.MaxValue) return true;
        int index = Config.Zones.IndexOf(zone);
        // List position decides coverage: with MaxZones 2, indices 0 and 1 can fire and index 2
        // stays dormant. A zone not in the list (-1) never fires.
        return index >= 0 && index < max;
    }

    // Clip state comes from the Resolume Web API when it is available, otherwise
    // from the plugins' heartbeat.
    public bool IsClipConnected(int zoneId)
        => Resolume.IsAvailable ? Resolume.IsConnected(zoneId) : Heartbeat.IsLive(zoneId);

    public string ArmingSource => Resolume.IsAvailable ? "Resolume API" : "plugin heartbeat";

    // User pressed a zone: show it pressed, then fire.
    public bool Press(Zone zone)
    {
        // Checked separately before CanFire so the log says which reason blocked the press.
        if (!IsWithinLicense(zone))
        {
            Log($"zone {zone.Id} \"{zone.Name}\" ignored - {License.StatusLine}");
            return false;
        }
        if (!CanFire(zone))
        {
            Log($"zone {zone.Id} \"{zone.Name}\" ignored - no connected clip");
            return false;
        }
        // Sent before the debounce check, so a debounced press still shows as pressed but sends no
        // OSC.
        Heartbeat.SendState(zone.Id, true, License.ShowWatermark);
        // With DebounceMs 300 and the last fire 120 ms ago, 120 < 300, so the press is rejected.
        // LastFired is not updated then, so the window counts from the last real fire. A value of
        // 0 disables debounce.
        if (zone.DebounceMs > 0 && (DateTime.UtcNow - zone.LastFired).TotalMilliseconds < zone.DebounceMs)
        {
            Log($"zone {zone.Id} \"{zone.Name}\" debounced");
            return false;
        }
        zone.LastFired = DateTime.UtcNow;
        Fire(zone.Address, zone.ArgType, zone.ArgValue, $"zone {zone.Id} \"{zone.Name}\"");
        return true;
    }

    public void Release(Zone zone)
    {
        // The unpressed state is always sent, even if the matching press was rejected, so the
        // plugin never stays stuck pressed.
        Heartbeat.SendState(zone.Id, false, License.ShowWatermark);
        if (!zone.SendOnRelease || string.IsNullOrWhiteSpace(zone.ReleaseAddress)) return;
        Fire(zone.ReleaseAddress, zone.ReleaseArgType, zone.ReleaseArgValue,
            $"zone {zone.Id} \"{zone.Name}\" release");
    }

    public void Fire(string address, OscArgType type, float value, string source)
    {
        // A null return means success; otherwise it holds the error text.
        string? error = Osc.Send(address, type, value);
        if (error == null)
        {
            // Up to three decimals, so 0.5 shows as " 0.5" and 1 as " 1"; None sends no argument
            // and shows none.
            string arg = type == OscArgType.None ? "" : $" {value:0.###}";
            Log($"{source} -> {address}{arg}");
        }
        else
        {
            Log($"{source} -> {address} FAILED: {error}");
        }
    }

    // Called after host/port/heartbeat-port/API settings change.
    public void ReloadOscTarget() => Osc.Retarget(Config.Host, Config.Port);

    public void ReloadHeartbeat()
    {
        Heartbeat.MinRenderWidth = Config.MinRenderWidth;
        Heartbeat.Verbose = Config.VerboseRenders;
        // Restarts the listener only when the port actually changed.
        if (Heartbeat.Port != Config.HeartbeatPort) Heartbeat.Start(Config.HeartbeatPort);
    }

    public void ReloadResolumeApi()
    {
        if (Config.UseResolumeApi) Resolume.Start(Config.ApiHost, Config.ApiPort, Config.ApiPollMs);
        else Resolume.Stop();
    }

    // ---- overlay lifecycle ----

    public void ShowOverlay(bool runMode)
    {
        // Closes any previous overlay first, with reopen suppressed, so its FormClosed handler
        // cannot spawn a second overlay.
        CloseOverlay();
        _overlayIsRun = runMode;
        _overlay = new OverlayForm(this, runMode);
        _overlay.FormClosed += (_, _) =>
        {
            _overlay = null;
            // Set only during CloseOverlay, so a deliberate replace or shutdown neither reopens
            // nor logs "stopped".
            if (_suppressReopen) return;
            // Leaving edit mode goes straight back to run mode; closing the run-mode
            // overlay stops it.
            if (!runMode) ShowOverlay(true);
            else Log("stopped");
        };
        _overlay.Show();
        Log(runMode
            ? $"running on display {Config.ScreenIndex}, {Config.Zones.Count} zone(s), target {Config.Host}:{Config.Port}"
            : "editing zones");
    }

    public void CloseOverlay()
    {
        // Handles an overlay that is already gone or disposed by just clearing the reference.
        if (_overlay is not { IsDisposed: false })
        {
            _overlay = null;
            return;
        }
        OverlayForm existing = _overlay;
        // Must be set before Close, because FormClosed fires synchronously inside it; the finally
        // block clears it even if Close throws.
        _suppressReopen = true;
        try
        {
            existing.Close();
            existing.Dispose();
        }
        finally
        {
            _suppressReopen = false;
            _overlay = null;
        }
    }

    public void Dispose()
    {
        // The timer goes first so no tick can reach Heartbeat after it is disposed.
        _sweep.Dispose();
        CloseOverlay();
        Resolume.Dispose();
        Heartbeat.Dispose();
        Osc.Dispose();
    }
}
