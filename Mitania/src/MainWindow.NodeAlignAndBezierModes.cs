/*
 * Aligns, evenly spaces or straightens the selected nodes of an editable path, turns the whole
 * path into smooth curves, or sets the curve type of selected nodes. The align, distribute and
 * straighten commands share one flow. Each reads the item's absolute points and edits a local
 * copy. Only if some node really moved does it save undo, write the points back and rebuild the
 * visual. It then rebuilds _selectedNodeIndices and _activeNodeIndex against the point list read
 * back from the item, and refreshes selection visuals, inspector, operation panel and Skia render
 * in that order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Mitania;

public partial class MainWindow
{
    private void AlignSelectedNodesHorizontal_Click(object sender, RoutedEventArgs e) => AlignSelectedNodes(NodeAlignmentAxis.Horizontal);
    private void AlignSelectedNodesVertical_Click(object sender, RoutedEventArgs e) => AlignSelectedNodes(NodeAlignmentAxis.Vertical);
    private void DistributeSelectedNodesHorizontal_Click(object sender, RoutedEventArgs e) => DistributeSelectedNodes(NodeDistributionAxis.Horizontal);
    private void DistributeSelectedNodesVertical_Click(object sender, RoutedEventArgs e) => DistributeSelectedNodes(NodeDistributionAxis.Vertical);

    /// <summary>
    /// Horizontal gives every selected node the same Y, and vertical the same X. The shared value
    /// is the active node's coordinate when the active node is selected; otherwise it is the mean.
    /// For example, Ys of 10, 20 and 30 with no active node selected all become 20.
    /// </summary>
    private void AlignSelectedNodes(NodeAlignmentAxis axis)
    {
        if (!TryGetSelectedEditableNodePath(out WorkspaceItem item))
        {
            return;
        }

        List<Point> points = GetAbsolutePolylinePoints(item);
        NormalizeSelectedNodeIndices(points.Count);

        // Out-of-range and duplicate indices are dropped, so a stale selection cannot index past
        // the point list.
        List<int> selectedIndices = _selectedNodeIndices
            .Where(index => index >= 0 && index < points.Count)
            .Distinct()
            .OrderBy(index => index)
            .ToList();

        // A single node is always aligned with itself, so at least two are required.
        if (selectedIndices.Count < 2)
        {
            UpdateStatus("Nodi: seleziona almeno due nodi da allineare.");
            return;
        }

        double targetValue = _activeNodeIndex >= 0 && selectedIndices.Contains(_activeNodeIndex)
            ? (axis == NodeAlignmentAxis.Horizontal ? points[_activeNodeIndex].Y : points[_activeNodeIndex].X)
            : (axis == NodeAlignmentAxis.Horizontal ? selectedIndices.Average(index => points[index].Y) : selectedIndices.Average(index => points[index].X));

        bool changed = false;
        foreach (int index in selectedIndices)
        {
            Point before = points[index];
            Point after = axis == NodeAlignmentAxis.Horizontal
                ? new Point(before.X, targetValue)
                : new Point(targetValue, before.Y);

            // A move counts only above 0.0001, so rounding noise alone does not create an undo
            // step or rewrite the path.
            if ((after - before).Length > 0.0001)
            {
                points[index] = after;
                changed = true;
            }
        }

        if (!changed)
        {
            UpdateStatus(axis == NodeAlignmentAxis.Horizontal
                ? "Nodi: i nodi selezionati sono già allineati in orizzontale."
                : "Nodi: i nodi selezionati sono già allineati in verticale.");
            return;
        }

        // Undo is captured before the item is rewritten, so undoing restores the shape as it was
        // before the alignment.
        SaveStateForUndo(nameof(AlignSelectedNodes));
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);
        ApplyItemToVisual(item, queueSkiaRefresh: true, rebuildGeometry: true);

        SelectItem(item);
        // The points are read back from the item because the list that was written passed through
        // NormalizePathPoints. Each old index is kept only if it still fits that list.
        List<Point> updatedPoints = GetAbsolutePolylinePoints(item);

        _selectedNodeIndices.Clear();
        foreach (int index in selectedIndices)
        {
            if (index >= 0 && index < updatedPoints.Count)
            {
                _selectedNodeIndices.Add(index);
            }
        }

        // If the active node was lost, the lowest surviving selected index takes its place, or -1
        // when none survive.
        if (_activeNodeIndex < 0 || _activeNodeIndex >= updatedPoints.Count || !_selectedNodeIndices.Contains(_activeNodeIndex))
        {
            _activeNodeIndex = _selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Min() : -1;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        UpdateStatus(axis == NodeAlignmentAxis.Horizontal
            ? Loc.F("FinalDynamic.051", $"Allineati {_selectedNodeIndices.Count} nodi in orizzontale.")
            : $"Allineati {_selectedNodeIndices.Count} nodi in verticale.");
    }

    /// <summary>
    /// The selected nodes are ranked by position along the axis. The first and last keep their
    /// place, and the ones between get equal steps. For example, Xs of 0, 1, 2 and 9 give a span of
    /// 9 over 3 steps, so the middle nodes move to 3 and 6.
    /// </summary>
    private void DistributeSelectedNodes(NodeDistributionAxis axis)
    {
        if (!TryGetSelectedEditableNodePath(out WorkspaceItem item))
        {
            return;
        }

        List<Point> points = GetAbsolutePolylinePoints(item);
        NormalizeSelectedNodeIndices(points.Count);

        // Sorting is by coordinate, not path order, and ties are broken by the other coordinate.
        // That makes rank 0 and the last rank the extremes along the axis.
        List<int> selectedIndices = _selectedNodeIndices
            .Where(index => index >= 0 && index < points.Count)
            .Distinct()
            .OrderBy(index => axis == NodeDistributionAxis.Horizontal ? points[index].X : points[index].Y)
            .ThenBy(index => axis == NodeDistributionAxis.Horizontal ? points[index].Y : points[index].X)
            .ToList();

        // The two extreme nodes never move, so fewer than three leaves nothing to place.
        if (selectedIndices.Count < 3)
        {
            UpdateStatus("Nodi: seleziona almeno tre nodi da distribuire. Con due nodi c'è poco da distribuire, a meno di voler vendere aria compressa.");
            return;
        }

        double start = axis == NodeDistributionAxis.Horizontal
            ? points[selectedIndices[0]].X
            : points[selectedIndices[0]].Y;

        double end = axis == NodeDistributionAxis.Horizontal
            ? points[selectedIndices[^1]].X
            : points[selectedIndices[^1]].Y;

        double available = end - start;
        // Because the list is sorted, the span is the distance between the extremes. Under 0.001
        // there is no width to divide.
        if (Math.Abs(available) < 0.001)
        {
            UpdateStatus(axis == NodeDistributionAxis.Horizontal
                ? "Nodi: i nodi selezionati hanno quasi la stessa X, quindi non posso distribuirli in orizzontale."
                : "Nodi: i nodi selezionati hanno quasi la stessa Y, quindi non posso distribuirli in verticale.");
            return;
        }

        bool changed = false;
        int lastIndex = selectedIndices.Count - 1;
        // Ranks 0 and lastIndex are skipped, which pins both extremes.
        for (int rank = 1; rank < lastIndex; rank++)
        {
            int nodeIndex = selectedIndices[rank];
            double ratio = (double)rank / lastIndex;
            double targetValue = start + available * ratio;
            Point before = points[nodeIndex];

            Point after = axis == NodeDistributionAxis.Horizontal
                ? new Point(targetValue, before.Y)
                : new Point(before.X, targetValue);

            if ((after - before).Length > 0.0001)
            {
                points[nodeIndex] = after;
                changed = true;
            }
        }

        if (!changed)
        {
            UpdateStatus(axis == NodeDistributionAxis.Horizontal
                ? "Nodi: i nodi selezionati sono già distribuiti in orizzontale."
                : "Nodi: i nodi selezionati sono già distribuiti in verticale.");
            return;
        }

        SaveStateForUndo(nameof(DistributeSelectedNodes));
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);
        ApplyItemToVisual(item, queueSkiaRefresh: true, rebuildGeometry: true);

        SelectItem(item);
        List<Point> updatedPoints = GetAbsolutePolylinePoints(item);

        _selectedNodeIndices.Clear();
        foreach (int index in selectedIndices)
        {
            if (index >= 0 && index < updatedPoints.Count)
            {
                _selectedNodeIndices.Add(index);
            }
        }

        if (_activeNodeIndex < 0 || _activeNodeIndex >= updatedPoints.Count || !_selectedNodeIndices.Contains(_activeNodeIndex))
        {
            _activeNodeIndex = _selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Min() : -1;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        UpdateStatus(axis == NodeDistributionAxis.Horizontal
            ? Loc.F("FinalDynamic.052", $"Distribuiti {_selectedNodeIndices.Count} nodi in orizzontale.")
            : $"Distribuiti {_selectedNodeIndices.Count} nodi in verticale.");
    }

    /// <summary>
    /// The nodes are taken in path order. The first and last selected nodes define a segment, and
    /// each node between them is set to an equal fraction along it. Nodes are spread evenly, not
    /// projected. For example, with (0,0) and (10,10) as the ends, a lone middle node goes to
    /// (5,5).
    /// </summary>
    private void StraightenSelectedNodes_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out WorkspaceItem item))
        {
            return;
        }

        List<Point> points = GetAbsolutePolylinePoints(item);
        NormalizeSelectedNodeIndices(points.Count);

        List<int> selectedIndices = _selectedNodeIndices
            .Where(index => index >= 0 && index < points.Count)
            .Distinct()
            .OrderBy(index => index)
            .ToList();

        if (selectedIndices.Count < 3)
        {
            UpdateStatus("Nodi: seleziona almeno tre nodi da raddrizzare. Con due nodi il segmento è già lineare.");
            return;
        }

        int firstIndex = selectedIndices[0];
        int lastIndex = selectedIndices[^1];
        Point from = points[firstIndex];
        Vector direction = points[lastIndex] - from;

        // Ends closer than 0.001 give no usable direction, so nothing is moved.
        if (direction.Length < 0.001)
        {
            UpdateStatus("Nodi: il primo e l'ultimo nodo selezionato sono sovrapposti, quindi non posso creare una direzione valida.");
            return;
        }

        bool changed = false;
        // The divisor is Count - 1, the number of equal steps from first to last. The loop stops
        // before the last rank, so both ends stay where they are.
        int intermediateCount = selectedIndices.Count - 1;
        for (int rank = 1; rank < intermediateCount; rank++)
        {
            int nodeIndex = selectedIndices[rank];
            double ratio = (double)rank / intermediateCount;
            Point target = new(
                from.X + direction.X * ratio,
                from.Y + direction.Y * ratio);

            if ((points[nodeIndex] - target).Length > 0.0001)
            {
                points[nodeIndex] = target;
                changed = true;
            }
        }

        if (!changed)
        {
            UpdateStatus("Nodi: i nodi selezionati sono già dritti tra il primo e l'ultimo nodo.");
            return;
        }

        SaveStateForUndo(nameof(StraightenSelectedNodes_Click));
        SetPolylineFromAbsolutePoints(item, NormalizePathPoints(points, item.IsClosedPolyline), item.IsClosedPolyline);
        ApplyItemToVisual(item, queueSkiaRefresh: true, rebuildGeometry: true);

        SelectItem(item);
        List<Point> updatedPoints = GetAbsolutePolylinePoints(item);

        _selectedNodeIndices.Clear();
        foreach (int index in selectedIndices)
        {
            if (index >= 0 && index < updatedPoints.Count)
            {
                _selectedNodeIndices.Add(index);
            }
        }

        if (_activeNodeIndex < 0 || _activeNodeIndex >= updatedPoints.Count || !_selectedNodeIndices.Contains(_activeNodeIndex))
        {
            _activeNodeIndex = _selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Min() : -1;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        UpdateStatus(Loc.F("Status.118", $"Raddrizzati {_selectedNodeIndices.Count} nodi sulla linea tra primo e ultimo nodo selezionato."));
    }

    /// <summary>
    /// Every node of the path becomes a smooth curve node, built with the factor 0.55 passed to
    /// BuildSmoothBezierSegmentsFromAbsolutePoints. A closed path needs at least 3 nodes and an
    /// open one at least 2.
    /// </summary>
    private void ConvertSelectedPathToBezier_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedEditableNodePath(out WorkspaceItem item))
        {
            return;
        }

        List<Point> points = GetAbsolutePolylinePoints(item);
        int minimumNodes = item.IsClosedPolyline ? 3 : 2;

        if (points.Count < minimumNodes)
        {
            UpdateStatus(item.IsClosedPolyline
                ? "Nodi e curve: un percorso chiuso richiede almeno 3 nodi."
                : "Nodi e curve: un percorso aperto richiede almeno 2 nodi.");
            return;
        }

        List<BezierPathSegment> segments = BuildSmoothBezierSegmentsFromAbsolutePoints(points, item.IsClosedPolyline, 0.55);
        if (segments.Count == 0)
        {
            UpdateStatus("Nodi e curve: impossibile creare curve dal percorso selezionato.");
            return;
        }

        SaveStateForUndo(nameof(ConvertSelectedPathToBezier_Click));

        // One Smooth entry is written per node, as counted by GetBezierNodeCount for these
        // segments. This is done before the segments are applied.
        item.BezierNodeModes = Enumerable
            .Repeat(BezierNodeMode.Smooth, GetBezierNodeCount(segments, item.IsClosedPolyline))
            .ToList();

        ApplyBezierSegmentsToPolylineItem(item, segments, item.IsClosedPolyline, 12);

        SelectItem(item);
        // The node selection is cleared, so no old index carries over onto the new curve nodes.
        ClearNodeSelection();
        ApplyItemToVisual(item, queueSkiaRefresh: true, rebuildGeometry: true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        UpdateStatus(Loc.F("Status.119", $"Nodi e curve: convertito percorso in {segments.Count} segmento/i curvi. Usa 'Appiattisci curve' per tornare a nodi lineari."));
    }

    private void SetSelectedBezierNodesCorner_Click(object sender, RoutedEventArgs e) => SetSelectedBezierNodesMode(BezierNodeMode.Corner);
    private void SetSelectedBezierNodesSmooth_Click(object sender, RoutedEventArgs e) => SetSelectedBezierNodesMode(BezierNodeMode.Smooth);
    private void SetSelectedBezierNodesSymmetric_Click(object sender, RoutedEventArgs e) => SetSelectedBezierNodesMode(BezierNodeMode.Symmetric);

    /// <summary>
    /// This method has two routes. A path with no Bezier segments yet is converted through
    /// ConvertLinearSelectedPathToBezierKeepingOnlyTargetNodes, with the affected nodes and mode
    /// passed in. A path that is already curved gets the new mode written per node, and its handles
    /// are normalized. Both routes apply four-way symmetry, write the segments back and select the
    /// affected nodes.
    /// </summary>
    private void SetSelectedBezierNodesMode(BezierNodeMode mode)
    {
        if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Polyline)
        {
            UpdateStatus("Nodi: seleziona un percorso e almeno un nodo.");
            return;
        }

        if (_selectedItem.BezierSegments.Count == 0)
        {
            int linearPointCount = GetAbsolutePolylinePoints(_selectedItem).Count;
            HashSet<int> linearAffectedNodes = GetSelectedRealBezierNodeIndices(linearPointCount);
            if (linearAffectedNodes.Count == 0)
            {
                UpdateStatus("Nodi: seleziona un nodo prima di renderlo curvo.");
                return;
            }

            // The lowest originally selected index is taken before
            // ExpandFourWaySymmetryNodeIndicesForNodeType may add nodes. The symmetry sync is
            // therefore anchored on a node the user picked.
            int linearActiveNodeForFourWaySync = linearAffectedNodes.OrderBy(index => index).FirstOrDefault();
            linearAffectedNodes = ExpandFourWaySymmetryNodeIndicesForNodeType(_selectedItem, linearAffectedNodes, linearPointCount);

            SaveStateForUndo(nameof(SetSelectedBezierNodesMode));

            if (!ConvertLinearSelectedPathToBezierKeepingOnlyTargetNodes(_selectedItem, linearAffectedNodes, mode, out List<BezierPathSegment> convertedSegmentsForFourWay))
            {
                UpdateStatus("Nodi: impossibile convertire questo percorso in curva.");
                return;
            }

            ApplyFourWaySymmetryForBezierSegments(_selectedItem, convertedSegmentsForFourWay, linearActiveNodeForFourWaySync);

            ApplyBezierSegmentsToPolylineItem(_selectedItem, convertedSegmentsForFourWay, _selectedItem.IsClosedPolyline, 16);

            // After the change, the whole affected set is selected, including any nodes added by
            // symmetry expansion, and its lowest index becomes the active node.
            _activeNodeIndex = linearAffectedNodes.OrderBy(index => index).FirstOrDefault();
            _selectedNodeIndices.Clear();
            foreach (int index in linearAffectedNodes.OrderBy(index => index))
            {
                _selectedNodeIndices.Add(index);
            }

            ClearSelectedBezierSegment();
            ApplyItemToVisual(_selectedItem, queueSkiaRefresh: true, rebuildGeometry: true);
            RefreshSelectionVisuals();
            UpdateInspector();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();

            UpdateStatus(Loc.F("Status.120", $"Nodi e curve: percorso convertito in curve e {linearAffectedNodes.Count} nodo/i impostati come {GetBezierNodeModeLabel(mode)}."));
            return;
        }

        // Corner is passed to EnsureBezierNodeModesForBezierItem before any mode is read or
        // counted.
        EnsureBezierNodeModesForBezierItem(_selectedItem, BezierNodeMode.Corner);
        int bezierPointCount = GetBezierNodeCount(_selectedItem.BezierSegments, _selectedItem.IsClosedPolyline);
        HashSet<int> bezierAffectedNodes = GetSelectedRealBezierNodeIndices(bezierPointCount);

        if (bezierAffectedNodes.Count == 0)
        {
            UpdateStatus("Nodi e curve: seleziona un nodo reale della curva prima di cambiarne il tipo.");
            return;
        }

        int bezierActiveNodeForFourWaySync = bezierAffectedNodes.OrderBy(index => index).FirstOrDefault();
        bezierAffectedNodes = ExpandFourWaySymmetryNodeIndicesForNodeType(_selectedItem, bezierAffectedNodes, bezierPointCount);

        SaveStateForUndo(nameof(SetSelectedBezierNodesMode));

        List<BezierPathSegment> segments = GetAbsoluteBezierSegments(_selectedItem);
        foreach (int nodeIndex in bezierAffectedNodes)
        {
            // Indices beyond BezierNodeModes are skipped. Each valid node gets its mode and then
            // has its handles reshaped in the shared segments list.
            if (nodeIndex >= 0 && nodeIndex < _selectedItem.BezierNodeModes.Count)
            {
                _selectedItem.BezierNodeModes[nodeIndex] = mode;
                NormalizeBezierNodeHandlesForMode(segments, _selectedItem.IsClosedPolyline, nodeIndex, mode);
            }
        }

        // Symmetry runs once, after every node has been normalized, so it works from the final
        // per-node handles.
        ApplyFourWaySymmetryForBezierSegments(_selectedItem, segments, bezierActiveNodeForFourWaySync);

        ApplyBezierSegmentsToPolylineItem(_selectedItem, segments, _selectedItem.IsClosedPolyline, 16);

        _activeNodeIndex = bezierAffectedNodes.OrderBy(index => index).FirstOrDefault();
        _selectedNodeIndices.Clear();
        foreach (int index in bezierAffectedNodes.OrderBy(index => index))
        {
            _selectedNodeIndices.Add(index);
        }

        // Only the segment selection is cleared here. The node selection just rebuilt stays in
        // place.
        ClearSelectedBezierSegment();
        ApplyItemToVisual(_selectedItem, queueSkiaRefresh: true, rebuildGeometry: true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();

        UpdateStatus(Loc.F("Status.121", $"Nodi e curve: impostati {bezierAffectedNodes.Count} nodo/i selezionati come {GetBezierNodeModeLabel(mode)}."));
    }
}
