/*
 * Edits polyline items made of cubic Bézier segments and plain node paths from the main window's
 * node tools. Segments are stored relative to the item's X and Y. The handlers fetch them in
 * absolute coordinates, change those copies by straightening, bending, splitting or merging, and
 * pass them to ApplyBezierSegmentsToPolylineItem. That call recomputes the bounding box, stores
 * the segments relative to it again, and resamples PolylinePoints. The handlers share selection
 * state in _selectedItem, _selectedNodeIndices, _activeNodeIndex, _selectedBezierSegmentIndex and
 * _selectedBezierSegmentT, and call SaveStateForUndo before writing back to the item. Weld,
 * reverse and simplify work on absolute point lists instead of segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Keeps only selected node indices inside 0..bezierNodeCount-1. If none are left, it falls
        /// back to the active node when that is in range. Example: selection {1, 7} with count 5
        /// gives {1}; selection {9} with active node 2 gives {2}; if both are out of range the set
        /// is empty.
        /// </summary>
        private HashSet<int> GetSelectedRealBezierNodeIndices(int bezierNodeCount)
        {
            var indices = new HashSet<int>();

            foreach (int index in _selectedNodeIndices)
            {
                if (index >= 0 && index < bezierNodeCount)
                {
                    indices.Add(index);
                }
            }

            if (indices.Count == 0 && _activeNodeIndex >= 0 && _activeNodeIndex < bezierNodeCount)
            {
                indices.Add(_activeNodeIndex);
            }

            return indices;
        }

        /// <summary>
        /// Turns a straight-line path into Bézier segments in which every node is Corner except the
        /// targets, which get targetMode and realigned handles. It returns false when a closed path
        /// has fewer than 3 points or an open one fewer than 2. It replaces item.BezierNodeModes
        /// but leaves the item's segments alone, so the caller must apply absoluteSegments itself.
        /// </summary>
        private bool ConvertLinearSelectedPathToBezierKeepingOnlyTargetNodes(
            MainWindow.WorkspaceItem item,
            HashSet<int> targetNodeIndices,
            MainWindow.BezierNodeMode targetMode,
            out List<MainWindow.BezierPathSegment> absoluteSegments)
        {
            absoluteSegments = new List<MainWindow.BezierPathSegment>();

            var absolutePoints = GetAbsolutePolylinePoints(item);
            // A closed path needs three points to enclose an area, and an open path needs two for
            // a single segment.
            int minimumPoints = item.IsClosedPolyline ? 3 : 2;
            if (absolutePoints.Count < minimumPoints) return false;

            absoluteSegments = BuildStraightBezierSegmentsFromAbsolutePoints(absolutePoints, item.IsClosedPolyline);
            if (absoluteSegments.Count == 0) return false;

            int nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);
            // Every node starts as Corner so that only the targets change shape, and the list
            // length equals the node count, so the node index checks below line up with it.
            item.BezierNodeModes = Enumerable.Repeat(MainWindow.BezierNodeMode.Corner, nodeCount).ToList();

            foreach (int nodeIndex in targetNodeIndices)
            {
                // Targets outside the node range are skipped without any message.
                if (nodeIndex < 0 || nodeIndex >= item.BezierNodeModes.Count) continue;

                item.BezierNodeModes[nodeIndex] = targetMode;
                // Handles are adjusted in place in absoluteSegments; each call changes only the
                // Control2 of that node's incoming segment.
                NormalizeBezierNodeHandlesForMode(absoluteSegments, item.IsClosedPolyline, nodeIndex, targetMode);
            }

            return true;
        }

        /// <summary>
        /// Makes one segment for each consecutive pair of points, plus a closing segment from the
        /// last point back to the first on a closed path. Controls at 1/3 and 2/3 of the chord make
        /// each cubic a straight line traced at even speed. Example: open points (0,0),(30,0) give
        /// one segment with controls (10,0) and (20,0). Fewer than two points give an empty list.
        /// </summary>
        private static List<MainWindow.BezierPathSegment> BuildStraightBezierSegmentsFromAbsolutePoints(
            IReadOnlyList<Point> points,
            bool isClosed)
        {
            var segments = new List<MainWindow.BezierPathSegment>();
            if (points.Count < 2) return segments;

            int pairCount = isClosed ? points.Count : points.Count - 1;
            for (int index = 0; index < pairCount; index++)
            {
                Point start = points[index];
                // The modulo wraps only for the closing segment of a closed path, where index + 1
                // equals Count.
                Point end = points[(index + 1) % points.Count];
                segments.Add(new MainWindow.BezierPathSegment
                {
                    Start = start,
                    Control1 = InterpolatePoint(start, end, 0.3333333333333333),
                    Control2 = InterpolatePoint(start, end, 0.6666666666666666),
                    End = end
                });
            }

            return segments;
        }

        /// <summary>
        /// Points the incoming handle of nodeIndex directly away from the outgoing handle and
        /// leaves the outgoing handle fixed. Symmetric mode also copies the outgoing handle's
        /// length. Other non-Corner modes keep the incoming handle's own length, with a floor of
        /// 0.001. Corner mode and an empty list return without changes.
        /// </summary>
        private static void NormalizeBezierNodeHandlesForMode(
            List<MainWindow.BezierPathSegment> segments,
            bool isClosed,
            int nodeIndex,
            MainWindow.BezierNodeMode mode)
        {
            if (mode == MainWindow.BezierNodeMode.Corner || segments.Count == 0) return;

            // Segment nodeIndex-1 ends at the node and segment nodeIndex starts there.
            int incomingSegmentIndex = nodeIndex - 1;
            int outgoingSegmentIndex = nodeIndex;

            if (isClosed)
            {
                // The double modulo keeps the index in 0..Count-1 even when it is negative.
                // Example: node 0 with 4 segments gives incoming segment 3 and outgoing segment 0.
                incomingSegmentIndex = ((incomingSegmentIndex % segments.Count) + segments.Count) % segments.Count;
                outgoingSegmentIndex = ((outgoingSegmentIndex % segments.Count) + segments.Count) % segments.Count;
            }
            else if (incomingSegmentIndex < 0 || outgoingSegmentIndex >= segments.Count)
            {
                // On an open path the first and last nodes each touch only one segment, so there
                // is no pair of handles to align.
                return;
            }

            Point node = GetBezierNodePoint(segments, isClosed, nodeIndex);

            Point incoming = segments[incomingSegmentIndex].Control2;
            var outgoing = segments[outgoingSegmentIndex].Control1 - node;
            var incomingVector = incoming - node;
            // When both handles sit on the node, no direction can be defined.
            if (outgoing.Length <= 0.001 && incomingVector.Length <= 0.001) return;

            // If only the outgoing handle has collapsed, the reversed incoming vector is used
            // instead, so the incoming handle stays on its current line.
            if (outgoing.Length <= 0.001) outgoing = node - incoming;
            if (outgoing.Length <= 0.001) return;

            // Example: with an outgoing handle of length 10 and an incoming one of 4, Symmetric
            // sets the incoming handle to length 10, while another mode keeps 4 and only turns it
            // opposite the outgoing handle.
            double targetLength = mode == MainWindow.BezierNodeMode.Symmetric
                ? outgoing.Length
                : Math.Max(0.001, incomingVector.Length);

            var direction = -outgoing;
            direction.Normalize();
            // Setting a member through the list indexer compiles only because BezierPathSegment is
            // a reference type, so the caller's list sees this change.
            segments[incomingSegmentIndex].Control2 = node + direction * targetLength;
        }

        /// <summary>
        /// Shared precondition for the segment commands: the selection is a Polyline item with
        /// Bézier segments, and the selected segment index is in range. On failure it sets a status
        /// message and returns false, with item null, an empty list and index -1. On success the
        /// list holds the item's segments in absolute coordinates.
        /// </summary>
        private bool TryGetSelectedBezierPathSegment(
            out MainWindow.WorkspaceItem? item,
            out List<MainWindow.BezierPathSegment> absoluteSegments,
            out int segmentIndex)
        {
            item = null;
            absoluteSegments = new List<MainWindow.BezierPathSegment>();
            segmentIndex = -1;

            if (_selectedItem == null || _selectedItem.Kind != MainWindow.WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
            {
                UpdateStatus("Nodi e curve: seleziona un percorso con curve.");
                return false;
            }

            if (_selectedBezierSegmentIndex < 0 || _selectedBezierSegmentIndex >= _selectedItem.BezierSegments.Count)
            {
                UpdateStatus("Nodi e curve: seleziona prima un segmento della curva con lo strumento Nodi.");
                return false;
            }

            item = _selectedItem;
            absoluteSegments = GetAbsoluteBezierSegments(item);
            segmentIndex = _selectedBezierSegmentIndex;
            return true;
        }

        /// <summary>
        /// Straightens the selected segment by putting its controls at 1/3 and 2/3 of the chord.
        /// Its endpoints and the neighbouring segments stay as they are. The path is written back
        /// with 16 samples per segment, and the same segment and parameter are selected again.
        /// </summary>
        private void ConvertSelectedBezierSegmentToLine_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedBezierPathSegment(out var item, out var absoluteSegments, out var segmentIndex)) return;

            // selectedSegment is the same object stored in absoluteSegments, so setting its
            // controls below changes the list that is applied afterwards.
            var selectedSegment = absoluteSegments[segmentIndex];

            SaveStateForUndo(nameof(ConvertSelectedBezierSegmentToLine_Click));

            selectedSegment.Control1 = InterpolatePoint(selectedSegment.Start, selectedSegment.End, 0.3333333333333333);
            selectedSegment.Control2 = InterpolatePoint(selectedSegment.Start, selectedSegment.End, 0.6666666666666666);

            // Applying the segments moves item.X and Y and resizes the item to the new bounds,
            // which is why the selection, visual, inspector and panel are refreshed after it.
            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, 16);
            SelectItem(item);
            SelectBezierSegment(segmentIndex, _selectedBezierSegmentT);
            ApplyItemToVisual(item);
            UpdateInspector();
            UpdateOperationPanelUI();
            UpdateStatus(Loc.F("Status.122",
                $"Nodi e curve: segmento {segmentIndex + 1} convertito in linea."));
        }

        /// <summary>
        /// Bends the selected segment into one bulge. Both controls are pushed along the chord's
        /// perpendicular (-dy, dx), so the endpoints stay fixed and the neighbouring segments are
        /// unaffected.
        /// </summary>
        private void ConvertSelectedBezierSegmentToCurve_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedBezierPathSegment(out var item, out var absoluteSegments, out var segmentIndex)) return;

            var selectedSegment = absoluteSegments[segmentIndex];

            SaveStateForUndo(nameof(ConvertSelectedBezierSegmentToCurve_Click));

            var direction = selectedSegment.End - selectedSegment.Start;
            double length = direction.Length;
            // A chord of 0.001 or less has no usable direction to build a perpendicular from.
            if (length <= 0.001)
            {
                UpdateStatus("Nodi e curve: segmento troppo corto per essere convertito in curva.");
                return;
            }

            // Both controls are pushed to the same side of the chord, giving a single bulge. The
            // offset is 12% of the length, at least 3 and at most 18. Example:
            // length 100 gives 12, and length 10 gives 3.
            var normal = new Vector(-direction.Y, direction.X);
            normal.Normalize();
            double offset = Math.Min(18.0, Math.Max(3.0, length * 0.12));

            selectedSegment.Control1 = InterpolatePoint(selectedSegment.Start, selectedSegment.End, 0.3333333333333333) + normal * offset;
            selectedSegment.Control2 = InterpolatePoint(selectedSegment.Start, selectedSegment.End, 0.6666666666666666) + normal * offset;

            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, 16);
            SelectItem(item);
            SelectBezierSegment(segmentIndex, _selectedBezierSegmentT);
            ApplyItemToVisual(item);
            UpdateInspector();
            UpdateOperationPanelUI();
            UpdateStatus(Loc.F("Status.123",
                $"Nodi e curve: segmento {segmentIndex + 1} convertito in curva."));
        }

        /// <summary>
        /// Inserts a node at the stored parameter on the selected segment. With four-way symmetry
        /// on, the symmetry helper is tried first; if it succeeds, the new node and its mirrored
        /// copies become the node selection. Otherwise the segment is split at t into two halves
        /// that trace the same curve, and a Smooth mode is inserted for the new node.
        /// </summary>
        private void InsertBezierNodeOnSelectedSegment_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedBezierPathSegment(out var item, out var absoluteSegments, out var segmentIndex)) return;

            var source = absoluteSegments[segmentIndex];
            // Clamping keeps the new node away from the segment ends so that neither half is
            // degenerate. Example: a parameter of 0.99 splits at 0.95.
            double t = Math.Clamp(_selectedBezierSegmentT, 0.05, 0.95);

            if (item.FourWaySymmetryEnabled)
            {
                SaveStateForUndo(nameof(InsertBezierNodeOnSelectedSegment_Click));

                if (TryInsertFourWaySymmetryBezierNodeOnSegment(item, absoluteSegments, segmentIndex, t, out int symmetryInsertedNodeIndex))
                {
                    SelectItem(item);
                    ClearSelectedBezierSegment();
                    _selectedNodeIndices.Clear();

                    // A negative index means the helper inserted the nodes but reported no main
                    // node to make active.
                    if (symmetryInsertedNodeIndex >= 0)
                    {
                        _activeNodeIndex = symmetryInsertedNodeIndex;
                        // The node count is read again from item.BezierSegments, and the helper's
                        // set of mirrored indices is added to the selection.
                        var mainSymmetryNodes = ExpandFourWaySymmetryNodeIndices(item, new HashSet<int> { symmetryInsertedNodeIndex }, GetBezierNodeCount(item.BezierSegments, item.IsClosedPolyline));
                        foreach (var mainSymmetryNode in mainSymmetryNodes.OrderBy(index => index))
                        {
                            _selectedNodeIndices.Add(mainSymmetryNode);
                        }
                    }

                    ApplyItemToVisual(item);
                    RefreshSelectionVisuals();
                    UpdateInspector();
                    UpdateOperationPanelUI();
                    QueueSkiaWorkspaceRenderRefresh();
                    UpdateStatus(Loc.F("Status.124", $"Nodi e curve: Simmetria 4, nodo inserito e clonato sui lati specchiati."));
                    return;
                }
            }

            SplitCubicBezier(source, t, out var left, out var right);

            SaveStateForUndo(nameof(InsertBezierNodeOnSelectedSegment_Click));

            // The left half replaces the source and the right half follows it, so later segments
            // move up by one index.
            absoluteSegments[segmentIndex] = left;
            absoluteSegments.Insert(segmentIndex + 1, right);
            // Brings the modes list in line with the current node count, using Smooth as the
            // default, before the new node's entry is inserted.
            EnsureBezierNodeModesForBezierItem(item, MainWindow.BezierNodeMode.Smooth);
            // The new node lies between segments segmentIndex and segmentIndex+1, so its index is
            // segmentIndex+1; Min keeps the insert valid if the modes list is shorter than that.
            int newNodeIndex = Math.Min(segmentIndex + 1, item.BezierNodeModes.Count);
            item.BezierNodeModes.Insert(newNodeIndex, MainWindow.BezierNodeMode.Smooth);
            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, 16);
            SelectItem(item);
            SelectBezierSegment(segmentIndex + 1, 0.5);

            // The active node is found by position: the point in the item's absolute polyline
            // points closest to the split point left.End.
            int activeNodeIndex = FindClosestPointIndex(GetAbsolutePolylinePoints(item), left.End);
            _selectedNodeIndices.Clear();
            if (activeNodeIndex >= 0)
            {
                _activeNodeIndex = activeNodeIndex;
                _selectedNodeIndices.Add(activeNodeIndex);
            }

            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.125",
                $"Nodi e curve: nodo inserito sul segmento {segmentIndex + 1}."));
        }

        /// <summary>
        /// Checks that a curve path is selected, picks a node from the selection and hands it to
        /// the removal routine, which sets its own status messages.
        /// </summary>
        private void DeleteSelectedBezierNodePreserveCurve_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Kind != MainWindow.WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
            {
                UpdateStatus("Nodi e curve: seleziona un nodo di un percorso con curve.");
                return;
            }

            int nodeIndex = GetActiveBezierNodeIndexFromSelection(_selectedItem);
            if (nodeIndex < 0)
            {
                UpdateStatus("Nodi e curve: seleziona un nodo reale della curva da eliminare.");
                return;
            }

            TryDeleteBezierNodePreservingCurve(_selectedItem, nodeIndex);
        }

        /// <summary>
        /// Returns _activeNodeIndex when it is in range, otherwise the lowest selected index in
        /// range, otherwise -1. Example: active 9, node count 5 and selection {3, 1} give 1.
        /// </summary>
        private int GetActiveBezierNodeIndexFromSelection(MainWindow.WorkspaceItem item)
        {
            int nodeCount = GetBezierNodeCount(item.BezierSegments, item.IsClosedPolyline);

            if (_activeNodeIndex >= 0 && _activeNodeIndex < nodeCount)
            {
                return _activeNodeIndex;
            }

            foreach (int index in _selectedNodeIndices.OrderBy(index => index))
            {
                if (index >= 0 && index < nodeCount)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes a node by merging its two neighbouring segments into one. The merged segment
        /// keeps the first segment's start and Control1 and the second's Control2 and end, so the
        /// outer handles survive. On an open path, an end node drops its only segment instead. With
        /// four-way symmetry on, the symmetry helper is tried first; if it returns false, the
        /// single node is removed. At the minimum node count it sets a status message and returns
        /// false.
        /// </summary>
        private bool TryDeleteBezierNodePreservingCurve(MainWindow.WorkspaceItem item, int nodeIndex)
        {
            if (item.FourWaySymmetryEnabled && TryDeleteFourWaySymmetryBezierNodesPreservingCurve(item, nodeIndex))
            {
                return true;
            }

            var absoluteSegments = GetAbsoluteBezierSegments(item);
            int nodeCount = GetBezierNodeCount(absoluteSegments, item.IsClosedPolyline);
            // Deleting must leave at least this many nodes, so a closed path with 3 nodes or an
            // open one with 2 is refused.
            int minimumNodes = item.IsClosedPolyline ? 3 : 2;

            if (nodeCount <= minimumNodes)
            {
                UpdateStatus(item.IsClosedPolyline
                    ? "Nodi e curve: un percorso chiuso deve mantenere almeno 3 nodi."
                    : "Nodi e curve: un percorso aperto deve mantenere almeno 2 nodi.");
                return false;
            }

            SaveStateForUndo(nameof(TryDeleteBezierNodePreservingCurve));

            if (!item.IsClosedPolyline)
            {
                // The check is <= 0, so a negative index also removes the first segment.
                if (nodeIndex <= 0)
                {
                    // Elimina il primo nodo: rimuove il primo segmento.
                    absoluteSegments.RemoveAt(0);
                }
                else if (nodeIndex >= nodeCount - 1)
                {
                    // Elimina l'ultimo nodo: rimuove l'ultimo segmento.
                    absoluteSegments.RemoveAt(absoluteSegments.Count - 1);
                }
                else
                {
                    // Unisce i segmenti che si trovano prima e dopo il nodo.
                    var incoming = absoluteSegments[nodeIndex - 1];
                    var outgoing = absoluteSegments[nodeIndex];

                    // Example: for nodes A, B, C with segments A→B and B→C, deleting B leaves A→C
                    // with A's outgoing handle and C's incoming handle.
                    incoming.Control2 = outgoing.Control2;
                    incoming.End = outgoing.End;
                    absoluteSegments[nodeIndex - 1] = incoming;
                    absoluteSegments.RemoveAt(nodeIndex);
                }
            }
            else
            {
                // Percorso chiuso: i nodi sono tanti quanti i segmenti.
                int incomingIndex = ((nodeIndex - 1) % absoluteSegments.Count + absoluteSegments.Count) % absoluteSegments.Count;
                // Example: with 4 segments and node 0, segment 3 is extended to the end of segment
                // 0 and segment 0 is removed, so the path now starts at the former node 1.
                int outgoingIndex = nodeIndex % absoluteSegments.Count;

                var incoming = absoluteSegments[incomingIndex];
                var outgoing = absoluteSegments[outgoingIndex];

                incoming.Control2 = outgoing.Control2;
                incoming.End = outgoing.End;
                absoluteSegments[incomingIndex] = incoming;
                absoluteSegments.RemoveAt(outgoingIndex);
            }

            // The guard covers a modes list shorter than the node count.
            if (nodeIndex >= 0 && nodeIndex < item.BezierNodeModes.Count)
            {
                item.BezierNodeModes.RemoveAt(nodeIndex);
            }

            ApplyBezierSegmentsToPolylineItem(item, absoluteSegments, item.IsClosedPolyline, 16);
            SelectItem(item);
            ClearSelectedBezierSegment();
            _selectedNodeIndices.Clear();
            // Node indices shift after a removal, so the node and segment selection is cleared
            // rather than kept.
            _activeNodeIndex = -1;
            ApplyItemToVisual(item);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.126",
                $"Nodi e curve: nodo {nodeIndex + 1} eliminato mantenendo la curva il più possibile continua."));
            return true;
        }

        /// <summary>
        /// Linear interpolation: t=0 gives from and t=1 gives to; values outside 0..1 extrapolate
        /// along the same line.
        /// </summary>
        private static Point InterpolatePoint(Point from, Point to, double t)
        {
            return new Point(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
        }

        /// <summary>
        /// Splits a cubic at t with de Casteljau's construction: three first-level points, two
        /// second-level points, and one point on the curve. Example: at t=0.5, the straight segment
        /// (0,0),(10,0),(20,0),(30,0) splits at (15,0), with left controls (5,0),(10,0) and right
        /// controls (20,0),(25,0).
        /// </summary>
        private static void SplitCubicBezier(
            MainWindow.BezierPathSegment source,
            double t,
            out MainWindow.BezierPathSegment left,
            out MainWindow.BezierPathSegment right)
        {
            Point startToControl1 = InterpolatePoint(source.Start, source.Control1, t);
            Point control1ToControl2 = InterpolatePoint(source.Control1, source.Control2, t);
            Point control2ToEnd = InterpolatePoint(source.Control2, source.End, t);
            Point leftControl2 = InterpolatePoint(startToControl1, control1ToControl2, t);
            Point rightControl1 = InterpolatePoint(control1ToControl2, control2ToEnd, t);
            Point splitPoint = InterpolatePoint(leftControl2, rightControl1, t);

            left = new MainWindow.BezierPathSegment
            {
                Start = source.Start,
                Control1 = startToControl1,
                Control2 = leftControl2,
                End = splitPoint
            };
            right = new MainWindow.BezierPathSegment
            {
                Start = splitPoint,
                Control1 = rightControl1,
                Control2 = control2ToEnd,
                End = source.End
            };
        }

        /// <summary>
        /// Turns the selected curve path into editable straight polyline points sampled from its
        /// curves and clears its node modes.
        /// </summary>
        private void FlattenSelectedBezierPath_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Kind != MainWindow.WorkspaceItemKind.Polyline)
            {
                UpdateStatus("Nodi e curve: seleziona un percorso con curve da appiattire.");
                return;
            }

            if (_selectedItem.BezierSegments.Count == 0)
            {
                UpdateStatus("Nodi e curve: il percorso selezionato non contiene curve.");
                return;
            }

            // Each segment is flattened with 12 samples.
            var flatPoints = FlattenBezierSegmentsToAbsolutePoints(_selectedItem, 12);
            // Fewer than two points means every sample fell within 0.001 of the previous one.
            if (flatPoints.Count < 2)
            {
                UpdateStatus("Nodi e curve: curva troppo piccola per essere convertita in linee.");
                return;
            }

            SaveStateForUndo(nameof(FlattenSelectedBezierPath_Click));

            SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(flatPoints, _selectedItem.IsClosedPolyline), _selectedItem.IsClosedPolyline);
            _selectedItem.BezierNodeModes.Clear();
            ClearNodeSelection();
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.127",
                $"Nodi e curve: curve appiattite in {flatPoints.Count} punti lineari editabili."));
        }

        /// <summary>
        /// Builds curves through the points in the Catmull-Rom manner: control1 = p0 + (p1 -
        /// previous)·s/6 and control2 = p1 - (next - p0)·s/6, with s clamped to 0..1. With s=0 the
        /// controls lie on the endpoints and the segments are straight. Example: open points
        /// (0,0),(6,0),(12,6) with s=1 give a first segment with controls (1,0) and (4,-1).
        /// </summary>
        private static List<MainWindow.BezierPathSegment> BuildSmoothBezierSegmentsFromAbsolutePoints(
            IReadOnlyList<Point> points,
            bool isClosed,
            double strength)
        {
            var segments = new List<MainWindow.BezierPathSegment>();
            if (points.Count < 2) return segments;

            double clampedStrength = Math.Clamp(strength, 0, 1);
            int pairCount = isClosed ? points.Count : points.Count - 1;

            for (int index = 0; index < pairCount; index++)
            {
                Point p0 = points[index];
                Point p1 = points[(index + 1) % points.Count];

                // On an open path the first segment has no point before it, so p0 stands in and
                // the start tangent runs only toward p1.
                Point previous = index == 0
                    ? (isClosed ? points[points.Count - 1] : p0)
                    : points[index - 1];

                // Past the end of an open path, p1 stands in for the missing next point.
                Point next = index + 2 < points.Count
                    ? points[index + 2]
                    : (isClosed ? points[(index + 2) % points.Count] : p1);

                var tangent0 = p1 - previous;
                var tangent1 = next - p0;

                Point control1 = p0 + tangent0 * (clampedStrength / 6.0);
                Point control2 = p1 - tangent1 * (clampedStrength / 6.0);

                segments.Add(new MainWindow.BezierPathSegment
                {
                    Start = p0,
                    Control1 = control1,
                    Control2 = control2,
                    End = p1
                });
            }

            return segments;
        }

        /// <summary>
        /// Stores absolute segments in the item. The bounding box of all control points becomes X,
        /// Y, Width and Height, the segments are stored relative to it, node modes are ensured, and
        /// PolylinePoints are resampled. An empty list leaves the item untouched. Example: segments
        /// spanning x 10..50 at y 20 give X=10, Y=20, Width 40 and Height 0.1.
        /// </summary>
        private static void ApplyBezierSegmentsToPolylineItem(
            MainWindow.WorkspaceItem item,
            IReadOnlyList<MainWindow.BezierPathSegment> absoluteSegments,
            bool isClosed,
            int samplesPerSegment)
        {
            if (absoluteSegments.Count == 0) return;

            var controlPoints = new List<Point>();
            foreach (var segment in absoluteSegments)
            {
                controlPoints.Add(segment.Start);
                controlPoints.Add(segment.Control1);
                controlPoints.Add(segment.Control2);
                controlPoints.Add(segment.End);
            }

            // The control points enclose the curve, so their bounds also contain every sampled
            // point.
            double minX = controlPoints.Min(point => point.X);
            double minY = controlPoints.Min(point => point.Y);
            double maxX = controlPoints.Max(point => point.X);
            double maxY = controlPoints.Max(point => point.Y);

            item.X = minX;
            item.Y = minY;
            // The 0.1 floor gives a perfectly horizontal or vertical path a nonzero size.
            item.Width = Math.Max(0.1, maxX - minX);
            item.Height = Math.Max(0.1, maxY - minY);
            item.IsClosedPolyline = isClosed;
            item.BezierSegments = absoluteSegments.Select(segment => new MainWindow.BezierPathSegment
            {
                Start = new Point(segment.Start.X - minX, segment.Start.Y - minY),
                Control1 = new Point(segment.Control1.X - minX, segment.Control1.Y - minY),
                Control2 = new Point(segment.Control2.X - minX, segment.Control2.Y - minY),
                End = new Point(segment.End.X - minX, segment.End.Y - minY)
            }).ToList();
            EnsureBezierNodeModesForBezierItem(item, MainWindow.BezierNodeMode.Smooth);

            // At least 3 samples per segment are used whatever the caller passes.
            var flatAbsolutePoints = FlattenAbsoluteBezierSegments(absoluteSegments, Math.Max(3, samplesPerSegment), isClosed);
            item.PolylinePoints = flatAbsolutePoints
                .Select(point => new Point(point.X - minX, point.Y - minY))
                .ToList();
        }

        /// <summary>
        /// Converts the item's relative segments to absolute coordinates by adding item.X and
        /// item.Y, then samples them with at least 3 points per segment.
        /// </summary>
        private static List<Point> FlattenBezierSegmentsToAbsolutePoints(MainWindow.WorkspaceItem item, int samplesPerSegment)
        {
            var absoluteSegments = item.BezierSegments.Select(segment => new MainWindow.BezierPathSegment
            {
                Start = new Point(item.X + segment.Start.X, item.Y + segment.Start.Y),
                Control1 = new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y),
                Control2 = new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y),
                End = new Point(item.X + segment.End.X, item.Y + segment.End.Y)
            }).ToList();

            return FlattenAbsoluteBezierSegments(absoluteSegments, Math.Max(3, samplesPerSegment), item.IsClosedPolyline);
        }

        /// <summary>
        /// Samples each segment at t = k/n for k = 1..n and adds the very first start point once,
        /// so a connected segment's start comes from the previous segment's t=1 sample. Points
        /// within 0.001 of the last kept point are dropped. Example: two connected segments with 12
        /// samples each give 1 + 12 + 12 = 25 points.
        /// </summary>
        private static List<Point> FlattenAbsoluteBezierSegments(
            IReadOnlyList<MainWindow.BezierPathSegment> segments,
            int samplesPerSegment,
            bool isClosed)
        {
            var points = new List<Point>();

            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                var segment = segments[segmentIndex];

                if (segmentIndex == 0)
                {
                    points.Add(segment.Start);
                }

                for (int sampleIndex = 1; sampleIndex <= samplesPerSegment; sampleIndex++)
                {
                    double t = sampleIndex / (double)samplesPerSegment;
                    var point = EvaluateCubicBezier(segment.Start, segment.Control1, segment.Control2, segment.End, t);

                    if (points.Count == 0 || (points[points.Count - 1] - point).Length > 0.0010)
                    {
                        points.Add(point);
                    }
                }
            }

            // On a closed path the last sample repeats the first point, so it is dropped; the
            // Count > 2 check leaves very small results intact.
            if (isClosed && points.Count > 2 && (points[0] - points[points.Count - 1]).Length <= 0.0010)
            {
                points.RemoveAt(points.Count - 1);
            }

            return points;
        }

        /// <summary>
        /// Merges a run of selected nodes with consecutive indices into one node at their average
        /// position, stored at the lowest index. Indices must be consecutive as numbers, so on a
        /// closed path a run that wraps from the last node to the first is refused. Example: nodes
        /// 2, 3, 4 at (0,0), (3,0), (6,3) become one node 2 at (3,1).
        /// </summary>
        private void WeldSelectedNodes_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedEditableNodePath(out var item)) return;

            var points = GetAbsolutePolylinePoints(item);
            NormalizeSelectedNodeIndices(points.Count);

            var selectedIndices = _selectedNodeIndices
                .Where(index => index >= 0 && index < points.Count)
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            if (selectedIndices.Count < 2)
            {
                UpdateStatus("Nodi: seleziona almeno due nodi consecutivi da saldare.");
                return;
            }

            bool isConsecutive = true;
            for (int index = 1; index < selectedIndices.Count; index++)
            {
                if (selectedIndices[index] != selectedIndices[index - 1] + 1)
                {
                    isConsecutive = false;
                    break;
                }
            }

            if (!isConsecutive)
            {
                UpdateStatus("Nodi: è possibile saldare solo nodi consecutivi nello stesso percorso.");
                return;
            }

            int minimumPoints = item.IsClosedPolyline ? 3 : 2;
            // Welding k nodes leaves Count - k + 1. Example: a closed 4-point path may weld 2
            // nodes (3 remain) but not 3 (2 would remain).
            if (points.Count - selectedIndices.Count + 1 < minimumPoints)
            {
                UpdateStatus(item.IsClosedPolyline
                    ? "Nodi: un percorso chiuso deve mantenere almeno 3 nodi dopo la saldatura."
                    : "Nodi: un percorso aperto deve mantenere almeno 2 nodi dopo la saldatura.");
                return;
            }

            var averagePoint = new Point(
                selectedIndices.Average(index => points[index].X),
                selectedIndices.Average(index => points[index].Y));

            int targetIndex = selectedIndices[0];
            bool changed = false;

            if ((points[targetIndex] - averagePoint).Length > 0.0001)
            {
                points[targetIndex] = averagePoint;
                changed = true;
            }

            // Removing in descending order keeps the indices that are still to be removed valid.
            foreach (int index in selectedIndices.Skip(1).OrderByDescending(index => index))
            {
                points.RemoveAt(index);
                changed = true;
            }

            if (!changed)
            {
                UpdateStatus("Nodi: i nodi selezionati sono già saldati.");
                return;
            }

            SaveStateForUndo(nameof(WeldSelectedNodes_Click));
            SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);
            ApplyItemToVisual(item);
            SelectItem(item);

            var updatedPoints = GetAbsolutePolylinePoints(item);
            // The active index is clamped into the new range. Example: target 5 with 4 points left
            // gives 3.
            _activeNodeIndex = updatedPoints.Count == 0
                ? -1
                : Math.Max(0, Math.Min(targetIndex, updatedPoints.Count - 1));

            _selectedNodeIndices.Clear();
            if (_activeNodeIndex >= 0)
            {
                _selectedNodeIndices.Add(_activeNodeIndex);
            }

            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(Loc.F("Status.128",
                $"Saldati {selectedIndices.Count} nodi in un unico nodo."));
        }

        /// <summary>
        /// Reverses the point order and moves the active node with it: index i becomes Count-1-i.
        /// Example: with 5 points, active node 1 becomes 3.
        /// </summary>
        private void ReverseSelectedPath_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedEditableNodePath(out var item)) return;

            var points = GetAbsolutePolylinePoints(item);
            if (points.Count < 2)
            {
                UpdateStatus("Nodi: percorso troppo piccolo per invertire la direzione.");
                return;
            }

            SaveStateForUndo(nameof(ReverseSelectedPath_Click));

            points.Reverse();

            int reversedActiveIndex = _activeNodeIndex >= 0
                ? (points.Count - 1 - _activeNodeIndex)
                : -1;

            ApplyNodePathMutation(item, points, item.IsClosedPolyline, reversedActiveIndex, "Direzione percorso invertita.");
        }

        /// <summary>
        /// Asks for a tolerance, simplifies the path with it, and keeps the active node on the
        /// surviving point nearest to its old position.
        /// </summary>
        private void SimplifySelectedPath_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedEditableNodePath(out var item)) return;

            var points = GetAbsolutePolylinePoints(item);

            int minimumPoints = item.IsClosedPolyline ? 3 : 2;
            if (points.Count <= minimumPoints)
            {
                UpdateStatus("Percorso troppo corto: non ci sono nodi da semplificare.");
                return;
            }

            if (!TryAskSimplifyTolerance(out double tolerance))
            {
                return;
            }

            var simplifiedPoints = SimplifyPolylineByTolerance(points, item.IsClosedPolyline, tolerance);
            // When nothing is removed, no undo state is saved and the item is not changed.
            if (simplifiedPoints.Count >= points.Count)
            {
                UpdateStatus("Semplificazione percorso: nessun nodo eliminato con questa tolleranza.");
                return;
            }

            SaveStateForUndo(nameof(SimplifySelectedPath_Click));

            // The old active position is matched against the simplified points; when there is no
            // valid active node, the first simplified point is used.
            var activePoint = _activeNodeIndex >= 0 && _activeNodeIndex < points.Count
                ? points[_activeNodeIndex]
                : simplifiedPoints[0];

            int activeIndex = FindNearestPointIndex(simplifiedPoints, activePoint);
            int removedCount = points.Count - simplifiedPoints.Count;
            ApplyNodePathMutation(
                item,
                simplifiedPoints,
                item.IsClosedPolyline,
                activeIndex,
                $"Percorso semplificato: rimossi {removedCount} nodi.");
        }
    

        // Starts from the path simplification tolerance of imports, in its 0.001..5 mm range.
        private bool TryAskSimplifyTolerance(out double tolerance)
        {
            return TryPromptConstructionNumericValue(
                "Semplifica percorso",
                "Tolleranza",
                _uiPreferences.ImportSimplificationToleranceMm,
                0.001,
                5.0,
                "mm",
                out tolerance);
        }

        // Index of the point closest to target; -1 for an empty list.
        private static int FindNearestPointIndex(IReadOnlyList<Point> points, Point target)
        {
            // Only a strictly smaller distance replaces the best, so on a tie the earlier index
            // wins. Squared length keeps the same order without a square root.
            var bestIndex = -1;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < points.Count; i++)
            {
                var distance = (points[i] - target).LengthSquared;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }
    }
}
