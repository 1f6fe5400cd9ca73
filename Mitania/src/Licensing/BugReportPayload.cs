namespace Mitania.Licensing;

/// <summary>
/// One bug report as LicenseManager.ReportBugAsync sends it. Crash and laser-job reports save it
/// to disk as JSON and read it back before upload, so every member is a settable property.
/// </summary>
public sealed class BugReportPayload
{
    public string Area { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Steps { get; set; } = string.Empty;
    public string Actual { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    /// <summary>
    /// When false the context and the machine data stay on this PC.
    /// </summary>
    public bool IncludeTechnicalData { get; set; }
    public BugReportContext Context { get; set; } = new();
    public BugReportAttachmentPayload[] Attachments { get; set; } = Array.Empty<BugReportAttachmentPayload>();
}

/// <summary>
/// An image or video file attached to a report, carried inline as base64.
/// </summary>
public sealed class BugReportAttachmentPayload
{
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string DataBase64 { get; set; } = string.Empty;
}

/// <summary>
/// What the program was doing when the report was made: the workspace for a manual report, the
/// exception for a crash, the G-code stream for a failed laser job.
/// </summary>
public sealed class BugReportContext
{
    public string CurrentTool { get; set; } = string.Empty;
    public int SelectedItemsCount { get; set; }
    public int WorkspaceItemsCount { get; set; }
    public string ZoomLabel { get; set; } = string.Empty;
    public string MachineProfile { get; set; } = string.Empty;
    public string[] RecentActions { get; set; } = Array.Empty<string>();

    public bool IsCrashReport { get; set; }
    public string CrashId { get; set; } = string.Empty;
    public string CrashKind { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string ExceptionMessage { get; set; } = string.Empty;
    public string ExceptionSource { get; set; } = string.Empty;
    public string ExceptionTargetSite { get; set; } = string.Empty;
    public string ExceptionHResult { get; set; } = string.Empty;
    public string ExceptionStackTrace { get; set; } = string.Empty;
    public string InnerExceptionType { get; set; } = string.Empty;
    public string InnerExceptionMessage { get; set; } = string.Empty;
    public string InnerExceptionStackTrace { get; set; } = string.Empty;
    public string ThreadName { get; set; } = string.Empty;
    public int ManagedThreadId { get; set; }

    public bool IsLaserJobReport { get; set; }
    public string LaserJobId { get; set; } = string.Empty;
    public string LaserJobKind { get; set; } = string.Empty;
    public string LaserPortName { get; set; } = string.Empty;
    public int LaserBaudRate { get; set; }
    public int LaserTotalLines { get; set; }
    public int LaserSentLines { get; set; }
    public int LaserFailedLineNumber { get; set; }
    public int LaserTimeoutMs { get; set; }
    public string LaserFailureCategory { get; set; } = string.Empty;
    public string LaserFailureReason { get; set; } = string.Empty;
    public string LaserMessage { get; set; } = string.Empty;
    public string LaserCurrentLine { get; set; } = string.Empty;
    public string LaserMachineResponse { get; set; } = string.Empty;
    public string LaserLastKnownPosition { get; set; } = string.Empty;
    public string LaserSerialLogPath { get; set; } = string.Empty;
    public string LaserLocalFailureReportPath { get; set; } = string.Empty;
    public string LaserStartedAtUtc { get; set; } = string.Empty;
    public string LaserFailedAtUtc { get; set; } = string.Empty;
    public string LaserDuration { get; set; } = string.Empty;
    public string[] LaserGCodeContext { get; set; } = Array.Empty<string>();
    public string[] LaserRecentSentLines { get; set; } = Array.Empty<string>();
    public string[] LaserRecentMachineResponses { get; set; } = Array.Empty<string>();
    public string LaserExceptionType { get; set; } = string.Empty;
    public string LaserExceptionMessage { get; set; } = string.Empty;
    public string LaserExceptionStackTrace { get; set; } = string.Empty;
}
