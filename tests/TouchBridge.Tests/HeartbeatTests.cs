/*
 * Sends text heartbeats from loopback UDP sockets to app.Heartbeat.Port and checks which zone ids
 * become live. It also checks how liveness lets a RequireLivePlugin zone fire, and how Sweep drops
 * a sender that goes quiet. The app handles each datagram asynchronously, so the tests poll with
 * Fresh.WaitFor.
 */
using System.Net;
using System.Text;

namespace TouchBridge.Tests;

[Collection("settings")]
public class HeartbeatTests
{
    /// <summary>
    /// The sending socket becomes the address the app answers, which is why the same socket later
    /// receives state and flags lines.
    /// </summary>
    private static void Beat(System.Net.Sockets.UdpClient plugin, AppState app, string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        plugin.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, app.Heartbeat.Port));
    }

    private static string? Text(byte[]? data) => data == null ? null : Encoding.ASCII.GetString(data);

    [Fact]
    public void AZoneThatNeedsALivePluginFiresOnceAWideInstanceBeats()
    {
        using var resolume = Fresh.Udp();
        using var plugin = Fresh.Udp();
        using var app = Fresh.App(c =>
        {
            c.Port = Fresh.PortOf(resolume);
            c.Zones.Add(new Zone { Id = 5, Address = "/x", RequireLivePlugin = true });
        });
        var zone = app.Config.Zones[0];

        // With no heartbeat yet, zone 5 is refused because RequireLivePlugin needs its id to be
        // live.
        Assert.False(app.Press(zone));
        Beat(plugin, app, "hb 5 1920 1080");
        Assert.True(Fresh.WaitFor(() => app.IsClipConnected(5)));

        Assert.True(app.Press(zone));
        Assert.NotNull(Fresh.Receive(resolume));
        // After the press, the state line for zone 5 goes back to the socket that sent the
        // heartbeat.
        Assert.Equal("state 5 1 1", Text(Fresh.Receive(plugin)));
    }

    [Fact]
    public void ANarrowInstanceOrAnUnreadableDatagramMakesNoZoneLive()
    {
        using var preview = Fresh.Udp();
        using var output = Fresh.Udp();
        using var app = Fresh.App(c => c.MinRenderWidth = 640);

        // With MinRenderWidth 640, a width of 639 is rejected and a non-numeric width is ignored,
        // while 640 below is accepted, so the limit is inclusive.
        Beat(preview, app, "hb 2 639 360");
        Beat(preview, app, "hb 3 wide 1080");
        Beat(output, app, "hb 4 640 360");
        Assert.True(Fresh.WaitFor(() => app.Heartbeat.IsLive(4)));

        Assert.False(app.Heartbeat.IsLive(2));
        Assert.False(app.Heartbeat.IsLive(3));
    }

    [Fact]
    public void SweepDropsAnInstanceSilentForTwoSeconds()
    {
        using var plugin = Fresh.Udp();
        using var app = Fresh.App();
        Beat(plugin, app, "hb 6 1920 1080");
        Assert.True(Fresh.WaitFor(() => app.Heartbeat.IsLive(6)));
        app.Heartbeat.BroadcastFlags(false);
        Assert.Equal("flags 0", Text(Fresh.Receive(plugin)));

        // Sleeping 2200 ms puts the last beat past the two-second silence limit before Sweep runs.
        Thread.Sleep(2200);
        app.Heartbeat.Sweep();
        app.Heartbeat.BroadcastFlags(false);

        // Once swept, the sender gets no flags line within 300 ms.
        Assert.Null(Fresh.Receive(plugin, 300));
        Assert.Contains("zone 6 no longer live", Fresh.Log());
    }
}
