using System.Text.Json;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     A published release description, as the update check gets it.
/// </summary>
public class UpdateClass
{
    public string Version { get; set; } = string.Empty;

    public DateTime PublishingDate { get; set; }

    public string Details { get; set; } = string.Empty;

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    ///     Takes the values of a serialized release description.
    /// </summary>
    public void Deserialize(string? text)
    {
        UpdateClass update = JsonSerializer.Deserialize<UpdateClass>(text ?? string.Empty) ?? new();
        Version = update.Version;
        PublishingDate = update.PublishingDate;
        Details = update.Details;
    }
}
