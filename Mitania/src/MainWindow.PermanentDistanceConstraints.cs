/*
 * Keeps distance-constraint measurements between workspace items in line with the items'
 * positions. A change to an item recomputes the measurement lines that touch it. If any permanent
 * constraint exists, the whole set is instead re-applied in repeated passes, and the
 * _applyingDistanceConstraints flag stops the moves this causes from re-triggering the process.
 * Movement units join items that share an object group or boolean compound group, and rotation
 * expansion follows permanent constraints from each target back to its source's unit. A
 * depth-first cycle check walks the constraint and construction dependencies, and redraws are
 * coalesced through flags onto the dispatcher or the next render frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using WpfPoint = System.Windows.Point;
using SkiaSharp.Views.Desktop;
using DrawingColor = System.Windows.Media.Color;
using OpenCvPoint = OpenCvSharp.Point;
using OpenCvSize = OpenCvSharp.Size;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Breadth-first closure over shared ObjectGroupId and BooleanCompoundGroupId, so items linked
    /// only through a chain are included: if A shares an object group with B, and B shares a
    /// boolean group with C, then source A yields A, B and C. Returns an empty list when source is
    /// null or not in _workspaceItems.
    /// </summary>
    private List<WorkspaceItem> GetDistanceConstraintMovementUnit(WorkspaceItem source)
    {
        if (source is null || !_workspaceItems.Contains(source))
        {
            return [];
        }

        // Seeding source into visited puts it in the result and stops it from being enqueued a
        // second time when group members point back to it.
        var visited = new HashSet<WorkspaceItem> { source };
        var queue = new Queue<WorkspaceItem>();
        queue.Enqueue(source);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Blank group ids are skipped; otherwise every ungrouped item would match every other
            // ungrouped item and join one unit.
            if (!string.IsNullOrWhiteSpace(current.ObjectGroupId))
            {
                foreach (var item in _workspaceItems.Where(item =>
                             string.Equals(item.ObjectGroupId, current.ObjectGroupId, StringComparison.Ordinal)))
                {
                    // HashSet.Add is false for items already reached, so each item is enqueued at
                    // most once and the loop ends.
                    if (visited.Add(item))
                    {
                        queue.Enqueue(item);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(current.BooleanCompoundGroupId))
            {
                foreach (var item in _workspaceItems.Where(item =>
                             string.Equals(item.BooleanCompoundGroupId, current.BooleanCompoundGroupId,
                                 StringComparison.Ordinal)))
                {
                    if (visited.Add(item))
                    {
                        queue.Enqueue(item);
                    }
                }
            }
        }

        // Filtering _workspaceItems instead of returning visited gives the result in workspace
        // order, not discovery order.
        return _workspaceItems.Where(visited.Contains).ToList();
    }

    /// <summary>
    /// Starting from the seeds, each item that is the target of a permanent constraint pulls in the
    /// whole movement unit of that constraint's source, and those items are expanded in turn. With
    /// seed T constrained from S, and S constrained from R, the result holds T, S's unit and R's
    /// unit. Null seeds and seeds outside _workspaceItems are dropped.
    /// </summary>
    private List<WorkspaceItem> ExpandDistanceConstraintRotationItems(IEnumerable<WorkspaceItem> seedItems)
    {
        var visited = new HashSet<WorkspaceItem>(seedItems.Where(item => item is not null && _workspaceItems.Contains(item)));
        var queue = new Queue<WorkspaceItem>(visited);

        while (queue.Count > 0)
        {
            var target = queue.Dequeue();

            foreach (var constraint in _pinnedMeasurements.Where(measurement =>
                         measurement.Kind == PinnedMeasurementKind.DistanceConstraint &&
                         measurement.IsPermanentDistanceConstraint &&
                         string.Equals(measurement.ConstraintTargetItemId, target.Id, StringComparison.Ordinal)))
            {
                // Sources are looked up only in _workspaceItems, so a constraint whose source is
                // not a main workspace item adds nothing here.
                var source = _workspaceItems.FirstOrDefault(item =>
                    string.Equals(item.Id, constraint.ConstraintSourceItemId, StringComparison.Ordinal));

                if (source is null)
                {
                    continue;
                }

                foreach (var unitItem in GetDistanceConstraintMovementUnit(source))
                {
                    if (visited.Add(unitItem))
                    {
                        queue.Enqueue(unitItem);
                    }
                }
            }
        }

        return _workspaceItems.Where(visited.Contains).ToList();
    }

    /// <summary>
    /// Remeasures every distance constraint, permanent or not, whose source or target id is among
    /// the changed items. It can then queue a redraw. The interactive path waits for the next
    /// render frame and redraws only measurements. The other path uses a background dispatcher
    /// callback that also refreshes selection, the inspector and the Skia workspace.
    /// </summary>
    private void UpdateDistanceConstraintMeasurementsForChangedItems(
        IEnumerable<WorkspaceItem> changedItems,
        bool queueVisualRefresh,
        bool interactiveVisualRefresh = false)
    {
        var changedIds = changedItems
            .Where(item => item is not null)
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);

        // Items that are all null or have blank ids leave nothing to match, so no remeasure and no
        // redraw are queued.
        if (changedIds.Count == 0)
        {
            return;
        }

        foreach (var measurement in _pinnedMeasurements.Where(measurement =>
                     measurement.Kind == PinnedMeasurementKind.DistanceConstraint &&
                     ((!string.IsNullOrWhiteSpace(measurement.ConstraintSourceItemId) &&
                       changedIds.Contains(measurement.ConstraintSourceItemId)) ||
                      (!string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId) &&
                       changedIds.Contains(measurement.ConstraintTargetItemId)))))
        {
            UpdateDistanceConstraintMeasurementGeometry(measurement);
        }

        if (queueVisualRefresh)
        {
            if (interactiveVisualRefresh)
            {
                QueueDistanceConstraintInteractiveVisualRefresh();
            }
            else
            {
                QueueDistanceConstraintVisualRefresh();
            }
        }
    }

    /// <summary>
    /// Re-entry guard: while ApplyAllPermanentDistanceConstraints is moving items, change
    /// notifications that arrive here return at once.
    /// </summary>
    private void ApplyPermanentDistanceConstraintsForChangedItem(WorkspaceItem changedItem)
    {
        if (_applyingDistanceConstraints || changedItem is null)
        {
            return;
        }

        var affectedConstraints = _pinnedMeasurements
            .Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint &&
                        (string.Equals(m.ConstraintSourceItemId, changedItem.Id, StringComparison.Ordinal) ||
                         string.Equals(m.ConstraintTargetItemId, changedItem.Id, StringComparison.Ordinal)))
            .ToList();

        if (affectedConstraints.Count == 0)
        {
            return;
        }

        // Quando il riferimento sorgente muove l'oggetto bloccato, non basta ruotare
        // indietro la linea di misura: bisogna riapplicare l'intera catena vincolata.
        if (_pinnedMeasurements.Any(m => m.Kind == PinnedMeasurementKind.DistanceConstraint && m.IsPermanentDistanceConstraint))
        {
            ApplyAllPermanentDistanceConstraints(queueVisualRefresh: true);
            return;
        }

        // Only non-permanent constraints reach this point, so the items stay put and only the
        // lines are remeasured.
        foreach (var measurement in affectedConstraints)
        {
            UpdateDistanceConstraintMeasurementGeometry(measurement);
        }

        QueueDistanceConstraintVisualRefresh();
    }

    /// <summary>
    /// Relaxes permanent constraints in Index order, repeating passes until one pass moves nothing
    /// or the limit is hit. The limit is the constraint count plus one, clamped to 1..8: 0
    /// constraints give 1 pass, 3 give 4, and 10 give 8. A chain that needs more passes can be left
    /// unsettled.
    /// </summary>
    private void ApplyAllPermanentDistanceConstraints(bool queueVisualRefresh)
    {
        if (_applyingDistanceConstraints)
        {
            return;
        }

        // The flag is set before any move so change handlers fired by
        // ApplyDistanceConstraintPosition return early. The finally block clears it even if a step
        // throws.
        _applyingDistanceConstraints = true;

        try
        {
            // redraw is false here because the single refresh is queued at the end.
            PruneInvalidDistanceConstraints(redraw: false);

            var constraints = _pinnedMeasurements
                .Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint && m.IsPermanentDistanceConstraint)
                .OrderBy(m => m.Index)
                .ToList();

            var passes = Math.Min(8, Math.Max(1, constraints.Count + 1));
            for (var pass = 0; pass < passes; pass++)
            {
                var changedInPass = false;
                foreach (var measurement in constraints)
                {
                    // |= records whether any constraint in this pass reported a change, without
                    // skipping the remaining constraints.
                    changedInPass |= ApplyDistanceConstraintPosition(measurement);
                }

                if (!changedInPass)
                {
                    break;
                }
            }

            // After positions settle, all distance constraints, including non-permanent ones, are
            // remeasured, since moved items may be their source or target.
            foreach (var measurement in _pinnedMeasurements.Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint))
            {
                UpdateDistanceConstraintMeasurementGeometry(measurement);
            }
        }
        finally
        {
            _applyingDistanceConstraints = false;
        }

        // This sits after the try/finally, so an exception propagates before a refresh is queued.
        if (queueVisualRefresh)
        {
            QueueDistanceConstraintVisualRefresh();
        }
    }

    /// <summary>
    /// Many requests within one frame lead to a single Rendering subscription and a single redraw
    /// of pinned measurements.
    /// </summary>
    private void QueueDistanceConstraintInteractiveVisualRefresh()
    {
        if (_distanceConstraintInteractiveVisualRefreshQueued)
        {
            return;
        }

        _distanceConstraintInteractiveVisualRefreshQueued = true;
        CompositionTarget.Rendering += DistanceConstraintInteractiveVisualRefresh_Rendering;
    }

    private void DistanceConstraintInteractiveVisualRefresh_Rendering(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the handler one-shot, and clearing the flag lets the next
        // request subscribe again.
        CompositionTarget.Rendering -= DistanceConstraintInteractiveVisualRefresh_Rendering;
        _distanceConstraintInteractiveVisualRefreshQueued = false;
        RedrawPinnedMeasurements();
    }

    /// <summary>
    /// The flag folds repeated calls into one Background-priority callback. It is cleared inside
    /// the callback before redrawing, so a request made during the redraw schedules another
    /// callback.
    /// </summary>
    private void QueueDistanceConstraintVisualRefresh()
    {
        if (_distanceConstraintVisualRefreshQueued)
        {
            return;
        }

        _distanceConstraintVisualRefreshQueued = true;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            _distanceConstraintVisualRefreshQueued = false;
            RedrawPinnedMeasurements();
            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Finds where the source reference point projects onto the target edge's line along the
    /// tangent, which gives Start. End is then Start moved along the axis by the source's signed
    /// offset. With axis (1,0), tangent (0,1), edge point (10,0) and source point (25,7): the
    /// tangent coordinate is 7, the meeting point is (10,7), the axis distance is 15 and End is
    /// (25,7). When the items cannot be resolved it returns false and leaves Start and End
    /// unchanged.
    /// </summary>
    private bool UpdateDistanceConstraintMeasurementGeometry(PinnedMeasurementAnnotation measurement)
    {
        if (!TryGetDistanceConstraintItems(measurement, out var sourceItem, out var targetItem))
        {
            return false;
        }

        // Any negative stored sign becomes -1; zero or positive becomes +1.
        var directionSign = measurement.ConstraintDirectionSign < 0 ? -1 : 1;
        var axisVector = GetDistanceConstraintAxisVector(targetItem, measurement.ConstraintTargetEdge);
        var tangentVector = GetDistanceConstraintTangentVector(targetItem, measurement.ConstraintTargetEdge);
        var targetEdgePoint = GetDistanceConstraintTargetEdgePoint(targetItem, measurement.ConstraintTargetEdge);
        var sourceReferencePoint = GetDistanceConstraintSourceReferencePoint(sourceItem, axisVector, measurement.ConstraintSourceReference, directionSign);

        var sourceCoordinate = ProjectVectorOnAxis(sourceReferencePoint - targetEdgePoint, tangentVector);
        var meetingPoint = targetEdgePoint + ScaleVector(tangentVector, sourceCoordinate);
        var distanceAlongAxis = ProjectVectorOnAxis(sourceReferencePoint - meetingPoint, axisVector);

        measurement.Start = meetingPoint;
        measurement.End = meetingPoint + ScaleVector(axisVector, distanceAlongAxis);
        return true;
    }

    /// <summary>
    /// A permanent constraint shows its stored distance, labelled VINCOLO, and appends the measured
    /// length when the two differ by more than 0.02. A stored 50 with a measured 49.9 gives "#3
    /// VINCOLO  50 mm  attuale 49.9". A plain quote shows the measured length. The second line
    /// names the target edge and the source reference.
    /// </summary>
    private string FormatDistanceConstraintMeasurementText(PinnedMeasurementAnnotation measurement)
    {
        var label = measurement.IsPermanentDistanceConstraint ? "VINCOLO" : "QUOTA";
        var sourceLabel = GetDistanceConstraintReferenceLabel(measurement.ConstraintSourceReference);
        var currentDistance = Math.Abs((measurement.End - measurement.Start).Length);
        var displayedDistance = measurement.IsPermanentDistanceConstraint ? measurement.ConstraintDistanceMm : currentDistance;
        var currentSuffix = measurement.IsPermanentDistanceConstraint && Math.Abs(currentDistance - measurement.ConstraintDistanceMm) > 0.02
            ? $"  attuale {currentDistance:0.##}"
            : string.Empty;

        return $"#{measurement.Index}  {label}  {displayedDistance:0.##} mm{currentSuffix}\n{GetDistanceConstraintEdgeLabel(measurement.ConstraintTargetEdge)} → {sourceLabel}";
    }

    /// <summary>
    /// Removes the given source's other permanent constraints whose target edge lies on the same
    /// axis, keeping except, and clears the selection if it pointed at a removed one.
    /// </summary>
    private void RemoveExistingPermanentConstraintOnAxis(
        string sourceItemId,
        DistanceConstraintAxis axis,
        PinnedMeasurementAnnotation? except = null)
    {
        // ToList snapshots the matches so removing from _pinnedMeasurements does not modify the
        // collection being enumerated.
        foreach (var measurement in _pinnedMeasurements
                     .Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint &&
                                 m.IsPermanentDistanceConstraint &&
                                 GetDistanceConstraintAxis(m.ConstraintTargetEdge) == axis &&
                                 string.Equals(m.ConstraintSourceItemId, sourceItemId, StringComparison.Ordinal) &&
                                 !ReferenceEquals(m, except))
                     .ToList())
        {
            _pinnedMeasurements.Remove(measurement);
            if (ReferenceEquals(_selectedPinnedMeasurement, measurement))
            {
                _selectedPinnedMeasurement = null;
            }
        }
    }

    /// <summary>
    /// Decides whether a new permanent constraint from source to target would close a loop. It
    /// walks depth-first from the target along source→target edges of permanent constraints and
    /// enabled construction dependencies; reaching sourceItemId means a cycle. With an existing
    /// A→B, proposing B→A starts at A, pushes B, and B equals the source, so it returns true. Equal
    /// ids count as a cycle, and ignoredMeasurement excludes a constraint being edited.
    /// </summary>
    private bool WouldCreateDistanceConstraintCycle(
        string sourceItemId,
        string targetItemId,
        PinnedMeasurementAnnotation? ignoredMeasurement = null)
    {
        if (string.Equals(sourceItemId, targetItemId, StringComparison.Ordinal))
        {
            return true;
        }

        var visited = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(targetItemId);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // visited stops diamonds and existing loops from being expanded again, which keeps the
            // walk finite.
            if (!visited.Add(current))
            {
                continue;
            }

            if (string.Equals(current, sourceItemId, StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var measurement in _pinnedMeasurements)
            {
                if (ReferenceEquals(measurement, ignoredMeasurement))
                {
                    continue;
                }

                if (measurement.Kind != PinnedMeasurementKind.DistanceConstraint ||
                    !measurement.IsPermanentDistanceConstraint ||
                    !string.Equals(measurement.ConstraintSourceItemId, current, StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId))
                {
                    continue;
                }

                stack.Push(measurement.ConstraintTargetItemId);
            }

            // Construction dependencies are followed only for ids found in _workspaceItems.
            var item = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, current, StringComparison.Ordinal));
            if (item is not null)
            {
                foreach (var constraint in item.ConstructionGeometricConstraints
                             .Where(constraint =>
                                 constraint.IsEnabled &&
                                 IsConstructionConstraintDependencyKind(constraint.Kind) &&
                                 !string.IsNullOrWhiteSpace(constraint.TargetItemId))
                             .Select(constraint => constraint.TargetItemId!)
                             .Distinct(StringComparer.Ordinal))
                {
                    stack.Push(constraint);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes every distance constraint, permanent or not, where the item is source or target. It
    /// redraws and updates the quote panel only when at least one was removed.
    /// </summary>
    private void RemoveDistanceConstraintsForItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        var constraintsToRemove = _pinnedMeasurements
            .Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint &&
                        (string.Equals(m.ConstraintSourceItemId, itemId, StringComparison.Ordinal) ||
                         string.Equals(m.ConstraintTargetItemId, itemId, StringComparison.Ordinal)))
            .ToList();

        foreach (var measurement in constraintsToRemove)
        {
            _pinnedMeasurements.Remove(measurement);
            if (ReferenceEquals(_selectedPinnedMeasurement, measurement))
            {
                _selectedPinnedMeasurement = null;
            }
        }

        if (constraintsToRemove.Count > 0)
        {
            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
        }
    }

    /// <summary>
    /// A constraint is invalid when an id is blank, an id is found nowhere, or source and target
    /// are the same. redraw is optional so callers like the re-apply loop can defer the refresh.
    /// </summary>
    private void PruneInvalidDistanceConstraints(bool redraw)
    {
        var invalidConstraints = _pinnedMeasurements
            .Where(m => m.Kind == PinnedMeasurementKind.DistanceConstraint &&
                        (string.IsNullOrWhiteSpace(m.ConstraintSourceItemId) ||
                         string.IsNullOrWhiteSpace(m.ConstraintTargetItemId) ||
                         !DoesWorkspaceItemIdExistAnywhere(m.ConstraintSourceItemId) ||
                         !DoesWorkspaceItemIdExistAnywhere(m.ConstraintTargetItemId) ||
                         string.Equals(m.ConstraintSourceItemId, m.ConstraintTargetItemId, StringComparison.Ordinal)))
            .ToList();

        foreach (var measurement in invalidConstraints)
        {
            _pinnedMeasurements.Remove(measurement);
            if (ReferenceEquals(_selectedPinnedMeasurement, measurement))
            {
                _selectedPinnedMeasurement = null;
            }
        }

        if (redraw && invalidConstraints.Count > 0)
        {
            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
        }
    }

    /// <summary>
    /// Looks in main workspace items, virtual floating items and the items on every virtual sheet,
    /// so constraints to items off the main workspace are not pruned. A blank id is false.
    /// </summary>
    private bool DoesWorkspaceItemIdExistAnywhere(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        return _workspaceItems.Any(item => string.Equals(item.Id, itemId, StringComparison.Ordinal)) ||
               _virtualWorkspaceFloatingItems.Any(item => string.Equals(item.Id, itemId, StringComparison.Ordinal)) ||
               _virtualWorkspaceSheets.Any(sheet => sheet.Items.Any(item => string.Equals(item.Id, itemId, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Falls back to KindLabel when the name is blank.
    /// </summary>
    private static string GetWorkspaceItemDisplayName(WorkspaceItem item)
    {
        return string.IsNullOrWhiteSpace(item.Name) ? item.KindLabel : item.Name;
    }

    /// <summary>
    /// Shows an information box and stops when no donation URL is configured. Otherwise it
    /// continues only if the confirmation dialog returns true, then opens the URL and reports
    /// failures with the exception message.
    /// </summary>
    private void DonationSupportButton_Click(object sender, RoutedEventArgs e)
    {
        var donationUrl = Mitania.Licensing.LicensingConfiguration.GetDefaultDonationUrl();
        if (string.IsNullOrWhiteSpace(donationUrl))
        {
            LocalizedMessageBox.Show(
                this,
                "Pagina donazioni non configurata in questa build.",
                "Sostieni Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!ShowDonationSupportDialog())
        {
            return;
        }

        try
        {
            // UseShellExecute = true hands the URL to the shell's associated handler; without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = donationUrl,
                UseShellExecute = true
            });
            UpdateStatus("Pagina donazioni aperta nel browser.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(
                this,
                Loc.F("Dynamic.001", $"Non riesco ad aprire la pagina donazioni.\n\n{ex.Message}"),
                "Sostieni Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
