/*
 * Handles requests from a mobile remote: one method updates a layer's fill settings from JSON, and
 * the others carry out voice commands that create shapes or move, rotate, resize, duplicate or
 * reassign the current selection. ExecuteMobileRemoteVoiceCommand picks the handler from the
 * request id and turns any exception into a failure result. The handlers read pipe-separated text
 * fields and parse numbers with TryParseVoiceInvariant. Each returns an Italian failure message
 * before changing anything, and most call SaveStateForUndo just before the first change. After
 * changing state they refresh the operation panel, the render, the laser job panel and the
 * recovery flag. They share the selection (_selectedItems, _selectedItem), _selectedLayerId and
 * the _mainLaserJobRunning flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Mitania.LiveCanvas;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Applies a partial fill update: any JSON field that is absent keeps the layer's current
    /// value. The call fails on malformed JSON, an unknown id, the protected construction layer, a
    /// spacing outside 0.05–5 mm or a non-finite angle.
    /// </summary>
    private LiveCanvasApiResult UpdateWorkspaceLayerFillFromMobileRemote(string json)
    {
        MobileRemoteLayerFillUpdate? update;
        try
        {
            // Property names match case-insensitively, so "spacing" and "Spacing" both bind. Only
            // JsonException is turned into a failure result here.
            update = JsonSerializer.Deserialize<MobileRemoteLayerFillUpdate>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return MobileRemoteFailure("Parametri riempimento non validi.");
        }

        // A JSON literal null deserializes to a null update, so the id lookup gets null and the
        // next check reports "layer not found" for both cases.
        var layer = GetLayerById(update?.Id);
        if (update == null || layer == null) return MobileRemoteFailure("Layer non trovato.");
        if (IsConstructionWorkspaceLayer(layer.Id)) return MobileRemoteFailure("Il layer Costruzione è protetto.");
        // IsFinite is checked first because NaN fails both range comparisons and would otherwise
        // pass.
        if (update.Spacing.HasValue &&
            (!double.IsFinite(update.Spacing.Value) || update.Spacing.Value < 0.05 || update.Spacing.Value > 5))
            return MobileRemoteFailure("La spaziatura riempimento deve essere compresa tra 0,05 e 5 mm.");
        if (update.Angle.HasValue && !double.IsFinite(update.Angle.Value))
            return MobileRemoteFailure("Angolo riempimento non valido.");

        var spacing = update.Spacing ?? layer.FillSpacing;
        var angle = update.Angle ?? layer.FillAngleDegrees;
        // Only an angle sent in the request is normalized. When the angle is omitted, the stored
        // value is kept exactly as it is.
        var normalizedAngle = update.Angle.HasValue ? NormalizeLayerFillAngle(angle) : angle;
        var crossHatch = update.CrossHatch ?? layer.FillCrossHatch;
        var smartTraversal = update.SmartTraversal ?? layer.FillSmartTraversal;
        // If every value already matches (numbers within 0.0001), this returns success early
        // without writing an undo entry or refreshing anything. The stored angle is normalized for
        // the comparison so that equivalent angles count as equal.
        if (Math.Abs(layer.FillSpacing - spacing) <= 0.0001 &&
            Math.Abs(NormalizeLayerFillAngle(layer.FillAngleDegrees) - normalizedAngle) <= 0.0001 &&
            layer.FillCrossHatch == crossHatch && layer.FillSmartTraversal == smartTraversal)
        {
            return MobileRemoteSuccess("Parametri riempimento già impostati.");
        }

        // The undo snapshot is taken before any field is assigned, so undo restores all four
        // previous values together.
        SaveStateForUndo("UpdateWorkspaceLayerFillFromMobileRemote");
        layer.FillSpacing = spacing;
        layer.FillAngleDegrees = normalizedAngle;
        layer.FillCrossHatch = crossHatch;
        layer.FillSmartTraversal = smartTraversal;
        // The edited layer becomes the selected layer, so the operation panel refreshed next shows
        // the new values.
        _selectedLayerId = layer.Id;
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshMainLaserJobPanel();
        MarkProjectChangedForRecovery();
        UpdateStatus(Loc.F("Status.143", $"Riempimento layer {layer.Name}: {layer.FillSpacing:0.###} mm, {layer.FillAngleDegrees:0.###}°."));
        return MobileRemoteSuccess("Riempimento layer " + layer.Name + " aggiornato.");
    }

    /// <summary>
    /// Maps a voice command id to its handler and passes it the raw value string. During a laser
    /// job only the help and zoom commands are allowed. Jog also needs request.Confirmed, which the
    /// remote sets for a long press.
    /// </summary>
    private LiveCanvasApiResult ExecuteMobileRemoteVoiceCommand(LiveCanvasCommandRequest request)
    {
        // Help and zoom only describe or change the view, so they are the two ids still allowed
        // while a job runs.
        var observeOnly = request.Id is "remote.voice.help" or "remote.voice.zoom";
        if (_mainLaserJobRunning && !observeOnly)
            return MobileRemoteFailure("Questo comando vocale non è disponibile durante una lavorazione laser.");
        try
        {
            // An id missing from this table falls through to the "unknown voice command" failure.
            return request.Id switch
            {
                "remote.voice.create-shape" => CreateWorkspaceShapesByVoice(request.Value),
                "remote.voice.create-text" => CreateWorkspaceTextByVoice(request.Value),
                "remote.voice.help" => DescribeMobileRemoteVoiceCommands(request.Value),
                "remote.voice.add-layer" => AddWorkspaceLayerByVoice(request.Value),
                "remote.voice.rename-layer" => RenameWorkspaceLayerByVoice(request.Value),
                "remote.voice.set-toggle" => SetWorkspaceToggleByVoice(request.Value),
                "remote.voice.transform-anchor" => SetVoiceTransformAnchor(request.Value),
                "remote.voice.position-selection" => PositionVoiceSelection(request.Value),
                "remote.voice.rename-selection" => RenameVoiceSelection(request.Value),
                "remote.voice.stroke-selection" => SetVoiceSelectionStroke(request.Value),
                "remote.voice.zoom" => SetWorkspaceZoomByVoice(request.Value),
                "remote.voice.dialog-action" => ExecuteVoiceDialogAction(request.Value),
                "remote.voice.dialog-button" => ExecuteVoiceDialogButton(request.Value),
                "remote.voice.select-type" => SelectWorkspaceItemsByVoiceType(request.Value),
                "remote.voice.select-layer" => SelectWorkspaceItemsByVoiceLayer(request.Value),
                "remote.voice.select-filter" => SelectWorkspaceItemsByVoiceFilter(request.Value),
                "remote.voice.assign-layer" => AssignVoiceSelectionToLayer(request.Value),
                "remote.voice.assign-target-layer" => AssignVoiceTargetToLayer(request.Value),
                "remote.voice.move-selection" => MoveVoiceSelection(request.Value),
                "remote.voice.rotate-selection" => RotateVoiceSelection(request.Value),
                "remote.voice.resize-selection" => ResizeVoiceSelection(request.Value),
                "remote.voice.resize-target" => ResizeVoiceTarget(request.Value),
                "remote.voice.shape-workflow" => ExecuteVoiceShapeWorkflow(request.Value, request.Confirmed),
                "remote.voice.duplicate-selection" => DuplicateVoiceSelection(request.Value),
                "remote.voice.jog" => request.Confirmed
                    ? ExecuteVoiceJog(request.Value)
                    : MobileRemoteFailure("Il movimento macchina richiede una pressione prolungata."),
                _ => MobileRemoteFailure("Comando vocale sconosciuto.")
            };
        }
        catch (Exception ex)
        {
            // Any exception a handler throws reaches the remote as a failure result carrying the
            // exception message, instead of escaping to the caller.
            return MobileRemoteFailure("Comando vocale non eseguito: " + ex.Message);
        }
    }

    /// <summary>
    /// The value string has 8 to 11 pipe-separated fields: shape key, width, height, count,
    /// rotation, x, y, layer id, then optionally the gap, "column", and a name. Shapes are laid out
    /// in a row, or in a column if requested, and the new items become the selection.
    /// </summary>
    private LiveCanvasApiResult CreateWorkspaceShapesByVoice(string value)
    {
        var parts = (value ?? string.Empty).Split('|');
        // Allowed ranges are count 1–50 and width and height 0.1–10000 mm. Rotation only has to be
        // a finite number.
        if (parts.Length < 8 || parts.Length > 11 ||
            !TryParseVoiceInvariant(parts[1], out var width) ||
            !TryParseVoiceInvariant(parts[2], out var height) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ||
            !TryParseVoiceInvariant(parts[4], out var rotation) ||
            count is < 1 or > 50 || width is < 0.1 or > 10000 || height is < 0.1 or > 10000)
            return MobileRemoteFailure("Parametri della forma vocale non validi.");
        var spacingMmFromRequest = false;
        double spacingMm = 0;
        // An empty or missing gap field means the gap is computed automatically further down.
        if (parts.Length >= 9 && !string.IsNullOrWhiteSpace(parts[8]))
        {
            if (!TryParseVoiceInvariant(parts[8], out spacingMm) || spacingMm < 0 || spacingMm > 10000)
                return MobileRemoteFailure("Distanza tra le forme non valida.");
            spacingMmFromRequest = true;
        }
        // Any text other than "column" (compared case-insensitively) lays the shapes out in a row.
        var createAsColumn = parts.Length >= 10 && string.Equals(parts[9], "column", StringComparison.OrdinalIgnoreCase);
        var requestedName = parts.Length >= 11 ? parts[10].Trim() : string.Empty;
        if (requestedName.Length > 80)
            return MobileRemoteFailure("Il nome della forma può contenere al massimo 80 caratteri.");
        // Coordinates are used if either field is non-empty, and then both must parse. For
        // example, "10" with an empty y is rejected rather than taking y as 0.
        var hasCoordinates = parts[5].Length > 0 || parts[6].Length > 0;
        var explicitX = 0d;
        var explicitY = 0d;
        if (hasCoordinates && (!TryParseVoiceInvariant(parts[5], out explicitX) ||
                               !TryParseVoiceInvariant(parts[6], out explicitY)))
            return MobileRemoteFailure("Coordinate della forma non valide.");
        // A blank layer field means the currently selected layer is applied to each item later. An
        // id that no longer resolves is an error.
        var requestedLayer = string.IsNullOrWhiteSpace(parts[7]) ? null : GetLayerById(parts[7]);
        if (!string.IsNullOrWhiteSpace(parts[7]) && requestedLayer == null)
            return MobileRemoteFailure("Il layer richiesto non esiste più.");
        var shapeKey = parts[0].Trim().ToLowerInvariant();
        if (!IsSupportedVoiceShapeKey(shapeKey))
            return MobileRemoteFailure("Tipo di forma vocale non supportato.");

        // Without explicit coordinates, the group is centered on the middle of the visible
        // viewport, converted to canvas coordinates.
        var center = ScreenToCanvas(GetWorkspaceViewportCenter());
        // The automatic gap is 8% of the width in a row, or of the height in a column, clamped to
        // 5–30 mm. For a row, width 100 gives 8, width 20 gives 5 and width 500 gives 30.
        var gap = spacingMmFromRequest ? spacingMm : Math.Clamp(Math.Max(5, (createAsColumn ? height : width) * 0.08), 5, 30);
        // Example: 3 shapes 40 mm wide with a gap of 5 give a group 3·40 + 2·5 = 130 mm wide, so
        // startX is center.X − 65.
        var groupWidth = createAsColumn ? width : count * width + Math.Max(0, count - 1) * gap;
        var groupHeight = createAsColumn ? count * height + Math.Max(0, count - 1) * gap : height;
        // Explicit coordinates are the top-left corner of the whole group, not its center.
        var startX = hasCoordinates ? explicitX : center.X - groupWidth * 0.5;
        var startY = hasCoordinates ? explicitY : center.Y - groupHeight * 0.5;
        SaveStateForUndo("CreateWorkspaceShapesByVoice");
        var created = new List<WorkspaceItem>();
        for (var index = 0; index < count; index++)
        {
            var itemX = startX + (createAsColumn ? 0 : index * (width + gap));
            var itemY = startY + (createAsColumn ? index * (height + gap) : 0);
            var item = CreateVoiceWorkspaceShape(shapeKey, itemX, itemY, width, height, rotation);
            // A shape the factory could not build is skipped, so fewer items than the requested
            // count may be created.
            if (item == null) continue;
            // With several shapes, the requested name gets a number starting at 1, for example
            // "Logo 1", "Logo 2".
            if (requestedName.Length > 0) item.Name = count == 1 ? requestedName : $"{requestedName} {index + 1}";
            if (requestedLayer != null)
            {
                // The construction layer is not assigned directly. The item goes through
                // construction-geometry state instead, along with _constructionPreviousLayerId.
                if (IsConstructionWorkspaceLayer(requestedLayer.Id))
                    SetItemConstructionGeometryState(item, true, _constructionPreviousLayerId);
                else
                {
                    // Clearing the detached flag and copying the layer's operation make the item
                    // follow the layer's settings.
                    item.LayerId = requestedLayer.Id;
                    item.IsLayerDetached = false;
                    item.Operation = requestedLayer.Operation;
                }
            }
            else ApplySelectedLayerToNewItem(item);
            created.Add(item);
        }
        if (created.Count == 0)
            return MobileRemoteFailure("Non è stato possibile creare la forma richiesta.");
        AddWorkspaceItemsBatch(created, false, false);
        SetCurrentTool(WorkspaceTool.Select);
        // The last shape created becomes the primary selected item.
        SetSelection(created, created[^1]);
        UpdateOperationPanelUI();
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshMainLaserJobPanel();
        // The gap and orientation text is only added when more than one shape was made.
        var spacingMessage = created.Count > 1
            ? $", distanza {gap:0.###} mm{(createAsColumn ? ", in colonna" : string.Empty)}"
            : string.Empty;
        UpdateStatus(created.Count == 1
            ? Loc.F("FinalDynamic.001", $"Forma creata con la voce: {created[0].KindLabel}, {width:0.###} × {height:0.###} mm.")
            : $"Create {created.Count} forme con la voce: {width:0.###} × {height:0.###} mm{spacingMessage}.");
        return MobileRemoteSuccess(created.Count == 1
            ? $"Creata 1 forma da {width:0.###} × {height:0.###} mm."
            : $"Create {created.Count} forme da {width:0.###} × {height:0.###} mm{spacingMessage}.");
    }

    /// <summary>
    /// These twelve keys are the ones CreateVoiceWorkspaceShape can build. A key accepted here but
    /// not handled there would produce null items and end in "could not create".
    /// </summary>
    private static bool IsSupportedVoiceShapeKey(string shapeKey) => shapeKey is
        "rectangle" or "square" or "circle" or "ellipse" or "hexagon" or "octagon" or "decagon" or
        "triangle" or "pentagon" or "star" or "line" or "double-star";

    /// <summary>
    /// Builds one shape in the box (x, y, width, height). Lines encode rotation in their direction
    /// vector; every other shape stores it in RotationDegrees and gets an Italian default name.
    /// </summary>
    private WorkspaceItem? CreateVoiceWorkspaceShape(
        string shapeKey,
        double x,
        double y,
        double width,
        double height,
        double rotation)
    {
        // For a line, width is its length and height only shifts it down to the middle of the box.
        if (shapeKey == "line")
        {
            var radians = rotation * Math.PI / 180.0;
            var deltaX = Math.Cos(radians) * width;
            var deltaY = Math.Sin(radians) * width;
            var start = new Point(x, y + height * 0.5);
            // A rotated line is centered on the box center. Example: box (0,0,10,4) at 90° gives a
            // delta of (0,10) and a start of (5,−3), so it runs to (5,7), centered at (5,2).
            // Rotations within 0.001° keep the start at the left edge.
            if (Math.Abs(rotation) > 0.001)
                start = new Point(x + width * 0.5 - deltaX * 0.5, y + height * 0.5 - deltaY * 0.5);
            var lineItem = WorkspaceItem.CreateLine(start.X, start.Y, deltaX, deltaY);
            lineItem.Name = "Linea vocale";
            return lineItem;
        }

        var item = shapeKey switch
        {
            "rectangle" or "square" => WorkspaceItem.CreateRectangle(x, y, width, height),
            "circle" => WorkspaceItem.CreateEllipse(x, y, width, width, true),
            "ellipse" => WorkspaceItem.CreateEllipse(x, y, width, height, false),
            "triangle" => WorkspaceItem.CreateRegularPolygon(x, y, width, height, 3),
            "pentagon" => WorkspaceItem.CreateRegularPolygon(x, y, width, height, 5),
            "hexagon" => WorkspaceItem.CreateRegularPolygon(x, y, width, height, 6),
            "octagon" => WorkspaceItem.CreateRegularPolygon(x, y, width, height, 8),
            "decagon" => WorkspaceItem.CreateRegularPolygon(x, y, width, height, 10),
            "star" => WorkspaceItem.CreateStar(x, y, width, height, false),
            "double-star" => WorkspaceItem.CreateStar(x, y, width, height, true),
            _ => null
        };
        if (item == null) return null;
        item.RotationDegrees = NormalizeDegrees(rotation);
        // A key without a name entry keeps whatever name the factory gave the item.
        item.Name = shapeKey switch
        {
            "rectangle" => "Rettangolo vocale",
            "square" => "Quadrato vocale",
            "circle" => "Cerchio vocale",
            "ellipse" => "Ellisse vocale",
            "triangle" => "Triangolo vocale",
            "pentagon" => "Pentagono vocale",
            "hexagon" => "Esagono vocale",
            "octagon" => "Ottagono vocale",
            "decagon" => "Decagono vocale",
            "star" => "Stella vocale",
            "double-star" => "Doppia stella vocale",
            _ => item.Name
        };
        return item;
    }

    /// <summary>
    /// Takes a bare layer id. It checks _selectedItems directly, then hands the move to
    /// AssignSelectedItemsToLayer.
    /// </summary>
    private LiveCanvasApiResult AssignVoiceSelectionToLayer(string layerId)
    {
        if (_selectedItems.Count == 0)
            return MobileRemoteFailure("Non ci sono oggetti selezionati da assegnare al layer.");
        var layer = GetLayerById(layerId);
        if (layer == null) return MobileRemoteFailure("Layer non trovato.");
        AssignSelectedItemsToLayer(layer.Id);
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
        return MobileRemoteSuccess("Selezione assegnata al layer " + layer.Name + ".");
    }

    /// <summary>
    /// The value is "direction|distance", with distance between 0.01 and 10000 mm. One locked item
    /// in the selection rejects the whole move.
    /// </summary>
    private LiveCanvasApiResult MoveVoiceSelection(string value)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
            return MobileRemoteFailure("Non ci sono oggetti selezionati da spostare.");
        if (items.Any(IsItemLocked))
            return MobileRemoteFailure("La selezione contiene oggetti bloccati.");
        // Splitting into at most two parts keeps any extra pipes in the distance text, which then
        // fails to parse.
        var parts = (value ?? string.Empty).Split('|', 2);
        if (parts.Length != 2 || !TryParseVoiceInvariant(parts[1], out var distance) ||
            distance is < 0.01 or > 10000)
            return MobileRemoteFailure("Distanza di spostamento non valida.");
        // "up" is negative Y because canvas Y grows downward. An unknown direction yields NaN,
        // which is caught just below.
        var (deltaX, deltaY, directionLabel) = parts[0] switch
        {
            "right" => (distance, 0d, "a destra"),
            "left" => (-distance, 0d, "a sinistra"),
            "up" => (0d, -distance, "verso l'alto"),
            "down" => (0d, distance, "verso il basso"),
            _ => (double.NaN, double.NaN, string.Empty)
        };
        if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY))
            return MobileRemoteFailure("Direzione di spostamento non valida.");
        SaveStateForUndo("MoveVoiceSelection");
        // Reuses the keyboard nudge path. For example, "left|2,5" parses as 2.5 and moves the
        // selection by deltaX −2.5.
        NudgeSelectedObjectsFromKeyboard(items, deltaX, deltaY);
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
        UpdateStatus(Loc.F("Status.001", $"Selezione spostata {directionLabel} di {distance:0.###} mm tramite voce."));
        return MobileRemoteSuccess($"Spostati {items.Count} oggetti {directionLabel} di {distance:0.###} mm.");
    }

    /// <summary>
    /// The value is "mode|angle". Only the exact, case-sensitive mode "absolute" sets the angle;
    /// any other mode adds to the current rotation. Angles larger than 36000° in magnitude are
    /// rejected.
    /// </summary>
    private LiveCanvasApiResult RotateVoiceSelection(string value)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
            return MobileRemoteFailure("Non ci sono oggetti selezionati da ruotare.");
        if (items.Any(IsItemLocked))
            return MobileRemoteFailure("La selezione contiene oggetti bloccati.");
        var parts = (value ?? string.Empty).Split('|', 2);
        if (parts.Length != 2 || !TryParseVoiceInvariant(parts[1], out var amount) || Math.Abs(amount) > 36000)
            return MobileRemoteFailure("Angolo di rotazione non valido.");
        var absolute = string.Equals(parts[0], "absolute", StringComparison.Ordinal);
        // For a group, an absolute angle becomes a delta from the primary item, or from the first
        // item if there is none. Example: primary at 30° and a target of 90° rotate the whole
        // group by 60°.
        if (items.Count > 1)
        {
            var referenceRotation = _selectedItem?.RotationDegrees ?? items[0].RotationDegrees;
            var delta = absolute ? NormalizeDegrees(amount) - referenceRotation : amount;
            ApplyInspectorGroupRotationDelta(items, delta);
        }
        else
        {
            var item = items[0];
            SaveStateForUndo("RotateVoiceSelection");
            // For a single item, the relative path adds to the current angle before normalizing,
            // so both paths store a normalized angle.
            item.RotationDegrees = absolute ? NormalizeDegrees(amount) : NormalizeDegrees(item.RotationDegrees + amount);
            ApplyItemToVisual(item, true, true);
            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
        }
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
        // For absolute requests, the message reports the normalized angle.
        var action = absolute ? $"portata a {NormalizeDegrees(amount):0.###}°" : $"ruotata di {amount:0.###}°";
        UpdateStatus(Loc.F("Status.002", $"Selezione {action} tramite voce."));
        return MobileRemoteSuccess("Selezione " + action + ".");
    }

    /// <summary>
    /// The value is "width|height", each 0.1–10000 mm. The selection's bounding box is scaled to
    /// that size around its current center.
    /// </summary>
    private LiveCanvasApiResult ResizeVoiceSelection(string value)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
            return MobileRemoteFailure("Non ci sono oggetti selezionati da ridimensionare.");
        if (items.Any(IsItemLocked))
            return MobileRemoteFailure("La selezione contiene oggetti bloccati.");
        var parts = (value ?? string.Empty).Split('|', 2);
        if (parts.Length != 2 || !TryParseVoiceInvariant(parts[0], out var width) ||
            !TryParseVoiceInvariant(parts[1], out var height) ||
            width is < 0.1 or > 10000 || height is < 0.1 or > 10000)
            return MobileRemoteFailure("Dimensioni della selezione non valide.");
        // A single non-line item uses its own box with absolute sizes. Lines and groups use the
        // combined bounds, because a line's Width and Height are signed end-point offsets.
        var originalBounds = items.Count == 1 && items[0].Kind != WorkspaceItemKind.Line
            ? new Rect(items[0].X, items[0].Y, Math.Abs(items[0].Width), Math.Abs(items[0].Height))
            : GetBoundsForItems(items);
        // A box with zero width or height cannot be scaled; a perfectly horizontal line is one
        // example.
        if (originalBounds.IsEmpty || originalBounds.Width <= 0 || originalBounds.Height <= 0)
            return MobileRemoteFailure("La selezione non ha dimensioni ridimensionabili.");
        // A lone circle must get equal width and height (within 0.001), or it would stop being a
        // circle.
        if (items.Count == 1 && items[0].Kind == WorkspaceItemKind.Circle && Math.Abs(width - height) > 0.001)
            return MobileRemoteFailure("Un cerchio richiede larghezza e altezza uguali.");

        var center = new Point(
            originalBounds.Left + originalBounds.Width * 0.5,
            originalBounds.Top + originalBounds.Height * 0.5);
        // The center is kept. Example: a box at (10,10) sized 20×40 has its center at (20,30);
        // resizing it to 60×20 gives the target (−10,20) sized 60×20.
        var targetBounds = new Rect(center.X - width * 0.5, center.Y - height * 0.5, width, height);
        // Snapshots are taken before any item changes, so every item is mapped from its original
        // geometry.
        var snapshots = items.Select(item => new SelectionResizeSnapshot(item, true)).ToList();
        SaveStateForUndo("ResizeVoiceSelection");
        ResizeVoiceSelectionSnapshots(snapshots, originalBounds, targetBounds);
        // queueSkiaRefresh is false here because a single render is queued a few lines later.
        RefreshAllConstructionReferenceGeometry(queueSkiaRefresh: false);
        RefreshSelectionVisuals();
        UpdateInspector();
        QueueSkiaWorkspaceRenderRefresh();
        MarkProjectChangedForRecovery();
        RefreshMainLaserJobPanel();
        UpdateStatus(Loc.F("Status.003", $"Selezione ridimensionata a {width:0.###} × {height:0.###} mm tramite voce."));
        return MobileRemoteSuccess($"Selezione ridimensionata a {width:0.###} × {height:0.###} mm.");
    }

    /// <summary>
    /// Maps each snapshot from sourceBounds into targetBounds. Polylines map their stored points
    /// and Bezier data. Lines map both end points and keep their direction. Other items map two
    /// corners and rebuild a positive box.
    /// </summary>
    private void ResizeVoiceSelectionSnapshots(
        IReadOnlyList<SelectionResizeSnapshot> snapshots,
        Rect sourceBounds,
        Rect targetBounds)
    {
        // The target box is never smaller than 0.1 mm on either side.
        var minimumSize = Math.Max(0.1, 0.01);
        var safeTargetBounds = new Rect(
            targetBounds.Left,
            targetBounds.Top,
            Math.Max(minimumSize, targetBounds.Width),
            Math.Max(minimumSize, targetBounds.Height));
        foreach (var snapshot in snapshots)
        {
            var item = snapshot.Item;
            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                ResizePolylineGeometryFromSnapshot(
                    item,
                    snapshot.AbsolutePolylinePoints,
                    snapshot.AbsoluteBezierSegments,
                    snapshot.BezierNodeModes,
                    snapshot.AbsoluteTraceSourcePoints,
                    snapshot.IsClosedPolyline,
                    sourceBounds,
                    safeTargetBounds);
                // Each item rebuilds its geometry without queueing a render; the caller queues one
                // render for the whole batch.
                ApplyItemToVisual(item, queueSkiaRefresh: false, rebuildGeometry: true);
                continue;
            }
            if (item.Kind == WorkspaceItemKind.Line)
            {
                // Both line end points are mapped and snapped separately, and then their
                // difference is taken. This keeps the sign of Width and Height, and with it the
                // line's direction.
                var mappedStart = MapResizePoint(new Point(snapshot.X, snapshot.Y), sourceBounds, safeTargetBounds);
                var mappedEnd = MapResizePoint(
                    new Point(snapshot.X + snapshot.Width, snapshot.Y + snapshot.Height),
                    sourceBounds,
                    safeTargetBounds);
                item.X = Snap(mappedStart.X);
                item.Y = Snap(mappedStart.Y);
                item.Width = Snap(mappedEnd.X) - item.X;
                item.Height = Snap(mappedEnd.Y) - item.Y;
                ApplyItemToVisual(item, queueSkiaRefresh: false, rebuildGeometry: true);
                continue;
            }

            var left = MapResizePoint(new Point(snapshot.X, snapshot.Y), sourceBounds, safeTargetBounds);
            var right = MapResizePoint(
                new Point(snapshot.X + snapshot.Width, snapshot.Y + snapshot.Height),
                sourceBounds,
                safeTargetBounds);
            // Taking min and max of the two mapped corners keeps X and Y at the top-left and the
            // size positive.
            var minimumX = Math.Min(left.X, right.X);
            var minimumY = Math.Min(left.Y, right.Y);
            var maximumX = Math.Max(left.X, right.X);
            var maximumY = Math.Max(left.Y, right.Y);
            item.X = Snap(minimumX);
            item.Y = Snap(minimumY);
            // After snapping, each side is raised to the item's own minimum size.
            item.Width = Math.Max(GetItemMinimumSize(item), Snap(maximumX) - item.X);
            item.Height = Math.Max(GetItemMinimumSize(item), Snap(maximumY) - item.Y);
            ApplyItemToVisual(item, queueSkiaRefresh: false, rebuildGeometry: true);
        }
    }


    /// <summary>
    /// The value is "count|direction|gap", with count 1–30 and gap 0–10000 mm. Copy k is offset by
    /// k times (selection size + gap). Example: a selection 20 mm wide, gap 5, 3 copies to the
    /// right gives offsets of 25, 50 and 75 mm.
    /// </summary>
    private LiveCanvasApiResult DuplicateVoiceSelection(string value)
    {
        var sourceItems = GetSelectedItems();
        if (sourceItems.Count == 0)
            return MobileRemoteFailure("Non ci sono oggetti selezionati da duplicare.");
        var parts = (value ?? string.Empty).Split('|');
        if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ||
            !TryParseVoiceInvariant(parts[2], out var spacing) || count is < 1 or > 30 || spacing is < 0 or > 10000)
            return MobileRemoteFailure("Parametri di duplicazione non validi.");
        // The offset uses the bounds of the whole selection, so several selected items keep their
        // relative layout in each copy.
        var bounds = GetSelectionBounds();
        if (bounds.IsEmpty)
            return MobileRemoteFailure("La selezione non ha dimensioni duplicabili.");
        var offset = parts[1] switch
        {
            "right" => new Vector(bounds.Width + spacing, 0),
            "left" => new Vector(-(bounds.Width + spacing), 0),
            "up" => new Vector(0, -(bounds.Height + spacing)),
            "down" => new Vector(0, bounds.Height + spacing),
            _ => new Vector(double.NaN, double.NaN)
        };
        if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y))
            return MobileRemoteFailure("Direzione di duplicazione non valida.");

        SaveStateForUndo("DuplicateVoiceSelection");
        var clones = new List<WorkspaceItem>();
        // Numbering starts at 1, so no copy sits on top of the originals.
        for (var copyIndex = 1; copyIndex <= count; copyIndex++)
            clones.AddRange(CloneSelectedItemsWithOffset(
                sourceItems,
                new Vector(offset.X * copyIndex, offset.Y * copyIndex)));
        AddWorkspaceItemsBatch(clones, false, false);
        // The copies replace the originals as the selection, with the last clone as the primary
        // item.
        SetSelection(clones, clones.LastOrDefault());
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshMainLaserJobPanel();
        UpdateStatus(Loc.F("Status.004", $"Create {count} copie della selezione tramite voce."));
        // Each copy clones every selected item, so the number of new objects can be larger than
        // count.
        return MobileRemoteSuccess($"Create {count} copie; nuovi oggetti: {clones.Count}.");
    }

    /// <summary>
    /// Commas are turned into dots before invariant parsing, so "2,5" reads as 2.5. Null reads as
    /// empty and fails. NaN and infinities are rejected even when they parse.
    /// </summary>
    private static bool TryParseVoiceInvariant(string? text, out double value) =>
        double.TryParse(
            (text ?? string.Empty).Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value) && double.IsFinite(value);
}
