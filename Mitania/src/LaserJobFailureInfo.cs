/*
 * Settable diagnostic record for one failed laser job, so it can be filled field by field. Strings
 * start empty and arrays start as empty arrays, so an unassigned field is never null. Timing,
 * connection, position in the program, machine reply, exception details and recent traffic are all
 * kept side by side. Nothing here links one field to another.
 */
namespace Mitania;

/// <summary>
/// Snapshot diagnostico salvato quando uno streaming/pulse/test nativo fallisce.
/// Deve contenere abbastanza contesto da evitare riavvii guidati dall'utente.
/// </summary>
public sealed class LaserJobFailureInfo
{
    public string JobId { get; set; } = string.Empty;
    public string JobKind { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset FailedAtUtc { get; set; }
    /// <summary>
    /// Duration is stored on its own. Nothing here derives it from, or checks it against,
    /// StartedAtUtc and FailedAtUtc.
    /// </summary>
    public TimeSpan Duration { get; set; }
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; }
    public string MachineProfile { get; set; } = string.Empty;
    public string FailureCategory { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string CurrentLine { get; set; } = string.Empty;
    public int TotalLines { get; set; }
    public int SentLines { get; set; }
    /// <summary>
    /// SentLines and FailedLineNumber default to 0. Nothing here checks them against TotalLines.
    /// </summary>
    public int FailedLineNumber { get; set; }
    public string MachineResponse { get; set; } = string.Empty;
    public string LastKnownPosition { get; set; } = string.Empty;
    public int TimeoutMs { get; set; }
    public string SerialLogPath { get; set; } = string.Empty;
    public string LocalFailureReportPath { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string ExceptionMessage { get; set; } = string.Empty;
    public string ExceptionStackTrace { get; set; } = string.Empty;
    /// <summary>
    /// These are three independent line arrays. Their lengths are not bounded here.
    /// </summary>
    public string[] GCodeContext { get; set; } = Array.Empty<string>();
    public string[] RecentSentLines { get; set; } = Array.Empty<string>();
    public string[] RecentMachineResponses { get; set; } = Array.Empty<string>();
}
