/*
 * Turns requests from the mobile remote's voice interpreter into workspace actions: machine
 * jogging, selection by kind or layer, creating text and layers, assigning or resizing target
 * items, switching toggles and setting the transform anchor. Each handler parses either a
 * pipe-separated string or a JSON payload and rejects bad input with MobileRemoteFailure before
 * changing any state. Otherwise it returns a MobileRemoteSuccess message. BuildVoiceTypePredicate
 * supplies the kind filter that the selection handlers and ResolveVoiceTargetItems combine with
 * visibility and the construction-geometry lock. Handlers that act on items first switch to the
 * Select tool and make those items the selection, so later selection-based calls work on them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Mitania.LiveCanvas;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using ShapePoint = System.Windows.Point;
using ShapeRect = System.Windows.Rect;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        #region Selezione e creazione vocale

        /// <summary>
        /// Expects "direction|distance", for example "left|2,5". The comma becomes a dot, so this
        /// parses invariantly as 2.5 mm. Non-finite distances and distances outside 0.1–1000 are
        /// refused. The jog itself runs through the matching button handler, so it takes the same
        /// path as a click.
        /// </summary>
        private LiveCanvasApiResult ExecuteVoiceJog(string value)
        {
            // Checked before any input is parsed, so no jog is accepted while automatic homing
            // runs or the frame guide laser is on.
            if (_automaticHomingAttemptInProgress || _mainFrameGuideLaserActive)
            {
                return MobileRemoteFailure("Movimento non disponibile mentre homing o Laser frame sono attivi.");
            }

            // The split limit of 2 means only the first pipe separates the parts. Null input
            // becomes empty and fails the length check.
            string[] parts = (value ?? string.Empty).Split('|', 2);
            if (parts.Length != 2 || !double.TryParse(
                    parts[1].Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double distance) ||
                !double.IsFinite(distance) ||
                distance < 0.1 ||
                distance > 1000.0)
            {
                return MobileRemoteFailure("Distanza jog non valida.");
            }

            // The jog handlers receive only event arguments, so the distance reaches them through
            // this text box. The box keeps the new value afterwards.
            MainJobJogStepTextBox.Text = distance.ToString("0.###", CultureInfo.CurrentCulture);
            switch (parts[0])
            {
                case "up":
                    MainJobJogUpButton_Click(this, new RoutedEventArgs());
                    break;
                case "down":
                    MainJobJogDownButton_Click(this, new RoutedEventArgs());
                    break;
                case "left":
                    MainJobJogLeftButton_Click(this, new RoutedEventArgs());
                    break;
                case "right":
                    MainJobJogRightButton_Click(this, new RoutedEventArgs());
                    break;
                default:
                    return MobileRemoteFailure("Direzione jog non valida.");
            }

            return MobileRemoteSuccess($"Movimento {parts[0]} di {distance:0.###} mm richiesto.");
        }

        /// <summary>
        /// Locked construction geometry cannot be picked, the same as it is dropped from the
        /// selection when the construction layer is locked. Other items always can.
        /// </summary>
        private bool IsConstructionGeometryHitTestEnabled(WorkspaceItem item)
        {
            return !item.IsConstructionGeometry || !_constructionGeometryLocked;
        }

        /// <summary>
        /// Selects every visible, pickable item of the spoken kind across all layers. An
        /// unrecognised kind word fails before the selection is touched.
        /// </summary>
        private LiveCanvasApiResult SelectWorkspaceItemsByVoiceType(string type)
        {
            Func<WorkspaceItem, bool> predicate = BuildVoiceTypePredicate(type);
            if (predicate == null)
            {
                return MobileRemoteFailure("Tipo di oggetto non riconosciuto.");
            }

            // Hidden items and locked construction geometry are filtered out, so the result holds
            // only items that are shown and can be picked.
            List<WorkspaceItem> matches = _workspaceItems
                .Where(item => IsItemVisible(item) &&
                    IsConstructionGeometryHitTestEnabled(item) &&
                    predicate(item))
                .ToList();
            return ApplyVoiceSelection(matches, "tipo richiesto");
        }

        /// <summary>
        /// Expects "type|layerId". The kind and the layer must both resolve, otherwise the request
        /// fails and nothing changes.
        /// </summary>
        private LiveCanvasApiResult SelectWorkspaceItemsByVoiceFilter(string value)
        {
            string[] parts = (value ?? string.Empty).Split('|', 2);
            if (parts.Length != 2)
            {
                return MobileRemoteFailure("Filtro vocale non valido.");
            }

            Func<WorkspaceItem, bool> predicate = BuildVoiceTypePredicate(parts[0]);
            WorkspaceLayer layer = GetLayerById(parts[1]);
            if (predicate == null || layer == null)
            {
                return MobileRemoteFailure("Tipo di oggetto o layer non riconosciuto.");
            }

            // Layer ids are compared ordinally, so an id that differs only in case does not match.
            List<WorkspaceItem> matches = _workspaceItems
                .Where(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal) &&
                    IsItemVisible(item) &&
                    IsConstructionGeometryHitTestEnabled(item) &&
                    predicate(item))
                .ToList();
            return ApplyVoiceSelection(matches, "tipo richiesto nel layer " + layer.Name);
        }

        /// <summary>
        /// Maps an English kind keyword, after trimming and lower-casing, to a filter. Unknown
        /// words return null, which callers treat as unrecognised. Polygon and star kinds are
        /// Polylines, recognised either by an Italian word in the item name or by point count. For
        /// example, a closed 6-point polyline counts as a hexagon whatever its name.
        /// </summary>
        private static Func<WorkspaceItem, bool> BuildVoiceTypePredicate(string type)
        {
            string normalized = (type ?? string.Empty).Trim().ToLowerInvariant();
            // A square is a rectangle whose absolute sides differ by at most 0.01, such as 20 ×
            // 20.005, or any rectangle whose name contains "quadrato". A star's name must contain
            // "stella". A double star is a polyline with exactly 20 points or one named "doppia
            // stella". A closed 10-point polyline counts as a decagon only when its name lacks
            // "stella".
            return normalized switch
            {
                "rectangle" => item => item.Kind == WorkspaceItemKind.Rectangle,
                "square" => item => item.Kind == WorkspaceItemKind.Rectangle &&
                    (Math.Abs(Math.Abs(item.Width) - Math.Abs(item.Height)) <= 0.01 ||
                     VoiceItemNameContains(item, "quadrato")),
                "circle" => item => item.Kind == WorkspaceItemKind.Circle,
                "ellipse" => item => item.Kind == WorkspaceItemKind.Ellipse,
                "triangle" => item => IsVoiceRegularPolygon(item, 3, "triangolo"),
                "pentagon" => item => IsVoiceRegularPolygon(item, 5, "pentagono"),
                "hexagon" => item => IsVoiceRegularPolygon(item, 6, "esagono"),
                "octagon" => item => IsVoiceRegularPolygon(item, 8, "ottagono"),
                "decagon" => item => IsVoiceRegularPolygon(item, 10, "decagono") &&
                    !VoiceItemNameContains(item, "stella"),
                "star" => item => item.Kind == WorkspaceItemKind.Polyline &&
                    ((VoiceItemNameContains(item, "stella") && !VoiceItemNameContains(item, "doppia")) ||
                     (item.PolylinePoints.Count == 10 && VoiceItemNameContains(item, "stella"))),
                "double-star" => item => item.Kind == WorkspaceItemKind.Polyline &&
                    (VoiceItemNameContains(item, "doppia stella") || item.PolylinePoints.Count == 20),
                "line" => item => item.Kind == WorkspaceItemKind.Line,
                "polyline" => item => item.Kind == WorkspaceItemKind.Polyline,
                "text" => item => item.Kind == WorkspaceItemKind.Text,
                "image" => item => item.Kind == WorkspaceItemKind.Image,
                _ => null
            };
        }

        /// <summary>
        /// The kind is checked first, so only polylines can match. A name containing the label
        /// matches whether the polyline is open or closed. Without the label, the polyline must be
        /// closed with exactly the given number of points.
        /// </summary>
        private static bool IsVoiceRegularPolygon(WorkspaceItem item, int sides, string label)
        {
            return item.Kind == WorkspaceItemKind.Polyline &&
                ((VoiceItemNameContains(item, label)) ||
                 (item.IsClosedPolyline && item.PolylinePoints.Count == sides));
        }

        /// <summary>
        /// A null name is treated as empty and so never contains a non-empty label. Case is ignored
        /// under the current culture.
        /// </summary>
        private static bool VoiceItemNameContains(WorkspaceItem item, string value) =>
            (item.Name ?? string.Empty).Contains(value, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Selects every visible, pickable item on one layer, whatever its kind.
        /// </summary>
        private LiveCanvasApiResult SelectWorkspaceItemsByVoiceLayer(string layerId)
        {
            WorkspaceLayer layer = GetLayerById(layerId);
            if (layer == null)
            {
                return MobileRemoteFailure("Layer non trovato.");
            }

            List<WorkspaceItem> matches = _workspaceItems
                .Where(item => string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal) &&
                    IsItemVisible(item) &&
                    IsConstructionGeometryHitTestEnabled(item))
                .ToList();
            return ApplyVoiceSelection(matches, "layer " + layer.Name);
        }

        /// <summary>
        /// When there are matches, the last one becomes the primary item. For example, with three
        /// matches the third is primary. The reply distinguishes one item from several.
        /// </summary>
        private LiveCanvasApiResult ApplyVoiceSelection(IReadOnlyList<WorkspaceItem> matches, string description)
        {
            if (matches.Count == 0)
            {
                SelectItem(null);
                return MobileRemoteFailure("Nessun oggetto visibile corrisponde a " + description + ".");
            }

            SetCurrentTool(WorkspaceTool.Select);
            SetSelection(matches, matches[matches.Count - 1]);
            return MobileRemoteSuccess(
                matches.Count == 1
                    ? "Selezionato 1 oggetto."
                    : $"Selezionati {matches.Count} oggetti.");
        }

        /// <summary>
        /// With a category, lists that category's distinct labels in sorted order, as in "Layer: 3
        /// comandi. A, B, C.". A category with no commands fails. Without a category, it reports
        /// the total and each category with its size.
        /// </summary>
        private LiveCanvasApiResult DescribeMobileRemoteVoiceCommands(string category)
        {
            List<MobileRemoteCommandDefinition> commands = BuildMobileRemoteCommandDefinitions();
            string cleanCategory = (category ?? string.Empty).Trim();
            if (cleanCategory.Length > 0)
            {
                // Both the category match and the label de-duplication ignore case under the
                // current culture. Labels that differ only in case are therefore listed once.
                List<string> labels = commands
                    .Where(command => string.Equals(
                        command.Category,
                        cleanCategory,
                        StringComparison.CurrentCultureIgnoreCase))
                    .Select(command => command.Label)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(label => label, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                if (labels.Count == 0)
                {
                    return MobileRemoteFailure("Categoria vocale non trovata: " + cleanCategory + ".");
                }

                return MobileRemoteSuccess(
                    $"{cleanCategory}: {labels.Count} comandi. {string.Join(", ", labels)}.");
            }

            // Grouping ignores case, so spellings that differ only in case merge into one group.
            // The group's key is the first spelling met.
            string categories = string.Join(", ", commands
                .GroupBy(command => command.Category, StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => $"{group.Key} ({group.Count()})"));
            // The total counts every definition, while the per-category path above counts labels
            // after removing duplicates.
            return MobileRemoteSuccess(
                $"Sono disponibili {commands.Count} azioni vocali dirette, oltre ai comandi con valori numerici. " +
                $"Categorie: {categories}. " +
                "Puoi dire anche: crea forme con quantità e distanza, seleziona per tipo/nome/numero, ridimensiona, sposta, ruota, specchia, duplica, allinea, rinomina, assegna layer, modifica spessore, angoli, blocchi, testo, nodi, ponticelli e parametri personali. Per un controllo visibile non ancora coperto, pronuncia: premi il pulsante seguito dal suo nome.");
        }

        /// <summary>
        /// Reads a JSON payload whose property names match case-insensitively. FontSize defaults to
        /// 18 and Rotation to 0. After trimming, text must be 1–240 characters long, and the size
        /// must be 1–1000.
        /// </summary>
        private LiveCanvasApiResult CreateWorkspaceTextByVoice(string json)
        {
            MobileRemoteVoiceTextPayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<MobileRemoteVoiceTextPayload>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return MobileRemoteFailure("Parametri del testo vocale non validi.");
            }

            // A JSON literal null yields a null payload. That leaves the text empty, so the
            // request is rejected below.
            string text = payload?.Text?.Trim() ?? string.Empty;
            double fontSize = payload?.FontSize ?? 18.0;
            double rotation = payload?.Rotation ?? 0.0;
            if (text.Length is < 1 or > 240 ||
                !double.IsFinite(fontSize) || fontSize is < 1.0 or > 1000.0 ||
                !double.IsFinite(rotation))
            {
                return MobileRemoteFailure("Testo, dimensione o rotazione non validi.");
            }

            // An absent or blank LayerId defers to ApplySelectedLayerToNewItem. A LayerId that is
            // given but no longer resolves is refused instead of falling back.
            WorkspaceLayer layer = string.IsNullOrWhiteSpace(payload?.LayerId)
                ? null
                : GetLayerById(payload.LayerId);
            if (!string.IsNullOrWhiteSpace(payload?.LayerId) && layer == null)
            {
                return MobileRemoteFailure("Il layer richiesto non esiste più.");
            }

            // Size is estimated from the character count: width is length × size × 0.66 and height
            // is size × 1.4. For example, "Ciao" at 18 gives 47.52 × 25.2.
            double width = Math.Max(0.1, text.Length * fontSize * 0.66);
            double height = Math.Max(0.1, fontSize * 1.4);
            // Without X or Y, the text is centred on the visible viewport after converting its
            // centre from screen to canvas coordinates. Each axis falls back on its own.
            ShapePoint viewportCenter = ScreenToCanvas(GetWorkspaceViewportCenter());
            double x = payload?.X ?? (viewportCenter.X - width * 0.5);
            double y = payload?.Y ?? (viewportCenter.Y - height * 0.5);
            // Each coordinate must be finite and within ±100000 mm, the range the voice
            // interpreter accepts for dictated coordinates.
            if (!double.IsFinite(x) || !double.IsFinite(y) ||
                Math.Abs(x) > 100000.0 || Math.Abs(y) > 100000.0)
            {
                return MobileRemoteFailure("Coordinate del testo non valide.");
            }

            // Reached only after every check has passed, so rejected requests never get here.
            SaveStateForUndo("CreateWorkspaceTextByVoice");
            WorkspaceItem textItem = WorkspaceItem.CreateText(x, y, text);
            textItem.FontSize = fontSize;
            textItem.Width = width;
            textItem.Height = height;
            textItem.RotationDegrees = NormalizeDegrees(rotation);
            // Names longer than 36 characters are cut to 35 plus an ellipsis. For example, a
            // 50-character text gets a 36-character name.
            textItem.Name = text.Length <= 36 ? text : text.Substring(0, 35) + "…";
            if (layer != null)
            {
                // Text aimed at the construction layer becomes construction geometry through
                // SetItemConstructionGeometryState, using _constructionPreviousLayerId. For any
                // other layer, the id, attachment and operation are copied directly.
                if (IsConstructionWorkspaceLayer(layer.Id))
                {
                    SetItemConstructionGeometryState(textItem, true, _constructionPreviousLayerId);
                }
                else
                {
                    textItem.LayerId = layer.Id;
                    textItem.IsLayerDetached = false;
                    textItem.Operation = layer.Operation;
                }
            }
            else
            {
                ApplySelectedLayerToNewItem(textItem);
            }
            AddWorkspaceItem(textItem, true, true);
            // The new text becomes the only and primary selection under the Select tool. The
            // panels, visuals and Skia render are then refreshed.
            SetCurrentTool(WorkspaceTool.Select);
            SetSelection(new[] { textItem }, textItem);
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
            RefreshMainLaserJobPanel();
            MarkProjectChangedForRecovery();
            UpdateStatus(Loc.F("Status.133", $"Testo creato con la voce: {text}."));
            return MobileRemoteSuccess(Loc.F("Status.134", $"Creato testo “{text}”, dimensione {fontSize:0.###} mm."));
        }

        #endregion

        #region Assegnazione vocale ai layer

        /// <summary>
        /// Targets come from ResolveVoiceTargetItems; with no type, the current selection is used.
        /// If any target is locked, the whole request fails. The targets are made the selection
        /// before AssignSelectedItemsToLayer runs with the layer id.
        /// </summary>
        private LiveCanvasApiResult AssignVoiceTargetToLayer(string json)
        {
            MobileRemoteVoiceTargetLayerPayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<MobileRemoteVoiceTargetLayerPayload>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return MobileRemoteFailure("Destinazione layer vocale non valida.");
            }

            WorkspaceLayer targetLayer = GetLayerById(payload?.LayerId);
            // Both a null payload and an unresolved layer id fail at this point.
            if (payload == null || targetLayer == null)
            {
                return MobileRemoteFailure("Layer di destinazione non trovato.");
            }

            IReadOnlyList<WorkspaceItem> targetItems = ResolveVoiceTargetItems(payload.Type, payload.All);
            if (targetItems.Count == 0)
            {
                return MobileRemoteFailure(string.IsNullOrWhiteSpace(payload.Type)
                    ? "Non ci sono oggetti selezionati da assegnare al layer."
                    : "Non trovo oggetti del tipo pronunciato.");
            }
            // Every target is checked, so a single locked item blocks all the others as well.
            if (targetItems.Any(IsItemLocked))
            {
                return MobileRemoteFailure("Gli oggetti richiesti comprendono elementi bloccati.");
            }

            SetCurrentTool(WorkspaceTool.Select);
            SetSelection(targetItems, targetItems[targetItems.Count - 1]);
            AssignSelectedItemsToLayer(targetLayer.Id);
            MarkProjectChangedForRecovery();
            RefreshMainLaserJobPanel();
            return MobileRemoteSuccess(targetItems.Count == 1
                ? "Oggetto assegnato al layer " + targetLayer.Name + "."
                : $"{targetItems.Count} oggetti assegnati al layer {targetLayer.Name}.");
        }

        #endregion

        #region Dimensioni esplicite tramite voce

        /// <summary>
        /// Width and height must each be finite and within 0.1–10000 before targets are resolved.
        /// The targets are then selected, and ResizeVoiceSelection receives "width|height".
        /// </summary>
        private LiveCanvasApiResult ResizeVoiceTarget(string json)
        {
            MobileRemoteVoiceTargetResizePayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<MobileRemoteVoiceTargetResizePayload>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return MobileRemoteFailure("Dimensioni vocali non valide.");
            }

            if (payload == null || !double.IsFinite(payload.Width) || !double.IsFinite(payload.Height) ||
                payload.Width < 0.1 || payload.Width > 10000.0 ||
                payload.Height < 0.1 || payload.Height > 10000.0)
            {
                return MobileRemoteFailure("Dimensioni vocali non valide.");
            }

            IReadOnlyList<WorkspaceItem> targetItems = ResolveVoiceTargetItems(payload.Type, payload.All);
            if (targetItems.Count == 0)
            {
                return MobileRemoteFailure(string.IsNullOrWhiteSpace(payload.Type)
                    ? "Non ci sono oggetti selezionati da ridimensionare."
                    : "Non trovo oggetti del tipo pronunciato.");
            }

            SetCurrentTool(WorkspaceTool.Select);
            SetSelection(targetItems, targetItems[targetItems.Count - 1]);
            // Invariant formatting with up to three decimals always uses a dot, whatever the UI
            // culture. For example, 12.34567 and 40 become "12.346|40".
            return ResizeVoiceSelection(
                payload.Width.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                payload.Height.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// With no type, returns the whole current selection. An unknown type returns an empty
        /// list. When all is true, it returns every visible, pickable match in the workspace and
        /// ignores the selection. When all is false, it returns a single item: the primary item if
        /// it matches, else the last matching selected item, else the last visible workspace match.
        /// </summary>
        private IReadOnlyList<WorkspaceItem> ResolveVoiceTargetItems(string type, bool all)
        {
            string normalizedType = (type ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedType.Length == 0)
            {
                return GetSelectedItems();
            }

            Func<WorkspaceItem, bool> predicate = BuildVoiceTypePredicate(normalizedType);
            if (predicate == null)
            {
                return Array.Empty<WorkspaceItem>();
            }

            List<WorkspaceItem> selectedMatches = GetSelectedItems()
                .Where(predicate)
                .ToList();
            // Example: the selection is circle A and rectangle B, with B primary, and the type is
            // "circle". B does not match, so A, the last matching selected item, is returned.
            if (!all && selectedMatches.Count > 0)
            {
                WorkspaceItem primary = _selectedItem != null && selectedMatches.Contains(_selectedItem)
                    ? _selectedItem
                    : selectedMatches[selectedMatches.Count - 1];
                return new[] { primary };
            }

            List<WorkspaceItem> workspaceMatches = _workspaceItems
                .Where(item => IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item) && predicate(item))
                .ToList();
            if (all)
            {
                return workspaceMatches;
            }
            // Taking the last workspace match mirrors the end-of-list choice made for the
            // selection.
            return workspaceMatches.Count > 0
                ? new[] { workspaceMatches[workspaceMatches.Count - 1] }
                : Array.Empty<WorkspaceItem>();
        }

        #endregion

        #region Layer e impostazioni vocali

        /// <summary>
        /// Names may be at most 48 characters and must be unique, ignoring case. An empty name
        /// becomes "Layer N", with N from GetNextLayerNameIndex. The new layer is a Cut layer with
        /// power 70, speed 300 and one pass, and it becomes the selected layer.
        /// </summary>
        private LiveCanvasApiResult AddWorkspaceLayerByVoice(string requestedName)
        {
            EnsureDefaultWorkspaceLayers();
            // Outer whitespace is trimmed first, then straight or curly double quotes. Spaces
            // inside the quotes survive: "“ A ”" becomes " A ".
            string name = (requestedName ?? string.Empty).Trim().Trim('"', '“', '”');
            if (name.Length > 48)
            {
                return MobileRemoteFailure("Il nome del layer può contenere al massimo 48 caratteri.");
            }
            if (name.Length > 0 && _workspaceLayers.Any(layer =>
                    string.Equals(layer.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                return MobileRemoteFailure("Esiste già un layer chiamato " + name + ".");
            }

            // The index is fetched before the undo call but is used only when no name was
            // dictated.
            int nameIndex = GetNextLayerNameIndex();
            SaveStateForUndo("AddWorkspaceLayerByVoice");
            // Order starts as the count of non-construction layers, placing the new layer after
            // them before NormalizeLayerOrders runs.
            WorkspaceLayer layer = new WorkspaceLayer
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name.Length > 0 ? name : $"Layer {nameIndex}",
                Color = GetNextAvailableLayerColor(),
                Operation = OperationKind.Cut,
                PowerPercent = 70,
                WorkSpeed = 300,
                Passes = 1,
                LaserMode = GetMachineDefaultLayerLaserMode(),
                Order = _workspaceLayers.Count(candidate => !IsConstructionWorkspaceLayer(candidate.Id))
            };
            _workspaceLayers.Add(layer);
            NormalizeLayerOrders();
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            RefreshMainLaserJobPanel();
            MarkProjectChangedForRecovery();
            UpdateStatus(Loc.F("Status.135", $"Creato layer {layer.Name} tramite voce."));
            return MobileRemoteSuccess("Creato layer " + layer.Name + ".");
        }

        /// <summary>
        /// Expects "layerId|name". The construction layer cannot be renamed, and the trimmed name
        /// must be 1–48 characters. Renaming to the exact current name succeeds without changing
        /// anything.
        /// </summary>
        private LiveCanvasApiResult RenameWorkspaceLayerByVoice(string value)
        {
            string[] parts = (value ?? string.Empty).Split('|', 2);
            if (parts.Length != 2)
            {
                return MobileRemoteFailure("Nome layer non valido.");
            }

            WorkspaceLayer layer = GetLayerById(parts[0]);
            string name = parts[1].Trim();
            if (layer == null || IsConstructionWorkspaceLayer(layer.Id) || name.Length is < 1 or > 48)
            {
                return MobileRemoteFailure("Il layer non può essere rinominato.");
            }
            // The comparison is ordinal, so a change only in case, such as "taglio" to "Taglio",
            // is applied.
            if (string.Equals(layer.Name, name, StringComparison.Ordinal))
            {
                return MobileRemoteSuccess("Il layer ha già questo nome.");
            }

            SaveStateForUndo("RenameWorkspaceLayerByVoice");
            layer.Name = name;
            _selectedLayerId = layer.Id;
            UpdateOperationPanelUI();
            RefreshMainLaserJobPanel();
            MarkProjectChangedForRecovery();
            return MobileRemoteSuccess("Layer rinominato in " + name + ".");
        }

        /// <summary>
        /// Expects "name|true" or "name|false". bool.TryParse ignores case, so "True" is also
        /// accepted. Each toggle goes through its control, click handler or setter, so the usual UI
        /// side effects run.
        /// </summary>
        private LiveCanvasApiResult SetWorkspaceToggleByVoice(string value)
        {
            string[] parts = (value ?? string.Empty).Split('|', 2);
            if (parts.Length != 2 || !bool.TryParse(parts[1], out bool enabled))
            {
                return MobileRemoteFailure("Stato vocale non valido.");
            }

            switch (parts[0])
            {
                case "snap":
                    // IsChecked is written only when it differs from the request. A null button is
                    // skipped.
                    if (SnapEnabledToggleButton != null && SnapEnabledToggleButton.IsChecked != enabled)
                    {
                        SnapEnabledToggleButton.IsChecked = enabled;
                    }
                    return MobileRemoteSuccess(enabled ? "Snap CAD attivato." : "Snap CAD disattivato.");
                case "construction":
                    SetConstructionMode(enabled);
                    return MobileRemoteSuccess(enabled ? "Modalità costruzione attivata." : "Modalità costruzione disattivata.");
                case "camera-overlay":
                    // The click handler is called only when the current state differs from the
                    // request, so repeating the command changes nothing.
                    if (_cameraOverlayShown != enabled)
                    {
                        ToggleCameraOverlay_Click(this, new RoutedEventArgs());
                    }
                    return MobileRemoteSuccess(enabled ? "Overlay camera mostrato." : "Overlay camera nascosto.");
                case "point-move":
                    SetPointMoveMode(enabled);
                    return MobileRemoteSuccess(enabled ? "Punta e vai attivato." : "Punta e vai disattivato.");
                case "measure-labels":
                    if (QuoteLabelsVisibilityToggleButton == null || !QuoteLabelsVisibilityToggleButton.IsEnabled)
                    {
                        return MobileRemoteFailure("Le etichette delle quote non sono disponibili.");
                    }
                    // WPF does not raise Click when IsChecked is set in code, so the handler is
                    // invoked explicitly after setting it.
                    QuoteLabelsVisibilityToggleButton.IsChecked = enabled;
                    QuoteLabelsVisibilityToggleButton_Click(QuoteLabelsVisibilityToggleButton, new RoutedEventArgs());
                    return MobileRemoteSuccess(enabled ? "Etichette quote mostrate." : "Etichette quote nascoste.");
                case "sidebar":
                    // The flag records collapsed, while enabled means open. The button is
                    // therefore clicked when the two are equal, for example when the sidebar is
                    // collapsed and the request is to open it.
                    if (_rightSidebarCollapsed == enabled)
                    {
                        RightSidebarToggleButton_Click(this, new RoutedEventArgs());
                    }
                    return MobileRemoteSuccess(enabled ? "Pannello laterale aperto." : "Pannello laterale chiuso.");
                case "aspect-lock":
                    // Applies to every selected item and needs a non-empty selection. It is the
                    // only case in this switch that calls SaveStateForUndo.
                    IReadOnlyList<WorkspaceItem> selectionForAspectLock = GetSelectedItems();
                    if (selectionForAspectLock.Count == 0)
                    {
                        return MobileRemoteFailure("Nessun oggetto selezionato.");
                    }
                    SaveStateForUndo("SetWorkspaceToggleByVoice");
                    foreach (WorkspaceItem item in selectionForAspectLock)
                    {
                        item.LockAspectRatio = enabled;
                    }
                    RefreshSelectionVisuals();
                    UpdateInspector();
                    MarkProjectChangedForRecovery();
                    return MobileRemoteSuccess(enabled ? "Proporzioni bloccate." : "Proporzioni sbloccate.");
                default:
                    return MobileRemoteFailure("Interruttore vocale sconosciuto.");
            }
        }

        /// <summary>
        /// Applies the parsed anchor to the live field and the UI preferences, then refreshes the
        /// buttons, the selection visuals and the inspector before saving the configuration. Any
        /// exception from saving is swallowed, so success is reported with the anchor applied
        /// either way.
        /// </summary>
        private LiveCanvasApiResult SetVoiceTransformAnchor(string value)
        {
            NumericTransformAnchor anchor = ParseNumericTransformAnchorPreference(value);
            _numericTransformAnchor = anchor;
            _uiPreferences.TransformAnchor = anchor;
            UpdateTransformAnchorButtons();
            RefreshSelectionVisuals();
            UpdateInspector();
            try
            {
                CaptureCurrentConfigurationIntoAppConfig();
                SaveAppConfigurationToDisk();
            }
            catch
            {
                // L'ancoraggio resta applicato anche se la preferenza non viene salvata.
            }
            return MobileRemoteSuccess("Ancoraggio trasformazioni impostato su " + GetNumericTransformAnchorDisplayName(anchor) + ".");
        }

        #endregion
    }
}
