/*
 * Copies the current selection onto each camera-detected object that matches a chosen reference
 * contour, so that each copy sits on its object the way the original sits on the reference.
 * Candidates are filtered by shape matching, similarity thresholds and a bounding-box fit test. A
 * dry-run transform on throwaway clones then keeps only the targets whose copy stays inside the
 * machine area. After confirmation and an undo snapshot, the original selection is moved onto the
 * first kept object and fresh clones are added for the rest. Both passes use the same
 * target-center, rotation-delta and ApplyVisionTransform calls, so the dry run predicts the real
 * placement.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;

// CAMERA VISION

namespace Mitania;

#nullable disable

public partial class MainWindow
{
    private void CreateVisionBatchFromReference(CameraVisionObject reference)
    {
        var sourceItems = GetSelectedItems();
        if (!ValidateVisionSourceSelection(sourceItems, "ripetere"))
        {
            return;
        }

        // An empty selection bounds gives no center or size to place, so the batch stops silently.
        var sourceBounds = GetSelectionBounds();
        if (sourceBounds.IsEmpty)
        {
            return;
        }

        // Keeps each candidate's shape match so that the later pivot and rotation steps reuse it
        // instead of matching again.
        var candidateMatches = new Dictionary<CameraVisionObject, CameraVisionShapeMatch>();
        foreach (var candidate in _cameraVisionObjects)
        {
            // All three checks must pass, and the short-circuit means the similarity thresholds
            // only run after TryMatch has produced a match.
            if (!CameraVisionShapeMatcher.TryMatch(reference, candidate, out var shapeMatch) ||
                !AreVisionObjectsSimilar(reference, candidate, shapeMatch) ||
                !VisionDesignLikelyFits(sourceBounds, candidate))
            {
                continue;
            }

            candidateMatches[candidate] = shapeMatch;
        }

        // The reference's own object sorts first, so the original selection, which goes to index
        // 0, lands back on the sample. The others follow top-to-bottom and then left-to-right by
        // center.
        var matchingObjects = candidateMatches
            .Keys
            .OrderBy(candidate => candidate.Number == reference.Number ? 0 : 1)
            .ThenBy(candidate => candidate.CenterMm.Y)
            .ThenBy(candidate => candidate.CenterMm.X)
            .ToList();

        if (matchingObjects.Count == 0)
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                this,
                "Nessun oggetto simile al campione è abbastanza grande per contenere la selezione.",
                "Vision Batch",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var visibleObjects = new List<CameraVisionObject>();
        var sourceCenter = GetRectCenter(sourceBounds);
        foreach (var candidate in matchingObjects)
        {
            // The dry run transforms clones so that sourceItems keep their position until the user
            // confirms.
            var translated = sourceItems
                .Select(item => item.Clone())
                .ToList();
            var shapeMatch = candidateMatches[candidate];
            var rotationDelta = GetVisionBatchRotationDelta(reference, candidate, shapeMatch);
            var targetCenter = GetVisionBatchTargetCenter(
                reference,
                candidate,
                shapeMatch,
                sourceCenter,
                rotationDelta);

            ApplyVisionTransform(translated, sourceCenter, targetCenter, rotationDelta, false);
            if (VisionItemsInsideMachine(translated))
            {
                visibleObjects.Add(candidate);
            }
        }

        if (visibleObjects.Count == 0)
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                this,
                "Gli oggetti simili rilevati sono troppo vicini al bordo dell'area macchina.",
                "Vision Batch",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Counts every detected object not kept, whether it failed matching, fit or the machine
        // test. For example, 10 detected and 7 kept reports 3 ignored.
        var skippedCount = _cameraVisionObjects.Count - visibleObjects.Count;
        var prompt = Loc.F(
            "Dynamic.187",
            $"Verranno preparate {visibleObjects.Count} copie della selezione sugli oggetti simili al campione {reference.Number}.") +
            (ShouldAlignVisionRotation() ? " Ogni copia seguirà la rotazione del proprio oggetto." : " La rotazione originale verrà mantenuta.") +
            (reference.HasDirectedOrientation ? " La posizione rispetto al foro del campione verrà conservata." : " Posizione e rotazione verranno registrate usando l'intera sagoma del campione.") +
            (skippedCount > 0 ? $"\n\n{skippedCount} contorni non compatibili verranno ignorati." : string.Empty) +
            "\n\nLa selezione originale verrà usata come prima copia. Continuare?";

        var confirm = Mitania.Localization.LocalizedMessageBox.Show(
            this,
            prompt,
            "Vision Batch",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // This snapshot must be taken before iteration 0 moves sourceItems in place. Later clones
        // start from the pre-move position, so the same sourceCenter applies to them.
        var originalItems = sourceItems
            .Select(item => item.Clone())
            .ToList();

        // The undo state is saved only after confirmation and before any item is moved or added.
        SaveStateForUndo("CreateVisionBatchFromReference");

        var createdItems = new List<WorkspaceItem>();
        for (var index = 0; index < visibleObjects.Count; index++)
        {
            var visible = visibleObjects[index];
            IReadOnlyList<WorkspaceItem> itemsForObject;

            if (index == 0)
            {
                itemsForObject = sourceItems;
            }
            else
            {
                // New maps are made for each copy and shared by all of that copy's items in
                // PrepareClonedWorkspaceItem, so remapping never crosses into another copy.
                var clonedIdRemap = new Dictionary<string, string>(StringComparer.Ordinal);
                var clonedTargetRemap = new Dictionary<string, string>(StringComparer.Ordinal);
                var clonedParentRemap = new Dictionary<string, string>(StringComparer.Ordinal);
                var clones = new List<WorkspaceItem>(originalItems.Count);

                foreach (var original in originalItems)
                {
                    var clone = original.Clone();
                    PrepareClonedWorkspaceItem(clone, clonedIdRemap, clonedTargetRemap, clonedParentRemap);
                    // Items with blank names stay unnamed rather than receiving a bare suffix.
                    if (!string.IsNullOrWhiteSpace(clone.Name))
                    {
                        clone.Name += $" · Visione {visible.Number}";
                    }

                    clones.Add(clone);
                }

                itemsForObject = clones;
            }

            var shapeMatch = candidateMatches[visible];
            var rotationDelta = GetVisionBatchRotationDelta(reference, visible, shapeMatch);
            var targetCenter = GetVisionBatchTargetCenter(
                reference,
                visible,
                shapeMatch,
                sourceCenter,
                rotationDelta);

            // Visuals are refreshed inline only for index 0, whose items already exist in the
            // workspace. Clones are added to the workspace afterwards.
            ApplyVisionTransform(itemsForObject, sourceCenter, targetCenter, rotationDelta, index == 0);
            if (index > 0)
            {
                foreach (var item in itemsForObject)
                {
                    // Per-item panel and render refreshes are suppressed and done once after the
                    // loop.
                    AddWorkspaceItem(item, updateOperationPanel: false, queueSkiaRefresh: false);
                }
            }

            createdItems.AddRange(itemsForObject);
        }

        // Every placed item, including the moved originals, becomes selected, with the last one as
        // the primary item.
        SetSelection(createdItems, createdItems.LastOrDefault());
        UpdateOperationPanelUI();
        RefreshMainLaserJobPanel();
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        SetCameraVisionInteractionMode(CameraVisionInteractionMode.None, preservePointMove: false);
        UpdateCameraVisionPanel(Loc.F(
            "Dynamic.188",
            $"Vision Batch completato: {visibleObjects.Count} posizioni registrate sulla sagoma campione."));
        UpdateStatus(CameraVisionHintTextBlock?.Text ?? "Vision Batch completato.");
    }

    /// <summary>
    /// Keeps the selection's offset from a pivot on the reference, rotated by the delta, and
    /// reapplies it at the matching pivot on the target. For example, with reference pivot (10,10),
    /// source center (20,10) and a delta of 180, the rotated point is (0,10) and the offset is
    /// (-10,0). A target pivot of (50,50) then gives (40,50).
    /// </summary>
    private static Point GetVisionBatchTargetCenter(
        CameraVisionObject reference,
        CameraVisionObject target,
        CameraVisionShapeMatch shapeMatch,
        Point sourceCenter,
        double rotationDelta)
    {
        // The hole-based anchor is used only when both objects are directed and both have an
        // anchor point. Otherwise the pivot falls back to the match centers, or to the raw contour
        // centers when the match is unreliable.
        var anchored = reference.HasDirectedOrientation &&
                       target.HasDirectedOrientation &&
                       reference.OrientationAnchorMm is not null &&
                       target.OrientationAnchorMm is not null;
        var referencePivot = anchored
            ? reference.OrientationAnchorMm!.Value
            : shapeMatch.IsReliable
                ? shapeMatch.ReferenceCenterMm
                : reference.CenterMm;
        var targetPivot = anchored
            ? target.OrientationAnchorMm!.Value
            : shapeMatch.IsReliable
                ? shapeMatch.TargetCenterMm
                : target.CenterMm;
        var sourceOffset = RotatePoint(sourceCenter, referencePivot, rotationDelta) - referencePivot;
        return targetPivot + sourceOffset;
    }

    /// <summary>
    /// The match must be reliable, have matching topology and clear the confidence and
    /// physical-size floors. The hole score is checked only when the reference has holes. Both
    /// detections must also have a confidence of at least 0.35.
    /// </summary>
    private static bool AreVisionObjectsSimilar(
        CameraVisionObject reference,
        CameraVisionObject candidate,
        CameraVisionShapeMatch shapeMatch)
    {
        if (!shapeMatch.IsReliable ||
            !shapeMatch.TopologyMatches ||
            shapeMatch.Confidence < 0.64 ||
            shapeMatch.PhysicalSizeScore < 0.42 ||
            (reference.Holes.Count > 0 && shapeMatch.HoleMatchScore < 0.58))
        {
            return false;
        }

        return reference.Confidence >= 0.35 && candidate.Confidence >= 0.35;
    }

    /// <summary>
    /// Tests the selection's bounds against the target's size, with 2 mm subtracted from each side,
    /// either as is or turned a quarter turn. For example, a 30x20 target allows 28x18, so a 15x25
    /// design fails directly but fits rotated.
    /// </summary>
    private static bool VisionDesignLikelyFits(Rect designBounds, CameraVisionObject target)
    {
        // Objects narrower than 2 mm clamp to zero, and then only a zero-size design can fit.
        var availableWidth = Math.Max(0.0, target.WidthMm - 2.0);
        var availableHeight = Math.Max(0.0, target.HeightMm - 2.0);
        var directFit = designBounds.Width <= availableWidth &&
                        designBounds.Height <= availableHeight;
        var rotatedFit = designBounds.Width <= availableHeight &&
                         designBounds.Height <= availableWidth;
        return directFit || rotatedFit;
    }

    /// <summary>
    /// The machine area is taken as a rectangle from the origin. Empty item bounds count as
    /// outside, so they never yield a placement.
    /// </summary>
    private bool VisionItemsInsideMachine(IReadOnlyList<WorkspaceItem> items)
    {
        var bounds = GetArrayItemsBounds(items);
        var machineArea = GetConfiguredMachineArea();
        var width = machineArea.Item1;
        var height = machineArea.Item2;
        var machine = new Rect(0, 0, width, height);
        return !bounds.IsEmpty && machine.Contains(bounds);
    }

    /// <summary>
    /// Each item's rotation center is rotated about the shared sourceCenter and then translated,
    /// and the item is moved by that difference. This keeps the group rigid: items keep their
    /// spacing and turn as one.
    /// </summary>
    private void ApplyVisionTransform(
        IReadOnlyList<WorkspaceItem> items,
        Point sourceCenter,
        Point targetCenter,
        double rotationDelta,
        bool updateVisuals)
    {
        var translation = targetCenter - sourceCenter;
        foreach (var item in items)
        {
            var sourceItemCenter = GetItemRotationCenter(item);
            var targetItemCenter = RotatePoint(sourceItemCenter, sourceCenter, rotationDelta) + translation;
            MoveWorkspaceItem(item, targetItemCenter - sourceItemCenter);
            // Deltas below 0.0001 degrees leave the item's rotation untouched rather than
            // renormalizing it.
            if (Math.Abs(rotationDelta) > 0.0001)
            {
                item.RotationDegrees = NormalizeDegrees(item.RotationDegrees + rotationDelta);
            }

            if (updateVisuals)
            {
                ApplyItemToVisual(item, false, true);
            }
        }
    }
}
