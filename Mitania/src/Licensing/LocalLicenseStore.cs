/*
 * Persists license state as indented JSON in a Vectorforge folder under the user's local
 * application data. Next to that file it keeps separate per-key marker files recording that the
 * server revoked or blocked a license. Each write goes to a .tmp file first and is then replaced
 * or moved onto the target, so a serialization failure leaves the previous file untouched. Missing
 * files read as null, while unreadable ones yield an Invalid license or a Blocked marker. Marker
 * file names come from a SHA-256 hash of the trimmed, upper-cased key, so the raw key never
 * appears in a file name.
 */
using System.IO;
using System.Text.Json;

namespace Mitania.Licensing;

public sealed class LocalLicenseStore
{
    /// <summary>
    /// Shared by every read and write in this class; case-insensitive matching lets JSON with
    /// differently cased property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public string DirectoryPath { get; }
    public string FilePath { get; }

    public LocalLicenseStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        DirectoryPath = Path.Combine(root, "Vectorforge");
        FilePath = Path.Combine(DirectoryPath, "license.json");
    }

    /// <summary>
    /// Returns null only when the file is missing or contains the JSON literal null. Any exception,
    /// including cancellation, becomes an Invalid license carrying a user-facing message.
    /// </summary>
    public async Task<LicenseInfo?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            await using var stream = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync<LicenseInfo>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.Invalid,
                LastError = "Il file licenza locale esiste, ma non è leggibile. Controlla o rimuovi il file licenza locale e riattiva Vectorforge."
            };
        }
    }

    /// <summary>
    /// Creates the folder if needed and serializes to license.json.tmp. File.Replace is used when
    /// license.json already exists, because File.Move would throw in that case; otherwise File.Move
    /// is used. Exceptions propagate to the caller, and any leftover .tmp file from an earlier
    /// attempt is overwritten by File.Create.
    /// </summary>
    public async Task SaveAsync(LicenseInfo license, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(DirectoryPath);
        var tempPath = FilePath + ".tmp";

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, license, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        if (File.Exists(FilePath))
            File.Replace(tempPath, FilePath, null);
        else
            File.Move(tempPath, FilePath);
    }

    /// <summary>
    /// Returns null for a blank key or an absent file. A marker that parses but has a blank
    /// LicenseKey is also treated as absent.
    /// </summary>
    public async Task<ServerLicenseBlockMarker?> LoadServerBlockAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var path = GetServerBlockFilePath(licenseKey);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            await using var stream = File.OpenRead(path);
            var marker = await JsonSerializer.DeserializeAsync<ServerLicenseBlockMarker>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            return marker is not null && !string.IsNullOrWhiteSpace(marker.LicenseKey)
                ? marker
                : null;
        }
        catch
        {
            // A marker file that exists but cannot be read or parsed is reported as a block rather
            // than ignored, keeping the license blocked.
            return new ServerLicenseBlockMarker
            {
                LicenseKey = NormalizeLicenseKeyForFile(licenseKey),
                Status = LicenseStatus.Blocked,
                AppliedAt = DateTimeOffset.UtcNow,
                Message = "Esiste un blocco server locale, ma il marker non è leggibile. Per sicurezza la licenza resta bloccata finché non viene validata online."
            };
        }
    }

    /// <summary>
    /// Only the Revoked and Blocked statuses produce a marker; any other status, or a blank key,
    /// returns without touching disk. The message falls back to a fixed text when LastError is
    /// blank, and the write uses the same temp-then-replace sequence as SaveAsync.
    /// </summary>
    public async Task SaveServerBlockAsync(LicenseInfo license, CancellationToken cancellationToken = default)
    {
        if (license.Status is not (LicenseStatus.Revoked or LicenseStatus.Blocked))
            return;

        var path = GetServerBlockFilePath(license.LicenseKey);
        if (string.IsNullOrWhiteSpace(path))
            return;

        Directory.CreateDirectory(DirectoryPath);
        var marker = new ServerLicenseBlockMarker
        {
            LicenseKey = NormalizeLicenseKeyForFile(license.LicenseKey),
            LicenseId = license.LicenseId,
            DeviceId = license.DeviceId,
            Status = license.Status,
            AppliedAt = DateTimeOffset.UtcNow,
            LastServerTime = license.LastServerTime,
            Message = string.IsNullOrWhiteSpace(license.LastError)
                ? "Il server licenze ha bloccato questa licenza."
                : license.LastError
        };

        var tempPath = path + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, marker, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        if (File.Exists(path))
            File.Replace(tempPath, path, null);
        else
            File.Move(tempPath, path);
    }

    /// <summary>
    /// Errors are swallowed, so a marker that cannot be deleted stays on disk and is still returned
    /// by LoadServerBlockAsync.
    /// </summary>
    public void ClearServerBlock(string licenseKey)
    {
        try
        {
            var path = GetServerBlockFilePath(licenseKey);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes only license.json and leaves block markers in place; errors are ignored.
    /// </summary>
    public void Delete()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: the keys " abc-1 " and "ABC-1" both normalize to "ABC-1" and therefore map to the
    /// same file, license_server_block_ followed by 64 lowercase hex characters and .json. A blank
    /// key returns an empty string, and every caller checks for that before using the path.
    /// </summary>
    private string GetServerBlockFilePath(string licenseKey)
    {
        var normalizedKey = NormalizeLicenseKeyForFile(licenseKey);
        if (string.IsNullOrWhiteSpace(normalizedKey))
            return string.Empty;

        var hashBytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedKey));
        var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        return Path.Combine(DirectoryPath, $"license_server_block_{hash}.json");
    }

    private static string NormalizeLicenseKeyForFile(string? licenseKey) =>
        (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
}

/// <summary>
/// JSON shape of a block marker; LicenseKey holds the normalized key, and Status defaults to
/// Blocked.
/// </summary>
public sealed class ServerLicenseBlockMarker
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public LicenseStatus Status { get; set; } = LicenseStatus.Blocked;
    public DateTimeOffset AppliedAt { get; set; }
    public DateTimeOffset? LastServerTime { get; set; }
    public string Message { get; set; } = string.Empty;
}
