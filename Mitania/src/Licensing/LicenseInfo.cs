namespace Mitania.Licensing;

public sealed class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = string.Empty;

    public LicenseType Type { get; set; }
    public LicenseStatus Status { get; set; }

    public int MaxDevices { get; set; }
    public int ActiveDevices { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }
    public DateTimeOffset? LastServerTime { get; set; }

    public string OfflineLicense { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string SecurityStatus { get; set; } = string.Empty;

    /// <summary>
    /// Rounds partial days up, so 1.2 days left shows 2, and anything at or past expiry shows 0.
    /// Null means no expiry.
    /// </summary>
    public int? DaysRemaining(DateTimeOffset now)
    {
        if (ExpiresAt is null)
            return null;

        var remaining = ExpiresAt.Value - now;
        var days = remaining.TotalDays;
        return days <= 0 ? 0 : (int)Math.Ceiling(days);
    }

    public string GetDaysRemainingLabel(DateTimeOffset now)
    {
        var days = DaysRemaining(now);

        if (days is null)
            return Type is LicenseType.Full or LicenseType.Base
                ? Loc.K("License.NoExpiryFull")
                : Loc.K("License.NoExpiry");

        if (days.Value <= 0)
            return Loc.K("License.Expired");

        return days.Value == 1
            ? Loc.K("License.OneDayRemaining")
            : Loc.F("License.DaysRemaining", $"{days.Value} giorni rimasti");
    }

    public bool IsUsableOffline(DateTimeOffset now)
    {
        // A trial status ignores the licence type and the offline grace window. Only the expiry
        // date counts.
        if (Status == LicenseStatus.Trial)
        {
            return ExpiresAt is null || ExpiresAt.Value > now;
        }

        if (Status == LicenseStatus.DevBeta)
        {
            // La licenza speciale Dev non viene online: vive solo sul suo PC.
            return string.IsNullOrWhiteSpace(LicenseKey)
                && (ExpiresAt is null || ExpiresAt.Value > now);
        }

        // Base senza scadenza e Beta scadibile sono legittime. Una data può fare
        // scadere Beta, ma non deve trasformare in errore una licenza Base perpetua.
        if (Status is LicenseStatus.Active or LicenseStatus.OfflineValid)
        {
            if (ExpiresAt is not null && ExpiresAt.Value <= now)
            {
                return false;
            }

            // Base and other types outside the list stay usable while active with no grace check.
            // Trial, Beta, Full and DevBeta types also need to be inside the offline grace window.
            return Type is not (LicenseType.Trial or LicenseType.Beta or LicenseType.Full or LicenseType.DevBeta)
                || LicenseSecurityPolicy.IsInsideOfflineGrace(this, now);
        }

        // Expired, Blocked, Revoked, Missing, Invalid and unknown statuses are never usable,
        // whatever the expiry date.
        return false;
    }

    public string GetDisplayStatus()
    {
        return Status switch
        {
            LicenseStatus.Active => Loc.K("License.Status.Active"),
            LicenseStatus.OfflineValid => Loc.K("License.Status.OfflineValid"),
            LicenseStatus.Trial => Loc.K("License.Status.Trial"),
            LicenseStatus.Expired => Loc.K("License.Expired"),
            LicenseStatus.Blocked => Loc.K("License.Status.Blocked"),
            LicenseStatus.Revoked => Loc.K("License.Status.Revoked"),
            LicenseStatus.Missing => Loc.K("License.Status.Missing"),
            LicenseStatus.DevBeta => Loc.K("License.Status.DevBeta"),
            LicenseStatus.Invalid => Loc.K("License.Status.Invalid"),
            _ => Loc.K("License.Status.Unknown")
        };
    }
}

public static class LicenseSecurityPolicy
{
    /// <summary>
    /// Days a licence that needs the server stays usable after its last successful online check;
    /// the same default as SignedLicensePayload.OfflineGraceDays.
    /// </summary>
    private const int OfflineGraceDays = 30;

    /// <summary>
    /// Counts from the last online check, or from the activation when there was none yet. A check
    /// that lies more than 10 minutes in the future means the clock was set back, and is refused.
    /// </summary>
    public static bool IsInsideOfflineGrace(LicenseInfo license, DateTimeOffset now)
    {
        var lastCheck = license.LastValidatedAt ?? license.ActivatedAt;
        if (lastCheck is null || lastCheck.Value > now.AddMinutes(10))
            return false;

        return now - lastCheck.Value <= TimeSpan.FromDays(OfflineGraceDays);
    }
}
