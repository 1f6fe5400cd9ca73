/*
 * Replaces an installed application folder with the contents of a zip package, then restarts the
 * application and confirms the result. Main runs one fixed sequence: parse and validate the
 * options, wait for the running process to exit, extract the package to a temp folder, back up the
 * install folder, copy the payload over it, refresh Windows shortcut icons, relaunch and show a
 * message box. Progress lines are appended to a log inside the install folder. Any exception
 * aborts the sequence, writes the error to a log in the temp folder and makes the exit code 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Mitania.Updater;

internal static class Program
{
    /// <summary>
    /// File name that must exist in the install folder before updating and at the root of the
    /// extracted payload. It is also the default relaunch target.
    /// </summary>
    private const string ProductExeName = "Mitania.exe";
    /// <summary>
    /// Flags for the MessageBoxW type argument, OR-ed together: an OK button, an information icon,
    /// and a window that is brought to the foreground and kept above other windows.
    /// </summary>
    private const uint MbOk = 0x00000000;
    private const uint MbIconInformation = 0x00000040;
    private const uint MbSetForeground = 0x00010000;
    private const uint MbTopMost = 0x00040000;

    /// <summary>
    /// Returns 0 when the files were copied, even if relaunching or showing the message then fails.
    /// Returns 1 for any earlier failure or any exception from the relaunch.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            var arguments = UpdaterArguments.Parse(args);
            ValidateArguments(arguments);

            // The null-forgiving operators rely on ValidateArguments having rejected blank package
            // and target values.
            var packagePath = Path.GetFullPath(arguments.PackagePath!);
            var targetDirectory = NormalizeDirectory(arguments.TargetDirectory!);
            // A blank --restart value falls back to the product executable inside the normalized
            // target folder.
            var restartExecutable = string.IsNullOrWhiteSpace(arguments.RestartExecutable)
                ? Path.Combine(targetDirectory, ProductExeName)
                : Path.GetFullPath(arguments.RestartExecutable);

            WriteLog(targetDirectory, "Updater avviato.");
            WriteLog(targetDirectory, "Package: " + packagePath);
            WriteLog(targetDirectory, "Target: " + targetDirectory);
            WriteLog(targetDirectory, "Restart: " + restartExecutable);

            // Runs before extraction so that no file in the target is overwritten while the old
            // process may still hold it open.
            WaitForMainProcessToExit(arguments.ProcessId, targetDirectory);

            var extractDirectory = PrepareCleanTempDirectory("extract");
            ZipFile.ExtractToDirectory(packagePath, extractDirectory, true);
            var payloadRoot = ResolvePayloadRoot(extractDirectory);
            EnsurePayloadLooksLikeMitania(payloadRoot);

            // The backup is taken after the payload has been extracted and checked, so a bad
            // package is rejected before the install folder is touched.
            var backupDirectory = CreateBackup(targetDirectory);
            WriteLog(targetDirectory, "Backup creato: " + backupDirectory);

            try
            {
                CopyDirectory(payloadRoot, targetDirectory);
            }
            catch
            {
                WriteLog(targetDirectory, "Aggiornamento non riuscito, ripristino backup: " + backupDirectory);
                // Copies the backup back over the target and then rethrows, so the outer handler
                // still logs the error and returns 1. Files that exist only in the payload are not
                // removed by this copy.
                CopyDirectory(backupDirectory, targetDirectory);
                throw;
            }

            WriteLog(targetDirectory, "File aggiornati correttamente.");

            RepairWindowsBranding(targetDirectory);

            TryStartUpdatedApp(restartExecutable, targetDirectory);
            ShowUpdateSuccessMessage(targetDirectory);
            return 0;
        }
        catch (Exception ex)
        {
            TryWriteEmergencyLog(ex);
            return 1;
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure throws. Because the target must already contain
    /// the product executable, the disk-root check only rejects a root that happens to hold that
    /// file.
    /// </summary>
    private static void ValidateArguments(UpdaterArguments args)
    {
        if (string.IsNullOrWhiteSpace(args.PackagePath))
        {
            throw new InvalidOperationException("Parametro --package mancante.");
        }

        if (!File.Exists(args.PackagePath))
        {
            throw new FileNotFoundException("Pacchetto aggiornamento non trovato.", args.PackagePath);
        }

        if (string.IsNullOrWhiteSpace(args.TargetDirectory))
        {
            throw new InvalidOperationException("Parametro --target mancante.");
        }

        var target = NormalizeDirectory(args.TargetDirectory);
        if (!Directory.Exists(target))
        {
            throw new DirectoryNotFoundException("Cartella installazione non trovata: " + target);
        }

        if (!File.Exists(Path.Combine(target, ProductExeName)))
        {
            throw new InvalidOperationException("La cartella target non contiene Mitania.exe: " + target);
        }

        var root = Path.GetPathRoot(target) ?? string.Empty;
        // Both sides are compared without trailing separators. For target "C:\" and root "C:\",
        // both become "C:" and match, so the update is refused.
        if (string.Equals(target.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Target non valido: non si aggiorna mai la radice del disco. Anche i software hanno un minimo di istinto di sopravvivenza.");
        }
    }

    /// <summary>
    /// Strips surrounding spaces and quotes, resolves the path to a full path and ends it with
    /// exactly one separator. For example, a quoted "C:\App" and C:\App\\ both become C:\App\.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path.Trim().Trim('"'));
        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// A missing, zero or negative id means the caller gave no process to wait for. In that case
    /// the method just waits a fixed 1.2 seconds.
    /// </summary>
    private static void WaitForMainProcessToExit(int? processId, string targetDirectory)
    {
        if (!processId.HasValue || processId.Value <= 0)
        {
            Thread.Sleep(1200);
            return;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and the catch
            // below treats that as already exited.
            var process = Process.GetProcessById(processId.Value);
            if (!process.HasExited)
            {
                WriteLog(targetDirectory, $"Attendo chiusura processo {processId.Value}...");
                // Waits at most 60 seconds. On timeout the exception reaches Main, and the update
                // stops before anything is extracted or copied.
                if (!process.WaitForExit(60_000))
                {
                    throw new InvalidOperationException($"Il processo {processId.Value} non si è chiuso entro il tempo previsto.");
                }
            }
        }
        catch (ArgumentException)
        {
            // Already closed. Good. One less thing to fight.
        }
    }

    private static string PrepareCleanTempDirectory(string name)
    {
        // Each run gets a folder named after the local time down to milliseconds, so earlier
        // extractions are left in place. A leftover folder with the same name is deleted first.
        var root = Path.Combine(Path.GetTempPath(), "MitaniaUpdater", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), name);
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }

        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Accepts a package whose executable sits at the zip root, or inside exactly one top-level
    /// folder. For example, a zip holding only pkg\Mitania.exe yields the pkg folder. Any other
    /// layout returns the extraction folder, and the check that follows then throws.
    /// </summary>
    private static string ResolvePayloadRoot(string extractDirectory)
    {
        if (File.Exists(Path.Combine(extractDirectory, ProductExeName)))
        {
            return extractDirectory;
        }

        var rootInfo = new DirectoryInfo(extractDirectory);
        var directories = rootInfo.GetDirectories();
        if (directories.Length == 1 && File.Exists(Path.Combine(directories[0].FullName, ProductExeName)))
        {
            return directories[0].FullName;
        }

        return extractDirectory;
    }

    private static void EnsurePayloadLooksLikeMitania(string payloadRoot)
    {
        if (!File.Exists(Path.Combine(payloadRoot, ProductExeName)))
        {
            throw new InvalidOperationException("Il pacchetto non contiene Mitania.exe nella radice del payload.");
        }
    }

    /// <summary>
    /// Copies the target's top-level files and its subfolders into backup\&lt;timestamp&gt; inside
    /// the target itself. Backups made within the same second share a folder, and the later copy
    /// overwrites the earlier one.
    /// </summary>
    private static string CreateBackup(string targetDirectory)
    {
        var backupRoot = Path.Combine(targetDirectory, "backup");
        Directory.CreateDirectory(backupRoot);

        var backupDirectory = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(backupDirectory);

        foreach (var file in Directory.EnumerateFiles(targetDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(file);
            // The updater's own log is being written during the run, so it is left out of the
            // backup.
            if (fileName.Equals("Mitania.Updater.log", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            TryCopyFile(file, Path.Combine(backupDirectory, fileName));
        }

        foreach (var directory in Directory.EnumerateDirectories(targetDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var directoryName = Path.GetFileName(directory);
            // Skipping these names keeps the backup from copying the backup folder into itself and
            // leaves update staging folders out.
            if (IsRuntimeManagedDirectory(directoryName))
            {
                continue;
            }

            CopyDirectory(directory, Path.Combine(backupDirectory, directoryName));
        }

        return backupDirectory;
    }

    /// <summary>
    /// Compares names case-insensitively against a fixed set of folder names. These folders are
    /// never copied by either the backup or the directory copy.
    /// </summary>
    private static bool IsRuntimeManagedDirectory(string directoryName)
    {
        return directoryName.Equals("backup", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("beckup", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("backups", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("upgrade", StringComparison.OrdinalIgnoreCase)
            || directoryName.Equals("updates", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recursive overwrite copy. Existing destination files are replaced, and destination files
    /// with no source counterpart are kept. The managed-folder skip applies at every depth, so a
    /// nested folder named updates is not copied either.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(file));
            TryCopyFile(file, destinationFile);
        }

        foreach (var nestedDirectory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var directoryName = Path.GetFileName(nestedDirectory);
            if (IsRuntimeManagedDirectory(directoryName))
            {
                continue;
            }

            CopyDirectory(nestedDirectory, Path.Combine(destinationDirectory, directoryName));
        }
    }

    private static void TryCopyFile(string sourceFile, string destinationFile)
    {
        // Creates the parent folder before copying. A destination with no parent, such as a bare
        // root, throws instead of passing null.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile) ?? throw new InvalidOperationException("Percorso destinazione non valido."));
        File.Copy(sourceFile, destinationFile, true);
    }

    /// <summary>
    /// Points known shortcuts at the installed icon file and then asks the shell to refresh its
    /// icons. Every failure here is logged instead of thrown, so a completed file update is never
    /// reported as failed.
    /// </summary>
    private static void RepairWindowsBranding(string targetDirectory)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var productExe = Path.Combine(targetDirectory, ProductExeName);
        var iconPath = Path.Combine(targetDirectory, "Assets", "Branding", "Mitania.ico");
        // SHChangeNotify arguments: an association-changed event with no item identifiers. The
        // shell reacts by redrawing icons.
        const uint ShcneAssocChanged = 0x08000000;
        const uint ShcnfIdList = 0x00000000;
        if (!File.Exists(iconPath))
        {
            WriteLog(targetDirectory, "Refresh icone saltato: file non trovato " + iconPath);
            return;
        }

        // Case-insensitive set, so a shortcut reached through two routes is updated only once.
        var shortcutPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddShortcutIfPresent(shortcutPaths, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Mitania.lnk"));
        AddShortcutIfPresent(shortcutPaths, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            "Mitania.lnk"));
        AddShortcutIfPresent(shortcutPaths, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "Mitania.lnk"));
        AddShortcutIfPresent(shortcutPaths, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            "Mitania.lnk"));

        // Per-user folder where pinned taskbar shortcuts are stored. Their file names vary, so
        // each one is opened and kept only if its target is the installed executable.
        var taskbarShortcutDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft",
            "Internet Explorer",
            "Quick Launch",
            "User Pinned",
            "TaskBar");

        if (Directory.Exists(taskbarShortcutDirectory))
        {
            foreach (var shortcutPath in Directory.EnumerateFiles(taskbarShortcutDirectory, "*.lnk", SearchOption.TopDirectoryOnly))
            {
                if (ShortcutTargetsExecutable(shortcutPath, productExe))
                {
                    shortcutPaths.Add(shortcutPath);
                }
            }
        }

        // Counts only shortcuts whose icon was saved. Shortcuts that failed are logged
        // individually and left out of the count.
        var updatedShortcuts = 0;
        foreach (var shortcutPath in shortcutPaths)
        {
            try
            {
                SetShortcutIcon(shortcutPath, iconPath);
                updatedShortcuts++;
                WriteLog(targetDirectory, "Icona collegamento aggiornata: " + shortcutPath);
            }
            catch (Exception ex)
            {
                WriteLog(targetDirectory, "Impossibile aggiornare l'icona di " + shortcutPath + ": " + ex.Message);
            }
        }

        try
        {
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
            WriteLog(targetDirectory, $"Refresh icone Windows richiesto. Collegamenti aggiornati: {updatedShortcuts}.");
        }
        catch (Exception ex)
        {
            WriteLog(targetDirectory, "Refresh cache icone Windows non riuscito: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds the path only if it is non-blank and the file exists. A special folder that does not
    /// resolve produces a missing file and is skipped.
    /// </summary>
    private static void AddShortcutIfPresent(HashSet<string> shortcuts, string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            shortcuts.Add(path);
        }
    }

    /// <summary>
    /// Reads TargetPath through late-bound COM calls and compares both paths, resolved to full
    /// form, without regard to case. Any exception, including a shortcut that cannot be parsed,
    /// counts as not matching.
    /// </summary>
    private static bool ShortcutTargetsExecutable(string shortcutPath, string expectedExecutable)
    {
        object? shell = null;
        object? shortcut = null;

        try
        {
            if (!TryOpenShellShortcut(shortcutPath, out shell, out shortcut) || shortcut is null)
            {
                return false;
            }

            var shortcutType = shortcut.GetType();
            var targetPath = Convert.ToString(shortcutType.InvokeMember(
                    "TargetPath",
                    BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null))?.Trim().Trim('"')
                ?? string.Empty;

            if (targetPath.Length == 0)
            {
                return false;
            }

            return string.Equals(
                Path.GetFullPath(targetPath),
                Path.GetFullPath(expectedExecutable),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Releases both COM objects on every exit path, including the early returns.
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Unlike the matching check, this throws on failure. The caller catches the exception and logs
    /// it per shortcut.
    /// </summary>
    private static void SetShortcutIcon(string shortcutPath, string iconPath)
    {
        object? shell = null;
        object? shortcut = null;

        try
        {
            if (!TryOpenShellShortcut(shortcutPath, out shell, out shortcut) || shortcut is null)
            {
                throw new InvalidOperationException("Windows Script Host non disponibile.");
            }

            var shortcutType = shortcut.GetType();
            // The ",0" suffix selects the first icon in the file.
            shortcutType.InvokeMember(
                "IconLocation",
                BindingFlags.SetProperty,
                null,
                shortcut,
                new object[] { iconPath + ",0" });
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Both out parameters are set to null first, so the callers' finally blocks can always release
    /// them. When WScript.Shell is not registered, the method returns false without throwing.
    /// </summary>
    private static bool TryOpenShellShortcut(string shortcutPath, out object? shell, out object? shortcut)
    {
        shell = null;
        shortcut = null;

        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return false;
        }

        shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            return false;
        }

        // CreateShortcut opens the existing .lnk file at that path. Changes are written only when
        // Save is called.
        shortcut = shellType.InvokeMember(
            "CreateShortcut",
            BindingFlags.InvokeMethod,
            null,
            shell,
            new object[] { shortcutPath });

        return shortcut is not null;
    }

    /// <summary>
    /// Ignores null values and objects that are not COM wrappers. FinalReleaseComObject drops every
    /// reference the runtime holds on the object.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
            // Can't do much here. Keep walking before COM decides to become melodramatic.
        }
    }

    /// <summary>
    /// When the executable is missing, the method logs and returns. An exception from Process.Start
    /// is not caught here, so it makes Main return 1 even though the files were already updated.
    /// </summary>
    private static void TryStartUpdatedApp(string restartExecutable, string targetDirectory)
    {
        if (!File.Exists(restartExecutable))
        {
            WriteLog(targetDirectory, "Riavvio saltato: eseguibile non trovato " + restartExecutable);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = restartExecutable,
            WorkingDirectory = targetDirectory,
            UseShellExecute = true
        });
    }

    private static void ShowUpdateSuccessMessage(string targetDirectory)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The short delay gives the relaunched app a moment to open before the topmost message
            // box appears.
            Thread.Sleep(900);
            var (message, caption) = GetLocalizedUpdateSuccessText();

            MessageBoxW(
                IntPtr.Zero,
                message,
                caption,
                MbOk | MbIconInformation | MbSetForeground | MbTopMost);
        }
        catch (Exception ex)
        {
            WriteLog(targetDirectory, "Conferma aggiornamento in primo piano non mostrata: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads LanguageCode from the current user's registry key, trimmed and lower-cased, so " EN "
    /// selects English. A missing key, missing value, unreadable value or unknown code falls back
    /// to Italian.
    /// </summary>
    private static (string Message, string Caption) GetLocalizedUpdateSuccessText()
    {
        var languageCode = "it";

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Mitania", false);
            languageCode = (key?.GetValue("LanguageCode") as string ?? "it").Trim().ToLowerInvariant();
        }
        catch
        {
            // If the settings key is unavailable, Italian remains the boring but acceptable fallback.
        }

        return languageCode switch
        {
            "en" => ("The Mitania update was installed successfully.", "Update completed"),
            "de" => ("Das Mitania-Update wurde erfolgreich installiert.", "Update abgeschlossen"),
            "fr" => ("La mise à jour de Mitania a été installée avec succès.", "Mise à jour terminée"),
            "es" => ("La actualización de Mitania se instaló correctamente.", "Actualización completada"),
            _ => ("L'aggiornamento di Mitania è stato installato correttamente.", "Aggiornamento completato")
        };
    }

    /// <summary>
    /// Each call opens, appends to and closes the log in the target folder. Errors are swallowed so
    /// that logging never interrupts the update.
    /// </summary>
    private static void WriteLog(string targetDirectory, string message)
    {
        try
        {
            var logPath = Path.Combine(targetDirectory, "Mitania.Updater.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Updater logging is best-effort. The app remains functional.
        }
    }

    /// <summary>
    /// Writes to the temp folder because the failure may have happened before a valid target folder
    /// was known. The full exception text, including the stack trace, is appended.
    /// </summary>
    private static void TryWriteEmergencyLog(Exception ex)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "Mitania.Updater.error.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch
        {
            // Ultimate fallback. Quietly sad but existent.
        }
    }

    /// <summary>
    /// SetLastError is set, but the result and the last error code are not read. The returned
    /// button id is ignored.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(
        IntPtr hWnd,
        string text,
        string caption,
        uint type);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(
        uint wEventId,
        uint uFlags,
        nint dwItem1,
        nint dwItem2);

    /// <summary>
    /// Holds the raw option values. The private init setters mean that only Parse can fill them.
    /// </summary>
    private sealed class UpdaterArguments
    {
        public string? PackagePath { get; private init; }

        public string? TargetDirectory { get; private init; }

        public string? RestartExecutable { get; private init; }

        public int? ProcessId { get; private init; }

        /// <summary>
        /// Reads --key value pairs. Tokens that do not start with "--" and are not consumed as
        /// values are ignored. A key followed by another key or by the end of the list gets null.
        /// Repeated keys keep the last value. For example, "--target D:\App --restart" yields
        /// target D:\App and a null restart. A --process-id that is not an integer is left null.
        /// </summary>
        public static UpdaterArguments Parse(string[] args)
        {
            var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                var key = args[i];
                if (!key.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[++i]
                    : null;

                options[key] = value;
            }

            int? processId = null;
            if (options.TryGetValue("--process-id", out var rawProcessId) && int.TryParse(rawProcessId, out var parsedProcessId))
            {
                processId = parsedProcessId;
            }

            return new UpdaterArguments
            {
                PackagePath = options.TryGetValue("--package", out var package) ? package : null,
                TargetDirectory = options.TryGetValue("--target", out var target) ? target : null,
                RestartExecutable = options.TryGetValue("--restart", out var restart) ? restart : null,
                ProcessId = processId
            };
        }
    }
}
