/*
 * Builds the right-click menu shown in construction mode and draws the canvas overlays for
 * construction work: snap and attachment markers under the cursor, and labels for the constraints
 * of the selected items. CreateConstructionModeContextMenu reads the current selection and counts
 * constraints. It refreshes the relational-constraint issue table before analysing the constraint
 * system, so the header line reports conflicts as they stand when the menu opens. The hover marker
 * is removed before a new one is drawn, so at most one candidate marker from these methods is on
 * the canvas at a time. Constraint labels are cleared and rebuilt from the selection, and they
 * read the shared issue and broken-id tables that the validation step updates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO.Ports;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColorDialog = System.Windows.Forms.ColorDialog;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfGrid = System.Windows.Controls.Grid;
using WpfLayout = System.Windows.Controls;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfRectangle = System.Windows.Rect;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfThickness = System.Windows.Thickness;
using WpfToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using System.Net.Mail;
using System.Net.Security;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
namespace Mitania
{
    public partial class MainWindow {
        /// <summary>
        /// Returns 0, 1 or 2, one for each end of the line that is attached to another object. A
        /// line attached only at its start gives 1, and an item with neither attachment gives 0.
        /// </summary>
        private static Int32 GetConstructionLineAttachmentCount(WorkspaceItem item)
        {
            return (item.ConstructionStartAttachment == null ? 0 : 1) + (item.ConstructionEndAttachment == null ? 0 : 1);
        }
        /// <summary>
        /// Adds up the attached ends of every workspace item. Items without attachments add 0, so
        /// non-line items need no filtering. For example, two lines attached at both ends plus one
        /// attached only at its start give 2 + 2 + 1 = 5.
        /// </summary>
        private Int32 GetPermanentConstructionAttachmentCount()
        {
            return _workspaceItems
                .Sum(GetConstructionLineAttachmentCount);
        }
        /// <summary>
        /// hitItem is the item under the cursor, or null when the click was on empty canvas. The
        /// menu is built again on each call, so the enabled states and labels reflect the selection
        /// and constraint tables at that moment.
        /// </summary>
        private ContextMenu CreateConstructionModeContextMenu(WorkspaceItem? hitItem)
        {
            ContextMenu menu = CreateStyledWorkspaceContextMenu();

            IReadOnlyList<WorkspaceItem> selectedItems = GetSelectedItems();
            bool hasSelection = selectedItems.Count > 0;
            bool hasMultiSelection = selectedItems.Count > 1;
            // The clicked item becomes primary only if it is already selected. Otherwise the
            // current selected item is used, then the last entry of the selection. For example,
            // with A and B selected and C right-clicked, primary is _selectedItem if it is set, or
            // B if it is not.
            WorkspaceItem? primaryItem = hitItem != null && IsItemSelected(hitItem)
                ? hitItem
                : _selectedItem ?? selectedItems.LastOrDefault();

            // The title reports the selection count when more than one item is selected, a
            // description of the primary item when exactly one is, and the plain mode name when
            // nothing is selected.
            menu.Items.Add(CreateDisabledTitleMenuItem(hasSelection
                ? (hasMultiSelection ? $"COSTRUZIONE · {selectedItems.Count} oggetti selezionati" : "COSTRUZIONE · " + CreateSingleObjectContextTitle(primaryItem))
                : "MODALITÀ COSTRUZIONE"));

            var snapText = _uiPreferences.SnapCadEnabled ? "Snap ON" : "Snap OFF";
            var geometricCount = GetPermanentConstructionGeometricConstraintCount();
            var relationalCount = GetPermanentConstructionRelationalConstraintCount();
            var parametricCount = GetPermanentConstructionParametricConstraintCount();
            var controlPointCount = _workspaceItems.Count(IsConstructionPoint);
            // Run before the analysis below so that constraints whose reference item was deleted
            // are already marked and counted as conflicts.
            ValidateConstructionRelationalConstraintHealth();
            // Disabled constraints are included in the analysis, but the next line counts only
            // enabled ones with an issue, so a switched-off broken constraint does not raise the
            // conflict count.
            var managerEntries = AnalyzeConstructionConstraintSystem(true);
            var conflictCount = managerEntries.Count(entry => entry.HasIssue && entry.Constraint.IsEnabled);
            var constraintsResult = conflictCount == 0 ? "vincoli OK" : $"conflitti {conflictCount}";
            // One disabled line gives a summary of snap state, point count, the three constraint
            // family counts and the conflict result, for example "vincoli OK" or "conflitti 2".
            menu.Items.Add(CreateDisabledHintMenuItem($"Layer Costruzione · {snapText} · punti {controlPointCount} · direzione {geometricCount} · relazioni {relationalCount} · quote {parametricCount} · {constraintsResult}"));
            AddSeparator(menu);

            if (hasSelection)
            {
                // Delete is enabled when at least one selected item is unlocked. Cut, copy and
                // duplicate stay enabled for any selection.
                var hasUnlocked = selectedItems.Any(item => !IsItemLocked(item));
                AddMenuItem(menu, "✂ Taglia", CutSelection_Click, true, GetShortcutPresentation("edit.cut"));
                AddMenuItem(menu, "📋 Copia", CopySelection_Click, true, GetShortcutPresentation("edit.copy"));
                // Paste depends only on whether something is on the internal clipboard, not on the
                // selection.
                AddMenuItem(menu, "📋 Incolla", PasteSelection_Click, _clipboardItem != null, GetShortcutPresentation("edit.paste"));
                AddMenuItem(menu, "⧉ Duplica", (_, _) => DuplicateSelectedItemsFromContext(), true, GetShortcutPresentation("edit.duplicate"));
                AddMenuItem(menu, "🗑 Elimina", DeleteSelection_Click, hasUnlocked, "Canc");
            }
            else
            {
                // With nothing selected, paste is the only edit command offered.
                AddMenuItem(menu, "📋 Incolla", PasteSelection_Click, _clipboardItem != null, GetShortcutPresentation("edit.paste"));
            }

            AddSeparator(menu);
            menu.Items.Add(CreateConstructionDrawingToolsMenu());
            menu.Items.Add(CreateConstructionConstraintMenu(selectedItems, primaryItem));


            if (hasSelection)
            {
                // Node and segment actions appear only while the node tool is active and the
                // primary item is a polyline.
                if (_currentTool == WorkspaceTool.Nodes && primaryItem?.Kind == WorkspaceItemKind.Polyline)
                {
                    menu.Items.Add(CreateConstructionNodeActionsMenu());
                }

                // Geometry and CAD edit menus are added only when something is selected. The view
                // menu below is always present.
                AddConstructionGeometryMenu(menu, selectedItems, true, false);
                AddConstructionCadEditMenus(menu, selectedItems, primaryItem, hasMultiSelection);
            }

            menu.Items.Add(CreateConstructionViewMenu());

            AddSeparator(menu);
            if (hasSelection)
            {
                // Deselect appears only when there is a selection. The exit command for
                // construction mode is always the last entry.
                AddMenuItem(menu, "✕ Deseleziona", (_, _) => SelectItem(null), true, "Esc");
            }
            AddMenuItem(menu, "⏻ Disattiva modalità Costruzione", (_, _) => SetConstructionMode(false));

            return menu;
        }
        /// <summary>
        /// Reads _selectedItem and the node-selection fields directly, not the primary item chosen
        /// by the caller. Each entry is enabled or disabled from the current node state.
        /// </summary>
        private WpfMenuItem CreateConstructionNodeActionsMenu()
        {
            WpfMenuItem nodeMenu = CreateSubMenu("Nodi e segmenti CAD");
            bool canModify = _selectedItem?.Kind == WorkspaceItemKind.Polyline;
            // A polyline counts as a Bézier path when it has at least one Bézier segment. The
            // segment commands need such a path and a selected segment index of zero or more.
            bool isBezierPath = canModify && _selectedItem!.BezierSegments.Count > 0;
            // An active node needs at least one node in the selection and a non-negative active
            // index.
            bool hasActiveNode = canModify && _selectedNodeIndices.Count > 0 && _activeNodeIndex >= 0;
            bool hasSelectedSegment = isBezierPath && _selectedBezierSegmentIndex >= 0;
            int selectionCount = _selectedNodeIndices.Count;
            AddMenuItem(nodeMenu, "Rendi nodo curvo / morbido", SetSelectedBezierNodesSmooth_Click, canModify && hasActiveNode);
            AddMenuItem(nodeMenu, "Rendi nodo angolo", SetSelectedBezierNodesCorner_Click, canModify && hasActiveNode);
            AddMenuItem(nodeMenu, "Rendi nodo simmetrico", SetSelectedBezierNodesSymmetric_Click, canModify && hasActiveNode);
            AddSeparator(nodeMenu);
            AddMenuItem(nodeMenu, "Aggiungi nodo qui", InsertBezierNodeOnSelectedSegment_Click, hasSelectedSegment);
            AddMenuItem(nodeMenu, "Converti segmento in curva", ConvertSelectedBezierSegmentToCurve_Click, hasSelectedSegment);
            AddMenuItem(nodeMenu, "Converti segmento in linea", ConvertSelectedBezierSegmentToLine_Click, hasSelectedSegment);
            AddSeparator(nodeMenu);

            // Bézier paths use a node delete that keeps the curve. Plain polylines use the simple
            // node delete. Both are enabled only when there is an active node.
            if (isBezierPath)
            {
                AddMenuItem(nodeMenu, "Elimina nodo", DeleteSelectedBezierNodePreserveCurve_Click, hasActiveNode);
            }
            else
            {
                AddMenuItem(nodeMenu, "Elimina nodo", DeleteActiveNode_Click, hasActiveNode);
            }

            // Splitting needs an active node index but not a non-empty node selection, unlike the
            // delete entry above.
            AddMenuItem(nodeMenu, "Spezza percorso qui", SplitSelectedPathAtNode_Click, canModify && _activeNodeIndex >= 0);
            AddMenuItem(nodeMenu, "Apri percorso", OpenSelectedPath_Click, canModify);
            AddMenuItem(nodeMenu, "Chiudi percorso", CloseSelectedPath_Click, canModify);
            AddMenuItem(nodeMenu, "Inverti direzione", ReverseSelectedPath_Click, canModify);
            AddMenuItem(nodeMenu, "Semplifica percorso", SimplifySelectedPath_Click, canModify);
            AddSeparator(nodeMenu);
            // Aligning needs two selected nodes, and distributing needs three. Straighten and weld
            // also need at least two.
            AddMenuItem(nodeMenu, "Allinea nodi orizzontale", AlignSelectedNodesHorizontal_Click, selectionCount >= 2);
            AddMenuItem(nodeMenu, "Allinea nodi verticale", AlignSelectedNodesVertical_Click, selectionCount >= 2);
            AddMenuItem(nodeMenu, "Distribuisci nodi orizzontale", DistributeSelectedNodesHorizontal_Click, selectionCount >= 3);
            AddMenuItem(nodeMenu, "Distribuisci nodi verticale", DistributeSelectedNodesVertical_Click, selectionCount >= 3);
            AddMenuItem(nodeMenu, "Raddrizza segmento", StraightenSelectedNodes_Click, selectionCount >= 2);
            AddMenuItem(nodeMenu, "Salda nodi selezionati", WeldSelectedNodes_Click, selectionCount >= 2);
            return nodeMenu;
        }
        /// <summary>
        /// Lists the drawing tools for construction geometry. The shortcut letters are display text
        /// only, and every entry is enabled.
        /// </summary>
        private WpfMenuItem CreateConstructionDrawingToolsMenu()
        {
            WpfMenuItem drawingMenu = CreateSubMenu("Disegna geometria di costruzione");
            AddMenuItem(drawingMenu, "↖ Selezione", SelectTool_Click, true, "S");
            AddSeparator(drawingMenu);
            AddMenuItem(drawingMenu, "╱ Linea / polilinea", AddLine_Click, true, "L");
            AddConstructionReferenceToolsMenu(drawingMenu);
            AddConstructionPointToolsMenu(drawingMenu);
            AddMenuItem(drawingMenu, "▭ Rettangolo", AddRectangle_Click, true, "R");
            AddMenuItem(drawingMenu, "⬭ Ellisse", AddEllipse_Click, true, "E");
            // The regular polygons are grouped in their own nested submenu.
            WpfMenuItem polygonsMenu = CreateSubMenu("Poligoni");
            AddMenuItem(polygonsMenu, "△ Triangolo", TriangleTool_Click, true);
            AddMenuItem(polygonsMenu, "⬟ Pentagono", PentagonTool_Click, true);
            AddMenuItem(polygonsMenu, "⬡ Esagono", HexagonTool_Click, true);
            AddMenuItem(polygonsMenu, "⯃ Ottagono", OctagonTool_Click, true);
            drawingMenu.Items.Add(polygonsMenu);
            AddMenuItem(drawingMenu, "T Testo di riferimento", AddText_Click, true, "T");
            return drawingMenu;
        }



        /// <summary>
        /// Groups dimensioning and constraint commands. The helpers below add the line-attachment,
        /// geometric, relational and parametric sections in that order.
        /// </summary>
        private WpfMenuItem CreateConstructionConstraintMenu(IReadOnlyList<WorkspaceItem> selected, WorkspaceItem? primaryItem)
        {
            WpfMenuItem root = CreateSubMenu("Quote e vincoli");
            // The distance tool is enabled only for a single selected item that is not locked.
            AddMenuItem(
                root,
                "Quota ortogonale / vincolo tra oggetti...",
                DistanceConstraintTool_Click,
                selected.Count == 1 && primaryItem != null && !IsItemLocked(primaryItem),
                "Q / D");
            root.Items.Add(CreateDisabledHintMenuItem("Strumento già esistente: distanza orizzontale/verticale da bordo o centro."));
            AddConstructionLineAttachmentMenu(root, selected);
            AddConstructionGeometricConstraintMenu(root, selected, primaryItem);
            AddConstructionRelationalConstraintMenu(root, selected, primaryItem);
            AddConstructionParametricConstraintMenu(root, selected, primaryItem);
            return root;
        }

        /// <summary>
        /// Adds edit, align, distribute, transform and order menus for the selection. Grouping
        /// applies only to multi-selection, per-object commands only to a single primary item.
        /// </summary>
        private void AddConstructionCadEditMenus(
            ContextMenu menu,
            IReadOnlyList<WorkspaceItem> selected,
            WorkspaceItem? primaryItem,
            bool multiSelection)
        {
            var hasUnlocked = selected.Any(item => !IsItemLocked(item));
            var editMenu = CreateSubMenu("Modifica CAD");
            if (multiSelection)
            {
                // Group is always listed for multi-selection but enabled only when the check
                // allows it. Ungroup is added only when it applies.
                AddMenuItem(editMenu, "▣ Raggruppa", GroupSelectedObjects_Click, CanGroupSelectedObjects(selected), GetShortcutPresentation("edit.group"));
                if (CanUngroupSelectedObjects(selected))
                {
                    AddMenuItem(editMenu, "▦ Separa gruppo", UngroupSelectedObjects_Click, true, GetShortcutPresentation("edit.ungroup"));
                }
            }
            else if (primaryItem != null)
            {
                var unlocked = !IsItemLocked(primaryItem);
                AddConstructionReferenceItemMenu(editMenu, primaryItem, unlocked);
                AddConstructionPointItemMenu(editMenu, primaryItem, unlocked);
                // Offset is not offered for special construction references or construction
                // points.
                if (!IsSpecialConstructionReference(primaryItem) && !IsConstructionPoint(primaryItem))
                {
                    AddMenuItem(editMenu, "Offset...", OffsetTool_Click, unlocked);
                }

                if (primaryItem.Kind == WorkspaceItemKind.Polyline)
                {
                    AddSeparator(editMenu);
                    AddMenuItem(editMenu, "Modifica nodi", (_, _) => SetCurrentTool(WorkspaceTool.Nodes), unlocked);
                    // Open is enabled only on a closed path and Close only on an open one. Both
                    // also need the item to be unlocked.
                    AddMenuItem(editMenu, "Apri percorso", OpenSelectedPath_Click, unlocked && primaryItem.IsClosedPolyline);
                    AddMenuItem(editMenu, "Chiudi percorso", CloseSelectedPath_Click, unlocked && !primaryItem.IsClosedPolyline);
                    AddMenuItem(editMenu, "Inverti direzione", ReverseSelectedPath_Click, unlocked);
                    AddMenuItem(editMenu, "Semplifica percorso", SimplifySelectedPath_Click, unlocked);
                }
            }

            // The edit submenu is added only when something was put into it, for example not when
            // there is no primary item.
            if (editMenu.Items.Count > 0)
            {
                menu.Items.Add(editMenu);
            }

            // Align and distribute apply only when several items are selected. Distributing needs
            // at least three, and every entry needs at least one unlocked item.
            if (multiSelection)
            {
                var alignMenu = CreateSubMenu("Allinea");
                AddMenuItem(alignMenu, "Sinistra", AlignSelectionLeft_Click, hasUnlocked);
                AddMenuItem(alignMenu, "Centro orizzontale", AlignSelectionCenterHorizontal_Click, hasUnlocked);
                AddMenuItem(alignMenu, "Destra", AlignSelectionRight_Click, hasUnlocked);
                AddMenuItem(alignMenu, "Alto", AlignSelectionTop_Click, hasUnlocked);
                AddMenuItem(alignMenu, "Centro verticale", AlignSelectionCenterVertical_Click, hasUnlocked);
                AddMenuItem(alignMenu, "Basso", AlignSelectionBottom_Click, hasUnlocked);
                menu.Items.Add(alignMenu);

                var distributeMenu = CreateSubMenu("Distribuisci");
                AddMenuItem(distributeMenu, "Orizzontale", DistributeSelectionHorizontal_Click, selected.Count >= 3 && hasUnlocked);
                AddMenuItem(distributeMenu, "Verticale", DistributeSelectionVertical_Click, selected.Count >= 3 && hasUnlocked);
                menu.Items.Add(distributeMenu);
            }

            // Transform and order menus are added for every call. They receive whether anything is
            // selected and whether the selection is multiple.
            AddTransformMenu(menu, selected.Count > 0, multiSelection);
            AddOrderMenu(menu, selected.Count > 0);
        }
        /// <summary>
        /// The hide/show and lock/unlock labels show the action that flips the current state, and
        /// each click passes the negated flag.
        /// </summary>
        private WpfMenuItem CreateConstructionViewMenu()
        {
            WpfMenuItem menu = CreateSubMenu("Vista e gestione costruzioni");
            AddMenuItem(menu, _constructionGeometryVisible ? "Nascondi costruzioni" : "Mostra costruzioni", (_, _) => SetConstructionGeometryVisibility(!_constructionGeometryVisible));
            AddMenuItem(menu, _constructionGeometryLocked ? "Sblocca costruzioni" : "Blocca costruzioni", (_, _) => SetConstructionGeometryLock(!_constructionGeometryLocked));
            AddMenuItem(menu, "Seleziona tutte le costruzioni", SelectAllConstructionGeometry_Click, _workspaceItems.Any(item => item.IsConstructionGeometry));
            AddSeparator(menu);
            // Showing only the construction layer is enabled when that layer exists. Showing all
            // layers is enabled when at least one layer is hidden.
            AddMenuItem(menu, "Mostra solo layer Costruzione", (_, _) => ShowOnlyWorkspaceLayer(ConstructionLayerId), GetLayerById(ConstructionLayerId) != null);
            AddMenuItem(menu, "Mostra tutti i layer", ShowAllLayersButton_Click, _workspaceLayers.Any(layer => !layer.IsVisible));
            AddMenuItem(menu, "Centra vista", (_, _) => FitWorkspaceToView());
            return menu;
        }

        /// <summary>
        /// The hover marker is always removed first. A snapped result then draws the snap guide at
        /// that single point, and a result without a snap hides the guide.
        /// </summary>
        private void UpdateConstructionSnapCandidateIndicator(CadSnapResult result)
        {
            HideConstructionCadHoverIndicator();

            if (result.IsSnapped)
            {
                ShowSnapCadGuide(result.Point, result.Point, result.Kind);
                return;
            }

            HideSnapCadGuide();
        }

        /// <summary>
        /// A null candidate clears the hover marker. Otherwise the marker is drawn as a
        /// permanent-constraint candidate. The target is described by its trimmed name, or by its
        /// kind label when the name is blank.
        /// </summary>
        private void ShowConstructionAttachmentCandidateIndicator(ConstructionAttachmentCandidate? candidate)
        {
            if (candidate == null)
            {
                HideConstructionCadHoverIndicator();
                return;
            }

            string anchorLabel = GetConstructionAnchorDisplayName(candidate.Attachment);
            string targetDescription = string.IsNullOrWhiteSpace(candidate.Target.Name) ? candidate.Target.KindLabel : candidate.Target.Name.Trim();
            ShowConstructionCadHoverIndicator(candidate.Point, anchorLabel, true, targetDescription, MapConstructionAttachmentToSnapKind(candidate.Attachment));
        }

        /// <summary>
        /// Arms are tested in order, so the guarded cases come before their fallbacks. An ellipse
        /// anchor with a negative index is an edge, and any other ellipse anchor is an endpoint. A
        /// segment anchor whose parameter is within 0.0001 of 0.5 is a midpoint: 0.49995 maps to
        /// Midpoint, while 0.4998 maps to Edge. Unknown anchor kinds map to Anchor.
        /// </summary>
        private CadSnapKind MapConstructionAttachmentToSnapKind(ConstructionLineAttachment attachment)
        {
            return attachment.AnchorKind switch
            {
                ConstructionAnchorCenter => CadSnapKind.Center,
                ConstructionAnchorNode => CadSnapKind.Node,
                ConstructionAnchorEllipse when attachment.AnchorIndex < 0 => CadSnapKind.Edge,
                ConstructionAnchorSegment when Math.Abs(attachment.AnchorParameter - 0.5) <= 0.0001 => CadSnapKind.Midpoint,
                ConstructionAnchorSegment => CadSnapKind.Edge,
                ConstructionAnchorEllipse => CadSnapKind.Endpoint,
                _ => CadSnapKind.Anchor
            };
        }

        /// <summary>
        /// Matches the snap-kind mapping above. An ellipse anchor with index zero or more is a
        /// quadrant and one with a negative index is the ellipse border. The same 0.0001 tolerance
        /// around 0.5 picks the midpoint label, so the text and the marker shape agree.
        /// </summary>
        private string GetConstructionAnchorDisplayName(ConstructionLineAttachment attachment)
        {
            return attachment.AnchorKind switch
            {
                ConstructionAnchorCenter => "CENTRO",
                ConstructionAnchorNode => "NODO",
                ConstructionAnchorEllipse when attachment.AnchorIndex >= 0 => "QUADRANTE",
                ConstructionAnchorSegment when Math.Abs(attachment.AnchorParameter - 0.5) <= 0.0001 => "PUNTO MEDIO",
                ConstructionAnchorEllipse => "BORDO ELLISSE",
                ConstructionAnchorSegment => "BORDO",
                _ => "ANCORA"
            };
        }

        /// <summary>
        /// Replaces any previous hover marker. Nothing is drawn when the canvas is not available.
        /// </summary>
        private void ShowConstructionCadHoverIndicator(WpfPoint point, string snapLabel, bool permanentCandidate, string? targetDescription, CadSnapKind snapKind)
        {
            HideConstructionCadHoverIndicator();

            if (WorkspaceCanvas == null)
            {
                return;
            }

            double zoom = GetWorkspaceZoomScale();
            // Dividing by zoom keeps the marker the same size on screen. At zoom 2 it is 5.75
            // canvas units wide, which still shows as 11.5 pixels.
            double markerSize = 11.5 / zoom;
            // Green marks a candidate that would create a permanent constraint, and blue a plain
            // snap. The fill reuses the same color at alpha 80 of 255.
            WpfColor accentColor = permanentCandidate ? WpfColor.FromRgb(74, 222, 128) : WpfColor.FromRgb(56, 189, 248);
            WpfBrush accent = new WpfSolidColorBrush(accentColor);
            WpfBrush fill = new WpfSolidColorBrush(WpfColor.FromArgb(80, accentColor.R, accentColor.G, accentColor.B));

            WpfGrid marker = CreateConstructionSnapMarker(markerSize, accent, fill, snapKind, permanentCandidate);
            // Offsetting by half the size centres the marker on the snap point.
            WpfCanvas.SetLeft(marker, point.X - (markerSize * 0.5));
            WpfCanvas.SetTop(marker, point.Y - (markerSize * 0.5));
            AddConstructionCadHoverElement(marker);

            // Candidates for a constraint get a "VINCOLO" label with the target description when
            // there is one. Plain snaps get a "SNAP" label.
            string labelText = permanentCandidate
                ? "VINCOLO · " + snapLabel + (string.IsNullOrWhiteSpace(targetDescription) ? string.Empty : " · " + targetDescription)
                : "SNAP · " + snapLabel;

            // The marker is always shown, but the text label only when constraint labels are
            // enabled.
            if (ShouldShowConstructionConstraintLabels())
            {
                Border label = CreateConstructionCadLabel(point, labelText, accent, permanentCandidate);
                AddConstructionCadHoverElement(label);
            }
        }

        /// <summary>
        /// Builds a non-hit-testable grid holding a symbol chosen by snap kind, an optional
        /// crosshair and an optional "C" badge. Stroke widths and font size are divided by the zoom
        /// so they keep a fixed on-screen size.
        /// </summary>
        private WpfGrid CreateConstructionSnapMarker(double size, WpfBrush accent, WpfBrush fill, CadSnapKind kind, bool showConstraintBadge)
        {
            var marker = new WpfGrid
            {
                Width = size,
                Height = size,
                IsHitTestVisible = false,
                ToolTip = showConstraintBadge ? Loc.K("Construction.Snap.CreatePermanent") : Loc.K("Construction.Snap.Point")
            };

            // Endpoints and nodes get a square at 68% of the size, midpoints a diamond at 72%, and
            // every other kind a circle at 76%. At size 11.5 those are about 7.8, 8.3 and 8.7
            // units.
            Shape symbol = kind switch
            {
                CadSnapKind.Endpoint or CadSnapKind.Node => new Rectangle
                {
                    Width = size * 0.68,
                    Height = size * 0.68,
                    Stroke = accent,
                    Fill = fill,
                    StrokeThickness = 1.0 / GetWorkspaceZoomScale(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                CadSnapKind.Midpoint => CreateConstructionDiamond(size * 0.72, accent, fill),
                _ => new Ellipse
                {
                    Width = size * 0.76,
                    Height = size * 0.76,
                    Stroke = accent,
                    Fill = fill,
                    StrokeThickness = 1.0 / GetWorkspaceZoomScale(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            marker.Children.Add(symbol);

            // Center, Anchor and Intersection get a crosshair from 20% to 80% of the
            // size. At size 11.5 that spans 2.3 to 9.2.
            if (kind is CadSnapKind.Center or CadSnapKind.Anchor or CadSnapKind.Intersection)
            {
                marker.Children.Add(new Line
                {
                    X1 = size * 0.2,
                    Y1 = size * 0.5,
                    X2 = size * 0.8,
                    Y2 = size * 0.5,
                    Stroke = accent,
                    StrokeThickness = 0.9 / GetWorkspaceZoomScale(),
                    IsHitTestVisible = false
                });
                marker.Children.Add(new Line
                {
                    X1 = size * 0.5,
                    Y1 = size * 0.2,
                    X2 = size * 0.5,
                    Y2 = size * 0.8,
                    Stroke = accent,
                    StrokeThickness = 0.9 / GetWorkspaceZoomScale(),
                    IsHitTestVisible = false
                });
            }

            // The badge sits in the bottom-right corner at 48% of the marker size. A corner radius
            // equal to the full size rounds it into a circle.
            if (showConstraintBadge)
            {
                var badge = new Border
                {
                    Width = size * 0.48,
                    Height = size * 0.48,
                    CornerRadius = new CornerRadius(size),
                    Background = new WpfSolidColorBrush(WpfColor.FromRgb(17, 24, 39)),
                    BorderBrush = accent,
                    BorderThickness = new WpfThickness(0.8 / GetWorkspaceZoomScale()),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = new WpfTextBlock
                    {
                        Text = Loc.T("C"),
                        Foreground = accent,
                        FontWeight = FontWeights.Bold,
                        FontSize = 7 / GetWorkspaceZoomScale(),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    }
                };
                marker.Children.Add(badge);
            }

            return marker;
        }

        /// <summary>
        /// Places the four vertices at the midpoints of the square's edges. Stretch.Fill then
        /// scales the shape to the given width and height.
        /// </summary>
        private Polygon CreateConstructionDiamond(double size, WpfBrush accent, WpfBrush fill)
        {
            double half = size * 0.5;
            var diamond = new Polygon
            {
                Points = new PointCollection
                {
                    new WpfPoint(half, 0),
                    new WpfPoint(size, half),
                    new WpfPoint(half, size),
                    new WpfPoint(0, half)
                },
                Width = size,
                Height = size,
                Stretch = Stretch.Fill,
                Stroke = accent,
                Fill = fill,
                StrokeThickness = 1.0 / GetWorkspaceZoomScale(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            return diamond;
        }

        /// <summary>
        /// Places the label 9 screen pixels to the right of and 5 above the point. Both offsets are
        /// divided by the zoom so the gap stays the same on screen.
        /// </summary>
        private Border CreateConstructionCadLabel(WpfPoint point, string text, WpfBrush accent, bool permanentCandidate)
        {
            double zoom = GetWorkspaceZoomScale();
            Border label = CreateWorkspaceOverlayLabel(text, zoom, true, false);
            WpfCanvas.SetLeft(label, point.X + (9 / zoom));
            WpfCanvas.SetTop(label, point.Y - (5 / zoom));
            return label;
        }

        /// <summary>
        /// Hides the hover marker unless a live creation is in progress, then clears and rebuilds
        /// every constraint indicator for the given selection. An empty selection or a missing
        /// canvas leaves the indicators cleared.
        /// </summary>
        private void RefreshConstructionConstraintSelectionIndicators(IReadOnlyList<WorkspaceItem> selectedItems)
        {
            if (!IsLiveWorkspaceCreationActive())
            {
                HideConstructionCadHoverIndicator();
            }

            ClearConstructionConstraintSelectionIndicators();

            if (WorkspaceCanvas == null || selectedItems.Count == 0)
            {
                return;
            }

            // Start and end attachment markers apply only to construction lines. The other three
            // indicator families are drawn for every selected item.
            foreach (WorkspaceItem selected in selectedItems.Where(IsConstructionLine))
            {
                AddConstructionConstraintEndpointIndicator(selected, selected.ConstructionStartAttachment, "INIZIO");
                AddConstructionConstraintEndpointIndicator(selected, selected.ConstructionEndAttachment, "FINE");
            }

            foreach (WorkspaceItem selected in selectedItems)
            {
                AddConstructionGeometricConstraintIndicators(selected);
                AddConstructionRelationalConstraintIndicators(selected);
                AddConstructionParametricConstraintIndicators(selected);
            }
        }

        /// <summary>
        /// Relational constraints show their symbol beside the entity's anchor, one label per
        /// constraint stacked downwards, with " !" while an issue is recorded for it.
        /// </summary>
        private void AddConstructionRelationalConstraintIndicators(WorkspaceItem source)
        {
            if (!ShouldShowConstructionConstraintLabels())
                return;

            // Falls back to 1 when there is no scale transform, and clamps to at least 0.05 so the
            // offsets divided by it stay finite.
            double scale = Math.Max(0.05d, WorkspaceScaleTransform?.ScaleX ?? 1d);
            WpfPoint anchor = GetConstructionRelationalAnchorPoint(source);
            int index = 0;
            // A null constraint list is treated as empty. Only enabled constraints of a relational
            // kind get a label.
            foreach (var constraint in (source.ConstructionGeometricConstraints ?? []).Where(c => c.IsEnabled && IsConstructionRelationalConstraintKind(c.Kind)))
            {
                bool broken = _constructionRelationalConstraintIssueById.ContainsKey(constraint.Id);
                Border border = CreateWorkspaceOverlayLabel(GetConstructionConstraintSymbol(constraint.Kind) + (broken ? " !" : string.Empty), scale, true);
                border.ToolTip = BuildConstructionConstraintToolTip(source, constraint, broken);
                Canvas.SetLeft(border, anchor.X + 10d / scale);
                // Labels stack 18 screen pixels apart, starting 10 pixels below the anchor. At
                // scale 2 the first sits 5 units down and the second 14 units down.
                Canvas.SetTop(border, anchor.Y + (10d + 18d * index++) / scale);
                // A high z-index keeps the labels above the drawn items.
                Panel.SetZIndex(border, 100003);
                AddConstructionConstraintIndicatorElement(border);
            }
        }

        /// <summary>
        /// Length and angle dimensions show their value beside the dimensioned segment, on the
        /// side opposite the direction symbol.
        /// </summary>
        private void AddConstructionParametricConstraintIndicators(WorkspaceItem source)
        {
            if (!ShouldShowConstructionConstraintLabels())
                return;

            // Uses the same clamped scale as the relational labels.
            double scale = Math.Max(0.05d, WorkspaceScaleTransform?.ScaleX ?? 1d);
            foreach (var constraint in (source.ConstructionGeometricConstraints ?? []).Where(c => c.IsEnabled && IsConstructionParametricConstraintKind(c.Kind)))
            {
                // Constraints whose segment cannot be found, or whose segment has no direction to
                // normalise, get no label.
                if (!TryGetConstructionConstraintSegment(source, constraint.SourceSegmentIndex, out var start, out var end) ||
                    !TryNormalizeConstructionDirection(end - start, out var direction))
                    continue;

                bool broken = _brokenConstructionParametricConstraintIds.Contains(constraint.Id);
                // Angles and lengths use up to three decimals. Non-driving values add "(rif.)" and
                // broken ones add " !". For example, a non-driving broken length of 12.5 reads "L
                // 12.5 mm (rif.) !".
                string text = (string.Equals(constraint.Kind, ConstructionConstraintAngle, StringComparison.Ordinal)
                                  ? $"∠ {constraint.Value:0.###}°"
                                  : $"L {constraint.Value:0.###} mm") + (constraint.IsDriving ? string.Empty : " (rif.)") + (broken ? " !" : string.Empty);
                Border border = CreateWorkspaceOverlayLabel(text, scale, true);
                WpfPoint mid = new((start.X + end.X) * 0.5d, (start.Y + end.Y) * 0.5d);
                // (-direction.Y, direction.X) is the segment's normal, and subtracting it moves
                // the label 14 screen pixels to that normal's opposite side. For direction (1, 0)
                // the label sits 14/scale units above the midpoint, since canvas Y grows
                // downwards.
                WpfPoint labelPoint = mid - new Vector(-direction.Y, direction.X) * (14d / scale);
                // The label has not been laid out yet, so it is measured with unlimited space to
                // get the DesiredSize used for centering it on labelPoint.
                border.Measure(new WpfSize(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(border, labelPoint.X - border.DesiredSize.Width * 0.5d);
                Canvas.SetTop(border, labelPoint.Y - border.DesiredSize.Height * 0.5d);
                Panel.SetZIndex(border, 100003);
                AddConstructionConstraintIndicatorElement(border);
            }
        }

        /// <summary>
        /// A relational constraint whose reference is gone, or is no longer a usable entity, is
        /// marked with an issue; one whose reference is back loses the mark.
        /// </summary>
        private void ValidateConstructionRelationalConstraintHealth()
        {
            // ToDictionary throws ArgumentException if two workspace items share an Id.
            var itemsById = _workspaceItems.ToDictionary(item => item.Id, StringComparer.Ordinal);
            foreach (var item in _workspaceItems)
            {
                foreach (var constraint in item.ConstructionGeometricConstraints ?? [])
                {
                    if (!IsConstructionRelationalConstraintKind(constraint.Kind))
                        continue;

                    // A missing or blank target Id, or one naming no current item, records the
                    // "Riferimento eliminato" issue. The mark is removed only when it is exactly
                    // that text, so other issue texts stored for the same constraint are kept.
                    if (string.IsNullOrWhiteSpace(constraint.TargetItemId) || !itemsById.ContainsKey(constraint.TargetItemId))
                        _constructionRelationalConstraintIssueById[constraint.Id] = "Riferimento eliminato";
                    else if (string.Equals(_constructionRelationalConstraintIssueById.GetValueOrDefault(constraint.Id), "Riferimento eliminato", StringComparison.Ordinal))
                        _constructionRelationalConstraintIssueById.Remove(constraint.Id);
                }
            }
        }

        /// <summary>
        /// One entry per constraint of every item, in item order; includeDisabled keeps the
        /// switched-off ones so they can be turned back on. An entry has an issue when any of the
        /// broken or issue tables names its constraint.
        /// </summary>
        private List<ConstructionConstraintManagerEntry> AnalyzeConstructionConstraintSystem(bool includeDisabled)
        {
            // Relational issue text wins over the general issue text. A constraint listed only in
            // a broken set still counts as having an issue and is shown as "non soddisfatto".
            var entries = new List<ConstructionConstraintManagerEntry>();
            foreach (var item in _workspaceItems)
            {
                foreach (var constraint in item.ConstructionGeometricConstraints ?? [])
                {
                    if (!constraint.IsEnabled && !includeDisabled)
                        continue;

                    string? issue = _constructionRelationalConstraintIssueById.GetValueOrDefault(constraint.Id)
                                    ?? _constructionConstraintIssueById.GetValueOrDefault(constraint.Id);
                    bool hasIssue = issue != null ||
                                    _brokenConstructionGeometricConstraintIds.Contains(constraint.Id) ||
                                    _brokenConstructionParametricConstraintIds.Contains(constraint.Id);
                    // Parametric constraints show their value, while other kinds use their label
                    // text.
                    string label = IsConstructionParametricConstraintKind(constraint.Kind)
                        ? (string.Equals(constraint.Kind, ConstructionConstraintAngle, StringComparison.Ordinal) ? $"angolo {constraint.Value:0.###}°" : $"lunghezza {constraint.Value:0.###} mm")
                        : GetConstructionConstraintLabel(constraint.Kind);
                    // Only a null item name falls back to the kind label. An empty name is used as
                    // it is.
                    entries.Add(new ConstructionConstraintManagerEntry
                    {
                        Item = item,
                        Constraint = constraint,
                        HasIssue = hasIssue,
                        DisplayText = $"{item.Name ?? item.KindLabel} · {label}"
                                      + (constraint.IsEnabled ? string.Empty : " · disattivato")
                                      + (hasIssue ? " · ⚠ " + (issue ?? "non soddisfatto") : string.Empty)
                    });
                }
            }

            return entries;
        }
    }
}
