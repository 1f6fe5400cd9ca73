/*
 * Handles the Nodes-tool keyboard shortcuts on the selected polyline, evaluates numeric text typed
 * into inspector boxes, and groups or ungroups workspace objects. TryHandleAdvancedNodeShortcut
 * filters by tool, modifiers, key and selection, computes hit tolerances, and sends each key to a
 * handler. Each handler first tries Bezier node or segment lookups when the polyline has Bezier
 * segments, and otherwise uses plain node and segment lookups. Numeric input is tried as a plain
 * number, then as a percentage of a base, then as an expression over variables taken from the
 * machine area and the selected item. Grouping writes a shared ObjectGroupId, and selection
 * expansion follows those ids and boolean compound ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;
public partial class MainWindow
{
    // Overlay di selezione multi-nodo: linea tratteggiata fra i nodi selezionati e marker
    // (cerchio o quadrato) per evidenziare i nodi.
    private void AddAdvancedNodeOverlayLine(Point from, Point to, Brush stroke, double strokeThickness)
    {
        // Segments shorter than 0.01 canvas units draw nothing visible, so no Line is created for
        // them.
        if ((to - from).Length < 0.01)
        {
            return;
        }

        var line = new Line
        {
            X1 = from.X,
            Y1 = from.Y,
            X2 = to.X,
            Y2 = to.Y,
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        // Z-index 50000 puts the dashed line above workspace content, and markers use 50001 so
        // they stay on top of the lines.
        Panel.SetZIndex(line, 50000);
        WorkspaceCanvas.Children.Add(line);
        // The line is kept in _selectionHandles, the same list that AddAdvancedNodeOverlayMarker
        // adds its markers to.
        _selectionHandles.Add(line);
    }

    private void AddAdvancedNodeOverlayMarker(Point center, double size, Brush fill, Brush stroke, double strokeThickness, bool isSquare)
    {
        // Square markers get corner radii of 18% of their size, so a size of 10 gives radii of
        // 1.8.
        Shape marker = isSquare
            ? new Rectangle { RadiusX = size * 0.18, RadiusY = size * 0.18 }
            : new Ellipse();

        marker.Width = size;
        marker.Height = size;
        marker.Fill = fill;
        marker.Stroke = stroke;
        marker.StrokeThickness = strokeThickness;
        marker.IsHitTestVisible = false;
        marker.SnapsToDevicePixels = true;
        Panel.SetZIndex(marker, 50001);

        // The shape is offset by half its size so it is centred on the point. A centre of (100,50)
        // with size 10 gives left 95 and top 45.
        Canvas.SetLeft(marker, center.X - size * 0.5);
        Canvas.SetTop(marker, center.Y - size * 0.5);
        WorkspaceCanvas.Children.Add(marker);
        _selectionHandles.Add(marker);
    }

    // Shortcut nodi avanzati. Se il pointer è sopra un nodo lo riusa per le operazioni
    // di promozione (corner); altrimenti, per smooth/insert/line, lavora sul tratto sotto il
    // pointer. In questo modo basta spostare il mouse e premere il tasto sul tratto desiderato.
    // - C: converte in corner il nodo sotto il mouse.
    // - L: riconverte a linea il tratto curvo sotto il mouse.
    // - I: inserisce un nodo sul punto del tratto sotto il mouse.
    // - M: inserisce un nodo a metà del tratto sotto il mouse.
    // - D: cancella il nodo sotto il mouse (preservando la curvatura dei segmenti limitrofi).
    // - S: smooth sul nodo sotto il mouse, sul selection-set multi-nodo o curva il tratto sotto il mouse.
    private bool TryHandleAdvancedNodeShortcut(Key key)
    {
        // Returning false leaves the key unconsumed, so it can reach other handling when a
        // different tool is active.
        if (_currentTool != WorkspaceTool.Nodes) return false;
        // Con Ctrl o Alt premuti lo shortcut non viene consumato.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return false;
        }

        // Only these six letters are node shortcuts. Any other key falls through unconsumed.
        bool matches = key == Key.C ||
                       key == Key.L ||
                       key == Key.I ||
                       key == Key.D ||
                       key == Key.S ||
                       key == Key.M;
        if (!matches) return false;

        // A shortcut needs an unlocked polyline to be selected. Locked items and other kinds let
        // the key pass through.
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || IsItemLocked(_selectedItem)) return false;

        var pointerCanvasPoint = GetCurrentMouseCanvasPointForShortcut();
        // The node tolerance is the larger of NodePickupHitDistance and 1.5 times the handle
        // diameter, so a diameter of 8 gives at least 12. Segment tolerance has a floor of 5, so a
        // diameter of 2 (3 after scaling) still gives 5.
        double nodeTolerance = Math.Max(NodePickupHitDistance, GetNodeHandleCanvasDiameter() * 1.5);
        double segmentTolerance = Math.Max(5.0, GetNodeHandleCanvasDiameter() * 1.5);

        switch (key)
        {
            case Key.C:
                return HandleAdvancedNodeCornerShortcut(pointerCanvasPoint, nodeTolerance);
            case Key.L:
                return HandleAdvancedNodeLineShortcut(pointerCanvasPoint, segmentTolerance);
            case Key.I:
                return HandleAdvancedNodeInsertShortcut(pointerCanvasPoint, segmentTolerance, insertAtMiddle: false);
            case Key.D:
                return HandleAdvancedNodeDeleteShortcut(pointerCanvasPoint, nodeTolerance);
            case Key.S:
                return HandleAdvancedNodeSmoothShortcut(pointerCanvasPoint, nodeTolerance, segmentTolerance);
            case Key.M:
                return HandleAdvancedNodeInsertShortcut(pointerCanvasPoint, segmentTolerance, insertAtMiddle: true);
            default:
                return false;
        }
    }

    // Coordinate attuali del pointer in canvas workspace.
    private Point GetCurrentMouseCanvasPointForShortcut()
    {
        // The pointer is read relative to WorkspaceHostBorder when it exists, otherwise relative
        // to WorkspaceCanvas, and is then mapped through ScreenToCanvas.
        Point hostPoint = WorkspaceHostBorder != null
            ? Mouse.GetPosition(WorkspaceHostBorder)
            : Mouse.GetPosition(WorkspaceCanvas);
        return ScreenToCanvas(hostPoint);
    }

    // S: se il pointer è sopra un nodo bezier lo converte in smooth; se è su un segmento bezier
    // lo converte in curva; altrimenti applica Smooth ai nodi selezionati o al nodo sotto il pointer.
    private bool HandleAdvancedNodeSmoothShortcut(Point canvasPoint, double nodeTolerance, double segmentTolerance)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline) return false;

        // On paths with Bezier segments, a node under the pointer takes priority over a segment
        // under it.
        if (_selectedItem.BezierSegments.Count > 0)
        {
            int pointerBezierNodeIndex = FindNearestBezierNodeIndex(_selectedItem, canvasPoint, nodeTolerance);
            if (pointerBezierNodeIndex >= 0)
            {
                SelectBezierNodeForShortcut(_selectedItem, pointerBezierNodeIndex);
                SetSelectedBezierNodesMode(BezierNodeMode.Smooth);
                UpdateStatus(Loc.F("Status.145", $"Nodi: nodo {pointerBezierNodeIndex + 1} convertito in smooth."));
                return true;
            }

            // No Bezier node was hit, so a Bezier segment under the pointer is selected at its
            // parameter t and converted through the same handler as the menu command.
            if (TryFindBezierSegmentAtPoint(_selectedItem, canvasPoint, segmentTolerance, out int segmentIndex, out double segmentT))
            {
                SelectBezierSegment(segmentIndex, segmentT);
                ConvertSelectedBezierSegmentToCurve_Click(this, new RoutedEventArgs());
                return true;
            }
        }

        // The count of absolute polyline points bounds which selected node indices count as real
        // nodes.
        int existingRealBezierNodeCount = GetAbsolutePolylinePoints(_selectedItem).Count;
        if (GetSelectedRealBezierNodeIndices(existingRealBezierNodeCount).Count > 0)
        {
            SetSelectedBezierNodesMode(BezierNodeMode.Smooth);
            return true;
        }

        // With no node selection, the node under the pointer becomes the single selection before
        // it is made smooth.
        if (TryFindExistingNodeIndex(_selectedItem, canvasPoint, nodeTolerance, out int nodeIndex))
        {
            SelectSingleNode(nodeIndex);
            SetSelectedBezierNodesMode(BezierNodeMode.Smooth);
            return true;
        }

        // A plain segment under the pointer consumes the key, but only a hint is shown and the
        // geometry is not changed.
        if (TryFindPolylineSegmentInsertionPoint(_selectedItem, canvasPoint, segmentTolerance, out _, out _))
        {
            UpdateStatus("Nodi: S ora lavora solo sul nodo selezionato. Per curvare un tratto, tasto destro sul segmento e usa 'Converti segmento in curva'.");
            return true;
        }

        return false;
    }

    // C: se il pointer è sopra un nodo, converte in CORNER (curva spezzata, le due maniglie
    // indipendenti).
    private bool HandleAdvancedNodeCornerShortcut(Point canvasPoint, double nodeTolerance)
    {
        // Corner conversion acts only on paths with Bezier segments. On pure polylines the key is
        // not consumed.
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
        {
            return false;
        }

        int nodeIndex = FindNearestBezierNodeIndex(_selectedItem, canvasPoint, nodeTolerance);
        if (nodeIndex < 0) return false;

        SelectBezierNodeForShortcut(_selectedItem, nodeIndex);
        SetSelectedBezierNodesMode(BezierNodeMode.Corner);
        UpdateStatus(Loc.F("Status.146", $"Nodi: nodo {nodeIndex + 1} convertito in corner. Le due maniglie ora sono indipendenti."));
        return true;
    }

    // L: se il pointer è sopra un tratto curvo, lo riconverte a linea.
    private bool HandleAdvancedNodeLineShortcut(Point canvasPoint, double segmentTolerance)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline || _selectedItem.BezierSegments.Count == 0)
        {
            return false;
        }

        // Without a Bezier segment under the pointer the key passes through unchanged.
        if (!TryFindBezierSegmentAtPoint(_selectedItem, canvasPoint, segmentTolerance, out int segmentIndex, out double segmentT))
        {
            return false;
        }

        SelectBezierSegment(segmentIndex, segmentT);
        ConvertSelectedBezierSegmentToLine_Click(this, new RoutedEventArgs());
        return true;
    }

    // I / M: se il pointer è sopra un segmento (curva o linea), inserisce un nodo. I = inserisce sul
    // punto più vicino, M = sempre preciso a metà segmento. Sulle polyline pure il nuovo nodo viene
    // auto-selezionato: così premendo S subito dopo lo shortcut, il nodo è già nel selection-set e
    // NON serve rifare hit-test sul punto di mezzo.
    private bool HandleAdvancedNodeInsertShortcut(Point canvasPoint, double segmentTolerance, bool insertAtMiddle)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline) return false;

        if (_selectedItem.BezierSegments.Count > 0)
        {
            if (!TryFindBezierSegmentAtPoint(_selectedItem, canvasPoint, segmentTolerance, out int segmentIndex, out double clickT))
            {
                return false;
            }

            double insertT = insertAtMiddle ? 0.5 : clickT;
            SelectBezierSegment(segmentIndex, insertT);
            InsertBezierNodeOnSelectedSegment_Click(this, new RoutedEventArgs());
            return true;
        }

        // Polyline puro: insert sulle coordinate del segmento.
        if (!TryFindPolylineSegmentInsertionPoint(_selectedItem, canvasPoint, segmentTolerance, out int insertionIndex, out Point insertionPoint))
        {
            return false;
        }

        if (insertAtMiddle)
        {
            // M: segmento fra insertionIndex-1 e insertionIndex; usa midpoint esatto.
            var polyPoints = GetAbsolutePolylinePoints(_selectedItem);
            // seg0 is clamped into [0, Count-1], and seg1 is the following point, wrapping to 0 on
            // a closed polyline. For example, insertionIndex 3 gives the midpoint of points 2 and
            // 3. A closed 4-point path with insertionIndex 4 gives seg0 3 and seg1 0.
            int seg0 = Math.Max(0, Math.Min(insertionIndex - 1, polyPoints.Count - 1));
            int seg1 = _selectedItem.IsClosedPolyline && seg0 == polyPoints.Count - 1 ? 0 : Math.Min(seg0 + 1, polyPoints.Count - 1);
            insertionPoint = InterpolatePoint(polyPoints[seg0], polyPoints[seg1], 0.5);
        }

        // Per le polyline pure il nodo si crea direttamente sul path: stessa logica del right-click "Inserisci nodo su questo segmento".
        SaveStateForUndo(nameof(HandleAdvancedNodeInsertShortcut));
        int newIndex = InsertNodeAtPoint(_selectedItem, insertionPoint);
        // A negative index means no node was inserted. The key is then reported as not handled,
        // and nothing is refreshed or selected.
        if (newIndex >= 0)
        {
            // Auto-seleziona il nodo appena creato così un eventuale S/C/L/D dopo
            // l'insert vede subito il punto nel set, senza dover fare un secondo hit-test col
            // pointer già posizionato sul nuovo nodo.
            SelectSingleNode(newIndex);
            // The visual, the selection handles, the inspector and the Skia render are refreshed
            // so they match the new point list.
            ApplyItemToVisual(_selectedItem, true, true);
            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(insertAtMiddle
                ? Loc.F("FinalDynamic.057", $"Nodi: nodo inserito a metà segmento ({newIndex + 1}).")
                : Loc.F("FinalDynamic.058", $"Nodi: nodo inserito sul segmento ({newIndex + 1}).") );
            return true;
        }
        return false;
    }

    // D: cancella il nodo sotto il pointer preservando la continuità dei segmenti adiacenti.
    private bool HandleAdvancedNodeDeleteShortcut(Point canvasPoint, double nodeTolerance)
    {
        if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline) return false;

        // On Bezier paths the node is selected first and then removed with
        // TryDeleteBezierNodePreservingCurve, whose result decides whether the key counts as
        // handled.
        if (_selectedItem.BezierSegments.Count > 0)
        {
            int bezierNodeIndex = FindNearestBezierNodeIndex(_selectedItem, canvasPoint, nodeTolerance);
            if (bezierNodeIndex < 0) return false;

            SelectBezierNodeForShortcut(_selectedItem, bezierNodeIndex);
            return TryDeleteBezierNodePreservingCurve(_selectedItem, bezierNodeIndex);
        }

        // On pure polylines, deletion goes through the same handler as the delete-node command,
        // acting on the node just made active.
        if (TryFindExistingNodeIndex(_selectedItem, canvasPoint, nodeTolerance, out int nodeIndex))
        {
            SelectSingleNode(nodeIndex);
            DeleteActiveNode_Click(this, new RoutedEventArgs());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces any multi-node selection with one active node and clears the selected Bezier
    /// segment, so a mode change that follows acts only on this node.
    /// </summary>
    private void SelectBezierNodeForShortcut(WorkspaceItem item, int bezierNodeIndex)
    {
        _selectedNodeIndices.Clear();
        _activeNodeIndex = bezierNodeIndex;
        _selectedNodeIndices.Add(_activeNodeIndex);
        ClearSelectedBezierSegment();
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// The input is tried in this order: a plain invariant-culture number, then a standalone
    /// percentage (only when percentBase is given), then NumericExpressionParser. Every comma
    /// becomes a dot first, so "1,5" gives 1.5. Null, blank, non-finite and throwing input return
    /// false with value 0.
    /// </summary>
    private static bool TryEvaluateNumericInput(string? text, out double value, IReadOnlyDictionary<string, double>? variables = null, double? percentBase = null)
    {
        value = 0;
        string raw = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Replace(',', '.');

        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value))
        {
            return true;
        }

        try
        {
            // A percentage is scaled by the base only when one is supplied. "50%" with a base of
            // 200 gives 0.5 × 200 = 100. Without a base, the text goes to the expression parser.
            if (percentBase.HasValue && TryEvaluateStandalonePercentage(raw, out double percentMultiplier))
            {
                value = percentBase.Value * percentMultiplier;
                return double.IsFinite(value);
            }

            NumericExpressionParser parser = new(raw, variables);
            value = parser.Parse();
            return double.IsFinite(value);
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// The value is rounded away from zero and accepted only within 1e-6 of that integer.
    /// "3.0000001" gives 3, while "2.5" is rejected. The range is checked on the rounded double
    /// before the cast, so the cast cannot overflow int.
    /// </summary>
    private static bool TryEvaluateIntegerInput(string? text, out int value, int min = int.MinValue, int max = int.MaxValue, IReadOnlyDictionary<string, double>? variables = null, double? percentBase = null)
    {
        value = 0;
        if (!TryEvaluateNumericInput(text, out double d, variables, percentBase))
        {
            return false;
        }

        double rounded = Math.Round(d, MidpointRounding.AwayFromZero);
        // min and max are inclusive. With min 1, "0.9999999" rounds to 1 and is accepted.
        if (Math.Abs(d - rounded) > 0.000001 || rounded < min || rounded > max)
        {
            return false;
        }

        value = (int)rounded;
        return true;
    }

    /// <summary>
    /// Accepts only a lone signed decimal number followed by "%". "12.5%" gives 0.125 and "-.5%"
    /// gives -0.005. "%" alone and "10+5%" are rejected here, and the second then goes to the
    /// expression parser.
    /// </summary>
    private static bool TryEvaluateStandalonePercentage(string raw, out double multiplier)
    {
        multiplier = 0;
        string normalized = raw.Trim();
        if (!normalized.EndsWith("%", StringComparison.Ordinal))
        {
            return false;
        }

        // Trimming after the "%" is removed lets "50 %" pass, because the space before the sign is
        // dropped.
        string numberOnly = normalized[..^1].Trim();
        if (string.IsNullOrWhiteSpace(numberOnly))
        {
            return false;
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(numberOnly, @"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?$"))
        {
            return false;
        }

        if (!double.TryParse(numberOnly, NumberStyles.Float, CultureInfo.InvariantCulture, out double percentValue))
        {
            return false;
        }

        multiplier = percentValue / 100.0;
        return double.IsFinite(multiplier);
    }

    /// <summary>
    /// min and max are inclusive bounds applied after evaluation. The box is marked valid or
    /// invalid on every call except when it is null, which returns false without touching any UI.
    /// </summary>
    private bool TryEvaluateNumericTextBox(TextBox? box, out double value, IReadOnlyDictionary<string, double>? variables = null, double? percentBase = null, double? min = null, double? max = null)
    {
        value = 0;
        if (box is null)
        {
            return false;
        }

        bool ok = TryEvaluateNumericInput(box.Text, out value, variables, percentBase);
        if (ok && min.HasValue && value < min.Value)
        {
            ok = false;
        }
        if (ok && max.HasValue && value > max.Value)
        {
            ok = false;
        }

        SetNumericTextBoxValidationState(box, ok);
        return ok;
    }

    private void SetNumericTextBoxValidationState(TextBox box, bool isValid)
    {
        // ClearValue removes the local border values so the style or default border shows again,
        // and the tooltip goes back to the expression help text.
        if (isValid)
        {
            box.ClearValue(TextBox.BorderBrushProperty);
            box.ClearValue(TextBox.BorderThicknessProperty);
            box.ToolTip = NumericExpressionHelpText;
            return;
        }

        // Invalid input gets an IndianRed border 1.5 thick and a tooltip with the
        // invalid-expression text.
        box.BorderBrush = System.Windows.Media.Brushes.IndianRed;
        box.BorderThickness = new Thickness(1.5);
        box.ToolTip = NumericExpressionInvalidText;
    }

    /// <summary>
    /// Marks each of the eleven inspector number boxes as valid, skipping any that are null.
    /// </summary>
    private void ResetNumericInspectorValidation()
    {
        if (PosXTextBox is not null) SetNumericTextBoxValidationState(PosXTextBox, true);
        if (PosYTextBox is not null) SetNumericTextBoxValidationState(PosYTextBox, true);
        if (WidthTextBox is not null) SetNumericTextBoxValidationState(WidthTextBox, true);
        if (HeightTextBox is not null) SetNumericTextBoxValidationState(HeightTextBox, true);
        if (StrokeThicknessTextBox is not null) SetNumericTextBoxValidationState(StrokeThicknessTextBox, true);
        if (FontSizeTextBox is not null) SetNumericTextBoxValidationState(FontSizeTextBox, true);
        if (TextHorizontalSpacingTextBox is not null) SetNumericTextBoxValidationState(TextHorizontalSpacingTextBox, true);
        if (TextVerticalSpacingTextBox is not null) SetNumericTextBoxValidationState(TextVerticalSpacingTextBox, true);
        if (ScaleXPercentTextBox is not null) SetNumericTextBoxValidationState(ScaleXPercentTextBox, true);
        if (ScaleYPercentTextBox is not null) SetNumericTextBoxValidationState(ScaleYPercentTextBox, true);
        if (RotationTextBox is not null) SetNumericTextBoxValidationState(RotationTextBox, true);
    }

    /// <summary>
    /// Names are matched case-insensitively, so "mw" and "MW" are the same variable. The
    /// machine-area names are always present, and the item names are added only when an item is
    /// selected.
    /// </summary>
    private IReadOnlyDictionary<string, double> GetSelectedItemExpressionVariables()
    {
        var vars = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var machineArea = GetConfiguredMachineArea();
        double machineW = machineArea.Width;
        double machineH = machineArea.Height;

        vars["MW"] = machineW;
        vars["MH"] = machineH;
        vars["MACHINE_W"] = machineW;
        vars["MACHINE_H"] = machineH;
        vars["MACHINE_WIDTH"] = machineW;
        vars["MACHINE_HEIGHT"] = machineH;

        if (_selectedItem is null)
        {
            return vars;
        }

        // X and Y come from the numeric transform anchor in machine coordinates, and CX and CY
        // from the rotation centre converted to machine coordinates. W and H are the item's Width
        // and Height as stored, with no conversion.
        var anchorMachine = GetNumericTransformAnchorMachinePoint(_selectedItem);
        var centerMachine = CanvasPointToNumericMachinePoint(GetItemRotationCenter(_selectedItem));

        vars["X"] = anchorMachine.X;
        vars["Y"] = anchorMachine.Y;
        vars["W"] = _selectedItem.Width;
        vars["H"] = _selectedItem.Height;
        vars["WIDTH"] = _selectedItem.Width;
        vars["HEIGHT"] = _selectedItem.Height;
        vars["CX"] = centerMachine.X;
        vars["CY"] = centerMachine.Y;
        vars["CENTER_X"] = vars["CX"];
        vars["CENTER_Y"] = vars["CY"];
        return vars;
    }



    /// <summary>
    /// Returns the input items, without duplicates and in workspace order, that are still in
    /// _workspaceItems. Outside the Nodes tool the set is also closed over shared object groups and
    /// boolean compound groups.
    /// </summary>
    private List<WorkspaceItem> ExpandItemsForObjectSelection(IEnumerable<WorkspaceItem?> items)
    {
        // A null sequence, null entries and items no longer in the workspace all drop out. If
        // nothing is left, the result is an empty list.
        var selected = items?
            .Where(item => item is not null && _workspaceItems.Contains(item!))
            .Distinct()
            .ToList() ?? new List<WorkspaceItem>();

        if (selected.Count == 0)
        {
            return new List<WorkspaceItem>();
        }

        // Editing Nodes/Bezier/Shapes works on the explicitly selected item, not on its whole object set.
        // This keeps normal Selection/Move editable without exploding contained shapes into unintended groups.
        if (_currentTool == WorkspaceTool.Nodes)
        {
            // Filtering _workspaceItems instead of returning selected keeps the workspace order,
            // which the expanded branch keeps as well.
            return _workspaceItems.Where(selected.Contains).ToList();
        }

        // Breadth-first closure: each newly added item is queued so its own links are followed. If
        // A shares a compound id with polyline B and B is in object group G, every member of G is
        // pulled in.
        var result = new HashSet<WorkspaceItem>(selected);
        var pending = new Queue<WorkspaceItem>(result);
        while (pending.Count > 0)
        {
            WorkspaceItem current = pending.Dequeue();

            if (!string.IsNullOrWhiteSpace(current.ObjectGroupId))
            {
                foreach (WorkspaceItem peer in _workspaceItems.Where(candidate => string.Equals(candidate.ObjectGroupId, current.ObjectGroupId, StringComparison.Ordinal)))
                {
                    if (result.Add(peer)) pending.Enqueue(peer);
                }
            }

            if (!string.IsNullOrWhiteSpace(current.BooleanCompoundGroupId))
            {
                // Only polylines are joined through a boolean compound id. Other kinds that share
                // that id are not added this way.
                foreach (WorkspaceItem linked in _workspaceItems.Where(candidate => candidate.Kind == WorkspaceItemKind.Polyline && string.Equals(candidate.BooleanCompoundGroupId, current.BooleanCompoundGroupId, StringComparison.Ordinal)))
                {
                    if (result.Add(linked)) pending.Enqueue(linked);
                }
            }
        }

        return _workspaceItems.Where(result.Contains).ToList();
    }

    private bool IsCurrentObjectSelectionLocked() => GetSelectedItems().Any(IsItemLocked);

    /// <summary>
    /// A selection is one complete group only if it has at least two items, all of them share the
    /// same non-blank ObjectGroupId, and the workspace holds no other member of that id. Selecting
    /// 2 members of a 3-item group gives false.
    /// </summary>
    private bool TryGetCompleteObjectGroupId(IReadOnlyList<WorkspaceItem> selected, out string groupId)
    {
        groupId = string.Empty;
        if (selected is null || selected.Count < 2) return false;

        string? candidateId = selected[0].ObjectGroupId;
        if (string.IsNullOrWhiteSpace(candidateId)) return false;
        if (selected.Any(item => !string.Equals(item.ObjectGroupId, candidateId, StringComparison.Ordinal)))
        {
            return false;
        }

        int memberCount = _workspaceItems.Count(item => string.Equals(item.ObjectGroupId, candidateId, StringComparison.Ordinal));
        if (memberCount != selected.Count) return false;
        groupId = candidateId;
        return true;
    }

    private bool CanGroupSelectedObjects(IReadOnlyList<WorkspaceItem> selected)
    {
        // Grouping only unifies the object selection/movement envelope. It deliberately does not touch
        // Shape, Text, Bezier, Image or Laser values, so their mathematical parameters stay untouched.
        if (selected is null || selected.Count < 2 || selected.Any(IsItemLocked)) return false;
        // A whole existing group cannot be grouped again. A full group plus an item outside it
        // still can be, and that merges them.
        return !TryGetCompleteObjectGroupId(selected, out _);
    }

    private bool CanUngroupSelectedObjects(IReadOnlyList<WorkspaceItem> selected)
    {
        // Ungrouping is offered only if some selected item shares its id with at least one other
        // workspace item. An id held by a single item does not count.
        if (selected is null || selected.Count == 0) return false;
        return selected.Any(item => !string.IsNullOrWhiteSpace(item.ObjectGroupId)
            && _workspaceItems.Count(candidate => string.Equals(candidate.ObjectGroupId, item.ObjectGroupId, StringComparison.Ordinal)) > 1);
    }

    private void GroupSelectedObjects_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedItems();
        if (selected.Count < 2)
        {
            UpdateStatus("Seleziona almeno due oggetti da raggruppare.");
            return;
        }

        // These checks match CanGroupSelectedObjects but tell the user why nothing happened.
        if (selected.Any(IsItemLocked))
        {
            Mitania.Localization.LocalizedMessageBox.Show("Non è possibile raggruppare oggetti bloccati. Sblocca prima le lavorazioni interessate.", "Raggruppa oggetti", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (TryGetCompleteObjectGroupId(selected, out _))
        {
            UpdateStatus("Gli oggetti selezionati appartengono già allo stesso gruppo.");
            return;
        }

        SaveStateForUndo(nameof(GroupSelectedObjects_Click));
        // Each grouping gets a new GUID in "N" form. Selected items leave any group they were in,
        // while unselected members of those groups keep their old id.
        string groupId = Guid.NewGuid().ToString("N");
        foreach (WorkspaceItem item in selected)
        {
            item.ObjectGroupId = groupId;
        }

        RefreshImagesUsingMaskItems(selected, false);
        // The current active item is kept when one exists. Otherwise the last selected item
        // becomes active.
        SetSelection(selected, _selectedItem ?? selected.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.037", $"Raggruppati {selected.Count} oggetti. Forme, testi, immagini e lavorazioni sono rimasti intatti."));
    }

    private void UngroupSelectedObjects_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedItems();
        // Collects every distinct group id in the selection, ignoring blank ids.
        var groupIds = selected
            .Select(item => item.ObjectGroupId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .ToHashSet(StringComparer.Ordinal);
        if (groupIds.Count == 0)
        {
            UpdateStatus("La selezione non contiene gruppi di oggetti.");
            return;
        }

        // Every workspace item holding one of those ids is ungrouped, including members that were
        // not selected, and all of them become the new selection.
        var affected = _workspaceItems.Where(item => item.ObjectGroupId is not null && groupIds.Contains(item.ObjectGroupId)).ToList();
        if (affected.Count == 0) return;

        SaveStateForUndo(nameof(UngroupSelectedObjects_Click));
        foreach (WorkspaceItem item in affected)
        {
            item.ObjectGroupId = null;
        }

        RefreshImagesUsingMaskItems(affected, false);
        // The active item stays active if it was ungrouped. Otherwise the last affected item in
        // workspace order takes its place.
        WorkspaceItem? activeAfterUngroup = _selectedItem is not null && affected.Contains(_selectedItem)
            ? _selectedItem
            : affected.LastOrDefault();
        SetSelection(affected, activeAfterUngroup);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        // The message names one group or gives how many groups were separated, based on the number
        // of distinct ids cleared.
        UpdateStatus(groupIds.Count == 1
            ? Loc.F("FinalDynamic.020", $"Gruppo separato: {affected.Count} oggetti nuovamente indipendenti.")
            : $"Separati {groupIds.Count} gruppi: {affected.Count} oggetti nuovamente indipendenti.");
    }
}
