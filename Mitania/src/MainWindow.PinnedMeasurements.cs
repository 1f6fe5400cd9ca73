/*
 * Handles pinned measurement annotations and the workspace canvas geometry for the main window.
 * Measurements are restyled from a preset, edited in a modal dialog, and have their labels dragged
 * with the mouse. Each edit changes the measurement objects and then calls
 * RedrawPinnedMeasurements. A label drag runs Begin, then Update on each move, then End or Cancel,
 * sharing the dragged measurement, badge, start point, start offset and moved flag in fields. The
 * machine area and origin corner are read from the input controls on every call, and they drive
 * canvas sizing, canvas-to-machine conversion, the grid overlay and fit-to-view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaBrushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a single placement that puts the submenu popup 8 px past the right edge of its
    /// target, aligned with the target's top; the popup's own size is not used.
    /// </summary>
    public static CustomPopupPlacementCallback ContextSubmenuRightPlacementCallback { get; } =
        (popupSize, targetSize, _) =>
        [
            new CustomPopupPlacement(
                new Point(targetSize.Width + 8, 0),
                PopupPrimaryAxis.Horizontal)
        ];

    /// <summary>
    /// Returns the colour hex (alpha first), stroke scale, arrowhead flag and display name of the
    /// selected preset; every preset turns arrowheads on.
    /// </summary>
    private (string ColorHex, double Scale, bool ShowArrowheads, string Name) GetSelectedQuoteStylePreset()
    {
        // Falls back to the yellow preset when the combo box is null, nothing is selected or the
        // item has no Tag; an unknown tag also reaches the default arm below.
        var tag = (QuoteStylePresetComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "technical-yellow";
        return tag switch
        {
            "clean-white" => ("#FFFFFFFF", 0.90, true, "Bianco pulito"),
            "control-red" => ("#FFFF6B6B", 1.15, true, "Rosso controllo"),
            "draft-blue" => ("#FF66C7FF", 1.00, true, "Azzurro rilievo"),
            _ => ("#FFFFD668", 1.00, true, "Giallo tecnico"),
        };
    }

    /// <summary>
    /// Overwrites colour, stroke and arrowheads on every existing pinned measurement and also
    /// stores them as defaults. Stroke scale is kept between 0.4 and 3.0.
    /// </summary>
    private void ApplyQuoteStyleToAllAndDefault(string colorHex, double strokeScale, bool showArrowheads, bool pushUndo)
    {
        // A scale of 5.0 becomes 3.0 and 0.1 becomes 0.4, so the stored defaults and every
        // measurement get the same clamped value.
        strokeScale = Math.Clamp(strokeScale, 0.4, 3.0);
        // The snapshot is taken before any field is written, so it records the values from before
        // the change.
        if (pushUndo) SaveStateForUndo();
        _defaultPinnedMeasurementColorHex = colorHex;
        _defaultPinnedMeasurementStrokeScale = strokeScale;
        _defaultPinnedMeasurementShowArrowheads = showArrowheads;
        foreach (var measurement in _pinnedMeasurements)
        {
            measurement.ColorHex = colorHex;
            measurement.StrokeScale = strokeScale;
            measurement.ShowArrowheads = showArrowheads;
        }
        // One redraw after the loop, not one per measurement.
        RedrawPinnedMeasurements();
    }

    private void ShowPinnedMeasurementPropertiesDialog(MainWindow.PinnedMeasurementAnnotation measurement)
    {
        // Distance constraints have their own dialog, so only linear and angular measurements
        // build the form below.
        if (measurement.Kind == MainWindow.PinnedMeasurementKind.DistanceConstraint)
        {
            ShowDistanceConstraintPropertiesDialog(measurement);
            return;
        }

        SelectPinnedMeasurement(measurement, true);
        // Modal dialog centred on the main window; its height follows the content, and its width
        // starts at 460.
        var dialog = new Window
        {
            Title = Loc.F("RuntimeUI.010", $"Proprietà quota #{measurement.Index}"),
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height,
            Width = 460,
            MinWidth = 390,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = new SolidColorBrush(Color.FromRgb(24, 28, 34)),
        };
        // Keeps the dialog within the given sizes and 24 px inside the screen's work area.
        ResponsiveWindowSizing.AttachDialogBounds(dialog, 390, 320, 640, 700, 24);

        // Two-column form: a fixed 150 px label column and a star column for the text boxes; row
        // counts the grid rows already used.
        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var row = 0;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var measurementHelp = new TextBlock
        {
            Text = measurement.Kind == MainWindow.PinnedMeasurementKind.Angle
                ? "Quota angolare: modifica vertice, bracci e posizione etichetta."
                : "Quota lineare: modifica punto iniziale, punto finale e posizione etichetta.",
            Foreground = new SolidColorBrush(Color.FromRgb(156, 166, 182)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(measurementHelp, row);
        Grid.SetColumnSpan(measurementHelp, 2);
        root.Children.Add(measurementHelp);
        row++;

        // Local helper that captures root and row, so each call appends the next row. Values are
        // shown with two decimals in the current culture, which matches the CurrentCulture parsing
        // in Apply. Applying unchanged fields therefore stores them rounded to 0.01.
        TextBox AddField(string label, double value)
        {
            AddPropertyRow(root, ref row, label, out var box);
            box.Text = value.ToString("0.00");
            return box;
        }

        var startXBox = AddField("Inizio X", measurement.Start.X);
        var startYBox = AddField("Inizio Y", measurement.Start.Y);
        // For angles, Start is the vertex and End is the first arm, so only the labels change
        // here.
        var endXBox = AddField(measurement.Kind == MainWindow.PinnedMeasurementKind.Angle ? "Braccio A X" : "Fine X", measurement.End.X);
        var endYBox = AddField(measurement.Kind == MainWindow.PinnedMeasurementKind.Angle ? "Braccio A Y" : "Fine Y", measurement.End.Y);
        // These boxes stay null for non-angle measurements, and the Apply handler checks them
        // again before parsing.
        TextBox? secondEndXBox = null;
        TextBox? secondEndYBox = null;
        if (measurement.Kind == MainWindow.PinnedMeasurementKind.Angle)
        {
            secondEndXBox = AddField("Braccio B X", measurement.AngleSecondEnd.X);
            secondEndYBox = AddField("Braccio B Y", measurement.AngleSecondEnd.Y);
        }
        var labelOffsetXBox = AddField("Etichetta offset X", measurement.LabelOffsetX);
        var labelOffsetYBox = AddField("Etichetta offset Y", measurement.LabelOffsetY);

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var cancel = new Button { Content = Loc.T("Annulla"), MinWidth = 82, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => dialog.Close();
        var ok = new Button { Content = Loc.T("Applica"), MinWidth = 82 };
        ok.Click += (_, _) =>
        {
            // Every common field is parsed before anything is changed. One bad value reports a
            // status message and leaves the dialog open with the measurement untouched.
            if (!double.TryParse(startXBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var startX) ||
                !double.TryParse(startYBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var startY) ||
                !double.TryParse(endXBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var endX) ||
                !double.TryParse(endYBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var endY) ||
                !double.TryParse(labelOffsetXBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var offsetX) ||
                !double.TryParse(labelOffsetYBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var offsetY))
            {
                UpdateStatus(Loc.T("Controlla i valori numerici della quota."));
                return;
            }

            // Starts from the current second arm so non-angle measurements keep their value
            // unchanged.
            var secondEnd = measurement.AngleSecondEnd;
            if (measurement.Kind == MainWindow.PinnedMeasurementKind.Angle)
            {
                if (secondEndXBox is null || secondEndYBox is null ||
                    !double.TryParse(secondEndXBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var secondEndX) ||
                    !double.TryParse(secondEndYBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var secondEndY))
                {
                    UpdateStatus(Loc.T("Controlla i valori numerici della quota angolare."));
                    return;
                }
                secondEnd = new Point(secondEndX, secondEndY);
            }

            // The undo snapshot is taken only after all parsing succeeds, so a rejected attempt
            // adds no undo entry.
            SaveStateForUndo();
            measurement.Start = new Point(startX, startY);
            measurement.End = new Point(endX, endY);
            if (measurement.Kind == MainWindow.PinnedMeasurementKind.Angle)
            {
                measurement.AngleSecondEnd = secondEnd;
            }
            measurement.LabelOffsetX = offsetX;
            measurement.LabelOffsetY = offsetY;
            // Redraws before closing so the canvas shows the new geometry as soon as the dialog
            // goes away.
            RedrawPinnedMeasurements();
            dialog.Close();
            UpdateStatus(Loc.F("FinalDynamic.085", $"Metro: proprietà quota #{measurement.Index} aggiornate."));
        };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        Grid.SetRow(actions, row);
        Grid.SetColumnSpan(actions, 2);
        root.Children.Add(actions);
        // Vertical scrolling lets the form fit the height set by the dialog bounds; horizontal
        // scrolling is disabled so the help text wraps to the dialog width.
        dialog.Content = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Blocks until Cancel, Apply or the window's close button closes the dialog.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Computes the label's canvas position. Angle labels sit on the bisector of the two arms out
    /// from the vertex; linear labels, and angles with degenerate arms, sit near the segment
    /// midpoint. The user's label offset is added in both cases.
    /// </summary>
    private Point GetPinnedMeasurementLabelPoint(MainWindow.PinnedMeasurementAnnotation measurement, double zoomScale)
    {
        if (measurement.Kind == MainWindow.PinnedMeasurementKind.Angle)
        {
            var vertex = measurement.Start;
            var vectorA = measurement.End - vertex;
            var vectorB = measurement.AngleSecondEnd - vertex;
            // If either arm is 0.05 units or shorter, the direction is undefined, so the code
            // falls through to midpoint placement.
            if (vectorA.Length > 0.05 && vectorB.Length > 0.05)
            {
                vectorA.Normalize();
                vectorB.Normalize();
                var bisector = vectorA + vectorB;
                // Opposite arms cancel out when summed, so the perpendicular of arm A is used
                // instead. Example: A = (1,0) and B = (−1,0) sum to zero, and (−0, 1) becomes the
                // bisector.
                if (bisector.Length <= 0.001)
                {
                    bisector = new Vector(-vectorA.Y, vectorA.X);
                }
                bisector.Normalize();
                // Distance is 45% of the shorter arm, kept between 18 and 46
                // screen pixels. Example: arms 100 and 60 at zoom 2 give 27, which is capped to
                // 46/2 = 23.
                var labelDistance = Math.Clamp(Math.Min((measurement.End - vertex).Length, (measurement.AngleSecondEnd - vertex).Length) * 0.45, 18 / zoomScale, 46 / zoomScale);
                return new Point(
                    vertex.X + bisector.X * labelDistance + measurement.LabelOffsetX,
                    vertex.Y + bisector.Y * labelDistance + measurement.LabelOffsetY);
            }
        }

        // Linear placement: the midpoint moves 4 screen pixels right and 14 up, divided by zoom so
        // the gap stays the same on screen. At zoom 2 that is +2 and −7 canvas units.
        var start = measurement.Start;
        var end = measurement.End;
        return new Point(
            ((start.X + end.X) / 2) + (4 / zoomScale) + measurement.LabelOffsetX,
            ((start.Y + end.Y) / 2) - (14 / zoomScale) + measurement.LabelOffsetY);
    }

    private void BeginPinnedMeasurementLabelDrag(MainWindow.PinnedMeasurementAnnotation measurement, Border labelBadge, MouseButtonEventArgs e)
    {
        // Only the left button starts a drag; other buttons are left unhandled for other handlers
        // such as the context menu.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        SelectPinnedMeasurement(measurement, false);
        _draggedPinnedMeasurement = measurement;
        _draggedPinnedMeasurementLabel = labelBadge;
        // The start point is stored in canvas coordinates, so later deltas are already in the same
        // units as the label offsets, whatever the zoom and pan.
        _pinnedMeasurementLabelDragStartCanvasPoint = ScreenToCanvas(GetViewportPoint(e));
        _pinnedMeasurementLabelStartOffset = new Point(measurement.LabelOffsetX, measurement.LabelOffsetY);
        // Cleared here so the first real movement in UpdatePinnedMeasurementLabelDrag takes the
        // undo snapshot.
        _pinnedMeasurementLabelDragMoved = false;
        labelBadge.Opacity = 0.98;
        // Mouse capture keeps move and button-up events coming to the badge even when the pointer
        // leaves it.
        labelBadge.CaptureMouse();
        UpdateStatus("Quota CAD: quota selezionata. Trascina l'etichetta per spostarla oppure click destro per opzioni.");
        e.Handled = true;
    }

    private void UpdatePinnedMeasurementLabelDrag(MouseEventArgs e)
    {
        // Does nothing when no drag is active or the left button is no longer held.
        if (_draggedPinnedMeasurement is null || _draggedPinnedMeasurementLabel is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var currentPoint = ScreenToCanvas(GetViewportPoint(e));
        var delta = currentPoint - _pinnedMeasurementLabelDragStartCanvasPoint;
        // At most one snapshot per drag, taken when the first update moves more than 0.01 units.
        // After the first update the flag is set, so later updates skip this check.
        if (!_pinnedMeasurementLabelDragMoved && delta.Length > 0.01)
        {
            SaveStateForUndo();
        }

        // The offset is the start offset plus the total delta from the drag start, not a sum of
        // per-move steps, so repeated moves do not drift.
        _draggedPinnedMeasurement.LabelOffsetX = _pinnedMeasurementLabelStartOffset.X + delta.X;
        _draggedPinnedMeasurement.LabelOffsetY = _pinnedMeasurementLabelStartOffset.Y + delta.Y;
        // Only the badge is repositioned during the drag; no full redraw of the measurements
        // happens here.
        var zoomScale = GetWorkspaceZoomScale();
        var labelPoint = GetPinnedMeasurementLabelPoint(_draggedPinnedMeasurement, zoomScale);
        Canvas.SetLeft(_draggedPinnedMeasurementLabel, labelPoint.X);
        Canvas.SetTop(_draggedPinnedMeasurementLabel, labelPoint.Y);
        _pinnedMeasurementLabelDragMoved = true;
        e.Handled = true;
    }

    private void EndPinnedMeasurementLabelDrag(MouseButtonEventArgs e)
    {
        if (_draggedPinnedMeasurement is null || _draggedPinnedMeasurementLabel is null)
        {
            return;
        }

        var measurement = _draggedPinnedMeasurement;
        var label = _draggedPinnedMeasurementLabel;
        label.ReleaseMouseCapture();
        // Restores the resting opacity: 0.98 for the selected measurement, 0.72 for others.
        label.Opacity = ReferenceEquals(_selectedPinnedMeasurement, measurement)
            ? 0.98
            : 0.72;
        // Clearing these fields ends the drag, so later move events return early in
        // UpdatePinnedMeasurementLabelDrag.
        _draggedPinnedMeasurement = null;
        _draggedPinnedMeasurementLabel = null;
        // A click without movement only selects the measurement; the properties panel and status
        // change only after an actual move.
        if (_pinnedMeasurementLabelDragMoved)
        {
            UpdateQuotePropertiesPanel();
            UpdateStatus(Loc.F("FinalDynamic.084", $"Metro: etichetta quota #{measurement.Index} spostata."));
        }
        e.Handled = true;
    }

    private void CancelPinnedMeasurementLabelDrag()
    {
        // Releases capture only if the badge still holds it. Offsets already applied during the
        // drag stay, and opacity is not reset here.
        if (_draggedPinnedMeasurementLabel is not null && _draggedPinnedMeasurementLabel.IsMouseCaptured)
        {
            _draggedPinnedMeasurementLabel.ReleaseMouseCapture();
        }
        _draggedPinnedMeasurementLabel = null;
        _draggedPinnedMeasurement = null;
        _pinnedMeasurementLabelDragMoved = false;
    }

    private static Ellipse CreatePinnedMeasureMarker(Point point, System.Windows.Media.Brush fill, double zoomScale)
    {
        // Zoom is floored at 0.05 so a zero or tiny zoom cannot produce huge or infinite sizes.
        var scale = Math.Max(0.05, zoomScale);
        // Size and stroke are divided by zoom to stay constant on screen. At zoom 2 the circle is
        // 1.8 units wide with a 0.34 stroke.
        var size = 3.6 / scale;
        var marker = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = MediaBrushes.Transparent,
            Stroke = fill,
            StrokeThickness = 0.68 / scale,
            IsHitTestVisible = false,
        };

        // Offsets by half the size so the circle is centred on the point.
        Canvas.SetLeft(marker, point.X - (marker.Width / 2));
        Canvas.SetTop(marker, point.Y - (marker.Height / 2));
        return marker;
    }

    private void EnsureWorkspaceSurfaceSize()
    {
        var machineArea = GetConfiguredMachineArea();
        var targetWidth = machineArea.Width;
        var targetHeight = machineArea.Height;
        // GetConfiguredMachineArea accepts any positive parse, including infinity, so non-finite
        // sizes are replaced by 400 here as well.
        if (!IsFinitePositive(targetWidth)) targetWidth = 400.0;
        if (!IsFinitePositive(targetHeight)) targetHeight = 400.0;

        // An unset WPF Width is NaN, which counts as changed, so the first call always sizes the
        // canvas.
        var widthChanged = !IsFinitePositive(WorkspaceCanvas.Width) || Math.Abs(WorkspaceCanvas.Width - targetWidth) > 0.001;
        var heightChanged = !IsFinitePositive(WorkspaceCanvas.Height) || Math.Abs(WorkspaceCanvas.Height - targetHeight) > 0.001;
        // Sizes within 0.001 of the target are left alone, which avoids a needless grid overlay
        // refresh.
        if (!widthChanged && !heightChanged)
        {
            return;
        }

        WorkspaceCanvas.Width = targetWidth;
        WorkspaceCanvas.Height = targetHeight;
        UpdateWorkspaceGridVisualScale();
    }

    private void UpdateWorkspaceGridVisualScale()
    {
        if (WorkspaceGridOverlay is null || WorkspaceCanvas is null)
        {
            return;
        }

        var viewScale = 1.0;
        // Prefers the live scale transform; the zoom slider is used only when the transform is
        // missing or its scale is not a finite positive number.
        if (WorkspaceScaleTransform is not null && IsFinitePositive(WorkspaceScaleTransform.ScaleX))
        {
            viewScale = WorkspaceScaleTransform.ScaleX;
        }
        else if (ZoomSlider is not null)
        {
            viewScale = ZoomScaleFromSliderValue(ZoomSlider.Value);
        }

        // A missing or non-finite pan is sent to the overlay as 0 so grid drawing never gets NaN
        // or infinity.
        var offsetX = WorkspaceTranslateTransform is null || double.IsNaN(WorkspaceTranslateTransform.X) || double.IsInfinity(WorkspaceTranslateTransform.X)
            ? 0.0
            : WorkspaceTranslateTransform.X;
        var offsetY = WorkspaceTranslateTransform is null || double.IsNaN(WorkspaceTranslateTransform.Y) || double.IsInfinity(WorkspaceTranslateTransform.Y)
            ? 0.0
            : WorkspaceTranslateTransform.Y;
        var width = IsFinitePositive(WorkspaceCanvas.Width) ? WorkspaceCanvas.Width : 400.0;
        var height = IsFinitePositive(WorkspaceCanvas.Height) ? WorkspaceCanvas.Height : 400.0;

        WorkspaceGridOverlay.ViewScale = viewScale;
        WorkspaceGridOverlay.ViewOffsetX = offsetX;
        WorkspaceGridOverlay.ViewOffsetY = offsetY;
        WorkspaceGridOverlay.WorkspaceWidth = width;
        WorkspaceGridOverlay.WorkspaceHeight = height;
        // The grid overlay gets the same origin corner that the coordinate conversions below use.
        WorkspaceGridOverlay.MachineOriginIndex = GetConfiguredMachineOriginIndex();
        // Invalidating triggers the overlay's redraw with the new view values.
        WorkspaceGridOverlay.InvalidateVisual();
    }

    private static bool IsFinitePositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }

    private (double Width, double Height) GetConfiguredMachineArea()
    {
        // Each axis falls back to 400 on its own when its box is missing, fails to parse or holds
        // a value that is zero or negative.
        var width = 400.0;
        var height = 400.0;

        if (MachineWidthTextBox is not null &&
            TryEvaluateNumericInput(MachineWidthTextBox.Text, out var parsedWidth) &&
            parsedWidth > 0)
        {
            width = parsedWidth;
        }

        if (MachineHeightTextBox is not null &&
            TryEvaluateNumericInput(MachineHeightTextBox.Text, out var parsedHeight) &&
            parsedHeight > 0)
        {
            height = parsedHeight;
        }

        return (width, height);
    }

    private int GetConfiguredMachineOriginIndex()
    {
        // Uses the combo box when present, otherwise the configured origin. A SelectedIndex of −1
        // (no selection) clamps to 0.
        return Math.Clamp(MachineOriginComboBox?.SelectedIndex ?? _appConfig.Machine.OriginIndex, 0, 3);
    }

    private Point GetMachineHomePointInCanvasCoordinates()
    {
        var (width, height) = GetConfiguredMachineArea();
        return GetMachineHomePointInCanvasCoordinates(width, height, GetConfiguredMachineOriginIndex());
    }

    /// <summary>
    /// Maps origin index to the home corner in canvas coordinates, where Y grows downward: 0
    /// bottom-left, 1 top-left, 2 bottom-right, 3 top-right. Sizes are floored at 1.
    /// </summary>
    private static Point GetMachineHomePointInCanvasCoordinates(double machineWidth, double machineHeight, int originIndex)
    {
        machineWidth = Math.Max(1.0, machineWidth);
        machineHeight = Math.Max(1.0, machineHeight);
        return Math.Clamp(originIndex, 0, 3) switch
        {
            1 => new Point(0, 0),
            2 => new Point(machineWidth, machineHeight),
            3 => new Point(machineWidth, 0),
            _ => new Point(0, machineHeight),
        };
    }

    /// <summary>
    /// Clamps into the machine area, then mirrors the axes according to the origin corner. Example:
    /// origin 0, area 400×300, canvas (50, 20) gives machine (50, 280).
    /// </summary>
    private Point CanvasPointToMachinePoint(Point canvasPoint)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var x = Math.Clamp(canvasPoint.X, 0, machineWidth);
        var y = Math.Clamp(canvasPoint.Y, 0, machineHeight);
        return GetConfiguredMachineOriginIndex() switch
        {
            1 => new Point(x, y),
            2 => new Point(machineWidth - x, machineHeight - y),
            3 => new Point(machineWidth - x, y),
            _ => new Point(x, machineHeight - y),
        };
    }

    /// <summary>
    /// Uses the same formulas as CanvasPointToMachinePoint because each mapping is a reflection and
    /// so is its own inverse. With origin 0 and area 400×300, machine (50, 280) gives back canvas
    /// (50, 20).
    /// </summary>
    private Point MachinePointToCanvasPoint(Point machinePoint)
    {
        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var x = Math.Clamp(machinePoint.X, 0, machineWidth);
        var y = Math.Clamp(machinePoint.Y, 0, machineHeight);
        return GetConfiguredMachineOriginIndex() switch
        {
            1 => new Point(x, y),
            2 => new Point(machineWidth - x, machineHeight - y),
            3 => new Point(machineWidth - x, y),
            _ => new Point(x, machineHeight - y),
        };
    }

    private List<Point> ConvertCanvasPathToMachinePath(List<Point> canvasPath)
    {
        // Converts each point separately, so every point of the path is also clamped into the
        // machine area.
        return canvasPath.Select(CanvasPointToMachinePoint).ToList();
    }

    private void FitWorkspaceToView()
    {
        // Does nothing until the window is loaded and every element it reads or writes exists.
        if (!IsLoaded || WorkspaceHostBorder is null || WorkspaceCanvas is null || WorkspaceScaleTransform is null || WorkspaceTranslateTransform is null || ZoomSlider is null)
        {
            return;
        }

        // Sizes the canvas first, so the canvas dimensions used below match the current machine
        // area.
        EnsureWorkspaceSurfaceSize();

        // Leaves room for 2 units plus the padding of 24 on both sides. Example: host 1000×700
        // gives 950×650. For a 400×300 bed the scale is min(2.375, 2.167) = 2.167 before
        // clamping.
        var availableWidth = WorkspaceHostBorder.ActualWidth - 2 - (WorkspaceViewPadding * 2);
        var availableHeight = WorkspaceHostBorder.ActualHeight - 2 - (WorkspaceViewPadding * 2);
        // A host too small for the padding leaves a non-positive space, which is replaced by 1.
        availableWidth = IsFinitePositive(availableWidth) ? availableWidth : 1;
        availableHeight = IsFinitePositive(availableHeight) ? availableHeight : 1;

        var workspaceWidth = IsFinitePositive(WorkspaceCanvas.Width)
            ? WorkspaceCanvas.Width
            : 400.0;
        var workspaceHeight = IsFinitePositive(WorkspaceCanvas.Height)
            ? WorkspaceCanvas.Height
            : 400.0;

        var fitScale = Math.Min(
            availableWidth / workspaceWidth,
            availableHeight / workspaceHeight);

        if (double.IsNaN(fitScale) || double.IsInfinity(fitScale) || fitScale <= 0)
        {
            fitScale = 1;
        }

        // The fit scale is clamped to the allowed zoom range before it is applied to the transform
        // and the slider.
        fitScale = ClampWorkspaceZoomScale(fitScale);

        WorkspaceScaleTransform.ScaleX = fitScale;
        WorkspaceScaleTransform.ScaleY = fitScale;
        // Called here for the new scale and again after panning, so the grid also gets the final
        // offsets.
        UpdateWorkspaceGridVisualScale();
        SetZoomSliderValueSilently(fitScale);

        var fittedWidth = workspaceWidth * fitScale;
        var fittedHeight = workspaceHeight * fitScale;

        if (!IsFinitePositive(fittedWidth))
        {
            fittedWidth = workspaceWidth;
        }

        if (!IsFinitePositive(fittedHeight))
        {
            fittedHeight = workspaceHeight;
        }

        // Centres the bed and rounds to whole units. In the example above, (950 − 866.7)/2 + 24
        // rounds to an X offset of 66, and Y gets 24.
        var offsetX = Math.Round(WorkspaceViewPadding + ((availableWidth - fittedWidth) / 2));
        var offsetY = Math.Round(WorkspaceViewPadding + ((availableHeight - fittedHeight) / 2));
        // Non-finite offsets fall back to the padding so the bed still starts inside the view.
        WorkspaceTranslateTransform.X = double.IsNaN(offsetX) || double.IsInfinity(offsetX) ? WorkspaceViewPadding : offsetX;
        WorkspaceTranslateTransform.Y = double.IsNaN(offsetY) || double.IsInfinity(offsetY) ? WorkspaceViewPadding : offsetY;
        ClampWorkspacePan();
        UpdateWorkspaceGridVisualScale();
        // Selection visuals and the zoom text are refreshed last, after the scale and pan are
        // final.
        RefreshSelectionVisuals();
        UpdateZoomText();
    }

    // Adds a label and a text box on a new auto-height row of the two-column grid.
    private void AddPropertyRow(Grid root, ref int row, string label, out TextBox box)
    {
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var title = new TextBlock
        {
            Text = Loc.T(label),
            Foreground = new SolidColorBrush(Color.FromRgb(156, 166, 182)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 10, 4)
        };
        Grid.SetRow(title, row);
        root.Children.Add(title);
        // TryFindResource returns null when the style is missing, so the box then falls back to
        // the default TextBox look.
        box = new TextBox { Style = TryFindResource("SmallDarkTextBoxStyle") as Style, Margin = new Thickness(0, 4, 0, 4) };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        root.Children.Add(box);
        // Advances the caller's counter through ref, so the next row or the action bar lands below
        // this field.
        row++;
    }
}
