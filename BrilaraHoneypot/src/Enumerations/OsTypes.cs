namespace Brilara.Honeypot.Enumerations;

/// <summary>
///     Operating Systems.
/// </summary>
[Flags]
public enum OsTypes
{
    /// <summary>
    ///     No OS.
    /// </summary>
    None = 0,

    /// <summary>
    ///     Windows.
    /// </summary>
    Windows = 1,

    /// <summary>
    ///     Linux.
    /// </summary>
    Linux = 2,

    /// <summary>
    ///     Mac OS.
    /// </summary>
    MacOS = 4,

    /// <summary>
    ///     FreeBSD.
    /// </summary>
    FreeBSD = 8,
}
