/*
 * Init-only progress snapshot of laser streaming. RecordedAtUtc takes the UTC time at construction
 * unless the initializer sets it.
 */
namespace Mitania;

/// <summary>
/// Snapshot compatto dello streaming laser.
/// </summary>
public sealed class LaserJobProgressInfo
{
    public string CurrentLine { get; init; } = string.Empty;
    public int SentLines { get; init; }
    /// <summary>
    /// Nothing here keeps ConfirmedLines at or below SentLines or TotalLines.
    /// </summary>
    public int ConfirmedLines { get; init; }
    public int TotalLines { get; init; }
    public int CurrentLineNumber { get; init; }
    public double CurrentX { get; init; }
    public double CurrentY { get; init; }
    public double CurrentFeed { get; init; }
    public bool BufferedStreaming { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
