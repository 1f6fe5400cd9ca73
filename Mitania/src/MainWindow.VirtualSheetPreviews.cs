/*
 * Keeps several virtual sheets of workspace items. Only the active sheet is loaded into the real
 * workspace; every sheet gets a small scaled preview card in a strip. Before adding a sheet,
 * opening a sheet's menu or deleting one, the code calls
 * StoreActiveVirtualWorkspaceSheetFromCurrentItems so live edits are written back into the active
 * sheet first. Each card stores its sheet index in Tag, and the click, right-click and delete-menu
 * handlers read it from there. Previews fit the configured machine area into the card and draw
 * each item through a chain of translate, mirror, rotate, scale and offset transforms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends an empty sheet and loads it as the active workspace. Setup and storing must run
    /// before the append so the current items are saved into the sheet that held them.
    /// </summary>
    private void VirtualSheetsAddButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.VirtualSheets, "Fogli virtuali")) return;
        // The return value is ignored. On first use this turns the workspace into two sheets, so
        // the sheet added below is the third.
        EnsureManualVirtualWorkspaceSheetsAvailable();
        StoreActiveVirtualWorkspaceSheetFromCurrentItems();

        // The number is the count plus one. With two sheets the new sheet is built with number 3.
        var newSheet = CreateVirtualWorkspaceSheet(_virtualWorkspaceSheets.Count + 1);
        _virtualWorkspaceSheets.Add(newSheet);
        _virtualWorkspaceSheetsEnabled = true;
        _virtualWorkspaceSheetsPanelHiddenByUser = false;
        // Count - 1 is the sheet just appended.
        LoadVirtualWorkspaceSheetIntoMainWorkspace(_virtualWorkspaceSheets.Count - 1, fitView: true);
        UpdateStatus(Loc.F("Status.040", $"Creato {newSheet.Name}: foglio vuoto pronto per altri pezzi. Sempre una griglia reale alla volta, perché il laser non ha il dono dell'ubiquità."));
        e.Handled = true;
    }

    /// <summary>
    /// Returns true only when it has just built the sheet list from the current workspace. If the
    /// mode is already running, it stores the active sheet and returns false.
    /// </summary>
    private bool EnsureManualVirtualWorkspaceSheetsAvailable()
    {
        if (_virtualWorkspaceSheetsEnabled && _virtualWorkspaceSheets.Count > 0)
        {
            StoreActiveVirtualWorkspaceSheetFromCurrentItems();
            return false;
        }

        // Floating items are kept in their own list and belong to no sheet. Only the primary items
        // become the first sheet.
        SplitCurrentWorkspaceForVirtualSheetStorage(out var primaryItems, out var floatingItems);
        _virtualWorkspaceSheets.Clear();
        _virtualWorkspaceFloatingItems.Clear();
        _virtualWorkspaceFloatingItems.AddRange(floatingItems);

        // The mode always starts with two sheets: the current content plus an empty second sheet,
        // with index 0 active.
        _virtualWorkspaceSheets.Add(new VirtualWorkspaceSheet
        {
            Name = "Foglio 1",
            Items = primaryItems
        });
        _virtualWorkspaceSheets.Add(CreateVirtualWorkspaceSheet(2));
        _activeVirtualWorkspaceSheetIndex = 0;
        _virtualWorkspaceSheetsEnabled = true;
        return true;
    }

    /// <summary>
    /// Active cards get a yellow border, an arrow cursor and no left-click handler, so clicking
    /// them does nothing. Inactive cards switch sheets on left click.
    /// </summary>
    private FrameworkElement CreateVirtualWorkspaceSheetPreviewCard(int sheetIndex)
    {
        var isActive = sheetIndex == _activeVirtualWorkspaceSheetIndex;
        var sheet = _virtualWorkspaceSheets[sheetIndex];
        var card = new Border
        {
            Width = 154,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(isActive ? Color.FromArgb(215, 41, 52, 62) : Color.FromArgb(200, 25, 30, 38)),
            BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(255, 216, 77) : Color.FromArgb(170, 95, 111, 132)),
            BorderThickness = new Thickness(isActive ? 1.6 : 1),
            Cursor = isActive ? Cursors.Arrow : Cursors.Hand,
            Tag = sheetIndex,
            ToolTip = isActive ? Loc.K("VirtualSheet.ActiveTooltip") : Loc.K("VirtualSheet.ActivateTooltip")
        };
        card.ContextMenu = CreateVirtualWorkspaceSheetContextMenu(sheetIndex);
        // The right-button press handler builds and opens a fresh menu itself.
        card.PreviewMouseRightButtonDown += VirtualWorkspaceSheetPreview_PreviewMouseRightButtonDown;
        card.PreviewMouseRightButtonUp += VirtualWorkspaceSheetPreview_PreviewMouseRightButtonUp;
        // Both the tunnelling and the bubbling right-button release are marked handled, so the
        // release gets no default handling after the menu has already been opened on press.
        card.MouseRightButtonUp += VirtualWorkspaceSheetPreview_PreviewMouseRightButtonUp;
        if (!isActive) card.MouseLeftButtonDown += VirtualWorkspaceSheetPreview_MouseLeftButtonDown;

        var panel = new StackPanel();
        card.Child = panel;
        panel.Children.Add(new TextBlock
        {
            Text = isActive ? Loc.F("VirtualSheet.ActiveName", $"{sheet.Name} · ATTIVA") : sheet.Name,
            Foreground = new SolidColorBrush(isActive ? Color.FromRgb(255, 232, 135) : Color.FromRgb(226, 232, 240)),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // The 136-pixel canvas fits inside the 154-pixel card minus 6 pixels of padding on each
        // side.
        panel.Children.Add(BuildVirtualWorkspaceSheetPreviewCanvas(sheetIndex, 136, 88));
        panel.Children.Add(new TextBlock
        {
            Text = isActive ? $"{sheet.Items.Count} oggetti · laser" : Loc.F("Dynamic.079", $"{sheet.Items.Count} oggetti · anteprima"),
            Foreground = new SolidColorBrush(Color.FromRgb(160, 174, 192)),
            FontSize = 9.5,
            Margin = new Thickness(0, 4, 0, 0)
        });
        return card;
    }

    /// <summary>
    /// The single menu item carries the sheet index in its Tag for the delete handler.
    /// </summary>
    private ContextMenu CreateVirtualWorkspaceSheetContextMenu(int sheetIndex)
    {
        var menu = new ContextMenu();
        var deleteItem = new MenuItem { Header = Loc.T("Elimina foglio"), Tag = sheetIndex };
        deleteItem.Click += VirtualWorkspaceSheetDeleteMenuItem_Click;
        menu.Items.Add(deleteItem);
        return menu;
    }

    /// <summary>
    /// Stores live items first so that a delete from this menu works on current data. It then
    /// builds a new menu, anchors it to the card and opens it at once.
    /// </summary>
    private void VirtualWorkspaceSheetPreview_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not int sheetIndex) return;
        StoreActiveVirtualWorkspaceSheetFromCurrentItems();
        var menu = CreateVirtualWorkspaceSheetContextMenu(sheetIndex);
        menu.PlacementTarget = element;
        element.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void VirtualWorkspaceSheetPreview_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void VirtualWorkspaceSheetDeleteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not int sheetIndex) return;
        DeleteVirtualWorkspaceSheet(sheetIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Ignored when the mode is off, the index is out of range, or only one sheet exists. So at
    /// least two sheets exist past this line.
    /// </summary>
    private void DeleteVirtualWorkspaceSheet(int sheetIndex)
    {
        if (!_virtualWorkspaceSheetsEnabled || sheetIndex < 0 || sheetIndex >= _virtualWorkspaceSheets.Count || _virtualWorkspaceSheets.Count <= 1) return;

        StoreActiveVirtualWorkspaceSheetFromCurrentItems();
        var deletedName = _virtualWorkspaceSheets[sheetIndex].Name;
        var previousActiveIndex = _activeVirtualWorkspaceSheetIndex;
        var deletedActiveSheet = sheetIndex == previousActiveIndex;

        // Distance constraints for each distinct non-blank item id are removed. ToList
        // materialises the ids before the removals run.
        foreach (var itemId in _virtualWorkspaceSheets[sheetIndex].Items.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList())
            RemoveDistanceConstraintsForItem(itemId);

        _virtualWorkspaceSheets.RemoveAt(sheetIndex);

        // The guard ensured two or more sheets, so exactly one remains here.
        if (_virtualWorkspaceSheets.Count <= 1)
        {
            // If the deleted sheet was live, the survivor is loaded before the mode is cleared so
            // its items become the workspace. Otherwise the survivor was already the live sheet.
            if (deletedActiveSheet && _virtualWorkspaceSheets.Count == 1)
            {
                _activeVirtualWorkspaceSheetIndex = 0;
                LoadVirtualWorkspaceSheetIntoMainWorkspace(0, fitView: true);
            }
            else
            {
                _activeVirtualWorkspaceSheetIndex = 0;
            }

            ClearVirtualWorkspaceSheets();
            UpdateStatus(Loc.F("Status.041", $"Eliminato {deletedName}. Resta un solo foglio: modalità fogli virtuali chiusa."));
            return;
        }

        // Example with four sheets and index 2 active. Deleting 0 makes the active index 1, which
        // is the same sheet shifted left. Deleting 2 makes it Min(2, 2) = 2, the next sheet. With
        // 3 active, deleting 3 gives Min(3, 2) = 2. Deleting 3 while 2 is active leaves it at 2.
        if (sheetIndex < previousActiveIndex) _activeVirtualWorkspaceSheetIndex = Math.Max(0, previousActiveIndex - 1);
        else if (deletedActiveSheet) _activeVirtualWorkspaceSheetIndex = Math.Min(sheetIndex, _virtualWorkspaceSheets.Count - 1);
        else _activeVirtualWorkspaceSheetIndex = previousActiveIndex;

        // Names are rebuilt from position, so after a delete each sheet is named "Foglio" plus its
        // index + 1.
        RenumberVirtualWorkspaceSheets();
        // The workspace is reloaded only if the live sheet was removed. Otherwise only the preview
        // strip needs redrawing.
        if (deletedActiveSheet) LoadVirtualWorkspaceSheetIntoMainWorkspace(_activeVirtualWorkspaceSheetIndex, fitView: true);
        else RefreshVirtualWorkspaceSheetPreviewStrip();

        UpdateStatus(Loc.F("Status.042", $"Eliminato {deletedName}. Restano {_virtualWorkspaceSheets.Count} fogli virtuali."));
    }

    private void RenumberVirtualWorkspaceSheets()
    {
        for (int i = 0; i < _virtualWorkspaceSheets.Count; i++)
            _virtualWorkspaceSheets[i].Name = $"Foglio {i + 1}";
    }

    /// <summary>
    /// Attached only to inactive cards.
    /// </summary>
    private void VirtualWorkspaceSheetPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not int sheetIndex) return;
        SwitchVirtualWorkspaceSheet(sheetIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Example: a 400×400 area in a 136×88 preview gives scale Min(0.34, 0.22) = 0.22. The cut area
    /// is 88×88, centred with offsetX 24 and offsetY 0. Non-finite or non-positive machine sizes
    /// fall back to 400.
    /// </summary>
    private Canvas BuildVirtualWorkspaceSheetPreviewCanvas(int sheetIndex, double previewWidth, double previewHeight)
    {
        var area = GetConfiguredMachineArea();
        var machineWidth = area.Item1;
        var machineHeight = area.Item2;
        machineWidth = IsFinitePositive(machineWidth) ? machineWidth : 400;
        machineHeight = IsFinitePositive(machineHeight) ? machineHeight : 400;

        var surface = new Canvas
        {
            Width = previewWidth,
            Height = previewHeight,
            Background = new SolidColorBrush(Color.FromRgb(13, 17, 23)),
            ClipToBounds = true
        };

        var scale = Math.Min(previewWidth / machineWidth, previewHeight / machineHeight);
        var cutWidth = machineWidth * scale;
        var cutHeight = machineHeight * scale;
        var offsetX = (previewWidth - cutWidth) / 2.0;
        var offsetY = (previewHeight - cutHeight) / 2.0;

        var border = new Rectangle
        {
            Width = cutWidth,
            Height = cutHeight,
            Stroke = new SolidColorBrush(Color.FromArgb(150, 111, 130, 152)),
            StrokeThickness = 1,
            Fill = new SolidColorBrush(Color.FromArgb(42, 42, 51, 63))
        };
        Canvas.SetLeft(border, offsetX);
        Canvas.SetTop(border, offsetY);
        surface.Children.Add(border);

        // i runs from 1 to 3, drawing lines at the quarters, so the area shows a 4×4 grid.
        for (var i = 1; i < 4; i++)
        {
            var x = offsetX + (cutWidth * i / 4.0);
            var y = offsetY + (cutHeight * i / 4.0);
            surface.Children.Add(new Line { X1 = x, Y1 = offsetY, X2 = x, Y2 = offsetY + cutHeight, Stroke = new SolidColorBrush(Color.FromArgb(36, 148, 163, 184)), StrokeThickness = 0.6 });
            surface.Children.Add(new Line { X1 = offsetX, Y1 = y, X2 = offsetX + cutWidth, Y2 = y, Stroke = new SolidColorBrush(Color.FromArgb(36, 148, 163, 184)), StrokeThickness = 0.6 });
        }

        // Items are drawn in list order, so later items overlap earlier ones.
        foreach (var item in _virtualWorkspaceSheets[sheetIndex].Items)
        {
            var element = CreateVirtualSheetPreviewElement(item, scale, offsetX, offsetY);
            if (element != null) surface.Children.Add(element);
        }

        return surface;
    }

    /// <summary>
    /// Returns null for items with empty bounds or bounds 0.001 or less in width or height, and for
    /// empty geometry. Those items are skipped in the preview.
    /// </summary>
    private FrameworkElement? CreateVirtualSheetPreviewElement(WorkspaceItem item, double scale, double offsetX, double offsetY)
    {
        var world = GetRawItemBounds(item);
        if (world.IsEmpty || world.Width <= 0.001 || world.Height <= 0.001) return null;

        Geometry? local = BuildVirtualSheetPreviewLocalGeometry(item, out var localOrigin);
        if (local == null || local.IsEmpty()) return null;

        // The line geometry is frozen and a frozen object cannot take a Transform.
        // CloneCurrentValue gives a modifiable copy.
        var geometry = local.CloneCurrentValue();
        geometry.Transform = BuildVirtualSheetPreviewTransform(item, world, localOrigin, scale, offsetX, offsetY);

        // Only closed, filled traces get a translucent fill. IsHitTestVisible is false so clicks
        // reach the card.
        var path = new Path
        {
            Data = geometry,
            Fill = item.IsTraceFilledArea && item.IsClosedPolyline ? new SolidColorBrush(Color.FromArgb(44, 248, 113, 113)) : Brushes.Transparent,
            Stroke = GetVirtualSheetPreviewBrush(item.Operation),
            StrokeThickness = 1.1,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        ApplyTechnicalStrokeStyle(path);
        return path;
    }

    /// <summary>
    /// Builds each shape with its own origin at 0,0 and returns in localOrigin where that origin
    /// sits in world space. Rectangles use their raw bounds' top-left instead of X,Y.
    /// </summary>
    private Geometry? BuildVirtualSheetPreviewLocalGeometry(WorkspaceItem item, out Point localOrigin)
    {
        localOrigin = new Point(item.X, item.Y);
        switch (item.Kind)
        {
            case WorkspaceItemKind.Line:
                var lineGeometry = new StreamGeometry();
                using (var ctx = lineGeometry.Open())
                {
                    // The figure is open and unfilled. Width and Height act as the end point's
                    // offset from the start.
                    ctx.BeginFigure(new Point(0, 0), false, false);
                    ctx.LineTo(new Point(item.Width, item.Height), true, false);
                }
                lineGeometry.Freeze();
                return lineGeometry;

            case WorkspaceItemKind.Polyline:
                return BuildPolylineGeometry(item, 0);

            case WorkspaceItemKind.Rectangle:
                var rawBounds = GetRawItemBounds(item);
                localOrigin = new Point(rawBounds.Left, rawBounds.Top);
                return BuildRectangleGeometry(item, 0);

            case WorkspaceItemKind.Ellipse:
            case WorkspaceItemKind.Circle:
                // Sizes are clamped to at least 0.1 so degenerate shapes still produce geometry.
                return new EllipseGeometry(new Rect(0, 0, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height)));

            case WorkspaceItemKind.Text:
                return BuildTextGeometry(item, 0, materializeCurves: true);

            case WorkspaceItemKind.Image:
                return new RectangleGeometry(new Rect(0, 0, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height)), 1.5, 1.5);

            default:
                return new RectangleGeometry(new Rect(0, 0, Math.Max(0.1, item.Width), Math.Max(0.1, item.Height)));
        }
    }

    /// <summary>
    /// TransformGroup applies its children in order. Local geometry moves to world position, is
    /// mirrored and then rotated about the centre of the raw bounds, and is finally scaled and
    /// offset into the preview. Example: world point (100, 50) with scale 0.22 and offset (24, 0)
    /// lands at (46, 11).
    /// </summary>
    private static Transform BuildVirtualSheetPreviewTransform(WorkspaceItem item, Rect rawBounds, Point localOrigin, double scale, double offsetX, double offsetY)
    {
        var group = new TransformGroup();
        group.Children.Add(new TranslateTransform(localOrigin.X, localOrigin.Y));

        if (item.IsMirroredHorizontal || item.IsMirroredVertical)
        {
            var center = new Point(rawBounds.Left + (rawBounds.Width * 0.5), rawBounds.Top + (rawBounds.Height * 0.5));
            group.Children.Add(new ScaleTransform(item.IsMirroredHorizontal ? -1 : 1, item.IsMirroredVertical ? -1 : 1, center.X, center.Y));
        }

        // Rotations of 0.01 degrees or less are skipped.
        if (Math.Abs(item.RotationDegrees) > 0.01)
        {
            var center = new Point(rawBounds.Left + (rawBounds.Width * 0.5), rawBounds.Top + (rawBounds.Height * 0.5));
            group.Children.Add(new RotateTransform(item.RotationDegrees, center.X, center.Y));
        }

        group.Children.Add(new ScaleTransform(scale, scale));
        group.Children.Add(new TranslateTransform(offsetX, offsetY));
        return group;
    }

    /// <summary>
    /// Engrave is blue, EngraveFill purple and Guide green; any other operation is red. Each call
    /// creates a new brush.
    /// </summary>
    private static Brush GetVirtualSheetPreviewBrush(OperationKind operation)
    {
        return operation switch
        {
            OperationKind.Engrave => new SolidColorBrush(Color.FromRgb(93, 173, 255)),
            OperationKind.EngraveFill => new SolidColorBrush(Color.FromRgb(168, 112, 255)),
            OperationKind.Guide => new SolidColorBrush(Color.FromRgb(127, 208, 160)),
            _ => new SolidColorBrush(Color.FromRgb(248, 113, 113))
        };
    }
}
