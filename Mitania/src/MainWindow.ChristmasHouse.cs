/*
 * Drives the Christmas house generator dialog. Its handlers write slider, combo and text edits
 * into uiState and redraw the preview. Mouse presses on the preview canvas start one of three
 * gestures: resizing an accessory, dragging an accessory, or rotating the view. Each gesture lasts
 * while the canvas holds mouse capture and ends on mouse-up or capture loss. The static helpers
 * project house coordinates onto the canvas, map a pointer back to face coordinates and give
 * painter depth, and the scene and face-painter classes share that projection. Insert clamps every
 * accessory, builds the items, places them and adds them with an undo snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        private sealed partial class ChristmasHouseGeneratorWindow
        {
            internal void ChimneyPositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // The chimney position is kept in uiState because insertion reads it from there,
                // not from the slider.
                uiState.ChimneyPosition = chimneyPositionSlider.Value;
                QueuePreviewRefresh();
            }

            internal void RemoveSelectedAccessory_Click(object sender, RoutedEventArgs e)
            {
                var accessory = GetSelectedAccessory();
                // With no selection the click does nothing.
                if (accessory == null)
                {
                    return;
                }

                uiState.Accessories.Remove(accessory);
                // The selection id is cleared together with the removal, so no id is left pointing
                // at an accessory that is gone.
                uiState.SelectedAccessoryId = null;
                RefreshSelectionEditor();
                RefreshPreview();
            }

            internal void SelectedFaceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // While synchronizingSelectedFields is set, combo changes are not written back
                // into the accessory.
                if (synchronizingSelectedFields)
                {
                    return;
                }

                var accessory = GetSelectedAccessory();
                // Clamping needs the house settings, so a face change is dropped when the
                // measurements don't parse; the error text is discarded.
                if (accessory == null || !TryReadSettings(out var p, out _))
                {
                    return;
                }

                // A null or non-string selection keeps the current face.
                accessory.Face = selectedFaceCombo.SelectedItem as string ?? accessory.Face;
                // Faces can have different widths (GetChristmasHouseAccessoryFaceWidth takes the
                // face), so the accessory is clamped again for its new face.
                ClampChristmasHouseAccessory(accessory, p);
                RefreshSelectionEditor();
                RefreshPreview();
            }

            internal void ApplySelectedAccessoryPreview()
            {
                if (synchronizingSelectedFields)
                {
                    return;
                }

                var accessory = GetSelectedAccessory();
                if (accessory == null || !TryReadSettings(out var p, out _))
                {
                    return;
                }

                // A dimension is overwritten only when TryParsePositive succeeds; otherwise the
                // previous width or height stays.
                if (TryParsePositive(selectedWidthBox.Text, out var width))
                {
                    accessory.Width = width;
                }

                if (TryParsePositive(selectedHeightBox.Text, out var height))
                {
                    accessory.Height = height;
                }

                // Clamping runs after both dimensions are taken, so a size that was just typed is
                // fitted to the face before it is drawn.
                ClampChristmasHouseAccessory(accessory, p);
                QueuePreviewRefresh();
            }

            internal void SelectedWidthBox_TextChanged(object sender, TextChangedEventArgs e) => ApplySelectedAccessoryPreview();

            internal void SelectedHeightBox_TextChanged(object sender, TextChangedEventArgs e) => ApplySelectedAccessoryPreview();

            /// <summary>
            /// Position text only queues a redraw; it is not parsed here.
            /// </summary>
            internal void PositionBox_TextChanged(object sender, TextChangedEventArgs e) => QueuePreviewRefresh();

            internal void Body_SizeChanged(object sender, SizeChangedEventArgs e) => QueuePreviewRefresh();

            internal void PreviewZoomOutButton_Click(object sender, RoutedEventArgs e)
            {
                // Only the zoom is reset; yaw and pitch stay as they are.
                uiState.PreviewZoom = 1.0;
                RefreshPreview();
            }

            internal void PreviewResetButton_Click(object sender, RoutedEventArgs e)
            {
                // These defaults (yaw -34, pitch 23, zoom 1.0) are also used by the double-click
                // reset, so both resets give the same view.
                uiState.PreviewYawDegrees = -34;
                uiState.PreviewPitchDegrees = 23;
                uiState.PreviewZoom = 1.0;
                RefreshPreview();
            }

            internal void PreviewCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
            {
                // Each wheel event moves the zoom 0.1 in its direction, whatever the size of
                // Delta. The result is clamped to 0.55–2.5; for example, 2.45 + 0.1 = 2.55 becomes
                // 2.5.
                uiState.PreviewZoom = Math.Clamp(uiState.PreviewZoom + (e.Delta > 0 ? 0.1 : -0.1), 0.55, 2.5);
                RefreshPreview();
                // Marking the event handled stops the wheel event from bubbling to parent
                // elements.
                e.Handled = true;
            }

            internal void PreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                // The double-click test comes before the accessory hit test, so a double-click on
                // an accessory also resets the view.
                if (e.ClickCount >= 2)
                {
                    uiState.PreviewYawDegrees = -34;
                    uiState.PreviewPitchDegrees = 23;
                    uiState.PreviewZoom = 1.0;
                    RefreshPreview();
                    e.Handled = true;
                    return;
                }

                // Only elements whose Tag is a ChristmasHousePreviewAccessoryTag count as
                // accessories; any other hit, or an id that is no longer in the list, falls
                // through to rotation.
                if (e.OriginalSource is FrameworkElement src && src.Tag is ChristmasHousePreviewAccessoryTag tag)
                {
                    var accessory = uiState.Accessories.FirstOrDefault(item => item.Id == tag.AccessoryId);
                    if (accessory != null)
                    {
                        uiState.SelectedAccessoryId = accessory.Id;
                        // Both modes are cleared first so only one gesture is armed.
                        draggingAccessoryId = null;
                        resizingAccessoryId = null;
                        // A click on a resize handle arms a resize; a click on the element itself arms a drag.
                        if (tag.IsResizeHandle && hasProjection && TryReadSettings(out var settings, out _))
                        {
                            double faceWidth = GetChristmasHouseAccessoryFaceWidth(accessory.Face, settings);
                            // The anchor is the accessory corner nearest u = 0, v = 0, in
                            // millimetres, and it stays fixed while resizing. Example: CenterX 0.5
                            // on a 200 mm face with width 40 gives 100 − 20 = 80 mm.
                            resizeAnchorXmm = accessory.CenterX * faceWidth - accessory.Width * 0.5;
                            resizeAnchorYmm = accessory.CenterY * settings.WallHeight - accessory.Height * 0.5;
                            // The starting size is floored at 0.001 because the uniform resize
                            // divides by it.
                            resizeInitialWidth = Math.Max(0.001, accessory.Width);
                            resizeInitialHeight = Math.Max(0.001, accessory.Height);
                            resizingAccessoryId = accessory.Id;
                        }
                        else
                        {
                            draggingAccessoryId = accessory.Id;
                        }

                        RefreshSelectionEditor();
                        // Capturing keeps move and up events arriving at the canvas even when the
                        // pointer leaves it.
                        previewCanvas.CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                }

                // A press on empty preview space starts rotation; lastPointer is the base for the
                // first move delta.
                rotatingPreview = true;
                lastPointer = e.GetPosition(previewCanvas);
                previewCanvas.CaptureMouse();
                e.Handled = true;
            }

            internal void PreviewCanvas_MouseMove(object sender, MouseEventArgs e)
            {
                // Moves are ignored unless a gesture started on the canvas holds capture.
                if (!previewCanvas.IsMouseCaptured)
                {
                    return;
                }

                // Resize takes priority over dragging.
                if (resizingAccessoryId.HasValue && hasProjection && TryReadSettings(out var s, out _))
                {
                    var accessory = uiState.Accessories.FirstOrDefault(item => item.Id == resizingAccessoryId.Value);
                    if (accessory != null &&
                        TryMapChristmasHousePointerToFace(e.GetPosition(previewCanvas), accessory.Face, lastProjection, out var u, out var v))
                    {
                        double faceWidth = GetChristmasHouseAccessoryFaceWidth(accessory.Face, s);
                        double liveXMm = u * faceWidth;
                        double liveYMm = v * s.WallHeight;
                        // The new size is the pointer distance from the fixed anchor, floored at
                        // 0.1 mm, so moving past the anchor collapses the size instead of flipping
                        // it. Example: anchor 80 mm, pointer at u 0.7 on a 200 mm face gives 140 −
                        // 80 = 60 mm.
                        double dragW = Math.Max(0.1, liveXMm - resizeAnchorXmm);
                        double dragH = Math.Max(0.1, liveYMm - resizeAnchorYmm);
                        // Accessories of kind "Ornamento" always keep their proportions; other
                        // kinds keep them only while Shift is held.
                        bool dragUniform = string.Equals(accessory.Kind, "Ornamento", StringComparison.Ordinal) ||
                                           Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                        if (dragUniform)
                        {
                            double ratioX = dragW / Math.Max(0.001, resizeInitialWidth);
                            double ratioY = dragH / Math.Max(0.001, resizeInitialHeight);
                            // The axis whose ratio is farther from 1 sets the scale. Example:
                            // start 40×20, dragged to 60×22: ratioX 1.5 beats ratioY 1.1, so the
                            // result is 60×30.
                            double ratio = Math.Abs(ratioX - 1.0) >= Math.Abs(ratioY - 1.0) ? ratioX : ratioY;
                            // The ratio is floored at 0.05, so a uniform resize never goes below
                            // 5% of the starting size.
                            ratio = Math.Max(0.05, ratio);
                            dragW = resizeInitialWidth * ratio;
                            dragH = resizeInitialHeight * ratio;
                        }

                        accessory.Width = dragW;
                        accessory.Height = dragH;
                        // The centre is recomputed from the anchor so the anchored corner stays
                        // still. Example: anchor 80 mm plus half of 60 gives 110 / 200 = 0.55. The
                        // max(1, …) guards against a zero face width or wall height.
                        accessory.CenterX = (resizeAnchorXmm + accessory.Width * 0.5) / Math.Max(1, faceWidth);
                        accessory.CenterY = (resizeAnchorYmm + accessory.Height * 0.5) / Math.Max(1, s.WallHeight);
                        // Clamping may move or shrink the result afterwards, so the anchored
                        // corner stays fixed only while the accessory fits on the face.
                        ClampChristmasHouseAccessory(accessory, s);
                        QueuePreviewRefresh();
                    }

                    // The event is handled even when mapping fails, so a resize never turns into a
                    // rotation.
                    e.Handled = true;
                    return;
                }

                if (draggingAccessoryId.HasValue && hasProjection && TryReadSettings(out var p, out _))
                {
                    var accessory = uiState.Accessories.FirstOrDefault(item => item.Id == draggingAccessoryId.Value);
                    if (accessory != null && TryMapChristmasHousePointerToFace(e.GetPosition(previewCanvas), accessory.Face, lastProjection, out var u, out var v))
                    {
                        // The face point under the pointer becomes the centre directly, with no
                        // grab offset, so the accessory jumps to centre itself under the pointer
                        // on the first move.
                        accessory.CenterX = u;
                        accessory.CenterY = v;
                        ClampChristmasHouseAccessory(accessory, p);
                        QueuePreviewRefresh();
                    }

                    e.Handled = true;
                    return;
                }

                if (rotatingPreview)
                {
                    var point = e.GetPosition(previewCanvas);
                    var delta = point - lastPointer;
                    lastPointer = point;
                    // Yaw turns 0.48° per pixel (100 px right gives +48°). The % keeps it inside
                    // ±360 with the sign of the sum.
                    uiState.PreviewYawDegrees = (uiState.PreviewYawDegrees + delta.X * 0.48) % 360.0;
                    // Pitch turns 0.4° per pixel, moving up increases it, and it is held within
                    // ±78°.
                    uiState.PreviewPitchDegrees = Math.Clamp(uiState.PreviewPitchDegrees - delta.Y * 0.4, -78, 78);
                    QueuePreviewRefresh();
                    e.Handled = true;
                }
            }

            internal void PreviewCanvas_MouseUp(object sender, MouseButtonEventArgs e)
            {
                // All gesture flags are cleared. Releasing capture also raises LostMouseCapture,
                // so that handler's reset runs as well.
                rotatingPreview = false;
                draggingAccessoryId = null;
                resizingAccessoryId = null;
                if (previewCanvas.IsMouseCaptured)
                {
                    previewCanvas.ReleaseMouseCapture();
                }

                // A full refresh lets the editor and preview show the final values of a drag or
                // resize.
                RefreshSelectionEditor();
                RefreshPreview();
                e.Handled = true;
            }

            internal void PreviewCanvas_LostMouseCapture(object sender, MouseEventArgs e)
            {
                // Capture can be lost without a mouse-up. The gesture still ends here, but only
                // the selection editor is refreshed.
                rotatingPreview = false;
                draggingAccessoryId = null;
                resizingAccessoryId = null;
                RefreshSelectionEditor();
            }

            // Wide windows show controls on the left and the preview on the right;
            // narrow windows stack them into rows, so nothing is hidden.
            internal void RepositionControls()
            {
                // An ActualWidth of 0 (before layout) counts as wide; below 960 the layout stacks
                // into rows.
                if (dialog.ActualWidth > 0 && dialog.ActualWidth < 960)
                {
                    root.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    root.ColumnDefinitions[1].Width = new GridLength(0);
                    root.ColumnDefinitions[2].Width = new GridLength(0);
                    // The third row is added only once. Going back to wide keeps it at zero height
                    // instead of removing it.
                    if (root.RowDefinitions.Count < 3)
                        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    // In the narrow layout, controls get a fixed 310 px top row, the preview takes
                    // the remaining space, and the bottom bar sizes to content.
                    root.RowDefinitions[0].Height = new GridLength(310);
                    root.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                    root.RowDefinitions[2].Height = GridLength.Auto;

                    Grid.SetRow(controlsScroll, 0);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 1);
                    Grid.SetRow(previewBorder, 1);
                    Grid.SetColumn(previewBorder, 0);
                    Grid.SetColumnSpan(previewBorder, 1);
                    Grid.SetRow(bottomGrid, 2);
                    Grid.SetColumn(bottomGrid, 0);
                    Grid.SetColumnSpan(bottomGrid, 1);
                }
                else
                {
                    // In the wide layout, controls sit in a 390 px column with an 8 px gap; the
                    // bottom bar spans all three columns below.
                    root.ColumnDefinitions[0].Width = new GridLength(390);
                    root.ColumnDefinitions[1].Width = new GridLength(8);
                    root.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    root.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    root.RowDefinitions[1].Height = GridLength.Auto;
                    if (root.RowDefinitions.Count >= 3)
                        root.RowDefinitions[2].Height = new GridLength(0);

                    Grid.SetRow(controlsScroll, 0);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 1);
                    Grid.SetRow(previewBorder, 0);
                    Grid.SetColumn(previewBorder, 2);
                    Grid.SetColumnSpan(previewBorder, 1);
                    Grid.SetRow(bottomGrid, 1);
                    Grid.SetColumn(bottomGrid, 0);
                    Grid.SetColumnSpan(bottomGrid, 3);
                }

                // The preview area changes size with the layout, so it is redrawn.
                QueuePreviewRefresh();
            }

            internal void Dialog_SizeChanged(object sender, SizeChangedEventArgs e)
            {
                RepositionControls();
            }

            internal void Dialog_Loaded(object sender, RoutedEventArgs e)
            {
                // Layout is set first so the first preview draws in its final area.
                RepositionControls();
                RefreshSelectionEditor();
                RefreshPreview();
            }

            internal void CancelChristmasHouse_Click(object sender, RoutedEventArgs e)
            {
                // Setting DialogResult to false closes a modally shown dialog as cancelled.
                dialog.DialogResult = false;
            }

            internal void InsertChristmasHouse_Click(object sender, RoutedEventArgs e)
            {
                if (!TryReadSettings(out var settings, out var error))
                {
                    // A null error falls back to a generic message.
                    Mitania.Localization.LocalizedMessageBox.Show(error ?? "Controlla le misure della casetta.", "Generatore casetta natalizia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Every accessory is re-clamped because the measurements may have changed since it
                // was placed.
                foreach (var accessory in uiState.Accessories)
                {
                    ClampChristmasHouseAccessory(accessory, settings);
                }

                // Items are built in this order: house panels, wall accessories, then the optional
                // chimney.
                var items = owner.CreateChristmasHouseGeneratorItems(settings);
                AddChristmasHousePlacedAccessories(items, settings, uiState.Accessories);
                if (uiState.IncludeChimney)
                {
                    AddChristmasHouseGeneratedChimney(items, settings, uiState.ChimneyPosition);
                }
                // If placement fails, nothing is added and the dialog stays open.
                if (!owner.TryPlaceGeneratedItems(items, centerCheck.IsChecked == true, "Generatore casetta natalizia"))
                {
                    return;
                }

                // The undo snapshot is taken after placement succeeds and before any item is
                // added.
                owner.SaveStateForUndo("ChristmasHouseGenerator_Click");
                foreach (var item in items)
                {
                    owner.AddWorkspaceItem(item, true, true);
                }

                // The front panel is found by name, with the first item as fallback, so the item
                // list must not be empty.
                var front = items.FirstOrDefault(item => string.Equals(item.Name, "Casetta - fronte", StringComparison.Ordinal)) ?? items[0];
                owner.SelectItem(front);
                dialog.DialogResult = true;
                // The panel count in the message is fixed at 7; the element count is the accessory
                // count.
                owner.UpdateStatus(Loc.F("Dynamic.082", $"Casetta natalizia generata: 7 pannelli, {uiState.Accessories.Count} elementi parete{(uiState.IncludeChimney ? " e comignolo 3D" : string.Empty)}."));
            }
        }

        // The same turn as the preview scene: centred on the middle of the house, yaw then pitch,
        // screen Y growing downward.
        private static Point ProjectChristmasHousePreviewPoint(ChristmasHousePreviewProjection projection, double x, double y, double z)
        {
            // Coordinates are shifted to the middle of the body and roof so turning happens around
            // the house centre.
            x -= projection.Width * 0.5;
            y -= projection.Depth * 0.5;
            z -= (projection.WallHeight + projection.RoofHeight) * 0.5;
            // Yaw rotates in the ground plane. With yaw 0, screenX is x and the rotated depth is
            // y.
            double screenX = projection.CosYaw * x - projection.SinYaw * y;
            double rotatedDepth = projection.SinYaw * x + projection.CosYaw * y;
            // Pitch mixes depth and height into screen height. The result is subtracted from
            // OffsetY because canvas Y grows downward.
            double screenY = projection.SinPitch * rotatedDepth + projection.CosPitch * z;
            return new Point(projection.OffsetX + screenX * projection.Scale, projection.OffsetY - screenY * projection.Scale);
        }

        // Inverse of the face placement: u runs along the face as seen from outside the house, v
        // down the wall (1 at the base), so a pointer over the face gives the accessory centre it
        // should take. The projection is orthographic, so the face maps affinely to the screen;
        // false when the face is seen edge-on.
        private static bool TryMapChristmasHousePointerToFace(Point pointer, string face, ChristmasHousePreviewProjection projection, out double u, out double v)
        {
            // At gives the 3D point for face coordinates; an unrecognised face name, including the
            // front, falls to the wall at y = 0.
            double w = projection.Width, d = projection.Depth, h = projection.WallHeight;
            (double X, double Y, double Z) At(double fu, double fv) => face switch
            {
                "Retro" => ((1 - fu) * w, d, (1 - fv) * h),
                "Lato sinistro" => (0, (1 - fu) * d, (1 - fv) * h),
                "Lato destro" => (w, fu * d, (1 - fv) * h),
                _ => (fu * w, 0, (1 - fv) * h)
            };
            Point Screen((double X, double Y, double Z) p) => ProjectChristmasHousePreviewPoint(projection, p.X, p.Y, p.Z);
            // Three projected points give the face origin and its u and v screen axes, which
            // define the affine map.
            var origin = Screen(At(0, 0));
            var alongU = Screen(At(1, 0)) - origin;
            var alongV = Screen(At(0, 1)) - origin;
            var target = pointer - origin;
            // This is Cramer's rule on the 2×2 system target = u·alongU + v·alongV. A near-zero
            // determinant means the face is seen edge-on.
            double determinant = alongU.X * alongV.Y - alongU.Y * alongV.X;
            u = v = 0;
            if (Math.Abs(determinant) < 1e-6)
                return false;
            u = (target.X * alongV.Y - target.Y * alongV.X) / determinant;
            v = (alongU.X * target.Y - alongU.Y * target.X) / determinant;
            // u and v are not limited to 0–1, so a pointer off the face gives values outside that
            // range for the caller to clamp.
            return double.IsFinite(u) && double.IsFinite(v);
        }

        // Larger values lie farther from the viewer, so layers are painted from the highest depth
        // down.
        private static double GetChristmasHousePreviewDepth(ChristmasHousePreviewProjection projection, double x, double y, double z)
        {
            // The same centring as the projection is used, so depth and screen position refer to
            // the same rotated frame.
            x -= projection.Width * 0.5;
            y -= projection.Depth * 0.5;
            z -= (projection.WallHeight + projection.RoofHeight) * 0.5;
            double rotatedDepth = projection.SinYaw * x + projection.CosYaw * y;
            // Depth is the rotated depth tilted by pitch, the component orthogonal to screen
            // height in the projection.
            return projection.CosPitch * rotatedDepth - projection.SinPitch * z;
        }

        /// <summary>
        /// Holds one preview pass: trig values, the projection, an edge brush and the layers it
        /// collects. Rotate matches Project only while totalH equals WallHeight + RoofHeight and
        /// the trig fields equal the projection's. Rotate returns unscaled, Y-down offsets without
        /// OffsetX/OffsetY.
        /// </summary>
        private sealed class ChristmasHousePreviewScene
        {
            public double width;
            public double depth;
            public double totalH;
            public double cosYaw;
            public double sinYaw;
            public double sinPitch;
            public double cosPitch;
            public ChristmasHousePreviewProjection projection;
            public List<ChristmasHousePreviewLayer> layers;
            public Brush edge;
            public ChristmasHouseGeneratorUiState uiState;

            internal (double X, double Y) Rotate(double x, double y, double z)
            {
                x -= width * 0.5;
                y -= depth * 0.5;
                z -= totalH * 0.5;
                double screenX = cosYaw * x - sinYaw * y;
                double rotatedDepth = sinYaw * x + cosYaw * y;
                double screenY = sinPitch * rotatedDepth + cosPitch * z;
                return (screenX, -screenY);
            }

            internal Point Project(double x, double y, double z)
            {
                return ProjectChristmasHousePreviewPoint(projection, x, y, z);
            }

            internal double Depth(double x, double y, double z)
            {
                return GetChristmasHousePreviewDepth(projection, x, y, z);
            }

            /// <summary>
            /// The array must be non-empty, because Average throws on an empty sequence.
            /// </summary>
            internal double AverageDepth((double X, double Y, double Z)[] pts)
            {
                return pts.Average(pt => Depth(pt.X, pt.Y, pt.Z));
            }

            /// <summary>
            /// Each polygon is projected now and stored with its vertices' average depth, which
            /// sets its order in painting.
            /// </summary>
            internal void AddLayer(Brush fill, (double X, double Y, double Z)[] pts)
            {
                layers.Add(new ChristmasHousePreviewLayer
                {
                    Points = pts.Select(pt => Project(pt.X, pt.Y, pt.Z)).ToList(),
                    Fill = fill,
                    Stroke = edge,
                    StrokeThickness = 1.15,
                    Depth = AverageDepth(pts)
                });
            }

            internal bool IsSelectedAccessory(ChristmasHouseAccessoryPlacement item)
            {
                // Callers must check SelectedAccessoryId first, since .Value throws when no
                // accessory is selected.
                return item.Id == uiState.SelectedAccessoryId.Value;
            }
        }

        /// <summary>
        /// Adds polygons straight to the canvas in call order, with no depth sorting, using one
        /// shared fill and stroke.
        /// </summary>
        private sealed class ChristmasHousePreviewFacePainter
        {
            public Canvas canvas;
            public ChristmasHousePreviewProjection projection;
            public Brush fill;
            public Brush stroke;

            internal void DrawFace((double X, double Y, double Z)[] pts)
            {
                var polygon = new Polygon
                {
                    Points = new PointCollection(pts.Select(pt => ProjectChristmasHousePreviewPoint(projection, pt.X, pt.Y, pt.Z)))
                };
                polygon.Fill = fill;
                polygon.Stroke = stroke;
                polygon.StrokeThickness = 1.2;
                // With hit testing off, a click over the polygon reaches the elements beneath it,
                // so it does not hide accessory tags or the canvas.
                polygon.IsHitTestVisible = false;
                canvas.Children.Add(polygon);
            }
        }

        private sealed partial class ClockGeneratorDialogState
        {
            /// <summary>
            /// Holds references to the clock generator's controls and the shared handlers attached
            /// to them, so one state object can read every field.
            /// </summary>
            public string preferredFont;
            public TextBox widthBox;
            public ComboBox shapeCombo;
            public TextBox heightBox;
            public TextBox radiusBox;
            public TextBox centerHoleBox;
            public TextBox markerInsetBox;
            public TextBox hourLengthBox;
            public TextBox minuteLengthBox;
            public TextBox markerThicknessBox;
            public TextBox numberHeightBox;
            public TextBox outerRingInsetBox;
            public TextBox innerRingInsetBox;
            public TextBox centerRingDiameterBox;
            public TextBox hangerDiameterBox;
            public TextBox hangerInsetBox;
            public TextBox mechanismWidthBox;
            public TextBox mechanismHeightBox;
            public TextBox labelHeightBox;
            public TextBox columnsBox;
            public TextBox rowsBox;
            public TextBox gapXBox;
            public TextBox gapYBox;
            public TextBox previewTimeBox;
            public CheckBox hangerHoleCheck;
            public CheckBox mechanismGuideCheck;
            public ComboBox dialCombo;
            public CheckBox minuteTicksCheck;
            public ComboBox fontCombo;
            public CheckBox boldNumbersCheck;
            public CheckBox radialNumbersCheck;
            public CheckBox outerRingCheck;
            public CheckBox innerRingCheck;
            public CheckBox centerRingCheck;
            public TextBox upperTextBox;
            public TextBox lowerTextBox;
            public CheckBox showHandsCheck;
            public Grid heightRow;
            public Grid radiusRow;
            public TextBlock validationText;
            public Canvas previewCanvas;
            public TextBlock previewInfo;
            public Button generateButton;
            public MainWindow owner;
            public Window dialog;
            public Grid body;
            public ScrollViewer controlsScroll;
            public Border previewBorder;
            public CheckBox centerCheck;
            public TextChangedEventHandler textChangedHandler;
            public SelectionChangedEventHandler selectionChangedHandler;
            public RoutedEventHandler optionChangedHandler;
            public RoutedEventHandler actionHandler;

            internal bool IsPreferredFont(string font)
            {
                // The comparison uses the current culture and ignores case, and a null
                // preferredFont matches only a null font.
                return string.Equals(font, preferredFont, StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}
