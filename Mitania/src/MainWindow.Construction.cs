/*
 * Keeps CAD construction constraints in force, shows them on the canvas, and runs the CAD point
 * tool. A direction constraint (horizontal, vertical, parallel or perpendicular) turns one segment
 * of a line, polyline or special reference onto a target direction and keeps the segment's length;
 * endpoint locks decide which end stays put. Each result is recorded in
 * _brokenConstructionGeometricConstraintIds, which the overlay labels and tooltips read back.
 * Normalization prunes each item's constraint list, and the cycle check walks constraint targets
 * and permanent pinned distance constraints before a new dependency is accepted. The point tool
 * lives in _constructionPointTool: activation sets it, mouse handlers snap and create free points,
 * and cancelling clears it and the cursor override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mitania.Licensing;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns Invalid when the constraint is disabled, is not a direction kind, or its segment or
    /// target cannot be resolved; Unchanged when the segment already lies within 0.02° of the
    /// target direction; Broken when both endpoints are locked; otherwise Changed. Example: segment
    /// (0,0)-(3,4) made Horizontal with no locks has length 5 and midpoint (1.5,2), so it becomes
    /// (-1,2)-(4,2).
    /// </summary>
    private ConstructionConstraintApplyResult ApplySingleConstructionDirectionConstraint(
        WorkspaceItem source,
        ConstructionGeometricConstraint constraint)
    {
        if (!constraint.IsEnabled ||
            !IsConstructionDirectionConstraintKind(constraint.Kind) ||
            !TryGetConstructionConstraintSegment(source, constraint.SourceSegmentIndex, out var start, out var end))
        {
            return ConstructionConstraintApplyResult.Invalid;
        }

        // Runs for every constraint that passes the checks above, before any Unchanged or Broken
        // return.
        SynchronizeSpecialConstructionReferenceConstraintMetadata(source, constraint);

        Vector targetDirection;
        if (string.Equals(constraint.Kind, ConstructionConstraintHorizontal, StringComparison.Ordinal))
        {
            targetDirection = new Vector(1d, 0d);
        }
        else if (string.Equals(constraint.Kind, ConstructionConstraintVertical, StringComparison.Ordinal))
        {
            targetDirection = new Vector(0d, 1d);
        }
        else
        {
            // Parallel and Perpendicular take their direction from a segment of another item,
            // looked up by ordinal id match.
            var target = _workspaceItems.FirstOrDefault(item =>
                string.Equals(item.Id, constraint.TargetItemId, StringComparison.Ordinal));
            if (target == null ||
                !TryGetConstructionConstraintSegment(target, constraint.TargetSegmentIndex, out var targetStart, out var targetEnd) ||
                !TryNormalizeConstructionDirection(targetEnd - targetStart, out var targetSegmentDirection))
            {
                return ConstructionConstraintApplyResult.Invalid;
            }

            // Perpendicular turns the target direction by 90° as (x,y) → (-y,x), so (1,0) becomes
            // (0,1); any other kind that reaches here uses the target segment's direction
            // unchanged.
            targetDirection = string.Equals(constraint.Kind, "Perpendicular", StringComparison.Ordinal)
                ? new Vector(-targetSegmentDirection.Y, targetSegmentDirection.X)
                : targetSegmentDirection;
        }

        // A zero-length segment cannot be normalized, so such constraints end as Invalid.
        if (!TryNormalizeConstructionDirection(end - start, out var currentDirection) ||
            !TryNormalizeConstructionDirection(targetDirection, out var normalizedTargetDirection))
        {
            return ConstructionConstraintApplyResult.Invalid;
        }

        // When the dot product is negative the target is flipped so the segment turns through the
        // smaller angle and start and end do not swap. Example: current (-1,0.01) against target
        // (1,0) gives a dot of -1, so the target becomes (-1,0).
        if (Vector.Multiply(currentDirection, normalizedTargetDirection) < 0d)
        {
            normalizedTargetDirection *= -1d;
        }

        // The angle difference ignores orientation, and differences of up to 0.02° count as
        // already satisfied, so tiny float drift never rewrites geometry.
        if (GetUndirectedConstructionAngleDifferenceDegrees(currentDirection, normalizedTargetDirection) <= 0.02d)
        {
            return ConstructionConstraintApplyResult.Unchanged;
        }

        // Failing to resolve the locks is treated like a bad reference, not like a conflict.
        if (!TryResolveConstructionConstraintEndpointLocks(
                source,
                constraint.SourceSegmentIndex,
                out var startLocked,
                out var endLocked))
        {
            return ConstructionConstraintApplyResult.Invalid;
        }

        // With both ends fixed the direction cannot change without changing a locked point, so the
        // constraint is reported as unsatisfiable.
        if (startLocked && endLocked)
        {
            return ConstructionConstraintApplyResult.Broken;
        }

        // Special references store a direction vector and a CAD angle rather than endpoints, so
        // the new direction is written straight into those fields.
        if (IsSpecialConstructionReference(source))
        {
            source.ConstructionReferenceDirectionX = normalizedTargetDirection.X;
            source.ConstructionReferenceDirectionY = normalizedTargetDirection.Y;
            source.ConstructionReferenceAngleDegrees = GetConstructionCadAngle(normalizedTargetDirection);

            // Redraws the reference geometry without queuing a Skia refresh; if the update reports
            // no change, the result is Unchanged even though the direction fields were already
            // written.
            if (!UpdateDisplayedConstructionReferenceGeometry(
                    source,
                    source.Visual is not null,
                    queueSkiaRefresh: false))
            {
                return ConstructionConstraintApplyResult.Unchanged;
            }

            return ConstructionConstraintApplyResult.Changed;
        }

        // The original length is kept so that only the direction changes.
        var length = (end - start).Length;
        Point newStart;
        Point newEnd;

        // A locked start is the pivot: the end is placed length units from it along the target
        // direction.
        if (startLocked)
        {
            newStart = start;
            newEnd = start + normalizedTargetDirection * length;
        }
        else if (endLocked)
        {
            newEnd = end;
            newStart = end - normalizedTargetDirection * length;
        }
        else
        {
            // With neither end locked the segment turns about its midpoint, so both ends move by
            // the same amount.
            var center = new Point((start.X + end.X) * 0.5d, (start.Y + end.Y) * 0.5d);
            var halfVector = normalizedTargetDirection * (length * 0.5d);
            newStart = center - halfVector;
            newEnd = center + halfVector;
        }

        if (!SetConstructionConstraintSegmentEndpoints(source, constraint.SourceSegmentIndex, newStart, newEnd))
        {
            return ConstructionConstraintApplyResult.Unchanged;
        }

        // The visual is refreshed only after endpoints were actually written.
        ApplyItemToVisual(source, false, true);
        return ConstructionConstraintApplyResult.Changed;
    }

    /// <summary>
    /// Writes a constrained segment back into the item. A line is stored as origin X/Y plus signed
    /// Width/Height deltas, so (1,2)-(4,2) becomes X 1, Y 2, Width 3, Height 0. Polylines with
    /// Bezier segments or fewer than two points are rejected. Rotation and mirroring are reset
    /// because the new coordinates are already absolute.
    /// </summary>
    private bool SetConstructionConstraintSegmentEndpoints(
        WorkspaceItem source,
        int segmentIndex,
        Point newStart,
        Point newEnd)
    {
        if (source.Kind == WorkspaceItemKind.Line)
        {
            source.RotationDegrees = 0d;
            source.IsMirroredHorizontal = false;
            source.IsMirroredVertical = false;
            source.X = newStart.X;
            source.Y = newStart.Y;
            source.Width = newEnd.X - newStart.X;
            source.Height = newEnd.Y - newStart.Y;
            return true;
        }

        if (source.Kind != WorkspaceItemKind.Polyline || source.BezierSegments.Count > 0)
        {
            return false;
        }

        // Points are taken through the item's transform first, so the edited coordinates match the
        // absolute segment that the constraint reads.
        var absolutePoints = GetAbsolutePolylinePoints(source)
            .Select(point => ApplyConstructionItemTransform(source, point))
            .ToList();
        if (absolutePoints.Count < 2)
        {
            return false;
        }

        var pointIndex = segmentIndex;
        var nextPointIndex = segmentIndex + 1;
        // On a closed polyline the last segment index is the closing edge from the last point back
        // to point 0; with 4 points, segment 3 joins points 3 and 0. On an open polyline the same
        // index gives a next index equal to Count, which the range check rejects.
        if (source.IsClosedPolyline && segmentIndex == absolutePoints.Count - 1)
        {
            pointIndex = absolutePoints.Count - 1;
            nextPointIndex = 0;
        }

        if (pointIndex < 0 || pointIndex >= absolutePoints.Count ||
            nextPointIndex < 0 || nextPointIndex >= absolutePoints.Count)
        {
            return false;
        }

        // If both endpoints would move by no more than 0.00001, nothing is written
        // and false is returned.
        if ((absolutePoints[pointIndex] - newStart).Length <= 0.00001 &&
            (absolutePoints[nextPointIndex] - newEnd).Length <= 0.00001)
        {
            return false;
        }

        // Only the two points of this segment change; every other vertex keeps its absolute
        // position.
        absolutePoints[pointIndex] = newStart;
        absolutePoints[nextPointIndex] = newEnd;
        // The transform is already baked into absolutePoints, so keeping the old rotation or
        // mirroring would apply it a second time.
        source.RotationDegrees = 0d;
        source.IsMirroredHorizontal = false;
        source.IsMirroredVertical = false;
        SetPolylineFromAbsolutePoints(source, absolutePoints, source.IsClosedPolyline);
        return true;
    }

    /// <summary>
    /// Broken and Invalid both mark the constraint as not satisfied; Changed and Unchanged clear
    /// that mark.
    /// </summary>
    private void UpdateConstructionConstraintHealth(
        ConstructionGeometricConstraint constraint,
        ConstructionConstraintApplyResult result)
    {
        if (result is ConstructionConstraintApplyResult.Broken or ConstructionConstraintApplyResult.Invalid)
        {
            _brokenConstructionGeometricConstraintIds.Add(constraint.Id);
        }
        else
        {
            _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
        }
    }

    /// <summary>
    /// Depth-first search from the target item: if the source can be reached by following existing
    /// dependencies, adding source → target would close a loop. Edges are the targets of enabled
    /// dependency-kind constraints and the targets of permanent pinned distance constraints whose
    /// source is the current item. Blank ids never form a cycle.
    /// </summary>
    private bool WouldCreateConstructionConstraintCycle(string sourceItemId, string targetItemId)
    {
        if (string.IsNullOrWhiteSpace(sourceItemId) || string.IsNullOrWhiteSpace(targetItemId))
        {
            return false;
        }

        var stack = new Stack<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        stack.Push(targetItemId);

        while (stack.Count > 0)
        {
            var currentId = stack.Pop();
            // The visited set stops the search from looping forever on cycles that already exist.
            if (!visited.Add(currentId))
            {
                continue;
            }

            // Reaching the source by any chain, including target equal to source, counts as a
            // cycle.
            if (string.Equals(currentId, sourceItemId, StringComparison.Ordinal))
            {
                return true;
            }

            var current = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, currentId, StringComparison.Ordinal));
            // Ids with no matching item are skipped, and their pinned measurement edges are not
            // followed either.
            if (current == null)
            {
                continue;
            }

            foreach (var dependencyTargetId in current.ConstructionGeometricConstraints
                         .Where(constraint => constraint.IsEnabled &&
                                              IsConstructionConstraintDependencyKind(constraint.Kind) &&
                                              !string.IsNullOrWhiteSpace(constraint.TargetItemId))
                         .Select(constraint => constraint.TargetItemId)
                         .Distinct(StringComparer.Ordinal))
            {
                stack.Push(dependencyTargetId);
            }

            foreach (var measurementTargetId in _pinnedMeasurements
                         .Where(measurement => measurement.Kind == PinnedMeasurementKind.DistanceConstraint &&
                                               measurement.IsPermanentDistanceConstraint &&
                                               string.Equals(measurement.ConstraintSourceItemId, currentId, StringComparison.Ordinal) &&
                                               !string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId))
                         .Select(measurement => measurement.ConstraintTargetItemId)
                         .Distinct(StringComparer.Ordinal))
            {
                stack.Push(measurementTargetId);
            }
        }

        return false;
    }

    /// <summary>
    /// Puts every item's constraint list into a consistent form. Items that can neither be driven
    /// by constraints nor act as a relational source lose every constraint along with its broken
    /// and issue entries. Entries that are null, of unknown kind, or invalid are dropped and their
    /// state cleared. Survivors keep one direction constraint per item, plus the last
    /// width-modifier and the last relational constraint for each (Kind, SourceSegmentIndex).
    /// </summary>
    private void NormalizeConstructionGeometricConstraints()
    {
        var knownItemIds = _workspaceItems
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var source in _workspaceItems)
        {
            source.ConstructionGeometricConstraints ??= [];

            // Both checks ignore locks, so a locked item keeps its constraints.
            var constraintDrivenEntity = IsConstructionConstraintDrivenEntityIgnoringLock(source);
            var relationalSourceEntity = IsConstructionRelationalSourceEntityIgnoringLock(source);

            if (!constraintDrivenEntity && !relationalSourceEntity)
            {
                foreach (var unsupported in source.ConstructionGeometricConstraints.Where(constraint => constraint is not null))
                {
                    _brokenConstructionGeometricConstraintIds.Remove(unsupported.Id);
                    _constructionRelationalConstraintIssueById.Remove(unsupported.Id);
                }

                source.ConstructionGeometricConstraints.Clear();
                continue;
            }

            var directionConstraints = new List<ConstructionGeometricConstraint>();
            var widthModifierConstraints = new List<ConstructionGeometricConstraint>();
            var relationalConstraints = new List<ConstructionGeometricConstraint>();

            foreach (var constraint in source.ConstructionGeometricConstraints)
            {
                if (constraint is null || !IsConstructionAnyConstraintKind(constraint.Kind))
                {
                    continue;
                }

                // Missing ids become 32-character GUID strings ("N" format) before any state-map
                // removal or later lookup uses them.
                constraint.Id = string.IsNullOrWhiteSpace(constraint.Id)
                    ? Guid.NewGuid().ToString("N")
                    : constraint.Id;

                if (IsConstructionRelationalConstraintKind(constraint.Kind))
                {
                    // Relational constraints depend only on the relational-source check and their
                    // own validation, not on a resolvable segment.
                    if (!relationalSourceEntity ||
                        !IsValidConstructionRelationalConstraint(source, constraint, knownItemIds))
                    {
                        _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
                        _constructionRelationalConstraintIssueById.Remove(constraint.Id);
                    }
                    else
                    {
                        relationalConstraints.Add(constraint);
                    }

                    continue;
                }

                // Non-relational constraints need a constraint-driven item and a segment index
                // that resolves on it.
                if (!constraintDrivenEntity ||
                    !TryGetConstructionConstraintSegment(source, constraint.SourceSegmentIndex, out _, out _))
                {
                    _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
                    continue;
                }

                if (IsConstructionDirectionConstraintKind(constraint.Kind))
                {
                    // Parallel and Perpendicular must name an existing item other than the source
                    // itself; Horizontal and Vertical have no target to check.
                    if ((string.Equals(constraint.Kind, "Parallel", StringComparison.Ordinal) ||
                         string.Equals(constraint.Kind, "Perpendicular", StringComparison.Ordinal)) &&
                        (string.IsNullOrWhiteSpace(constraint.TargetItemId) ||
                         string.Equals(constraint.TargetItemId, source.Id, StringComparison.Ordinal) ||
                         !knownItemIds.Contains(constraint.TargetItemId)))
                    {
                        _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
                        continue;
                    }

                    directionConstraints.Add(constraint);
                    continue;
                }

                // Any valid kind that is neither relational nor a direction kind is collected in
                // widthModifierConstraints.
                widthModifierConstraints.Add(constraint);
            }

            var normalized = new List<ConstructionGeometricConstraint>();
            // Only the last direction constraint survives, across all segments: Horizontal on
            // segment 0 followed by Vertical on segment 1 keeps just the Vertical one.
            if (directionConstraints.Count > 0)
            {
                normalized.Add(directionConstraints[^1]);
            }

            // GroupBy keeps groups in the order each key first appears, and Last takes the latest
            // entry within each group.
            normalized.AddRange(widthModifierConstraints
                .GroupBy(constraint => (constraint.Kind, constraint.SourceSegmentIndex))
                .Select(group => group.Last()));
            normalized.AddRange(relationalConstraints
                .GroupBy(constraint => (constraint.Kind, constraint.SourceSegmentIndex))
                .Select(group => group.Last()));

            // The list is replaced, so the entries dropped above are gone from the item.
            source.ConstructionGeometricConstraints = normalized;
        }
    }

    /// <summary>
    /// Lines and special references always qualify. Polylines qualify only without Bezier segments
    /// and with at least two absolute points, which matches what
    /// SetConstructionConstraintSegmentEndpoints can rewrite.
    /// </summary>
    private bool IsConstructionConstraintDrivenEntityIgnoringLock(WorkspaceItem item)
    {
        if (IsSpecialConstructionReference(item) || item.Kind == WorkspaceItemKind.Line)
        {
            return true;
        }

        return item.Kind == WorkspaceItemKind.Polyline &&
               item.BezierSegments.Count == 0 &&
               GetAbsolutePolylinePoints(item).Count >= 2;
    }

    /// <summary>
    /// Deletes every constraint, on any item, that targets the given item id, and clears its broken
    /// and issue entries.
    /// </summary>
    private void RemoveConstructionGeometricConstraintsForItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        foreach (var source in _workspaceItems)
        {
            // ToList takes a snapshot, because constraints are removed from the same list during
            // the loop.
            foreach (var constraint in source.ConstructionGeometricConstraints
                         .Where(constraint => string.Equals(constraint.TargetItemId, itemId, StringComparison.Ordinal))
                         .ToList())
            {
                _brokenConstructionGeometricConstraintIds.Remove(constraint.Id);
                _constructionRelationalConstraintIssueById.Remove(constraint.Id);
                source.ConstructionGeometricConstraints.Remove(constraint);
            }
        }
    }

    /// <summary>
    /// Returns the Italian name used in tooltips; relational kinds go to their own table, and any
    /// other kind falls back to "geometrico".
    /// </summary>
    private static string GetConstructionConstraintLabel(string kind)
    {
        return kind switch
        {
            ConstructionConstraintHorizontal => "orizzontale",
            ConstructionConstraintVertical => "verticale",
            "Parallel" => "parallelo",
            "Perpendicular" => "perpendicolare",
            _ when IsConstructionRelationalConstraintKind(kind) => GetConstructionRelationalConstraintLabel(kind),
            _ => "geometrico"
        };
    }

    // Labels and symbols follow the "Relazioni tra entità" menu entries.
    private static string GetConstructionRelationalConstraintLabel(string kind)
    {
        // Any kind not listed here, including the direct-distance kind, gets "distanza diretta".
        return kind switch
        {
            ConstructionConstraintConcentric => "concentrico",
            ConstructionConstraintTangentLine => "tangente linea / cerchio-ellisse",
            ConstructionConstraintTangentCirclesExternal => "tangente esterna",
            ConstructionConstraintTangentCirclesInternal => "tangente interna",
            ConstructionConstraintRelativeAngle => "angolo relativo",
            _ => "distanza diretta"
        };
    }

    /// <summary>
    /// Concentric, relative angle and direct distance have their own symbols; tangent and any other
    /// kinds use "◯".
    /// </summary>
    private static string GetConstructionRelationalConstraintSymbol(string kind)
    {
        return kind switch
        {
            ConstructionConstraintConcentric => "◎",
            ConstructionConstraintRelativeAngle => "∠",
            ConstructionConstraintDirectDistance => "↔",
            _ => "◯"
        };
    }

    /// <summary>
    /// Returns the short glyph drawn on the canvas label; unknown non-relational kinds show "C".
    /// </summary>
    private static string GetConstructionConstraintSymbol(string kind)
    {
        return kind switch
        {
            ConstructionConstraintHorizontal => "H",
            ConstructionConstraintVertical => "V",
            "Parallel" => "∥",
            "Perpendicular" => "⟂",
            _ when IsConstructionRelationalConstraintKind(kind) => GetConstructionRelationalConstraintSymbol(kind),
            _ => "C"
        };
    }

    /// <summary>
    /// Draws a label only for the item's direction constraint. The label sits 12 screen pixels from
    /// the segment midpoint along its left normal; dividing by the zoom keeps that gap constant on
    /// screen, e.g. 6 canvas units at scale 2. Scale is floored at 0.05 to avoid huge offsets.
    /// </summary>
    private void AddConstructionGeometricConstraintIndicators(WorkspaceItem source)
    {
        var constraint = GetConstructionDirectionConstraint(source);
        if (constraint == null ||
            !TryGetConstructionConstraintSegment(source, constraint.SourceSegmentIndex, out var start, out var end))
        {
            return;
        }

        var scale = Math.Max(0.05d, WorkspaceScaleTransform?.ScaleX ?? 1d);
        var mid = new Point((start.X + end.X) * 0.5d, (start.Y + end.Y) * 0.5d);
        if (!TryNormalizeConstructionDirection(end - start, out var normalizedDirection))
        {
            return;
        }

        var normal = new Vector(-normalizedDirection.Y, normalizedDirection.X);
        var labelPoint = mid + normal * (12d / scale);
        // Nothing is added when labels are turned off, even though the position has already been
        // computed.
        var broken = _brokenConstructionGeometricConstraintIds.Contains(constraint.Id);
        if (!ShouldShowConstructionConstraintLabels())
        {
            return;
        }

        // A trailing " !" marks a constraint recorded as broken or invalid.
        var symbol = GetConstructionConstraintSymbol(constraint.Kind) + (broken ? " !" : string.Empty);
        var border = CreateWorkspaceOverlayLabel(symbol, scale, true);
        border.ToolTip = BuildConstructionConstraintToolTip(source, constraint, broken);
        // Measuring first gives DesiredSize, so the label can be centred on labelPoint.
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(border, labelPoint.X - border.DesiredSize.Width * 0.5d);
        Canvas.SetTop(border, labelPoint.Y - border.DesiredSize.Height * 0.5d);
        // The high Z index keeps the label above workspace items.
        Panel.SetZIndex(border, 100003);

        AddConstructionConstraintIndicatorElement(border);
    }

    /// <summary>
    /// Horizontal and vertical tooltips name the constrained item; other kinds name the target
    /// item, or "riferimento mancante" when no item has that id.
    /// </summary>
    private string BuildConstructionConstraintToolTip(
        WorkspaceItem source,
        ConstructionGeometricConstraint constraint,
        bool broken)
    {
        var brokenSuffix = broken ? " · NON SODDISFATTO" : string.Empty;
        if (string.Equals(constraint.Kind, ConstructionConstraintHorizontal, StringComparison.Ordinal) ||
            string.Equals(constraint.Kind, ConstructionConstraintVertical, StringComparison.Ordinal))
        {
            return $"Vincolo {GetConstructionConstraintLabel(constraint.Kind)} · {source.Name ?? source.KindLabel}{brokenSuffix}";
        }

        var target = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, constraint.TargetItemId, StringComparison.Ordinal));
        return $"Vincolo {GetConstructionConstraintLabel(constraint.Kind)} → {target?.Name ?? target?.KindLabel ?? "riferimento mancante"}{brokenSuffix}";
    }

    /// <summary>
    /// A construction point is a construction-geometry circle with a non-blank point kind.
    /// </summary>
    private static bool IsConstructionPoint(WorkspaceItem? item)
    {
        return item != null &&
               item.IsConstructionGeometry &&
               item.Kind == WorkspaceItemKind.Circle &&
               !string.IsNullOrWhiteSpace(item.ConstructionPointKind);
    }

    /// <summary>
    /// Any point kind other than free counts as derived from source geometry.
    /// </summary>
    private static bool IsDerivedConstructionPoint(WorkspaceItem? item)
    {
        return IsConstructionPoint(item) &&
               !string.Equals(item!.ConstructionPointKind, ConstructionPointFree, StringComparison.Ordinal);
    }

    private bool IsConstructionPointBroken(WorkspaceItem? item)
    {
        return item != null && _brokenConstructionPointIds.Contains(item.Id);
    }

    private bool IsConstructionPointToolActive()
    {
        return _constructionPointTool != ConstructionPointToolKind.None;
    }

    /// <summary>
    /// Builds the CAD points submenu. Each action is enabled only when the current selection fits
    /// it: the centre needs one visible item that is not itself a point, the midpoint and division
    /// actions need one linear entity, the intersection needs two visible non-point items, and
    /// projection depends on the projection resolver.
    /// </summary>
    private void AddConstructionPointToolsMenu(MenuItem toolsMenu)
    {
        var selected = GetSelectedItems();
        var submenu = CreateSubMenu(IsConstructionPointToolActive()
            ? "Punti CAD · strumento attivo"
            : "Punti CAD");

        AddMenuItem(submenu,
            "⊕ Punto libero",
            (_, _) => ActivateConstructionPointTool(ConstructionPointToolKind.FreePoint));
        AddSeparator(submenu);

        var selectedItem = selected.Count == 1 ? selected[0] : null;
        var canUseSelectedCenter = selectedItem != null &&
                                   IsItemVisible(selectedItem) &&
                                   !IsConstructionPoint(selectedItem);
        AddMenuItem(submenu,
            "⌾ Centro dell'oggetto selezionato",
            (_, _) => CreateConstructionPointAtSelectedObjectCenter(),
            canUseSelectedCenter);

        var canDivideSelection = selectedItem != null &&
                                 IsConstructionPointLinearEntity(selectedItem);
        AddMenuItem(submenu,
            "◇ Punto medio del segmento",
            (_, _) => CreateConstructionPointAtSelectedSegmentMidpoint(),
            canDivideSelection);

        var canIntersectSelection = selected.Count == 2 &&
                                    selected.All(item => IsItemVisible(item) && !IsConstructionPoint(item));
        AddMenuItem(submenu,
            "✣ Intersezione tra due geometrie",
            (_, _) => CreateConstructionPointAtSelectedIntersection(),
            canIntersectSelection);

        var canProjectSelection = TryResolveConstructionPointProjectionSelection(
            selected,
            out _,
            out _);
        AddMenuItem(submenu,
            "⟂ Proiezione punto su linea",
            (_, _) => CreateConstructionPointProjectionFromSelection(),
            canProjectSelection);

        AddMenuItem(submenu,
            "⋮ Dividi segmento in parti uguali...",
            (_, _) => CreateConstructionDivisionPointsFromSelection(),
            canDivideSelection);

        if (IsConstructionPointToolActive())
        {
            AddSeparator(submenu);
            AddMenuItem(submenu,
                "Annulla strumento punto",
                (_, _) => CancelConstructionPointTool(showStatus: true));
        }

        toolsMenu.Items.Add(submenu);
    }

    /// <summary>
    /// Shown only for construction points. Refreshing and converting need both the enabled flag and
    /// a derived point; selecting sources needs only a derived point. A disabled hint line
    /// describes the sources.
    /// </summary>
    private void AddConstructionPointItemMenu(MenuItem editMenu, WorkspaceItem item, bool enabled)
    {
        if (!IsConstructionPoint(item))
        {
            return;
        }

        AddSeparator(editMenu);
        var stateSuffix = IsConstructionPointBroken(item) ? " · RIFERIMENTO ROTTO" : string.Empty;
        var submenu = CreateSubMenu("Punto CAD · " + GetConstructionPointKindLabel(item.ConstructionPointKind) + stateSuffix);

        AddMenuItem(submenu,
            "Aggiorna dal riferimento",
            (_, _) => RefreshSelectedConstructionPoint(),
            enabled && IsDerivedConstructionPoint(item));
        AddMenuItem(submenu,
            "Converti in punto libero",
            (_, _) => ConvertSelectedConstructionPointToFree(),
            enabled && IsDerivedConstructionPoint(item));
        AddMenuItem(submenu,
            "Seleziona geometrie sorgente",
            (_, _) => SelectConstructionPointSources(item),
            IsDerivedConstructionPoint(item));
        submenu.Items.Add(CreateDisabledHintMenuItem(BuildConstructionPointSourceDescription(item)));
        editMenu.Items.Add(submenu);
    }

    /// <summary>
    /// Does nothing without the ConstructionCad pro feature. Turns construction mode on if needed,
    /// cancels any reference tool and switches to Select before the point tool field is set. The
    /// status text always describes the free-point action.
    /// </summary>
    private void ActivateConstructionPointTool(ConstructionPointToolKind tool)
    {
        if (!IsProFeatureAvailable(ProductFeature.ConstructionCad))
        {
            return;
        }

        if (!_constructionModeEnabled)
        {
            SetConstructionMode(true);
        }

        CancelConstructionReferenceTool(false, false);
        SetCurrentTool(WorkspaceTool.Select);

        // Setting this field makes the mouse handlers below start intercepting canvas input.
        _constructionPointTool = tool;
        ClearConstructionPointPreview();
        WorkspaceCanvas.Focus();
        Mouse.OverrideCursor = Cursors.Cross;
        ApplyConstructionPointToolPresentation();
        UpdateStatus("Punto libero: clicca la posizione. Snap CAD attivo. Esc o tasto destro annulla.");
    }

    /// <summary>
    /// Clears the tool and the cursor override every time; the tool reset and the status message
    /// happen only if a tool was actually active.
    /// </summary>
    private void CancelConstructionPointTool(bool showStatus, bool refreshToolPresentation = true)
    {
        var wasActive = IsConstructionPointToolActive();
        _constructionPointTool = ConstructionPointToolKind.None;
        ClearConstructionPointPreview();
        Mouse.OverrideCursor = null;

        if (refreshToolPresentation && wasActive)
        {
            SetCurrentTool(WorkspaceTool.Select);
        }

        if (showStatus && wasActive)
        {
            UpdateStatus("Strumento punto CAD annullato. Modalità Costruzione ancora attiva.");
        }
    }

    /// <summary>
    /// Overwrites the current-tool and hint texts while a point tool is active; it is reapplied
    /// after each handled click and move.
    /// </summary>
    private void ApplyConstructionPointToolPresentation()
    {
        if (!IsConstructionPointToolActive())
        {
            return;
        }

        if (CurrentToolTextBlock != null)
        {
            CurrentToolTextBlock.Text = Loc.T("Strumento: Punto CAD · COSTRUZIONE");
        }

        if (HintTextBlock != null)
        {
            HintTextBlock.Text = Loc.T("Punto libero: clicca la posizione. Snap CAD attivo. Esc o tasto destro annulla.");
        }
    }

    /// <summary>
    /// Handles only FreePoint: snaps the click, saves an undo state before adding the point,
    /// selects it, and keeps the tool active with a preview at the new point. Other tool kinds
    /// return false and fall through to normal handling.
    /// </summary>
    private bool TryHandleConstructionPointToolMouseDown(Point canvasPoint, Point viewportPoint)
    {
        if (!IsConstructionPointToolActive())
        {
            return false;
        }

        if (_constructionPointTool == ConstructionPointToolKind.FreePoint)
        {
            var point = SnapToCadPoint(canvasPoint);
            SaveStateForUndo("CreateConstructionPointItem");
            var item = CreateConstructionPointItem(point, ConstructionPointFree, "Punto libero");
            AddWorkspaceItem(item);
            SelectItem(item);
            UpdateStatus(Loc.F(
                "Status.079",
                $"Punto CAD creato a X {point.X:0.###} · Y {point.Y:0.###} mm. Lo strumento resta attivo."));
            ShowConstructionPointPreview(point, "PUNTO");
            ApplyConstructionPointToolPresentation();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every move while a tool is active is consumed: the preview follows the snapped position, and
    /// the cross cursor and tool texts are set again.
    /// </summary>
    private bool TryHandleConstructionPointToolMouseMove(Point canvasPoint, Point viewportPoint)
    {
        if (!IsConstructionPointToolActive())
        {
            return false;
        }

        var preview = SnapToCadPoint(canvasPoint);
        ShowConstructionPointPreview(preview, "PUNTO");
        Mouse.OverrideCursor = Cursors.Cross;
        ApplyConstructionPointToolPresentation();
        return true;
    }
}
