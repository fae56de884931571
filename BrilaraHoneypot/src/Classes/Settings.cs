using System.Collections.Concurrent;
using System.Text.Json;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     The daemon's settings.
/// </summary>
public class Settings
{
    public int IpcPort { get; set; } = IpcFlags.DefaultPort;

    public string Language { get; set; } = "english";

    /// <summary>
    ///     Gets or sets the name of the active honeypot list.
    /// </summary>
    public string HoneypotList { get; set; } = "default";

    /// <summary>
    ///     Gets or sets the exclusions of every honeypot, by key: an address or a CIDR range.
    /// </summary>
    public ConcurrentDictionary<int, string> GlobalExceptions { get; set; } = new();

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    ///     Takes the values of serialized settings.
    /// </summary>
    public void Deserialize(string text)
    {
        Settings settings = JsonSerializer.Deserialize<Settings>(text) ?? new();
        IpcPort = settings.IpcPort;
        Language = settings.Language;
        HoneypotList = settings.HoneypotList;
        GlobalExceptions = settings.GlobalExceptions;
    }
}
