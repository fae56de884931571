/*
 * Detects the operating system, ARM architecture and privilege level once in the static
 * constructor, then derives every program folder from that detection. PopulateEnvironment must run
 * before PopulatePaths, because PathIdiosyncrasy and the settings and logs choices read RunningOS.
 * Folders are only computed here; EnsurePaths creates them on demand. Callers read the results
 * through public getters, and FileNameStaticFlags builds on the flags folder.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Brilara.Honeypot.Enumerations;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     Implements static methods for path concerns.
/// </summary>
public static class ElementalTool
{
    private static bool is64BitsOS = true;
    private static bool is64BitsApp = true;
    private static bool isArmOs;
    private static bool isArmApp;
    private static bool isElevated = true;
    /// <summary>
    /// Starts empty, but the static constructor runs before any static member is used, so readers
    /// never see this initial value.
    /// </summary>
    private static string folderLanguages = string.Empty;
    private static string folderPlugins = string.Empty;
    private static string folderLogs = string.Empty;
    private static string folderSettings = string.Empty;
    private static string folderLocalData = string.Empty;
    private static string folderHelp = string.Empty;
    private static string folderFlags = string.Empty;

    private static bool Is64BitsOS
    {
        set
        {
            is64BitsOS = value;
        }
    }

    private static bool Is64BitsApp
    {
        set
        {
            is64BitsApp = value;
        }
    }

    private static bool IsArmOs
    {
        set
        {
            isArmOs = value;
        }
    }

    private static bool IsArmApp
    {
        set
        {
            isArmApp = value;
        }
    }

    public static bool IsElevated
    {
        get
        {
            return isElevated;
        }

        private set
        {
            isElevated = value;
        }
    }

    public static string FolderLanguages
    {
        get
        {
            return folderLanguages;
        }

        private set
        {
            folderLanguages = value;
        }
    }

    public static string FolderPlugins
    {
        get
        {
            return folderPlugins;
        }

        private set
        {
            folderPlugins = value;
        }
    }

    public static string FolderLogs
    {
        get
        {
            return folderLogs;
        }

        private set
        {
            folderLogs = value;
        }
    }

    public static string FolderSettings
    {
        get
        {
            return folderSettings;
        }

        private set
        {
            folderSettings = value;
        }
    }

    public static string FolderLocalData
    {
        get
        {
            return folderLocalData;
        }

        private set
        {
            folderLocalData = value;
        }
    }

    private static string FolderHelp
    {
        set
        {
            folderHelp = value;
        }
    }

    private static string FolderFlags
    {
        set
        {
            folderFlags = value;
        }
    }

    /// <summary>
    ///     Gets the running OS.
    /// </summary>
    public static OsTypes RunningOS { get; private set; } = OsTypes.None;

    /// <summary>
    ///     Gets the application folder.
    /// </summary>
    public static string FolderApplication { get; private set; } = string.Empty;

    /// <summary>
    ///     Gets the temporary folder.
    /// </summary>
    public static string FolderTemporary { get; private set; } = string.Empty;

    /// <summary>
    ///     Gets the IPC flags file, which the daemon writes at every start and the client reads.
    /// </summary>
    public static string FileNameStaticFlags => Path.Combine(folderFlags, "ipc.flags");

    /// <summary>
    /// Order matters: while RunningOS is still None, PathIdiosyncrasy would treat the machine as
    /// non-Windows, and Windows would get lower-cased, hyphenated names and the /etc and /var/log
    /// locations.
    /// </summary>
    static ElementalTool()
    {
        PopulateEnvironment();
        PopulatePaths();
    }

    private static void PopulateEnvironment()
    {
        // The first matching platform wins; an unrecognised platform leaves None, which every
        // later check treats as non-Windows.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            RunningOS = OsTypes.Windows;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            RunningOS = OsTypes.Linux;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            RunningOS = OsTypes.MacOS;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
        {
            RunningOS = OsTypes.FreeBSD;
        }
        else
        {
            RunningOS = OsTypes.None;
        }

        Is64BitsOS = true;
        Is64BitsApp = true;
        // Counts both 32-bit and 64-bit ARM operating systems as ARM.
        IsArmOs = RuntimeInformation.OSArchitecture == Architecture.Arm || RuntimeInformation.OSArchitecture == Architecture.Arm64;
        IsArmApp = true;

        // True when the process runs as an elevated administrator on Windows or as root on
        // Unix-like systems.
        IsElevated = Environment.IsPrivilegedProcess;
    }

    private static void PopulatePaths()
    {
        // Assembly.Location can be empty, for example in single-file deployments; GetDirectoryName
        // then returns null, and the base directory is used instead.
        FolderApplication = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;

        // The flags, languages and plugins folders always sit beside the application, whatever the
        // platform.
        FolderFlags = Path.Combine(FolderApplication, PathIdiosyncrasy("flags"));
        FolderLanguages = Path.Combine(FolderApplication, PathIdiosyncrasy("languages"));
        FolderPlugins = Path.Combine(FolderApplication, PathIdiosyncrasy("plugins"));

        // The returned path ends with a directory separator.
        FolderTemporary = Path.GetTempPath();

        // Two nested folder names go under the per-user local data folder; outside Windows each
        // name is lower-cased, and any space becomes a hyphen.
        FolderLocalData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PathIdiosyncrasy("ZalraVel"),
            PathIdiosyncrasy("Brilara Honeypot"));

        // On Windows, settings live beside the application; elsewhere they go in a fixed folder
        // under /etc, which an unprivileged daemon usually cannot create.
        FolderSettings = RunningOS == OsTypes.Windows
            ? Path.Combine(FolderApplication, PathIdiosyncrasy("settings"))
            : Path.Combine("/etc", PathIdiosyncrasy("Brilara Honeypot"));

        // Same platform split as settings: beside the application on Windows, under /var/log
        // elsewhere.
        FolderLogs = RunningOS == OsTypes.Windows
            ? Path.Combine(FolderApplication, PathIdiosyncrasy("logs"))
            : Path.Combine("/var/log", PathIdiosyncrasy("Brilara Honeypot"));

        FolderHelp = Path.Combine(FolderApplication, PathIdiosyncrasy("docs"));
    }

    /// <summary>
    ///     Creates the program's missing folders: the local data folder, and for the daemon also the
    ///     settings, logs, plugins and flags folders.
    /// </summary>
    public static void EnsurePaths(bool daemon)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless; it throws if permissions or the path prevent creation.
        _ = Directory.CreateDirectory(folderLocalData);
        // Only the daemon needs the settings, logs, plugins and flags folders; on non-Windows, the
        // /etc and /var/log folders generally require IsElevated to be true.
        if (daemon)
        {
            _ = Directory.CreateDirectory(folderSettings);
            _ = Directory.CreateDirectory(folderLogs);
            _ = Directory.CreateDirectory(folderPlugins);
            _ = Directory.CreateDirectory(folderFlags);
        }
    }

    /// <summary>
    ///     Gets the file of the named language in the languages folder.
    /// </summary>
    public static string GetLanguageFilePath(string name) => Path.Combine(folderLanguages, name);

    /// <summary>
    /// Outside Windows, lower-cases and hyphenates a folder name, so "Brilara Honeypot" becomes
    /// "brilara-honeypot"; on Windows the name is kept as is. Null or empty input is returned
    /// unchanged.
    /// </summary>
    public static string PathIdiosyncrasy(string name) =>
        string.IsNullOrEmpty(name)
        ? name
        : RunningOS == OsTypes.Windows ? name : name.ToLower(CultureInfo.CurrentCulture).Replace(" ", "-", StringComparison.CurrentCulture);
}
