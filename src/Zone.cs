using System.Text.Json.Serialization;

namespace TouchBridge;

// One touchable area on the output display and the OSC message it sends.
public sealed class Zone
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    // Area in pixels, relative to the output display's top-left corner.
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    public string Address { get; set; } = "";
    public OscArgType ArgType { get; set; }
    public float ArgValue { get; set; }
    public int DebounceMs { get; set; }
    public bool RequireLivePlugin { get; set; }

    public bool SendOnRelease { get; set; }
    public string ReleaseAddress { get; set; } = "";
    public OscArgType ReleaseArgType { get; set; }
    public float ReleaseArgValue { get; set; }

    [JsonIgnore]
    public DateTime LastFired { get; set; }
}
