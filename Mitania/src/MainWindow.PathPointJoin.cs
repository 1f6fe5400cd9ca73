/*
 * Joins two open paths into one point list, merging the meeting ends into their midpoint when they
 * are fused. BuildJoinedOpenPath picks whichever orientation of the two paths puts their ends
 * closest. BuildJoinedOpenPathFromEndpoints instead orients both paths from the endpoint indices
 * it is given. TryAutoJoinOpenPathEndpointOnNodeDrag runs after an endpoint of the selected
 * straight-segment open path is dragged. It finds the nearest usable endpoint of another item,
 * converts that item to an editable polyline, writes the joined points into the selected item,
 * removes the other item, and selects the joint node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Either path having fewer than two points yields an empty list with gapMm left at 0.
    /// </summary>
    private static List<Point> BuildJoinedOpenPath(
        IReadOnlyList<Point> firstPoints,
        IReadOnlyList<Point> secondPoints,
        out double gapMm)
    {
        gapMm = 0.0;

        if (firstPoints.Count < 2 || secondPoints.Count < 2)
        {
            return [];
        }

        // All four direction pairings are scored by the distance from the first path's last point
        // to the second path's first point. OrderBy is stable, so on a tie the earlier pairing in
        // the list wins, starting with both forward.
        List<Point> firstForward = firstPoints.ToList();
        List<Point> firstReversed = firstPoints.Reverse().ToList();
        List<Point> secondForward = secondPoints.ToList();
        List<Point> secondReversed = secondPoints.Reverse().ToList();

        (List<Point> firstPath, List<Point> secondPath, double bestGap) = new[]
        {
            (First: firstForward, Second: secondForward, Gap: (firstForward[^1] - secondForward[0]).Length),
            (First: firstForward, Second: secondReversed, Gap: (firstForward[^1] - secondReversed[0]).Length),
            (First: firstReversed, Second: secondForward, Gap: (firstReversed[^1] - secondForward[0]).Length),
            (First: firstReversed, Second: secondReversed, Gap: (firstReversed[^1] - secondReversed[0]).Length)
        }.OrderBy(candidate => candidate.Gap).First();

        gapMm = bestGap;

        List<Point> joined = firstPath
            .Select(p => new Point(p.X, p.Y))
            .ToList();

        List<Point> second = secondPath
            .Select(p => new Point(p.X, p.Y))
            .ToList();

        if (second.Count == 0)
        {
            return joined;
        }

        // Ends within 0.35 mm become one node at their midpoint, so ends at
        // (0,0) and (0.2,0) meet at (0.1,0). Farther ends both stay and are linked by a segment.
        if (gapMm <= 0.35)
        {
            // Unione vera: non resta un pezzetto di linea minuscolo.
            Point midpoint = new(
                (joined[^1].X + second[0].X) * 0.5,
                (joined[^1].Y + second[0].Y) * 0.5);

            joined[^1] = midpoint;
            second[0] = midpoint;
            joined.AddRange(second.Skip(1));
        }
        else
        {
            joined.AddRange(second);
        }

        return joined;
    }

    /// <summary>
    /// The source is reversed unless the index names its last point, and the target is reversed
    /// unless the index is 0. The chosen ends then meet and are always merged at their midpoint,
    /// whatever the gap. For example, source (0,0),(10,0) at index 1 and target (10,4),(20,4) at
    /// index 0 have a gap of 4 and give (0,0),(10,2),(20,4).
    /// </summary>
    private static List<Point> BuildJoinedOpenPathFromEndpoints(
        IReadOnlyList<Point> sourcePoints,
        int sourceEndpointIndex,
        IReadOnlyList<Point> targetPoints,
        int targetEndpointIndex,
        out double gapMm)
    {
        gapMm = 0.0;

        if (sourcePoints.Count < 2 || targetPoints.Count < 2)
        {
            return [];
        }

        bool sourceIsLast = sourceEndpointIndex == sourcePoints.Count - 1;
        bool targetIsFirst = targetEndpointIndex == 0;

        List<Point> source = sourceIsLast
            ? sourcePoints.Select(p => new Point(p.X, p.Y)).ToList()
            : sourcePoints.Reverse().Select(p => new Point(p.X, p.Y)).ToList();

        List<Point> target = targetIsFirst
            ? targetPoints.Select(p => new Point(p.X, p.Y)).ToList()
            : targetPoints.Reverse().Select(p => new Point(p.X, p.Y)).ToList();

        gapMm = (source[^1] - target[0]).Length;

        Point midpoint = new((source[^1].X + target[0].X) * 0.5, (source[^1].Y + target[0].Y) * 0.5);
        source[^1] = midpoint;
        target[0] = midpoint;

        // The result has source count plus target count minus one points, because the shared
        // midpoint appears once.
        List<Point> joined = new(source);
        joined.AddRange(target.Skip(1));
        return joined;
    }

    /// <summary>
    /// Returns true only when a join was made. The selected item must be an open polyline without
    /// Bezier segments. The active node must be one of its two endpoints, and no more than one node
    /// may be selected.
    /// </summary>
    private bool TryAutoJoinOpenPathEndpointOnNodeDrag(Point canvasPoint)
    {
        if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Polyline || _selectedItem.IsClosedPolyline)
        {
            return false;
        }

        if (_selectedItem.BezierSegments.Count > 0)
        {
            UpdateStatus("Nodo spostato con snap: curve e maniglie Bézier mantenute. L'unione automatica non è stata eseguita.");
            return false;
        }

        List<Point> sourcePoints = GetAbsolutePolylinePoints(_selectedItem);
        if (sourcePoints.Count < 2 || (_activeNodeIndex != 0 && _activeNodeIndex != sourcePoints.Count - 1))
        {
            return false;
        }

        NormalizeSelectedNodeIndices(sourcePoints.Count);
        if (_selectedNodeIndices.Count > 1)
        {
            return false;
        }

        Point draggedEndpoint = sourcePoints[_activeNodeIndex];
        // The search radius is at least 4.0, even when NodeDragExternalSnapDistance is smaller.
        double searchDistance = Math.Max(NodeDragExternalSnapDistance, 4.0);
        WorkspaceItem? target = null;
        int targetEndpointIndex = -1;

        // Candidates are skipped if they are the dragged item, locked, curved, or rejected by
        // CanConvertOpenNodePathForJoin. Both endpoints of each are tested. The radius shrinks to
        // each hit's distance, so the nearest endpoint wins, and with the <= test a later item
        // replaces an equally close one.
        foreach (WorkspaceItem candidate in _workspaceItems)
        {
            if (ReferenceEquals(candidate, _selectedItem) || IsItemLocked(candidate) || candidate.BezierSegments.Count > 0 || !CanConvertOpenNodePathForJoin(candidate))
            {
                continue;
            }

            List<Point> candidatePoints = GetItemNodePoints(candidate);
            if (candidatePoints.Count < 2)
            {
                continue;
            }

            foreach (int candidateEndpoint in new[] { 0, candidatePoints.Count - 1 })
            {
                double distance = (candidatePoints[candidateEndpoint] - draggedEndpoint).Length;
                if (distance <= searchDistance)
                {
                    searchDistance = distance;
                    target = candidate;
                    targetEndpointIndex = candidateEndpoint;
                }
            }
        }

        if (target is null || targetEndpointIndex < 0)
        {
            return false;
        }

        WorkspaceItem? convertedTarget = ConvertItemToEditablePolyline(target);
        if (ReferenceEquals(convertedTarget, _selectedItem) || convertedTarget.Kind != WorkspaceItemKind.Polyline || convertedTarget.IsClosedPolyline)
        {
            return false;
        }

        List<Point> targetPoints = GetAbsolutePolylinePoints(convertedTarget);
        if (targetPoints.Count < 2)
        {
            return false;
        }

        // The endpoint found on the unconverted item is mapped onto the converted point list: 0
        // stays 0, and anything else becomes that list's last index.
        int convertedTargetEndpoint = targetEndpointIndex == 0 ? 0 : targetPoints.Count - 1;
        List<Point> joinedPoints = BuildJoinedOpenPathFromEndpoints(sourcePoints, _activeNodeIndex, targetPoints, convertedTargetEndpoint, out double gapMm);
        if (joinedPoints.Count < 2)
        {
            return false;
        }

        // The joined list is written into the selected item as an open path, and only then is the
        // other item removed from the workspace.
        SetPolylineFromAbsolutePoints(_selectedItem, NormalizePathPoints(joinedPoints, false), false);
        ApplyItemToVisual(_selectedItem);
        RemoveWorkspaceItem(convertedTarget, pushUndo: false);
        SelectItem(_selectedItem);

        // Dopo l'unione il nodo selezionato resta quello del punto di giunzione.
        List<Point> updatedPoints = GetAbsolutePolylinePoints(_selectedItem);
        _selectedNodeIndices.Clear();
        if (updatedPoints.Count > 0)
        {
            // The source part ends at the merged midpoint, so the joint sits at sourcePoints.Count
            // - 1, clamped into the new list. For example, a 3-point source puts the joint at
            // index 2.
            int resultIndex = Math.Min(updatedPoints.Count - 1, Math.Max(0, sourcePoints.Count - 1));
            _activeNodeIndex = resultIndex;
            _selectedNodeIndices.Add(resultIndex);
        }
        else
        {
            _activeNodeIndex = -1;
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        // The 0.35 threshold only picks the status wording. The ends were merged at their midpoint
        // in both cases.
        string gapLabel = gapMm <= 0.35 ? "estremi saldati automaticamente" : Loc.F("Status.117", $"estremi collegati automaticamente da {Fmt(gapMm)} mm");
        UpdateStatus(Loc.F("Status.116", $"Percorsi aperti uniti: {gapLabel}."));
        return true;
    }
}
