/*
 * Downloads, verifies and installs application updates by handing a package to a separate updater
 * process, and also prunes old packages, updater copies and backups. ShowStartupUpdatePromptAsync
 * asks the user, then RunUpdateInstallFlowWithSplashAsync hides the main window behind a progress
 * window and fetches or copies the package through DownloadUpdatePackageWithProgressAsync. It
 * records the result in the shared _appConfig, cleans up, launches a fresh copy of the updater
 * (elevated when the install folder needs it) and shuts the application down. Any exception in
 * that flow lands in one catch, which restores the window and shows a diagnosis from
 * BuildUpdateFailureMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns a manifest's download link into a local path or an absolute http(s) URL. A
        /// relative link is resolved against the manifest itself, so a manifest at
        /// &lt;origin&gt;/channel/manifest.json with the link "pkg.zip" gives
        /// &lt;origin&gt;/channel/pkg.zip.
        /// </summary>
        private static string ResolveDownloadSource(string manifestSource, string downloadUrl)
        {
            string trimmed = (downloadUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            // On Windows a rooted path such as C:\x also parses as an absolute file URI and is
            // handled here. Absolute URIs with any scheme other than file or http(s) fall through
            // to the path checks below.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? absoluteUri))
            {
                if (absoluteUri.IsFile)
                {
                    return absoluteUri.LocalPath;
                }

                if (absoluteUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || absoluteUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    return absoluteUri.ToString();
                }
            }

            if (Path.IsPathRooted(trimmed))
            {
                return Path.GetFullPath(trimmed);
            }

            // A relative link under a web manifest is resolved like a browser link, relative to
            // the manifest URL's last path segment.
            if (IsHttpUrl(manifestSource))
            {
                return new Uri(new Uri(manifestSource, UriKind.Absolute), trimmed).ToString();
            }

            // Otherwise the manifest is taken as a file path. Its directory anchors the link, and
            // the app base directory is used when GetDirectoryName returns null, as it does for a
            // root path.
            string manifestDirectory = Path.GetDirectoryName(Path.GetFullPath(manifestSource)) ?? AppContext.BaseDirectory;
            return Path.GetFullPath(Path.Combine(manifestDirectory, trimmed));
        }

        /// <summary>
        /// Rebases a download URL that points at a Cloudflare R2 storage endpoint onto the
        /// manifest's own scheme and host. Any other input comes back unchanged, including a non-R2
        /// host, a manifest that is not http(s), or an empty path.
        /// </summary>
        private static string RepairPrivateR2DownloadUrl(string manifestSource, string downloadSource)
        {
            if (!Uri.TryCreate(downloadSource, UriKind.Absolute, out Uri? downloadUri)
                || !downloadUri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(manifestSource, UriKind.Absolute, out Uri? manifestUri)
                || !IsHttpUrl(manifestSource))
            {
                return downloadSource;
            }

            // Segments are unescaped here and re-escaped one by one below, so every segment leaves
            // with uniform percent-encoding.
            string[] segments = downloadUri.AbsolutePath
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();
            if (segments.Length == 0)
            {
                return downloadSource;
            }

            // Everything before the first "releases" segment is dropped. For example,
            // /bucket/releases/v2/pkg.zip becomes releases/v2/pkg.zip, and that path is then
            // appended to the manifest's origin. An index of 0 or -1 keeps the whole path.
            int releasesIndex = Array.FindIndex(segments, segment => segment.Equals("releases", StringComparison.OrdinalIgnoreCase));
            if (releasesIndex > 0)
            {
                segments = segments.Skip(releasesIndex).ToArray();
            }

            string relativePath = string.Join('/', segments.Select(Uri.EscapeDataString));
            // GetLeftPart(Authority) keeps only scheme, host and port. The forced trailing slash
            // makes the relative path append to the root instead of replacing a segment.
            string repaired = new Uri(new Uri(manifestUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/"), relativePath).ToString();
            if (!string.IsNullOrWhiteSpace(downloadUri.Query))
            {
                // Uri.Query already starts with '?', so it is appended as is and any signature
                // parameters survive.
                return repaired + downloadUri.Query;
            }

            return repaired;
        }

        /// <summary>
        /// The client carries a ten-minute timeout and a fixed User-Agent. Each download creates
        /// one and disposes it afterwards.
        /// </summary>
        private static HttpClient CreateUpdateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Vectorforge-Updater/1.0");
            return client;
        }

        /// <summary>
        /// Success codes return silently. Any other code throws an HttpRequestException that
        /// carries the status code, which BuildUpdateFailureMessage reads to tell a rejected link
        /// (401/403) from other failures.
        /// </summary>
        private static void ThrowIfUpdateDownloadFailed(HttpResponseMessage response, string source)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            int statusCode = (int)response.StatusCode;
            string reason = response.ReasonPhrase ?? "errore HTTP";
            // The access-denied text includes a phrase that BuildUpdateFailureMessage also
            // searches for, so the classification still works when only the message text is
            // available.
            bool accessDenied = statusCode == 401 || statusCode == 403;
            string message = accessDenied
                ? $"Il server ha rifiutato il download dell'aggiornamento: HTTP {statusCode} ({reason}). Il link del pacchetto nel manifest non è pubblico. URL: {source}"
                : $"Download aggiornamento fallito: HTTP {statusCode} ({reason}). URL: {source}";
            throw new HttpRequestException(message, null, response.StatusCode);
        }

        /// <summary>
        /// Returns false for empty input and for http(s) URLs. A file URI yields its LocalPath, and
        /// any other text is taken as a path and made absolute against the current working
        /// directory.
        /// </summary>
        private static bool TryGetLocalFilePath(string source, out string localFilePath)
        {
            localFilePath = string.Empty;
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            string trimmed = source.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            {
                localFilePath = uri.LocalPath;
                return !string.IsNullOrWhiteSpace(localFilePath);
            }

            if (IsHttpUrl(trimmed))
            {
                return false;
            }

            localFilePath = Path.GetFullPath(trimmed);
            return true;
        }

        /// <summary>
        /// Parses an absolute URI through LocalPath, so the query string is not part of the name: a
        /// URL ending in /pkg.zip?sig=... gives "pkg.zip". A URL ending in '/' gives an empty name,
        /// and the caller then generates a timestamped one.
        /// </summary>
        private static string TryGetDownloadFileName(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            string trimmed = source.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri))
            {
                return Path.GetFileName(uri.LocalPath);
            }

            return Path.GetFileName(trimmed);
        }

        /// <summary>
        /// Compares full paths with trailing separators removed, so "dir\" and "dir" match. The
        /// comparison ignores case only on Windows.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// The package folder sits under the user's local application data and is created on every
        /// call, so callers get an existing directory.
        /// </summary>
        private string GetUpdatePackageDirectory()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "Updates");
            Directory.CreateDirectory(directory);
            return directory;
        }

        private string GetExternalUpdaterExecutablePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "Mitania.Updater.exe");
        }

        /// <summary>
        /// Starts a runtime copy of the updater rather than the file beside the program, so the
        /// running updater holds no file in the install directory. It passes the package, the
        /// target directory, the executable to restart and this process's id as named argument
        /// pairs.
        /// </summary>
        private void LaunchExternalUpdater(string packagePath, string updaterExecutablePath)
        {
            string targetDirectory = Path.GetFullPath(AppContext.BaseDirectory);
            string restartExecutablePath = Path.Combine(targetDirectory, "Mitania.exe");
            string runtimeUpdaterPath = PrepareExternalUpdaterRuntimeCopy(updaterExecutablePath);

            // Shell execution is required for the "runas" verb to take effect. With it, a declined
            // elevation prompt surfaces as a Win32Exception from Process.Start, which the install
            // flow catches and classifies.
            var startInfo = new ProcessStartInfo
            {
                FileName = runtimeUpdaterPath,
                WorkingDirectory = Path.GetDirectoryName(runtimeUpdaterPath) ?? targetDirectory,
                UseShellExecute = true
            };

            if (RequiresUpdaterElevation(targetDirectory))
            {
                startInfo.Verb = "runas";
            }

            startInfo.ArgumentList.Add("--package");
            startInfo.ArgumentList.Add(Path.GetFullPath(packagePath));
            startInfo.ArgumentList.Add("--target");
            startInfo.ArgumentList.Add(targetDirectory);
            startInfo.ArgumentList.Add("--restart");
            startInfo.ArgumentList.Add(restartExecutablePath);
            startInfo.ArgumentList.Add("--process-id");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());

            // Process.Start can return null without throwing. That case is turned into an
            // exception so the caller's catch reports it like any other launch failure.
            if (Process.Start(startInfo) == null)
            {
                throw new InvalidOperationException("L'updater esterno non è stato avviato.");
            }
        }

        /// <summary>
        /// Elevation is requested for any folder under Program Files, for any folder the write
        /// probe cannot write to, and for any exception during the check.
        /// </summary>
        private static bool RequiresUpdaterElevation(string targetDirectory)
        {
            try
            {
                string fullPath = Path.GetFullPath(targetDirectory);
                if (IsProtectedInstallDirectory(fullPath))
                {
                    return true;
                }

                return !CanWriteToDirectory(fullPath);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Always false off Windows. The trailing separator added to the candidate lets the folder
        /// itself match its parent root, while a sibling such as "Program Files Custom" does not
        /// match "Program Files".
        /// </summary>
        private static bool IsProtectedInstallDirectory(string targetDirectory)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            string normalized = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return IsPathInsideDirectory(normalized, programFiles) || IsPathInsideDirectory(normalized, programFilesX86);
        }

        /// <summary>
        /// Expects candidatePath already full and ending in a separator, as
        /// IsProtectedInstallDirectory prepares it. An empty parent, which GetFolderPath returns
        /// for a folder that does not exist, never matches.
        /// </summary>
        private static bool IsPathInsideDirectory(string candidatePath, string parentDirectory)
        {
            if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(parentDirectory))
            {
                return false;
            }

            string normalizedParent = Path.GetFullPath(parentDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return candidatePath.StartsWith(normalizedParent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Probes writability by creating and deleting a uniquely named temp file. A GUID in the
        /// name keeps it from clashing with existing files.
        /// </summary>
        private static bool CanWriteToDirectory(string directory)
        {
            string testFile = Path.Combine(directory, $".mitania_update_write_test_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return true;
            }
            catch
            {
                // Removes a test file that was written before the failure, for example when the
                // delete failed. Errors are swallowed because the answer is already false.
                try
                {
                    if (File.Exists(testFile))
                    {
                        File.Delete(testFile);
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Copies the updater into a new timestamped folder under local app data and returns the
        /// copied exe path. File.Copy throws FileNotFoundException when any of the four companion
        /// files is missing, and the failure message then treats the updater as missing.
        /// </summary>
        private string PrepareExternalUpdaterRuntimeCopy(string updaterExecutablePath)
        {
            if (string.IsNullOrWhiteSpace(updaterExecutablePath) || !File.Exists(updaterExecutablePath))
            {
                throw new FileNotFoundException("Mitania.Updater.exe non è stato trovato accanto al programma.", updaterExecutablePath);
            }

            string runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mitania", "UpdaterRuntime");
            Directory.CreateDirectory(runtimeRoot);
            // Pruning runs before the new folder is created, so the three newest existing copies
            // survive and up to four exist afterwards.
            CleanOldUpdaterRuntimeCopies(runtimeRoot);

            // Millisecond precision in the folder name keeps two launches in the same second
            // apart. Overwriting copies below handle a collision anyway.
            string runtimeDirectory = Path.Combine(runtimeRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(runtimeDirectory);

            string runtimeUpdaterPath = Path.Combine(runtimeDirectory, "Mitania.Updater.exe");
            // The updater's build is the apphost and, beside it, its dll, runtimeconfig and deps
            // files: the copy needs all four to start.
            foreach (string extension in new[] { ".exe", ".dll", ".runtimeconfig.json", ".deps.json" })
            {
                File.Copy(Path.ChangeExtension(updaterExecutablePath, extension), Path.ChangeExtension(runtimeUpdaterPath, extension), true);
            }
            return runtimeUpdaterPath;
        }

        /// <summary>
        /// Keeps the three most recently created subfolders and deletes the rest recursively. Every
        /// failure, including one on a single folder, is ignored, so cleanup never blocks the
        /// update.
        /// </summary>
        private static void CleanOldUpdaterRuntimeCopies(string runtimeRoot)
        {
            try
            {
                if (!Directory.Exists(runtimeRoot))
                {
                    return;
                }

                var root = new DirectoryInfo(runtimeRoot);
                DirectoryInfo[] oldCopies = root.GetDirectories()
                    .OrderByDescending(directory => directory.CreationTimeUtc)
                    .Skip(3)
                    .ToArray();

                foreach (DirectoryInfo oldCopy in oldCopies)
                {
                    try
                    {
                        oldCopy.Delete(true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the update offer modally. If the user declines, the postponed version is saved as
        /// the last status, and only an explicit "update now" starts the install flow.
        /// </summary>
        private async Task ShowStartupUpdatePromptAsync(UpdateCheckResult result)
        {
            var prompt = new UpdatePromptWindow(result) { Owner = this };
            prompt.ShowDialog();

            if (!prompt.UpdateNowRequested)
            {
                _appConfig.Update.LastStatus = "Aggiornamento " + result.AvailableVersion + " rimandato dall'utente.";
                SaveAppConfigurationToDisk();
                return;
            }

            await RunUpdateInstallFlowWithSplashAsync(result);
        }

        /// <summary>
        /// Runs the whole install in a fixed order: check that the updater exists, show progress,
        /// download and verify, persist the result, prune, launch the updater, shut down. The main
        /// window's earlier visibility is remembered so a failure can restore it.
        /// </summary>
        private async Task RunUpdateInstallFlowWithSplashAsync(UpdateCheckResult result)
        {
            UpdateProgressWindow? progressWindow = null;
            bool mainWindowWasVisible = IsVisible;

            try
            {
                string updaterExecutable = GetExternalUpdaterExecutablePath();
                // This check runs before any window is shown or anything is downloaded, so a
                // missing updater fails fast with the main window still visible.
                if (!File.Exists(updaterExecutable))
                {
                    throw new FileNotFoundException("Mitania.Updater.exe non è stato trovato accanto al programma.", updaterExecutable);
                }

                progressWindow = new UpdateProgressWindow();
                progressWindow.Show();
                progressWindow.Activate();
                Hide();
                // Yielding at background priority lets the dispatcher render the progress window
                // before the work continues.
                await Dispatcher.Yield(DispatcherPriority.Background);

                progressWindow.SetStatus("Preparazione aggiornamento...", 0.03, false);
                // An empty keep path makes the cleanup delete every .zip in the package folder, so
                // the download starts with no leftovers.
                CleanOldUpdatePackages("");

                string downloadUrl = result.DownloadUrl.Trim();
                string expectedSha256 = result.ExpectedSha256.Trim();
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    throw new InvalidOperationException("Il manifest non contiene il link del pacchetto aggiornamento.");
                }

                // Progress<T> created here captures the UI synchronization context, so download
                // reports update the window on the UI thread. progressWindow is already assigned
                // when the lambda runs.
                var progress = new Progress<UpdateProgressInfo>(info =>
                {
                    progressWindow.SetStatus(info.Message, info.Percent, info.IsIndeterminate);
                });

                string packagePath = await DownloadUpdatePackageWithProgressAsync(downloadUrl, expectedSha256, progress);
                // The package path is saved before cleanup and launch. A later failure can then
                // report it, because BuildUpdateFailureMessage reads it back from _appConfig.
                _appConfig.Update.LastDownloadedPackagePath = packagePath;
                _appConfig.Update.LastStatus = "Pacchetto aggiornamento scaricato, verificato e pronto per l'installazione.";
                _appConfig.LastUpdatedUtc = DateTime.UtcNow;
                SaveAppConfigurationToDisk();

                progressWindow.SetStatus("Pulizia file temporanei vecchi...", 0.86, false);
                // Each short delay keeps the current status on screen before the next step
                // replaces it.
                await Task.Delay(350);
                // With the new package as keep path, only other zips last written over a day ago
                // are removed.
                CleanOldUpdatePackages(packagePath);

                progressWindow.SetStatus("Pulizia vecchi backup, tengo solo l'ultimo...", 0.9, false);
                await Task.Delay(250);
                CleanOldUpdaterBackups();

                progressWindow.SetStatus("Avvio installazione. Se Windows chiede autorizzazione amministratore, premi Sì...", 0.94, false);
                await Task.Delay(550);
                LaunchExternalUpdater(packagePath, updaterExecutable);

                progressWindow.SetStatus("Updater avviato. Installazione in corso...", 1.0, false);
                await Task.Delay(900);
                // Shutdown runs only after Process.Start has returned a process. A launch that is
                // declined or fails throws first, and the app stays open.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // progressWindow is null when the updater check failed, so the close is
                // conditional.
                progressWindow?.Close();

                if (mainWindowWasVisible)
                {
                    Show();
                    Activate();
                }

                string message = BuildUpdateFailureMessage(ex);
                // The failure time is stored as the last check, and the diagnosis text as the last
                // status.
                _appConfig.Update.LastCheckedUtc = DateTime.UtcNow;
                _appConfig.Update.LastStatus = message;
                SaveAppConfigurationToDisk();
                LocalizedMessageBox.Show(this, message, "Aggiornamento non installato", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Streams an http(s) package to disk, or copies a local one, into the package folder, then
        /// verifies it against the expected SHA-256 and returns the saved path. Progress runs from
        /// 0.08 to 0.82 of the bar.
        /// </summary>
        private async Task<string> DownloadUpdatePackageWithProgressAsync(string downloadUrl, string expectedSha256, IProgress<UpdateProgressInfo> progress)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new InvalidOperationException("URL pacchetto aggiornamento mancante.");
            }

            string packageDirectory = GetUpdatePackageDirectory();
            Directory.CreateDirectory(packageDirectory);

            string source = downloadUrl.Trim();
            string fileName = TryGetDownloadFileName(source);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // Fallback name used when the source gives none, for example a URL ending in '/'.
                fileName = $"Vectorforge-update-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            }

            string destinationPath = Path.Combine(packageDirectory, fileName);

            if (IsHttpUrl(source))
            {
                using HttpClient client = CreateUpdateHttpClient();
                using HttpResponseMessage response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
                ThrowIfUpdateDownloadFailed(response, source);

                // ContentLength can be missing, for example with chunked transfer. In that case
                // the bar is indeterminate.
                long? totalBytes = response.Content.Headers.ContentLength;
                await using Stream remoteStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create overwrites an existing package of the same name.
                await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

                // The buffer holds 128 KiB.
                byte[] buffer = new byte[131072];
                long downloadedBytes = 0;
                progress?.Report(new UpdateProgressInfo("Scaricamento aggiornamento...", 0.08, !totalBytes.HasValue));

                int read;
                while ((read = await remoteStream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read));
                    downloadedBytes += read;

                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // The download fills the range 0.08 to 0.70. For example, 50 MB of 100 MB
                        // gives 0.08 + 0.5 × 0.62 = 0.39.
                        double fraction = Math.Clamp((double)downloadedBytes / totalBytes.Value, 0.0, 1.0);
                        double percent = 0.08 + fraction * 0.62;
                        progress?.Report(new UpdateProgressInfo("Scaricamento aggiornamento... " + FormatBytes(downloadedBytes) + " / " + FormatBytes(totalBytes.Value), percent, false));
                    }
                    else
                    {
                        // With an unknown total, a fixed 0.25 and the indeterminate flag are
                        // reported, and the text shows only the bytes received.
                        progress?.Report(new UpdateProgressInfo("Scaricamento aggiornamento... " + FormatBytes(downloadedBytes), 0.25, true));
                    }
                }
            }
            else if (TryGetLocalFilePath(source, out string localFilePath))
            {
                if (!File.Exists(localFilePath))
                {
                    throw new FileNotFoundException("Pacchetto aggiornamento locale non trovato.", localFilePath);
                }

                progress?.Report(new UpdateProgressInfo("Copia pacchetto aggiornamento locale...", 0.14, false));
                // When the source already is the destination file, copying would be needless, so
                // the existing file is kept as is.
                if (!PathsEqual(localFilePath, destinationPath))
                {
                    File.Copy(localFilePath, destinationPath, true);
                }
            }
            else
            {
                throw new InvalidOperationException("Sorgente pacchetto non supportata. Usa un URL HTTP/HTTPS oppure un file locale raggiungibile.");
            }

            // Both branches must have left a file at destinationPath before verification.
            if (string.IsNullOrWhiteSpace(destinationPath) || !File.Exists(destinationPath))
            {
                throw new InvalidOperationException("Il pacchetto aggiornamento non è stato salvato correttamente.");
            }

            progress?.Report(new UpdateProgressInfo("Verifica integrità pacchetto...", 0.74, false));
            // The saved file and the expected hash go to VerifyPackageSha256OrThrow before the
            // path is returned.
            VerifyPackageSha256OrThrow(destinationPath, expectedSha256);
            progress?.Report(new UpdateProgressInfo("Pacchetto verificato. Preparazione installazione...", 0.82, false));
            return destinationPath;
        }

        /// <summary>
        /// Deletes top-level .zip files in the package folder; all errors are swallowed. With an
        /// empty keepPath every zip goes. Otherwise the kept file stays, along with any zip last
        /// written within the last day.
        /// </summary>
        private void CleanOldUpdatePackages(string keepPath = "")
        {
            try
            {
                string packageDirectory = GetUpdatePackageDirectory();
                if (!Directory.Exists(packageDirectory))
                {
                    return;
                }

                string keepFullPath = string.IsNullOrWhiteSpace(keepPath) ? string.Empty : Path.GetFullPath(keepPath);
                foreach (string packageFile in Directory.EnumerateFiles(packageDirectory, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    if (!string.IsNullOrWhiteSpace(keepFullPath) && PathsEqual(packageFile, keepFullPath))
                    {
                        continue;
                    }

                    var info = new FileInfo(packageFile);
                    // Example with keepPath new.zip: old.zip written two days ago is deleted,
                    // while other.zip written three hours ago is kept.
                    if (!string.IsNullOrWhiteSpace(keepFullPath) && !(info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)))
                    {
                        continue;
                    }

                    try
                    {
                        info.Delete();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// In each backup folder beside the program, keeps only the most recently written top-level
        /// entry, file or folder, and deletes the others. A failure in one folder skips the rest of
        /// that folder only.
        /// </summary>
        private void CleanOldUpdaterBackups()
        {
            foreach (string backupDirectory in GetExistingBackupDirectories())
            {
                try
                {
                    var entries = Directory.EnumerateFileSystemEntries(backupDirectory, "*", SearchOption.TopDirectoryOnly)
                        .Select(path => new
                        {
                            Path = path,
                            LastWriteUtc = Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path)
                        })
                        .OrderByDescending(entry => entry.LastWriteUtc)
                        .ToList();

                    // With zero or one entry there is nothing older to remove.
                    if (entries.Count <= 1)
                    {
                        continue;
                    }

                    string newestPath = entries[0].Path;
                    foreach (var entry in entries.Skip(1))
                    {
                        if (!PathsEqual(entry.Path, newestPath))
                        {
                            TryDeleteBackupEntry(entry.Path);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Yields each existing backup folder under the base directory, from a fixed list of
        /// spellings. The set removes names that differ only in case on Windows, where they are the
        /// same folder. On other systems each case is its own folder.
        /// </summary>
        private static IEnumerable<string> GetExistingBackupDirectories()
        {
            string baseDirectory = AppContext.BaseDirectory;
            string[] names = { "beckup", "Beckup", "backup", "Backup", "backups", "Backups" };
            var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            foreach (string name in names)
            {
                string candidate = Path.Combine(baseDirectory, name);
                if (Directory.Exists(candidate) && seen.Add(Path.GetFullPath(candidate)))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>
        /// Deletes a folder recursively or a single file. A locked or already vanished entry is
        /// ignored.
        /// </summary>
        private static void TryDeleteBackupEntry(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches GB. For example, 1536 gives
        /// "1.5 KB", 500 gives "500 B", and sizes past 1024 GB stay in GB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int unitIndex = 0;
            while (size >= 1024.0 && unitIndex < units.Length - 1)
            {
                size /= 1024.0;
                unitIndex++;
            }

            // Whole bytes print without a decimal part, while larger units get one decimal place.
            if (unitIndex != 0)
            {
                return $"{size:0.0} {units[unitIndex]}";
            }

            return $"{bytes} {units[unitIndex]}";
        }

        /// <summary>
        /// Builds the user-facing diagnosis. The first matching case wins, in this order: user
        /// cancellation, missing updater, server rejection, access denied, package present,
        /// generic. It then appends the updater and package checks and the raw error text.
        /// </summary>
        private string BuildUpdateFailureMessage(Exception ex)
        {
            string errorText = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
            string updaterPath = GetExternalUpdaterExecutablePath();
            // The package path is the last one saved in the configuration. Within the install flow
            // it is set only after a successful download and verification.
            string packagePath = _appConfig?.Update.LastDownloadedPackagePath ?? string.Empty;
            bool updaterFound = !string.IsNullOrWhiteSpace(updaterPath) && File.Exists(updaterPath);
            bool packageFound = !string.IsNullOrWhiteSpace(packagePath) && File.Exists(packagePath);

            // Matches a Win32Exception with the native code checked here, or cancellation phrases
            // in Italian or English.
            bool cancelledByUser = (ex is Win32Exception win32Exception && win32Exception.NativeErrorCode == 1223)
                | errorText.Contains("annullata dall'utente", StringComparison.OrdinalIgnoreCase)
                | errorText.Contains("canceled by the user", StringComparison.OrdinalIgnoreCase)
                | errorText.Contains("cancelled by the user", StringComparison.OrdinalIgnoreCase);
            // Any FileNotFoundException counts as a missing updater, including one from a missing
            // companion file during the runtime copy or from a missing local package.
            bool updaterMissing = !updaterFound || ex is FileNotFoundException;

            // A 401 or 403 is recognized from the status code carried by
            // ThrowIfUpdateDownloadFailed, and also from the message text.
            bool serverRejected = ex is HttpRequestException httpException
                && (httpException.StatusCode == HttpStatusCode.Unauthorized || httpException.StatusCode == HttpStatusCode.Forbidden);
            serverRejected |= errorText.Contains("401", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("403", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("link del pacchetto nel manifest non è pubblico", StringComparison.OrdinalIgnoreCase);
            bool accessDenied = errorText.Contains("accesso negato", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("access denied", StringComparison.OrdinalIgnoreCase);

            string cause;
            string advice;
            if (cancelledByUser)
            {
                cause = "Windows ha annullato l'avvio dell'updater. Di solito succede quando viene chiusa o negata la richiesta UAC, oppure quando SmartScreen/Defender blocca l'eseguibile.";
                advice = "Chiudi Mitania, apri la cartella del programma, clicca con il destro su Mitania.Updater.exe e usa 'Esegui come amministratore'. Se appare SmartScreen: 'Ulteriori informazioni' -> 'Esegui comunque'.";
            }
            else if (updaterMissing)
            {
                cause = "Il pacchetto risulta scaricato, ma l'eseguibile Mitania.Updater.exe non è stato trovato accanto a Mitania.exe.";
                advice = "Copia i file Mitania.Updater.* (exe, dll, runtimeconfig.json, deps.json) nella stessa cartella di Mitania.exe oppure reinstalla il pacchetto completo di Mitania.";
            }
            else if (serverRejected)
            {
                cause = "Il server Cloudflare ha rifiutato il download del pacchetto. Il collegamento scritto nel manifest è privato o non autorizzato; non è un problema dei permessi Windows del PC.";
                advice = "Pubblica nuovamente la release usando il Public Base URL R2 pubblico e verifica che il pacchetto si apra senza credenziali.";
            }
            else if (accessDenied)
            {
                cause = "Windows non ha dato i permessi necessari per avviare o applicare l'aggiornamento.";
                advice = "Avvia Mitania o Mitania.Updater.exe come amministratore. Se il programma è in una cartella protetta, prova a installarlo in una cartella utente non sincronizzata da OneDrive.";
            }
            else if (packageFound)
            {
                cause = "Il download è arrivato a destinazione, ma l'installazione non è partita. Il blocco può dipendere da SmartScreen, antivirus, permessi della cartella o file scaricato bloccato da Windows.";
                advice = "Apri la cartella update, controlla che il pacchetto sia presente, poi avvia Mitania.Updater.exe manualmente come amministratore dalla cartella del programma.";
            }
            else
            {
                cause = "Mitania non è riuscito a completare il download o a preparare il pacchetto per l'installazione.";
                advice = "Riprova l'aggiornamento e controlla connessione, antivirus e permessi della cartella update.";
            }

            // The package line shows the recorded path and whether the file still exists. With no
            // recorded path it says none was registered.
            string packageLine = string.IsNullOrWhiteSpace(packagePath)
                ? "Pacchetto: non registrato"
                : "Pacchetto: " + (packageFound ? "trovato" : "non trovato") + "\n" + packagePath;

            return "Aggiornamento non completato.\n\n"
                + cause
                + "\n\nControlli rapidi:\n"
                + $"- Updater: {(updaterFound ? "trovato" : "non trovato")}\n{updaterPath}\n"
                + "- "
                + packageLine
                + "\n- Errore Windows: "
                + errorText
                + "\n\nCosa fare:\n"
                + advice;
        }

        /// <summary>
        /// Normalizes the configuration before reading it, then reports the current version, the
        /// last check time in local time, the last version found and the last status. Placeholders
        /// fill in missing values.
        /// </summary>
        private string BuildUpdateSettingsSummary()
        {
            _appConfig.Normalize();
            string currentVersion = GetCurrentProductVersion();
            string lastChecked = _appConfig.Update.LastCheckedUtc.HasValue
                ? _appConfig.Update.LastCheckedUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : "mai";
            string lastVersion = string.IsNullOrWhiteSpace(_appConfig.Update.LastAvailableVersion) ? "nessuna" : _appConfig.Update.LastAvailableVersion;
            string lastStatus = string.IsNullOrWhiteSpace(_appConfig.Update.LastStatus) ? "nessuno" : _appConfig.Update.LastStatus.Trim();

            return $"Versione attuale: {currentVersion}\n"
                + $"Ultima verifica: {lastChecked}\n"
                + $"Ultima versione trovata: {lastVersion}\n"
                + $"Ultimo stato: {lastStatus}";
        }

        /// <summary>
        /// True only for absolute URIs with an http or https scheme, in any case. Relative text and
        /// file paths give false.
        /// </summary>
        private static bool IsHttpUrl(string source)
        {
            return Uri.TryCreate(source, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An undefined build number is -1, so both 0 and a missing build print as ".0": version
        /// 2.5 gives "2.5.0". With no version at all the result is "1.0.0".
        /// </summary>
        private static string GetCurrentProductVersion()
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
            {
                return "1.0.0";
            }

            if (version.Build <= 0)
            {
                return $"{version.Major}.{version.Minor}.0";
            }

            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        private static Version ParseLooseVersion(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(1);
            }

            string[] parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
            int[] numbers = new int[4];
            for (int i = 0; i < Math.Min(parts.Length, 4); i++)
            {
                if (!int.TryParse(parts[i], out numbers[i]))
                {
                    numbers[i] = 0;
                }
            }

            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }
    }
}
