/*
 * Keeps the nodes of a path four-way symmetric about a center point. For a source node, each
 * transform yielded by GetUniqueEnabledFourWayPointTransforms gives a mirrored position, and that
 * position is matched to the nearest existing node not yet claimed. The match must fall within a
 * tolerance that scales with the shape's size. Each matched node then receives the same transform
 * applied to the source's new position. Bezier handles are reached through the segment list: a
 * node's incoming handle is Control2 of the segment before it, and its outgoing handle is Control1
 * of the segment it starts, wrapping on closed paths. The drag helpers keep start positions in
 * _nodeDragStartPoints so that matching uses positions from before the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SkiaSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Copies the source node's position, mode and handles onto its mirrored counterparts. It needs
    /// at least four nodes. Matching runs against originalPoints, captured before any node moves,
    /// so earlier moves in the second loop cannot change which node a later transform claims.
    /// </summary>
    private void MirrorBezierNodeGeometryFromSource(WorkspaceItem item, List<BezierPathSegment> segments, int sourceNodeIndex, Point center)
    {
        var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
        if (nodeCount < 4 || sourceNodeIndex < 0 || sourceNodeIndex >= nodeCount)
        {
            return;
        }

        var originalPoints = GetBezierNodePointsFromSegments(segments, item.IsClosedPolyline);
        var sourcePoint = GetBezierNodePoint(segments, item.IsClosedPolyline, sourceNodeIndex);
        var hasIncoming = TryGetBezierIncomingHandle(segments, item.IsClosedPolyline, sourceNodeIndex, out var incoming);
        var hasOutgoing = TryGetBezierOutgoingHandle(segments, item.IsClosedPolyline, sourceNodeIndex, out var outgoing);
        // A node with no stored mode is treated as Smooth.
        var nodeMode = sourceNodeIndex < item.BezierNodeModes.Count
            ? item.BezierNodeModes[sourceNodeIndex]
            : BezierNodeMode.Smooth;

        var mirroredTransforms = new Dictionary<int, FourWayMirrorTransform>();
        var usedIndices = new HashSet<int>();
        var tolerance = GetFourWayAdaptiveMatchTolerance(originalPoints);
        foreach (var (transform, targetPoint) in GetUniqueEnabledFourWayPointTransforms(sourcePoint, center))
        {
            var index = FindNearestFourWayPointIndex(originalPoints, targetPoint, usedIndices, tolerance);
            // A transform is skipped when no node lies within tolerance or its nearest node was
            // already claimed, so each node is written at most once.
            if (index < 0 || index >= nodeCount || !usedIndices.Add(index) || mirroredTransforms.ContainsKey(index))
            {
                continue;
            }

            mirroredTransforms[index] = transform;
        }

        foreach (var (index, transform) in mirroredTransforms)
        {
            var mappedPoint = TransformPoint(sourcePoint, center, transform);
            MoveBezierNodeTo(segments, item.IsClosedPolyline, index, mappedPoint);

            if (_fourWaySymmetryOptions.ReplicateNodeType &&
                index >= 0 &&
                index < item.BezierNodeModes.Count)
            {
                item.BezierNodeModes[index] = nodeMode;
            }

            // A single-axis reflection flips the path's orientation, so the handle that left the
            // source node now enters the mirrored node. Their roles are swapped. This happens only
            // when both handles exist. At an open path's end, the one handle present is mirrored
            // in place.
            var reversed = TransformReversesPathDirection(transform);
            if (hasIncoming && hasOutgoing && reversed)
            {
                SetBezierIncomingHandle(segments, item.IsClosedPolyline, index, TransformPoint(outgoing, center, transform));
                SetBezierOutgoingHandle(segments, item.IsClosedPolyline, index, TransformPoint(incoming, center, transform));
            }
            else
            {
                if (hasIncoming)
                {
                    SetBezierIncomingHandle(segments, item.IsClosedPolyline, index, TransformPoint(incoming, center, transform));
                }

                if (hasOutgoing)
                {
                    SetBezierOutgoingHandle(segments, item.IsClosedPolyline, index, TransformPoint(outgoing, center, transform));
                }
            }
        }
    }

    /// <summary>
    /// Turns four corners into eight points: each corner followed by the midpoint of its edge to
    /// the next corner, with the last corner wrapping back to the first. For corners
    /// (0,0),(10,0),(10,10),(0,10) the result is
    /// (0,0),(5,0),(10,0),(10,5),(10,10),(5,10),(0,10),(0,5). Only the first four entries are read,
    /// so at least four are required.
    /// </summary>
    private static List<Point> BuildEightNodeOutlineFromFourCorners(IReadOnlyList<Point> corners)
    {
        var smoothOutline = new List<Point>(8);
        for (var index = 0; index < 4; index++)
        {
            var corner = corners[index];
            var nextCorner = corners[(index + 1) % 4];
            smoothOutline.Add(corner);
            smoothOutline.Add(new Point((corner.X + nextCorner.X) / 2, (corner.Y + nextCorner.Y) / 2));
        }

        return smoothOutline;
    }

    /// <summary>
    /// Builds a list the size of currentPoints, using each index's drag-start position where the
    /// snapshot has one and the current position otherwise. A null snapshot yields a plain copy.
    /// </summary>
    private static List<Point> GetStableFourWayDragPoints(
        IReadOnlyList<Point> currentPoints,
        IDictionary<int, Point>? dragStartPoints)
    {
        var points = new List<Point>(currentPoints.Count);
        for (var index = 0; index < currentPoints.Count; index++)
        {
            points.Add(dragStartPoints != null && dragStartPoints.TryGetValue(index, out var startPoint)
                ? startPoint
                : currentPoints[index]);
        }

        return points;
    }

    /// <summary>
    /// Changes points in place. GetMirroredNodeTargets collects every match first, so all matching
    /// sees the list before any write.
    /// </summary>
    private void ApplyMirroredNodePositions(
        List<Point> points,
        Point sourceStartPoint,
        Point sourceTargetPoint,
        Point center)
    {
        var mirroredTargets = GetMirroredNodeTargets(points, sourceStartPoint, sourceTargetPoint, center);
        foreach (var (index, point) in mirroredTargets)
        {
            if (index >= 0 && index < points.Count)
            {
                points[index] = point;
            }
        }
    }

    /// <summary>
    /// Rebuilds the snapshot from the current points when it is absent, has a different count, or
    /// lacks any index from 0 to Count-1. Otherwise the existing snapshot is kept, so start
    /// positions survive the repeated calls made during a drag. Null or empty input leaves it
    /// untouched.
    /// </summary>
    private void EnsureFourWayFullNodeDragSnapshot(IReadOnlyList<Point> points)
    {
        if (points == null || points.Count == 0)
        {
            return;
        }

        var hasMissingSnapshot = _nodeDragStartPoints == null || _nodeDragStartPoints.Count != points.Count;
        if (!hasMissingSnapshot && _nodeDragStartPoints != null)
        {
            for (var index = 0; index < points.Count; index++)
            {
                if (!_nodeDragStartPoints.ContainsKey(index))
                {
                    hasMissingSnapshot = true;
                    break;
                }
            }
        }

        if (hasMissingSnapshot)
        {
            _nodeDragStartPoints = Enumerable.Range(0, points.Count)
                .ToDictionary(index => index, index => points[index]);
        }
    }

    /// <summary>
    /// Keeps a node that sits on a symmetry axis on that axis. The axis tolerance is 0.6% of the
    /// bounding-box diagonal, clamped to [0.75, 3]. A diagonal of 200 gives 1.2, and a diagonal of
    /// 50 gives 0.3, raised to 0.75. Only the source's current position is tested, not the
    /// requested target.
    /// </summary>
    private static Point PrepareFourWayTargetForAxisNode(
        IReadOnlyList<Point> points,
        int sourceIndex,
        Point requestedTarget,
        Point center,
        FourWaySymmetryOptions options)
    {
        if (points == null ||
            sourceIndex < 0 ||
            sourceIndex >= points.Count)
        {
            return requestedTarget;
        }

        var source = points[sourceIndex];
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        var diagonal = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
        var axisTolerance = Math.Clamp(diagonal * 0.006, 0.75, 3.0);
        var target = requestedTarget;

        // Locking the vertical axis pins X to center.X, and locking the horizontal axis pins Y to
        // center.Y. Both can apply together.
        if (options.LockVerticalAxisNodes && Math.Abs(source.X - center.X) <= axisTolerance)
        {
            target.X = center.X;
        }

        if (options.LockHorizontalAxisNodes && Math.Abs(source.Y - center.Y) <= axisTolerance)
        {
            target.Y = center.Y;
        }

        return target;
    }

    /// <summary>
    /// Works like GetMirroredNodeTargets but takes the source by index and uses its current point
    /// as the start. The source index is not pre-excluded, so a transform whose mirrored point
    /// lands on the source itself can match it. An invalid index returns an empty list.
    /// </summary>
    private List<(int Index, Point Target)> GetMirroredNodeTargetsByIndex(
        IReadOnlyList<Point> points,
        int sourceIndex,
        Point sourceTargetPoint,
        Point center)
    {
        var targets = new List<(int Index, Point Target)>();
        if (points == null || sourceIndex < 0 || sourceIndex >= points.Count)
        {
            return targets;
        }

        var sourceStartPoint = points[sourceIndex];
        var tolerance = GetFourWayAdaptiveMatchTolerance(points);
        var usedIndices = new HashSet<int>();
        foreach (var (transform, targetPoint) in GetUniqueEnabledFourWayPointTransforms(sourceStartPoint, center))
        {
            var index = FindNearestFourWayPointIndex(points, targetPoint, usedIndices, tolerance);
            if (index < 0 || index >= points.Count || !usedIndices.Add(index))
            {
                continue;
            }

            targets.Add((index, TransformPoint(sourceTargetPoint, center, transform)));
        }

        return targets;
    }

    /// <summary>
    /// Returns one (index, target) pair per transform that found an unclaimed node within the
    /// adaptive tolerance. Each target is the transform applied to sourceTargetPoint, so
    /// counterparts follow the dragged point rather than the start point.
    /// </summary>
    private List<(int Index, Point Target)> GetMirroredNodeTargets(
        IReadOnlyList<Point> points,
        Point sourceStartPoint,
        Point sourceTargetPoint,
        Point center)
    {
        var targets = new List<(int Index, Point Target)>();
        var usedIndices = new HashSet<int>();
        foreach (var (transform, targetPoint) in GetUniqueEnabledFourWayPointTransforms(sourceStartPoint, center))
        {
            var index = FindNearestFourWayPointIndex(points, targetPoint, usedIndices, GetFourWayAdaptiveMatchTolerance(points));
            if (index < 0)
            {
                continue;
            }

            usedIndices.Add(index);
            targets.Add((index, TransformPoint(sourceTargetPoint, center, transform)));
        }

        return targets;
    }

    /// <summary>
    /// Yields the matched node indices lazily. Matching runs only when the sequence is enumerated,
    /// against points as they are at that moment.
    /// </summary>
    private IEnumerable<int> GetMirroredNodeIndices(IReadOnlyList<Point> points, Point sourcePoint, Point center)
    {
        var usedIndices = new HashSet<int>();
        foreach (var (_, targetPoint) in GetUniqueEnabledFourWayPointTransforms(sourcePoint, center))
        {
            var index = FindNearestFourWayPointIndex(points, targetPoint, usedIndices, GetFourWayAdaptiveMatchTolerance(points));
            if (index < 0)
            {
                continue;
            }

            usedIndices.Add(index);
            yield return index;
        }
    }

    /// <summary>
    /// The match tolerance is 8% of the bounding-box diagonal, clamped between 4 and
    /// FourWayNodeLooseMatchTolerance. A diagonal of 100 gives 8, and a diagonal of 20 gives 1.6,
    /// raised to 4. Null or empty input returns the loose tolerance directly.
    /// </summary>
    private static double GetFourWayAdaptiveMatchTolerance(IReadOnlyList<Point> points)
    {
        if (points == null || points.Count == 0)
        {
            return FourWayNodeLooseMatchTolerance;
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        var diagonal = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
        return Math.Clamp(diagonal * 0.08, 4.0, FourWayNodeLooseMatchTolerance);
    }

    /// <summary>
    /// Searches with no exclusions and no distance limit, so any non-empty list yields an index.
    /// </summary>
    private static int FindNearestFourWayPointIndex(IReadOnlyList<Point> points, Point targetPoint)
    {
        return FindNearestFourWayPointIndex(points, targetPoint, new HashSet<int>(), double.PositiveInfinity);
    }

    /// <summary>
    /// Applies exclusions but no distance limit.
    /// </summary>
    private static int FindNearestFourWayPointIndex(
        IReadOnlyList<Point> points,
        Point targetPoint,
        HashSet<int> excludedIndices)
    {
        return FindNearestFourWayPointIndex(points, targetPoint, excludedIndices, double.PositiveInfinity);
    }

    /// <summary>
    /// Does a linear scan for the closest non-excluded point by Euclidean distance. The strict
    /// comparison makes ties go to the lowest index. Returns -1 when the list is empty, every index
    /// is excluded, or the nearest point is farther than maxDistance.
    /// </summary>
    private static int FindNearestFourWayPointIndex(
        IReadOnlyList<Point> points,
        Point targetPoint,
        HashSet<int> excludedIndices,
        double maxDistance)
    {
        var closestIndex = -1;
        var closestDistance = double.MaxValue;
        for (var index = 0; index < points.Count; index++)
        {
            if (excludedIndices.Contains(index))
            {
                continue;
            }

            var distance = (points[index] - targetPoint).Length;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = index;
            }
        }

        return closestIndex >= 0 && closestDistance <= maxDistance ? closestIndex : -1;
    }

    /// <summary>
    /// Reflects about the lines through center. With center (50,50) and point (20,30),
    /// MirrorHorizontal gives (80,30), MirrorVertical gives (20,70) and MirrorBoth gives (80,70).
    /// Any other transform value returns the point unchanged.
    /// </summary>
    private static Point TransformPoint(Point point, Point center, FourWayMirrorTransform transform)
    {
        return transform switch
        {
            FourWayMirrorTransform.MirrorHorizontal => new Point(center.X * 2 - point.X, point.Y),
            FourWayMirrorTransform.MirrorVertical => new Point(point.X, center.Y * 2 - point.Y),
            FourWayMirrorTransform.MirrorBoth => new Point(center.X * 2 - point.X, center.Y * 2 - point.Y),
            _ => point
        };
    }

    /// <summary>
    /// A reflection across one axis reverses winding. MirrorBoth equals a 180-degree rotation,
    /// which preserves it.
    /// </summary>
    private static bool TransformReversesPathDirection(FourWayMirrorTransform transform)
    {
        return transform is FourWayMirrorTransform.MirrorHorizontal or FourWayMirrorTransform.MirrorVertical;
    }

    private static List<Point> GetBezierNodePointsFromSegments(IList<BezierPathSegment> segments, bool isClosed)
    {
        var nodeCount = GetBezierNodeCount(segments, isClosed);
        var points = new List<Point>(nodeCount);
        for (var index = 0; index < nodeCount; index++)
        {
            points.Add(GetBezierNodePoint(segments, isClosed, index));
        }

        return points;
    }

    /// <summary>
    /// Node i's incoming handle is Control2 of segment i-1. On a closed path the index wraps with a
    /// double modulo so negatives land in range: with 4 segments, node 0 gives ((-1 % 4) + 4) % 4 =
    /// 3, the last segment. On an open path node 0 has no incoming handle and returns false.
    /// </summary>
    private static bool TryGetBezierIncomingHandle(
        IList<BezierPathSegment> segments,
        bool isClosed,
        int nodeIndex,
        out Point handle)
    {
        handle = default;
        if (segments.Count == 0)
        {
            return false;
        }

        var segmentIndex = nodeIndex - 1;
        if (isClosed)
        {
            segmentIndex = ((segmentIndex % segments.Count) + segments.Count) % segments.Count;
        }
        else if (segmentIndex < 0 || segmentIndex >= segments.Count)
        {
            return false;
        }

        handle = segments[segmentIndex].Control2;
        return true;
    }

    /// <summary>
    /// Node i's outgoing handle is Control1 of segment i. On an open path the last node, whose
    /// index equals segments.Count, has none and returns false.
    /// </summary>
    private static bool TryGetBezierOutgoingHandle(
        IList<BezierPathSegment> segments,
        bool isClosed,
        int nodeIndex,
        out Point handle)
    {
        handle = default;
        if (segments.Count == 0)
        {
            return false;
        }

        var segmentIndex = nodeIndex;
        if (isClosed)
        {
            segmentIndex = ((segmentIndex % segments.Count) + segments.Count) % segments.Count;
        }
        else if (segmentIndex < 0 || segmentIndex >= segments.Count)
        {
            return false;
        }

        handle = segments[segmentIndex].Control1;
        return true;
    }

    /// <summary>
    /// Uses the same index mapping as TryGetBezierIncomingHandle. A node without an incoming
    /// segment on an open path is ignored silently.
    /// </summary>
    private static void SetBezierIncomingHandle(
        IList<BezierPathSegment> segments,
        bool isClosed,
        int nodeIndex,
        Point handle)
    {
        if (segments.Count == 0)
        {
            return;
        }

        var segmentIndex = nodeIndex - 1;
        if (isClosed)
        {
            segmentIndex = ((segmentIndex % segments.Count) + segments.Count) % segments.Count;
        }
        else if (segmentIndex < 0 || segmentIndex >= segments.Count)
        {
            return;
        }

        segments[segmentIndex].Control2 = handle;
    }

    /// <summary>
    /// Uses the same index mapping as TryGetBezierOutgoingHandle. Out-of-range nodes on an open
    /// path are ignored.
    /// </summary>
    private static void SetBezierOutgoingHandle(
        IList<BezierPathSegment> segments,
        bool isClosed,
        int nodeIndex,
        Point handle)
    {
        if (segments.Count == 0)
        {
            return;
        }

        var segmentIndex = nodeIndex;
        if (isClosed)
        {
            segmentIndex = ((segmentIndex % segments.Count) + segments.Count) % segments.Count;
        }
        else if (segmentIndex < 0 || segmentIndex >= segments.Count)
        {
            return;
        }

        segments[segmentIndex].Control1 = handle;
    }

    /// <summary>
    /// A stored center counts as set when either coordinate differs from zero by more than 0.0001.
    /// Otherwise the center of the points' bounding box is used.
    /// </summary>
    private Point GetFourWaySymmetryCenter(WorkspaceItem item, IReadOnlyList<Point> absolutePoints)
    {
        if (Math.Abs(item.FourWaySymmetryCenterX) > 0.0001 || Math.Abs(item.FourWaySymmetryCenterY) > 0.0001)
        {
            return new Point(item.FourWaySymmetryCenterX, item.FourWaySymmetryCenterY);
        }

        var bounds = GetFourWayBoundsFromPoints(absolutePoints);
        return new Point(bounds.Left + (bounds.Width / 2), bounds.Top + (bounds.Height / 2));
    }

    /// <summary>
    /// Returns the axis-aligned box spanning the minimum and maximum coordinates, or Rect.Empty
    /// when there are no points.
    /// </summary>
    private static Rect GetFourWayBoundsFromPoints(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }
}
