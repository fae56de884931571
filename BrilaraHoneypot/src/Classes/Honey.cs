namespace Brilara.Honeypot.Classes;

/// <summary>
///     One honeypot: a port watched on an address, with its exclusions and plugins.
/// </summary>
public class Honey
{
    public int Port { get; set; }

    public string Address { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    /// <summary>
    ///     Gets or sets whether the plugins of a hit run at once rather than one after another.
    /// </summary>
    public bool ParallelExecution { get; set; }

    /// <summary>
    ///     Gets or sets the addresses and CIDR ranges that are not treated as hits.
    /// </summary>
    public List<string> Exceptions { get; set; } = new();

    /// <summary>
    ///     Gets or sets the ids of the plugins a hit runs; "*" runs every plugin.
    /// </summary>
    public List<string> Plugins { get; set; } = new();
}
