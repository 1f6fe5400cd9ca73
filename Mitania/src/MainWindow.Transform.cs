/*
 * Applies values typed into the inspector's position, size, scale-percent and rotation boxes to
 * the selected workspace items, and refreshes the lock toggles that control those boxes. Pressing
 * Enter in a numeric box goes through CommitInspectorNumericTextBox to one Apply method per field
 * group. Each Apply method evaluates the text with expression variables that describe the
 * selection and compares the result with the current value. Only when something changed does it
 * save an undo state, change the items, redraw them and rewrite the boxes. The
 * _isUpdatingInspector flag is raised around every write the code makes to a text box, so
 * TextChanged handlers and further commits ignore those writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// With grid snapping on, moves the selected item so the top-left corner of its bounds
        /// lands on the nearest grid point; otherwise the item is left where it is.
        /// </summary>
        private void SnapSelectedIfNeeded()
        {
            if (_selectedItem is null || !IsInteractionSnapToGridEnabled())
            {
                return;
            }

            var bounds = GetItemBounds(_selectedItem);
            // Rect.Empty has infinite coordinates, so rounding it against the grid would give a
            // meaningless move.
            if (bounds.IsEmpty)
            {
                return;
            }

            // The move is the gap between each rounded grid coordinate and the current one. With
            // step 10 and X = 23, Round(2.3) = 2, so the item moves by 20 - 23 = -3. Math.Round
            // rounds halves to even, so X = 25 gives Round(2.5) = 2 and moves to 20, not 30.
            var step = GetGridSnapStep();
            MoveWorkspaceItem(_selectedItem, new Vector(
                Math.Round(bounds.X / step) * step - bounds.X,
                Math.Round(bounds.Y / step) * step - bounds.Y));
        }

        /// <summary>
        /// Sets the lock glyphs, the tooltips and the read-only state of the size and scale boxes
        /// from the toggle buttons. For a single circle, proportions count as kept whatever the
        /// aspect button says. With several items selected, the size and scale boxes stay read-only
        /// unless TryGetCompleteDimensionLockGroup succeeds and the axis is unlocked.
        /// </summary>
        private void UpdateDimensionLockToggleVisuals()
        {
            bool lockWidth = LockWidthButton?.IsChecked == true;
            bool lockHeight = LockHeightButton?.IsChecked == true;

            bool multiSelection = GetSelectedItems().Count > 1;
            bool hasCompleteMultiSelectionGroup = TryGetCompleteDimensionLockGroup(out _);
            // mustMaintainProportions applies only to a single selected circle. A multi-selection
            // that contains circles is not forced.
            bool mustMaintainProportions = !multiSelection && _selectedItem?.Kind == WorkspaceItemKind.Circle;
            bool maintainProportions = mustMaintainProportions || LockAspectRatioButton?.IsChecked == true;

            if (LockWidthButton != null)
            {
                LockWidthButton.Content = lockWidth ? "🔒" : "🔓";
                LockWidthButton.ToolTip = lockWidth
                    ? "Larghezza bloccata: non cambia da Larghezza, ScalaX o trascinamento"
                    : "Larghezza sbloccata: Larghezza e ScalaX possono cambiare";
            }

            if (LockHeightButton != null)
            {
                LockHeightButton.Content = lockHeight ? "🔒" : "🔓";
                LockHeightButton.ToolTip = lockHeight
                    ? "Altezza bloccata: non cambia da Altezza, ScalaY o trascinamento"
                    : "Altezza sbloccata: Altezza e ScalaY possono cambiare";
            }

            if (LockAspectRatioButton != null)
            {
                // The aspect button's content is cleared, so its state is shown here only through
                // the tooltip text.
                LockAspectRatioButton.Content = null;
                LockAspectRatioButton.ToolTip = maintainProportions
                    ? mustMaintainProportions
                        ? "Mantieni proporzioni obbligatorio per i cerchi: larghezza/altezza e ScalaX/ScalaY cambiano insieme"
                        : "Mantieni proporzioni attivo: se cambi Larghezza, Altezza, ScalaX o ScalaY, l'altro asse segue"
                    : "Mantieni proporzioni disattivo: Larghezza/Altezza e ScalaX/ScalaY sono indipendenti";
            }

            // With nothing selected, the read-only flags keep whatever values they had before.
            if (_selectedItem != null)
            {
                if (multiSelection)
                {
                    if (WidthTextBox != null) WidthTextBox.IsReadOnly = !hasCompleteMultiSelectionGroup || lockWidth;
                    if (ScaleXPercentTextBox != null) ScaleXPercentTextBox.IsReadOnly = !hasCompleteMultiSelectionGroup || lockWidth;
                    if (HeightTextBox != null) HeightTextBox.IsReadOnly = !hasCompleteMultiSelectionGroup || lockHeight;
                    if (ScaleYPercentTextBox != null) ScaleYPercentTextBox.IsReadOnly = !hasCompleteMultiSelectionGroup || lockHeight;
                }
                else
                {
                    if (WidthTextBox != null) WidthTextBox.IsReadOnly = lockWidth;
                    if (ScaleXPercentTextBox != null) ScaleXPercentTextBox.IsReadOnly = lockWidth;
                    if (HeightTextBox != null) HeightTextBox.IsReadOnly = lockHeight;
                    if (ScaleYPercentTextBox != null) ScaleYPercentTextBox.IsReadOnly = lockHeight;
                }
            }
        }

        private void ScalePercentTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SyncLinkedScalePercentTextBoxes(sender);
        }

        /// <summary>
        /// Copies the edited scale-percent text into the other scale box while proportions are
        /// linked, so both axes change as the user types. Setting target.Text raises TextChanged on
        /// the target, which calls back in with the target as sender. The _isUpdatingInspector
        /// check and the ordinal equality test stop that echo from looping.
        /// </summary>
        private void SyncLinkedScalePercentTextBoxes(object editedSender)
        {
            if (_isUpdatingInspector || _selectedItem == null || !IsAspectRatioLinkedForSelectedItem())
                return;

            TextBox source = null;
            TextBox target = null;

            // Any sender other than the two scale boxes leaves source null, and the method
            // returns.
            if (ReferenceEquals(editedSender, ScaleXPercentTextBox))
            {
                source = ScaleXPercentTextBox;
                target = ScaleYPercentTextBox;
            }
            else if (ReferenceEquals(editedSender, ScaleYPercentTextBox))
            {
                source = ScaleYPercentTextBox;
                target = ScaleXPercentTextBox;
            }

            if (source == null || target == null || string.Equals(target.Text, source.Text, StringComparison.Ordinal))
                return;

            // The flag stays up only for the assignment, and finally lowers it even if a handler
            // throws.
            _isUpdatingInspector = true;
            try
            {
                target.Text = source.Text;
            }
            finally
            {
                _isUpdatingInspector = false;
            }
        }

        /// <summary>
        /// For one item, proportions are linked for circles, for text whose font shape is
        /// preserved, or when the item's own LockAspectRatio is set. The toggle button is not read
        /// here. With several items, the group check decides.
        /// </summary>
        private bool IsAspectRatioLinkedForSelectedItem()
        {
            if (GetSelectedItems().Count > 1)
                return IsCompleteGroupAspectRatioLinked();

            return _selectedItem != null &&
                   (_selectedItem.Kind == WorkspaceItemKind.Circle ||
                    ShouldPreserveTextFontShape(_selectedItem) ||
                    _selectedItem.LockAspectRatio);
        }

        /// <summary>
        /// Enter commits the box and Escape discards the edit. In both cases the key is marked
        /// handled so it is not processed further.
        /// </summary>
        private void InspectorNumericTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitInspectorNumericTextBox(sender);
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape applies nothing. It refreshes the selection visuals and clears any
                // validation marks left by the bad or pending text.
                RefreshSelectionVisuals();
                ResetNumericInspectorValidation();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Routes the commit by the identity of the sender box, and a sender that matches no known
        /// box does nothing. Commits raised while the inspector is being filled in by code are
        /// ignored.
        /// </summary>
        private void CommitInspectorNumericTextBox(object sender)
        {
            if (_isUpdatingInspector || _selectedItem == null)
            {
                return;
            }

            if (ReferenceEquals(sender, PosXTextBox) || ReferenceEquals(sender, PosYTextBox))
            {
                ApplyInspectorPositionFields();
                return;
            }

            if (ReferenceEquals(sender, WidthTextBox) || ReferenceEquals(sender, HeightTextBox))
            {
                ApplyInspectorSizeFields(sender);
                return;
            }

            if (ReferenceEquals(sender, ScaleXPercentTextBox) || ReferenceEquals(sender, ScaleYPercentTextBox))
            {
                ApplyInspectorScalePercentFields(sender);
                return;
            }

            if (ReferenceEquals(sender, RotationTextBox))
            {
                ApplyInspectorRotationField();
            }
        }

        /// <summary>
        /// Locked items are left out, so if every selected item is locked nothing happens. The
        /// typed X/Y are machine coordinates of the current numeric transform anchor of the
        /// selection, not the items' raw X/Y properties.
        /// </summary>
        private void ApplyInspectorPositionFields()
        {
            var items = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
            if (items.Count == 0)
                return;

            // With several items, expressions see group bounds through
            // GetSelectionExpressionVariables. With one item, they see that item's variables.
            var variables = items.Count > 1 ? GetSelectionExpressionVariables(items) : GetSelectedItemExpressionVariables();
            if (!TryEvaluateNumericTextBox(PosXTextBox, out var rawMachineX, variables) ||
                !TryEvaluateNumericTextBox(PosYTextBox, out var rawMachineY, variables))
            {
                return;
            }

            var rawAnchor = GetEffectiveNumericTransformAnchor();
            var currentAnchorPoint = GetNumericTransformAnchorMachinePoint(items, rawAnchor);
            // Committing the value already shown is treated as no change, within a 0.0001
            // tolerance. No undo entry is recorded, but the boxes are still rewritten so the text
            // is normalised.
            if (Math.Abs(currentAnchorPoint.X - rawMachineX) < 0.0001 &&
                Math.Abs(currentAnchorPoint.Y - rawMachineY) < 0.0001)
            {
                UpdateInspectorAfterNumericCommit(PosXTextBox, currentAnchorPoint.X, PosYTextBox, currentAnchorPoint.Y);
                return;
            }

            // The undo snapshot is taken before any item changes, so undo returns to the position
            // before the move.
            SaveStateForUndo("ApplyInspectorPositionFields");
            // The typed point is in machine coordinates, while the moves work on canvas points, so
            // it is converted first.
            var targetAnchorCanvasPoint = NumericMachinePointToCanvasPoint(new Point(rawMachineX, rawMachineY));
            MoveItemsByNumericAnchor(items, targetAnchorCanvasPoint, rawAnchor);

            // A single non-polyline item is also snapped to the grid. _selectedItem is assigned
            // because SnapSelectedIfNeeded works on that field, not on a parameter.
            if (items.Count == 1 && items[0].Kind != WorkspaceItemKind.Polyline)
            {
                _selectedItem = items[0];
                SnapSelectedIfNeeded();
                ApplyItemToVisual(items[0]);
            }

            RefreshSelectionVisuals();

            // The anchor is read again after the move and the snap, so the boxes show where the
            // selection really ended up rather than the typed numbers.
            var refreshedAnchorPoint = GetNumericTransformAnchorMachinePoint(items, rawAnchor);
            UpdateInspectorAfterNumericCommit(PosXTextBox, refreshedAnchorPoint.X, PosYTextBox, refreshedAnchorPoint.Y);
        }

        /// <summary>
        /// Resizes the single selected item from the width and height boxes. A multi-selection is
        /// passed on to the group method. committedSender tells which box was edited, which matters
        /// when proportions or locks tie the two axes together.
        /// </summary>
        private void ApplyInspectorSizeFields(object committedSender = null)
        {
            if (_selectedItem == null)
            {
                return;
            }

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count > 1)
            {
                ApplyInspectorGroupSizeFields(selectedItems, committedSender);
                return;
            }

            if (IsItemLocked(_selectedItem))
                return;

            // The current size is raised to the item's minimum, so the ratios and no-change checks
            // below never work from a size smaller than the minimum.
            var originalMinimum = GetItemMinimumSize(_selectedItem);
            var originalWidth = Math.Max(originalMinimum, _selectedItem.Width);
            var originalHeight = Math.Max(originalMinimum, _selectedItem.Height);
            var variables = GetSelectedItemExpressionVariables();

            if (!TryEvaluateNumericTextBox(WidthTextBox, out var width, variables, originalWidth, min: originalMinimum) ||
                !TryEvaluateNumericTextBox(HeightTextBox, out var height, variables, originalHeight, min: originalMinimum))
            {
                return;
            }

            // Clamped again so an evaluated result below the minimum cannot get through.
            width = Math.Max(originalMinimum, width);
            height = Math.Max(originalMinimum, height);

            var lockWidth = _selectedItem.LockWidth;
            var lockHeight = _selectedItem.LockHeight;
            var maintainProportions = _selectedItem.Kind == WorkspaceItemKind.Circle ||
                                       ShouldPreserveTextFontShape(_selectedItem) ||
                                       _selectedItem.LockAspectRatio;

            // Only the box that was committed counts as edited. With a null sender neither does,
            // so both typed values apply independently, subject to the locks.
            var widthWasEdited = ReferenceEquals(committedSender, WidthTextBox);
            var heightWasEdited = ReferenceEquals(committedSender, HeightTextBox);

            // A typed change to a locked axis is put back to its current size, and the status bar
            // says why.
            if (lockWidth && widthWasEdited)
            {
                width = originalWidth;
                UpdateStatus("Larghezza bloccata: sblocca il lucchetto della larghezza per modificarla.");
            }

            if (lockHeight && heightWasEdited)
            {
                height = originalHeight;
                UpdateStatus("Altezza bloccata: sblocca il lucchetto dell'altezza per modificarla.");
            }

            // Width was edited with proportions kept. If height is locked, the whole edit is
            // cancelled. Otherwise height follows width / ratio. For a 200×100 item (ratio 2),
            // typing 50 gives height 25. If the minimum were 30, height becomes 30 and width 30 ×
            // 2 = 60, so the ratio still holds. Circles always use ratio 1.
            if (maintainProportions && widthWasEdited && !lockWidth)
            {
                if (lockHeight)
                {
                    width = originalWidth;
                    height = originalHeight;
                    UpdateStatus("Mantieni proporzioni attivo: sblocca l'altezza per modificare la larghezza mantenendo il rapporto.");
                }
                else
                {
                    var ratio = _selectedItem.Kind == WorkspaceItemKind.Circle
                        ? 1.0
                        : originalWidth / Math.Max(originalMinimum, originalHeight);
                    // Math.Max(0.000001, ratio) keeps the division finite even if the ratio were
                    // zero.
                    height = width / Math.Max(0.000001, ratio);
                    if (height < originalMinimum)
                    {
                        height = originalMinimum;
                        width = height * ratio;
                    }
                }
            }
            else if (maintainProportions && heightWasEdited && !lockHeight)
            {
                // This mirrors the width case for a height edit: width = height × ratio. For a
                // 200×100 item, typing height 40 gives width 80. A width below the minimum is
                // clamped and height is worked out again from it.
                if (lockWidth)
                {
                    width = originalWidth;
                    height = originalHeight;
                    UpdateStatus("Mantieni proporzioni attivo: sblocca la larghezza per modificare l'altezza mantenendo il rapporto.");
                }
                else
                {
                    var ratio = _selectedItem.Kind == WorkspaceItemKind.Circle
                        ? 1.0
                        : originalWidth / Math.Max(originalMinimum, originalHeight);
                    width = height * ratio;
                    if (width < originalMinimum)
                    {
                        width = originalMinimum;
                        height = width / Math.Max(0.000001, ratio);
                    }
                }
            }

            // These run last so no path, including a null sender, can leave a locked axis changed.
            if (lockWidth) width = originalWidth;
            if (lockHeight) height = originalHeight;

            // If nothing differs by more than 0.0001, no undo entry is saved and only the boxes
            // are rewritten.
            if (Math.Abs(width - originalWidth) < 0.0001 && Math.Abs(height - originalHeight) < 0.0001)
            {
                UpdateInspectorAfterNumericCommit(WidthTextBox, originalWidth, HeightTextBox, originalHeight);
                return;
            }

            // The anchor is captured before the size changes. RestoreSingleItemNumericAnchor then
            // moves the item so that anchor point stays where it was.
            var anchorPoint = GetNumericTransformAnchorPoint(_selectedItem);
            SaveStateForUndo("ApplyInspectorSizeFields");

            // Polyline vertices are scaled by the same factors as the box, so the shape follows
            // the new size. Going from 100×50 to 200×50 gives scaleX 2, and the point (10,20)
            // becomes (20,20).
            if (_selectedItem.Kind == WorkspaceItemKind.Polyline)
            {
                var scaleX = width / originalWidth;
                var scaleY = height / originalHeight;
                _selectedItem.PolylinePoints = _selectedItem.PolylinePoints
                    .Select(p => new Point(p.X * scaleX, p.Y * scaleY))
                    .ToList();
            }

            _selectedItem.Width = width;
            _selectedItem.Height = height;

            // For text whose font shape is preserved, the width is worked out again from the
            // height. A typed width may therefore not survive, and the font-metric height value is
            // kept in step.
            if (ShouldPreserveTextFontShape(_selectedItem))
            {
                ResizeTextItemToNaturalWidthForCurrentHeight(_selectedItem, false);
                SynchronizeFontMetricTextHeightValue(_selectedItem);
            }

            // Grid snapping after a resize is skipped for polylines. The anchor restore comes
            // after the snap.
            if (_selectedItem.Kind != WorkspaceItemKind.Polyline)
            {
                SnapResizedItemIfNeeded();
            }
            RestoreSingleItemNumericAnchor(_selectedItem, anchorPoint);
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();

            // The boxes show the item's final size, which can differ from the typed values after
            // clamping, the lock rules, text re-measuring or snapping.
            UpdateInspectorAfterNumericCommit(WidthTextBox, _selectedItem.Width, HeightTextBox, _selectedItem.Height);
        }

        /// <summary>
        /// Scale percentages are relative to the current size, so 100 means no change. The applied
        /// percentages, not the resulting sizes, are written back afterwards.
        /// </summary>
        private void ApplyInspectorScalePercentFields(object committedSender = null)
        {
            if (_selectedItem == null)
            {
                return;
            }

            // Syncing first makes sure the unedited box already holds the mirrored percent before
            // both boxes are evaluated.
            SyncLinkedScalePercentTextBoxes(committedSender);

            var selectedItems = GetSelectedItems();
            if (selectedItems.Count > 1)
            {
                ApplyInspectorGroupScalePercentFields(selectedItems, committedSender);
                return;
            }

            if (IsItemLocked(_selectedItem))
                return;

            var variables = GetSelectedItemExpressionVariables();
            if (!TryEvaluateNumericTextBox(ScaleXPercentTextBox, out var scaleXPercent, variables, min: 0.0001) ||
                !TryEvaluateNumericTextBox(ScaleYPercentTextBox, out var scaleYPercent, variables, min: 0.0001))
            {
                return;
            }

            // This rejects a zero or negative percent even if the evaluator's minimum did not.
            if (scaleXPercent <= 0 || scaleYPercent <= 0)
            {
                return;
            }

            var percentXWasEdited = ReferenceEquals(committedSender, ScaleXPercentTextBox);
            var percentYWasEdited = ReferenceEquals(committedSender, ScaleYPercentTextBox);
            var scalePercentMaintainsProportions = _selectedItem.Kind == WorkspaceItemKind.Circle ||
                                                   ShouldPreserveTextFontShape(_selectedItem) ||
                                                   _selectedItem.LockAspectRatio;

            // With proportions kept, a lock on either axis cancels the whole scale (both axes
            // return to 100%). Otherwise the edited percent is copied to the other axis.
            if (scalePercentMaintainsProportions && percentXWasEdited)
            {
                if (_selectedItem.LockWidth)
                {
                    scaleXPercent = 100;
                    scaleYPercent = 100;
                    UpdateStatus("Larghezza bloccata: sblocca il lucchetto per applicare la scala proporzionale.");
                }
                else if (_selectedItem.LockHeight)
                {
                    scaleXPercent = 100;
                    scaleYPercent = 100;
                    UpdateStatus("Mantieni proporzioni attivo: sblocca l'altezza per applicare la scala proporzionale.");
                }
                else
                {
                    scaleYPercent = scaleXPercent;
                }
            }
            else if (scalePercentMaintainsProportions && percentYWasEdited)
            {
                if (_selectedItem.LockHeight)
                {
                    scaleXPercent = 100;
                    scaleYPercent = 100;
                    UpdateStatus("Altezza bloccata: sblocca il lucchetto per applicare la scala proporzionale.");
                }
                else if (_selectedItem.LockWidth)
                {
                    scaleXPercent = 100;
                    scaleYPercent = 100;
                    UpdateStatus("Mantieni proporzioni attivo: sblocca la larghezza per applicare la scala proporzionale.");
                }
                else
                {
                    scaleXPercent = scaleYPercent;
                }
            }

            // The new size is the current size times percent / 100, clamped to the minimum. An
            // 80×40 item at 150% proportional becomes 120×60.
            var originalMinimum = GetItemMinimumSize(_selectedItem);
            var scaleX = scaleXPercent / 100.0;
            var scaleY = scaleYPercent / 100.0;
            var originalWidth = Math.Max(originalMinimum, _selectedItem.Width);
            var originalHeight = Math.Max(originalMinimum, _selectedItem.Height);
            var width = Math.Max(originalMinimum, _selectedItem.Width * scaleX);
            var height = Math.Max(originalMinimum, _selectedItem.Height * scaleY);

            // A locked axis keeps its size and reports 100%, even when proportions are off.
            if (_selectedItem.LockWidth)
            {
                width = originalWidth;
                scaleXPercent = 100;
            }

            if (_selectedItem.LockHeight)
            {
                height = originalHeight;
                scaleYPercent = 100;
            }

            // When the size does not change, both boxes go back to 100 and no undo entry is saved.
            if (Math.Abs(width - originalWidth) < 0.0001 && Math.Abs(height - originalHeight) < 0.0001)
            {
                UpdateInspectorAfterNumericCommit(ScaleXPercentTextBox, 100, ScaleYPercentTextBox, 100);
                return;
            }

            // As in the size path, the anchor is captured before the resize so the item can be
            // moved back around it afterwards.
            var anchorPoint = GetNumericTransformAnchorPoint(_selectedItem);
            SaveStateForUndo("ApplyInspectorScalePercentFields");

            if (_selectedItem.Kind == WorkspaceItemKind.Polyline)
            {
                // Polyline points are scaled by the achieved size ratio, not the typed percent, so
                // clamping to the minimum is taken into account.
                var polyScaleX = width / originalWidth;
                var polyScaleY = height / originalHeight;
                _selectedItem.PolylinePoints = _selectedItem.PolylinePoints
                    .Select(p => new Point(p.X * polyScaleX, p.Y * polyScaleY))
                    .ToList();
            }

            _selectedItem.Width = width;
            _selectedItem.Height = height;

            if (ShouldPreserveTextFontShape(_selectedItem))
            {
                ResizeTextItemToNaturalWidthForCurrentHeight(_selectedItem, false);
                SynchronizeFontMetricTextHeightValue(_selectedItem);
            }

            if (_selectedItem.Kind != WorkspaceItemKind.Polyline)
            {
                SnapResizedItemIfNeeded();
            }
            RestoreSingleItemNumericAnchor(_selectedItem, anchorPoint);
            ApplyItemToVisual(_selectedItem);
            RefreshSelectionVisuals();
            // The boxes show the percentages that were actually applied, which are forced to 100
            // on locked axes.
            UpdateInspectorAfterNumericCommit(ScaleXPercentTextBox, scaleXPercent, ScaleYPercentTextBox, scaleYPercent);
        }

        /// <summary>
        /// For one item the rotation box holds an absolute angle. For several items it holds a
        /// delta applied around the group's anchor, and the box is reset to 0 afterwards.
        /// </summary>
        private void ApplyInspectorRotationField()
        {
            var selectedItems = GetSelectedItems().Where(item => !IsItemLocked(item)).ToList();
            if (selectedItems.Count == 0)
                return;

            var variables = selectedItems.Count > 1 ? GetSelectionExpressionVariables(selectedItems) : GetSelectedItemExpressionVariables();
            if (!TryEvaluateNumericTextBox(RotationTextBox, out var value, variables))
                return;

            if (selectedItems.Count > 1)
            {
                ApplyInspectorGroupRotationDelta(selectedItems, value);
                return;
            }

            var item = selectedItems[0];
            var normalized = NormalizeDegrees(value);
            // The set returned by ExpandDistanceConstraintRotationItems can contain more items
            // than the selection. If any of them is locked, the rotation is refused with a warning
            // before anything changes.
            var rotationItems = ExpandDistanceConstraintRotationItems(selectedItems);
            if (rotationItems.Any(IsItemLocked))
            {
                LocalizedMessageBox.Show(
                    this,
                    "Uno degli oggetti collegati dai vincoli è bloccato. Sbloccalo prima di ruotare la forma di riferimento.",
                    "Rotazione bloccata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var anchorPoint = GetNumericTransformAnchorPoint(item);

            // Linked items turn as one rigid body. Each item's centre is rotated about the anchor
            // by the same delta, the item is shifted by how far its centre moved, and its own
            // angle grows by that delta. Going from 30° to a typed 90° gives a delta of 60° for
            // every item.
            if (rotationItems.Count > 1)
            {
                var deltaForLinkedItems = normalized - item.RotationDegrees;
                var rotationSnapshots = rotationItems
                    .Select(rotationItem => new SelectionRotationSnapshot(rotationItem, GetItemRotationCenter(rotationItem)))
                    .ToList();

                SaveStateForUndo("ApplyInspectorRotationField");
                // The previous flag value is saved and put back in finally, so a value set by the
                // caller survives and an exception cannot leave it raised. Constraint measurements
                // are refreshed once, after every item has been moved.
                var previousApplyingDistanceConstraints = _applyingDistanceConstraints;
                _applyingDistanceConstraints = true;
                try
                {
                    foreach (var snapshot in rotationSnapshots)
                    {
                        var rotatedCenter = RotatePoint(snapshot.Center, anchorPoint, deltaForLinkedItems);
                        // snapshot.X and Y were captured before this loop, so each item moves from
                        // its position before the rotation.
                        var centerDelta = rotatedCenter - snapshot.Center;
                        snapshot.Item.X = snapshot.X + centerDelta.X;
                        snapshot.Item.Y = snapshot.Y + centerDelta.Y;
                        snapshot.Item.RotationDegrees = NormalizeDegrees(snapshot.RotationDegrees + deltaForLinkedItems);
                        ApplyItemToVisual(snapshot.Item);
                    }
                }
                finally
                {
                    _applyingDistanceConstraints = previousApplyingDistanceConstraints;
                }

                UpdateDistanceConstraintMeasurementsForChangedItems(rotationSnapshots.Select(snapshot => snapshot.Item), queueVisualRefresh: true);
            }
            else
            {
                // A lone item only gets its new angle, and then it is moved so that its numeric
                // anchor point stays fixed.
                SaveStateForUndo("ApplyInspectorRotationField");
                item.RotationDegrees = normalized;
                RestoreSingleItemNumericAnchor(item, anchorPoint);
                ApplyItemToVisual(item);
            }

            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateInspectorAfterNumericCommit(RotationTextBox, normalized);
        }

        /// <summary>
        /// Starts from the single-item variables, which are matched case-insensitively. If the
        /// union of the item bounds is not empty, it replaces X/Y with the group's anchor and adds
        /// size and centre values for the whole selection. An empty union leaves the single-item
        /// values as they are.
        /// </summary>
        private IReadOnlyDictionary<string, double> GetSelectionExpressionVariables(IReadOnlyList<WorkspaceItem> selectedItems)
        {
            var result = new Dictionary<string, double>(GetSelectedItemExpressionVariables(), StringComparer.OrdinalIgnoreCase);

            var bounds = GetBoundsForItems(selectedItems);
            if (!bounds.IsEmpty)
            {
                var anchor = GetNumericTransformAnchorMachinePoint(bounds);
                result["X"] = anchor.X;
                result["Y"] = anchor.Y;
                result["W"] = bounds.Width;
                result["H"] = bounds.Height;
                result["WIDTH"] = bounds.Width;
                result["HEIGHT"] = bounds.Height;

                // The centre is taken on the canvas and then converted, so CX/CY use the same
                // machine coordinates as X/Y.
                var center = CanvasPointToNumericMachinePoint(new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0));
                result["CX"] = center.X;
                result["CY"] = center.Y;
                result["CENTER_X"] = result["CX"];
                result["CENTER_Y"] = result["CY"];
            }

            return result;
        }

        /// <summary>
        /// Unions the bounds of every item. An empty list gives Rect.Empty, and since Union with an
        /// empty rect changes nothing, items with empty bounds do not enlarge the result.
        /// </summary>
        private Rect GetBoundsForItems(IReadOnlyList<WorkspaceItem> items)
        {
            if (items.Count == 0)
                return Rect.Empty;

            var result = GetItemBounds(items[0]);
            for (var i = 1; i < items.Count; i++)
                result.Union(GetItemBounds(items[i]));
            return result;
        }

        /// <summary>
        /// Rotates a multi-selection, and any items linked to it, by a relative angle about the
        /// anchor of the group bounds as they were before the rotation.
        /// </summary>
        private void ApplyInspectorGroupRotationDelta(IReadOnlyList<WorkspaceItem> selectedItems, double deltaDegrees)
        {
            if (selectedItems.Count == 0)
                return;

            var groupBoundsBeforeRotation = GetBoundsForItems(selectedItems);
            if (groupBoundsBeforeRotation.IsEmpty)
                return;

            var rotationItems = ExpandDistanceConstraintRotationItems(selectedItems);
            if (rotationItems.Any(IsItemLocked))
            {
                LocalizedMessageBox.Show(
                    this,
                    "Uno degli oggetti collegati dai vincoli è bloccato. Sbloccalo prima di ruotare la selezione.",
                    "Rotazione bloccata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The anchor is fixed from the bounds before rotation, because the bounds change as
            // the items turn.
            var anchorPoint = GetNumericTransformAnchorPoint(groupBoundsBeforeRotation);
            var snapshots = rotationItems
                .Select(item => new SelectionRotationSnapshot(item, GetItemRotationCenter(item)))
                .ToList();

            SaveStateForUndo("ApplyInspectorGroupRotationDelta");
            var previousApplyingDistanceConstraints = _applyingDistanceConstraints;
            _applyingDistanceConstraints = true;
            try
            {
                foreach (var snapshot in snapshots)
                {
                    var rotatedCenter = RotatePoint(snapshot.Center, anchorPoint, deltaDegrees);
                    var centerDelta = rotatedCenter - snapshot.Center;
                    snapshot.Item.X = snapshot.X + centerDelta.X;
                    snapshot.Item.Y = snapshot.Y + centerDelta.Y;
                    snapshot.Item.RotationDegrees = NormalizeDegrees(snapshot.RotationDegrees + deltaDegrees);
                    ApplyItemToVisual(snapshot.Item);
                }
            }
            finally
            {
                _applyingDistanceConstraints = previousApplyingDistanceConstraints;
            }

            UpdateDistanceConstraintMeasurementsForChangedItems(snapshots.Select(snapshot => snapshot.Item), queueVisualRefresh: true);

            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            // The box goes back to 0 because its value is a delta that has now been used.
            UpdateInspectorAfterNumericCommit(RotationTextBox, 0);
            UpdateStatus(Loc.F("Status.011", $"Rotazione gruppo {deltaDegrees:0.##}° attorno all’origine {GetNumericTransformAnchorDisplayName(_numericTransformAnchor)} applicata a {selectedItems.Count} elementi e ai relativi oggetti vincolati."));
        }

        /// <summary>
        /// Writes the width and height back into the boxes after text has been re-measured, but
        /// only for the selected text item whose font shape is preserved. The flag keeps those
        /// writes from being treated as edits.
        /// </summary>
        private void UpdateTextNaturalDimensionFields(WorkspaceItem item)
        {
            if (!ReferenceEquals(item, _selectedItem) || !ShouldPreserveTextFontShape(item))
            {
                return;
            }

            _isUpdatingInspector = true;
            try
            {
                if (WidthTextBox != null) WidthTextBox.Text = FormatInspectorNumericResult(item.Width);
                if (HeightTextBox != null) HeightTextBox.Text = FormatInspectorNumericResult(item.Height);
            }
            finally
            {
                _isUpdatingInspector = false;
            }

            ResetNumericInspectorValidation();
        }

        /// <summary>
        /// UpdateInspector rewrites every field first. The given boxes are then overwritten with
        /// the explicit values, so they show exactly what was committed. A null box or value is
        /// skipped.
        /// </summary>
        private void UpdateInspectorAfterNumericCommit(TextBox primaryBox = null, double? primaryValue = null, TextBox secondaryBox = null, double? secondaryValue = null)
        {
            UpdateInspector();

            _isUpdatingInspector = true;
            try
            {
                if (primaryBox != null && primaryValue.HasValue)
                    primaryBox.Text = FormatInspectorNumericResult(primaryValue.Value);
                if (secondaryBox != null && secondaryValue.HasValue)
                    secondaryBox.Text = FormatInspectorNumericResult(secondaryValue.Value);
            }
            finally
            {
                _isUpdatingInspector = false;
            }

            ResetNumericInspectorValidation();
        }

        /// <summary>
        /// Uses the invariant culture with at most two decimals and no trailing zeros, so 3.14159
        /// becomes "3.14" and 7.0 becomes "7". The decimal point is always '.', whatever the user's
        /// locale.
        /// </summary>
        private static string FormatInspectorNumericResult(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
