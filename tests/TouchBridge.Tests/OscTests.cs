/*
 * Checks the exact OSC bytes a zone press sends to a UDP socket standing in for the receiver. It
 * also covers debounce, release messages, the zone cap after the trial ends, and how a failing
 * send is logged.
 */
using System.Text;

namespace TouchBridge.Tests;

[Collection("settings")]
public class OscTests
{
    /// <summary>
    /// Builds an expected datagram from the padded address and type-tag text followed by the raw
    /// argument bytes.
    /// </summary>
    private static byte[] Bytes(string padded, params byte[] argument) =>
        Encoding.ASCII.GetBytes(padded).Concat(argument).ToArray();

    private static Zone Zone(int id, OscArgType type, float value) =>
        new() { Id = id, Address = $"/x/{id}", ArgType = type, ArgValue = value };

    [Fact]
    public void PressingAZoneSendsItsOscMessage()
    {
        using var resolume = Fresh.Udp();
        using var app = Fresh.App(c =>
        {
            c.Port = Fresh.PortOf(resolume);
            c.Zones.AddRange(new[] { Zone(1, OscArgType.Int, 2.6f), Zone(2, OscArgType.Float, 0.5f), Zone(3, OscArgType.None, 9) });
        });

        Assert.True(app.Press(app.Config.Zones[0]));
        // The address "/x/1" plus its terminator is padded to 8 bytes and ",i" to 4. The int
        // argument 2.6 is rounded to 3 and sent big-endian.
        Assert.Equal(Bytes("/x/1\0\0\0\0,i\0\0", 0, 0, 0, 3), Fresh.Receive(resolume));
        Assert.True(app.Press(app.Config.Zones[1]));
        // 0.5f in big-endian IEEE 754 is 3F 00 00 00.
        Assert.Equal(Bytes("/x/2\0\0\0\0,f\0\0", 0x3F, 0, 0, 0), Fresh.Receive(resolume));
        Assert.True(app.Press(app.Config.Zones[2]));
        // With OscArgType.None the type tag is just "," and no argument follows, so ArgValue 9 is
        // dropped.
        Assert.Equal(Bytes("/x/3\0\0\0\0,\0\0\0"), Fresh.Receive(resolume));
    }

    [Fact]
    public void DebounceHoldsASecondPressAndReleaseSendsTheReleaseMessage()
    {
        using var resolume = Fresh.Udp();
        using var app = Fresh.App(c =>
        {
            c.Port = Fresh.PortOf(resolume);
            var zone = Zone(1, OscArgType.Int, 1);
            zone.DebounceMs = 10000;
            zone.SendOnRelease = true;
            zone.ReleaseAddress = "/off";
            zone.ReleaseArgType = OscArgType.Int;
            zone.ReleaseArgValue = 0;
            c.Zones.Add(zone);
        });
        var z = app.Config.Zones[0];

        Assert.True(app.Press(z));
        Assert.NotNull(Fresh.Receive(resolume));
        // The second press comes within the 10000 ms debounce, so Press returns false and nothing
        // is sent.
        Assert.False(app.Press(z));
        Assert.Null(Fresh.Receive(resolume, 300));
        app.Release(z);
        // Release sends ReleaseAddress with the int 0, even though the press was held back.
        Assert.Equal(Bytes("/off\0\0\0\0,i\0\0", 0, 0, 0, 0), Fresh.Receive(resolume));
    }

    [Fact]
    public void AfterTheTrialOnlyTheFirstZonesFire()
    {
        using var resolume = Fresh.Udp();
        using var app = Fresh.App(c =>
        {
            c.Port = Fresh.PortOf(resolume);
            // Two days since first run ends the trial, so the cap applies.
            c.FirstRunUtc = DateTime.UtcNow.AddDays(-2);
            c.Zones.AddRange(new[] { Zone(1, OscArgType.Int, 1), Zone(2, OscArgType.Int, 1), Zone(3, OscArgType.Int, 1) });
        });

        // The third zone is over the cap, while the second still fires.
        Assert.False(app.Press(app.Config.Zones[2]));
        Assert.Null(Fresh.Receive(resolume, 300));
        Assert.True(app.Press(app.Config.Zones[1]));
        Assert.NotNull(Fresh.Receive(resolume));
    }

    [Fact]
    public void ASendErrorIsLoggedAsFailedInsteadOfThrown()
    {
        // An IPv6 target for the IPv4 socket fails without any network lookup.
        using var app = Fresh.App(c => { c.Host = "::1"; c.Zones.Add(Zone(1, OscArgType.Int, 1)); });

        // Press still reports true. The failure shows only in the log line, which includes the
        // zone's empty name.
        Assert.True(app.Press(app.Config.Zones[0]));
        Assert.Contains("zone 1 \"\" -> /x/1 FAILED: ", Fresh.Log());
    }
}
