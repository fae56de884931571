using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Brilara.Honeypot.Classes;
using Brilara.Honeypot.Client;
using Brilara.Honeypot.Engine.Classes;
using Microsoft.Extensions.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brilara.Honeypot.Tests;

/// <summary>
/// Starts daemons in this process with their folders in a new temporary folder, and drives the
/// client's own command dispatch against them with scripted console input.
/// </summary>
internal static class Harness
{
    public static string Root { get; private set; } = string.Empty;

    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts a daemon on a free IPC port with the given settings and list, and returns that port.
    /// </summary>
    public static int StartDaemon(Settings? settings = null, Honey[]? list = null, string? updateUrl = null)
    {
        Root = Directory.CreateTempSubdirectory("honeypot-test").FullName;
        foreach (string folder in new[] { "FolderSettings", "FolderLogs", "FolderPlugins", "FolderLanguages" })
        {
            typeof(ElementalTool).GetProperty(folder)!.SetValue(null, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        }
        File.Copy(Path.Combine(AppContext.BaseDirectory, "languages", "english"), ElementalTool.GetLanguageFilePath("english"));
        settings ??= new Settings();
        settings.IpcPort = FreePort();
        File.WriteAllText(SettingsFile, settings.Serialize());
        using HoneyList honeyList = new();
        foreach (Honey honey in list ?? [])
        {
            honeyList.AddHoney(honey);
        }
        File.WriteAllText(Path.Combine(ElementalTool.FolderSettings, settings.HoneypotList + ".list"), honeyList.Serialize());
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["UpdateUrl"] = updateUrl }).Build();
        new HoneypotServer(configuration).StartServer();
        return settings.IpcPort;
    }

    public static string SettingsFile => Path.Combine(ElementalTool.FolderSettings, "settings.json");

    public static Settings SavedSettings()
    {
        Settings settings = new();
        settings.Deserialize(File.ReadAllText(SettingsFile));
        return settings;
    }

    private static int Restarts() => Log().Split("restart").Length - 1;

    public static string Log() => string.Join("\n", Directory.GetFiles(ElementalTool.FolderLogs).Select(File.ReadAllText));

    /// <summary>
    /// Runs one command line through ClientWorker.ExecuteCommand, as the client's session loop
    /// does, with the given lines as console input.
    /// </summary>
    /// <returns>Whether the session goes on, and what the client printed.</returns>
    public static (bool GoesOn, string Output) Client(int port, string commandLine, params string[] input)
    {
        int restarts = Restarts();
        // The worker sets the console encodings, which renews the console's reader: redirect after.
        using ClientWorker worker = new();
        StringWriter output = new();
        Console.SetOut(output);
        Console.SetIn(new StringReader(string.Join("\n", input) + "\n"));
        using TcpClient client = new("127.0.0.1", port);
        MethodInfo execute = typeof(ClientWorker).GetMethod("ExecuteCommand", BindingFlags.NonPublic | BindingFlags.Instance)!;
        bool goesOn = ((Task<bool>)execute.Invoke(worker, [commandLine.Split(" "), client.GetStream(), CancellationToken.None])!).GetAwaiter().GetResult();
        // A restart follows the reply; the next request waits for it.
        if (output.ToString().Contains(Translator.Instance[526], StringComparison.Ordinal))
        {
            Assert.True(Eventually(() => Restarts() > restarts));
        }
        return (goesOn, output.ToString());
    }

    /// <summary>
    /// Sends one request straight to the daemon, retrying the connection while it restarts.
    /// </summary>
    public static (string Reply, string? Data) Request(int port, string command, string? parameter1 = null, string? parameter2 = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using TcpClient client = new("127.0.0.1", port);
                NetworkStream stream = client.GetStream();
                NetTools.SendMessageAsync(stream, command, parameter1, parameter2, CancellationToken.None).GetAwaiter().GetResult();
                byte[] size = new byte[4];
                stream.ReadExactly(size);
                byte[] payload = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(size)];
                stream.ReadExactly(payload);
                string reply = NetTools.DecodeProtocol(NetTools.UnspiceString(NetTools.Utf8NoBom.GetString(payload))!, out string? data, out _);
                return (reply, data);
            }
            catch (SocketException) when (attempt < 20)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Waits up to five seconds for a condition that a background task makes true.
    /// </summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        return condition();
    }
}
