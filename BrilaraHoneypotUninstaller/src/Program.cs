/*
 * Removes the honeypot's service registration with the platform's service manager, then deletes
 * the install folder unless -auto was passed. Steps run in a fixed order: stop before delete or
 * disable, and on Linux the unit file is removed before systemd reloads. Main, RunServiceManager
 * and PromptYesNo share only the static errors flag, which picks the exit code.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Brilara.Honeypot.Uninstaller;

/// <summary>
/// Removes the service or daemon and, unless run by the installer with -auto, the program's files.
/// Every step runs; a failed one sets the errors flag, and Main then exits with code 100.
/// </summary>
internal class Program {
    private static readonly bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static bool errors;

    private static int Main(string[] args) {
        // -auto is the installer's call: no question, and the folder is left to the installer.
        bool auto = args.Contains("-auto");
        Console.WriteLine();
        Console.WriteLine("Brilara Honeypot Uninstaller.");
        Console.WriteLine("Version 1.0.00");
        Console.WriteLine();
        if (!auto && !PromptYesNo("This will uninstall the program. Proceed? (y/n)")) {
            Console.WriteLine("Exiting.");
            return 0;
        }

        Console.WriteLine("Removing the service/daemon...");
        if (isWindows) {
            // The stop comes before the delete. A failed stop sets the errors flag, but the delete
            // is still tried.
            RunServiceManager("sc.exe", "stop BrilaraHoneypot");
            RunServiceManager("sc.exe", "delete BrilaraHoneypot");
        }
        else {
            RunServiceManager("systemctl", "stop brilara-honeypot.service");
            RunServiceManager("systemctl", "disable brilara-honeypot.service");
            try {
                // File.Delete does not throw for a missing file, so an already removed unit file
                // is not counted as an error.
                File.Delete("/etc/systemd/system/brilara-honeypot.service");
            }
            catch (Exception ex) {
                errors = true;
                Console.WriteLine($"Error: {ex.Message}");
            }
            // The reload comes after the unit file is gone, so systemd drops the definition.
            RunServiceManager("systemctl", "daemon-reload");
        }

        if (!auto) {
            Console.WriteLine();
            Console.WriteLine("Deleting the program's files...");
            try {
                // AppContext.BaseDirectory is the folder the uninstaller itself runs from, so the
                // whole install folder is deleted recursively, including this program.
                Directory.Delete(AppContext.BaseDirectory, true);
            }
            catch (Exception ex) {
                errors = true;
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        Console.WriteLine();
        Console.WriteLine(errors ? "There are errors!" : "The program has been uninstalled.");
        return errors ? 100 : 0;
    }

    /// <summary>
    /// Runs the service manager and reports its own error text, or its exit code when it has none.
    /// </summary>
    private static void RunServiceManager(string fileName, string arguments) {
        try {
            using Process? P = Process.Start(new ProcessStartInfo {
                FileName = fileName,
                Arguments = arguments,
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

            // Standard error is read to the end before waiting, so the message is complete when
            // the exit code is checked.
            string Output = P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode == 0) {
                Console.WriteLine($"Done: {fileName} {arguments}");
            }
            else {
                // For example, an exit code of 5 with empty standard error prints "Error: 5".
                Console.WriteLine("Error: " + (string.IsNullOrWhiteSpace(Output) ? P.ExitCode.ToString() : Output));
                errors = true;
            }
        }
        catch (Exception ex) {
            errors = true;
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    private static bool PromptYesNo(string prompt) {
        Console.WriteLine(prompt);
        while (true) {
            string? Answer = Console.ReadLine();

            // Ended input counts as no.
            if (Answer is null) {
                return false;
            }

            // Answers are trimmed and compared ignoring case, so " Y " counts as yes. Any other
            // text repeats the question.
            if (Answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (Answer.Trim().Equals("n", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            Console.WriteLine("Illegal answer.");
        }
    }
}
