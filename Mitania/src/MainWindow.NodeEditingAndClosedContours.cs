/*
 * Turns pointer presses and drags in node-edit mode into edits of vector outlines, and supplies
 * the geometry helpers that closed contours rely on. BeginNodeEdit decides what a press means: a
 * Bézier handle, a node, a curve segment, an empty area or a different item. Text is first turned
 * into outline polylines and other shapes into editable polylines. A press on a node records the
 * start position of every node being dragged in _nodeDragStartPoints, sets NodeDrag mode and
 * captures the mouse. MoveActiveNodeToPoint then moves every selected node by the active node's
 * offset, measured from those recorded starts. The static helpers cover polygon area, segment
 * crossings, path walking, bounds, and point insertion on closed outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles a press in node-edit mode, trying targets in a fixed priority, and returns as
        /// soon as one of them claims the press. toggleNodeSelection adds or removes the hit node
        /// from the multi-selection instead of starting a drag. Only branches that start a drag
        /// leave the window in NodeDrag mode with the mouse captured.
        /// </summary>
        private void BeginNodeEdit(System.Windows.Point canvasPoint, bool toggleNodeSelection)
        {
            // Fast path for a Bézier polyline that is already selected: handles are tested before
            // nodes, and nodes before segments, so a handle lying on top of its node wins.
            if (_selectedItem != null && _selectedItem.Kind == WorkspaceItemKind.Polyline && _selectedItem.BezierSegments.Count > 0)
            {
                if (TryFindBezierHandleAtPoint(_selectedItem, canvasPoint, out int selectedHandleSegmentIndex, out BezierHandleKind selectedHandleKind))
                {
                    BeginBezierHandleDrag(canvasPoint, selectedHandleSegmentIndex, selectedHandleKind);
                    return;
                }

                if (TryFindBezierNodeIndex(_selectedItem, canvasPoint, NodePickupHitDistance, out int selectedBezierNodeIndex))
                {
                    // Re-selecting the same item keeps it current while the node selection below
                    // changes.
                    SelectItem(_selectedItem);
                    if (toggleNodeSelection)
                    {
                        ToggleNodeSelection(selectedBezierNodeIndex);
                        RefreshSelectionVisuals();
                        QueueSkiaWorkspaceRenderRefresh();
                        UpdateStatus(_selectedNodeIndices.Count == 0
                            ? "Nodi e curve: nessun nodo selezionato."
                            : $"Nodi e curve: {_selectedNodeIndices.Count} nodo/i selezionati. Trascina il nodo o le maniglie per modificare la curva.");
                    }
                    else
                    {
                        // Pressing a node outside the selection replaces the selection with that
                        // node alone. Pressing one already selected keeps the group and only makes
                        // it active, so the whole group drags together.
                        if (!_selectedNodeIndices.Contains(selectedBezierNodeIndex))
                        {
                            SelectSingleNode(selectedBezierNodeIndex);
                        }
                        else
                        {
                            _activeNodeIndex = selectedBezierNodeIndex;
                        }

                        // Records the absolute start position of each node about to be dragged,
                        // keyed by node index. Indices outside the current node count are dropped
                        // so the lookup cannot overrun the list.
                        List<System.Windows.Point> oldBezierNodePoints = GetAbsoluteBezierNodePoints(_selectedItem);
                        _nodeDragStartPoints = GetNodeDragSelectionIndices(oldBezierNodePoints.Count)
                            .Where(index => index >= 0 && index < oldBezierNodePoints.Count)
                            .ToDictionary(index => index, index => oldBezierNodePoints[index]);
                        _interactionMode = WorkspaceInteractionMode.NodeDrag;
                        // The press is kept in both canvas and screen coordinates. The movement
                        // and undo flags start false, so the drag starts out with no movement and
                        // no undo snapshot.
                        _nodeDragStartCanvasPoint = canvasPoint;
                        _nodeDragStartViewportPoint = CanvasToScreen(canvasPoint);
                        _nodeDragMovementStarted = false;
                        _nodeDragUndoCaptured = false;
                        // Capturing the mouse keeps move and release events coming to the canvas
                        // even when the pointer leaves it during the drag.
                        WorkspaceCanvas.CaptureMouse();
                        Mouse.OverrideCursor = NodeEditCursor;
                        RefreshSelectionVisuals();
                        QueueSkiaWorkspaceRenderRefresh();
                        UpdateStatus(Loc.F("Status.112", $"Nodi e curve: nodo {selectedBezierNodeIndex + 1} selezionato. Le maniglie restano attive; trascina il nodo per spostarlo."));
                    }
                    return;
                }

                // A press within 5.0 units of a curve segment, but not on a node, selects that
                // segment at parameter t.
                if (TryFindBezierSegmentAtPoint(_selectedItem, canvasPoint, 5.0, out int bezierSegmentIndex, out double bezierSegmentT))
                {
                    SelectBezierSegmentAtPoint(_selectedItem, canvasPoint, bezierSegmentT, bezierSegmentIndex);
                    return;
                }
            }

            // Nothing on the selected Bézier path was hit, so the press is hit-tested against
            // every item.
            WorkspaceItem clickedItem = GetItemAtCanvasPoint(canvasPoint);
            if (clickedItem == null)
            {
                // An empty press while a polyline is selected starts a box selection and keeps
                // that item. Otherwise everything is deselected.
                if (_selectedItem != null && _selectedItem.Kind == WorkspaceItemKind.Polyline)
                {
                    BeginSelectionBox(canvasPoint, toggleNodeSelection);
                    return;
                }

                SelectItem(null);
                ClearNodeSelection();
                return;
            }

            // Locked items and images can be selected, but node editing does not start on them.
            if (IsItemLocked(clickedItem))
            {
                SelectItem(clickedItem);
                ClearNodeSelection();
                UpdateStatus(Loc.F("Status.113", $"'{clickedItem.Name ?? clickedItem.KindLabel}' è bloccato."));
                return;
            }

            if (clickedItem.Kind == WorkspaceItemKind.Image)
            {
                SelectItem(clickedItem);
                ClearNodeSelection();
                UpdateStatus("I nodi funzionano su linee e forme vettoriali.");
                return;
            }

            // Pressing the polyline that is already selected changes nothing yet. Any other item
            // may be converted below, so an undo snapshot is taken before it is changed.
            bool alreadySelected = ReferenceEquals(clickedItem, _selectedItem) && clickedItem.Kind == WorkspaceItemKind.Polyline;
            bool mutationCaptured = false;
            if (!alreadySelected)
            {
                SaveStateForUndo("BeginNodeEdit");
                mutationCaptured = true;
            }

            // Text is replaced by outline polylines, and the contour with a vertex nearest the
            // press becomes the item to edit. The undo snapshot taken above covers this
            // replacement.
            if (clickedItem.Kind == WorkspaceItemKind.Text)
            {
                List<WorkspaceItem> convertedTextItems = ConvertTextItemToEditableClosedPolylines(clickedItem);
                if (convertedTextItems.Count == 0)
                {
                    SelectItem(clickedItem);
                    ClearNodeSelection();
                    UpdateStatus("Non sono riuscito a convertire il testo in contorni editabili.");
                    return;
                }

                WorkspaceItem nearestTextContour = GetNearestItemToCanvasPoint(convertedTextItems, canvasPoint);
                if (nearestTextContour == null)
                {
                    SelectItem(null);
                    ClearNodeSelection();
                    UpdateStatus("Contorni del testo creati, ma non ho trovato un contorno valido da modificare.");
                    return;
                }

                clickedItem = nearestTextContour;
            }

            // Converts shapes to an editable polyline. When the result is not the current
            // selection, the press only selects it and returns, so the first press on an object
            // never moves a node.
            WorkspaceItem editableItem = ConvertItemToEditablePolyline(clickedItem);
            bool switchedEditableItem = !ReferenceEquals(editableItem, _selectedItem);
            if (switchedEditableItem)
            {
                SelectItem(editableItem);
                ClearNodeSelection();
                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
                UpdateStatus("Nodi: oggetto selezionato. Clicca su un nodo per modificarlo; il primo click non sposta più la forma.");
                return;
            }

            // A converted or already selected path with Bézier segments follows the same node,
            // toggle and segment rules as the fast path above.
            if (editableItem.Kind == WorkspaceItemKind.Polyline && editableItem.BezierSegments.Count > 0)
            {
                if (TryFindBezierNodeIndex(editableItem, canvasPoint, NodePickupHitDistance, out int bezierNodeIndex))
                {
                    SelectItem(editableItem);
                    if (switchedEditableItem || !toggleNodeSelection)
                    {
                        if (!_selectedNodeIndices.Contains(bezierNodeIndex) || switchedEditableItem)
                        {
                            SelectSingleNode(bezierNodeIndex);
                        }
                        else
                        {
                            _activeNodeIndex = bezierNodeIndex;
                        }
                    }
                    else
                    {
                        ToggleNodeSelection(bezierNodeIndex);
                        RefreshSelectionVisuals();
                        QueueSkiaWorkspaceRenderRefresh();
                        UpdateStatus(_selectedNodeIndices.Count == 0
                            ? "Nodi e curve: nessun nodo selezionato."
                            : $"Nodi e curve: {_selectedNodeIndices.Count} nodo/i selezionati.");
                        return;
                    }

                    // Same start-position snapshot as in the fast path. The undo flag stays false,
                    // so no snapshot has yet been taken for the Bézier drag.
                    List<System.Windows.Point> oldBezierNodePoints = GetAbsoluteBezierNodePoints(editableItem);
                    _nodeDragStartPoints = GetNodeDragSelectionIndices(oldBezierNodePoints.Count)
                        .Where(index => index >= 0 && index < oldBezierNodePoints.Count)
                        .ToDictionary(index => index, index => oldBezierNodePoints[index]);
                    _interactionMode = WorkspaceInteractionMode.NodeDrag;
                    _nodeDragStartCanvasPoint = canvasPoint;
                    _nodeDragStartViewportPoint = CanvasToScreen(canvasPoint);
                    _nodeDragMovementStarted = false;
                    _nodeDragUndoCaptured = false;
                    WorkspaceCanvas.CaptureMouse();
                    Mouse.OverrideCursor = NodeEditCursor;
                    RefreshSelectionVisuals();
                    QueueSkiaWorkspaceRenderRefresh();
                    UpdateStatus(Loc.F("Status.114", $"Nodi e curve: nodo {bezierNodeIndex + 1} selezionato. Le maniglie restano visibili."));
                    return;
                }

                if (TryFindBezierSegmentAtPoint(editableItem, canvasPoint, 5.0, out int bezierSegmentIndex, out double bezierSegmentT))
                {
                    SelectBezierSegmentAtPoint(editableItem, canvasPoint, bezierSegmentT, bezierSegmentIndex);
                    return;
                }

                // The press hit the item but none of its real nodes or segments, so only the item
                // stays selected and the node selection is cleared.
                SelectItem(editableItem);
                ClearNodeSelection();
                UpdateStatus("Nodi e curve: clicca sui nodi reali o sulle maniglie. I punti campionati della curva non vengono più trattati come nodi finti.");
                return;
            }

            // Plain polyline: an existing node within NodePickupHitDistance is used if there is
            // one. Otherwise a new node is inserted where the press lies within 5.0 units of an
            // edge.
            if (!TryFindExistingNodeIndex(editableItem, canvasPoint, NodePickupHitDistance, out int nodeIndex))
            {
                // The outputs are thrown away because only whether an edge is near matters here;
                // InsertNodeAtPoint places the node itself.
                if (!TryFindPolylineSegmentInsertionPoint(editableItem, canvasPoint, 5.0, out int _, out System.Windows.Point _))
                {
                    SelectItem(editableItem);
                    ClearNodeSelection();
                    UpdateStatus("Nodi: clicca su un nodo per selezionarlo/spostarlo, Shift+click per aggiungerlo, oppure trascina a vuoto per selezione a box.");
                    return;
                }

                SaveStateForUndo("BeginNodeEdit");
                mutationCaptured = true;
                // The inserted node is marked as a switch so the code below makes it the only
                // selected node, ready to drag.
                nodeIndex = InsertNodeAtPoint(editableItem, canvasPoint);
                switchedEditableItem = true;
            }

            // A negative index means no node could be placed, so the item stays selected with no
            // node selection.
            if (nodeIndex < 0)
            {
                SelectItem(editableItem);
                ClearNodeSelection();
                return;
            }

            SelectItem(editableItem);
            if (switchedEditableItem || !toggleNodeSelection)
            {
                if (!_selectedNodeIndices.Contains(nodeIndex) || switchedEditableItem)
                {
                    SelectSingleNode(nodeIndex);
                }
                else
                {
                    _activeNodeIndex = nodeIndex;
                }
            }
            else
            {
                ToggleNodeSelection(nodeIndex);
                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
                UpdateStatus(_selectedNodeIndices.Count == 0
                    ? "Nodi: nessun nodo selezionato."
                    : $"Nodi: {_selectedNodeIndices.Count} nodo/i selezionati.");
                return;
            }
            // Start positions for every dragged node, indexed into the current absolute vertex
            // list.
            List<System.Windows.Point> oldNodePoints = GetAbsolutePolylinePoints(editableItem);
            _nodeDragStartPoints = GetNodeDragSelectionIndices(oldNodePoints.Count)
                .ToDictionary(index => index, index => oldNodePoints[index]);
            _interactionMode = WorkspaceInteractionMode.NodeDrag;
            _nodeDragStartCanvasPoint = canvasPoint;
            _nodeDragStartViewportPoint = CanvasToScreen(canvasPoint);
            _nodeDragMovementStarted = false;
            // If this press already saved undo state, because of a conversion or a node insertion,
            // the drag is marked as having its snapshot.
            _nodeDragUndoCaptured = mutationCaptured;
            WorkspaceCanvas.CaptureMouse();
            Mouse.OverrideCursor = NodeEditCursor;
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// Moves one node of a Bézier path to targetPoint, moving each control point that touches
        /// it by the same offset so its handles keep their shape. On an open path node 0 is
        /// segments[0].Start, node Count is the last End, and node i in between joins
        /// segments[i-1].End and segments[i].Start. Empty lists, out-of-range indices and offsets
        /// of 0.000001 or less leave the list unchanged.
        /// </summary>
        private static void MoveBezierNodeTo(IList<BezierPathSegment> segments, bool isClosed, int nodeIndex, Point targetPoint)
        {
            if (segments.Count == 0)
            {
                return;
            }

            // The valid node range comes from GetBezierNodeCount, which takes into account whether
            // the path is closed.
            int nodeCount = GetBezierNodeCount(segments, isClosed);
            if (nodeIndex < 0 || nodeIndex >= nodeCount)
            {
                return;
            }

            Point oldPoint = GetBezierNodePoint(segments, isClosed, nodeIndex);
            Vector delta = targetPoint - oldPoint;
            if (delta.Length <= 0.000001)
            {
                return;
            }

            // On a closed path every node i is the Start of segment i and the End of the segment
            // before it, wrapping around. With 3 segments, node 0 touches segments 0 and 2.
            if (isClosed)
            {
                // The double modulo keeps the index inside 0..Count-1 even for a negative input.
                int currentSegmentIndex = ((nodeIndex % segments.Count) + segments.Count) % segments.Count;
                int previousSegmentIndex = (currentSegmentIndex - 1 + segments.Count) % segments.Count;

                // Each segment is read, changed and written back into the list, so the edit lands
                // in the list even if BezierPathSegment is a value type.
                BezierPathSegment previousSegment = segments[previousSegmentIndex];
                previousSegment.End += delta;
                previousSegment.Control2 += delta;
                segments[previousSegmentIndex] = previousSegment;

                BezierPathSegment currentSegment = segments[currentSegmentIndex];
                currentSegment.Start += delta;
                currentSegment.Control1 += delta;
                segments[currentSegmentIndex] = currentSegment;
                return;
            }

            if (nodeIndex == 0)
            {
                BezierPathSegment first = segments[0];
                first.Start += delta;
                first.Control1 += delta;
                segments[0] = first;
                return;
            }

            if (nodeIndex == segments.Count)
            {
                int last = segments.Count - 1;
                BezierPathSegment segment = segments[last];
                segment.End += delta;
                segment.Control2 += delta;
                segments[last] = segment;
                return;
            }

            // An interior node is shared by two segments: the end of the left one and the start of
            // the right one.
            int left = nodeIndex - 1;
            int right = nodeIndex;

            BezierPathSegment leftSegment = segments[left];
            leftSegment.End += delta;
            leftSegment.Control2 += delta;
            segments[left] = leftSegment;

            BezierPathSegment rightSegment = segments[right];
            rightSegment.Start += delta;
            rightSegment.Control1 += delta;
            segments[right] = rightSegment;
        }

        /// <summary>
        /// Drags every selected node of the selected Bézier polyline by one shared offset. The
        /// offset is the snapped pointer position minus the active node's recorded start. Example:
        /// the active node started at (10,10) and the pointer snaps to (15,12), giving an offset of
        /// (5,2), so a selected node that started at (30,0) goes to (35,2). Each target is computed
        /// from the recorded starts, so repeated move events do not add up.
        /// </summary>
        private void MoveActiveBezierNodeToPoint(System.Windows.Point canvasPoint)
        {
            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0 || _activeNodeIndex < 0)
            {
                return;
            }

            List<System.Windows.Point> absoluteBezierPoints = GetAbsoluteBezierNodePoints(_selectedItem);
            if (_activeNodeIndex >= absoluteBezierPoints.Count)
            {
                return;
            }

            Mouse.OverrideCursor = NodeEditCursor;
            // Clears selection indices that fall outside the current node count. If none remain,
            // the active node alone is moved.
            NormalizeSelectedNodeIndices(absoluteBezierPoints.Count);
            if (_selectedNodeIndices.Count == 0)
            {
                _selectedNodeIndices.Add(_activeNodeIndex);
            }

            // Start positions are captured here only when the press did not record them, for
            // example if the drag began some other way.
            if (_nodeDragStartPoints.Count == 0)
            {
                _nodeDragStartPoints = _selectedNodeIndices
                    .Where(index => index >= 0 && index < absoluteBezierPoints.Count)
                    .ToDictionary(index => index, index => absoluteBezierPoints[index]);
            }

            System.Windows.Point activeStartPoint = _nodeDragStartPoints.TryGetValue(_activeNodeIndex, out System.Windows.Point capturedActivePoint)
                ? capturedActivePoint
                : absoluteBezierPoints[_activeNodeIndex];
            // The pointer may snap onto a nearby node within NodeDragExternalSnapDistance before
            // the offset is worked out.
            System.Windows.Point snappedTargetPoint = SnapToExistingNode(
                canvasPoint,
                _selectedItem,
                NodeDragExternalSnapDistance);
            System.Windows.Vector delta = snappedTargetPoint - activeStartPoint;

            // Segments are read fresh from the item each time. MoveBezierNodeTo moves a node to an
            // absolute target, so the current positions do not affect where nodes end up.
            List<BezierPathSegment> segments = GetAbsoluteBezierSegments(_selectedItem);
            foreach (int nodeIndex in _selectedNodeIndices.OrderBy(index => index))
            {
                if (nodeIndex < 0 || nodeIndex >= absoluteBezierPoints.Count)
                {
                    continue;
                }

                System.Windows.Point startPoint = _nodeDragStartPoints.TryGetValue(nodeIndex, out System.Windows.Point capturedStartPoint)
                    ? capturedStartPoint
                    : absoluteBezierPoints[nodeIndex];
                // Nodes with no recorded start fall back to their current position, which moves
                // them by the offset measured from where they are now.
                MoveBezierNodeTo(segments, _selectedItem.IsClosedPolyline, nodeIndex, startPoint + delta);
            }

            // Writes the edited segments back into the item, with the path's open or closed state
            // kept.
            ApplyBezierSegmentsToPolylineItem(_selectedItem, segments, _selectedItem.IsClosedPolyline, 16);
            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspector();
        }

        /// <summary>
        /// Entry point for a node drag. Bézier paths try the four-way symmetry move first and
        /// otherwise use the Bézier drag. Plain polylines try their own symmetry move and otherwise
        /// move vertices directly. Nothing happens without a selected polyline and an active node.
        /// </summary>
        private void MoveActiveNodeToPoint(Point canvasPoint)
        {
            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || _activeNodeIndex < 0)
            {
                return;
            }

            if (_selectedItem.BezierSegments.Count > 0)
            {
                if (TryMoveFourWaySymmetryBezierNode(_selectedItem, canvasPoint))
                {
                    return;
                }

                MoveActiveBezierNodeToPoint(canvasPoint);
                return;
            }

            if (TryMoveFourWaySymmetryNode(_selectedItem, canvasPoint))
            {
                return;
            }

            // Plain-polyline drag: same offset rule as the Bézier version, applied straight to the
            // absolute vertex list.
            List<Point> absolutePoints = GetAbsolutePolylinePoints(_selectedItem);
            if (_activeNodeIndex >= absolutePoints.Count)
            {
                return;
            }

            Mouse.OverrideCursor = NodeEditCursor;
            NormalizeSelectedNodeIndices(absolutePoints.Count);
            if (_selectedNodeIndices.Count == 0)
            {
                _selectedNodeIndices.Add(_activeNodeIndex);
            }

            if (_nodeDragStartPoints.Count == 0)
            {
                _nodeDragStartPoints = _selectedNodeIndices
                    .Where(index => index >= 0 && index < absolutePoints.Count)
                    .ToDictionary(index => index, index => absolutePoints[index]);
            }

            Point activeStartPoint = _nodeDragStartPoints.TryGetValue(_activeNodeIndex, out Point capturedActivePoint)
                ? capturedActivePoint
                : absolutePoints[_activeNodeIndex];
            Point snappedTargetPoint = SnapToExistingNode(
                canvasPoint,
                _selectedItem,
                NodeDragExternalSnapDistance);
            Vector delta = snappedTargetPoint - activeStartPoint;

            foreach (int nodeIndex in _selectedNodeIndices.OrderBy(index => index))
            {
                if (nodeIndex >= 0 && nodeIndex < absolutePoints.Count)
                {
                    Point startPoint = _nodeDragStartPoints.TryGetValue(nodeIndex, out Point capturedStartPoint)
                        ? capturedStartPoint
                        : absolutePoints[nodeIndex];
                    absolutePoints[nodeIndex] = startPoint + delta;
                }
            }

            // The moved vertices are passed through NormalizePathPoints before the polyline is
            // rebuilt, with its closed state kept.
            SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(absolutePoints, _selectedItem.IsClosedPolyline), _selectedItem.IsClosedPolyline);
            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspector();
        }

        /// <summary>
        /// Orders two item ids by ordinal comparison, so (A,B) and (B,A) give the same tuple and
        /// the pair can serve as an order-free key. Equal ids keep the arguments' order.
        /// </summary>
        private static (string first, string second) NormalizeBridgePairIds(WorkspaceItem first, WorkspaceItem second)
        {
            return string.Compare(first.Id, second.Id, StringComparison.Ordinal) <= 0
                ? (first.Id, second.Id)
                : (second.Id, first.Id);
        }

        /// <summary>
        /// Shoelace formula, treating the list as closed. Example: (0,0),(1,0),(1,1),(0,1) gives
        /// terms 0,1,1,0, a sum of 2, and an area of 1. The sign shows the winding direction, and
        /// fewer than 3 points give 0.
        /// </summary>
        private static double GetSignedPolygonArea(IReadOnlyList<Point> points)
        {
            if (points.Count < 3)
            {
                return 0;
            }

            double area = 0;
            for (int index = 0; index < points.Count; index++)
            {
                Point current = points[index];
                Point next = points[(index + 1) % points.Count];
                area += current.X * next.Y - next.X * current.Y;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Intersects two line segments in parametric form: t runs along a1→a2 and u along b1→b2,
        /// and both must lie in [0,1] within 0.0001. Example: a (0,0)-(2,0) and b (1,-1)-(1,1) give
        /// a denominator of 4, t = u = 0.5, and the point (1,0).
        /// </summary>
        private static bool TryGetSegmentIntersection(Point a1, Point a2, Point b1, Point b2, out Point intersection)
        {
            intersection = default;

            // The denominator is the cross product of the two directions. Near zero means the
            // segments are parallel or collinear, and that case is reported as no intersection.
            double denominator = (a2.X - a1.X) * (b2.Y - b1.Y) - (a2.Y - a1.Y) * (b2.X - b1.X);
            if (Math.Abs(denominator) <= 0.000001)
            {
                return false;
            }

            double t = ((b2.X - b1.X) * (a1.Y - b1.Y) - (b2.Y - b1.Y) * (a1.X - b1.X)) / denominator;
            double u = ((a2.X - a1.X) * (a1.Y - b1.Y) - (a2.Y - a1.Y) * (a1.X - b1.X)) / denominator;
            if (t < -0.0001 || t > 1.0001 || u < -0.0001 || u > 1.0001)
            {
                return false;
            }

            intersection = new Point(
                a1.X + (a2.X - a1.X) * t,
                a1.Y + (a2.Y - a1.Y) * t);
            return true;
        }

        /// <summary>
        /// Tests every pair of non-adjacent edges of a closed polygon for a crossing, which takes
        /// quadratic time. A triangle cannot cross itself, so fewer than 4 points returns false.
        /// </summary>
        private static bool IsSelfIntersectingClosedPath(IReadOnlyList<Point> points)
        {
            if (points.Count < 4)
            {
                return false;
            }

            for (int firstStart = 0; firstStart < points.Count; firstStart++)
            {
                Point firstA = points[firstStart];
                Point firstB = points[(firstStart + 1) % points.Count];

                for (int secondStart = firstStart + 1; secondStart < points.Count; secondStart++)
                {
                    int firstEnd = (firstStart + 1) % points.Count;
                    int secondEnd = (secondStart + 1) % points.Count;
                    // Adjacent edges share a vertex and always meet there, so they are skipped.
                    if (firstStart == secondStart || firstStart == secondEnd || firstEnd == secondStart)
                    {
                        continue;
                    }

                    // The closing edge (last point to point 0) and the first edge share vertex 0
                    // and are also skipped.
                    if (firstStart == 0 && secondEnd == 0)
                    {
                        continue;
                    }

                    Point secondA = points[secondStart];
                    Point secondB = points[secondEnd];

                    if (TryGetSegmentIntersection(firstA, firstB, secondA, secondB, out Point intersection))
                    {
                        // A hit within 0.01 of any of the four endpoints counts as touching, not
                        // crossing. Only a crossing inside both edges makes the path
                        // self-intersecting.
                        bool sharedEndpoint =
                            ArePointsNear(intersection, firstA, 0.01) ||
                            ArePointsNear(intersection, firstB, 0.01) ||
                            ArePointsNear(intersection, secondA, 0.01) ||
                            ArePointsNear(intersection, secondB, 0.01);
                        if (!sharedEndpoint)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the vertices from startIndex to endIndex inclusive, wrapping around a closed
        /// path in either direction. Example: with 5 points, start 3 and end 1 give 3,4,0,1 going
        /// forward and 3,2,1 going backward. startIndex must be a valid index.
        /// </summary>
        private static List<Point> GetClosedPathSegment(IReadOnlyList<Point> points, int startIndex, int endIndex, bool forward)
        {
            List<Point> result = new();
            if (points.Count == 0)
            {
                return result;
            }

            int cursor = startIndex;
            result.Add(points[cursor]);
            while (cursor != endIndex)
            {
                cursor = forward
                    ? (cursor + 1) % points.Count
                    : (cursor - 1 + points.Count) % points.Count;
                result.Add(points[cursor]);

                // Stops the walk once it holds more than Count+1 points, which ends it when
                // endIndex is never reached.
                if (result.Count > points.Count + 1)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds up the edge lengths. The closing edge is added only for closed paths with more than
        /// two points, since with two points it would repeat the single edge.
        /// </summary>
        private static double GetPolylineLength(IReadOnlyList<Point> points, bool closed)
        {
            if (points.Count < 2)
            {
                return 0;
            }

            double length = 0;
            for (int index = 0; index < points.Count - 1; index++)
            {
                length += (points[index + 1] - points[index]).Length;
            }

            if (closed && points.Count > 2)
            {
                length += (points[0] - points[^1]).Length;
            }

            return length;
        }

        /// <summary>
        /// Axis-aligned bounding box of the points. Rect.Empty for no points.
        /// </summary>
        private static Rect GetPointsBounds(IReadOnlyList<Point> points)
        {
            if (points.Count == 0)
            {
                return Rect.Empty;
            }

            double minX = points.Min(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxX = points.Max(p => p.X);
            double maxY = points.Max(p => p.Y);

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        /// <summary>
        /// Rect is a struct, so Inflate enlarges only this copy of bounds and leaves the caller's
        /// value alone. An empty rectangle never contains the point.
        /// </summary>
        private static bool BoundsContainsPointWithTolerance(Rect bounds, Point point, double tolerance)
        {
            if (bounds.IsEmpty)
            {
                return false;
            }

            bounds.Inflate(tolerance, tolerance);
            return bounds.Contains(point);
        }

        /// <summary>
        /// Returns a normalized closed outline that contains point and sets pointIndex to its
        /// position, or -1 when fewer than 3 points remain. A vertex within 0.05 is moved exactly
        /// onto the point. Otherwise the point is inserted into the edge nearest to it.
        /// </summary>
        private static List<Point> EnsurePointInClosedPathCopy(IReadOnlyList<Point> sourcePoints, Point point, out int pointIndex)
        {
            List<Point> normalized = NormalizePathPoints(sourcePoints, true);
            pointIndex = -1;
            if (normalized.Count < 3)
            {
                return normalized;
            }

            int existingIndex = FindClosestPointIndex(normalized, point);
            if (existingIndex >= 0 && ArePointsNear(normalized[existingIndex], point, 0.05))
            {
                normalized[existingIndex] = point;
                pointIndex = existingIndex;
                return normalized;
            }

            int insertAfterIndex = 0;
            double bestDistance = double.MaxValue;
            // Edge i runs from vertex i to vertex i+1, so the new point goes at i+1. Example: on a
            // 4-vertex square, a point on the closing edge 3→0 gives index 4, which equals Count,
            // so it is appended.
            for (int edgeIndex = 0; edgeIndex < normalized.Count; edgeIndex++)
            {
                Point start = normalized[edgeIndex];
                Point end = normalized[(edgeIndex + 1) % normalized.Count];
                double distance = DistanceFromPointToSegment(point, start, end);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    insertAfterIndex = edgeIndex + 1;
                }
            }

            if (insertAfterIndex >= normalized.Count)
            {
                normalized.Add(point);
                pointIndex = normalized.Count - 1;
            }
            else
            {
                normalized.Insert(insertAfterIndex, point);
                pointIndex = insertAfterIndex;
            }

            return NormalizePathPoints(normalized, true);
        }

        /// <summary>
        /// Index of the vertex nearest target, or -1 for an empty list. On a tie the first such
        /// vertex wins.
        /// </summary>
        private static int FindClosestPointIndex(IReadOnlyList<Point> points, Point target)
        {
            int bestIndex = -1;
            double bestDistance = double.MaxValue;
            for (int index = 0; index < points.Count; index++)
            {
                double distance = (points[index] - target).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Appends points but skips any within 0.01 of the last point in target. When path pieces
        /// that share end vertices are joined, each join point then appears once. Only the last
        /// point is compared, not the whole list.
        /// </summary>
        private static void AppendDistinctPoints(List<Point> target, IReadOnlyList<Point> source)
        {
            foreach (Point point in source)
            {
                if (target.Count == 0 || !ArePointsNear(target[^1], point, 0.01))
                {
                    target.Add(point);
                }
            }
        }

        /// <summary>
        /// Absolute outline of an item treated as a closed contour. Closed polylines and ellipses
        /// or circles are normalized; ellipses are sampled with 96 passed to
        /// BuildEllipsePolylinePoints. A rectangle gives its four corners from item X, Y, Width and
        /// Height, starting at the top-left. Any other item gives an empty list, which callers
        /// treat as not a contour.
        /// </summary>
        private List<Point> GetEditableClosedContourPoints(WorkspaceItem item)
        {
            return item.Kind switch
            {
                WorkspaceItemKind.Polyline when item.IsClosedPolyline => NormalizePathPoints(GetAbsolutePolylinePoints(item), true),
                WorkspaceItemKind.Rectangle => new List<Point>
                {
                    new(item.X, item.Y),
                    new(item.X + item.Width, item.Y),
                    new(item.X + item.Width, item.Y + item.Height),
                    new(item.X, item.Y + item.Height)
                },
                WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle => NormalizePathPoints(BuildEllipsePolylinePoints(item, 96), true),
                _ => new List<Point>()
            };
        }

        /// <summary>
        /// Finds, among all items except sourceItem, the contour edge nearest canvasPoint within
        /// 4.0 units. It reports that item and the press projected onto the edge and snapped.
        /// bestDistance shrinks with each hit, so only an edge at least as close replaces the
        /// current one; on a tie the later edge wins. Returns false when no edge is close enough.
        /// </summary>
        private bool TryFindClosedContourBridgeTarget(Point canvasPoint, WorkspaceItem sourceItem, out WorkspaceItem targetItem, out Point targetPoint)
        {
            targetItem = null;
            targetPoint = canvasPoint;
            double bestDistance = 4.0;

            foreach (WorkspaceItem candidate in _workspaceItems)
            {
                if (ReferenceEquals(candidate, sourceItem))
                {
                    continue;
                }

                List<Point> contourPoints = GetEditableClosedContourPoints(candidate);
                if (contourPoints.Count < 3)
                {
                    continue;
                }

                for (int edgeIndex = 0; edgeIndex < contourPoints.Count; edgeIndex++)
                {
                    Point start = contourPoints[edgeIndex];
                    Point end = contourPoints[(edgeIndex + 1) % contourPoints.Count];
                    double distance = DistanceFromPointToSegment(canvasPoint, start, end);
                    if (distance > bestDistance)
                    {
                        continue;
                    }

                    double factor = GetSegmentProjectionFactor(canvasPoint, start, end);
                    Point projectedPoint = new Point(
                        Snap(start.X + (end.X - start.X) * factor),
                        Snap(start.Y + (end.Y - start.Y) * factor));

                    bestDistance = distance;
                    targetItem = candidate;
                    targetPoint = projectedPoint;
                }
            }

            return targetItem != null;
        }

        /// <summary>
        /// Replaces a text item with one closed polyline for each glyph outline figure, keeping its
        /// place in the item order. Returns an empty list, with the text left in place, when the
        /// item is not text or its geometry or figure list is empty.
        /// </summary>
        private List<WorkspaceItem> ConvertTextItemToEditableClosedPolylines(WorkspaceItem textItem)
        {
            List<WorkspaceItem> createdItems = new();
            if (textItem.Kind != WorkspaceItemKind.Text)
            {
                return createdItems;
            }

            Geometry textGeometry = BuildTextGeometry(textItem, 0, true);
            if (textGeometry.IsEmpty())
            {
                return createdItems;
            }

            // Glyph points are local to the text, so each is offset by the item's X and Y. It is
            // then rotated about the item's rotation centre when the rotation exceeds 0.01
            // degrees.
            List<CurvePathFigureData> contourFigures = ExtractCurvePathFigures(textGeometry, point =>
            {
                Point transformed = new Point(textItem.X + point.X, textItem.Y + point.Y);
                if (Math.Abs(textItem.RotationDegrees) > 0.01)
                {
                    transformed = RotatePoint(transformed, GetItemRotationCenter(textItem), textItem.RotationDegrees);
                }

                return transformed;
            }, true, 0.015);

            if (contourFigures.Count == 0)
            {
                return createdItems;
            }

            // New contours go where the text was, one after another in figure order, so they keep
            // its stacking position. A text item that is not in the list puts them at the end.
            int insertionIndex = _workspaceItems.IndexOf(textItem);
            if (insertionIndex < 0)
            {
                insertionIndex = _workspaceItems.Count;
            }

            foreach (CurvePathFigureData figureData in contourFigures)
            {
                WorkspaceItem contourItem = CreateWorkspaceItemFromCurveFigure(figureData);
                if (contourItem == null)
                {
                    continue;
                }

                contourItem.Name = textItem.Name;
                contourItem.Operation = textItem.Operation;
                contourItem.StrokeThickness = textItem.StrokeThickness;
                // The rotation is already applied to the points, so the contour itself has no
                // rotation.
                contourItem.RotationDegrees = 0;

                FrameworkElement visual = CreateVisualForItem(contourItem);
                contourItem.Visual = visual;
                _workspaceItems.Insert(insertionIndex, contourItem);
                WorkspaceCanvas.Children.Add(visual);
                ApplyItemToVisual(contourItem, true, true);
                insertionIndex++;
                createdItems.Add(contourItem);
            }

            // The text is removed without its own undo entry. BeginNodeEdit takes the snapshot
            // before calling this method.
            RemoveWorkspaceItem(textItem, pushUndo: false);
            UpdateOperationPanelUI();
            return createdItems;
        }

        /// <summary>
        /// Picks the item with the vertex nearest canvasPoint, measuring to vertices and not to
        /// edges. Items with no points are skipped. Returns null when no item has points.
        /// </summary>
        private WorkspaceItem GetNearestItemToCanvasPoint(IEnumerable<WorkspaceItem> items, Point canvasPoint)
        {
            WorkspaceItem bestItem = null;
            double bestDistance = double.MaxValue;

            foreach (WorkspaceItem item in items)
            {
                List<Point> points = item.Kind == WorkspaceItemKind.Polyline
                    ? GetAbsolutePolylinePoints(item)
                    : GetItemNodePoints(item);

                if (points.Count == 0)
                {
                    continue;
                }

                double distance = points.Min(point => (point - canvasPoint).Length);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestItem = item;
                }
            }

            return bestItem;
        }

        /// <summary>
        /// Converts the item and keeps IsClosedPolyline true only when the result is a polyline
        /// that was already closed. Any non-polyline result gets the flag set to false.
        /// </summary>
        private WorkspaceItem EnsureEditableClosedPolyline(WorkspaceItem item)
        {
            WorkspaceItem editableItem = ConvertItemToEditablePolyline(item);
            editableItem.IsClosedPolyline = editableItem.Kind == WorkspaceItemKind.Polyline && editableItem.IsClosedPolyline;
            return editableItem;
        }

        /// <summary>
        /// Makes sure a closed polyline has a vertex at point, inserting one unless a vertex within
        /// 0.01 already exists, and then refreshes the item's visual. Other items are left
        /// unchanged.
        /// </summary>
        private void EnsureClosedContourNodeAtPoint(WorkspaceItem item, Point point)
        {
            if (item.Kind != WorkspaceItemKind.Polyline || !item.IsClosedPolyline)
            {
                return;
            }

            List<Point> absolutePoints = GetAbsolutePolylinePoints(item);
            int existingIndex = FindClosestPointIndex(absolutePoints, point);
            if (existingIndex >= 0 && ArePointsNear(absolutePoints[existingIndex], point, 0.01))
            {
                return;
            }

            InsertNodeAtPoint(item, point);
            ApplyItemToVisual(item, true, true);
        }
    }
}
