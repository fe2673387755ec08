using System.Text.Json.Serialization;

namespace TouchBridge;

/// <summary>
/// The argument types a zone's OSC message can carry.
/// </summary>
public enum OscArgType
{
    /// <summary>
    /// Order matches the drop-down lists in ZoneDialog.
    /// </summary>
    Int,
    Float,
    None
}
