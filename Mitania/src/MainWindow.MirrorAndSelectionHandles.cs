/*
 * Mirrors the selected workspace items, either in place or as a new copy placed beside the
 * selection, and rebuilds the selection adornments drawn on the canvas. Lines and polylines are
 * mirrored by reflecting their points and rebuilding their bounding box. Other kinds only have
 * their position reflected and a mirror flag toggled. A mirrored copy is made by cloning the
 * selection and reflecting it across an axis 2 units outside one edge, trying the right or bottom
 * side first and then the left or top side. It is added only if it fits inside the machine area.
 * RefreshSelectionVisuals removes and rebuilds every overlay element held in _selectionHandles, so
 * any marker added during a refresh must be registered there. The remaining helpers turn pixel
 * preferences into zoom-aware canvas sizes and positions for node, rotation and corner-radius
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Gives a clone a fresh id and remaps its group ids through maps that the caller shares across
    /// every clone of one operation. Clones that shared a group keep sharing one new group,
    /// separate from the originals. For example, two clones with compound group "a" both receive
    /// the id created when the first of them was processed.
    /// </summary>
    private static void PrepareClonedWorkspaceItem(
        WorkspaceItem clone,
        Dictionary<string, string> compoundGroupMap,
        Dictionary<string, string> slotGroupMap,
        Dictionary<string, string> objectGroupMap)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        clone.Id = Guid.NewGuid().ToString("N");

        // A null or whitespace group id means the item is ungrouped, so it is left as it is.
        if (!string.IsNullOrWhiteSpace(clone.BooleanCompoundGroupId))
        {
            if (!compoundGroupMap.TryGetValue(clone.BooleanCompoundGroupId!, out var newCompoundId))
            {
                newCompoundId = Guid.NewGuid().ToString("N");
                compoundGroupMap[clone.BooleanCompoundGroupId!] = newCompoundId;
            }

            clone.BooleanCompoundGroupId = newCompoundId;
        }

        if (!string.IsNullOrWhiteSpace(clone.SlotGroupId))
        {
            if (!slotGroupMap.TryGetValue(clone.SlotGroupId!, out var newSlotGroupId))
            {
                newSlotGroupId = Guid.NewGuid().ToString("N");
                slotGroupMap[clone.SlotGroupId!] = newSlotGroupId;
            }

            clone.SlotGroupId = newSlotGroupId;
        }

        if (!string.IsNullOrWhiteSpace(clone.ObjectGroupId))
        {
            if (!objectGroupMap.TryGetValue(clone.ObjectGroupId!, out var newObjectGroupId))
            {
                newObjectGroupId = Guid.NewGuid().ToString("N");
                objectGroupMap[clone.ObjectGroupId!] = newObjectGroupId;
            }

            clone.ObjectGroupId = newObjectGroupId;
        }

        // Anchor, attachments and constraints are dropped rather than remapped, so the clone
        // starts with no links to other items.
        clone.SlotAnchorItemId = null;
        clone.ConstructionStartAttachment = null;
        clone.ConstructionEndAttachment = null;
        clone.ConstructionGeometricConstraints.Clear();

        // A cloned construction point loses every source reference (null ids, segment index -1,
        // parameter 0) and becomes a free point; its X and Y are not touched.
        if (IsConstructionPoint(clone))
        {
            clone.ConstructionPointKind = ConstructionPointFree;
            clone.ConstructionPointSourceItemId = null;
            clone.ConstructionPointSourceSegmentIndex = -1;
            clone.ConstructionPointSecondSourceItemId = null;
            clone.ConstructionPointSecondSourceSegmentIndex = -1;
            clone.ConstructionPointParameter = 0;
            clone.Name = "Punto libero";
        }
    }

    /// <summary>
    /// In these handlers, true selects a left-to-right mirror across a vertical axis, and false
    /// selects a top-to-bottom mirror across a horizontal axis.
    /// </summary>
    private void MirrorHorizontal_Click(object sender, RoutedEventArgs e)
    {
        MirrorSelectedItems(true);
    }

    private void MirrorVertical_Click(object sender, RoutedEventArgs e)
    {
        MirrorSelectedItems(false);
    }

    private void MirrorCopyHorizontal_Click(object sender, RoutedEventArgs e)
    {
        MirrorCopySelectedItems(true);
    }

    private void MirrorCopyVertical_Click(object sender, RoutedEventArgs e)
    {
        MirrorCopySelectedItems(false);
    }

    /// <summary>
    /// Reflects every selected item across the centre line of the selection bounds, so the
    /// selection keeps the same overall bounds. For example, with bounds Left 10 and Width 40 the
    /// axis is 30.
    /// </summary>
    private void MirrorSelectedItems(bool horizontal)
    {
        var selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
        {
            UpdateStatus("Seleziona almeno una forma da specchiare.");
            return;
        }

        var selectionBounds = GetSelectionBounds();
        if (selectionBounds.IsEmpty)
        {
            UpdateStatus("La selezione non ha dimensioni valide.");
            return;
        }

        // The undo state is saved only after both checks pass, so a rejected mirror leaves no undo
        // entry.
        SaveStateForUndo("MirrorSelectedItems");

        var mirrorAxis = horizontal
            ? selectionBounds.Left + (selectionBounds.Width / 2d)
            : selectionBounds.Top + (selectionBounds.Height / 2d);

        foreach (var item in selectedItems)
        {
            MirrorWorkspaceItem(item, mirrorAxis, horizontal);
            // Each item's visual is updated right after its model changes, before the selection
            // adornments are rebuilt.
            ApplyItemToVisual(item);
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        UpdateStatus(horizontal
            ? "Selezione specchiata da sinistra a destra."
            : "Selezione specchiata da sopra a sotto.");
    }

    /// <summary>
    /// Builds a mirrored copy that sits next to the selection instead of on top of it. Mirroring
    /// across Right + 2 puts the copy's left edge at 2(R+2) - R = R + 4, leaving a 4-unit gap. The
    /// first candidate whose copy lies fully inside the machine rectangle, which starts at (0,0),
    /// is used.
    /// </summary>
    private void MirrorCopySelectedItems(bool horizontal)
    {
        var selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
        {
            UpdateStatus("Seleziona almeno una forma da specchiare come copia.");
            return;
        }

        var selectionBounds = GetSelectionBounds();
        if (selectionBounds.IsEmpty)
        {
            UpdateStatus("La selezione non ha dimensioni valide per specchiare una copia.");
            return;
        }

        var (machineWidthMm, machineHeightMm) = GetConfiguredMachineArea();
        var workspaceBounds = new Rect(0, 0, machineWidthMm, machineHeightMm);
        var candidateAxes = horizontal
            ? new[] { selectionBounds.Right + 2d, selectionBounds.Left - 2d }
            : new[] { selectionBounds.Bottom + 2d, selectionBounds.Top - 2d };

        List<WorkspaceItem>? mirroredCopies = null;
        foreach (var mirrorAxis in candidateAxes)
        {
            // Fresh clones are made for each candidate axis because MirrorWorkspaceItem changes
            // the items it is given; a rejected attempt is simply discarded.
            var candidateCopies = CloneSelectedItemsWithoutOffset(selectedItems);
            foreach (var copy in candidateCopies)
            {
                MirrorWorkspaceItem(copy, mirrorAxis, horizontal);
            }

            var copyBounds = GetArrayItemsBounds(candidateCopies);
            // Rect.Contains needs the whole copy bounds inside the workspace, so a copy that
            // sticks out by any amount is rejected.
            if (!copyBounds.IsEmpty && workspaceBounds.Contains(copyBounds))
            {
                mirroredCopies = candidateCopies;
                break;
            }
        }

        if (mirroredCopies == null || mirroredCopies.Count == 0)
        {
            Mitania.Localization.LocalizedMessageBox.Show(
                horizontal
                    ? "Non c'è spazio sufficiente a destra o a sinistra della selezione per creare una copia specchiata sicura."
                    : "Non c'è spazio sufficiente sotto o sopra la selezione per creare una copia specchiata sicura.",
                horizontal ? "Specchia copia orizzontale" : "Specchia copia verticale",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            UpdateStatus("Specchia copia annullato: spazio insufficiente nell'area griglia.");
            return;
        }

        // The undo state is saved only once the copies are known to fit, right before they are
        // added.
        SaveStateForUndo("MirrorCopySelectedItems");
        foreach (var copy in mirroredCopies)
        {
            AddWorkspaceItem(copy, false, false);
        }

        // The new copies replace the selection, and the last copy becomes the primary selected
        // item.
        SetSelection(mirroredCopies, mirroredCopies.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(horizontal
            ? Loc.F("FinalDynamic.045", $"Creata copia specchiata orizzontale: {mirroredCopies.Count} oggetti.")
            : $"Creata copia specchiata verticale: {mirroredCopies.Count} oggetti.");
    }

    /// <summary>
    /// Sends each item to the mirroring that suits its kind. Lines and polylines have their
    /// geometry reflected and return early without a flag. Every other kind has only its box moved
    /// and its horizontal or vertical mirror flag toggled. A polyline with fewer than two points
    /// also gets only a box move, with no flag toggle.
    /// </summary>
    private void MirrorWorkspaceItem(WorkspaceItem item, double mirrorAxis, bool horizontal)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            MirrorLineItem(item, mirrorAxis, horizontal);
            return;
        }

        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            MirrorPolylineItem(item, mirrorAxis, horizontal);
            return;
        }

        MirrorBoxLikeItem(item, mirrorAxis, horizontal);
        ToggleItemMirrorFlag(item, horizontal);
    }

    /// <summary>
    /// Reflects the box so that its far edge lands where the near edge mirrors to: newX = 2a - X -
    /// W. For example, axis 30 with X 10 and W 10 gives X 40, so the box spans 40 to 50.
    /// </summary>
    private static void MirrorBoxLikeItem(WorkspaceItem item, double mirrorAxis, bool horizontal)
    {
        if (horizontal)
        {
            item.X = (2d * mirrorAxis) - item.X - item.Width;
            return;
        }

        item.Y = (2d * mirrorAxis) - item.Y - item.Height;
    }

    private static void ToggleItemMirrorFlag(WorkspaceItem item, bool horizontal)
    {
        if (horizontal)
        {
            item.IsMirroredHorizontal = !item.IsMirroredHorizontal;
        }
        else
        {
            item.IsMirroredVertical = !item.IsMirroredVertical;
        }
    }

    /// <summary>
    /// A line is stored as a start point (X, Y) plus a signed delta (Width, Height). Both endpoints
    /// are reflected and the delta is recomputed, so Width or Height can become negative. For
    /// example, axis 0 with start (1,0) and end (5,2) gives X -1 and Width -4.
    /// </summary>
    private static void MirrorLineItem(WorkspaceItem item, double mirrorAxis, bool horizontal)
    {
        var start = new Point(item.X, item.Y);
        var end = new Point(item.X + item.Width, item.Y + item.Height);

        start = MirrorPoint(start, mirrorAxis, horizontal);
        end = MirrorPoint(end, mirrorAxis, horizontal);

        item.X = start.X;
        item.Y = start.Y;
        item.Width = end.X - start.X;
        item.Height = end.Y - start.Y;
    }

    /// <summary>
    /// Polyline, Bezier and trace points are stored relative to (X, Y). Each one is made absolute,
    /// reflected, and then made relative again to the new minimum corner. The new box comes from
    /// the polyline points and the Bezier control points only. Trace source points are replaced
    /// only when at least two of them exist.
    /// </summary>
    private static void MirrorPolylineItem(WorkspaceItem item, double mirrorAxis, bool horizontal)
    {
        if (item.PolylinePoints.Count < 2)
        {
            MirrorBoxLikeItem(item, mirrorAxis, horizontal);
            return;
        }

        var displayPoints = item.PolylinePoints
            .Select(p => MirrorPoint(new Point(item.X + p.X, item.Y + p.Y), mirrorAxis, horizontal))
            .ToList();

        var displaySegments = item.BezierSegments
            .Select(segment => new BezierPathSegment
            {
                Start = MirrorPoint(new Point(item.X + segment.Start.X, item.Y + segment.Start.Y), mirrorAxis, horizontal),
                Control1 = MirrorPoint(new Point(item.X + segment.Control1.X, item.Y + segment.Control1.Y), mirrorAxis, horizontal),
                Control2 = MirrorPoint(new Point(item.X + segment.Control2.X, item.Y + segment.Control2.Y), mirrorAxis, horizontal),
                End = MirrorPoint(new Point(item.X + segment.End.X, item.Y + segment.End.Y), mirrorAxis, horizontal)
            })
            .ToList();

        var displaySourcePoints = item.TraceSourcePolylinePoints
            .Select(p => MirrorPoint(new Point(item.X + p.X, item.Y + p.Y), mirrorAxis, horizontal))
            .ToList();

        // Min and Max are safe here because the early return guarantees at least two polyline
        // points.
        double minX = displayPoints.Min(p => p.X);
        double minY = displayPoints.Min(p => p.Y);
        double maxX = displayPoints.Max(p => p.X);
        double maxY = displayPoints.Max(p => p.Y);

        foreach (var segment in displaySegments)
        {
            // Control points are included, so the box covers the whole control polygon, which
            // always contains the curve.
            minX = Math.Min(minX, Math.Min(Math.Min(segment.Start.X, segment.Control1.X), Math.Min(segment.Control2.X, segment.End.X)));
            minY = Math.Min(minY, Math.Min(Math.Min(segment.Start.Y, segment.Control1.Y), Math.Min(segment.Control2.Y, segment.End.Y)));
            maxX = Math.Max(maxX, Math.Max(Math.Max(segment.Start.X, segment.Control1.X), Math.Max(segment.Control2.X, segment.End.X)));
            maxY = Math.Max(maxY, Math.Max(Math.Max(segment.Start.Y, segment.Control1.Y), Math.Max(segment.Control2.Y, segment.End.Y)));
        }

        item.X = minX;
        item.Y = minY;
        // Width and height are floored at 0.1, so a straight horizontal or vertical polyline still
        // gets a non-zero box.
        item.Width = Math.Max(0.1, maxX - minX);
        item.Height = Math.Max(0.1, maxY - minY);
        item.PolylinePoints = displayPoints.Select(p => new Point(p.X - minX, p.Y - minY)).ToList();
        item.BezierSegments = displaySegments
            .Select(segment => new BezierPathSegment
            {
                Start = new Point(segment.Start.X - minX, segment.Start.Y - minY),
                Control1 = new Point(segment.Control1.X - minX, segment.Control1.Y - minY),
                Control2 = new Point(segment.Control2.X - minX, segment.Control2.Y - minY),
                End = new Point(segment.End.X - minX, segment.End.Y - minY)
            })
            .ToList();

        if (displaySourcePoints.Count >= 2)
        {
            item.TraceSourcePolylinePoints = displaySourcePoints
                .Select(p => new Point(p.X - minX, p.Y - minY))
                .ToList();
        }
    }

    /// <summary>
    /// Reflects one coordinate across the axis as 2a - v. For example, axis 30 with x 10 gives 50.
    /// </summary>
    private static Point MirrorPoint(Point point, double mirrorAxis, bool horizontal)
    {
        return horizontal
            ? new Point((2d * mirrorAxis) - point.X, point.Y)
            : new Point(point.X, (2d * mirrorAxis) - point.Y);
    }

    /// <summary>
    /// Rebuilds all selection feedback. It removes the previous overlay elements, restyles each
    /// item's stroke according to whether it is selected, updates the selection and inspector text,
    /// and adds the start-point markers and node overlay again. Stroke example: a selected item
    /// with thickness 0.5 gets max(0.85, 0.65) = 0.85, and an unselected item with thickness 0.3
    /// gets 0.5, both before zoom adjustment.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        foreach (var handle in _selectionHandles)
        {
            WorkspaceCanvas.Children.Remove(handle);
        }

        _selectionHandles.Clear();

        foreach (var workspaceItem in _workspaceItems)
        {
            if (workspaceItem.Visual is System.Windows.Shapes.Shape shape)
            {
                ApplyTechnicalStrokeStyle(shape);
                // Selezione pulita: oggetto e handle mantengono lo spessore di lavoro,
                // senza outline visuali "ombra" sul disegno.
                var baseSelectedStroke = IsItemSelected(workspaceItem)
                    ? Math.Max(0.85, workspaceItem.StrokeThickness + 0.15)
                    : Math.Max(0.50, workspaceItem.StrokeThickness);
                shape.StrokeThickness = GetZoomAdjustedWorkspaceStrokeThickness(baseSelectedStroke);
            }
            else if (workspaceItem.Visual is Border border)
            {
                // Bordered visuals get a fixed thickness of 1.5 when selected, and their own
                // thickness, at least 0.5, otherwise.
                var borderThickness = IsItemSelected(workspaceItem) ? 1.5d : Math.Max(0.5d, workspaceItem.StrokeThickness);
                border.BorderThickness = new Thickness(GetZoomAdjustedWorkspaceStrokeThickness(borderThickness));
            }

            ApplyOperationVisualState(workspaceItem);
            // The Skia-backed state is set for every item, whether or not it is selected.
            var renderWithSkia = ShouldRenderWithSkia(workspaceItem) || ShouldRenderWithSkiaInteractivePreview(workspaceItem);
            ApplySkiaBackedVisualState(workspaceItem, renderWithSkia);
        }

        var selectedItems = GetSelectedItems();
        RefreshConstructionConstraintSelectionIndicators(selectedItems);

        if (selectedItems.Count == 0)
        {
            // A measurement result shown by the Measure tool is kept in the info text instead of
            // being replaced by the empty-selection label.
            if (_currentTool != WorkspaceTool.Measure || !_hasMeasureResult)
            {
                SelectionInfoTextBlock.Text = Loc.T("Nessuna selezione");
            }
            InspectorTypeTextBlock.Text = Loc.T("Nessuno");
            UpdateMeasurementVisuals();
            // The Skia render refresh is not queued while a live creation or object transform is
            // active.
            if (!IsLiveWorkspaceCreationActive() && !IsLiveWorkspaceObjectTransformActive())
            {
                QueueSkiaWorkspaceRenderRefresh();
            }

            return;
        }

        // A single selected item shows its numeric-transform anchor point and size, rounded to
        // whole units by the "0" format.
        if (selectedItems.Count == 1 && _selectedItem != null)
        {
            var anchorPoint = GetNumericTransformAnchorMachinePoint(_selectedItem);
            InspectorTypeTextBlock.Text = Loc.T(_selectedItem.KindLabel);
            SelectionInfoTextBlock.Text =
                $"{Loc.T(_selectedItem.KindLabel)}  |  X:{anchorPoint.X:0}  Y:{anchorPoint.Y:0}  W:{_selectedItem.Width:0}  H:{_selectedItem.Height:0}";
        }
        else
        {
            var selectionBounds = GetSelectionBounds();
            // Empty combined bounds fall back to an anchor of (0,0), and the text then omits the
            // coordinates.
            var anchorPoint = selectionBounds.IsEmpty ? new Point(0, 0) : GetNumericTransformAnchorMachinePoint(selectionBounds);
            InspectorTypeTextBlock.Text = Loc.F("Direct.010", $"{selectedItems.Count} elementi");
            SelectionInfoTextBlock.Text = selectionBounds.IsEmpty
                ? Loc.F("Direct.011", $"{selectedItems.Count} elementi selezionati")
                : Loc.F("Direct.012", $"{selectedItems.Count} elementi selezionati  |  X:{anchorPoint.X:0}  Y:{anchorPoint.Y:0}  W:{selectionBounds.Width:0}  H:{selectionBounds.Height:0}");
        }

        // These markers are added to _selectionHandles, so the next refresh removes them before
        // drawing new ones.
        AddManualStartPointSelectionMarkers(selectedItems);
        AddAdvancedNodeEditorWpfOverlay(selectedItems);
        UpdateMeasurementVisuals();
        if (!IsLiveWorkspaceCreationActive() && !IsLiveWorkspaceObjectTransformActive())
        {
            QueueSkiaWorkspaceRenderRefresh();
        }
    }

    /// <summary>
    /// Draws a dot and a "START" label at each selected item's manual start point. Every size is
    /// divided by the zoom scale so the marker keeps a constant size on screen. For example, the
    /// 10-pixel dot becomes 5 canvas units at zoom 2. Hit testing is off, so the markers never
    /// catch mouse input meant for the shapes.
    /// </summary>
    private void AddManualStartPointSelectionMarkers(IReadOnlyList<WorkspaceItem> selectedItems)
    {
        if (WorkspaceCanvas == null)
        {
            return;
        }

        foreach (var item in selectedItems.Where(item => item.HasManualStartPoint))
        {
            double zoomScale = GetWorkspaceZoomScale();
            var markerDiameter = 10d / zoomScale;
            var halfMarker = markerDiameter / 2d;
            var startPoint = GetManualStartPointCanvas(item);
            var startMarker = new Ellipse
            {
                Width = markerDiameter,
                Height = markerDiameter,
                Fill = new SolidColorBrush(Color.FromRgb(255, 96, 70)),
                Stroke = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                StrokeThickness = 0.9 / zoomScale,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(startMarker, startPoint.X - halfMarker);
            Canvas.SetTop(startMarker, startPoint.Y - halfMarker);
            WorkspaceCanvas.Children.Add(startMarker);
            _selectionHandles.Add(startMarker);

            var startLabel = new TextBlock
            {
                Text = Loc.T("START"),
                FontSize = 11.5 / zoomScale,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 96, 70)),
                Background = new SolidColorBrush(Color.FromArgb(180, 20, 20, 20)),
                Padding = new Thickness(3d / zoomScale, 0.75 / zoomScale, 3d / zoomScale, 0.75 / zoomScale),
                IsHitTestVisible = false
            };

            // The label starts 4 screen pixels to the right of the dot, and its top lines up with
            // the top of the dot.
            Canvas.SetLeft(startLabel, startPoint.X + halfMarker + (4d / zoomScale));
            Canvas.SetTop(startLabel, startPoint.Y - halfMarker);
            WorkspaceCanvas.Children.Add(startLabel);
            _selectionHandles.Add(startLabel);
        }
    }

    /// <summary>
    /// Shrinks handles on small selections, based on the shorter side. A side of 14 or less uses
    /// TinySelectionScale, 22 or less uses 0.5, 36 or less uses 0.7, and anything larger uses 1.
    /// The result is then multiplied by the user preference scale. For example, a 30 by 100
    /// selection gets 0.7.
    /// </summary>
    private double GetSelectionAdornmentScale(Rect bounds)
    {
        var smallestSelectionSide = Math.Min(bounds.Width, bounds.Height);
        double adapted = smallestSelectionSide <= 14d
            ? TinySelectionScale
            : smallestSelectionSide <= 22d
                ? 0.50d
                : smallestSelectionSide <= 36d
                    ? 0.70d
                    : 1d;

        return adapted * GetSelectionHandlePreferenceScale();
    }

    private double GetWorkspaceZoomScale()
    {
        // The 0.05 floor keeps the divisions by zoom finite, and a missing scale transform counts
        // as zoom 1.
        return Math.Max(0.05d, WorkspaceScaleTransform?.ScaleX ?? 1d);
    }


    /// <summary>
    /// Shrinks by 1.4 screen pixels for each zoom step above 1, limited to the range [3, base].
    /// With a preference scale of 1 the base is 8, so zoom 3 gives 5.2 and zoom 5 reaches the floor
    /// of 3. Zoom below 1 is capped at the base. Math.Clamp throws if the base is below 3, so the
    /// preference scale must stay at 0.375 or more.
    /// </summary>
    private double GetNodeHandleScreenDiameter()
    {
        var zoomScale = GetWorkspaceZoomScale();
        // I nodi non devono scalare brutalmente con lo zoom: a zoom alto possono coprire metà del rettangolo.
        // Rimangono leggibili ma restano sopra l'oggetto senza invaderlo visivamente.
        double baseDiameter = 8d * GetSelectionHandlePreferenceScale();
        return Math.Clamp(baseDiameter - ((zoomScale - 1d) * 1.4d), 3d, baseDiameter);
    }

    /// <summary>
    /// Converts the screen diameter into canvas units, so the handle is drawn at that pixel size
    /// whatever the zoom.
    /// </summary>
    private double GetNodeHandleCanvasDiameter()
    {
        return GetNodeHandleScreenDiameter() / GetWorkspaceZoomScale();
    }
    /// <summary>
    /// Places the rotation handle above the top centre of the bounds. The configured pixel distance
    /// is clamped, scaled for small selections, kept at 8 pixels or more, and then converted to
    /// canvas units. For example, a distance of 30 with an adaptive scale of 0.5 gives 15 pixels,
    /// which is 7.5 units above the top at zoom 2.
    /// </summary>
    private Point GetRotationHandlePoint(Rect bounds)
    {
        var adaptiveScale = GetSelectionAdornmentScale(bounds);
        var configuredDistance = Math.Clamp(_uiPreferences.RotationHandleDistancePixels, MinimumRotationHandleDistancePixels, MaximumRotationHandleDistancePixels);
        var desiredScreenOffset = Math.Max(8d, configuredDistance * adaptiveScale);
        double workspaceOffset = desiredScreenOffset / GetWorkspaceZoomScale();
        return new Point(bounds.Left + (bounds.Width / 2d), bounds.Top - workspaceOffset);
    }

    private double GetTextCurveHandleBaseOffsetCanvas()
    {
        var configured = Math.Clamp(_uiPreferences.CurveHandleDistancePixels, MinimumCurveHandleDistancePixels, MaximumCurveHandleDistancePixels);
        return configured / GetWorkspaceZoomScale();
    }

    /// <summary>
    /// The corner-radius handle is offered only for a single, unlocked selection. A rectangle needs
    /// no joint geometry, both sides above 1, and a maximum radius above 0.25. Any other item must
    /// be a corner-editable closed polyline with a maximum radius above 0.25.
    /// </summary>
    private bool CanUseRectangleCornerRadiusHandle(WorkspaceItem item)
    {
        if (GetSelectedItems().Count != 1)
        {
            return false;
        }

        if (IsItemLocked(item))
        {
            return false;
        }

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            return !RectangleHasJointGeometry(item) &&
                   item.Width > 1.0 &&
                   item.Height > 1.0 &&
                   GetMaxRectangleCornerRadius(item) > 0.25;
        }

        return IsCornerEditableClosedPolyline(item) &&
               GetMaxRectangleCornerRadius(item) > 0.25;
    }

    private Rect GetRectangleCornerRadiusReferenceBounds(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            return GetItemBounds(item);
        }

        return GetTextCurveReferenceBounds(item);
    }

    /// <summary>
    /// A rectangle counts as curved when its TextCurveAmount is above 0.001 in either direction;
    /// its handle must then be mapped through the curve.
    /// </summary>
    private static bool IsRectangleCornerHandleCurved(WorkspaceItem item)
    {
        return item.Kind == WorkspaceItemKind.Rectangle && Math.Abs(item.TextCurveAmount) > 0.001;
    }

    /// <summary>
    /// Zoom is floored at 1 here, so below 100% zoom the offset stays at the configured pixel value
    /// instead of growing in canvas units.
    /// </summary>
    private double GetConfiguredRectangleCornerRadiusHandleOffsetCanvas()
    {
        var zoomScale = Math.Max(1d, GetWorkspaceZoomScale());
        var configuredDistance = Math.Clamp(_uiPreferences.RectangleCornerRadiusHandleDistancePixels, MinimumRectangleCornerRadiusHandleDistancePixels, MaximumRectangleCornerRadiusHandleDistancePixels);
        return configuredDistance / zoomScale;
    }

    /// <summary>
    /// The neutral offset is the lesser of the configured handle offset and the allowed fraction of
    /// the maximum radius. A maximum radius of 0.001 or less gives 0.
    /// </summary>
    private double GetRectangleCornerRadiusNeutralOffsetCanvas(double maxRadius, double maxRadiusFraction = 1d)
    {
        if (maxRadius <= 0.001)
        {
            return 0d;
        }

        var configuredOffset = GetConfiguredRectangleCornerRadiusHandleOffsetCanvas();
        var fractionLimitedOffset = maxRadius * Math.Clamp(maxRadiusFraction, 0d, 1d);
        return Math.Min(configuredOffset, fractionLimitedOffset);
    }

    /// <summary>
    /// Maps a signed radius to a distance along the diagonal as two linear pieces. Radius 0 maps to
    /// the neutral offset, +max maps to max, and -max maps to -max. For example, with max 10 and
    /// neutral 3.5, radius 5 gives 3.5 + 0.5 * 6.5 = 6.75, and radius -5 gives 3.5 - 0.5 * 13.5 =
    /// -3.25.
    /// </summary>
    private double GetRectangleCornerRadiusHandleDistance(double signedRadius, double maxRadius)
    {
        if (maxRadius <= 0.001)
        {
            return 0d;
        }

        var neutralOffset = GetRectangleCornerRadiusNeutralOffsetCanvas(maxRadius, 0.35);
        var clampedRadius = Math.Clamp(signedRadius, -maxRadius, maxRadius);
        if (clampedRadius >= 0d)
        {
            var availableOutward = Math.Max(0.001, maxRadius - neutralOffset);
            return neutralOffset + ((clampedRadius / maxRadius) * availableOutward);
        }

        var availableInward = maxRadius + neutralOffset;
        return neutralOffset + ((clampedRadius / maxRadius) * availableInward);
    }

    /// <summary>
    /// Inverse of GetRectangleCornerRadiusHandleDistance, and it must use the same 0.35 fraction.
    /// With max 10 and neutral 3.5, a distance of 6.75 gives (3.25 / 6.5) * 10 = 5. Each side is
    /// clamped so the sign of the result follows which side of neutral the handle is on.
    /// </summary>
    private double GetRectangleCornerRadiusFromHandleDistance(double handleDistance, double maxRadius)
    {
        if (maxRadius <= 0.001)
        {
            return 0d;
        }

        var neutralOffset = GetRectangleCornerRadiusNeutralOffsetCanvas(maxRadius, 0.35);
        if (handleDistance >= neutralOffset)
        {
            var availableOutward = Math.Max(0.001, maxRadius - neutralOffset);
            return Math.Clamp((handleDistance - neutralOffset) / availableOutward * maxRadius, 0d, maxRadius);
        }

        var availableInward = Math.Max(0.001, maxRadius + neutralOffset);
        return Math.Clamp((handleDistance - neutralOffset) / availableInward * maxRadius, -maxRadius, 0d);
    }

    /// <summary>
    /// A positive distance moves from the top-right corner down and to the left, into the shape; a
    /// negative distance moves outward. The point is then bent through the item's curve.
    /// </summary>
    private Point MapRectangleCornerRadiusDiagonalPointThroughCurve(Rect bounds, WorkspaceItem item, double handleDistance)
    {
        var diagonalCanvasPoint = new Point(
            bounds.Right - handleDistance,
            bounds.Top + handleDistance);

        return MapRectangleControlPointThroughCurve(item, diagonalCanvasPoint);
    }

    /// <summary>
    /// Returns the unit direction in which the curved corner handle moves. It is found by mapping
    /// the current handle distance and a slightly larger one through the curve and taking their
    /// difference, with the item's rotation applied.
    /// </summary>
    private Vector GetCurvedRectangleCornerRadiusHandleAxis(Rect bounds, WorkspaceItem item)
    {
        var maxRadius = Math.Min(GetMaxRectangleCornerRadius(item), Math.Min(bounds.Width, bounds.Height) * 0.5d);
        var currentRadius = Math.Clamp(GetPrimaryShapeCornerValue(item), -maxRadius, maxRadius);
        var currentDistance = GetRectangleCornerRadiusHandleDistance(currentRadius, maxRadius);
        // The tangent is a finite difference over a small step, between 0.25
        // and 4 units.
        var tangentStepCanvas = Math.Max(0.25, Math.Min(4d, Math.Min(bounds.Width, bounds.Height) * 0.08));

        var currentPoint = MapRectangleCornerRadiusDiagonalPointThroughCurve(bounds, item, currentDistance);
        var tangentPoint = MapRectangleCornerRadiusDiagonalPointThroughCurve(bounds, item, currentDistance + tangentStepCanvas);

        if (Math.Abs(item.RotationDegrees) > 0.01)
        {
            var transformCenter = GetItemRotationCenter(item);
            currentPoint = RotatePoint(currentPoint, transformCenter, item.RotationDegrees);
            tangentPoint = RotatePoint(tangentPoint, transformCenter, item.RotationDegrees);
        }

        // If the two mapped points coincide, the plain inward diagonal (-1, 1) is used, rotated by
        // the item's angle, so Normalize never gets a zero vector.
        var axis = tangentPoint - currentPoint;
        if (axis.LengthSquared <= 0.0000001)
        {
            axis = new Vector(-1d, 1d);
            if (Math.Abs(item.RotationDegrees) > 0.01)
            {
                var radians = item.RotationDegrees * Math.PI / 180d;
                var cosValue = Math.Cos(radians);
                var sinValue = Math.Sin(radians);
                axis = new Vector(
                    (axis.X * cosValue) - (axis.Y * sinValue),
                    (axis.X * sinValue) + (axis.Y * cosValue));
            }
        }

        axis.Normalize();
        return axis;
    }

    /// <summary>
    /// Finds where the corner-radius handle is drawn. Polylines use their chosen corner and its
    /// outward axis. Straight rectangles sit on the top-right diagonal and are rotated about the
    /// bounds centre. Curved rectangles are mapped through the curve and rotated about the item's
    /// rotation centre.
    /// </summary>
    private Point GetRectangleCornerRadiusHandlePoint(Rect bounds, WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            // L'handle di raccordo sta sull'angolo reale scelto della polilinea,
            // spostato lungo l'asse dell'angolo, e non sul vertice in alto a destra
            // del bounding box.
            if (!TryGetPolylineCornerHandleGeometry(item, out var cornerCenter, out var outwardAxis) ||
                !TryGetPolylineCornerHandleTravelFactors(item, out var minTravelFactor, out var maxTravelFactor))
            {
                // Without usable corner geometry, the handle falls back to the top-right corner of
                // the bounds.
                return new Point(bounds.Right, bounds.Top);
            }

            var maxHandleRadius = GetMaxRectangleCornerRadius(item);
            var currentHandleRadius = GetPrimaryShapeCornerValue(item);
            // Chamfered corners have no negative value, so they are clamped to the range 0 to max.
            currentHandleRadius = GetPrimaryShapeCornerChamfered(item)
                ? Math.Clamp(currentHandleRadius, 0d, maxHandleRadius)
                : Math.Clamp(currentHandleRadius, -maxHandleRadius, maxHandleRadius);
            var neutralOffsetCanvas = GetConfiguredRectangleCornerRadiusHandleOffsetCanvas();
            // A negative radius places the handle on the interior side of the corner, at the
            // neutral offset plus 20% of the radius size.
            if (currentHandleRadius < -0.001)
            {
                var interiorOffset = neutralOffsetCanvas + (Math.Abs(currentHandleRadius) * 0.20d);
                return cornerCenter - (outwardAxis * interiorOffset);
            }

            // A non-negative radius moves the handle outward, at the neutral offset plus the
            // radius times the allowed travel span.
            var travelSpan = Math.Max(0d, maxTravelFactor - minTravelFactor);
            var alongSegment = neutralOffsetCanvas + (currentHandleRadius * travelSpan);
            return cornerCenter + (outwardAxis * alongSegment);
        }

        if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
        {
            return new Point(bounds.Right, bounds.Top);
        }

        // The radius is capped at half of the shorter side. For example, a 40 by 20 box with an
        // item maximum of 15 uses 10.
        var maxRadius = Math.Min(GetMaxRectangleCornerRadius(item), Math.Min(bounds.Width, bounds.Height) * 0.5d);
        if (maxRadius <= 0.001)
        {
            return GetRectangleCornerRadiusAnchorPoint(bounds, item);
        }

        // Il punto neutro visuale resta offsettato per non confondersi con i vertici di WxH.
        var currentRadius = Math.Clamp(GetPrimaryShapeCornerValue(item), -maxRadius, maxRadius);
        if (!IsRectangleCornerHandleCurved(item))
        {
            var neutralOffsetCanvas = GetRectangleCornerRadiusNeutralOffsetCanvas(maxRadius, 1d);
            // The handle never sits closer to the corner than the neutral offset, so at radius 0
            // it does not overlap the corner vertex. A negative radius puts it outside the corner,
            // up and to the right.
            var handleDistanceFromCorner = Math.Clamp(Math.Max(Math.Abs(currentRadius), neutralOffsetCanvas), 0d, maxRadius);
            var unrotatedHandlePoint = currentRadius < -0.001
                ? new Point(bounds.Right + handleDistanceFromCorner, bounds.Top - handleDistanceFromCorner)
                : new Point(bounds.Right - handleDistanceFromCorner, bounds.Top + handleDistanceFromCorner);

            if (Math.Abs(item.RotationDegrees) <= 0.01)
            {
                return unrotatedHandlePoint;
            }

            var unrotatedCenter = new Point(bounds.Left + (bounds.Width / 2d), bounds.Top + (bounds.Height / 2d));
            return RotatePoint(unrotatedHandlePoint, unrotatedCenter, item.RotationDegrees);
        }

        // Curved rectangles use the two-piece distance mapping instead, so that the inverse
        // mapping can recover the radius from a dragged handle.
        var handleDistance = GetRectangleCornerRadiusHandleDistance(currentRadius, maxRadius);
        var cornerPoint = MapRectangleCornerRadiusDiagonalPointThroughCurve(bounds, item, handleDistance);
        if (Math.Abs(item.RotationDegrees) <= 0.01)
        {
            return cornerPoint;
        }

        return RotatePoint(cornerPoint, GetItemRotationCenter(item), item.RotationDegrees);
    }
}
