/*
 * Builds and drives two overlays on WorkspaceCanvas: a measurement crosshair with its guide lines,
 * markers and info badge, and a rubber-band selection rectangle. Each overlay's elements are
 * created lazily once, added to the canvas with fixed Z-indices above the drawing, and later only
 * moved and restyled. The selection box runs Begin, then Update on each move, then End: Begin
 * records the anchor and captures the mouse, Update resizes and recolours the rectangle, and End
 * hides it and sends the final rectangle either to polyline node selection or to item selection.
 * Item selection filters visible, unlocked items through a bounds test and then a test against
 * each item's transformed, stroke-widened geometry, falling back to bounds-only tests when no
 * geometry is available or building it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the measurement overlay elements and adds them to the canvas. Every element
        /// starts collapsed and has hit testing off, so none of them can take mouse input meant for
        /// the canvas underneath.
        /// </summary>
        private void InitializeMeasurementOverlay()
        {
            // Only _measureLine is checked as the "already built" flag, so a second call adds no
            // duplicate children, even if some other field is still null.
            if (_measureLine is not null)
            {
                return;
            }

            _measureHorizontalGuideLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(85, 165, 255)),
                StrokeThickness = 0.7,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            _measureVerticalGuideLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(119, 208, 168)),
                StrokeThickness = 0.7,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            _measureLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(255, 200, 84)),
                StrokeThickness = 1.4,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            // With zero width, height and stroke, the markers draw nothing even when made visible;
            // this method never gives them a size.
            _measureStartMarker = new Ellipse
            {
                Width = 0,
                Height = 0,
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb(215, 255, 207, 94)),
                StrokeThickness = 0,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            _measureEndMarker = new Ellipse
            {
                Width = 0,
                Height = 0,
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb(225, 106, 190, 255)),
                StrokeThickness = 0,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };


            _measureCursorHorizontalLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromArgb(235, 116, 205, 255)),
                StrokeThickness = 0.8,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            _measureCursorVerticalLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromArgb(235, 116, 205, 255)),
                StrokeThickness = 0.8,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            _measureInfoTextBlock = new TextBlock
            {
                Text = string.Empty,
                IsHitTestVisible = false
            };

            // The badge wraps the text block, so showing or hiding the badge shows or hides the
            // text with it.
            _measureInfoBadge = new Border
            {
                Child = _measureInfoTextBlock,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            // The label style is applied once here, using the zoom scale in effect when the
            // overlay is first built.
            ApplyWorkspaceOverlayLabelStyle(_measureInfoBadge, _measureInfoTextBlock, GetWorkspaceZoomScale(), compensateForWorkspaceZoom: true, prominent: false);

            // Z order from bottom to top: the guides (4000), the measure line (4001), the markers
            // (4002), the badge (4003) and the cursor crosshair (4010). The selection box uses
            // 3999, so it sits below all of these.
            Panel.SetZIndex(_measureHorizontalGuideLine, 4000);
            Panel.SetZIndex(_measureVerticalGuideLine, 4000);
            Panel.SetZIndex(_measureLine, 4001);
            Panel.SetZIndex(_measureStartMarker, 4002);
            Panel.SetZIndex(_measureEndMarker, 4002);
            Panel.SetZIndex(_measureCursorHorizontalLine, 4010);
            Panel.SetZIndex(_measureCursorVerticalLine, 4010);            
            Panel.SetZIndex(_measureInfoBadge, 4003);

            // Where two elements share a Z-index, such as the two guides, the two markers or the
            // two cursor arms, the order of insertion here decides which one is drawn on top.
            WorkspaceCanvas.Children.Add(_measureHorizontalGuideLine);
            WorkspaceCanvas.Children.Add(_measureVerticalGuideLine);
            WorkspaceCanvas.Children.Add(_measureLine);
            WorkspaceCanvas.Children.Add(_measureStartMarker);
            WorkspaceCanvas.Children.Add(_measureEndMarker);            
            WorkspaceCanvas.Children.Add(_measureCursorHorizontalLine);
            WorkspaceCanvas.Children.Add(_measureCursorVerticalLine);            
            WorkspaceCanvas.Children.Add(_measureInfoBadge);
        }

        /// <summary>
        /// The manual crosshair is used only with the Measure tool while no automatic line, direct
        /// angle or distance-constraint pick is running. Each of those modes turns the crosshair
        /// off.
        /// </summary>
        private bool IsManualMeasurementPointerActive()
        {
            return _currentTool == WorkspaceTool.Measure
                && !_automaticLineMeasurementActive
                && !_directAngleMeasurementActive
                && !_distanceConstraintPickActive;
        }

        /// <summary>
        /// Resolves the pointer position in three steps: snap the raw canvas point, apply the axis
        /// lock, then draw the crosshair at the result. It hides the crosshair instead whenever the
        /// manual pointer is not active.
        /// </summary>
        private void UpdateManualMeasurementPointer(Point rawCanvasPoint)
        {
            if (!IsManualMeasurementPointerActive())
            {
                HideManualMeasurementPointer();
                return;
            }

            // The Alt state is read from the keyboard at the moment of the call and passed to the
            // snap lookup as its flag.
            var snap = GetMeasurementCanvasSnap(rawCanvasPoint, Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));

            var measurementPoint = snap;

            // The axis lock runs after snapping, so the final point can move away from the snap
            // target. This is why the check below is needed.
            var axisLockedPoint = ApplyMeasurementAxisLock(measurementPoint.Point);

            // The snap kind is kept only if axis locking moved the point by at most
            // 0.0005. Otherwise the crosshair no longer sits on the snapped
            // point, so it shows the unsnapped colour.
            var pointerSnap = (axisLockedPoint - measurementPoint.Point).Length <= 0.0005
                ? measurementPoint.Kind
                : CadSnapKind.None;

            UpdateManualMeasurementPointerResolved(axisLockedPoint, pointerSnap);
        }

        /// <summary>
        /// Draws the crosshair at an already resolved point, coloured by whether it snapped.
        /// </summary>
        private void UpdateManualMeasurementPointerResolved(Point point, CadSnapKind kind)
        {
            // The overlay is built on first use. The second null check covers the case where the
            // overlay already exists but the cursor arms are still null, because the builder then
            // returns without creating them.
            if (_measureCursorHorizontalLine is null || _measureCursorVerticalLine is null)
            {
                InitializeMeasurementOverlay();
            }

            if (_measureCursorHorizontalLine is null || _measureCursorVerticalLine is null)
            {
                return;
            }

            // Dividing by the zoom keeps the crosshair the same size on screen. For example, at
            // zoom 2 each arm is 2.75 canvas units long, which is 5.5 on screen. The 0.000001
            // floor stops a zero zoom from causing a division by zero.
            double zoomScale = Math.Max(0.000001, GetWorkspaceZoomScale());
            double radiusMm = 5.5 / zoomScale;
            double thicknessMm = 0.72 / zoomScale;

            // The crosshair is translucent grey when nothing snapped and bright blue when a snap
            // kind remains. A new brush is made on every call, and freezing it makes it immutable
            // so WPF need not track changes to it.
            var brush = new SolidColorBrush(kind == CadSnapKind.None
                ? Color.FromArgb(205, 205, 214, 224)
                : Color.FromArgb(245, 86, 196, 255));
            brush.Freeze();

            _measureCursorHorizontalLine.Stroke = brush;
            _measureCursorVerticalLine.Stroke = brush;
            _measureCursorHorizontalLine.StrokeThickness = thicknessMm;
            _measureCursorVerticalLine.StrokeThickness = thicknessMm;

            // Each arm spans the radius on both sides of the point. For example, the point (10,
            // 20) with radius 5.5 gives a horizontal arm from (4.5, 20) to (15.5, 20).
            _measureCursorHorizontalLine.X1 = point.X - radiusMm;
            _measureCursorHorizontalLine.Y1 = point.Y;
            _measureCursorHorizontalLine.X2 = point.X + radiusMm;
            _measureCursorHorizontalLine.Y2 = point.Y;

            _measureCursorVerticalLine.X1 = point.X;
            _measureCursorVerticalLine.Y1 = point.Y - radiusMm;
            _measureCursorVerticalLine.X2 = point.X;
            _measureCursorVerticalLine.Y2 = point.Y + radiusMm;

            _measureCursorHorizontalLine.Visibility = Visibility.Visible;
            _measureCursorVerticalLine.Visibility = Visibility.Visible;

            // Replace the native arrow with a manual crosshair while selecting a point.
            Mouse.OverrideCursor = Cursors.None;
        }

        /// <summary>
        /// Collapses only the two cursor arms. The guides, markers and badge keep their current
        /// visibility, and Mouse.OverrideCursor is left as it was last set.
        /// </summary>
        private void HideManualMeasurementPointer()
        {
            if (_measureCursorHorizontalLine is not null)
            {
                _measureCursorHorizontalLine.Visibility = Visibility.Collapsed;
            }

            if (_measureCursorVerticalLine is not null)
            {
                _measureCursorVerticalLine.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Creates the selection rectangle once, with _selectionBoxVisual as the "already built"
        /// flag.
        /// </summary>
        private void InitializeSelectionBoxOverlay()
        {
            if (_selectionBoxVisual is not null)
            {
                return;
            }

            _selectionBoxVisual = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(96, 180, 255)),
                Fill = new SolidColorBrush(Color.FromArgb(38, 96, 180, 255)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            Panel.SetZIndex(_selectionBoxVisual, 3999);
            WorkspaceCanvas.Children.Add(_selectionBoxVisual);
        }

        /// <summary>
        /// Starts a drag. It stores the anchor point and the keep-selection flag that End reads
        /// later, then switches the interaction mode.
        /// </summary>
        private void BeginSelectionBox(Point canvasPoint, bool keepExistingSelection)
        {
            if (_selectionBoxVisual is null)
            {
                InitializeSelectionBoxOverlay();
            }

            _selectionBoxStartCanvasPoint = canvasPoint;
            _selectionBoxKeepExistingSelection = keepExistingSelection;
            _interactionMode = WorkspaceInteractionMode.SelectionBox;

            // Drawing at once shows a zero-size box at the anchor, and it applies the correct
            // style before the first mouse move.
            UpdateSelectionBox(canvasPoint);

            // Capturing the mouse keeps move and release events coming to the canvas even when the
            // pointer leaves it during the drag.
            WorkspaceCanvas.CaptureMouse();
            Mouse.OverrideCursor = Cursors.Cross;
        }

        /// <summary>
        /// Turns the anchor and the current point into left, top, width and height, so a drag in
        /// any direction gives a positive size. For example, anchor (50, 40) and current point (20,
        /// 70) give left 20, top 40, width 30 and height 30.
        /// </summary>
        private void UpdateSelectionBox(Point canvasPoint)
        {
            if (_selectionBoxVisual is null)
            {
                return;
            }

            var left = Math.Min(_selectionBoxStartCanvasPoint.X, canvasPoint.X);
            var top = Math.Min(_selectionBoxStartCanvasPoint.Y, canvasPoint.Y);
            var width = Math.Abs(canvasPoint.X - _selectionBoxStartCanvasPoint.X);
            var height = Math.Abs(canvasPoint.Y - _selectionBoxStartCanvasPoint.Y);

            // Dragging to the left shows the crossing style, except with the Nodes tool, where the
            // preview always keeps the window style.
            var crossingSelection = _currentTool != WorkspaceTool.Nodes && canvasPoint.X < _selectionBoxStartCanvasPoint.X;

            UpdateSelectionBoxAppearance(crossingSelection);
            // A stroke of 1/zoom stays about one screen unit thick. The 0.05 floor limits the
            // stroke to at most 20 canvas units when zoomed far out.
            _selectionBoxVisual.StrokeThickness = 1.0 / Math.Max(0.05, GetWorkspaceZoomScale());

            Canvas.SetLeft(_selectionBoxVisual, left);
            Canvas.SetTop(_selectionBoxVisual, top);
            _selectionBoxVisual.Width = width;
            _selectionBoxVisual.Height = height;
            _selectionBoxVisual.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Crossing uses green with a dashed outline, and window uses blue with a solid outline. A
        /// brush is replaced only when its colour differs, so most mouse moves create no new
        /// brushes, while the dash array is set on every call.
        /// </summary>
        private void UpdateSelectionBoxAppearance(bool crossingSelection)
        {
            if (_selectionBoxVisual is null)
            {
                return;
            }

            var strokeColor = crossingSelection
                ? Color.FromRgb(78, 205, 130)
                : Color.FromRgb(96, 180, 255);
            var fillColor = crossingSelection
                ? Color.FromArgb(38, 78, 205, 130)
                : Color.FromArgb(38, 96, 180, 255);

            if (_selectionBoxVisual.Stroke is not SolidColorBrush strokeBrush || strokeBrush.Color != strokeColor)
            {
                _selectionBoxVisual.Stroke = new SolidColorBrush(strokeColor);
            }

            if (_selectionBoxVisual.Fill is not SolidColorBrush fillBrush || fillBrush.Color != fillColor)
            {
                _selectionBoxVisual.Fill = new SolidColorBrush(fillColor);
            }

            _selectionBoxVisual.StrokeDashArray = crossingSelection ? new DoubleCollection { 4, 2 } : null;
        }

        /// <summary>
        /// Ends the drag. It builds the same normalised rectangle from the anchor and the release
        /// point, hides the box, and sends the rectangle on to be applied.
        /// </summary>
        private void EndSelectionBox(Point canvasPoint)
        {
            if (_selectionBoxVisual is null)
            {
                return;
            }

            var rect = new Rect(
                new Point(
                    Math.Min(_selectionBoxStartCanvasPoint.X, canvasPoint.X),
                    Math.Min(_selectionBoxStartCanvasPoint.Y, canvasPoint.Y)),
                new Point(
                    Math.Max(_selectionBoxStartCanvasPoint.X, canvasPoint.X),
                    Math.Max(_selectionBoxStartCanvasPoint.Y, canvasPoint.Y)));

            // Here crossing depends only on the drag direction, whatever the tool. The node path
            // does not use it.
            var crossingSelection = canvasPoint.X < _selectionBoxStartCanvasPoint.X;

            _selectionBoxVisual.Visibility = Visibility.Collapsed;

            // Node box selection applies only while the Nodes tool is active and the primary
            // selected item is a polyline. Every other case selects whole items.
            if (_currentTool == WorkspaceTool.Nodes && _selectedItem is not null && _selectedItem.Kind == WorkspaceItemKind.Polyline)
            {
                ApplyNodeSelectionBox(rect, _selectionBoxKeepExistingSelection);
            }
            else
            {
                ApplySelectionBoxSelection(rect, _selectionBoxKeepExistingSelection, crossingSelection);
            }

            // The flag is cleared so that the next drag keeps the existing selection only if Begin
            // sets it again.
            _selectionBoxKeepExistingSelection = false;
        }

        /// <summary>
        /// Selects the nodes of the selected polyline that lie inside the rectangle. It either adds
        /// them to the current node selection or replaces it, then refreshes the visuals, the Skia
        /// render and the status text.
        /// </summary>
        private void ApplyNodeSelectionBox(Rect selectionRect, bool keepExistingSelection)
        {
            if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Polyline)
            {
                return;
            }

            // A box under 2 units in both width and height counts as a click, which clears the
            // node selection unless keeping is requested. A box 1 wide and 50 tall still counts as
            // a drag.
            if (selectionRect.Width < 2 && selectionRect.Height < 2)
            {
                if (!keepExistingSelection)
                {
                    ClearNodeSelection();
                    RefreshSelectionVisuals();
                    QueueSkiaWorkspaceRenderRefresh();
                    UpdateStatus("Nodi: nessun nodo selezionato.");
                }

                return;
            }

            // The points are in absolute canvas coordinates, so they can be compared directly with
            // the canvas-space rectangle. Rect.Contains counts points that lie on an edge as
            // inside.
            var absolute = GetAbsolutePolylinePoints(_selectedItem);
            var indices = new List<int>();

            for (var i = 0; i < absolute.Count; i++)
            {
                if (selectionRect.Contains(absolute[i]))
                {
                    indices.Add(i);
                }
            }

            if (!keepExistingSelection)
            {
                _selectedNodeIndices.Clear();
            }

            foreach (var index in indices)
            {
                _selectedNodeIndices.Add(index);
            }

            // After merging, the indices are normalised against the polyline's point count.
            NormalizeSelectedNodeIndices(absolute.Count);
            // The active node is the last index hit by this box, which is also the highest because
            // the loop runs in ascending order. With no hits it is the highest selected index
            // left, or -1 if none remain. For example, hits {2, 5} give 5, and no hits with {1, 7}
            // kept give 7.
            _activeNodeIndex = indices.Count > 0
                ? indices[indices.Count - 1]
                : (_selectedNodeIndices.Count > 0 ? _selectedNodeIndices.Max() : -1);

            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(
                _selectedNodeIndices.Count == 0
                    ? "Nodi: nessun nodo selezionato."
                    : $"Nodi: {_selectedNodeIndices.Count} nodo/i selezionati con box selection.");
        }

        /// <summary>
        /// Selects whole items with the rectangle. A click-sized box clears the selection unless
        /// keeping is requested. Otherwise matches follow the order of _workspaceItems, and the
        /// last match becomes the primary item.
        /// </summary>
        private void ApplySelectionBoxSelection(Rect selectionRect, bool keepExistingSelection, bool crossingSelection)
        {
            if (selectionRect.Width < 2 && selectionRect.Height < 2)
            {
                if (!keepExistingSelection)
                {
                    SelectItem(null);
                }

                return;
            }

            var matches = _workspaceItems
                .Where(IsItemVisible)
                .Where(item => !IsItemLocked(item))
                .Where(item => IsItemCapturedBySelectionBox(selectionRect, item, crossingSelection))
                .ToList();

            if (keepExistingSelection)
            {
                // Concat does not remove items that are already selected. The primary item falls
                // back to the current one when this box matched nothing.
                SetSelection(GetSelectedItems().Concat(matches), matches.LastOrDefault() ?? _selectedItem);
                return;
            }

            // Without keeping, an empty match list clears the selection and leaves no primary
            // item.
            SetSelection(matches, matches.LastOrDefault());
        }

        /// <summary>
        /// First runs a quick test on the bounds: crossing needs the bounds to overlap the
        /// rectangle, and window needs them fully inside it. Only items that pass go on to the
        /// exact geometry test.
        /// </summary>
        private bool IsItemCapturedBySelectionBox(Rect selectionRect, WorkspaceItem item, bool crossingSelection)
        {
            var bounds = GetItemBounds(item);
            if (bounds.IsEmpty || selectionRect.IsEmpty)
            {
                return false;
            }

            if (crossingSelection)
            {
                if (!selectionRect.IntersectsWith(bounds))
                {
                    return false;
                }
            }
            else if (!selectionRect.Contains(bounds))
            {
                return false;
            }

            // Building or testing the geometry may throw. Any exception leads to the same
            // bounds-only result as having no geometry.
            try
            {
                var geometry = BuildDirectionalSelectionGeometry(item);
                if (geometry is null || ReferenceEquals(geometry, Geometry.Empty) || geometry.Bounds.IsEmpty)
                {
                    return crossingSelection ? selectionRect.IntersectsWith(bounds) : IsRectFullyInsideSelectionBox(selectionRect, bounds);
                }

                // FillContainsWithDetail is called on the box. Crossing accepts any result other
                // than Empty, meaning any overlap, while window accepts only FullyContains,
                // meaning the whole shape lies inside the box.
                var boxGeometry = new RectangleGeometry(selectionRect);
                var intersection = boxGeometry.FillContainsWithDetail(geometry);
                return crossingSelection
                    ? intersection != IntersectionDetail.Empty
                    : intersection == IntersectionDetail.FullyContains;
            }
            catch
            {
                return crossingSelection ? selectionRect.IntersectsWith(bounds) : IsRectFullyInsideSelectionBox(selectionRect, bounds);
            }
        }

        /// <summary>
        /// Builds a shape for each item kind and places it on the canvas; unknown kinds return
        /// null, and the caller then tests bounds instead. Text, images and filled closed polylines
        /// are returned as areas. Every other shape is widened into its stroke outline so that thin
        /// lines have an area to overlap or contain.
        /// </summary>
        private Geometry? BuildDirectionalSelectionGeometry(WorkspaceItem item)
        {
            Geometry? centerGeometry = item.Kind switch
            {
                WorkspaceItemKind.Rectangle => BuildDirectionalSelectionRectangleGeometry(item),
                WorkspaceItemKind.Circle or WorkspaceItemKind.Ellipse => BuildDirectionalSelectionEllipseGeometry(item),
                WorkspaceItemKind.Line => BuildDirectionalSelectionLineGeometry(item),
                WorkspaceItemKind.Polyline => BuildDirectionalSelectionPolylineGeometry(item),
                WorkspaceItemKind.Text => BuildDirectionalSelectionTextGeometry(item),
                WorkspaceItemKind.Image => BuildDirectionalSelectionImageGeometry(item),
                _ => null
            };

            if (centerGeometry is null || ReferenceEquals(centerGeometry, Geometry.Empty) || centerGeometry.Bounds.IsEmpty)
            {
                return null;
            }

            if (item.Kind is WorkspaceItemKind.Text or WorkspaceItemKind.Image
                || (item.Kind == WorkspaceItemKind.Polyline && item.IsTraceFilledArea && item.IsClosedPolyline))
            {
                return centerGeometry;
            }

            // The widening thickness is clamped to at most 2.0. The minimum is applied last, so it
            // wins if it is larger. A stroke of 5 widens by 2.0; a stroke of 0 widens by
            // 0.35.
            var thickness = Math.Max(0.35, Math.Min(2.0, item.StrokeThickness));
            var pen = new Pen(Brushes.Black, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            // The pen's thickness is split across both sides of the path, and the round caps also
            // extend open ends by half of it. The 0.05 value is an absolute tolerance for
            // flattening curves.
            return centerGeometry.GetWidenedPathGeometry(pen, 0.05, ToleranceType.Absolute);
        }

        /// <summary>
        /// The rectangle is built without inset and then shifted by the item position minus the
        /// left and top joint visual margins.
        /// </summary>
        private Geometry? BuildDirectionalSelectionRectangleGeometry(WorkspaceItem item)
        {
            var visualMargins = GetJointVisualMargins(item);
            var sourceGeometry = BuildRectangleGeometry(item, inset: 0);
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item, item.X - visualMargins.Left, item.Y - visualMargins.Top);
        }

        /// <summary>
        /// Ellipses, lines and images are built directly at item.X and item.Y, so they need no
        /// extra offset.
        /// </summary>
        private Geometry? BuildDirectionalSelectionEllipseGeometry(WorkspaceItem item)
        {
            var sourceGeometry = new EllipseGeometry(new Rect(item.X, item.Y, item.Width, item.Height));
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item);
        }

        private Geometry? BuildDirectionalSelectionLineGeometry(WorkspaceItem item)
        {
            var sourceGeometry = new LineGeometry(new Point(item.X, item.Y), new Point(item.X + item.Width, item.Y + item.Height));
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item);
        }

        /// <summary>
        /// Polylines and text are built in local coordinates and then shifted by the item position.
        /// </summary>
        private Geometry? BuildDirectionalSelectionPolylineGeometry(WorkspaceItem item)
        {
            var sourceGeometry = BuildPolylineGeometry(item, 0);
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item, item.X, item.Y);
        }

        private Geometry? BuildDirectionalSelectionTextGeometry(WorkspaceItem item)
        {
            var sourceGeometry = BuildTextGeometry(item, 0, materializeCurves: true);
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item, item.X, item.Y);
        }

        private Geometry? BuildDirectionalSelectionImageGeometry(WorkspaceItem item)
        {
            var sourceGeometry = new RectangleGeometry(new Rect(item.X, item.Y, item.Width, item.Height));
            return ApplyDirectionalSelectionTransforms(sourceGeometry, item);
        }

        /// <summary>
        /// Works on a clone, so the source geometry and its transform stay unchanged. The group
        /// applies, in order, any existing transform, the offset, the mirroring about the rotation
        /// centre, and then the rotation about the same centre.
        /// </summary>
        private Geometry ApplyDirectionalSelectionTransforms(Geometry sourceGeometry, WorkspaceItem item, double offsetX = 0.0, double offsetY = 0.0)
        {
            var geometry = sourceGeometry.CloneCurrentValue();
            var existing = geometry.Transform;
            var group = new TransformGroup();

            if (existing is not null && !existing.Value.IsIdentity)
            {
                group.Children.Add(existing.CloneCurrentValue());
            }

            // Offsets of 0.0001 or less on both axes, and rotations of 0.01 degrees or less, are
            // skipped as no change.
            if (Math.Abs(offsetX) > 0.0001 || Math.Abs(offsetY) > 0.0001)
            {
                group.Children.Add(new TranslateTransform(offsetX, offsetY));
            }

            // Mirroring and rotation are applied after the shift, so the centre acts as a point in
            // canvas space.
            var center = GetItemRotationCenter(item);
            if (item.IsMirroredHorizontal || item.IsMirroredVertical)
            {
                group.Children.Add(new ScaleTransform(
                    item.IsMirroredHorizontal ? -1.0 : 1.0,
                    item.IsMirroredVertical ? -1.0 : 1.0,
                    center.X,
                    center.Y));
            }

            if (Math.Abs(item.RotationDegrees) > 0.01)
            {
                group.Children.Add(new RotateTransform(item.RotationDegrees, center.X, center.Y));
            }

            // If no step was added, the shared identity transform is used instead of an empty
            // group.
            geometry.Transform = group.Children.Count == 0 ? Transform.Identity : group;
            return geometry;
        }

        /// <summary>
        /// Tests the rectangle's four corners; since both rectangles are axis-aligned, this matches
        /// full containment, with edges counting as inside.
        /// </summary>
        private static bool IsRectFullyInsideSelectionBox(Rect selectionRect, Rect bounds)
        {
            if (bounds.IsEmpty || selectionRect.IsEmpty)
            {
                return false;
            }

            return selectionRect.Contains(bounds.TopLeft)
                && selectionRect.Contains(bounds.TopRight)
                && selectionRect.Contains(bounds.BottomLeft)
                && selectionRect.Contains(bounds.BottomRight);
        }
    }
}
