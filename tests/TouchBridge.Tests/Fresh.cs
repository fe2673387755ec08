using System.Net;
using System.Net.Sockets;

namespace TouchBridge.Tests;

// The tests share the settings folder, so they run one at a time.
[CollectionDefinition("settings", DisableParallelization = true)]
public sealed class SettingsCollection { }

internal static class Fresh
{
    // Empties the settings folder, saves the given settings (web API off, heartbeat on a port the
    // system hands out) and starts AppState over them, as the program does.
    public static AppState App(Action<Config>? setup = null)
    {
        Clear();
        var config = new Config { HeartbeatPort = 0, UseResolumeApi = false };
        setup?.Invoke(config);
        config.Save();
        return new AppState();
    }

    // Leaves the settings folder empty.
    public static void Clear()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            throw new InvalidOperationException("Run the tests with XDG_CONFIG_HOME and XDG_DATA_HOME set to temporary folders.");
        var folder = Path.GetDirectoryName(Config.Path)!;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
    }

    public static string Log() => File.ReadAllText(FileLog.Path);

    public static UdpClient Udp() => new(new IPEndPoint(IPAddress.Loopback, 0));

    public static int PortOf(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

    // The next datagram, or null when none comes within the time.
    public static byte[]? Receive(UdpClient udp, int timeoutMs = 2000)
    {
        udp.Client.ReceiveTimeout = timeoutMs;
        try
        {
            IPEndPoint? from = null;
            return udp.Receive(ref from);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
