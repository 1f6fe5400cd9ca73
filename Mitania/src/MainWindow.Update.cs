/*
 * Runs the startup update check and downloads update packages. After the splash, the check runs
 * once per window: it resolves the manifest source, reads and validates the JSON manifest, records
 * the outcome in the app configuration and saves it. The update prompt appears only when the
 * manifest's version is newer than the installed one. Errors during that check go into the
 * configuration and are not shown. The package download fetches or copies the file into the update
 * directory and checks its SHA-256 before returning the path.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// A null, blank or LegacyUpdateManifestSource value (compared case-insensitively) becomes
        /// DefaultUpdateManifestSource. Any other value is returned trimmed.
        /// </summary>
        private static string GetEffectiveUpdateManifestSource(string configuredSource)
        {
            string raw = configuredSource?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw) || raw.Equals(LegacyUpdateManifestSource, StringComparison.OrdinalIgnoreCase))
            {
                return DefaultUpdateManifestSource;
            }

            return raw;
        }

        public async Task CheckForUpdatesAfterSplashAsync()
        {
            // The flag is set before any await, so a second call made while the first is pending
            // returns at once. This method never clears it.
            if (_postSplashUpdateCheckAlreadyStarted)
            {
                return;
            }

            _postSplashUpdateCheckAlreadyStarted = true;

            try
            {
                _appConfig.Normalize();
                if (!_appConfig.Update.CheckForUpdatesOnStartup)
                {
                    return;
                }

                string source = GetEffectiveUpdateManifestSource(_appConfig.Update.ManifestSource);
                // The resolved source is written back so that the saved configuration holds it.
                _appConfig.Update.ManifestSource = source;
                UpdateCheckResult result = await CheckForUpdatesAsync(source);
                ApplyUpdateCheckResultToConfig(result);
                // The configuration is saved on every completed check, including when there is no
                // update, so the last status and time persist.
                SaveAppConfigurationToDisk();

                if (!result.IsUpdateAvailable)
                {
                    return;
                }

                UpdateStatus(Loc.F("Status.132", $"Aggiornamento disponibile: {result.AvailableVersion}"));
                await ShowStartupUpdatePromptAsync(result);
            }
            catch (Exception ex)
            {
                // Any failure, from reading the manifest to the prompt, is recorded with the
                // current time and message and saved. Nothing is rethrown to the caller.
                _appConfig.Update.LastCheckedUtc = DateTime.UtcNow;
                _appConfig.Update.LastStatus = "Errore verifica aggiornamenti automatica: " + ex.Message;
                SaveAppConfigurationToDisk();
            }
        }

        /// <summary>
        /// Reads the manifest from a URL that IsHttpUrl accepts, or else from a local file, and
        /// deserializes it without regard to property-name case. It throws on a null result, a
        /// differing product name or a blank version.
        /// </summary>
        private async Task<UpdateCheckResult> CheckForUpdatesAsync(string manifestSource)
        {
            string raw;
            if (IsHttpUrl(manifestSource))
            {
                using var client = new HttpClient();
                raw = await client.GetStringAsync(manifestSource);
            }
            else
            {
                if (!File.Exists(manifestSource))
                {
                    throw new FileNotFoundException("Manifest update non trovato.", manifestSource);
                }

                raw = await File.ReadAllTextAsync(manifestSource);
            }

            JsonSerializerOptions options = new()
            {
                PropertyNameCaseInsensitive = true
            };

            UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, options);
            if (manifest is null)
            {
                throw new InvalidOperationException("Manifest update non valido o vuoto.");
            }

            string manifestProduct = (manifest.Product ?? string.Empty).Trim();
            // An empty product field is accepted. Only a non-empty name that differs, ignoring
            // case, is rejected.
            if (!string.IsNullOrWhiteSpace(manifestProduct) && !manifestProduct.Equals("Vectorforge", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Il manifest appartiene a '{manifestProduct}' e non a Vectorforge.");
            }

            string currentVersion = GetCurrentProductVersion();
            string availableVersion = (manifest.Version ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(availableVersion))
            {
                throw new InvalidOperationException("Il manifest non contiene una versione valida.");
            }

            string expectedSha256 = NormalizeSha256(manifest.Sha256);
            string downloadUrl = ResolveDownloadSource(manifestSource, manifest.DownloadUrl);
            downloadUrl = RepairPrivateR2DownloadUrl(manifestSource, downloadUrl);
            Version parsedCurrent = ParseLooseVersion(currentVersion);
            Version parsedAvailable = ParseLooseVersion(availableVersion);
            // Only a strictly greater parsed version counts as an update. An equal or older
            // manifest version reports the installed version as current.
            bool isUpdateAvailable = parsedAvailable > parsedCurrent;

            return new UpdateCheckResult
            {
                IsUpdateAvailable = isUpdateAvailable,
                CurrentVersion = currentVersion,
                AvailableVersion = availableVersion,
                DownloadUrl = downloadUrl,
                ExpectedSha256 = expectedSha256,
                Notes = manifest.Notes?.Trim() ?? string.Empty,
                Content = PatchNotesCatalog.NormalizeContent(manifest.Content),
                CheckedUtc = DateTime.UtcNow,
                StatusMessage = isUpdateAvailable
                    ? $"Disponibile aggiornamento {availableVersion} rispetto alla versione installata {currentVersion}."
                    : "Vectorforge è già aggiornato. Versione installata: " + currentVersion + "."
            };
        }

        /// <summary>
        /// Copies the check outcome into the update section. Saving it to disk is left to the
        /// caller.
        /// </summary>
        private void ApplyUpdateCheckResultToConfig(UpdateCheckResult result)
        {
            _appConfig.Normalize();
            _appConfig.Update.LastCheckedUtc = result.CheckedUtc;
            _appConfig.Update.LastStatus = result.StatusMessage;
            _appConfig.Update.LastAvailableVersion = result.AvailableVersion;
            _appConfig.Update.LastDownloadUrl = result.DownloadUrl;
            _appConfig.Update.LastExpectedPackageSha256 = result.ExpectedSha256;
            _appConfig.Update.LastReleaseNotes = result.Notes;
        }

        /// <summary>
        /// The file takes its name from the URL, or a timestamped zip name when none is found. HTTP
        /// sources are downloaded and must pass ThrowIfUpdateDownloadFailed. Local paths are copied
        /// over any existing file, and any other source throws. The SHA-256 is checked against
        /// expectedSha256 before the path is returned.
        /// </summary>
        private async Task<string> DownloadUpdatePackageAsync(string downloadUrl, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new InvalidOperationException("URL pacchetto aggiornamento mancante.");
            }

            string updateRoot = GetUpdatePackageDirectory();
            Directory.CreateDirectory(updateRoot);

            string normalizedUrl = downloadUrl.Trim();
            string fileName = TryGetDownloadFileName(normalizedUrl);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"Vectorforge-update-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            }

            string destinationPath = Path.Combine(updateRoot, fileName);

            if (IsHttpUrl(normalizedUrl))
            {
                using var client = CreateUpdateHttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the status is checked
                // before the body is read. The body is then read fully into memory and written in
                // one step.
                using var response = await client.GetAsync(normalizedUrl, HttpCompletionOption.ResponseHeadersRead);
                ThrowIfUpdateDownloadFailed(response, normalizedUrl);
                byte[] data = await response.Content.ReadAsByteArrayAsync();
                await File.WriteAllBytesAsync(destinationPath, data);
            }
            else if (TryGetLocalFilePath(normalizedUrl, out string localSource))
            {
                if (!File.Exists(localSource))
                {
                    throw new FileNotFoundException("Pacchetto aggiornamento locale non trovato.", localSource);
                }

                // The copy is skipped when the source is already the destination, because
                // File.Copy onto the same file throws.
                if (!PathsEqual(localSource, destinationPath))
                {
                    File.Copy(localSource, destinationPath, overwrite: true);
                }
            }
            else
            {
                throw new InvalidOperationException("Sorgente pacchetto non supportata. Usa un URL HTTP/HTTPS oppure un file locale raggiungibile.");
            }

            if (string.IsNullOrWhiteSpace(destinationPath) || !File.Exists(destinationPath))
            {
                throw new InvalidOperationException("Il pacchetto aggiornamento non è stato salvato correttamente.");
            }

            // The hash is checked only after the file is written, so a mismatch throws while the
            // package is still on disk.
            VerifyPackageSha256OrThrow(destinationPath, expectedSha256);

            return destinationPath;
        }
    }
}
