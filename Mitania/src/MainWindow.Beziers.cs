/*
 * Supports node-and-curve editing of polyline workspace items: hit-testing nodes, straight
 * segments, Bézier segments and Bézier control handles on the canvas, tracking which nodes or
 * segment are selected, dragging control handles under per-node smoothness rules, and inserting
 * nodes. Bézier segments are stored relative to the item's X/Y. Most edits convert them to
 * absolute canvas coordinates with GetAbsoluteBezierSegments, change that copy, and write it back
 * through ApplyBezierSegmentsToPolylineItem. A Bézier path's nodes are derived from its segments:
 * a closed path has one node per segment, an open path has one more. A handle drag starts with
 * BeginBezierHandleDrag, which records the segment, the handle and the interaction mode in shared
 * fields; MoveActiveBezierHandleToPoint then reads those fields on each move, and
 * ClearNodeSelection resets them together with the node and segment selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SkiaSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Bakes rotation and mirroring into a polyline's stored coordinates so that node editing can
    /// work on plain canvas points. Non-polylines and untransformed polylines come back unchanged.
    /// Otherwise the same instance is updated in place and returned. Bézier items keep their curve
    /// shape because all four points of each segment are transformed; items without Bézier data
    /// have their vertex list transformed instead.
    /// </summary>
    private MainWindow.WorkspaceItem EnsureEditablePolylineTransformBaked(MainWindow.WorkspaceItem item)
    {
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
        {
            return item;
        }

        // Rotations within 0.0001 degrees of zero count as no rotation, so float noise alone does
        // not trigger a rebake.
        var hasTransform = Math.Abs(item.RotationDegrees) > 0.0001 || item.IsMirroredHorizontal || item.IsMirroredVertical;
        if (!hasTransform)
        {
            return item;
        }

        if (item.BezierSegments.Count > 0)
        {
            // Transforms every point of every absolute segment, control points included, so the
            // rebuilt curve matches what was drawn before baking.
            var transformedSegments = GetAbsoluteBezierSegments(item)
                .Select(segment => new MainWindow.BezierPathSegment
                {
                    Start = ApplyNodeEditItemTransformToCanvasPoint(item, segment.Start),
                    Control1 = ApplyNodeEditItemTransformToCanvasPoint(item, segment.Control1),
                    Control2 = ApplyNodeEditItemTransformToCanvasPoint(item, segment.Control2),
                    End = ApplyNodeEditItemTransformToCanvasPoint(item, segment.End)
                })
                .ToList();

            // The transform flags are cleared before the geometry is rewritten, so afterwards the
            // transform exists only in the stored coordinates.
            item.RotationDegrees = 0.0;
            item.IsMirroredHorizontal = false;
            item.IsMirroredVertical = false;
            ApplyBezierSegmentsToPolylineItem(item, transformedSegments, item.IsClosedPolyline, 16);
            ApplyItemToVisual(item);
            return item;
        }

        // Path for polylines without Bézier segments: each absolute vertex is transformed, and the
        // list is normalized before it is stored back.
        var transformedPoints = GetAbsolutePolylinePoints(item)
            .Select(point => ApplyNodeEditItemTransformToCanvasPoint(item, point))
            .ToList();

        item.RotationDegrees = 0.0;
        item.IsMirroredHorizontal = false;
        item.IsMirroredVertical = false;
        item.FourWaySymmetryEnabled = false;
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(transformedPoints, item.IsClosedPolyline), item.IsClosedPolyline);
        ApplyItemToVisual(item);
        return item;
    }

    /// <summary>
    /// Maps a point through the item's visual transform: horizontal mirror, then vertical mirror,
    /// then rotation, all about the item's rotation center. Example: with center (10, 0), a
    /// horizontal mirror sends (12, 5) to (8, 5) before any rotation is applied.
    /// </summary>
    private Point ApplyNodeEditItemTransformToCanvasPoint(MainWindow.WorkspaceItem item, Point absolutePoint)
    {
        var center = GetItemRotationCenter(item);
        var transformed = absolutePoint;

        if (item.IsMirroredHorizontal)
        {
            transformed = new Point(center.X * 2.0 - transformed.X, transformed.Y);
        }

        if (item.IsMirroredVertical)
        {
            transformed = new Point(transformed.X, center.Y * 2.0 - transformed.Y);
        }

        if (Math.Abs(item.RotationDegrees) > 0.0001)
        {
            transformed = RotatePoint(transformed, center, item.RotationDegrees);
        }

        return transformed;
    }

    /// <summary>
    /// Samples an ellipse inscribed in the item's bounds at evenly spaced angles, without repeating
    /// the first point at the end. Example: X=0, Y=0, width 20, height 10 and 4 segments give
    /// (20,5), (10,10), (0,5), (10,0). Each radius is at least 0.5, so a zero-size item still
    /// yields distinct points; a segments value of zero or less yields an empty list.
    /// </summary>
    private static List<Point> BuildEllipsePolylinePoints(MainWindow.WorkspaceItem item, int segments)
    {
        var points = new List<Point>();
        var cx = item.X + item.Width * 0.5;
        var cy = item.Y + item.Height * 0.5;
        var rx = Math.Max(0.5, item.Width * 0.5);
        var ry = Math.Max(0.5, item.Height * 0.5);

        for (var i = 0; i < segments; i++)
        {
            var angle = Math.PI * 2.0 * i / segments;
            points.Add(new Point(cx + Math.Cos(angle) * rx, cy + Math.Sin(angle) * ry));
        }

        return points;
    }

    /// <summary>
    /// Finds the vertex nearest to canvasPoint within maxDistance. Because the comparison uses
    /// &lt;=, the later index wins a tie. Returns false with nodeIndex -1 when nothing is in range
    /// or the item is not a polyline.
    /// </summary>
    private bool TryFindExistingNodeIndex(MainWindow.WorkspaceItem item, Point canvasPoint, double maxDistance, out int nodeIndex)
    {
        nodeIndex = -1;
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
        {
            return false;
        }

        var points = GetAbsolutePolylinePoints(item);
        var best = maxDistance;
        for (var i = 0; i < points.Count; i++)
        {
            var d = (points[i] - canvasPoint).Length;
            if (d <= best)
            {
                best = d;
                nodeIndex = i;
            }
        }

        return nodeIndex >= 0;
    }

    /// <summary>
    /// Resets every kind of node-edit selection (node set, drag start points, active node, selected
    /// segment and handle drag), so no stale index can point into a path that has since changed.
    /// </summary>
    private void ClearNodeSelection()
    {
        this._selectedNodeIndices.Clear();
        this._nodeDragStartPoints.Clear();
        this._activeNodeIndex = -1;
        ClearSelectedBezierSegment();
        ClearBezierHandleDragState();
    }

    private void ClearBezierHandleDragState()
    {
        this._activeBezierSegmentIndex = -1;
        this._activeBezierHandleKind = BezierHandleKind.None;
        this._bezierHandleDragMovementStarted = false;
        this._bezierHandleDragUndoCaptured = false;
    }

    /// <summary>
    /// A T of 0.5 is the neutral midpoint that is used while no segment is selected.
    /// </summary>
    private void ClearSelectedBezierSegment()
    {
        this._selectedBezierSegmentIndex = -1;
        this._selectedBezierSegmentT = 0.5;
    }

    /// <summary>
    /// Segment selection and node selection exclude each other: selecting a segment empties the
    /// node set and the active node. t is clamped to 0..1 and the visuals are refreshed at once.
    /// </summary>
    private void SelectBezierSegment(int segmentIndex, double t)
    {
        this._selectedBezierSegmentIndex = segmentIndex;
        this._selectedBezierSegmentT = Math.Clamp(t, 0.0, 1.0);
        this._selectedNodeIndices.Clear();
        this._activeNodeIndex = -1;
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Hit-tests Bézier curves by splitting each segment into 28 straight chords and keeping the
    /// chord nearest to the point within maxDistance. The chord's projection factor is turned into
    /// a curve parameter by interpolating between the chord's two sample parameters. Example: chord
    /// 14 runs from t=13/28≈0.464 to t=0.5; a projection factor of 0.5 gives t≈0.482.
    /// </summary>
    private bool TryFindBezierSegmentAtPoint(
        MainWindow.WorkspaceItem item,
        Point canvasPoint,
        double maxDistance,
        out int segmentIndex,
        out double segmentT)
    {
        segmentIndex = -1;
        segmentT = 0.5;

        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline || item.BezierSegments.Count == 0)
        {
            return false;
        }

        var segments = GetAbsoluteBezierSegments(item);
        var best = maxDistance;
        var bestT = 0.5;
        var bestIndex = -1;
        const int sampleCount = 28;

        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var previous = segment.Start;
            var previousT = 0.0;

            for (var sampleIndex = 1; sampleIndex <= sampleCount; sampleIndex++)
            {
                var currentT = sampleIndex / (double)sampleCount;
                var current = EvaluateCubicBezier(segment.Start, segment.Control1, segment.Control2, segment.End, currentT);
                var d = DistanceFromPointToSegment(canvasPoint, previous, current);
                // The <= comparison lets a later chord or segment win a tie, matching the other
                // hit tests.
                if (d <= best)
                {
                    var localFactor = GetSegmentProjectionFactor(canvasPoint, previous, current);
                    best = d;
                    bestIndex = i;
                    bestT = previousT + (currentT - previousT) * localFactor;
                }

                previous = current;
                previousT = currentT;
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        segmentIndex = bestIndex;
        // The parameter is kept away from 0 and 1, so a split or inserted node never falls exactly
        // on an existing endpoint.
        segmentT = Math.Clamp(bestT, 0.02, 0.98);
        return true;
    }

    /// <summary>
    /// The parameter order is t before segmentIndex. The item is selected first because
    /// SelectBezierSegment then clears the node selection made for it.
    /// </summary>
    private void SelectBezierSegmentAtPoint(MainWindow.WorkspaceItem item, Point canvasPoint, double t, int segmentIndex)
    {
        SelectItem(item);
        SelectBezierSegment(segmentIndex, t);
        UpdateStatus(Loc.F("Status.111", $"Nodi e curve: segmento {segmentIndex + 1} selezionato. Usa il menu Nodi e curve per convertirlo, inserire un nodo o modificarlo."));
    }

    /// <summary>
    /// Hit-tests only the control handles, not the nodes, using absolute positions computed inline
    /// from the item offset. The tolerance is 65% of the on-screen node handle diameter converted
    /// to canvas units, but never less than 3. On equal distance Control2 beats Control1 of the
    /// same segment, and later segments beat earlier ones.
    /// </summary>
    private bool TryFindBezierHandleAtPoint(
        MainWindow.WorkspaceItem item,
        Point canvasPoint,
        out int segmentIndex,
        out MainWindow.BezierHandleKind handleKind)
    {
        segmentIndex = -1;
        handleKind = MainWindow.BezierHandleKind.None;

        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline || item.BezierSegments.Count == 0)
        {
            return false;
        }

        var hitTolerance = Math.Max(3.0, GetNodeHandleCanvasDiameter() * 0.65);
        var best = hitTolerance;

        for (var i = 0; i < item.BezierSegments.Count; i++)
        {
            var segment = item.BezierSegments[i];
            var control1 = new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y);
            var control2 = new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y);

            var d1 = (control1 - canvasPoint).Length;
            if (d1 <= best)
            {
                best = d1;
                segmentIndex = i;
                handleKind = MainWindow.BezierHandleKind.Control1;
            }

            var d2 = (control2 - canvasPoint).Length;
            if (d2 <= best)
            {
                best = d2;
                segmentIndex = i;
                handleKind = MainWindow.BezierHandleKind.Control2;
            }
        }

        return segmentIndex >= 0 && handleKind != MainWindow.BezierHandleKind.None;
    }

    /// <summary>
    /// Starts a handle drag on the selected Bézier polyline. The viewport start point and the two
    /// reset flags let later handling decide when real movement begins and when undo state is
    /// captured. The mouse is captured so that moves outside the canvas still reach the drag.
    /// </summary>
    private void BeginBezierHandleDrag(Point canvasPoint, int segmentIndex, MainWindow.BezierHandleKind handleKind)
    {
        if (_selectedItem == null || _selectedItem.Kind != MainWindow.WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
        {
            return;
        }

        this._activeBezierSegmentIndex = segmentIndex;
        this._activeBezierHandleKind = handleKind;
        this._bezierHandleDragStartViewportPoint = CanvasToScreen(canvasPoint);
        this._bezierHandleDragMovementStarted = false;
        this._bezierHandleDragUndoCaptured = false;
        this._interactionMode = MainWindow.WorkspaceInteractionMode.BezierHandleDrag;

        WorkspaceCanvas.CaptureMouse();
        Mouse.OverrideCursor = Cursors.SizeAll;
        UpdateStatus(handleKind == MainWindow.BezierHandleKind.Control1
            ? Loc.F("FinalDynamic.048", $"Nodi e curve: trascina la maniglia entrante del segmento {segmentIndex + 1}.")
            : $"Nodi e curve: trascina la maniglia uscente del segmento {segmentIndex + 1}.");
    }

    /// <summary>
    /// Applies one drag step. When four-way symmetry takes over the move it returns early.
    /// Otherwise the moved handle is set on an absolute copy of the segments, the opposite handle
    /// at the same node is adjusted for that node's mode, and the whole list is written back and
    /// redrawn.
    /// </summary>
    private void MoveActiveBezierHandleToPoint(Point canvasPoint)
    {
        if (_selectedItem == null || _selectedItem.Kind != MainWindow.WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
        {
            return;
        }

        // Guards against a segment index that no longer fits the item, for example after the path
        // was edited during the drag.
        if (_activeBezierSegmentIndex < 0 ||
            _activeBezierSegmentIndex >= _selectedItem.BezierSegments.Count ||
            _activeBezierHandleKind == MainWindow.BezierHandleKind.None)
        {
            return;
        }

        if (TryMoveFourWaySymmetryBezierHandle(_selectedItem, canvasPoint, _activeBezierSegmentIndex, _activeBezierHandleKind))
        {
            return;
        }

        var absoluteSegments = GetAbsoluteBezierSegments(_selectedItem);
        var segment = absoluteSegments[_activeBezierSegmentIndex];

        if (_activeBezierHandleKind == MainWindow.BezierHandleKind.Control1)
        {
            segment.Control1 = canvasPoint;
        }
        else if (_activeBezierHandleKind == MainWindow.BezierHandleKind.Control2)
        {
            segment.Control2 = canvasPoint;
        }

        ApplyBezierNodeModeConstraint(
            _selectedItem,
            absoluteSegments,
            _activeBezierSegmentIndex,
            _activeBezierHandleKind,
            canvasPoint);

        ApplyBezierSegmentsToPolylineItem(_selectedItem, absoluteSegments, _selectedItem.IsClosedPolyline, 16);
        ApplyItemToVisual(_selectedItem);
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateInspector();
    }

    /// <summary>
    /// Returns new segment objects translated by the item's X/Y, so changing the result does not
    /// alter item.BezierSegments until it is applied back.
    /// </summary>
    private static List<MainWindow.BezierPathSegment> GetAbsoluteBezierSegments(MainWindow.WorkspaceItem item)
    {
        return item.BezierSegments.Select(segment => new MainWindow.BezierPathSegment
        {
            Start = new Point(item.X + segment.Start.X, item.Y + segment.Start.Y),
            Control1 = new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y),
            Control2 = new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y),
            End = new Point(item.X + segment.End.X, item.Y + segment.End.Y)
        }).ToList();
    }

    /// <summary>
    /// Example: 3 segments give 4 nodes when open and 3 when closed, because the closing segment
    /// ends on node 0.
    /// </summary>
    private static int GetBezierNodeCount(IList<MainWindow.BezierPathSegment> segments, bool isClosed)
    {
        if (segments.Count == 0)
        {
            return 0;
        }

        return isClosed ? segments.Count : segments.Count + 1;
    }

    /// <summary>
    /// Makes the node-mode list match the node count. Existing modes keep their index, missing ones
    /// are filled with defaultMode, and extra ones are trimmed. A path without segments ends up
    /// with an empty list.
    /// </summary>
    private static void EnsureBezierNodeModesForBezierItem(MainWindow.WorkspaceItem item, MainWindow.BezierNodeMode defaultMode)
    {
        var expectedCount = GetBezierNodeCount(item.BezierSegments, item.IsClosedPolyline);
        if (expectedCount <= 0)
        {
            item.BezierNodeModes.Clear();
            return;
        }

        while (item.BezierNodeModes.Count < expectedCount)
        {
            item.BezierNodeModes.Add(defaultMode);
        }

        if (item.BezierNodeModes.Count > expectedCount)
        {
            item.BezierNodeModes.RemoveRange(expectedCount, item.BezierNodeModes.Count - expectedCount);
        }
    }

    /// <summary>
    /// Control1 of segment i belongs to node i, that segment's start; Control2 belongs to node i+1,
    /// its end. On a closed path that index wraps, so with 4 segments, Control2 of segment 3 maps
    /// to node 0.
    /// </summary>
    private static int GetBezierNodeIndexForHandle(IList<MainWindow.BezierPathSegment> segments, bool isClosed, int segmentIndex, MainWindow.BezierHandleKind handleKind)
    {
        if (segments.Count == 0 || segmentIndex < 0 || segmentIndex >= segments.Count)
        {
            return -1;
        }

        if (handleKind == MainWindow.BezierHandleKind.Control1)
        {
            return segmentIndex;
        }

        if (handleKind == MainWindow.BezierHandleKind.Control2)
        {
            var nodeIndex = segmentIndex + 1;
            return isClosed ? nodeIndex % segments.Count : nodeIndex;
        }

        return -1;
    }

    /// <summary>
    /// On a closed path the double modulo also wraps negative indices: -1 with 4 segments gives 3.
    /// On an open path the index is clamped, and the last node is the final segment's End. With no
    /// segments the result is the default point (0,0).
    /// </summary>
    private static Point GetBezierNodePoint(IList<MainWindow.BezierPathSegment> segments, bool isClosed, int nodeIndex)
    {
        if (segments.Count == 0)
        {
            return default;
        }

        if (isClosed)
        {
            var safe = ((nodeIndex % segments.Count) + segments.Count) % segments.Count;
            return segments[safe].Start;
        }

        if (nodeIndex <= 0)
        {
            return segments[0].Start;
        }

        if (nodeIndex >= segments.Count)
        {
            return segments[segments.Count - 1].End;
        }

        return segments[nodeIndex].Start;
    }

    /// <summary>
    /// Returns the nearest node within maxDistance, or -1. On a tie the later index wins.
    /// </summary>
    private static int FindNearestBezierNodeIndex(MainWindow.WorkspaceItem item, Point canvasPoint, double maxDistance)
    {
        if (item.BezierSegments.Count == 0)
        {
            return -1;
        }

        var segments = GetAbsoluteBezierSegments(item);
        var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
        var bestIndex = -1;
        var best = maxDistance;

        for (var i = 0; i < nodeCount; i++)
        {
            var distance = (GetBezierNodePoint(segments, item.IsClosedPolyline, i) - canvasPoint).Length;
            if (distance <= best)
            {
                best = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Lists every node position in absolute canvas coordinates, in node-index order. Non-polylines
    /// and items without Bézier data give an empty list.
    /// </summary>
    private static List<Point> GetAbsoluteBezierNodePoints(MainWindow.WorkspaceItem item)
    {
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline || item.BezierSegments.Count == 0)
        {
            return new List<Point>();
        }

        var segments = GetAbsoluteBezierSegments(item);
        var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
        var result = new List<Point>(nodeCount);

        for (var i = 0; i < nodeCount; i++)
        {
            result.Add(GetBezierNodePoint(segments, item.IsClosedPolyline, i));
        }

        return result;
    }

    private static bool TryFindBezierNodeIndex(MainWindow.WorkspaceItem item, Point canvasPoint, double maxDistance, out int nodeIndex)
    {
        nodeIndex = -1;
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline || item.BezierSegments.Count == 0)
        {
            return false;
        }

        nodeIndex = FindNearestBezierNodeIndex(item, canvasPoint, maxDistance);
        return nodeIndex >= 0;
    }

    /// <summary>
    /// Keeps the two handles at a node consistent after one of them moves, working in place on
    /// absoluteSegments. Corner nodes leave the opposite handle alone. Smooth nodes turn the
    /// opposite handle to point directly away from the moved one but keep its length. Symmetric
    /// nodes also copy the moved length. Example: node (0,0) and moved handle (3,4) give the
    /// direction (-0.6,-0.8), so Symmetric gives (-3,-4) and Smooth with an opposite length of 10
    /// gives (-6,-8). Missing node modes default to Smooth.
    /// </summary>
    private static void ApplyBezierNodeModeConstraint(
        MainWindow.WorkspaceItem item,
        List<MainWindow.BezierPathSegment> absoluteSegments,
        int segmentIndex,
        MainWindow.BezierHandleKind movedHandleKind,
        Point movedHandlePoint)
    {
        EnsureBezierNodeModesForBezierItem(item, MainWindow.BezierNodeMode.Smooth);
        var nodeIndex = GetBezierNodeIndexForHandle(absoluteSegments, item.IsClosedPolyline, segmentIndex, movedHandleKind);
        if (nodeIndex < 0 || nodeIndex >= item.BezierNodeModes.Count)
        {
            return;
        }

        var mode = item.BezierNodeModes[nodeIndex];
        if (mode == MainWindow.BezierNodeMode.Corner)
        {
            return;
        }

        var nodePoint = GetBezierNodePoint(absoluteSegments, item.IsClosedPolyline, nodeIndex);
        var movedVector = movedHandlePoint - nodePoint;
        // A handle lying on its node has no direction, and normalizing a zero vector would produce
        // NaN coordinates, so no constraint is applied.
        if (movedVector.Length <= 0.001)
        {
            return;
        }

        var oppositeHandle = TryGetOppositeBezierHandle(absoluteSegments, item.IsClosedPolyline, segmentIndex, movedHandleKind);
        if (oppositeHandle == null)
        {
            return;
        }

        // The 0.001 floor gives a collapsed opposite handle a tiny length rather than zero.
        var oppositeLength = mode == MainWindow.BezierNodeMode.Symmetric
            ? movedVector.Length
            : Math.Max(0.001, (oppositeHandle.Value - nodePoint).Length);

        var direction = nodePoint - movedHandlePoint;
        direction.Normalize();
        var constrainedOppositeHandle = nodePoint + direction * oppositeLength;
        SetOppositeBezierHandle(absoluteSegments, item.IsClosedPolyline, segmentIndex, movedHandleKind, constrainedOppositeHandle);
    }

    /// <summary>
    /// The handle opposite Control1 of segment i is Control2 of segment i-1; the handle opposite
    /// Control2 is Control1 of segment i+1, since both share that node. On an open path the first
    /// and last nodes have no opposite handle and null is returned. On a closed path the lookup
    /// wraps around.
    /// </summary>
    private static Point? TryGetOppositeBezierHandle(IList<MainWindow.BezierPathSegment> segments, bool isClosed, int segmentIndex, MainWindow.BezierHandleKind movedHandleKind)
    {
        if (movedHandleKind == MainWindow.BezierHandleKind.Control1)
        {
            var previousIndex = segmentIndex - 1;
            if (previousIndex < 0)
            {
                if (!isClosed)
                {
                    return null;
                }

                previousIndex = segments.Count - 1;
            }

            return segments[previousIndex].Control2;
        }

        if (movedHandleKind == MainWindow.BezierHandleKind.Control2)
        {
            var nextIndex = segmentIndex + 1;
            if (nextIndex >= segments.Count)
            {
                if (!isClosed)
                {
                    return null;
                }

                nextIndex = 0;
            }

            return segments[nextIndex].Control1;
        }

        return null;
    }

    /// <summary>
    /// Writes to the same neighbor slot that TryGetOppositeBezierHandle reads, and does nothing
    /// where that method returns null.
    /// </summary>
    private static void SetOppositeBezierHandle(IList<MainWindow.BezierPathSegment> segments, bool isClosed, int segmentIndex, MainWindow.BezierHandleKind movedHandleKind, Point handlePoint)
    {
        if (movedHandleKind == MainWindow.BezierHandleKind.Control1)
        {
            var previousIndex = segmentIndex - 1;
            if (previousIndex < 0)
            {
                if (!isClosed)
                {
                    return;
                }

                previousIndex = segments.Count - 1;
            }

            segments[previousIndex].Control2 = handlePoint;
            return;
        }

        if (movedHandleKind == MainWindow.BezierHandleKind.Control2)
        {
            var nextIndex = segmentIndex + 1;
            if (nextIndex >= segments.Count)
            {
                if (!isClosed)
                {
                    return;
                }

                nextIndex = 0;
            }

            segments[nextIndex].Control1 = handlePoint;
        }
    }

    /// <summary>
    /// Any mode other than Corner and Symmetric gets the same label as Smooth.
    /// </summary>
    private static string GetBezierNodeModeLabel(MainWindow.BezierNodeMode mode)
    {
        return mode switch
        {
            MainWindow.BezierNodeMode.Corner => "angolo",
            MainWindow.BezierNodeMode.Symmetric => "simmetrico",
            _ => "morbido"
        };
    }

    /// <summary>
    /// Drops selected indices that fall outside the new node count. If the active node went out of
    /// range, the highest remaining selected index takes its place, or -1 when none is left. A
    /// count of zero clears all node-edit selection.
    /// </summary>
    private void NormalizeSelectedNodeIndices(int nodeCount)
    {
        if (nodeCount <= 0)
        {
            ClearNodeSelection();
            return;
        }

        _selectedNodeIndices.RemoveWhere(index => index < 0 || index >= nodeCount);
        if (_activeNodeIndex < 0 || _activeNodeIndex >= nodeCount)
        {
            _activeNodeIndex = _selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Max() : -1;
        }
    }

    /// <summary>
    /// A negative index leaves the node set empty and the active node at -1, so it also serves as a
    /// way to deselect.
    /// </summary>
    private void SelectSingleNode(int nodeIndex)
    {
        _selectedNodeIndices.Clear();
        if (nodeIndex >= 0)
        {
            _selectedNodeIndices.Add(nodeIndex);
        }

        _activeNodeIndex = nodeIndex;
        ClearSelectedBezierSegment();
    }

    /// <summary>
    /// Adds or removes one node without touching the rest of the set. Removing a node makes the
    /// highest remaining index active, and adding one makes it the active node. Either way the
    /// selected segment is cleared.
    /// </summary>
    private void ToggleNodeSelection(int nodeIndex)
    {
        if (nodeIndex < 0)
        {
            return;
        }

        ClearSelectedBezierSegment();

        if (_selectedNodeIndices.Contains(nodeIndex))
        {
            _selectedNodeIndices.Remove(nodeIndex);
            _activeNodeIndex = _selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Max() : -1;
            return;
        }

        _selectedNodeIndices.Add(nodeIndex);
        _activeNodeIndex = nodeIndex;
    }

    /// <summary>
    /// Works out which nodes a drag moves. It has a side effect: the selection is normalized, and
    /// the active node is added to it if missing. It returns a new ascending list, so callers can
    /// iterate it while the set changes.
    /// </summary>
    private List<int> GetNodeDragSelectionIndices(int nodeCount)
    {
        NormalizeSelectedNodeIndices(nodeCount);

        if (_activeNodeIndex >= 0 && !_selectedNodeIndices.Contains(_activeNodeIndex))
        {
            _selectedNodeIndices.Add(_activeNodeIndex);
        }

        if (_selectedNodeIndices.Count == 0)
        {
            return new List<int>();
        }

        return _selectedNodeIndices.OrderBy(index => index).ToList();
    }

    /// <summary>
    /// Finds the straight segment nearest to the point within maxDistance, the projection of the
    /// point onto it, and the vertex index at which to insert that projection. On a closed path the
    /// last segment runs from the last point back to the first, and its insertion index is
    /// points.Count, which appends after the last vertex. Example: an open path of 3 points hit on
    /// segment 1 (points 1 to 2) gives insertIndex 2. Ties go to the later segment.
    /// </summary>
    private bool TryFindPolylineSegmentInsertionPoint(MainWindow.WorkspaceItem item, Point canvasPoint, double maxDistance, out int insertIndex, out Point projectedPoint)
    {
        insertIndex = -1;
        projectedPoint = canvasPoint;

        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
        {
            return false;
        }

        var points = GetAbsolutePolylinePoints(item);
        if (points.Count < 2)
        {
            return false;
        }

        var best = maxDistance;
        var segmentCount = item.IsClosedPolyline ? points.Count : points.Count - 1;

        for (var i = 0; i < segmentCount; i++)
        {
            var start = points[i];
            var end = points[(i + 1) % points.Count];
            var d = DistanceFromPointToSegment(canvasPoint, start, end);
            if (d > best)
            {
                continue;
            }

            var t = GetSegmentProjectionFactor(canvasPoint, start, end);
            projectedPoint = new Point(
                start.X + (end.X - start.X) * t,
                start.Y + (end.Y - start.Y) * t);

            insertIndex = item.IsClosedPolyline && i == points.Count - 1
                ? points.Count
                : i + 1;
            best = d;
        }

        return insertIndex >= 0;
    }

    /// <summary>
    /// Inserts a vertex on the nearest segment, with no distance limit, and returns the new node's
    /// index, or -1 when no insertion is possible. Four-way symmetry insertion is tried first.
    /// </summary>
    private int InsertNodeAtPoint(MainWindow.WorkspaceItem item, Point canvasPoint)
    {
        if (item.Kind != MainWindow.WorkspaceItemKind.Polyline)
        {
            return -1;
        }

        if (TryInsertFourWaySymmetryNodeAtPoint(item, canvasPoint, out var newNodeIndex))
        {
            return newNodeIndex;
        }

        var points = GetAbsolutePolylinePoints(item);
        if (points.Count < 2)
        {
            return -1;
        }

        if (!TryFindPolylineSegmentInsertionPoint(item, canvasPoint, double.MaxValue, out var insertIndex, out var projectedPoint))
        {
            return -1;
        }

        points.Insert(insertIndex, projectedPoint);
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);

        // The index is found again by searching the stored points for one within 0.5 of the
        // projected point. When none is found, insertIndex is clamped into the list's range.
        var updatedPoints = GetAbsolutePolylinePoints(item);
        for (var i = 0; i < updatedPoints.Count; i++)
        {
            if ((updatedPoints[i] - projectedPoint).Length <= 0.5)
            {
                return i;
            }
        }

        return Math.Min(insertIndex, Math.Max(0, updatedPoints.Count - 1));
    }
}
