/*
 * Publishes the installer with dotnet publish, runs it once for the whole test class with scripted
 * console input, and checks the installed files, the systemd unit and the running daemon.
 * InstallFixture does all the work in its constructor and keeps the results in properties, so the
 * tests only read them. Every process started through Run gets the repository's stubs folder first
 * on PATH. The uninstall test removes the unit file, so Dispose then finds nothing to do.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Brilara.Honeypot.Classes;
using Xunit;

namespace Brilara.Honeypot.Tests;

/// <summary>
/// Publishes the installer and runs it as root would, answering y, with the stand-in systemctl
/// first on PATH; what it did is recorded here, and Dispose stops what is left running.
/// </summary>
public sealed class InstallFixture : IDisposable
{
    public const string Folder = "/usr/local/bin/brilara-honeypot";
    public const string Unit = "/etc/systemd/system/brilara-honeypot.service";

    public InstallFixture()
    {
        string repository = AppContext.BaseDirectory;
        // Walks up parent folders from the test output until it reaches the one holding the
        // solution file.
        while (!File.Exists(Path.Combine(repository, "BrilaraHoneypot.slnx")))
        {
            repository = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repository))!;
        }
        Stubs = Path.Combine(repository, "stubs");
        string installer = Directory.CreateTempSubdirectory("honeypot-installer").FullName;
        // The publish must succeed, and its output folder is where the installer is run from.
        Assert.Equal(0, Run("dotnet", ["publish", Path.Combine(repository, "BrilaraHoneypotInstaller"), "-o", installer]).ExitCode);
        // An old uninstaller that writes more than a pipe holds; the installer runs it first.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "uninstall"), "#!/bin/sh\nhead -c 1000000 /dev/zero\n");
        File.SetUnixFileMode(Path.Combine(Folder, "uninstall"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        (ExitCode, Output) = Run(Path.Combine(installer, "BrilaraHoneypotInstaller"), [], "y\n\n");
        UnitText = File.Exists(Unit) ? File.ReadAllText(Unit) : string.Empty;
        string flagsFile = Path.Combine(Folder, "flags", "ipc.flags");
        // The daemon writes its IPC flags once it is up, so finding the file within five seconds
        // shows it started. Its preferred port is where the HELLO is sent.
        if (Harness.Eventually(() => File.Exists(flagsFile)))
        {
            IpcFlags flags = new();
            flags.Deserialize(File.ReadAllText(flagsFile));
            Port = flags.PreferredPort;
            // Request retries refused connections, since the daemon may not be listening yet when
            // the flags file appears.
            DaemonReply = Harness.Request(Port, "HELLO", "installer test", "root").Reply;
        }
    }

    public string Stubs { get; }

    public int ExitCode { get; }

    public string Output { get; }

    public string UnitText { get; }

    public int Port { get; }

    public string? DaemonReply { get; }

    public (int ExitCode, string Output) Run(string program, string[] arguments, string input = "")
    {
        // Standard input is redirected so the answers can be written and then closed, which gives
        // the program end of input.
        ProcessStartInfo start = new(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Reading starts before the wait, so a program that fills the output pipe is not left
        // blocked while the test waits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            // After three minutes the whole process tree is killed, and ExitCode is whatever the
            // killed process reports.
            process.Kill(true);
            process.WaitForExit();
        }
        return (process.ExitCode, output.Result);
    }

    public void Dispose()
    {
        if (File.Exists(Unit))
        {
            Run(Path.Combine(Folder, "uninstall"), ["-auto"]);
        }
    }
}

/// <summary>
/// Both tests share one fixture. The first test checks only values captured in the constructor and
/// files that uninstall leaves in place, so it holds in either order.
/// </summary>
public class InstallerTests(InstallFixture install) : IClassFixture<InstallFixture>
{
    [Fact]
    public void The_installer_unpacks_registers_and_starts_the_daemon()
    {
        Assert.Equal(0, install.ExitCode);
        Assert.Contains("The service/daemon has been successfully started.", install.Output);
        // Each listed file must carry the owner execute bit.
        Assert.All(["honeypot", "honeypot-daemon", "uninstall", "createdump"], file =>
            Assert.True((File.GetUnixFileMode(Path.Combine(InstallFixture.Folder, file)) & UnixFileMode.UserExecute) != 0));
        Assert.True(File.Exists(Path.Combine(InstallFixture.Folder, "languages", "english")));
        Assert.Contains($"ExecStart={InstallFixture.Folder}/honeypot-daemon", install.UnitText);
        Assert.Equal("OK", install.DaemonReply);
    }

    [Fact]
    public void Uninstall_auto_stops_and_removes_the_service_and_leaves_the_files()
    {
        (int exitCode, string output) = install.Run(Path.Combine(InstallFixture.Folder, "uninstall"), ["-auto"]);
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Proceed?", output);
        Assert.False(File.Exists(InstallFixture.Unit));
        Assert.True(File.Exists(Path.Combine(InstallFixture.Folder, "honeypot-daemon")));
        // After the uninstall nothing listens on the daemon's port any more.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", install.Port));
    }
}
