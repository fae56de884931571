namespace Brilara.Honeypot.Enumerations;

/// <summary>
///     Kinds of IP address.
/// </summary>
public enum IpType
{
    /// <summary>
    ///     Not an IP address.
    /// </summary>
    None = 0,

    /// <summary>
    ///     IPv4.
    /// </summary>
    IPv4 = 1,

    /// <summary>
    ///     IPv6.
    /// </summary>
    IPv6 = 2,
}
