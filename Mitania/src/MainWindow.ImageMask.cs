/*
 * Handles inspector commits of a group's width, height and X/Y scale percentages under the group's
 * dimension locks. It also manages raster image masks: applying, removing, flattening and cropping
 * an image against closed vector shapes, and building the world geometry those shapes describe.
 * The two group commit methods follow the same order: check that a complete group is selected,
 * evaluate both text boxes, reconcile the values with the locks, snapshot the items, save undo
 * state, resize, then refresh text metrics, distance constraints, visuals and the inspector. A
 * mask is kept as the list of shape ids in the image's ImageMaskItemIds, while the shapes stay
 * separate items. ResolveImageMaskItems maps those ids back to live workspace items, and
 * BuildCombinedImageMaskWorldGeometry merges them into one region: XOR inside an object or
 * compound group, union across groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;
using Mitania.Licensing;
using Mitania.Localization;

using MessageBox = Mitania.Localization.LocalizedMessageBox;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Resizes the whole group to the width and height typed in the inspector. committedSender
        /// tells which box was committed, and that box decides which dimension drives the other
        /// when the aspect ratio is locked.
        /// </summary>
        private void ApplyInspectorGroupSizeFields(IReadOnlyList<WorkspaceItem> selectedItems, object committedSender)
        {
            // Proceeds only when lock state exists for a complete group and every group item is
            // selected. For example, with 3 of a 4-item group selected it shows a status message
            // and refreshes the inspector, which puts the typed text back.
            if (!TryGetCompleteGroupDimensionLockState(out IReadOnlyList<WorkspaceItem> groupItems, out GroupDimensionLockState lockState)
                || selectedItems.Count != groupItems.Count)
            {
                UpdateStatus("I lucchetti dimensionali sono disponibili quando è selezionato un gruppo completo e sbloccato.");
                UpdateInspector();
                return;
            }

            Rect currentBounds = GetBoundsForItems(groupItems);
            // Empty bounds means there is nothing to measure or scale.
            if (currentBounds.IsEmpty) return;

            // Math.Max(0.1, 0.01) is 0.1, the floor for width and height. The current sizes are
            // floored too, so the ratio divisions below never divide by zero.
            double minimumSize = Math.Max(0.1, 0.01);
            double currentWidth = Math.Max(minimumSize, currentBounds.Width);
            double currentHeight = Math.Max(minimumSize, currentBounds.Height);
            IReadOnlyDictionary<string, double> variables = GetSelectionExpressionVariables(groupItems);

            // Both boxes are evaluated even when only one was committed, so the untouched box
            // supplies the other dimension. If either expression fails to evaluate, nothing
            // changes.
            if (!TryEvaluateNumericTextBox(WidthTextBox, out double width, variables, currentWidth, minimumSize, null)
                || !TryEvaluateNumericTextBox(HeightTextBox, out double height, variables, currentHeight, minimumSize, null))
                return;

            // The evaluated values are clamped again, so a typed 0 or a negative value becomes
            // 0.1.
            width = Math.Max(minimumSize, width);
            height = Math.Max(minimumSize, height);
            bool widthCommitted = ReferenceEquals(committedSender, WidthTextBox);
            bool heightCommitted = ReferenceEquals(committedSender, HeightTextBox);

            // Typing into a locked dimension reverts that dimension to its current value and
            // explains why in the status bar.
            if (lockState.WidthLocked && widthCommitted)
            {
                width = currentWidth;
                UpdateStatus("Larghezza del gruppo bloccata: sblocca il lucchetto per modificarla.");
            }

            if (lockState.HeightLocked && heightCommitted)
            {
                height = currentHeight;
                UpdateStatus("Altezza del gruppo bloccata: sblocca il lucchetto per modificarla.");
            }

            // With the aspect ratio locked and width committed, height follows width using the
            // current ratio. For example, a 200×100 group has ratio 2, so a typed width of 300
            // gives height 150. If height is locked, the ratio cannot be kept, so both dimensions
            // revert.
            if (lockState.AspectRatioLocked && widthCommitted && !lockState.WidthLocked)
            {
                if (lockState.HeightLocked)
                {
                    width = currentWidth;
                    height = currentHeight;
                    UpdateStatus("Proporzioni del gruppo collegate: sblocca l'altezza per modificare la larghezza.");
                }
                else
                {
                    height = width / Math.Max(1e-06, currentWidth / currentHeight);
                }
            }
            else if (lockState.AspectRatioLocked && heightCommitted && !lockState.HeightLocked)
            {
                if (lockState.WidthLocked)
                {
                    width = currentWidth;
                    height = currentHeight;
                    UpdateStatus("Proporzioni del gruppo collegate: sblocca la larghezza per modificare l'altezza.");
                }
                else
                {
                    width = height * (currentWidth / Math.Max(1e-06, currentHeight));
                }
            }

            // Locked dimensions are pinned again whichever box was committed, so a value left in
            // the other box for a locked dimension is ignored.
            if (lockState.WidthLocked) width = currentWidth;
            if (lockState.HeightLocked) height = currentHeight;

            // When both dimensions are within 0.0001 of their current values, no undo entry or
            // resize happens, and the inspector is simply rewritten with the current sizes.
            if (Math.Abs(width - currentWidth) < 0.0001 && Math.Abs(height - currentHeight) < 0.0001)
            {
                UpdateInspectorAfterNumericCommit(WidthTextBox, currentWidth, HeightTextBox, currentHeight);
                return;
            }

            // Snapshots are taken from the unmodified items, so the resize maps each item from its
            // original geometry.
            List<SelectionResizeSnapshot> snapshots = groupItems
                .Select(item => new SelectionResizeSnapshot(item, true))
                .ToList();
            Rect targetBounds = BuildNumericResizeTargetBounds(currentBounds, width, height);
            // Undo state is saved before any item is mutated, so undo returns to the size before
            // this resize.
            SaveStateForUndo(nameof(ApplyInspectorGroupSizeFields));
            // Each snapshot is mapped from the current group bounds onto the target bounds built
            // from the requested width and height.
            ResizeSelectionSnapshotsFromBounds(snapshots, currentBounds, targetBounds);

            // Text items have their font-metric height value re-synchronised with their new size.
            foreach (WorkspaceItem textItem in groupItems.Where(item => item.Kind == WorkspaceItemKind.Text))
                SynchronizeFontMetricTextHeightValue(textItem);

            UpdateDistanceConstraintMeasurementsForChangedItems(groupItems, true, false);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();

            // The inspector shows the group's actual resulting bounds, falling back to the
            // requested values if those bounds come back empty.
            Rect resultBounds = GetBoundsForItems(groupItems);
            UpdateInspectorAfterNumericCommit(
                WidthTextBox, resultBounds.IsEmpty ? width : resultBounds.Width,
                HeightTextBox, resultBounds.IsEmpty ? height : resultBounds.Height);
        }

        /// <summary>
        /// Scales the group by the percentages typed in the inspector, where 100 means unchanged.
        /// It uses the same group check, lock rules and refresh sequence as the size commit.
        /// </summary>
        private void ApplyInspectorGroupScalePercentFields(IReadOnlyList<WorkspaceItem> selectedItems, object committedSender)
        {
            if (!TryGetCompleteGroupDimensionLockState(out IReadOnlyList<WorkspaceItem> groupItems, out GroupDimensionLockState lockState)
                || selectedItems.Count != groupItems.Count)
            {
                UpdateStatus("La scala con lucchetti è disponibile quando è selezionato un gruppo completo e sbloccato.");
                UpdateInspector();
                return;
            }

            Rect currentBounds = GetBoundsForItems(groupItems);
            if (currentBounds.IsEmpty) return;

            IReadOnlyDictionary<string, double> variables = GetSelectionExpressionVariables(groupItems);

            // The percentages are evaluated with a floor of 0.0001 and no current-value argument.
            // A non-positive result rejects the whole commit without changes.
            if (!TryEvaluateNumericTextBox(ScaleXPercentTextBox, out double scaleX, variables, null, 0.0001, null)
                || !TryEvaluateNumericTextBox(ScaleYPercentTextBox, out double scaleY, variables, null, 0.0001, null)
                || scaleX <= 0d
                || scaleY <= 0d)
                return;

            bool scaleXCommitted = ReferenceEquals(committedSender, ScaleXPercentTextBox);
            bool scaleYCommitted = ReferenceEquals(committedSender, ScaleYPercentTextBox);

            // With the aspect ratio locked, the committed axis percentage is copied to the other
            // axis. If either dimension is locked, uniform scaling is impossible, so both axes
            // reset to 100 and a status message explains why.
            if (lockState.AspectRatioLocked && scaleXCommitted)
            {
                if (lockState.WidthLocked || lockState.HeightLocked)
                {
                    scaleX = 100d;
                    scaleY = 100d;
                    UpdateStatus("Proporzioni del gruppo collegate: sblocca entrambe le dimensioni per applicare la scala.");
                }
                else
                {
                    scaleY = scaleX;
                }
            }
            else if (lockState.AspectRatioLocked && scaleYCommitted)
            {
                if (lockState.WidthLocked || lockState.HeightLocked)
                {
                    scaleX = 100d;
                    scaleY = 100d;
                    UpdateStatus("Proporzioni del gruppo collegate: sblocca entrambe le dimensioni per applicare la scala.");
                }
                else
                {
                    scaleX = scaleY;
                }
            }

            // A locked axis stays at 100%, whichever box was committed.
            if (lockState.WidthLocked) scaleX = 100d;
            if (lockState.HeightLocked) scaleY = 100d;

            // For example, bounds of 80×40 with scaleX 150 and scaleY 50 give a target of 120×20.
            // Each dimension is still floored at 0.1.
            double minimumSize = Math.Max(0.1, 0.01);
            double width = Math.Max(minimumSize, currentBounds.Width * (scaleX / 100d));
            double height = Math.Max(minimumSize, currentBounds.Height * (scaleY / 100d));

            // When nothing would change, the boxes are reset to 100/100 without creating an undo
            // entry.
            if (Math.Abs(width - currentBounds.Width) < 0.0001 && Math.Abs(height - currentBounds.Height) < 0.0001)
            {
                UpdateInspectorAfterNumericCommit(ScaleXPercentTextBox, 100d, ScaleYPercentTextBox, 100d);
                return;
            }

            List<SelectionResizeSnapshot> snapshots = groupItems
                .Select(item => new SelectionResizeSnapshot(item, true))
                .ToList();
            Rect targetBounds = BuildNumericResizeTargetBounds(currentBounds, width, height);
            SaveStateForUndo(nameof(ApplyInspectorGroupScalePercentFields));
            ResizeSelectionSnapshotsFromBounds(snapshots, currentBounds, targetBounds);

            foreach (WorkspaceItem textItem in groupItems.Where(item => item.Kind == WorkspaceItemKind.Text))
                SynchronizeFontMetricTextHeightValue(textItem);

            UpdateDistanceConstraintMeasurementsForChangedItems(groupItems, true, false);
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            // After a resize, the boxes keep showing the percentages just applied rather than
            // resetting to 100.
            UpdateInspectorAfterNumericCommit(ScaleXPercentTextBox, scaleX, ScaleYPercentTextBox, scaleY);
        }

        /// <summary>
        /// Pairs originals[i] with clones[i] by index and rewrites each clone's mask ids from
        /// original ids to clone ids, so a cloned image is masked by the cloned shapes. Ids outside
        /// the cloned set are kept, so such a clone still points at the original shape. Empty input
        /// or mismatched counts leave everything unchanged.
        /// </summary>
        private static void RemapClonedImageMaskReferences(IReadOnlyList<WorkspaceItem> originals, IReadOnlyList<WorkspaceItem> clones)
        {
            if (originals.Count == 0 || originals.Count != clones.Count) return;

            Dictionary<string, string> itemIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < originals.Count; i++)
            {
                // Pairs with a blank id on either side are skipped. If an original id repeats, the
                // last pair wins.
                if (!string.IsNullOrWhiteSpace(originals[i].Id) && !string.IsNullOrWhiteSpace(clones[i].Id))
                    itemIdMap[originals[i].Id] = clones[i].Id;
            }

            foreach (WorkspaceItem clone in clones)
            {
                if (clone.ImageMaskItemIds == null || clone.ImageMaskItemIds.Count == 0) continue;

                // After mapping, blank ids are dropped and duplicates are removed with ordinal
                // comparison, since two originals may map to the same clone id.
                clone.ImageMaskItemIds = clone.ImageMaskItemIds
                    .Select(maskId => itemIdMap.TryGetValue(maskId, out string? mappedId) ? mappedId : maskId)
                    .Where(maskId => !string.IsNullOrWhiteSpace(maskId))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
        }

        /// <summary>
        /// Masks the single selected raster image with the other selected closed shapes by storing
        /// their ids on the image. The shapes remain ordinary editable items, and the whole action
        /// is gated by the ImageMasking feature check.
        /// </summary>
        private void ApplyImageMask_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.ImageMasking, "Applica maschera")) return;

            IReadOnlyList<WorkspaceItem> items = GetSelectedItems();
            if (!CanApplyImageMask(items))
            {
                MessageBox.Show(
                    "Per applicare una maschera seleziona una sola immagine raster e almeno una forma vettoriale chiusa (rettangolo, cerchio, ellisse, forma chiusa o testo).",
                    "Maschera immagine",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // CanApplyImageMask has already established that the selection holds exactly one Image
            // item, because any other image would fail SupportsImageMaskVector.
            WorkspaceItem image = items.Single(item => item.Kind == WorkspaceItemKind.Image);
            List<WorkspaceItem> maskItems = items
                .Where(item => !ReferenceEquals(item, image) && SupportsImageMaskVector(item))
                .ToList();

            SaveStateForUndo(nameof(ApplyImageMask_Click));
            // The id list replaces any earlier mask rather than adding to it.
            image.ImageMaskItemIds = maskItems
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // The image's deferred raster CAM cache is invalidated and its visual geometry
            // rebuilt, so both the preview and the CAM output use the new mask.
            InvalidateDeferredRasterCamCache(image.Id);
            ApplyItemToVisual(image, queueSkiaRefresh: true, rebuildGeometry: true);
            QueueSkiaWorkspaceRenderRefresh();
            UpdateOperationPanelUI();
            UpdateStatus(maskItems.Count == 1
                ? "Maschera applicata: l'immagine resta modificabile e verrà incisa solo dentro la forma selezionata."
                : $"Maschera applicata con {maskItems.Count} forme: l'immagine resta modificabile e il CAM userà la stessa area visibile.");
        }

        /// <summary>
        /// Clears the mask of every selected masked image. When the selection list yields none, it
        /// falls back to _selectedItem if that item is a masked image.
        /// </summary>
        private void RemoveImageMask_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.ImageMasking, "Rimuovi maschera")) return;

            List<WorkspaceItem> images = GetSelectedItems()
                .Where(item => item.Kind == WorkspaceItemKind.Image && HasActiveImageMask(item))
                .ToList();

            if (images.Count == 0 && _selectedItem?.Kind == WorkspaceItemKind.Image && HasActiveImageMask(_selectedItem))
                images.Add(_selectedItem);

            if (images.Count == 0)
            {
                MessageBox.Show(
                    "Seleziona un'immagine che possiede già una maschera.",
                    "Rimuovi maschera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            SaveStateForUndo(nameof(RemoveImageMask_Click));

            foreach (WorkspaceItem image in images)
            {
                // Only the id list is cleared, and the mask shapes stay in the workspace. Each
                // visual is rebuilt without its own render refresh, and a single refresh is queued
                // after the loop.
                image.ImageMaskItemIds.Clear();
                InvalidateDeferredRasterCamCache(image.Id);
                ApplyItemToVisual(image, queueSkiaRefresh: false, rebuildGeometry: true);
            }

            QueueSkiaWorkspaceRenderRefresh();
            UpdateOperationPanelUI();
            UpdateStatus(images.Count == 1
                ? "Maschera rimossa. L'immagine originale è di nuovo interamente visibile e incidibile."
                : $"Maschera rimossa da {images.Count} immagini.");
        }

        /// <summary>
        /// Bakes the mask into the first selected masked image, permanently discarding the hidden
        /// pixels.
        /// </summary>
        private void FlattenImageMask_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.ImageMasking, "Appiattisci maschera")) return;

            WorkspaceItem? image = GetSelectedItems()
                .FirstOrDefault(item => item.Kind == WorkspaceItemKind.Image && HasActiveImageMask(item));

            if (image == null && _selectedItem?.Kind == WorkspaceItemKind.Image && HasActiveImageMask(_selectedItem))
                image = _selectedItem;

            if (image == null)
            {
                MessageBox.Show(
                    "Seleziona un'immagine che possiede già una maschera.",
                    "Appiattisci maschera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            List<WorkspaceItem> maskItems = ResolveImageMaskItems(image);
            // If no mask shapes resolve, the work is handed to the remove handler, which repeats
            // its own selection check and message.
            if (maskItems.Count == 0)
            {
                RemoveImageMask_Click(sender, e);
                return;
            }

            // removeMaskVectors is false, so the mask shapes stay in the workspace. The success
            // status is shown only when baking succeeds.
            if (!TryBakeImageMask(image, maskItems, removeMaskVectors: false, "Appiattisci maschera"))
                return;

            UpdateStatus("Maschera appiattita: le parti nascoste sono state eliminate definitivamente dall'immagine.");
        }

        /// <summary>
        /// Uses the same selection rule as applying a mask, but bakes the selected shapes into the
        /// image directly without first storing them as mask ids.
        /// </summary>
        private void CropImageWithMask_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.ImageMasking, "Ritaglia con maschera")) return;

            IReadOnlyList<WorkspaceItem> items = GetSelectedItems();
            if (!CanApplyImageMask(items))
            {
                MessageBox.Show(
                    "Per ritagliare seleziona una sola immagine raster e almeno una forma vettoriale chiusa.",
                    "Ritaglia immagine",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            WorkspaceItem image = items.Single(item => item.Kind == WorkspaceItemKind.Image);
            List<WorkspaceItem> maskItems = items
                .Where(item => !ReferenceEquals(item, image) && SupportsImageMaskVector(item))
                .ToList();

            if (!TryBakeImageMask(image, maskItems, removeMaskVectors: false, "Ritaglia immagine"))
                return;

            UpdateStatus("Immagine ritagliata: la forma della maschera è stata incorporata definitivamente.");
        }

        private bool CanFlattenImageMask(IReadOnlyList<WorkspaceItem>? selected)
            => selected != null && selected.Any(item => item.Kind == WorkspaceItemKind.Image && HasActiveImageMask(item));

        private bool CanCropImageWithMask(IReadOnlyList<WorkspaceItem>? selected)
            => CanApplyImageMask(selected);

        /// <summary>
        /// Requires at least two items, exactly one non-placeholder raster image, and every other
        /// selected item to be a supported mask shape. One unsupported item rejects the whole
        /// selection: an image, a rectangle and an open polyline together give false.
        /// </summary>
        private bool CanApplyImageMask(IReadOnlyList<WorkspaceItem>? selected)
        {
            if (selected == null || selected.Count < 2) return false;

            List<WorkspaceItem> images = selected
                .Where(item => item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder)
                .ToList();
            if (images.Count != 1) return false;

            WorkspaceItem image = images[0];
            List<WorkspaceItem> maskItems = selected.Where(item => !ReferenceEquals(item, image)).ToList();
            return maskItems.Count > 0 && maskItems.All(SupportsImageMaskVector);
        }

        /// <summary>
        /// Rectangles, circles and ellipses qualify as mask shapes unconditionally. Polylines
        /// qualify only when closed with at least three points, and text only when it is non-blank.
        /// </summary>
        private static bool SupportsImageMaskVector(WorkspaceItem item)
            => item.Kind switch
            {
                WorkspaceItemKind.Rectangle => true,
                WorkspaceItemKind.Circle => true,
                WorkspaceItemKind.Ellipse => true,
                WorkspaceItemKind.Polyline => item.IsClosedPolyline && item.PolylinePoints.Count >= 3,
                WorkspaceItemKind.Text => !string.IsNullOrWhiteSpace(item.Text),
                _ => false
            };

        /// <summary>
        /// A mask counts as active only if at least one stored id still matches a live workspace
        /// item that supports masking. Ids left over from deleted shapes therefore do not count.
        /// </summary>
        private bool HasActiveImageMask(WorkspaceItem image)
            => image.Kind == WorkspaceItemKind.Image
               && image.ImageMaskItemIds != null
               && image.ImageMaskItemIds.Any(id => _workspaceItems.Any(item =>
                   string.Equals(item.Id, id, StringComparison.Ordinal) && SupportsImageMaskVector(item)));

        /// <summary>
        /// Returns matching items in workspace order, not in stored-id order. Blank ids are
        /// ignored, and repeated ids yield each item once.
        /// </summary>
        private List<WorkspaceItem> ResolveImageMaskItems(WorkspaceItem image)
        {
            if (image.Kind != WorkspaceItemKind.Image || image.ImageMaskItemIds == null || image.ImageMaskItemIds.Count == 0)
                return new List<WorkspaceItem>();

            HashSet<string> wantedIds = image.ImageMaskItemIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal);

            return _workspaceItems
                .Where(item => wantedIds.Contains(item.Id) && SupportsImageMaskVector(item))
                .ToList();
        }

        private Geometry? BuildCombinedImageMaskWorldGeometry(WorkspaceItem image)
            => BuildCombinedImageMaskWorldGeometry(ResolveImageMaskItems(image));

        /// <summary>
        /// Builds one world-space region from the mask shapes, or returns null. Shapes are grouped
        /// by ObjectGroupId, otherwise by BooleanCompoundGroupId, otherwise each shape stands alone
        /// under its own id. The key prefixes keep these three kinds of key from colliding. Shapes
        /// within a group are XORed and groups are unioned: two overlapping ungrouped rectangles
        /// both show their overlap, while in one object group the overlap becomes a hole.
        /// </summary>
        private Geometry? BuildCombinedImageMaskWorldGeometry(IReadOnlyList<WorkspaceItem>? maskItems)
        {
            if (maskItems == null || maskItems.Count == 0) return null;

            Geometry? result = null;
            foreach (IGrouping<string, WorkspaceItem> group in maskItems
                         .Where(SupportsImageMaskVector)
                         .GroupBy(item => string.IsNullOrWhiteSpace(item.ObjectGroupId)
                             ? (string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId) ? "single:" + item.Id : "compound:" + item.BooleanCompoundGroupId)
                             : "object:" + item.ObjectGroupId,
                         StringComparer.Ordinal))
            {
                // Shapes whose geometry fails to build come back null and are dropped here,
                // together with empty geometries and geometries with empty bounds.
                List<Geometry> itemGeometries = group
                    .Select(BuildImageMaskVectorWorldGeometry)
                    .Cast<Geometry>()
                    .Where(geometry => geometry != null && geometry != Geometry.Empty && !geometry.Bounds.IsEmpty)
                    .ToList();

                if (itemGeometries.Count == 0) continue;
                Geometry objectGeometry = itemGeometries[0];
                for (int i = 1; i < itemGeometries.Count; i++)
                    objectGeometry = Geometry.Combine(objectGeometry, itemGeometries[i], GeometryCombineMode.Xor, null, ImageMaskFlattenToleranceMm, ToleranceType.Absolute);
                result = result == null
                    ? objectGeometry
                    : Geometry.Combine(result, objectGeometry, GeometryCombineMode.Union, null, ImageMaskFlattenToleranceMm, ToleranceType.Absolute);
            }

            // null means there is no usable mask region, including when every combined result came
            // out empty.
            return result != null && result != Geometry.Empty && !result.Bounds.IsEmpty ? result : null;
        }

        /// <summary>
        /// Any exception while building one shape's geometry yields null, so that shape is skipped
        /// instead of the whole mask failing.
        /// </summary>
        private Geometry? BuildImageMaskVectorWorldGeometry(WorkspaceItem item)
        {
            try
            {
                return item.Kind switch
                {
                    WorkspaceItemKind.Rectangle => BuildDirectionalSelectionRectangleGeometry(item),
                    WorkspaceItemKind.Circle => BuildDirectionalSelectionEllipseGeometry(item),
                    WorkspaceItemKind.Ellipse => BuildDirectionalSelectionEllipseGeometry(item),
                    WorkspaceItemKind.Polyline when item.IsClosedPolyline => BuildFilledImageMaskPolylineWorldGeometry(item),
                    WorkspaceItemKind.Text => BuildDirectionalSelectionTextGeometry(item),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The closed polyline's outline is materialized into a path, and each figure is forced
        /// closed and filled so it contributes an area rather than a stroke. The transform is set
        /// to Identity so no further transform is applied to the materialized figures.
        /// </summary>
        private Geometry? BuildFilledImageMaskPolylineWorldGeometry(WorkspaceItem item)
        {
            Geometry geometry = BuildDirectionalSelectionPolylineGeometry(item);
            if (geometry == Geometry.Empty || geometry.Bounds.IsEmpty) return null;

            PathGeometry path = CreateMaterializedCurvePathGeometry(geometry);
            if (path.Figures.Count == 0 || path.Bounds.IsEmpty) return null;

            foreach (PathFigure figure in path.Figures)
            {
                figure.IsClosed = true;
                figure.IsFilled = true;
            }
            path.Transform = Transform.Identity;
            return path;
        }

        /// <summary>
        /// Resolves the image's current mask shapes and delegates to the two-argument overload.
        /// </summary>
        private Geometry? BuildImageMaskLocalGeometry(WorkspaceItem image)
            => BuildImageMaskLocalGeometry(image, ResolveImageMaskItems(image));

    }
}
