/*
 * Mutable trial record stored in trial.json; LocalTrialStore signs every field except MachineName
 * and Signature, and overwrites Signature on each save.
 */
namespace Mitania.Licensing;

public sealed class TrialState
{
    public string TrialId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public bool IsTampered { get; set; }
    public string TamperReason { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
