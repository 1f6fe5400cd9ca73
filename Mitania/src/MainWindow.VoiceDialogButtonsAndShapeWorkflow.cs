/*
 * Handles voice and mobile-remote commands on the main window, and every handler returns a
 * LiveCanvasApiResult built by MobileRemoteSuccess or MobileRemoteFailure. Selection commands
 * move, rename, restroke or zoom the current selection. Dialog commands press a button in a
 * secondary window, found by role or by spoken label. A shape workflow reads a JSON payload,
 * resolves which workspace items it means, and dispatches its action, often by selecting those
 * items and reusing a selection command. Mutating handlers check input and locked layers first,
 * then call SaveStateForUndo, change the items, refresh visuals and call
 * MarkProjectChangedForRecovery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Mitania.LiveCanvas;
namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Moves every item by the same offset, so the group keeps its layout, and redraws it. The
        /// caller takes the undo snapshot.
        /// </summary>
        private void NudgeSelectedObjectsFromKeyboard(IReadOnlyList<WorkspaceItem> items, double deltaX, double deltaY)
        {
            foreach (WorkspaceItem item in items)
            {
                item.X += deltaX;
                item.Y += deltaY;
                // Each item is redrawn as soon as its coordinates change, so its visual matches
                // the model before the selection outline is rebuilt once after the loop.
                ApplyItemToVisual(item);
            }

            RefreshSelectionVisuals();
        }

        /// <summary>
        /// Expects "x|y" in invariant culture and moves the selection so its bounding box's
        /// top-left corner lands on that point. For example, bounds at (10, 20) and "50|30" give an
        /// offset of (40, 10) for every item.
        /// </summary>
        private LiveCanvasApiResult PositionVoiceSelection(string value)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0) return MobileRemoteFailure("Nessun oggetto selezionato.");
            // All checks run before SaveStateForUndo, so a refused request records no undo step.
            if (selectedItems.Any(IsItemLocked)) return MobileRemoteFailure("La selezione contiene oggetti su layer bloccati.");
            // With a count of 2, "5|6|7" splits into "5" and "6|7", and the second part then fails
            // to parse.
            var parts = (value ?? string.Empty).Split('|', 2);
            if (parts.Length != 2 || !TryParseVoiceInvariant(parts[0], out var x)
                || !TryParseVoiceInvariant(parts[1], out var y))
                return MobileRemoteFailure("Coordinate non valide.");
            var bounds = GetSelectionBounds();
            if (bounds.IsEmpty) return MobileRemoteFailure("La selezione non ha coordinate valide.");
            // The snapshot is taken here because NudgeSelectedObjectsFromKeyboard leaves it to its
            // caller.
            SaveStateForUndo("PositionVoiceSelection");
            NudgeSelectedObjectsFromKeyboard(selectedItems, x - bounds.Left, y - bounds.Top);
            MarkProjectChangedForRecovery();
            RefreshMainLaserJobPanel();
            UpdateStatus(Loc.F("Status.136", $"Selezione posizionata a X {x:0.###}, Y {y:0.###} tramite voce."));
            return MobileRemoteSuccess(
                $"Selezione posizionata a X {x:0.###}, Y {y:0.###}.");
        }

        /// <summary>
        /// A trimmed name of 1 to 80 characters is needed. A single item gets it unchanged, while
        /// several get a 1-based suffix in selection order, so "Taglio" on three items gives
        /// "Taglio 1", "Taglio 2" and "Taglio 3".
        /// </summary>
        private LiveCanvasApiResult RenameVoiceSelection(string? requestedName)
        {
            var selectedItems = GetSelectedItems();
            var name = (requestedName ?? string.Empty).Trim();
            if (selectedItems.Count == 0 || name.Length is < 1 or > 80)
                return MobileRemoteFailure("Selezione o nome non validi.");
            SaveStateForUndo("RenameVoiceSelection");
            for (var index = 0; index < selectedItems.Count; index++)
                selectedItems[index].Name = selectedItems.Count == 1
                    ? name
                    : $"{name} {index + 1}";
            UpdateInspector();
            RefreshSelectionVisuals();
            MarkProjectChangedForRecovery();
            return MobileRemoteSuccess(selectedItems.Count == 1
                ? "Oggetto rinominato in " + name + "."
                : $"Rinominati {selectedItems.Count} oggetti con prefisso {name}.");
        }

        /// <summary>
        /// Accepts a stroke of 0.01 to 100, reported in mm. Images are skipped, and the
        /// locked-layer check only covers the remaining vector items.
        /// </summary>
        private LiveCanvasApiResult SetVoiceSelectionStroke(string value)
        {
            if (!TryParseVoiceInvariant(value, out var stroke)
                || stroke is < 0.01 or > 100)
                return MobileRemoteFailure("Spessore non valido.");
            var items = GetSelectedItems()
                .Where(item => item.Kind != WorkspaceItemKind.Image).ToList();
            if (items.Count == 0) return MobileRemoteFailure("Nessuna forma vettoriale selezionata.");
            if (items.Any(IsItemLocked)) return MobileRemoteFailure("La selezione contiene oggetti su layer bloccati.");
            SaveStateForUndo("SetVoiceSelectionStroke");
            foreach (var item in items)
            {
                item.StrokeThickness = stroke;
                ApplyItemToVisual(item, false, true);
            }
            RefreshSelectionVisuals();
            UpdateInspector();
            QueueSkiaWorkspaceRenderRefresh();
            MarkProjectChangedForRecovery();
            return MobileRemoteSuccess(
                $"Spessore impostato a {stroke:0.###} mm su {items.Count} oggetti.");
        }

        /// <summary>
        /// The spoken value is a percentage, accepted from 0.001 to 1e7. Dividing by 100 turns it
        /// into a scale, so "150" becomes 1.5, and the zoom is applied through the slider's value.
        /// </summary>
        private LiveCanvasApiResult SetWorkspaceZoomByVoice(string value)
        {
            if (!TryParseVoiceInvariant(value, out var zoom) || zoom <= 0
                || zoom < 0.001 || zoom > 1e7
                || ZoomSlider == null)
                return MobileRemoteFailure(
                    $"Zoom non valido. Intervallo: {0.001:0.#####}% - {1e7:0}%.");
            ZoomSlider.Value = ZoomSliderValueFromScale(zoom / 100d);
            return MobileRemoteSuccess($"Zoom impostato al {zoom:0.###}%.");
        }

        /// <summary>
        /// Works only on a secondary window. "cancel" presses the window's cancel button, or a
        /// button labelled as a close or back action, and closes the window if neither exists. Any
        /// other action presses the default button or one with a confirm-style label.
        /// </summary>
        private LiveCanvasApiResult ExecuteVoiceDialogAction(string action)
        {
            var window = GetVoiceTargetWindow();
            if (window == null) return MobileRemoteFailure("Non c'è una finestra secondaria aperta.");
            // Only visible, enabled Button instances count here, not other ButtonBase types.
            var buttons = EnumerateVoiceVisualDescendants(window)
                .OfType<Button>()
                .Where(button => button.IsVisible && button.IsEnabled)
                .ToList();
            if (string.Equals(action, "cancel", StringComparison.Ordinal))
            {
                var cancel = buttons.FirstOrDefault(button => button.IsCancel)
                    ?? FindVoiceButtonByLabels(buttons, "annulla", "chiudi", "indietro", "esci");
                if (cancel != null) cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else window.Close();
                return MobileRemoteSuccess("Chiusura richiesta per " + window.Title + ".");
            }
            // The IsDefault button wins; the label list is only a fallback.
            var target = buttons.FirstOrDefault(button => button.IsDefault)
                ?? FindVoiceButtonByLabels(buttons, "ok", "conferma", "applica", "salva", "crea", "genera");
            if (target == null)
                return MobileRemoteFailure(
                    "Nella finestra attiva non trovo un pulsante di conferma.");
            var label = GetVoiceControlText(target);
            // A confirm button whose label names a laser-machine action is refused, so that action
            // has to go through its dedicated protected command.
            if (IsUnsafeGenericVoiceButton(label))
                return MobileRemoteFailure("Questo pulsante riguarda la macchina laser. Usa il comando vocale dedicato e la relativa conferma di sicurezza.");
            target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return MobileRemoteSuccess($"Premuto {label} nella finestra {window.Title}.");
        }

        /// <summary>
        /// Presses the button whose text best matches the spoken label. When no secondary window is
        /// open, the main window is used if it is visible.
        /// </summary>
        private LiveCanvasApiResult ExecuteVoiceDialogButton(string requestedLabel)
        {
            var window = GetVoiceTargetWindow(includeMainWindow: true);
            if (window == null) return MobileRemoteFailure("Non c'è una finestra secondaria aperta.");
            var target = NormalizeVoiceUiText(requestedLabel);
            if (target.Length == 0) return MobileRemoteFailure("Nome pulsante non valido.");
            var matches = EnumerateVoiceVisualDescendants(window)
                .OfType<ButtonBase>()
                .Where(button => button.IsVisible && button.IsEnabled)
                .Select(button =>
                {
                    var text = GetVoiceControlText(button);
                    var normalized = NormalizeVoiceUiText(text);
                    // An exact match scores 100 and containment in either direction scores 80.
                    // Otherwise each shared distinct word adds 20: "salva file" against "Salva
                    // progetto" scores 20, against "Salva file come" 80.
                    var score = normalized.Length == 0 ? 0
                        : normalized == target ? 100
                        : normalized.Contains(target, StringComparison.Ordinal)
                            || target.Contains(normalized, StringComparison.Ordinal) ? 80
                        : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Intersect(target.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                                StringComparer.Ordinal).Count() * 20;
                    return (button, text, score);
                })
                .Where(candidate => candidate.score > 0)
                .OrderByDescending(candidate => candidate.score)
                .ToList();
            // The best candidate must score at least 40 and be strictly ahead of the runner-up, so
            // a single shared word or a tie between two buttons is refused.
            if (matches.Count == 0 || matches[0].score < 40
                || (matches.Count > 1 && matches[0].score == matches[1].score))
                return MobileRemoteFailure($"Non trovo un pulsante univoco chiamato {requestedLabel}.");
            // The laser guard applies even to an exact match, because the generic command must
            // never reach machine controls.
            if (IsUnsafeGenericVoiceButton(matches[0].text))
                return MobileRemoteFailure("Il comando generico non può premere controlli della macchina laser. Usa cornice, homing, jog, pausa, stop o avvio lavorazione con il flusso protetto.");
            matches[0].button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return MobileRemoteSuccess($"Premuto {matches[0].text} nella finestra {window.Title}.");
        }

        /// <summary>
        /// The phrases are already in normalized form (lowercase, no accents, single spaces), so an
        /// ordinal substring test on the normalized label matches. For example, "Avvia
        /// lavorazione…" matches "avvia lavorazione".
        /// </summary>
        private static bool IsUnsafeGenericVoiceButton(string label)
        {
            var normalized = NormalizeVoiceUiText(label);
            return new[] { "avvia lavorazione", "avvia laser", "start job", "test cornice",
                "avvia cornice", "homing", "home macchina", "jog", "muovi laser", "accendi laser",
                "origine utente", "riprendi lavoro interrotto", "invia gcode" }
                .Any(value => normalized.Contains(value, StringComparison.Ordinal));
        }

        /// <summary>
        /// Picks from visible windows other than this one and other than LiveCanvasWindow,
        /// preferring the active window and then windows owned by the main window. If none
        /// qualifies, it returns the main window only when includeMainWindow is set and the main
        /// window is visible.
        /// </summary>
        private Window? GetVoiceTargetWindow(bool includeMainWindow = false)
        {
            return System.Windows.Application.Current?.Windows.OfType<Window>()
                       .Where(window => window != this && window.IsVisible
                                        && window is not LiveCanvasWindow)
                       .OrderByDescending(window => window.IsActive)
                       .ThenByDescending(window => ReferenceEquals(window.Owner, this))
                       .FirstOrDefault()
                   is Window activeDialog
                ? activeDialog
                : includeMainWindow && IsVisible ? this : null;
        }

        /// <summary>
        /// An iterative walk of the visual tree that yields lazily, so callers filter while
        /// walking. The root itself is never yielded.
        /// </summary>
        private static IEnumerable<DependencyObject> EnumerateVoiceVisualDescendants(DependencyObject root)
        {
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var childCount = 0;
                // A node whose child count cannot be read is treated as a leaf, so the walk goes
                // on.
                try { childCount = VisualTreeHelper.GetChildrenCount(current); }
                catch { childCount = 0; }
                // A node's children are yielded together, last child first. The first child is
                // pushed last, so its subtree is expanded next.
                for (var index = childCount - 1; index >= 0; index--)
                {
                    var child = VisualTreeHelper.GetChild(current, index);
                    yield return child;
                    stack.Push(child);
                }
            }
        }

        /// <summary>
        /// Needs a whole-text match after normalization. The first button in tree order that equals
        /// any label wins, so the order of the labels gives no priority.
        /// </summary>
        private static Button? FindVoiceButtonByLabels(IEnumerable<Button> buttons, params string[] labels)
        {
            var normalizedLabels = labels.Select(NormalizeVoiceUiText).ToHashSet(StringComparer.Ordinal);
            return buttons.FirstOrDefault(button =>
                normalizedLabels.Contains(NormalizeVoiceUiText(GetVoiceControlText(button))));
        }

        /// <summary>
        /// Uses plain or TextBlock/AccessText content first and then the tooltip. If both are blank
        /// it falls back to the element's Name, which may itself be empty.
        /// </summary>
        private static string GetVoiceControlText(ContentControl control)
        {
            var text = control.Content switch
            {
                string value => value.Trim(),
                TextBlock block => block.Text.Trim(),
                AccessText accessText => accessText.Text.Trim(),
                _ => string.Empty
            };
            if (!string.IsNullOrWhiteSpace(text)) return text;
            // Any other tooltip object is read through ToString, and a null tooltip gives an empty
            // string.
            var tooltipText = control.ToolTip switch
            {
                string value => value.Trim(),
                TextBlock block => block.Text.Trim(),
                _ => control.ToolTip?.ToString()?.Trim() ?? string.Empty
            };
            return string.IsNullOrWhiteSpace(tooltipText) ? control.Name : tooltipText;
        }

        /// <summary>
        /// Lowercases the text and splits accented letters into base letter plus combining mark
        /// (FormD). It drops the marks, turns every other non-alphanumeric character into a space
        /// and collapses the spaces. For example, "  Conferma &amp; Salvà…" becomes "conferma
        /// salva".
        /// </summary>
        private static string NormalizeVoiceUiText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (var character in decomposed)
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
            return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Property names in the payload are matched case-insensitively, and only a JsonException
        /// is turned into a failure result. Targets are resolved before the action is read, so an
        /// unknown action with no matching item reports the missing target.
        /// </summary>
        private LiveCanvasApiResult ExecuteVoiceShapeWorkflow(string json, bool confirmed)
        {
            MobileRemoteVoiceShapeWorkflowPayload? payload;
            try { payload = JsonSerializer.Deserialize<MobileRemoteVoiceShapeWorkflowPayload>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { return MobileRemoteFailure("Parametri del comando sulla forma non validi."); }
            if (payload == null || string.IsNullOrWhiteSpace(payload.Action))
                return MobileRemoteFailure("Comando sulla forma incompleto.");
            var targets = ResolveVoiceShapeWorkflowTargets(payload);
            if (targets.Count == 0)
                return MobileRemoteFailure(payload.UseSelection
                    ? "Non ci sono oggetti selezionati compatibili con il comando."
                    : "Non trovo la forma richiesta. Selezionala oppure pronuncia tipo, nome o numero dell'oggetto.");
            var action = payload.Action.Trim().ToLowerInvariant();
            // Only select, describe and node-describe skip the locked-layer check, since they
            // change nothing. node-select is still checked.
            var describeOnly = action is "select" or "describe" or "node-describe";
            if (!describeOnly && targets.Any(IsItemLocked))
                return MobileRemoteFailure("La richiesta comprende oggetti su layer bloccati.");
            // The arrange and text action groups pass the action name or the whole payload on,
            // because each sub-action is handled inside the shared method.
            return action switch
            {
                "select" => SelectVoiceShapeTargets(targets),
                "describe" => DescribeVoiceShapeTargets(targets),
                "delete" => DeleteVoiceShapeTargets(targets),
                "resize" => ResizeVoiceShapeTargets(targets, payload.Value1, payload.Value2),
                "set-width" => ResizeOneVoiceShapeDimension(targets, payload.Value1, true),
                "set-height" => ResizeOneVoiceShapeDimension(targets, payload.Value1, false),
                "scale" => ScaleVoiceShapeTargets(targets, payload.Value1),
                "move" => MoveVoiceShapeTargets(targets, payload.Direction,
                    payload.Value1),
                "position" => PositionVoiceShapeTargets(targets, payload.Value1,
                    payload.Value2),
                "rotate" => RotateVoiceShapeTargets(targets, payload.Mode, payload.Value1),
                "duplicate" => DuplicateVoiceShapeTargets(targets, payload.Count,
                    payload.Direction, payload.Value1),
                "mirror" => MirrorVoiceShapeTargets(targets, payload.Mode),
                "rename" => RenameVoiceShapeTargets(targets, payload.Text),
                "assign-layer" => AssignVoiceShapeTargetsToLayer(targets,
                    payload.DestinationLayerId),
                "stroke" => SetVoiceShapeStroke(targets, payload.Value1),
                "corner-radius" => SetVoiceShapeCornerRadius(targets, payload.Value1),
                "lock" => SetVoiceShapeLock(targets, payload.Mode, payload.Flag),
                "power-override" => SetVoiceShapePowerOverride(targets,
                    payload.Value1),
                "speed-override" => SetVoiceShapeSpeedOverride(targets,
                    payload.Value1),
                "clear-overrides" => ClearVoiceShapeOverrides(targets),
                "cut-pattern" => SetVoiceShapeCutPattern(targets, payload),
                "forward" or "backward" or "align-left" or "align-center-h"
                    or "align-right" or "align-top" or "align-center-v"
                    or "align-bottom" or "distribute-h" or "distribute-v"
                    or "center-workspace" or "group" or "ungroup" or "copy"
                    => ArrangeVoiceShapeTargets(targets, action),
                "text-content" or "text-font-size" or "text-bold" or "text-italic"
                    or "text-uppercase" or "text-spacing-h" or "text-curve"
                    or "text-wave" => EditVoiceTextTargets(targets, payload),
                "node-select" => SelectVoiceNodes(targets, payload.Mode,
                    payload.Ordinal),
                "node-move" => MoveVoiceNodes(targets, payload),
                "node-describe" => DescribeVoiceNodes(targets),
                _ => MobileRemoteFailure("Azione vocale sulla forma sconosciuta.")
            };
        }

        /// <summary>
        /// With UseSelection, the current selection is filtered by type, and a type that yields no
        /// predicate leaves the selection unfiltered. Otherwise the workspace items that are
        /// visible and hit-testable are filtered by type, name and layer in their workspace order,
        /// and an unrecognized type returns nothing.
        /// </summary>
        private IReadOnlyList<WorkspaceItem> ResolveVoiceShapeWorkflowTargets(
            MobileRemoteVoiceShapeWorkflowPayload payload)
        {
            if (payload.UseSelection)
            {
                var selected = GetSelectedItems().ToList();
                if (!string.IsNullOrWhiteSpace(payload.Type)
                    && BuildVoiceTypePredicate(payload.Type) is { } selectedTypePredicate)
                    selected = selected.Where(selectedTypePredicate).ToList();
                return selected;
            }
            IEnumerable<WorkspaceItem> candidates = _workspaceItems
                .Where(item => IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item));
            if (!string.IsNullOrWhiteSpace(payload.Type)
                && BuildVoiceTypePredicate(payload.Type) is { } typePredicate)
                candidates = candidates.Where(typePredicate);
            else if (!string.IsNullOrWhiteSpace(payload.Type)) return Array.Empty<WorkspaceItem>();
            if (!string.IsNullOrWhiteSpace(payload.Name))
            {
                var requested = payload.Name.Trim();
                // A name matches when it is equal or contains the request, ignoring case in the
                // current culture, so "cerchio" also matches "Cerchio grande".
                candidates = candidates.Where(item =>
                    string.Equals(item.Name, requested, StringComparison.CurrentCultureIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(item.Name)
                        && item.Name.Contains(requested, StringComparison.CurrentCultureIgnoreCase)));
            }
            if (!string.IsNullOrWhiteSpace(payload.FilterLayerId))
                candidates = candidates.Where(item => string.Equals(item.LayerId,
                    payload.FilterLayerId, StringComparison.Ordinal));
            var ordered = candidates.ToList();
            if (ordered.Count == 0) return Array.Empty<WorkspaceItem>();
            // All returns every candidate. A negative Ordinal means the last one, and a positive
            // Ordinal is 1-based, so 2 of 3 candidates picks the second and 5 picks none.
            if (payload.All) return ordered;
            if (payload.Ordinal < 0) return new[] { ordered[^1] };
            if (payload.Ordinal > 0)
            {
                var index = payload.Ordinal - 1;
                return index < 0 || index >= ordered.Count
                    ? Array.Empty<WorkspaceItem>()
                    : new[] { ordered[index] };
            }
            // With Ordinal 0, the current primary selection wins if it is among the candidates;
            // otherwise the last candidate is used.
            var selectedItem = _selectedItem is not null && ordered.Contains(_selectedItem)
                ? _selectedItem
                : null;
            return new[] { selectedItem ?? ordered[^1] };
        }

        /// <summary>
        /// Switches to the select tool, so that the delegated selection commands act on exactly
        /// these targets, with the last target as the primary item.
        /// </summary>
        private void SelectVoiceWorkflowTargets(IReadOnlyList<WorkspaceItem> targets)
        {
            SetCurrentTool(WorkspaceTool.Select);
            SetSelection(targets, targets.LastOrDefault());
            RefreshSelectionVisuals();
            UpdateInspector();
        }

        private LiveCanvasApiResult SelectVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets)
        {
            SelectVoiceWorkflowTargets(targets);
            // KindLabel stands in only when Name is null, not when it is empty.
            return MobileRemoteSuccess(targets.Count == 1
                ? "Selezionato " + (targets[0].Name ?? targets[0].KindLabel) + "."
                : $"Selezionati {targets.Count} oggetti.");
        }

        /// <summary>
        /// Several targets are described by their combined bounds. A single target reports its own
        /// absolute width and height, its X, Y and rotation, its layer name or "nessuno", and its
        /// stroke.
        /// </summary>
        private LiveCanvasApiResult DescribeVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets)
        {
            var bounds = GetBoundsForItems(targets);
            if (bounds.IsEmpty) return MobileRemoteFailure("Gli oggetti non hanno misure leggibili.");
            if (targets.Count > 1)
                return MobileRemoteSuccess(
                    $"{targets.Count} oggetti. Ingombro complessivo {bounds.Width:0.###} × {bounds.Height:0.###} mm, posizione X {bounds.Left:0.###}, Y {bounds.Top:0.###}.");
            var target = targets[0];
            var layer = GetLayerById(target.LayerId);
            return MobileRemoteSuccess(
                $"{target.Name ?? target.KindLabel}: {Math.Abs(target.Width):0.###} × {Math.Abs(target.Height):0.###} mm, " +
                $"X {target.X:0.###}, Y {target.Y:0.###}, rotazione {target.RotationDegrees:0.###} gradi, " +
                $"layer {layer?.Name ?? "nessuno"}, spessore {target.StrokeThickness:0.###} mm.");
        }

        private LiveCanvasApiResult DeleteVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets)
        {
            // The targets become the selection first, because deletion reuses the Delete button's
            // click handler, which acts on the selection.
            SelectVoiceWorkflowTargets(targets);
            DeleteSelection_Click(this, new RoutedEventArgs());
            return MobileRemoteSuccess(targets.Count == 1 ? "Oggetto eliminato." : $"Eliminati {targets.Count} oggetti.");
        }

        private LiveCanvasApiResult ResizeVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets,
            double width, double height)
        {
            SelectVoiceWorkflowTargets(targets);
            // The sizes are sent as "width|height" in invariant culture with at most three
            // decimals, so 12.34567 is sent as "12.346".
            return ResizeVoiceSelection(width.ToString("0.###", CultureInfo.InvariantCulture)
                + "|" + height.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Accepts 0.1 to 10000 and keeps the other dimension. A single non-line item uses its own
        /// unrotated size, while lines and several items use combined bounds. For example,
        /// set-width 50 on a 20 × 10 rectangle resizes it to 50 × 10.
        /// </summary>
        private LiveCanvasApiResult ResizeOneVoiceShapeDimension(IReadOnlyList<WorkspaceItem> targets,
            double value, bool setWidth)
        {
            if (!double.IsFinite(value) || value is < 0.1 or > 10000)
                return MobileRemoteFailure("Dimensione non valida.");
            var bounds = targets.Count == 1 && targets[0].Kind != WorkspaceItemKind.Line
                ? new Rect(targets[0].X, targets[0].Y, Math.Abs(targets[0].Width), Math.Abs(targets[0].Height))
                : GetBoundsForItems(targets);
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                return MobileRemoteFailure("La forma non ha dimensioni modificabili.");
            var width = setWidth ? value : bounds.Width;
            var height = setWidth ? bounds.Height : value;
            return ResizeVoiceShapeTargets(targets, width, height);
        }

        private LiveCanvasApiResult ScaleVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets, double factor)
        {
            // The factor must be above 0.001 and at most 100. It multiplies both sides of the
            // combined bounds, so 2 on 30 × 15 gives 60 × 30.
            if (!double.IsFinite(factor) || factor <= 0.001 || factor > 100)
                return MobileRemoteFailure("Fattore di scala non valido.");
            var bounds = GetBoundsForItems(targets);
            if (bounds.IsEmpty) return MobileRemoteFailure("La forma non ha dimensioni modificabili.");
            return ResizeVoiceShapeTargets(targets, bounds.Width * factor, bounds.Height * factor);
        }

        private LiveCanvasApiResult MoveVoiceShapeTargets(IReadOnlyList<WorkspaceItem> targets,
            string? direction, double distance)
        {
            SelectVoiceWorkflowTargets(targets);

            // A null direction is concatenated as an empty string, so MoveVoiceSelection receives
            // "|distance" and decides what that means.
            return MoveVoiceSelection(direction + "|"
                + distance.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
