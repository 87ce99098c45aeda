/*
 * Tests for an updater, run both as a separate dotnet process through Run and through its static
 * helpers ParseArguments, BackupTarget, ExtractZip and CleanupOldBackups. Write builds a folder
 * tree and Zip builds update.zip, both under a per-test temp root. Run points TMPDIR at root/tmp
 * so the updater's backups can be inspected there afterwards. The tests rely on Unix tools such as
 * sh and sleep.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class UpdaterTests : IDisposable
{
    // The restart program shipped in the test archives: it leaves a marker in its working folder.
    private const string RestartScript = "#!/bin/sh\necho ok > marker\n";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh root, which
    /// Dispose removes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("updater-tests-").FullName;

    public void Dispose()
    {
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void AppliesUpdateAndStartsRestartProgram()
    {
        // Write returns root/app; the Logs folder sits directly under it.
        var target = Write("app/old.txt", "v1", "app/sub/keep.txt", "keep", "app/Logs/log.txt", "log");
        var zip = Zip("old.txt", "v2", "new/added.txt", "added", "restart.sh", RestartScript);
        using var launcher = Process.Start("sleep", "2");

        // The restart path lies inside the target, so restart.sh only exists there once the zip
        // has been applied.
        var (code, error) = Run("--pid", launcher.Id.ToString(), "--zip", zip, "--target", target, "--restart", Path.Combine(target, "restart.sh"));

        Assert.Equal("", error);
        Assert.Equal(0, code);
        Assert.True(launcher.HasExited);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(target, "old.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(target, "new/added.txt")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(target, "sub/keep.txt")));

        var marker = Path.Combine(target, "marker");
        // The restart program runs on its own after the updater exits, so the test polls up to 50
        // × 100 ms, about 5 s, for the marker.
        for (var attempt = 0; attempt < 50 && !File.Exists(marker); attempt++)
        {
            Thread.Sleep(100);
        }

        Assert.True(File.Exists(marker));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "tmp"), "keep.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void RollsBackWhenAnEntryEscapesTheTarget()
    {
        var target = Write("app/old.txt", "v1");
        var zip = Zip("old.txt", "v2", "restart.sh", RestartScript, "../escape.txt", "x");

        // int.MaxValue is used as a pid that no running process is expected to have.
        var (code, error) = Run("--pid", int.MaxValue.ToString(), "--zip", zip, "--target", target, "--restart", Path.Combine(target, "restart.sh"));

        // Run trims stderr, so the message must match exactly.
        Assert.Equal("Update fehlgeschlagen: Ungültiger Pfad im Update-ZIP: ../escape.txt", error);
        Assert.Equal(1, code);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(target, "old.txt")));
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
        // Gives a wrongly started restart program time to leave its marker before checking that
        // none exists.
        Thread.Sleep(500);
        Assert.False(File.Exists(Path.Combine(target, "marker")));
        // After a failed update, exactly one backup copy of old.txt is left under tmp, still
        // holding v1.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(root, "tmp"), "old.txt", SearchOption.AllDirectories));
        Assert.Equal("v1", File.ReadAllText(backup));
    }

    [Fact]
    public void RefusesBadArgumentsBeforeTouchingTheTarget()
    {
        var target = Path.Combine(root, "app");

        // With no arguments at all, the missing --pid is reported first.
        Assert.Equal((1, "Parameter --pid fehlt."), Run());
        Assert.Equal((1, "Parameter --zip fehlt oder die ZIP-Datei existiert nicht."),
            Run("--pid", "1", "--zip", Path.Combine(root, "missing.zip"), "--target", target, "--restart", "x"));
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void ParseArgumentsPairsEachFlagWithTheNextArgument()
    {
        // "loose" has no leading dashes and is skipped. "--Pid" takes "--zip" as its value under
        // the lowercased key pid. "--target" has nothing after it, so it yields no entry.
        var options = Program.ParseArguments(new[] { "loose", "--Pid", "--zip", "--target" });

        Assert.Single(options);
        Assert.Equal("--zip", options["pid"]);
    }

    [Fact]
    public void BackupTargetSkipsOnlyTheTopLevelLogsFolder()
    {
        // LOGS at the top level differs only in case from Logs, while sub/Logs is nested one level
        // deeper.
        var target = Write("app/LOGS/a.txt", "a", "app/sub/Logs/b.txt", "b");
        var backup = Path.Combine(root, "backup");

        Program.BackupTarget(target, backup);

        Assert.False(Directory.Exists(Path.Combine(backup, "LOGS")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(backup, "sub/Logs/b.txt")));
    }

    [Fact]
    public void ExtractZipRefusesASiblingFolderWithTheSamePrefix()
    {
        var target = Path.Combine(root, "app");
        // "../app2" resolves to a sibling whose path text starts with the target's path, so a
        // plain prefix check would let it through.
        var zip = Zip("../app2/x.txt", "x");

        Assert.Throws<InvalidOperationException>(() => Program.ExtractZip(zip, target));
        Assert.False(Directory.Exists(Path.Combine(root, "app2")));
    }

    [Fact]
    public void CleanupOldBackupsRemovesOnlyFoldersOlderThanTheAge()
    {
        var backups = Path.Combine(root, "backups");
        var old = Directory.CreateDirectory(Path.Combine(backups, "old")).FullName;
        Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        Directory.CreateDirectory(Path.Combine(backups, "new"));

        Program.CleanupOldBackups(backups, TimeSpan.FromDays(14));

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(Path.Combine(backups, "new")));
    }

    // Writes name/content pairs below the test folder and returns the folder of the first file.
    private string Write(params string[] pairs)
    {
        for (var i = 0; i < pairs.Length; i += 2)
        {
            var path = Path.Combine(root, pairs[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, pairs[i + 1]);
        }

        // Only the first pair decides the returned folder.
        return Path.Combine(root, pairs[0].Split('/')[0]);
    }

    private string Zip(params string[] pairs)
    {
        var zip = Path.Combine(root, "update.zip");

        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            for (var i = 0; i < pairs.Length; i += 2)
            {
                // Entry names are stored as given, including "../", so archives can carry paths
                // that leave the target.
                using var writer = new StreamWriter(archive.CreateEntry(pairs[i]).Open());
                writer.Write(pairs[i + 1]);
            }
        }

        return zip;
    }

    // Starts the built updater as its own process, since it ends with Environment.Exit; its
    // backups land in the test's own temp folder.
    private (int Code, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));

        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // .NET on Unix takes its temp path from TMPDIR.
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName + "/";

        using var process = Process.Start(start)!;
        // Reading stderr before WaitForExit keeps a full pipe from blocking the child process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Trim());
    }
}
