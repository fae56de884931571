/*
 * Installs the program from a ZIP archive embedded in this assembly as the manifest resource
 * "DISTRO", then registers it and starts it as a Windows service or a systemd daemon. Main runs
 * the steps in a fixed order: confirm, choose the platform's directory, run any existing
 * uninstaller and empty or create the directory, copy the resource to a temp file, unzip it, set
 * executable bits, create the service and start it. The helpers share static state. Main sets
 * installationDirectory and uninstaller before any helper reads them, and helpers set the errors
 * flag and carry on rather than throw. Failures while creating the directory or extracting end
 * Main early with codes 1, 2 or 3, and any flagged error turns the final result into 100.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Brilara.Honeypot.Installer;

internal class Program {
    /// <summary>
    /// Evaluated once at type initialization. Every later branch uses it to choose between Windows
    /// paths with sc.exe and Unix paths with systemctl.
    /// </summary>
    private static readonly bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Empty until Main assigns it. Every helper that builds a path from it must run after that
    /// assignment; on Linux it becomes /usr/local/bin/brilara-honeypot.
    /// </summary>
    private static string installationDirectory = string.Empty;
    private static string uninstaller = string.Empty;
    /// <summary>
    /// ExtractResource writes this temp file and ExtractFiles reads and deletes it. A file already
    /// at that path is overwritten.
    /// </summary>
    private static readonly string distroFile = Path.Combine(Path.GetTempPath(), "DISTRO.compact");
    /// <summary>
    /// Sticky failure flag. Steps that fail set it but do not stop the steps after them, and Main
    /// turns it into exit code 100.
    /// </summary>
    private static bool errors;

    /// <summary>
    /// Returns 0 on success or decline, 1 if the directory can't be created, 2 if the resource
    /// isn't extracted, 3 if unzipping fails, and 100 if a later step flagged an error.
    /// </summary>
    private static int Main() {
        Console.WriteLine();
        Console.WriteLine("Brilara Honeypot Installer.");
        Console.WriteLine("Version 1.0.00");
        Console.WriteLine();
        // Prompt to install the program.
        if (!PromptYesNo("This will install the program Proceed? (y/n)")) {
            Console.WriteLine("Exiting. Press ENTER to exit.");
            _ = Console.ReadLine();
            return 0;
        }

        // Get the installation directory.
        if (isWindows) {
            // Both platforms use a fixed location; the user can't choose another.
            installationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Brilara Honeypot");
            uninstaller = Path.Combine(installationDirectory, "uninstall.exe");
        }
        else {
            installationDirectory = Path.Combine("/usr/local/bin", "brilara-honeypot");
            uninstaller = Path.Combine(installationDirectory, "uninstall");
        }

        // Clear the installation directory.
        if (Directory.Exists(installationDirectory)) {
            if (File.Exists(uninstaller)) {
                Console.WriteLine("Uninstalling the existing version. Wait...");
                // Blocks until the uninstaller exits. A failure to run it sets errors but the
                // installation continues.
                Uninstall();
            }
            ClearInstallationDirectory();
        }
        else {
            try {
                Console.WriteLine();
                Console.WriteLine($"Creating the program's directory '{installationDirectory}.'");

                // Only a failure here aborts setup of the directory. Errors while clearing an
                // existing one are just printed.
                _ = Directory.CreateDirectory(installationDirectory);
            }
            catch (Exception Ex) {
                errors = true;
                Console.WriteLine($"Error: {Ex.Message}. Press ENTER to exit.");
                _ = Console.ReadLine();
                return 1;
            }
        }
        // This must come before ExtractFiles, which unzips the temp file this writes.
        if (!ExtractResource()) {
            Console.WriteLine("Press ENTER to exit.");
            _ = Console.ReadLine();
            return 2;
        }

        if (!ExtractFiles()) {
            Console.WriteLine("Press ENTER to exit.");
            _ = Console.ReadLine();
            return 3;
        }

        // Set the file permissions.
        SetPermissions();

        // Create the service or daemon.
        CreateService();

        // Start the service or daemon
        StartService();

        // Reached when a non-aborting step failed, so the program may be only partly installed.
        if (errors) {
            Console.WriteLine();
            Console.WriteLine("There are errors! Press ENTER to exit;");
            _ = Console.ReadLine();
            return 100;
        }

        Console.WriteLine();
        Console.WriteLine("The program has been installed. Press ENTER to exit;");
        _ = Console.ReadLine();
        return 0;
    }

    /// <summary>
    /// On Linux the unit file must be written and systemd reloaded before enable can find the unit.
    /// </summary>
    private static void CreateService() {
        Console.WriteLine();
        Console.WriteLine("Installing the service/daemon...");
        if (isWindows) {
            CreateServiceWindows();
            return;
        }

        RegisterServiceLinux();
        CreateServiceLinux();
    }

    /// <summary>
    /// Clears the installation directory of any file.
    /// </summary>
    private static void ClearInstallationDirectory() {
        // Sleeps 3000 ms every time it is called, whether or not an uninstaller ran.
        Thread.Sleep(3000);
        // Subdirectories are removed recursively. A failure is printed and skipped without setting
        // errors, and extraction later overwrites what it can.
        foreach (string Entry in Directory.GetDirectories(installationDirectory)) {
            try {
                Directory.Delete(Entry, true);
            }
            catch (Exception Ex) {
                Console.WriteLine($"Error: {Ex.Message}");
            }
        }

        // Top-level files are handled the same way, each failure printed and skipped.
        foreach (string Entry in Directory.GetFiles(installationDirectory)) {
            try {
                File.Delete(Entry);
            }
            catch (Exception Ex) {
                Console.WriteLine($"Error: {Ex.Message}");
            }
        }
    }

    /// <summary>
    /// Starts the service or daemon.
    /// </summary>
    private static void StartService() {
        Console.WriteLine();
        Console.WriteLine("Starting the service/daemon...");

        ProcessStartInfo ProcessInfo = new ProcessStartInfo();
        try {
            if (isWindows) {
                ProcessInfo.FileName = "sc.exe";
                ProcessInfo.Arguments = "start BrilaraHoneypot";
                ProcessInfo.RedirectStandardOutput = true;
                ProcessInfo.RedirectStandardError = true;
                ProcessInfo.UseShellExecute = false;
                ProcessInfo.CreateNoWindow = true;
            }
            else {
                ProcessInfo.FileName = "systemctl";
                ProcessInfo.Arguments = "start brilara-honeypot.service";
                ProcessInfo.RedirectStandardOutput = true;
                ProcessInfo.RedirectStandardError = true;
                ProcessInfo.UseShellExecute = false;
                ProcessInfo.CreateNoWindow = true;
            }

            using Process? P = Process.Start(ProcessInfo);
            if (P is null) {
                Console.WriteLine("Error: The service manager couldn't be started.");
                errors = true;
                return;
            }

            // Only stderr is read. When it is blank the exit code is shown instead; for example,
            // exit code 5 with empty stderr prints "Error: 5".
            string Output = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode == 0) {
                Console.WriteLine("The service/daemon has been successfully started.");
            }
            else {
                Console.WriteLine("Error: " + (string.IsNullOrWhiteSpace(Output) ? P.ExitCode.ToString(CultureInfo.CurrentCulture) : Output));
                errors = true;
            }
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Enables the Linux daemon.
    /// </summary>
    private static void CreateServiceLinux() {
        // Enable makes the unit start at boot through its WantedBy target but does not start it
        // now; StartService does that.
        try {
            using Process? P = Process.Start(new ProcessStartInfo {
                FileName = "systemctl",
                Arguments = "enable brilara-honeypot.service",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (P is null) {
                Console.WriteLine("Error: The service manager couldn't be started.");
                errors = true;
                return;
            }

            string Output = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode == 0) {
                Console.WriteLine("The daemon has been successfully enabled.");
            }
            else {
                Console.WriteLine("Error: " + (string.IsNullOrWhiteSpace(Output) ? P.ExitCode.ToString(CultureInfo.CurrentCulture) : Output));
                errors = true;
            }
        }
        catch (Exception Ex) {
            errors = true;
            Console.WriteLine($"Error: {Ex.Message}");
        }
    }

    /// <summary>
    /// Registers the Linux daemon.
    /// </summary>
    private static void RegisterServiceLinux() {
        // FileMode.Create replaces any unit file already there, so reinstalling rewrites it.
        string OutputFile = Path.Combine("/etc/systemd/system/", "brilara-honeypot.service");

        try {
            using FileStream OutputStream = new FileStream(OutputFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            using StreamWriter Writer = new StreamWriter(OutputStream, new UTF8Encoding(false));
            // The placeholders are {0} for the description, {1} for the working directory and {2}
            // for the daemon executable. The unit runs as root and restarts 3 seconds after any
            // exit.
            Writer.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                """

                        [Unit]
                        Description={0}
                        After=network.target

                        [Service]
                        Type=simple
                        User=root
                        Group=root

                        WorkingDirectory={1}
                        ExecStart={2}
                        Restart=always
                        RestartSec=3

                        Environment=DOTNET_ENVIRONMENT=Production
                        Environment=DOTNET_PRINT_TELEMETRY_MESSAGE=false

                        # Enable dumps for debugging
                        LimitCORE=infinity

                        [Install]
                        WantedBy=multi-user.target

                                    
                        """,
                "Brilara Honeypot",
                installationDirectory,
                Path.Combine(installationDirectory, "honeypot-daemon")
            ));

            // Printed once the file is written and before systemd has reloaded it.
            Console.WriteLine("The daemon is now registered");

            using Process? P = Process.Start(new ProcessStartInfo {
                FileName = "systemctl",
                Arguments = "daemon-reload",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (P is null) {
                Console.WriteLine("Error: The service manager couldn't be started.");
                errors = true;
                return;
            }

            // daemon-reload makes systemd read the new unit file. Without it the enable call that
            // follows would not see the unit.
            string Output = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode == 0) {
                Console.WriteLine("The daemons have been reloaded.");
            }
            else {
                Console.WriteLine("Error: " + (string.IsNullOrWhiteSpace(Output) ? P.ExitCode.ToString(CultureInfo.CurrentCulture) : Output));
                errors = true;
            }
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Install the Windows service
    /// </summary>
    private static void CreateServiceWindows() {
        // sc.exe expects a space after each "option=". The quotes around binpath keep a path with
        // spaces, such as one under Program Files, as one argument.
        ProcessStartInfo ProcessInfo = new ProcessStartInfo {
            FileName = "sc.exe",
            Arguments = string.Format(CultureInfo.InvariantCulture, "create {0} start= auto binpath= \"{1}\" displayname= \"{2}\"", "BrilaraHoneypot", Path.Combine(installationDirectory, "honeypot-daemon.exe"), "Brilara Honeypot"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try {
            using Process? P = Process.Start(ProcessInfo);
            if (P is null) {
                Console.WriteLine("Error: The service manager couldn't be started.");
                errors = true;
                return;
            }

            string Output = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode == 0) {
                Console.WriteLine("The service has been successfully installed.");
            }
            else {
                Console.WriteLine("Error: " + (string.IsNullOrWhiteSpace(Output) ? P.ExitCode.ToString(CultureInfo.CurrentCulture) : Output));
                errors = true;
            }
        }
        catch (Exception ex) {
            Console.WriteLine($"Error: {ex.Message}");
            errors = true;
        }
    }

    /// <summary>
    /// Sets the executable permissions.
    /// </summary>
    private static void SetPermissions() {
        // Windows has no executable mode bits, so nothing is changed.
        if (isWindows) {
            return;
        }

        Console.WriteLine();
        Console.WriteLine("Setting executable permissions to the program.");
        // The four names must match files in the archive. "uninstall" is the same path Main checks
        // as the uninstaller on Unix.
        SetUnixExecutableFlag(Path.Combine(installationDirectory, "uninstall"));
        SetUnixExecutableFlag(Path.Combine(installationDirectory, "honeypot"));
        SetUnixExecutableFlag(Path.Combine(installationDirectory, "honeypot-daemon"));
        SetUnixExecutableFlag(Path.Combine(installationDirectory, "createdump"));
    }

    private static void SetUnixExecutableFlag(string file) {
        try {
            // Adds only the owner's execute bit and keeps the others; for example, rw-r--r-- (644)
            // becomes rwxr--r-- (744).
            UnixFileMode Mode = File.GetUnixFileMode(file);
            Mode |= UnixFileMode.UserExecute;
            File.SetUnixFileMode(file, Mode);
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Extracts the contents of the ZIP file to the installation directory.
    /// </summary>
    /// <returns>True if the deflation was successful. False otherwise.</returns>
    private static bool ExtractFiles() {
        Console.WriteLine();
        Console.WriteLine("Extracting the files...");
        try {
            // The true argument overwrites files left behind when clearing the directory failed.
            ZipFile.ExtractToDirectory(distroFile, installationDirectory, true);
            return true;
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}. Installation aborted.");
            return false;
        }
        finally {
            // The finally block deletes the temp archive whether or not unzipping succeeded.
            File.Delete(distroFile);
        }
    }

    /// <summary>
    /// Extracts the embedded program from the
    /// resource to a temporary file.
    /// </summary>
    /// <returns>True if the extract was successful. False otherwise.</returns>
    private static bool ExtractResource() {
        Assembly Self = Assembly.GetExecutingAssembly();
        try {
            Console.WriteLine();
            Console.WriteLine("Extracting the resources...");

            using Stream? Resource = Self.GetManifestResourceStream("DISTRO");
            if (Resource is not null) {
                using FileStream TempFile = new FileStream(distroFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                Resource.CopyTo(TempFile);
                TempFile.Flush();
                return true;
            }

            // This path returns false without setting errors, and Main still exits with code 2.
            Console.WriteLine("The distribution resource couldn't be extracted. Exiting.");
            return false;
        }
        catch (Exception Ex) {
            errors = true;
            Console.WriteLine($"Error: {Ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs the existing uninstaller with "-auto" and waits for it. Its exit code is not checked.
    /// If Process.Start returns null, the null-conditional calls skip the wait.
    /// </summary>
    private static void Uninstall() {
        ProcessStartInfo ProcessInfo = new ProcessStartInfo {
            FileName = uninstaller,
            Arguments = "-auto",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try {
            using Process? P = Process.Start(ProcessInfo);
            // The redirected output is read and dropped, so a full pipe never blocks the uninstaller.
            P?.BeginOutputReadLine();
            P?.BeginErrorReadLine();
            P?.WaitForExit();
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}.");
        }
    }

    /// <summary>
    /// Loops until the answer is y or n, case-insensitive and trimmed. For example, " Y " returns
    /// true.
    /// </summary>
    private static bool PromptYesNo(string prompt) {
        Console.WriteLine(prompt);
        while (true) {
            string? Answer = Console.ReadLine();

            // Ended input (a null answer) counts as no, so the prompt never loops on it.
            if (Answer is null) {
                return false;
            }

            // Si respondió y.
            if (Answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // Si respondió n.
            if (Answer.Trim().Equals("n", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            // Any other answer repeats the read without printing the prompt again.
            Console.WriteLine("Illegal answer.");
        }
    }
}
