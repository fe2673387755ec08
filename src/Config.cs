using System.Text.Json;
using System.Text.Json.Serialization;

namespace TouchBridge;

// Everything the user sets, kept as JSON in a folder of its own; the licence and the log sit
// beside it.
public sealed class Config
{
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TouchBridge", "settings.json");

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // OSC target (Resolume's OSC input).
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 7000;

    // Touch Zone plugin heartbeats.
    public int HeartbeatPort { get; set; } = 7010;
    public int MinRenderWidth { get; set; } = 640;
    public bool VerboseRenders { get; set; }

    // Resolume's web API.
    public bool UseResolumeApi { get; set; } = true;
    public string ApiHost { get; set; } = "127.0.0.1";
    public int ApiPort { get; set; } = ResolumeApi.DefaultPort;
    public int ApiPollMs { get; set; } = 500;

    // The output display the overlay covers.
    public int ScreenIndex { get; set; } = 1;

    public List<Zone> Zones { get; set; } = new();

    // Start of the licence's trial clock.
    public DateTime? FirstRunUtc { get; set; }

    public static Config Load()
    {
        try
        {
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(Path), Options) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(this, Options));
    }

    public Rectangle TargetScreenBounds()
    {
        var screens = Screen.AllScreens;
        return screens[Math.Clamp(ScreenIndex, 0, screens.Length - 1)].Bounds;
    }
}
