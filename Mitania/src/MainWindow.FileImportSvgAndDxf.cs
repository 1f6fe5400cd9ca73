/*
 * Brings SVG, DXF, .lbrn/.lbrn2 project files and raster images into the workspace, started either
 * from a multi-select open dialog or by dropping files on the canvas. Both routes end in
 * ImportFilesIntoWorkspace, which keeps only supported extensions and saves one undo state. It
 * then walks a placement cursor left to right from a start point, wrapping rows past X 1000, and
 * adds every created item in one batch. SVG files are parsed as XML into flattened vector shapes,
 * with a single image item as fallback. DXF files go through DxfImportService and then a legacy
 * entity parser, with source layers rebuilt as workspace layers. Comparing the layer count before
 * and after the loop tells which layer UI refresh to run.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

/// <summary>
/// Main user interface layer for the machine workspace.
/// The logic is intentionally organized in thematically separated partial classes to keep changes traceable.
/// </summary>
public partial class MainWindow : Window
{
    private void ImportSvg_Click(object sender, RoutedEventArgs e)
    {
        // Stops before any dialog opens when the current edition lacks project import.
        if (!EnsureFeatureAvailable(ProductFeature.ProjectImport, "Importazione SVG")) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("Importa SVG"),
            Filter = "SVG|*.svg|Tutti i file|*.*",
            Multiselect = true
        };
        // Opens in the folder remembered for imports; ImportFilesIntoWorkspace stores the folder
        // of the last imported file under the same kind.
        ApplyRememberedDialogFolder(dialog, FileDialogFolderKind.Import);
        // ShowDialog returns a nullable bool, so a cancel (false) or a closed dialog (null) both
        // leave without touching the workspace.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A dialog import has no pointer position, so the centre of the machine area is used and
        // the first item is centred on it. ResolveConfiguredImportPlacement may still replace both
        // choices.
        var startCanvasPoint = GetImportCenterCanvasPoint();
        ImportFilesIntoWorkspace(dialog.FileNames, startCanvasPoint, centerFirstItemOnPoint: true);
    }

    private void WorkspaceCanvas_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        // Sets the drag effect and the highlight as soon as the pointer enters; DragOver repeats
        // this on every move.
        UpdateDragDropState(e);
        UpdateWorkspaceDropVisual(isActive: true);
    }

    private void WorkspaceCanvas_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        UpdateDragDropState(e);
        UpdateWorkspaceDropVisual(isActive: true);
        // The drop coordinates are only shown while the drag carries at least one supported file
        // and import is available.
        if (TryGetImportableFiles(e, out _))
        {
            // Uses the same WorkspaceHostBorder position and ScreenToCanvas conversion as the drop
            // handler, so the status shows where the import will start.
            var dropPoint = e.GetPosition(WorkspaceHostBorder);
            var canvasPoint = ScreenToCanvas(dropPoint);
            UpdateStatus(Loc.F("Status.008", $"Rilascia per importare sulla griglia: X {canvasPoint.X:0}, Y {canvasPoint.Y:0}"));
        }
    }

    private void WorkspaceCanvas_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        UpdateWorkspaceDropVisual(isActive: false);
        UpdateStatus("Drag & drop annullato.");
    }

    private void WorkspaceCanvas_Drop(object sender, System.Windows.DragEventArgs e)
    {
        UpdateWorkspaceDropVisual(isActive: false);
        // The files are checked again at drop time, which yields only the supported paths to
        // import.
        if (!TryGetImportableFiles(e, out var files))
        {
            UpdateStatus("Nessun file supportato nel drop.");
            return;
        }

        var dropPoint = e.GetPosition(WorkspaceHostBorder);
        var canvasPoint = ScreenToCanvas(dropPoint);
        // Dropped files start at the pointer with centring off. The first raster item's top-left
        // lands there, and vector files are created with their bounds starting there.
        ImportFilesIntoWorkspace(files, canvasPoint);
    }

    private void UpdateDragDropState(System.Windows.DragEventArgs e)
    {
        // Marks the event handled and reports Copy or None, which tells the drag source whether
        // the data would be accepted.
        e.Handled = true;
        e.Effects = TryGetImportableFiles(e, out _)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
    }

    private bool TryGetImportableFiles(System.Windows.DragEventArgs e, out string[] files)
    {
        // files is assigned on every path and is an empty array whenever the method returns false,
        // so callers never see null.
        files = Array.Empty<string>();
        if (!IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            return false;
        }

        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return false;
        }

        // The as-cast yields null when the FileDrop payload is not a string array, and that is
        // treated as no files.
        var dropped = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
        if (dropped == null)
        {
            return false;
        }

        // Keeps the dropped order; a drop containing only unsupported files, such as a single
        // .txt, returns false.
        files = dropped.Where(IsSupportedImportFile).ToArray();
        return files.Length > 0;
    }

    private static bool IsSupportedImportFile(string path)
    {
        // Path.GetExtension keeps the dot and returns an empty string when there is no extension.
        // Lowercasing lets "logo.SVG" match ".svg".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".svg" or ".dxf" or ".lbrn" or ".lbrn2";
    }

    /// <summary>
    /// Paths with these extensions are routed to CreateItemsFromExternalProject by
    /// ImportFilesIntoWorkspace.
    /// </summary>
    private static bool IsExternalProjectExtension(string extension)
        => extension is ".lbrn" or ".lbrn2";

    private void UpdateWorkspaceDropVisual(bool isActive)
    {
        // A blue border and a thicker line mark an active drop target, and the neutral colour with
        // thickness 1 restores the idle look.
        WorkspaceHostBorder.BorderBrush = isActive
            ? new SolidColorBrush(Color.FromRgb(55, 135, 225))
            : new SolidColorBrush(Color.FromRgb(52, 60, 71));
        WorkspaceHostBorder.BorderThickness = isActive ? new Thickness(2) : new Thickness(1);
        // Swaps the hint bar between the drop instruction and the normal tool hints.
        HintTextBlock.Text = isActive
            ? "Rilascia qui PNG/JPG/BMP/GIF/SVG/DXF/LBRN per importarli sulla griglia"
            : "Selezione: click/sposta | Pan: tasto destro o mano | Forme: trascina per creare | Testo: click per inserire";
    }

    private System.Windows.Point GetImportCenterCanvasPoint()
    {
        // Centre of the configured machine area, e.g. an area of 400 × 300 gives (200, 150).
        var (width, height) = GetConfiguredMachineArea();
        return new System.Windows.Point(width / 2, height / 2);
    }

    private void ImportFilesIntoWorkspace(IEnumerable<string> files, System.Windows.Point startCanvasPoint, bool centerFirstItemOnPoint = false)
    {
        // Checked again here because both the dialog and the drop route feed this method.
        if (!IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            UpdateStatus(Loc.T("Importazione file non disponibile nell'edizione corrente."));
            return;
        }

        // Distinct uses ordinal string equality, so the same path given twice with identical text
        // is imported once.
        var uniqueFiles = files.Where(IsSupportedImportFile).Distinct().ToArray();
        if (uniqueFiles.Length == 0)
        {
            UpdateStatus("Nessun file supportato da importare.");
            return;
        }

        // Both arguments are passed by reference, so configured placement may replace the start
        // point and the centring choice before the cursor is set from them.
        ResolveConfiguredImportPlacement(ref startCanvasPoint, ref centerFirstItemOnPoint);

        // The undo snapshot is taken once for the whole import, before default layers, imported
        // layers or items are added.
        SaveStateForUndo("ImportFilesIntoWorkspace");
        EnsureDefaultWorkspaceLayers();
        // The layer count after the defaults exist; the difference at the end counts only layers
        // created while importing, such as DXF source layers.
        var insertedStart = _workspaceLayers.Count;

        // The cursor is the top-left for the next file. Example: start X 200 and an item 300 wide
        // move the cursor to 518. A next item 500 wide gives 1036, which is above 1000, so X
        // returns to 200 and Y drops by that item's height plus 18.
        double cursorX = startCanvasPoint.X;
        double cursorY = startCanvasPoint.Y;
        const double spacing = 18;
        const double wrapWidth = 1000;

        // Selected at the end; it stays null when nothing was imported.
        WorkspaceItem lastImported = null;
        int importedCount = 0;
        // Items are collected here and added to the workspace together after every file is
        // processed.
        var pendingItems = new List<WorkspaceItem>();

        foreach (var path in uniqueFiles)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".svg")
            {
                // The SVG shapes are created with their combined bounds starting at the cursor.
                var svgItems = CreateItemsFromSvg(path, new System.Windows.Point(cursorX, cursorY));
                // An empty result means the file could not be read or held no drawable shapes, so
                // the whole file becomes one image item instead.
                if (svgItems.Count == 0)
                {
                    var fallback = CreateSvgPlaceholderItem(path, cursorX, cursorY);
                    // Centring applies only to the first item of the whole import, while
                    // importedCount is still zero.
                    if (centerFirstItemOnPoint && importedCount == 0)
                    {
                        fallback.X = startCanvasPoint.X - (fallback.Width / 2);
                        fallback.Y = startCanvasPoint.Y - (fallback.Height / 2);
                        // The cursor follows the centred item so the next files continue from it;
                        // a wrap still returns X to the original start X.
                        cursorX = fallback.X;
                        cursorY = fallback.Y;
                    }

                    pendingItems.Add(fallback);
                    lastImported = fallback;
                    importedCount++;
                    cursorX += fallback.Width + spacing;
                    if (cursorX > wrapWidth)
                    {
                        cursorX = startCanvasPoint.X;
                        cursorY += fallback.Height + spacing;
                    }
                }
                else
                {
                    // Simplification runs before grouping and before any bounds are taken, so
                    // centring and cursor advance use the simplified shapes.
                    ApplyConfiguredImportSimplification(svgItems);
                    if (_uiPreferences.GroupImportedVectorFiles)
                    {
                        // One fresh id per file ("N" format, 32 hex digits with no hyphens) groups
                        // all shapes of that file.
                        var svgGroupId = Guid.NewGuid().ToString("N");
                        foreach (var item in svgItems)
                        {
                            item.ObjectGroupId = svgGroupId;
                        }
                    }

                    if (centerFirstItemOnPoint && importedCount == 0)
                    {
                        // Moves the file so its bounds centre sits on the start point. Example:
                        // bounds left 10, top 20, size 100 × 40 give a centre of (60, 40); with
                        // start (200, 150), dx is 140 and dy is 110.
                        var svgBounds = GetItemsBounds(svgItems);
                        if (!svgBounds.IsEmpty)
                        {
                            var dx = startCanvasPoint.X - (svgBounds.Left + svgBounds.Width / 2);
                            var dy = startCanvasPoint.Y - (svgBounds.Top + svgBounds.Height / 2);
                            foreach (var item in svgItems)
                            {
                                item.X += dx;
                                item.Y += dy;
                            }

                            // The cursor moves with the group so that rows keep their relative
                            // position. X is recomputed below from the shifted bounds, so this
                            // mainly carries the Y offset.
                            cursorX += dx;
                            cursorY += dy;
                        }
                    }

                    foreach (var item in svgItems)
                    {
                        pendingItems.Add(item);
                        lastImported = item;
                        importedCount++;
                    }

                    // The bounds are taken after any shift. The next file starts 18 right of them,
                    // or the cursor advances a fixed 238 when the bounds are empty.
                    var placedSvgBounds = GetItemsBounds(svgItems);
                    cursorX = placedSvgBounds.IsEmpty ? cursorX + 238 : placedSvgBounds.Right + spacing;
                    if (cursorX > wrapWidth)
                    {
                        cursorX = startCanvasPoint.X;
                        // On a wrap, Y moves to this file's bottom plus spacing rather than adding
                        // to the cursor, so a tall vector file pushes the next row below itself.
                        cursorY = placedSvgBounds.IsEmpty ? cursorY + 238 : placedSvgBounds.Bottom + spacing;
                    }
                }
            }
            else if (extension == ".dxf")
            {
                // An empty DXF result adds nothing and has no fallback item. On the service path,
                // CreateItemsFromDxf already applies the configured simplification.
                var dxfItems = CreateItemsFromDxf(path, new System.Windows.Point(cursorX, cursorY));
                if (dxfItems.Count > 0)
                {
                    if (_uiPreferences.GroupImportedVectorFiles)
                    {
                        var dxfGroupId = Guid.NewGuid().ToString("N");
                        foreach (var item in dxfItems)
                        {
                            item.ObjectGroupId = dxfGroupId;
                        }
                    }

                    // The bounds are computed before centring and recomputed after the shift,
                    // because the cursor advance below reads bounds.Right and bounds.Bottom.
                    var bounds = GetItemsBounds(dxfItems);
                    if (centerFirstItemOnPoint && importedCount == 0 && !bounds.IsEmpty)
                    {
                        var dx = startCanvasPoint.X - (bounds.Left + bounds.Width / 2);
                        var dy = startCanvasPoint.Y - (bounds.Top + bounds.Height / 2);
                        foreach (var item in dxfItems)
                        {
                            item.X += dx;
                            item.Y += dy;
                        }

                        bounds = GetItemsBounds(dxfItems);
                    }

                    foreach (var item in dxfItems)
                    {
                        pendingItems.Add(item);
                        lastImported = item;
                        importedCount++;
                    }

                    // A DXF with empty bounds advances the cursor by a fixed 98.
                    cursorX = bounds.IsEmpty ? cursorX + 98 : bounds.Right + spacing;
                    if (cursorX > wrapWidth)
                    {
                        cursorX = startCanvasPoint.X;
                        cursorY = bounds.IsEmpty ? cursorY + 98 : bounds.Bottom + spacing;
                    }
                }
            }
            else if (IsExternalProjectExtension(extension))
            {
                // Project files are placed like SVG shapes, with simplification, optional grouping
                // and centring, and a fixed 180 advance when bounds are empty.
                var externalItems = CreateItemsFromExternalProject(path, new System.Windows.Point(cursorX, cursorY));
                if (externalItems.Count > 0)
                {
                    ApplyConfiguredImportSimplification(externalItems);
                    if (_uiPreferences.GroupImportedVectorFiles)
                    {
                        var projectGroupId = Guid.NewGuid().ToString("N");
                        foreach (var item in externalItems)
                        {
                            item.ObjectGroupId = projectGroupId;
                        }
                    }

                    var bounds = GetItemsBounds(externalItems);
                    if (centerFirstItemOnPoint && importedCount == 0 && !bounds.IsEmpty)
                    {
                        var dx = startCanvasPoint.X - (bounds.Left + bounds.Width / 2);
                        var dy = startCanvasPoint.Y - (bounds.Top + bounds.Height / 2);
                        foreach (var item in externalItems)
                        {
                            item.X += dx;
                            item.Y += dy;
                        }

                        bounds = GetItemsBounds(externalItems);
                    }

                    foreach (var item in externalItems)
                    {
                        pendingItems.Add(item);
                        lastImported = item;
                        importedCount++;
                    }

                    cursorX = bounds.IsEmpty ? cursorX + 180 : bounds.Right + spacing;
                    if (cursorX > wrapWidth)
                    {
                        cursorX = startCanvasPoint.X;
                        cursorY = bounds.IsEmpty ? cursorY + 180 : bounds.Bottom + spacing;
                    }
                }
            }
            else
            {
                // The SVG and DXF branches above catch those extensions, so here
                // CreateImportedItem goes to CreateRasterImageItem.
                var item = CreateImportedItem(path, cursorX, cursorY);
                if (centerFirstItemOnPoint && importedCount == 0)
                {
                    item.X = startCanvasPoint.X - item.Width / 2;
                    item.Y = startCanvasPoint.Y - item.Height / 2;
                    cursorX = item.X;
                    cursorY = item.Y;
                }

                pendingItems.Add(item);
                lastImported = item;
                importedCount++;
                // A wrap moves Y down by this item's height plus spacing, not by the tallest item
                // in the row.
                cursorX += item.Width + spacing;
                if (cursorX > wrapWidth)
                {
                    cursorX = startCanvasPoint.X;
                    cursorY += item.Height + spacing;
                }
            }
        }

        if (pendingItems.Count > 0)
        {
            // A single batch call adds all items, and only when at least one was created.
            AddWorkspaceItemsBatch(pendingItems, false, false);
        }

        if (importedCount > 0)
        {
            // Once anything was imported, every accepted path is recorded as recent, including
            // files that produced no items.
            AddRecentImportedFiles(uniqueFiles);
            // The folder of the last path in the list (index ^1) becomes the remembered import
            // folder.
            RememberDialogFolder(uniqueFiles[^1], FileDialogFolderKind.Import);
        }
        // Selects the last item added, which is null when nothing was imported.
        SelectItem(lastImported);
        // Math.Max keeps the count from going negative if the layer list shrank during the import.
        var createdLayers = Math.Max(0, _workspaceLayers.Count - insertedStart);
        // New layers call for the full layer UI refresh; otherwise only the operation panel and
        // the Skia render are refreshed, and only if items were added.
        if (createdLayers > 0)
        {
            RefreshImportedLayerUi();
        }
        else if (importedCount > 0)
        {
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
        }
        UpdateStatus(importedCount > 0
            ? createdLayers > 0
                ? Loc.F("FinalDynamic.004", $"Importati {importedCount} oggetti in {createdLayers} nuovi layer.")
                : $"Importati {importedCount} oggetti sulla griglia."
            : "Nessun oggetto importato.");
    }

    private WorkspaceItem CreateImportedItem(string filePath, double x, double y)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // SVG and DXF here each become a single image item; ImportFilesIntoWorkspace reaches this
        // switch only for other extensions.
        return extension switch
        {
            ".dxf" => CreateDxfPreviewItem(filePath, x, y),
            ".svg" => CreateSvgPlaceholderItem(filePath, x, y),
            _ => CreateRasterImageItem(filePath, x, y)
        };
    }

    /// <summary>
    /// The vector shapes of an SVG file as workspace items, in millimetres at the configured
    /// import DPI (a viewBox is scaled to the document width and height, read in their mm, cm, in
    /// or pt unit, or in px at the import DPI). The items' bounds start at the given point. An
    /// unreadable file gives no items, so the caller falls back to an image.
    /// </summary>
    private List<WorkspaceItem> CreateItemsFromSvg(string filePath, System.Windows.Point topLeft)
    {
        var items = new List<WorkspaceItem>();
        try
        {
            // XDocument.Load throws on malformed XML, and the catch below turns that into an empty
            // list.
            var root = System.Xml.Linq.XDocument.Load(filePath).Root;
            if (root == null)
            {
                return items;
            }

            // A preference of zero or less falls back to the default pixels per inch.
            var dpi = _uiPreferences.SvgImportDpi > 0 ? _uiPreferences.SvgImportDpi : SvgDefaultPixelsPerInch;
            // Millimetres per user unit; e.g. if a DPI of 96 is configured, one user unit is 25.4
            // / 96 ≈ 0.2646 mm.
            var unitScale = SvgMillimetresPerInch / dpi;
            var scaleX = unitScale;
            var scaleY = unitScale;
            var offsetX = 0.0;
            var offsetY = 0.0;
            var viewBox = ParseSvgNumberList(root.Attribute("viewBox")?.Value);
            // Needs exactly four viewBox numbers with positive width and height; otherwise the
            // plain DPI scale is used with no offset.
            if (viewBox.Count == 4 && viewBox[2] > 0 && viewBox[3] > 0)
            {
                // The viewBox width is passed as ParseSvgLength's second argument. Example: if
                // width "100mm" parses to 100 and the viewBox is "10 0 200 100", the width is 100
                // mm, scaleX is 0.5 and offsetX is -5.
                var width = ParseSvgLength(root.Attribute("width")?.Value, viewBox[2]) * SvgLengthUnitMillimetres(root.Attribute("width")?.Value, unitScale);
                var height = ParseSvgLength(root.Attribute("height")?.Value, viewBox[3]) * SvgLengthUnitMillimetres(root.Attribute("height")?.Value, unitScale);
                scaleX = width / viewBox[2];
                scaleY = height / viewBox[3];
                offsetX = -viewBox[0] * scaleX;
                offsetY = -viewBox[1] * scaleY;
            }

            // The root matrix maps user units to millimetres, and every element's own transform is
            // combined under it.
            AddSvgElementItems(root, new Matrix(scaleX, 0, 0, scaleY, offsetX, offsetY), items);
        }
        catch (Exception)
        {
            return new List<WorkspaceItem>();
        }

        // Shifts all items so the bounds' top-left lands on topLeft. Example: bounds starting at
        // (12, 5) with topLeft (200, 150) move every item by (+188, +145).
        var bounds = GetItemsBounds(items);
        if (!bounds.IsEmpty)
        {
            foreach (var item in items)
            {
                item.X += topLeft.X - bounds.Left;
                item.Y += topLeft.Y - bounds.Top;
            }
        }

        return items;
    }

    /// <summary>
    /// Millimetres per unit of an SVG length: mm, cm, in and pt by their size; px and a bare number
    /// are user units of userUnitMillimetres (the import DPI).
    /// </summary>
    private static double SvgLengthUnitMillimetres(string? value, double userUnitMillimetres)
    {
        var text = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Reads the last two characters as the unit. "210mm" gives 1, while "100" ends in "00" and
        // text shorter than two characters both give the user unit.
        return text.Length < 2 ? userUnitMillimetres : text[^2..] switch
        {
            "mm" => 1,
            "cm" => 10,
            "in" => SvgMillimetresPerInch,
            "pt" => SvgMillimetresPerInch / 72,
            _ => userUnitMillimetres
        };
    }

    private static void AddSvgElementItems(System.Xml.Linq.XElement element, Matrix inherited, List<WorkspaceItem> items)
    {
        foreach (var child in element.Elements())
        {
            // The local name is used without its namespace and lowercased, so "Rect" and "rect"
            // take the same branch.
            var name = child.Name.LocalName.ToLowerInvariant();
            // Spaces are removed so "display: none" matches the check below.
            var style = (child.Attribute("style")?.Value ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            // Definitions and hidden elements draw nothing by themselves.
            if (name is "defs" or "clippath" or "mask" or "symbol" or "metadata" or "title" or "desc" or "style"
                || child.Attribute("display")?.Value == "none" || style.Contains("display:none"))
            {
                continue;
            }

            // The element's own transform is combined with the inherited one and passed down when
            // a container recurses.
            var transform = CombineSvgTransforms(inherited, ParseSvgTransformAttribute(child.Attribute("transform")?.Value));
            // Length passes 0 as ParseSvgLength's fallback, and Number formats with the invariant
            // culture so path data always uses "." as the decimal point.
            double Length(string attribute) => ParseSvgLength(child.Attribute(attribute)?.Value, 0);
            string Number(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string? data = null;
            switch (name)
            {
                // Containers draw nothing themselves and recurse with the combined transform; a
                // nested svg element is treated the same way here.
                case "g":
                case "a":
                case "svg":
                    AddSvgElementItems(child, transform, items);
                    continue;
                case "path":
                    // Path elements go to CreateExternalPathDataItems with the element itself
                    // rather than through the data string below.
                    items.AddRange(CreateExternalPathDataItems(child, transform));
                    continue;
                case "rect":
                    // A rect becomes a closed relative outline. Example: x 10, y 20, width 30,
                    // height 40 give "M10,20 h30 v40 h-30 Z".
                    if (Length("width") > 0 && Length("height") > 0)
                        data = $"M{Number(Length("x"))},{Number(Length("y"))} h{Number(Length("width"))} v{Number(Length("height"))} h{Number(-Length("width"))} Z";
                    break;
                case "circle":
                case "ellipse":
                    // A circle uses r for both radii. The outline is two half arcs, because an SVG
                    // arc whose end equals its start draws nothing. Example: cx 50, cy 50, r 10
                    // give "M40,50 A10,10 0 1 0 60,50 A10,10 0 1 0 40,50 Z".
                    var rx = name == "circle" ? Length("r") : Length("rx");
                    var ry = name == "circle" ? Length("r") : Length("ry");
                    if (rx > 0 && ry > 0)
                    {
                        var cx = Length("cx");
                        var cy = Length("cy");
                        data = $"M{Number(cx - rx)},{Number(cy)} A{Number(rx)},{Number(ry)} 0 1 0 {Number(cx + rx)},{Number(cy)} A{Number(rx)},{Number(ry)} 0 1 0 {Number(cx - rx)},{Number(cy)} Z";
                    }
                    break;
                case "line":
                    // A line is always emitted, even when both ends coincide.
                    data = $"M{Number(Length("x1"))},{Number(Length("y1"))} L{Number(Length("x2"))},{Number(Length("y2"))}";
                    break;
                case "polyline":
                case "polygon":
                    // Needs at least two coordinate pairs, and an odd trailing number is dropped
                    // by the integer division. Example: "0,0 10,0 10,10" gives "M0,0 L10,0
                    // L10,10", with " Z" added for a polygon.
                    var values = ParseSvgNumberList(child.Attribute("points")?.Value);
                    if (values.Count >= 4)
                    {
                        data = "M" + string.Join(" L", Enumerable.Range(0, values.Count / 2).Select(i => Number(values[2 * i]) + "," + Number(values[2 * i + 1])))
                            + (name == "polygon" ? " Z" : string.Empty);
                    }
                    break;
            }

            // data stays null for unknown elements and for shapes with zero size, and those are
            // skipped.
            if (data != null)
            {
                items.AddRange(CreateExternalFlattenedPathDataItems(data, transform));
            }
        }
    }

    private static List<double> ParseSvgNumberList(string? value)
    {
        // The pattern picks numbers out regardless of commas or spaces between them, so "10-5"
        // yields 10 and -5, and "1.5e2,-.5" yields 150 and -0.5.
        return System.Text.RegularExpressions.Regex.Matches(value ?? string.Empty, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
            .Select(match => double.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
    }

    /// <summary>
    /// An SVG transform list (matrix, translate, scale, rotate, skewX, skewY), applied from the
    /// last entry to the first as SVG defines it.
    /// </summary>
    private static Matrix ParseSvgTransformAttribute(string? value)
    {
        var result = Matrix.Identity;
        // Each match captures a function name and the raw text inside its parentheses.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(value ?? string.Empty, @"(\w+)\s*\(([^)]*)\)"))
        {
            var v = ParseSvgNumberList(match.Groups[2].Value);
            var local = Matrix.Identity;
            // A name that is not recognised, or has too few numbers for its when guard, leaves
            // local as identity.
            switch (match.Groups[1].Value)
            {
                case "matrix" when v.Count >= 6:
                    local = new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
                    break;
                case "translate" when v.Count >= 1:
                    // With one value, translate uses 0 for Y, scale uses the same factor for both
                    // axes, and rotate turns about the origin; rotate(a, cx, cy) turns about (cx,
                    // cy).
                    local.Translate(v[0], v.Count > 1 ? v[1] : 0);
                    break;
                case "scale" when v.Count >= 1:
                    local.Scale(v[0], v.Count > 1 ? v[1] : v[0]);
                    break;
                case "rotate" when v.Count >= 1:
                    if (v.Count >= 3)
                        local.RotateAt(v[0], v[1], v[2]);
                    else
                        local.Rotate(v[0]);
                    break;
                case "skewX" when v.Count >= 1:
                    local.Skew(v[0], 0);
                    break;
                case "skewY" when v.Count >= 1:
                    local.Skew(0, v[0]);
                    break;
            }

            // Each parsed entry is combined into the result in the order the entries appear.
            result = CombineSvgTransforms(result, local);
        }

        return result;
    }

    /// <summary>
    /// The SVG file as a single image item drawn from the file. The document size is read in user
    /// units at 96 per inch; a file without a usable size gets 100 × 100 mm.
    /// </summary>
    private WorkspaceItem CreateSvgPlaceholderItem(string filePath, double x, double y)
    {
        // These defaults are kept when the size is unusable or reading throws.
        double width = 100;
        double height = 100;
        try
        {
            var size = ReadSvgSize(filePath);
            if (size.Width > 0 && size.Height > 0)
            {
                width = size.Width * SvgMillimetresPerInch / SvgDefaultPixelsPerInch;
                height = size.Height * SvgMillimetresPerInch / SvgDefaultPixelsPerInch;
            }
        }
        catch (Exception)
        {
            // An unreadable document keeps the default size; the item still shows the file.
        }

        // The image item refers to the SVG file itself and is named after the file without its
        // extension.
        var item = WorkspaceItem.CreateImage(x, y, width, height, filePath, true);
        item.Name = Path.GetFileNameWithoutExtension(filePath);
        return item;
    }

    private WorkspaceItem CreateDxfPreviewItem(string filePath, double x, double y)
    {
        // A DXF preview is a fixed 180 × 120 image item pointing at the file.
        return WorkspaceItem.CreateImage(x, y, 180, 120, filePath, true);
    }

    private List<WorkspaceItem> CreateItemsFromDxf(string filePath, System.Windows.Point insertPoint)
    {
        // Tries DxfImportService first; a failed parse, or a successful one that yields no items,
        // falls through to the legacy parser below.
        if (DxfImportService.TryImport(filePath, out var dxf, out var unavailableReason))
        {
            // Declining the unit choice returns no items and also skips the legacy parser.
            if (!TryApplyConfiguredDxfUnits(dxf, filePath))
            {
                UpdateStatus("Importazione DXF annullata.");
                return new List<WorkspaceItem>();
            }

            var items = new List<WorkspaceItem>();
            // Both collections are shared across every path and text of this file: the
            // case-insensitive map is handed to EnsureImportedWorkspaceLayer, and the ordinal set
            // counts the distinct layer ids actually used.
            var importedLayerIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assignedLayerIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var path in dxf.Paths)
            {
                // A path with too few finite points returns null and is skipped.
                var item = CreateWorkspaceItemFromImportedDxfPath(path, insertPoint);
                if (item != null)
                {
                    AssignImportedDxfLayer(item, path.SourceLayerName, path.SourceLayerColor, importedLayerIds, assignedLayerIds);
                    items.Add(item);
                }
            }

            foreach (var text in dxf.Texts)
            {
                // A text becomes several curve items or a single text item, and each one gets the
                // text's source layer.
                var textItems = CreateWorkspaceItemsFromImportedDxfText(text, insertPoint);
                foreach (var textItem in textItems)
                {
                    AssignImportedDxfLayer(textItem, text.SourceLayerName, text.SourceLayerColor, importedLayerIds, assignedLayerIds);
                }

                items.AddRange(textItems);
            }

            if (items.Count > 0)
            {
                ApplyConfiguredImportSimplification(items);
                // The status text appends notes on unsupported entity types (sorted by name),
                // skipped hidden or frozen entities, converted texts and rebuilt layers, each only
                // when its count is non-zero.
                var unsupported = dxf.UnsupportedEntityTypes.Count == 0
                    ? string.Empty
                    : " Entità non convertibili: " + string.Join(", ", dxf.UnsupportedEntityTypes.OrderBy(name => name)) + ".";
                var hiddenLayers = dxf.SkippedInvisibleEntityCount > 0
                    ? $" Ignorate {dxf.SkippedInvisibleEntityCount} entità su layer nascosti o congelati."
                    : string.Empty;
                var textInfo = dxf.Texts.Count > 0
                    ? $" Testi convertiti in curve: {dxf.Texts.Count}."
                    : string.Empty;
                var layerInfo = assignedLayerIds.Count > 0
                    ? $" Layer ricostruiti: {assignedLayerIds.Count}."
                    : string.Empty;
                UpdateStatus(Loc.F("Status.009", $"DXF importato: {items.Count} oggetti, unità {dxf.SourceUnits}.{layerInfo}{hiddenLayers}{unsupported}{textInfo}"));
                // Records a one-line summary of the import with the crash reporting service.
                CrashReportService.TrackAction($"Import DXF | file {Path.GetFileName(filePath)} | oggetti {items.Count} | layer {assignedLayerIds.Count} | unità {dxf.SourceUnits} | sorgenti {dxf.ImportedSourceEntityCount} | ignorate {dxf.SkippedInvisibleEntityCount} | non supportate {dxf.UnsupportedEntityTypes.Count}");
                return items;
            }
        }

        var legacyItems = CreateItemsFromLegacyDxf(filePath, insertPoint);
        // The message appears only when the legacy parser also found nothing and the service gave
        // a reason.
        if (legacyItems.Count == 0 && !string.IsNullOrWhiteSpace(unavailableReason))
        {
            LocalizedMessageBox.Show(
                Loc.F("Dynamic.005", $"Il DXF non contiene geometrie 2D importabili.\n\nDettaglio: {unavailableReason}"),
                "Import DXF",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        return legacyItems;
    }

    private void AssignImportedDxfLayer(
        WorkspaceItem item,
        string? sourceLayerName,
        string? sourceLayerColor,
        IDictionary<string, string> importedLayerIds,
        ISet<string> assignedLayerIds)
    {
        // Items whose source has no layer name keep whatever layer they already have.
        if (string.IsNullOrWhiteSpace(sourceLayerName))
        {
            return;
        }

        // A blank-looking name after normalising falls back to "Layer 0". Layers are created under
        // the "DXF" source with the Cut operation.
        var layerName = NormalizeImportedLayerText(sourceLayerName, "Layer 0");
        var layer = EnsureImportedWorkspaceLayer(
            importedLayerIds,
            "DXF",
            layerName,
            layerName,
            sourceLayerColor,
            OperationKind.Cut);
        AssignItemToImportedLayer(item, layer, false);
        assignedLayerIds.Add(layer.Id);
    }

    private static WorkspaceItem CreateWorkspaceItemFromImportedDxfPath(DxfImportedPath path, System.Windows.Point insertPoint)
    {
        // Non-finite coordinates are dropped before the point count check, so a path can shrink
        // below its minimum.
        var points = path.Points
            .Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y))
            .ToList();
        // A closed path needs at least three points and an open one at least two.
        if (points.Count < (path.IsClosed ? 3 : 2))
        {
            return null;
        }

        // An open two-point path becomes a line whose width and height are the signed delta.
        // Example: (10, 5) to (4, 9) gives width -6 and height 4, which is why GetLineBounds
        // normalises.
        if (!path.IsClosed && points.Count == 2)
        {
            var first = points[0];
            var second = points[1];
            var line = WorkspaceItem.CreateLine(
                insertPoint.X + first.X,
                insertPoint.Y + first.Y,
                second.X - first.X,
                second.Y - first.Y);
            line.Name = path.SourceType;
            return line;
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        // A size of at least 0.1 keeps straight runs from having zero extent. Example: (5,2),
        // (15,2), (15,8) give X insert+5, a size of 10 × 6 and points (0,0), (10,0), (10,6)
        // relative to the corner.
        var width = Math.Max(0.1, maxX - minX);
        var height = Math.Max(0.1, maxY - minY);

        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            X = insertPoint.X + minX,
            Y = insertPoint.Y + minY,
            Width = width,
            Height = height,
            IsClosedPolyline = path.IsClosed,
            PolylinePoints = points
                .Select(point => new System.Windows.Point(point.X - minX, point.Y - minY))
                .ToList(),
            Name = path.SourceType,
        };
    }

    private List<WorkspaceItem> CreateWorkspaceItemsFromImportedDxfText(DxfImportedText text, System.Windows.Point insertPoint)
    {
        // Blank text yields no item, and so an empty list.
        var textItem = CreateWorkspaceTextItemFromImportedDxfText(text, insertPoint);
        if (textItem == null)
        {
            return new List<WorkspaceItem>();
        }

        try
        {
            // The width is fixed from the font before the outline is built, replacing the rough
            // estimate.
            ResizeTextItemToNaturalWidthForCurrentHeight(textItem);
            var geometry = BuildTextGeometry(textItem, 0, true);
            if (geometry == null || geometry == Geometry.Empty || geometry.Bounds.IsEmpty)
            {
                return new List<WorkspaceItem> { textItem };
            }

            // Each outline point is offset by the item's position and, when the rotation exceeds
            // 0.01°, rotated around the item's rotation centre, so the curves match the rotated
            // text.
            var figures = ExtractCurvePathFigures(
                geometry,
                point =>
                {
                    var localPoint = new System.Windows.Point(textItem.X + point.X, textItem.Y + point.Y);
                    return Math.Abs(textItem.RotationDegrees) <= 0.01
                        ? localPoint
                        : RotatePoint(localPoint, GetItemRotationCenter(textItem), textItem.RotationDegrees);
                },
                forceClosed: true,
                fallbackToleranceMm: 0.015);
            if (figures.Count == 0)
            {
                return new List<WorkspaceItem> { textItem };
            }

            // All curves of one text share this group id.
            var groupId = "dxf-text-" + Guid.NewGuid().ToString("N");
            var convertedItems = new List<WorkspaceItem>();
            foreach (var figure in figures)
            {
                var item = CreateWorkspaceItemFromCurveFigure(figure);
                if (item == null)
                {
                    continue;
                }

                // The curves copy the text item's operation and layer settings; the caller then
                // assigns the DXF source layer to each.
                item.Name = "DXF TEXT";
                item.Operation = textItem.Operation;
                item.LayerId = textItem.LayerId;
                item.IsLayerDetached = textItem.IsLayerDetached;
                item.StrokeThickness = DefaultWorkspaceStrokeThickness;
                item.ObjectGroupId = groupId;
                convertedItems.Add(item);
            }

            // If no curve item could be made, or anything throws, the plain text item is returned
            // instead.
            return convertedItems.Count > 0 ? convertedItems : new List<WorkspaceItem> { textItem };
        }
        catch
        {
            return new List<WorkspaceItem> { textItem };
        }
    }

    private WorkspaceItem CreateWorkspaceTextItemFromImportedDxfText(DxfImportedText text, System.Windows.Point insertPoint)
    {
        if (string.IsNullOrWhiteSpace(text.Value))
        {
            return null;
        }

        // The height is clamped to 1–10000 and the item's Y is moved up by it. Example: position Y
        // 50 with height 12 gives Y insert+38.
        var fontSize = Math.Clamp(text.Height, 1, 10000);
        var item = WorkspaceItem.CreateText(
            insertPoint.X + text.Position.X,
            insertPoint.Y + text.Position.Y - fontSize,
            text.Value);
        item.FontSize = fontSize;
        item.FontFamilyName = string.IsNullOrWhiteSpace(text.FontFamilyName)
            ? _defaultTextFontFamily
            : text.FontFamilyName;
        item.RotationDegrees = text.RotationDegrees;
        // This is a rough size estimate that the caller's resize replaces. Example: 5
        // characters at size 10 give width 32.5 and height 13.5.
        item.Width = Math.Max(0.1, text.Value.Length * fontSize * 0.65);
        item.Height = Math.Max(0.1, fontSize * 1.35);
        item.Name = "DXF TEXT";
        return item;
    }

    private List<WorkspaceItem> CreateItemsFromLegacyDxf(string filePath, System.Windows.Point insertPoint)
    {
        try
        {
            // The legacy parser only handles the entity kinds named in the message below, and any
            // exception yields an empty list.
            var entities = ParseDxfEntities(filePath);
            if (entities.Count == 0)
            {
                LocalizedMessageBox.Show(
                    "Il DXF non contiene entità supportate. Al momento sono gestiti LINE, CIRCLE, ARC, LWPOLYLINE e POLYLINE.",
                    "Import DXF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return new List<WorkspaceItem>();
            }

            // Subtracting the smallest extents puts the drawing's minimum corner on insertPoint.
            var minX = entities.Min(GetEntityMinX);
            var minY = entities.Min(GetEntityMinY);

            var items = new List<WorkspaceItem>();
            foreach (var entity in entities)
            {
                switch (entity.Type)
                {
                    case DxfEntityType.Line:
                        {
                            var p1 = new System.Windows.Point(entity.X1 - minX + insertPoint.X, entity.Y1 - minY + insertPoint.Y);
                            var p2 = new System.Windows.Point(entity.X2 - minX + insertPoint.X, entity.Y2 - minY + insertPoint.Y);
                            items.Add(CreateLineItemFromPoints(p1, p2));
                            break;
                        }
                    case DxfEntityType.Circle:
                        {
                            // A circle becomes an ellipse item at its bounding box's top-left,
                            // with a diameter of at least 0.1.
                            var x = entity.CenterX - entity.Radius - minX + insertPoint.X;
                            var y = entity.CenterY - entity.Radius - minY + insertPoint.Y;
                            var size = Math.Max(0.1, entity.Radius * 2);
                            items.Add(WorkspaceItem.CreateEllipse(x, y, size, size, true));
                            break;
                        }
                    case DxfEntityType.Arc:
                        {
                            foreach (var segment in CreateArcSegments(entity, minX, minY, insertPoint))
                            {
                                items.Add(segment);
                            }
                            break;
                        }
                    case DxfEntityType.Polyline:
                        {
                            foreach (var segment in CreatePolylineSegments(entity, minX, minY, insertPoint))
                            {
                                items.Add(segment);
                            }
                            break;
                        }
                }
            }

            return items;
        }
        catch (Exception)
        {
            return new List<WorkspaceItem>();
        }
    }

    private static System.Windows.Rect GetItemsBounds(IEnumerable<WorkspaceItem> items)
    {
        var hasBounds = false;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        foreach (var item in items)
        {
            // Line items can have negative width and height, so their box comes from
            // GetLineBounds; other kinds use X and Y with the absolute size.
            var rect = item.Kind == WorkspaceItemKind.Line
                ? GetLineBounds(item)
                : new System.Windows.Rect(item.X, item.Y, Math.Abs(item.Width), Math.Abs(item.Height));

            minX = Math.Min(minX, rect.Left);
            minY = Math.Min(minY, rect.Top);
            maxX = Math.Max(maxX, rect.Right);
            maxY = Math.Max(maxY, rect.Bottom);
            hasBounds = true;
        }

        // Rect.Empty when no items were given; otherwise the box spans the extreme corners.
        return hasBounds
            ? new System.Windows.Rect(new System.Windows.Point(minX, minY), new System.Windows.Point(maxX, maxY))
            : System.Windows.Rect.Empty;
    }

    private static System.Windows.Rect GetLineBounds(WorkspaceItem item)
    {
        var x1 = item.X;
        var y1 = item.Y;
        var x2 = item.X + item.Width;
        var y2 = item.Y + item.Height;
        return new System.Windows.Rect(
            new System.Windows.Point(Math.Min(x1, x2), Math.Min(y1, y2)),
            new System.Windows.Point(Math.Max(x1, x2), Math.Max(y1, y2)));
    }

    private static WorkspaceItem CreateLineItemFromPoints(System.Windows.Point p1, System.Windows.Point p2)
        => WorkspaceItem.CreateLine(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);

    private List<WorkspaceItem> CreateArcSegments(DxfEntity entity, double minX, double minY, System.Windows.Point insertPoint)
    {
        const double arcSegmentAngle = 12.0;
        var items = new List<WorkspaceItem>();
        var start = NormalizeAngle(entity.StartAngle);
        var end = NormalizeAngle(entity.EndAngle);
        // An end angle at or before the start wraps by 360, so equal angles draw a full circle.
        // Example: start 350 and end 10 give end 370 and a sweep of 20.
        if (end <= start)
        {
            end += 360.0;
        }

        var sweep = end - start;
        // Dividing by 12° rounds up, so a 20° sweep gives 2, but the count is never below 12.
        var segments = Math.Max(12, (int)Math.Ceiling(sweep / arcSegmentAngle));
        System.Windows.Point? previous = null;

        // segments + 1 points give segments lines; a 20° sweep with 12 segments steps about 1.667°
        // each.
        for (var i = 0; i <= segments; i++)
        {
            var angleDeg = (start + sweep * ((double)i / segments)) * Math.PI / 180.0;
            var point = new System.Windows.Point(
                entity.CenterX + Math.Cos(angleDeg) * entity.Radius - minX + insertPoint.X,
                entity.CenterY + Math.Sin(angleDeg) * entity.Radius - minY + insertPoint.Y);

            if (previous.HasValue)
            {
                items.Add(CreateLineItemFromPoints(previous.Value, point));
            }

            previous = point;
        }

        return items;
    }
}
