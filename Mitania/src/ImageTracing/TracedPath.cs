namespace Mitania.ImageTracing;

/// <summary>
/// UI-agnostic path result. WPF, SVG, CAD, laser, AI and video layers should consume this only.
/// Coordinates are expressed in the ORIGINAL source image pixel space.
/// AI/NN output must become this same object, not a Canvas object or a WPF Path.
/// </summary>
public sealed class TracedPath
{
    /// <summary>
    /// Points is required; a closed path repeats no end point here and relies on Closed.
    /// </summary>
    public required List<TracePoint> Points { get; init; }
    public bool Closed { get; init; }
    public bool IsHole { get; init; }
    public PathSemantic Semantic { get; init; }
    public double AreaPx { get; init; }
    public int HierarchyDepth { get; init; }
    public string LayerHint { get; init; } = "Trace";
    /// <summary>
    /// Empty when no curve fit exists; consumers then use Points.
    /// </summary>
    public IReadOnlyList<TraceBezierSegment> BezierSegments { get; init; } = Array.Empty<TraceBezierSegment>();
    /// <summary>
    /// Logical id used by the Fill Region tool. Paths from filled shapes can survive
    /// visual refinement, while internal detail must not become part of the copied shape.
    /// -1 means the path is pure internal detail.
    /// </summary>
    public int FillGroupId { get; init; } = -1;

    /// <summary>
    /// Needs at least 3 distinct points for a closed path or 2 for an open one; exact duplicates do
    /// not count. The Distinct call makes this O(n) per check.
    /// </summary>
    public bool IsValid => Points.Count >= (Closed ? 3 : 2) && Points.Distinct().Count() >= (Closed ? 3 : 2);
}

/// <summary>
/// A record struct compares by value, which is what Distinct in IsValid relies on.
/// </summary>
public readonly record struct TracePoint(double X, double Y);

/// <summary>
/// Source-space cubic Bezier segment. This lets calibration keep circles/arcs as native editable shapes instead of polylines.
/// </summary>
public sealed class TraceCurveSegment
{
    public required TracePoint Start { get; init; }
    public required TracePoint Control1 { get; init; }
    public required TracePoint Control2 { get; init; }
    public required TracePoint End { get; init; }
    public bool IsLine { get; init; }
}
