/*
 * Resolves a pointer position on the canvas to the nearest CAD snap target among workspace items.
 * GetItemSnapSegments turns each item kind into straight segments in snap space, by flattening
 * geometry or sampling ellipses. FindCadSnap uses those segments for edge snaps and for pairwise
 * intersections, alongside endpoint, node, center, anchor and midpoint candidates from other
 * helpers. Candidates compete by distance within a tolerance, ties going to the higher kind
 * priority, and grid rounding applies only when no object candidate is found. Ctrl inverts the
 * CAD-snap preference, while Alt widens the tolerance 2.5x and enables bounds alignment; the drag
 * helpers compare candidates in drag-start coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Yields each flattened chord of the geometry as a pair of snap-space points. The offsets
    /// shift geometry-local coordinates onto the canvas before TransformSnapPointForItem runs, so
    /// they must match how the caller built the geometry. Enumeration is lazy and re-flattens the
    /// geometry every time it is enumerated.
    /// </summary>
    private IEnumerable<(Point Start, Point End)> GetFlattenedGeometrySnapSegments(
        WorkspaceItem item,
        Geometry geometry,
        double offsetX,
        double offsetY)
    {
        // 0.12 is the absolute maximum deviation between the curve and its chords; curves become
        // line and polyline segments, and a smaller value gives more segments to test per snap
        // query.
        var flattened = geometry.GetFlattenedPathGeometry(0.12, ToleranceType.Absolute);

        foreach (var figure in flattened.Figures)
        {
            var first = TransformSnapPointForItem(
                item,
                new Point(offsetX + figure.StartPoint.X, offsetY + figure.StartPoint.Y));
            var current = first;

            // Only LineSegment and PolyLineSegment are read; any other segment type yields nothing
            // and leaves current where it was.
            foreach (var segment in figure.Segments)
            {
                if (segment is LineSegment line)
                {
                    var next = TransformSnapPointForItem(
                        item,
                        new Point(offsetX + line.Point.X, offsetY + line.Point.Y));
                    yield return (current, next);
                    current = next;
                    continue;
                }

                if (segment is PolyLineSegment polyLine)
                {
                    foreach (var point in polyLine.Points)
                    {
                        var next = TransformSnapPointForItem(item, new Point(offsetX + point.X, offsetY + point.Y));
                        yield return (current, next);
                        current = next;
                    }
                }
            }

            // The closing chord is emitted only when the last point is more than 1e-6 from the
            // start, so a figure that already ends on its start point does not produce a
            // zero-length segment.
            if (figure.IsClosed && (current - first).Length > 0.000001)
            {
                yield return (current, first);
            }
        }
    }

    /// <summary>
    /// Maps each item kind to straight edges in snap space. Construction points yield nothing here
    /// because FindCadSnap handles them as single points, and kinds not matched below yield an
    /// empty sequence.
    /// </summary>
    private IEnumerable<(Point Start, Point End)> GetItemSnapSegments(WorkspaceItem item)
    {
        if (IsConstructionPoint(item))
        {
            yield break;
        }

        // The end point is the start plus (Width, Height); for example X=10, Y=5, Width=-4,
        // Height=3 gives the segment (10,5) to (6,8).
        if (item.Kind == WorkspaceItemKind.Line)
        {
            var points = TransformSnapPointsForItem(
                item,
                new[]
                {
                    new Point(item.X, item.Y),
                    new Point(item.X + item.Width, item.Y + item.Height)
                });

            yield return (points[0], points[1]);
            yield break;
        }

        // Polylines with fewer than two points and no bezier segments fall through and yield
        // nothing. Offsetting by item.X and item.Y places the built geometry's coordinates on the
        // canvas.
        if (item.Kind == WorkspaceItemKind.Polyline &&
            (item.PolylinePoints.Count >= 2 || item.BezierSegments.Count > 0))
        {
            var geometry = BuildPolylineGeometry(item, 0);
            foreach (var segment in GetFlattenedGeometrySnapSegments(item, geometry, item.X, item.Y))
            {
                yield return segment;
            }

            yield break;
        }

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            // The rectangle geometry is offset by the item origin minus the left and top joint
            // margins, so its local origin sits Left and Top units up and to the left of item.X
            // and item.Y.
            var margins = GetJointVisualMargins(item);
            var geometry = BuildRectangleGeometry(item, 0);
            foreach (var segment in GetFlattenedGeometrySnapSegments(
                item,
                geometry,
                item.X - margins.Left,
                item.Y - margins.Top))
            {
                yield return segment;
            }

            yield break;
        }

        if (item.Kind is WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle)
        {
            // Radii are half the raw bounds, clamped at zero. For bounds 20x10 at (0,0), the
            // center is (10,5), rx=10 and ry=5, and step 16 gives angle π/2 and point (10,10).
            // Zero-size bounds give 64 zero-length chords at the center.
            var raw = GetRawItemBounds(item);
            var center = GetRectCenter(raw);
            var rx = Math.Max(0, raw.Width * 0.5);
            var ry = Math.Max(0, raw.Height * 0.5);
            var previous = new Point();

            // The ellipse is drawn as 64 chords. The loop is inclusive so the last chord
            // returns to angle 2π, and step 0 only seeds the previous point.
            for (var step = 0; step <= 64; step++)
            {
                var angle = Math.PI * 2 * step / 64.0;
                var point = new Point(
                    center.X + Math.Cos(angle) * rx,
                    center.Y + Math.Sin(angle) * ry);
                // Each sample is transformed before it is paired, so consecutive chords share
                // exact endpoints in snap space.
                var current = TransformSnapPointForItem(item, point);
                if (step == 0)
                {
                    previous = current;
                    continue;
                }

                yield return (previous, current);
                previous = current;
            }

            yield break;
        }

        // Text snaps to the four edges of its raw bounds, in order and closing back to the first
        // corner.
        if (item.Kind is WorkspaceItemKind.Text)
        {
            var raw = GetRawItemBounds(item);
            // The corners are transformed in one call, and indices 0 to 3 follow the array order
            // top-left, top-right, bottom-right, bottom-left.
            var points = TransformSnapPointsForItem(
                item,
                new[]
                {
                    raw.TopLeft,
                    raw.TopRight,
                    raw.BottomRight,
                    raw.BottomLeft
                });

            yield return (points[0], points[1]);
            yield return (points[1], points[2]);
            yield return (points[2], points[3]);
            yield return (points[3], points[0]);
        }
    }

    /// <summary>
    /// Yields midpoint snap candidates in snap space. A line gives its center point. A polyline
    /// gives one point per bezier segment, or otherwise one per pair of consecutive points plus a
    /// closing one. Rectangle and text give their four edge midpoints. Every other kind, ellipses
    /// and circles included, yields nothing.
    /// </summary>
    private IEnumerable<Point> GetItemMidpointPoints(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            var point = new Point(item.X + item.Width * 0.5, item.Y + item.Height * 0.5);
            yield return TransformSnapPointForItem(item, point);
            yield break;
        }

        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            // When any bezier segments exist, only bezier midpoints are yielded and the plain
            // point-pair midpoints are skipped.
            if (item.BezierSegments.Count > 0)
            {
                foreach (var segment in GetAbsoluteBezierSegments(item))
                {
                    // t=0.5 is the parameter midpoint, which on an uneven curve need not lie
                    // halfway along its length.
                    var point = EvaluateCubicBezier(segment.Start, segment.Control1, segment.Control2, segment.End, 0.5);
                    yield return TransformSnapPointForItem(item, point);
                }

                yield break;
            }

            // n points give n-1 midpoints; for example (0,0), (4,0), (4,2) give (2,0) and (4,1).
            var points = GetAbsolutePolylinePoints(item);
            for (var index = 0; index + 1 < points.Count; index++)
            {
                var point = new Point(
                    (points[index].X + points[index + 1].X) * 0.5,
                    (points[index].Y + points[index + 1].Y) * 0.5);
                yield return TransformSnapPointForItem(item, point);
            }

            // With exactly two points the closing edge would repeat the only edge, so more than
            // two are required; closing the example above adds (2,1).
            if (item.IsClosedPolyline && points.Count > 2)
            {
                var point = new Point(
                    (points[^1].X + points[0].X) * 0.5,
                    (points[^1].Y + points[0].Y) * 0.5);
                yield return TransformSnapPointForItem(item, point);
            }

            yield break;
        }

        if (item.Kind is WorkspaceItemKind.Rectangle or WorkspaceItemKind.Text)
        {
            var raw = GetRawItemBounds(item);
            var center = GetRectCenter(raw);
            // These are edge midpoints of the untransformed raw bounds, in top, right, bottom,
            // left order, and each is transformed afterward.
            Point[] points =
            [
                new(center.X, raw.Top),
                new(raw.Right, center.Y),
                new(center.X, raw.Bottom),
                new(raw.Left, center.Y)
            ];

            foreach (var point in points)
            {
                yield return TransformSnapPointForItem(item, point);
            }
        }
    }

    /// <summary>
    /// Projects point onto segment ab. t is the dot product of (point−a) and ab divided by |ab|²,
    /// clamped to [0,1] so the result stays on the segment. For a=(0,0), b=(10,0), point (3,4)
    /// gives t=0.3 and returns (3,0), while (-2,1) gives t=-0.2, which is clamped to 0 and returns
    /// (0,0). A segment with squared length of 1e-6 or less (length about 0.001) returns a.
    /// </summary>
    private static Point GetClosestPointOnSegment(Point point, Point a, Point b)
    {
        var ab = b - a;
        var lenSq = ab.X * ab.X + ab.Y * ab.Y;
        if (lenSq <= 0.000001)
        {
            return a;
        }

        var t = ((point - a).X * ab.X + (point - a).Y * ab.Y) / lenSq;
        t = Math.Clamp(t, 0, 1);
        return new Point(a.X + ab.X * t, a.Y + ab.Y * t);
    }

    /// <summary>
    /// Intersects the infinite lines through both segments with the determinant formula, then keeps
    /// the point only if it lies on both segments. For (0,0)-(4,4) and (0,4)-(4,0), den=-32 and
    /// px=py=64/32=2, giving (2,2). Parallel or collinear pairs, where |den| ≤ 1e-6, return false
    /// even when the segments overlap.
    /// </summary>
    private static bool TryGetCadSnapSegmentIntersection(Point a1, Point a2, Point b1, Point b2, out Point intersection)
    {
        intersection = default;

        var x1 = a1.X;
        var y1 = a1.Y;
        var x2 = a2.X;
        var y2 = a2.Y;
        var x3 = b1.X;
        var y3 = b1.Y;
        var x4 = b2.X;
        var y4 = b2.Y;

        var den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(den) <= 0.000001)
        {
            return false;
        }

        var px = ((x1 * y2 - y1 * x2) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / den;
        var py = ((x1 * y2 - y1 * x2) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / den;
        const double epsilon = 0.001;

        // The computed point already lies on both lines, so lying inside both bounding boxes means
        // it lies on both segments; the 0.001 slack keeps touching endpoints from failing through
        // rounding.
        if (px < Math.Min(x1, x2) - epsilon || px > Math.Max(x1, x2) + epsilon ||
            px < Math.Min(x3, x4) - epsilon || px > Math.Max(x3, x4) + epsilon ||
            py < Math.Min(y1, y2) - epsilon || py > Math.Max(y1, y2) + epsilon ||
            py < Math.Min(y3, y4) - epsilon || py > Math.Max(y3, y4) + epsilon)
        {
            return false;
        }

        intersection = new Point(px, py);
        return true;
    }

    /// <summary>
    /// Ctrl inverts the stored preference, so the preference on with Ctrl held means off, and off
    /// with Ctrl held means on. Every per-kind check below goes through this method, so Ctrl
    /// toggles all kinds at once, and it reads the live keyboard state on each call.
    /// </summary>
    private bool IsCadSnapInteractionEnabled()
    {
        var enabled = _uiPreferences.SnapCadEnabled;
        return Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? !enabled : enabled;
    }

    /// <summary>
    /// Alt widens the tolerance 2.5x in FindCadSnap and in the drag anchor search, and it is
    /// required for the alignment correction.
    /// </summary>
    private bool IsStickyObjectSnapActive() => Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

    private bool IsInteractionSnapToGridEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToGridByDefault;
    private bool IsInteractionSnapToNodesEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToNodes;
    private bool IsInteractionSnapToEndpointsEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToEndpoints;
    private bool IsInteractionSnapToCentersEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToCenters;
    private bool IsInteractionSnapCenterAnchorEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapCenterAnchor;
    private bool IsInteractionSnapToMidpointsEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToMidpoints;
    private bool IsInteractionSnapToEdgesEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToEdges;
    private bool IsInteractionSnapToIntersectionsEnabled() => IsCadSnapInteractionEnabled() && _uiPreferences.SnapToIntersections;

    /// <summary>
    /// This is a cheap rejection test against the segment's bounding box grown by tolerance on
    /// every side. A point outside the grown box cannot be within tolerance of the segment. A point
    /// inside it may still be too far, for example near a box corner beside a diagonal, so callers
    /// still measure the exact distance.
    /// </summary>
    private static bool SnapSegmentCouldAffectPoint(Point a, Point b, Point point, double tolerance)
    {
        var minX = Math.Min(a.X, b.X) - tolerance;
        var maxX = Math.Max(a.X, b.X) + tolerance;
        if (point.X < minX || point.X > maxX)
        {
            return false;
        }

        var minY = Math.Min(a.Y, b.Y) - tolerance;
        var maxY = Math.Max(a.Y, b.Y) + tolerance;
        return point.Y >= minY && point.Y <= maxY;
    }

    /// <summary>
    /// Returns the best candidate within the snap distance, with its distance from canvasPoint. Per
    /// item the candidates come from construction points or from endpoints, nodes, centers,
    /// anchors, midpoints and edges, each gated by its preference. Intersections between segments
    /// of different items come next, and grid rounding applies only if nothing was found.
    /// </summary>
    private CadSnapResult FindCadSnap(
        Point canvasPoint,
        IReadOnlyCollection<WorkspaceItem>? ignoredItems = null,
        double? maxDistance = null,
        bool includeGridFallback = true)
    {
        if (!IsCadSnapInteractionEnabled())
        {
            return new CadSnapResult(canvasPoint, CadSnapKind.None, 0);
        }

        // An explicit maxDistance replaces the default tolerance, and the Alt factor still
        // multiplies it; a tolerance of 2 becomes 5.
        var snapDistance = maxDistance ?? GetSnapToleranceMm();
        if (IsStickyObjectSnapActive())
        {
            snapDistance *= 2.5;
        }

        var bestPoint = canvasPoint;
        var bestKind = CadSnapKind.None;
        // Starting at snapDistance with bestKind None lets the first candidate within tolerance
        // win through the None branch, even one exactly at the limit.
        var bestDistance = snapDistance;

        // A HashSet is reused as is, any other non-empty collection is copied into a set, and null
        // or empty means nothing is ignored.
        var ignoredSet = ignoredItems switch
        {
            HashSet<WorkspaceItem> set => set,
            _ when ignoredItems is not null && ignoredItems.Count > 0 => ignoredItems.ToHashSet(),
            _ => null
        };
        // A candidate replaces the best when it is closer by more than 1e-6, when it is within
        // 1e-6 of the best distance and has a higher GetCadSnapKindPriority, or when nothing has
        // been chosen yet. An equal distance with equal or lower priority keeps the earlier
        // candidate, so for those ties the order of the checks below decides the winner.
        void Consider(Point candidate, CadSnapKind kind)
        {
            var distance = (candidate - canvasPoint).Length;
            if (distance > snapDistance + 0.000001)
            {
                return;
            }

            var isCloser = distance < bestDistance - 0.000001;
            var wins = Math.Abs(distance - bestDistance) <= 0.000001 &&
                GetCadSnapKindPriority(kind) > GetCadSnapKindPriority(bestKind);
            if (!isCloser && !wins && bestKind != CadSnapKind.None)
            {
                return;
            }

            bestDistance = distance;
            bestPoint = candidate;
            bestKind = kind;
        }

        bool IsIgnored(WorkspaceItem item) => ignoredSet?.Contains(item) == true;

        foreach (var item in _workspaceItems)
        {
            if (IsIgnored(item) || !IsConstructionGeometrySnapEligible(item))
            {
                continue;
            }

            // A construction point offers only its own position and skips every other candidate
            // kind.
            if (IsConstructionPoint(item))
            {
                Consider(GetConstructionPointPosition(item), CadSnapKind.Point);
                continue;
            }

            if (IsInteractionSnapToEndpointsEnabled())
            {
                foreach (var node in GetItemEndpointPoints(item))
                {
                    Consider(node, CadSnapKind.Endpoint);
                }
            }

            if (IsInteractionSnapToNodesEnabled())
            {
                foreach (var node in GetItemNodePoints(item))
                {
                    Consider(node, CadSnapKind.Node);
                }
            }

            if (IsInteractionSnapToCentersEnabled())
            {
                foreach (var center in GetItemCenterPoints(item))
                {
                    Consider(center, CadSnapKind.Center);
                }
            }

            if (IsInteractionSnapCenterAnchorEnabled())
            {
                foreach (var anchor in GetItemAnchorPoints(item))
                {
                    Consider(anchor, CadSnapKind.Anchor);
                }
            }

            if (IsInteractionSnapToMidpointsEnabled())
            {
                foreach (var midpoint in GetItemMidpointPoints(item))
                {
                    Consider(midpoint, CadSnapKind.Midpoint);
                }
            }

            if (!IsInteractionSnapToEdgesEnabled())
            {
                continue;
            }

            // Edge snapping offers the closest point on each segment that survives the
            // bounding-box test.
            foreach (var segment in GetItemSnapSegments(item))
            {
                if (!SnapSegmentCouldAffectPoint(segment.Start, segment.End, canvasPoint, snapDistance))
                {
                    continue;
                }

                var closest = GetClosestPointOnSegment(canvasPoint, segment.Start, segment.End);
                Consider(closest, CadSnapKind.Edge);
            }
        }

        // During a resize, intersections are skipped when 10 or more items are ignored, counting
        // the active resize ignore set if present or else the passed set, or while a complex group
        // resize preview is active. The pair test below grows quadratically with the number of
        // segments.
        var disableResizeIntersections =
            _interactionMode == WorkspaceInteractionMode.Resize &&
            ((_activeResizeSnapIgnoredItems?.Count ?? ignoredSet?.Count ?? 0) >= 10 ||
            _complexGroupResizePreviewActive);

        if (IsInteractionSnapToIntersectionsEnabled() && !disableResizeIntersections)
        {
            // The segments are enumerated again, pruned by the same bounding-box test, and tagged
            // with their owning item.
            var segments = new List<(WorkspaceItem Item, Point Start, Point End)>();
            foreach (var item in _workspaceItems)
            {
                if (IsIgnored(item) || !IsConstructionGeometrySnapEligible(item))
                {
                    continue;
                }

                foreach (var segment in GetItemSnapSegments(item))
                {
                    if (!SnapSegmentCouldAffectPoint(segment.Start, segment.End, canvasPoint, snapDistance))
                    {
                        continue;
                    }

                    segments.Add((item, segment.Start, segment.End));
                }
            }

            // Each unordered pair is visited once, and pairs from the same item are skipped. Every
            // intersection found still has to pass the distance rules in Consider.
            for (var primary = 0; primary < segments.Count; primary++)
            {
                for (var secondary = primary + 1; secondary < segments.Count; secondary++)
                {
                    if (!ReferenceEquals(segments[primary].Item, segments[secondary].Item) &&
                        TryGetCadSnapSegmentIntersection(
                            segments[primary].Start,
                            segments[primary].End,
                            segments[secondary].Start,
                            segments[secondary].End,
                            out var intersection))
                    {
                        Consider(intersection, CadSnapKind.Intersection);
                    }
                }
            }
        }

        if (bestKind != CadSnapKind.None)
        {
            return new CadSnapResult(bestPoint, bestKind, bestDistance);
        }

        // Each coordinate is rounded to the nearest grid multiple, and the result is not limited
        // by snapDistance. With step 5, (12.4, 7.6) becomes (10, 10) at distance about 3.39.
        // Math.Round rounds halves to even by default, so 12.5 becomes 10.
        if (includeGridFallback && IsInteractionSnapToGridEnabled())
        {
            var step = GetGridSnapStep();
            var gridPoint = new Point(
                Math.Round(canvasPoint.X / step) * step,
                Math.Round(canvasPoint.Y / step) * step);
            return new CadSnapResult(gridPoint, CadSnapKind.Grid, (gridPoint - canvasPoint).Length);
        }

        return new CadSnapResult(canvasPoint, CadSnapKind.None, 0);
    }

    /// <summary>
    /// The single ignored item is wrapped in an array, which FindCadSnap copies into a set. The
    /// default tolerance is passed explicitly, and the candidate indicator is updated even when
    /// nothing snapped.
    /// </summary>
    private Point SnapToCadPoint(
        Point canvasPoint,
        WorkspaceItem? ignoreItem = null,
        bool includeGridFallback = true)
    {
        IReadOnlyCollection<WorkspaceItem>? ignoredItems = ignoreItem is null
            ? null
            : new[] { ignoreItem };

        var result = FindCadSnap(
            canvasPoint,
            ignoredItems,
            GetSnapToleranceMm(),
            includeGridFallback);
        UpdateConstructionSnapCandidateIndicator(result);
        return result.Point;
    }

    /// <summary>
    /// Searches the selected items' own snap points near _dragStartCanvasPoint, expressed in
    /// drag-start coordinates. Each item's translation since the drag began is subtracted from its
    /// current points before comparison. Returns false with anchorStart left at the drag start when
    /// snapping is off, the selection is empty, or nothing is within tolerance.
    /// </summary>
    private bool TryGetDraggedSelectionSnapAnchorStart(
        IReadOnlyList<WorkspaceItem> selectedItems,
        out Point anchorStart)
    {
        anchorStart = _dragStartCanvasPoint;
        if (!IsCadSnapInteractionEnabled() || selectedItems.Count == 0)
        {
            return false;
        }

        var tolerance = GetSnapToleranceMm() * (IsStickyObjectSnapActive() ? 2.5 : 1.0);
        var bestDistance = tolerance;
        var bestKind = CadSnapKind.None;
        var bestAnchor = _dragStartCanvasPoint;

        void Consider(Point candidate, CadSnapKind kind)
        {
            var distance = (candidate - _dragStartCanvasPoint).Length;
            if (distance > tolerance + 0.000001)
            {
                return;
            }

            var isCloser = distance < bestDistance - 0.000001;
            var wins = Math.Abs(distance - bestDistance) <= 0.000001 &&
                GetCadSnapKindPriority(kind) > GetCadSnapKindPriority(bestKind);
            if (!isCloser && !wins && bestKind != CadSnapKind.None)
            {
                return;
            }

            bestDistance = distance;
            bestKind = kind;
            bestAnchor = candidate;
        }

        foreach (var item in selectedItems)
        {
            // Items with no recorded start point use their current position, which gives a zero
            // translation.
            var startX = _dragSelectionStartPoints.TryGetValue(item, out var startPoint)
                ? startPoint
                : new Point(item.X, item.Y);
            // For an item that started at (10,10) and is now at (13,14), the translation is (3,4),
            // and a current endpoint at (20,20) maps back to (17,16).
            var currentTranslation = new Vector(item.X - startX.X, item.Y - startX.Y);

            Point AtDragStart(Point current) => current - currentTranslation;

            if (IsInteractionSnapToEndpointsEnabled())
            {
                foreach (var node in GetItemEndpointPoints(item))
                {
                    Consider(AtDragStart(node), CadSnapKind.Endpoint);
                }
            }

            if (IsInteractionSnapToNodesEnabled())
            {
                foreach (var node in GetItemNodePoints(item))
                {
                    Consider(AtDragStart(node), CadSnapKind.Node);
                }
            }

            if (IsInteractionSnapToCentersEnabled())
            {
                foreach (var center in GetItemCenterPoints(item))
                {
                    Consider(AtDragStart(center), CadSnapKind.Center);
                }
            }

            if (IsInteractionSnapCenterAnchorEnabled())
            {
                foreach (var anchor in GetItemAnchorPoints(item))
                {
                    Consider(AtDragStart(anchor), CadSnapKind.Anchor);
                }
            }

            if (IsInteractionSnapToMidpointsEnabled())
            {
                foreach (var midpoint in GetItemMidpointPoints(item))
                {
                    Consider(AtDragStart(midpoint), CadSnapKind.Midpoint);
                }
            }

            if (!IsInteractionSnapToEdgesEnabled())
            {
                continue;
            }

            // Segments are in current coordinates, so the pointer is moved forward by the
            // translation, and the closest point is moved back afterward. A pure translation
            // leaves the distance unchanged.
            var currentAnchor = _dragStartCanvasPoint + currentTranslation;
            foreach (var segment in GetItemSnapSegments(item))
            {
                if (!SnapSegmentCouldAffectPoint(segment.Start, segment.End, currentAnchor, tolerance))
                {
                    continue;
                }

                var closest = GetClosestPointOnSegment(currentAnchor, segment.Start, segment.End);
                Consider(AtDragStart(closest), CadSnapKind.Edge);
            }
        }

        anchorStart = bestAnchor;
        return bestKind != CadSnapKind.None;
    }

    /// <summary>
    /// While Alt is held, aligns the moved bounds with other items' bounds. The moved left, center
    /// and right x values are compared with each item's left, center and right, and the y values
    /// likewise. Each axis independently keeps its smallest offset within 2.5x tolerance. For
    /// Left=98 against another Left=100 with a tolerance of 2 (5 with the factor), the result is
    /// correction.X=2 and guideX=100.
    /// </summary>
    private bool TryGetSelectionAlignmentCorrection(
        Rect movedBounds,
        IReadOnlyCollection<WorkspaceItem> ignoredItems,
        out Vector correction,
        out double? guideX,
        out double? guideY)
    {
        correction = default;
        guideX = null;
        guideY = null;

        if (!IsStickyObjectSnapActive() || !IsCadSnapInteractionEnabled())
        {
            return false;
        }

        var tolerance = GetSnapToleranceMm() * 2.5;
        var movedX = new[] { movedBounds.Left, movedBounds.Left + movedBounds.Width * 0.5, movedBounds.Right };
        var movedY = new[] { movedBounds.Top, movedBounds.Top + movedBounds.Height * 0.5, movedBounds.Bottom };

        // Starting just above tolerance accepts the first offset within tolerance, and the strict
        // comparison below keeps the first one found on a tie.
        var bestXDistance = tolerance + 0.000001;
        var bestYDistance = tolerance + 0.000001;
        var bestDx = 0.0;
        var bestDy = 0.0;

        // Unlike FindCadSnap, ignoredItems must be non-null here, and a non-HashSet collection is
        // copied into a new set on every call.
        var ignoredSet = ignoredItems as HashSet<WorkspaceItem> ??
            ignoredItems.ToHashSet();
        foreach (var item in _workspaceItems)
        {
            if (ignoredSet.Contains(item) || !IsConstructionGeometrySnapEligible(item))
            {
                continue;
            }

            // Item bounds are used here rather than raw bounds, and items with empty bounds offer
            // no alignment.
            var bounds = GetItemBounds(item);
            if (bounds.IsEmpty)
            {
                continue;
            }

            var candidateX = new[] { bounds.Left, bounds.Left + bounds.Width * 0.5, bounds.Right };
            var candidateY = new[] { bounds.Top, bounds.Top + bounds.Height * 0.5, bounds.Bottom };

            foreach (var moved in movedX)
            {
                foreach (var candidate in candidateX)
                {
                    var dx = candidate - moved;
                    var distance = Math.Abs(dx);
                    if (distance > tolerance || distance >= bestXDistance)
                    {
                        continue;
                    }

                    bestXDistance = distance;
                    bestDx = dx;
                    guideX = candidate;
                }
            }

            foreach (var moved in movedY)
            {
                foreach (var candidate in candidateY)
                {
                    var dy = candidate - moved;
                    var distance = Math.Abs(dy);
                    if (distance > tolerance || distance >= bestYDistance)
                    {
                        continue;
                    }

                    bestYDistance = distance;
                    bestDy = dy;
                    guideY = candidate;
                }
            }
        }

        // Only an axis that matched gets a non-zero component; the other component stays 0 and its
        // guide stays null.
        var hasX = guideX.HasValue;
        var hasY = guideY.HasValue;
        if (!hasX && !hasY)
        {
            return false;
        }

        correction = new Vector(hasX ? bestDx : 0, hasY ? bestDy : 0);
        return true;
    }
}
