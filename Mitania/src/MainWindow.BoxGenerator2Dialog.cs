/*
 * Validates box-generator sizes and holds the event-handling contexts for several dialogs: the box
 * generator, its pattern buttons, the contour offset tool, preview point mapping, editor row
 * sizing and photo studio state. In the box generator, every control event writes into one shared
 * BoxGenerator2State and then redraws the preview from it. Guard flags stop a slider and its text
 * box from updating each other in a loop. Mouse gestures either rotate the assembly view or drag
 * dividers, holding mouse capture while they run. Generating validates the sizes first, then
 * builds the base panels, dividers and pattern holes in that order, moves them into place, saves
 * an undo state and adds them to the workspace. The offset dialog recomputes its preview after
 * every input change and parses its inputs again when applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Mitania.Localization;


namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Checks the outside box sizes before any panel is built; null when they are usable. The
        /// walls take two thicknesses from width and depth, and the height loses the bottom plus
        /// the top of a closed box, as the divider and panel builders assume.
        /// </summary>
        private string? ValidateBoxGeneratorV2(double width, double depth, double height, double thickness, double gap, double jointFit, bool openTop, bool useFingerJoints)
        {
            // Written as !(thickness > 0) so that NaN is rejected too, because every comparison
            // with NaN is false.
            if (!(thickness > 0) || !double.IsFinite(thickness))
            {
                return "Lo spessore del materiale deve essere maggiore di zero.";
            }
            // Each wall takes one thickness from both sides. With a thickness of 3, width and
            // depth must each be more than 6.
            if (!double.IsFinite(width) || !double.IsFinite(depth) || width <= thickness * 2 || depth <= thickness * 2)
            {
                return "Larghezza e profondità devono superare il doppio dello spessore del materiale.";
            }
            // An open box loses only its bottom. With a thickness of 3, a closed box needs a
            // height above 6, but an open box only needs a height above 3.
            if (!double.IsFinite(height) || height <= thickness * (openTop ? 1 : 2))
            {
                return openTop
                    ? "L'altezza deve superare lo spessore del materiale."
                    : "L'altezza deve superare il doppio dello spessore del materiale.";
            }
            // The negated form also rejects a NaN gap. A gap of zero is accepted, so panels may
            // touch.
            if (!(gap >= 0))
            {
                return "La distanza tra i pannelli non può essere negativa.";
            }
            // A compensation as large as the material would close the finger slots entirely.
            if (useFingerJoints && Math.Abs(jointFit) >= thickness)
            {
                return "La compensazione degli incastri deve restare sotto lo spessore del materiale.";
            }
            // Null only means the box sizes passed. OnGenerate checks the pattern settings
            // separately, after these checks.
            return null;
        }

        private sealed partial class BoxGenerator2DialogContext
        {
            /// <summary>
            /// The main window is used for validation, item creation, undo, selection and status
            /// output.
            /// </summary>
            public MainWindow owner;
            /// <summary>
            /// Shared by every handler in this context. The previews draw only from this state, so
            /// a control that never writes into it has no visible effect.
            /// </summary>
            public BoxGenerator2State state;
            public Window dialog;
            public Canvas previewCanvas;
            public Canvas patternPreviewCanvas;
            public Slider zoomSlider;
            public Slider patternCellSlider;
            public Slider patternWallSlider;
            public Slider patternFrameSlider;
            public TextBox patternCellBox;
            public TextBox patternWallBox;
            public TextBox patternFrameBox;
            public List<Button> patternButtons;
            /// <summary>
            /// Set while a slider or text box is written by code, so that the partner control's
            /// handler does not copy the value back.
            /// </summary>
            public bool synchronizingPatternControls;
            /// <summary>
            /// Set while SyncBox2ZoomSlider moves the slider, so that OnZoomSliderChanged ignores
            /// the event it raises.
            /// </summary>
            public bool synchronizingPreviewZoom;
            /// <summary>
            /// True only between a mouse press in assembly mode and the release or loss of the
            /// mouse.
            /// </summary>
            public bool rotatingAssemblyPreview;
            /// <summary>
            /// Pointer position at the last move. Rotation uses the difference from it, not the
            /// distance from the original press.
            /// </summary>
            public System.Windows.Point lastAssemblyPointer;
            /// <summary>
            /// "X" for the X divider list, and any other value for the Y list. Null means no
            /// divider is being dragged.
            /// </summary>
            public string draggingDividerAxis;
            /// <summary>
            /// Index into the list chosen by draggingDividerAxis. The value -1 means no divider is
            /// being dragged.
            /// </summary>
            public int draggingDividerIndex = -1;

            /// <summary>
            /// Redraws the box preview in its current mode, without reading the controls again.
            /// </summary>
            internal void RedrawBox2Preview()
            {
                DrawBox2Preview(previewCanvas, state);
            }

            /// <summary>
            /// Moves the zoom slider to the state's zoom (in percent). The flag keeps the slider's
            /// own handler from writing the value back.
            /// </summary>
            internal void SyncBox2ZoomSlider()
            {
                synchronizingPreviewZoom = true;
                // The slider works in percent, so a zoom of 1.25 shows as 125.
                zoomSlider.Value = state.PreviewZoom * 100.0;
                synchronizingPreviewZoom = false;
            }

            /// <summary>
            /// Reads the pattern fields into the state. Unreadable text leaves the state as it was
            /// and returns false, with a message only when asked; the ranges are checked later by
            /// ValidateBox2PatternState.
            /// </summary>
            internal bool TryReadBox2PatternFields(bool showMessages)
            {
                // The || chain stops at the first field that fails. No field is written to the
                // state until all three parse, so the state never holds a partial update.
                if (!MainWindow.TryParsePositive(patternCellBox.Text, out double cellSize) ||
                    !MainWindow.TryParsePositive(patternWallBox.Text, out double wallThickness) ||
                    !MainWindow.TryParsePositive(patternFrameBox.Text, out double frameWidth))
                {
                    if (showMessages)
                    {
                        Mitania.Localization.LocalizedMessageBox.Show("Controlla cella, spessore parete e cornice del pattern.", "Generatore di scatole", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return false;
                }

                state.PatternCellSize = cellSize;
                state.PatternWallThickness = wallThickness;
                state.PatternFrameWidth = frameWidth;
                return true;
            }

            /// <summary>
            /// Reads the controls into the state without messages, then redraws the preview and the
            /// pattern sample.
            /// </summary>
            internal void RefreshBox2Previews()
            {
                // The result is ignored on purpose. When the text is unreadable, the previews are
                // drawn with the last pattern values that were read successfully.
                TryReadBox2PatternFields(false);
                RedrawBox2Preview();
                DrawBox2PatternSample(patternPreviewCanvas, state);
            }

            /// <summary>
            /// Only TextBox and ComboBox get a handler; any other control passed here is left
            /// unhooked. The lambdas are anonymous, so they cannot be removed later.
            /// </summary>
            internal void HookRefreshOnChange(Control control)
            {
                if (control is TextBox textBox)
                {
                    textBox.TextChanged += (_, _) => RefreshBox2Previews();
                }
                else if (control is ComboBox comboBox)
                {
                    comboBox.SelectionChanged += (_, _) => RefreshBox2Previews();
                }
            }
            /// <summary>
            /// Each numbered box-option handler does nothing but a full refresh from the current
            /// controls.
            /// </summary>
            internal void OnBoxOptionChanged1(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnBoxOptionChanged2(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnBoxOptionChanged3(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnBoxOptionChanged4(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnBoxOptionChanged5(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnBoxOptionChanged6(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            /// <summary>
            /// Copies the slider value into its text box. Writing the text raises the text handler,
            /// which sees the flag, skips updating the slider and still refreshes. The final
            /// refresh then reads the new text into the state.
            /// </summary>
            internal void SyncPatternTextFromSlider(Slider slider, TextBox textBox)
            {
                if (synchronizingPatternControls)
                {
                    return;
                }

                synchronizingPatternControls = true;
                textBox.Text = MainWindow.Fmt(slider.Value);
                synchronizingPatternControls = false;
                RefreshBox2Previews();
            }
            /// <summary>
            /// If the guard is set or the text is not a positive number, the slider is left alone
            /// but the preview is still refreshed. For example, typing "abc" leaves the slider
            /// where it was.
            /// </summary>
            internal void SyncPatternSliderFromText(TextBox textBox, Slider slider)
            {
                if (synchronizingPatternControls || !MainWindow.TryParsePositive(textBox.Text, out double value))
                {
                    RefreshBox2Previews();
                    return;
                }

                synchronizingPatternControls = true;
                // The value is clamped to the slider's range. For a slider from 1 to 20, typing 50
                // moves the slider to 20. The slider's event then finds the flag set, so the text
                // keeps 50, and the state reads 50 from the text.
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
                synchronizingPatternControls = false;
                RefreshBox2Previews();
            }
            /// <summary>
            /// The six handlers below connect each slider/text pair to the shared sync methods in
            /// both directions.
            /// </summary>
            internal void OnPatternCellSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                SyncPatternTextFromSlider(patternCellSlider, patternCellBox);
            }
            internal void OnPatternWallSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                SyncPatternTextFromSlider(patternWallSlider, patternWallBox);
            }
            internal void OnPatternFrameSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                SyncPatternTextFromSlider(patternFrameSlider, patternFrameBox);
            }
            internal void OnPatternCellTextChanged(object sender, TextChangedEventArgs e)
            {
                SyncPatternSliderFromText(patternCellBox, patternCellSlider);
            }
            internal void OnPatternWallTextChanged(object sender, TextChangedEventArgs e)
            {
                SyncPatternSliderFromText(patternWallBox, patternWallSlider);
            }
            internal void OnPatternFrameTextChanged(object sender, TextChangedEventArgs e)
            {
                SyncPatternSliderFromText(patternFrameBox, patternFrameSlider);
            }
            /// <summary>
            /// Each numbered pattern-option handler only triggers a full refresh.
            /// </summary>
            internal void OnPatternOptionChanged1(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged2(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged3(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged4(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged5(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged6(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged7(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            internal void OnPatternOptionChanged8(object sender, RoutedEventArgs e)
            {
                RefreshBox2Previews();
            }
            /// <summary>
            /// A resize redraws only the pattern sample; it does not read the fields again.
            /// </summary>
            internal void OnPatternPreviewSizeChanged(object sender, SizeChangedEventArgs e)
            {
                DrawBox2PatternSample(patternPreviewCanvas, state);
            }
            /// <summary>
            /// After the fraction list changes, the divider count is copied from the list length so
            /// that the two stay equal. The removed segments are then pruned against the new lists
            /// before the redraw.
            /// </summary>
            internal void OnAddDividerX(object sender, RoutedEventArgs e)
            {
                AddBox2DividerFraction(state.DividerXFractions);
                state.DividersX = state.DividerXFractions.Count;
                PruneBox2RemovedDividerSegments(state);
                RefreshBox2Previews();
            }
            internal void OnRemoveDividerX(object sender, RoutedEventArgs e)
            {
                RemoveBox2DividerFraction(state.DividerXFractions);
                state.DividersX = state.DividerXFractions.Count;
                PruneBox2RemovedDividerSegments(state);
                RefreshBox2Previews();
            }
            internal void OnAddDividerY(object sender, RoutedEventArgs e)
            {
                AddBox2DividerFraction(state.DividerYFractions);
                state.DividersY = state.DividerYFractions.Count;
                PruneBox2RemovedDividerSegments(state);
                RefreshBox2Previews();
            }
            internal void OnRemoveDividerY(object sender, RoutedEventArgs e)
            {
                RemoveBox2DividerFraction(state.DividerYFractions);
                state.DividersY = state.DividerYFractions.Count;
                PruneBox2RemovedDividerSegments(state);
                RefreshBox2Previews();
            }
            /// <summary>
            /// Clears every removed segment at once, so all dividers are drawn whole again.
            /// </summary>
            internal void OnRestoreDividerSegments(object sender, RoutedEventArgs e)
            {
                state.RemovedDividerSegments.Clear();
                RefreshBox2Previews();
            }
            /// <summary>
            /// Only the mode changes here. The same state is then drawn as the assembly view
            /// instead of the divider layout.
            /// </summary>
            internal void OnShowAssemblyPreview(object sender, RoutedEventArgs e)
            {
                state.PreviewMode = Box2PreviewMode.Assembly;
                RefreshBox2Previews();
            }
            internal void OnShowDividersPreview(object sender, RoutedEventArgs e)
            {
                state.PreviewMode = Box2PreviewMode.Dividers;
                RefreshBox2Previews();
            }

            /// <summary>
            /// Returns early while SyncBox2ZoomSlider is writing the slider. Otherwise percent
            /// becomes a factor (150 becomes 1.5) and is clamped. The slider is synced again
            /// afterwards, so it shows the clamped zoom rather than the raw slider value.
            /// </summary>
            internal void OnZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                if (synchronizingPreviewZoom)
                {
                    return;
                }

                state.PreviewZoom = ClampBox2PreviewZoom(zoomSlider.Value / 100.0);
                RefreshBox2Previews();
                SyncBox2ZoomSlider();
            }
            internal void OnZoomOut(object sender, RoutedEventArgs e)
            {
                // Buttons step by 0.25, which is 25 percent, and the clamp keeps the result in
                // range.
                state.PreviewZoom = ClampBox2PreviewZoom(state.PreviewZoom - 0.25);
                RefreshBox2Previews();
                SyncBox2ZoomSlider();
            }
            internal void OnZoomIn(object sender, RoutedEventArgs e)
            {
                state.PreviewZoom = ClampBox2PreviewZoom(state.PreviewZoom + 0.25);
                RefreshBox2Previews();
                SyncBox2ZoomSlider();
            }
            internal void OnZoomReset(object sender, RoutedEventArgs e)
            {
                state.PreviewZoom = 1.0;
                RefreshBox2Previews();
                SyncBox2ZoomSlider();
            }
            internal void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
            {
                // Each wheel event moves the zoom by exactly 0.1, whatever the size of Delta; only
                // the sign of Delta is used. Marking the event handled stops it from also
                // scrolling parent elements.
                state.PreviewZoom = ClampBox2PreviewZoom(state.PreviewZoom + (e.Delta > 0 ? 0.1 : -0.1));
                RefreshBox2Previews();
                SyncBox2ZoomSlider();
                e.Handled = true;
            }
            internal void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
            {
                RedrawBox2Preview();
            }
            /// <summary>
            /// In assembly mode, a double click resets the view to a yaw of -35°, a pitch of 25°
            /// and a zoom of 1, and a single press starts a rotation. In divider mode, only an
            /// element tagged with Box2DividerPreviewTag starts a drag. Mouse capture keeps move
            /// and release events arriving even when the pointer leaves the canvas.
            /// </summary>
            internal void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (state.PreviewMode == Box2PreviewMode.Assembly)
                {
                    if (e.ClickCount >= 2)
                    {
                        state.PreviewYawDegrees = -35.0;
                        state.PreviewPitchDegrees = 25.0;
                        state.PreviewZoom = 1.0;
                        state.PreviewIsInteracting = false;
                        RefreshBox2Previews();
                        e.Handled = true;
                        return;
                    }
                    rotatingAssemblyPreview = true;
                    state.PreviewIsInteracting = true;
                    lastAssemblyPointer = e.GetPosition(previewCanvas);
                    previewCanvas.CaptureMouse();
                    e.Handled = true;
                }
                else if (e.OriginalSource is FrameworkElement { Tag: Box2DividerPreviewTag tag })
                {
                    draggingDividerAxis = tag.Axis;
                    draggingDividerIndex = tag.Index;
                    previewCanvas.CaptureMouse();
                    e.Handled = true;
                }
            }
            /// <summary>
            /// Only in divider mode, and only for tags with SegmentIndex &gt;= 0. A tag with a
            /// negative segment index does not toggle anything.
            /// </summary>
            internal void OnPreviewSegmentClick(object sender, MouseButtonEventArgs e)
            {
                if (state.PreviewMode != Box2PreviewMode.Dividers)
                {
                    return;
                }

                if (e.OriginalSource is FrameworkElement { Tag: Box2DividerPreviewTag tag } && tag.SegmentIndex >= 0)
                {
                    ToggleBox2DividerSegment(state, tag.Axis, tag.Index, tag.SegmentIndex);
                    RefreshBox2Previews();
                    e.Handled = true;
                }
            }
            internal void OnPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
            {
                if (state.PreviewMode == Box2PreviewMode.Assembly && rotatingAssemblyPreview && previewCanvas.IsMouseCaptured)
                {
                    // The rotation uses the pointer movement since the last event, and then stores
                    // the current point for the next one.
                    Point p = e.GetPosition(previewCanvas);
                    Vector d = p - lastAssemblyPointer;
                    lastAssemblyPointer = p;
                    // Yaw turns 0.48° per pixel and % keeps it between -360 and 360, so 100 px to
                    // the right adds 48°. Dragging upward (negative d.Y) raises the pitch by 0.4°
                    // per pixel, clamped to ±82°. For example, a pitch of 80 dragged up 10 px
                    // gives 84, which becomes 82.
                    state.PreviewYawDegrees = (state.PreviewYawDegrees + d.X * 0.48) % 360.0;
                    state.PreviewPitchDegrees = Math.Max(-82.0, Math.Min(82.0, state.PreviewPitchDegrees - d.Y * 0.4));
                    // During motion only the preview is redrawn, without reading the controls
                    // again. A full refresh happens on release.
                    RedrawBox2Preview();
                    e.Handled = true;
                    return;
                }

                if (state.PreviewMode == Box2PreviewMode.Dividers && draggingDividerAxis != null && draggingDividerIndex >= 0 && previewCanvas.IsMouseCaptured)
                {
                    Box2PreviewLayout layout = GetBox2PreviewLayout(previewCanvas, state);
                    Point point = e.GetPosition(previewCanvas);
                    if (draggingDividerAxis == "X")
                    {
                        // The pointer is converted to a fraction of the inner width. With InnerX
                        // 40 and InnerWidth 200, a pointer at X 140 gives 0.5. Max(1, …) avoids
                        // dividing by zero, and a pointer outside the box gives values below 0 or
                        // above 1, which are passed on as they are.
                        double fraction = (point.X - layout.InnerX) / Math.Max(1, layout.InnerWidth);
                        MoveBox2DividerFraction(state.DividerXFractions, draggingDividerIndex, fraction);
                        // The count is copied again from the list after MoveBox2DividerFraction
                        // has run.
                        state.DividersX = state.DividerXFractions.Count;
                    }
                    else
                    {
                        double fraction = (point.Y - layout.InnerY) / Math.Max(1, layout.InnerDepth);
                        MoveBox2DividerFraction(state.DividerYFractions, draggingDividerIndex, fraction);
                        state.DividersY = state.DividerYFractions.Count;
                    }

                    RedrawBox2Preview();
                    e.Handled = true;
                }
            }
            internal void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
            {
                // Only a rotation causes a full refresh on release. A divider drag has already
                // redrawn on every move.
                bool changed = rotatingAssemblyPreview;
                rotatingAssemblyPreview = false;
                state.PreviewIsInteracting = false;
                if (previewCanvas.IsMouseCaptured)
                {
                    previewCanvas.ReleaseMouseCapture();
                }

                draggingDividerAxis = null;
                draggingDividerIndex = -1;
                if (changed)
                {
                    RefreshBox2Previews();
                }

                e.Handled = true;
            }
            internal void OnPreviewLostMouse(object sender, System.Windows.Input.MouseEventArgs e)
            {
                // Returns early when no rotation or divider drag is in progress. Otherwise both
                // gestures are cleared and the preview is redrawn without the interaction state.
                if (!rotatingAssemblyPreview && draggingDividerAxis == null)
                {
                    return;
                }

                rotatingAssemblyPreview = false;
                state.PreviewIsInteracting = false;
                draggingDividerAxis = null;
                draggingDividerIndex = -1;
                RedrawBox2Preview();
            }
            internal void OnCancel(object sender, RoutedEventArgs e)
            {
                // Setting DialogResult on a modal WPF window closes it.
                dialog.DialogResult = false;
            }
            internal void OnGenerate(object sender, RoutedEventArgs e)
            {
                // The pattern fields are read with messages shown, so unreadable text stops
                // generation before anything is built.
                if (!TryReadBox2PatternFields(true))
                {
                    return;
                }

                // One joint fit is derived from kerf and tolerance. It is used both for validation
                // and for building the base panels, so the two always agree.
                double effectiveJointFit = GetEffectiveJointFitFromKerfAndTolerance(state.Kerf, state.Tolerance);
                // The box sizes are checked first. The pattern check runs only if they pass, so
                // the user sees at most one message.
                string? validationMessage = owner.ValidateBoxGeneratorV2(state.Width, state.Depth, state.Height, state.Thickness, state.Gap, effectiveJointFit, state.OpenTop, state.UseFingerJoints);
                if (validationMessage == null)
                {
                    validationMessage = ValidateBox2PatternState(state);
                }

                if (validationMessage != null)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(validationMessage, "Generatore di scatole", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                List<WorkspaceItem> generated = owner.CreateBoxGenerator2BaseItems(state.Width, state.Depth, state.Height, state.Thickness, state.Gap, state.OpenTop, state.UseFingerJoints, effectiveJointFit);
                // A separate copy of the base panels is kept, because generated has divider and
                // pattern items appended to it later.
                List<WorkspaceItem> baseObjects = generated.ToList();
                List<WorkspaceItem> dividerItems = owner.CreateBoxGenerator2DividerItems(state, baseObjects);
                // Patterns are built last, because they receive both the base panels and the
                // dividers.
                List<WorkspaceItem> patternItems = owner.CreateBoxGenerator2PatternItems(state, baseObjects, dividerItems);
                generated.AddRange(patternItems);
                generated.AddRange(dividerItems);

                Rect bounds = owner.GetGeneratedItemsBounds(generated);
                var machineArea = owner.GetConfiguredMachineArea();
                double machineMaxX = machineArea.Item1;
                double machineMaxY = machineArea.Item2;
                // A 10 mm margin on each side leaves the machine size minus 20, and never less
                // than 1. On a 400×300 area, parts 390 wide exceed the 380 limit.
                bool exceedsMachineMargin = bounds.Width > Math.Max(1.0, machineMaxX - 20.0) || bounds.Height > Math.Max(1.0, machineMaxY - 20.0);
                if (state.CenterOnMachine)
                {
                    // Centering on a 400-wide area with parts 200 wide puts the left edge at 100.
                    // Parts 390 wide would give 5, which is raised to the 10 mm minimum. Every
                    // item is then shifted by the difference from the current bounds.
                    double targetLeft = Math.Max(10.0, (machineMaxX - bounds.Width) / 2.0);
                    double targetTop = Math.Max(10.0, (machineMaxY - bounds.Height) / 2.0);
                    ShiftGeneratedItems(generated, targetLeft - bounds.Left, targetTop - bounds.Top);
                }
                else
                {
                    // Without centering, the group is moved so that its top-left corner sits at
                    // 10, 10.
                    ShiftGeneratedItems(generated, 10.0 - bounds.Left, 10.0 - bounds.Top);
                }

                // The undo state is saved before any generated item is added, so the saved
                // workspace does not contain them.
                owner.SaveStateForUndo("BoxGenerator2_Click");
                // The size warning is kept only if, after the shift, the grid check also finds
                // items outside the machine area.
                exceedsMachineMargin = exceedsMachineMargin && owner.BoxGenerator2HasItemsOutsideMachineGrid(generated);
                foreach (WorkspaceItem item in generated)
                {
                    owner.AddWorkspaceItem(item, true, true);
                }

                // The panel named exactly "Front" is selected, with an ordinal comparison. Without
                // one, the first generated item is selected, or null if the list is empty.
                WorkspaceItem? selected = generated.FirstOrDefault(item => string.Equals(item.Name, "Front", StringComparison.Ordinal)) ?? generated.FirstOrDefault();
                owner.SelectItem(selected);
                dialog.DialogResult = true;
                string warning = exceedsMachineMargin ? " Attenzione: alcuni pezzi possono uscire dalla griglia." : string.Empty;
                string patternText = state.PatternEnabled ? $" Pattern {GetBox2PatternDisplayName(state.PatternKind)}: {patternItems.Count} fori." : string.Empty;
                // The counts use only the divider numbers, not removed segments. Two X dividers
                // and one Y divider give 3 dividers and (2+1)×(1+1) = 6 compartments.
                owner.UpdateStatus(Loc.F("Dynamic.054", $"Scatola generata con {state.DividersX + state.DividersY} divisori e {(state.DividersX + 1) * (state.DividersY + 1)} scomparti.{patternText}{warning}"));
            }
        }

        /// <summary>
        /// One instance per pattern button, linking that button to the shared box context.
        /// </summary>
        private sealed class PatternButtonContext
        {
            public Button patternButton;
            public MainWindow.BoxGenerator2DialogContext boxContext;
            internal void OnPatternButtonClick(object sender, RoutedEventArgs e)
            {
                // A button whose Tag is not a Box2PatternKind does nothing when clicked.
                if (patternButton.Tag is Box2PatternKind kind)
                {
                    boxContext.state.PatternKind = kind;
                    // All buttons are updated, not just the clicked one, so that the chosen kind
                    // is the only one highlighted.
                    MainWindow.UpdateBox2PatternChoiceButtons(boxContext.patternButtons, kind, boxContext.state.PatternEnabled);
                    boxContext.RefreshBox2Previews();
                }
            }
            public PatternButtonContext()
            {
            }
        }

        private sealed class OffsetDialogContext
        {
            public MainWindow owner;
            public TextBox distanceBox;
            public Canvas previewCanvas;
            public IReadOnlyList<WorkspaceItem> selectedItems;
            public TextBlock previewStatus;
            public Button applyButton;
            public ComboBox joinCombo;
            public ComboBox directionCombo;
            public Window dialog;
            public CheckBox deleteOriginalCheckBox;
            /// <summary>
            /// An item can be offset only if it is a supported kind and it is not locked.
            /// </summary>
            internal bool CanOffset(WorkspaceItem item)
            {
                return IsOffsetSupported(item) && !owner.IsItemLocked(item);
            }
            /// <summary>
            /// Recomputes the preview from the current controls after every change.
            /// </summary>
            internal void UpdatePreview()
            {
                if (!TryParsePositiveOffsetDistance(distanceBox.Text, out double distanceMm))
                {
                    // With an unusable distance, only the originals are drawn with an empty offset
                    // list, the status turns red and Apply is disabled.
                    owner.DrawOffsetPreview(previewCanvas, selectedItems, Array.Empty<List<Point>>(), out int validCountOnly);
                    previewStatus.Text = Loc.F("Dynamic.142", $"Originali validi: {validCountOnly}. Inserisci una distanza offset maggiore di 0 mm.");
                    previewStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                    applyButton.IsEnabled = false;
                    return;
                }

                // Index 1 means Round and 2 means Bevel. Any other index, including -1 for no
                // selection, falls back to Miter.
                OffsetJoinMode join = joinCombo.SelectedIndex switch
                {
                    1 => OffsetJoinMode.Round,
                    2 => OffsetJoinMode.Bevel,
                    _ => OffsetJoinMode.Miter
                };
                bool inward = directionCombo.SelectedIndex == 1;
                // An inward offset is sent as a negative distance, so 2 mm inward becomes -2.
                List<List<Point>> offsets = owner.BuildOffsetPreviewPolygons(selectedItems, inward ? -distanceMm : distanceMm, join, out int validCount, out int warnings);
                owner.DrawOffsetPreview(previewCanvas, selectedItems, offsets, out int _);
                previewStatus.Text = warnings > 0
                    ? Loc.F("Dynamic.143", $"Anteprima: {offsets.Count}/{validCount} contorni generabili. Scartati: {warnings}. Offset forse troppo grande o tracciato non ottimale.")
                    : $"Anteprima: {offsets.Count}/{validCount} contorni generabili.";
                // Amber when some contours were discarded, otherwise a neutral grey.
                previewStatus.Foreground = warnings > 0 ? new SolidColorBrush(Color.FromRgb(250, 204, 21)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));
                // Apply stays enabled only while at least one offset contour can be built.
                applyButton.IsEnabled = offsets.Count > 0;
            }
            internal void OnCancel(object sender, RoutedEventArgs e)
            {
                dialog.DialogResult = false;
            }
            internal void OnApply(object sender, RoutedEventArgs e)
            {
                // The distance is parsed again instead of trusting the preview, because the text
                // may have changed since the last preview.
                if (!TryParsePositiveOffsetDistance(distanceBox.Text, out double distanceMm))
                {
                    LocalizedMessageBox.Show("Inserisci una distanza offset valida maggiore di 0 mm.", "Offset contorno", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                bool inward = directionCombo.SelectedIndex == 1;
                OffsetJoinMode join = joinCombo.SelectedIndex switch
                {
                    1 => OffsetJoinMode.Round,
                    2 => OffsetJoinMode.Bevel,
                    _ => OffsetJoinMode.Miter
                };
                // IsChecked == true treats an indeterminate (null) check box as not checked.
                OffsetToolResult result = owner.ApplyOffsetToSelection(selectedItems, inward ? -distanceMm : distanceMm, join, deleteOriginalCheckBox.IsChecked == true);
                // If nothing was created, a warning is shown and the dialog stays open so the user
                // can adjust the values.
                if (result.CreatedItems.Count == 0)
                {
                    LocalizedMessageBox.Show(result.WarningCount > 0
                            ? Loc.F("Dynamic.144", $"Nessun offset creato. Tracciati non validi o offset troppo grande: {result.WarningCount}.")
                            : "Nessun offset creato.",
                        "Offset contorno", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // All created contours are selected, and the first one becomes the primary
                // selection.
                owner.SetSelection(result.CreatedItems, result.CreatedItems[0]);
                owner.UpdateOperationPanelUI();
                owner.QueueSkiaWorkspaceRenderRefresh();
                owner.UpdateStatus(Loc.F("Status.089", $"Offset creato: {result.CreatedItems.Count} contorno/i. Scartati: {result.WarningCount}."));
                dialog.DialogResult = true;
            }
            internal void OnDistanceChanged(object sender, TextChangedEventArgs e)
            {
                UpdatePreview();
            }
            internal void OnJoinSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }
            internal void OnDirectionSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }
            internal void OnDeleteOriginalChanged(object sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Maps workspace points into the preview. The code subtracts the minimum, multiplies by
        /// the scale and adds a 14-unit margin.
        /// </summary>
        private sealed class PreviewPointMapper
        {
            public double minX;
            public double scale;
            public double minY;
            internal Point MapToPreview(Point point)
            {
                // With minX 50 and scale 2, a point at X 60 maps to 14 + 10 × 2 = 34.
                return new Point(14.0 + (point.X - minX) * scale, 14.0 + (point.Y - minY) * scale);
            }
        }

        private sealed class EditorRowSizer
        {
            public Grid row;
            public Control editor;
            /// <summary>
            /// The editor fills the right column, minus 2, and is never narrower than 118.
            /// </summary>
            internal void UpdateEditorWidth()
            {
                // The right column's width is the row's width minus the first column's width. A
                // 400-wide row with a 150-wide first column gives 250, so the editor becomes 248.
                double rightColumnWidth = row.ActualWidth - row.ColumnDefinitions[0].ActualWidth;
                if (double.IsNaN(rightColumnWidth) || rightColumnWidth <= 0)
                {
                    // Before layout, the measured width can be NaN or not positive. In that case
                    // the first column is assumed to be 138 wide.
                    rightColumnWidth = row.ActualWidth - 138;
                }

                if (!double.IsNaN(rightColumnWidth) && rightColumnWidth > 0)
                {
                    // A narrow result is raised to the minimum. For example, 100 − 2 = 98 becomes
                    // 118.
                    editor.Width = Math.Max(118, rightColumnWidth - 2);
                }
            }
            internal void OnRowLoaded(object sender, RoutedEventArgs e)
            {
                UpdateEditorWidth();
            }
            internal void OnRowSizeChanged(object sender, SizeChangedEventArgs e)
            {
                UpdateEditorWidth();
            }
        }

        private sealed partial class PhotoStudioDialogState
        {
            /// <summary>
            /// The settings being edited in the dialog.
            /// </summary>
            public PhotoStudioSettings working;
            public CheckBox enabledCheck;
            public CheckBox autoLevelsCheck;
            /// <summary>
            /// Each adjustment row keeps its grid, its slider and the text that shows the slider's
            /// value together.
            /// </summary>
            public (Grid Grid, Slider Slider, TextBlock ValueText) exposure;
            public (Grid Grid, Slider Slider, TextBlock ValueText) brightness;
            public (Grid Grid, Slider Slider, TextBlock ValueText) contrast;
            public (Grid Grid, Slider Slider, TextBlock ValueText) autoRefine;
            public (Grid Grid, Slider Slider, TextBlock ValueText) autoRefineClip;
            public (Grid Grid, Slider Slider, TextBlock ValueText) autoRefineTiles;
            public (Grid Grid, Slider Slider, TextBlock ValueText) shadows;
            public (Grid Grid, Slider Slider, TextBlock ValueText) highlights;
            public (Grid Grid, Slider Slider, TextBlock ValueText) inputBlack;
            public (Grid Grid, Slider Slider, TextBlock ValueText) inputWhite;
            public (Grid Grid, Slider Slider, TextBlock ValueText) outputBlack;
            public (Grid Grid, Slider Slider, TextBlock ValueText) outputWhite;
            public (Grid Grid, Slider Slider, TextBlock ValueText) midGamma;
            public (Grid Grid, Slider Slider, TextBlock ValueText) midLift;
            public (Grid Grid, Slider Slider, TextBlock ValueText) filmContrast;
            public (Grid Grid, Slider Slider, TextBlock ValueText) toneMapMid;
            public (Grid Grid, Slider Slider, TextBlock ValueText) toneMapStrength;
            public (Grid Grid, Slider Slider, TextBlock ValueText) highlightProtect;
            public (Grid Grid, Slider Slider, TextBlock ValueText) whiteProtect;
            public (Grid Grid, Slider Slider, TextBlock ValueText) denoise;
            public (Grid Grid, Slider Slider, TextBlock ValueText) localContrast;
            public (Grid Grid, Slider Slider, TextBlock ValueText) localRadius;
            public (Grid Grid, Slider Slider, TextBlock ValueText) clarity;
            public (Grid Grid, Slider Slider, TextBlock ValueText) clarityRadius;
            public (Grid Grid, Slider Slider, TextBlock ValueText) sharpenAmount;
            public (Grid Grid, Slider Slider, TextBlock ValueText) sharpenRadius;
            public (Grid Grid, Slider Slider, TextBlock ValueText) sharpenThreshold;
            public (Grid Grid, Slider Slider, TextBlock ValueText) redMix;
            public (Grid Grid, Slider Slider, TextBlock ValueText) greenMix;
            public (Grid Grid, Slider Slider, TextBlock ValueText) blueMix;
            /// <summary>
            /// A flag set while a profile is being applied.
            /// </summary>
            public bool applyingProfile;
            public DispatcherTimer previewTimer;
            public System.Threading.CancellationTokenSource previewCts;
            public int previewId;
            public Image processedImage;
            public BitmapSource source;
            public PhotoStudioAnalysisContext analysisContext;
            public TextBlock processedMeta;
            public PhotoStudioAnalysisSnapshot latestAnalysis;
            public PhotoStudioAnalysisUi analysisUi;
            public ComboBox profileCombo;
            public TextBlock profileHint;
            public Window dialog;
            public MainWindow owner;
            public BitmapSource fullSource;
            public RoutedPropertyChangedEventHandler<double> sliderValueChangedHandler;
            /// <summary>
            /// Profile names are compared without regard to case, so "Portrait" matches "portrait".
            /// </summary>
            internal bool MatchesWorkingProfile(PhotoStudioProfile p)
            {
                return string.Equals(p.Name, working.ProfileName, StringComparison.OrdinalIgnoreCase);
            }
            public PhotoStudioDialogState()
            {
            }
        }


    }
}
