/*
 * Checks the client against a daemon from Harness for login, settings, help and local commands,
 * then tests the IPC framing directly. Messages carry a 4-byte big-endian length prefix and spiced
 * text, and are built by SendMessageAsync, unspiced and read back by DecodeProtocol. A fake server
 * sends malformed replies to check that the client throws IpcProtocolException for each one.
 * Private ClientWorker methods are reached by reflection, so renaming them breaks these tests only
 * when they run.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Brilara.Honeypot.Classes;
using Brilara.Honeypot.Client;
using Brilara.Honeypot.Client.Classes;
using Brilara.Honeypot.Exceptions;
using Xunit;

namespace Brilara.Honeypot.Tests;

/// <summary>
/// The session: login, settings, local commands, and the rules of the IPC framing.
/// </summary>
public class SessionTests
{
    [Fact]
    public void Login_is_answered_and_logged()
    {
        int port = Harness.StartDaemon();
        // The daemon logs the login with the client name and the local user name.
        Assert.True(Harness.Client(port, CommandList.CmdHello).GoesOn);
        Assert.Contains($"Login of Command line client by {Environment.UserName}.", Harness.Log());
    }

    [Fact]
    public void GetSettings_prints_what_the_daemon_holds()
    {
        Settings settings = new();
        // Slot 4 is printed as its number, a colon, then the range.
        settings.GlobalExceptions[4] = "10.0.0.0/8";
        int port = Harness.StartDaemon(settings);
        string output = Harness.Client(port, "get-settings").Output;
        Assert.Contains($"IPC port: {port}", output);
        Assert.Contains("Language: english", output);
        Assert.Contains("Active honeypot list: default", output);
        Assert.Contains("4: 10.0.0.0/8", output);
    }

    [Fact]
    public void Help_has_one_line_for_each_command()
    {
        int port = Harness.StartDaemon();
        string[] lines = Harness.Client(port, "help").Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every public field of CommandList is read as a command string. Those starting with two
        // underscores are left out of the check.
        string[] commands = typeof(CommandList).GetFields().Select(f => (string)f.GetValue(null)!).Where(c => !c.StartsWith("__", StringComparison.Ordinal)).ToArray();
        // The output has exactly one non-empty line besides the 28 command lines.
        Assert.Equal(28, lines.Length - 1);
        // A help line starts with the command followed by a colon or a space.
        Assert.All(commands, c => Assert.Contains(lines, l => l.StartsWith(c + ":", StringComparison.Ordinal) || l.StartsWith(c + " ", StringComparison.Ordinal)));
    }

    [Fact]
    public void Local_commands_answer_and_quit_or_exit_end_the_session()
    {
        int port = Harness.StartDaemon();
        Assert.Contains("Brilara Honeypot 1.0.00", Harness.Client(port, "version").Output);
        Assert.Contains($"Languages: {ElementalTool.FolderLanguages}", Harness.Client(port, "list-client-directories").Output);
        Assert.Contains("Unknown command.", Harness.Client(port, "bogus").Output);
        // Quit and exit return false, which ends the session loop; the commands above leave it
        // running.
        Assert.False(Harness.Client(port, "quit").GoesOn);
        Assert.False(Harness.Client(port, "exit").GoesOn);
    }

    [Fact]
    public async Task Without_a_daemon_the_client_says_it_cannot_connect()
    {
        int port = Harness.FreePort();
        // Points the client's static flags at a port where nothing listens, so StartClientAsync
        // prints the failure and returns rather than throwing.
        File.WriteAllText(ElementalTool.FileNameStaticFlags, new IpcFlags { PreferredPort = port }.Serialize());
        StringWriter output = new();
        Console.SetOut(output);
        using ClientWorker worker = new();
        await worker.StartClientAsync();
        Assert.StartsWith("Cannot connect to the daemon (", output.ToString());
    }

    /// <summary>
    /// Rows: a length prefix cut short, a huge announced length, a zero length, a body shorter than
    /// announced, and a full frame whose text is not a spiced message.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0 }, 508)]
    [InlineData(new byte[] { 0x40, 0x10, 0, 1 }, 509)]
    [InlineData(new byte[] { 0, 0, 0, 0 }, 510)]
    [InlineData(new byte[] { 0, 0, 0, 9, 1, 2 }, 511)]
    [InlineData(new byte[] { 0, 0, 0, 2, (byte)'h', (byte)'i' }, 512)]
    public async Task A_broken_reply_is_a_protocol_error(byte[] reply, int message)
    {
        // The fake daemon reads one whole request frame, writes the row's bytes and shuts down its
        // sending side, so the client reaches end of stream right after them.
        TcpListener fake = new(IPAddress.Loopback, 0);
        fake.Start();
        Task serve = Task.Run(async () =>
        {
            using TcpClient peer = await fake.AcceptTcpClientAsync();
            NetworkStream stream = peer.GetStream();
            byte[] size = new byte[4];
            await stream.ReadExactlyAsync(size);
            // The request is read in full before the reply is written.
            await stream.ReadExactlyAsync(new byte[BinaryPrimitives.ReadInt32BigEndian(size)]);
            await stream.WriteAsync(reply);
            peer.Client.Shutdown(SocketShutdown.Send);
        });
        using ClientWorker worker = new();
        using TcpClient client = new("127.0.0.1", ((IPEndPoint)fake.LocalEndpoint).Port);
        MethodInfo send = typeof(ClientWorker).GetMethod("SendAndReceiveCommandResponseAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Invoke returns the method's Task and ThrowsAsync awaits it, so the exception comes from
        // the task and is not wrapped by reflection.
        IpcProtocolException error = await Assert.ThrowsAsync<IpcProtocolException>(() => (Task<string>)send.Invoke(worker, [client.GetStream(), "GETSETTINGS", null, null, CancellationToken.None])!);
        // The message must be the translated text whose index the row gives.
        Assert.Equal(Translator.Instance[message], error.Message);
        await serve;
        fake.Stop();
    }

    [Fact]
    public async Task A_message_keeps_nulls_and_lines_and_only_spiced_text_is_one()
    {
        MemoryStream stream = new();
        // Parameter 1 holds a newline and the '<|>' sequence, and parameter 2 is null. Both must
        // come back unchanged.
        await NetTools.SendMessageAsync(stream, "SETPLUGINSETTINGS", "a\nb<|>", null, CancellationToken.None);
        // Skips the 4-byte length prefix and unspices the rest.
        string text = NetTools.UnspiceString(NetTools.Utf8NoBom.GetString(stream.ToArray(), 4, (int)stream.Length - 4))!;
        Assert.Equal("SETPLUGINSETTINGS", NetTools.DecodeProtocol(text, out string? parameter1, out string? parameter2));
        Assert.Equal(("a\nb<|>", null), (parameter1, parameter2));
        // Unspicing text that is already unspiced gives null.
        Assert.Null(NetTools.UnspiceString(text));
        // Text that is not in protocol form throws instead of yielding a command.
        Assert.Throws<IpcProtocolException>(() => NetTools.DecodeProtocol("not a message", out _, out _));
    }

    [Fact]
    public void Settings_and_lists_survive_serialization()
    {
        Settings settings = new() { IpcPort = 1234, Language = "pirate", HoneypotList = "night" };
        settings.GlobalExceptions[7] = "192.0.2.0/24";
        Settings settingsCopy = new();
        settingsCopy.Deserialize(settings.Serialize());
        Assert.Equal((1234, "pirate", "night", "192.0.2.0/24"), (settingsCopy.IpcPort, settingsCopy.Language, settingsCopy.HoneypotList, settingsCopy.GlobalExceptions[7]));

        using HoneyList list = new();
        list.AddHoney(new Honey { Port = 1 });
        list.AddHoney(new Honey { Port = 2 });
        // Replacing index 1 swaps out the port-2 entry, which leaves ports 1 and 22.
        list.ReplaceHoney(new Honey { Port = 22, Address = "::", Enabled = true, ParallelExecution = true, Exceptions = ["10.0.0.1"], Plugins = ["*"] }, 1);
        using HoneyList listCopy = new();
        listCopy.Deserialize(list.Serialize());
        // Equal serializations show that every field survived, not just the ports.
        Assert.Equal(list.Serialize(), listCopy.Serialize());
        Assert.Equal([1, 22], listCopy.HiveSnapshot.Select(h => h.Port));
        // Deserializing null empties the list instead of throwing.
        listCopy.Deserialize(null);
        Assert.Empty(listCopy.HiveSnapshot);
    }
}
