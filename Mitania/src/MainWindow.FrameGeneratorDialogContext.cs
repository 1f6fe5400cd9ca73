/*
 * Runs the mouse controls of the 3D assembly preview, a filter that picks out distance
 * constraints, and the whole frame generator dialog. In the 3D preview, a left-button drag rotates
 * the model about Z and X, the wheel moves the camera toward or away from the origin, and reset
 * restores fixed angles and puts the camera at a distance set by the model size. In the frame
 * dialog, almost every input change goes to UpdatePreview, which shows or hides rows, parses every
 * field through the owner window, redraws the canvas and checks the layout against the machine
 * area. Dragging the text on the preview canvas writes new offset or rotation values back into the
 * text boxes. The generate handler checks the input again, builds the items, places them inside
 * the machine area and adds them after one undo snapshot.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial class AssemblyPreview3DState
        {
            /// <summary>
            /// Rotates the model while the left button is held. Each event applies only the pixel
            /// delta since the previous position, so lastMouse is moved to the current point at the
            /// end.
            /// </summary>
            internal void OnViewportMouseMove(object? sender, MouseEventArgs args)
            {
                // With no stored previous position there is nothing to take a delta from, so the
                // move is ignored.
                if (!lastMouse.HasValue)
                {
                    return;
                }
                if (!(args.LeftButton == MouseButtonState.Pressed))
                {
                    return;
                }
                Point position = args.GetPosition(viewport);
                Vector delta = position - lastMouse.Value;
                // Horizontal motion turns about Z and vertical motion tilts about X, at 0.34
                // degrees per pixel. For example, a 50 px move to the right adds 17 degrees to the
                // Z angle before it is normalized. The Y delta is subtracted, so dragging down
                // lowers the X angle.
                rotateZ.Angle = NormalizePreviewAngle(rotateZ.Angle + delta.X * 0.34);
                rotateX.Angle = NormalizePreviewAngle(rotateX.Angle - delta.Y * 0.34);
                // Every rotation step clears any pan offset, so the model is recentered from an
                // unpanned state.
                viewPan.OffsetX = 0.0;
                viewPan.OffsetY = 0.0;
                viewPan.OffsetZ = 0.0;
                lastMouse = position;
                // Recentering, the tooltip and the pair labels are refreshed after the angles
                // change so they show the new orientation.
                RecenterModel();
                UpdateRotationGizmoToolTip();
                RefreshPairLabels();
            }

            internal void OnViewportMouseWheel(object? sender, MouseWheelEventArgs args)
            {
                // Positive Delta moves the camera 10% closer to the origin and negative moves it
                // 10% farther, whatever the size of Delta. Steps compound: three notches toward
                // the model leave 0.9³ ≈ 0.729 of the distance.
                double factor = ((args.Delta > 0) ? 0.9 : 1.1);
                camera.Position = new Point3D(camera.Position.X * factor, camera.Position.Y * factor, camera.Position.Z * factor);
                // After the position is scaled, the look direction is reset to point back at the
                // origin, so the model stays centered.
                camera.LookDirection = new Vector3D(-camera.Position.X, -camera.Position.Y, -camera.Position.Z);
                RefreshPairLabels();
            }

            internal void OnResetViewClick(object? sender, RoutedEventArgs? e)
            {
                // Fixed default orientation: 62° about X, 0° about Y and -28° about Z.
                rotateX.Angle = 62.0;
                rotateY.Angle = 0.0;
                rotateZ.Angle = -28.0;
                viewPan.OffsetX = 0.0;
                viewPan.OffsetY = 0.0;
                viewPan.OffsetZ = 0.0;
                RecenterModel();
                // The camera sits behind and above the origin at distances set by size, and the
                // look direction is the exact opposite vector, so it aims at the origin. For
                // example, size 100 gives position (0, -155, 105) and direction (0, 155, -105).
                camera.Position = new Point3D(0.0, (0.0 - size) * 1.55, size * 1.05);
                camera.LookDirection = new Vector3D(0.0, size * 1.55, (0.0 - size) * 1.05);
                UpdateRotationGizmoToolTip();
                RefreshPairLabels();
            }

            internal void OnCloseClick(object? sender, RoutedEventArgs? e)
            {
                previewWindow.Close();
            }
        }

        /// <summary>
        /// Holds the values for a predicate that finds other permanent distance constraints from
        /// the same source item on the same axis.
        /// </summary>
        private sealed class DistanceConstraintFilter
        {
            /// <summary>
            /// Excluded by reference, so the constraint being checked never matches itself.
            /// </summary>
            public PinnedMeasurementAnnotation except;

            /// <summary>
            /// Compared ordinally, so ids that differ only by case do not match.
            /// </summary>
            public string sourceItemId;

            public DistanceConstraintAxis axis;

            internal bool Matches(PinnedMeasurementAnnotation measurement)
            {
                // All five conditions must hold. The && chain stops at the first false test, so
                // the axis lookup runs only for permanent distance constraints from the same
                // source.
                return !ReferenceEquals(measurement, except) && measurement.Kind == PinnedMeasurementKind.DistanceConstraint && measurement.IsPermanentDistanceConstraint && string.Equals(measurement.ConstraintSourceItemId, sourceItemId, StringComparison.Ordinal) && GetDistanceConstraintAxis(measurement.ConstraintTargetEdge) == axis;
            }
        }

        /// <summary>
        /// Bundles the frame generator dialog's controls with its temporary drag state so the
        /// handlers can share them. Parsing, drawing and item creation are left to the owner
        /// window.
        /// </summary>
        private sealed class FrameGeneratorDialogContext
        {
            public string preferredFont;

            public ComboBox holeLayoutCombo;

            public ComboBox holeKindCombo;

            public MainWindow owner;

            public TextBox widthBox;

            public TextBox heightBox;

            public TextBox innerMarginBox;

            public TextBox radiusBox;

            public TextBox decorativeInsetBox;

            public TextBox holeDiameterBox;

            public TextBox holeSlotLengthBox;

            public TextBox holeInsetBox;

            public TextBox labelBox;

            public TextBox fontSizeBox;

            public TextBox textMarginBox;

            public ComboBox fontCombo;

            public CheckBox boldCheck;

            public TextBox columnsBox;

            public TextBox rowsBox;

            public TextBox gapXBox;

            public TextBox gapYBox;

            public ComboBox shapeCombo;

            public ComboBox decorationCombo;

            public ComboBox textPositionCombo;

            public CheckBox innerWindowCheck;

            public CheckBox textCheck;

            public CheckBox integrateTextOffsetCheck;

            public TextBox textOutlineOffsetBox;

            public TextBox textOffsetXBox;

            public TextBox textOffsetYBox;

            public TextBox textRotationBox;

            public Grid radiusRow;

            public Grid innerMarginRow;

            public Grid decorativeInsetRow;

            public Grid holeKindRow;

            public Grid holeDiameterRow;

            public Grid holeSlotLengthRow;

            public Grid holeInsetRow;

            public Grid textRow;

            public Grid fontRow;

            public Grid fontSizeRow;

            public Grid textMarginRow;

            public Grid textPositionRow;

            public Grid textOutlineOffsetRow;

            public Grid textOffsetXRow;

            public Grid textOffsetYRow;

            public Grid textRotationRow;

            public TextBlock dragTextHint;

            public TextBlock validationText;

            public TextBlock previewInfo;

            public Canvas previewCanvas;

            public CheckBox centerCheck;

            public Window dialog;

            public Grid body;

            public ScrollViewer controlsScroll;

            public Border previewBorder;

            /// <summary>
            /// Set while the drag code writes several text boxes in a row. OnParameterTextChanged
            /// then skips its redraw for each box, and a single UpdatePreview runs after all the
            /// writes.
            /// </summary>
            public bool suppressFramePreviewUpdate;

            /// <summary>
            /// At most one drag mode is active at a time: mouse down sets the two flags as
            /// opposites, and ending the drag or losing capture clears both.
            /// </summary>
            public bool draggingPreviewText;

            public bool rotatingPreviewText;

            /// <summary>
            /// The press-time snapshot. Mouse moves compute new values from these start values, not
            /// by adding up per-event deltas, so the two-decimal rounding in the text boxes never
            /// builds up.
            /// </summary>
            public Point dragStartMouse;

            /// <summary>
            /// Canvas pixels per world unit at press time. Move mode turns pixel deltas into world
            /// units with this value for the whole drag.
            /// </summary>
            public double dragStartScale;

            public double dragStartTextOffsetX;

            public double dragStartTextOffsetY;

            public double dragStartTextRotationDegrees;

            /// <summary>
            /// Center of the text bounds that was hit, in world coordinates. Rotation is measured
            /// as the mouse angle around this point.
            /// </summary>
            public Point dragRotationCenterWorld;

            public double dragStartMouseAngleDegrees;

            public TextChangedEventHandler textChangedHandler;

            internal bool IsPreferredFont(string font)
            {
                // Uses current-culture, case-insensitive comparison, so a differently cased font
                // name still counts as preferred.
                return string.Equals(font, preferredFont, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// Maps the combo index to a layout. Index 0, -1 (nothing selected) and any index above
            /// 4 all become None, so the combo's item order must match these cases.
            /// </summary>
            internal FrameHoleLayout GetSelectedHoleLayout()
            {
                FrameHoleLayout layout;
                switch (holeLayoutCombo.SelectedIndex)
                {
                    case 1:
                        layout = FrameHoleLayout.FourCorners;
                        break;
                    case 2:
                        layout = FrameHoleLayout.TopPair;
                        break;
                    case 3:
                        layout = FrameHoleLayout.BottomPair;
                        break;
                    case 4:
                        layout = FrameHoleLayout.LeftRightPair;
                        break;
                    default:
                        layout = FrameHoleLayout.None;
                        break;
                }
                return layout;
            }

            /// <summary>
            /// Index 0, no selection and any out-of-range index give Circle. Items 1 and 2 are the
            /// two slot orientations.
            /// </summary>
            internal FrameHoleKind GetSelectedHoleKind()
            {
                FrameHoleKind kind;
                switch (holeKindCombo.SelectedIndex)
                {
                    case 1:
                        kind = FrameHoleKind.HorizontalSlot;
                        break;
                    case 2:
                        kind = FrameHoleKind.VerticalSlot;
                        break;
                    default:
                        kind = FrameHoleKind.Circle;
                        break;
                }
                return kind;
            }

            /// <summary>
            /// Hands the raw text and selection of every control to the owner's parser, which fills
            /// either the settings or an error. If no font is selected, Segoe UI is passed. A null
            /// IsChecked reads as false.
            /// </summary>
            internal bool TryReadSettings(out FrameGeneratorSettings settings, out string validationError)
            {
                return owner.TryReadFrameGeneratorSettings(widthBox.Text, heightBox.Text, innerMarginBox.Text, radiusBox.Text, decorativeInsetBox.Text, holeDiameterBox.Text, holeSlotLengthBox.Text, holeInsetBox.Text, labelBox.Text, fontSizeBox.Text, textMarginBox.Text, fontCombo.SelectedItem as string ?? "Segoe UI", boldCheck.IsChecked.GetValueOrDefault(), columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text, shapeCombo.SelectedIndex, decorationCombo.SelectedIndex, textPositionCombo.SelectedIndex, GetSelectedHoleLayout(), GetSelectedHoleKind(), innerWindowCheck.IsChecked.GetValueOrDefault(), textCheck.IsChecked.GetValueOrDefault(), integrateTextOffsetCheck.IsChecked.GetValueOrDefault(), textOutlineOffsetBox.Text, textOffsetXBox.Text, textOffsetYBox.Text, textRotationBox.Text, out settings, out validationError);
            }

            internal void UpdateRowVisibility()
            {
                // Shape index 1 is the only shape that shows the radius row, and decoration index
                // 0 hides the decorative inset.
                bool isRounded = shapeCombo.SelectedIndex == 1;
                bool hasDecoration = decorationCombo.SelectedIndex != 0;
                // The comparison with 0 treats the enum's zero value as "no holes". Hole layout None
                // must stay at zero for this to hold.
                bool hasHoles = GetSelectedHoleLayout() != 0;
                // Any hole kind other than the zero value counts as a slot that needs a length
                // row; this holds only while Circle is the zero value.
                bool isSlot = GetSelectedHoleKind() != 0;
                bool hasText = textCheck.IsChecked.GetValueOrDefault();
                radiusRow.Visibility = (isRounded ? Visibility.Visible : Visibility.Collapsed);
                // The inner margin row follows the inner window check box alone, not the shape.
                innerMarginRow.Visibility = (innerWindowCheck.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed);
                decorativeInsetRow.Visibility = (hasDecoration ? Visibility.Visible : Visibility.Collapsed);
                holeKindRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                holeDiameterRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                // The slot length row needs both conditions: holes present and a slot kind
                // selected.
                holeSlotLengthRow.Visibility = (hasHoles & isSlot ? Visibility.Visible : Visibility.Collapsed);
                holeInsetRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                textRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                fontRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                boldCheck.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                fontSizeRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                textMarginRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                textPositionRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                integrateTextOffsetCheck.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                // The outline offset row needs both text and integration. The integration check
                // box is itself hidden when there is no text.
                textOutlineOffsetRow.Visibility = (hasText & integrateTextOffsetCheck.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed);
                textOffsetXRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                textOffsetYRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                textRotationRow.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
                dragTextHint.Visibility = (hasText ? Visibility.Visible : Visibility.Collapsed);
            }

            /// <summary>
            /// Central refresh that almost every handler calls. Row visibility is updated first, so
            /// the rows match the current selections even when parsing then fails.
            /// </summary>
            internal void UpdatePreview()
            {
                UpdateRowVisibility();
                // When parsing fails, the canvas shows an error drawing and the summary asks for
                // corrected values. The method returns before the connection and machine-area
                // checks.
                if (!TryReadSettings(out FrameGeneratorSettings settings, out string error))
                {
                    validationText.Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 155, 155));
                    validationText.Text = error ?? string.Empty;
                    previewInfo.Text = Loc.T("Correggi i parametri per aggiornare l'anteprima.");
                    DrawFrameGeneratorPreviewError(previewCanvas, error ?? "Parametri non validi");
                    return;
                }
                // Connection is checked only when the text outline is integrated; otherwise the
                // text counts as connected.
                bool connected = !settings.IntegrateTextOffset || owner.IsIntegratedFrameTextConnected(settings, 0, 0);
                // A disconnected outline shows as a warning in an orange tone and the preview
                // still draws, but OnGenerateClick refuses to generate until the text connects.
                // When connected, the text is empty, so the red brush has no visible effect.
                validationText.Foreground = (connected ? new SolidColorBrush(Color.FromRgb(byte.MaxValue, 155, 155)) : new SolidColorBrush(Color.FromRgb(byte.MaxValue, 194, 102)));
                validationText.Text = (connected ? string.Empty : "L'offset della scritta non tocca ancora la cornice. Trascina il testo nell'anteprima finché diventa tutt'uno con il bordo.");
                owner.DrawFrameGeneratorPreview(previewCanvas, settings);
                // Content size comes from the settings, not from the drawn canvas. It must be
                // within the machine area minus 10 on each axis: a 300 × 200 area accepts up to
                // 290 × 190.
                Rect contentBounds = GetFramePreviewContentBounds(settings);
                double contentWidth = contentBounds.Width;
                double contentHeight = contentBounds.Height;
                var (machineWidth, machineHeight) = owner.GetConfiguredMachineArea();
                // Because the <= tests are negated, a NaN size also counts as not fitting and
                // produces the warning.
                string areaCheck = ((!(contentWidth <= machineWidth - 10.0) || !(contentHeight <= machineHeight - 10.0)) ? ("Attenzione: disposizione " + Fmt(contentWidth) + " × " + Fmt(contentHeight) + " mm, area macchina " + Fmt(machineWidth) + " × " + Fmt(machineHeight) + " mm") : ("Area macchina: OK (" + Fmt(machineWidth) + " × " + Fmt(machineHeight) + " mm)"));
                string areaText = areaCheck;
                string holeDescription;
                // Circle holes are described by diameter, slots by width × height, each after the
                // hole count for the chosen layout.
                if (settings.HoleLayout != 0)
                {
                    holeDescription = GetFrameHoleCount(settings.HoleLayout) + " " + ((settings.HoleKind == FrameHoleKind.Circle) ? "fori Ø " + Fmt(settings.HoleDiameter) : "asole " + Fmt(settings.HoleWidth) + " × " + Fmt(settings.HoleHeight)) + " mm";
                }
                else
                {
                    holeDescription = "senza fissaggi";
                }
                string holeText = holeDescription;
                string textDescription;
                if (!settings.HasText)
                {
                    textDescription = string.Empty;
                }
                else if (!settings.IntegrateTextOffset)
                {
                    // Without integration, only the rotation is reported. The outline offset
                    // appears only in the integrated branch.
                    textDescription = " · testo inciso, rotazione " + Fmt(settings.TextRotationDegrees) + "°";
                }
                else
                {
                    textDescription = $" · testo integrato, offset {Fmt(settings.TextOutlineOffset)} mm, rotazione {Fmt(settings.TextRotationDegrees)}°";
                }
                string textInfo = textDescription;
                // The hint names move and Shift+drag rotate, the same two modes OnPreviewMouseDown
                // chooses between, and is added only when text is enabled.
                string dragHint = (settings.HasText ? " Trascina = sposta; Maiusc + trascina = ruota." : string.Empty);
                // Shape and decoration labels are lowercased with the invariant culture so they
                // read inline in the summary sentence.
                previewInfo.Text = Loc.F("Dynamic.019", $"{settings.Columns} × {settings.Rows} · {settings.ShapeLabel.ToLowerInvariant()} {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · {settings.DecorationLabel.ToLowerInvariant()} · {holeText}{textInfo}. {areaText}. Rosso = taglio, azzurro = incisione.{dragHint}");
            }

            /// <summary>
            /// Switches between a stacked layout below 850 px width and side-by-side columns at or
            /// above it. Before the first layout pass ActualWidth is 0, so the requested Width
            /// decides.
            /// </summary>
            internal void ApplyResponsiveLayout()
            {
                if (((dialog.ActualWidth > 0.0) ? dialog.ActualWidth : dialog.Width) < 850.0)
                {
                    // Narrow mode puts the controls above and the preview below, filling the rest
                    // of the height. The second column collapses to zero, so both elements span
                    // two columns.
                    body.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
                    body.ColumnDefinitions[1].Width = new GridLength(0.0);
                    body.RowDefinitions[0].Height = GridLength.Auto;
                    body.RowDefinitions[1].Height = new GridLength(1.0, GridUnitType.Star);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 2);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                    // The controls are capped at 47% of the dialog height, kept between 230 and
                    // 350 px: a 600 px dialog gives 282, 900 gives 350, and 400 gives 230.
                    controlsScroll.MaxHeight = Math.Max(230.0, Math.Min(350.0, dialog.ActualHeight * 0.47));
                    Grid.SetColumn(previewBorder, 0);
                    Grid.SetColumnSpan(previewBorder, 2);
                    Grid.SetRow(previewBorder, 1);
                }
                else
                {
                    // Wide mode places a fixed 405 px control column beside a star-sized preview.
                    // The second row collapses and the height cap is removed.
                    body.ColumnDefinitions[0].Width = new GridLength(405.0);
                    body.ColumnDefinitions[1].Width = new GridLength(1.0, GridUnitType.Star);
                    body.RowDefinitions[0].Height = new GridLength(1.0, GridUnitType.Star);
                    body.RowDefinitions[1].Height = new GridLength(0.0);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 1);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                    controlsScroll.MaxHeight = double.PositiveInfinity;
                    Grid.SetColumn(previewBorder, 1);
                    Grid.SetColumnSpan(previewBorder, 1);
                    Grid.SetRow(previewBorder, 0);
                }
            }

            /// <summary>
            /// Shared TextChanged handler. It is skipped while a drag writes the offset or rotation
            /// boxes, because the drag handler refreshes once after those writes.
            /// </summary>
            internal void OnParameterTextChanged(object? sender, TextChangedEventArgs e)
            {
                if (!suppressFramePreviewUpdate)
                {
                    UpdatePreview();
                }
            }

            /// <summary>
            /// This and every selection or check handler below rerun the full refresh; none of them
            /// updates only part of the preview.
            /// </summary>
            internal void OnShapeSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnDecorationSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnHoleLayoutSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnHoleKindSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnFontSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnTextPositionSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnInnerWindowChecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnInnerWindowUnchecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnTextChecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnTextUnchecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnBoldChecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnBoldUnchecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnIntegrateTextOffsetChecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            internal void OnIntegrateTextOffsetUnchecked(object? sender, RoutedEventArgs e)
            {
                UpdatePreview();
            }

            /// <summary>
            /// Starts a drag only if the settings parse, text is enabled and a canvas transform
            /// exists. The mouse point is turned into world coordinates and tested against the text
            /// of each grid cell, row by row; the first hit wins.
            /// </summary>
            internal void OnPreviewMouseDown(object __, MouseButtonEventArgs args)
            {
                if (!TryReadSettings(out FrameGeneratorSettings settings, out string? _) || !settings.HasText || !TryGetFramePreviewTransform(previewCanvas, settings, out double scale, out double offsetX, out double offsetY))
                {
                    return;
                }
                Point mouse = args.GetPosition(previewCanvas);
                // Undoes the preview transform. For example, scale 2, offset (10, 20) and mouse
                // (110, 60) give world (50, 20).
                Point world = new Point((mouse.X - offsetX) / scale, (mouse.Y - offsetY) / scale);
                for (int row = 0; row < settings.Rows; row++)
                {
                    for (int column = 0; column < settings.Columns; column++)
                    {
                        // Each cell origin steps by frame size plus gap, so width 100 and gap 5
                        // put column 2 at x = 210.
                        double cellX = column * (settings.Width + settings.GapX);
                        double cellY = row * (settings.Height + settings.GapY);
                        Rect textBounds = GetFrameTextBounds(settings, cellX, cellY);
                        Point center = new Point(textBounds.Left + textBounds.Width / 2.0, textBounds.Top + textBounds.Height / 2.0);
                        // To test rotated text against an unrotated rectangle, the point is
                        // rotated by the negative text angle about the text center. Near-zero
                        // angles skip this step.
                        Point local = ((Math.Abs(settings.TextRotationDegrees) <= 0.0001) ? world : RotatePoint(world, center, 0.0 - settings.TextRotationDegrees));
                        Rect hitBounds = textBounds;
                        // The hit area grows by 7 screen pixels per side, converted to world units
                        // by dividing by scale, with the scale floored at 0.01. At scale 2 it
                        // grows 3.5 units per side.
                        hitBounds.Inflate(7.0 / Math.Max(0.01, scale), 7.0 / Math.Max(0.01, scale));
                        if (hitBounds.Contains(local))
                        {
                            // Shift at press time picks rotation, and the mode stays fixed for the
                            // whole drag even if Shift is released.
                            bool rotate = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                            draggingPreviewText = !rotate;
                            rotatingPreviewText = rotate;
                            dragStartMouse = mouse;
                            dragStartScale = scale;
                            dragStartTextOffsetX = settings.TextOffsetX;
                            dragStartTextOffsetY = settings.TextOffsetY;
                            dragStartTextRotationDegrees = settings.TextRotationDegrees;
                            dragRotationCenterWorld = center;
                            // Initial mouse angle around the text center, in degrees. Later moves
                            // subtract it to get the turn made since the press.
                            dragStartMouseAngleDegrees = Math.Atan2(world.Y - dragRotationCenterWorld.Y, world.X - dragRotationCenterWorld.X) * 180.0 / Math.PI;
                            // Capture keeps move and up events coming when the cursor leaves the
                            // canvas. If capture is lost, OnPreviewMouseCaptureLost ends the drag.
                            previewCanvas.CaptureMouse();
                            previewCanvas.Cursor = (rotate ? Cursors.Cross : Cursors.SizeAll);
                            args.Handled = true;
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the new values into the text boxes, not into the settings, so the next parse
            /// reads them the same way as typed input.
            /// </summary>
            internal void OnPreviewMouseMove(object __, MouseEventArgs args)
            {
                // A near-zero start scale would make the pixel-to-world division blow up, so such
                // a drag does nothing.
                if ((!draggingPreviewText && !rotatingPreviewText) || dragStartScale <= 0.0001)
                {
                    return;
                }
                Point mouse = args.GetPosition(previewCanvas);
                // Suppression covers both box writes in move mode, so no redraw happens with only
                // the X offset updated.
                suppressFramePreviewUpdate = true;
                try
                {
                    if (rotatingPreviewText)
                    {
                        // Rotation reads the settings and transform again on every move, while
                        // move mode uses the scale saved at press time.
                        if (!TryReadSettings(out FrameGeneratorSettings settings, out _) || !TryGetFramePreviewTransform(previewCanvas, settings, out double scale, out double offsetX, out double offsetY))
                        {
                            // This return goes through finally, so the flag is reset, but the
                            // refresh and Handled are skipped.
                            return;
                        }
                        Point world = new Point((mouse.X - offsetX) / scale, (mouse.Y - offsetY) / scale);
                        // Both the turn and the sum are normalized. For example, starting at 80°,
                        // moving to 100° with a text angle of 15° gives a turn of 20° and a
                        // rotation of 35°.
                        double deltaAngle = NormalizeFrameGeneratorSignedDegrees(Math.Atan2(world.Y - dragRotationCenterWorld.Y, world.X - dragRotationCenterWorld.X) * 180.0 / Math.PI - dragStartMouseAngleDegrees);
                        double rotation = NormalizeFrameGeneratorSignedDegrees(dragStartTextRotationDegrees + deltaAngle);
                        // Written with up to two decimals in the current culture, the same
                        // separator a user in that culture would type.
                        textRotationBox.Text = rotation.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                    }
                    else
                    {
                        // Pixel distance from the press point divided by the press scale: 40 px to
                        // the right at scale 2 adds 20 to the starting X offset.
                        double dx = (mouse.X - dragStartMouse.X) / dragStartScale;
                        double dy = (mouse.Y - dragStartMouse.Y) / dragStartScale;
                        textOffsetXBox.Text = (dragStartTextOffsetX + dx).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                        textOffsetYBox.Text = (dragStartTextOffsetY + dy).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                finally
                {
                    suppressFramePreviewUpdate = false;
                }
                // One refresh, after the flag is cleared, redraws with every value written above.
                UpdatePreview();
                args.Handled = true;
            }

            /// <summary>
            /// Does nothing when no drag is active. The flags are cleared before capture is
            /// released, so the capture-lost handler then finds them already false.
            /// </summary>
            internal void EndPreviewTextDrag()
            {
                if (draggingPreviewText || rotatingPreviewText)
                {
                    draggingPreviewText = false;
                    rotatingPreviewText = false;
                    if (previewCanvas.IsMouseCaptured)
                    {
                        previewCanvas.ReleaseMouseCapture();
                    }
                    previewCanvas.Cursor = Cursors.Arrow;
                }
            }

            internal void OnPreviewMouseUp(object? sender, MouseButtonEventArgs args)
            {
                // Marks the event handled only when a drag was active, so ordinary clicks pass
                // through.
                if (draggingPreviewText | rotatingPreviewText)
                {
                    EndPreviewTextDrag();
                    args.Handled = true;
                }
            }

            /// <summary>
            /// Capture can end without a button release. Clearing the flags and cursor here stops
            /// later moves from continuing a drag that has ended.
            /// </summary>
            internal void OnPreviewMouseCaptureLost(object? sender, MouseEventArgs e)
            {
                draggingPreviewText = false;
                rotatingPreviewText = false;
                previewCanvas.Cursor = Cursors.Arrow;
            }

            /// <summary>
            /// A new canvas size changes the preview transform, so the drawing is recomputed.
            /// </summary>
            internal void OnPreviewSizeChanged(object? sender, SizeChangedEventArgs e)
            {
                UpdatePreview();
            }

            /// <summary>
            /// The layout is switched before the redraw so the preview is drawn in its new
            /// placement.
            /// </summary>
            internal void OnDialogSizeChanged(object? sender, SizeChangedEventArgs e)
            {
                ApplyResponsiveLayout();
                UpdatePreview();
            }

            internal void OnCancelClick(object? sender, RoutedEventArgs e)
            {
                dialog.DialogResult = false;
            }

            /// <summary>
            /// Turns the preview's warnings into hard stops. A parse error, disconnected integrated
            /// text, failed geometry, empty output or oversize bounds each shows a message and
            /// leaves the dialog open.
            /// </summary>
            internal void OnGenerateClick(object? sender, RoutedEventArgs e)
            {
                if (!TryReadSettings(out FrameGeneratorSettings settings, out string? error))
                {
                    LocalizedMessageBox.Show(error ?? "Controlla i parametri della cornice.", "Generatore cornici e decorazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (settings.IntegrateTextOffset && !owner.IsIntegratedFrameTextConnected(settings, 0, 0))
                {
                    LocalizedMessageBox.Show("L'offset della scritta non è collegato alla cornice. Trascina il testo nell'anteprima finché la sagoma offset tocca il bordo della cornice.", "Generatore cornici e decorazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                List<WorkspaceItem> items;
                try
                {
                    // Any exception from item creation is reported as an invalid combination and
                    // does not propagate.
                    items = owner.CreateFrameGeneratorItems(settings);
                }
                catch
                {
                    LocalizedMessageBox.Show("La combinazione corrente di cornice e testo genera una geometria non valida. Sposta leggermente la scritta o riduci l'offset e riprova.", "Generatore cornici e decorazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (items.Count == 0)
                {
                    LocalizedMessageBox.Show("Il generatore non ha prodotto elementi validi.", "Generatore cornici e decorazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // Unlike the preview, this fit check uses the bounds of the items actually
                // created, with the same allowance of 10.
                Rect bounds = owner.GetGeneratedItemsBounds(items);
                var (machineWidth, machineHeight) = owner.GetConfiguredMachineArea();
                if (bounds.Width > machineWidth - 10.0 || bounds.Height > machineHeight - 10.0)
                {
                    LocalizedMessageBox.Show(Loc.F("Dynamic.020", $"Le cornici non entrano nell'area macchina configurata.\n\nIngombro generato: {Fmt(bounds.Width)} × {Fmt(bounds.Height)} mm\nArea macchina: {Fmt(machineWidth)} × {Fmt(machineHeight)} mm\n\nRiduci misure, copie o distanze."), "Generatore cornici e decorazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (centerCheck.IsChecked.GetValueOrDefault())
                {
                    // The check above keeps the bounds at least 10 smaller than the area, so half
                    // the slack is already at least 5. For example, area width 300 and bounds
                    // width 200 give targetX 50.
                    double targetX = Math.Max(5.0, (machineWidth - bounds.Width) / 2.0);
                    double targetY = Math.Max(5.0, (machineHeight - bounds.Height) / 2.0);
                    // Moves the group's top-left corner to the target point.
                    ShiftGeneratedItems(items, targetX - bounds.Left, targetY - bounds.Top);
                }
                else
                {
                    // Without centering, the group's top-left corner is placed at (5, 5).
                    ShiftGeneratedItems(items, 5.0 - bounds.Left, 5.0 - bounds.Top);
                }
                // The undo snapshot is taken once, before any item is added.
                owner.SaveStateForUndo("FrameGenerator_Click");
                foreach (WorkspaceItem item in items)
                {
                    owner.AddWorkspaceItem(item);
                }
                // Safe to index: the empty-list case returned earlier, so the first generated item
                // exists and becomes the selection.
                owner.SelectItem(items[0]);
                dialog.DialogResult = true;
                owner.UpdateStatus(Loc.F("FinalDynamic.060", $"Cornici / decorazioni generate: {settings.Columns} × {settings.Rows}, formato {Fmt(settings.Width)} × {Fmt(settings.Height)} mm."));
            }

            /// <summary>
            /// Runs the layout and the first preview once the dialog has been loaded.
            /// </summary>
            internal void OnDialogLoaded(object? sender, RoutedEventArgs e)
            {
                ApplyResponsiveLayout();
                UpdatePreview();
            }
        }
    }
}
