/*
 * Tracks a seven-day trial in trial.json under the user's local application data. The file is
 * signed with an HMAC keyed from the machine id, and the trial start is mirrored into a per-user
 * registry value. LoadOrCreateAsync loads and verifies the file, repairs a signature mismatch when
 * the registry value allows it, and pulls the start back to an earlier registry time. It then
 * re-signs and saves the state and makes sure the registry value exists. TouchAsync takes a loaded
 * state and a machine id, records the latest use and flags a clock that was moved back. Each save
 * recomputes the signature, so a saved state verifies only when loaded with the same machine id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Mitania.Licensing;

public sealed class LocalTrialStore
{
    /// <summary>
    /// Lives in the current user's registry, outside the Vectorforge data folder, so deleting that
    /// folder leaves the start marker in place.
    /// </summary>
    private const string TrialRegistryPath = @"Software\Vectorforge\Trial";
    private const string TrialRegistryStartedAtName = "StartedAtUtc";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public string DirectoryPath { get; }
    public string FilePath { get; }

    public LocalTrialStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        DirectoryPath = Path.Combine(root, "Vectorforge");
        FilePath = Path.Combine(DirectoryPath, "trial.json");
    }

    /// <summary>
    /// For an existing file, repair is attempted first. Then the earlier of the file and registry
    /// starts wins, with expiry recomputed as start plus seven days, and blank machine fields are
    /// filled in. A flagged state that was not repaired is still saved, and because the flag is
    /// part of the signature, it survives later loads.
    /// </summary>
    public async Task<TrialState> LoadOrCreateAsync(string machineId, string machineName, CancellationToken cancellationToken = default)
    {
        var state = await LoadAsync(machineId, cancellationToken).ConfigureAwait(false);

        var registryStartedAt = ReadRegistryStartedAt();
        var now = DateTimeOffset.UtcNow;

        if (state is not null)
        {
            var repaired = TryRepairRecoverableSignatureIssue(state, registryStartedAt, machineId, machineName, now);

            // If the local file was recreated from scratch, use the durable small registry marker
            // to preserve the original 7-day anniversary on the same Windows machine/user.
            if (registryStartedAt.HasValue && registryStartedAt.Value < state.StartedAt)
            {
                // Example: the registry holds day 1 and the file was recreated on day 5, so
                // StartedAt becomes day 1 and ExpiresAt becomes day 8.
                state.StartedAt = registryStartedAt.Value;
                state.ExpiresAt = state.StartedAt.AddDays(7);

                if (repaired)
                {
                    state.IsTampered = false;
                    state.TamperReason = string.Empty;
                }
            }

            if (string.IsNullOrWhiteSpace(state.MachineId))
                state.MachineId = machineId;

            if (string.IsNullOrWhiteSpace(state.MachineName))
                state.MachineName = machineName;

            await SaveAsync(state, machineId, cancellationToken).ConfigureAwait(false);
            // Writes only when no parsable value exists, so an existing registry start is never
            // moved.
            EnsureRegistryStartedAt(state.StartedAt);
            return state;
        }

        // For a new trial, the registry start is reused if present, so deleting trial.json does
        // not restart the seven days for this Windows user; otherwise the trial starts now.
        var startedAt = registryStartedAt ?? now;
        state = new TrialState
        {
            TrialId = Guid.NewGuid().ToString("N"),
            MachineId = machineId,
            MachineName = machineName,
            StartedAt = startedAt,
            ExpiresAt = startedAt.AddDays(7),
            LastSeenAt = now,
            IsTampered = false
        };

        EnsureRegistryStartedAt(startedAt);
        await SaveAsync(state, machineId, cancellationToken).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// Flags tampering when the stored LastSeenAt is more than ten minutes ahead of the clock.
    /// Example: with last seen at 12:00 and the clock at 11:45, 12:00 is later than 11:55, so the
    /// state is flagged; at 11:50 it is not, because 12:00 equals 12:00. The flag is never cleared
    /// here. LastSeenAt is overwritten with now in either case.
    /// </summary>
    public async Task TouchAsync(TrialState state, string machineId, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;

        // If the PC clock jumps backwards compared to the last recorded usage, treat it as suspicious.
        if (state.LastSeenAt > now.AddMinutes(10))
        {
            state.IsTampered = true;
            state.TamperReason = "Data/ora del PC riportata indietro rispetto all'ultimo avvio.";
        }

        state.LastSeenAt = now;
        await SaveAsync(state, machineId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Acts only on states flagged for a signature mismatch, and only when a registry start exists
    /// that is at most ten minutes in the future. The new start is the earlier of the registry time
    /// and a file start later than the Unix epoch, so a default file start falls back to the
    /// registry. Machine fields are overwritten, expiry is set to start plus seven days, and the
    /// flag is cleared. The caller must still save the state.
    /// </summary>
    private static bool TryRepairRecoverableSignatureIssue(
        TrialState state,
        DateTimeOffset? registryStartedAt,
        string machineId,
        string machineName,
        DateTimeOffset now)
    {
        if (!state.IsTampered || !IsSignatureCompatibilityIssue(state.TamperReason) || !registryStartedAt.HasValue)
            return false;

        var validStartedAt = registryStartedAt.Value.ToUniversalTime();

        // Never repair if the registry marker is impossibly in the future; keep the trial blocked.
        if (validStartedAt > now.AddMinutes(10))
            return false;

        // The registry marker is the most stable signed-state-independent anchor available on this PC.
        // If a previous build wrote a slightly different trial signing model, do not let that break
        // the official 7-day countdown.
        if (state.StartedAt > DateTimeOffset.UnixEpoch && state.StartedAt < validStartedAt)
            validStartedAt = state.StartedAt.ToUniversalTime();

        state.TrialId = string.IsNullOrWhiteSpace(state.TrialId) ? Guid.NewGuid().ToString("N") : state.TrialId;
        state.MachineId = machineId;
        state.MachineName = machineName;
        state.StartedAt = validStartedAt;
        state.ExpiresAt = validStartedAt.AddDays(7);
        state.LastSeenAt = now;
        state.IsTampered = false;
        state.TamperReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Matches, ignoring case, the reason text that LoadAsync sets on a signature mismatch, so
    /// unreadable-file and clock-rollback flags are never repaired.
    /// </summary>
    private static bool IsSignatureCompatibilityIssue(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) &&
        reason.IndexOf("Firma trial locale non valida", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Returns null when the file is missing or holds JSON null. A signature that differs from the
    /// one computed for this machine id flags the state but still returns it. A read or parse error
    /// returns a flagged state with default dates and empty ids.
    /// </summary>
    private async Task<TrialState?> LoadAsync(string machineId, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            await using var stream = File.OpenRead(FilePath);
            var state = await JsonSerializer.DeserializeAsync<TrialState>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (state is null)
                return null;

            // A copied trial.json from another PC has a valid-looking schema but the wrong machine signature.
            var expected = CreateSignature(state, machineId);
            if (!FixedTimeEquals(expected, state.Signature))
            {
                state.IsTampered = true;
                state.TamperReason = "Firma trial locale non valida.";
            }

            return state;
        }
        catch
        {
            return new TrialState
            {
                IsTampered = true,
                TamperReason = "File trial locale non leggibile."
            };
        }
    }

    /// <summary>
    /// Overwrites Signature on the caller's object before writing, then uses a temp-then-replace
    /// sequence; exceptions propagate to the caller.
    /// </summary>
    private async Task SaveAsync(TrialState state, string machineId, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(DirectoryPath);
        state.Signature = CreateSignature(state, machineId);

        var tempPath = FilePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        if (File.Exists(FilePath))
            File.Replace(tempPath, FilePath, null);
        else
            File.Move(tempPath, FilePath);
    }

    /// <summary>
    /// Covers the passed machine id and every stored field except MachineName and Signature, with
    /// dates reduced to whole Unix seconds. Changing the field list, the separator or the prefix
    /// makes every existing trial.json fail verification.
    /// </summary>
    private static string CreateSignature(TrialState state, string machineId)
    {
        // Important: keep this model stable across Score/Plus/Pro.
        // Do not include the trial machine name or procedural notes: both can vary between builds
        // while still representing the same local Windows machine and trial anniversary.
        var raw = string.Join("|",
            "VF-TRIAL-V2",
            machineId,
            state.TrialId,
            state.MachineId,
            state.StartedAt.ToUnixTimeSeconds(),
            state.ExpiresAt.ToUnixTimeSeconds(),
            state.LastSeenAt.ToUnixTimeSeconds(),
            state.IsTampered ? "1" : "0",
            state.TamperReason ?? string.Empty);

        // The HMAC key is a SHA-256 hash of a fixed string joined with the machine id, so a file
        // signed under one machine id fails under another.
        using var hmac = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes("TRIAL_SIGNING_SALT_PLACEHOLDER" + machineId)));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Blank strings never match. Equal-length byte arrays are compared in time that does not
    /// depend on where they differ.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    /// <summary>
    /// Returns the stored start in UTC, or null when the key or value is missing, not a string,
    /// unparsable, or the registry cannot be read.
    /// </summary>
    private static DateTimeOffset? ReadRegistryStartedAt()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(TrialRegistryPath, writable: false);
            if (key?.GetValue(TrialRegistryStartedAtName) is string value &&
                DateTimeOffset.TryParse(value, out var startedAt))
            {
                return startedAt.ToUniversalTime();
            }
        }
        catch
        {
            // Fall back to the JSON file. Registry access failures should not block the app.
        }

        return null;
    }

    /// <summary>
    /// Stores the start as an ISO 8601 round-trip UTC string, and only when no parsable value
    /// exists, so the first recorded start is kept.
    /// </summary>
    private static void EnsureRegistryStartedAt(DateTimeOffset startedAt)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(TrialRegistryPath);
            var current = key.GetValue(TrialRegistryStartedAtName) as string;
            if (!DateTimeOffset.TryParse(current, out _))
            {
                key.SetValue(TrialRegistryStartedAtName, startedAt.UtcDateTime.ToString("O"), RegistryValueKind.String);
            }
        }
        catch
        {
            // Best-effort marker. The JSON state remains the primary trial state.
        }
    }
}
