/*
 * Data models for laser job recovery: an init-only context and safe checkpoint description, a
 * mutable journal, and a candidate that pairs a loaded journal with its G-code. The journal
 * repeats the context fields and adds line counts, the safe resume point, the last position and
 * status, and end-state flags. Copying between these types happens outside this file. Defaults
 * such as G54, G21 and M9 match across the context, checkpoint and journal, so values left unset
 * agree across all three. CanOfferResume decides whether a candidate may be resumed.
 */
namespace Mitania;

/// <summary>
/// Contesto passato dalla UI al servizio di journal.
/// I campi restano semplici per evitare riferimenti a WPF nei test.
/// </summary>
public sealed class LaserJobRecoveryContext
{
    public string JobId { get; init; } = string.Empty;
    public string JobName { get; init; } = string.Empty;
    public string ProjectPath { get; init; } = string.Empty;
    public string MachineProfile { get; init; } = string.Empty;
    public string ConnectionDisplayName { get; init; } = string.Empty;
    public string StartMode { get; init; } = "absolute";
    public string StartAnchor { get; init; } = "top-left";
    public string WorkCoordinate { get; init; } = "G54";
    public bool UseAbsoluteCoordinates { get; init; } = true;
    public bool RotaryEnabled { get; init; }
    public bool HasCustomGCode { get; init; }
    public bool InterruptedRecoveryEnabled { get; init; }
    public bool JournalEnabled { get; init; } = true;
    /// <summary>
    /// Nothing here rejects zero or negative intervals.
    /// </summary>
    public int JournalUpdateEveryLines { get; init; } = 25;
    public double EstimatedTotalSeconds { get; init; }
    public string VectorforgeVersion { get; init; } = string.Empty;
}

/// <summary>
/// A resume line index plus the modal state to restore there: work coordinate, units, feed and
/// air-assist command. These fields correspond to the Safe* properties of the journal.
/// </summary>
public sealed class LaserJobSafeCheckpointInfo
{
    public int ResumeLineIndex { get; init; }
    public string Label { get; init; } = string.Empty;
    public string WorkCoordinate { get; init; } = "G54";
    public string UnitsCommand { get; init; } = "G21";
    public double FeedRate { get; init; }
    public string AirAssistCommand { get; init; } = "M9";
}

/// <summary>
/// Mutable snapshot whose settable properties let it be rewritten in place. The first block mirrors
/// LaserJobRecoveryContext, and the rest records progress, the last safe resume point and how the
/// job ended.
/// </summary>
public sealed class LaserJobRecoveryJournal
{
    public int FormatVersion { get; set; } = 1;
    public string JobId { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string ProjectPath { get; set; } = string.Empty;
    public string MachineProfile { get; set; } = string.Empty;
    public string ConnectionDisplayName { get; set; } = string.Empty;
    public string StartMode { get; set; } = "absolute";
    public string StartAnchor { get; set; } = "top-left";
    public string WorkCoordinate { get; set; } = "G54";
    public bool UseAbsoluteCoordinates { get; set; } = true;
    public bool RotaryEnabled { get; set; }
    public bool HasCustomGCode { get; set; }
    public bool InterruptedRecoveryEnabled { get; set; }
    public double EstimatedTotalSeconds { get; set; }
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public int TotalExecutableLines { get; set; }
    public int SentLines { get; set; }
    public int ConfirmedLines { get; set; }
    /// <summary>
    /// Treated as a zero-based index into the executable lines, because CanOfferResume requires 0
    /// &lt;= index &lt; TotalExecutableLines.
    /// </summary>
    public int SafeResumeLineIndex { get; set; }
    public string SafeCheckpointLabel { get; set; } = "Inizio lavoro";
    public string SafeWorkCoordinate { get; set; } = "G54";
    public string SafeUnitsCommand { get; set; } = "G21";
    public double SafeFeedRate { get; set; }
    public string SafeAirAssistCommand { get; set; } = "M9";
    /// <summary>
    /// Free text that starts at origin with zero feed.
    /// </summary>
    public string LastKnownPosition { get; set; } = "X0 Y0 F0";
    public string LastStatus { get; set; } = "Preparato";
    public string LastMessage { get; set; } = string.Empty;
    public bool Paused { get; set; }
    public bool Completed { get; set; }
    public bool StoppedByUser { get; set; }
    public bool Superseded { get; set; }
    public string VectorforgeVersion { get; set; } = string.Empty;
    public string GCodeSha256 { get; set; } = string.Empty;
}

/// <summary>
/// Un journal valido + G-code ancora presente rappresentano una cartella potenzialmente recuperabile.
/// </summary>
public sealed class LaserJobRecoveryCandidate
{
    /// <summary>
    /// Every condition must hold: recovery enabled, index in [0, TotalExecutableLines), absolute
    /// coordinates, no rotary, no custom G-code, and a start mode other than current-position
    /// (ignoring case). With 500 executable lines, index 499 passes and index 500 fails. A default
    /// journal has 0 lines, so the result is false. Because the property is expression-bodied, it
    /// is re-evaluated on each read.
    /// </summary>
    public bool CanOfferResume =>
        Journal.InterruptedRecoveryEnabled &&
        Journal.SafeResumeLineIndex >= 0 &&
        Journal.SafeResumeLineIndex < Journal.TotalExecutableLines &&
        Journal.UseAbsoluteCoordinates &&
        !Journal.RotaryEnabled &&
        !Journal.HasCustomGCode &&
        !string.Equals(Journal.StartMode, "current-position", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Paths and content are plain values. Nothing here checks that the files exist or that GCode
    /// matches GCodePath.
    /// </summary>
    public string DirectoryPath { get; init; } = string.Empty;
    public string JournalPath { get; init; } = string.Empty;
    public string GCodePath { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty journal, so CanOfferResume has an object to read unless null is
    /// assigned.
    /// </summary>
    public LaserJobRecoveryJournal Journal { get; init; } = new();
    public string GCode { get; init; } = string.Empty;
}
