/*
 * Replicates node edits on a workspace item's polyline or Bezier path to the positions mirrored
 * around a symmetry center, so that inserts, moves, handle drags, node-type changes and deletions
 * stay four-way symmetric. Each entry point first checks a flag in _fourWaySymmetryOptions and the
 * item's FourWaySymmetryEnabled. It then reads absolute points or segments, computes the center,
 * and maps the source geometry through each enabled mirror transform. The mirrored results are
 * matched back to existing nodes or segments and written with SetPolylineFromAbsolutePoints or
 * ApplyBezierSegmentsToPolylineItem, and the center is stored on the item. The move handlers
 * depend on _activeNodeIndex and on the drag-start snapshot in _nodeDragStartPoints, so mirror
 * matching happens against where the nodes were when the drag began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Inserts a node on a closed, straight-segment polyline at the point on the outline
        /// nearest the click, plus one node at each mirrored image of that point. It returns true
        /// with selectedNodeIndex set to the stored node nearest the projected click.
        /// </summary>
        private bool TryInsertFourWaySymmetryNodeAtPoint(WorkspaceItem item, Point canvasPoint, out int selectedNodeIndex)
        {
            selectedNodeIndex = -1;
            if (!_fourWaySymmetryOptions.MirrorNodeInsert)
            {
                return false;
            }

            // Only closed polylines without Bezier segments qualify, because insertion indices
            // here are computed over plain point lists that wrap from the last point to the first.
            if (item == null ||
                !item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                !item.IsClosedPolyline ||
                item.BezierSegments.Count > 0)
            {
                return false;
            }

            var points = NormalizePathPoints(GetAbsolutePolylinePoints(item), isClosed: true);
            // With fewer than four points the item is taken out of symmetry mode and the insert is
            // declined, so later symmetric edits skip it as well.
            if (points.Count < 4)
            {
                item.FourWaySymmetryEnabled = false;
                return false;
            }

            // A maximum distance of double.MaxValue means the click is projected onto the nearest
            // segment however far away it is.
            if (!TryFindPolylineSegmentInsertionPoint(item, canvasPoint, double.MaxValue, out var insertAt, out var projectedPoint))
            {
                return false;
            }

            var center = GetFourWaySymmetryCenter(item, points);
            var targets = new List<Point>();
            // Images closer than 0.01 to one already collected are dropped. A point lying on a
            // mirror axis can land in the same place under two transforms, and only one copy is
            // kept.
            foreach (var transform in GetEnabledFourWayMirrorTransforms())
            {
                var target = TransformPoint(projectedPoint, center, transform);
                if (!targets.Any(existing => (existing - target).Length <= 0.01))
                {
                    targets.Add(target);
                }
            }

            var insertions = new List<(int InsertIndex, Point Point)>();
            foreach (var target in targets)
            {
                // A target that already coincides with a node (within 0.01) needs no new node.
                var existingIndex = FindNearestFourWayPointIndex(points, target);
                if (existingIndex >= 0 && (points[existingIndex] - target).Length <= 0.01)
                {
                    continue;
                }

                // The index is the slot after the start of the nearest segment in the list as it
                // was before any insertion. The later loop relies on this.
                if (!TryFindBestInsertionIndexForPoint(points, target, isClosed: true, out var insertIndex, out var insertPoint))
                {
                    continue;
                }

                // Two targets with the same slot and the same position would create a duplicate
                // node, so only the first is kept.
                if (!insertions.Any(entry => entry.InsertIndex == insertIndex && (entry.Point - target).Length <= 0.01))
                {
                    insertions.Add((insertIndex, target));
                }
            }

            if (insertions.Count == 0)
            {
                return false;
            }

            // Apply insertions from the highest index down so each insert leaves the lower, not
            // yet used indices valid. Every index was computed against the list as it was before
            // any insert.
            // Entries sharing one index are inserted farthest from the segment start first, so they
            // end up in order along the segment.
            foreach (var entry in insertions
                         .OrderByDescending(entry => entry.InsertIndex)
                         .ThenByDescending(entry => (entry.Point - points[entry.InsertIndex - 1]).Length)
                         .ToList())
            {
                // Clamping keeps the insert inside 0..Count even if an index were out of range.
                var insertionIndex = Math.Max(0, Math.Min(entry.InsertIndex, points.Count));
                points.Insert(insertionIndex, entry.Point);
            }

            // The list is normalized again after the inserts, then passed to
            // ApplyMirroredNodePositions with the projected point as both of its point arguments
            // and the same center.
            points = NormalizePathPoints(points, isClosed: true);
            ApplyMirroredNodePositions(points, projectedPoint, projectedPoint, center);

            SetPolylineFromAbsolutePoints(item, points, isClosed: true);
            item.FourWaySymmetryEnabled = true;
            item.FourWaySymmetryCenterX = center.X;
            item.FourWaySymmetryCenterY = center.Y;

            // The points are read back from the item rather than taken from the local list, so the
            // returned index refers to the geometry as stored.
            var updatedPoints = GetAbsolutePolylinePoints(item);
            selectedNodeIndex = FindNearestFourWayPointIndex(updatedPoints, projectedPoint);
            return selectedNodeIndex >= 0;
        }

        /// <summary>
        /// Scans every segment, projects the target onto it with GetSegmentProjectionFactor, and
        /// keeps the segment whose projected point is nearest. Because the comparison is strict, a
        /// tie goes to the earlier segment. Fewer than two points give false. Example: for a closed
        /// A,B,C,D with the target nearest the D-to-A side, i is 3 and insertIndex is 4, so the new
        /// point is appended after D and sits between D and A.
        /// </summary>
        private static bool TryFindBestInsertionIndexForPoint(
            IReadOnlyList<Point> points,
            Point targetPoint,
            bool isClosed,
            out int insertIndex,
            out Point projectedPoint)
        {
            insertIndex = -1;
            projectedPoint = targetPoint;

            if (points.Count < 2)
            {
                return false;
            }

            var bestDistance = double.MaxValue;
            // A closed list has one extra segment, from the last point back to the first, reached
            // through the modulo on the next line.
            var segmentCount = isClosed ? points.Count : points.Count - 1;

            for (var i = 0; i < segmentCount; i++)
            {
                var start = points[i];
                var end = points[(i + 1) % points.Count];
                var t = GetSegmentProjectionFactor(targetPoint, start, end);
                // The candidate is start + (end - start) * t. With t = 0.5 on (0,0) to (10,0) it
                // is (5,0).
                var candidate = new Point(
                    start.X + ((end.X - start.X) * t),
                    start.Y + ((end.Y - start.Y) * t));

                var distance = (candidate - targetPoint).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    projectedPoint = candidate;
                    // Inserting at i + 1 places the new point between points[i] and points[i + 1].
                    // The closing segment of a closed list maps to Count, which appends the point
                    // after the last one.
                    insertIndex = isClosed && i == points.Count - 1
                        ? points.Count
                        : i + 1;
                }
            }

            return insertIndex >= 0;
        }

        /// <summary>
        /// Drags the active node of a straight-segment polyline and moves every node matched as its
        /// mirror image to the mirrored target. It returns true after the item and visuals have
        /// been refreshed.
        /// </summary>
        private bool TryMoveFourWaySymmetryNode(WorkspaceItem item, Point canvasPoint)
        {
            if (!_fourWaySymmetryOptions.ReplicateNodeMove)
            {
                return false;
            }

            if (!item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                item.BezierSegments.Count > 0 ||
                _activeNodeIndex < 0)
            {
                return false;
            }

            var points = GetAbsolutePolylinePoints(item);
            // An active index outside the current points switches symmetry off for the item, and
            // the move is left to other code.
            if (_activeNodeIndex < 0 || _activeNodeIndex >= points.Count)
            {
                item.FourWaySymmetryEnabled = false;
                return false;
            }

            // The center and the index matching use dragPoints, which come from the drag-start
            // snapshot. The writes go into points, the current geometry, so matching does not
            // follow nodes that are already moving.
            EnsureFourWayFullNodeDragSnapshot(points);
            var dragPoints = GetStableFourWayDragPoints(points, _nodeDragStartPoints);
            // The entry is read only so that an out-of-range active index fails here, before any
            // geometry is changed.
            _ = dragPoints[_activeNodeIndex];

            var center = GetFourWaySymmetryCenter(item, dragPoints);
            // The pointer position goes through PrepareFourWayTargetForAxisNode with the current
            // options, and its result, not canvasPoint, is what gets mirrored.
            var adjustedSourceTarget = PrepareFourWayTargetForAxisNode(
                dragPoints,
                _activeNodeIndex,
                canvasPoint,
                center,
                _fourWaySymmetryOptions);

            foreach (var (targetIndex, targetPoint) in GetMirroredNodeTargetsByIndex(
                         dragPoints,
                         _activeNodeIndex,
                         adjustedSourceTarget,
                         center))
            {
                // Indices found in the snapshot can exceed the current list, and those are skipped
                // rather than written.
                if (targetIndex < 0 || targetIndex >= points.Count)
                {
                    continue;
                }
                points[targetIndex] = targetPoint;
            }

            Mouse.OverrideCursor = NodeEditCursor;
            // Unlike the insert path, open polylines are accepted here, so normalization uses the
            // item's own closed flag.
            SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);
            item.FourWaySymmetryEnabled = true;
            item.FourWaySymmetryCenterX = center.X;
            item.FourWaySymmetryCenterY = center.Y;
            // Visual, selection, render and inspector refreshes follow the geometry write so that
            // all of them show the moved nodes.
            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspector();
            return true;
        }

        /// <summary>
        /// The Bezier counterpart of the node move: the active node and its mirror matches are
        /// moved with MoveBezierNodeTo on absolute segments instead of a point list.
        /// </summary>
        private bool TryMoveFourWaySymmetryBezierNode(WorkspaceItem item, Point canvasPoint)
        {
            if (!_fourWaySymmetryOptions.ReplicateNodeMove)
            {
                return false;
            }

            if (!item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                item.BezierSegments.Count == 0 ||
                _activeNodeIndex < 0)
            {
                return false;
            }

            var nodePoints = GetAbsoluteBezierNodePoints(item);
            if (_activeNodeIndex < 0 || _activeNodeIndex >= nodePoints.Count)
            {
                item.FourWaySymmetryEnabled = false;
                return false;
            }

            EnsureFourWayFullNodeDragSnapshot(nodePoints);
            var dragPoints = GetStableFourWayDragPoints(nodePoints, _nodeDragStartPoints);
            _ = dragPoints[_activeNodeIndex];

            var center = GetFourWaySymmetryCenter(item, dragPoints);
            var adjustedSourceTarget = PrepareFourWayTargetForAxisNode(
                dragPoints,
                _activeNodeIndex,
                canvasPoint,
                center,
                _fourWaySymmetryOptions);

            var absoluteSegments = GetAbsoluteBezierSegments(item);
            // Node indices from the snapshot are checked against the node count of the segments,
            // not against the snapshot length.
            var nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);

            foreach (var (targetIndex, targetPoint) in GetMirroredNodeTargetsByIndex(
                         dragPoints,
                         _activeNodeIndex,
                         adjustedSourceTarget,
                         center))
            {
                if (targetIndex < 0 || targetIndex >= nodeCount)
                {
                    continue;
                }
                MoveBezierNodeTo(absoluteSegments, item.IsClosedPolyline, targetIndex, targetPoint);
            }

            // After the nodes have moved, the source node's handles and node types are copied to
            // its counterparts. That method decides, from the options, whether it acts at all.
            ApplyFourWaySymmetryForBezierSegments(item, absoluteSegments, sourceNodeIndex: _activeNodeIndex);

            Mouse.OverrideCursor = NodeEditCursor;
            // The curve is resampled at 16 samples per segment to rebuild the item's polyline from
            // the edited segments.
            ApplyBezierSegmentsToPolylineItem(
                item,
                absoluteSegments,
                item.IsClosedPolyline,
                samplesPerSegment: 16);
            item.FourWaySymmetryEnabled = true;
            item.FourWaySymmetryCenterX = center.X;
            item.FourWaySymmetryCenterY = center.Y;
            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspector();
            return true;
        }

        /// <summary>
        /// Moves one control handle of a Bezier segment to the pointer and replicates the change to
        /// the mirrored segments. Both the segment index and the handle kind must be valid, and
        /// BezierHandleKind.None is rejected.
        /// </summary>
        private bool TryMoveFourWaySymmetryBezierHandle(
            WorkspaceItem item,
            Point canvasPoint,
            int segmentIndex,
            BezierHandleKind handleKind)
        {
            if (!_fourWaySymmetryOptions.ReplicateBezierHandles)
            {
                return false;
            }

            if (item == null ||
                !item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                item.BezierSegments.Count == 0)
            {
                return false;
            }

            if (segmentIndex < 0 || segmentIndex >= item.BezierSegments.Count || handleKind == BezierHandleKind.None)
            {
                return false;
            }

            var absoluteSegments = GetAbsoluteBezierSegments(item);
            // The handle is resolved to the node it belongs to, and that node is the source for
            // the node-level mirroring below.
            var sourceNodeIndex = GetBezierNodeIndexForHandle(
                absoluteSegments,
                item.IsClosedPolyline,
                segmentIndex,
                handleKind);

            var nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);
            if (sourceNodeIndex < 0 || sourceNodeIndex >= nodeCount)
            {
                return false;
            }

            var sourceSegment = absoluteSegments[segmentIndex];
            if (handleKind == BezierHandleKind.Control1)
            {
                sourceSegment.Control1 = canvasPoint;
            }
            else if (handleKind == BezierHandleKind.Control2)
            {
                sourceSegment.Control2 = canvasPoint;
            }

            // The node-mode constraint gets the segment, the handle kind and the new position, so
            // the node's other handle can be adjusted according to its mode before anything is
            // mirrored.
            ApplyBezierNodeModeConstraint(item, absoluteSegments, segmentIndex, handleKind, canvasPoint);

            // The center is taken from the node points, which a handle drag does not move.
            var sourceCenter = GetFourWaySymmetryCenter(
                item,
                GetBezierNodePointsFromSegments(absoluteSegments, item.IsClosedPolyline));

            // Node-level mirroring runs first. The edited segment and the one before it are then
            // mirrored again, so their handles are copied from the segments as just edited.
            ApplyFourWaySymmetryForBezierSegments(item, absoluteSegments, sourceNodeIndex);
            ApplyFourWaySymmetryForBezierHandleSegment(item, absoluteSegments, segmentIndex, sourceCenter);

            ApplyBezierSegmentsToPolylineItem(
                item,
                absoluteSegments,
                item.IsClosedPolyline,
                samplesPerSegment: 16);

            item.FourWaySymmetryEnabled = true;
            item.FourWaySymmetryCenterX = sourceCenter.X;
            item.FourWaySymmetryCenterY = sourceCenter.Y;
            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspector();
            return true;
        }

        /// <summary>
        /// Maps a set of node indices to the full set of their mirror counterparts. The result
        /// holds only what GetMirroredNodeIndices returns for each valid source. The input set
        /// itself is returned when symmetry is off, when there are fewer than four nodes, when the
        /// set is empty, when no counterparts are found, or when nodeCount disagrees with the
        /// item's current node list.
        /// </summary>
        private HashSet<int> ExpandFourWaySymmetryNodeIndices(
            WorkspaceItem item,
            HashSet<int> sourceIndices,
            int nodeCount)
        {
            if (item == null ||
                !item.FourWaySymmetryEnabled ||
                nodeCount < 4 ||
                sourceIndices.Count == 0)
            {
                return sourceIndices;
            }

            var nodePoints = item.BezierSegments.Count > 0
                ? GetAbsoluteBezierNodePoints(item)
                : GetAbsolutePolylinePoints(item);
            // A mismatch with nodeCount means the indices were counted against other geometry, so
            // they are not expanded.
            if (nodePoints.Count != nodeCount || nodePoints.Count < 4)
            {
                return sourceIndices;
            }

            var center = GetFourWaySymmetryCenter(item, nodePoints);
            var expanded = new HashSet<int>();
            foreach (var sourceIndex in sourceIndices)
            {
                if (sourceIndex < 0 || sourceIndex >= nodePoints.Count)
                {
                    continue;
                }

                foreach (var mirroredIndex in GetMirroredNodeIndices(nodePoints, nodePoints[sourceIndex], center))
                {
                    expanded.Add(mirroredIndex);
                }
            }

            return expanded.Count > 0 ? expanded : sourceIndices;
        }

        /// <summary>
        /// Expands the set only when node types are to be replicated. Otherwise the set passes
        /// through unchanged.
        /// </summary>
        private HashSet<int> ExpandFourWaySymmetryNodeIndicesForNodeType(
            WorkspaceItem item,
            HashSet<int> sourceIndices,
            int nodeCount)
        {
            return _fourWaySymmetryOptions.ReplicateNodeType
                ? ExpandFourWaySymmetryNodeIndices(item, sourceIndices, nodeCount)
                : sourceIndices;
        }

        /// <summary>
        /// Expands the set only when mirrored deletion is enabled.
        /// </summary>
        private HashSet<int> ExpandFourWaySymmetryNodeIndicesForDelete(
            WorkspaceItem item,
            HashSet<int> sourceIndices,
            int nodeCount)
        {
            return _fourWaySymmetryOptions.MirrorNodeDelete
                ? ExpandFourWaySymmetryNodeIndices(item, sourceIndices, nodeCount)
                : sourceIndices;
        }

        /// <summary>
        /// Copies the geometry of one source node, and then of the segments touching it, to their
        /// mirrored counterparts. It does nothing unless handle or node-type replication is on, the
        /// item is symmetric, and the node index is valid for the segments.
        /// </summary>
        private void ApplyFourWaySymmetryForBezierSegments(
            WorkspaceItem item,
            List<BezierPathSegment> absoluteSegments,
            int sourceNodeIndex)
        {
            if (!_fourWaySymmetryOptions.ReplicateBezierHandles &&
                !_fourWaySymmetryOptions.ReplicateNodeType)
            {
                return;
            }

            if (item == null || !item.FourWaySymmetryEnabled || absoluteSegments.Count == 0)
            {
                return;
            }

            var nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);
            if (sourceNodeIndex < 0 || sourceNodeIndex >= nodeCount)
            {
                return;
            }

            // The center is recomputed from the segments as passed in, which may already contain
            // edits that have not yet been applied to the item.
            var center = GetFourWaySymmetryCenter(item, GetBezierNodePointsFromSegments(absoluteSegments, item.IsClosedPolyline));
            MirrorBezierNodeGeometryFromSource(item, absoluteSegments, sourceNodeIndex, center);
            MirrorBezierAdjacentSegmentsFromSource(item, absoluteSegments, sourceNodeIndex, center);
        }

        /// <summary>
        /// Collects the segments that start or end at the source node and mirrors each of them. A
        /// closed path always has two such indices, wrapping. With 6 segments and node 0 they are 5
        /// and 0. A one-segment closed path yields 0 twice, and the set keeps one. On an open path
        /// the first node has only segment 0, and the last node only segment Count - 1.
        /// </summary>
        private void MirrorBezierAdjacentSegmentsFromSource(
            WorkspaceItem item,
            List<BezierPathSegment> segments,
            int sourceNodeIndex,
            Point center)
        {
            if (segments.Count == 0)
            {
                return;
            }

            var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
            if (nodeCount < 2)
            {
                return;
            }

            var affectedSegmentIndices = new HashSet<int>();
            if (item.IsClosedPolyline)
            {
                affectedSegmentIndices.Add(((sourceNodeIndex - 1) % segments.Count + segments.Count) % segments.Count);
                affectedSegmentIndices.Add(sourceNodeIndex % segments.Count);
            }
            else
            {
                if (sourceNodeIndex > 0) affectedSegmentIndices.Add(sourceNodeIndex - 1);
                if (sourceNodeIndex < segments.Count) affectedSegmentIndices.Add(sourceNodeIndex);
            }

            // Ascending order makes the mirroring order independent of the set's enumeration.
            foreach (var sourceSegmentIndex in affectedSegmentIndices.OrderBy(index => index))
            {
                MirrorBezierSegmentGeometryFromSourceSegment(item, segments, sourceSegmentIndex, center);
            }
        }

        /// <summary>
        /// For each enabled transform, mirrors one segment, finds the segment joining the nodes its
        /// endpoints land on, and writes the mirrored handles there. The endpoints are pinned to
        /// the existing node positions, so only the handles and the node modes change.
        /// </summary>
        private void MirrorBezierSegmentGeometryFromSourceSegment(
            WorkspaceItem item,
            List<BezierPathSegment> segments,
            int sourceSegmentIndex,
            Point center)
        {
            if (sourceSegmentIndex < 0 || sourceSegmentIndex >= segments.Count)
            {
                return;
            }

            // A clone is taken because a transform can map the segment onto itself or onto a
            // segment written earlier in the loop, and the template must stay unchanged.
            var sourceSegment = segments[sourceSegmentIndex].Clone();
            var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
            if (nodeCount < 2)
            {
                return;
            }

            var absoluteNodes = GetBezierNodePointsFromSegments(segments, item.IsClosedPolyline);
            var sourceStartNode = sourceSegmentIndex;
            var sourceEndNode = item.IsClosedPolyline ? (sourceSegmentIndex + 1) % nodeCount : sourceSegmentIndex + 1;
            // Node modes default to Smooth when the modes list is shorter than the node list.
            var sourceNodeMode = BezierNodeMode.Smooth;
            if (sourceStartNode >= 0 && sourceStartNode < item.BezierNodeModes.Count)
            {
                sourceNodeMode = item.BezierNodeModes[sourceStartNode];
            }

            var targetNodeMode = BezierNodeMode.Smooth;
            if (sourceEndNode >= 0 && sourceEndNode < item.BezierNodeModes.Count)
            {
                targetNodeMode = item.BezierNodeModes[sourceEndNode];
            }

            var updatedIndices = new HashSet<int>();
            var enabledTransforms = GetEnabledFourWayMirrorTransforms();
            foreach (var transform in enabledTransforms)
            {
                var mirrored = TransformBezierSegment(sourceSegment, center, transform);
                var adaptiveTolerance = GetFourWayAdaptiveMatchTolerance(absoluteNodes);
                var startIndex = FindNearestFourWayPointIndex(
                    absoluteNodes,
                    mirrored.Start,
                    new HashSet<int>(),
                    adaptiveTolerance);
                var endIndex = FindNearestFourWayPointIndex(
                    absoluteNodes,
                    mirrored.End,
                    new HashSet<int>(),
                    adaptiveTolerance);
                // A transform is skipped when an endpoint matches no node, when both endpoints
                // match the same node, when no segment joins the two nodes, or when that segment
                // was already written in this call. The first transform to reach a segment
                // therefore wins.
                if (startIndex < 0 ||
                    endIndex < 0 ||
                    startIndex == endIndex ||
                    !TryFindBezierSegmentByNodePair(
                        segments,
                        item.IsClosedPolyline,
                        startIndex,
                        endIndex,
                        out var mirroredSegmentIndex,
                        out var reversed) ||
                    !updatedIndices.Add(mirroredSegmentIndex))
                {
                    continue;
                }

                // When the matched segment runs the other way, the control points are swapped so
                // Control1 stays next to the stored Start.
                var mirroredSegmentValue = reversed ? ReverseBezierSegment(mirrored) : mirrored;
                var mirroredStartIndex = mirroredSegmentIndex;
                var mirroredEndIndex = item.IsClosedPolyline
                    ? (mirroredSegmentIndex + 1) % nodeCount
                    : mirroredSegmentIndex + 1;
                // Snapping to the stored nodes removes the small drift allowed by the adaptive
                // tolerance.
                if (mirroredStartIndex >= 0 && mirroredStartIndex < absoluteNodes.Count)
                {
                    mirroredSegmentValue.Start = absoluteNodes[mirroredStartIndex];
                }
                if (mirroredEndIndex >= 0 && mirroredEndIndex < absoluteNodes.Count)
                {
                    mirroredSegmentValue.End = absoluteNodes[mirroredEndIndex];
                }
                segments[mirroredSegmentIndex] = mirroredSegmentValue;

                // Example: the source segment runs from node 2 to node 3, and its image joins node
                // 8 to node 7. Segment 7 runs 7 to 8, so the match is reversed. Node 7 is the
                // image of node 3 and gets node 3's mode, and node 8 gets node 2's.
                if (_fourWaySymmetryOptions.ReplicateNodeType)
                {
                    if (mirroredStartIndex >= 0 && mirroredStartIndex < item.BezierNodeModes.Count)
                    {
                        item.BezierNodeModes[mirroredStartIndex] = reversed ? targetNodeMode : sourceNodeMode;
                    }
                    if (mirroredEndIndex >= 0 && mirroredEndIndex < item.BezierNodeModes.Count)
                    {
                        item.BezierNodeModes[mirroredEndIndex] = reversed ? sourceNodeMode : targetNodeMode;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the segment whose handle was dragged and the segment before it, which shares its
        /// start node. On a closed path the previous index wraps, so for source 0 of 4 segments it
        /// is 3. On an open path segment 0 has no predecessor.
        /// </summary>
        private void ApplyFourWaySymmetryForBezierHandleSegment(
            WorkspaceItem item,
            List<BezierPathSegment> absoluteSegments,
            int sourceSegmentIndex,
            Point center)
        {
            if (item == null || !item.FourWaySymmetryEnabled || absoluteSegments == null || absoluteSegments.Count == 0)
            {
                return;
            }

            MirrorBezierSegmentGeometryFromSourceSegment(item, absoluteSegments, sourceSegmentIndex, center);
            if (item.IsClosedPolyline)
            {
                var previousSegmentIndex = ((sourceSegmentIndex - 1) % absoluteSegments.Count + absoluteSegments.Count) %
                                           absoluteSegments.Count;
                MirrorBezierSegmentGeometryFromSourceSegment(item, absoluteSegments, previousSegmentIndex, center);
                return;
            }

            if (sourceSegmentIndex > 0)
            {
                MirrorBezierSegmentGeometryFromSourceSegment(item, absoluteSegments, sourceSegmentIndex - 1, center);
            }
        }

        /// <summary>
        /// Splits a Bezier segment at t and makes the matching split on every mirrored segment. It
        /// returns true with selectedNodeIndex at the node nearest the new source point.
        /// </summary>
        private bool TryInsertFourWaySymmetryBezierNodeOnSegment(
            WorkspaceItem item,
            List<BezierPathSegment> absoluteSegments,
            int sourceSegmentIndex,
            double t,
            out int selectedNodeIndex)
        {
            selectedNodeIndex = -1;
            if (!_fourWaySymmetryOptions.MirrorNodeInsert)
            {
                return false;
            }

            if (item == null ||
                !item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                absoluteSegments.Count == 0)
            {
                return false;
            }

            if (sourceSegmentIndex < 0 || sourceSegmentIndex >= absoluteSegments.Count)
            {
                return false;
            }

            // Clamping to 0.05..0.95 keeps every split away from the ends, so no new node lands on
            // an existing one.
            t = Math.Clamp(t, 0.05, 0.95);

            var sourceSegmentValue = absoluteSegments[sourceSegmentIndex].Clone();
            // The split is done on a clone only to read the new node position, which is where the
            // second half starts.
            SplitCubicBezier(sourceSegmentValue, t, out _, out var sourceLast);
            var insertedSourcePoint = sourceLast.Start;
            var center = GetFourWaySymmetryCenter(
                item,
                GetBezierNodePointsFromSegments(absoluteSegments, item.IsClosedPolyline));
            var targets = new List<(int SegmentIndex, double SegmentT)>();
            var processedSegmentIndices = new HashSet<(int, double)>();

            foreach (var transform in GetEnabledFourWayMirrorTransforms())
            {
                var mirroredSegment = TransformBezierSegment(sourceSegmentValue, center, transform);
                // Mirrored segments are matched by endpoint distance, not by node index. A
                // reversed match uses 1 - t, so the split lands at the mirrored spot along the
                // curve.
                if (!TryFindBezierSegmentByEndpoints(
                        absoluteSegments,
                        mirroredSegment.Start,
                        mirroredSegment.End,
                        out var mirroredSegmentIndex,
                        out var reversed) ||
                    !processedSegmentIndices.Add((mirroredSegmentIndex, reversed ? 1d - t : t)))
                {
                    continue;
                }

                var mirroredT = reversed ? 1d - t : t;
                targets.Add((mirroredSegmentIndex, mirroredT));
            }
            if (targets.Count == 0)
            {
                return false;
            }
            // The node-modes list is completed with Smooth entries before indices are inserted
            // into it.
            EnsureBezierNodeModesForBezierItem(item, BezierNodeMode.Smooth);

            // Split from the highest segment index down so that inserting lastPart does not shift
            // segments not yet split.
            // Splits on the same segment run from the highest t down, each rescaled to the part
            // that is left before the previous split.
            var previousSplitIndex = -1;
            var previousSplitT = 1d;
            foreach (var target in targets
                         .OrderByDescending(entry => entry.SegmentIndex)
                         .ThenByDescending(entry => entry.SegmentT))
            {
                var sourceIndex = target.SegmentIndex;
                var splitT = Math.Clamp(target.SegmentT, 0.05, 0.95);
                // After a split at previousSplitT, firstPart covers the original
                // 0..previousSplitT, so a lower split on the same segment is rescaled. Splitting
                // at 0.7 and then 0.3 uses 0.3 / 0.7 ≈ 0.4286 for the second split.
                var localT = sourceIndex == previousSplitIndex ? splitT / previousSplitT : splitT;
                previousSplitIndex = sourceIndex;
                previousSplitT = splitT;
                SplitCubicBezier(absoluteSegments[sourceIndex], localT, out var firstPart, out var lastPart);
                absoluteSegments[sourceIndex] = firstPart;
                absoluteSegments.Insert(sourceIndex + 1, lastPart);
                // The new node sits between firstPart and lastPart, so its mode goes at
                // sourceIndex + 1, capped at the list length.
                var insertModeIndex = Math.Min(sourceIndex + 1, item.BezierNodeModes.Count);
                item.BezierNodeModes.Insert(insertModeIndex, BezierNodeMode.Smooth);
            }

            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, samplesPerSegment: 16);

            // Once the splits have been written to the item, the nodes and segments are read back,
            // the new source node's geometry is mirrored from the fresh segments, and the item is
            // rebuilt a second time.
            var updatedNodes = GetAbsoluteBezierNodePoints(item);
            selectedNodeIndex = FindNearestFourWayPointIndex(updatedNodes, insertedSourcePoint);
            if (selectedNodeIndex >= 0)
            {
                var updatedSegments = GetAbsoluteBezierSegments(item);
                ApplyFourWaySymmetryForBezierSegments(item, updatedSegments, selectedNodeIndex);
                ApplyBezierSegmentsToPolylineItem(item, updatedSegments, item.IsClosedPolyline, samplesPerSegment: 16);
            }

            item.FourWaySymmetryEnabled = true;
            item.FourWaySymmetryCenterX = center.X;
            item.FourWaySymmetryCenterY = center.Y;

            return selectedNodeIndex >= 0;
        }

        /// <summary>
        /// Deletes a Bezier node and all its mirror counterparts, merging the segments around each
        /// one. A refused delete still returns true, with only a status message and no change to
        /// the geometry.
        /// </summary>
        private bool TryDeleteFourWaySymmetryBezierNodesPreservingCurve(WorkspaceItem item, int sourceNodeIndex)
        {
            if (!_fourWaySymmetryOptions.MirrorNodeDelete)
            {
                return false;
            }

            if (item == null ||
                !item.FourWaySymmetryEnabled ||
                item.Kind != WorkspaceItemKind.Polyline ||
                item.BezierSegments.Count == 0)
            {
                return false;
            }

            var absoluteSegments = GetAbsoluteBezierSegments(item);
            var nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);
            // A closed path must keep at least three nodes and an open one at least two.
            var minimumNodes = item.IsClosedPolyline ? 3 : 2;
            if (sourceNodeIndex < 0 || sourceNodeIndex >= nodeCount)
            {
                return false;
            }

            var center = GetFourWaySymmetryCenter(item, GetBezierNodePointsFromSegments(absoluteSegments, item.IsClosedPolyline));
            var absoluteNodes = GetBezierNodePointsFromSegments(absoluteSegments, item.IsClosedPolyline);
            // Indices are deduplicated and ordered from highest to lowest, so each deletion leaves
            // the lower indices still to be deleted pointing at the same nodes.
            var deleteIndices = GetMirroredNodeIndices(absoluteNodes, absoluteNodes[sourceNodeIndex], center)
                .Distinct()
                .Where(index => index >= 0 && index < nodeCount)
                .OrderByDescending(index => index)
                .ToList();
            // Example: a closed path of 8 nodes with 4 counterparts keeps 4 and proceeds. With 4
            // nodes and 4 counterparts none would remain, so the delete is refused.
            if (deleteIndices.Count == 0 || nodeCount - deleteIndices.Count < minimumNodes)
            {
                UpdateStatus(item.IsClosedPolyline
                    ? "Nodi e curve: Simmetria 4 deve mantenere almeno 3 nodi reali."
                    : "Nodi e curve: Simmetria 4 deve mantenere almeno 2 nodi reali.");
                return true;
            }

            // The undo state is saved only once the delete is known to go ahead, and before any
            // segment changes.
            SaveStateForUndo(nameof(TryDeleteFourWaySymmetryBezierNodesPreservingCurve));
            foreach (var index in deleteIndices)
            {
                DeleteBezierNodeFromAbsoluteSegments(absoluteSegments, item, index);
            }

            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, samplesPerSegment: 16);
            SelectItem(item);
            ClearSelectedBezierSegment();
            // Selection indices and the active node are cleared because deletion renumbers the
            // nodes.
            _selectedNodeIndices.Clear();
            _activeNodeIndex = -1;
            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.032", $"Nodi e curve: Simmetria 4, eliminati {deleteIndices.Count} nodi specchiati."));
            return true;
        }

        /// <summary>
        /// Removes one node from a segment list. An interior node merges its two segments: the
        /// earlier one keeps its Start and Control1 and takes Control2 and End from the later one.
        /// The node's mode entry is removed if present.
        /// </summary>
        private static void DeleteBezierNodeFromAbsoluteSegments(
            List<BezierPathSegment> segments,
            WorkspaceItem item,
            int nodeIndex)
        {
            var nodeCount = GetBezierNodeCount(segments, item.IsClosedPolyline);
            if (nodeIndex < 0 || nodeIndex >= nodeCount || segments.Count == 0)
            {
                return;
            }

            if (!item.IsClosedPolyline)
            {
                // On an open path an end node has only one segment, which is dropped whole.
                if (nodeIndex <= 0)
                {
                    segments.RemoveAt(0);
                }
                else if (nodeIndex >= nodeCount - 1)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                else
                {
                    var previous = segments[nodeIndex - 1];
                    var current = segments[nodeIndex];
                    previous.Control2 = current.Control2;
                    previous.End = current.End;
                    segments[nodeIndex - 1] = previous;
                    segments.RemoveAt(nodeIndex);
                }
            }
            else
            {
                // On a closed path the segment ending at the node absorbs the one starting there,
                // with wrapping. With 5 segments and node 0, segment 4 takes segment 0's end, and
                // segment 0 is removed.
                var previousIndex = ((nodeIndex - 1) % segments.Count + segments.Count) % segments.Count;
                var currentIndex = nodeIndex % segments.Count;
                var previous = segments[previousIndex];
                var current = segments[currentIndex];
                previous.Control2 = current.Control2;
                previous.End = current.End;
                segments[previousIndex] = previous;
                segments.RemoveAt(currentIndex);
            }

            if (nodeIndex >= 0 && nodeIndex < item.BezierNodeModes.Count)
            {
                item.BezierNodeModes.RemoveAt(nodeIndex);
            }
        }

        /// <summary>
        /// Finds the segment joining two node indices, where segment i runs from node i to node i +
        /// 1 (modulo the node count when closed). The first match in index order is returned.
        /// reversed is set when the stored direction is from endNodeIndex to startNodeIndex.
        /// Example: on a closed path of 4 nodes, the pair (0,3) matches segment 3, which runs 3 to
        /// 0, reversed.
        /// </summary>
        private static bool TryFindBezierSegmentByNodePair(
            IList<BezierPathSegment> segments,
            bool isClosed,
            int startNodeIndex,
            int endNodeIndex,
            out int segmentIndex,
            out bool reversed)
        {
            segmentIndex = -1;
            reversed = false;

            var nodeCount = GetBezierNodeCount(segments, isClosed);
            if (startNodeIndex < 0 || endNodeIndex < 0 || startNodeIndex >= nodeCount || endNodeIndex >= nodeCount || startNodeIndex == endNodeIndex)
            {
                return false;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                var segmentStartNode = index;
                var segmentEndNode = isClosed ? (index + 1) % nodeCount : index + 1;
                // An end node beyond the node count, which can occur on an open path, does not
                // count as a match.
                if (segmentEndNode < 0 || segmentEndNode >= nodeCount)
                {
                    continue;
                }

                if (segmentStartNode == startNodeIndex && segmentEndNode == endNodeIndex)
                {
                    segmentIndex = index;
                    reversed = false;
                    return true;
                }
                if (segmentStartNode == endNodeIndex && segmentEndNode == startNodeIndex)
                {
                    segmentIndex = index;
                    reversed = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the segment whose endpoints best match start and end in either direction, scored
        /// as the sum of the two endpoint distances. A tie keeps forward, because backward must be
        /// strictly smaller. A match counts only if the best score is at most 3: distances of 1 and
        /// 1.5 (2.5) are accepted, while 2 and 2 (4) are not. An empty list gives false.
        /// </summary>
        private static bool TryFindBezierSegmentByEndpoints(
            IReadOnlyList<BezierPathSegment> segments,
            Point start,
            Point end,
            out int segmentIndex,
            out bool reversed)
        {
            segmentIndex = -1;
            reversed = false;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                var forward = (s.Start - start).Length + (s.End - end).Length;
                if (forward < bestDistance)
                {
                    bestDistance = forward;
                    segmentIndex = i;
                    reversed = false;
                }
                var backward = (s.Start - end).Length + (s.End - start).Length;
                if (backward < bestDistance)
                {
                    bestDistance = backward;
                    segmentIndex = i;
                    reversed = true;
                }
            }

            return segmentIndex >= 0 && bestDistance <= 3;
        }

        /// <summary>
        /// Builds a new segment with all four points mapped about the center by the same transform.
        /// </summary>
        private static BezierPathSegment TransformBezierSegment(
            BezierPathSegment segment,
            Point center,
            FourWayMirrorTransform transform)
        {
            return new BezierPathSegment
            {
                Start = TransformPoint(segment.Start, center, transform),
                Control1 = TransformPoint(segment.Control1, center, transform),
                Control2 = TransformPoint(segment.Control2, center, transform),
                End = TransformPoint(segment.End, center, transform)
            };
        }

        /// <summary>
        /// Builds the same curve traversed the other way: the endpoints swap and so do the
        /// controls, so each control stays next to its own endpoint.
        /// </summary>
        private static BezierPathSegment ReverseBezierSegment(BezierPathSegment segment)
        {
            return new BezierPathSegment
            {
                Start = segment.End,
                Control1 = segment.Control2,
                Control2 = segment.Control1,
                End = segment.Start
            };
        }
    }
}
