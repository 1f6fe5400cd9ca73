/*
 * Keeps an undo/redo history of whole-workspace snapshots for the main window, plus a few
 * stroke-styling helpers. SaveStateForUndo pushes a labelled snapshot of the current workspace and
 * clears redo; the label comes from the active interaction mode or the calling member's name.
 * Undo, Redo and the history menu pop the nearest snapshot that really differs from the current
 * workspace and push the current state onto the opposite stack. RestoreSnapshot then rebuilds
 * layers, items, measurements, selection and constraints from the target. Two snapshots count as
 * the same state when their JSON signatures match ordinally, so labels, timestamps and selection
 * never make two states distinct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        #region History


        /// <summary>
        /// The compiler fills sourceMember with the calling member's name, and it is used only to
        /// build the label. If the stack head already matches the workspace, the head is relabelled
        /// and re-timestamped instead of gaining a duplicate, so repeated no-op saves leave one
        /// entry. Redo is cleared on both paths because any new save starts a fresh branch.
        /// </summary>
        private void SaveStateForUndo([System.Runtime.CompilerServices.CallerMemberName] string sourceMember = "")
        {
            WorkspaceSnapshot currentSnapshot = CreateWorkspaceSnapshot();

            // Equivalence is the serialized-signature check below, so a head differing only in
            // selection or metadata still counts as equal and is reused.
            if (_undoStack.Count > 0
                && AreWorkspaceSnapshotsEquivalentForHistory(_undoStack.Peek(), currentSnapshot))
            {
                // The head keeps its captured contents and takes only the new description and time
                // before going back on top.
                WorkspaceSnapshot replacedSnapshot = _undoStack.Pop();
                ApplyHistoryMetadata(replacedSnapshot, sourceMember);
                _undoStack.Push(replacedSnapshot);
                _redoStack.Clear();
                MarkProjectChangedForRecovery();
                return;
            }

            ApplyHistoryMetadata(currentSnapshot, sourceMember);
            _undoStack.Push(currentSnapshot);
            // The trim runs after the push, so the new head is already on the stack when the limit
            // is applied.
            TrimUndoHistoryToConfiguredLimit();
            _redoStack.Clear();
            MarkProjectChangedForRecovery();
        }

        private void ApplyHistoryMetadata(WorkspaceSnapshot snapshot, string sourceMember)
        {
            snapshot.HistoryDescription = BuildHistoryDescription(sourceMember);
            // Local time, shown later in the history menu as HH:mm:ss; a default value suppresses
            // that prefix.
            snapshot.HistoryCreatedAt = DateTime.Now;
        }

        /// <summary>
        /// Tests run in order and the first match wins, so order encodes priority. An active drag,
        /// resize, rotate, node or Bézier-handle gesture outranks the member name. The later checks
        /// are case-insensitive substring matches on that name.
        /// </summary>
        private string BuildHistoryDescription(string sourceMember)
        {
            if (_interactionMode == WorkspaceInteractionMode.Drag)
                return "Spostamento selezione";

            if (_interactionMode == WorkspaceInteractionMode.Resize)
                return "Ridimensionamento selezione";

            if (_interactionMode == WorkspaceInteractionMode.Rotate)
                return "Rotazione selezione";

            if (_interactionMode == WorkspaceInteractionMode.NodeDrag)
                return "Modifica nodi";

            if (_interactionMode == WorkspaceInteractionMode.BezierHandleDrag)
                return "Modifica curva Bézier";

            // A caller may pass null explicitly, overriding the CallerMemberName default, so it is
            // folded to empty and Has simply finds nothing.
            string member = sourceMember ?? string.Empty;

            bool Has(string value) =>
                member.Contains(value, StringComparison.OrdinalIgnoreCase);

            if (Has("AddRectangle")) return "Aggiunta rettangolo";
            if (Has("AddCircle")) return "Aggiunta cerchio";
            if (Has("AddEllipse")) return "Aggiunta ellisse";
            if (Has("AddLine") || Has("LinePath")) return "Aggiunta linea";
            if (Has("AddText")) return "Aggiunta testo";

            // The canvas mouse-down handler serves every tool, so the label comes from the current
            // tool, not the member name.
            if (Has("WorkspaceCanvas_MouseLeftButtonDown"))
            {
                switch (_currentTool)
                {
                    case WorkspaceTool.Rectangle:
                        return "Disegno rettangolo";
                    // One polygon tool covers three shapes; _regularShapeKind picks star, double
                    // star, or plain polygon as the fallback.
                    case WorkspaceTool.RegularPolygon:
                        return _regularShapeKind == RegularShapeKind.Star
                            ? "Disegno stella"
                            : _regularShapeKind == RegularShapeKind.DoubleStar
                                ? "Disegno doppia stella"
                                : "Disegno poligono";
                    case WorkspaceTool.Circle:
                        return "Disegno cerchio";
                    case WorkspaceTool.Ellipse:
                        return "Disegno ellisse";
                    case WorkspaceTool.Line:
                        return "Disegno linea";
                    case WorkspaceTool.Text:
                        // Only this case returns a localized key; the other labels are fixed
                        // strings.
                        return Loc.K("UI.InsertText");
                    case WorkspaceTool.Scissor:
                        return "Rifilatura forma";
                    case WorkspaceTool.Nodes:
                        return "Modifica nodi";
                    default:
                        return "Modifica area di lavoro";
                }
            }

            if (Has("DistanceConstraint"))
                return "Quota e vincolo tra oggetti";

            if (Has("NudgeSelectedObjects") || Has("KeyboardNudge"))
                return "Spostamento selezione con tastiera";

            // Must come before the group test: "UngroupSelectedObjects" contains
            // "GroupSelectedObjects" and would otherwise be labelled as grouping.
            if (Has("UngroupSelectedObjects"))
                return "Separazione gruppo oggetti";

            if (Has("GroupSelectedObjects"))
                return "Raggruppamento oggetti";

            // Also matches members that contain both "Layer" and "Remove" anywhere in their names,
            // so these stay ahead of the generic layer and delete checks.
            if (Has("DeleteLayer") || (Has("Layer") && Has("Remove")))
                return "Eliminazione layer";

            if (Has("DuplicateLayer"))
                return "Duplicazione layer";

            // Any other layer-related member, checked after deletion and duplication so those keep
            // their specific labels.
            if (Has("Layer"))
                return "Modifica layer";

            if (Has("Raster"))
                return "Rasterizzazione immagine";

            if (Has("Trace") || Has("Tracing"))
                return "Tracciamento immagine";

            if (Has("Import") || Has("Drop"))
                return "Importazione elemento";

            if (Has("ChristmasHouse"))
                return "Generazione casetta";

            if (Has("Box"))
                return "Generazione scatola";

            if (Has("Pyramid"))
                return "Generazione piramide";

            if (Has("Gear"))
                return "Generazione ingranaggio";

            if (Has("Cloud"))
                return "Generazione nuvola";

            if (Has("Frame"))
                return "Generazione cornice";

            if (Has("Puzzle"))
                return "Generazione puzzle";

            if (Has("LaserTest"))
                return "Generazione test laser";

            if (Has("TagGenerator")
                || Has("TemplateGenerator"))
            {
                return "Generazione modello";
            }

            if (Has("ManualStartPoint"))
                return "Modifica punto iniziale di taglio";

            if (Has("BringForward") || Has("SendBackward") || Has("MoveSelectedItemsTo"))
                return "Modifica ordine elementi";

            if (Has("Scissor"))
                return "Rifilatura forma";

            // Generic delete, remove and clear checks sit after the layer, ungroup and ordering
            // tests so those specific names are caught first.
            if (Has("Delete") || Has("Remove") || Has("Clear"))
                return "Eliminazione elementi";

            if (Has("Duplicate") || Has("Paste"))
                return "Duplicazione elementi";

            if (Has("Array"))
                return "Creazione array";

            if (Has("Align"))
                return "Allineamento selezione";

            if (Has("Distribute"))
                return "Distribuzione selezione";

            if (Has("Nest"))
                return "Nesting selezione";

            // ConstructionAnchorCenter is a constant and is matched as a substring like the
            // literals.
            if (Has(ConstructionAnchorCenter))
                return "Centratura selezione";

            if (Has("Mirror"))
                return "Specchiatura selezione";

            if (Has("FourWay"))
                return "Simmetria a quattro vie";

            if (Has("Rotate"))
                return "Rotazione selezione";

            if (Has("Resize") || Has("Scale"))
                return "Ridimensionamento selezione";

            if (Has("Offset"))
                return "Offset forma";

            if (Has("Weld"))
                return "Unione forme";

            if (Has("Explode"))
                return "Esplosione forme";

            if (Has("Boolean"))
                return "Operazione booleana";

            if (Has("Joint") || Has("Slot"))
                return "Modifica incastri";

            if (Has("Thickness"))
                return "Adattamento spessore materiale";

            if (Has("Measurement") || Has("Measure") || Has("Quote"))
                return "Modifica quote CAD";

            // The perforation and tab mode constants are also treated as member-name substrings.
            if (Has("CutPattern") || Has(CutPatternModePerforation) || Has(CutPatternModeTabs))
                return "Modifica lavorazione CAM";

            if (Has("Text") || Has("Font"))
                return "Modifica testo";

            if (Has(ConstructionAnchorNode) || Has("Bezier"))
                return "Modifica nodi e curve";

            if (Has("Path"))
                return "Modifica percorso";

            if (Has("Image"))
                return "Modifica immagine";

            if (Has("Assembly"))
                return "Modifica montaggio 3D";

            if (Has("Inspector")
                || Has("Property")
                || Has("Parameter")
                || Has("Power")
                || Has("Speed")
                || Has("Passes"))
            {
                return "Modifica proprietà";
            }

            // Fallback when no mode or substring matched; the history menu uses the same text for
            // entries with a blank description.
            return "Modifica area di lavoro";
        }

        /// <summary>
        /// Puts every in-progress gesture, numeric-entry and creation state back to idle before a
        /// restore. Otherwise a drag, resize, rotation or creation started before the restore could
        /// keep running against items that are about to be replaced.
        /// </summary>
        private void ResetTransientWorkspaceInteractionForHistoryRestore()
        {
            if (_selectionBoxVisual != null)
                _selectionBoxVisual.Visibility = Visibility.Collapsed;

            _selectionBoxKeepExistingSelection = false;
            _interactionMode = WorkspaceInteractionMode.None;
            _activeTextWaveNodeIndex = -1;
            _rectangleCornerRadiusDragTracking = false;
            ResetShapeCornerNumericInputState();
            _activeResizeHandle = ResizeHandleKind.None;
            _activeResizeAnchorMode = ResizeAnchorMode.OppositeHandle;
            _isPanning = false;
            _dragMovementStarted = false;
            _nodeDragMovementStarted = false;
            _nodeDragUndoCaptured = false;
            _bezierHandleDragMovementStarted = false;
            _bezierHandleDragUndoCaptured = false;
            _nodeDragStartPoints.Clear();
            _dragSelectionStartPoints.Clear();
            ClearCurvedRectangleLiveDragLayouts();
            ClearSkiaWorkspaceInteractivePreview();
            CancelQueuedResize();
            CancelQueuedTextCurve();
            _resizeStartCompoundPolylineSnapshots.Clear();
            _resizeStartSelectionSnapshots.Clear();
            ResetRotationNumericInputState();
            _rotationStartSelectionSnapshots.Clear();
            _creationItem = null;
            _creationRegularPolygonSides = 0;
            _creationRegularShapeKind = RegularShapeKind.Polygon;
            _creationPerfectShape = false;
            ResetRectangleNumericCreationState();
            ResetShapeNumericCreationState();

            // A line path still being drawn is cancelled and its started item removed. With no
            // such path, only the line's numeric input state is reset.
            if (_activeLinePathItem != null)
                CancelAdvancedLinePath(removeStartedItem: true);
            else
                ResetAdvancedLineNumericInputState();

            // Capture and cursor override are released last, so the canvas stops getting mouse
            // moves meant for the abandoned gesture.
            WorkspaceCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            HideSnapCadGuide();
            ClearWorkspaceCreationProjectionGuide();
        }

        /// <summary>
        /// Order matters: editors, transient interaction and overlays are torn down first, then the
        /// old visuals leave the canvas. Only then are the collections cleared and refilled from
        /// the snapshot. Constraints are reapplied once selection and layer rows are in place, and
        /// a single render is queued at the end.
        /// </summary>
        private void RestoreSnapshot(WorkspaceSnapshot snapshot)
        {
            RemoveInlineTextEditorOverlayForWorkspaceRestore();
            ResetTransientWorkspaceInteractionForHistoryRestore();
            ClearCamPreviewOverlay();
            ClearManualPerforationDraft(false);

            // Selection handles live directly on the canvas, so they are removed there as well as
            // from the tracking list.
            foreach (FrameworkElement handle in _selectionHandles)
                WorkspaceCanvas.Children.Remove(handle);

            _selectionHandles.Clear();

            // Each old item's visual is taken off the canvas and its reference dropped before the
            // item list is cleared, so no orphaned element stays on screen.
            foreach (WorkspaceItem item in _workspaceItems)
            {
                if (item.Visual != null)
                {
                    WorkspaceCanvas.Children.Remove(item.Visual);
                    item.Visual = null;
                }
            }
            CancelPinnedMeasurementLabelDrag();
            _selectedPinnedMeasurement = null;
            ClearPinnedMeasurementVisuals();
            _pinnedMeasurements.Clear();

            _workspaceItems.Clear();
            _workspaceLayers.Clear();
            // A clone, not the snapshot's own instance, becomes the live assembly guide state.
            _assemblyGuideState = snapshot.AssemblyGuide.Clone();

            // Layers are loaded and the default layers ensured before any item is added.
            foreach (WorkspaceLayer layer in snapshot.Layers)
                _workspaceLayers.Add(layer);

            _selectedLayerId = snapshot.SelectedLayerId;
            EnsureDefaultWorkspaceLayers();

            foreach (WorkspaceItem item in snapshot.Items)
                AddWorkspaceItem(item, false, false);

            foreach (PinnedMeasurementAnnotation measurement in snapshot.Measurements)
                _pinnedMeasurements.Add(measurement);
            // A stored counter of 0 or less falls back to the highest measurement Index, or 0 with
            // none. Example: indices 1 and 3 with counter 0 give 3.
            _pinnedMeasureCounter = snapshot.PinnedMeasureCounter > 0
                ? snapshot.PinnedMeasureCounter
                : _pinnedMeasurements.Select(m => m.Index).DefaultIfEmpty(0).Max();
            // The selected measurement is found again by Index among the restored annotations; an
            // unmatched index leaves it null.
            _selectedPinnedMeasurement = snapshot.SelectedPinnedMeasurementIndex.HasValue
                ? _pinnedMeasurements.FirstOrDefault(m => m.Index == snapshot.SelectedPinnedMeasurementIndex.Value)
                : null;

            // Runs after both layers and items are loaded, and before selection and constraints
            // use them.
            NormalizeLayersAndItemReferences();
            RestoreSelectionFromSnapshot(snapshot);
            RefreshLayerRowsPanel();
            // Each constraint pass gets queueVisualRefresh false, so the passes don't each queue a
            // redraw; the final queued render covers them.
            ApplyAllPermanentDistanceConstraints(queueVisualRefresh: false);
            ApplyAllPermanentConstructionLineAttachments(queueVisualRefresh: false);
            ApplyAllPermanentConstructionGeometricConstraints(queueVisualRefresh: false);
            ApplyAllPermanentConstructionParametricConstraints(queueVisualRefresh: false);
            ApplyAllPermanentConstructionPoints(queueVisualRefresh: false);
            RedrawPinnedMeasurements();
            UpdateQuotePropertiesPanel();
            QueueHistoryCamPreviewRefresh();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// Rebuilds selection from stored ids, not object references, since the restored items are
        /// the snapshot's own objects. A selected pinned measurement takes priority and leaves item
        /// selection empty.
        /// </summary>
        private void RestoreSelectionFromSnapshot(WorkspaceSnapshot snapshot)
        {
            _selectedItems.Clear();
            _selectedItem = null;
            ClearNodeSelection();

            // _selectedPinnedMeasurement was set by RestoreSnapshot just before this call, so the
            // order of the two steps there matters.
            if (_selectedPinnedMeasurement != null)
            {
                UpdateInspector();
                RefreshSelectionVisuals();
                UpdateQuotePropertiesPanel();
                SelectionInfoTextBlock.Text = _selectedPinnedMeasurement.Kind switch
                {
                    PinnedMeasurementKind.Angle =>
                        $"Quota angolare #{_selectedPinnedMeasurement.Index} selezionata",
                    PinnedMeasurementKind.DistanceConstraint =>
                        $"Quota tra oggetti #{_selectedPinnedMeasurement.Index} selezionata",
                    _ =>
                        $"Quota lineare #{_selectedPinnedMeasurement.Index} selezionata"
                };
                return;
            }
            // Nothing was selected in the snapshot, so selection is cleared through
            // SelectItem(null).
            if (snapshot.SelectedItemIds.Count == 0
                && string.IsNullOrWhiteSpace(snapshot.PrimarySelectedItemId))
            {
                SelectItem(null);
                return;
            }

            // Items with blank ids are skipped; on duplicate ids the first item in workspace order
            // wins, so ToDictionary never throws.
            Dictionary<string, WorkspaceItem> itemsById = _workspaceItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .GroupBy(item => item.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

            // Ids with no matching item are dropped silently, and the stored order is kept.
            List<WorkspaceItem> selectedItems = snapshot.SelectedItemIds
                .Select(id => itemsById.TryGetValue(id, out WorkspaceItem? item) ? item : null)
                .OfType<WorkspaceItem>()
                .ToList();

            // The stored primary id wins if it resolves; otherwise the last resolved item is
            // primary. Example: ids [A, B] with a blank primary give B.
            WorkspaceItem? primary = !string.IsNullOrWhiteSpace(snapshot.PrimarySelectedItemId)
                && itemsById.TryGetValue(snapshot.PrimarySelectedItemId, out WorkspaceItem? found)
                ? found
                : selectedItems.LastOrDefault();

            // Covers a primary that resolves while none of the listed ids do: the selection
            // becomes just that item.
            if (selectedItems.Count == 0 && primary != null)
                selectedItems.Add(primary);

            if (selectedItems.Count == 0)
            {
                SelectItem(null);
                return;
            }

            SetSelection(selectedItems, primary);

            // Node selection is restored only in the Nodes tool, with a polyline as primary and
            // saved indices present. Nodes are counted from Bézier nodes when the polyline has
            // Bézier segments, else from its points.
            if (_currentTool == WorkspaceTool.Nodes
                && _selectedItem is { Kind: WorkspaceItemKind.Polyline } selectedPolyline
                && snapshot.SelectedNodeIndices.Count > 0)
            {
                int nodeCount = selectedPolyline.BezierSegments.Count > 0
                    ? GetAbsoluteBezierNodePoints(selectedPolyline).Count
                    : GetAbsolutePolylinePoints(selectedPolyline).Count;

                _selectedNodeIndices.Clear();

                // Out-of-range indices are dropped. Example: nodeCount 4 with saved [1, 5] keeps
                // only 1, and a saved active index of 5 becomes -1.
                foreach (int index in snapshot.SelectedNodeIndices.Where(index => index >= 0 && index < nodeCount))
                    _selectedNodeIndices.Add(index);

                _activeNodeIndex = snapshot.ActiveNodeIndex >= 0 && snapshot.ActiveNodeIndex < nodeCount
                    ? snapshot.ActiveNodeIndex
                    : -1;

                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
            }
        }


        /// <summary>
        /// Pops snapshots until one differs from the current workspace.
        /// </summary>
        private bool TryPopNextDistinctHistoryState(
            Stack<WorkspaceSnapshot> stack,
            out WorkspaceSnapshot? target)
        {
            // Candidates that match the current workspace are discarded, not moved to the other
            // stack, so no-op entries are lost. A false result means the stack was emptied.
            WorkspaceSnapshot currentSnapshot = CreateWorkspaceSnapshot();

            while (stack.Count > 0)
            {
                WorkspaceSnapshot candidate = stack.Pop();

                if (!AreWorkspaceSnapshotsEquivalentForHistory(candidate, currentSnapshot))
                {
                    target = candidate;
                    return true;
                }
            }

            target = null;
            return false;
        }

        /// <summary>
        /// Drops head entries that match the workspace, so the history menu and jumps count only
        /// steps that change something.
        /// </summary>
        private void PruneUndoHistoryHeadEquivalentToCurrent()
        {
            if (_undoStack.Count == 0)
                return;

            WorkspaceSnapshot currentSnapshot = CreateWorkspaceSnapshot();

            while (_undoStack.Count > 0
                && AreWorkspaceSnapshotsEquivalentForHistory(_undoStack.Peek(), currentSnapshot))
            {
                _undoStack.Pop();
            }
        }

        /// <summary>
        /// Compares two snapshots by their serialized history signature.
        /// </summary>
        private static bool AreWorkspaceSnapshotsEquivalentForHistory(
            WorkspaceSnapshot first,
            WorkspaceSnapshot second)
        {
            // Ordinal string equality of the two JSON signatures; both sides are serialized on
            // every call.
            return string.Equals(
                BuildWorkspaceHistorySignature(first),
                BuildWorkspaceHistorySignature(second),
                StringComparison.Ordinal);
        }

        private static string BuildWorkspaceHistorySignature(WorkspaceSnapshot snapshot)
        {
            // The signature covers items, listed layer properties, measurements, the measurement
            // counter and the assembly guide. Description, timestamp, selection and
            // SelectedLayerId are left out. The anonymous type fixes property order, and LaserMode
            // is normalized first so raw values that normalize alike compare equal.
            return JsonSerializer.Serialize<object>(new
            {
                Items = snapshot.Items.Select(WorkspaceItemData.FromWorkspaceItem).ToList(),
                Layers = snapshot.Layers.Select(layer => new
                {
                    layer.Id,
                    layer.Name,
                    layer.Color,
                    layer.IsVisible,
                    layer.IsLocked,
                    layer.IsOutputEnabled,
                    Operation = layer.Operation.ToString(),
                    layer.PowerPercent,
                    layer.WorkSpeed,
                    layer.Passes,
                    layer.EnableAirAssist,
                    LaserMode = NormalizeLayerLaserMode(layer.LaserMode),
                    layer.KerfOffset,
                    layer.FillSpacing,
                    layer.FillAngleDegrees,
                    layer.FillCrossHatch,
                    layer.FillSmartTraversal,
                    layer.Order
                }).ToList(),
                Measurements = snapshot.Measurements
                    .Select(PinnedMeasurementData.FromPinnedMeasurement)
                    .ToList(),
                snapshot.PinnedMeasureCounter,
                snapshot.AssemblyGuide
            });
        }

        /// <summary>
        /// Coalesces requests: while one refresh is queued, further calls return at once.
        /// Background priority lets it run after higher-priority dispatcher work. The flag is
        /// cleared before the refresh runs, so a request made during it queues another.
        /// </summary>
        private void QueueHistoryCamPreviewRefresh()
        {
            if (_historyCamPreviewRefreshQueued)
                return;

            _historyCamPreviewRefreshQueued = true;

            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    _historyCamPreviewRefreshQueued = false;
                    RefreshCamPreviewOverlayFromCurrentWorkspace();
                }));
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The null test also covers a true result with a null target, though the helper never
            // returns one.
            if (!TryPopNextDistinctHistoryState(_undoStack, out WorkspaceSnapshot? targetSnapshot)
                || targetSnapshot == null)
            {
                UpdateStatus("Annulla: nessuna modifica reale da ripristinare.");
                return;
            }

            // The current state takes the target's label and time before going onto redo, so Redo
            // later reports the same change Undo just reverted.
            WorkspaceSnapshot currentSnapshot = CaptureCurrentWorkspaceForHistoryTransfer();
            CopyHistoryMetadata(targetSnapshot, currentSnapshot);
            _redoStack.Push(currentSnapshot);
            RestoreSnapshot(targetSnapshot);
            // Undo leaves the workspace different from the saved project, so it is flagged like
            // any other edit.
            MarkProjectChangedForRecovery();

            UpdateStatus(
                Loc.F(
                    "FinalDynamic.075",
                    $"Annulla: {targetSnapshot.HistoryDescription}."));
        }

        /// <summary>
        /// Mirror of Undo_Click: pops from redo, pushes the current state onto undo, and neither
        /// clears redo nor trims undo.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (!TryPopNextDistinctHistoryState(_redoStack, out WorkspaceSnapshot? targetSnapshot)
                || targetSnapshot == null)
            {
                UpdateStatus("Ripristina: nessuna modifica reale da riapplicare.");
                return;
            }

            WorkspaceSnapshot currentSnapshot = CaptureCurrentWorkspaceForHistoryTransfer();
            CopyHistoryMetadata(targetSnapshot, currentSnapshot);
            _undoStack.Push(currentSnapshot);
            RestoreSnapshot(targetSnapshot);
            MarkProjectChangedForRecovery();

            UpdateStatus(
                Loc.F(
                    "FinalDynamic.076",
                    $"Ripristina: {targetSnapshot.HistoryDescription}."));
        }

        private static void CopyHistoryMetadata(WorkspaceSnapshot source, WorkspaceSnapshot destination)
        {
            destination.HistoryDescription = source.HistoryDescription;
            destination.HistoryCreatedAt = source.HistoryCreatedAt;
        }

        /// <summary>
        /// Opens the button's own context menu just below it on a normal click; marking the event
        /// handled stops further routing.
        /// </summary>
        private void HistoryToolbarButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
                return;

            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.HorizontalOffset = 0;
            button.ContextMenu.VerticalOffset = 2;
            button.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void HistoryContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu menu)
                PopulateHistoryContextMenu(menu);
        }

        /// <summary>
        /// Rebuilt on every opening. Pruning first keeps the header count and entries in line with
        /// steps that really change the workspace.
        /// </summary>
        private void PopulateHistoryContextMenu(ContextMenu menu)
        {
            PruneUndoHistoryHeadEquivalentToCurrent();
            menu.Items.Clear();

            Style? menuItemStyle = TryFindResource("ModernMenuItemStyle") as Style;

            MenuItem headerItem = new()
            {
                Header = Loc.F(
                    "RuntimeUI.001",
                    $"Cronologia modifiche · {_undoStack.Count}"),
                IsEnabled = false,
                FontWeight = FontWeights.Bold,
                Style = menuItemStyle
            };

            menu.Items.Add(headerItem);
            menu.Items.Add(new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as Style });

            if (_undoStack.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = Loc.T("Nessuna modifica da annullare"),
                    IsEnabled = false,
                    Style = menuItemStyle
                });
                return;
            }

            int displayIndex = 0;

            // A Stack enumerates from top to bottom, so entry 1 is the most recent snapshot. Each
            // entry's number doubles as the step count stored in Tag.
            foreach (WorkspaceSnapshot snapshot in _undoStack)
            {
                displayIndex++;

                // An unset timestamp (default DateTime) gets no time prefix.
                string timePrefix = snapshot.HistoryCreatedAt == default
                    ? string.Empty
                    : snapshot.HistoryCreatedAt.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  ";

                string description = string.IsNullOrWhiteSpace(snapshot.HistoryDescription)
                    ? "Modifica area di lavoro"
                    : snapshot.HistoryDescription;

                MenuItem entry = new()
                {
                    Header = $"{displayIndex}.  {timePrefix}{description}",
                    Tag = displayIndex,
                    Style = menuItemStyle,
                    ToolTip = displayIndex == 1
                        ? Loc.F("Dynamic.084", $"Torna allo stato precedente a: {description}")
                        : Loc.F(
                            "RuntimeUI.002",
                            $"Torna indietro di {displayIndex} modifiche, fino a prima di: {description}")
                };

                entry.Click += HistoryEntry_Click;
                menu.Items.Add(entry);
            }
        }

        private void HistoryEntry_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Tag: int stepCount })
                JumpToHistoryState(stepCount);
        }

        /// <summary>
        /// Prunes again, since the workspace may have changed since the menu opened, then clamps
        /// the request to the stack size. Example: requested 5 with 3 entries applies 3; 0 or an
        /// empty stack does nothing.
        /// </summary>
        private void JumpToHistoryState(int requestedSteps)
        {
            PruneUndoHistoryHeadEquivalentToCurrent();

            int stepsToApply = Math.Clamp(requestedSteps, 0, _undoStack.Count);
            if (stepsToApply == 0)
                return;

            WorkspaceSnapshot currentSnapshot = CaptureCurrentWorkspaceForHistoryTransfer();
            WorkspaceSnapshot? finalTarget = null;

            // Trace with stack top S1, S2 and 2 steps. C takes S1's label and goes to redo; then
            // S1 takes S2's label and goes to redo; S2 is restored. Redo's top is S1, then C, the
            // same order two single undos would leave.
            for (int step = 0; step < stepsToApply; step++)
            {
                WorkspaceSnapshot target = _undoStack.Pop();
                finalTarget = target;

                CopyHistoryMetadata(target, currentSnapshot);
                _redoStack.Push(currentSnapshot);
                currentSnapshot = target;
            }

            // Only the final state is restored, so the intermediate snapshots are never rebuilt on
            // screen.
            RestoreSnapshot(currentSnapshot);

            // The status names the deepest popped entry, the change the workspace now sits just
            // before.
            string description = finalTarget?.HistoryDescription ?? "modifica selezionata";
            UpdateStatus(
                Loc.F(
                    "Status.051",
                    $"Cronologia: ripristinato lo stato precedente a «{description}» ({stepsToApply} modifiche annullate)."));
        }
        #endregion

        #region Geometry

        /// <summary>
        /// Fixed RGB colour, built fresh on each call.
        /// </summary>
        private static Color GetCutRedColor()
        {
            return Color.FromRgb(255, 82, 82);
        }

        private static Color GetLightStrokeColor()
        {
            // Neutro freddo.
            return Color.FromRgb(224, 231, 239);
        }

        /// <summary>
        /// Centralizza l'apparenza dei visual tecnici: join a spigolo vivo,
        /// terminazioni piatte e allineamento ai pixel del dispositivo.
        /// </summary>
        private static void ApplyTechnicalStrokeStyle(Shape shape)
        {
            // With miter joins and a limit of 24, corners stay sharp at much narrower angles than
            // WPF's default limit of 10 before falling back to bevels.
            shape.StrokeLineJoin = PenLineJoin.Miter;
            shape.StrokeMiterLimit = 24.0;
            shape.StrokeStartLineCap = PenLineCap.Flat;
            shape.StrokeEndLineCap = PenLineCap.Flat;
            shape.SnapsToDevicePixels = true;
        }

        private static double GetVisualStrokePadding(WorkspaceItem item)
        {
            // Twice the stroke thickness rounded up, with thickness treated as at least 1 and a
            // floor of 2. Example: 0.5 gives 2, 2.3 gives ceil(4.6) = 5, and 3 gives 6.
            return Math.Max(2, Math.Ceiling(Math.Max(1, item.StrokeThickness) * 2));
        }
        #endregion
    }
}
