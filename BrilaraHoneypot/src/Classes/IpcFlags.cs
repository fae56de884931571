using System.Text.Json;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     What the daemon tells the client through the flags file: the port and language to use.
/// </summary>
public class IpcFlags
{
    /// <summary>
    ///     The IPC port used when nothing else is set.
    /// </summary>
    public const int DefaultPort = 38471;

    public string PreferredLanguage { get; set; } = "english";

    public int PreferredPort { get; set; } = DefaultPort;

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    ///     Takes the values of serialized flags.
    /// </summary>
    public void Deserialize(string text)
    {
        IpcFlags flags = JsonSerializer.Deserialize<IpcFlags>(text) ?? new();
        PreferredLanguage = flags.PreferredLanguage;
        PreferredPort = flags.PreferredPort;
    }
}
