/*
 * Runs Mitania.Updater.dll from the test output through the dotnet host against a fake install
 * folder and a zip package, both kept under a per-test temporary root. Package entries under
 * "Mitania/" land at the top of the target folder. The tests check the exit code, the file
 * contents, the backup folder, the updater's log and whether a restart script ran. Dispose deletes
 * the root recursively.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Mitania.Tests;

// Runs the built updater as a process, the way the program starts it.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh temporary
    /// folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mitania-updater-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static (int ExitCode, string Output) RunUpdater(params string[] args)
    {
        var updater = Path.Combine(AppContext.BaseDirectory, "Mitania.Updater.dll");
        // Both output streams are redirected so their text can serve as the assertion message when
        // the exit code is not 0.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(updater);
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // The updater gets up to 60 s to exit; longer fails the test.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void UpdateReplacesFilesKeepsBackupAndRestarts()
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(target, "Mitania.exe"), "old exe");
        File.WriteAllText(Path.Combine(target, "data.json"), "old data");

        var package = Path.Combine(_root, "update.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("Mitania/Mitania.exe").Open()))
            {
                writer.Write("new exe");
            }

            using (var writer = new StreamWriter(zip.CreateEntry("Mitania/data.json").Open()))
            {
                writer.Write("new data");
            }
        }

        var marker = Path.Combine(_root, "restarted.txt");
        // The restart script only writes a marker file. It needs the user execute bit so the
        // updater can launch it.
        var restart = Path.Combine(_root, "restart.sh");
        File.WriteAllText(restart, $"#!/bin/sh\necho started > '{marker}'\n");
        File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (exitCode, output) = RunUpdater("--package", package, "--target", target, "--restart", restart);

        Assert.True(exitCode == 0, output);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(target, "Mitania.exe")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(target, "data.json")));
        // The backup folder must hold exactly one subdirectory, which contains the old versions of
        // both files.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(target, "backup")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(backup, "Mitania.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(backup, "data.json")));
        Assert.Contains("File aggiornati correttamente.", File.ReadAllText(Path.Combine(target, "Mitania.Updater.log")));
        // The restart can happen after the updater has exited, so the marker is polled every 100
        // ms for up to 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(marker) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }

        Assert.True(File.Exists(marker), "the restart script did not run");
    }

    [Fact]
    public void FailedCopyRestoresBackup()
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(target, "Mitania.exe"), "old exe");
        File.WriteAllText(Path.Combine(target, "data.json"), "old data");
        // A folder where the package has a file: the copy fails after the top-level files.
        Directory.CreateDirectory(Path.Combine(target, "sub", "blocker"));

        var package = Path.Combine(_root, "update.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // The "sub/blocker" entry collides with the directory created above, so copying it
            // fails once the top-level files have already been replaced.
            foreach (var (name, text) in new[] { ("Mitania.exe", "new exe"), ("data.json", "new data"), ("sub/blocker", "new") })
            {
                using var writer = new StreamWriter(zip.CreateEntry("Mitania/" + name).Open());
                writer.Write(text);
            }
        }

        // Exit code 1, and both top-level files are back to their old content, restored from the
        // backup.
        Assert.Equal(1, RunUpdater("--package", package, "--target", target).ExitCode);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(target, "Mitania.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(target, "data.json")));
    }

    [Fact]
    public void RefusedInputsExitWithOne()
    {
        // A target folder that holds no Mitania.exe.
        var target = Directory.CreateDirectory(Path.Combine(_root, "no-exe")).FullName;
        var package = Path.Combine(_root, "update.zip");
        using (ZipFile.Open(package, ZipArchiveMode.Create))
        {
        }

        // Without --package the updater refuses with exit code 1.
        Assert.Equal(1, RunUpdater("--target", target).ExitCode);
        // An empty package for a target without the executable is refused with exit code 1 as
        // well.
        Assert.Equal(1, RunUpdater("--package", package, "--target", target).ExitCode);
        // No backup folder exists, so both refusals happened before any file was touched.
        Assert.False(Directory.Exists(Path.Combine(target, "backup")));
    }
}
