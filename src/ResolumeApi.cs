using System.Net.Http;
using System.Text.Json;

namespace TouchBridge;

/// <summary>
/// Reads clip connection state straight out of Resolume's own web server.
///
/// OSC is write-only, so a video clip cannot tell us anything. This is the
/// one place that reliably reports "a source is connected to this clip"
/// rather than "someone selected this clip".
///
/// For every video clip that carries the Touch Zone plugin we read the zone
/// id the user typed into the plugin and its connected flag.
/// </summary>
public sealed class ResolumeApi : IDisposable
{
    public const int DefaultPort = 8080;

    // The plugin's entry in Resolume's effect browser / video source dropdown.
    private const string PluginDescription = "Touch Zone";

    // Clip connection index 3 and 4 are the connected states.
    private const int ConnectedIndex = 3;
    private const int ConnectedAndPreviewingIndex = 4;

    private readonly Action<string> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private CancellationTokenSource? _cts;

    // volatile: the poll task writes these, the forms thread reads them.
    private volatile IReadOnlyDictionary<int, bool> _state = new Dictionary<int, bool>();
    private volatile bool _available;
    private string? _lastError;

    public string Host { get; private set; } = "127.0.0.1";
    public int Port { get; private set; } = DefaultPort;
    public bool IsAvailable => _available;

    public ResolumeApi(Action<string> log) => _log = log;

