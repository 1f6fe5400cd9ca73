/*
 * Two unrelated jobs live here: SHA256 checks on downloaded update packages, and virtual workspace
 * sheets. The live canvas holds the active sheet plus a shared list of floating items. Storing
 * splits the canvas into linked packing units and files each unit under the active sheet or the
 * floating list, depending on where its centre falls relative to the machine bed. Loading rebuilds
 * the canvas from clones of one sheet plus the floating items. A coalesced dispatcher callback
 * stores and redraws the preview strip after edits, and project save and restore go through the
 * serializable data types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Mitania.Licensing;
using WpfPoint = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blank or null input means no expected hash and yields an empty string. Anything else
        /// must be exactly 64 hex characters once spaces are removed, or an exception is thrown.
        /// Spaces anywhere are dropped, so a hash pasted in groups of eight is accepted. The result
        /// is uppercase so it matches ComputeFileSha256's output.
        /// </summary>
        private static string NormalizeSha256(string value)
        {
            var normalized = (value ?? string.Empty).Trim().Replace(" ", string.Empty);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            if (normalized.Length != 64)
            {
                throw new InvalidOperationException("Il manifest contiene uno SHA256 non valido. Servono 64 caratteri esadecimali.");
            }

            if (normalized.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidOperationException("Il manifest contiene uno SHA256 non valido. Sono ammessi solo caratteri esadecimali.");
            }

            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Hashes the whole file as a stream. The result is 64 uppercase hex characters, because
        /// Convert.ToHexString emits uppercase.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            return Convert.ToHexString(sha256.ComputeHash(stream));
        }

        /// <summary>
        /// The expected value is normalized before hashing, so a malformed manifest hash throws
        /// before the file is read. An empty expected value skips the comparison. On a mismatch the
        /// package path is forgotten, the file is deleted where possible, and an exception carries
        /// both hashes.
        /// </summary>
        private void VerifyPackageSha256OrThrow(string packagePath, string expectedSha256)
        {
            var normalizedExpected = NormalizeSha256(expectedSha256);
            var computed = ComputeFileSha256(packagePath);
            // The computed hash is recorded even when the comparison below then fails or is
            // skipped.
            _appConfig.Update.LastDownloadedPackageSha256 = computed;

            if (string.IsNullOrWhiteSpace(normalizedExpected))
            {
                return;
            }

            if (!string.Equals(computed, normalizedExpected, StringComparison.OrdinalIgnoreCase))
            {
                // Clearing the stored path first means the config no longer points at the package
                // even if the delete below fails.
                _appConfig.Update.LastDownloadedPackagePath = string.Empty;
                try
                {
                    if (File.Exists(packagePath))
                    {
                        File.Delete(packagePath);
                    }
                }
                catch
                {
                    // Best effort cleanup only.
                }

                throw new InvalidOperationException(
                    $"Verifica SHA256 fallita.\n\nAtteso: {normalizedExpected}\nCalcolato: {computed}\n\nIl pacchetto è stato scartato per evitare installazioni non integre o manomesse.");
            }
        }

        /// <summary>
        /// Building the sheets automatically currently means only storing the active sheet and
        /// refreshing the previews.
        /// </summary>
        private void QueueVirtualWorkspaceSheetAutoBuild()
        {
            QueueVirtualWorkspaceSheetPreviewRefresh();
        }

        /// <summary>
        /// Coalesces bursts of edits into one store and redraw. Nothing is queued while sheets are
        /// disabled, or while a sheet load is replacing the canvas, because storing then would
        /// capture a half-built workspace.
        /// </summary>
        private void QueueVirtualWorkspaceSheetPreviewRefresh()
        {
            if (!_virtualWorkspaceSheetsEnabled || _virtualWorkspaceSheetOperationActive)
            {
                return;
            }

            if (_virtualWorkspaceSheetPreviewQueued)
            {
                return;
            }

            // The flag stays set until the callback runs, so later calls in the same burst return
            // at the check above.
            _virtualWorkspaceSheetPreviewQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is reset before the work rather than after, so an edit made while the
                // callback runs can queue a fresh refresh.
                _virtualWorkspaceSheetPreviewQueued = false;
                StoreActiveVirtualWorkspaceSheetFromCurrentItems();
                RefreshVirtualWorkspaceSheetPreviewStrip();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// The number in the name is the index exactly as passed, so the caller decides whether
        /// numbering starts at 0 or 1.
        /// </summary>
        private VirtualWorkspaceSheet CreateVirtualWorkspaceSheet(int index)
        {
            return new VirtualWorkspaceSheet
            {
                Name = $"Foglio {index}",
                Items = new List<WorkspaceItem>()
            };
        }

        /// <summary>
        /// Union-find over item Ids groups items that must stay on the same sheet. Links come from
        /// shared compound-group Ids, shared object-group Ids, slot anchors, slot items inside
        /// panels, and shapes fully inside other shapes. Each resulting unit carries its items in
        /// source order, its earliest source index and the union of its bounds. Ids must be unique,
        /// because ToDictionary throws on a duplicate key.
        /// </summary>
        private List<VirtualSheetPackingUnit> BuildVirtualSheetPackingUnits(IReadOnlyList<WorkspaceItem> sourceItems)
        {
            // Every Id starts as its own root, which makes every item a singleton unit until
            // something links it.
            var parent = sourceItems.ToDictionary(item => item.Id, item => item.Id, StringComparer.Ordinal);
            var itemById = sourceItems.ToDictionary(item => item.Id, item => item, StringComparer.Ordinal);

            // Ids absent from the map count as their own root. Path compression rewrites each
            // visited entry to point at the root, so later lookups are shorter.
            string FindRoot(string id)
            {
                if (!parent.TryGetValue(id, out var currentParent) || string.Equals(currentParent, id, StringComparison.Ordinal))
                {
                    return id;
                }

                var root = FindRoot(currentParent);
                parent[id] = root;
                return root;
            }

            // The second root is hung under the first. Ids that already share a root are left
            // alone, which keeps cycles out of the map.
            void Union(string firstId, string secondId)
            {
                var firstRoot = FindRoot(firstId);
                var secondRoot = FindRoot(secondId);
                if (!string.Equals(firstRoot, secondRoot, StringComparison.Ordinal))
                {
                    parent[secondRoot] = firstRoot;
                }
            }

            // Every member of a compound group is linked to the group's first item, which puts the
            // whole group under one root.
            foreach (var group in sourceItems
                         .Where(item => !string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId))
                         .GroupBy(item => item.BooleanCompoundGroupId, StringComparer.Ordinal))
            {
                var first = group.FirstOrDefault();
                if (first == null)
                {
                    continue;
                }

                foreach (var item in group.Skip(1))
                {
                    Union(first.Id, item.Id);
                }
            }

            foreach (var group in sourceItems
                         .Where(item => !string.IsNullOrWhiteSpace(item.ObjectGroupId))
                         .GroupBy(item => item.ObjectGroupId, StringComparer.Ordinal))
            {
                var first = group.FirstOrDefault();
                if (first == null)
                {
                    continue;
                }

                foreach (var item in group.Skip(1))
                {
                    Union(first.Id, item.Id);
                }
            }

            foreach (var item in sourceItems)
            {
                // A slot item is tied to its anchor only when the anchor is in the same source
                // list, so a dangling anchor Id is ignored.
                if (item.IsSlotItem && !string.IsNullOrWhiteSpace(item.SlotAnchorItemId) && itemById.ContainsKey(item.SlotAnchorItemId))
                {
                    Union(item.Id, item.SlotAnchorItemId);
                }
            }

            // Slot items must move with the panel that contains them, so the
            // panel and its slots never end up on two different sheets.
            foreach (var item in sourceItems)
            {
                // Items that merely carry a slot group Id also qualify here. This pass uses the
                // looser centre-inside test.
                if (item.IsSlotItem || !string.IsNullOrWhiteSpace(item.SlotGroupId))
                {
                    var containingPanel = FindSmallestContainingPanel(item, sourceItems);
                    if (containingPanel != null)
                    {
                        Union(item.Id, containingPanel.Id);
                    }
                }
            }

            // Broader fallback: shapes fully contained inside another selectable
            // shape are also treated as part of that shape's visual bounds. This
            // keeps circles/squares/labels with their host panel when the user
            // did not create an explicit group or dovetail slot.
            foreach (var item in sourceItems.Where(item => !item.IsSlotItem && string.IsNullOrWhiteSpace(item.SlotGroupId)))
            {
                // Full containment means both the top-left and bottom-right corners lie inside the
                // candidate's slightly inflated rectangle. A shape that only overlaps a panel's
                // edge therefore stays independent.
                var containingPanel = FindSmallestContainingPanel(item, sourceItems, requireFullContainment: true);
                if (containingPanel != null)
                {
                    Union(item.Id, containingPanel.Id);
                }
            }

            var unitsByRoot = new Dictionary<string, VirtualSheetPackingUnit>(StringComparer.Ordinal);
            for (var index = 0; index < sourceItems.Count; index++)
            {
                var item = sourceItems[index];
                // The root is resolved only after every union has been made, so all items of one
                // component map to the same key.
                var root = FindRoot(item.Id);
                if (!unitsByRoot.TryGetValue(root, out var unit))
                {
                    unit = new VirtualSheetPackingUnit();
                    unitsByRoot[root] = unit;
                }

                unit.Items.Add(item);
                // Keeps the smallest source index seen, so callers can order units by where their
                // first item appeared.
                unit.FirstSourceIndex = Math.Min(unit.FirstSourceIndex, index);
                var bounds = GetItemBounds(item);
                // The first item with bounds seeds the unit's rectangle, because a union with
                // Rect.Empty would not give a usable starting value.
                if (unit.Bounds.IsEmpty)
                {
                    unit.Bounds = bounds;
                }
                else
                {
                    unit.Bounds.Union(bounds);
                }
            }

            return unitsByRoot.Values.ToList();
        }

        /// <summary>
        /// Finds the smallest-area panel that holds the child. By default the child's centre must
        /// lie inside the panel; with requireFullContainment its corners must. Lines, text, images,
        /// slot items and shapes with empty bounds are never hosts. Example: a 10x10 child inside
        /// both a 30x30 and a 100x100 panel picks the 30x30 one, since 900 is less than 10000.
        /// </summary>
        private WorkspaceItem? FindSmallestContainingPanel(WorkspaceItem child, IReadOnlyList<WorkspaceItem> sourceItems, bool requireFullContainment = false)
        {
            var childBounds = GetItemBounds(child);
            if (childBounds.IsEmpty)
            {
                return null;
            }

            var childCenter = new WpfPoint(
                childBounds.Left + childBounds.Width / 2.0,
                childBounds.Top + childBounds.Height / 2.0);
            var childTopLeft = new WpfPoint(childBounds.Left, childBounds.Top);
            var childBottomRight = new WpfPoint(childBounds.Right, childBounds.Bottom);

            // Area is floored at 0.001, so a zero-height or zero-width child still compares
            // sensibly against candidates.
            var childArea = Math.Max(0.001, childBounds.Width * childBounds.Height);
            WorkspaceItem? bestPanel = null;
            var bestArea = double.MaxValue;
            foreach (var candidate in sourceItems)
            {
                if (ReferenceEquals(candidate, child) ||
                    candidate.IsSlotItem ||
                    candidate.Kind == WorkspaceItemKind.Line ||
                    candidate.Kind == WorkspaceItemKind.Text ||
                    candidate.Kind == WorkspaceItemKind.Image)
                {
                    continue;
                }

                var candidateBounds = GetItemBounds(candidate);
                if (candidateBounds.IsEmpty)
                {
                    continue;
                }

                var expanded = candidateBounds;
                // 0.8 units of tolerance on every side, so a child that touches or slightly
                // crosses a panel edge still counts as inside.
                expanded.Inflate(0.8, 0.8);
                var insideCenter = expanded.Contains(childCenter);
                var insideCorners = requireFullContainment && expanded.Contains(childTopLeft) && expanded.Contains(childBottomRight);
                if (!requireFullContainment ? !insideCenter : !insideCorners)
                {
                    continue;
                }

                var candidateArea = Math.Max(0.001, candidateBounds.Width * candidateBounds.Height);
                // The candidate must be strictly larger than the child. Two same-sized overlapping
                // shapes therefore never host each other and cannot chain into one unit by that
                // route alone.
                if (candidateArea <= childArea + 0.001)
                {
                    continue;
                }

                if (candidateArea < bestArea)
                {
                    bestArea = candidateArea;
                    bestPanel = candidate;
                }
            }

            return bestPanel;
        }

        /// <summary>
        /// Unions the bounds of all items and skips empty ones. Returns Rect.Empty for an empty
        /// list or when every item has empty bounds.
        /// </summary>
        private Rect GetVirtualWorkspaceItemsBounds(IReadOnlyList<WorkspaceItem> items)
        {
            var result = Rect.Empty;
            foreach (var item in items)
            {
                var bounds = GetItemBounds(item);
                if (bounds.IsEmpty)
                {
                    continue;
                }

                if (result.IsEmpty)
                {
                    result = bounds;
                }
                else
                {
                    result.Union(bounds);
                }
            }

            return result;
        }

        /// <summary>
        /// The bed starts at the origin and uses the configured machine size. Each axis falls back
        /// to 400 on its own when it is not a finite positive number. Example: a size of (0, 300)
        /// gives a 400x300 rectangle.
        /// </summary>
        private Rect GetVirtualWorkspaceSheetGridBounds()
        {
            var machineArea = GetConfiguredMachineArea();
            var width = machineArea.Item1;
            var height = machineArea.Item2;
            width = IsFinitePositive(width) ? width : 400.0;
            height = IsFinitePositive(height) ? height : 400.0;
            return new Rect(0, 0, width, height);
        }

        private bool IsVirtualWorkspaceItemOnActiveGrid(WorkspaceItem item)
        {
            return IsVirtualWorkspaceBoundsOnActiveGrid(GetItemBounds(item));
        }

        private bool IsVirtualWorkspaceBoundsOnActiveGrid(Rect bounds)
        {
            // Empty or degenerate bounds, under 0.001 in either dimension, are kept on the active
            // sheet instead of being pushed to the floating list.
            if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
            {
                return true;
            }

            var grid = GetVirtualWorkspaceSheetGridBounds();
            // 0.25 units of slack, so a centre lying exactly on the bed edge still counts as
            // inside.
            grid.Inflate(0.25, 0.25);
            var representativePoint = new WpfPoint(
                bounds.Left + bounds.Width * 0.5,
                bounds.Top + bounds.Height * 0.5);

            // The active bed is an X/Y-only rectangle: an item belongs to the
            // active sheet when its center lies inside that rectangle.
            return grid.Contains(representativePoint);
        }

        /// <summary>
        /// Classification works per unit, so grouped items always land in the same list. Units are
        /// ordered by their first source index to keep the original item order roughly stable.
        /// Items are cloned, so stored lists never share instances with the live canvas. Example:
        /// on a 400-wide bed, a unit spanning X 390 to 420 has its centre at 405, past 400.25, so
        /// it goes to the floating list.
        /// </summary>
        private void SplitCurrentWorkspaceForVirtualSheetStorage(out List<WorkspaceItem> gridItems, out List<WorkspaceItem> floatingItems)
        {
            gridItems = new List<WorkspaceItem>();
            floatingItems = new List<WorkspaceItem>();
            var units = BuildVirtualSheetPackingUnits(_workspaceItems)
                .OrderBy(unit => unit.FirstSourceIndex)
                .ToList();
            foreach (var unit in units)
            {
                var targetList = IsVirtualWorkspaceBoundsOnActiveGrid(unit.Bounds)
                    ? gridItems
                    : floatingItems;
                foreach (var item in unit.Items)
                {
                    targetList.Add(item.Clone());
                }
            }
        }

        /// <summary>
        /// With sheets off every item reaches output. With sheets on the test is per item, by that
        /// item's own centre, not per packing unit.
        /// </summary>
        private bool IsVirtualWorkspaceItemOutputEligible(WorkspaceItem item)
        {
            return !_virtualWorkspaceSheetsEnabled || IsVirtualWorkspaceItemOnActiveGrid(item);
        }

        /// <summary>
        /// Overwrites the active sheet's items and replaces the whole floating list with the
        /// current split. An out-of-range active index makes this a no-op.
        /// </summary>
        private void StoreActiveVirtualWorkspaceSheetFromCurrentItems()
        {
            if (!_virtualWorkspaceSheetsEnabled || _activeVirtualWorkspaceSheetIndex < 0 || _activeVirtualWorkspaceSheetIndex >= _virtualWorkspaceSheets.Count)
            {
                return;
            }

            SplitCurrentWorkspaceForVirtualSheetStorage(out var gridItems, out var floatingItems);
            _virtualWorkspaceSheets[_activeVirtualWorkspaceSheetIndex].Items = gridItems;
            _virtualWorkspaceFloatingItems.Clear();
            _virtualWorkspaceFloatingItems.AddRange(floatingItems);
        }

        /// <summary>
        /// Rebuilds the canvas from one sheet plus the floating items. The operation flag blocks
        /// queued preview stores while the canvas is torn down and refilled, and the finally block
        /// clears it even if a step throws. The caller must store the current sheet first, or its
        /// unsaved edits are lost.
        /// </summary>
        private void LoadVirtualWorkspaceSheetIntoMainWorkspace(int sheetIndex, bool fitView)
        {
            if (sheetIndex < 0 || sheetIndex >= _virtualWorkspaceSheets.Count)
            {
                return;
            }

            _virtualWorkspaceSheetOperationActive = true;
            try
            {
                ClearCamPreviewOverlay();
                SelectItem(null);
                // Visuals are taken off the canvas before the item collections are cleared,
                // because afterwards there is no list left to find them through.
                foreach (var item in _workspaceItems.ToList())
                {
                    if (item.Visual != null)
                    {
                        WorkspaceCanvas.Children.Remove(item.Visual);
                    }
                }

                _workspaceItems.Clear();
                _selectedItems.Clear();
                _selectedItem = null;
                // The new index is set before items are added, so anything that reads the active
                // index during the rebuild sees the target sheet.
                _activeVirtualWorkspaceSheetIndex = sheetIndex;

                // Restore the active sheet grid first and reattach the live
                // floating composition.
                var loadedIds = new HashSet<string>(StringComparer.Ordinal);
                // Sheet items come before floating items, so when an Id appears in both, the
                // sheet's copy wins and the floating duplicate is skipped.
                var sheetItems = _virtualWorkspaceSheets[sheetIndex].Items
                    .Concat(_virtualWorkspaceFloatingItems)
                    .ToList();
                foreach (var sourceItem in sheetItems)
                {
                    if (!loadedIds.Add(sourceItem.Id))
                    {
                        continue;
                    }

                    // Clones keep the stored sheet independent of the live, editable items.
                    var clone = sourceItem.Clone();
                    AddWorkspaceItem(clone);
                }

                // References, constraints and overlays are rebuilt only after every item exists,
                // since constraints may point at any item in the loaded set.
                NormalizeLayersAndItemReferences();
                ApplyAllPermanentDistanceConstraints(false);
                ApplyAllPermanentConstructionLineAttachments(false);
                ApplyAllPermanentConstructionGeometricConstraints(false);
                ApplyAllPermanentConstructionParametricConstraints(false);
                ApplyAllPermanentConstructionPoints(false);
                RedrawPinnedMeasurements();
                UpdateOperationPanelUI();
                QueueSkiaWorkspaceRenderRefresh();
                RefreshSelectionVisuals();
                RefreshLaserPreviewDiagnostics();
                RefreshCamPreviewOverlayFromCurrentWorkspace();
                if (fitView)
                {
                    FitWorkspaceToView();
                }
                else
                {
                    ClampWorkspacePan();
                }
            }
            finally
            {
                _virtualWorkspaceSheetOperationActive = false;
            }

            // Runs after the flag is cleared, and highlights the newly loaded sheet in the strip.
            RefreshVirtualWorkspaceSheetPreviewStrip();
            ScrollVirtualSheetsPreviewToIndex(sheetIndex);
        }

        /// <summary>
        /// Saves the live canvas into the current sheet before loading the target. Selecting the
        /// already active sheet does nothing.
        /// </summary>
        private void SwitchVirtualWorkspaceSheet(int sheetIndex)
        {
            if (!_virtualWorkspaceSheetsEnabled || sheetIndex < 0 || sheetIndex >= _virtualWorkspaceSheets.Count || sheetIndex == _activeVirtualWorkspaceSheetIndex)
            {
                return;
            }

            StoreActiveVirtualWorkspaceSheetFromCurrentItems();
            LoadVirtualWorkspaceSheetIntoMainWorkspace(sheetIndex, fitView: true);
            UpdateStatus(Loc.F("Status.039", $"Foglio attivo: {_virtualWorkspaceSheets[sheetIndex].Name}. Il laser userà questo e basta, niente spedizioni punitive sulle anteprime."));
        }

        /// <summary>
        /// Returns to the single-canvas state with no stored sheets, the index reset to 0 and the
        /// strip panel no longer user-hidden.
        /// </summary>
        private void ClearVirtualWorkspaceSheets()
        {
            _virtualWorkspaceSheets.Clear();
            _virtualWorkspaceFloatingItems.Clear();
            _virtualWorkspaceSheetsEnabled = false;
            _activeVirtualWorkspaceSheetIndex = 0;
            _virtualWorkspaceSheetsPanelHiddenByUser = false;
            RefreshVirtualWorkspaceSheetPreviewStrip();
        }

        /// <summary>
        /// Rebuilds sheets from project data without touching the live canvas. Unnamed sheets get a
        /// 1-based name by position, and a name starting with "Piastra " in any case keeps its
        /// suffix under the "Foglio " prefix, so "piastra 3" becomes "Foglio 3". Null item lists
        /// become empty sheets.
        /// </summary>
        private void RestoreVirtualWorkspaceSheetsFromProject(IReadOnlyList<WorkspaceVirtualSheetData>? sheetData, int activeIndex, IReadOnlyList<WorkspaceItemData>? floatingItemData = null)
        {
            _virtualWorkspaceSheets.Clear();
            _virtualWorkspaceFloatingItems.Clear();
            _virtualWorkspaceSheetsEnabled = false;
            _activeVirtualWorkspaceSheetIndex = 0;
            _virtualWorkspaceSheetsPanelHiddenByUser = false;

            if (sheetData == null || sheetData.Count <= 0)
            {
                RefreshVirtualWorkspaceSheetPreviewStrip();
                return;
            }

            foreach (var data in sheetData)
            {
                var items = data.Items?.Select(itemData => itemData.ToWorkspaceItem()).ToList() ?? new List<WorkspaceItem>();
                var name = string.IsNullOrWhiteSpace(data.Name) ? $"Foglio {_virtualWorkspaceSheets.Count + 1}" : data.Name.Trim();
                if (name.StartsWith("Piastra ", StringComparison.OrdinalIgnoreCase))
                {
                    name = "Foglio " + name.Substring("Piastra ".Length).Trim();
                }

                _virtualWorkspaceSheets.Add(new VirtualWorkspaceSheet
                {
                    Name = name,
                    Items = items
                });
            }

            _virtualWorkspaceFloatingItems.Clear();
            if (floatingItemData != null)
            {
                foreach (var itemData in floatingItemData)
                {
                    _virtualWorkspaceFloatingItems.Add(itemData.ToWorkspaceItem());
                }
            }

            // A single saved sheet leaves the feature disabled, although that sheet stays in the
            // list. The active index is clamped into range, so a stale value of 9 with three
            // sheets becomes 2.
            _virtualWorkspaceSheetsEnabled = _virtualWorkspaceSheets.Count > 1;
            _activeVirtualWorkspaceSheetIndex = Math.Clamp(activeIndex, 0, Math.Max(0, _virtualWorkspaceSheets.Count - 1));
            RefreshVirtualWorkspaceSheetPreviewStrip();
        }

        /// <summary>
        /// Single-sheet or disabled states save as an empty list, matching the restore rule that
        /// needs more than one sheet to enable. The live canvas is stored first, so the active
        /// sheet is saved with its latest edits.
        /// </summary>
        private List<WorkspaceVirtualSheetData> CreateSerializableVirtualWorkspaceSheetData()
        {
            if (!_virtualWorkspaceSheetsEnabled || _virtualWorkspaceSheets.Count <= 1)
            {
                return new List<WorkspaceVirtualSheetData>();
            }

            StoreActiveVirtualWorkspaceSheetFromCurrentItems();
            return _virtualWorkspaceSheets
                .Select(sheet => new WorkspaceVirtualSheetData
                {
                    Name = sheet.Name,
                    Items = sheet.Items.Select(WorkspaceItemData.FromWorkspaceItem).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Uses the same guard as the sheet data and stores first too, so it can be called before
        /// or after the sheet data method.
        /// </summary>
        private List<WorkspaceItemData> CreateSerializableVirtualWorkspaceFloatingItemData()
        {
            if (!_virtualWorkspaceSheetsEnabled || _virtualWorkspaceSheets.Count <= 1)
            {
                return new List<WorkspaceItemData>();
            }

            StoreActiveVirtualWorkspaceSheetFromCurrentItems();
            return _virtualWorkspaceFloatingItems
                .Select(WorkspaceItemData.FromWorkspaceItem)
                .ToList();
        }

        /// <summary>
        /// Returns early when the strip controls do not exist yet. Hides and empties the strip when
        /// the feature is unavailable or there is at most one sheet. Otherwise it rebuilds one card
        /// per sheet in list order, so card positions match sheet indexes.
        /// </summary>
        private void RefreshVirtualWorkspaceSheetPreviewStrip()
        {
            if (VirtualSheetsHostBorder == null || VirtualSheetsPreviewPanel == null)
            {
                return;
            }

            if (!IsProFeatureAvailable(ProductFeature.VirtualSheets))
            {
                VirtualSheetsHostBorder.Visibility = Visibility.Collapsed;
                VirtualSheetsPreviewPanel.Children.Clear();
                return;
            }

            VirtualSheetsPreviewPanel.Children.Clear();
            if (!_virtualWorkspaceSheetsEnabled || _virtualWorkspaceSheets.Count <= 1)
            {
                VirtualSheetsHostBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // The user's close choice only hides the border. The cards are still rebuilt, so
            // reopening shows current data.
            VirtualSheetsHostBorder.Visibility = _virtualWorkspaceSheetsPanelHiddenByUser ? Visibility.Collapsed : Visibility.Visible;
            if (VirtualSheetsTitleTextBlock != null)
            {
                VirtualSheetsTitleTextBlock.Text = Loc.F("Direct.014", $"Fogli virtuali · {_virtualWorkspaceSheets.Count}");
            }
            for (var index = 0; index < _virtualWorkspaceSheets.Count; index++)
            {
                VirtualSheetsPreviewPanel.Children.Add(CreateVirtualWorkspaceSheetPreviewCard(index));
            }
        }

        private void VirtualSheetsPreviousButton_Click(object sender, RoutedEventArgs e)
        {
            // Fixed step of 170 units per click.
            ScrollVirtualSheetsPreviewBy(-170.0);
        }

        private void VirtualSheetsNextButton_Click(object sender, RoutedEventArgs e)
        {
            ScrollVirtualSheetsPreviewBy(170.0);
        }

        /// <summary>
        /// Only acts when the strip can actually scroll. Ctrl+wheel is passed on untouched. The
        /// step is 1.25 times the wheel delta, clamped to 80..220, so a standard 120 notch moves
        /// 150. Wheeling up (positive delta) moves left.
        /// </summary>
        private void VirtualSheetsPreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer viewer || viewer.ScrollableWidth <= 0)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                return;
            }

            var delta = Math.Max(80, Math.Min(220, Math.Abs(e.Delta) * 1.25));
            ScrollVirtualSheetsPreviewBy(e.Delta > 0 ? -delta : delta);
            e.Handled = true;
        }

        private void VirtualSheetsPreviewScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:
                    ScrollVirtualSheetsPreviewBy(-170.0);
                    e.Handled = true;
                    break;
                case Key.Right:
                    ScrollVirtualSheetsPreviewBy(170.0);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    // A page is one viewport width. The 340 fallback only matters for the
                    // expression itself, because the scroll helper returns when the viewer is
                    // null.
                    ScrollVirtualSheetsPreviewBy(-(VirtualSheetsPreviewScrollViewer?.ViewportWidth ?? 340.0));
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    ScrollVirtualSheetsPreviewBy(VirtualSheetsPreviewScrollViewer?.ViewportWidth ?? 340.0);
                    e.Handled = true;
                    break;
                case Key.Home:
                    VirtualSheetsPreviewScrollViewer?.ScrollToLeftEnd();
                    e.Handled = true;
                    break;
                case Key.End:
                    VirtualSheetsPreviewScrollViewer?.ScrollToRightEnd();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Clicking gives the viewer keyboard focus, so the arrow, page and Home/End handler
        /// receives keys afterwards.
        /// </summary>
        private void VirtualSheetsPreviewScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ScrollViewer viewer)
            {
                return;
            }

            if (!viewer.IsKeyboardFocusWithin)
            {
                viewer.Focus();
            }
        }

        /// <summary>
        /// The new offset is clamped to 0..ScrollableWidth, so repeated clicks at either end stay
        /// put.
        /// </summary>
        private void ScrollVirtualSheetsPreviewBy(double delta)
        {
            if (VirtualSheetsPreviewScrollViewer == null)
            {
                return;
            }

            var maxOffset = Math.Max(0, VirtualSheetsPreviewScrollViewer.ScrollableWidth);
            var newOffset = Math.Clamp(VirtualSheetsPreviewScrollViewer.HorizontalOffset + delta, 0, maxOffset);
            VirtualSheetsPreviewScrollViewer.ScrollToHorizontalOffset(newOffset);
        }

        /// <summary>
        /// Relies on the strip holding one card per sheet in order. The call is deferred to Loaded
        /// priority so freshly rebuilt cards have been laid out before they are scrolled into view.
        /// </summary>
        private void ScrollVirtualSheetsPreviewToIndex(int sheetIndex)
        {
            if (VirtualSheetsPreviewPanel == null || sheetIndex < 0 || sheetIndex >= VirtualSheetsPreviewPanel.Children.Count)
            {
                return;
            }

            if (VirtualSheetsPreviewPanel.Children[sheetIndex] is FrameworkElement element)
            {
                Dispatcher.BeginInvoke(new Action(element.BringIntoView), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Checks the feature gate, then makes sure manual sheets exist and un-hides the strip.
        /// When sheets were just opened and there are at least two, it loads index 1, the second
        /// sheet, so the user continues on an empty sheet. Otherwise it only redraws the strip.
        /// </summary>
        private void VirtualSheetsToolbarButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeatureAvailable(ProductFeature.VirtualSheets, "Fogli virtuali"))
            {
                return;
            }

            var opened = EnsureManualVirtualWorkspaceSheetsAvailable();
            _virtualWorkspaceSheetsPanelHiddenByUser = false;
            if (opened && _virtualWorkspaceSheets.Count > 1)
            {
                LoadVirtualWorkspaceSheetIntoMainWorkspace(1, fitView: true);
                UpdateStatus("Fogli virtuali avviati: Foglio 1 salvato, Foglio 2 vuoto pronto per altri pezzi. Il laser vede solo quello attivo, come dovrebbe fare un oggetto con un minimo di educazione.");
            }
            else
            {
                RefreshVirtualWorkspaceSheetPreviewStrip();
                UpdateStatus("Fogli virtuali aperti. Il laser lavora sempre e solo sul foglio attivo, non sulle anteprime decorative da acquario.");
            }
        }

        /// <summary>
        /// Only hides the strip. Sheets stay enabled, and the toolbar button, a clear or a project
        /// restore resets the flag.
        /// </summary>
        private void VirtualSheetsCloseButton_Click(object sender, RoutedEventArgs e)
        {
            _virtualWorkspaceSheetsPanelHiddenByUser = true;
            RefreshVirtualWorkspaceSheetPreviewStrip();
            e.Handled = true;
        }
    }

}
