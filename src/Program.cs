/*
 * Applies an update archive to an installation directory after a given process has exited. Main
 * checks the four required arguments, waits for that process, then backs up the target tree into a
 * per-run folder under the temp directory. It extracts the archive over the target, sets execute
 * bits on non-Windows systems, starts the restart program and deletes the backup. If any of these
 * steps throws, the backed-up files are copied back over the target and the program exits with
 * code 1. Backups older than fourteen days are pruned on every run.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

internal class Program
{
    private static void Main(string[] args)
    {
        // Waits at most 30 seconds. Any failure, such as the id no longer existing, is ignored,
        // and the 800 ms pause follows in every case.
        void WaitForProcessExit(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                {
                    process.WaitForExit(30_000);
                }
            }
            catch
            {
                // Prozess existiert nicht mehr.
            }

            Thread.Sleep(800);
        }

        // Keys are case-insensitive, so "--PID 42" satisfies the "pid" lookup.
        var options = ParseArguments(args);

        if (!options.TryGetValue("pid", out var pidValue))
        {
            Fail("Parameter --pid fehlt.");
        }

        if (!int.TryParse(pidValue, out var pid))
        {
            Fail("Parameter --pid ist ungültig.");
        }

        if (!options.TryGetValue("zip", out var zipPath) || string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            Fail("Parameter --zip fehlt oder die ZIP-Datei existiert nicht.");
        }

        if (!options.TryGetValue("target", out var targetDir) || string.IsNullOrWhiteSpace(targetDir))
        {
            Fail("Parameter --target fehlt.");
        }

        if (!options.TryGetValue("restart", out var restartExe) || string.IsNullOrWhiteSpace(restartExe))
        {
            Fail("Parameter --restart fehlt.");
        }

        // Creating the target first means BackupTarget enumerates an empty directory on a fresh
        // install instead of throwing.
        Directory.CreateDirectory(targetDir);
        WaitForProcessExit(pid);

        var backupRoot = Path.Combine(Path.GetTempPath(), "SchattenweltLauncherBackup");
        CleanupOldBackups(backupRoot, TimeSpan.FromDays(14));

        // Local time to the second gives each run its own folder; two runs in the same second
        // would share one.
        var backupDir = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(backupDir);

        // The backup must exist before extraction so rollback has something to copy. It is deleted
        // only after the restart program has been launched.
        try
        {
            BackupTarget(targetDir, backupDir);
            ExtractZip(zipPath, targetDir);
            EnsureExecutableFlag(restartExe);
            EnsureExecutableFlag(Path.Combine(targetDir, OperatingSystem.IsWindows() ? "SchattenweltUpdater.exe" : "SchattenweltUpdater"));
            StartRestart(restartExe, targetDir);
            DeleteDirectoryIfExists(backupDir);
        }
        catch (Exception ex)
        {
            // A failing restore is swallowed so that the reported message is the original update
            // error.
            try
            {
                RestoreBackup(backupDir, targetDir);
            }
            catch
            {
                // Rollback ebenfalls fehlgeschlagen.
            }

            Fail("Update fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Each "--name" consumes the next argument as its value, even if that argument starts with
    /// "--". Other tokens are skipped, a trailing name without a value is dropped, and repeated
    /// names keep the last value. Example: ["--pid","42","x","--zip"] yields only pid=42.
    /// </summary>
    internal static Dictionary<string, string> ParseArguments(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            arg = arg[2..];

            if (i + 1 >= args.Length)
            {
                break;
            }

            values[arg] = args[++i];
        }

        return values;
    }

    internal static void CleanupOldBackups(string backupRoot, TimeSpan maxAge)
    {
        if (!Directory.Exists(backupRoot))
        {
            return;
        }

        // Age is judged by each folder's last write time. A folder that cannot be deleted is
        // skipped so the rest are still checked.
        var cutoff = DateTime.Now - maxAge;

        foreach (var dir in Directory.EnumerateDirectories(backupRoot))
        {
            try
            {
                if (Directory.GetLastWriteTime(dir) < cutoff)
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
            catch
            {
                // Backup liegt in %TEMP%. Aufräumen muss nicht zwingend erfolgreich sein.
            }
        }
    }

    internal static void DeleteDirectoryIfExists(string backupDir)
    {
        try
        {
            if (Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, recursive: true);
            }
        }
        catch
        {
            // Backup aus %TEMP% darf Patch nicht nachträglich fehlschlagen lassen.
        }
    }

    internal static void BackupTarget(string targetDir, string backupDir)
    {
        // Logs nicht backupen, werden immer aktueller!
        foreach (var file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(targetDir, file);

            // Only a top-level Logs folder is excluded; "Sub/Logs/a.txt" does not start with
            // "Logs" plus a separator and is still copied.
            if(relative.StartsWith("Logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var destination = Path.Combine(backupDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    internal static void ExtractZip(string zipPath, string targetDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);

        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are directory entries; their folders are created when
            // files beneath them are extracted.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            var destination = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));

            // The resolved path must lie under the target plus a trailing separator, so "../x" or
            // a sibling such as "target2/x" is rejected. The exception triggers rollback in Main.
            if (!destination.StartsWith(Path.GetFullPath(targetDir + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Ungültiger Pfad im Update-ZIP: " + entry.FullName);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // Each entry is written in full to a ".new" file first, and only then moved over the
            // existing file.
            var temp = destination + ".new";

            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            entry.ExtractToFile(temp, overwrite: true);

            // Up to 20 move attempts are made with 500 ms between them. The filter lets the
            // twentieth failure propagate.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    File.Move(temp, destination, overwrite: true);
                    break;
                }
                catch when (attempt < 19)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }

    internal static void RestoreBackup(string backupDir, string targetDir)
    {
        // Only files present in the backup are copied back, and Logs was never backed up.
        foreach (var file in Directory.EnumerateFiles(backupDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(backupDir, file);
            var destination = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    internal static void EnsureExecutableFlag(string filePath)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(filePath))
        {
            return;
        }

        // Adds execute permission for user, group and others while keeping the existing bits.
        var mode = File.GetUnixFileMode(filePath);

        File.SetUnixFileMode(
            filePath,
            mode
            | UnixFileMode.UserExecute
            | UnixFileMode.GroupExecute
            | UnixFileMode.OtherExecute);
    }

    internal static void StartRestart(string restartExe, string targetDir)
    {
        // A missing restart program is skipped without error, so Main still deletes the backup.
        if (!File.Exists(restartExe))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = restartExe,
            WorkingDirectory = targetDir,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Writes to standard error and ends the process with code 1; callers never continue past this
    /// call.
    /// </summary>
    internal static void Fail(string message)
    {
        Console.Error.WriteLine(message);
        Environment.Exit(1);
    }
}
