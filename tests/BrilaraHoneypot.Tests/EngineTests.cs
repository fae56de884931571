/*
 * Drives a daemon started by Harness through real TCP connections to its trap ports and through
 * client commands, checking plugin runs, exclusions, the log commands, plugin settings and the
 * update check. Each test starts its own daemon in a new temporary folder. Plugin must therefore
 * be called after StartDaemon, so that its script and the .out file it writes land under that
 * test's folders. Plugins run in the background after the hit, which is why results are polled
 * with Harness.Eventually.
 */
using System.Net;
using System.Net.Sockets;
using Brilara.Honeypot.Classes;
using Xunit;

namespace Brilara.Honeypot.Tests;

/// <summary>
/// What the daemon does on its own: watching ports, plugins, logs and the update check.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// Drops a plugin that writes its arguments to Root/id.out and exits with the given code.
    /// </summary>
    private static void Plugin(string id, int exitCode = 0)
    {
        string path = Path.Combine(ElementalTool.FolderPlugins, id);
        // The script writes all its arguments on one line, which is how the tests see what the
        // daemon passed to it.
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" > {Harness.Root}/{id}.out\nexit {exitCode}\n");
        // Without the owner execute bit the daemon cannot start the script, and list-plugins
        // leaves such files out.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string Output(string id) => Path.Combine(Harness.Root, id + ".out");

    [Theory]
    [InlineData("10.0.0.1", "192.0.2.0/24", true)]
    [InlineData("127.0.0.1", null, false)]
    [InlineData(null, "127.0.0.0/8", false)]
    public void A_connection_runs_the_plugins_unless_its_address_is_excluded(string? honeyExclusion, string? globalExclusion, bool runs)
    {
        int trap = Harness.FreePort();
        Settings settings = new();
        if (globalExclusion is not null)
        {
            settings.GlobalExceptions[1] = globalExclusion;
        }
        // The wildcard entry makes the daemon run the plugin written on the next line. It is
        // written after the daemon has started, so the test relies on plugins being looked up when
        // a hit comes in.
        Harness.StartDaemon(settings, [new Honey { Port = trap, Address = "127.0.0.1", Enabled = true, Plugins = ["*"], Exceptions = honeyExclusion is null ? [] : [honeyExclusion] }]);
        Plugin("record");
        // Opening and closing the connection is the whole hit; no data is sent.
        new TcpClient("127.0.0.1", trap).Dispose();
        if (runs)
        {
            Assert.True(Harness.Eventually(() => File.Exists(Output("record"))));
            Assert.Equal($"127.0.0.1 {trap} {Path.Combine(ElementalTool.FolderSettings, "record.settings")}", File.ReadAllText(Output("record")).Trim());
            Assert.Contains($"Hit from 127.0.0.1 to port {trap}.", Harness.Log());
            return;
        }
        // The exclusion log line is awaited first, so the absence check below is not made before
        // the daemon has handled the hit.
        Assert.True(Harness.Eventually(() => Harness.Log().Contains($"Excluded connection from 127.0.0.1 to port {trap}.")));
        Assert.False(File.Exists(Output("record")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Every_named_plugin_runs_though_others_fail(bool parallel)
    {
        int trap = Harness.FreePort();
        // The list names a plugin with no file, one that exits with code 3, then two good ones.
        // Both good ones must run in sequential and in parallel mode.
        Harness.StartDaemon(list: [new Honey { Port = trap, Address = "127.0.0.1", Enabled = true, ParallelExecution = parallel, Plugins = ["missing", "fails", "first", "second"] }]);
        Plugin("fails", 3);
        Plugin("first");
        Plugin("second");
        new TcpClient("127.0.0.1", trap).Dispose();
        // All three results are polled together because in parallel mode they can finish in any
        // order.
        Assert.True(Harness.Eventually(() => File.Exists(Output("first")) && File.Exists(Output("second")) && Harness.Log().Contains("The plugin fails exited with code 3.")));
        Assert.Contains("The plugin missing could not start", Harness.Log());
    }

    [Fact]
    public void Log_commands_list_show_and_delete_the_logs()
    {
        int port = Harness.StartDaemon();
        string old = Path.Combine(ElementalTool.FolderLogs, "2020-01-01.log");
        File.WriteAllText(old, "old\n");
        // The hello gets today's log written, so the file exists before lines are appended to it.
        Harness.Client(port, "___hello___");
        // Max takes the latest file by name, which is today's because log names are yyyy-MM-dd.
        File.AppendAllLines(Directory.GetFiles(ElementalTool.FolderLogs).Max()!, Enumerable.Range(1, 25).Select(i => $"entry-{i:00}"));
        string tail = Harness.Client(port, "show-log-tail").Output;
        Assert.Contains("entry-25", tail);
        Assert.Contains("entry-06", tail);
        // The tail is the last 20 lines, entries 06 to 25, so entry-05 is the first one left out.
        Assert.DoesNotContain("entry-05", tail);
        string logs = Harness.Client(port, "list-logs").Output;
        Assert.Contains("2020-01-01.log", logs);
        Assert.Contains($"{DateTime.Now:yyyy-MM-dd}.log", logs);
        // The y line answers the confirmation prompt.
        Assert.Contains("The old logs have been deleted.", Harness.Client(port, "delete-old-logs", "y").Output);
        Assert.False(File.Exists(old));
        // Only today's log is left after the old ones are deleted.
        Assert.Single(Directory.GetFiles(ElementalTool.FolderLogs));
        Assert.Contains("The current log has been deleted.", Harness.Client(port, "delete-current-log", "y").Output);
        Assert.Empty(Directory.GetFiles(ElementalTool.FolderLogs));
    }

    [Fact]
    public void Plugin_commands_list_plugins_and_keep_their_settings()
    {
        int port = Harness.StartDaemon();
        Plugin("blocker");
        File.WriteAllText(Path.Combine(ElementalTool.FolderPlugins, "readme.txt"), "not executable");
        string plugins = Harness.Client(port, "list-plugins").Output;
        Assert.Contains("blocker", plugins);
        Assert.DoesNotContain("readme.txt", plugins);
        // Lines are read until a lone '.' line, which is not stored. The file holds the lines
        // joined by the platform newline, with no trailing newline.
        Harness.Client(port, "set-plugin-settings blocker", "mode=drop", "ttl=60", ".");
        Assert.Equal($"mode=drop{Environment.NewLine}ttl=60", File.ReadAllText(Path.Combine(ElementalTool.FolderSettings, "blocker.settings")));
        Assert.Contains($"mode=drop{Environment.NewLine}ttl=60", Harness.Client(port, "get-plugin-settings blocker").Output);
        // Both get and set answer this way for a name that has no plugin in the folder.
        Assert.Contains("Unknown plugin: nosuch", Harness.Client(port, "get-plugin-settings nosuch").Output);
        Assert.Contains("Unknown plugin: nosuch", Harness.Client(port, "set-plugin-settings nosuch", "x", ".").Output);
    }

    /// <summary>
    /// The running client reports 1.0.00, so 1.1.00 counts as new and an equal version as the
    /// newest.
    /// </summary>
    [Theory]
    [InlineData("1.1.00", "New version: 1.1.00")]
    [InlineData("1.0.00", "This is the newest version.")]
    public async Task CheckForUpdates_compares_the_published_version(string version, string expected)
    {
        int webPort = Harness.FreePort();
        using HttpListener web = new();
        web.Prefixes.Add($"http://127.0.0.1:{webPort}/");
        web.Start();
        // Serves exactly one request. Awaiting serve at the end brings out any failure on the
        // server side.
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext context = await web.GetContextAsync();
            byte[] body = NetTools.Utf8NoBom.GetBytes(new UpdateClass { Version = version, PublishingDate = new DateTime(2026, 11, 30), Details = "Faster." }.Serialize());
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        int port = Harness.StartDaemon(updateUrl: $"http://127.0.0.1:{webPort}/release.json");
        Assert.Contains(expected, Harness.Client(port, "check-for-updates").Output);
        await serve;
    }

    [Theory]
    [InlineData(false, "No update address is configured")]
    [InlineData(true, "Connection refused")]
    public void CheckForUpdates_without_an_answer_reports_why(bool configured, string reason)
    {
        // The configured URL points at a port FreePort has just released, so the connection is
        // refused. The other row passes a null UpdateUrl.
        int port = Harness.StartDaemon(updateUrl: configured ? $"http://127.0.0.1:{Harness.FreePort()}/release.json" : null);
        Assert.Contains($"The update check failed: {reason}", Harness.Client(port, "check-for-updates").Output);
    }
}
