/*
 * Interactive console client that administers a server process over a loopback TCP connection. The
 * constructor switches the console to UTF-8, loads English strings and gathers the public command
 * names for tab completion. StartClientAsync reads the port and language from a flags file, checks
 * elevation, connects, logs in with HELLO, and then loops: ReadLineWithPrompt reads a line and
 * ExecuteCommand dispatches it. Every server-backed command goes through
 * SendAndReceiveCommandResponseAsync, which sends one request and then reads one length-prefixed
 * reply. Editing commands first fetch the current settings via ShowSettingsAsync, and an
 * ABOUTTORESTART reply makes ExecuteCommand return false, which ends the session. Dispose restores
 * the console encodings that were in effect before the constructor changed them.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Globalization;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Text;
using Brilara.Honeypot.Classes;
using Brilara.Honeypot.Client.Classes;
using Brilara.Honeypot.Enumerations;
using Brilara.Honeypot.Exceptions;

namespace Brilara.Honeypot.Client;
/// <summary>
/// Holds per-session console state: the original encodings, the command history and the completion
/// list. Dispose it when the session ends so the console encodings are put back.
/// </summary>
public class ClientWorker : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these two fields capture the
    /// encodings in effect before the constructor switches both to UTF-8. Dispose writes them back.
    /// </summary>
    private readonly Encoding outputEncodingOriginal = Console.OutputEncoding;
    private readonly Encoding inputEncodingOriginal = Console.InputEncoding;
    /// <summary>
    /// Command names offered by Tab completion. The constructor fills this list once from
    /// CommandList's string constants, leaving out names that carry the internal flag.
    /// </summary>
    private readonly List<string> availableCommands;
    /// <summary>
    /// Entered lines, oldest first. ReadLineWithPrompt caps the count at
    /// ClientConstants.CommandBufferSize, and the Up and Down arrows walk through the list.
    /// </summary>
    private readonly List<string> commandBuffer = new();
    /// <summary>
    /// Position in commandBuffer of the entry last recalled by an arrow key. It is reset to 0 after
    /// every Enter. A following Up press steps to -1, which wraps to the newest entry, so the first
    /// Up recalls the last line typed.
    /// </summary>
    private int bufferIndex = -1;
    private readonly Translator translator;

    public ClientWorker()
    {
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = Encoding.UTF8;
        ElementalTool.EnsurePaths(false);
        // The same Translator instance supplies every message in this class and is reloaded in
        // place when the language changes.
        translator = Translator.Instance;
        // English is loaded first and unconditionally, so messages printed before the flags file
        // is read, such as a failure to read it, still have strings. WorkerAsync swaps in the
        // preferred language afterwards.
        translator.LoadCurrent(ElementalTool.GetLanguageFilePath("english"));

        // Only const string fields qualify (IsLiteral and not IsInitOnly), so static readonly
        // fields and constants of other types are ignored. The names are sorted with the default
        // string comparer before filtering.
        availableCommands = typeof(CommandList).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
            .Select(f => (string)f.GetValue(null)!)
            .OrderBy(x => x)
            .ToList();
        // Walks backwards so that RemoveAt never shifts an unvisited element into the current
        // index. A forward loop would skip the entry after each removed one. The prefix test
        // ignores case.
        for (int i = availableCommands.Count - 1; i >= 0; i--)
        {
            if (availableCommands[i].StartsWith(ClientConstants.InternalCommandFlag, StringComparison.OrdinalIgnoreCase))
            {
                availableCommands.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Public entry point. It returns when the session ends for any reason, including a failed
    /// elevation check or a failed connection attempt.
    /// </summary>
    public async Task StartClientAsync()
    {
        await WorkerAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one line key by key with echo off (intercept: true), so every character the user sees
    /// is written by this method. Enter returns the typed text and records it in history. Backspace
    /// erases one character, Up and Down swap in history entries, and Tab completes or lists
    /// commands. After a listing the method returns an empty string, which WorkerAsync skips, so
    /// the user gets a fresh prompt.
    /// </summary>
    private string ReadLineWithPrompt()
    {
        Console.Write(ClientConstants.Prompt);
        var buffer = new StringBuilder();

        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                // Console echo is suppressed, so the newline after Enter has to be written
                // explicitly.
                Console.WriteLine();
                // Drops the oldest entries until there is room for one more, so after the add the
                // history holds at most CommandBufferSize lines. Every Enter is recorded,
                // including an empty line. Example: with a size of 3 and history [a, b, c],
                // entering d leaves [b, c, d].
                if(commandBuffer.Count >= ClientConstants.CommandBufferSize)
                {
                    do
                    {
                        commandBuffer.RemoveAt(0);
                    } while (commandBuffer.Count >= ClientConstants.CommandBufferSize);
                }
                commandBuffer.Add(buffer.ToString());
                bufferIndex = 0;
                return buffer.ToString();
            }
            else if (key.Key == ConsoleKey.Backspace)
            {
                // A character is removed only when one exists, so Backspace on an empty line does
                // nothing and the prompt stays intact.
                if (buffer.Length > 0)
                {
                    buffer.Remove(buffer.Length - 1, 1);
                    // BackKeyTwice is written once per removed character to erase it from the
                    // screen. The arrow and Tab branches write it in a loop for the same purpose.
                    Console.Write(ClientConstants.BackKeyTwice);
                }
            }
            else
            {
                //Arrowup and arrowdown are for command buffer
                if (key.Key == ConsoleKey.UpArrow && commandBuffer.Count > 0)
                {
                    // Captures the length of the text on screen before the buffer is replaced, so
                    // exactly that many characters are erased.
                    int clearCount = buffer.Length;
                    // Up steps toward older entries and wraps from the oldest to the newest.
                    // Example: with three entries and bufferIndex 0, Up gives -1, which wraps to
                    // 2.
                    bufferIndex--;
                    if (bufferIndex < 0)
                    {
                        bufferIndex = commandBuffer.Count - 1;
                    }
                    buffer.Clear();
                    buffer.Append(commandBuffer[bufferIndex]);
                    for (int j = 0; j < clearCount; j++)
                    {
                        Console.Write(ClientConstants.BackKeyTwice);
                    }
                    Console.Write(commandBuffer[bufferIndex]);
                }
                if (key.Key == ConsoleKey.DownArrow && commandBuffer.Count > 0)
                {
                    int clearCount = buffer.Length;
                    // Down steps toward newer entries and wraps from the newest back to index 0.
                    // Example: with three entries, index 2 becomes 3, which wraps to 0.
                    bufferIndex++;
                    if (bufferIndex > commandBuffer.Count - 1)
                    {
                        bufferIndex = 0;
                    }
                    buffer.Clear();
                    buffer.Append(commandBuffer[bufferIndex]);
                    for (int j = 0; j < clearCount; j++)
                    {
                        Console.Write(ClientConstants.BackKeyTwice);
                    }
                    Console.Write(commandBuffer[bufferIndex]);
                }
                // With text typed, Tab does one of three things: no match leaves the line alone,
                // one match completes it in place, and several matches are listed. On an empty
                // line, Tab lists every command.
                if (key.Key == ConsoleKey.Tab)
                {
                    int clearCount = buffer.Length;
                    if (clearCount > 0)
                    {
                        // Uses an ordinal prefix match, so completion is case-sensitive and a
                        // lowercase prefix will not match a command that starts with an uppercase
                        // letter.
                        List<string> matches = availableCommands.Where(x => x.StartsWith(buffer.ToString(), StringComparison.Ordinal)).ToList();
                        if (matches.Count == 0)
                        {
                            // The continue keeps reading keys without changing the line, so this
                            // Tab is ignored.
                            continue;
                        }
                        else if (matches.Count > 1)
                        {
                            Console.WriteLine();
                            Console.WriteLine();
                            foreach (string match in matches)
                            {
                                Console.WriteLine(match);
                            }
                            Console.WriteLine();
                            // Returning empty after the listing discards the partial text, and
                            // that text is not added to history. The caller skips empty input, so
                            // the next prompt starts on a blank line.
                            return string.Empty;
                        }
                        else
                        {
                            // The sole match replaces the typed prefix: the old text is erased and
                            // the full command name is written, so the user can keep typing
                            // arguments or press Enter.
                            buffer.Clear();
                            buffer.Append(matches[0]);
                            for (int j = 0; j < clearCount; j++)
                            {
                                Console.Write(ClientConstants.BackKeyTwice);
                            }
                            Console.Write(matches[0]);
                        }
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine();
                        foreach (string match in availableCommands)
                        {
                            Console.WriteLine(match);
                        }
                        Console.WriteLine();
                        return string.Empty;
                    }
                }
                //Add letter
                if (!char.IsControl(key.KeyChar))
                {
                    buffer.Append(key.KeyChar);
                    Console.Write(key.KeyChar);
                }
            }
        }
    }

    /// <summary>
    /// Runs one session: read flags, switch language, check elevation, connect, log in, then loop
    /// over commands. A command returning false cancels the token source and breaks the loop. The
    /// finally block cancels it and closes the client on every exit path after the connection
    /// succeeds.
    /// </summary>
    private async Task WorkerAsync()
    {
        using CancellationTokenSource cts = new();
        CancellationToken token = cts.Token;
        // Read before anything else because the flags supply both the language and the port to
        // connect to.
        IpcFlags ipcFlags = ReadIpcFlags();

        // Exact, case-sensitive comparison. English is already loaded by the constructor, so only
        // other languages trigger a reload.
        if (ipcFlags.PreferredLanguage != "english")
        {
            translator.LoadCurrent(ElementalTool.GetLanguageFilePath(ipcFlags.PreferredLanguage));
        }

        // Without elevation the client stops here, before any connection is opened.
        if (!ElementalTool.IsElevated)
        {
            Console.WriteLine(translator[501]);
            return;
        }

        using TcpClient client = new();
        try
        {
            // Waits at most 500 ms for the connect task. If it has not finished by then, the port
            // is reported and the method returns. If the task faults within that time, Wait throws
            // an AggregateException, which is handled by the catch below.
            bool connected = client.ConnectAsync(new IPEndPoint(IPAddress.Loopback, ipcFlags.PreferredPort)).Wait(500);
            if (!connected)
            {
                Console.WriteLine(translator.FormatString(502, [ipcFlags.PreferredPort.ToString(CultureInfo.CurrentCulture)]));
                return;
            }
            // The product name and version are fixed strings here, matching those in ShowVersion
            // and CheckForUpdatesAsync.
            Console.WriteLine(translator.FormatString(504, ["Brilara Honeypot", "1.0.00"]));
            Console.WriteLine(translator[505]);
            Console.WriteLine();
        }
        catch (Exception ex)
        {
            // Uses the same message as the timeout case, filled with the exception text instead of
            // the port.
            Console.WriteLine(translator.FormatString(502, [ex.Message]));
            cts.Cancel();
            client.Close();
            return;
        }

        using NetworkStream stream = client.GetStream();
        try
        {
            //Login
            if (!await ExecuteCommand([CommandList.CmdHello], stream, token).ConfigureAwait(false))
            {
                // The session must begin with a successful HELLO. On any other reply the user is
                // told, and the finally block closes the connection.
                Console.WriteLine(translator[518]);
                return;
            }

            string? input;
            // Only this method cancels the token, so in practice the loop ends through the break
            // below or through an exception.
            while (!token.IsCancellationRequested)
            {
                // Blocks on the console. Cancellation is checked only between lines, never while
                // the user is typing.
                input = ReadLineWithPrompt();

                if (string.IsNullOrWhiteSpace(input))
                {
                    continue;
                }

                // Trims the ends and splits on single spaces, so arguments are positional: "x 5"
                // gives ["x", "5"], while two spaces between words leave an empty element between
                // them.
                string[] command = input.Trim().Split(" ");
                // A false result means quit, a failed login or a server restart, and each of these
                // stops the loop.
                if (!await ExecuteCommand(command, stream, token).ConfigureAwait(false))
                {
                    cts.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation and a disposed stream end the session quietly. Any other exception,
            // such as an IpcProtocolException from a malformed reply, prints message 507 first.
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            Console.WriteLine(translator.FormatString(507, [ex.Message]));
            return;
        }
        finally
        {
            // Runs on every path inside this try, including the early return after a failed login.
            cts.Cancel();
            client.Close();
        }
    }

    /// <summary>
    /// Dispatches on the first word with an exact, case-sensitive match against the CommandList
    /// constants. It returns false to end the session for quit or exit, for a failed login, and
    /// whenever a helper reports that the server is about to restart. Everything else returns true
    /// and the loop prompts again. Exceptions from helpers are not caught here; they propagate to
    /// WorkerAsync.
    /// </summary>
    private async Task<bool> ExecuteCommand(string[] command, NetworkStream stream, CancellationToken token)
    {
        switch (command[0])
        {
            case CommandList.CmdQuit:
            case CommandList.CmdExit:
                return false;
            case CommandList.CmdClearScreen:
                Console.Clear();
                break;
            case CommandList.CmdShowPlugins:
                await ShowPluginsAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdHelp:
                ShowHelpFile();
                break;
            // RestartServerAsync and the other editing helpers return true once the server has
            // replied ABOUTTORESTART. The connection is about to go away, so the session is ended
            // rather than continued.
            case CommandList.CmdRestartServer:
                if (await RestartServerAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdShowLogInfo:
                await ShowLogInfoAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdDeleteOldLogs:
                await DeleteOldLogsAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdDeleteCurrentLog:
                await DeleteCurrentLogAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdShowLogTail:
                await ShowLogTailAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdShowVersion:
                ShowVersion();
                break;
            case CommandList.CmdCheckForUpdates:
                await CheckForUpdatesAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdShowServerDirectories:
                await ShowServerDirectoriesAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdShowClientDirectories:
                ShowClientDirectories();
                break;
            case CommandList.CmdClearList:
                if (await ClearCurrentListAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdShowList:
                await ShowListAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdEditHoneypot:
                // A missing index prints 579 and a non-numeric one prints 580. Both keep the
                // session running.
                if (command.Length <= 1)
                {
                    Console.WriteLine(translator[579]);
                    Console.WriteLine();
                    break;
                }
                int indexToEdit;
                try
                {
                    // Parses with the current culture, and any failure, including overflow, is
                    // caught below. Negative numbers pass this step and are rejected by the range
                    // check inside EditHoneypotAsync.
                    indexToEdit = Convert.ToInt32(command[1], CultureInfo.CurrentCulture);
                }
                catch
                {
                    Console.WriteLine(translator[580]);
                    Console.WriteLine();
                    break;
                }
                if (await EditHoneypotAsync(stream, indexToEdit, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdAddHoneypot:
                if (await AddHoneypotAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdShowSettings:
                await ShowSettingsAsync(stream, true, token).ConfigureAwait(false);
                break;
            case CommandList.CmdEditSettingsIpcPort:
                if (await EditSettingsIpcPortAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdAddToGlobalExclusions:
                if (await AddToGlobalExclusionsAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdClearGlobalExclusions:
                if (await ClearGlobalExclusionsAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdDeleteGlobalExclusions:
                if (await DeleteGlobalExclusionsAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdSetDefaultSettings:
                if (await SetDefaultSettingsAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdGetPluginSettings:
                // Plugin commands need an identifier as the second word. It is passed on exactly
                // as typed.
                if (command.Length <= 1)
                {
                    Console.WriteLine(translator[600]);
                    Console.WriteLine();
                    break;
                }
                await GetPluginSettingsAsync(stream, command[1], token).ConfigureAwait(false);
                break;
            case CommandList.CmdSetPluginSettings:
                if (command.Length <= 1)
                {
                    Console.WriteLine(translator[600]);
                    Console.WriteLine();
                    break;
                }
                if (await SetPluginSettingsAsync(stream, command[1], token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            case CommandList.CmdEditSettingsLanguage:
                await EditSettingsLanguageAsync(stream, token).ConfigureAwait(false);
                break;
            case CommandList.CmdSetCurrentList:
                if (await SetActiveListAsync(stream, token).ConfigureAwait(false))
                {
                    return false;
                }
                break;
            //Login message
            case CommandList.CmdHello:
                // WorkerAsync sends CmdHello once automatically. Typing it later runs Login again,
                // and a non-OK reply then ends the session.
                return await Login(stream, token).ConfigureAwait(false);
            default:
                // Unknown words print message 506 and keep the session running.
                Console.WriteLine(translator[506]);
                Console.WriteLine();
                break;
        }
        return true;
    }

    /// <summary>
    /// Prints locally without contacting the server.
    /// </summary>
    private static void ShowVersion()
    {
        Console.WriteLine();
        Console.WriteLine("Brilara Honeypot 1.0.00");
        Console.WriteLine();
    }

    /// <summary>
    /// Public, unlike most helpers, and sends RESTARTSERVER with no parameters. On ABOUTTORESTART
    /// it prints message 526 and waits for Enter before returning true, so the message stays
    /// visible before the caller ends the session. Any other reply returns false and prints only a
    /// blank line.
    /// </summary>
    public async Task<bool> RestartServerAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "RESTARTSERVER", null, null, token).ConfigureAwait(false), out _, out _);
        if (response == "ABOUTTORESTART")
        {
            Console.WriteLine(translator[526]);
            Console.ReadLine();
            return true;
        }
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Requests ENUMERATELOGS. A LOGNAMES reply carries alternating name and timestamp fields
    /// joined by "&lt;|&gt;". Example: "a.log&lt;|&gt;T1&lt;|&gt;b.log&lt;|&gt;T2" splits into four
    /// items and prints two lines. An odd count means a name without a timestamp and prints 599
    /// instead. Any other reply prints 598 with the reply data.
    /// </summary>
    private async Task ShowLogInfoAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "ENUMERATELOGS", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "LOGNAMES")
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                Console.WriteLine(translator[588]);
            }
            else
            {
                string[] logData = data.Split("<|>", StringSplitOptions.None);
                if (logData.Length == 0)
                {
                    Console.WriteLine(translator[588]);
                }
                else if (logData.Length % 2 != 0)
                {
                    Console.WriteLine(translator[599]);
                }
                else
                {
                    // Only even indices print, each pairing logData[i] with logData[i + 1]. The
                    // even-count check above guarantees that i + 1 is in range.
                    for (int i = 0; i < logData.Length; i++)
                    {
                        if (i % 2 == 0)
                        {
                            // Timestamps are parsed with the invariant "g" pattern (short date
                            // plus short time) and shown again in the current culture's "g" form.
                            // A field that does not match makes ParseExact throw, which ends the
                            // session through WorkerAsync's general catch.
                            DateTime dateTime = DateTime.ParseExact(logData[i + 1], "g", CultureInfo.InvariantCulture);
                            Console.WriteLine(logData[i] + " " + dateTime.ToString("g", CultureInfo.CurrentCulture));
                        }
                    }
                }
            }
        }
        else
        {
            Console.WriteLine(translator.FormatString(598, [data]));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Requests GETPLUGINSINFO. A PLUGINSINFO reply is split on a fixed multi-character separator
    /// and each part is printed on its own line; a null payload prints one empty line. Any other
    /// reply prints 571.
    /// </summary>
    private async Task ShowPluginsAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETPLUGINSINFO", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "PLUGINSINFO")
        {
            Console.WriteLine(translator[570]);
            Console.WriteLine();
            string[] pluginData = (data ?? string.Empty).Split("<||¿¿¤?||>", StringSplitOptions.None);
            foreach (string item in pluginData)
            {
                Console.WriteLine(item);
            }
            Console.WriteLine();
        }
        else
        {
            Console.WriteLine(translator[571]);
            Console.WriteLine();
        }
    }

    /// <summary>
    /// The header states 20 lines, but that number is only displayed; the SHOWLOGTAIL request
    /// carries no count. Reply lines are split on a fixed separator, and blank ones are skipped.
    /// </summary>
    private async Task ShowLogTailAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator.FormatString(595, [20.ToString(CultureInfo.CurrentCulture)]));
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SHOWLOGTAIL", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "LOGTAIL")
        {
            string[] lineData = data.Split("<#@§  ~  §@#>", StringSplitOptions.None);
            if (lineData.Length == 0)
            {
                Console.WriteLine(translator[596]);
            }
            else
            {
                foreach (string line in lineData)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        Console.WriteLine(line);
                    }
                }
            }
        }
        else
        {
            Console.WriteLine(translator.FormatString(597, [data]));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Asks for confirmation before DELETECURRENTLOG. An empty line or the No word cancels and the
    /// Yes word proceeds. Any other answer waits silently for another line without repeating the
    /// prompt. Only an OK reply counts as success; any other reply prints 594 with the reply data.
    /// </summary>
    private async Task DeleteCurrentLogAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator.FormatString(592, [translator[10], translator[11]]));
        string? input;
        do
        {
            input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return;
            }
            if (IsNo(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return;
            }
        } while (!IsYes(input));

        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "DELETECURRENTLOG", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "OK")
        {
            Console.WriteLine(translator[593]);
        }
        else
        {
            Console.WriteLine(translator.FormatString(594, [data]));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Same confirmation rules as DeleteCurrentLogAsync, followed by DELETEOLDLOGS. OK prints 589,
    /// and anything else prints 590 with the reply data.
    /// </summary>
    private async Task DeleteOldLogsAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator.FormatString(591, [translator[10], translator[11]]));
        string? input;
        do
        {
            input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return;
            }
            if (IsNo(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return;
            }
        } while (!IsYes(input));

        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "DELETEOLDLOGS", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "OK")
        {
            Console.WriteLine(translator[589]);
        }
        else
        {
            Console.WriteLine(translator.FormatString(590, [data]));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Purely local: lists this client process's folders as reported by ElementalTool. The server's
    /// folders come from ShowServerDirectoriesAsync instead.
    /// </summary>
    private void ShowClientDirectories()
    {
        Console.WriteLine();
        Console.WriteLine(translator[612]);
        Console.WriteLine();
        Console.WriteLine(translator.FormatString(613, [ElementalTool.FolderApplication]));
        Console.WriteLine(translator.FormatString(614, [ElementalTool.FolderLanguages]));
        Console.WriteLine(translator.FormatString(615, [ElementalTool.FolderLocalData]));
        Console.WriteLine(translator.FormatString(616, [ElementalTool.FolderTemporary]));
        Console.WriteLine();
    }

    /// <summary>
    /// Requests GETSERVERFOLDERS and prints each separated entry. Any reply other than
    /// SERVERFOLDERS prints only the header and a blank line.
    /// </summary>
    private async Task ShowServerDirectoriesAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator[611]);
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETSERVERFOLDERS", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "SERVERFOLDERS")
        {
            string[] folderData = data.Split("<||¿¿¤?||>", StringSplitOptions.None);
            foreach (string folder in folderData)
            {
                Console.WriteLine(folder);
            }
        }
        Console.WriteLine();
    }

    /// <summary>
    /// NONEWVERSION and NEWVERSION are the only recognized replies; anything else prints 609 with
    /// the data. For a new version, the data is deserialized into UpdateClass, and the version
    /// shown as current is the same fixed string ShowVersion prints.
    /// </summary>
    private async Task CheckForUpdatesAsync(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator[610]);
        Console.WriteLine();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "CHECKUPDATES", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "NONEWVERSION")
        {
            Console.WriteLine(translator[604]);
        }
        else if (response == "NEWVERSION")
        {
            UpdateClass updateInfo = new();
            updateInfo.Deserialize(data);

            Console.WriteLine(translator.FormatString(605, ["1.0.00"]));
            Console.WriteLine(translator.FormatString(606, [updateInfo.Version]));
            // Only the date part is shown, formatted with the current culture's short date pattern
            // "d".
            Console.WriteLine(translator.FormatString(607, [updateInfo.PublishingDate.Date.ToString("d", CultureInfo.CurrentCulture)]));
            if (!string.IsNullOrWhiteSpace(updateInfo.Details))
            {
                Console.WriteLine(translator[608]);
                Console.WriteLine();
                // Normalizes any mix of \r\n, \n or \r to the platform newline before trimming and
                // splitting, so details print line by line without stray carriage returns.
                string[] lines = updateInfo.Details.ReplaceLineEndings(Environment.NewLine).Trim().Split(Environment.NewLine);
                foreach (string line in lines)
                {
                    Console.WriteLine(line);
                }
            }
        }
        else
        {
            Console.WriteLine(translator.FormatString(609, [data]));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Matches the translated Yes word (string 10), trimmed and ignoring case; null, empty or
    /// whitespace input is never yes. IsNo does the same with string 11. Callers handle empty input
    /// first, then test No, then Yes, so an answer matching neither word simply loops.
    /// </summary>
    private bool IsYes(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }
        s = s.Trim();
        return s.Equals(translator[10].Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private bool IsNo(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }
        s = s.Trim();
        return s.Equals(translator[11].Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the active list. After confirmation it sends SAVELIST carrying the serialization of a
    /// newly constructed HoneyList to which nothing has been added. The prompt names the list from
    /// the fetched settings and is repeated for each unrecognized answer. Returns true only on
    /// ABOUTTORESTART. If the settings fetch fails, 557 is printed after ShowSettingsAsync's own
    /// message 513.
    /// </summary>
    private async Task<bool> ClearCurrentListAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            string? input;
            do
            {
                Console.WriteLine(translator.FormatString(586, [settings.HoneypotList, translator[10], translator[11]]));
                input = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
                input = input.Trim();
                if (IsNo(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
            } while (!IsYes(input));

            using HoneyList honeyPots = new();
            // Exceptions from serializing or from the exchange, including IpcProtocolException,
            // are caught and reported with 542, so the session continues instead of ending in
            // WorkerAsync.
            try
            {
                string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SAVELIST", honeyPots.Serialize(), null, token).ConfigureAwait(false), out string? data, out _);
                if (response == "ABOUTTORESTART")
                {
                    Console.WriteLine(translator[526]);
                    Console.ReadLine();
                    return true;
                }
                else
                {
                    Console.WriteLine(translator.FormatString(569, [data ?? string.Empty]));
                    Console.WriteLine();
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(translator.FormatString(542, [ex.Message]));
                Console.WriteLine();
                return false;
            }
        }
        Console.WriteLine(translator[557]);
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Edits the entry at the given index in the active list. It fetches the settings and the list,
    /// checks the index, then prompts for every field while showing the old value through string
    /// 583. The answers build a new Honey, which ReplaceHoney swaps in before the whole list is
    /// sent back with SAVELIST. Any empty answer cancels, and nothing is sent. The index is the one
    /// ShowListAsync prints.
    /// </summary>
    private async Task<bool> EditHoneypotAsync(NetworkStream stream, int index, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETLIST", null, null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "LIST")
            {
                using HoneyList honeyPots = new();
                // The try covers deserializing, every prompt and the SAVELIST exchange. Any
                // exception prints 542 and returns false, so the session stays open.
                try
                {
                    honeyPots.Deserialize(data);
                    // Accepts 0 through Length - 1. Example: with three entries, both 3 and -1
                    // print 581 and return.
                    if (index < 0 || index > honeyPots.HiveSnapshot.Length - 1)
                    {
                        Console.WriteLine(translator[581]);
                        Console.WriteLine();
                        return false;
                    }
                    Honey honey = honeyPots.HiveSnapshot[index];
                    // A new Honey is filled from the answers, and the old entry is only read for
                    // display. Its exception and plugin lists are therefore not copied and must be
                    // typed again to be kept.
                    Honey newHoney = new();
                    string? input;
                    Console.WriteLine(translator.FormatString(582, [settings.HoneypotList]));
                    while (true)
                    {
                        Console.WriteLine(translator[558]);
                        Console.WriteLine(translator.FormatString(583, [honey.Port.ToString(CultureInfo.CurrentCulture)]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        try
                        {
                            // Accepts any positive int; the only upper bound is int overflow,
                            // which is caught below. Zero, negative numbers and non-numbers print
                            // 559 and ask again.
                            newHoney.Port = Convert.ToInt32(input.Trim(), CultureInfo.CurrentCulture);
                            if(newHoney.Port <= 0)
                            {
                                Console.WriteLine(translator[559]);
                                continue;
                            }
                            break;
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine(translator[559]);
                        }
                        catch (OverflowException)
                        {
                            Console.WriteLine(translator[559]);
                        }
                    }
                    input = null;
                    while (true)
                    {
                        Console.WriteLine(translator[561]);
                        Console.WriteLine(translator.FormatString(583, [honey.Address]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        // "*" maps to IPAddress.Any and "*6" to IPAddress.IPv6Any, both stored as
                        // their string forms. Any other text must parse as an IP address and is
                        // then stored as typed. A parse failure prints 562 and asks again.
                        if (input.Equals("*", StringComparison.OrdinalIgnoreCase))
                        {
                            newHoney.Address = IPAddress.Any.ToString();
                            break;
                        }
                        if(input.Equals("*6", StringComparison.OrdinalIgnoreCase))
                        {
                            newHoney.Address = IPAddress.IPv6Any.ToString();
                            break;
                        }
                        try
                        {
                            _ = IPAddress.Parse(input);
                            newHoney.Address = input;
                            break;
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine(translator[562]);
                        }
                    }
                    input = null;
                    while (true)
                    {
                        Console.WriteLine(translator.FormatString(563, [translator[10], translator[11]]));
                        // BoolToYesNo shows the old flag as the translated Yes or No word, the
                        // same words the answer is checked against.
                        Console.WriteLine(translator.FormatString(583, [BoolToYesNo(honey.Enabled)]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (IsYes(input))
                        {
                            newHoney.Enabled = true;
                            break;
                        }
                        if (IsNo(input))
                        {
                            newHoney.Enabled = false;
                            break;
                        }
                    }
                    while (true)
                    {
                        Console.WriteLine(translator.FormatString(564, [translator[10], translator[11]]));
                        Console.WriteLine(translator.FormatString(583, [BoolToYesNo(honey.ParallelExecution)]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (IsYes(input))
                        {
                            newHoney.ParallelExecution = true;
                            break;
                        }
                        if (IsNo(input))
                        {
                            newHoney.ParallelExecution = false;
                            break;
                        }
                    }
                    // Lists the old exceptions for reference, or 545 when there are none, before
                    // collecting the new list.
                    Console.WriteLine(translator[584]);
                    if (honey.Exceptions.Count == 0)
                    {
                        Console.WriteLine(translator[545]);
                    }
                    else
                    {
                        foreach (string item in honey.Exceptions)
                        {
                            Console.WriteLine(item);
                        }
                    }
                    Console.WriteLine(translator[565]);
                    input = null;
                    while (true)
                    {
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        if (IPAddress.TryParse(input, out _))
                        {
                            newHoney.Exceptions.Add(input);
                            Console.WriteLine(translator[566]);
                            continue;
                        }
                        if (IPNetwork.TryParse(input, out _))
                        {
                            newHoney.Exceptions.Add(input);
                            Console.WriteLine(translator[566]);
                            continue;
                        }
                        else
                        {
                            Console.WriteLine(translator[567]);
                        }
                    }
                    input = null;
                    Console.WriteLine(translator[585]);
                    if (honey.Plugins.Count == 0)
                    {
                        Console.WriteLine(translator[545]);
                    }
                    else
                    {
                        foreach (string item in honey.Plugins)
                        {
                            Console.WriteLine(item);
                        }
                    }
                    Console.WriteLine(translator[568]);
                    while (true)
                    {
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        // "*" is stored and also ends input, so "a", "b", "*" gives the list a, b,
                        // *. A "." ends input without adding anything. Plugin names are not
                        // checked here.
                        if (input == "*")
                        {
                            newHoney.Plugins.Add(input);
                            break;
                        }
                        newHoney.Plugins.Add(input);
                    }
                    // Only at this point is the list changed. The whole serialized list is sent,
                    // so the server receives every entry, not just the edited one.
                    honeyPots.ReplaceHoney(newHoney, index);
                    response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SAVELIST", honeyPots.Serialize(), null, token).ConfigureAwait(false), out string? resultData, out _);
                    if (response == "ABOUTTORESTART")
                    {
                        Console.WriteLine(translator[526]);
                        Console.ReadLine();
                        return true;
                    }
                    else
                    {
                        Console.WriteLine(translator.FormatString(569, [resultData ?? string.Empty]));
                        Console.WriteLine();
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(translator.FormatString(542, [ex.Message]));
                    Console.WriteLine();
                    return false;
                }
            }
            Console.WriteLine(translator[557]);
            Console.WriteLine();
            return false;
        }
        // ShowSettingsAsync has already printed its failure message, so only a blank line follows.
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Returns the translated Yes word (string 10) for true and the No word (string 11) for false.
    /// </summary>
    private string BoolToYesNo(bool value) => value ? translator[10] : translator[11];

    /// <summary>
    /// Uses the same prompts and validation as EditHoneypotAsync, but shows no old values. The new
    /// Honey is appended with AddHoney and the full list is sent with SAVELIST. Returns true only
    /// when the server replies ABOUTTORESTART.
    /// </summary>
    private async Task<bool> AddHoneypotAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETLIST", null, null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "LIST")
            {
                using HoneyList honeyPots = new();
                try
                {
                    honeyPots.Deserialize(data);
                    Console.WriteLine(translator.FormatString(556, [settings.HoneypotList]));
                    Honey honey = new();
                    string? input = null;
                    while (true)
                    {
                        Console.WriteLine(translator[558]);
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        try
                        {
                            honey.Port = Convert.ToInt32(input.Trim(), CultureInfo.CurrentCulture);
                            if (honey.Port <= 0)
                            {
                                Console.WriteLine(translator[559]);
                                continue;
                            }
                            break;
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine(translator[559]);
                        }
                        catch (OverflowException)
                        {
                            Console.WriteLine(translator[559]);
                        }
                    }
                    input = null;
                    while (true)
                    {
                        Console.WriteLine(translator[561]);
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (input.Equals("*", StringComparison.OrdinalIgnoreCase))
                        {
                            honey.Address = IPAddress.Any.ToString();
                            break;
                        }
                        if (input.Equals("*6", StringComparison.OrdinalIgnoreCase))
                        {
                            honey.Address = IPAddress.IPv6Any.ToString();
                            break;
                        }
                        try
                        {
                            _ = IPAddress.Parse(input);
                            honey.Address = input;
                            break;
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine(translator[562]);
                        }
                    }
                    input = null;
                    while (true)
                    {
                        Console.WriteLine(translator.FormatString(563, [translator[10], translator[11]]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (IsYes(input))
                        {
                            honey.Enabled = true;
                            break;
                        }
                        if (IsNo(input))
                        {
                            honey.Enabled = false;
                            break;
                        }
                    }
                    while (true)
                    {
                        Console.WriteLine(translator.FormatString(564, [translator[10], translator[11]]));
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (IsYes(input))
                        {
                            honey.ParallelExecution = true;
                            break;
                        }
                        if (IsNo(input))
                        {
                            honey.ParallelExecution = false;
                            break;
                        }
                    }
                    Console.WriteLine(translator[565]);
                    input = null;
                    while (true)
                    {
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            return false;
                        }
                        input = input.Trim();
                        if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        if (IPAddress.TryParse(input, out _))
                        {
                            honey.Exceptions.Add(input);
                            Console.WriteLine(translator[566]);
                            continue;
                        }
                        if (IPNetwork.TryParse(input, out _))
                        {
                            honey.Exceptions.Add(input);
                            Console.WriteLine(translator[566]);
                            continue;
                        }
                        else
                        {
                            Console.WriteLine(translator[567]);
                        }
                    }
                    input = null;
                    Console.WriteLine(translator[568]);
                    while (true)
                    {
                        input = Console.ReadLine();
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            Console.WriteLine(translator[533]);
                            Console.WriteLine();
                            return false;
                        }
                        input = input.Trim();
                        if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        if (input == "*")
                        {
                            honey.Plugins.Add(input);
                            break;
                        }
                        honey.Plugins.Add(input);
                    }
                    honeyPots.AddHoney(honey);
                    response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SAVELIST", honeyPots.Serialize(), null, token).ConfigureAwait(false), out string? resultData, out _);
                    if (response == "ABOUTTORESTART")
                    {
                        Console.WriteLine(translator[526]);
                        Console.ReadLine();
                        return true;
                    }
                    else
                    {
                        Console.WriteLine(translator.FormatString(569, [resultData ?? string.Empty]));
                        Console.WriteLine();
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(translator.FormatString(542, [ex.Message]));
                    Console.WriteLine();
                    return false;
                }
            }
            Console.WriteLine(translator[557]);
            Console.WriteLine();
            return false;
        }
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Sends GETPLUGINSETTING with the identifier as the first parameter. A PLUGINSETTINGS reply is
    /// printed line by line after splitting on the platform newline, or 601 is printed when it is
    /// empty. Any other reply prints its data as is.
    /// </summary>
    private async Task GetPluginSettingsAsync(NetworkStream stream, string pluginId, CancellationToken token)
    {
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETPLUGINSETTING", pluginId, null, token).ConfigureAwait(false), out string? data, out _);
        Console.WriteLine();
        if (response == "PLUGINSETTINGS")
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                Console.WriteLine(translator[601]);
            }
            else
            {
                string[] dataLines = data.Split(Environment.NewLine);
                foreach (string line in dataLines)
                {
                    Console.WriteLine(line);
                }
            }
        }
        else
        {
            Console.WriteLine(data);
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Collects raw lines until a lone "." and sends them joined with the platform newline as the
    /// second parameter of SETPLUGINSETTINGS; the identifier is the first parameter. Lines are kept
    /// untrimmed, and whitespace-only lines are kept too. Example: "a=1", "b=2", "." sends two
    /// lines, a=1 and b=2.
    /// </summary>
    private async Task<bool> SetPluginSettingsAsync(NetworkStream stream, string pluginId, CancellationToken token)
    {
        Console.WriteLine();
        Console.WriteLine(translator[602]);
        Console.WriteLine();
        string? input;
        List<string> data = new();
        while (true)
        {
            input = Console.ReadLine();
            if (string.IsNullOrEmpty(input)) //If empty string, cancel
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return false;
            }
            if (input.Trim() == ".") //A "." surrounded by any number of whitespaces ends the input
            {
                break;
            }
            data.Add(input);
        }
        // Still sent when no lines were entered: typing "." first sends empty settings text.
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SETPLUGINSETTINGS", pluginId, string.Join(Environment.NewLine, data), token).ConfigureAwait(false), out string? resultData, out _);
        if (response == "ABOUTTORESTART")
        {
            Console.WriteLine(translator[526]);
            Console.ReadLine();
            return true;
        }
        // Any reply other than ABOUTTORESTART, including an error, prints 603 with the reply data
        // and keeps the session open.
        Console.WriteLine(translator.FormatString(603, [resultData]));
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Offers the languages the server lists via GETLANGUAGES, sorted and with empty entries
    /// removed, and accepts only an exact, case-sensitive match. The chosen language is loaded into
    /// this client's translator before SETLANGUAGE is sent, so the confirmation (531) or error
    /// (532) already appears in the new language. An empty answer prints 533.
    /// </summary>
    private async Task EditSettingsLanguageAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETLANGUAGES", null, null, token).ConfigureAwait(false), out string? data, out _);
            string dataString = string.Empty;
            if (!string.IsNullOrEmpty(data))
            {
                dataString = data;
            }
            // OrderBy is deferred, so the sequence is sorted again each time it is enumerated:
            // once to print and once to search. Both passes see the same order.
            IOrderedEnumerable<string> languages = dataString.Split("<|>", StringSplitOptions.RemoveEmptyEntries).OrderBy(x => x);
            Console.WriteLine(translator[521]);
            Console.WriteLine(translator[529]);
            Console.WriteLine();
            foreach (string item in languages)
            {
                Console.WriteLine("* " + item);
            }
            Console.WriteLine();
            Console.Write(translator.FormatString(528, [settings.Language]));
            string? input = Console.ReadLine();
            if (!string.IsNullOrWhiteSpace(input))
            {
                input = input.Trim();
                bool found = false;
                foreach (string item in languages)
                {
                    if (item.Equals(input, StringComparison.Ordinal))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Console.WriteLine(translator[530]);
                    Console.WriteLine();
                    return;
                }
                //Load language for current instance
                translator.LoadCurrent(ElementalTool.GetLanguageFilePath(input));
                // The language name goes to the server as the first parameter, and OK is the only
                // success reply.
                response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SETLANGUAGE", input, null, token).ConfigureAwait(false), out string? resStatus, out _);
                if (response == "OK")
                {
                    Console.WriteLine(translator[531]);
                }
                else
                {
                    Console.WriteLine(translator.FormatString(532, [resStatus]));
                }
            }
            else
            {
                Console.WriteLine(translator[533]);
            }
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Changes which list is active. It shows the names returned by GETLISTS and compares the typed
    /// name ignoring case on Windows and exactly elsewhere. A name not in the list needs an
    /// explicit Yes before it is sent. SETLIST with the name follows; ABOUTTORESTART returns true,
    /// and any other reply prints its data.
    /// </summary>
    private async Task<bool> SetActiveListAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            Console.WriteLine(translator[538]);
            Console.WriteLine(translator[539]);
            Console.WriteLine(translator[540]);
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETLISTS", null, null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "LISTS")
            {
                // The split keeps empty entries, so an empty payload shows a single "* " line.
                string[] lists = (data ?? string.Empty).Split("<|>", StringSplitOptions.None);
                Console.WriteLine(translator[534]);
                Console.WriteLine();
                foreach (string item in lists) { Console.WriteLine("* " + item); }
                Console.WriteLine();
                Console.Write(translator.FormatString(536, [settings.HoneypotList]));
                string? input = Console.ReadLine();
                if (!string.IsNullOrWhiteSpace(input))
                {
                    input = input.Trim();
                    bool found = false;
                    foreach (string item in lists)
                    {
                        if (item.Equals(input, ElementalTool.RunningOS == OsTypes.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        string? res;
                        do
                        {
                            // Repeated for each unrecognized answer, and the name shown is the
                            // trimmed input.
                            Console.WriteLine(translator.FormatString(537, [input,translator[10], translator[11]]));
                            res = Console.ReadLine();
                            if (string.IsNullOrWhiteSpace(res))
                            {
                                Console.WriteLine(translator[533]);
                                Console.WriteLine();
                                return false;
                            }
                            if (IsNo(res))
                            {
                                Console.WriteLine(translator[533]);
                                Console.WriteLine();
                                return false;
                            }
                        } while (!IsYes(res));
                    }
                    // The name is sent as typed, after trimming, rather than with the spelling
                    // from the server's list, even when it matched ignoring case.
                    response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SETLIST", input, null, token).ConfigureAwait(false), out string? resData, out _);
                    if (response == "ABOUTTORESTART")
                    {
                        Console.WriteLine(translator[526]);
                        Console.ReadLine();
                        return true;
                    }
                    else
                    {
                        Console.WriteLine(resData);
                        Console.WriteLine();
                    }
                    return false;
                }
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return false;
            }
            Console.WriteLine(translator[535]);
            Console.WriteLine();
            return false;
        }
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Read-only view of the active list. It fetches the settings for the list name, then GETLIST,
    /// and prints each entry with its index, address, port, flags, plugins and exceptions. A reply
    /// other than LIST prints only the heading and a blank line, and a deserialization failure
    /// prints 542 and returns.
    /// </summary>
    private async Task ShowListAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            Console.WriteLine(translator.FormatString(541, [settings.HoneypotList]));
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETLIST", null, null, token).ConfigureAwait(false), out string? data, out _);
            using HoneyList honeyPots = new();
            if (response == "LIST")
            {
                try
                {
                    // A null payload is turned into an empty string before deserializing.
                    honeyPots.Deserialize(data ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(translator.FormatString(542, [ex.Message]));
                    return;
                }
                Console.WriteLine(translator[543]);
                if (honeyPots.HiveSnapshot.Length == 0)
                {
                    Console.WriteLine(translator[545]);
                }
                else
                {
                    for (int i = 0; i < honeyPots.HiveSnapshot.Length; i++)
                    {
                        Console.WriteLine();
                        // This is the index that CmdEditHoneypot expects as its argument.
                        Console.WriteLine(translator.FormatString(544, [i.ToString(CultureInfo.CurrentCulture)]));
                        Honey? honey = honeyPots.HiveSnapshot[i];
                        if (honey is not null)
                        {
                            Console.WriteLine(translator.FormatString(546, [honey.Address]));
                            Console.WriteLine(translator.FormatString(547, [honey.Port.ToString(CultureInfo.CurrentCulture)]));
                            // Booleans are formatted with bool.ToString, so they read True or
                            // False rather than the translated Yes and No words used in the
                            // editors.
                            Console.WriteLine(translator.FormatString(548, [honey.ParallelExecution.ToString(CultureInfo.CurrentCulture)]));
                            Console.WriteLine(translator.FormatString(549, [honey.Enabled.ToString(CultureInfo.CurrentCulture)]));
                            Console.WriteLine(translator[550]);
                            if (honey.Plugins.Count == 0)
                            {
                                Console.WriteLine(translator[551]);
                            }
                            else
                            {
                                for (int j = 0; j < honey.Plugins.Count; j++)
                                {
                                    Console.WriteLine(translator.FormatString(552, [j.ToString(CultureInfo.CurrentCulture), honey.Plugins[j]]));
                                }
                            }
                            Console.WriteLine(translator[553]);
                            if (honey.Exceptions.Count == 0)
                            {
                                Console.WriteLine(translator[554]);
                            }
                            else
                            {
                                for (int j = 0; j < honey.Exceptions.Count; j++)
                                {
                                    Console.WriteLine(translator.FormatString(555, [j.ToString(CultureInfo.CurrentCulture), honey.Exceptions[j]]));
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Resets the settings to the values of a newly constructed Settings object, after
    /// confirmation. Unlike the other confirmations, an unrecognized answer prints hint 626 again.
    /// The reset is sent through the same CHANGEGLOBALEXTENSIONS request the global-exclusion
    /// editors use, carrying the whole serialized object. ABOUTTORESTART returns true, ERROR prints
    /// the data, OK prints nothing extra, and anything else prints 527.
    /// </summary>
    public async Task<bool> SetDefaultSettingsAsync(NetworkStream stream, CancellationToken token)
    {
        Settings settings = new();
        Console.WriteLine();
        Console.WriteLine(translator.FormatString(625, [translator[10], translator[11]]));
        Console.WriteLine();
        string? input;
        while (true)
        {
            input = Console.ReadLine();
            // Uses IsNullOrEmpty, so a whitespace-only answer is trimmed to empty, matches neither
            // word and prints the hint again.
            if (string.IsNullOrEmpty(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return false;
            }
            input = input.Trim();
            if (IsNo(input))
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return false;
            }
            if (IsYes(input))
            {
                break;
            }
            Console.WriteLine(translator.FormatString(626, [translator[10], translator[11]]));
        }
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "CHANGEGLOBALEXTENSIONS", settings.Serialize(), null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "ABOUTTORESTART")
        {
            Console.WriteLine(translator[526]);
            Console.ReadLine();
            return true;
        }
        if (response == "ERROR")
        {
            Console.WriteLine(data);
        }
        else if (response != "OK")
        {
            Console.WriteLine(translator[527]);
        }
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Removes global exclusions by key. The entries are listed as key:value, and each typed number
    /// removes that key from the local settings copy (624 on success, 623 for unknown keys or
    /// non-numbers). Nothing is sent until "." ends input; the whole settings object then goes out
    /// with CHANGEGLOBALEXTENSIONS. An empty line cancels and discards any removals made so far.
    /// </summary>
    private async Task<bool> DeleteGlobalExclusionsAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            Console.WriteLine(translator[618]);
            foreach (KeyValuePair<int, string> item in settings.GlobalExceptions)
            {
                // The keys shown here are the ones to type below.
                Console.WriteLine($"{item.Key}:{item.Value}");
            }
            Console.WriteLine();
            Console.WriteLine(translator[621]);
            Console.WriteLine();
            string? input = null;
            while (true)
            {
                input = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
                input = input.Trim();
                if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                // Parsed with the current culture, so "3" removes key 3 if it exists. Keys are not
                // renumbered after a removal, so the remaining entries keep their keys.
                if (int.TryParse(input, CultureInfo.CurrentCulture, out int key))
                {
                    if (!settings.GlobalExceptions.TryRemove(key, out input))
                    {
                        Console.WriteLine(translator[623]);
                    }
                    else
                    {
                        Console.WriteLine(translator[624]);
                    }
                }
                else
                {
                    Console.WriteLine(translator[623]);
                }
            }
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "CHANGEGLOBALEXTENSIONS", settings.Serialize(), null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "ABOUTTORESTART")
            {
                Console.WriteLine(translator[526]);
                Console.ReadLine();
                return true;
            }
            if (response == "ERROR")
            {
                Console.WriteLine(data);
            }
            else if (response != "OK")
            {
                Console.WriteLine(translator[527]);
            }
            Console.WriteLine();
            return false;
        }
        return false;
    }

    /// <summary>
    /// Shows the exclusions and asks for confirmation with the same cancel rules as the log
    /// deletions. It then empties the collection and sends the whole settings object with
    /// CHANGEGLOBALEXTENSIONS. Reply handling matches SetDefaultSettingsAsync.
    /// </summary>
    private async Task<bool> ClearGlobalExclusionsAsync(NetworkStream stream,CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            Console.WriteLine(translator[618]);
            foreach (KeyValuePair<int, string> item in settings.GlobalExceptions)
            {
                Console.WriteLine($"{item.Key}:{item.Value}");
            }
            Console.WriteLine();

            Console.WriteLine(translator.FormatString(620, [translator[10], translator[11]]));
            Console.WriteLine();
            string? input;
            do
            {
                input = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
                input = input.Trim();
                if (IsNo(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
            } while (!IsYes(input));
            // Clears only after Yes, so a cancelled prompt leaves nothing to send.
            settings.GlobalExceptions.Clear();

            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "CHANGEGLOBALEXTENSIONS", settings.Serialize(), null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "ABOUTTORESTART")
            {
                Console.WriteLine(translator[526]);
                Console.ReadLine();
                return true;
            }
            if (response == "ERROR")
            {
                Console.WriteLine(data);
            }
            else if (response != "OK")
            {
                Console.WriteLine(translator[527]);
            }
            Console.WriteLine();
            return false;
        }
        return false;
    }

    /// <summary>
    /// Adds global exclusions. Each accepted address or range gets the next free integer key, and
    /// the updated settings are sent once "." ends input. An empty line cancels without sending
    /// anything, even if entries were already accepted.
    /// </summary>
    private async Task<bool> AddToGlobalExclusionsAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            // Keys continue from the highest existing key. Example: with keys 1 and 4, new entries
            // get 5, 6 and so on; with no keys, numbering starts at 1. Gaps left by deletions are
            // not reused.
            int nextKey = 0;
            if (!settings.GlobalExceptions.IsEmpty)
            {
                nextKey = settings.GlobalExceptions.Select(x => x.Key).Max();
            }
            nextKey++;
            Console.WriteLine(translator[618]);
            foreach (KeyValuePair<int, string> item in settings.GlobalExceptions)
            {
                Console.WriteLine($"{item.Key}:{item.Value}");
            }
            Console.WriteLine();
            Console.WriteLine(translator[617]);
            Console.WriteLine();
            string? input = null;
            while (true)
            {
                input = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    Console.WriteLine(translator[533]);
                    Console.WriteLine();
                    return false;
                }
                input = input.Trim();
                if (input.Equals(".", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                //Allow IPv4, IPv6 and CIDR ranges
                if (NetTools.IsIp(input) != IpType.None || NetTools.IsValidRange(input))
                {
                    // nextKey always starts above every existing key, so TryAdd never meets a key
                    // already in use.
                    settings.GlobalExceptions.TryAdd(nextKey, input);
                    nextKey++;
                }
                else
                {
                    // Invalid text prints 619 and input continues; nothing is added for it.
                    Console.WriteLine(translator[619]);
                }
            }
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "CHANGEGLOBALEXTENSIONS", settings.Serialize(), null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "ABOUTTORESTART")
            {
                Console.WriteLine(translator[526]);
                Console.ReadLine();
                return true;
            }
            if (response == "ERROR")
            {
                Console.WriteLine(data);
            }
            else if (response != "OK")
            {
                Console.WriteLine(translator[527]);
            }
            Console.WriteLine();
            return false;
        }
        return false;
    }

    /// <summary>
    /// Changes the IPC port stored in the server settings. It shows the current value, accepts any
    /// positive int and sends it with SET_IPC_PORT. Parse errors and non-positive values are
    /// reported through 524 with the exception message, and nothing is sent. The port this client
    /// connects to still comes from the flags file read at startup.
    /// </summary>
    private async Task<bool> EditSettingsIpcPortAsync(NetworkStream stream, CancellationToken token)
    {
        Settings? settings = await ShowSettingsAsync(stream, false, token).ConfigureAwait(false);
        if (settings is not null)
        {
            Console.WriteLine(translator[521]);
            Console.Write(translator.FormatString(522, [settings.IpcPort.ToString(CultureInfo.CurrentCulture)]));
            string? input = Console.ReadLine();
            int port;
            if (!string.IsNullOrWhiteSpace(input))
            {
                input = input.Trim();
                try
                {
                    port = Convert.ToInt32(input, CultureInfo.CurrentCulture);
                    if (port <= 0)
                    {
                        // The thrown message is translated string 523, with an
                        // IpcProtocolException as the inner exception. The catch below prints
                        // ex.Message.
                        throw new ArgumentOutOfRangeException(translator[523], new IpcProtocolException());
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(translator.FormatString(524, [ex.Message]));
                    Console.WriteLine();
                    return false;
                }
            }
            else
            {
                Console.WriteLine(translator[533]);
                Console.WriteLine();
                return false;
            }

            // Formatted with the invariant culture, so the server receives plain digits whatever
            // the client's culture; 8080 is always sent as "8080".
            string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "SET_IPC_PORT", port.ToString(CultureInfo.InvariantCulture), null, token).ConfigureAwait(false), out string? data, out _);
            if (response == "ABOUTTORESTART")
            {
                Console.WriteLine(translator[526]);
                Console.ReadLine();
                return true;
            }
            if (response == "ERROR")
            {
                Console.WriteLine(data);
            }
            else if (response != "OK")
            {
                Console.WriteLine(translator[527]);
            }
            Console.WriteLine();
            return false;
        }
        return false;
    }

    /// <summary>
    /// Sends HELLO with a fixed client label as the first parameter and the local user name as the
    /// second. Login succeeds only on an OK reply.
    /// </summary>
    private async Task<bool> Login(NetworkStream stream, CancellationToken token)
    {
        Console.WriteLine();
        return NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "HELLO", "Command line client", Environment.UserName, token).ConfigureAwait(false), out _, out _) == "OK";
    }

    /// <summary>
    /// Fetches the settings with GETSETTINGS and returns them deserialized, optionally printing
    /// them. The editors call it with showOnScreen false to get a fresh copy and rely on the null
    /// return. By then message 513 has already been shown. On success a blank line is written even
    /// when nothing else is shown.
    /// </summary>
    private async Task<Settings?> ShowSettingsAsync(NetworkStream stream, bool showOnScreen, CancellationToken token)
    {
        Settings settings = new();
        string response = NetTools.DecodeProtocol(await SendAndReceiveCommandResponseAsync(stream, "GETSETTINGS", null, null, token).ConfigureAwait(false), out string? data, out _);
        if (response == "SETTINGS")
        {
            Console.WriteLine();
            settings.Deserialize(data ?? string.Empty);
            if (showOnScreen)
            {
                Console.WriteLine(translator[514]);
                Console.WriteLine(translator.FormatString(515, [settings.IpcPort.ToString(CultureInfo.CurrentCulture)]));
                Console.WriteLine(translator.FormatString(516, [settings.Language]));
                Console.WriteLine(translator.FormatString(517, [settings.HoneypotList]));
                Console.WriteLine(translator[519]);
                // ToFrozenDictionary takes a snapshot, so printing works on a fixed copy of the
                // exclusions.
                foreach (KeyValuePair<int, string> item in settings.GlobalExceptions.ToFrozenDictionary())
                {
                    Console.WriteLine($"{item.Key}: {item.Value}");
                }
                Console.WriteLine();
            }
            return settings;
        }
        Console.WriteLine(translator[513]);
        Console.WriteLine();
        return null;
    }

    /// <summary>
    /// Performs one request/response exchange. It sends through NetTools.SendMessageAsync, reads a
    /// 4-byte big-endian length and then that many payload bytes. The payload is decoded as UTF-8
    /// without BOM and passed through UnspiceString. Example: length bytes 00 00 01 00 announce 256
    /// bytes. Each failure throws an IpcProtocolException with its own message (508 to 512), which
    /// callers either catch or leave to WorkerAsync.
    /// </summary>
    private async Task<string> SendAndReceiveCommandResponseAsync(NetworkStream stream, string command, string? parameter1, string? parameter2, CancellationToken token)
    {
        await NetTools.SendMessageAsync(stream, command, parameter1, parameter2, token).ConfigureAwait(false);

        byte[] sizeBuffer = new byte[4];
        // A false result from ReadExactlyAsync means the stream ended before the four length bytes
        // arrived.
        if (!await NetTools.ReadExactlyAsync(stream, sizeBuffer, token).ConfigureAwait(false))
        {
            throw new IpcProtocolException(translator[508]);
        }
        int size = BinaryPrimitives.ReadInt32BigEndian(sizeBuffer);
        // Announced sizes above this fixed ceiling are rejected before any buffer is allocated, so
        // a corrupt length cannot request a huge array.
        if (size > 1074790400)
        {
            throw new IpcProtocolException(translator[509]);
        }
        // Zero and negative values are rejected; a length with the high bit set reads as negative.
        // Every accepted reply carries at least one byte.
        if (size <= 0)
        {
            throw new IpcProtocolException(translator[510]);
        }
        byte[] payload = new byte[size];
        if (!await NetTools.ReadExactlyAsync(stream, payload, token).ConfigureAwait(false))
        {
            throw new IpcProtocolException(translator[511]);
        }

        string inputText = NetTools.Utf8NoBom.GetString(payload);
        // A null result from UnspiceString counts as a malformed reply.
        return NetTools.UnspiceString(inputText) ?? throw new IpcProtocolException(translator[512]);
    }

    private void ShowHelpFile()
    {
        Console.WriteLine();
        Console.WriteLine(translator[10001]);
        Console.WriteLine();
        List<string> commands = new();
        for (int i = 10003; i <= 10030; i++)
        {
            commands.Add(translator[i]);
        }

        commands = commands.OrderBy(x => x).ToList();
        foreach (string item in commands)
        {
            Console.WriteLine(item);
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Reads the startup flags (port and language) from the static flags file. A missing file
    /// returns a newly constructed IpcFlags without reading anything. Read and deserialize errors
    /// print 500 in English, because the preferred language is applied only after this method
    /// returns.
    /// </summary>
    private IpcFlags ReadIpcFlags()
    {
        IpcFlags ipcFlags = new();
        if (!File.Exists(ElementalTool.FileNameStaticFlags))
        {
            return ipcFlags;
        }
        // The file is opened read-only with FileShare.ReadWrite, so it can be read while another
        // process has it open for writing.
        try
        {
            using FileStream fileStream = new(ElementalTool.FileNameStaticFlags, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader readText = new(fileStream, Encoding.UTF8);
            ipcFlags.Deserialize(readText.ReadToEnd());
            readText.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine(translator.FormatString(500, [ex.Message]));
            return ipcFlags;
        }
        return ipcFlags;
    }


    #region IDisposable Support
    /// <summary>
    /// Guards Dispose so the encodings are restored only once.
    /// </summary>
    private bool disposedValue;

    /// <summary>
    /// Standard dispose pattern. Only the managed path restores the console encodings captured in
    /// the fields.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                Console.InputEncoding = inputEncodingOriginal;
                Console.OutputEncoding = outputEncodingOriginal;
            }
            disposedValue = true;
        }
    }
    /// <summary>
    /// Call this after StartClientAsync finishes so the console returns to its original encodings.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
