using System.Globalization;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     Holds the texts of the current language. A language file is UTF-8 text with one entry a line,
///     "number=text".
/// </summary>
public sealed class Translator
{
    private Dictionary<int, string> texts = new();

    /// <summary>
    ///     Gets the translator of the process.
    /// </summary>
    public static Translator Instance { get; } = new();

    /// <summary>
    ///     Gets the text of an entry; a missing entry gives an empty text.
    /// </summary>
    public string this[int index] => texts.TryGetValue(index, out string? text) ? text : string.Empty;

    /// <summary>
    ///     Replaces the current texts with those of a language file.
    /// </summary>
    public void LoadCurrent(string path)
    {
        Dictionary<int, string> loaded = new();
        foreach (string line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            int separator = line.IndexOf('=', StringComparison.Ordinal);
            if (separator > 0 && int.TryParse(line.AsSpan(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
            {
                loaded[index] = line[(separator + 1)..];
            }
        }
        texts = loaded;
    }

    /// <summary>
    ///     Formats an entry with the arguments in the current culture.
    /// </summary>
    public string FormatString(int index, string?[] arguments) => string.Format(CultureInfo.CurrentCulture, this[index], arguments);
}
