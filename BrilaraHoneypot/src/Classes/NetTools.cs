using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Brilara.Honeypot.Enumerations;
using Brilara.Honeypot.Exceptions;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     Implements the IPC message framing and address checks shared by the client and the daemon.
/// </summary>
public static class NetTools
{
    private const string SpiceBegin = "<BHP>";
    private const string SpiceEnd = "</BHP>";

    /// <summary>
    ///     Gets UTF-8 without a byte order mark, the encoding of every frame.
    /// </summary>
    public static Encoding Utf8NoBom { get; } = new UTF8Encoding(false);

    /// <summary>
    ///     Sends one frame: a 4-byte big-endian length, then the spiced message holding the command and
    ///     its two parameters.
    /// </summary>
    public static async Task SendMessageAsync(Stream stream, string command, string? parameter1, string? parameter2, CancellationToken token)
    {
        byte[] payload = Utf8NoBom.GetBytes(SpiceString(JsonSerializer.Serialize(new[] { command, parameter1, parameter2 })));
        byte[] frame = new byte[payload.Length + 4];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    ///     Fills the buffer from the stream.
    /// </summary>
    /// <returns>False when the stream ends before the buffer is full.</returns>
    public static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, token).ConfigureAwait(false);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    ///     Marks a message text as one whole message.
    /// </summary>
    public static string SpiceString(string text) => SpiceBegin + text + SpiceEnd;

    /// <summary>
    ///     Gives back the message text of a spiced message, or null for text that is not one.
    /// </summary>
    public static string? UnspiceString(string text) =>
        text.Length >= SpiceBegin.Length + SpiceEnd.Length && text.StartsWith(SpiceBegin, StringComparison.Ordinal) && text.EndsWith(SpiceEnd, StringComparison.Ordinal)
        ? text[SpiceBegin.Length..^SpiceEnd.Length]
        : null;

    /// <summary>
    ///     Splits a message text into its command and two parameters; a null parameter stays null.
    /// </summary>
    /// <returns>The command.</returns>
    public static string DecodeProtocol(string text, out string? parameter1, out string? parameter2)
    {
        string?[]? parts;
        try
        {
            parts = JsonSerializer.Deserialize<string?[]>(text);
        }
        catch (JsonException ex)
        {
            throw new IpcProtocolException(ex.Message);
        }
        if (parts is null || parts.Length != 3 || parts[0] is null)
        {
            throw new IpcProtocolException("The message is not a command with two parameters.");
        }
        parameter1 = parts[1];
        parameter2 = parts[2];
        return parts[0]!;
    }

    /// <summary>
    ///     Tells whether the text is an IPv4 or IPv6 address.
    /// </summary>
    public static IpType IsIp(string text)
    {
        if (!IPAddress.TryParse(text, out IPAddress? address))
        {
            return IpType.None;
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? IpType.IPv6 : IpType.IPv4;
    }

    /// <summary>
    ///     Tells whether the text is a network in CIDR notation.
    /// </summary>
    public static bool IsValidRange(string text) => IPNetwork.TryParse(text, out _);
}
