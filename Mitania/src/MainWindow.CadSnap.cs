/*
 * Computes CAD-style snap corrections for dragged selections and resize handles, and draws the
 * temporary overlay that goes with them on WorkspaceCanvas: dashed guide lines, a snap marker and
 * measurement labels. Move snapping tries four stages in order: a drag reference point, then
 * bounding-box anchors checked with FindCadSnap, then selection alignment, then grid rounding. The
 * first stage that succeeds sets the returned delta. Every overlay element is added through
 * AddSnapCadGuideElement, which records it in _snapCadGuideElements so HideSnapCadGuide can remove
 * it. Each guide-drawing Show method first calls HideSnapCadGuide, so only one set of guides is on
 * the canvas at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Turns the unsnapped drag offset into the offset actually applied to the whole selection. It
    /// rebuilds the group's bounds as they were at drag start and shifts them by rawDelta. It then
    /// returns rawDelta plus the correction from the first snap stage that matches, and leaves the
    /// matching guide on screen.
    /// </summary>
    private Vector GetSnapDeltaForMovedSelection(Vector rawDelta)
    {
        var selectedItems = GetSelectedItems();
        // When snapping is disabled or nothing is selected, any stale guide is cleared and the
        // offset passes through unchanged.
        if (!IsCadSnapInteractionEnabled() || selectedItems.Count == 0)
        {
            HideSnapCadGuide();
            return rawDelta;
        }

        var movingBounds = Rect.Empty;

        foreach (var item in selectedItems)
        {
            // An item with no recorded start point uses its current position, so its drag delta is
            // zero and its current bounds are taken as its start bounds.
            var itemStart = _dragSelectionStartPoints.TryGetValue(item, out var start)
                ? start
                : new Point(item.X, item.Y);
            var dragDelta = new Vector(
                item.X - itemStart.X,
                item.Y - itemStart.Y);
            var itemBounds = GetItemBounds(item);
            // Items have already moved during the drag, so shifting the current bounds back by the
            // distance moved recovers the bounds at drag start. Example: start (10,10), now at
            // (15,12), so the bounds move by (-5,-2). rawDelta is then applied to these start
            // bounds, not added on top of movement already made.
            itemBounds.Offset(-dragDelta.X, -dragDelta.Y);

            if (movingBounds.IsEmpty)
            {
                movingBounds = itemBounds;
            }
            else
            {
                movingBounds.Union(itemBounds);
            }
        }

        // This is reached only if every item reported empty bounds. With no box to snap from, the
        // raw offset is used.
        if (movingBounds.IsEmpty)
        {
            HideSnapCadGuide();
            return rawDelta;
        }

        // This is where the group would land with no snapping. All anchor probes below are taken
        // from this box.
        var candidateBounds = new Rect(
            movingBounds.X + rawDelta.X,
            movingBounds.Y + rawDelta.Y,
            movingBounds.Width,
            movingBounds.Height);
        // The moving items are excluded as snap targets so the group cannot snap onto its own
        // geometry.
        var ignoredItems = selectedItems.ToHashSet();
        var snapTolerance = GetSnapToleranceMm();

        // The reference point has the highest priority, and grid fallback is off for it. If it
        // snaps, its correction wins over every bounding-box anchor. Example: reference start
        // (100,50) with rawDelta (12,3) is probed at (112,53). A snap at (110,50) gives a
        // correction of (-2,-3), so the returned offset is (10,0).
        if (TryGetDraggedSelectionSnapAnchorStart(selectedItems, out var dragReferenceCanvasPoint))
        {
            var dragReferenceWorldPoint = dragReferenceCanvasPoint + rawDelta;
            var referenceSnap = FindCadSnap(dragReferenceWorldPoint, ignoredItems, snapTolerance, includeGridFallback: false);
            if (referenceSnap.IsSnapped)
            {
                var referenceSnapDelta = referenceSnap.Point - dragReferenceWorldPoint;
                ShowSnapCadGuide(referenceSnap.Point, dragReferenceWorldPoint, referenceSnap.Kind);
                return rawDelta + referenceSnapDelta;
            }
        }

        // The four corners are always probed. The center and the edge midpoints are added only
        // when their interaction settings are on.
        var anchorPoints = new List<Point>
        {
            new(candidateBounds.Left, candidateBounds.Top),
            new(candidateBounds.Right, candidateBounds.Top),
            new(candidateBounds.Right, candidateBounds.Bottom),
            new(candidateBounds.Left, candidateBounds.Bottom)
        };
        if (IsInteractionSnapCenterAnchorEnabled())
        {
            anchorPoints.Add(GetRectCenter(candidateBounds));
        }
        if (IsInteractionSnapToMidpointsEnabled())
        {
            anchorPoints.Add(new Point(candidateBounds.Left + candidateBounds.Width * 0.5, candidateBounds.Top));
            anchorPoints.Add(new Point(candidateBounds.Right, candidateBounds.Top + candidateBounds.Height * 0.5));
            anchorPoints.Add(new Point(candidateBounds.Left + candidateBounds.Width * 0.5, candidateBounds.Bottom));
            anchorPoints.Add(new Point(candidateBounds.Left, candidateBounds.Top + candidateBounds.Height * 0.5));
        }

        // The seed has Kind None and uses the tolerance as its distance. Because the loop
        // condition also accepts any result while the kind is None, the first snapped anchor is
        // taken no matter how far it is.
        var bestSnap = new CadSnapResult(candidateBounds.TopLeft, CadSnapKind.None, snapTolerance);
        var bestAnchorPoint = candidateBounds.TopLeft;

        foreach (var anchorPoint in anchorPoints)
        {
            var snapResult = FindCadSnap(anchorPoint, ignoredItems, snapTolerance, includeGridFallback: false);
            if (!snapResult.IsSnapped)
            {
                continue;
            }

            // Distances within 1e-6 of each other count as a tie. A tie goes to the kind with the
            // higher GetCadSnapKindPriority. On equal distance and priority, the anchor earlier in
            // the list is kept.
            var distanceIsBetter = snapResult.Distance < bestSnap.Distance - 0.000001;
            var sameDistanceHigherPriority =
                Math.Abs(snapResult.Distance - bestSnap.Distance) <= 0.000001 &&
                GetCadSnapKindPriority(snapResult.Kind) > GetCadSnapKindPriority(bestSnap.Kind);

            if (bestSnap.Kind == CadSnapKind.None || distanceIsBetter || sameDistanceHigherPriority)
            {
                bestSnap = snapResult;
                bestAnchorPoint = anchorPoint;
            }
        }

        if (bestSnap.IsSnapped)
        {
            // The correction moves only the winning anchor onto its snap point. The whole group is
            // shifted by that same amount.
            var snapDelta = bestSnap.Point - bestAnchorPoint;
            ShowSnapCadGuide(bestSnap.Point, bestAnchorPoint, bestSnap.Kind);
            return rawDelta + snapDelta;
        }

        // This is tried only when no anchor snapped. The alignment positions are optional per
        // axis, and ShowAlignmentSnapCadGuides draws a line only for each axis that has a value.
        if (TryGetSelectionAlignmentCorrection(candidateBounds, ignoredItems, out var alignmentDelta, out var alignXCanvas, out var alignYCanvas))
        {
            ShowAlignmentSnapCadGuides(alignXCanvas, alignYCanvas);
            return rawDelta + alignmentDelta;
        }

        // Grid fallback rounds the top-left corner to the nearest multiple of the step. Example:
        // step 5 turns (12.4, 7.6) into (10, 10), a correction of (-2.4, 2.4). Math.Round rounds
        // exact halves to even, so 12.5 becomes 10, not 15.
        if (IsInteractionSnapToGridEnabled())
        {
            var gridStep = GetGridSnapStep();
            var topLeft = candidateBounds.TopLeft;
            var snappedTopLeft = new Point(
                Math.Round(topLeft.X / gridStep) * gridStep,
                Math.Round(topLeft.Y / gridStep) * gridStep);
            var snapDelta = snappedTopLeft - topLeft;

            if (IsInteractionSnapCenterAnchorEnabled())
            {
                var center = GetRectCenter(candidateBounds);
                var snappedCenter = new Point(
                    Math.Round(center.X / gridStep) * gridStep,
                    Math.Round(center.Y / gridStep) * gridStep);
                var centerDelta = snappedCenter - center;
                // The center snap replaces the corner snap when its correction is no longer. It
                // also replaces it when the corner already sits on the grid, even if the center
                // then moves further.
                if (centerDelta.Length <= snapDelta.Length || snapDelta.Length <= 0.0001)
                {
                    topLeft = center;
                    snappedTopLeft = snappedCenter;
                    snapDelta = centerDelta;
                }
            }

            // A guide is drawn only when an actual correction happens. The corrected offset is
            // returned either way.
            if (snapDelta.Length > 0.0001)
            {
                ShowSnapCadGuide(snappedTopLeft, topLeft, CadSnapKind.Grid);
            }
            else
            {
                HideSnapCadGuide();
            }
            return rawDelta + snapDelta;
        }

        HideSnapCadGuide();
        return rawDelta;
    }

    /// <summary>
    /// Snaps a dragged resize handle point, with grid fallback included. It ignores
    /// _activeResizeSnapIgnoredItems when that set is non-empty, and otherwise only the item being
    /// resized. When snapping is disabled or finds nothing, it returns the input point with Kind
    /// None and distance 0.
    /// </summary>
    private CadSnapResult GetCadSnapForResizeHandle(Point canvasPoint, WorkspaceItem resizedItem)
    {
        if (!IsCadSnapInteractionEnabled())
        {
            return new CadSnapResult(canvasPoint, CadSnapKind.None, 0d);
        }

        IReadOnlyCollection<WorkspaceItem> ignoredItems =
            _activeResizeSnapIgnoredItems is { Count: > 0 }
                ? _activeResizeSnapIgnoredItems
                : new[] { resizedItem };

        var resizeSnapTolerance = GetSnapToleranceMm();
        var snapResult = FindCadSnap(canvasPoint, ignoredItems, resizeSnapTolerance, includeGridFallback: true);
        return snapResult.IsSnapped
            ? snapResult
            : new CadSnapResult(canvasPoint, CadSnapKind.None, 0d);
    }

    /// <summary>
    /// Removes every tracked overlay element from the canvas, empties the tracking list and clears
    /// the live info text. The guide-drawing methods rely on this to start from a clean overlay.
    /// </summary>
    private void HideSnapCadGuide()
    {
        foreach (var element in _snapCadGuideElements)
        {
            WorkspaceCanvas.Children.Remove(element);
        }

        _snapCadGuideElements.Clear();
        HideSnapCadLiveInfo();
    }

    /// <summary>
    /// Line breaks are flattened to spaces so the multi-line snap text fits on one line, and a "· "
    /// prefix is added. Blank text collapses the text block. If the block does not exist, nothing
    /// happens.
    /// </summary>
    private void ShowSnapCadLiveInfo(string text)
    {
        if (SnapCadLiveInfoTextBlock == null)
        {
            return;
        }

        SnapCadLiveInfoTextBlock.Text = string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : $"· {text.Replace('\n', ' ').Replace('\r', ' ')}";
        SnapCadLiveInfoTextBlock.Visibility = string.IsNullOrWhiteSpace(SnapCadLiveInfoTextBlock.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void HideSnapCadLiveInfo()
    {
        if (SnapCadLiveInfoTextBlock == null)
        {
            return;
        }

        SnapCadLiveInfoTextBlock.Text = string.Empty;
        SnapCadLiveInfoTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Draws a full-canvas crosshair through the snap point and a ring centered on it. Strokes and
    /// the ring diameter are divided by the zoom scale so they stay roughly the same size on
    /// screen, with minimums in canvas units. Example: at zoom 2 the stroke is max(0.35, 0.5) = 0.5
    /// and the diameter is max(4.5, 3.5) = 4.5.
    /// </summary>
    private void ShowSnapCadGuide(Point snapPoint, Point movingAnchor, CadSnapKind kind)
    {
        HideSnapCadGuide();

        if (!IsCadSnapInteractionEnabled() || WorkspaceCanvas == null)
        {
            return;
        }

        // The canvas extent is its explicit Width or Height when set and positive. Otherwise it is
        // the actual size, but never less than 400. The same rule is repeated in each guide method
        // below.
        var width = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : Math.Max(400, WorkspaceCanvas.ActualWidth);
        var height = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : Math.Max(400, WorkspaceCanvas.ActualHeight);

        var cadGuideBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0x5A, 0xB4, 0xFF));
        var cadSnapBrush = new SolidColorBrush(Color.FromArgb(0xDC, 0xFF, 0xDC, 0x5A));

        var verticalGuide = new Line
        {
            X1 = snapPoint.X,
            Y1 = 0,
            X2 = snapPoint.X,
            Y2 = height,
            Stroke = cadGuideBrush,
            StrokeThickness = Math.Max(0.35, 1d / GetWorkspaceZoomScale()),
            StrokeDashArray = new DoubleCollection { 4, 4 },
            IsHitTestVisible = false
        };

        var horizontalGuide = new Line
        {
            X1 = 0,
            Y1 = snapPoint.Y,
            X2 = width,
            Y2 = snapPoint.Y,
            Stroke = cadGuideBrush,
            StrokeThickness = Math.Max(0.35, 1d / GetWorkspaceZoomScale()),
            StrokeDashArray = new DoubleCollection { 4, 4 },
            IsHitTestVisible = false
        };

        var workspaceZoomScale = GetWorkspaceZoomScale();
        var snapMarkerDiameter = Math.Max(4.5, 7d / workspaceZoomScale);
        var snapMarker = new Ellipse
        {
            Width = snapMarkerDiameter,
            Height = snapMarkerDiameter,
            Stroke = cadSnapBrush,
            StrokeThickness = Math.Max(0.65, 1d / workspaceZoomScale),
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        // Canvas positions set the top-left corner, so the ring is shifted back by half its
        // diameter to center it on the snap point.
        Canvas.SetLeft(snapMarker, snapPoint.X - snapMarkerDiameter * 0.5);
        Canvas.SetTop(snapMarker, snapPoint.Y - snapMarkerDiameter * 0.5);

        // The text label is optional, while the lines and the ring are added either way.
        if (ShouldShowSnapAndCoordinateLabels())
        {
            var compactInfo = BuildCompactSnapCadText(snapPoint, movingAnchor, kind);
            ShowSnapCadLiveInfo(compactInfo);
        }
        else
        {
            HideSnapCadLiveInfo();
        }

        AddSnapCadGuideElement(verticalGuide);
        AddSnapCadGuideElement(horizontalGuide);
        AddSnapCadGuideElement(snapMarker);
    }

    /// <summary>
    /// Draws dashed lines only for the axes that were aligned, with a dash pattern and color
    /// different from the snap crosshair. With neither axis set it draws nothing. When labels are
    /// off, the live info was already cleared by the HideSnapCadGuide call at the start.
    /// </summary>
    private void ShowAlignmentSnapCadGuides(double? x, double? y)
    {
        HideSnapCadGuide();

        if (!IsCadSnapInteractionEnabled() || WorkspaceCanvas == null || (!x.HasValue && !y.HasValue))
        {
            return;
        }

        var width = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : Math.Max(400, WorkspaceCanvas.ActualWidth);
        var height = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : Math.Max(400, WorkspaceCanvas.ActualHeight);

        var cadGuideBrush = new SolidColorBrush(Color.FromArgb(0xD2, 0xFF, 0x6E, 0xD2));
        var workspaceZoomScale = GetWorkspaceZoomScale();

        if (x.HasValue)
        {
            var verticalLine = new Line
            {
                X1 = x.Value,
                Y1 = 0,
                X2 = x.Value,
                Y2 = height,
                Stroke = cadGuideBrush,
                StrokeThickness = Math.Max(0.35, 1d / workspaceZoomScale),
                StrokeDashArray = new DoubleCollection { 5, 3 },
                IsHitTestVisible = false
            };
            AddSnapCadGuideElement(verticalLine);
        }

        if (y.HasValue)
        {
            var horizontalLine = new Line
            {
                X1 = 0,
                Y1 = y.Value,
                X2 = width,
                Y2 = y.Value,
                Stroke = cadGuideBrush,
                StrokeThickness = Math.Max(0.35, 1d / workspaceZoomScale),
                StrokeDashArray = new DoubleCollection { 5, 3 },
                IsHitTestVisible = false
            };
            AddSnapCadGuideElement(horizontalLine);
        }

        if (ShouldShowSnapAndCoordinateLabels())
        {
            var info = x.HasValue && y.HasValue ? "ALLINEA X / Y" : x.HasValue ? "ALLINEA X" : "ALLINEA Y";
            ShowSnapCadLiveInfo(info);
        }
    }

    /// <summary>
    /// When the anchor already lies on the snap point (within 1e-4 on both axes), only the kind
    /// label is returned. Otherwise the offset, distance and angle are added. Example: anchor (0,0)
    /// and snap (3,4) give X 3, Y 4, D 5 mm and an angle of 53.1°. The angle is measured in canvas
    /// axes.
    /// </summary>
    private string BuildCompactSnapCadText(Point snapPoint, Point movingAnchor, CadSnapKind kind)
    {
        var deltaX = snapPoint.X - movingAnchor.X;
        var deltaY = snapPoint.Y - movingAnchor.Y;
        var kindText = GetCadSnapKindLabel(kind);

        if (Math.Abs(deltaX) <= 0.0001 && Math.Abs(deltaY) <= 0.0001)
        {
            return kindText;
        }

        var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var angle = Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI;
        return $"{kindText}  X {deltaX:0.#}  Y {deltaY:0.#}\nD {distance:0.#} mm  ∠ {angle:0.#}°";
    }

    /// <summary>
    /// Gives the element a layout scale that counteracts workspace zoom. The starting value is
    /// 1/max(0.05, fallback), so a fallback of 0.01 gives 20. When WorkspaceScaleTransform exists,
    /// ScaleX and ScaleY are bound one-way to it through WorkspaceInverseZoomConverter, so later
    /// zoom changes update the label without rebuilding it.
    /// </summary>
    private void ApplyWorkspaceInverseZoomLayoutTransform(FrameworkElement element, double fallbackZoomScale)
    {
        if (element == null)
        {
            return;
        }

        var safeFallback = Math.Max(0.05, fallbackZoomScale);
        var inverseScale = 1d / safeFallback;
        var inverseTransform = new ScaleTransform(inverseScale, inverseScale);

        if (WorkspaceScaleTransform != null)
        {
            BindingOperations.SetBinding(
                inverseTransform,
                ScaleTransform.ScaleXProperty,
                new Binding(nameof(ScaleTransform.ScaleX))
                {
                    Source = WorkspaceScaleTransform,
                    Mode = BindingMode.OneWay,
                    Converter = WorkspaceInverseZoomConverter
                });

            BindingOperations.SetBinding(
                inverseTransform,
                ScaleTransform.ScaleYProperty,
                new Binding(nameof(ScaleTransform.ScaleY))
                {
                    Source = WorkspaceScaleTransform,
                    Mode = BindingMode.OneWay,
                    Converter = WorkspaceInverseZoomConverter
                });
        }

        element.LayoutTransform = inverseTransform;
    }

    /// <summary>
    /// Every size is multiplied by GetWorkspaceOverlayLabelScale, and prominent labels use larger
    /// base values. Example: with a scale of 1.2, a normal label gets a font size of 11.5 × 1.2 =
    /// 13.8. Inner spacing comes from the TextBlock margin, with the Border padding set to zero.
    /// </summary>
    private void ApplyWorkspaceOverlayLabelStyle(
        Border labelBox,
        TextBlock labelText,
        double zoomScale,
        bool compensateForWorkspaceZoom,
        bool prominent = false)
    {
        var textScale = GetWorkspaceOverlayLabelScale();
        var fontSize = (prominent ? 13.5 : 11.5) * textScale;
        var lineHeight = (prominent ? 16d : 13.5) * textScale;
        var horizontalPadding = (prominent ? 6d : 4d) * textScale;
        var verticalPadding = (prominent ? 3d : 1.5d) * textScale;
        var borderThickness = (prominent ? 0.9 : 0.75) * textScale;
        var cornerRadius = (prominent ? 4.5 : 3.5) * textScale;

        labelText.Foreground = Brushes.White;
        labelText.FontFamily = new FontFamily("Segoe UI");
        labelText.FontSize = fontSize;
        labelText.FontWeight = FontWeights.Medium;
        labelText.LineHeight = lineHeight;
        labelText.TextWrapping = TextWrapping.NoWrap;
        labelText.Margin = new Thickness(horizontalPadding, verticalPadding, horizontalPadding, verticalPadding);

        labelBox.Background = new SolidColorBrush(Color.FromArgb(0xB9, 0x11, 0x16, 0x1C));
        labelBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0x9B, 0x5A, 0xB4, 0xFF));
        labelBox.BorderThickness = new Thickness(borderThickness);
        labelBox.CornerRadius = new CornerRadius(cornerRadius);
        labelBox.Padding = new Thickness(0);
        labelBox.Opacity = 1.0;
        labelBox.SnapsToDevicePixels = true;

        // Without compensation the transform is reset to identity. This clears any earlier inverse
        // scale, so the label then grows and shrinks with the workspace zoom.
        if (compensateForWorkspaceZoom)
        {
            ApplyWorkspaceInverseZoomLayoutTransform(labelBox, zoomScale);
        }
        else
        {
            labelBox.LayoutTransform = Transform.Identity;
        }
    }

    /// <summary>
    /// The text goes through Loc.T before display. Hit testing is off by default so the label does
    /// not catch pointer input over the items beneath it.
    /// </summary>
    private Border CreateWorkspaceOverlayLabel(
        string text,
        double zoomScale,
        bool compensateForWorkspaceZoom,
        bool isHitTestVisible = false)
    {
        var labelText = new TextBlock
        {
            Text = Loc.T(text),
            IsHitTestVisible = isHitTestVisible
        };

        var labelBox = new Border
        {
            Child = labelText,
            IsHitTestVisible = isHitTestVisible
        };

        ApplyWorkspaceOverlayLabelStyle(labelBox, labelText, zoomScale, compensateForWorkspaceZoom);
        return labelBox;
    }

    /// <summary>
    /// Places a label down and to the right of the anchor and keeps it inside the canvas. The
    /// measured size is raised to a minimum scaled by text scale and 1/zoom. Example: text scale 1
    /// at zoom 2 gives a minimum width of 34 and an offset of 3.5.
    /// </summary>
    private Border CreateCompactCadInfoLabel(Point anchorPoint, string text, double width, double height)
    {
        var zoomScale = GetWorkspaceZoomScale();
        var labelBox = CreateWorkspaceOverlayLabel(
            text,
            zoomScale,
            compensateForWorkspaceZoom: true);

        labelBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        const double baseLabelWidth = 68d;
        const double baseLabelHeight = 23d;
        const double baseOffset = 7d;

        var textScale = GetWorkspaceOverlayLabelScale();
        var visualScale = 1d / zoomScale;
        var labelWidth = Math.Max(
            baseLabelWidth * textScale * visualScale,
            labelBox.DesiredSize.Width);
        var labelHeight = Math.Max(
            baseLabelHeight * textScale * visualScale,
            labelBox.DesiredSize.Height);
        var visualOffset = baseOffset * textScale * visualScale;

        var left = anchorPoint.X + visualOffset;
        var top = anchorPoint.Y + visualOffset;

        // The upper bound is floored at 0, so a label wider or taller than the canvas is pinned to
        // the left or top edge instead of getting a negative position.
        left = Math.Min(Math.Max(left, 0), Math.Max(0, width - labelWidth));
        top = Math.Min(Math.Max(top, 0), Math.Max(0, height - labelHeight));

        Canvas.SetLeft(labelBox, left);
        Canvas.SetTop(labelBox, top);
        return labelBox;
    }

    /// <summary>
    /// Prefers a spot above and to the right of the rotation handle. It flips to the left when the
    /// label would run past the right edge, and below when it would run past the top. A final clamp
    /// keeps it on the canvas. The offset here is not multiplied by the text scale.
    /// </summary>
    private Border CreateRotationCadInfoLabel(
        Point rotationHandlePoint,
        string text,
        double width,
        double height)
    {
        var zoomScale = GetWorkspaceZoomScale();
        var visualScale = 1d / Math.Max(0.05, zoomScale);
        var labelBox = CreateWorkspaceOverlayLabel(
            text,
            zoomScale,
            compensateForWorkspaceZoom: true);

        labelBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        const double baseLabelWidth = 68d;
        const double baseLabelHeight = 23d;
        const double baseVisualOffset = 10d;

        var textScale = GetWorkspaceOverlayLabelScale();
        var labelWidth = Math.Max(
            baseLabelWidth * textScale * visualScale,
            labelBox.DesiredSize.Width);
        var labelHeight = Math.Max(
            baseLabelHeight * textScale * visualScale,
            labelBox.DesiredSize.Height);
        var visualOffset = baseVisualOffset * visualScale;

        var left = rotationHandlePoint.X + visualOffset;
        var top = rotationHandlePoint.Y - labelHeight - visualOffset;

        if (left + labelWidth > width)
        {
            left = rotationHandlePoint.X - labelWidth - visualOffset;
        }

        if (top < 0)
        {
            top = rotationHandlePoint.Y + visualOffset;
        }

        left = Math.Min(Math.Max(left, 0), Math.Max(0, width - labelWidth));
        top = Math.Min(Math.Max(top, 0), Math.Max(0, height - labelHeight));

        Canvas.SetLeft(labelBox, left);
        Canvas.SetTop(labelBox, top);
        return labelBox;
    }

    /// <summary>
    /// Shows one label at the bottom-right corner of the bounds. It reads "RIDIM.", then the snap
    /// kind if any, then "SHIFT 1:1" when the aspect ratio is locked. The width and height follow,
    /// rounded to one decimal.
    /// </summary>
    private void ShowResizeCadMeasurementGuide(
        Rect bounds,
        bool aspectLocked = false,
        CadSnapKind snapKind = CadSnapKind.None)
    {
        HideSnapCadGuide();

        if (!ShouldShowResizeLabels() ||
            !IsCadSnapInteractionEnabled() ||
            WorkspaceCanvas == null)
        {
            return;
        }

        var width = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : Math.Max(400, WorkspaceCanvas.ActualWidth);
        var height = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : Math.Max(400, WorkspaceCanvas.ActualHeight);

        var kindText = snapKind == CadSnapKind.None ? string.Empty : $"  {GetCadSnapKindLabel(snapKind)}";
        var shiftText = aspectLocked ? "  SHIFT 1:1" : string.Empty;
        var info = $"RIDIM.{kindText}{shiftText}\nW {bounds.Width:0.#}  H {bounds.Height:0.#} mm";
        var anchorPoint = new Point(bounds.Right, bounds.Bottom);
        var labelBox = CreateCompactCadInfoLabel(anchorPoint, info, width, height);

        AddSnapCadGuideElement(labelBox);
    }

    /// <summary>
    /// For lines, shows one label beside the pointer with length and angle. For other kinds, a W
    /// label goes above the top-edge midpoint and an H label goes right of the right-edge midpoint.
    /// Nothing is shown while the bounds are still degenerate.
    /// </summary>
    private void ShowCreationCadMeasurementGuide(
        WorkspaceItem item,
        Point start,
        Point current,
        bool angleLocked)
    {
        HideSnapCadGuide();

        if (!ShouldShowCreationLabels() || WorkspaceCanvas == null)
        {
            return;
        }

        var width = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : Math.Max(400, WorkspaceCanvas.ActualWidth);
        var height = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : Math.Max(400, WorkspaceCanvas.ActualHeight);

        if (item.Kind == WorkspaceItemKind.Line)
        {
            var delta = current - start;
            var length = delta.Length;
            // A length near zero reports an angle of 0. Example: start (0,0) and current (10,10)
            // give L 14.1 mm at 45°.
            var angle = length <= 0.0001
                ? 0d
                : Math.Atan2(delta.Y, delta.X) * 180d / Math.PI;
            var shiftInfo = angleLocked ? "  SHIFT 45°" : string.Empty;
            var info = $"L {length:0.#} mm   ∠ {angle:0.#}°{shiftInfo}";
            // Side-anchored labels on the movable geometry avoid covering the
            // opposite side and do not block snapping on line endpoints.
            var lineLabel = CreateCreationSideMeasurementLabel(
                current,
                info,
                width,
                height,
                CreationMeasurementLabelPlacement.Pointer);

            AddSnapCadGuideElement(lineLabel);
            return;
        }

        var bounds = GetItemBounds(item);
        if (bounds.Width <= 0.0001 && bounds.Height <= 0.0001)
        {
            return;
        }

        var widthText = $"W {bounds.Width:0.#} mm";
        var heightText = $"H {bounds.Height:0.#} mm";
        var showHeightLabel = true;

        // The width and height texts shown, and whether the height label appears, are the values
        // this call assigns to its out parameters.
        TryGetNumericCreationMeasurementTexts(
            item,
            out widthText,
            out heightText,
            out showHeightLabel);

        var widthAnchor = new Point(bounds.Left + bounds.Width * 0.5, bounds.Top);
        var heightAnchor = new Point(bounds.Right, bounds.Top + bounds.Height * 0.5);

        var widthLabel = CreateCreationSideMeasurementLabel(
            widthAnchor,
            widthText,
            width,
            height,
            CreationMeasurementLabelPlacement.Width);

        AddSnapCadGuideElement(widthLabel);

        // The height label is skipped when the flag is off or the height text is blank.
        if (showHeightLabel && !string.IsNullOrWhiteSpace(heightText))
        {
            var heightLabel = CreateCreationSideMeasurementLabel(
                heightAnchor,
                heightText,
                width,
                height,
                CreationMeasurementLabelPlacement.Height);

            AddSnapCadGuideElement(heightLabel);
        }
    }

    private Border CreateCreationSideMeasurementLabel(
        Point anchorPoint,
        string text,
        double canvasWidth,
        double canvasHeight,
        CreationMeasurementLabelPlacement placement)
    {
        var zoomScale = GetWorkspaceZoomScale();
        var visualScale = 1d / Math.Max(0.1, zoomScale);
        var labelBox = CreateWorkspaceOverlayLabel(
            text,
            zoomScale,
            compensateForWorkspaceZoom: true);

        labelBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        const double baseLabelWidth = 68d;
        const double baseLabelHeight = 23d;
        const double baseOffset = 7d;

        var textScale = GetWorkspaceOverlayLabelScale();
        var labelWidth = Math.Max(
            baseLabelWidth * textScale * visualScale,
            labelBox.DesiredSize.Width);
        var labelHeight = Math.Max(
            baseLabelHeight * textScale * visualScale,
            labelBox.DesiredSize.Height);
        var visualOffset = baseOffset * textScale * visualScale;

        double left;
        double top;

        // The offset values are in canvas units that scale with 1/zoom. Example for Width: anchor
        // Y 5, label height 23 and offset 7 give top = -25, which flips below the edge to top =
        // 12.
        switch (placement)
        {
            case CreationMeasurementLabelPlacement.Width:
                // Width is fixed from anchor to anchor+W, so place the W
                // value above the bounds' midpoint to avoid covering the
                // later-created side of the RECT.
                left = anchorPoint.X - labelWidth * 0.5;
                top = anchorPoint.Y - labelHeight - visualOffset;

                if (top < 0)
                {
                    top = anchorPoint.Y + visualOffset;
                }

                break;

            case CreationMeasurementLabelPlacement.Height:
                // Height is applied by the final Y side, so place the H value
                // on the movable right side rather than under the fixed side.
                left = anchorPoint.X + visualOffset;
                top = anchorPoint.Y - labelHeight * 0.5;

                if (left + labelWidth > canvasWidth)
                {
                    left = anchorPoint.X - labelWidth - visualOffset;
                }

                break;

            // Pointer placement, and any other value, puts the label below and to the right of the
            // anchor.
            default:
                left = anchorPoint.X + visualOffset;
                top = anchorPoint.Y + visualOffset;
                break;
        }

        // The final clamp is applied after each placement, so even a flipped position stays inside
        // the canvas.
        left = Math.Min(Math.Max(left, 0), Math.Max(0, canvasWidth - labelWidth));
        top = Math.Min(Math.Max(top, 0), Math.Max(0, canvasHeight - labelHeight));

        Canvas.SetLeft(labelBox, left);
        Canvas.SetTop(labelBox, top);
        return labelBox;
    }

    /// <summary>
    /// Shown when rotation labels are enabled or numeric angle entry is active. During numeric
    /// entry it shows the typed buffer, or the current angle formatted in the current culture,
    /// followed by a caret bar and a hint line. "SHIFT 15°" is added when the angle is locked.
    /// </summary>
    private void ShowRotationCadMeasurementGuide(Rect bounds, Point centerPoint, double angleDegrees, bool angleLocked)
    {
        HideSnapCadGuide();

        if ((!ShouldShowRotationAndRadiusLabels() && !_rotationNumericInputActive) || WorkspaceCanvas == null)
        {
            return;
        }

        var width = !double.IsNaN(WorkspaceCanvas.Width) && WorkspaceCanvas.Width > 0
            ? WorkspaceCanvas.Width
            : Math.Max(400, WorkspaceCanvas.ActualWidth);
        var height = !double.IsNaN(WorkspaceCanvas.Height) && WorkspaceCanvas.Height > 0
            ? WorkspaceCanvas.Height
            : Math.Max(400, WorkspaceCanvas.ActualHeight);

        var shiftInfo = angleLocked ? "  SHIFT 15°" : string.Empty;
        string angleInfo;
        string inputHint = string.Empty;
        if (_rotationNumericInputActive)
        {
            var raw = string.IsNullOrWhiteSpace(_rotationNumericInputBuffer)
                ? angleDegrees.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
                : _rotationNumericInputBuffer;
            angleInfo = "∠ [" + raw + "|]°";
            inputHint = "\nINVIO conferma · BACKSPACE corregge";
        }
        else
        {
            angleInfo = $"∠ {angleDegrees:0.###}°";
        }
        var info = $"ROTAZ.{shiftInfo}\n{angleInfo}{inputHint}";
        var anchorPoint = GetRotationHandlePoint(bounds);
        var labelBox = CreateRotationCadInfoLabel(anchorPoint, info, width, height);

        AddSnapCadGuideElement(labelBox);
    }

    private void AddSnapCadGuideElement(FrameworkElement element)
    {
        // Z-index 12000 puts the overlay above canvas children with a lower index. Tracking the
        // element here is what allows HideSnapCadGuide to remove it later. The canvas must exist,
        // which each caller checks first.
        Panel.SetZIndex(element, 12000);
        WorkspaceCanvas.Children.Add(element);
        _snapCadGuideElements.Add(element);
    }

    /// <summary>
    /// Euclidean distance, inclusive of the tolerance, with a default tolerance of 12.
    /// </summary>
    private static bool ArePointsNear(Point a, Point b, double tolerance = 12)
    {
        return (a - b).Length <= tolerance;
    }

    /// <summary>
    /// Wrapper that returns only the point from FindCadSnap. It builds no ignore list when no item
    /// is given, uses the configured snap tolerance unless maxDistance is supplied, and enables
    /// grid fallback by default.
    /// </summary>
    private Point SnapToExistingNode(Point canvasPoint, WorkspaceItem ignoreItem = null, double? maxDistance = null, bool snapToGridFallback = true)
    {
        var ignoredItems = ignoreItem == null ? null : new[] { ignoreItem };
        return FindCadSnap(
            canvasPoint,
            ignoredItems,
            maxDistance ?? GetSnapToleranceMm(),
            snapToGridFallback).Point;
    }
}
