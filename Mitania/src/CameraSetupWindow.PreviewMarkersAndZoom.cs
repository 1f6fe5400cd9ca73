/*
 * Handles mouse input on the camera preview overlay: dragging a rectangle around the guided
 * calibration sheet, clicking alignment targets, and zooming and right-button panning the preview.
 * It also builds G-code that raster-engraves the guided ArUco markers. Every point conversion goes
 * through GetDisplayedImageRect, which models the frame fitted uniformly and centred in the
 * canvas. TryViewportPointToImagePoint and TryImagePointToViewportPoint are its two directions.
 * Picked points are stored in image pixels, so each zoom or pan change only re-projects them
 * through RedrawPreviewMarkersCore. State shared across handlers includes _alignmentImagePoints,
 * _previewZoom, PreviewTranslateTransform, the guided-selection flags and _isPreviewPanning, and
 * each gesture runs in the order button-down, move, button-up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Window = System.Windows.Window;

namespace Mitania;

public partial class CameraSetupWindow : Window
{
    /// <summary>
    /// Runs in one of two modes. While guided sheet selection is active it starts a rubber-band
    /// drag and returns early, so the alignment-click path below never runs in that state.
    /// Otherwise, on step 2 with a frozen frame, each click adds one alignment point.
    /// </summary>
    private void PreviewMarkerCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_guidedSheetSelectionActive && _alignmentFrame != null && !_alignmentFrame.Empty())
        {
            var viewportPoint = e.GetPosition(PreviewMarkerCanvas);
            // A drag can only start on image pixels. The viewport start is kept for drawing the
            // band, and the image start is kept for building the final rectangle on release.
            if (!TryViewportPointToImagePoint(viewportPoint, _alignmentFrame.Width, _alignmentFrame.Height, out var imagePoint))
            {
                return;
            }

            _guidedSheetSelectionDragging = true;
            _guidedSheetSelectionStart = viewportPoint;
            _guidedSheetSelectionStartImage = imagePoint;
            _guidedSheetSelectionVisual = new Rectangle
            {
                Stroke = FindBrush("Accent", Color.FromRgb(0x3d, 0x9b, 0xe9)),
                StrokeThickness = 2,
                StrokeDashArray = [5, 3],
                Fill = Brushes.Transparent
            };
            // Clearing the canvas removes earlier markers or an earlier sheet outline, so only the
            // new band is visible.
            PreviewMarkerCanvas.Children.Clear();
            PreviewMarkerCanvas.Children.Add(_guidedSheetSelectionVisual);
            Canvas.SetLeft(_guidedSheetSelectionVisual, viewportPoint.X);
            Canvas.SetTop(_guidedSheetSelectionVisual, viewportPoint.Y);
            // Capture keeps MouseMove and MouseLeftButtonUp arriving even when the pointer leaves
            // the canvas. The button-up handler releases it.
            PreviewMarkerCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Once the number of picked points equals the number of workspace points, further clicks
        // are ignored, so the list never grows past that count.
        if (_currentStep != 2 || !_alignmentFrozen || _alignmentFrame == null || _alignmentImagePoints.Count >= _alignmentWorkspacePoints.Count)
        {
            return;
        }

        var position = e.GetPosition(PreviewMarkerCanvas);
        if (!TryViewportPointToImagePoint(position, _alignmentFrame.Width, _alignmentFrame.Height, out var clickedPoint))
        {
            return;
        }

        // The stored value is the point returned by RefineAlignmentPoint for the click, not the
        // raw clicked pixel.
        var refinedPoint = CameraCalibrationEngine.RefineAlignmentPoint(_alignmentFrame, clickedPoint);
        _alignmentImagePoints.Add(refinedPoint);
        // Any computed alignment is dropped whenever the point set changes, so no homography built
        // from an older set of points survives.
        _workingConfiguration.ClearAlignment();

        // Quando si acquisiscono tutti e sei i bersagli della parte alta, passa
        // automaticamente al fotogramma inferiore senza azzerare i punti appena
        // selezionati. I tre bersagli finali andranno solo nell'area bassa.
        if (_alignmentImagePoints.Count == 6 && _alignmentTopViewFrame != null && _alignmentBottomViewFrame != null)
        {
            // The check is for exactly six points, so the switch happens on the sixth pick. If an
            // undo takes the count back to five, the next pick triggers it again. With only one
            // captured frame, every point stays on that frame.
            ActivateAlignmentView(
                AlignmentCapturedView.BottomArea,
                "Punti 1–6 acquisiti. Vista cambiata automaticamente: seleziona ora i tre bersagli della parte BASSA.");
            SetAlignmentMessage("Vista inferiore attiva. Continua con basso sinistra, basso centro e basso destra.", false);
        }

        UpdateAlignmentProgress();
        RedrawPreviewMarkers();
        e.Handled = true;
    }

    /// <summary>
    /// Resizes the rubber band. Min gives the top-left corner and Abs gives the size, so dragging
    /// up or to the left also works. For example, start (200,150) and current (120,190) give left
    /// 120, top 150, width 80, height 40.
    /// </summary>
    private void PreviewMarkerCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_guidedSheetSelectionActive || !_guidedSheetSelectionDragging || _guidedSheetSelectionVisual == null)
        {
            return;
        }

        var current = e.GetPosition(PreviewMarkerCanvas);
        var left = Math.Min(_guidedSheetSelectionStart.X, current.X);
        var top = Math.Min(_guidedSheetSelectionStart.Y, current.Y);
        _guidedSheetSelectionVisual.Width = Math.Abs(current.X - _guidedSheetSelectionStart.X);
        _guidedSheetSelectionVisual.Height = Math.Abs(current.Y - _guidedSheetSelectionStart.Y);
        Canvas.SetLeft(_guidedSheetSelectionVisual, left);
        Canvas.SetTop(_guidedSheetSelectionVisual, top);
        e.Handled = true;
    }

    /// <summary>
    /// Dragging is cleared and capture released before any validation, so none of the early returns
    /// leaves the mouse captured.
    /// </summary>
    private async void PreviewMarkerCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_guidedSheetSelectionActive || !_guidedSheetSelectionDragging || _alignmentFrame == null)
        {
            return;
        }

        _guidedSheetSelectionDragging = false;
        if (Mouse.Captured == PreviewMarkerCanvas)
        {
            PreviewMarkerCanvas.ReleaseMouseCapture();
        }

        var releasePoint = e.GetPosition(PreviewMarkerCanvas);
        // When the release point falls outside the image, selection mode stays active and the user
        // simply drags again.
        if (!TryViewportPointToImagePoint(releasePoint, _alignmentFrame.Width, _alignmentFrame.Height, out var releaseImagePoint))
        {
            GuidedSheetStatusText.Text = Loc.T("La selezione è uscita dall'immagine. Trascina nuovamente il rettangolo sul foglio.");
            return;
        }

        // The rectangle is rebuilt in image pixels from the two stored corners, whichever way the
        // drag went.
        var left = Math.Min(_guidedSheetSelectionStartImage.X, releaseImagePoint.X);
        var top = Math.Min(_guidedSheetSelectionStartImage.Y, releaseImagePoint.Y);
        var right = Math.Max(_guidedSheetSelectionStartImage.X, releaseImagePoint.X);
        var bottom = Math.Max(_guidedSheetSelectionStartImage.Y, releaseImagePoint.Y);
        var selected = new Rect(left, top, right - left, bottom - top);
        // Each side must cover at least 20% of the frame. On a 1920×1080 frame that means at least
        // 384 px wide and 216 px high.
        var minimumWidth = _alignmentFrame.Width * 0.20;
        var minimumHeight = _alignmentFrame.Height * 0.20;

        if (selected.Width < minimumWidth || selected.Height < minimumHeight)
        {
            GuidedSheetStatusText.Text = Loc.T("Rettangolo troppo piccolo. Seleziona l'intero foglio che rappresenta l'area di lavoro.");
            PreviewMarkerCanvas.Children.Clear();
            return;
        }

        // Aspect ratios are compared in log space, so the limit is symmetric: the selection passes
        // when selected/expected lies between 1/1.45 and 1.45. For a 400×300 mm area (1.333), an
        // 800×500 px box gives 1.2 and passes, while 900×400 gives 1.69 and is rejected. The
        // Math.Max guards keep the division off zero.
        var selectedRatio = selected.Width / Math.Max(1, selected.Height);
        var expectedRatio = _context.WorkAreaWidthMm / Math.Max(1, _context.WorkAreaHeightMm);
        if (Math.Abs(Math.Log(selectedRatio / expectedRatio)) > Math.Log(1.45))
        {
            GuidedSheetStatusText.Text = Loc.T("La selezione non ha proporzioni compatibili con l'area di lavoro. Trascina il rettangolo seguendo meglio i bordi del foglio.");
            PreviewMarkerCanvas.Children.Clear();
            return;
        }

        // Only an accepted rectangle is stored and ends selection mode. After that, clicks take
        // the alignment path.
        _guidedSheetImageRect = selected;
        _guidedSheetSelectionActive = false;
        // The overlay with expected marker positions is drawn before the await, so it is visible
        // while calibration continues.
        DrawGuidedSheetOverlay(showMarkerPositions: true);
        GuidedSheetStatusText.Text = Loc.T("Area acquisita. Da qui in poi Vectorforge procede automaticamente.");
        e.Handled = true;
        await ContinueGuidedSheetCalibrationAsync();
    }

    /// <summary>
    /// Outlines the accepted sheet and can also mark where each guided marker should appear.
    /// Workspace millimetres are mapped linearly into the sheet's image rectangle, so perspective
    /// is not modelled.
    /// </summary>
    private void DrawGuidedSheetOverlay(bool showMarkerPositions)
    {
        if (_alignmentFrame == null || _guidedSheetImageRect.IsEmpty)
        {
            return;
        }

        PreviewMarkerCanvas.Children.Clear();
        var topLeft = new Point2d(_guidedSheetImageRect.Left, _guidedSheetImageRect.Top);
        var bottomRight = new Point2d(_guidedSheetImageRect.Right, _guidedSheetImageRect.Bottom);
        // If either corner cannot be projected, the method returns after the canvas has already
        // been cleared, leaving it empty.
        if (!TryImagePointToViewportPoint(topLeft, _alignmentFrame.Width, _alignmentFrame.Height, out var viewportTopLeft)
            || !TryImagePointToViewportPoint(bottomRight, _alignmentFrame.Width, _alignmentFrame.Height, out var viewportBottomRight))
        {
            return;
        }

        var sheetBorder = new Rectangle
        {
            Width = Math.Abs(viewportBottomRight.X - viewportTopLeft.X),
            Height = Math.Abs(viewportBottomRight.Y - viewportTopLeft.Y),
            Stroke = FindBrush("Good", Color.FromRgb(0x43, 0xd1, 0x7b)),
            StrokeThickness = 2.2,
            StrokeDashArray = [7, 3],
            Fill = Brushes.Transparent
        };
        Canvas.SetLeft(sheetBorder, Math.Min(viewportTopLeft.X, viewportBottomRight.X));
        Canvas.SetTop(sheetBorder, Math.Min(viewportTopLeft.Y, viewportBottomRight.Y));
        PreviewMarkerCanvas.Children.Add(sheetBorder);

        if (!showMarkerPositions)
        {
            return;
        }

        foreach ((int MarkerId, Point2d Point, double SizeMm) target in CameraCalibrationEngine.BuildGuidedArucoTargets(
            _context.WorkAreaWidthMm,
            _context.WorkAreaHeightMm))
        {
            // The target point is treated as the marker centre. For example, with a 400×300 mm
            // area, a target at (50,30) of size 20 mm, and a sheet at left 100, top 80, 800×600
            // px: normalized (0.125, 0.1) gives image centre (200,140) and a 40×40 px marker.
            var normalizedX = target.Point.X / Math.Max(1, _context.WorkAreaWidthMm);
            var normalizedY = target.Point.Y / Math.Max(1, _context.WorkAreaHeightMm);
            var imageX = _guidedSheetImageRect.Left + _guidedSheetImageRect.Width * normalizedX;
            var imageY = _guidedSheetImageRect.Top + _guidedSheetImageRect.Height * normalizedY;
            var markerWidth = _guidedSheetImageRect.Width * target.SizeMm / Math.Max(1, _context.WorkAreaWidthMm);
            var markerHeight = _guidedSheetImageRect.Height * target.SizeMm / Math.Max(1, _context.WorkAreaHeightMm);
            var center = new Point2d(imageX, imageY);
            var half = new Size2d(markerWidth * 0.5, markerHeight * 0.5);

            // A marker whose corners cannot be projected is skipped without a message.
            if (TryImagePointToViewportPoint(
                new Point2d(center.X - half.Width, center.Y - half.Height),
                _alignmentFrame.Width,
                _alignmentFrame.Height,
                out var start)
                && TryImagePointToViewportPoint(
                new Point2d(center.X + half.Width, center.Y + half.Height),
                _alignmentFrame.Width,
                _alignmentFrame.Height,
                out var end))
            {
                var marker = new Rectangle
                {
                    Width = Math.Abs(end.X - start.X),
                    Height = Math.Abs(end.Y - start.Y),
                    Stroke = FindBrush("Accent", Color.FromRgb(0x3d, 0x9b, 0xe9)),
                    StrokeThickness = 1.5,
                    StrokeDashArray = [3, 2],
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(marker, Math.Min(start.X, end.X));
                Canvas.SetTop(marker, Math.Min(start.Y, end.Y));
                PreviewMarkerCanvas.Children.Add(marker);
            }
        }
    }

    /// <summary>
    /// Clears every picked point and the computed alignment. When two views exist it returns to the
    /// top view, because picking restarts from point 1.
    /// </summary>
    private void ResetAlignmentPointsButton_Click(object sender, RoutedEventArgs e)
    {
        _alignmentImagePoints.Clear();
        _workingConfiguration.ClearAlignment();
        if (_alignmentTopViewFrame != null && _alignmentBottomViewFrame != null)
        {
            ActivateAlignmentView(AlignmentCapturedView.TopArea, "Punti azzerati. Vista parte ALTA ripristinata.");
        }
        // The hint depends on whether a frame is frozen, since without one there is nothing to
        // click yet.
        SetAlignmentMessage(_alignmentFrozen
            ? "Punti azzerati. Riparti dal bersaglio in alto a sinistra."
            : "Acquisisci prima le due viste oppure usa un solo fotogramma.", false);
        UpdateAlignmentProgress();
        RedrawPreviewMarkers();
    }

    /// <summary>
    /// Removes only the most recent point.
    /// </summary>
    private void UndoAlignmentPointButton_Click(object sender, RoutedEventArgs e)
    {
        if (_alignmentImagePoints.Count == 0)
        {
            return;
        }

        _alignmentImagePoints.RemoveAt(_alignmentImagePoints.Count - 1);
        _workingConfiguration.ClearAlignment();
        // If the count drops below six while the bottom view is shown, the top view comes back so
        // points 1–6 are re-picked on their own frame.
        if (_alignmentImagePoints.Count < 6
            && _activeAlignmentView == AlignmentCapturedView.BottomArea
            && _alignmentTopViewFrame != null)
        {
            ActivateAlignmentView(AlignmentCapturedView.TopArea, "Vista parte ALTA ripristinata per correggere i punti 1–6.");
        }
        SetAlignmentMessage("Ultimo punto rimosso. Seleziona nuovamente il bersaglio indicato.", false);
        UpdateAlignmentProgress();
        // Offset controls are refreshed because the alignment they depend on has just been
        // cleared.
        UpdateWorkspaceOffsetControls(true);
        RedrawPreviewMarkers();
    }

    /// <summary>
    /// Calibration needs exactly one image point per workspace point, and the lists are passed side
    /// by side in click order.
    /// </summary>
    private void CalculateAlignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_alignmentImagePoints.Count != _alignmentWorkspacePoints.Count)
        {
            SetAlignmentMessage("Seleziona tutti i nove bersagli prima di calcolare l'allineamento.", true);
            return;
        }

        try
        {
            var calibration = CameraCalibrationEngine.CalibrateAlignment(_alignmentImagePoints, _alignmentWorkspacePoints);
            // The work-area size used at calibration is stored with the homography. Earlier fine
            // correction and fine offset are discarded along with the old alignment.
            _workingConfiguration.HomographyToWorkspaceMm = calibration.HomographyToWorkspaceMm.ToList();
            _workingConfiguration.CalibratedWorkAreaWidthMm = _context.WorkAreaWidthMm;
            _workingConfiguration.CalibratedWorkAreaHeightMm = _context.WorkAreaHeightMm;
            _workingConfiguration.ClearAlignmentFineCorrection();
            _workingConfiguration.ClearWorkspaceFineOffset();
            _workingConfiguration.AlignmentRmsErrorMm = calibration.RmsErrorMm;
            _workingConfiguration.AlignmentMaxErrorMm = calibration.MaxErrorMm;
            _workingConfiguration.AlignmentInlierCount = calibration.InlierCount;
            _workingConfiguration.AlignmentCalibratedUtc = DateTime.UtcNow;
            _workingConfiguration.Normalize();
            SetWorkspaceOffsetTextBoxes();
            UpdateWorkspaceOffsetControls(true);
            // RMS bands: up to 0.8 mm excellent, up to 1.8 good, up to 3.0 acceptable, above that
            // poor. For example, 2.1 mm reads acceptable with a save hint, while 3.2 mm reads poor
            // and the message is flagged as an error.
            var quality = calibration.RmsErrorMm <= 0.8 ? "eccellente" : calibration.RmsErrorMm <= 1.8 ? "buono" : calibration.RmsErrorMm <= 3.0 ? "accettabile" : "scarso";
            SetAlignmentMessage(
                $"Allineamento calcolato: RMS {calibration.RmsErrorMm:0.00} mm, errore massimo {calibration.MaxErrorMm:0.00} mm, {calibration.InlierCount}/9 punti coerenti ({quality}). " +
                (calibration.RmsErrorMm > 3.0
                    ? "Per una precisione seria azzera e riclicca i centri, oppure migliora messa a fuoco e illuminazione."
                    : "La sovrapposizione può essere salvata."),
                calibration.RmsErrorMm > 3.0);
            UpdateNavigationState();
        }
        catch (Exception exception)
        {
            // Any failure from the calibration step is shown through the exception message instead
            // of being thrown further.
            SetAlignmentMessage(exception.Message, true);
        }
    }

    /// <summary>
    /// Refreshes the zoom controls and then redraws. Transform paths call the Core variant directly
    /// because ApplyPreviewZoomTransform already updates the controls.
    /// </summary>
    private void RedrawPreviewMarkers()
    {
        UpdatePreviewZoomControls();
        RedrawPreviewMarkersCore();
    }

    private void RedrawPreviewMarkersCore()
    {
        // The canvas is cleared first, so outside step 2 or without a frozen frame, any overlay
        // disappears, including the guided sheet outline.
        PreviewMarkerCanvas.Children.Clear();
        if (_currentStep != 2 || !_alignmentFrozen || _alignmentFrame == null)
        {
            return;
        }

        // Each circle is 18 px across and centred on the point by offsetting half the diameter.
        // Its number label sits 8 px right of and 20 px above the point.
        const double diameter = 18;
        for (var index = 0; index < _alignmentImagePoints.Count; index++)
        {
            var imagePoint = _alignmentImagePoints[index];
            if (!TryImagePointToViewportPoint(
                imagePoint,
                _alignmentFrame.Width,
                _alignmentFrame.Height,
                out var viewportPoint))
            {
                continue;
            }

            var x = viewportPoint.X;
            var y = viewportPoint.Y;

            // IsHitTestVisible false lets clicks on a marker still reach the canvas handler.
            var marker = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Stroke = new SolidColorBrush(Color.FromRgb(0xff, 0xcf, 0x4a)),
                StrokeThickness = 2.2,
                Fill = new SolidColorBrush(Color.FromArgb(65, 255, 207, 74)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(marker, x - diameter * 0.5);
            Canvas.SetTop(marker, y - diameter * 0.5);
            PreviewMarkerCanvas.Children.Add(marker);

            // Labels are 1-based and use invariant culture, so point 1 is the first entry in the
            // list.
            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 15, 20, 27)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xff, 0xcf, 0x4a)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock
                {
                    Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                },
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, x + 8);
            Canvas.SetTop(label, y - 20);
            PreviewMarkerCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Inverse of the displayed-rect mapping. Example: a 1000×500 canvas with a 1920×1080 frame
    /// gives scale 0.463 and a displayed rect of 888.9×500 at left 55.6. A click at (500,250) maps
    /// to about (960,540). Clamping to width−1 and height−1 covers clicks on the right or bottom
    /// edge, which Contains accepts.
    /// </summary>
    private bool TryViewportPointToImagePoint(Point viewportPoint, int imageWidth, int imageHeight, out Point2d imagePoint)
    {
        imagePoint = default;
        var displayedRect = GetDisplayedImageRect(imageWidth, imageHeight);
        if (displayedRect.IsEmpty)
        {
            return false;
        }

        if (!displayedRect.Contains(viewportPoint))
        {
            return false;
        }

        var x = (viewportPoint.X - displayedRect.Left) / displayedRect.Width * imageWidth;
        var y = (viewportPoint.Y - displayedRect.Top) / displayedRect.Height * imageHeight;
        imagePoint = new Point2d(
            Math.Clamp(x, 0, Math.Max(0, imageWidth - 1)),
            Math.Clamp(y, 0, Math.Max(0, imageHeight - 1)));
        return true;
    }

    /// <summary>
    /// Forward mapping with no containment check, so image points outside the frame land outside
    /// the displayed rect. It fails only when the layout is empty or the result is not finite.
    /// </summary>
    private bool TryImagePointToViewportPoint(Point2d imagePoint, int imageWidth, int imageHeight, out Point viewportPoint)
    {
        viewportPoint = default;
        var displayedRect = GetDisplayedImageRect(imageWidth, imageHeight);
        if (displayedRect.IsEmpty)
        {
            return false;
        }

        viewportPoint = new Point(
            displayedRect.Left + imagePoint.X / imageWidth * displayedRect.Width,
            displayedRect.Top + imagePoint.Y / imageHeight * displayedRect.Height);
        return double.IsFinite(viewportPoint.X) && double.IsFinite(viewportPoint.Y);
    }

    /// <summary>
    /// Returns Rect.Empty when the canvas has no layout size yet or the image size is zero or
    /// negative. Both converters treat that as failure.
    /// </summary>
    private Rect GetDisplayedImageRect(int imageWidth, int imageHeight)
    {
        var viewportWidth = PreviewMarkerCanvas.ActualWidth;
        var viewportHeight = PreviewMarkerCanvas.ActualHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            return Rect.Empty;
        }

        // La Image usa Stretch="Uniform": nessun bordo nero o deformazione.
        var fitScale = Math.Min(viewportWidth / imageWidth, viewportHeight / imageHeight);
        var displayedWidth = imageWidth * fitScale;
        var displayedHeight = imageHeight * fitScale;
        var left = (viewportWidth - displayedWidth) * 0.5;
        var top = (viewportHeight - displayedHeight) * 0.5;
        return new Rect(left, top, displayedWidth, displayedHeight);
    }

    /// <summary>
    /// Zoom and pan are available only on step 2 with a frozen, non-empty frame.
    /// </summary>
    private bool CanUsePreviewZoom =>
        _currentStep == 2
        && _alignmentFrozen
        && _alignmentFrame != null
        && !_alignmentFrame.Empty();

    private void PreviewViewport_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!CanUsePreviewZoom)
        {
            return;
        }

        // Only the wheel direction matters, not Delta's size. Each notch multiplies or divides by
        // PreviewZoomStep around the pointer position.
        var requestedZoom = e.Delta > 0 ? PreviewZoomStep : 1.0 / PreviewZoomStep;
        SetPreviewZoom(_previewZoom * requestedZoom, e.GetPosition(PreviewViewport));
        e.Handled = true;
    }

    private void PreviewZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        SetPreviewZoom(_previewZoom / PreviewZoomStep, GetPreviewViewportCenter());
    }

    private void PreviewZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        SetPreviewZoom(_previewZoom * PreviewZoomStep, GetPreviewViewportCenter());
    }

    private void PreviewZoomResetButton_Click(object sender, RoutedEventArgs e)
    {
        ResetPreviewZoom();
    }

    /// <summary>
    /// Zooms about an anchor. With screen = zoom × base + translate, the new translate is a − (a −
    /// t) × ratio, which keeps the base point under the anchor still. For example, going from 1× to
    /// 2× with t = 0 and anchor x = 300 gives t = −300, and base 300 still shows at 300. Clamping
    /// afterwards can shift this.
    /// </summary>
    private void SetPreviewZoom(double requestedZoom, Point anchor)
    {
        if (!CanUsePreviewZoom)
        {
            return;
        }

        var newZoom = Math.Clamp(requestedZoom, PreviewZoomMinimum, PreviewZoomMaximum);
        // Requests that barely change the zoom, such as clicks at a limit after clamping, stop
        // here without recomputing the pan or redrawing.
        if (Math.Abs(newZoom - _previewZoom) <= 0.0001)
        {
            return;
        }

        var zoomRatio = newZoom / _previewZoom;
        PreviewTranslateTransform.X = anchor.X - (anchor.X - PreviewTranslateTransform.X) * zoomRatio;
        PreviewTranslateTransform.Y = anchor.Y - (anchor.Y - PreviewTranslateTransform.Y) * zoomRatio;
        _previewZoom = newZoom;
        ApplyPreviewZoomTransform();
    }

    /// <summary>
    /// Ends any pan first so no capture is left behind, then goes back to 1× with zero translation.
    /// </summary>
    private void ResetPreviewZoom()
    {
        EndPreviewPan();
        _previewZoom = 1;
        PreviewTranslateTransform.X = 0;
        PreviewTranslateTransform.Y = 0;
        ApplyPreviewZoomTransform();
    }

    /// <summary>
    /// Clamping reads _previewZoom, so the field must already hold the new value. Markers are
    /// redrawn so they follow the new transform.
    /// </summary>
    private void ApplyPreviewZoomTransform()
    {
        PreviewScaleTransform.ScaleX = _previewZoom;
        PreviewScaleTransform.ScaleY = _previewZoom;
        ClampPreviewPan();
        UpdatePreviewZoomControls();
        RedrawPreviewMarkersCore();
    }

    private void ClampPreviewPan()
    {
        // Without a frame the size is zero, the rect is empty, and the translation is left
        // unchanged.
        var imageWidth = _alignmentFrame?.Width ?? 0;
        var imageHeight = _alignmentFrame?.Height ?? 0;
        var displayedRect = GetDisplayedImageRect(imageWidth, imageHeight);
        var viewportWidth = PreviewMarkerCanvas.ActualWidth;
        var viewportHeight = PreviewMarkerCanvas.ActualHeight;
        if (displayedRect.IsEmpty || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return;
        }

        // Trasformazione applicata: screen = zoom * base + translate.
        // Se l'immagine trasformata è più piccola del viewport, la centriamo;
        // altrimenti impedisce il superamento dei bordi dell'immagine.
        PreviewTranslateTransform.X = ClampPreviewAxis(
            PreviewTranslateTransform.X,
            displayedRect.Left,
            displayedRect.Right,
            _previewZoom,
            viewportWidth);

        PreviewTranslateTransform.Y = ClampPreviewAxis(
            PreviewTranslateTransform.Y,
            displayedRect.Top,
            displayedRect.Bottom,
            _previewZoom,
            viewportHeight);
    }

    /// <summary>
    /// Example: base 55.6..944.4 in a 1000-wide viewport. At 1× the width of 888.9 fits, so the
    /// result is 500 − 500 = 0, centred. At 2× the width is 1777.8, so the translation is clamped
    /// between 1000 − 1888.9 = −888.9 and −111.1, which keeps both image edges at or beyond the
    /// viewport edges.
    /// </summary>
    private static double ClampPreviewAxis(
        double translation,
        double baseStart,
        double baseEnd,
        double zoom,
        double viewportLength)
    {
        if ((baseEnd - baseStart) * zoom <= viewportLength)
        {
            return viewportLength * 0.5 - (baseStart + baseEnd) * 0.5 * zoom;
        }

        var minimumTranslation = viewportLength - baseEnd * zoom;
        var maximumTranslation = -baseStart * zoom;
        return Math.Clamp(translation, minimumTranslation, maximumTranslation);
    }

    /// <summary>
    /// Panning starts only when zoomed above 1×. It records the pointer and translation at the
    /// start so the pan is computed from those values.
    /// </summary>
    private void PreviewViewport_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanUsePreviewZoom || _previewZoom <= 1.0001)
        {
            return;
        }

        _isPreviewPanning = true;
        _previewPanStart = e.GetPosition(PreviewViewport);
        _previewPanStartX = PreviewTranslateTransform.X;
        _previewPanStartY = PreviewTranslateTransform.Y;
        PreviewViewport.CaptureMouse();
        PreviewViewport.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void PreviewViewport_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPreviewPanning)
        {
            return;
        }

        // If the right button was released without delivering a button-up event, the pan ends on
        // the next move.
        if (e.RightButton != MouseButtonState.Pressed)
        {
            EndPreviewPan();
            return;
        }

        var current = e.GetPosition(PreviewViewport);
        // Translation is computed from the drag start instead of adding per-move deltas, so
        // repeated moves do not drift. It is then clamped to the image bounds.
        PreviewTranslateTransform.X = _previewPanStartX + current.X - _previewPanStart.X;
        PreviewTranslateTransform.Y = _previewPanStartY + current.Y - _previewPanStart.Y;
        ClampPreviewPan();
        RedrawPreviewMarkersCore();
        e.Handled = true;
    }

    private void PreviewViewport_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPreviewPanning)
        {
            return;
        }

        EndPreviewPan();
        e.Handled = true;
    }

    /// <summary>
    /// When capture is lost from outside, only the panning state and cursor are reset. There is no
    /// capture left to release.
    /// </summary>
    private void PreviewViewport_LostMouseCapture(object sender, MouseEventArgs e)
    {
        _isPreviewPanning = false;
        PreviewViewport.Cursor = null;
    }

    private void EndPreviewPan()
    {
        _isPreviewPanning = false;
        if (Mouse.Captured == PreviewViewport)
        {
            PreviewViewport.ReleaseMouseCapture();
        }

        PreviewViewport.Cursor = null;
    }

    /// <summary>
    /// Used as the zoom anchor for the buttons. Math.Max keeps the centre at zero or above before
    /// layout.
    /// </summary>
    private Point GetPreviewViewportCenter()
    {
        return new Point(
            Math.Max(0, PreviewViewport.ActualWidth) * 0.5,
            Math.Max(0, PreviewViewport.ActualHeight) * 0.5);
    }

    /// <summary>
    /// Out and reset are enabled only above 1× and zoom-in only below 8×, using fixed tolerances.
    /// The label rounds, so 1.5 shows as "150%".
    /// </summary>
    private void UpdatePreviewZoomControls()
    {
        var canUseZoom = CanUsePreviewZoom;
        PreviewZoomPanel.Visibility = canUseZoom ? Visibility.Visible : Visibility.Collapsed;
        PreviewZoomText.Text = $"{_previewZoom * 100:0}%";
        PreviewZoomOutButton.IsEnabled = canUseZoom && _previewZoom > 1.0001;
        PreviewZoomInButton.IsEnabled = canUseZoom && _previewZoom < 7.9999;
        PreviewZoomResetButton.IsEnabled = canUseZoom && _previewZoom > 1.0001;
    }

    /// <summary>
    /// Emits G-code that fills each marker's set cells with horizontal scan lines. The S value is
    /// the power percentage of MaxSValue, kept between 1 and MaxSValue: for example, 35% of 1000
    /// gives 350, and 0% gives 1. Travel speed is kept between 300 and 20000.
    /// </summary>
    private string BuildGuidedArucoGCode(double powerPercent, double speed)
    {
        var sb = new System.Text.StringBuilder();
        var sValue = Math.Clamp((int)Math.Round(_context.MaxSValue * powerPercent / 100.0), 1, _context.MaxSValue);
        var travel = Math.Clamp(_context.DefaultTravelSpeedMmMin, 300, 20000);

        sb.AppendLine("; Vectorforge - calibrazione webcam guidata / marker ArUco");
        // G21 selects millimetres, G90 absolute coordinates, and M5 turns the spindle or laser off
        // before any motion.
        sb.AppendLine("G21");
        sb.AppendLine("G90");
        sb.AppendLine("M5");

        foreach ((int MarkerId, Point2d Point, double SizeMm) target in CameraCalibrationEngine.BuildGuidedArucoTargets(
            _context.WorkAreaWidthMm,
            _context.WorkAreaHeightMm))
        {
            // Cells is a row × column grid where true means the cell is burned. The marker is a
            // square of SizeMm centred on the target point, so each cell is SizeMm divided by the
            // grid size.
            var cells = CameraCalibrationEngine.BuildArucoMarkerCells(target.MarkerId);
            var rows = cells.GetLength(0);
            var columns = cells.GetLength(1);
            var cellWidth = target.SizeMm / columns;
            var cellHeight = target.SizeMm / rows;
            var left = target.Point.X - target.SizeMm * 0.5;
            var top = target.Point.Y - target.SizeMm * 0.5;
            // Line spacing is one eighth of the smaller cell side, kept between 0.22 and 0.42 mm.
            // A 5 mm cell would give 0.625, clamped to 0.42. Lines start half a spacing inside the
            // cell and stop before cellBottom.
            var scanSpacing = Math.Clamp(Math.Min(cellWidth, cellHeight) / 8.0, 0.22, 0.42);

            sb.AppendLine($"; ArUco ID {target.MarkerId}");
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    if (!cells[row, column])
                    {
                        continue;
                    }

                    var cellLeft = left + column * cellWidth;
                    var cellRight = cellLeft + cellWidth;
                    var cellTop = top + row * cellHeight;
                    var cellBottom = cellTop + cellHeight;
                    // The flag is reset for every cell. While it is false a stroke runs from
                    // cellLeft to cellRight, and flipping it after each line makes consecutive
                    // lines alternate direction.
                    var leftToRight = false;
                    for (var y = cellTop + scanSpacing * 0.5; y < cellBottom; y += scanSpacing)
                    {
                        // AppendMarkedLine receives both the travel and burn speeds together with
                        // the S value for each stroke.
                        AppendMarkedLine(
                            sb,
                            leftToRight ? new Point2d(cellRight, y) : new Point2d(cellLeft, y),
                            leftToRight ? new Point2d(cellLeft, y) : new Point2d(cellRight, y),
                            travel,
                            speed,
                            sValue);
                        leftToRight = !leftToRight;
                    }
                }
            }
        }

        // The trailer turns the laser off, dwells with G4, and turns it off again.
        sb.AppendLine("M5");
        sb.AppendLine("G4 P0.5");
        sb.AppendLine("M5");
        return sb.ToString();
    }
}
