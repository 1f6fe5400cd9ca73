/*
 * Implements node-level path editing in the main window: welding two closed polylines through a
 * two-step bridge, switching the active tool, and deleting nodes, closing, opening, splitting and
 * joining paths. The node handlers for delete, close, open and split first resolve a single
 * editable polyline through TryGetSelectedEditableNodePath, take an undo snapshot, and then write
 * the new absolute points back, mostly through ApplyNodePathMutation. Node state is shared through
 * _selectedItem, _activeNodeIndex and _selectedNodeIndices, which ApplyNodePathMutation and the
 * split and join handlers reset after each edit. Closed-contour bridging keeps state between calls
 * in _pendingClosedContourBridges: the first snap records a shared point, and a second snap on the
 * same pair of items triggers the merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Mitania.Localization;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one closed outline from two closed polylines cut at two bridge points, by keeping one
    /// arc of each contour between those points and joining them. Each of the four direction
    /// combinations is checked for arc length, self-intersection, bounds and area, and the
    /// best-scoring candidate is returned. Returns false, with an empty list, when no candidate
    /// passes.
    /// </summary>
    private bool TryBuildClosedBridgeMergedPath(
        WorkspaceItem first,
        WorkspaceItem second,
        Point bridgePointA,
        Point bridgePointB,
        out List<Point> mergedPoints)
    {
        // The out list is set first, so every false return leaves it empty, not null.
        mergedPoints = new List<Point>();
        var firstPath = NormalizePathPoints(GetAbsolutePolylinePoints(first), true);
        var secondPath = NormalizePathPoints(GetAbsolutePolylinePoints(second), true);
        // A closed contour with fewer than 3 distinct points has no area, so there is nothing to
        // merge.
        if (firstPath.Count < 3 || secondPath.Count < 3)
        {
            return false;
        }

        // Bounds centres, areas and perimeters are taken from the contours before the bridge
        // points are added, so the checks below compare candidates with the original shapes.
        var firstBounds = GetPointsBounds(firstPath);
        var secondBounds = GetPointsBounds(secondPath);
        var firstCenter = new Point(firstBounds.X + firstBounds.Width * 0.5, firstBounds.Y + firstBounds.Height * 0.5);
        var secondCenter = new Point(secondBounds.X + secondBounds.Width * 0.5, secondBounds.Y + secondBounds.Height * 0.5);
        var firstArea = Math.Abs(GetSignedPolygonArea(firstPath));
        var secondArea = Math.Abs(GetSignedPolygonArea(secondPath));
        // The floor of 0.001 keeps the arc-length ratios below from dividing by zero on a
        // degenerate contour.
        var firstLength = Math.Max(0.001, GetPolylineLength(firstPath, true));
        var secondLength = Math.Max(0.001, GetPolylineLength(secondPath, true));

        // Both contours go through EnsurePointInClosedPathCopy for both bridge points before the
        // closest-node lookup, and the lookup below runs on the copies it returns.
        firstPath = EnsurePointInClosedPathCopy(firstPath, bridgePointA, out _);
        firstPath = EnsurePointInClosedPathCopy(firstPath, bridgePointB, out _);
        secondPath = EnsurePointInClosedPathCopy(secondPath, bridgePointA, out _);
        secondPath = EnsurePointInClosedPathCopy(secondPath, bridgePointB, out _);

        var firstA = FindClosestPointIndex(firstPath, bridgePointA);
        var firstB = FindClosestPointIndex(firstPath, bridgePointB);
        var secondA = FindClosestPointIndex(secondPath, bridgePointA);
        var secondB = FindClosestPointIndex(secondPath, bridgePointB);
        // If both bridge points resolve to the same node on either contour, no arc can be cut
        // between them, so the merge fails.
        if (firstA < 0 || firstB < 0 || secondA < 0 || secondB < 0 || firstA == firstB || secondA == secondB)
        {
            return false;
        }

        var best = double.MinValue;
        List<Point>? bestPath = null;
        // The first contour is walked A→B and the second B→A, so joining the two arcs closes the
        // loop. Trying both directions on each contour gives four candidates.
        var firstSegmentDirections = new[] { true, false };
        for (var firstDirectionIndex = 0; firstDirectionIndex < firstSegmentDirections.Length; firstDirectionIndex++)
        {
            var firstForward = firstSegmentDirections[firstDirectionIndex];
            var firstSegment = GetClosedPathSegment(firstPath, firstA, firstB, firstForward);
            // Arc lengths are taken as a fraction of that contour's closed perimeter. For example,
            // a 60-unit arc on a 200-unit contour gives 0.3.
            var firstSegmentLength = GetPolylineLength(firstSegment, false) / firstLength;
            foreach (var secondForward in new[] { true, false })
            {
                var secondSegment = GetClosedPathSegment(secondPath, secondB, secondA, secondForward);
                var secondSegmentLength = GetPolylineLength(secondSegment, false) / secondLength;
                // Each kept arc must cover at least 18% of its contour's perimeter. A 30-unit arc
                // on a 200-unit contour (0.15) is rejected, which stops candidates that keep only
                // a sliver of one shape.
                if (firstSegmentLength < 0.18 || secondSegmentLength < 0.18)
                {
                    continue;
                }

                var candidate = new List<Point>();
                AppendDistinctPoints(candidate, firstSegment);
                AppendDistinctPoints(candidate, secondSegment);
                candidate = NormalizePathPoints(candidate, true);
                // Rejects results that collapse to under 3 points or that cross themselves.
                if (candidate.Count < 3 || IsSelfIntersectingClosedPath(candidate))
                {
                    continue;
                }

                var candidateBounds = GetPointsBounds(candidate);
                var inclusionTolerance = Math.Max(8, 8);
                // Both original shape centres must fall inside the candidate's bounds, within 8
                // units, so the merged outline still spans both shapes.
                if (!BoundsContainsPointWithTolerance(candidateBounds, firstCenter, inclusionTolerance) ||
                    !BoundsContainsPointWithTolerance(candidateBounds, secondCenter, inclusionTolerance))
                {
                    continue;
                }

                var candidateArea = Math.Abs(GetSignedPolygonArea(candidate));
                // The merged area must reach 45% of the larger input area. With areas 1000 and 400
                // the limit is 450, so a 420-unit candidate is discarded.
                var expectedArea = Math.Max(firstArea, secondArea) * 0.45;
                if (candidateArea < expectedArea)
                {
                    continue;
                }

                // The shorter arc ratio dominates the score through the 100000 factor, and area
                // only separates near-equal ratios. For example, arcs 0.5 and 0.3 with area 900
                // score 30000 + 900 = 30900.
                var score = Math.Min(firstSegmentLength, secondSegmentLength) * 100000d + candidateArea;
                if (score > best)
                {
                    best = score;
                    bestPath = candidate;
                }
            }
        }

        if (bestPath == null)
        {
            return false;
        }

        mergedPoints = bestPath;
        return true;
    }

    /// <summary>
    /// Handles a closed-polyline node dropped onto another closed contour. The first drop on a pair
    /// records a pending bridge point. A second drop on the same pair at a different point tries to
    /// merge both shapes into one. Returns false only when the drop does not apply, so the caller
    /// can fall back to a plain node move.
    /// </summary>
    private bool TryCompleteClosedContourBridge(Point canvasPoint)
    {
        if (_selectedItem == null ||
            _selectedItem.Kind != WorkspaceItemKind.Polyline ||
            !_selectedItem.IsClosedPolyline ||
            _activeNodeIndex < 0)
        {
            return false;
        }

        // Bezier paths are not flattened here: the snapped move stays, and no merge is attempted.
        if (_selectedItem.BezierSegments.Count > 0)
        {
            UpdateStatus("Nodo spostato con snap: curve e maniglie Bézier mantenute. L'unione automatica non è stata eseguita.");
            return false;
        }

        if (!TryFindClosedContourBridgeTarget(canvasPoint, _selectedItem, out var targetItem, out var targetPoint) ||
            targetItem == null)
        {
            return false;
        }

        if (targetItem.BezierSegments.Count > 0)
        {
            UpdateStatus("Nodo spostato con snap: il contorno di destinazione contiene curve Bézier e non è stato convertito.");
            return false;
        }

        // The target is passed through EnsureEditableClosedPolyline, and the result must still be
        // a separate closed polyline from the dragged one.
        var editableTarget = EnsureEditableClosedPolyline(targetItem);
        if (ReferenceEquals(editableTarget, _selectedItem) || editableTarget.Kind != WorkspaceItemKind.Polyline || !editableTarget.IsClosedPolyline)
        {
            return false;
        }

        var sourcePointsBefore = GetAbsolutePolylinePoints(_selectedItem);
        // The active node index must still be valid on the current point list before it is
        // replaced.
        if (_activeNodeIndex >= sourcePointsBefore.Count)
        {
            return false;
        }

        // A copy is edited so that sourcePointsBefore stays intact for the rollback at the end.
        var sourcePointsAfter = sourcePointsBefore.ToList();
        sourcePointsAfter[_activeNodeIndex] = targetPoint;
        // The dragged node is moved exactly onto the target point before any bridge bookkeeping.
        SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(sourcePointsAfter, true), true);
        ApplyItemToVisual(_selectedItem, true, true);

        // Pair ids come from NormalizeBridgePairIds, and both lookups below match on them exactly.
        var (itemAId, itemBId) = NormalizeBridgePairIds(_selectedItem, editableTarget);
        // Dropping again on a point within 0.5 of an already recorded bridge only refreshes the
        // view. Otherwise the second bridge point would equal the first, and the merge would fail
        // on identical indices.
        var existingPair = _pendingClosedContourBridges.FirstOrDefault(x => x.ItemAId == itemAId && x.ItemBId == itemBId && ArePointsNear(x.SharedPoint, targetPoint, 0.5));
        if (existingPair != null)
        {
            RefreshSelectionVisuals();
            UpdateInspector();
            return true;
        }

        var pendingPair = _pendingClosedContourBridges.FirstOrDefault(x => x.ItemAId == itemAId && x.ItemBId == itemBId);
        // First bridge for this pair: a node is added to the target at the shared point, and the
        // point is stored until a second drop arrives.
        if (pendingPair == null)
        {
            EnsureClosedContourNodeAtPoint(editableTarget, targetPoint);
            ApplyItemToVisual(editableTarget, true, true);
            _pendingClosedContourBridges.Add(new PendingClosedContourBridge
            {
                ItemAId = itemAId,
                ItemBId = itemBId,
                SharedPoint = targetPoint
            });
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateStatus("Primo ponte creato. Sposta un secondo nodo sullo stesso contorno per saldare le due forme chiuse.");
            return true;
        }

        // Items are looked up again by id, because the pending bridge may have been recorded when
        // another item was dragged. The current items are used when an id is no longer found.
        var firstItem = _workspaceItems.FirstOrDefault(x => x.Id == itemAId) ?? _selectedItem;
        var secondItem = _workspaceItems.FirstOrDefault(x => x.Id == itemBId) ?? editableTarget;
        if (TryBuildClosedBridgeMergedPath(firstItem, secondItem, pendingPair.SharedPoint, targetPoint, out var mergedPoints))
        {
            // On success, the first item takes the merged outline, the second is removed without a
            // separate undo step, and every pending bridge for the pair is cleared.
            SetPolylineFromAbsolutePoints(firstItem, mergedPoints, true);
            ApplyItemToVisual(firstItem, true, true);
            RemoveWorkspaceItem(secondItem, pushUndo: false);
            _pendingClosedContourBridges.RemoveAll(x => x.ItemAId == itemAId && x.ItemBId == itemBId);
            SelectItem(firstItem);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateStatus("Forme chiuse unite con ponte. Ora il contorno è unico.");
            return true;
        }

        // If the merge is rejected, only this drop is undone: the source returns to its points
        // from before the move. The pending bridge stays recorded, and true is returned because
        // the drop was handled.
        SetPolylineFromAbsolutePoints(_selectedItem, sourcePointsBefore, true);
        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus("Ponte annullato: la fusione avrebbe deformato troppo il contorno. Prova con due punti più distanti e sul bordo esterno della lettera.");
        return true;
    }

    /// <summary>
    /// Switches the active tool after closing or cancelling any interaction that belongs to the
    /// previous one. It then updates the tool label, the hint and the node selection state.
    /// </summary>
    private void SetCurrentTool(WorkspaceTool tool)
    {
        // In-progress text editing and construction references are finished or cancelled first, so
        // they do not stay open under the new tool.
        if (IsInlineTextEditingActive)
        {
            FinishInlineTextEditing(true, false);
        }

        if (IsConstructionReferenceToolActive())
        {
            CancelConstructionReferenceTool(false, false);
        }

        if (tool != WorkspaceTool.Rectangle && IsPendingRectangleDimensionCreation())
        {
            CancelRectangleCreation();
        }

        // _currentTool still holds the previous tool here, so pending numeric shape creation is
        // cancelled only on a real tool change.
        if (tool != _currentTool && IsPendingShapeDimensionCreation())
        {
            CancelNumericShapeCreation();
        }

        if (tool != WorkspaceTool.Select && IsCameraVisionInteractionActive())
        {
            CancelCameraVisionInteractionForToolChange();
        }

        ResetDirectAngleMeasurementState();
        ResetAutomaticLineMeasurementState();
        ResetDistanceConstraintToolState();
        // A line path still being drawn is finished as an open path and is not selected when
        // leaving the Line tool.
        if (tool != WorkspaceTool.Line && _activeLinePathItem != null)
        {
            FinishAdvancedLinePath(closePath: false, selectResult: false);
        }

        // Manual perforation is an auxiliary line mode. If the operator switches
        // to another tool before dragging, do not leave Line armed in a confusing state.
        if (tool != WorkspaceTool.Line && _pendingManualPerforationLine)
        {
            _pendingManualPerforationLine = false;
            UpdateStatus("Disegno linea tratteggiata annullato.");
        }

        // Scissor arms itself from the current selection. Every other tool clears the armed
        // scissor target.
        if (tool == WorkspaceTool.Scissor)
        {
            ArmScissorFromCurrentSelection();
        }
        else
        {
            ClearScissorArmedTarget();
        }

        // Only real tool changes are logged to the crash report trail, not a re-selection of the
        // same tool.
        if (_currentTool != tool)
        {
            CrashReportService.TrackAction($"Strumento selezionato: {tool}");
        }

        _currentTool = tool;

        if (tool != WorkspaceTool.Measure)
        {
            HideManualMeasurementPointer();
        }

        // The Line and Measure labels depend on the dashed-line and measurement sub-mode flags,
        // which must already be updated when this runs.
        CurrentToolTextBlock.Text = Loc.T("Strumento: ") + tool switch
        {
            WorkspaceTool.Select => Loc.T("Selezione"),
            WorkspaceTool.Pan => Loc.T("Pan"),
            WorkspaceTool.Rectangle => Loc.K("Item.Rectangle"),
            WorkspaceTool.RegularPolygon => Loc.T(GetRegularShapeToolName(_regularPolygonSides, _regularShapeKind)),
            WorkspaceTool.Circle => Loc.K("Item.Circle"),
            WorkspaceTool.Ellipse => Loc.K("Item.Ellipse"),
            WorkspaceTool.Line => _pendingManualPerforationLine ? Loc.K("Tool.DashedLine") : Loc.K("Item.Line"),
            WorkspaceTool.Text => Loc.K("Item.Text"),
            WorkspaceTool.Scissor => Loc.K("Tool.Scissors"),
            WorkspaceTool.Nodes => Loc.T("Nodi"),
            WorkspaceTool.Measure => _directAngleMeasurementActive ? Loc.K("Tool.AngularDimension") : (_automaticLineMeasurementActive ? Loc.K("Tool.AutoLineMeasure") : Loc.T("Metro")),
            _ => Loc.T("Selezione")
        };

        // The default arm keeps the existing hint for tools not listed.
        HintTextBlock.Text = tool switch
        {
            WorkspaceTool.Select => Loc.K("ToolHint.Select"),
            WorkspaceTool.Pan => Loc.K("ToolHint.Pan"),
            WorkspaceTool.Rectangle => Loc.T("Rettangolo: trascina normalmente, oppure click sul primo punto, digita larghezza, TAB, altezza e INVIO"),
            WorkspaceTool.RegularPolygon => GetCurrentNumericShapeToolHint(),
            WorkspaceTool.Circle => GetCurrentNumericShapeToolHint(),
            WorkspaceTool.Ellipse => GetCurrentNumericShapeToolHint(),
            WorkspaceTool.Line => _pendingManualPerforationLine ? Loc.F("ToolHint.DashedLine", $"Linea tratteggiata: trascina dove vuoi applicare il tratteggio | tratto {Fmt(_pendingManualPerforationCutMm)} mm / spazio {Fmt(_pendingManualPerforationGapMm)} mm") : Loc.K("ToolHint.Line"),
            WorkspaceTool.Text => Loc.K("ToolHint.Text"),
            WorkspaceTool.Scissor => Loc.K("ToolHint.Scissors"),
            WorkspaceTool.Nodes => Loc.K("ToolHint.Nodes"),
            WorkspaceTool.Measure => _directAngleMeasurementActive ? Loc.K("ToolHint.AngularDimension") : (_automaticLineMeasurementActive ? Loc.T("Misura linea automatica: passa il puntatore sopra una linea o un bordo. Click fissa la quota trovata.") : Loc.K("ToolHint.Measure")),
            _ => HintTextBlock.Text
        };

        RefreshConstructionModeToolPresentation();
        UpdateToolButtonsVisualState();

        // Entering Nodes may turn the selection into a polyline. Any other tool clears the node
        // selection so stale handles are not drawn.
        if (tool == WorkspaceTool.Nodes)
        {
            ActivateNodeToolForCurrentSelection();
        }
        else
        {
            ClearNodeSelection();
            RefreshSelectionVisuals();
        }

        UpdateInspector();
    }

    /// <summary>
    /// Entering the Nodes tool with one unlocked vector shape selected converts it in place to an
    /// editable polyline (one undo step), so its node handles show at once. Polylines are already
    /// editable; images, text and multiple selections are left as they are.
    /// </summary>
    private void ActivateNodeToolForCurrentSelection()
    {
        if (GetSelectedItems().Count == 1 && _selectedItem != null && !IsItemLocked(_selectedItem)
            && _selectedItem.Kind is not (WorkspaceItemKind.Image or WorkspaceItemKind.Text or WorkspaceItemKind.Polyline))
        {
            SaveStateForUndo();
            SelectItem(ConvertItemToEditablePolyline(_selectedItem));
        }

        RefreshSelectionVisuals();
    }

    /// <summary>
    /// Resolves the single unlocked selected item whose nodes can be edited. Images and text are
    /// refused with a status message.
    /// </summary>
    private bool TryGetSelectedEditableNodePath(out WorkspaceItem? item)
    {
        item = null;
        if (GetSelectedItems().Count != 1 || _selectedItem == null)
        {
            UpdateStatus("Nodi: seleziona un solo percorso o una forma vettoriale.");
            return false;
        }

        if (IsItemLocked(_selectedItem))
        {
            UpdateStatus(Loc.F("Status.113", $"'{_selectedItem.Name ?? _selectedItem.KindLabel}' è bloccato."));
            return false;
        }

        if (_selectedItem.Kind == WorkspaceItemKind.Image)
        {
            UpdateStatus("Nodi: le immagini raster non hanno nodi modificabili.");
            return false;
        }

        if (_selectedItem.Kind == WorkspaceItemKind.Text)
        {
            UpdateStatus("Nodi: entra nello strumento Nodi per convertire il testo in contorni editabili.");
            return false;
        }

        // Other vector shapes are converted in place after an undo snapshot, and the new item
        // becomes the selection. True is returned only if the conversion produced a polyline.
        if (_selectedItem.Kind != WorkspaceItemKind.Polyline)
        {
            SaveStateForUndo();
            item = ConvertItemToEditablePolyline(_selectedItem);
            SelectItem(item);
            RefreshSelectionVisuals();
            return item.Kind == WorkspaceItemKind.Polyline;
        }

        item = _selectedItem;
        return true;
    }

    /// <summary>
    /// Shared tail of the node edits: it writes normalized points back, redraws, and puts the node
    /// selection on one clamped index. It takes no undo snapshot, so callers must save state first.
    /// </summary>
    private void ApplyNodePathMutation(WorkspaceItem item, IReadOnlyList<Point> absolutePoints, bool isClosed, int activeNodeIndex, string status)
    {
        // Non-polylines and lists with fewer than 2 points are ignored silently.
        if (item.Kind != WorkspaceItemKind.Polyline || absolutePoints.Count < 2)
        {
            return;
        }

        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(absolutePoints, isClosed), isClosed);
        ApplyItemToVisual(item, true, true);
        SelectItem(item);

        var normalizedPoints = GetAbsolutePolylinePoints(item);
        // Normalization can change the point count, so the index is clamped to the result. For
        // example, index 7 with 5 points gives 4, and -1 gives 0.
        _activeNodeIndex = normalizedPoints.Count == 0 ? -1 : Math.Max(0, Math.Min(activeNodeIndex, normalizedPoints.Count - 1));
        _selectedNodeIndices.Clear();
        if (_activeNodeIndex >= 0)
        {
            _selectedNodeIndices.Add(_activeNodeIndex);
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(status);
    }

    /// <summary>
    /// Deletes the selected nodes, or the active node when none is selected. Bezier paths first try
    /// a curve-preserving delete. The path keeps at least 3 nodes when closed and 2 when open.
    /// </summary>
    private void DeleteActiveNode_Click(object? sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out var item) || item == null)
        {
            return;
        }

        if (item.BezierSegments.Count > 0)
        {
            // The plain point deletion below runs only when no active Bezier node is found or the
            // curve-preserving delete fails.
            var activeSegment = GetActiveBezierNodeIndexFromSelection(item);
            if (activeSegment >= 0 && TryDeleteBezierNodePreservingCurve(item, activeSegment))
            {
                return;
            }
        }

        var points = GetAbsolutePolylinePoints(item);
        // Stale selection indices are cleaned against the current count before being used.
        NormalizeSelectedNodeIndices(points.Count);
        if (_selectedNodeIndices.Count == 0 && _activeNodeIndex >= 0 && _activeNodeIndex < points.Count)
        {
            _selectedNodeIndices.Add(_activeNodeIndex);
        }

        // With four-way symmetry, the selection is widened to the mirrored nodes. An empty
        // expansion leaves the selection unchanged.
        if (item.FourWaySymmetryEnabled && _selectedNodeIndices.Count > 0)
        {
            var expandedSelection = ExpandFourWaySymmetryNodeIndicesForDelete(item, new HashSet<int>(_selectedNodeIndices), points.Count);
            if (expandedSelection.Count > 0)
            {
                _selectedNodeIndices.Clear();
                foreach (var expandedIndex in expandedSelection)
                {
                    _selectedNodeIndices.Add(expandedIndex);
                }
            }
        }

        if (_selectedNodeIndices.Count == 0)
        {
            UpdateStatus("Nodi: seleziona uno o più nodi da eliminare, poi premi Canc o usa Oggetti > Nodi > Elimina nodo attivo.");
            return;
        }

        var minNodes = item.IsClosedPolyline ? 3 : 2;
        // Caps how many nodes may go. For example, a closed path of 5 nodes with 4 selected allows
        // 2 deletions.
        var maxDeletable = Math.Max(0, points.Count - minNodes);
        if (maxDeletable <= 0)
        {
            UpdateStatus(item.IsClosedPolyline
                ? "Nodi: un percorso chiuso deve avere almeno 3 nodi."
                : "Nodi: un percorso aperto deve avere almeno 2 nodi.");
            return;
        }

        // Indices are deleted from highest to lowest, so each RemoveAt leaves the smaller pending
        // indices in place. The cap keeps the highest indices, and the lowest selected ones
        // survive.
        var selectedForDelete = _selectedNodeIndices
            .Where(index => index >= 0 && index < points.Count)
            .Distinct()
            .OrderByDescending(index => index)
            .Take(maxDeletable)
            .ToList();

        if (selectedForDelete.Count == 0)
        {
            UpdateStatus("Nodi: selezione nodi non valida.");
            return;
        }

        SaveStateForUndo();
        var lowestRemovedIndex = selectedForDelete.Min();
        foreach (var index in selectedForDelete)
        {
            points.RemoveAt(index);
        }

        // The focus goes to the node now at the lowest removed position, clamped to the end.
        // Deleting indices 3 and 4 from 5 points focuses index 2.
        var focusIndex = points.Count == 0 ? -1 : Math.Min(lowestRemovedIndex, points.Count - 1);
        _selectedNodeIndices.Clear();
        if (focusIndex >= 0)
        {
            _selectedNodeIndices.Add(focusIndex);
        }

        var statusText = selectedForDelete.Count == 1
            ? "Nodo eliminato."
            : $"Nodi eliminati: {selectedForDelete.Count}.";

        ApplyNodePathMutation(item, points, item.IsClosedPolyline, focusIndex, statusText);
    }

    /// <summary>
    /// Closes an open polyline of at least 3 nodes, unless the closing edge would make the outline
    /// cross itself. In that case a warning box is shown and nothing changes.
    /// </summary>
    private void CloseSelectedPath_Click(object? sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out var item) || item == null)
        {
            return;
        }

        if (item.IsClosedPolyline)
        {
            UpdateStatus("Nodi: il percorso selezionato è già chiuso.");
            return;
        }

        var points = GetAbsolutePolylinePoints(item);
        if (points.Count < 3)
        {
            UpdateStatus("Nodi: servono almeno 3 nodi per chiudere un percorso.");
            return;
        }

        var normalized = NormalizePathPoints(points, isClosed: true);
        if (IsSelfIntersectingClosedPath(normalized))
        {
            LocalizedMessageBox.Show(this,
                "La chiusura creerebbe un percorso auto-intersecante. Sistema prima i nodi o semplifica la forma.",
                "Chiudi percorso",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        SaveStateForUndo();
        ApplyNodePathMutation(item, normalized, true, _activeNodeIndex, "Percorso chiuso.");
    }

    /// <summary>
    /// Opens a closed polyline at the active node, or at node 0 if none is active. The edge that
    /// ran back into that node is dropped.
    /// </summary>
    private void OpenSelectedPath_Click(object? sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out var item) || item == null)
        {
            return;
        }

        if (!item.IsClosedPolyline)
        {
            UpdateStatus("Nodi: il percorso selezionato è già aperto.");
            return;
        }

        var points = GetAbsolutePolylinePoints(item);
        if (points.Count < 3)
        {
            UpdateStatus("Nodi: percorso troppo piccolo per essere aperto.");
            return;
        }

        var startIndex = _activeNodeIndex >= 0 && _activeNodeIndex < points.Count ? _activeNodeIndex : 0;
        var opened = new List<Point>();
        // Rotates the list so the break node comes first. With 5 points and start 2, the order is
        // 2,3,4,0,1, and the 1→2 edge disappears once the path is open.
        for (var offset = 0; offset < points.Count; offset++)
        {
            opened.Add(points[(startIndex + offset) % points.Count]);
        }

        SaveStateForUndo();
        ApplyNodePathMutation(item, opened, false, 0, "Percorso aperto dal nodo selezionato.");
    }

    /// <summary>
    /// Splits at the active node, or at the lowest valid selected node. A closed path becomes one
    /// open path. An open path becomes two items that share the split node.
    /// </summary>
    private void SplitSelectedPathAtNode_Click(object? sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out var item) || item == null)
        {
            return;
        }

        var points = GetAbsolutePolylinePoints(item);
        if (points.Count < 2)
        {
            UpdateStatus("Nodi: percorso troppo piccolo per essere spezzato.");
            return;
        }

        var splitIndex = _activeNodeIndex;
        if (splitIndex < 0 || splitIndex >= points.Count)
        {
            if (_selectedNodeIndices.Count > 0)
            {
                splitIndex = _selectedNodeIndices
                    .Where(index => index >= 0 && index < points.Count)
                    .OrderBy(index => index)
                    .FirstOrDefault();
            }
        }

        if (splitIndex < 0 || splitIndex >= points.Count)
        {
            UpdateStatus("Nodi: seleziona il nodo dove spezzare il percorso.");
            return;
        }

        if (item.IsClosedPolyline)
        {
            if (points.Count < 3)
            {
                UpdateStatus("Nodi: un percorso chiuso deve avere almeno 3 nodi.");
                return;
            }

            // Rotates to the split node and repeats it at the end, so the open path starts and
            // ends on the same spot. For 4 points split at 1, the result is 1,2,3,0,1.
            var opened = new List<Point>();
            for (var offset = 0; offset < points.Count; offset++)
            {
                opened.Add(points[(splitIndex + offset) % points.Count]);
            }

            opened.Add(points[splitIndex]);
            SaveStateForUndo();
            ApplyNodePathMutation(item, opened, false, 0, "Percorso chiuso spezzato e aperto dal nodo selezionato.");
            // ApplyNodePathMutation leaves only one selected node, so both end nodes of the opened
            // list are selected afterwards.
            _selectedNodeIndices.Clear();
            _selectedNodeIndices.Add(0);
            _selectedNodeIndices.Add(opened.Count - 1);
            _activeNodeIndex = 0;
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            return;
        }

        // On an open path, splitting at an end would leave a part with a single node, so only
        // inner nodes are accepted.
        if (splitIndex <= 0 || splitIndex >= points.Count - 1)
        {
            UpdateStatus("Nodi: su un percorso aperto scegli un nodo interno, non un estremo.");
            return;
        }

        // Both halves keep the split node. With 5 points split at 2, they are 0,1,2 and 2,3,4.
        var first = points.Take(splitIndex + 1).ToList();
        var second = points.Skip(splitIndex).ToList();
        if (first.Count < 2 || second.Count < 2)
        {
            UpdateStatus("Nodi: spezzatura non valida.");
            return;
        }

        SaveStateForUndo();
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(first, false), false);
        ApplyItemToVisual(item, true, true);

        // The second part is a clone with a new id. Its Visual is set to null before it is added,
        // so it holds none of the original's visual.
        var secondItem = item.Clone();
        secondItem.Id = Guid.NewGuid().ToString("N");
        secondItem.Name = string.IsNullOrWhiteSpace(item.Name) ? "Percorso spezzato" : $"{item.Name} parte 2";
        secondItem.Visual = null;
        SetPolylineFromAbsolutePoints(secondItem, NormalizePathPoints(second, false), false);
        AddWorkspaceItem(secondItem, false, false);

        SelectItem(secondItem);
        _selectedNodeIndices.Clear();
        _selectedNodeIndices.Add(0);
        _activeNodeIndex = 0;
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus("Percorso aperto spezzato in due oggetti.");
    }

    /// <summary>
    /// Merges exactly two unlocked open paths into the first selected one and removes the second.
    /// BuildJoinedOpenPath decides the connection and reports the gap it bridged in millimetres.
    /// </summary>
    private void JoinSelectedOpenPaths_Click(object? sender, RoutedEventArgs e)
    {
        var selected = GetSelectedItems().ToList();
        if (selected.Count != 2)
        {
            UpdateStatus("Nodi: seleziona esattamente due percorsi aperti da unire.");
            return;
        }

        var source = selected[0];
        var target = selected[1];
        if (IsItemLocked(source) || IsItemLocked(target))
        {
            UpdateStatus("Nodi: uno dei due percorsi è bloccato, quindi non lo unisco. Anche i lucchetti ogni tanto servono a qualcosa.");
            return;
        }

        if (!CanConvertOpenNodePathForJoin(source) || !CanConvertOpenNodePathForJoin(target))
        {
            UpdateStatus("Nodi: puoi unire solo linee o polilinee aperte. Le forme chiuse vanno prima aperte.");
            return;
        }

        // The undo snapshot is taken before conversion, because lines are turned into polylines in
        // place.
        SaveStateForUndo();
        source = ConvertItemToEditablePolyline(source);
        target = ConvertItemToEditablePolyline(target);
        if (source.IsClosedPolyline || target.IsClosedPolyline)
        {
            UpdateStatus("Nodi: uno dei percorsi è chiuso. Aprilo prima di unirlo.");
            return;
        }

        var sourcePoints = GetAbsolutePolylinePoints(source);
        var targetPoints = GetAbsolutePolylinePoints(target);
        if (sourcePoints.Count < 2 || targetPoints.Count < 2)
        {
            UpdateStatus("Nodi: servono due percorsi aperti con almeno 2 nodi ciascuno.");
            return;
        }

        var joined = BuildJoinedOpenPath(sourcePoints, targetPoints, out var bridgeDistanceMm);
        if (joined.Count < 2)
        {
            UpdateStatus("Nodi: unione percorsi non valida.");
            return;
        }

        SetPolylineFromAbsolutePoints(source, NormalizePathPoints(joined, false), false);
        ApplyItemToVisual(source, true, true);
        RemoveWorkspaceItem(target, pushUndo: false);
        SelectItem(source);

        var resultPoints = GetAbsolutePolylinePoints(source);
        _selectedNodeIndices.Clear();
        if (resultPoints.Count > 0)
        {
            // The active node becomes the normalized node closest to the joined point at the
            // source's last index, clamped to the joined length. With a 4-node source, this is
            // joined[3].
            var activeIndex = Math.Min(resultPoints.Count - 1, Math.Max(0, FindClosestPointIndex(resultPoints, joined[Math.Min(joined.Count - 1, sourcePoints.Count - 1)])));
            _activeNodeIndex = activeIndex;
            _selectedNodeIndices.Add(activeIndex);
        }
        else
        {
            _activeNodeIndex = -1;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        // Gaps at or below 0.35 mm are reported as a weld on one point, not as
        // a connecting segment.
        var bridgeText = bridgeDistanceMm <= 0.35 ? "estremi saldati sullo stesso punto" : Loc.F("Status.115", $"creato collegamento da {Fmt(bridgeDistanceMm)} mm tra gli estremi più vicini");
        UpdateStatus(Loc.F("Status.116", $"Percorsi aperti uniti: {bridgeText}."));
    }

    /// <summary>
    /// Only lines and open polylines qualify. Closed polylines and other shapes are refused before
    /// any conversion.
    /// </summary>
    private static bool CanConvertOpenNodePathForJoin(WorkspaceItem item)
    {
        return item.Kind == WorkspaceItemKind.Line ||
               (item.Kind == WorkspaceItemKind.Polyline && !item.IsClosedPolyline);
    }
}
