/*
 * Keeps the window's workspace layers consistent and keeps every item pointing at a usable layer.
 * It starts from default cut and engrave layers, forces raster images onto one engrave image
 * layer, and manages a construction layer and an optional guide layer.
 * NormalizeLayersAndItemReferences is the central repair pass, and both saving
 * (CreateSerializableLayerData) and the layer panel refresh run it first. Shared state is
 * _workspaceLayers, _selectedLayerId and the construction flags, which many methods here read and
 * rewrite as a side effect of lookups. Panel rebuilds can be coalesced through a single dispatcher
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the existing image layer, normalized to Engrave with a clamped power range,
    /// or creates the default image layer when none exists.
    /// </summary>
    private WorkspaceLayer EnsureDefaultImageWorkspaceLayer()
    {
        // The first layer flagged as an image layer wins, and the default image id is only a
        // fallback for a layer that lost the flag. The minimum is clamped and then capped at the
        // maximum, so min ≤ max always holds. For example, max 120 and min 90 become 100 and 90,
        // while max 40 and min 70 become 40 and 40.
        WorkspaceLayer? existing = _workspaceLayers.FirstOrDefault(layer => layer.IsImageLayer)
                                   ?? GetLayerById(DefaultImageLayerId);
        if (existing is not null)
        {
            existing.IsImageLayer = true;
            existing.Operation = OperationKind.Engrave;
            existing.ImageMaxPowerPercent = Math.Clamp(existing.ImageMaxPowerPercent, 0d, 100d);
            existing.ImageMinPowerPercent = Math.Min(Math.Clamp(existing.ImageMinPowerPercent, 0d, 100d), existing.ImageMaxPowerPercent);
            existing.PowerPercent = existing.ImageMaxPowerPercent;
            return existing;
        }

        // Using the current count as the order places the new layer after the existing ones until
        // the renumbering below.
        var image = CreateDefaultImageLayer(_workspaceLayers.Count);
        _workspaceLayers.Add(image);
        NormalizeLayerOrders();
        return image;
    }

    private void AssignDefaultImageLayerToRasterItem(WorkspaceItem item)
    {
        // The image layer also becomes the selected layer, and clearing IsLayerDetached makes the
        // item follow that layer again.
        var imageLayer = EnsureDefaultImageWorkspaceLayer();
        item.LayerId = imageLayer.Id;
        item.Operation = OperationKind.Engrave;
        item.IsLayerDetached = false;
        // Passing the layer here means the raster defaults read their power range from this same
        // layer rather than looking it up again.
        EnsureRasterImageReadyForOutput(item, imageLayer);
        _selectedLayerId = imageLayer.Id;
    }

    /// <summary>
    /// SVG placeholders are image items but are excluded from every raster handling in this file.
    /// </summary>
    private static bool IsWorkspaceRasterImage(WorkspaceItem item) =>
        item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder;

    /// <summary>
    /// Normalize only missing/new image metadata. Existing projects deliberately
    /// preserve their per-image raster and dithering settings.
    /// </summary>
    private void EnsureRasterImageReadyForOutput(WorkspaceItem item, WorkspaceLayer? imageLayer = null)
    {
        // The engrave flags are forced on every call, but the defaults below are applied only
        // while RasterSettingsVersion is 0. Any positive version returns early, so existing
        // per-image settings stay untouched.
        if (!IsWorkspaceRasterImage(item)) return;

        item.IsRasterEngraveSource = true;
        item.IsRasterPowerLine = false;
        item.Operation = OperationKind.Engrave;
        if (item.RasterSettingsVersion > 0) return;

        // The layer is resolved only when defaults are needed, and calling without one may create
        // the image layer.
        var layer = imageLayer ?? EnsureDefaultImageWorkspaceLayer();
        // Setting a positive version marks the item as initialized, so later calls stop at the
        // early return above.
        item.RasterSettingsVersion = 6;
        item.RasterMode = "Scala grigi (potenza variabile)";
        item.RasterDirection = "Orizzontale";
        item.RasterBrightness = 0;
        item.RasterContrast = 1.0;
        item.RasterGamma = 1.0;
        item.RasterEnhanceRadius = 0;
        item.RasterEnhanceAmount = 0;
        item.RasterCellsPerInch = 50;
        item.RasterDitherAngleDegrees = 22.5;
        item.RasterInvert = false;
        item.RasterThreshold = 150;
        item.RasterLpi = 318;
        item.RasterMaxRuns = RasterEngraveInternalPathLimit;
        item.RasterCleanupRuns = false;
        item.RasterMergeGapMm = 0;
        item.RasterMinSegmentMm = 0;
        // The power range is copied from the layer and clamped to 0–100.
        item.RasterMinPowerPercent = Math.Clamp(layer.ImageMinPowerPercent, 0d, 100d);
        item.RasterMaxPowerPercent = Math.Clamp(layer.ImageMaxPowerPercent, 0d, 100d);
        item.RasterToneLevels = 256;
        item.RasterWhiteSkipPercent = 0;
    }

    // ===== Gestione Layer =====

    private static string ColorToHex(System.Windows.Media.Color color) =>
        $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// EngraveFill shares the engrave layer, and every other operation, Cut included, maps to the
    /// cut layer.
    /// </summary>
    private static string GetDefaultLayerIdForOperation(OperationKind operation) => operation switch
    {
        OperationKind.Engrave => DefaultEngraveLayerId,
        OperationKind.EngraveFill => DefaultEngraveLayerId,
        OperationKind.Guide => DefaultGuideLayerId,
        _ => DefaultCutLayerId
    };

    /// <summary>
    /// Construction state is reset and exactly two layers remain: cut at order 0 and engrave at
    /// order 1, with cut selected. No image layer is created here; it appears when a raster image
    /// is assigned.
    /// </summary>
    private void ResetWorkspaceLayersForNewProject()
    {
        _workspaceLayers.Clear();
        _constructionModeEnabled = false;
        _constructionGeometryVisible = true;
        _constructionGeometryLocked = false;
        _constructionPreviousLayerId = DefaultCutLayerId;
        _workspaceLayers.Add(CreateDefaultLayer(OperationKind.Cut, 0));
        _workspaceLayers.Add(CreateDefaultLayer(OperationKind.Engrave, 1));
        _selectedLayerId = DefaultCutLayerId;
        NormalizeLayerOrders();
        NormalizeLayerOperationColors();
    }

    private void EnsureDefaultWorkspaceLayers()
    {
        // Defaults are added only when the list is completely empty, so a loaded project without a
        // cut layer keeps its own layers as they are.
        if (_workspaceLayers.Count == 0)
        {
            AddMissingDefaultLayer(OperationKind.Cut, 0);
            AddMissingDefaultLayer(OperationKind.Engrave, 1);
        }

        NormalizeLayerOrders();
        NormalizeLayerOperationColors();
        if (string.IsNullOrWhiteSpace(_selectedLayerId) ||
            !_workspaceLayers.Any(layer => string.Equals(layer.Id, _selectedLayerId, StringComparison.Ordinal)))
        {
            // A missing or unknown selection moves to the lowest-order layer.
            _selectedLayerId = _workspaceLayers.OrderBy(layer => layer.Order).FirstOrDefault()?.Id;
        }

        // Outside construction mode, a selected construction layer is replaced by the first
        // non-construction layer by order. The selection becomes null if no such layer exists.
        if (!_constructionModeEnabled && IsConstructionWorkspaceLayer(_selectedLayerId))
        {
            _selectedLayerId = _workspaceLayers.OrderBy(layer => layer.Order)
                .FirstOrDefault(layer => !IsConstructionWorkspaceLayer(layer.Id))?.Id;
        }
    }

    // The mode flags follow the construction layer as stored in the project.
    private void SynchronizeConstructionStateFromLayer()
    {
        var layer = GetLayerById(ConstructionLayerId);
        // Without a construction layer, the flags keep their current values.
        if (layer is null) return;
        _constructionGeometryVisible = layer.IsVisible;
        _constructionGeometryLocked = layer.IsLocked;
    }

    // The preferred layer, else the remembered one, else the cut layer: the first that exists and
    // is not a construction layer.
    private string ResolveConstructionReturnLayerId(string? preferredLayerId = null)
    {
        // Candidates are tried in order, and each must be non-blank, not a construction layer, and
        // present in the list. The cut id is returned without checking that it exists, which is
        // why callers resolve it again through GetLayerById.
        foreach (var candidate in new[] { preferredLayerId, _constructionPreviousLayerId })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && !IsConstructionWorkspaceLayer(candidate) && GetLayerById(candidate) is not null)
                return candidate;
        }
        return DefaultCutLayerId;
    }

    private void AddMissingDefaultLayer(OperationKind operation, int order)
    {
        string id = GetDefaultLayerIdForOperation(operation);
        // Matching is by id only, so an existing layer with this id is kept even if its operation
        // differs.
        if (_workspaceLayers.Any(layer => string.Equals(layer.Id, id, StringComparison.Ordinal))) return;
        _workspaceLayers.Add(CreateDefaultLayer(operation, order));
    }

    /// <summary>
    /// Layers are sorted non-construction first, then by current order, then by name. For example,
    /// Construction 0, Cut 5 and Engrave 2 become Engrave 0, Cut 1 and Construction 2. ToList fixes
    /// the sequence before any Order value is rewritten.
    /// </summary>
    private void NormalizeLayerOrders()
    {
        int order = 0;
        foreach (var layer in _workspaceLayers
                     .OrderBy(layer => IsConstructionWorkspaceLayer(layer.Id) ? 1 : 0)
                     .ThenBy(layer => layer.Order)
                     .ThenBy(layer => layer.Name)
                     .ToList())
            layer.Order = order++;
    }

    /// <summary>
    /// Garantisce coerenza tra layer e oggetti caricati da file precedenti o modificati manualmente.
    /// Gli oggetti senza layer valido vengono riallegati al primo layer col giusto metodo di incisione.
    /// </summary>
    private void NormalizeLayersAndItemReferences()
    {
        // Defaults and the selection are repaired first, so every step below works on a non-empty
        // layer list.
        EnsureDefaultWorkspaceLayers();

        // Compatibilità con progetti precedenti: le immagini vivono tutte sul layer Incisione/Immagine.
        void NormalizeImageLayerReferences()
        {
            // The image pass covers virtual sheets and floating items. The reattachment loop
            // further down covers only _workspaceItems.
            var rasterImages = EnumerateWorkspaceItemsForLayerMaintenance().Where(IsWorkspaceRasterImage).ToList();
            WorkspaceLayer? previousImageLayer = _workspaceLayers.FirstOrDefault(layer => layer.IsImageLayer) ??
                                                 GetLayerById(DefaultImageLayerId);
            // With no raster images, only a layer carrying the default image id is removed, and a
            // flagged image layer under another id stays. The selection then moves to the cut
            // layer, or to the first layer by order.
            if (rasterImages.Count == 0)
            {
                var oldImageLayer = GetLayerById(DefaultImageLayerId);
                if (oldImageLayer is not null)
                {
                    _workspaceLayers.Remove(oldImageLayer);
                    if (string.Equals(_selectedLayerId, DefaultImageLayerId, StringComparison.Ordinal))
                        _selectedLayerId = GetLayerById(DefaultCutLayerId)?.Id ??
                                             _workspaceLayers.OrderBy(layer => layer.Order).FirstOrDefault()?.Id;
                }
                return;
            }

            // Records whether the image layer is being created now, which gates the seeding and
            // direct-mode migration below.
            bool createdImageLayer = previousImageLayer is null;
            WorkspaceLayer imageLayer = previousImageLayer ?? EnsureDefaultImageWorkspaceLayer();
            imageLayer.IsImageLayer = true;
            imageLayer.Operation = OperationKind.Engrave;
            if (createdImageLayer)
            {
                // The first already-configured image seeds the new layer's range. Version 5 and
                // later items supply their own min and max, while older ones use the layer's
                // PowerPercent and a minimum of 0. For example, a version 6 item with max 80 and
                // min 95 gives a layer max of 80 and a min of 80.
                var bootstrap = rasterImages.FirstOrDefault(image => image.RasterSettingsVersion > 0);
                if (bootstrap is not null)
                {
                    double bootstrapMax = bootstrap.RasterSettingsVersion >= 5
                        ? Math.Clamp(bootstrap.RasterMaxPowerPercent, 0d, 100d)
                        : Math.Clamp(imageLayer.PowerPercent, 0d, 100d);
                    double bootstrapMin = bootstrap.RasterSettingsVersion >= 5
                        ? Math.Clamp(bootstrap.RasterMinPowerPercent, 0d, 100d)
                        : 0d;
                    imageLayer.ImageMaxPowerPercent = bootstrapMax;
                    imageLayer.ImageMinPowerPercent = Math.Min(bootstrapMin, bootstrapMax);
                    imageLayer.PowerPercent = bootstrapMax;
                }
            }

            foreach (var item in rasterImages)
            {
                // Detached images keep their own reference here, and those in _workspaceItems are
                // cleared later by the reattachment loop.
                if (item.IsLayerDetached) continue;
                // This migration applies only when the image layer was just created. An item whose
                // mode contains "Immagine diretta" switches the layer to direct mode, and the
                // item's own mode is reset to the grayscale default.
                if (createdImageLayer && (item.RasterMode ?? string.Empty).Contains(
                        "Immagine diretta", StringComparison.OrdinalIgnoreCase))
                {
                    imageLayer.ImageDirectMode = true;
                    item.RasterMode = "Scala grigi (potenza variabile)";
                }
                item.LayerId = imageLayer.Id;
                EnsureRasterImageReadyForOutput(item, imageLayer);
            }
            SyncImageLayerPowerRangeToRasterItems(imageLayer);
        }

        NormalizeImageLayerReferences();
        // The guide layer is recreated only when it is missing and a non-construction item either
        // names the guide id or has a blank layer id with the Guide operation.
        if (GetLayerById(DefaultGuideLayerId) is null && EnumerateWorkspaceItemsForLayerMaintenance()
                .Any(item => !item.IsConstructionGeometry &&
                             (string.Equals(item.LayerId, DefaultGuideLayerId, StringComparison.Ordinal) ||
                              (string.IsNullOrWhiteSpace(item.LayerId) && item.Operation == OperationKind.Guide))))
            AddMissingDefaultLayer(OperationKind.Guide, _workspaceLayers.Count);

        // The construction layer is ensured when any main item is construction geometry or the
        // layer already exists. The mode flags are then copied from it.
        if (_workspaceItems.Any(item => item.IsConstructionGeometry) ||
            GetLayerById(ConstructionLayerId) is not null)
        {
            EnsureConstructionWorkspaceLayer(true);
            SynchronizeConstructionStateFromLayer();
        }

        // The id set is taken after all the layer additions above, so newly created layers count
        // as valid.
        var validLayers = _workspaceLayers.Select(layer => layer.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var item in _workspaceItems)
        {
            if (item.IsLayerDetached)
            {
                // Detached items drop both their layer and their construction state.
                item.LayerId = null;
                item.IsConstructionGeometry = false;
                item.ConstructionSourceLayerId = null;
                continue;
            }

            if (!item.IsConstructionGeometry && IsConstructionWorkspaceLayer(item.LayerId))
            {
                // A non-construction item left on the construction layer returns to its source
                // layer, or else to the remembered or cut layer. Its operation follows that layer,
                // or becomes Cut when none is found.
                var restored = GetLayerById(ResolveConstructionReturnLayerId(item.ConstructionSourceLayerId));
                item.LayerId = restored?.Id ?? DefaultCutLayerId;
                item.Operation = restored?.Operation ?? OperationKind.Cut;
                item.ConstructionSourceLayerId = null;
            }

            if (string.IsNullOrWhiteSpace(item.LayerId) || !validLayers.Contains(item.LayerId))
            {
                // An orphan goes to the first layer by order with a matching operation, else to
                // the first layer overall, else to the default id for its operation. For example,
                // a Guide item with an unknown id and no guide layer lands on the lowest-order
                // layer.
                var layer = _workspaceLayers.OrderBy(x => x.Order)
                    .FirstOrDefault(x => x.Operation == item.Operation) ??
                    _workspaceLayers.OrderBy(x => x.Order).FirstOrDefault();
                item.LayerId = layer?.Id ?? GetDefaultLayerIdForOperation(item.Operation);
            }
        }

        NormalizeConstructionReferenceItems();
        NormalizeConstructionGeometricConstraints();
        NormalizeConstructionPoints();
    }

    /// <summary>
    /// Enumerates workspace, virtual-sheet, and floating items for layer maintenance.
    /// </summary>
    private IEnumerable<WorkspaceItem> EnumerateWorkspaceItemsForLayerMaintenance()
    {
        // The sequence is lazy: it yields main items, then each sheet's items, then floating
        // items, and is re-evaluated on every call.
        foreach (var item in _workspaceItems) yield return item;
        foreach (var sheet in _virtualWorkspaceSheets)
            foreach (var item in sheet.Items) yield return item;
        foreach (var item in _virtualWorkspaceFloatingItems) yield return item;
    }

    /// <summary>
    /// The default guide layer counts as unused when no item anywhere names its id. Such a layer is
    /// hidden from saving, selection and the panel.
    /// </summary>
    private bool IsUnusedDefaultGuideLayer(WorkspaceLayer layer) =>
        string.Equals(layer.Id, DefaultGuideLayerId, StringComparison.Ordinal) &&
        !EnumerateWorkspaceItemsForLayerMaintenance().Any(item => string.Equals(item.LayerId, DefaultGuideLayerId, StringComparison.Ordinal));

    private WorkspaceLayer? GetLayerById(string? layerId)
    {
        // Blank ids never match any layer.
        if (string.IsNullOrWhiteSpace(layerId)) return null;
        return _workspaceLayers.FirstOrDefault(layer => string.Equals(layer.Id, layerId, StringComparison.Ordinal));
    }

    private WorkspaceLayer GetEffectiveLayerForItem(WorkspaceItem item)
    {
        var layer = GetLayerById(item.LayerId);
        // Raster power lines always go through the raster check, even when their layer is null.
        if (item.IsRasterPowerLine) return GetSafeRasterOutputLayer(layer);
        if (layer is not null) return layer;

        // This call may add layers, and it guarantees the list is non-empty, so First below cannot
        // throw.
        EnsureDefaultWorkspaceLayers();
        var fallback = _workspaceLayers.OrderBy(layer => layer.Order)
            .FirstOrDefault(layer => layer.Operation == item.Operation) ??
            _workspaceLayers.OrderBy(x => x.Order).First();

        return fallback;
    }

    /// <summary>
    /// Le incisioni raster non devono essere confuse con taglio/intaglio: se il layer richiesto
    /// non è d'incisione, il comando usa automaticamente il layer immagine di default.
    /// </summary>
    private WorkspaceLayer GetSafeRasterOutputLayer(WorkspaceLayer? requestedLayer = null)
    {
        EnsureDefaultWorkspaceLayers();
        // Anything else, including null, falls back to the image layer, which is created if
        // needed.
        if (requestedLayer is not null && IsEngraveLikeOperation(requestedLayer.Operation)) return requestedLayer;
        return EnsureDefaultImageWorkspaceLayer();
    }

    /// <summary>
    /// Detached items and construction geometry are never output. For other items the effective
    /// layer decides, and resolving it may add default layers.
    /// </summary>
    private bool IsItemOutputEnabled(WorkspaceItem item) =>
        !item.IsLayerDetached && !item.IsConstructionGeometry && GetEffectiveLayerForItem(item).IsOutputEnabled;

    // ===== Gestione Layer UI =====

    private IReadOnlyList<WorkspaceLayerData> CreateSerializableLayerData()
    {
        // Normalizing first means the saved data reflects repaired references, and an unused
        // default guide layer is left out.
        NormalizeLayersAndItemReferences();
        return _workspaceLayers
            .OrderBy(layer => layer.Order)
            .Where(layer => !IsUnusedDefaultGuideLayer(layer))
            .Select(WorkspaceLayerData.FromWorkspaceLayer)
            .ToList();
    }

    private void LoadSerializableLayerData(IEnumerable<WorkspaceLayerData>? layerData)
    {
        _workspaceLayers.Clear();
        if (layerData is not null)
        {
            foreach (var data in layerData)
            {
                var layer = data.ToWorkspaceLayer();
                // A repeated id gets a fresh GUID in N format (32 hex digits, no hyphens). Items
                // naming that id keep pointing at the first layer that has it.
                if (_workspaceLayers.Any(existing => string.Equals(existing.Id, layer.Id, StringComparison.Ordinal)))
                    layer.Id = Guid.NewGuid().ToString("N");
                _workspaceLayers.Add(layer);
            }
        }
        EnsureDefaultWorkspaceLayers();
    }

    private WorkspaceLayer? GetSelectedWorkspaceLayer()
    {
        // When the stored selection is invalid or an unused guide layer, the first listed layer by
        // order is stored instead; the result is null if there is none.
        EnsureDefaultWorkspaceLayers();
        var layer = GetLayerById(_selectedLayerId);
        if (layer is not null && !IsUnusedDefaultGuideLayer(layer)) return layer;

        layer = _workspaceLayers.OrderBy(layer => layer.Order).FirstOrDefault(layer => !IsUnusedDefaultGuideLayer(layer));
        _selectedLayerId = layer?.Id;
        return layer;
    }

    private void SelectWorkspaceLayer(string layerId)
    {
        // Unknown ids are ignored. Choosing the construction layer turns construction mode on
        // instead of selecting the layer.
        if (!_workspaceLayers.Any(layer => string.Equals(layer.Id, layerId, StringComparison.Ordinal))) return;
        if (IsConstructionWorkspaceLayer(layerId)) { SetConstructionMode(true); return; }
        // While in construction mode, the chosen layer is only recorded as the return target
        // before leaving the mode, and the status update below is skipped.
        if (_constructionModeEnabled)
        {
            _constructionPreviousLayerId = layerId;
            SetConstructionMode(false);
            return;
        }
        _selectedLayerId = layerId;
        UpdateOperationPanelUI();
        var selected = GetLayerById(layerId);
        UpdateStatus(Loc.F("Status.053", $"Layer attivo: {GetWorkspaceLayerDisplayName(selected)}."));
    }

    private void QueueLayerRowsPanelRefresh()
    {
        // Repeated requests collapse into one callback, and nothing is queued once dispatcher
        // shutdown has begun. The flag is cleared inside the callback before refreshing, so calls
        // made during the refresh can queue again.
        if (_layerRowsPanelRefreshQueued || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        _layerRowsPanelRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _layerRowsPanelRefreshQueued = false;
            if (IsLoaded && LayerRowsPanel is not null) RefreshLayerRowsPanel();
        }), System.Windows.Threading.DispatcherPriority.DataBind);
    }

    private void RefreshLayerRowsPanel()
    {
        // Every refresh runs the full normalization, so rebuilding the panel can change layers,
        // the selection and item references.
        if (!IsLoaded || LayerRowsPanel is null) return;
        NormalizeLayersAndItemReferences();
        // The flag stays set for the whole rebuild and is cleared in finally even if creating a
        // row throws.
        _isUpdatingLayerPanel = true;
        try
        {
            LayerRowsPanel.Children.Clear();
            var selected = GetSelectedWorkspaceLayer();
            if (SelectedLayerNameTextBlock is not null)
                SelectedLayerNameTextBlock.Text = selected is null ? Loc.K("LayerPanel.NoActiveLayer") : Loc.F("Dynamic.086", $"Layer attivo: {GetWorkspaceLayerDisplayName(selected)}");

            // Delete is disabled with a single layer, on the construction layer, and on the
            // default image layer.
            if (DeleteLayerButton is not null)
                DeleteLayerButton.IsEnabled = selected is not null && _workspaceLayers.Count > 1 && !IsConstructionWorkspaceLayer(selected.Id) && !string.Equals(selected.Id, DefaultImageLayerId, StringComparison.Ordinal);
            if (DuplicateLayerButton is not null)
                DuplicateLayerButton.IsEnabled = selected is not null && !IsConstructionWorkspaceLayer(selected.Id);
            if (ShowAllLayersButton is not null)
                ShowAllLayersButton.IsEnabled = _workspaceLayers.Any(layer => !IsUnusedDefaultGuideLayer(layer) && !layer.IsVisible);

            foreach (var layer in _workspaceLayers.OrderBy(layer => layer.Order).Where(layer => !IsUnusedDefaultGuideLayer(layer)))
                LayerRowsPanel.Children.Add(CreateLayerRow(layer));
        }
        finally
        {
            _isUpdatingLayerPanel = false;
        }
    }

    private bool IsLightThemeActive()
    {
        if (TryFindResource("WindowBackgroundBrush") is System.Windows.Media.SolidColorBrush bg)
        {
            var c = bg.Color;
            // This uses the BT.601 luma weights with integer division. For example, #202020 gives
            // 32, which is dark, and #F0F0F0 gives 240, which is light. A missing or non-solid
            // resource falls back to the saved theme preference.
            return (299 * c.R + 587 * c.G + 114 * c.B) / 1000 > 128;
        }
        return _uiPreferences.Theme == ThemeMode.Light;
    }

    private System.Windows.Media.SolidColorBrush ThemeBrush(System.Windows.Media.Color lightColor, System.Windows.Media.Color darkColor)
        => new(IsLightThemeActive() ? lightColor : darkColor);

    /// <summary>
    /// A resource found under the key is used when it is a Brush; otherwise a new solid brush is
    /// built from the fallback colors for the current theme.
    /// </summary>
    private System.Windows.Media.Brush ThemeResourceBrush(string key, System.Windows.Media.Color fallbackLight, System.Windows.Media.Color fallbackDark)
        => TryFindResource(key) as System.Windows.Media.Brush ?? ThemeBrush(fallbackLight, fallbackDark);

}
