using System.Windows;
using Mitania.LiveCanvas;

namespace Mitania;

public partial class MainWindow
{
    private LiveCanvasApiResult PositionVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, double x, double y)
    {
        SelectVoiceWorkflowTargets(targets);
        // Invariant culture keeps '.' as the decimal separator, so a comma-decimal locale cannot
        // corrupt the "x|y" payload. "0.###" rounds to three decimals, e.g. 12.34567 becomes
        // "12.346".
        return PositionVoiceSelection($"{x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}|{y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    private LiveCanvasApiResult RotateVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, string mode, double angle)
    {
        SelectVoiceWorkflowTargets(targets);
        // Any mode other than "absolute", including null, is treated as relative.
        var safeMode = string.Equals(mode, "absolute", StringComparison.OrdinalIgnoreCase) ? "absolute" : "relative";
        return RotateVoiceSelection($"{safeMode}|{angle.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    private LiveCanvasApiResult DuplicateVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, int count, string? direction, double gap)
    {
        SelectVoiceWorkflowTargets(targets);
        // Count is clamped to 1–30, gap to 0–10000, and a blank direction becomes "right". For
        // example, count 50 with no direction and gap 5 sends "30|right|5".
        return DuplicateVoiceSelection($"{Math.Clamp(count, 1, 30).ToString(System.Globalization.CultureInfo.InvariantCulture)}|{(string.IsNullOrWhiteSpace(direction) ? "right" : direction)}|{Math.Clamp(gap, 0.0, 10000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    private LiveCanvasApiResult MirrorVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, string? mode)
    {
        SelectVoiceWorkflowTargets(targets);
        // Any mode other than "vertical", including null, mirrors horizontally.
        if (string.Equals(mode, "vertical", StringComparison.OrdinalIgnoreCase))
        {
            MirrorVertical_Click(this, new System.Windows.RoutedEventArgs());
            return MobileRemoteSuccess("Selezione specchiata verticalmente.");
        }

        MirrorHorizontal_Click(this, new System.Windows.RoutedEventArgs());
        return MobileRemoteSuccess("Selezione specchiata orizzontalmente.");
    }

    private LiveCanvasApiResult RenameVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, string? requestedName)
    {
        var name = (requestedName ?? string.Empty).Trim();
        // A null name counts as empty. The trimmed length must be 1–80, and the check runs before
        // the selection is touched.
        if (name.Length is < 1 or > 80)
        {
            return MobileRemoteFailure("Nome non valido.");
        }

        SelectVoiceWorkflowTargets(targets);
        return RenameVoiceSelection(name);
    }

    private LiveCanvasApiResult AssignVoiceShapeTargetsToLayer(IReadOnlyList<WorkspaceItem> targets, string layerId)
    {
        // The layer is resolved before selecting, so an unknown id leaves the current selection
        // unchanged.
        var layer = GetLayerById(layerId);
        if (layer is null)
        {
            return MobileRemoteFailure("Layer di destinazione non trovato.");
        }

        SelectVoiceWorkflowTargets(targets);
        AssignSelectedItemsToLayer(layer.Id);
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
        return MobileRemoteSuccess(targets.Count == 1
            ? $"Oggetto assegnato al layer {layer.Name}."
            : $"{targets.Count} oggetti assegnati al layer {layer.Name}.");
    }

    private LiveCanvasApiResult SetVoiceShapeStroke(IReadOnlyList<WorkspaceItem> targets, double thickness)
    {
        // IsFinite is needed because NaN fails both comparisons of the range pattern and would
        // otherwise pass. Infinities are also rejected here.
        if (!double.IsFinite(thickness) || thickness is < 0.01 or > 100.0)
        {
            return MobileRemoteFailure("Spessore non valido.");
        }

        SaveStateForUndo("SetVoiceShapeStroke");
        var changed = 0;
        // Images have no stroke and are skipped. The selection set afterwards still includes them.
        foreach (var target in targets.Where(static item => item.Kind != WorkspaceItemKind.Image))
        {
            target.StrokeThickness = thickness;
            ApplyItemToVisual(target, false, true);
            changed++;
        }

        if (changed == 0)
        {
            return MobileRemoteFailure("Nessuna forma vettoriale compatibile.");
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Spessore impostato a {thickness:0.###} mm su {changed} oggetti.");
    }

    private LiveCanvasApiResult SetVoiceShapeCornerRadius(IReadOnlyList<WorkspaceItem> targets, double radius)
    {
        if (!double.IsFinite(radius) || radius is < 0.0 or > 5000.0)
        {
            return MobileRemoteFailure("Raggio non valido.");
        }

        var rectangles = targets.Where(static item => item.Kind == WorkspaceItemKind.Rectangle).ToList();
        if (rectangles.Count == 0)
        {
            return MobileRemoteFailure("Il raggio angoli è disponibile soltanto per i rettangoli.");
        }

        SaveStateForUndo("SetVoiceShapeCornerRadius");
        foreach (var rectangle in rectangles)
        {
            // Per-corner treatments and the chamfer flag are cleared so the uniform radius is the
            // only corner style left.
            ClearIndividualShapeCornerTreatments(rectangle);
            rectangle.IsRectangleCornerChamfered = false;
            // The radius is capped at half the smaller side, using absolute sizes because width or
            // height may be negative. For example, a 40 × 10 rectangle asked for radius 8 gets 5.
            rectangle.RectangleCornerRadius = Math.Clamp(radius, 0.0, Math.Min(Math.Abs(rectangle.Width), Math.Abs(rectangle.Height)) * 0.5);
            ApplyItemToVisual(rectangle, false, true);
        }

        SetSelection(rectangles, rectangles[^1]);
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Raggio angoli impostato su {rectangles.Count} rettangoli.");
    }

    private LiveCanvasApiResult SetVoiceShapeLock(IReadOnlyList<WorkspaceItem> targets, string mode, bool desired)
    {
        SaveStateForUndo("SetVoiceShapeLock");
        foreach (var target in targets)
        {
            switch (mode)
            {
                case "width":
                    target.LockWidth = desired;
                    break;
                case "height":
                    target.LockHeight = desired;
                    break;
                case "aspect":
                    target.LockAspectRatio = desired;
                    break;
                default:
                    return MobileRemoteFailure("Tipo di blocco sconosciuto.");
            }
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Blocco {mode} {(desired ? "attivato" : "disattivato")} su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult SetVoiceShapePowerOverride(IReadOnlyList<WorkspaceItem> targets, double value)
    {
        if (!double.IsFinite(value) || value is < 0.0 or > 100.0)
        {
            return MobileRemoteFailure("Potenza non valida.");
        }

        SaveStateForUndo("SetVoiceShapePowerOverride");
        foreach (var target in targets)
        {
            target.PowerPercentOverride = value;
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Potenza personale impostata al {value:0.###}% su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult SetVoiceShapeSpeedOverride(IReadOnlyList<WorkspaceItem> targets, double value)
    {
        // Unlike power, a speed of zero is invalid.
        if (!double.IsFinite(value) || value <= 0.0 || value > 1_000_000.0)
        {
            return MobileRemoteFailure("Velocità non valida.");
        }

        SaveStateForUndo("SetVoiceShapeSpeedOverride");
        foreach (var target in targets)
        {
            target.WorkSpeedOverride = value;
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Velocità personale impostata a {value:0.###} su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult ClearVoiceShapeOverrides(IReadOnlyList<WorkspaceItem> targets)
    {
        SaveStateForUndo("ClearVoiceShapeOverrides");
        foreach (var target in targets)
        {
            // Null overrides make the object fall back to its layer's power and speed.
            target.PowerPercentOverride = null;
            target.WorkSpeedOverride = null;
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Ripristinati i parametri del layer su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult SetVoiceShapeCutPattern(IReadOnlyList<WorkspaceItem> targets, MobileRemoteVoiceShapeWorkflowPayload payload)
    {
        SaveStateForUndo("SetVoiceShapeCutPattern");
        foreach (var target in targets)
        {
            switch (payload.Mode)
            {
                case "normal":
                    target.CutPatternMode = CutPatternModeNormal;
                    break;
                case "tabs":
                    target.CutPatternMode = CutPatternModeTabs;
                    // A zero or negative value means "use the default", 2 mm width and 4 tabs,
                    // before clamping to 0.1–50 mm and 1–64 tabs.
                    target.CutPatternTabWidthMm = Math.Clamp(payload.Value1 <= 0 ? 2.0 : payload.Value1, 0.1, 50.0);
                    target.CutPatternTabCount = Math.Clamp(payload.Count <= 0 ? 4 : payload.Count, 1, 64);
                    break;
                case "perforation":
                    target.CutPatternMode = CutPatternModePerforation;
                    // The defaults are 6 mm cut and 2 mm gap, each clamped to 0.1–200 mm.
                    target.CutPatternPerforationCutMm = Math.Clamp(payload.Value1 <= 0 ? 6.0 : payload.Value1, 0.1, 200.0);
                    target.CutPatternPerforationGapMm = Math.Clamp(payload.Value2 <= 0 ? 2.0 : payload.Value2, 0.1, 200.0);
                    break;
                default:
                    return MobileRemoteFailure("Modalità di taglio sconosciuta.");
            }
        }

        SetSelection(targets, targets.LastOrDefault());
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Modalità {payload.Mode} impostata su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult ArrangeVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, string action)
    {
        // The arrange handlers act on the current selection, so the targets must be selected
        // first.
        SelectVoiceWorkflowTargets(targets);
        var args = new System.Windows.RoutedEventArgs();
        switch (action)
        {
            case "align-left": AlignSelectionLeft_Click(this, args); break;
            case "align-right": AlignSelectionRight_Click(this, args); break;
            case "align-top": AlignSelectionTop_Click(this, args); break;
            case "align-bottom": AlignSelectionBottom_Click(this, args); break;
            case "align-center-h": AlignSelectionCenterHorizontal_Click(this, args); break;
            case "align-center-v": AlignSelectionCenterVertical_Click(this, args); break;
            case "distribute-h": DistributeSelectionHorizontal_Click(this, args); break;
            case "distribute-v": DistributeSelectionVertical_Click(this, args); break;
            case "center-workspace": CenterSelection_Click(this, args); break;
            case "forward": BringForward_Click(this, args); break;
            case "backward": SendBackward_Click(this, args); break;
            case "group": GroupSelectedObjects_Click(this, args); break;
            case "ungroup": UngroupSelectedObjects_Click(this, args); break;
            case "copy": CopySelection_Click(this, args); break;
            default: return MobileRemoteFailure("Comando di disposizione sconosciuto.");
        }

        return MobileRemoteSuccess($"Comando {action} eseguito su {targets.Count} oggetti.");
    }

    private LiveCanvasApiResult EditVoiceTextTargets(IReadOnlyList<WorkspaceItem> targets, MobileRemoteVoiceShapeWorkflowPayload payload)
    {
        var texts = targets.Where(static item => item.Kind == WorkspaceItemKind.Text).ToList();
        if (texts.Count == 0)
        {
            return MobileRemoteFailure("Non trovo testi compatibili con il comando.");
        }

        SaveStateForUndo("EditVoiceTextTargets");
        foreach (var text in texts)
        {
            switch (payload.Action)
            {
                case "text-content":
                    if (string.IsNullOrWhiteSpace(payload.Text)) return MobileRemoteFailure("Contenuto testo vuoto.");
                    text.Text = payload.Text;
                    // Names are capped at 36 characters: the first 35 plus an ellipsis.
                    text.Name = payload.Text.Length <= 36 ? payload.Text : payload.Text[..35] + "…";
                    break;
                case "text-font-size":
                    if (payload.Value1 is < 1.0 or > 1000.0) return MobileRemoteFailure("Dimensione testo non valida.");
                    text.FontSize = payload.Value1;
                    break;
                case "text-bold": text.IsFontBold = payload.Flag; break;
                case "text-italic": text.IsFontItalic = payload.Flag; break;
                case "text-uppercase": text.IsTextUppercase = payload.Flag; break;
                case "text-spacing-h": text.TextHorizontalSpacing = Math.Clamp(payload.Value1, -100.0, 100.0); break;
                case "text-curve":
                    text.TextCurveAmount = Math.Clamp(payload.Value1, -10000.0, 10000.0);
                    // Curve and wave are mutually exclusive. Setting a curve turns wave off, and
                    // enabling wave resets the curve to 0.
                    text.IsTextWaveEnabled = false;
                    break;
                case "text-wave":
                    text.IsTextWaveEnabled = payload.Flag;
                    if (payload.Flag) text.TextCurveAmount = 0.0;
                    break;
                default: return MobileRemoteFailure("Proprietà testo sconosciuta.");
            }

            if (payload.Action is "text-content" or "text-font-size")
            {
                var content = text.Text ?? string.Empty;
                // This is only an approximate text box. For example, "ABCD" at size 10 gives 4 ×
                // 10 × 0.66 = 26.4 wide and 10 × 1.4 = 14 high. The 0.1 floor keeps an empty
                // string from producing a zero width.
                text.Width = Math.Max(0.1, content.Length * text.FontSize * 0.66);
                text.Height = Math.Max(0.1, text.FontSize * 1.4);
            }

            ApplyItemToVisual(text, false, true);
        }

        SetSelection(texts, texts[^1]);
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Modificati {texts.Count} testi.");
    }

    private LiveCanvasApiResult SelectVoiceNodes(IReadOnlyList<WorkspaceItem> targets, string mode, int ordinal)
    {
        if (!TryPrepareVoiceNodeTarget(targets, out _, out var nodeCount))
        {
            return MobileRemoteFailure("Seleziona una sola forma vettoriale con nodi modificabili.");
        }

        _selectedNodeIndices.Clear();
        if (string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase))
        {
            for (var index = 0; index < nodeCount; index++)
            {
                _selectedNodeIndices.Add(index);
            }

            // The first node becomes active. The -1 branch only matters if nodeCount is 0.
            _activeNodeIndex = nodeCount > 0 ? 0 : -1;
        }
        else
        {
            // Ordinals are 1-based and any negative value means the last node. For example,
            // ordinal 3 selects index 2. Ordinal 0 maps to -1 and is rejected below.
            var zeroBased = ordinal < 0 ? nodeCount - 1 : ordinal - 1;
            if (zeroBased < 0 || zeroBased >= nodeCount)
            {
                return MobileRemoteFailure($"La forma contiene {nodeCount} nodi; il nodo richiesto non esiste.");
            }

            _selectedNodeIndices.Add(zeroBased);
            _activeNodeIndex = zeroBased;
        }

        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateInspector();
        return MobileRemoteSuccess(_selectedNodeIndices.Count == 1
            ? $"Selezionato nodo {_activeNodeIndex + 1} di {nodeCount}."
            : $"Selezionati tutti i {nodeCount} nodi.");
    }

    private LiveCanvasApiResult MoveVoiceNodes(IReadOnlyList<WorkspaceItem> targets, MobileRemoteVoiceShapeWorkflowPayload payload)
    {
        if (!TryPrepareVoiceNodeTarget(targets, out var item, out var nodeCount))
        {
            return MobileRemoteFailure("Seleziona una sola forma vettoriale con nodi modificabili.");
        }

        // Ordinal 0 keeps the existing node selection. Any other value follows the same 1-based,
        // negative-means-last rule and replaces the selection with that single node.
        if (payload.Ordinal != 0)
        {
            var zeroBased = payload.Ordinal < 0 ? nodeCount - 1 : payload.Ordinal - 1;
            if (zeroBased < 0 || zeroBased >= nodeCount)
            {
                return MobileRemoteFailure($"La forma contiene {nodeCount} nodi; il nodo richiesto non esiste.");
            }

            _selectedNodeIndices.Clear();
            _selectedNodeIndices.Add(zeroBased);
            _activeNodeIndex = zeroBased;
        }

        // Indices kept from an earlier selection are normalized against this shape's node count
        // before they are used as indices.
        NormalizeSelectedNodeIndices(nodeCount);
        if (_selectedNodeIndices.Count == 0)
        {
            return MobileRemoteFailure("Seleziona prima uno o più nodi, per esempio: “seleziona nodo 2”.");
        }

        var currentPointsForDelta = item.BezierSegments.Count > 0
            ? GetAbsoluteBezierNodePoints(item)
            : GetAbsolutePolylinePoints(item);
        // Absolute moves are measured from the active node, or from the lowest selected index when
        // there is no valid active node. For example, an active node at (10,5) with a target of
        // (12,8) gives a delta of (2,3), which is applied to every selected node.
        var referenceIndex = _activeNodeIndex >= 0 && _activeNodeIndex < currentPointsForDelta.Count
            ? _activeNodeIndex
            : _selectedNodeIndices.Min();

        Vector delta;
        if (string.Equals(payload.Mode, "absolute", StringComparison.OrdinalIgnoreCase))
        {
            delta = new Vector(payload.Value1 - currentPointsForDelta[referenceIndex].X, payload.Value2 - currentPointsForDelta[referenceIndex].Y);
        }
        else
        {
            var distance = payload.Value1;
            // Up is negative Y. An unknown direction yields NaN, which the finite check below
            // turns into a failure.
            delta = payload.Direction switch
            {
                "right" => new Vector(distance, 0),
                "left" => new Vector(-distance, 0),
                "up" => new Vector(0, -distance),
                "down" => new Vector(0, distance),
                _ => new Vector(double.NaN, double.NaN)
            };
        }

        // This also rejects NaN or infinite coordinates from the payload. It runs before
        // SaveStateForUndo, so a rejected move leaves no undo entry.
        if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y))
        {
            return MobileRemoteFailure("Spostamento nodo non valido.");
        }

        SaveStateForUndo("MoveVoiceNodes");
        if (item.BezierSegments.Count > 0)
        {
            var segments = GetAbsoluteBezierSegments(item);
            // Points are read once before any move, so each selected node ends at its original
            // position plus delta, not at a position shifted by earlier moves.
            var currentPoints = GetAbsoluteBezierNodePoints(item);
            foreach (var index in _selectedNodeIndices.OrderBy(static index => index))
            {
                MoveBezierNodeTo(segments, item.IsClosedPolyline, index, currentPoints[index] + delta);
            }

            ApplyBezierSegmentsToPolylineItem(item, segments, item.IsClosedPolyline, 16);
        }
        else
        {
            var points = GetAbsolutePolylinePoints(item);
            foreach (var index in _selectedNodeIndices)
            {
                points[index] = points[index] + delta;
            }

            SetPolylineFromAbsolutePoints(item, points, item.IsClosedPolyline);
        }

        ApplyItemToVisual(item, false, true);
        FinishVoiceShapeMutation();
        return MobileRemoteSuccess($"Spostati {_selectedNodeIndices.Count} nodi.");
    }

    private LiveCanvasApiResult DescribeVoiceNodes(IReadOnlyList<WorkspaceItem> targets)
    {
        // The bool result is ignored because nodeCount stays 0 whenever preparation fails.
        _ = TryPrepareVoiceNodeTarget(targets, out _, out var nodeCount);
        if (nodeCount <= 0)
        {
            return MobileRemoteFailure("Seleziona una sola forma vettoriale con nodi modificabili.");
        }

        return MobileRemoteSuccess($"La forma contiene {nodeCount} nodi; {_selectedNodeIndices.Count} sono selezionati.");
    }

    /// <summary>
    /// This requires exactly one target. The tool is set to Select before selecting and to Nodes
    /// afterwards, and it returns true only when the path has at least one node.
    /// </summary>
    private bool TryPrepareVoiceNodeTarget(IReadOnlyList<WorkspaceItem> targets, out WorkspaceItem? item, out int nodeCount)
    {
        item = null;
        nodeCount = 0;
        if (targets.Count != 1)
        {
            return false;
        }

        SetCurrentTool(WorkspaceTool.Select);
        SetSelection(targets, targets[0]);
        SetCurrentTool(WorkspaceTool.Nodes);
        if (!TryGetSelectedEditableNodePath(out item))
        {
            return false;
        }

        nodeCount = item.BezierSegments.Count > 0
            ? GetBezierNodeCount(item.BezierSegments, item.IsClosedPolyline)
            : GetAbsolutePolylinePoints(item).Count;
        return nodeCount > 0;
    }

    /// <summary>
    /// This is the shared refresh after a voice edit. Construction geometry is rebuilt without
    /// recomputing automatic relations.
    /// </summary>
    private void FinishVoiceShapeMutation()
    {
        RefreshAllConstructionReferenceGeometry(queueSkiaRefresh: false);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
    }

    /// <summary>
    /// Anything other than A-axis degrees, including null, falls back to Y-axis surface mode.
    /// </summary>
    private static string NormalizeRotaryMode(string? value) =>
        string.Equals(value, RotaryModeAAxisDegrees, StringComparison.OrdinalIgnoreCase)
            ? RotaryModeAAxisDegrees
            : RotaryModeYAxisSurface;

    /// <summary>
    /// Anything other than chuck, including null, falls back to roller hardware.
    /// </summary>
    private static string NormalizeRotaryHardwareType(string? value) =>
        string.Equals(value, RotaryHardwareChuck, StringComparison.OrdinalIgnoreCase)
            ? RotaryHardwareChuck
            : RotaryHardwareRoller;

}
