/*
 * Holds millimetre-space data for camera object detection: tunable settings, holes, detected
 * objects with outline, orientation and confidence, and the result list with diagnostics. Only
 * CameraVisionObject carries logic, a point hit test that checks bounds, then the outer contour,
 * then excludes holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Mitania;

internal sealed class CameraVisionDetectionSettings
{
    public double Sensitivity { get; init; } = 0.55;
    public double MinimumObjectSizeMm { get; init; } = 12d;
}

internal sealed class CameraVisionHole
{
    public Point CenterMm { get; init; }
    public double AreaMm2 { get; init; }
    public double Circularity { get; init; }
    public IReadOnlyList<Point> ContourMm { get; init; } = Array.Empty<Point>();
}

/// <summary>
/// Risultato di lettura di un oggetto.
/// </summary>
internal sealed class CameraVisionObject
{
    /// <summary>
    /// Unlike the init-only members, Number has a setter, so objects can be renumbered after
    /// construction.
    /// </summary>
    public int Number { get; set; }
    public Point CenterMm { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public double AngleDegrees { get; init; }
    public bool HasReliableOrientation { get; init; }
    public bool HasDirectedOrientation { get; init; }
    public Point? OrientationAnchorMm { get; init; }
    public double AreaMm2 { get; init; }
    public double Confidence { get; init; }
    public Rect BoundsMm { get; init; }
    public IReadOnlyList<Point> ContourMm { get; init; } = Array.Empty<Point>();
    public IReadOnlyList<Point> RegistrationContourMm { get; init; } = Array.Empty<Point>();
    public IReadOnlyList<CameraVisionHole> Holes { get; init; } = Array.Empty<CameraVisionHole>();

    /// <summary>
    /// The bounding-box test runs first because it is cheap. A point inside the outline that also
    /// lies inside any hole contour returns false.
    /// </summary>
    public bool Contains(Point point)
    {
        if (!BoundsMm.Contains(point) || !ContainsPoint(ContourMm, point))
            return false;

        return !Holes.Any(hole => ContainsPoint(hole.ContourMm, point));
    }

    /// <summary>
    /// Uses an even-odd ray cast: each edge crossed by a rightward ray from the point flips inside.
    /// Square (0,0),(10,0),(10,10),(0,10) with point (5,5) has only the x=10 edge to its right,
    /// giving one crossing, so the point is inside. Contours with fewer than three points are
    /// treated as empty.
    /// </summary>
    private static bool ContainsPoint(IReadOnlyList<Point> contour, Point point)
    {
        if (contour.Count < 3)
            return false;

        bool inside = false;
        // j trails i, so the first pass pairs the last vertex with the first and closes the
        // polygon.
        for (int i = 0, j = contour.Count - 1; i < contour.Count; j = i++)
        {
            var pi = contour[i];
            var pj = contour[j];

            // The straddle test fails for horizontal edges, so the division never runs with pj.Y
            // equal to pi.Y.
            var intersects =
                (pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;

            if (intersects)
                inside = !inside;
        }

        return inside;
    }
}

/// <summary>
/// Risultato grezzo del riconoscimento: uno o più elementi utilizzabili.
/// </summary>
internal sealed class CameraVisionDetectionResult
{
    public bool UsedBackgroundReference { get; init; }
    public IReadOnlyList<CameraVisionObject> Objects { get; init; } = Array.Empty<CameraVisionObject>();
    public string DiagnosticMessage { get; init; } = string.Empty;
    public string DetectionMode { get; init; } = string.Empty;
}
