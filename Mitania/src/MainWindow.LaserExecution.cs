/*
 * Plans laser fill rows and adjusts planned cut paths before they run. For fills, the polygon
 * topology is rotated about the centre of its bounds by the negative fill angle, so scanlines
 * become horizontal. Rows are then walked at a fixed spacing from a first scanline, and each row's
 * inside intervals are rotated back into segments. Direction alternates from row to row unless a
 * map built beforehand fixes it per scanline key. The rest of the code offsets closed cut paths by
 * half the kerf, restarts closed paths at a manual start point projected onto the ring, and ranks
 * paths by manual cut order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Reflection.Metadata;
using Microsoft.Win32;
using TextAlignment = System.Windows.TextAlignment;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using System.Windows.Controls.Primitives;
using SkiaSharp;
using Forms = System.Windows.Forms;
using OpenCvSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Gives each scanline that has at least one inside interval an alternating reverse flag, keyed
    /// by GetLayerFillScanlineKey. Empty rows get no entry and do not flip the alternation. The
    /// rows and keys match those BuildSingleAngleFillSegments walks for the same first scanline and
    /// spacing, so it can look its flags up. Empty topology or degenerate rotated bounds give an
    /// empty map.
    /// </summary>
    private static Dictionary<long, bool> BuildLayerFillScanDirectionMap(
        IReadOnlyList<LayerFillPolygon> topology,
        double spacingMm,
        double angleDegrees,
        double firstScanlineY)
    {
        Dictionary<long, bool> reverseDirectionByRow = new();
        if (topology.Count == 0)
        {
            return reverseDirectionByRow;
        }

        double safeSpacing = Math.Clamp(spacingMm, 0.05, 5.0);
        double outputAngle = NormalizeLayerFillAngle(angleDegrees);
        Rect topologyBounds = GetLayerFillTopologyBounds(topology);
        if (topologyBounds.IsEmpty)
        {
            return reverseDirectionByRow;
        }

        Point pivot = new(topologyBounds.Left + topologyBounds.Width / 2.0, topologyBounds.Top + topologyBounds.Height / 2.0);
        // The pivot and the negative angle must match those used later in CreateAngledScanSegment,
        // which rotates by the positive angle about the same pivot.
        List<LayerFillPolygon> localTopology = RotateLayerFillTopology(topology, pivot, -outputAngle);
        Rect scanBounds = GetLayerFillTopologyBounds(localTopology);
        if (scanBounds.IsEmpty || scanBounds.Width <= 0.001 || scanBounds.Height <= 0.001)
        {
            return reverseDirectionByRow;
        }

        LayerFillScanContext scanContext = BuildLayerFillScanContext(localTopology);
        bool reverseRow = false;
        // Example: firstScanlineY 0, Top 1.23 and spacing 0.5 give ceil(2.46) = 3, so the first
        // row is y = 1.5. If Top lies above firstScanlineY, Math.Max starts at row 0, which is
        // firstScanlineY itself.
        long firstScanRow = Math.Max(0, (long)Math.Ceiling((scanBounds.Top - firstScanlineY) / safeSpacing));
        // The loop has no condition and ends when a row reaches the bottom of the bounds. Each y
        // is computed from the row index rather than summed step by step, so spacing error does
        // not build up.
        for (long scanRow = firstScanRow; ; scanRow++)
        {
            double scanY = firstScanlineY + scanRow * safeSpacing;
            if (scanY >= scanBounds.Bottom)
            {
                break;
            }

            List<(double Start, double End)> intervals = BuildLayerFillIntervalsForScanline(scanContext, scanY);
            if (intervals.Count == 0)
            {
                continue;
            }

            reverseDirectionByRow[GetLayerFillScanlineKey(scanY)] = reverseRow;
            reverseRow = !reverseRow;
        }

        return reverseDirectionByRow;
    }

    /// <summary>
    /// Returns Rect.Empty for an empty list, which callers test with IsEmpty.
    /// </summary>
    private static Rect GetLayerFillTopologyBounds(IReadOnlyList<LayerFillPolygon> topology)
    {
        Rect bounds = Rect.Empty;
        foreach (LayerFillPolygon polygon in topology)
        {
            bounds = bounds.IsEmpty ? polygon.Bounds : Rect.Union(bounds, polygon.Bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Builds two-point fill segments for one angle in two passes. The first pass emits every
    /// regular row. The second gives a root polygon that no emitted segment crosses a single extra
    /// row through its vertical middle, clipped to its own left and right bounds, so shapes thinner
    /// than the spacing still get filled. Intervals already claimed on a row are removed before
    /// anything is emitted.
    /// </summary>
    private static List<List<Point>> BuildSingleAngleFillSegments(
        LayerFillScanContext scanContext,
        Rect scanBounds,
        Point pivot,
        double safeSpacing,
        double outputAngle,
        double? firstScanlineY = null,
        Dictionary<long, List<(double Start, double End)>>? claimedIntervalsByRow = null,
        IReadOnlyDictionary<long, bool>? reverseDirectionByRow = null)
    {
        List<List<Point>> fillSegments = new();
        List<(double Y, double Start, double End)> emittedScanSegments = new();
        // Shared by the EmitSegments closure across both passes, so the extra rows keep
        // alternating after the regular rows.
        bool reverseRow = false;

        void EmitSegments(double scanY, List<(double Start, double End)> intervals, double? minimumInsetStart = null, double? minimumInsetEnd = null, bool? reverseDirection = null)
        {
            // Claimed spans are removed first, so the insets and the reversal act only on what is
            // left.
            intervals = SubtractClaimedIntervals(scanY, intervals, claimedIntervalsByRow);
            if (intervals.Count == 0)
            {
                return;
            }

            // A side with no limit becomes an infinity, so only the given side clips.
            if (minimumInsetStart is double safeMinimumInsetStart || minimumInsetEnd is double safeMinimumInsetEnd)
            {
                intervals = ApplyMinimumIntervalInsets(
                    intervals,
                    minimumInsetStart ?? double.NegativeInfinity,
                    minimumInsetEnd ?? double.PositiveInfinity);
            }

            if (intervals.Count == 0)
            {
                return;
            }

            // A mapped direction overrides local alternation. The next row's default is then set
            // to the opposite of whatever this row used, so alternation carries on from mapped
            // rows.
            bool reverseIntervals = reverseDirection ?? reverseRow;
            if (reverseIntervals)
            {
                intervals.Reverse();
                for (int intervalIndex = 0; intervalIndex < intervals.Count; intervalIndex++)
                {
                    // Example: [(1,2),(4,6)] becomes [(6,4),(2,1)], so the head sweeps the row
                    // from high x to low.
                    intervals[intervalIndex] = (intervals[intervalIndex].End, intervals[intervalIndex].Start);
                }
            }

            reverseRow = !reverseIntervals;

            for (int intervalIndex = 0; intervalIndex < intervals.Count; intervalIndex++)
            {
                List<Point> segment = CreateAngledScanSegment(pivot, outputAngle, scanY, intervals[intervalIndex].Start, intervals[intervalIndex].End);
                if (segment.Count >= 2)
                {
                    fillSegments.Add(segment);
                    // Stored as min/max, so reversed segments still read as ascending spans in the
                    // overlap test of the second pass.
                    emittedScanSegments.Add((scanY, Math.Min(intervals[intervalIndex].Start, intervals[intervalIndex].End), Math.Max(intervals[intervalIndex].Start, intervals[intervalIndex].End)));
                }
            }
        }

        // If no first scanline is given, one is derived from the scan bounds and spacing.
        double firstScanlineYValue = firstScanlineY ?? CalculateLayerFillFirstScanlineY(scanBounds, safeSpacing);
        long firstScanRow = Math.Max(0, (long)Math.Ceiling((scanBounds.Top - firstScanlineYValue) / safeSpacing));
        for (long scanRow = firstScanRow; ; scanRow++)
        {
            double scanY = firstScanlineYValue + scanRow * safeSpacing;
            if (scanY >= scanBounds.Bottom)
            {
                break;
            }

            long scanKey = GetLayerFillScanlineKey(scanY);
            // Null when there is no map or the row has no entry, which leaves EmitSegments to
            // alternate on its own.
            bool? reverseDirection = reverseDirectionByRow?.TryGetValue(scanKey, out bool mappedReverse) == true ? mappedReverse : null;
            EmitSegments(scanY, BuildLayerFillIntervalsForScanline(scanContext, scanY), reverseDirection: reverseDirection);
        }

        // Only polygons whose root index is active are considered, taken top to bottom then left
        // to right, so extra rows come out in a fixed order.
        HashSet<int> activeRoots = scanContext.RootIndices.ToHashSet();
        foreach (LayerFillPolygon polygon in scanContext.Polygons
                     .Where(item => activeRoots.Contains(item.RootIndex))
                     .OrderBy(item => item.Bounds.Top)
                     .ThenBy(item => item.Bounds.Left))
        {
            // A segment counts only if its row lies inside the polygon's vertical extent and its
            // span overlaps the horizontal extent, both shrunk by the tolerance; both are in the
            // rotated frame.
            bool hasOpeningOrHoleSegment = emittedScanSegments.Any(segment =>
                segment.Y >= polygon.Bounds.Top + LayerFillGeometryTolerance &&
                segment.Y <= polygon.Bounds.Bottom - LayerFillGeometryTolerance &&
                segment.End > polygon.Bounds.Left + LayerFillGeometryTolerance &&
                segment.Start < polygon.Bounds.Right - LayerFillGeometryTolerance);

            if (hasOpeningOrHoleSegment)
            {
                continue;
            }

            // Example: Top 2.0 and Height 0.3 give a row at y = 2.15.
            double scanY = polygon.Bounds.Top + polygon.Bounds.Height / 2.0;
            EmitSegments(scanY, BuildLayerFillIntervalsForScanline(scanContext, scanY), polygon.Bounds.Left, polygon.Bounds.Right, null);
        }

        return fillSegments;
    }

    /// <summary>
    /// Lines at θ and θ + 180° are the same fill lines, so angles fold into [0, 180). For example,
    /// -30 gives 150, 270 gives 90, and NaN or infinity give 0.
    /// </summary>
    private static double NormalizeLayerFillAngle(double angleDegrees)
    {
        if (double.IsNaN(angleDegrees) || double.IsInfinity(angleDegrees))
        {
            return 0.0;
        }

        double normalized = angleDegrees % 180.0;
        if (normalized < 0)
        {
            normalized += 180.0;
        }

        return normalized;
    }

    // Spans already claimed on the same scanline key are removed, so fills do not cover one row
    // span twice.
    private static List<(double Start, double End)> SubtractClaimedIntervals(double scanY, List<(double Start, double End)> intervals, Dictionary<long, List<(double Start, double End)>>? claimedIntervalsByRow)
    {
        return claimedIntervalsByRow != null && claimedIntervalsByRow.TryGetValue(GetLayerFillScanlineKey(scanY), out var claimed) && claimed.Count > 0
            ? SubtractLayerFillIntervals(intervals, claimed, LayerFillGeometryTolerance)
            : intervals;
    }

    // Clips each span to the given limits; spans no longer than the geometry tolerance are dropped.
    private static List<(double Start, double End)> ApplyMinimumIntervalInsets(List<(double Start, double End)> intervals, double minimumStart, double maximumEnd)
    {
        return intervals
            .Select(interval => (Start: Math.Max(interval.Start, minimumStart), End: Math.Min(interval.End, maximumEnd)))
            .Where(interval => interval.End - interval.Start > LayerFillGeometryTolerance)
            .ToList();
    }

    // Rows are built in a frame turned by outputAngle and are rotated back about the pivot.
    private static List<Point> CreateAngledScanSegment(Point pivot, double outputAngle, double scanY, double start, double end)
    {
        return new List<Point> { RotatePointAround(new Point(start, scanY), pivot, outputAngle), RotatePointAround(new Point(end, scanY), pivot, outputAngle) };
    }

    /// <summary>
    /// A standard 2D rotation about the pivot. Angles under 1e-6 degrees return the point
    /// unchanged.
    /// </summary>
    private static Point RotatePointAround(Point point, Point pivot, double angleDegrees)
    {
        if (Math.Abs(angleDegrees) < 0.000001)
        {
            return point;
        }

        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double dx = point.X - pivot.X;
        double dy = point.Y - pivot.Y;

        return new Point(
            pivot.X + dx * cos - dy * sin,
            pivot.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Appends the x where each pair of consecutive vertices crosses y. Horizontal pairs are
    /// skipped, and the half-open test minY ≤ y &lt; maxY counts a vertex shared by two edges once.
    /// Example: edge (0,0)–(4,2) at y = 1 gives t = 0.5 and x = 2.
    /// </summary>
    private static void AddScanlineIntersections(IReadOnlyList<Point> polygon, double y, List<double> intersections)
    {
        int count = polygon.Count;
        if (count < 3)
        {
            return;
        }

        for (int pointIndex = 0; pointIndex < count - 1; pointIndex++)
        {
            Point aPoint = polygon[pointIndex];
            Point bPoint = polygon[pointIndex + 1];

            if (Math.Abs(aPoint.Y - bPoint.Y) < 0.000001)
            {
                continue;
            }

            double minY = Math.Min(aPoint.Y, bPoint.Y);
            double maxY = Math.Max(aPoint.Y, bPoint.Y);
            if (y < minY || y >= maxY)
            {
                continue;
            }

            double t = (y - aPoint.Y) / (bPoint.Y - aPoint.Y);
            intersections.Add(aPoint.X + (bPoint.X - aPoint.X) * t);
        }
    }

    /// <summary>
    /// Only closed cut paths with a kerf above 0.0001 change. Primary outer paths get +kerf/2 and
    /// others -kerf/2, so a kerf of 0.2 gives ±0.1. If the offset fails or leaves fewer than 3
    /// points, the path is kept as it was. Otherwise the ring is re-closed, then bounds and the
    /// closed flag are recomputed.
    /// </summary>
    private void ApplyLayerKerfOffsetsToPlannedPaths(List<LaserPlannedPath> paths)
    {
        foreach (LaserPlannedPath path in paths)
        {
            if (path.Operation != OperationKind.Cut || !path.IsClosed || path.KerfOffset <= 0.0001)
            {
                continue;
            }

            double offset = path.IsPrimaryOuter ? path.KerfOffset / 2.0 : -(path.KerfOffset / 2.0);
            List<Point>? offsetPath = OffsetClosedPolygon(path.CanvasPath, offset, OffsetJoinMode.Miter);
            if (offsetPath is null || offsetPath.Count < 3)
            {
                continue;
            }

            if (!ArePointsNear(offsetPath[0], offsetPath[offsetPath.Count - 1]))
            {
                offsetPath.Add(offsetPath[0]);
            }

            path.CanvasPath = offsetPath;
            path.Bounds = GetBoundsFromPoints(offsetPath);
            path.IsClosed = IsClosedToolPath(offsetPath);
        }
    }

    /// <summary>
    /// Needs a source item with a manual start and a closed path of at least 4 points, which is a
    /// triangle plus its repeated first point. Only the path and its bounds are replaced.
    /// </summary>
    private void ApplyManualStartPointsToPlannedPaths(List<LaserPlannedPath> paths)
    {
        foreach (LaserPlannedPath path in paths)
        {
            WorkspaceItem? item = path.SourceItem;
            if (item is null ||
                !item.HasManualStartPoint ||
                !path.IsClosed ||
                path.CanvasPath.Count < 4)
            {
                continue;
            }

            List<Point>? reorderedPath = TryReorderClosedPathFromManualStart(path.CanvasPath, GetManualStartPointCanvas(item));
            if (reorderedPath is null || reorderedPath.Count < 4)
            {
                continue;
            }

            path.CanvasPath = reorderedPath;
            path.Bounds = GetBoundsFromPoints(reorderedPath);
        }
    }

    /// <summary>
    /// Drops the repeated closing point and projects the requested start onto the nearest ring
    /// edge, the closing edge included. The walk starts at the projection. Example: ring A,B,C,D
    /// with the projection P on B→C gives P,C,D,A,B,P. AddPointIfDifferent drops a vertex that
    /// coincides with the point before it. Null is returned for open, too-short or unprojectable
    /// input.
    /// </summary>
    private static List<Point>? TryReorderClosedPathFromManualStart(IReadOnlyList<Point> path, Point requestedStart)
    {
        if (path.Count < 4 || !IsClosedToolPath(path))
        {
            return null;
        }

        List<Point> ring = path.ToList();
        if (ring.Count > 1 && ArePointsNear(ring[0], ring[^1]))
        {
            ring.RemoveAt(ring.Count - 1);
        }

        if (ring.Count < 3)
        {
            return null;
        }

        if (!TryProjectPointOnPath(requestedStart, ring, out Point projected, out double _, treatAsClosed: true, out int segmentIndex))
        {
            return null;
        }

        List<Point> reordered = new() { projected };
        int nextIndex = (segmentIndex + 1) % ring.Count;
        for (int offset = 0; offset < ring.Count; offset++)
        {
            Point candidate = ring[(nextIndex + offset) % ring.Count];
            AddPointIfDifferent(reordered, candidate);
        }

        AddPointIfDifferent(reordered, projected);
        if (!ArePointsNear(reordered[0], reordered[^1]))
        {
            reordered.Add(reordered[0]);
        }

        return reordered.Count >= 4 ? reordered : null;
    }

    /// <summary>
    /// Open-path form: the last-to-first edge is not tested, and the segment index is discarded.
    /// </summary>
    private static bool TryProjectPointOnPath(Point point, IReadOnlyList<Point> path, out Point projection, out double distance)
    {
        return TryProjectPointOnPath(point, path, out projection, out distance, treatAsClosed: false, out _);
    }

    /// <summary>
    /// With treatAsClosed, the edge from the last point back to the first is tested too. Near-zero
    /// edges are skipped. The strict comparison keeps the earliest edge on a tie. Returns false if
    /// there are fewer than 2 points or every edge is degenerate.
    /// </summary>
    private static bool TryProjectPointOnPath(Point point, IReadOnlyList<Point> path, out Point projection, out double distance, bool treatAsClosed, out int segmentIndex)
    {
        projection = default;
        distance = double.MaxValue;
        segmentIndex = -1;
        if (path.Count < 2)
        {
            return false;
        }

        int segmentCount = treatAsClosed ? path.Count : path.Count - 1;
        for (int index = 0; index < segmentCount; index++)
        {
            Point a = path[index];
            Point b = path[(index + 1) % path.Count];
            if (ArePointsNear(a, b, 0.0001))
            {
                continue;
            }

            Point currentProjection = ProjectPointOnSegment(point, a, b);
            double currentDistance = (currentProjection - point).Length;
            if (currentDistance >= distance)
            {
                continue;
            }

            projection = currentProjection;
            distance = currentDistance;
            segmentIndex = index;
        }

        return segmentIndex >= 0;
    }

    /// <summary>
    /// Manual ordering is in effect as soon as any path has an index of zero or above.
    /// </summary>
    private static bool ManualCutOrderIsActive(IEnumerable<LaserPlannedPath> paths)
    {
        return paths.Any(path => path.ManualCutOrderIndex >= 0);
    }

    /// <summary>
    /// A path without an index maps to int.MaxValue, so it sorts after every ordered path.
    /// </summary>
    private static int GetManualCutOrderValue(LaserPlannedPath path)
    {
        return path.ManualCutOrderIndex >= 0 ? path.ManualCutOrderIndex : int.MaxValue;
    }

    private static int GetComponentManualCutOrderValue(IReadOnlyList<LaserPlannedPath> component)
    {
        // A component ranks by its lowest member index; an empty component ranks last.
        return component.Count == 0 ? int.MaxValue : component.Min(GetManualCutOrderValue);
    }
}
