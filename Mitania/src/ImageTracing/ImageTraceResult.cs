/*
 * Output of a trace: the paths, the source and working raster sizes, the scale factors between
 * them, and timing and contour-count diagnostics.
 */
namespace Mitania.ImageTracing;

public sealed class ImageTraceResult
{
    public required IReadOnlyList<TracedPath> Paths { get; init; }
    public required int SourceWidth { get; init; }
    public required int SourceHeight { get; init; }
    public required int WorkingWidth { get; init; }
    public required int WorkingHeight { get; init; }
    public required double ScaleToSourceX { get; init; }
    public required double ScaleToSourceY { get; init; }
    public required ImageTraceDiagnostics Diagnostics { get; init; }

    /// <summary>
    /// True when Paths holds at least one entry, which is decided from its Count.
    /// </summary>
    public bool HasPaths => Paths.Count > 0;
}

public sealed class ImageTraceDiagnostics
{
    /// <summary>
    /// Stays "Unknown" when the producer sets no engine name.
    /// </summary>
    public string EngineName { get; init; } = "Unknown";
    public ImageTraceMode Mode { get; init; }
    public TimeSpan TotalDuration { get; init; }
    public TimeSpan PreprocessDuration { get; init; }
    public TimeSpan TraceDuration { get; init; }
    public int ContoursBeforeFilter { get; init; }
    public int ContoursAfterFilter { get; init; }
    public int SkeletonBranchCount { get; init; }
    public string? Notes { get; init; }
}
