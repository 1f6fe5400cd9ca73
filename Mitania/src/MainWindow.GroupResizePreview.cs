/*
 * Runs the resize of a multi-item selection through a cheaper bitmap preview, and throttles how
 * often resize steps are applied while dragging. When a selection is judged heavy and has no
 * constraints, BeginComplexGroupResizePreview captures the selected visuals into one bitmap, hides
 * the originals, and shows that bitmap plus a dashed outline on the workspace canvas. Each drag
 * step then only moves and stretches these two overlays: BuildComplexGroupResizeTargetBounds
 * computes the bounds and UpdateComplexGroupResizePreviewVisual applies them.
 * CommitComplexGroupResizePreview or CancelComplexGroupResizePreview ends the preview, and both
 * remove the overlays and restore the hidden visuals; only commit saves an undo state and resizes
 * the real items once, from the start bounds to the last target. Separately,
 * QueueResizeFromCurrentPoint coalesces pointer moves by keeping only the latest point and
 * applying it through one pending dispatcher operation, paced by a timer to a frame-rate cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Hit-tests the rotation handle. The handle's canvas point, placed from the selection
        /// adorner bounds, is converted to viewport coordinates, and the point counts as a hit when
        /// it lies within 10 units of it. With no selected item or empty adorner bounds, there is
        /// no handle and the result is false.
        /// </summary>
        private bool IsRotationHandleAtViewportPoint(Point viewportPoint)
        {
            if (_selectedItem == null)
            {
                return false;
            }

            var selectionBounds = GetSelectionAdornerBounds();
            if (selectionBounds.IsEmpty)
            {
                return false;
            }

            var handlePoint =
                CanvasToScreen(GetRotationHandlePoint(selectionBounds));
            return (viewportPoint - handlePoint).Length <= 10.0;
        }

        /// <summary>
        /// Decides whether a group resize should use the bitmap preview. Null or single-item lists
        /// never do. Any selected item referenced by a permanent distance constraint, or any item
        /// with construction data, a slot role or four-way symmetry, forces the live path.
        /// Otherwise a rough geometry cost is summed and compared with a threshold.
        /// </summary>
        private bool ShouldUseComplexGroupResizePreview(
            IReadOnlyList<WorkspaceItem> items)
        {
            if (items == null || items.Count <= 1)
            {
                return false;
            }

            // Ids are collected with ordinal comparison and blank ids are dropped, so a
            // measurement whose source or target id is blank never matches a selected item.
            var selectedIds = items
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal);

            if (_pinnedMeasurements.Any(measurement =>
                    measurement.IsPermanentDistanceConstraint &&
                    ((!string.IsNullOrWhiteSpace(measurement.ConstraintSourceItemId) &&
                      selectedIds.Contains(measurement.ConstraintSourceItemId)) ||
                     (!string.IsNullOrWhiteSpace(measurement.ConstraintTargetItemId) &&
                      selectedIds.Contains(measurement.ConstraintTargetItemId)))))
            {
                return false;
            }

            // Each item adds a base cost of 8. Polylines add their point count, four per Bezier
            // segment and their trace source points. Text adds twelve per character, with a floor
            // of 24. Images add 100.
            var geometryCost = 0;
            foreach (var item in items)
            {
                if (item.IsConstructionGeometry
                    || item.IsSlotItem
                    || item.FourWaySymmetryEnabled
                    || item.ConstructionStartAttachment != null
                    || item.ConstructionEndAttachment != null
                    || item.ConstructionGeometricConstraints.Count > 0
                    || !string.IsNullOrWhiteSpace(item.ConstructionPointKind)
                    || !string.IsNullOrWhiteSpace(item.ConstructionReferenceKind))
                {
                    return false;
                }

                geometryCost += 8;
                if (item.Kind == WorkspaceItemKind.Polyline)
                {
                    geometryCost += item.PolylinePoints.Count;
                    geometryCost += item.BezierSegments.Count * 4;
                    geometryCost += item.TraceSourcePolylinePoints.Count;
                }
                else if (item.Kind == WorkspaceItemKind.Text)
                {
                    geometryCost += Math.Max(24, (item.Text?.Length ?? 0) * 12);
                }
                else if (item.Kind == WorkspaceItemKind.Image)
                {
                    geometryCost += 100;
                }
            }

            // Below 40 items the total must reach 4000; from 40 items on the threshold is 0, so
            // any list that gets this far qualifies. Example: 3 polylines of 1000 points cost 3 ×
            // (8 + 1000) = 3024 and stay on the live path, while a fourth such polyline brings the
            // total to 4032 and switches to the preview.
            return geometryCost >= (items.Count < 40 ? 4000 : 0);
        }

        private void BeginComplexGroupResizePreview(
            IReadOnlyList<WorkspaceItem> selectedItems)
        {
            // The preview state is reset before anything is drawn. Target bounds start at the
            // resize start bounds, so a commit with no drag step sees no change. The selected
            // items are stored in the snap-ignored set.
            _complexGroupResizePreviewActive = true;
            _complexGroupResizePreviewChanged = false;
            _complexGroupResizePreviewTargetBounds = _resizeStartBounds;
            _activeResizeSnapIgnoredItems =
                selectedItems.ToHashSet();

            // The render snapshot is refreshed and the canvas layout is brought up to date before
            // capture, because the bitmap is built from each visual's RenderSize and its transform
            // to the canvas.
            RefreshSkiaWorkspaceRenderSnapshot();
            WorkspaceCanvas.UpdateLayout();

            var sourceBitmap = TryCreateComplexGroupResizePreviewBitmap(
                selectedItems,
                _resizeStartBounds);
            // The originals are hidden only when a bitmap was produced. If capture fails, the
            // items stay visible and only the dashed outline follows the drag.
            if (sourceBitmap != null)
            {
                _complexGroupResizeImagePreviewVisual = new Image
                {
                    Source = sourceBitmap,
                    Stretch = Stretch.Fill,
                    Opacity = 0.92,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = false
                };
                // Low-quality scaling keeps stretching the snapshot cheap on every step, and
                // z-index 999999 places it high in the canvas stacking order. The outline below
                // gets 1000000, so it sits on top of the snapshot.
                RenderOptions.SetBitmapScalingMode(
                    _complexGroupResizeImagePreviewVisual,
                    BitmapScalingMode.LowQuality);
                Panel.SetZIndex(_complexGroupResizeImagePreviewVisual, 999999);
                WorkspaceCanvas.Children.Add(_complexGroupResizeImagePreviewVisual);

                HideComplexGroupResizeSourceVisuals(selectedItems);
            }

            _complexGroupResizePreviewVisual = new Rectangle
            {
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromRgb(0x3f, 0xba, 0xff)),
                StrokeThickness = Math.Max(
                    0.25,
                    GetZoomAdjustedWorkspaceStrokeThickness(1.2)),
                StrokeDashArray = new DoubleCollection { 7, 4 },
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };

            Panel.SetZIndex(
                _complexGroupResizePreviewVisual,
                1000000);

            WorkspaceCanvas.Children.Add(
                _complexGroupResizePreviewVisual);

            // The first update draws both overlays at the start bounds, with no aspect lock and no
            // snap.
            UpdateComplexGroupResizePreviewVisual(
                _resizeStartBounds,
                false,
                CadSnapKind.None);
        }

        /// <summary>
        /// Moves both overlays to the proposed bounds, then refreshes the status text and the
        /// measurement guide. It does nothing when no preview is active or the bounds are empty, so
        /// calls made after commit or cancel are ignored.
        /// </summary>
        private void UpdateComplexGroupResizePreviewVisual(
            Rect targetBounds,
            bool aspectLock,
            CadSnapKind snapKind)
        {
            if (!_complexGroupResizePreviewActive || targetBounds.IsEmpty)
            {
                return;
            }

            _complexGroupResizePreviewTargetBounds = targetBounds;
            // The change flag compares each edge with the start bounds using a 0.0001 tolerance.
            // It is recomputed on every call, so dragging back to the start clears it, and the
            // commit then skips the resize.
            _complexGroupResizePreviewChanged = Math.Abs(targetBounds.Left - _resizeStartBounds.Left) > 0.0001
                                                || Math.Abs(targetBounds.Top - _resizeStartBounds.Top) > 0.0001
                                                || Math.Abs(targetBounds.Width - _resizeStartBounds.Width) > 0.0001
                                                || Math.Abs(targetBounds.Height - _resizeStartBounds.Height) > 0.0001;

            if (_complexGroupResizeImagePreviewVisual != null)
            {
                // Sizes are floored at 0.1 so the overlays keep a positive size even for a
                // degenerate target.
                _complexGroupResizeImagePreviewVisual.Width =
                    Math.Max(0.1, targetBounds.Width);
                _complexGroupResizeImagePreviewVisual.Height =
                    Math.Max(0.1, targetBounds.Height);

                Canvas.SetLeft(
                    _complexGroupResizeImagePreviewVisual,
                    targetBounds.Left);
                Canvas.SetTop(
                    _complexGroupResizeImagePreviewVisual,
                    targetBounds.Top);
            }

            if (_complexGroupResizePreviewVisual != null)
            {
                _complexGroupResizePreviewVisual.Width =
                    Math.Max(0.1, targetBounds.Width);
                _complexGroupResizePreviewVisual.Height =
                    Math.Max(0.1, targetBounds.Height);
                // Stroke thickness is recomputed on every update so the outline follows the
                // current zoom-adjusted width, never going below 0.25.
                _complexGroupResizePreviewVisual.StrokeThickness = Math.Max(
                    0.25,
                    GetZoomAdjustedWorkspaceStrokeThickness(1.2));

                Canvas.SetLeft(
                    _complexGroupResizePreviewVisual,
                    targetBounds.Left);
                Canvas.SetTop(
                    _complexGroupResizePreviewVisual,
                    targetBounds.Top);
            }

            // X and Y come from the numeric transform anchor of the target bounds, not necessarily
            // its top-left corner, while W and H are the raw target size. The count is the number
            // of snapshots taken at resize start.
            var anchor = GetNumericTransformAnchorPoint(targetBounds);
            SelectionInfoTextBlock.Text =
                Loc.F(
                    "Dynamic.157",
                    $"{_resizeStartSelectionSnapshots.Count} elementi selezionati  |  X:{anchor.X:0}  Y:{anchor.Y:0}  W:{targetBounds.Width:0.##}  H:{targetBounds.Height:0.##}");

            ShowResizeCadMeasurementGuide(
                targetBounds,
                aspectLock,
                snapKind);
        }

        /// <summary>
        /// Turns the current pointer position into the group's target bounds, given the active
        /// handle, the anchor mode and the aspect lock. Every path passes its result through the
        /// group dimension locks before returning.
        /// </summary>
        private Rect BuildComplexGroupResizeTargetBounds(
            Point effectiveCanvasPoint,
            bool aspectLock,
            double itemMinSize)
        {
            // Center-locked corner drag: the start center stays fixed, and each dimension is twice
            // the pointer's distance from it, floored at itemMinSize. Example: start bounds
            // 0,0,100,50 give center 50,25, and a pointer at 90,40 gives width 80 and height 30.
            if (_activeResizeAnchorMode == ResizeAnchorMode.CenterLocked
                && IsCornerResizeHandle(_activeResizeHandle))
            {
                var center = new Point(
                    _resizeStartBounds.Left + (_resizeStartBounds.Width / 2.0),
                    _resizeStartBounds.Top + (_resizeStartBounds.Height / 2.0));
                var centeredWidth =
                    Math.Max(
                        itemMinSize,
                        Math.Abs(effectiveCanvasPoint.X - center.X) * 2.0);
                var centeredHeight =
                    Math.Max(
                        itemMinSize,
                        Math.Abs(effectiveCanvasPoint.Y - center.Y) * 2.0);

                // With aspect lock, whichever dimension is too large for the start ratio is
                // shrunk. Continuing the example, the ratio is 2 and 80/30 exceeds it, so width
                // becomes 30 × 2 = 60 around the same center.
                if (aspectLock)
                {
                    var ratio =
                        Math.Max(itemMinSize, _resizeStartBounds.Width)
                        / Math.Max(itemMinSize, _resizeStartBounds.Height);
                    if ((centeredWidth / Math.Max(0.0001, centeredHeight)) > ratio)
                    {
                        centeredWidth = centeredHeight * ratio;
                    }
                    else
                    {
                        centeredHeight = centeredWidth / ratio;
                    }
                }

                var centeredBounds = new Rect(
                    center.X - (centeredWidth / 2.0),
                    center.Y - (centeredHeight / 2.0),
                    centeredWidth,
                    centeredHeight);
                return ApplyGroupDimensionLocksToInteractiveTargetBounds(
                    centeredBounds,
                    aspectLock,
                    centerLocked: true);
            }

            // Aspect-locked corner drags anchored at the opposite handle try a dedicated builder
            // first. Its minimum scale argument is the larger of itemMinSize divided by each start
            // dimension, each dimension floored at itemMinSize. When the builder succeeds, its
            // edges are used and the handle switch and ratio correction below are skipped.
            var oppositeAnchoredBounds = Rect.Empty;
            var hasOppositeAnchoredBounds =
                aspectLock
                && IsCornerResizeHandle(_activeResizeHandle)
                && _activeResizeAnchorMode == ResizeAnchorMode.OppositeHandle
                && TryBuildOppositeAnchoredAspectResizeBounds(
                    _resizeStartBounds,
                    effectiveCanvasPoint,
                    Math.Max(
                        itemMinSize
                        / Math.Max(itemMinSize, _resizeStartBounds.Width),
                        itemMinSize
                        / Math.Max(itemMinSize, _resizeStartBounds.Height)),
                    out oppositeAnchoredBounds);
            var nextLeft =
                hasOppositeAnchoredBounds
                    ? oppositeAnchoredBounds.Left
                    : _resizeStartBounds.Left;
            var nextTop =
                hasOppositeAnchoredBounds
                    ? oppositeAnchoredBounds.Top
                    : _resizeStartBounds.Top;
            var nextRight =
                hasOppositeAnchoredBounds
                    ? oppositeAnchoredBounds.Right
                    : _resizeStartBounds.Right;
            var nextBottom =
                hasOppositeAnchoredBounds
                    ? oppositeAnchoredBounds.Bottom
                    : _resizeStartBounds.Bottom;

            // Otherwise only the edges owned by the dragged handle move, and the other edges keep
            // their start values. Each moving edge is clamped to stay at least itemMinSize from
            // the fixed opposite edge. Example: with start 0,0,100,50 and itemMinSize 1, dragging
            // the Right handle to x = -20 leaves nextRight at 1.
            if (!hasOppositeAnchoredBounds)
            {
                switch (_activeResizeHandle)
                {
                    case ResizeHandleKind.TopLeft:
                        nextLeft = Math.Min(effectiveCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                        nextTop = Math.Min(effectiveCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                        break;
                    case ResizeHandleKind.TopRight:
                        nextRight = Math.Max(effectiveCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                        nextTop = Math.Min(effectiveCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                        break;
                    case ResizeHandleKind.BottomLeft:
                        nextLeft = Math.Min(effectiveCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                        nextBottom = Math.Max(effectiveCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                        break;
                    case ResizeHandleKind.BottomRight:
                        nextRight = Math.Max(effectiveCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                        nextBottom = Math.Max(effectiveCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                        break;
                    case ResizeHandleKind.Top:
                        nextTop = Math.Min(effectiveCanvasPoint.Y, _resizeStartBounds.Bottom - itemMinSize);
                        break;
                    case ResizeHandleKind.Right:
                        nextRight = Math.Max(effectiveCanvasPoint.X, _resizeStartBounds.Left + itemMinSize);
                        break;
                    case ResizeHandleKind.Bottom:
                        nextBottom = Math.Max(effectiveCanvasPoint.Y, _resizeStartBounds.Top + itemMinSize);
                        break;
                    case ResizeHandleKind.Left:
                        nextLeft = Math.Min(effectiveCanvasPoint.X, _resizeStartBounds.Right - itemMinSize);
                        break;
                }
            }

            // Min and Abs normalize the edges into a rectangle with positive size, and both
            // dimensions are floored again at itemMinSize.
            var left = Math.Min(nextLeft, nextRight);
            var top = Math.Min(nextTop, nextBottom);
            var width = Math.Max(itemMinSize, Math.Abs(nextRight - nextLeft));
            var height = Math.Max(itemMinSize, Math.Abs(nextBottom - nextTop));

            // Edge-anchored aspect lock: the size is first shrunk to the start ratio, as in the
            // centered case. For corner handles, the corner opposite the dragged one is then
            // pinned back to its start position, so the shrink happens on the dragged side. Edge
            // handles keep the left and top computed above.
            if (aspectLock && !hasOppositeAnchoredBounds)
            {
                var ratio =
                    Math.Max(itemMinSize, _resizeStartBounds.Width)
                    / Math.Max(itemMinSize, _resizeStartBounds.Height);
                if ((width / Math.Max(0.0001, height)) > ratio)
                {
                    width = height * ratio;
                }
                else
                {
                    height = width / ratio;
                }

                switch (_activeResizeHandle)
                {
                    case ResizeHandleKind.TopLeft:
                        left = _resizeStartBounds.Right - width;
                        top = _resizeStartBounds.Bottom - height;
                        break;
                    case ResizeHandleKind.TopRight:
                        left = _resizeStartBounds.Left;
                        top = _resizeStartBounds.Bottom - height;
                        break;
                    case ResizeHandleKind.BottomLeft:
                        left = _resizeStartBounds.Right - width;
                        top = _resizeStartBounds.Top;
                        break;
                    case ResizeHandleKind.BottomRight:
                        left = _resizeStartBounds.Left;
                        top = _resizeStartBounds.Top;
                        break;
                }
            }

            var targetBounds = new Rect(left, top, width, height);
            return ApplyGroupDimensionLocksToInteractiveTargetBounds(
                targetBounds,
                aspectLock,
                centerLocked: false);
        }

        /// <summary>
        /// Ends the preview and, when the target really differs from the start, applies the resize
        /// to the real items in one pass.
        /// </summary>
        private void CommitComplexGroupResizePreview()
        {
            if (!_complexGroupResizePreviewActive)
            {
                return;
            }

            // The target and the change flag are read before the overlays are removed. Removal
            // also restores the hidden originals, so the real visuals are visible again before
            // they are resized.
            var targetBounds = _complexGroupResizePreviewTargetBounds;
            var shouldCommit =
                _complexGroupResizePreviewChanged
                && !targetBounds.IsEmpty;

            RemoveComplexGroupResizePreviewVisual();

            if (shouldCommit)
            {
                // One undo state is saved for the whole group resize, before any item changes.
                SaveStateForUndo("CommitComplexGroupResizePreview");

                // The snapshots are replaced with new ones built from the same items and a true
                // flag, and the list is stored back so later code sees the rebuilt set.
                _resizeStartSelectionSnapshots =
                    _resizeStartSelectionSnapshots
                        .Select(snapshot =>
                            new SelectionResizeSnapshot(snapshot.Item, true))
                        .ToList();

                // The batch flag is raised only around the single resize call and lowered in
                // finally, so an exception thrown during the resize cannot leave it set.
                _isComplexGroupResizeBatchCommit = true;

                try
                {
                    ResizeSelectionSnapshotsFromBounds(
                        _resizeStartSelectionSnapshots,
                        _resizeStartBounds,
                        targetBounds);
                }
                finally
                {
                    _isComplexGroupResizeBatchCommit = false;
                }
            }

            // State is cleared whether or not anything was committed, so a later update call
            // returns without doing anything.
            _complexGroupResizePreviewActive = false;
            _complexGroupResizePreviewChanged = false;
            _complexGroupResizePreviewTargetBounds = Rect.Empty;
            _activeResizeSnapIgnoredItems = null;
        }

        /// <summary>
        /// Renders the selected items, as currently drawn, into one frozen bitmap that covers
        /// sourceBitmapItemBounds in canvas units. It returns null on bad input, on a result too
        /// small to use, or on any exception, and the caller treats null as no snapshot.
        /// </summary>
        private BitmapSource TryCreateComplexGroupResizePreviewBitmap(
            IReadOnlyList<WorkspaceItem> selectedItems,
            Rect sourceBitmapItemBounds)
        {
            if (selectedItems == null
                || selectedItems.Count == 0
                || sourceBitmapItemBounds.IsEmpty
                || sourceBitmapItemBounds.Width <= 0
                || sourceBitmapItemBounds.Height <= 0)
            {
                return null;
            }

            try
            {
                // On-screen zoom per axis is measured by mapping one canvas unit along X and along
                // Y to the screen. After multiplying by the DPI scale, the larger of the two sets
                // the render scale, clamped to the range 0.5 to 4.
                var originScreen =
                    CanvasToScreen(sourceBitmapItemBounds.TopLeft);
                var xAxisScreen =
                    CanvasToScreen(new Point(
                        sourceBitmapItemBounds.Left + 1.0,
                        sourceBitmapItemBounds.Top));
                var yAxisScreen =
                    CanvasToScreen(new Point(
                        sourceBitmapItemBounds.Left,
                        sourceBitmapItemBounds.Top + 1.0));

                var zoomX = (xAxisScreen - originScreen).Length;
                var zoomY = (yAxisScreen - originScreen).Length;
                var dpi = VisualTreeHelper.GetDpi(WorkspaceCanvas);
                var renderScale =
                    Math.Max(0.5, Math.Max(zoomX * dpi.DpiScaleX, zoomY * dpi.DpiScaleY));
                renderScale = Math.Min(4.0, renderScale);

                // The scale is then reduced so neither side exceeds 4096 pixels and the area stays
                // within 5,000,000 pixels, with the stricter cap winning. Example: bounds 2000 ×
                // 1500 at scale 2 give 4000 × 3000 pixels. The side cap is 1 and the area cap is
                // sqrt(5e6 / 12e6) ≈ 0.645, so the scale becomes about 1.29 and the bitmap about
                // 2582 × 1937.
                var targetPixelWidth = Math.Max(1.0, sourceBitmapItemBounds.Width * renderScale);
                var targetPixelHeight = Math.Max(1.0, sourceBitmapItemBounds.Height * renderScale);
                var capScale =
                    Math.Min(
                        1.0,
                        Math.Min(4096.0 / targetPixelWidth, 4096.0 / targetPixelHeight));
                var areaCapScale =
                    (targetPixelWidth * targetPixelHeight <= 5000000.0)
                        ? 1.0
                        : Math.Sqrt(5000000.0 / (targetPixelWidth * targetPixelHeight));

                renderScale *= Math.Min(capScale, areaCapScale);

                var pixelWidth = Math.Max(1, (int)Math.Ceiling(sourceBitmapItemBounds.Width * renderScale));
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(sourceBitmapItemBounds.Height * renderScale));

                // A result of one pixel in either direction is rejected, so the caller keeps the
                // original visuals on screen.
                if (pixelWidth <= 1 || pixelHeight <= 1)
                {
                    return null;
                }

                var drawingVisual = new DrawingVisual();

                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    // Visuals that are not visible, are nearly transparent, have no finite
                    // positive render size, or map to non-finite canvas points are skipped and are
                    // simply absent from the snapshot.
                    foreach (var item in selectedItems)
                    {
                        var element = item.Visual;
                        if (element == null
                            || element.Visibility != Visibility.Visible
                            || element.Opacity <= 0.001)
                        {
                            continue;
                        }

                        var width = element.RenderSize.Width;
                        var height = element.RenderSize.Height;
                        if (!double.IsFinite(width)
                            || !double.IsFinite(height)
                            || width <= 0
                            || height <= 0)
                        {
                            continue;
                        }

                        var transformToCanvas =
                            element.TransformToAncestor(WorkspaceCanvas);
                        var localOrigin = transformToCanvas.Transform(new Point(0, 0));
                        var localXAxis = transformToCanvas.Transform(new Point(1, 0));
                        var localYAxis = transformToCanvas.Transform(new Point(0, 1));

                        if (!IsFinitePoint(localOrigin)
                            || !IsFinitePoint(localXAxis)
                            || !IsFinitePoint(localYAxis))
                        {
                            continue;
                        }

                        // The element-to-canvas transform is rebuilt as a matrix from where the
                        // element's origin and unit axes land on the canvas. It is then scaled by
                        // renderScale, with the bounds' top-left moved to the bitmap origin.
                        // Example: an element origin at canvas 150,80, with bounds top-left 100,50
                        // and scale 2, lands at pixel 100,60.
                        var sourceMatrix = new Matrix(
                            localXAxis.X - localOrigin.X,
                            localXAxis.Y - localOrigin.Y,
                            localYAxis.X - localOrigin.X,
                            localYAxis.Y - localOrigin.Y,
                            localOrigin.X,
                            localOrigin.Y);

                        var destinationMatrix = new Matrix(
                            sourceMatrix.M11 * renderScale,
                            sourceMatrix.M12 * renderScale,
                            sourceMatrix.M21 * renderScale,
                            sourceMatrix.M22 * renderScale,
                            (sourceMatrix.OffsetX - sourceBitmapItemBounds.Left) * renderScale,
                            (sourceMatrix.OffsetY - sourceBitmapItemBounds.Top) * renderScale);

                        // A VisualBrush of the element fills a rectangle of its own RenderSize
                        // under the pushed matrix. Each item is therefore drawn at its canvas
                        // position, including any rotation or skew its ancestors apply.
                        var brush = new VisualBrush(element)
                        {
                            Stretch = Stretch.Fill,
                            AlignmentX = AlignmentX.Left,
                            AlignmentY = AlignmentY.Top
                        };

                        drawingContext.PushTransform(
                            new MatrixTransform(destinationMatrix));
                        drawingContext.DrawRectangle(
                            brush,
                            null,
                            new Rect(0, 0, width, height));
                        drawingContext.Pop();
                    }
                }

                // The finished bitmap is frozen, which makes it read-only, before it becomes the
                // Source of the preview Image.
                var renderTargetBitmap = new RenderTargetBitmap(
                    pixelWidth,
                    pixelHeight,
                    SvgDefaultPixelsPerInch,
                    SvgDefaultPixelsPerInch,
                    PixelFormats.Pbgra32);

                renderTargetBitmap.Render(drawingVisual);
                renderTargetBitmap.Freeze();
                return renderTargetBitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Records each distinct item visual's visibility and opacity before hiding it, so
        /// RestoreComplexGroupResizeSourceVisuals can put back exactly those values. The map is
        /// cleared first, so only this preview's visuals are tracked. Visibility.Hidden keeps the
        /// elements' layout space while they are invisible.
        /// </summary>
        private void HideComplexGroupResizeSourceVisuals(
            IReadOnlyList<WorkspaceItem> selectedItems)
        {
            _complexGroupResizeHiddenVisualStates.Clear();

            foreach (var item in selectedItems)
            {
                var element = item.Visual;
                if (element == null || _complexGroupResizeHiddenVisualStates.ContainsKey(element))
                {
                    continue;
                }

                _complexGroupResizeHiddenVisualStates[element] =
                    (element.Visibility, element.Opacity);
                element.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Writes back the saved visibility and opacity, then empties the map, so a second call
        /// does nothing.
        /// </summary>
        private void RestoreComplexGroupResizeSourceVisuals()
        {
            foreach (var pair in _complexGroupResizeHiddenVisualStates)
            {
                pair.Key.Visibility = pair.Value.Item1;
                pair.Key.Opacity = pair.Value.Item2;
            }

            _complexGroupResizeHiddenVisualStates.Clear();
        }

        /// <summary>
        /// Restores the originals first, then detaches both overlays from the canvas and drops the
        /// references; the image Source is set to null to release the bitmap. Each overlay is
        /// handled only if it exists, so the method also works when capture failed or no preview
        /// began.
        /// </summary>
        private void RemoveComplexGroupResizePreviewVisual()
        {
            RestoreComplexGroupResizeSourceVisuals();

            if (_complexGroupResizeImagePreviewVisual != null)
            {
                WorkspaceCanvas.Children.Remove(
                    _complexGroupResizeImagePreviewVisual);
                _complexGroupResizeImagePreviewVisual.Source = null;
                _complexGroupResizeImagePreviewVisual = null;
            }

            if (_complexGroupResizePreviewVisual != null)
            {
                WorkspaceCanvas.Children.Remove(
                    _complexGroupResizePreviewVisual);
                _complexGroupResizePreviewVisual = null;
            }
        }

        /// <summary>
        /// Tears the preview down without saving undo state or touching items, so the real visuals
        /// reappear unchanged.
        /// </summary>
        private void CancelComplexGroupResizePreview()
        {
            RemoveComplexGroupResizePreviewVisual();

            _complexGroupResizePreviewActive = false;
            _complexGroupResizePreviewChanged = false;
            _complexGroupResizePreviewTargetBounds = Rect.Empty;
            _activeResizeSnapIgnoredItems = null;
        }

        /// <summary>
        /// True only for a single selected text item whose curve amount differs from zero by more
        /// than 0.001.
        /// </summary>
        private bool IsSingleCurvedTextInteractiveResize()
        {
            return _selectedItem != null
                   && _selectedItem.Kind == WorkspaceItemKind.Text
                   && Math.Abs(_selectedItem.TextCurveAmount) > 0.001
                   && GetSelectedItems().Count == 1;
        }

        /// <summary>
        /// True only for a single selected polyline, rectangle or ellipse. The or-pattern binds
        /// tighter than &amp;&amp;, so the count check applies to all three kinds.
        /// </summary>
        private bool IsSingleVectorInteractiveResize()
        {
            return _selectedItem != null
                   && _selectedItem.Kind is WorkspaceItemKind.Polyline
                       or WorkspaceItemKind.Rectangle
                       or WorkspaceItemKind.Ellipse
                   && GetSelectedItems().Count == 1;
        }

        /// <summary>
        /// Decides whether pointer moves during a resize are coalesced instead of applied at once.
        /// That happens for the single curved text and single vector cases, for 10 or more items,
        /// and otherwise once a running geometry cost reaches 500.
        /// </summary>
        private bool ShouldCoalesceInteractiveResize()
        {
            if (IsSingleCurvedTextInteractiveResize())
            {
                return true;
            }

            if (IsSingleVectorInteractiveResize())
            {
                return true;
            }

            // The item list comes from the resize-start snapshots when there is more than one.
            // Otherwise it holds the selected item alone, or is empty when nothing is selected.
            IReadOnlyList<WorkspaceItem> selectedItems = _resizeStartSelectionSnapshots.Count > 1
                ? _resizeStartSelectionSnapshots.Select(snapshot => snapshot.Item).ToList()
                : _selectedItem == null
                    ? Array.Empty<WorkspaceItem>()
                    : new[] { _selectedItem };

            if (selectedItems.Count >= 10)
            {
                return true;
            }

            // The cost uses the same weights as ShouldUseComplexGroupResizePreview, except that
            // images add 80, and it returns as soon as 500 is reached. Example: a text of 40
            // characters costs 8 + 480 = 488, so two such items reach 976 and coalesce at the
            // second.
            var geometryCost = 0;
            foreach (var item in selectedItems)
            {
                geometryCost += 8;
                if (item.Kind == WorkspaceItemKind.Polyline)
                {
                    geometryCost += item.PolylinePoints.Count;
                    geometryCost += item.BezierSegments.Count * 4;
                    geometryCost += item.TraceSourcePolylinePoints.Count;
                }
                else if (item.Kind == WorkspaceItemKind.Text)
                {
                    geometryCost += Math.Max(24, (item.Text?.Length ?? 0) * 12);
                }
                else if (item.Kind == WorkspaceItemKind.Image)
                {
                    geometryCost += 80;
                }

                if (geometryCost >= 500)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the point immediately when coalescing is off. Otherwise it stores the point as
        /// the latest one and makes sure one apply is pending, scheduled either now or after the
        /// remaining frame time.
        /// </summary>
        private void QueueResizeFromCurrentPoint(Point canvasPoint)
        {
            if (!ShouldCoalesceInteractiveResize())
            {
                ApplyResizeFromCurrentPoint(canvasPoint);
                return;
            }

            // The point is stored before the pending check, so an apply that is already queued
            // picks up this newest position and intermediate positions are dropped.
            _queuedResizeCanvasPoint = canvasPoint;
            var queueIsPending = _queuedResizeOperation != null
               && _queuedResizeOperation.Status is DispatcherOperationStatus.Pending or DispatcherOperationStatus.Executing;
            if (queueIsPending)
            {
                return;
            }

            // Single curved text and single vector resizes use the configured limit when it is 20,
            // 30 or 60, and 60 otherwise. Group resizes use the configured limit only when it is
            // between 1 and 29, and 30 otherwise. Example: a configured limit of 60 gives a group
            // 1000 / 30 ≈ 33.3 ms between applies.
            var configuredLimit = GetWorkspaceFrameRateLimit();
            var maximumFrameRate = IsSingleCurvedTextInteractiveResize()
                                      || IsSingleVectorInteractiveResize()
                ? configuredLimit is 20 or 30 or 60 ? configuredLimit : 60
                : configuredLimit is > 0 and < 30
                    ? configuredLimit
                    : 30;
            var minimumFrameMilliseconds = 1000.0 / maximumFrameRate;
            var sinceLastApply = DateTime.UtcNow - _lastCoalescedResizeApplyUtc;
            var remainingFrameTime = TimeSpan.FromMilliseconds(minimumFrameMilliseconds) - sinceLastApply;

            // If a full frame has already passed since the last apply, the apply is scheduled
            // right away. Otherwise the one-shot timer is restarted for the remaining time, at
            // least 1 ms, so repeated moves reset a single timer instead of stacking ticks.
            if (remainingFrameTime <= TimeSpan.Zero)
            {
                ScheduleQueuedResizeApply();
                return;
            }

            if (_resizeThrottleTimer == null)
            {
                _resizeThrottleTimer = CreateResizeThrottleTimer();
            }

            _resizeThrottleTimer.Stop();
            _resizeThrottleTimer.Interval = remainingFrameTime < TimeSpan.FromMilliseconds(1)
                ? TimeSpan.FromMilliseconds(1)
                : remainingFrameTime;
            _resizeThrottleTimer.Start();
        }

        /// <summary>
        /// The throttle timer is created once. Its 33 ms interval is overwritten before each start,
        /// and each tick stops the timer, so it fires once per start.
        /// </summary>
        private DispatcherTimer CreateResizeThrottleTimer()
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };

            timer.Tick += (_, _) =>
            {
                timer.Stop();
                ScheduleQueuedResizeApply();
            };

            return timer;
        }

        /// <summary>
        /// Posts at most one resize apply at Render priority. The posted operation clears its own
        /// reference first. It then applies the latest stored point only while still in resize mode
        /// with a selection, and stamps the time used for frame pacing.
        /// </summary>
        private void ScheduleQueuedResizeApply()
        {
            var queueIsPending = _queuedResizeOperation != null
               && _queuedResizeOperation.Status is DispatcherOperationStatus.Pending or DispatcherOperationStatus.Executing;
            if (queueIsPending)
            {
                return;
            }

            _queuedResizeOperation = Dispatcher.BeginInvoke(
                () =>
                {
                    _queuedResizeOperation = null;

                    if (_interactionMode == WorkspaceInteractionMode.Resize && _selectedItem != null)
                    {
                        ApplyResizeFromCurrentPoint(_queuedResizeCanvasPoint);
                        _lastCoalescedResizeApplyUtc = DateTime.UtcNow;
                    }
                },
                DispatcherPriority.Render);
        }

        /// <summary>
        /// Stops the timer and aborts a pending apply, so no stale point runs afterward; the given
        /// point is then applied synchronously. An operation that is already executing is not
        /// aborted, and only its reference is dropped.
        /// </summary>
        private void FlushQueuedResizeFromCurrentPoint(Point canvasPoint)
        {
            _resizeThrottleTimer?.Stop();

            if (_queuedResizeOperation?.Status == DispatcherOperationStatus.Pending)
            {
                _queuedResizeOperation.Abort();
            }

            _queuedResizeOperation = null;

            if (_interactionMode == WorkspaceInteractionMode.Resize && _selectedItem != null)
            {
                ApplyResizeFromCurrentPoint(canvasPoint);
                _lastCoalescedResizeApplyUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Drops any timer tick or pending apply without applying it. It then cancels the group
        /// preview, which restores the hidden visuals and clears the preview state.
        /// </summary>
        private void CancelQueuedResize()
        {
            _resizeThrottleTimer?.Stop();

            if (_queuedResizeOperation?.Status == DispatcherOperationStatus.Pending)
            {
                _queuedResizeOperation.Abort();
            }

            _queuedResizeOperation = null;

            CancelComplexGroupResizePreview();
            _activeResizeSnapIgnoredItems = null;
        }
    }
}
