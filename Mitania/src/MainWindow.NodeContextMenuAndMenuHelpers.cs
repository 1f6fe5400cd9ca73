/*
 * Builds the workspace right-click menus and runs a few of their actions. One part adds per-item
 * action submenus for a single selected object. Another builds node-editing menus whose title and
 * entries depend on what lies under the cursor. PrepareNodeContextTarget must run before
 * CreateNodeContextMenu: it updates the shared _selectedNodeIndices, _activeNodeIndex and the
 * selected Bezier segment, and returns the target kind the menu is built for, while the menu's
 * enabled states read those same fields. Small helpers create localized, styled items, and the
 * duplicate, z-order and operation actions each save an undo state before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mitania.Licensing;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Clipboard = System.Windows.Clipboard;
using Vector = System.Windows.Vector;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using static System.Math;

namespace Mitania
{
    public partial class MainWindow
    {
        #region Context menu Adobe Illustrator-like / GRBL-like

        /// <summary>
        /// Appends the actions for one selected object to an existing menu. Object actions are
        /// always shown but are disabled when the item is locked. Kind-specific submenus are added
        /// only for Text, Polyline and Image items. Pro-only entries are left out entirely, not
        /// disabled, when IsProFeatureAvailable reports the feature as unavailable.
        /// </summary>
        private void AddSingleItemMenus(ContextMenu menu, WorkspaceItem item)
        {
            // AddSeparator does nothing on an empty menu or after another separator, so calling it
            // here never produces a leading or doubled divider.
            AddSeparator(menu);

            bool canModifyItem = !IsItemLocked(item);

            var transformMenu = CreateSubMenu("Azioni oggetto");
            AddMenuItem(transformMenu, "Offset...", OffsetTool_Click, canModifyItem);
            AddMenuItem(transformMenu, "Duplica con offset...", OpenDuplicateOffsetDialog_Click, canModifyItem);
            AddMenuItem(transformMenu, "Matrice griglia...", OpenArrayGridDialog_Click, canModifyItem);
            AddMenuItem(transformMenu, "Matrice lineare...", OpenArrayLinearDialog_Click, canModifyItem);
            menu.Items.Add(transformMenu);

            if (item.Kind == WorkspaceItemKind.Text)
            {
                var textMenu = CreateSubMenu("Testo");
                AddMenuItem(textMenu, "Converti testo in percorso", ConvertSelectedTextToPathFromContext, canModifyItem);
                if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.GeneratorFrames))
                {
                    AddMenuItem(textMenu, "Generatore cornice...", FrameGenerator_Click, canModifyItem);
                }
                AddMenuItem(textMenu, "Offset testo...", OffsetTool_Click, canModifyItem);
                // Both lock and unlock entries are always listed, but the current LockAspectRatio
                // value leaves exactly one of them enabled.
                AddMenuItem(textMenu, "Blocca proporzioni", delegate { SetSelectedItemAspectLockFromContext(true); }, canModifyItem && !item.LockAspectRatio);
                AddMenuItem(textMenu, "Sblocca proporzioni", delegate { SetSelectedItemAspectLockFromContext(false); }, canModifyItem && item.LockAspectRatio);
                menu.Items.Add(textMenu);
            }

            if (item.Kind == WorkspaceItemKind.Polyline)
            {
                var pathMenu = CreateSubMenu("Percorso / nodi");

                AddMenuItem(pathMenu, "Modifica nodi", delegate { SetCurrentTool(WorkspaceTool.Nodes); }, canModifyItem);
                // Open is enabled only on a closed path and Close only on an open one, so the pair
                // always offers the single change that applies.
                AddMenuItem(pathMenu, "Apri percorso", OpenSelectedPath_Click, canModifyItem && item.IsClosedPolyline);
                AddMenuItem(pathMenu, "Chiudi percorso", CloseSelectedPath_Click, canModifyItem && !item.IsClosedPolyline);
                AddMenuItem(pathMenu, "Inverti direzione", ReverseSelectedPath_Click, canModifyItem);
                AddMenuItem(pathMenu, "Semplifica percorso", SimplifySelectedPath_Click, canModifyItem);

                menu.Items.Add(pathMenu);
            }

            if (item.Kind == WorkspaceItemKind.Image)
            {
                // For an SVG placeholder the header reads "SVG", and the image panel and tracing
                // entries stay visible but disabled.
                var imageMenu = CreateSubMenu(item.IsSvgPlaceholder ? "SVG" : "Immagine");
                AddMenuItem(imageMenu, "Pannello immagine...", EditSelectedImageFromContext, canModifyItem && !item.IsSvgPlaceholder);
                if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ImageTracing))
                {
                    AddMenuItem(imageMenu, "Studio tracciamento...", TraceSelectedImageFromContext, canModifyItem && !item.IsSvgPlaceholder);
                }
                if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ImageMasking))
                {
                    AddSeparator(imageMenu);
                    // Apply and crop are checked against the whole current selection from
                    // GetSelectedItems, while remove and flatten are checked only against this
                    // item's own mask.
                    AddMenuItem(imageMenu, "Applica maschera", ApplyImageMask_Click, canModifyItem && CanApplyImageMask(GetSelectedItems()));
                    AddMenuItem(imageMenu, "Ritaglia con maschera", CropImageWithMask_Click, canModifyItem && CanCropImageWithMask(GetSelectedItems()));
                    AddMenuItem(imageMenu, "Rimuovi maschera", RemoveImageMask_Click, canModifyItem && HasActiveImageMask(item));
                    AddMenuItem(imageMenu, "Appiattisci maschera", FlattenImageMask_Click, canModifyItem && HasActiveImageMask(item));
                    AddSeparator(imageMenu);
                }
                AddMenuItem(imageMenu, "Blocca proporzioni", delegate { SetSelectedItemAspectLockFromContext(true); }, canModifyItem && !item.LockAspectRatio);
                AddMenuItem(imageMenu, "Sblocca proporzioni", delegate { SetSelectedItemAspectLockFromContext(false); }, canModifyItem && item.LockAspectRatio);
                menu.Items.Add(imageMenu);
            }
        }

        /// <summary>
        /// Builds the node-editing menu for the target kind that PrepareNodeContextTarget returned.
        /// It reads the shared selection state once into local flags, then fills the menu in this
        /// order: a title, the actions for that target, and a final entry that returns to the
        /// select tool.
        /// </summary>
        private ContextMenu CreateNodeContextMenu(NodeContextTargetKind target)
        {
            var menu = CreateStyledWorkspaceContextMenu();

            int selectedNodeCount = _selectedNodeIndices.Count;
            bool hasPolyline = _selectedItem?.Kind == WorkspaceItemKind.Polyline;
            // A node counts as selected only on a polyline that has at least one selected index
            // and a non-negative active index.
            bool hasSelectedNode = _selectedItem?.Kind == WorkspaceItemKind.Polyline && selectedNodeCount > 0 && _activeNodeIndex >= 0;
            bool selectedObjectHasBezierCurves = _selectedItem?.Kind == WorkspaceItemKind.Polyline && _selectedItem.BezierSegments.Count > 0;
            // A segment counts as selected only when the path has Bezier segments and
            // _selectedBezierSegmentIndex is 0 or more.
            bool hasSelectedBezierSegment = selectedObjectHasBezierCurves && _selectedBezierSegmentIndex >= 0;

            // The title shows one-based indices: active node 0 appears as "Nodo 1". A Node or
            // Segment target without a matching selection falls back to "Percorso", but the switch
            // below still picks actions by target, so those actions then appear disabled.
            string title = target switch
            {
                NodeContextTargetKind.Node when hasSelectedNode => $"Nodo {_activeNodeIndex + 1}",
                NodeContextTargetKind.Segment when hasSelectedBezierSegment => $"Segmento {_selectedBezierSegmentIndex + 1}",
                NodeContextTargetKind.MultipleNodes => $"{selectedNodeCount} nodi selezionati",
                _ => "Percorso"
            };

            // The title is a disabled, semibold item, so it reads like a heading and cannot be
            // clicked.
            menu.Items.Add(CreateDisabledTitleMenuItem(title));
            AddSeparator(menu);

            switch (target)
            {
                case NodeContextTargetKind.Node:
                    AddCompactNodeTargetActions(menu, hasPolyline, hasSelectedNode, selectedNodeCount);
                    break;

                case NodeContextTargetKind.Segment:
                    AddCompactSegmentTargetActions(menu, hasSelectedBezierSegment);
                    break;

                case NodeContextTargetKind.MultipleNodes:
                    AddCompactMultiNodeActions(menu, selectedNodeCount);
                    break;

                default:
                    AddCompactPathActions(menu, hasPolyline, selectedNodeCount);
                    break;
            }

            // AddSeparator avoids a double divider if the target section ended with one.
            AddSeparator(menu);
            AddMenuItem(menu, "Torna a selezione", SelectTool_Click);

            return menu;
        }

        /// <summary>
        /// Fills the menu for a single right-clicked node. The node-type entries need both a
        /// polyline and a selected node, and the path operations submenu is always appended last.
        /// </summary>
        private void AddCompactNodeTargetActions(ContextMenu menu, bool hasPolyline, bool hasSelectedNode, int selectedNodeCount)
        {
            var nodeTypeMenu = CreateSubMenu("Tipo nodo");
            AddMenuItem(nodeTypeMenu, "Curvo / morbido", SetSelectedBezierNodesSmooth_Click, hasPolyline && hasSelectedNode);
            AddMenuItem(nodeTypeMenu, "Angolo", SetSelectedBezierNodesCorner_Click, hasPolyline && hasSelectedNode);
            AddMenuItem(nodeTypeMenu, "Simmetrico", SetSelectedBezierNodesSymmetric_Click, hasPolyline && hasSelectedNode);
            menu.Items.Add(nodeTypeMenu);

            // The delete handler depends on the path type. Paths with Bezier segments use the
            // variant that keeps the curve, while point polylines use plain active-node removal.
            if (_selectedItem?.BezierSegments.Count > 0)
            {
                AddMenuItem(menu, "Elimina nodo", DeleteSelectedBezierNodePreserveCurve_Click, hasSelectedNode);
            }
            else
            {
                AddMenuItem(menu, "Elimina nodo", DeleteActiveNode_Click, hasSelectedNode);
            }

            // Splitting depends only on having an active node index, not on how many nodes are
            // selected.
            AddMenuItem(menu, "Spezza percorso qui", SplitSelectedPathAtNode_Click, hasPolyline && _activeNodeIndex >= 0);

            // The submenu for selected nodes is added only when two or more nodes are selected;
            // with fewer it would have nothing enabled.
            if (selectedNodeCount >= 2)
            {
                menu.Items.Add(CreateSelectedNodesOperationsMenu(selectedNodeCount));
            }

            menu.Items.Add(CreatePathOperationsMenu(hasPolyline));
        }

        /// <summary>
        /// Fills the menu for a right-clicked Bezier segment. Every segment entry is gated on the
        /// same flag, which requires Bezier segments and a segment index of 0 or more.
        /// </summary>
        private void AddCompactSegmentTargetActions(ContextMenu menu, bool hasSelectedBezierSegment)
        {
            AddMenuItem(menu, "Aggiungi nodo qui", InsertBezierNodeOnSelectedSegment_Click, hasSelectedBezierSegment);
            var segmentMenu = CreateSubMenu("Converti segmento");
            AddMenuItem(segmentMenu, "In curva", ConvertSelectedBezierSegmentToCurve_Click, hasSelectedBezierSegment);
            AddMenuItem(segmentMenu, "In linea", ConvertSelectedBezierSegmentToLine_Click, hasSelectedBezierSegment);
            menu.Items.Add(segmentMenu);
            // The path operations submenu is enabled whenever the selected item is a polyline,
            // even if no segment is selected.
            menu.Items.Add(CreatePathOperationsMenu(_selectedItem?.Kind == WorkspaceItemKind.Polyline));
        }

        /// <summary>
        /// Fills the menu for a multi-node target. The node-type entries need only one or more
        /// selected nodes. Align, straighten and weld need at least two, and distribution needs at
        /// least three, because it spaces the nodes between two outer ones.
        /// </summary>
        private void AddCompactMultiNodeActions(ContextMenu menu, int selectedNodeCount)
        {
            var nodeTypeMenu = CreateSubMenu("Tipo nodi");
            AddMenuItem(nodeTypeMenu, "Curvi / morbidi", SetSelectedBezierNodesSmooth_Click, selectedNodeCount > 0);
            AddMenuItem(nodeTypeMenu, "Angolo", SetSelectedBezierNodesCorner_Click, selectedNodeCount > 0);
            AddMenuItem(nodeTypeMenu, "Simmetrici", SetSelectedBezierNodesSymmetric_Click, selectedNodeCount > 0);
            menu.Items.Add(nodeTypeMenu);

            var alignMenu = CreateSubMenu("Allinea nodi");
            AddMenuItem(alignMenu, "Orizzontale", AlignSelectedNodesHorizontal_Click, selectedNodeCount >= 2);
            AddMenuItem(alignMenu, "Verticale", AlignSelectedNodesVertical_Click, selectedNodeCount >= 2);
            menu.Items.Add(alignMenu);

            // The distribute submenu is added only with three or more nodes, so its entries are
            // enabled without further checks.
            if (selectedNodeCount >= 3)
            {
                var distributeMenu = CreateSubMenu("Distribuisci nodi");
                AddMenuItem(distributeMenu, "Orizzontale", DistributeSelectedNodesHorizontal_Click);
                AddMenuItem(distributeMenu, "Verticale", DistributeSelectedNodesVertical_Click);
                menu.Items.Add(distributeMenu);
            }

            AddMenuItem(menu, "Raddrizza segmento", StraightenSelectedNodes_Click, selectedNodeCount >= 2);
            AddMenuItem(menu, "Salda nodi selezionati", WeldSelectedNodes_Click, selectedNodeCount >= 2);
            menu.Items.Add(CreatePathOperationsMenu(_selectedItem?.Kind == WorkspaceItemKind.Polyline));
        }

        /// <summary>
        /// Fills the menu for path-level actions when no node or segment was hit. When
        /// _selectedItem is null, the closed check is false, so "Chiudi percorso" appears disabled
        /// through hasPolyline.
        /// </summary>
        private void AddCompactPathActions(ContextMenu menu, bool hasPolyline, int selectedNodeCount)
        {
            AddMenuItem(menu, "Seleziona tutti i nodi", SelectAllNodesFromContext_Click, hasPolyline);
            if (selectedNodeCount >= 2)
            {
                menu.Items.Add(CreateSelectedNodesOperationsMenu(selectedNodeCount));
            }

            if (_selectedItem?.IsClosedPolyline == true)
            {
                AddMenuItem(menu, "Apri percorso", OpenSelectedPath_Click, hasPolyline);
            }
            else
            {
                AddMenuItem(menu, "Chiudi percorso", CloseSelectedPath_Click, hasPolyline);
            }

            AddMenuItem(menu, "Inverti direzione", ReverseSelectedPath_Click, hasPolyline);
            AddMenuItem(menu, "Semplifica percorso", SimplifySelectedPath_Click, hasPolyline);
        }

        /// <summary>
        /// Returns a submenu for the caller to add. It uses the same thresholds as the multi-node
        /// menu: two nodes for align, straighten and weld, and three for distribute.
        /// </summary>
        private MenuItem CreateSelectedNodesOperationsMenu(int selectedNodeCount)
        {
            var selectedNodesMenu = CreateSubMenu("Nodi selezionati");

            var alignMenu = CreateSubMenu("Allinea");
            AddMenuItem(alignMenu, "Orizzontale", AlignSelectedNodesHorizontal_Click, selectedNodeCount >= 2);
            AddMenuItem(alignMenu, "Verticale", AlignSelectedNodesVertical_Click, selectedNodeCount >= 2);
            selectedNodesMenu.Items.Add(alignMenu);

            if (selectedNodeCount >= 3)
            {
                var distributeMenu = CreateSubMenu("Distribuisci");
                AddMenuItem(distributeMenu, "Orizzontale", DistributeSelectedNodesHorizontal_Click);
                AddMenuItem(distributeMenu, "Verticale", DistributeSelectedNodesVertical_Click);
                selectedNodesMenu.Items.Add(distributeMenu);
            }

            AddMenuItem(selectedNodesMenu, "Raddrizza segmento", StraightenSelectedNodes_Click, selectedNodeCount >= 2);
            AddMenuItem(selectedNodesMenu, "Salda nodi", WeldSelectedNodes_Click, selectedNodeCount >= 2);
            return selectedNodesMenu;
        }

        /// <summary>
        /// Shows Open or Close according to the item's current closed state, and enables every
        /// entry solely from hasPolyline.
        /// </summary>
        private MenuItem CreatePathOperationsMenu(bool hasPolyline)
        {
            var pathMenu = CreateSubMenu("Operazioni percorso");

            if (_selectedItem?.IsClosedPolyline == true)
            {
                AddMenuItem(pathMenu, "Apri percorso", OpenSelectedPath_Click, hasPolyline);
            }
            else
            {
                AddMenuItem(pathMenu, "Chiudi percorso", CloseSelectedPath_Click, hasPolyline);
            }

            AddMenuItem(pathMenu, "Inverti direzione", ReverseSelectedPath_Click, hasPolyline);
            AddMenuItem(pathMenu, "Semplifica percorso", SimplifySelectedPath_Click, hasPolyline);

            return pathMenu;
        }

        /// <summary>
        /// Selects every node of the selected polyline. On Bezier paths the count comes from
        /// GetBezierNodeCount, which also receives the closed flag; otherwise it is the number of
        /// PolylinePoints. For example, 5 points give indices 0 to 4 with node 0 active.
        /// </summary>
        private void SelectAllNodesFromContext_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline)
            {
                return;
            }

            int nodeCount = _selectedItem.BezierSegments.Count > 0
                ? GetBezierNodeCount(_selectedItem.BezierSegments, _selectedItem.IsClosedPolyline)
                : _selectedItem.PolylinePoints.Count;

            _selectedNodeIndices.Clear();
            for (int i = 0; i < nodeCount; i++)
            {
                _selectedNodeIndices.Add(i);
            }

            // An empty path leaves the active index at -1, which keeps hasSelectedNode false in
            // later menus.
            _activeNodeIndex = nodeCount > 0 ? 0 : -1;
            // The segment selection is cleared so that a node selection and a segment selection do
            // not stay active together.
            ClearSelectedBezierSegment();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();

            UpdateStatus(nodeCount > 0 ? Loc.F("FinalDynamic.009", $"Nodi: selezionati tutti i {nodeCount} nodi del percorso.") : "Nodi: il percorso non contiene nodi selezionabili.");
        }

        /// <summary>
        /// Hit-tests the right-click point against the selected path and updates the shared
        /// selection before the menu is built. It returns Node, MultipleNodes, Segment or Path. Any
        /// non-polyline selection returns Path at once and changes nothing.
        /// </summary>
        private NodeContextTargetKind PrepareNodeContextTarget(Point canvasPoint)
        {
            if (_selectedItem == null || _selectedItem.Kind != WorkspaceItemKind.Polyline)
            {
                return NodeContextTargetKind.Path;
            }

            if (_selectedItem.BezierSegments.Count > 0)
            {
                // The hit radius is the larger of NodePickupHitDistance and 1.6 times the node
                // handle diameter, so a 10-unit handle gives at least 16.
                double nodeHitDistance = Math.Max(NodePickupHitDistance, GetNodeHandleCanvasDiameter() * 1.6);
                int bezierNodeIndex = FindNearestBezierNodeIndex(_selectedItem, canvasPoint, nodeHitDistance);
                if (bezierNodeIndex >= 0)
                {
                    // Right-clicking a node that already belongs to a selection of two or more
                    // keeps that selection and only moves the active node, so the multi-node
                    // actions apply to all of them. Otherwise the selection collapses to the
                    // clicked node.
                    bool preserveCurrentMultiSelection = _selectedNodeIndices.Count >= 2 && _selectedNodeIndices.Contains(bezierNodeIndex);
                    if (!preserveCurrentMultiSelection)
                    {
                        _selectedNodeIndices.Clear();
                        _selectedNodeIndices.Add(bezierNodeIndex);
                    }

                    _activeNodeIndex = bezierNodeIndex;
                    // Clearing the segment keeps the node menu from also acting on a segment
                    // selected earlier.
                    ClearSelectedBezierSegment();
                    RefreshSelectionVisuals();
                    QueueSkiaWorkspaceRenderRefresh();
                    return preserveCurrentMultiSelection ? NodeContextTargetKind.MultipleNodes : NodeContextTargetKind.Node;
                }

                // Segments are tested only when no node was hit, so nodes take priority. The
                // segment radius has a floor of 5.0 rather than NodePickupHitDistance.
                double segmentHitDistance = Math.Max(5.0, GetNodeHandleCanvasDiameter() * 1.6);
                if (TryFindBezierSegmentAtPoint(_selectedItem, canvasPoint, segmentHitDistance, out int segmentIndex, out double parameter))
                {
                    // The hit index and the parameter found on that segment are both passed to
                    // SelectBezierSegment.
                    SelectBezierSegment(segmentIndex, parameter);
                    RefreshSelectionVisuals();
                    QueueSkiaWorkspaceRenderRefresh();
                    return NodeContextTargetKind.Segment;
                }
            }
            else if (TryFindExistingNodeIndex(_selectedItem, canvasPoint, Math.Max(NodePickupHitDistance, GetNodeHandleCanvasDiameter() * 1.6), out int nodeIndex))
            {
                // Plain point polylines are tested only for nodes, never for segments, so they
                // never return a Segment target.
                bool preserveCurrentMultiSelection = _selectedNodeIndices.Count >= 2 && _selectedNodeIndices.Contains(nodeIndex);
                if (!preserveCurrentMultiSelection)
                {
                    SelectSingleNode(nodeIndex);
                }
                else
                {
                    // When the node is part of a multi-selection, only the active index moves and
                    // the selected set stays as it is.
                    _activeNodeIndex = nodeIndex;
                }

                RefreshSelectionVisuals();
                QueueSkiaWorkspaceRenderRefresh();
                return preserveCurrentMultiSelection ? NodeContextTargetKind.MultipleNodes : NodeContextTargetKind.Node;
            }

            // When nothing was hit, which includes Bezier paths where neither a node nor a segment
            // matched, an existing selection of two or more nodes still gives the multi-node menu;
            // otherwise the path menu is shown.
            ClearSelectedBezierSegment();
            return _selectedNodeIndices.Count >= 2 ? NodeContextTargetKind.MultipleNodes : NodeContextTargetKind.Path;
        }

        /// <summary>
        /// If the "ModernToolbarContextMenuStyle" resource is not found, TryFindResource returns
        /// null and the menu keeps the default WPF look instead of failing.
        /// </summary>
        private ContextMenu CreateStyledWorkspaceContextMenu()
        {
            var contextMenu = new ContextMenu();

            if (TryFindResource("ModernToolbarContextMenuStyle") is Style toolbarContextMenuStyle)
            {
                contextMenu.Style = toolbarContextMenuStyle;
            }

            return contextMenu;
        }

        /// <summary>
        /// Creates a header-only item for nesting; it has no Click handler, and entries are added
        /// to its Items.
        /// </summary>
        private MenuItem CreateSubMenu(string header)
        {
            var item = new MenuItem { Header = LocalizeContextMenuHeader(header) };
            ApplyMenuItemStyle(item);
            return item;
        }

        private MenuItem CreateDisabledTitleMenuItem(string header)
        {
            var item = new MenuItem
            {
                Header = LocalizeContextMenuHeader(header),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            };

            ApplyMenuItemStyle(item);
            return item;
        }

        /// <summary>
        /// Builds a non-clickable note that is smaller and faded compared with the title item.
        /// </summary>
        private MenuItem CreateDisabledHintMenuItem(string header)
        {
            var item = new MenuItem
            {
                Header = LocalizeContextMenuHeader(header),
                IsEnabled = false,
                FontSize = 11,
                Opacity = 0.82
            };

            ApplyMenuItemStyle(item);
            return item;
        }

        /// <summary>
        /// Every command entry goes through this helper, so localization and styling stay
        /// consistent. InputGestureText is only display text and does not bind a shortcut; null is
        /// stored as an empty string.
        /// </summary>
        private void AddMenuItem(ItemsControl menu, string header, RoutedEventHandler handler, bool isEnabled = true, string? inputGestureText = null)
        {
            var item = new MenuItem
            {
                Header = LocalizeContextMenuHeader(header),
                IsEnabled = isEnabled,
                InputGestureText = inputGestureText ?? string.Empty
            };

            item.Click += handler;
            ApplyMenuItemStyle(item);
            menu.Items.Add(item);
        }

        /// <summary>
        /// For a checkable MenuItem, WPF toggles IsChecked itself when the item is clicked, so the
        /// handler sees the new state.
        /// </summary>
        private void AddCheckableMenuItem(ItemsControl menu, string header, RoutedEventHandler handler, bool isEnabled, bool isChecked)
        {
            var item = new MenuItem
            {
                Header = LocalizeContextMenuHeader(header),
                IsEnabled = isEnabled,
                IsCheckable = true,
                IsChecked = isChecked
            };

            item.Click += handler;
            ApplyMenuItemStyle(item);
            menu.Items.Add(item);
        }

        /// <summary>
        /// Translates a header through Loc.T, treating a result equal to the input as "no
        /// translation". Null, empty and whitespace headers are returned unchanged without a
        /// lookup.
        /// </summary>
        private static string LocalizeContextMenuHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return header;
            }

            string localized = Loc.T(header);
            if (!string.Equals(localized, header, StringComparison.Ordinal))
            {
                return localized;
            }

            // Icone vettoriali in testa alla voce, es. "✏ Modifica nodi". Localizzo solo la coda.
            int spaceIdx = header.IndexOf(' ');
            // The index bounds skip headers that start or end with a space. Only the first space
            // splits the text: "✏ Modifica nodi" becomes the prefix "✏ " and the suffix "Modifica
            // nodi", and if the suffix has a translation the prefix is kept in front of it.
            if (spaceIdx > 0 && spaceIdx < header.Length - 1)
            {
                string prefix = header.Substring(0, spaceIdx + 1);
                string suffix = header.Substring(spaceIdx + 1);
                string localizedSuffix = Loc.T(suffix);
                if (!string.Equals(localizedSuffix, suffix, StringComparison.Ordinal))
                {
                    return prefix + localizedSuffix;
                }
            }

            return header;
        }

        /// <summary>
        /// A separator is added only after a non-separator item (^1 is the last item). This keeps
        /// sections that add nothing from leaving stacked or leading dividers.
        /// </summary>
        private static void AddSeparator(ItemsControl menu)
        {
            if (menu.Items.Count > 0 && menu.Items[^1] is not Separator)
            {
                menu.Items.Add(new Separator());
            }
        }

        /// <summary>
        /// If "ModernMenuItemStyle" is not found, the item keeps its default style.
        /// </summary>
        private void ApplyMenuItemStyle(MenuItem item)
        {
            if (TryFindResource("ModernMenuItemStyle") is Style menuItemStyle)
            {
                item.Style = menuItemStyle;
            }
        }

        /// <summary>
        /// Duplicates every selected item in one undo step, because the state is saved once before
        /// the loop. The three id maps are created once and passed to PrepareClonedWorkspaceItem
        /// for every clone in the batch rather than per item. An empty selection returns before
        /// saving undo.
        /// </summary>
        private void DuplicateSelectedItemsFromContext()
        {
            var selected = GetSelectedItems();
            if (selected.Count == 0) return;
            SaveStateForUndo("DuplicateSelectedItemsFromContext");

            var groupIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var integratedGroupIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var virtualMatrixIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var duplicates = new List<WorkspaceItem>(selected.Count);

            foreach (WorkspaceItem item in selected)
            {
                WorkspaceItem duplicate = item.Clone();
                PrepareClonedWorkspaceItem(duplicate, groupIdMap, integratedGroupIdMap, virtualMatrixIdMap);
                // Each copy is moved by 16 units on both axes so that it does not sit exactly on
                // top of its original.
                MoveWorkspaceItem(duplicate, new Vector(16, 16));
                AddWorkspaceItem(duplicate);
                duplicates.Add(duplicate);
            }

            // The selection moves to the new copies, with the last copy as the primary item.
            SetSelection(duplicates, duplicates.LastOrDefault());
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            UpdateStatus(duplicates.Count == 1 ? "Elemento duplicato." : $"Duplicati {duplicates.Count} elementi.");
        }

        /// <summary>
        /// Moves the selection to the end of _workspaceItems, which is the front. The selected
        /// items keep their stacking order, not their selection order: for [A,B,C,D] with B and D
        /// selected, the result is [A,C,B,D]. RebuildCanvasVisualOrder then makes the canvas match
        /// the list.
        /// </summary>
        private void MoveSelectedItemsToFront()
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0) return;

            SaveStateForUndo("MoveSelectedItemsToFront");

            var selectedOrdered = _workspaceItems.Where(item => selected.Contains(item)).ToList();
            _workspaceItems.RemoveAll(item => selected.Contains(item));
            _workspaceItems.AddRange(selectedOrdered);
            RebuildCanvasVisualOrder();
            UpdateStatus(selected.Count == 1 ? "Elemento portato in primo piano." : "Selezione portata in primo piano.");
        }

        /// <summary>
        /// Moves the selection to the start of the list, which is the back, and keeps the selected
        /// items' relative order: for [A,B,C,D] with B and D selected, the result is [B,D,A,C].
        /// </summary>
        private void MoveSelectedItemsToBack()
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0) return;

            SaveStateForUndo("MoveSelectedItemsToBack");

            var selectedOrdered = _workspaceItems.Where(item => selected.Contains(item)).ToList();
            _workspaceItems.RemoveAll(item => selected.Contains(item));
            _workspaceItems.InsertRange(0, selectedOrdered);
            RebuildCanvasVisualOrder();
            UpdateStatus(selected.Count == 1 ? "Elemento portato in fondo." : "Selezione portata in fondo.");
        }

        /// <summary>
        /// Assigns an operation to every selected item and moves each non-construction item onto
        /// the layer returned by EnsureWorkspaceLayerForOperation, clearing IsLayerDetached.
        /// Construction geometry gets the operation but keeps its layer. Only real layer changes
        /// count as moves, so items already on the target layer are not counted.
        /// </summary>
        private void SetSelectedItemsOperation(OperationKind operation)
        {
            IReadOnlyList<WorkspaceItem> selected = GetSelectedItems();
            if (selected.Count == 0) return;

            SaveStateForUndo("SetSelectedItemsOperation");

            WorkspaceLayer targetLayer = EnsureWorkspaceLayerForOperation(operation);
            int movedCount = 0;
            int keptOnConstructionLayerCount = 0;
            foreach (WorkspaceItem item in selected)
            {
                item.Operation = operation;
                if (!item.IsConstructionGeometry)
                {
                    string previousLayerId = item.LayerId;
                    item.LayerId = targetLayer.Id;
                    item.IsLayerDetached = false;
                    if (!string.Equals(previousLayerId, item.LayerId, StringComparison.Ordinal))
                    {
                        movedCount++;
                    }
                }
                else
                {
                    keptOnConstructionLayerCount++;
                }
                // Each item's visual is updated inside the loop, before the panels and render
                // refresh that follow.
                ApplyItemToVisual(item);
            }

            // The layer panel selection switches to the target layer, even when no item actually
            // moved.
            _selectedLayerId = targetLayer.Id;
            RefreshLayerRowsPanel();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            RefreshMainLaserJobPanel();
            string operationLabel = GetOperationLabel(operation);
            // A single object gets a short message that names the layer only if it moved. For a
            // batch, for example 3 objects with 1 construction item and 1 already on the layer,
            // the message reports 1 moved and 1 left on the CAD layer.
            if (selected.Count == 1)
            {
                UpdateStatus(movedCount > 0 ? Loc.F("FinalDynamic.010", $"Operazione: {operationLabel}. Oggetto spostato sul layer {targetLayer.Name}.") : "Operazione: " + operationLabel + ".");
            }
            else
            {
                string constructionNote = keptOnConstructionLayerCount > 0
                    ? Loc.F("Status.019", $" ({keptOnConstructionLayerCount} geometrie di costruzione lasciate sul layer CAD).")
                    : ".";
                UpdateStatus(Loc.F("Status.020", $"Operazione {operationLabel} applicata a {selected.Count} oggetti; layer {targetLayer.Name} assegnato a {movedCount} oggetti{constructionNote}"));
            }
        }

        #endregion
    }
}
