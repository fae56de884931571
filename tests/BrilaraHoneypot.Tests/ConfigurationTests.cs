/*
 * Drives the client's configuration commands against a daemon started through Harness, then checks
 * the saved settings, the saved list files, the flags file and the daemon's live answers. Each
 * test starts its own daemon and uses the port it returns. Commands that end in a daemon restart
 * are expected to leave the client with GoesOn false, and later requests check that the restart
 * picked up what was saved. Raw requests through Harness.Request check the daemon's replies apart
 * from the client's output.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Brilara.Honeypot.Classes;
using Xunit;

namespace Brilara.Honeypot.Tests;

/// <summary>
/// The client's configuration commands, and the daemon's saving and restarting behind them.
/// </summary>
public class ConfigurationTests
{
    /// <summary>
    /// Reads a list file back through HoneyList, so the test fails if the file is missing or does
    /// not parse.
    /// </summary>
    private static Honey[] SavedList(string name = "default")
    {
        using HoneyList list = new();
        list.Deserialize(File.ReadAllText(Path.Combine(ElementalTool.FolderSettings, name + ".list")));
        return list.HiveSnapshot;
    }

    /// <summary>
    /// Reads the flags file to check what the daemon last wrote there.
    /// </summary>
    private static IpcFlags Flags()
    {
        IpcFlags flags = new();
        flags.Deserialize(File.ReadAllText(ElementalTool.FileNameStaticFlags));
        return flags;
    }

    [Fact]
    public void SetIpcPort_moves_the_daemon_and_the_flags_to_the_new_port()
    {
        int port = Harness.StartDaemon();
        int newPort = Harness.FreePort();
        // The client stops after the restart reply, and the next requests go to the new port only.
        Assert.False(Harness.Client(port, "set-ipc-port", newPort.ToString(CultureInfo.InvariantCulture)).GoesOn);
        Assert.Equal(newPort, Harness.SavedSettings().IpcPort);
        // An answer on the new port shows the restart opened the IPC listener there.
        Assert.Equal("SETTINGS", Harness.Request(newPort, "GETSETTINGS").Reply);
        Assert.Equal(newPort, Flags().PreferredPort);
    }

    [Theory]
    [InlineData("0", "The port must be a number greater than zero.")]
    [InlineData("70000", "The IPC port must be a number from 1 to 65535.")]
    public void SetIpcPort_outside_1_to_65535_changes_nothing(string answer, string message)
    {
        int port = Harness.StartDaemon();
        (bool goesOn, string output) = Harness.Client(port, "set-ipc-port", answer);
        // A refused port keeps the client going and leaves the saved port as it was.
        Assert.True(goesOn);
        // For "0" the expected text is not the daemon's SET_IPC_PORT error, so it comes from the
        // client's own check; "70000" reaches the daemon's range check.
        Assert.Contains(message, output);
        Assert.Equal(port, Harness.SavedSettings().IpcPort);
    }

    [Fact]
    public void SetLanguage_saves_a_listed_language_and_refuses_others()
    {
        int port = Harness.StartDaemon();
        // A copy of the English file makes "pirate" a file name in the languages folder, which is
        // all SETLANGUAGE checks.
        File.Copy(ElementalTool.GetLanguageFilePath("english"), ElementalTool.GetLanguageFilePath("pirate"));
        string output = Harness.Client(port, "set-language", "pirate").Output;
        Assert.Contains("* pirate", output);
        Assert.Contains("The language has been changed.", output);
        // The settings and the flags file both change, with no restart in between.
        Assert.Equal(("pirate", "pirate"), (Harness.SavedSettings().Language, Flags().PreferredLanguage));
        Assert.Contains("That language is not available.", Harness.Client(port, "set-language", "klingon").Output);
        // The daemon refuses the unknown name itself, not only the client.
        Assert.Equal("ERROR", Harness.Request(port, "SETLANGUAGE", "klingon").Reply);
    }

    [Fact]
    public void SetList_starts_a_new_empty_list_and_GetList_shows_the_active_one()
    {
        // The honeypot is not enabled, so no port opens for it; it is listed as number 0.
        int port = Harness.StartDaemon(list: [new Honey { Port = 7, Address = "127.0.0.1" }]);
        Assert.Contains("Honeypot 0", Harness.Client(port, "get-list").Output);
        // "y" confirms the switch, and the restart loads a list that has no file, so it is empty.
        Assert.False(Harness.Client(port, "set-list", "night", "y").GoesOn);
        Assert.Equal("night", Harness.SavedSettings().HoneypotList);
        string output = Harness.Client(port, "get-list").Output;
        Assert.Contains("Honeypot list: night", output);
        Assert.Contains("(none)", output);
        // Only "default" has a file: SETLIST saves the settings, not a list file for "night".
        Assert.Equal("default", Harness.Request(port, "GETLISTS").Data);
    }

    [Fact]
    public void AddHoneypot_EditHoneypot_and_ClearList_save_the_whole_list()
    {
        int port = Harness.StartDaemon();
        int trap = Harness.FreePort();
        // An empty port answer cancels the command.
        Assert.Contains("Cancelled.", Harness.Client(port, "add-honeypot", "").Output);
        Assert.False(Harness.Client(port, "add-honeypot", trap.ToString(CultureInfo.InvariantCulture), "127.0.0.1", "y", "n", "10.1.2.3", ".", "*").GoesOn);
        // The saved file holds exactly the one honeypot built from the answers.
        Honey added = Assert.Single(SavedList());
        Assert.Equal((trap, "127.0.0.1", true, false, "10.1.2.3", "*"), (added.Port, added.Address, added.Enabled, added.ParallelExecution, added.Exceptions.Single(), added.Plugins.Single()));
        // The restart picked up the saved list: its port is watched.
        using (new TcpClient("127.0.0.1", trap))
        {
        }

        // A number past the end of the list is refused.
        Assert.Contains("There is no honeypot with that number.", Harness.Client(port, "edit-honeypot 9").Output);
        Assert.False(Harness.Client(port, "edit-honeypot 0", "42", "*6", "n", "y", ".", "first", "second", ".").GoesOn);
        // Editing replaces the honeypot in place, so the list still holds one entry.
        Honey edited = Assert.Single(SavedList());
        Assert.Equal((42, "::", false, true), (edited.Port, edited.Address, edited.Enabled, edited.ParallelExecution));
        Assert.Equal(["first", "second"], edited.Plugins);

        // Clearing saves an empty list rather than removing the file, so SavedList can still read
        // it.
        Assert.False(Harness.Client(port, "clear-list", "y").GoesOn);
        Assert.Empty(SavedList());
    }

    [Fact]
    public void Exclusion_commands_replace_the_saved_settings()
    {
        int port = Harness.StartDaemon();
        // Of three entries only the address and the CIDR range are kept, under keys 1 and 2;
        // "no-address" is neither.
        Assert.False(Harness.Client(port, "add-exclusion", "192.0.2.7", "198.51.100.0/24", "no-address", ".").GoesOn);
        Assert.Equal([1, 2], Harness.SavedSettings().GlobalExceptions.Keys.Order());
        Assert.Equal("198.51.100.0/24", Harness.SavedSettings().GlobalExceptions[2]);
        // Deleting key 1 leaves key 2 under its old number; nothing is renumbered.
        Assert.False(Harness.Client(port, "delete-exclusion", "1", ".").GoesOn);
        Assert.Equal([2], Harness.SavedSettings().GlobalExceptions.Keys);
        Assert.False(Harness.Client(port, "clear-exclusions", "y").GoesOn);
        Assert.Empty(Harness.SavedSettings().GlobalExceptions);
    }

    [Fact]
    public void ResetSettings_saves_the_defaults()
    {
        // Non-default values, so the check below shows the reset really replaced them.
        Settings settings = new() { Language = "pirate", HoneypotList = "night" };
        int port = Harness.StartDaemon(settings);
        // Holding the default port keeps this daemon off it after the restart.
        TcpListener holder = new(IPAddress.Loopback, IpcFlags.DefaultPort);
        try
        {
            // If the default port is already taken elsewhere, that also keeps the daemon off it,
            // so the bind failure is ignored.
            holder.Start();
        }
        catch (SocketException)
        {
        }
        try
        {
            Assert.False(Harness.Client(port, "reset-settings", "y").GoesOn);
            // The saved file must equal a fresh Settings serialized, compared as text.
            Assert.Equal(new Settings().Serialize(), File.ReadAllText(Harness.SettingsFile));
        }
        finally
        {
            // Released even when an assertion fails, so later tests can use the port.
            holder.Stop();
        }
    }

    [Fact]
    public void RestartServer_starts_again_with_the_saved_settings()
    {
        int port = Harness.StartDaemon();
        Settings changed = Harness.SavedSettings();
        // The settings change on disk only; the daemon picks them up just on a restart.
        changed.GlobalExceptions[1] = "192.0.2.1";
        File.WriteAllText(Harness.SettingsFile, changed.Serialize());
        Assert.False(Harness.Client(port, "restart-server").GoesOn);
        // GETSETTINGS answers from memory, so the new exclusion shows the restart reloaded the
        // file.
        Assert.Contains("192.0.2.1", Harness.Request(port, "GETSETTINGS").Data);
    }

    [Fact]
    public void ListServerDirectories_names_the_daemons_folders()
    {
        int port = Harness.StartDaemon();
        string output = Harness.Client(port, "list-server-directories").Output;
        // The output carries the SERVERFOLDERS entries with the labels the daemon writes.
        Assert.Contains($"Settings: {ElementalTool.FolderSettings}", output);
        Assert.Contains($"Logs: {ElementalTool.FolderLogs}", output);
    }
}
