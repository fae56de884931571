/*
 * Runs the daemon: StartServer opens a loopback IPC listener and one listener for each enabled
 * honeypot, and each listener feeds its own AcceptAsync loop. IPC connections go to
 * ServeClientAsync, which reads length-prefixed frames, has AnswerAsync carry out each command and
 * writes one reply frame back. Commands that change settings or the list save them to disk and ask
 * for a Restart, which stops all listeners and runs Start again from the saved files. Honeypot
 * connections go to HandleHitAsync, which checks exclusions and launches plugin executables. The
 * gate lock guards settings, list and listeners during start and restart, and logGate orders every
 * access to the daily log files.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Brilara.Honeypot.Classes;
using Microsoft.Extensions.Configuration;

namespace Brilara.Honeypot.Engine.Classes;

/// <summary>
/// The daemon's engine. It serves the client's IPC protocol on loopback, watches the ports of the
/// active honeypot list, logs what happens and runs the plugins of each hit.
/// </summary>
public sealed class HoneypotServer(IConfiguration configuration)
{
    /// <summary>
    /// Joins the items of the LANGUAGES, LISTS and LOGNAMES replies into one data text.
    /// </summary>
    private const string ListSeparator = "<|>";
    /// <summary>
    /// Joins the entries of the PLUGINSINFO and SERVERFOLDERS replies.
    /// </summary>
    private const string EntrySeparator = "<||¿¿¤?||>";
    /// <summary>
    /// Joins the log lines of a LOGTAIL reply.
    /// </summary>
    private const string LineSeparator = "<#@§  ~  §@#>";
    /// <summary>
    /// Compared with the release version in CheckUpdatesAsync as a System.Version, so "1.0.00"
    /// counts as 1.0.0.
    /// </summary>
    private const string OwnVersion = "1.0.00";
    /// <summary>
    /// Largest payload size in bytes that ServeClientAsync accepts from a frame's length prefix; a
    /// larger one ends the connection.
    /// </summary>
    private const int MaxMessageSize = 1074790400;

    /// <summary>
    /// Held while settings are changed and saved and while Start runs, so a restart never reads a
    /// half-changed settings object or races another restart over the listeners.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Orders appends, reads and deletes of the log files, which come from many connection and hit
    /// tasks at once.
    /// </summary>
    private readonly Lock logGate = new();
    /// <summary>
    /// Every listener opened by Start, so Restart can stop them all; it is touched only under gate.
    /// </summary>
    private readonly List<TcpListener> listeners = new();
    private Settings settings = new();
    /// <summary>
    /// Replaced as a whole by each Start, which disposes the old one first.
    /// </summary>
    private HoneyList honeyList = new();

    private static string SettingsFile => Path.Combine(ElementalTool.FolderSettings, "settings.json");

    /// <summary>
    /// Evaluated on every access, so at local midnight the name moves to the new day's file.
    /// </summary>
    private static string CurrentLog => Path.Combine(ElementalTool.FolderLogs, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

    /// <summary>
    /// Makes the folders, then starts with the saved settings and list. A failure here fails the
    /// host's start.
    /// </summary>
    public void StartServer()
    {
        ElementalTool.EnsurePaths(true);
        // Start expects gate to be held; an exception from it, such as unreadable settings or a
        // taken IPC port, leaves this method before the start is logged.
        lock (gate)
        {
            Start();
        }
        Log("The daemon has started.");
    }

    /// <summary>
    /// Reads the settings (saving the defaults when there are none), writes the flags file, reads
    /// the active list and opens the IPC listener and one listener per enabled honeypot.
    /// </summary>
    private void Start()
    {
        // An existing file is read into the current object; a corrupt one throws out of Start.
        if (File.Exists(SettingsFile))
        {
            settings.Deserialize(File.ReadAllText(SettingsFile));
        }
        else
        {
            // Fresh defaults replace anything kept from an earlier start before they are saved.
            settings = new Settings();
            SaveSettings();
        }
        // Written on every start, so the flags file names the port this start listens on and the
        // current language.
        WriteFlags();
        string listFile = ListFile(settings.HoneypotList);
        // The list is rebuilt from disk; a missing list file gives an empty list, as after SETLIST
        // to a new name.
        honeyList.Dispose();
        honeyList = new HoneyList();
        honeyList.Deserialize(File.Exists(listFile) ? File.ReadAllText(listFile) : null);

        // The IPC listener opens first and is not inside the try: if its port is taken, the
        // exception leaves Start before any honeypot opens. The accept task is not awaited; it
        // ends when the listener is stopped.
        _ = AcceptAsync(Listen(IPAddress.Loopback, settings.IpcPort), ServeClientAsync);
        foreach (Honey honey in honeyList.HiveSnapshot.Where(h => h.Enabled))
        {
            try
            {
                // A bad address or a port that cannot be bound is logged and skipped, and the
                // other honeypots still start. The lambda keeps this honey, so each hit knows its
                // port, exclusions and plugins.
                _ = AcceptAsync(Listen(IPAddress.Parse(honey.Address), honey.Port), client => HandleHitAsync(client, honey));
            }
            catch (Exception ex)
            {
                Log($"The honeypot on {honey.Address} port {honey.Port} could not start: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Stops every listener and starts again with the saved settings and list, in this process.
    /// </summary>
    private void Restart()
    {
        lock (gate)
        {
            // Stopping a listener makes its pending accept throw, which ends that AcceptAsync
            // loop.
            foreach (TcpListener listener in listeners)
            {
                listener.Stop();
            }
            listeners.Clear();
            try
            {
                // A failure here, such as a taken IPC port, is only logged; any listeners opened
                // before the failure stay open.
                Start();
                Log("The daemon has restarted.");
            }
            catch (Exception ex)
            {
                Log($"The daemon could not restart: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Callers hold gate, since listeners has no other guard. Start throws a SocketException when
    /// the address and port cannot be bound, and then the listener is never added.
    /// </summary>
    private TcpListener Listen(IPAddress address, int port)
    {
        TcpListener listener = new(address, port);
        listener.Start();
        listeners.Add(listener);
        return listener;
    }

    /// <summary>
    /// Hands every accepted connection to the handler until the listener is stopped.
    /// </summary>
    private static async Task AcceptAsync(TcpListener listener, Func<TcpClient, Task> handler)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                // Only the errors a stopped listener raises end the loop; any other exception
                // escapes into the discarded task.
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            // Not awaited, so each connection is served alongside the others and the next accept
            // begins at once.
            _ = handler(client);
        }
    }

    /// <summary>
    /// Serves one client connection, one request frame and one reply frame at a time, until it
    /// closes or breaks the framing.
    /// </summary>
    private async Task ServeClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] sizeBuffer = new byte[4];
                // Each turn reads one 4-byte big-endian length, matching what SendMessageAsync
                // writes; an end of stream before a full prefix ends the loop.
                while (await NetTools.ReadExactlyAsync(stream, sizeBuffer, CancellationToken.None).ConfigureAwait(false))
                {
                    // Example: the prefix bytes 00 00 01 2C give a payload of 300 bytes.
                    int size = BinaryPrimitives.ReadInt32BigEndian(sizeBuffer);
                    // A zero, negative or oversized length ends the connection without a reply,
                    // because the stream can no longer be framed.
                    if (size <= 0 || size > MaxMessageSize)
                    {
                        return;
                    }
                    byte[] payload = new byte[size];
                    if (!await NetTools.ReadExactlyAsync(stream, payload, CancellationToken.None).ConfigureAwait(false))
                    {
                        return;
                    }
                    // A payload without the spice markers gets an ERROR reply, but the connection
                    // stays open for the next frame.
                    string? message = NetTools.UnspiceString(NetTools.Utf8NoBom.GetString(payload));
                    (string reply, string? data, bool restart) = message is null
                        ? ("ERROR", "The request is not a valid message.", false)
                        : await AnswerAsync(message).ConfigureAwait(false);
                    // The reply frame carries the reply word as its command, the data as the first
                    // parameter and null as the second.
                    await NetTools.SendMessageAsync(stream, reply, data, null, CancellationToken.None).ConfigureAwait(false);
                    if (restart)
                    {
                        // Runs only after the reply is flushed, so the client learns of the
                        // restart before the listeners stop.
                        Restart();
                    }
                }
            }
            catch (IOException)
            {
                // A connection that breaks simply ends.
            }
        }
    }

    /// <summary>
    /// Carries out one request.
    /// </summary>
    /// <returns>The reply, its data, and whether the daemon restarts once the reply is sent.</returns>
    private async Task<(string Reply, string? Data, bool Restart)> AnswerAsync(string message)
    {
        try
        {
            // A payload that is not a JSON array of three strings with a non-null command throws
            // IpcProtocolException, and the catch below turns it into an ERROR reply.
            string command = NetTools.DecodeProtocol(message, out string? parameter1, out string? parameter2);
            switch (command)
            {
                case "HELLO":
                    // Only logged; no other command checks for it.
                    Log($"Login of {parameter1} by {parameter2}.");
                    return ("OK", null, false);
                case "GETSETTINGS":
                    return ("SETTINGS", settings.Serialize(), false);
                case "SET_IPC_PORT":
                    // Example: "70000" parses but is above 65535, and "abc" fails to parse; both
                    // get ERROR and nothing is saved.
                    if (!int.TryParse(parameter1, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
                    {
                        return ("ERROR", "The IPC port must be a number from 1 to 65535.", false);
                    }
                    lock (gate)
                    {
                        // The port is only saved here; the restart that follows the reply makes
                        // Start write the flags file and listen on the new port.
                        settings.IpcPort = port;
                        SaveSettings();
                    }
                    return ("ABOUTTORESTART", null, true);
                case "GETLANGUAGES":
                    return ("LANGUAGES", string.Join(ListSeparator, FileNames(ElementalTool.FolderLanguages, "*")), false);
                case "SETLANGUAGE":
                    // Only a file name in the languages folder is accepted, extension included; a
                    // null parameter never matches.
                    if (!FileNames(ElementalTool.FolderLanguages, "*").Contains(parameter1))
                    {
                        return ("ERROR", $"Unknown language: {parameter1}", false);
                    }
                    lock (gate)
                    {
                        settings.Language = parameter1!;
                        SaveSettings();
                        // No restart follows; the new language reaches the client only through the
                        // flags file.
                        WriteFlags();
                    }
                    return ("OK", null, false);
                case "GETLISTS":
                    // Names come from the .list files on disk, so a list chosen with SETLIST shows
                    // up only after SAVELIST has written it.
                    return ("LISTS", string.Join(ListSeparator, FileNames(ElementalTool.FolderSettings, "*.list").Select(Path.GetFileNameWithoutExtension)), false);
                case "SETLIST":
                    lock (gate)
                    {
                        // A null name throws and becomes an ERROR reply; a name with no file yet
                        // loads as an empty list on restart.
                        settings.HoneypotList = parameter1 ?? throw new ArgumentNullException(nameof(parameter1));
                        SaveSettings();
                    }
                    return ("ABOUTTORESTART", null, true);
                case "GETLIST":
                    // This is the list loaded by the last start, not the file on disk.
                    return ("LIST", honeyList.Serialize(), false);
                case "SAVELIST":
                    // The text is parsed and written again, so bad JSON fails here and is never
                    // saved, and null or blank text saves an empty list. It always goes to the
                    // file of the active list.
                    using (HoneyList list = new())
                    {
                        list.Deserialize(parameter1);
                        File.WriteAllText(ListFile(settings.HoneypotList), list.Serialize());
                    }
                    return ("ABOUTTORESTART", null, true);
                case "CHANGEGLOBALEXTENSIONS":
                    // The client sends whole settings, and they replace the saved file as they
                    // are, not only the exclusions; the restart loads them. A null parameter
                    // becomes an empty text, which fails to parse and gives ERROR.
                    Settings changed = new();
                    changed.Deserialize(parameter1 ?? string.Empty);
                    File.WriteAllText(SettingsFile, changed.Serialize());
                    return ("ABOUTTORESTART", null, true);
                case "GETPLUGINSINFO":
                    return ("PLUGINSINFO", string.Join(EntrySeparator, PluginIds()), false);
                // The guard covers both command names and must come before their own cases: an id
                // that is not a current plugin file name, or null, is refused here, which keeps
                // the null-forgiving uses below valid.
                case "GETPLUGINSETTING" or "SETPLUGINSETTINGS" when !PluginIds().Contains(parameter1):
                    return ("ERROR", $"Unknown plugin: {parameter1}", false);
                case "GETPLUGINSETTING":
                    string pluginSettings = PluginSettingsFile(parameter1!);
                    return ("PLUGINSETTINGS", File.Exists(pluginSettings) ? File.ReadAllText(pluginSettings) : string.Empty, false);
                case "SETPLUGINSETTINGS":
                    File.WriteAllText(PluginSettingsFile(parameter1!), parameter2 ?? string.Empty);
                    return ("OK", "The plugin settings have been saved.", false);
                case "ENUMERATELOGS":
                    // Name and time share the separator used between entries, so the data
                    // alternates them: two logs give four fields, name, time, name, time.
                    return ("LOGNAMES", string.Join(ListSeparator, Directory.GetFiles(ElementalTool.FolderLogs).Order()
                        .Select(f => Path.GetFileName(f) + ListSeparator + File.GetLastWriteTime(f).ToString("g", CultureInfo.InvariantCulture))), false);
                case "DELETEOLDLOGS":
                    lock (logGate)
                    {
                        // CurrentLog is evaluated for each file, so today's log is kept and every
                        // other file in the folder is deleted.
                        foreach (string log in Directory.GetFiles(ElementalTool.FolderLogs).Where(f => f != CurrentLog))
                        {
                            File.Delete(log);
                        }
                    }
                    return ("OK", null, false);
                case "DELETECURRENTLOG":
                    lock (logGate)
                    {
                        File.Delete(CurrentLog);
                    }
                    return ("OK", null, false);
                case "SHOWLOGTAIL":
                    lock (logGate)
                    {
                        // Up to the last 20 lines of today's log; with no log yet the data is
                        // empty.
                        return ("LOGTAIL", File.Exists(CurrentLog) ? string.Join(LineSeparator, File.ReadLines(CurrentLog).TakeLast(20)) : string.Empty, false);
                    }
                case "CHECKUPDATES":
                    // Any network or parse failure inside reaches the catch below and becomes an
                    // ERROR reply.
                    return await CheckUpdatesAsync().ConfigureAwait(false);
                case "GETSERVERFOLDERS":
                    return ("SERVERFOLDERS", string.Join(
                        EntrySeparator,
                        $"Application: {ElementalTool.FolderApplication}",
                        $"Settings: {ElementalTool.FolderSettings}",
                        $"Logs: {ElementalTool.FolderLogs}",
                        $"Plugins: {ElementalTool.FolderPlugins}",
                        $"Languages: {ElementalTool.FolderLanguages}",
                        $"Local data: {ElementalTool.FolderLocalData}",
                        $"Temporary: {ElementalTool.FolderTemporary}"), false);
                case "RESTARTSERVER":
                    return ("ABOUTTORESTART", null, true);
                default:
                    return ("ERROR", $"Unknown command: {command}", false);
            }
        }
        catch (Exception ex)
        {
            // Every failure of a command, file and protocol errors included, is answered instead
            // of ending the connection, and no restart follows.
            return ("ERROR", ex.Message, false);
        }
    }

    /// <summary>
    /// Fetches the release description at the configured UpdateUrl and compares its version with
    /// this daemon's.
    /// </summary>
    private async Task<(string Reply, string? Data, bool Restart)> CheckUpdatesAsync()
    {
        // Read from the host's configuration, not from the settings file.
        string? url = configuration["UpdateUrl"];
        if (string.IsNullOrWhiteSpace(url))
        {
            return ("ERROR", "No update address is configured (UpdateUrl).", false);
        }
        using HttpClient http = new();
        UpdateClass update = new();
        // GetStringAsync throws on a failed request, and the text must be JSON of an UpdateClass.
        update.Deserialize(await http.GetStringAsync(new Uri(url)).ConfigureAwait(false));
        // Versions compare component by component: a release of "1.0.1" is newer than "1.0.00",
        // which parses as 1.0.0; an empty or malformed version throws.
        return Version.Parse(update.Version) > Version.Parse(OwnVersion)
            ? ("NEWVERSION", update.Serialize(), false)
            : ("NONEWVERSION", null, false);
    }

    /// <summary>
    /// Closes a honeypot connection at once, then logs it as excluded, or as a hit whose plugins
    /// run.
    /// </summary>
    private async Task HandleHitAsync(TcpClient client, Honey honey)
    {
        // The address is read before the client is disposed, and the connection closes before any
        // check or plugin, so the remote end sees it accepted and then closed at once.
        IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        client.Dispose();
        // An IPv4 client reached through an IPv6 socket shows up as an IPv4-mapped address;
        // mapping it back lets IPv4 exclusions match and gives plugins the plain form.
        if (remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }
        // The honeypot's own exclusions and the global ones are checked together, and the global
        // ones are read live from settings.
        if (honey.Exceptions.Concat(settings.GlobalExceptions.Values).Any(entry => IsExcluded(remote, entry)))
        {
            Log($"Excluded connection from {remote} to port {honey.Port}.");
            return;
        }
        Log($"Hit from {remote} to port {honey.Port}.");
        // A "*" anywhere in the list runs every plugin found at the moment of the hit, in name
        // order.
        IEnumerable<string> plugins = honey.Plugins.Contains("*") ? PluginIds() : honey.Plugins;
        if (honey.ParallelExecution)
        {
            // RunPluginAsync catches its own failures, so one failing plugin neither faults
            // WhenAll nor stops the others.
            await Task.WhenAll(plugins.Select(id => RunPluginAsync(id, remote, honey.Port))).ConfigureAwait(false);
            return;
        }
        // Otherwise each plugin starts only after the one before it has exited.
        foreach (string id in plugins)
        {
            await RunPluginAsync(id, remote, honey.Port).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An exclusion is an address equal to the remote one, or a CIDR range that holds it.
    /// </summary>
    private static bool IsExcluded(IPAddress remote, string entry) =>
        IPAddress.TryParse(entry, out IPAddress? address)
        ? address.Equals(remote)
        : IPNetwork.TryParse(entry, out IPNetwork network) && network.Contains(remote);

    /// <summary>
    /// Runs a plugin with the remote address, the local port and its settings file; a plugin that
    /// fails to start or exits non-zero is logged.
    /// </summary>
    private async Task RunPluginAsync(string id, IPAddress remote, int port)
    {
        try
        {
            // The id is the file name in the plugins folder, and UseShellExecute false starts that
            // file itself as a process.
            ProcessStartInfo start = new(Path.Combine(ElementalTool.FolderPlugins, id)) { UseShellExecute = false };
            // ArgumentList passes each value as its own argument, so no quoting is needed: the
            // remote address, the honeypot port, then the settings file path, which may not exist
            // yet.
            start.ArgumentList.Add(remote.ToString());
            start.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(PluginSettingsFile(id));
            using Process process = Process.Start(start)!;
            // Waiting here is what makes sequential execution wait for each plugin.
            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                Log($"The plugin {id} exited with code {process.ExitCode}.");
            }
        }
        catch (Exception ex)
        {
            Log($"The plugin {id} could not start: {ex.Message}");
        }
    }

    /// <summary>
    /// A plugin is an executable file in the plugins folder; its id is its file name.
    /// </summary>
    private static string[] PluginIds() =>
        Directory.GetFiles(ElementalTool.FolderPlugins)
            .Where(f => OperatingSystem.IsWindows() || (File.GetUnixFileMode(f) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0)
            .Select(f => Path.GetFileName(f))
            .Order()
            .ToArray();

    /// <summary>
    /// File names only, sorted, so replies list them in a stable order.
    /// </summary>
    private static string[] FileNames(string folder, string pattern) =>
        Directory.GetFiles(folder, pattern).Select(f => Path.GetFileName(f)).Order().ToArray();

    /// <summary>
    /// GETLISTS strips this extension off again to give list names.
    /// </summary>
    private static string ListFile(string name) => Path.Combine(ElementalTool.FolderSettings, name + ".list");

    /// <summary>
    /// The path that GETPLUGINSETTING reads, SETPLUGINSETTINGS writes and each plugin run receives.
    /// </summary>
    private static string PluginSettingsFile(string id) => Path.Combine(ElementalTool.FolderSettings, id + ".settings");

    /// <summary>
    /// Callers that change settings hold gate, so the object is not changing while it is written.
    /// </summary>
    private void SaveSettings() => File.WriteAllText(SettingsFile, settings.Serialize());

    /// <summary>
    /// Carries only the port and the language out of the settings; written by Start and
    /// SETLANGUAGE.
    /// </summary>
    private void WriteFlags() =>
        File.WriteAllText(ElementalTool.FileNameStaticFlags, new IpcFlags { PreferredLanguage = settings.Language, PreferredPort = settings.IpcPort }.Serialize());

    /// <summary>
    /// Appends a line, starting with its time, to the log of the day.
    /// </summary>
    private void Log(string message)
    {
        // Without the lock, appends from concurrent hits and commands could collide on the same
        // file.
        lock (logGate)
        {
            // Local time, so a line's date and its file's name agree; AppendAllText creates the
            // day's file when it is missing.
            File.AppendAllText(CurrentLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
    }
}