    public void Start(string host, int port, int pollMs)
    {
        // Stopping first cancels any earlier loop, so at most one poll task writes the shared
        // state at a time.
        Stop();
        Host = host;
        Port = port;
        _cts = new CancellationTokenSource();
        // Polling is floored at 100 ms, so a zero or negative setting still waits between
        // requests; e.g. 20 becomes 100.
        var interval = Math.Max(100, pollMs);

        _log($"reading clip state from Resolume API at http://{host}:{port} every {interval}ms");
        // The loop gets the token by value; Stop can dispose the source without the running task
        // reading a null field.
        var token = _cts.Token;
        _ = Task.Run(() => PollLoop(interval, token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // Drop back to the fallback rather than keeping stale data forever.
        _available = false;
        _state = new Dictionary<int, bool>();
    }

    /// <summary>True only if Resolume says this zone's clip is connected.</summary>
    public bool IsConnected(int zoneId) => _state.TryGetValue(zoneId, out var c) && c;

    public IReadOnlyDictionary<int, bool> Snapshot() => _state;

    private async Task PollLoop(int pollMs, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The URL is rebuilt on every pass from Host and Port, which Start sets before
                // starting the loop.
                var url = $"http://{Host}:{Port}/api/v1/composition";
                var json = await _http.GetStringAsync(url, token);
                var parsed = Parse(json);

                // Report must run before the assignment below, because it compares the new map
                // against the state that is still current.
                Report(parsed);
                // The whole dictionary is swapped in one reference write, so readers see either
                // the old map or the new one, never a half-filled one.
                _state = parsed;

                // The connected message is logged only on the transition into available, not on
                // every successful poll.
                if (!_available)
                {
                    _available = true;
                    _lastError = null;
                    _log($"Resolume API connected - tracking {parsed.Count} Touch Zone clip id(s)");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A cancellation that reaches this handler did not come from our token, so it is
                // the two-second client timeout.
                var message = ex is OperationCanceledException
                    ? $"timed out after {_http.Timeout.TotalSeconds:0.#}s"
                    : ex.GetType().Name + ": " + ex.Message;

                // A failure is logged once per distinct message, or again after a period of
                // success, so a dead webserver does not flood the log every interval.
                if (_available || _lastError != message)
                {
                    _lastError = message;
                    _log("Resolume API unavailable (" + message +
                         "). Enable it in Resolume Preferences > Webserver, or zones fall back to the plugin heartbeat.");
                }

                _available = false;
                // On any failure the zones drop to empty state, which makes IsConnected false for
                // every zone until a poll succeeds.
                _state = new Dictionary<int, bool>();
            }

            // Cancellation during the wait ends the loop at once instead of issuing one more
            // request.
            try { await Task.Delay(pollMs, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Report(IReadOnlyDictionary<int, bool> next)
    {
        var previous = _state;
        foreach (var (id, connected) in next)
        {
            if (!previous.TryGetValue(id, out var was) || was != connected)
            {
                // A zone seen for the first time is logged only if it is connected; a new,
                // disconnected zone stays quiet.
                if (previous.ContainsKey(id) || connected)
                    _log($"Resolume: zone {id} clip {(connected ? "connected" : "disconnected")}");
            }
        }
    }

    private static Dictionary<int, bool> Parse(string json)
    {
        var result = new Dictionary<int, bool>();

        using var doc = JsonDocument.Parse(json);
        // A response with no layers array yields no zones rather than an error.
        if (!doc.RootElement.TryGetProperty("layers", out var layers)) return result;

        foreach (var layer in layers.EnumerateArray())
        {
            if (!layer.TryGetProperty("clips", out var clips)) continue;

            foreach (var clip in clips.EnumerateArray())
            {
                if (!clip.TryGetProperty("video", out var video)) continue;
                if (video.ValueKind != JsonValueKind.Object) continue;

                var zoneId = FindZoneId(video);
                if (zoneId == null) continue;

                var connected = false;
                if (clip.TryGetProperty("connected", out var conn) &&
                    conn.TryGetProperty("index", out var idx))
                {
                    // GetInt32 throws if the index is not an integer; the poll loop catches that
                    // and treats the whole poll as failed.
                    var v = idx.GetInt32();
                    connected = v == ConnectedIndex || v == ConnectedAndPreviewingIndex;
                }

                // Two clips could in principle share a zone. Any one of them
                // being connected counts as connected.
                result[zoneId.Value] = result.TryGetValue(zoneId.Value, out var existing)
                    ? existing || connected : connected;
            }
        }

        return result;
    }

    /// <summary>
    /// Recovers the zone id from a video clip that carries the Touch Zone
    /// plugin, or null if this clip is not one of ours. Handles both shapes
    /// the REST API uses: a plugin source assigned to the clip, and the
    /// plugin applied as an effect.
    /// </summary>
    private static int? FindZoneId(JsonElement video)
    {
        // Plugin assigned as the clip's source.
        if (video.TryGetProperty("description", out var description) &&
            description.GetString() == PluginDescription &&
            video.TryGetProperty("sourceparams", out var srcParams) &&
            TryReadZoneId(srcParams, out var id))
            return id;

        // The source shape takes priority; effects are searched only when the clip's source is not
        // the plugin or has no readable zone id.
        if (video.TryGetProperty("effects", out var effects) &&
            effects.ValueKind == JsonValueKind.Array)
        {
            // The first Touch Zone effect with a readable id wins; later ones on the same clip are
            // ignored.
            foreach (var effect in effects.EnumerateArray())
            {
                // "name" is the canonical id, "display_name" the translated
                // label. Match either so a localized Resolume still works.
                if (!IsTouchZoneEffect(effect)) continue;

                if (effect.TryGetProperty("params", out var eParams) &&
                    TryReadZoneId(eParams, out var z))
                    return z;
            }
        }

        return null;
    }

    private static bool IsTouchZoneEffect(JsonElement effect)
    {
        foreach (var prop in new[] { "name", "display_name" })
            if (effect.TryGetProperty(prop, out var v) && v.GetString() == PluginDescription)
                return true;
        return false;
    }

    private static bool TryReadZoneId(JsonElement parameters, out int zoneId)
    {
        zoneId = 0;
        if (parameters.ValueKind != JsonValueKind.Object) return false;

        // The parameter is looked up by its exact key, including the space and capital letters.
        if (!parameters.TryGetProperty("Zone ID", out var zone)) return false;
        if (!zone.TryGetProperty("value", out var value)) return false;
        if (value.ValueKind != JsonValueKind.Number) return false;

        // The value is numeric and may be fractional, so it is rounded to the nearest integer;
        // e.g. 2.6 becomes zone 3.
        zoneId = (int)Math.Round(value.GetDouble());
        return true;
    }

    public void Dispose()
    {
        // Stop runs before the client is disposed, so the loop is cancelled before its HttpClient
        // goes away.
        Stop();
        _http.Dispose();
    }
}
