/*
 * Runs the window's construction mode, in which guide geometry is drawn on a dedicated layer, and
 * builds the workspace right-click menu. Turning the mode on or off, converting selected items,
 * and hiding or locking construction geometry each update shared window fields
 * (_constructionModeEnabled, _constructionGeometryVisible, _constructionGeometryLocked,
 * _selectedLayerId) and the construction layer. Each of these then runs its own chain of UI,
 * render and job-panel refreshes. OpenWorkspaceContextMenu picks one of three menu builders from
 * the mode, the current tool and the selection. It then positions the popup using a pointer offset
 * that is read once from a per-user JSON preference file and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Turns construction mode on or off. A request to enable is turned into a disable when the
    /// construction CAD feature is unavailable, so the whole disable path runs instead. Enabling
    /// remembers a layer to return to, makes the construction layer current, visible and unlocked.
    /// Disabling cancels the point and reference tools, clears attachment drafts and indicators,
    /// and restores a return layer.
    /// </summary>
    private void SetConstructionMode(bool enabled)
    {
        if (enabled && !IsProFeatureAvailable(Licensing.ProductFeature.ConstructionCad))
        {
            enabled = false;
        }

        // Default layers are ensured before either branch resolves a return layer or looks up the
        // construction layer.
        EnsureDefaultWorkspaceLayers();

        if (enabled)
        {
            // Only a non-construction layer is recorded as the return target. Enabling while
            // already on the construction layer therefore keeps the earlier return layer instead
            // of overwriting it with the construction layer itself.
            if (!IsConstructionWorkspaceLayer(_selectedLayerId))
            {
                _constructionPreviousLayerId = ResolveConstructionReturnLayerId(_selectedLayerId);
            }

            var constructionLayer = EnsureConstructionWorkspaceLayer(forceRestyle: true);
            // Entering the mode also resets the shared visible and locked flags, matching the
            // layer state set just below.
            _constructionModeEnabled = true;
            _constructionGeometryVisible = true;
            _constructionGeometryLocked = false;
            constructionLayer.IsVisible = true;
            constructionLayer.IsLocked = false;
            _selectedLayerId = constructionLayer.Id;
        }
        else
        {
            // Both cancels suppress their own status and tool presentation updates, which the
            // final UpdateStatus and RefreshConstructionModeToolPresentation calls in this method
            // provide.
            CancelConstructionPointTool(showStatus: false, refreshToolPresentation: false);
            CancelConstructionReferenceTool(showStatus: false, refreshToolPresentation: false);
            _constructionModeEnabled = false;
            ClearConstructionLineAttachmentDrafts();
            ClearConstructionCadIndicators();
            // Resolved without an argument here, unlike the enable branch. The status text below
            // names this layer and falls back to the default label when the id matches no layer.
            _selectedLayerId = ResolveConstructionReturnLayerId();
        }

        // The item being drawn and the active line path are retagged for the new mode, receiving
        // the remembered return layer id. ApplyOperationVisualState follows each change so the
        // item's look matches its new flag.
        if (_creationItem is not null)
        {
            SetItemConstructionGeometryState(_creationItem, enabled, _constructionPreviousLayerId);
            ApplyOperationVisualState(_creationItem);
        }

        if (_activeLinePathItem is not null)
        {
            SetItemConstructionGeometryState(_activeLinePathItem, enabled, _constructionPreviousLayerId);
            ApplyOperationVisualState(_activeLinePathItem);
        }

        // Refresh chain: CAD command hooks, tool text suffixes, construction counters and toggles,
        // operation panel, canvas render, CAM overlay, then the laser job panel. The status text
        // states that guides are left out of the laser job.
        OnConstructionModeChangedForCadCommands(enabled);
        RefreshConstructionModeToolPresentation();
        UpdateConstructionGeometryUi();
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        RefreshMainLaserJobPanel();
        UpdateStatus(enabled
            ? "Modalità costruzione attiva: guide CAD escluse dal job laser; alias CAD disponibili direttamente, senza una seconda modalità."
            : "Modalità costruzione disattivata: ripristinato il layer " + (GetLayerById(_selectedLayerId)?.Name ?? "Taglio") + ".");
    }

    /// <summary>
    /// Stores the visibility flag and mirrors it onto the construction layer when that layer
    /// exists; the flag is kept even when the layer is missing. Hiding also removes construction
    /// items from the selection. Showing does not reselect them.
    /// </summary>
    private void SetConstructionGeometryVisibility(bool visible)
    {
        _constructionGeometryVisible = visible;
        var layer = GetLayerById(ConstructionLayerId);
        if (layer is not null)
        {
            layer.IsVisible = visible;
        }

        if (!visible)
        {
            RemoveConstructionGeometryFromCurrentSelection();
        }

        UpdateOperationPanelUI();
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        UpdateStatus(visible
            ? "Geometrie di costruzione visibili."
            : "Geometrie di costruzione nascoste; non partecipano alla selezione né allo snap.");
    }

    /// <summary>
    /// Follows the same pattern as visibility. Locking deselects construction items, and the status
    /// text says locked guides still act as snap targets. Unlike the visibility change, this does
    /// not refresh the CAM overlay.
    /// </summary>
    private void SetConstructionGeometryLock(bool locked)
    {
        _constructionGeometryLocked = locked;
        var layer = GetLayerById(ConstructionLayerId);
        if (layer is not null)
        {
            layer.IsLocked = locked;
        }

        if (locked)
        {
            RemoveConstructionGeometryFromCurrentSelection();
        }

        UpdateOperationPanelUI();
        RefreshSelectionVisuals();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(locked
            ? "Geometrie di costruzione bloccate: restano disponibili per lo snap, ma non possono essere selezionate o spostate."
            : "Geometrie di costruzione sbloccate e modificabili.");
    }

    /// <summary>
    /// The early return skips SetSelection when no construction item is selected. Otherwise the
    /// selection is rebuilt from the regular items in their original order, with the last of them
    /// as primary. If none remain, LastOrDefault passes null.
    /// </summary>
    private void RemoveConstructionGeometryFromCurrentSelection()
    {
        var selected = GetSelectedItems();
        if (!selected.Any(item => item.IsConstructionGeometry))
        {
            return;
        }

        var remaining = selected.Where(item => !item.IsConstructionGeometry).ToList();
        SetSelection(remaining, remaining.LastOrDefault());
    }

    /// <summary>
    /// Converts the selection to or from construction geometry, touching only items whose flag
    /// differs. For example, converting 3 construction plus 2 regular items to construction changes
    /// just the 2 and reports a count of 2. Undo state is saved once, and only when at least one
    /// item changes.
    /// </summary>
    private void SetSelectedItemsConstructionGeometry(bool enabled)
    {
        var selected = GetSelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        var targetItems = selected.Where(item => item.IsConstructionGeometry != enabled).ToList();
        if (targetItems.Count == 0)
        {
            UpdateStatus(enabled
                ? "La selezione è già composta da geometrie di costruzione."
                : "La selezione contiene già geometrie normali.");
            return;
        }

        SaveStateForUndo(nameof(SetSelectedItemsConstructionGeometry));
        foreach (var item in targetItems)
        {
            SetItemConstructionGeometryState(item, enabled);
            ApplyOperationVisualState(item);
        }

        // Converting to construction forces construction geometry visible and unlocked, so
        // converted items are not left hidden or locked by an earlier hide or lock command.
        if (enabled)
        {
            _constructionGeometryVisible = true;
            _constructionGeometryLocked = false;
            var constructionLayer = EnsureConstructionWorkspaceLayer(forceRestyle: true);
            constructionLayer.IsVisible = true;
            constructionLayer.IsLocked = false;
        }

        UpdateOperationPanelUI();
        RefreshSelectionVisuals();
        UpdateInspector();
        QueueSkiaWorkspaceRenderRefresh();
        RefreshCamPreviewOverlayFromCurrentWorkspace();
        RefreshMainLaserJobPanel();
        MarkProjectChangedForRecovery();
        UpdateStatus(enabled
            ? Loc.F("FinalDynamic.002", $"{targetItems.Count} elemento/i convertiti in geometria di costruzione: esclusi dal job laser.")
            : $"{targetItems.Count} elemento/i ripristinati come geometria normale.");
    }

    /// <summary>
    /// Counts construction items in the selection. Zero gives the normal label, all of them gives
    /// the construction label, and anything in between gives the mixed label; for example, 2 of 5
    /// gives mixed. An empty list gets the generic header.
    /// </summary>
    private string BuildConstructionGeometryMenuHeader(IReadOnlyList<WorkspaceItem> selected)
    {
        if (selected.Count == 0)
        {
            return "Geometria di costruzione";
        }

        int constructionCount = selected.Count(item => item.IsConstructionGeometry);
        string geometry = constructionCount == 0
            ? "Geometria: normale"
            : constructionCount == selected.Count
                ? "Geometria: costruzione"
                : "Geometria: mista";
        return geometry;
    }

    /// <summary>
    /// The two check marks show only uniform selections, so a mixed selection checks neither
    /// option. The hide/show and lock/unlock captions flip with the current flags and are always
    /// enabled. Select-all is enabled only when some workspace item is construction geometry.
    /// includeAttachmentCommands lets a caller leave out the line-attachment submenu.
    /// </summary>
    private void AddConstructionGeometryMenu(ContextMenu menu, IReadOnlyList<WorkspaceItem> selected, bool hasSelection, bool includeAttachmentCommands = true)
    {
        var constructionMenu = CreateSubMenu(BuildConstructionGeometryMenuHeader(selected));
        bool allConstruction = selected.Count > 0 && selected.All(item => item.IsConstructionGeometry);
        bool allRegular = selected.Count > 0 && selected.All(item => !item.IsConstructionGeometry);

        AddCheckableMenuItem(constructionMenu, "Geometria di costruzione", (_, _) => SetSelectedItemsConstructionGeometry(true), hasSelection, allConstruction);
        AddCheckableMenuItem(constructionMenu, "Geometria normale", (_, _) => SetSelectedItemsConstructionGeometry(false), hasSelection, allRegular);
        AddSeparator(constructionMenu);
        AddMenuItem(constructionMenu, "Seleziona tutte le costruzioni", SelectAllConstructionGeometry_Click, _workspaceItems.Any(item => item.IsConstructionGeometry));
        AddMenuItem(constructionMenu, _constructionGeometryVisible ? "Nascondi tutte le costruzioni" : "Mostra tutte le costruzioni", (_, _) => SetConstructionGeometryVisibility(!_constructionGeometryVisible), true);
        AddMenuItem(constructionMenu, _constructionGeometryLocked ? "Sblocca tutte le costruzioni" : "Blocca tutte le costruzioni", (_, _) => SetConstructionGeometryLock(!_constructionGeometryLocked), true);
        if (includeAttachmentCommands)
        {
            AddConstructionLineAttachmentMenu(constructionMenu, selected);
        }
        menu.Items.Add(constructionMenu);
    }

    /// <summary>
    /// Strips any suffix from an earlier call before deciding whether to append it, so repeated
    /// calls never stack it. With the mode on, a label ending in the suffix stays unchanged after
    /// another call. With the mode off, the label returns to its bare text.
    /// </summary>
    private void RefreshConstructionModeToolPresentation()
    {
        if (CurrentToolTextBlock is not null)
        {
            string currentText = CurrentToolTextBlock.Text ?? string.Empty;
            if (currentText.EndsWith(ConstructionToolSuffix, StringComparison.Ordinal))
            {
                // The range slice removes exactly the suffix's length from the end.
                currentText = currentText[..^ConstructionToolSuffix.Length];
            }

            CurrentToolTextBlock.Text = _constructionModeEnabled
                ? currentText + ConstructionToolSuffix
                : currentText;
        }

        // The hint text gets the same strip-then-append handling with its own suffix.
        if (HintTextBlock is not null)
        {
            string hintText = HintTextBlock.Text ?? string.Empty;
            if (hintText.EndsWith(ConstructionHintSuffix, StringComparison.Ordinal))
            {
                hintText = hintText[..^ConstructionHintSuffix.Length];
            }

            HintTextBlock.Text = _constructionModeEnabled
                ? hintText + ConstructionHintSuffix
                : hintText;
        }
    }

    /// <summary>
    /// Reentrancy guard: setting IsChecked on the toggle and menu items can raise their
    /// Checked/Unchecked events. If those handlers lead back here, the nested call returns at once.
    /// The finally block clears the flag even if a lookup throws.
    /// </summary>
    private void UpdateConstructionGeometryUi()
    {
        if (_isUpdatingConstructionGeometryUi)
        {
            return;
        }

        _isUpdatingConstructionGeometryUi = true;
        try
        {
            int constructionCount = _workspaceItems.Count(item => item.IsConstructionGeometry);
            if (ConstructionModeToggleButton is not null)
            {
                ConstructionModeToggleButton.IsChecked = _constructionModeEnabled;
                // Brushes are created anew on each refresh from fixed on and off colours.
                ConstructionModeToggleButton.Content = _constructionModeEnabled ? Loc.K("UI.ConstructionMode.On") : Loc.K("UI.ConstructionMode.Off");
                ConstructionModeToggleButton.Background = new SolidColorBrush(_constructionModeEnabled ? Color.FromRgb(56, 189, 248) : Color.FromRgb(40, 50, 64));
                ConstructionModeToggleButton.BorderBrush = new SolidColorBrush(_constructionModeEnabled ? Color.FromRgb(2, 132, 199) : Color.FromRgb(82, 97, 116));
                ConstructionModeToggleButton.Foreground = _constructionModeEnabled ? Brushes.Black : Brushes.White;
            }

            if (ConstructionGeometryInfoTextBlock is not null)
            {
                int coincidentCount = GetPermanentConstructionAttachmentCount();
                int geometricCount = GetPermanentConstructionGeometricConstraintCount();
                int markerCount = _workspaceItems.Count(IsConstructionPoint);
                // Guides are construction items that are not construction points; for example, 5
                // construction items with 2 points gives 3 guides. Math.Max keeps the count at 0
                // if points outnumber construction items.
                int guideCount = Math.Max(0, constructionCount - markerCount);
                // Each label uses a singular key for exactly one and a formatted plural for zero
                // or more than one.
                string guideLabel = guideCount == 1 ? Loc.K("UI.Construction.Guides.One") : Loc.F("UI.Construction.Guides.Many", $"{guideCount} guide");
                string markerLabel = markerCount == 1 ? Loc.K("UI.Construction.Points.One") : Loc.F("UI.Construction.Points.Many", $"{markerCount} punti");
                string coincidentLabel = coincidentCount == 1 ? Loc.K("UI.Construction.Coincident.One") : Loc.F("UI.Construction.Coincident.Many", $"{coincidentCount} coincidenti");
                string geometricLabel = geometricCount == 1 ? Loc.K("UI.Construction.Geometric.One") : Loc.F("UI.Construction.Geometric.Many", $"{geometricCount} geometrici");
                ConstructionGeometryInfoTextBlock.Text = $"{guideLabel} · {markerLabel} · {coincidentLabel} · {geometricLabel}";
            }

            if (ConstructionModeMenuItem is not null)
            {
                ConstructionModeMenuItem.IsChecked = _constructionModeEnabled;
            }

            if (ShowConstructionGeometryMenuItem is not null)
            {
                ShowConstructionGeometryMenuItem.IsChecked = _constructionGeometryVisible;
            }

            if (LockConstructionGeometryMenuItem is not null)
            {
                LockConstructionGeometryMenuItem.IsChecked = _constructionGeometryLocked;
            }
        }
        finally
        {
            _isUpdatingConstructionGeometryUi = false;
        }
    }

    /// <summary>
    /// With a distance of 0 or less, the menu opens at the mouse over the canvas. Otherwise it is
    /// placed on the host border, or on the canvas when the border is null, through a callback that
    /// offsets it from the pointer by the distance.
    /// </summary>
    private void ApplyWorkspaceContextMenuPointerDistance(ContextMenu menu, Point viewportPoint)
    {
        EnsureWorkspaceContextMenuPointerDistanceLoaded();
        double distance = _workspaceContextMenuPointerDistancePixels;
        if (distance <= 0)
        {
            menu.PlacementTarget = WorkspaceCanvas;
            menu.Placement = PlacementMode.MousePoint;
            return;
        }

        FrameworkElement target = WorkspaceHostBorder ?? (FrameworkElement)WorkspaceCanvas;
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Custom;
        menu.HorizontalOffset = 0;
        menu.VerticalOffset = 0;
        menu.CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
        {
            // The pointer is clamped into the target's bounds. WPF tries the candidates in order:
            // right of the pointer, left of it, then the same two raised by the popup height.
            // Example: pointer (100,50), distance 20, popup 150×200 gives right (120,50), left
            // (-70,50) and a raised y of -150.
            double x = Math.Clamp(viewportPoint.X, 0, Math.Max(0, targetSize.Width));
            double y = Math.Clamp(viewportPoint.Y, 0, Math.Max(0, targetSize.Height));
            double right = x + distance;
            double left = x - popupSize.Width - distance;
            double topY = y - popupSize.Height;

            return new[]
            {
                new CustomPopupPlacement(new Point(right, y), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(left, y), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(right, topY), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(left, topY), PopupPrimaryAxis.Horizontal)
            };
        };
    }

    /// <summary>
    /// Loads the offset only once: the loaded flag is set before reading. A missing file, a missing
    /// or non-numeric property, or any exception leaves 0 and is not retried.
    /// </summary>
    private void EnsureWorkspaceContextMenuPointerDistanceLoaded()
    {
        if (_workspaceContextMenuPointerDistanceLoaded)
        {
            return;
        }

        _workspaceContextMenuPointerDistanceLoaded = true;
        _workspaceContextMenuPointerDistancePixels = 0;

        try
        {
            string path = GetWorkspaceContextMenuPreferencePath();
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            if (document.RootElement.TryGetProperty("pointerDistancePixels", out var distanceElement) &&
                distanceElement.TryGetDouble(out double distance))
            {
                // Stored values pass through the same normalization as entered ones.
                _workspaceContextMenuPointerDistancePixels = NormalizeWorkspaceContextMenuPointerDistance(distance);
            }
        }
        catch
        {
            _workspaceContextMenuPointerDistancePixels = 0;
        }
    }

    /// <summary>
    /// Writes the current offset as indented JSON under the property name the loader reads,
    /// creating the folder first. Failures are reported on the status line instead of being thrown.
    /// </summary>
    private void SaveWorkspaceContextMenuPointerDistance()
    {
        try
        {
            string path = GetWorkspaceContextMenuPreferencePath();
            // GetDirectoryName can return null or empty, hence the whitespace check before
            // creating the folder.
            string directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            var payload = new Dictionary<string, double>
            {
                ["pointerDistancePixels"] = _workspaceContextMenuPointerDistancePixels
            };
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(payload, options));
        }
        catch (Exception ex)
        {
            UpdateStatus(Loc.F("Status.067", $"Impossibile salvare la distanza del menu contestuale: {ex.Message}"));
        }
    }

    /// <summary>
    /// Per-user preference file in a fixed subfolder of the local application-data folder.
    /// </summary>
    private static string GetWorkspaceContextMenuPreferencePath()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return System.IO.Path.Combine(root, "Vectorforge", "workspace-context-menu.json");
    }

    /// <summary>
    /// Non-finite input becomes 0. Other values are clamped to 0–200, then rounded to a multiple of
    /// 5: 37 → 7.4 → 7 → 35, 250 → 200, -10 → 0. Math.Round rounds halves to even, so 12.5 → 2.5 →
    /// 2 → 10.
    /// </summary>
    private static double NormalizeWorkspaceContextMenuPointerDistance(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        return Math.Round(Math.Clamp(value, 0, 200) / 5.0) * 5.0;
    }

    /// <summary>
    /// Shows the normalized value with invariant culture and no decimals, for example 37 → "35 px".
    /// </summary>
    private static string FormatWorkspaceContextMenuPointerDistance(double value)
        => NormalizeWorkspaceContextMenuPointerDistance(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " px";
    /// <summary>
    /// Records the canvas point for later menu commands. It selects the hit item unless it is
    /// already selected, so right-clicking inside a multi-selection keeps it. Then it picks the
    /// menu: construction mode first, then the node tool on a primary polyline, otherwise the
    /// selection menu.
    /// </summary>
    private void OpenWorkspaceContextMenu(Point viewportPoint)
    {
        if (WorkspaceCanvas is null)
        {
            return;
        }

        _lastContextMenuCanvasPoint = ScreenToCanvas(viewportPoint);

        WorkspaceItem? hitItem = GetItemAtViewportPoint(viewportPoint);
        if (hitItem is not null && !IsItemSelected(hitItem))
        {
            SelectItem(hitItem);
        }

        // The node menu is never used in construction mode and needs a polyline as the primary
        // selected item.
        bool previewNodeMenu = !_constructionModeEnabled
            && _currentTool == WorkspaceTool.Nodes
            && _selectedItem?.Kind == WorkspaceItemKind.Polyline;
        NodeContextTargetKind nodeTargetKind = NodeContextTargetKind.Path;
        if (previewNodeMenu)
        {
            // Risolve il nodo prima della costruzione del menu.
            nodeTargetKind = PrepareNodeContextTarget(_lastContextMenuCanvasPoint);
        }

        ContextMenu menu = _constructionModeEnabled
            ? CreateConstructionModeContextMenu(hitItem)
            : previewNodeMenu ? CreateNodeContextMenu(nodeTargetKind) : CreateSelectionContextMenu(hitItem);
        // A menu with no items is not opened.
        if (menu.Items.Count == 0)
        {
            return;
        }

        ApplyWorkspaceContextMenuPointerDistance(menu, viewportPoint);
        menu.IsOpen = true;
        // Clears any cursor override once the menu is open.
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// With nothing selected, only the empty-canvas items are shown. The primary item is the hit
    /// item when it is selected, else the window's primary selected item, else the last selected
    /// one.
    /// </summary>
    private ContextMenu CreateSelectionContextMenu(WorkspaceItem? hitItem)
    {
        ContextMenu menu = CreateStyledWorkspaceContextMenu();
        IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
        bool hasSelection = selected.Count > 0;
        bool multi = selected.Count > 1;

        if (!hasSelection)
        {
            AddEmptyCanvasItems(menu);
            return menu;
        }

        WorkspaceItem primaryItem = hitItem is not null && IsItemSelected(hitItem)
            ? hitItem
            : _selectedItem ?? selected.Last();

        string title = multi
            ? $"Selezione: {selected.Count} oggetti"
            : CreateSingleObjectContextTitle(primaryItem);

        menu.Items.Add(CreateDisabledTitleMenuItem(title));
        AddSelectionInfoLine(menu, selected, primaryItem);
        AddSeparator(menu);

        AddPrimarySelectionActions(menu, selected, primaryItem, multi);
        AddContextQuickActions(menu, selected, primaryItem, multi);
        AddOrderMenu(menu, hasSelection);
        AddTransformMenu(menu, hasSelection, multi);
        AddOperationMenu(menu, selected, hasSelection);
        // The constraint and construction submenus appear only when the construction CAD feature
        // is available. The attachment commands are left out here.
        if (IsProFeatureAvailable(Licensing.ProductFeature.ConstructionCad))
        {
            menu.Items.Add(CreateConstructionConstraintMenu(selected, primaryItem));
            AddConstructionGeometryMenu(menu, selected, hasSelection, includeAttachmentCommands: false);
        }
        AddLayerMenu(menu, selected, primaryItem, hasSelection);
        AddSelectSimilarMenu(menu, selected, primaryItem);

        if (multi)
        {
            AddMultiSelectionMenus(menu, selected);
        }
        else if (primaryItem is not null)
        {
            AddSingleItemMenus(menu, primaryItem);
        }

        AddSeparator(menu);
        AddMenuItem(menu, "✕ Deseleziona", (_, _) => SelectItem(null));
        return menu;
    }

    /// <summary>
    /// Delete is enabled when at least one selected item is unlocked, and Paste depends only on a
    /// clipboard item existing. The joint and slot entries appear only for a single selection.
    /// </summary>
    private void AddPrimarySelectionActions(ContextMenu menu, IReadOnlyList<WorkspaceItem> selected, WorkspaceItem primaryItem, bool multiSelection)
    {
        bool hasSelection = selected.Count > 0;
        bool hasDeletableSelection = selected.Any(item => !IsItemLocked(item));

        AddMenuItem(menu, "⧉ Duplica", (_, _) => DuplicateSelectedItemsFromContext(), hasSelection, GetShortcutPresentation("edit.duplicate"));
        AddMenuItem(menu, "📋 Copia", CopySelection_Click, hasSelection, GetShortcutPresentation("edit.copy"));
        AddMenuItem(menu, "📋 Incolla", PasteSelection_Click, _clipboardItem is not null, GetShortcutPresentation("edit.paste"));
        AddMenuItem(menu, "🗑 Elimina", DeleteSelection_Click, hasDeletableSelection, "Canc");

        if (!multiSelection && primaryItem is not null)
        {
            AddMenuItem(menu, "🧩 Crea giunti/incastri", CreateJointsFromContext_Click, CanStartJointManagerFromContext(primaryItem));
            AddMenuItem(menu, "▤ Crea asole", CreateSlotsFromContext_Click, CanCreateSlotsFromContext(primaryItem));
        }

        AddSeparator(menu);
    }
    /// <summary>
    /// Requires an unlocked rectangle whose rotation is within 0.01 degrees of zero: 0.005° passes,
    /// 1° and -0.02° fail.
    /// </summary>
    private bool CanStartJointManagerFromContext(WorkspaceItem item)
    {
        return item.Kind == WorkspaceItemKind.Rectangle && !IsItemLocked(item) && Math.Abs(item.RotationDegrees) <= 0.01;
    }

    /// <summary>
    /// Adds to the joint conditions the need for at least one joint in Male mode.
    /// </summary>
    private bool CanCreateSlotsFromContext(WorkspaceItem item)
    {
        return item.Kind == WorkspaceItemKind.Rectangle
            && !IsItemLocked(item)
            && Math.Abs(item.RotationDegrees) <= 0.01
            && item.GetAllJoints().Any(pair => pair.Value.Mode == JointMode.Male);
    }

    // The next click on a side of this rectangle opens the joint manager for that side (see the
    // canvas mouse-down handler).
    private void BeginJointSidePick(WorkspaceItem item)
    {
        _jointSidePickPending = true;
        _jointSidePickItem = item;
        UpdateStatus(Loc.T("Clicca sul lato del rettangolo dove creare il giunto."));
    }

    private void CreateJointsFromContext_Click(object sender, RoutedEventArgs e)
    {
        // Reads _selectedItem at click time and repeats the menu's enable check. On failure it
        // shows an information box instead of starting the side pick.
        var item = _selectedItem;
        if (item is null)
        {
            return;
        }

        if (!CanStartJointManagerFromContext(item))
        {
            Localization.LocalizedMessageBox.Show("I giunti/incastri si possono creare solo su rettangoli non ruotati e non bloccati.", "Gestore Giunti", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BeginJointSidePick(item);
    }

    private void CreateSlotsFromContext_Click(object sender, RoutedEventArgs e)
    {
        // Applies the same click-time guard for slots, then passes the original sender and
        // arguments to the slot manager handler.
        var item = _selectedItem;
        if (item is null)
        {
            return;
        }

        if (!CanCreateSlotsFromContext(item))
        {
            Localization.LocalizedMessageBox.Show("Prima crea almeno un giunto maschio sul rettangolo selezionato. Le asole devono essere associate a incastri compatibili.", "Gestore Asole", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SlotManager_Click(sender, e);
    }

    private void AddEmptyCanvasItems(ContextMenu menu)
    {
        AddMenuItem(menu, "📋 Incolla", PasteSelection_Click, _clipboardItem is not null, GetShortcutPresentation("edit.paste"));
        AddSeparator(menu);
        // Select-all picks only visible items. The snap entry's caption shows the current
        // preference.
        AddMenuItem(menu, "▣ Seleziona tutto", (_, _) => SetSelection(_workspaceItems.Where(IsItemVisible)), inputGestureText: "Ctrl+A");
        AddMenuItem(menu, "✕ Deseleziona", (_, _) => SelectItem(null), GetSelectedItems().Count > 0, "Esc");
        AddSeparator(menu);
        AddMenuItem(menu, "⌖ Centra vista", (_, _) => FitWorkspaceToView());
        AddMenuItem(menu, _uiPreferences.SnapCadEnabled ? "✓ Snap attivo" : "Snap disattivo", (_, _) => ToggleSnapCadQuick());
        AddSeparator(menu);

        var createMenu = CreateSubMenu("+ Nuovo oggetto");
        AddMenuItem(createMenu, "▭ Rettangolo", AddRectangle_Click);
        AddMenuItem(createMenu, "⬭ Ellisse", AddEllipse_Click);
        AddMenuItem(createMenu, "╱ Linea", AddLine_Click);
        AddMenuItem(createMenu, "T Testo", AddText_Click);
        menu.Items.Add(createMenu);
    }

    /// <summary>
    /// A single selection (or none) shows the layer, the operation and a construction tag; a larger
    /// selection shows the multi-selection summary. No line is added when the primary item has no
    /// effective layer or the summary is blank.
    /// </summary>
    private void AddSelectionInfoLine(ContextMenu menu, IReadOnlyList<WorkspaceItem> selected, WorkspaceItem? primaryItem)
    {
        WorkspaceLayer? layer = primaryItem is null ? null : GetEffectiveLayerForItem(primaryItem);
        string info = selected.Count <= 1
            ? layer is null
                ? string.Empty
                : $"Layer: {layer.Name} · {GetOperationLabel(primaryItem!.Operation)}{(primaryItem.IsConstructionGeometry ? " · Costruzione" : string.Empty)}"
            : BuildMultiSelectionSummary(selected);

        if (string.IsNullOrWhiteSpace(info))
        {
            return;
        }

        menu.Items.Add(CreateDisabledHintMenuItem(info));
    }
}
