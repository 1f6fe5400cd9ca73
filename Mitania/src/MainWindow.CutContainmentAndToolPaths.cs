/*
 * Decides how planned laser cut paths nest inside one another, turns workspace items into
 * flattened absolute point lists for cutting, and sums up air assist and laser mode for a job. The
 * containment test rejects by area, bounds and edge crossings, then accepts if any vertex, the
 * bounds centre or the centroid of the inner path lies in or on the container.
 * ResolveComponentOuter and GetContainmentDepth do not run that test; they walk an
 * immediate-container map that the caller supplies. BuildToolPaths picks a builder by item kind,
 * and each builder flattens curves at about 0.015 before ApplyItemRotation turns the points about
 * the item's rotation centre.
 */
using System.IO.Ports;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO.Compression;
using Microsoft.Win32;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using WinForms = System.Windows.Forms;
using SKPoint = SkiaSharp.SKPoint;
using SKColor = SkiaSharp.SKColor;
using SKPath = SkiaSharp.SKPath;
using SKPathDirection = SkiaSharp.SKPathDirection;
using SKPathOp = SkiaSharp.SKPathOp;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the outermost closed path for a path's component, or null. A slot item with a
    /// non-blank anchor id that is in outerByItemId takes its anchor's outer path. Otherwise the
    /// path's immediate container is the start, and failing that a closed non-slot path starts from
    /// itself. The start is then followed up through the container map to the top.
    /// </summary>
    private static LaserPlannedPath? ResolveComponentOuter(
        LaserPlannedPath path,
        IReadOnlyDictionary<string, LaserPlannedPath> outerByItemId,
        IReadOnlyDictionary<LaserPlannedPath, LaserPlannedPath> immediateContainerByPath)
    {
        LaserPlannedPath? outer = null;

        if (path.SourceItem.IsSlotItem &&
            !string.IsNullOrWhiteSpace(path.SourceItem.SlotAnchorItemId) &&
            outerByItemId.TryGetValue(path.SourceItem.SlotAnchorItemId, out var anchorOuter))
        {
            outer = anchorOuter;
        }
        else if (immediateContainerByPath.TryGetValue(path, out var container) && container != null)
        {
            outer = container;
        }
        else if (path.IsClosed && !path.SourceItem.IsSlotItem)
        {
            outer = path;
        }

        if (outer == null)
        {
            return null;
        }

        // The guard stops the climb if the map holds a cycle, such as A inside B and B inside A;
        // the loop ends on the first path it sees a second time.
        var guard = new HashSet<LaserPlannedPath>();
        while (guard.Add(outer) &&
               immediateContainerByPath.TryGetValue(outer, out var nextContainer) &&
               nextContainer != null)
        {
            outer = nextContainer;
        }

        return outer;
    }

    /// <summary>
    /// Counts container hops up to the top: a path with no entry in the map is depth 0, and a path
    /// inside a container that is itself inside another is depth 2. A cycle in the map ends the
    /// count instead of looping forever.
    /// </summary>
    private static int GetContainmentDepth(
        LaserPlannedPath path,
        IReadOnlyDictionary<LaserPlannedPath, LaserPlannedPath> immediateContainerByPath)
    {
        var depth = 0;
        var current = path;
        var guard = new HashSet<LaserPlannedPath>();

        while (current != null &&
               guard.Add(current) &&
               immediateContainerByPath.TryGetValue(current, out var next) &&
               next != null)
        {
            depth++;
            current = next;
        }

        return depth;
    }

    /// <summary>
    /// True only when an open or closed path lies strictly within a closed container of at least
    /// three points. The checks run from cheapest to most costly, so most candidates are rejected
    /// before the O(n·m) edge-crossing test.
    /// </summary>
    private static bool PathIsInsideContainer(LaserPlannedPath path, LaserPlannedPath container)
    {
        if (!container.IsClosed ||
            path.CanvasPath.Count == 0 ||
            container.CanvasPath.Count < 3)
        {
            return false;
        }

        var tolerance = GetCutContainmentTolerance(path, container);
        var containerBounds = container.Bounds;
        var pathBounds = path.Bounds;

        var containerArea = GetClosedPathArea(container.CanvasPath);
        var pathArea = GetClosedPathArea(path.CanvasPath);
        // The inner area must be strictly smaller than the container's. This makes equal or
        // duplicate shapes not contain each other, and keeps two paths from each being inside the
        // other. An open path or one with no area is also rejected here.
        if (pathArea <= 0.000001 ||
            containerArea <= 0.000001 ||
            pathArea >= containerArea - 0.000001)
        {
            return false;
        }

        // Bounds test padded by the tolerance, so a shape that touches the container edge within
        // rounding still passes.
        if (pathBounds.Left < containerBounds.Left - tolerance ||
            pathBounds.Top < containerBounds.Top - tolerance ||
            pathBounds.Right > containerBounds.Right + tolerance ||
            pathBounds.Bottom > containerBounds.Bottom + tolerance)
        {
            return false;
        }

        // An edge crossing that clearly goes from one side to the other means the shapes overlap
        // rather than nest, however many vertices fall inside.
        if (ClosedPathsProperlyIntersect(path.CanvasPath, container.CanvasPath, tolerance))
        {
            return false;
        }

        // A vertex lying on the container edge also counts here, so an inner shape that shares a
        // border within tolerance is treated as inside.
        if (path.CanvasPath.Any(point => IsPointInsideOrOnPolygon(point, container.CanvasPath, tolerance)))
        {
            return true;
        }

        // The bounds centre and then the true centroid are tried as fallbacks when no vertex lands
        // inside or on the container.
        if (IsPointInsideOrOnPolygon(
                new Point(
                    pathBounds.Left + pathBounds.Width / 2.0,
                    pathBounds.Top + pathBounds.Height / 2.0),
                container.CanvasPath,
                tolerance))
        {
            return true;
        }

        var pathCentroid = GetClosedPathCentroidOrBoundsCenter(
            path.CanvasPath,
            pathBounds);

        return IsPointInsideOrOnPolygon(pathCentroid, container.CanvasPath, tolerance);
    }

    /// <summary>
    /// For example, a 10 mm square against a 20 mm container gives 20 * 0.0015 = 0.03, which is
    /// raised to the 0.08 floor; containers above about 233 mm reach the 0.35 cap.
    /// </summary>
    private static double GetCutContainmentTolerance(
        LaserPlannedPath path,
        LaserPlannedPath container)
    {
        // The tolerance scales with the larger shape. For example, a 200 mm container gives 200 *
        // 0.0015 = 0.3, which is then clamped to 0.08..0.35. A NaN,
        // infinite or non-positive size falls back to the lower bound.
        var scale = Math.Max(
            Math.Max(path.Bounds.Width, path.Bounds.Height),
            Math.Max(container.Bounds.Width, container.Bounds.Height));

        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.0)
        {
            return 0.08;
        }

        return Math.Clamp(
            scale * 0.0015,
            0.08,
            0.35);
    }

    /// <summary>
    /// Shoelace formula over the vertices, wrapping the last point to the first, so a repeated
    /// closing point adds a zero term. For example, the unit square (0,0),(1,0),(1,1),(0,1) sums
    /// 0+1+1+0 = 2, giving area 1. The absolute value makes the result the same for either winding.
    /// </summary>
    private static double GetClosedPathArea(IReadOnlyList<Point> path)
    {
        if (path.Count < 3)
        {
            return 0.0;
        }

        var doubleArea = 0.0;
        var count = path.Count;
        for (var index = 0; index < count; index++)
        {
            var a = path[index];
            var b = path[(index + 1) % count];
            doubleArea += a.X * b.Y - b.X * a.Y;
        }

        return Math.Abs(doubleArea) / 2.0;
    }

    /// <summary>
    /// Polygon centroid from the shoelace cross terms. signedArea holds twice the area, so
    /// 1/(3·signedArea) equals the usual 1/(6A). When the signed area is almost zero, as with
    /// collinear points, an empty list or a self-cancelling figure, the bounds centre is returned
    /// instead.
    /// </summary>
    private static Point GetClosedPathCentroidOrBoundsCenter(
        IReadOnlyList<Point> path,
        Rect bounds)
    {
        var signedArea = 0.0;
        var centroidXNumerator = 0.0;
        var centroidYNumerator = 0.0;
        var count = path.Count;

        for (var index = 0; index < count; index++)
        {
            var a = path[index];
            var b = path[(index + 1) % count];
            var crossTerm = a.X * b.Y - b.X * a.Y;
            signedArea += crossTerm;
            centroidXNumerator += (a.X + b.X) * crossTerm;
            centroidYNumerator += (a.Y + b.Y) * crossTerm;
        }

        if (Math.Abs(signedArea) <= 0.000001)
        {
            return new Point(
                bounds.Left + bounds.Width / 2.0,
                bounds.Top + bounds.Height / 2.0);
        }

        var centroidFactor = 1.0 / (3.0 * signedArea);
        return new Point(
            centroidXNumerator * centroidFactor,
            centroidYNumerator * centroidFactor);
    }

    /// <summary>
    /// Tests every edge pair of the two outlines, so the cost is the product of their edge counts.
    /// Edges shorter than a tenth of the tolerance are skipped because their direction is
    /// unreliable. Only a clear crossing counts; touching or overlapping edges do not.
    /// </summary>
    private static bool ClosedPathsProperlyIntersect(
        IReadOnlyList<Point> first,
        IReadOnlyList<Point> second,
        double tolerance)
    {
        var firstCount = GetClosedPathSegmentCount(first);
        var secondCount = GetClosedPathSegmentCount(second);

        for (var a = 0; a < firstCount; a++)
        {
            var a1 = first[a];
            var a2 = first[(a + 1) % first.Count];
            if (ArePointsNear(a1, a2, tolerance * 0.1))
            {
                continue;
            }

            for (var b = 0; b < secondCount; b++)
            {
                var b1 = second[b];
                var b2 = second[(b + 1) % second.Count];
                if (ArePointsNear(b1, b2, tolerance * 0.1))
                {
                    continue;
                }

                if (SegmentsProperlyIntersect(a1, a2, b1, b2, tolerance))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// When the outline already repeats its first point at the end, the wrap-around edge would have
    /// zero length, so it is left out. For example, five points with the last equal to the first
    /// give four edges.
    /// </summary>
    private static int GetClosedPathSegmentCount(IReadOnlyList<Point> path)
    {
        if (path.Count < 2)
        {
            return 0;
        }

        return ArePointsNear(path[0], path[path.Count - 1], 0.01)
            ? path.Count - 1
            : path.Count;
    }

    /// <summary>
    /// Each segment's endpoints must lie on opposite sides of the other segment's line by more than
    /// the tolerance. Shared endpoints, T-junctions and collinear overlaps therefore do not count.
    /// The cross values are twice a triangle area, so the threshold is in squared length units.
    /// </summary>
    private static bool SegmentsProperlyIntersect(
        Point a,
        Point b,
        Point c,
        Point d,
        double tolerance)
    {
        var cross1 = Cross(a, b, c);
        var cross2 = Cross(a, b, d);
        var cross3 = Cross(c, d, a);
        var cross4 = Cross(c, d, b);

        var firstStraddles =
            (cross1 > tolerance && cross2 < -tolerance) ||
            (cross1 < -tolerance && cross2 > tolerance);

        var secondStraddles =
            (cross3 > tolerance && cross4 < -tolerance) ||
            (cross3 < -tolerance && cross4 > tolerance);

        return firstStraddles && secondStraddles;
    }

    /// <summary>
    /// Twice the signed area of triangle a-b-c. Its sign tells which side of the line a→b point c
    /// is on, and zero means the three points are collinear.
    /// </summary>
    private static double Cross(Point a, Point b, Point c)
    {
        return (b.X - a.X) * (c.Y - a.Y) -
               (b.Y - a.Y) * (c.X - a.X);
    }

    /// <summary>
    /// Returns true if the point is within tolerance of an edge between consecutive listed
    /// vertices. Otherwise it uses even-odd ray casting towards +X. A polygon with fewer than three
    /// points never contains anything.
    /// </summary>
    private static bool IsPointInsideOrOnPolygon(
        Point point,
        IReadOnlyList<Point> polygon,
        double tolerance)
    {
        if (polygon.Count < 3)
        {
            return false;
        }

        for (var index = 1; index < polygon.Count; index++)
        {
            if (DistancePointToSegment(point, polygon[index - 1], polygon[index]) <= tolerance)
            {
                return true;
            }
        }

        // An edge counts when its endpoints lie on opposite sides of the point's Y and the ray
        // meets it to the right of the point. Each such crossing flips the result, so an odd
        // number of crossings means inside.
        var inside = false;
        for (int index = 0, previous = polygon.Count - 1;
             index < polygon.Count;
             previous = index++)
        {
            var a = polygon[index];
            var b = polygon[previous];
            var crossesRay = a.Y > point.Y != b.Y > point.Y &&
                             point.X < (b.X - a.X) * (point.Y - a.Y) /
                                        (b.Y - a.Y == 0.0 ? double.Epsilon : b.Y - a.Y) + a.X;
            if (crossesRay)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps to the ends. For example, with segment
    /// (0,0)-(10,0), point (5,3) projects to 0.5 and gives distance 3, while point (12,0) projects
    /// to 1.2, is clamped to 1 and gives distance 2. A segment of zero length falls back to the
    /// distance to a.
    /// </summary>
    private static double DistancePointToSegment(Point point, Point a, Point b)
    {
        var segment = b - a;
        var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        if (lengthSquared <= double.Epsilon)
        {
            return (point - a).Length;
        }

        var offset = point - a;
        var projection = (offset.X * segment.X + offset.Y * segment.Y) / lengthSquared;
        projection = Math.Clamp(projection, 0.0, 1.0);
        var nearest = new Point(
            a.X + segment.X * projection,
            a.Y + segment.Y * projection);
        return (point - nearest).Length;
    }

    /// <summary>
    /// Returns absolute canvas point lists with the item's rotation applied. Shape kinds give a
    /// single list, text gives one list per closed figure, and any other kind gives an empty list.
    /// </summary>
    private List<List<Point>> BuildToolPaths(WorkspaceItem item)
    {
        switch (item.Kind)
        {
            case WorkspaceItemKind.Rectangle:
                return new List<List<Point>> { ApplyItemRotation(BuildRectangleToolPath(item), item) };

            case WorkspaceItemKind.Ellipse:
            case WorkspaceItemKind.Circle:
                return new List<List<Point>> { ApplyItemRotation(BuildEllipseToolPath(item, 0.015), item) };

            case WorkspaceItemKind.Line:
            case WorkspaceItemKind.Polyline:
                List<Point> points;
                // Corner-treated closed polylines win over Bézier flattening, and plain vertex
                // lists are the last choice, so an item with both corner treatments and Bézier
                // segments takes the corner path.
                if (item.Kind == WorkspaceItemKind.Polyline &&
                    item.IsClosedPolyline &&
                    IsCornerEditableClosedPolyline(item) &&
                    HasAnyShapeCornerTreatment(item))
                {
                    points = BuildCornerTreatedPolylineAbsolutePoints(item, 0.015);
                }
                else if (item.Kind == WorkspaceItemKind.Polyline &&
                         item.BezierSegments.Count > 0)
                {
                    points = BuildAdaptiveBezierCamToolPath(item, 0.015);
                }
                else
                {
                    points = GetAbsolutePathPoints(item);
                }
                // A polyline with fewer than two points cannot be cut, so it gives no tool path at
                // all rather than a single point.
                if (points.Count < 2) return new List<List<Point>>();
                // A closed polyline gets its first point appended when the ends are not already
                // within 0.01, so the laser returns to the start; lines and open polylines stay as
                // they are.
                if (item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline && !ArePointsNear(points[0], points[points.Count - 1], 0.01))
                    points.Add(points[0]);
                return new List<List<Point>> { ApplyItemRotation(points, item) };

            case WorkspaceItemKind.Text:
                return BuildTextToolPaths(item);

            default:
                return new List<List<Point>>();
        }
    }

    /// <summary>
    /// Custom rectangle geometry is used only when it flattens to at least three points; otherwise
    /// the four corners are walked clockwise on the y-down canvas. Each edge goes through
    /// AppendJointedEdgeStable with its outward normal and side.
    /// </summary>
    private List<Point> BuildRectangleToolPath(WorkspaceItem item)
    {
        if (RectangleHasCustomGeometry(item))
        {
            var customPoints = BuildAbsoluteRectangleGeometryToolPath(item);
            if (customPoints.Count >= 3)
            {
                return customPoints;
            }
        }

        var points = new List<Point>();
        var topLeft = new Point(item.X, item.Y);
        var topRight = new Point(item.X + item.Width, item.Y);
        var bottomRight = new Point(item.X + item.Width, item.Y + item.Height);
        var bottomLeft = new Point(item.X, item.Y + item.Height);

        points.Add(topLeft);
        AppendJointedEdgeStable(points, topLeft, topRight, new Vector(0, -1), item, RectangleSide.Top);
        AppendJointedEdgeStable(points, topRight, bottomRight, new Vector(1, 0), item, RectangleSide.Right);
        AppendJointedEdgeStable(points, bottomRight, bottomLeft, new Vector(0, 1), item, RectangleSide.Bottom);
        AppendJointedEdgeStable(points, bottomLeft, topLeft, new Vector(-1, 0), item, RectangleSide.Left);

        // The edge appends may already finish on the start point, so the closing point is added
        // only when the ends are more than 0.01 apart.
        if (!ArePointsNear(points[0], points[^1], 0.01))
        {
            points.Add(points[0]);
        }

        return points;
    }

    /// <summary>
    /// Flattens the rectangle geometry, which is drawn in item-local space that includes the joint
    /// margins. Adding item.X minus the left margin and item.Y minus the top margin moves it to
    /// canvas space. Only the first figure with three or more points is returned.
    /// </summary>
    private List<Point> BuildAbsoluteRectangleGeometryToolPath(WorkspaceItem item)
    {
        try
        {
            var flattened = BuildRectangleGeometry(item, 0.0)
                .GetFlattenedPathGeometry(0.015, ToleranceType.Absolute);

            var visualMargins = GetJointVisualMargins(item);
            var offsetX = item.X - visualMargins.Left;
            var offsetY = item.Y - visualMargins.Top;

            foreach (var figure in flattened.Figures)
            {
                var points = new List<Point> { new Point(offsetX + figure.StartPoint.X, offsetY + figure.StartPoint.Y) };

                foreach (var segment in figure.Segments)
                {
                    // Segments other than polyline and line segments are ignored here.
                    switch (segment)
                    {
                        case PolyLineSegment polyLine:
                            foreach (var point in polyLine.Points)
                            {
                                AddPointIfDifferent(points, new Point(offsetX + point.X, offsetY + point.Y));
                            }
                            break;
                        case LineSegment line:
                            AddPointIfDifferent(points, new Point(offsetX + line.Point.X, offsetY + line.Point.Y));
                            break;
                    }
                }

                if (figure.IsClosed && points.Count > 0 && !ArePointsNear(points[0], points[^1], 0.01))
                {
                    points.Add(points[0]);
                }

                if (points.Count >= 3)
                {
                    return points;
                }
            }
        }
        catch
        {
        }

        return new List<Point>();
    }

    /// <summary>
    /// Width and height are made positive and at least 0.001 so the ellipse geometry is never
    /// empty, and the flatten tolerance is clamped to 0.002..0.100. If flattening fails or gives
    /// fewer than four points, a fixed 144-step outline is used instead.
    /// </summary>
    private static List<Point> BuildEllipseToolPath(WorkspaceItem item, double flattenToleranceMm)
    {
        try
        {
            var actualWidth = Math.Max(0.001, Math.Abs(item.Width));
            var actualHeight = Math.Max(0.001, Math.Abs(item.Height));
            var geometry = new EllipseGeometry(new Rect(item.X, item.Y, actualWidth, actualHeight));
            var flattened = geometry.GetFlattenedPathGeometry(Math.Clamp(flattenToleranceMm, 0.002, 0.100), ToleranceType.Absolute);
            var figures = ExtractClosedFigurePoints(flattened);
            if (figures.Count > 0 && figures[0].Count >= 4)
            {
                return figures[0];
            }
        }
        catch
        {
        }

        var points = new List<Point>();
        var cx = item.X + item.Width / 2.0;
        var cy = item.Y + item.Height / 2.0;
        var rx = item.Width / 2.0;
        var ry = item.Height / 2.0;
        // Steps i = 0..144 give 145 points; the last one, at angle 2π, repeats the first, so the
        // fallback outline is closed. This fallback uses the item's width and height as they are,
        // without the positive minimum applied above.
        for (var i = 0; i <= 144; i++)
        {
            var angle = Math.PI * 2 * i / 144.0;
            points.Add(new Point(cx + Math.Cos(angle) * rx, cy + Math.Sin(angle) * ry));
        }
        return points;
    }

    /// <summary>
    /// The text geometry is treated as item-local, so every figure is shifted by item.X and item.Y.
    /// Rotation is then applied to each figure, and it is skipped when the item's rotation is
    /// within 0.01 degrees.
    /// </summary>
    private List<List<Point>> BuildTextToolPaths(WorkspaceItem item)
    {
        var figures = ExtractClosedFigurePoints(BuildTextGeometry(item, 0, true).GetFlattenedPathGeometry(0.015, ToleranceType.Absolute));
        if (figures.Count == 0)
        {
            return new List<List<Point>>();
        }

        var translated = figures.Select(path => OffsetToolPath(path, item.X, item.Y)).ToList();
        return Math.Abs(item.RotationDegrees) <= 0.01
            ? translated
            : translated.Select(path => ApplyItemRotation(path, item)).ToList();
    }

    /// <summary>
    /// Returns a new list, so the input points are left unchanged.
    /// </summary>
    private static List<Point> OffsetToolPath(IReadOnlyList<Point> points, double offsetX, double offsetY)
    {
        return points.Select(point => new Point(point.X + offsetX, point.Y + offsetY)).ToList();
    }

    /// <summary>
    /// When there is no rotation or no points, the same list instance is returned rather than a
    /// copy. Otherwise every point is turned about GetItemRotationCenter by the item's rotation.
    /// </summary>
    private List<Point> ApplyItemRotation(List<Point> points, WorkspaceItem item)
    {
        if (Math.Abs(item.RotationDegrees) <= 0.01 || points.Count == 0)
        {
            return points;
        }

        var center = GetItemRotationCenter(item);
        return points.Select(p => RotatePoint(p, center, item.RotationDegrees)).ToList();
    }

    /// <summary>
    /// Air assist has to be enabled in the job options first. A job with no planned paths then
    /// keeps that setting, and a job with paths uses air if any path's override, or the job option
    /// where a path has none, asks for it.
    /// </summary>
    private static bool JobUsesAirAssist(LaserJobOptions options, LaserJobSummary summary)
    {
        if (!options.EnableAirAssist)
        {
            return false;
        }

        if (summary.PlannedPaths.Count == 0)
        {
            return options.EnableAirAssist;
        }

        return summary.PlannedPaths.Any(path => path.EnableAirAssistOverride ?? options.EnableAirAssist);
    }

    /// <summary>
    /// Collects the distinct normalised laser modes, ignoring case. No paths falls back to the
    /// job-wide option, a single mode gives a per-layer label for M4 or M3, and more than one mode
    /// gives the mixed label.
    /// </summary>
    private static string GetLaserModeSummary(LaserJobOptions options, LaserJobSummary summary)
    {
        var modes = summary.PlannedPaths
            .Select(path => NormalizeLayerLaserMode(path.LaserMode))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(mode => mode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (modes.Count == 0)
        {
            return options.UseDynamicLaserMode ? "M4 dinamico" : "M3 costante";
        }

        if (modes.Count == 1)
        {
            return modes[0] == LayerLaserModeM4 ? "M4 dinamico per layer" : "M3 costante per layer";
        }

        return "M3/M4 configurato per layer";
    }
}
