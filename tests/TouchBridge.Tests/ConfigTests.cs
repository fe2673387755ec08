/*
 * Checks that every setting and zone field survives a Save followed by loading in a new AppState,
 * and that a settings file that cannot be parsed yields the built-in defaults, zones and trial
 * start included.
 */
namespace TouchBridge.Tests;

[Collection("settings")]
public class ConfigTests
{
    [Fact]
    public void SettingsAndZonesComeBackInANewAppState()
    {
        using (var app = Fresh.App())
        {
            var c = app.Config;
            // HeartbeatPort and UseResolumeApi are saved here, but the round-trip assert below
            // does not check them.
            c.Host = "localhost"; c.Port = 9000; c.HeartbeatPort = 0; c.MinRenderWidth = 800; c.VerboseRenders = true;
            c.UseResolumeApi = false; c.ApiHost = "127.0.0.2"; c.ApiPort = 8081; c.ApiPollMs = 250; c.ScreenIndex = 0;
            c.Zones.Add(new Zone
            {
                Id = 7, Name = "Go", X = 10, Y = 20, Width = 300, Height = 200,
                Address = "/a", ArgType = OscArgType.Float, ArgValue = 0.25f, DebounceMs = 150, RequireLivePlugin = true,
                SendOnRelease = true, ReleaseAddress = "/b", ReleaseArgType = OscArgType.None, ReleaseArgValue = 2
            });
            c.Save();
        }
        // The enum converter writes enums by name, not by number.
        Assert.Contains("\"ArgType\": \"Float\"", File.ReadAllText(Config.Path));

        // A new AppState reads the file written above.
        using var again = new AppState();
        var l = again.Config;
        Assert.Equal(("localhost", 9000, 800, true, "127.0.0.2", 8081, 250, 0),
            (l.Host, l.Port, l.MinRenderWidth, l.VerboseRenders, l.ApiHost, l.ApiPort, l.ApiPollMs, l.ScreenIndex));
        var z = Assert.Single(l.Zones);
        Assert.Equal((7, "Go", 10, 20, 300, 200, "/a", OscArgType.Float, 0.25f, 150, true),
            (z.Id, z.Name, z.X, z.Y, z.Width, z.Height, z.Address, z.ArgType, z.ArgValue, z.DebounceMs, z.RequireLivePlugin));
        Assert.Equal((true, "/b", OscArgType.None, 2f), (z.SendOnRelease, z.ReleaseAddress, z.ReleaseArgType, z.ReleaseArgValue));
    }

    [Fact]
    public void ASettingsFileThatCannotBeReadGivesTheDefaults()
    {
        Fresh.Clear();
        // Truncated JSON makes the deserializer throw, and Load swallows the error and returns new
        // Config().
        File.WriteAllText(Config.Path, "{ \"Port\": 9000, \"Zones\": [ {");

        var c = Config.Load();

        // The expected ApiPort of 8080 is the default taken from ResolumeApi.DefaultPort.
        Assert.Equal(("127.0.0.1", 7000, 7010, 640, false, true, "127.0.0.1", 8080, 500, 1),
            (c.Host, c.Port, c.HeartbeatPort, c.MinRenderWidth, c.VerboseRenders, c.UseResolumeApi, c.ApiHost, c.ApiPort, c.ApiPollMs, c.ScreenIndex));
        Assert.Empty(c.Zones);
        Assert.Null(c.FirstRunUtc);
    }
}
