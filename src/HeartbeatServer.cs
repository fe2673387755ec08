using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TouchBridge;

// Listens for the Touch Zone plugins' heartbeats ("hb <zoneId> <width> <height>", one instance
// per sender endpoint) and answers them with the pressed state and the watermark flag.
public sealed class HeartbeatServer : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    private sealed class Instance
    {
        public int ZoneId;
        public int Width;
        public int Height;
        public DateTime LastSeen;
    }

    private readonly Action<string> _log;
    // Guards _instances and _live: the receive thread writes them, the UI thread reads them.
    private readonly object _gate = new();
    private readonly Dictionary<IPEndPoint, Instance> _instances = new();
    private readonly HashSet<int> _live = new();
    private volatile UdpClient? _udp;

    public int MinRenderWidth { get; set; }
    public bool Verbose { get; set; }
    public int Port { get; private set; }

    public HeartbeatServer(Action<string> log) => _log = log;

    public void Start(int port)
    {
        Stop();
        try
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            _udp = udp;
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            new Thread(() => Receive(udp)) { IsBackground = true, Name = "heartbeat" }.Start();
            _log($"listening for plugin heartbeats on UDP {Port}");
        }
        catch (Exception ex)
        {
            Port = port;
            _log($"could not listen for plugin heartbeats on UDP {port}: {ex.Message}");
        }
    }

    private void Stop()
    {
        var udp = _udp;
        _udp = null;
        udp?.Dispose();
        lock (_gate)
        {
            _instances.Clear();
            _live.Clear();
        }
    }

    private void Receive(UdpClient udp)
    {
        while (true)
        {
            IPEndPoint? from = null;
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (ObjectDisposedException) { return; }
            // A socket error on the live socket (such as an unreachable plugin) is skipped; one on
            // a socket that Start or Dispose replaced ends the loop.
            catch (SocketException) { if (_udp != udp) return; continue; }

            var parts = Encoding.ASCII.GetString(data).Trim().Split(' ');
            if (parts.Length != 4 || parts[0] != "hb" ||
                !int.TryParse(parts[1], out var zoneId) ||
                !int.TryParse(parts[2], out var width) ||
                !int.TryParse(parts[3], out var height))
                continue;

            lock (_gate)
            {
                if (!_instances.TryGetValue(from, out var instance))
                {
                    instance = new Instance { ZoneId = zoneId };
                    _instances[from] = instance;
                    if (Verbose) _log($"zone {zoneId}: render instance {from} at {width}x{height}");
                }
                else if (Verbose && (instance.Width != width || instance.Height != height))
                {
                    _log($"zone {zoneId}: render instance {from} now {width}x{height}");
                }
                instance.ZoneId = zoneId;
                instance.Width = width;
                instance.Height = height;
                instance.LastSeen = DateTime.UtcNow;
                UpdateLive();
            }
        }
    }

    // True while an instance of the zone, heard within the timeout, renders wide enough to be the
    // output rather than a preview.
    public bool IsLive(int zoneId)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            return _instances.Values.Any(i => i.ZoneId == zoneId && i.Width >= MinRenderWidth && now - i.LastSeen <= Timeout);
        }
    }

    public void Sweep()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            foreach (var endpoint in _instances.Where(p => now - p.Value.LastSeen > Timeout).Select(p => p.Key).ToList())
                _instances.Remove(endpoint);
            UpdateLive();
        }
    }

    // Logs the zones that became live or stopped being live. Called with _gate held.
    private void UpdateLive()
    {
        var live = _instances.Values.Where(i => i.Width >= MinRenderWidth).Select(i => i.ZoneId).ToList();
        foreach (var zoneId in live)
            if (_live.Add(zoneId)) _log($"plugin heartbeat: zone {zoneId} live");
        foreach (var zoneId in _live.Where(z => !live.Contains(z)).ToList())
        {
            _live.Remove(zoneId);
            _log($"plugin heartbeat: zone {zoneId} no longer live");
        }
    }

    public void SendState(int zoneId, bool pressed, bool watermark) =>
        SendTo(i => i.ZoneId == zoneId, $"state {zoneId} {(pressed ? 1 : 0)} {(watermark ? 1 : 0)}");

    public void BroadcastFlags(bool watermark) => SendTo(_ => true, $"flags {(watermark ? 1 : 0)}");

    private void SendTo(Func<Instance, bool> which, string message)
    {
        var udp = _udp;
        if (udp == null) return;
        List<IPEndPoint> targets;
        lock (_gate) targets = _instances.Where(p => which(p.Value)).Select(p => p.Key).ToList();
        var data = Encoding.ASCII.GetBytes(message);
        foreach (var endpoint in targets)
        {
            try { udp.Send(data, data.Length, endpoint); }
            catch { }
        }
    }

    public void Dispose() => Stop();
}
