/*
 * Runs the assembly check, which matches slot and joint features of workspace pieces by thickness
 * and turns the result into report rows, a summary string and highlight state. RunAssemblyCheck
 * picks the source items through GetAssemblyCheckSourceItems, which widens a selection by pairing
 * panels with the cuts they contain. It then extracts features, grades each one against its
 * closest counterpart and adds rows for edge pairs. The results are kept in the shared fields
 * _assemblyCheckLastEdgeSequences and _assemblyCheckLastHighlightRows, which it resets or refills
 * before returning. The remaining helpers test bounds and containment, and their static versions
 * let FindAssemblyCheckContainingPanelForItem run without the instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using OpenCvSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the rows from BuildAssemblyCheckReportRows, not the raw feature rows; the raw rows
    /// plus the edge rows go to _assemblyCheckLastHighlightRows. The two early exits return a
    /// single warning row instead and skip the selection, render and status updates at the end.
    /// </summary>
    private List<AssemblyCheckRow> RunAssemblyCheck(double expectedThickness, double tolerance, bool onlySelected, IReadOnlySet<string> confirmedPairs, IReadOnlySet<string> excludedPairs, out string summary)
    {
        ClearAssemblyCheckHighlights();

        var sourceItems = GetAssemblyCheckSourceItems(onlySelected);
        if (sourceItems.Count == 0)
        {
            // Stored edge sequences are dropped so they never outlive a run that found nothing to
            // analyse.
            _assemblyCheckLastEdgeSequences.Clear();
            summary = "Nessun oggetto analizzabile.";
            return new List<AssemblyCheckRow> { new(AssemblyCheckState.Warning, "⚠ Nessun oggetto analizzabile", "Seleziona dei pezzi o disegna elementi sul canvas.", null, null) };
        }

        // Both tolerances have a floor of 0.05 mm, so a zero or negative input still allows 0.05
        // mm of play. tol goes to feature extraction and sizeTolerance to the grading below; with
        // the current code they are always equal.
        var tol = Math.Max(0.05, tolerance);
        var sizeTolerance = Math.Max(0.05, tolerance);
        var features = ExtractAssemblyCheckFeatures(sourceItems, expectedThickness, tol).ToList();
        var slots = features.Where(f => f.Kind == AssemblyCheckFeatureKind.Slot).ToList();
        var joints = features.Where(f => f.Kind == AssemblyCheckFeatureKind.Joint).ToList();

        var rows = new List<AssemblyCheckRow>();
        _assemblyCheckLastHighlightRows.Clear();

        // True only when some guide pair is confirmed, not excluded, and has at least one manually
        // chosen edge. Such a pair keeps the run going even with zero detected features, so its
        // edges can still be appended further down.
        bool hasAnyConfirmedOrExcludedPair = _assemblyGuideState.Pairs.Any(pair => pair.Confirmed && !pair.Excluded && (pair.FirstEdgeIsManual || pair.SecondEdgeIsManual));

        if (features.Count == 0 && !hasAnyConfirmedOrExcludedPair)
        {
            _assemblyCheckLastEdgeSequences.Clear();
            summary = $"Nessuna asola/incastro compatibile con {Fmt(expectedThickness)} mm trovato.";
            var emptyRows = new List<AssemblyCheckRow>
            {
                new(AssemblyCheckState.Warning, "⚠ Nessuna asola/incastro rilevato", $"Controlla spessore materiale e tolleranza. Valori usati: {Fmt(expectedThickness)} mm ± {Fmt(tol)} mm.", null, null)
            };
            // The warning row is also stored as a highlight row, so the highlight list matches
            // what is returned.
            _assemblyCheckLastHighlightRows.AddRange(emptyRows);
            return emptyRows;
        }

        foreach (var feature in features)
        {
            // The smallest thickness difference wins, with ties broken by span difference and then
            // by centre distance. For example, against a 3.0 mm feature, candidates at 3.1 and 2.8
            // mm give diffs of 0.1 and 0.2, so 3.1 is picked whatever the distances.
            var best = GetAssemblyCheckMatchCandidates(feature, slots, joints)
                .OrderBy(candidate => Math.Abs(candidate.ThicknessSize - feature.ThicknessSize))
                .ThenBy(candidate => Math.Abs(candidate.SpanSize - feature.SpanSize))
                .ThenBy(candidate => AssemblyCheckDistance(candidate.Center, feature.Center))
                .FirstOrDefault();

            if (best == null)
            {
                // An unmatched slot is only a warning, while an unmatched joint is an error.
                var state = feature.Kind == AssemblyCheckFeatureKind.Slot ? AssemblyCheckState.Warning : AssemblyCheckState.Error;
                var needed = feature.Kind == AssemblyCheckFeatureKind.Slot ? "incastro" : "asola/incastro corrispondente";
                var detectedKind = feature.Kind == AssemblyCheckFeatureKind.Slot ? "asola" : "incastro";
                rows.Add(new AssemblyCheckRow(state, $"{StateGlyph(state)} {feature.Label}: nessun {needed}", $"{detectedKind} da {Fmt(feature.ThicknessSize)} mm senza controparte rilevata nel progetto analizzato.", feature, null));
                continue;
            }

            var diff = Math.Abs(best.ThicknessSize - feature.ThicknessSize);
            var relation = GetAssemblyCheckRelationLabel(feature, best);
            // Grading uses the thickness difference. With a tolerance of 0.1, a diff up to 0.1 is
            // Ok, a diff up to max(0.25, 0.35) = 0.35 is a Warning, and anything larger is an
            // Error. With a tolerance of 0.2 the warning band widens to 0.5.
            if (diff <= sizeTolerance)
            {
                rows.Add(new AssemblyCheckRow(AssemblyCheckState.Ok, "✓ " + feature.Label + ": compatibile", $"{relation}: {Fmt(feature.ThicknessSize)} mm ↔ {Fmt(best.ThicknessSize)} mm, differenza {Fmt(diff)} mm.", feature, best));
            }
            else if (diff <= Math.Max(sizeTolerance * 2.5, 0.35))
            {
                rows.Add(new AssemblyCheckRow(AssemblyCheckState.Warning, "⚠ " + feature.Label + ": quasi compatibile", relation + ": differenza " + Fmt(diff) + " mm rispetto alla controparte più vicina. Il montaggio potrebbe risultare stretto o largo. Verifica tolleranza, kerf e spessore materiale prima del taglio.", feature, best));
            }
            else
            {
                rows.Add(new AssemblyCheckRow(AssemblyCheckState.Error, "✕ " + feature.Label + ": misura non compatibile", $"{relation}: {Fmt(feature.ThicknessSize)} mm contro {Fmt(best.ThicknessSize)} mm, differenza {Fmt(diff)} mm.", feature, best));
            }
        }

        // Edge sequences come from the same features and items. Manual edges saved in the guide
        // state are added before the sequences are stored and paired.
        var edgeSequences = BuildAssemblyCheckEdgeSequences(features, sourceItems).ToList();
        AppendPersistedAssemblyGuideManualEdges(edgeSequences, sourceItems, expectedThickness);
        _assemblyCheckLastEdgeSequences.Clear();
        _assemblyCheckLastEdgeSequences.AddRange(edgeSequences);
        var edgeRows = AnalyzeAssemblyCheckEdgePairs(edgeSequences, sizeTolerance, confirmedPairs, excludedPairs);
        // Slot rows are rewritten against the sequences after the edge rows are computed. The Ok,
        // Warning and Error counts below come from these rewritten rows, so they can differ from
        // the grading in the loop.
        rows = NormalizeAssemblyCheckSlotDetailRows(rows, edgeSequences);

        var reportRows = new List<AssemblyCheckRow>(rows);
        reportRows.AddRange(edgeRows);

        // Feature-row counts and edge-row counts stay separate for the report; the summary adds
        // them into single warning and error totals.
        var okCount = rows.Count(r => r.State == AssemblyCheckState.Ok);
        var warningCount = rows.Count(r => r.State == AssemblyCheckState.Warning);
        var errorCount = rows.Count(r => r.State == AssemblyCheckState.Error);
        var edgeOkCount = edgeRows.Count(r => r.State == AssemblyCheckState.Ok);
        var edgeWarningCount = edgeRows.Count(r => r.State == AssemblyCheckState.Warning);
        var edgeErrorCount = edgeRows.Count(r => r.State == AssemblyCheckState.Error);
        var warningRowCount = warningCount + edgeWarningCount;
        var errorRowCount = errorCount + edgeErrorCount;

        var slotCount = slots.Count;
        var jointCount = joints.Count;
        var maleCount = features.Count(f => f.Gender == AssemblyCheckFeatureGender.Male);
        var femaleCount = features.Count(f => f.Gender == AssemblyCheckFeatureGender.Female);
        var unknownCount = features.Count(f => f.Gender == AssemblyCheckFeatureGender.Unknown);
        var edgeSequenceCount = edgeSequences.Count;
        var edgePairCount = edgeRows.Count;
        summary = $"Trovati {slotCount} asole/sedi e {jointCount} incastri. Sequenze bordo: {edgeSequenceCount}. Coppie bordo: {edgePairCount}. Avvisi: {warningRowCount}, errori: {errorRowCount}.";

        // The highlight rows are replaced with the feature rows plus the edge rows, the same list
        // passed to the report builder.
        _assemblyCheckLastHighlightRows.Clear();
        _assemblyCheckLastHighlightRows.AddRange(reportRows);

        // A null confirmed or excluded set counts as zero.
        var report = BuildAssemblyCheckReportRows(expectedThickness, tol, sizeTolerance, slotCount, jointCount, maleCount, femaleCount, unknownCount, edgeSequenceCount, edgePairCount, confirmedPairs?.Count ?? 0, excludedPairs?.Count ?? 0, okCount, warningCount, errorCount, edgeOkCount, edgeWarningCount, edgeErrorCount, reportRows);
        // The selection becomes the analysed items, including any partners added by the widening,
        // with the last one passed as the second argument.
        SetSelection(sourceItems.Distinct(), sourceItems.LastOrDefault());
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(summary);
        return report;
    }

    /// <summary>
    /// Returns every unlocked, non-construction item when onlySelected is false or nothing is
    /// selected. Otherwise it starts from the selected items of that kind and adds the partners
    /// found in a single pass.
    /// </summary>
    private List<WorkspaceItem> GetAssemblyCheckSourceItems(bool onlySelected)
    {
        var unlockedItems = _workspaceItems.Where(item =>
            !item.IsConstructionGeometry &&
            !IsItemLocked(item)).ToList();

        if (!onlySelected || _selectedItems.Count == 0)
        {
            return unlockedItems;
        }

        var initialItems = _selectedItems.Where(item =>
            !item.IsConstructionGeometry &&
            !IsItemLocked(item)).Distinct().ToList();

        var expanded = new List<WorkspaceItem>(initialItems);

        // Se il cliente seleziona tutto insieme, il pannello contenitore può avere un'asola
        // ma la selezione può includere anche il pannello interno con l'incastro.
        // In questo caso, se il rettangolo interno è contenuto nella selezione, aggiungiamo
        // automaticamente anche il contenitore: è il caso tipico "accoppio pezzi".
        foreach (var seed in initialItems.ToList())
        {
            // Only seeds from the original selection are scanned. Items added here are not
            // expanded again, so partners of partners are never pulled in. Seeds without usable
            // bounds are skipped.
            if (!TryGetAssemblyCheckItemBounds(seed, out var seedBounds)) continue;

            var seedCanBecomePanel = IsAssemblyCheckPanelCandidate(seed);
            var seedCanBecomeInternalCut = IsAssemblyCheckInternalCutCandidate(seed);

            foreach (var candidate in unlockedItems)
            {
                // The Contains check stops an item from being added twice when two seeds share a
                // partner.
                if (ReferenceEquals(candidate, seed) || expanded.Contains(candidate)) continue;
                if (!TryGetAssemblyCheckItemBounds(candidate, out var candidateBounds)) continue;

                // A seed panel pulls in cut candidates that lie within its bounds, allowing 0.35
                // of overhang per side. The test below works the other way and pulls in the panel
                // around a selected cut. An item that qualifies as both panel and cut can match
                // either way.
                if (seedCanBecomePanel && IsAssemblyCheckInternalCutCandidate(candidate) && IsAssemblyCheckRectInsideOrTouching(candidateBounds, seedBounds))
                {
                    expanded.Add(candidate);
                    continue;
                }

                if (seedCanBecomeInternalCut && IsAssemblyCheckPanelCandidate(candidate) && IsAssemblyCheckRectInsideOrTouching(seedBounds, candidateBounds))
                {
                    expanded.Add(candidate);
                }
            }
        }

        return expanded;
    }

    private bool IsAssemblyCheckPanelCandidate(WorkspaceItem item)
    {
        // Items flagged as slots never count as panels, even when they are rectangles.
        if (item.IsSlotItem) return false;

        // Per il pannello contenitore ammettiamo sia rettangoli sia polilinee chiuse.
        // Le polilinee chiuse servono perché alcuni progetti hanno il contorno esterno
        // disegnato come polyline e asole/incastri come rect.
        if (item.Kind == WorkspaceItemKind.Rectangle) return true;
        // A polyline with fewer than three points cannot enclose an area, so it is rejected.
        return item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline && item.PolylinePoints.Count >= 3;
    }

    private bool IsAssemblyCheckInternalCutCandidate(WorkspaceItem item)
    {
        // Ora il sistema riconosce davvero le asole/incastri interni quando sono tracciati
        // come percorso di taglio, non solo quando provengono dal generatore interno.
        // Accettiamo quindi rettangoli/polilinee chiuse con operazione Cut.
        // Questo permette di trovare pezzi custom disegnati come "asola" o "incastro".
        if (HasAssemblyCheckSlotMetadata(item)) return true;
        // Slot metadata takes priority over the operation: a flagged item counts as a cut even
        // when its operation is not Cut. Unflagged items need the Cut operation plus a rectangle
        // or closed polyline shape.
        if (!IsAssemblyCheckCutOperation(item)) return false;
        if (item.Kind == WorkspaceItemKind.Rectangle) return true;
        return item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline && item.PolylinePoints.Count >= 3;
    }

    private static bool HasAssemblyCheckSlotMetadata(WorkspaceItem item)
    {
        // Any one marker is enough: the slot flag, a non-blank group or anchor id, or a target
        // side.
        return item.IsSlotItem || !string.IsNullOrWhiteSpace(item.SlotGroupId) ||
               !string.IsNullOrWhiteSpace(item.SlotAnchorItemId) || item.SlotTargetSide.HasValue;
    }

    private static bool IsAssemblyCheckCutOperation(WorkspaceItem item)
    {
        return item.Operation == OperationKind.Cut;
    }

    /// <summary>
    /// Polylines with points use their absolute points, and every other item uses X, Y, Width and
    /// Height. Bounds of 0.001 or less in either direction are rejected as degenerate.
    /// </summary>
    private bool TryGetAssemblyCheckItemBounds(WorkspaceItem item, out System.Windows.Rect bounds)
    {
        bounds = System.Windows.Rect.Empty;
        try
        {
            if (item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count > 0)
            {
                bounds = GetBoundsFromPoints(GetAbsolutePolylinePoints(item));
            }
            else
            {
                bounds = new System.Windows.Rect(item.X, item.Y, item.Width, item.Height);
            }

            return !bounds.IsEmpty && bounds.Width > 0.001 && bounds.Height > 0.001;
        }
        catch
        {
            // Any exception, such as the one the Rect constructor throws for a negative width or
            // height, yields Empty and false instead of propagating.
            bounds = System.Windows.Rect.Empty;
            return false;
        }
    }

    /// <summary>
    /// Inner must sit at least 0.05 inside outer on every side. For example, with the outer left
    /// edge at 10, an inner left edge of 10.04 fails and 10.05 passes.
    /// </summary>
    private static bool IsAssemblyCheckRectStrictlyInside(System.Windows.Rect inner, System.Windows.Rect outer)
    {
        return inner.Left >= outer.Left + 0.05 && inner.Right <= outer.Right - 0.05 &&
               inner.Top >= outer.Top + 0.05 && inner.Bottom <= outer.Bottom - 0.05;
    }

    /// <summary>
    /// Inner may stick out past outer by up to 0.35 on each side, so a cut
    /// drawn on the panel outline still counts.
    /// </summary>
    private static bool IsAssemblyCheckRectInsideOrTouching(System.Windows.Rect inner, System.Windows.Rect outer)
    {
        // With the outer left edge at 10, an inner left edge of 9.7 passes and 9.6 fails; the same
        // margin applies to the right, top and bottom edges.
        return inner.Left >= outer.Left - 0.35 && inner.Right <= outer.Right + 0.35 &&
               inner.Top >= outer.Top - 0.35 && inner.Bottom <= outer.Bottom + 0.35;
    }

    /// <summary>
    /// Returns null when the item has no usable bounds.
    /// </summary>
    private static WorkspaceItem FindAssemblyCheckContainingPanelForItem(WorkspaceItem item, IReadOnlyList<WorkspaceItem> sourceItems)
    {
        if (!TryGetAssemblyCheckItemBoundsStatic(item, out var itemBounds)) return null;

        // Keeps the panel candidates, other than the item itself, whose bounds strictly contain
        // the item, and takes the one with the smallest area. For example, a slot lying inside
        // both a 100×100 panel and a 300×200 panel resolves to the 100×100 one. The result is null
        // when no candidate contains the item.
        return sourceItems
            .Where(candidate => !ReferenceEquals(candidate, item))
            .Where(IsAssemblyCheckPanelCandidateStatic)
            .Select(candidate =>
            {
                var hasBounds = TryGetAssemblyCheckItemBoundsStatic(candidate, out var candidateBounds);
                return new { Item = candidate, HasBounds = hasBounds, Bounds = candidateBounds };
            })
            .Where(candidate => candidate.HasBounds && IsAssemblyCheckRectStrictlyInside(itemBounds, candidate.Bounds))
            .OrderBy(candidate => candidate.Bounds.Width * candidate.Bounds.Height)
            .Select(candidate => candidate.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Applies the same rule as IsAssemblyCheckPanelCandidate, but is callable from static code.
    /// </summary>
    private static bool IsAssemblyCheckPanelCandidateStatic(WorkspaceItem item)
    {
        if (item.IsSlotItem) return false;
        if (item.Kind == WorkspaceItemKind.Rectangle) return true;
        return item.Kind == WorkspaceItemKind.Polyline && item.IsClosedPolyline && item.PolylinePoints.Count >= 3;
    }

    private static bool TryGetAssemblyCheckItemBoundsStatic(WorkspaceItem item, out System.Windows.Rect bounds)
    {
        bounds = System.Windows.Rect.Empty;
        try
        {
            if (item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count > 0)
            {
                // Each polyline point is shifted by the item's X and Y to get workspace
                // coordinates before the extremes are taken.
                var offsetX = item.X;
                var offsetY = item.Y;
                var points = item.PolylinePoints
                    .Select(point => new System.Windows.Point(point.X + offsetX, point.Y + offsetY))
                    .ToList();
                if (points.Count == 0) return false;

                var minX = points.Min(point => point.X);
                var minY = points.Min(point => point.Y);
                var maxX = points.Max(point => point.X);
                var maxY = points.Max(point => point.Y);
                // Building the Rect from its min and max corners keeps width and height
                // non-negative. A flat polyline gives zero size and fails the 0.001 check below.
                bounds = new System.Windows.Rect(new System.Windows.Point(minX, minY), new System.Windows.Point(maxX, maxY));
            }
            else
            {
                bounds = new System.Windows.Rect(item.X, item.Y, item.Width, item.Height);
            }

            return !bounds.IsEmpty && bounds.Width > 0.001 && bounds.Height > 0.001;
        }
        catch
        {
            bounds = System.Windows.Rect.Empty;
            return false;
        }
    }
}
