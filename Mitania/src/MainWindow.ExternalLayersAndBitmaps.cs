/*
 * Turns shapes from an external XML design document into workspace items, then sorts them onto
 * workspace layers. ImportExternalShape walks the shape tree recursively, carrying a combined
 * transform and cut index down through groups. It picks a creator method by the shape's Type, and
 * ApplyExternalMetadata copies the matching cut setting onto each created item. All steps share
 * one ExternalImportContext: Items, ItemCutIndexes, CutSettings and the running counters.
 * InferExternalGenericLineOperationsFromGeometry and AssignExternalWorkspaceLayers run after
 * import and read ItemCutIndexes, which ApplyExternalMetadata fills, so items imported any other
 * way count as unindexed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using WpfRect = System.Windows.Rect;
using OpenCvSize = OpenCvSharp.Size;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Decides cut versus engrave for generic-line layers by geometry. It collects each layer's
    /// item bounds and takes the median area of each layer. A layer becomes an inferred cut layer
    /// when it is at least twice as large as another layer, encloses at least 55% of that layer's
    /// sampled centres, and is enclosed itself at least 0.35 less often. Layers enclosed by an
    /// inferred cut layer become Engrave. Item operations are rewritten only when at least one cut
    /// layer is inferred.
    /// </summary>
    private static void InferExternalGenericLineOperationsFromGeometry(ExternalImportContext context)
    {
        // Ordering by index makes the candidate order and the pairwise comparisons below stable
        // for a given file.
        List<ExternalCutSetting> genericSettings = context.CutSettings.Values
            .Where(setting => setting.IsGenericLineMode)
            .OrderBy(setting => setting.Index)
            .ToList();
        // The inference compares layers pairwise, so fewer than two generic layers or no items
        // leaves every operation untouched.
        if (genericSettings.Count < 2 || context.Items.Count == 0)
        {
            return;
        }

        Dictionary<int, ExternalGenericLayerGeometryStats> statsByLayer = genericSettings
            .ToDictionary(setting => setting.Index, setting => new ExternalGenericLayerGeometryStats(setting));
        // An item adds nothing if it has no recorded index, its index is not a generic-line layer,
        // or its bounds are unusable.
        foreach (WorkspaceItem item in context.Items)
        {
            if (!context.ItemCutIndexes.TryGetValue(item, out int? cutIndex) ||
                !cutIndex.HasValue ||
                !statsByLayer.TryGetValue(cutIndex.Value, out ExternalGenericLayerGeometryStats? stats) ||
                !TryGetExternalImportedItemBounds(item, out WpfRect bounds))
            {
                continue;
            }

            stats.Bounds.Add(bounds);
        }

        // Only layers that actually received bounds can take part, and at least two are still
        // needed for a comparison.
        List<ExternalGenericLayerGeometryStats> candidates = statsByLayer.Values
            .Where(stats => stats.Bounds.Count > 0)
            .ToList();
        if (candidates.Count < 2)
        {
            return;
        }

        // Every candidate starts as Cut, so a layer that is neither an inferred outer frame nor
        // enclosed by one keeps Cut.
        foreach (ExternalGenericLayerGeometryStats candidate in candidates)
        {
            candidate.MedianArea = CalculateMedianExternalBoundsArea(candidate.Bounds);
            candidate.Setting.Operation = OperationKind.Cut;
        }

        // Detect obvious large outer shapes that contain many smaller detail shapes and
        // reserve that colour for cut sequencing; everything clearly nested remains a work path.
        HashSet<int> inferredCutIndexes = new();
        // Example: the detail median is 100 and the outer median is 250. Since 250 ≥ 200, the pair
        // is tested. If the outer encloses 0.9 of the detail centres and the reverse ratio is 0.1,
        // the gap is 0.8 ≥ 0.35 and the outer index is recorded. An outer median of 150 would be
        // skipped.
        foreach (ExternalGenericLayerGeometryStats possibleDetail in candidates)
        {
            foreach (ExternalGenericLayerGeometryStats possibleOuter in candidates)
            {
                // A layer is never compared with itself, and the outer side must have at least
                // double the median area.
                if (ReferenceEquals(possibleDetail, possibleOuter) ||
                    possibleOuter.MedianArea < possibleDetail.MedianArea * 2.0)
                {
                    continue;
                }

                double outerInsideInner = CalculateExternalLayerEnclosureRatio(
                    possibleOuter.Bounds,
                    possibleDetail.Bounds);
                // Most of the detail layer's sampled centres must fall inside the outer layer's
                // shapes before the reverse ratio is computed.
                if (outerInsideInner < 0.55)
                {
                    continue;
                }

                double innerInsideOuter = CalculateExternalLayerEnclosureRatio(
                    possibleDetail.Bounds,
                    possibleOuter.Bounds);

                // A real cut-frame may touch part of its path with alignment geometry, so
                // allow a small amount of noise while still requiring a clear outer/detail
                // direction. Sparse, overlapping text/raster content must not qualify.
                if (outerInsideInner - innerInsideOuter >= 0.35)
                {
                    inferredCutIndexes.Add(possibleOuter.Setting.Index);
                }
            }
        }

        // With no inferred cut layer, the settings stay at Cut from the loop above and item
        // operations are not rewritten.
        if (inferredCutIndexes.Count == 0)
        {
            return;
        }

        // Second pass: inferred layers are confirmed as Cut. Any other layer becomes Engrave only
        // if some inferred cut layer has at least double its median area and encloses at least 55%
        // of its centres.
        foreach (ExternalGenericLayerGeometryStats possibleDetail in candidates)
        {
            if (inferredCutIndexes.Contains(possibleDetail.Setting.Index))
            {
                possibleDetail.Setting.Operation = OperationKind.Cut;
                continue;
            }

            bool possibleDetailIsInsideCutShape = candidates.Any(possibleCut =>
                inferredCutIndexes.Contains(possibleCut.Setting.Index) &&
                possibleCut.MedianArea >= possibleDetail.MedianArea * 2.0 &&
                CalculateExternalLayerEnclosureRatio(possibleCut.Bounds, possibleDetail.Bounds) >= 0.55);
            if (possibleDetailIsInsideCutShape)
            {
                possibleDetail.Setting.Operation = OperationKind.Engrave;
            }
        }

        // Copies the final layer operation onto every item whose index has a cut setting,
        // including items on non-generic layers. Items with no index keep their own operation.
        foreach (WorkspaceItem item in context.Items)
        {
            if (context.ItemCutIndexes.TryGetValue(item, out int? cutIndex) &&
                cutIndex.HasValue &&
                context.CutSettings.TryGetValue(cutIndex.Value, out ExternalCutSetting? setting))
            {
                item.Operation = setting.Operation;
            }
        }
    }

    /// <summary>
    /// Builds an axis-aligned rectangle from the item's X, Y, Width and Height; rotation is not
    /// taken into account. It returns false, with bounds left Empty, for non-finite values or for a
    /// width or height of 0.0001 or less.
    /// </summary>
    private static bool TryGetExternalImportedItemBounds(WorkspaceItem item, out WpfRect bounds)
    {
        bounds = WpfRect.Empty;
        if (!double.IsFinite(item.X) || !double.IsFinite(item.Y) ||
            !double.IsFinite(item.Width) || !double.IsFinite(item.Height) ||
            item.Width <= 0.0001 || item.Height <= 0.0001)
        {
            return false;
        }

        bounds = new WpfRect(item.X, item.Y, item.Width, item.Height);
        return !bounds.IsEmpty;
    }

    /// <summary>
    /// Returns the median of the finite, positive areas, or 0 when none remain. Example: areas 4,
    /// 9, 16 and 25 give middleIndex 2, so the median is (9 + 16) / 2 = 12.5. Areas 4, 9 and 16
    /// give 9.
    /// </summary>
    private static double CalculateMedianExternalBoundsArea(IReadOnlyList<WpfRect> bounds)
    {
        List<double> areas = bounds
            .Select(rect => Math.Max(0.0, rect.Width * rect.Height))
            .Where(area => double.IsFinite(area) && area > 0.0)
            .OrderBy(area => area)
            .ToList();
        if (areas.Count == 0)
        {
            return 0.0;
        }

        // For an even count, middleIndex points to the upper of the two middle values, so the
        // value at middleIndex - 1 is averaged with it.
        int middleIndex = areas.Count / 2;
        return areas.Count % 2 == 0
            ? (areas[middleIndex - 1] + areas[middleIndex]) * 0.5
            : areas[middleIndex];
    }

    /// <summary>
    /// Returns the share of sampled inner rectangles whose centre lies inside some outer rectangle
    /// with at least 1.2 times their area. The range is 0 to 1, and an empty list on either side
    /// gives 0. Only the centre is tested, so an inner shape that overhangs its outer still counts
    /// as enclosed.
    /// </summary>
    private static double CalculateExternalLayerEnclosureRatio(
        IReadOnlyList<WpfRect> possibleOuterBounds,
        IReadOnlyList<WpfRect> possibleInnerBounds)
    {
        if (possibleOuterBounds.Count == 0 || possibleInnerBounds.Count == 0)
        {
            return 0.0;
        }

        // Above 512 outers, only the 512 largest by area are kept. Larger outers are the ones most
        // able to meet the 1.2× area test.
        List<WpfRect> outerCandidates = possibleOuterBounds.Count <= 512
            ? possibleOuterBounds.ToList()
            : possibleOuterBounds.OrderByDescending(rect => rect.Width * rect.Height).Take(512).ToList();

        // Large detailed exports can contain many objects. Sampling keeps this check
        // bounded without dropping the spatial relationship between outer and inner lines.
        int step = Math.Max(1, (int)Math.Ceiling(possibleInnerBounds.Count / 512.0));
        int inner = 0;
        int enclosed = 0;
        for (int index = 0; index < possibleInnerBounds.Count; index += step)
        {
            WpfRect innerRect = possibleInnerBounds[index];
            double innerArea = innerRect.Width * innerRect.Height;
            // Degenerate or non-finite inner rectangles are skipped and not counted, so they do
            // not lower the ratio.
            if (!double.IsFinite(innerArea) || innerArea <= 0.0)
            {
                continue;
            }

            inner++;
            Point center = new(
                innerRect.Left + innerRect.Width / 2.0,
                innerRect.Top + innerRect.Height / 2.0);
            if (outerCandidates.Any(outerRect =>
            {
                double outerArea = outerRect.Width * outerRect.Height;
                return double.IsFinite(outerArea) &&
                       outerArea >= innerArea * 1.2 &&
                       outerRect.Contains(center);
            }))
            {
                enclosed++;
            }
        }

        // The denominator counts only the usable samples. When none were usable, the result is 0
        // instead of a division by zero.
        return inner == 0 ? 0.0 : enclosed / (double)inner;
    }

    /// <summary>
    /// Maps a palette index from 0 to 29 to a fixed opaque ARGB hex string. Any other index,
    /// including negative ones, gives null so callers can tell it is unknown.
    /// </summary>
    private static string? GetExternalPaletteColor(int index)
    {
        return index switch
        {
            0 => "#FF000000",
            1 => "#FF0000FF",
            2 => "#FFFF0000",
            3 => "#FF00E000",
            4 => "#FFD0D000",
            5 => "#FFFF8000",
            6 => "#FF00E0E0",
            7 => "#FFFF00FF",
            8 => "#FFB4B4B4",
            9 => "#FF0000A0",
            10 => "#FFA00000",
            11 => "#FF00A000",
            12 => "#FFA0A000",
            13 => "#FFC08000",
            14 => "#FF00A0FF",
            15 => "#FFA000A0",
            16 => "#FF808080",
            17 => "#FF7D87B9",
            18 => "#FFBB7784",
            19 => "#FF4A6FE3",
            20 => "#FFD33F6A",
            21 => "#FF8CD78C",
            22 => "#FFF0B98D",
            23 => "#FFF6C4E1",
            24 => "#FFFA9ED4",
            25 => "#FF500A78",
            26 => "#FFB45A00",
            27 => "#FF004754",
            28 => "#FF86FA88",
            29 => "#FFFFDB66",
            _ => null
        };
    }

    /// <summary>
    /// Returns an opaque ARGB hex string, or null. A direct colour value is tried first, then
    /// separate red, green and blue attributes.
    /// </summary>
    private static string? ReadExternalLayerColor(XElement element)
    {
        string? direct = ReadExternalScalarValue(element, "color", "Color", "cutColor", "CutColor", "colour", "Colour");
        if (!string.IsNullOrWhiteSpace(direct))
        {
            string text = direct.Trim();
            // Text that already starts with "#" is returned trimmed but otherwise as given, with
            // no check of its length or digits.
            if (text.StartsWith("#", StringComparison.Ordinal))
            {
                return text;
            }

            // An integer keeps only its low 24 bits behind a fixed opaque alpha. Example: 255
            // becomes "#FF0000FF", and -1 becomes "#FFFFFFFF". Other text falls through to the
            // component attributes.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                int rgb = number & 0xFFFFFF;
                return $"#FF{rgb:X6}";
            }
        }

        int? r = ReadExternalIntAttribute(element, "r", "R", "red", "Red");
        int? g = ReadExternalIntAttribute(element, "g", "G", "green", "Green");
        int? b = ReadExternalIntAttribute(element, "b", "B", "blue", "Blue");
        // All three components must be present. Each is clamped to 0–255 and printed as two hex
        // digits, so r = 300, g = 16, b = -5 gives "#FFFF1000".
        if (r.HasValue && g.HasValue && b.HasValue)
        {
            return $"#FF{Math.Clamp(r.Value, 0, 255):X2}{Math.Clamp(g.Value, 0, 255):X2}{Math.Clamp(b.Value, 0, 255):X2}";
        }

        return null;
    }

    /// <summary>
    /// Puts every imported item on a workspace layer and returns how many distinct layer ids
    /// received items. Real images go to the default image layer, which is set up from the image's
    /// cut setting. All other items go to an imported layer chosen by the prefix made from their
    /// cut index.
    /// </summary>
    private int AssignExternalWorkspaceLayers(ExternalImportContext context)
    {
        // This dictionary is kept across all items and compares keys case-insensitively. It is
        // handed to every EnsureImportedWorkspaceLayer call in this run.
        Dictionary<string, string> existingByOriginal = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> assigned = new(StringComparer.Ordinal);

        foreach (WorkspaceItem item in context.Items)
        {
            context.ItemCutIndexes.TryGetValue(item, out int? cutIndex);
            ExternalCutSetting? setting = cutIndex.HasValue && context.CutSettings.TryGetValue(cutIndex.Value, out ExternalCutSetting? cutSetting)
                ? cutSetting
                : null;
            int layerNumber = cutIndex ?? -1;
            // Example: index 3 gives "C03" and index 12 gives "C12". An item with no index gets a
            // fixed label instead.
            string prefix = layerNumber >= 0 ? $"C{layerNumber:D2}" : "senza-indice";
            // SVG placeholders are not treated as images here and go through the vector branch.
            if (item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder)
            {
                WorkspaceLayer layer = EnsureDefaultImageWorkspaceLayer();
                layer.IsImageLayer = true;
                layer.Operation = OperationKind.Engrave;
                if (setting?.WorkSpeed is double speed && speed > 0.0)
                {
                    // Only a positive speed replaces the layer's speed.
                    layer.WorkSpeed = speed;
                }

                if (setting != null && setting.PowerPercent is double power)
                {
                    // The maximum power is clamped to 0–100, and the general layer power is set to
                    // the same value.
                    layer.ImageMaxPowerPercent = Math.Clamp(power, 0.0, 100.0);
                    layer.PowerPercent = layer.ImageMaxPowerPercent;
                }

                if (setting != null && setting.MinPowerPercent is double minPower)
                {
                    // The minimum is clamped and then capped at the layer's current maximum, so
                    // min 40 with max 30 stores 30.
                    layer.ImageMinPowerPercent = Math.Min(Math.Clamp(minPower, 0.0, 100.0), layer.ImageMaxPowerPercent);
                }

                if (setting?.Passes is int passes)
                {
                    // A passes value of zero or below becomes 1.
                    layer.Passes = Math.Max(1, passes);
                }

                if (setting?.IsOutputEnabled is bool outputEnabled)
                {
                    layer.IsOutputEnabled = outputEnabled;
                }

                AssignItemToImportedLayer(item, layer, true);
                // This runs after the item is attached, so it receives the item together with its
                // final layer.
                EnsureRasterImageReadyForOutput(item, layer);
                assigned.Add(layer.Id);
            }
            else
            {
                string settingName = setting == null
                    ? string.Empty
                    : NormalizeImportedLayerText(setting.Name, "Layer");
                // Example: prefix "C03" with name "Outline" gives "C03 - Outline". A name that
                // already begins with "c03" (any case) is used unchanged.
                string title = setting == null
                    ? prefix
                    : settingName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        ? settingName
                        : prefix + " - " + settingName;
                WorkspaceLayer layer = EnsureImportedWorkspaceLayer(
                    existingByOriginal,
                    "Import",
                    prefix,
                    title,
                    setting?.Color,
                    setting?.Operation ?? item.Operation,
                    setting?.WorkSpeed,
                    setting?.PowerPercent,
                    setting?.Passes,
                    setting?.IsOutputEnabled);
                AssignItemToImportedLayer(item, layer, true);
                assigned.Add(layer.Id);
            }
        }

        return assigned.Count;
    }

    /// <summary>
    /// Matches keywords in lower case, and "fill" or "scan" win over the engrave keywords, so "fill
    /// image" gives EngraveFill. Null or unmatched text gives Cut.
    /// </summary>
    private static OperationKind GuessExternalOperation(string text)
    {
        string lower = (text ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("fill") || lower.Contains("scan"))
        {
            return OperationKind.EngraveFill;
        }

        if (lower.Contains("image") || lower.Contains("engrave") || lower.Contains("mark"))
        {
            return OperationKind.Engrave;
        }

        return OperationKind.Cut;
    }

    /// <summary>
    /// Imports one shape and, for groups, all of its descendants. A hidden shape is dropped
    /// together with its children. The transform is combined with the inherited one, and a cut
    /// index on the shape overrides the inherited one.
    /// </summary>
    private static void ImportExternalShape(XElement shape, System.Windows.Media.Matrix inheritedTransform, int? inheritedCutIndex, ExternalImportContext context)
    {
        if (!IsExternalVisible(shape))
        {
            return;
        }

        System.Windows.Media.Matrix localTransform = ReadExternalXForm(shape);
        System.Windows.Media.Matrix transform = CombineSvgTransforms(inheritedTransform, localTransform);
        int? cutIndex = ReadExternalIntAttribute(shape, "CutIndex", "cutIndex", "Layer", "LayerIndex") ?? inheritedCutIndex;
        string type = (ReadExternalAttribute(shape, "Type", "type") ?? string.Empty).Trim();

        // A group creates no item and is not counted itself; each child gets the group's combined
        // transform and effective cut index.
        if (string.Equals(type, "Group", StringComparison.OrdinalIgnoreCase))
        {
            foreach (XElement child in EnumerateExternalChildShapes(shape))
            {
                ImportExternalShape(child, transform, cutIndex, context);
            }
            return;
        }

        List<WorkspaceItem> created;
        // The Type is trimmed and matched case-insensitively. Any unknown or missing type goes to
        // the fallback path creator.
        switch (type.ToLowerInvariant())
        {
            case "rect":
            case "rectangle":
                created = CreateExternalRectangleItems(shape, transform);
                break;
            case "ellipse":
            case "circle":
                created = CreateExternalEllipseItems(shape, transform);
                break;
            case "polygon":
                created = CreateExternalPolygonItems(shape, transform);
                break;
            case "path":
                created = CreateExternalPathItems(shape, transform, context);
                break;
            case "line":
                created = CreateExternalLineItems(shape, transform, context);
                break;
            case "text":
                created = CreateExternalTextItems(shape, transform, context);
                break;
            case "bitmap":
            case "image":
                created = CreateExternalBitmapItems(shape, transform);
                break;
            default:
                created = CreateExternalFallbackPathItems(shape, transform, context);
                break;
        }

        // A shape that produced nothing adds one to the unsupported count, however many items it
        // might have made.
        if (created.Count == 0)
        {
            context.UnsupportedShapeCount++;
            return;
        }

        // Bitmap metadata is applied after the general metadata, so for real images its Engrave
        // operation replaces the one copied from the cut setting.
        foreach (WorkspaceItem item in created)
        {
            ApplyExternalMetadata(item, shape, cutIndex, context);
            if (item.Kind == WorkspaceItemKind.Image && !item.IsSvgPlaceholder)
            {
                ApplyExternalBitmapMetadata(item, shape, cutIndex, context);
            }

            context.Items.Add(item);
            context.ImportedShapeCount++;
        }
    }

    /// <summary>
    /// A shape counts as visible unless it is explicitly marked not visible or explicitly marked
    /// hidden. A missing value, or one that gives null, does not hide it.
    /// </summary>
    private static bool IsExternalVisible(XElement shape)
    {
        bool? visible = ReadExternalBoolAttribute(shape, "Visible", "visible", "IsVisible");
        if (visible == false)
        {
            return false;
        }

        bool? hidden = ReadExternalBoolAttribute(shape, "Hidden", "hidden", "IsHidden");
        return hidden != true;
    }

    /// <summary>
    /// The cut index is recorded even when it is null, so later passes find an entry for every item
    /// imported here.
    /// </summary>
    private static void ApplyExternalMetadata(WorkspaceItem item, XElement shape, int? cutIndex, ExternalImportContext context)
    {
        context.ItemCutIndexes[item] = cutIndex;
        if (cutIndex.HasValue && context.CutSettings.TryGetValue(cutIndex.Value, out ExternalCutSetting? setting))
        {
            item.Operation = setting.Operation;
            // A zero or negative speed leaves the item without a speed override; power is clamped
            // to 0–100 before it is stored.
            if (setting.WorkSpeed.HasValue && setting.WorkSpeed.Value > 0.0)
            {
                item.WorkSpeedOverride = setting.WorkSpeed.Value;
            }

            if (setting.PowerPercent.HasValue)
            {
                item.PowerPercentOverride = Math.Clamp(setting.PowerPercent.Value, 0.0, 100.0);
            }
        }

        // A stroke of zero or below is replaced by the workspace default.
        item.StrokeThickness = item.StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : item.StrokeThickness;
        string? name = ReadExternalAttribute(shape, "Name", "name", "Label", "label");
        if (!string.IsNullOrWhiteSpace(name))
        {
            item.Name = name.Trim();
        }
        else if (string.IsNullOrWhiteSpace(item.Name))
        {
            item.Name = $"Importato {item.KindLabel.ToLowerInvariant()} {context.NameIndex++}";
        }
    }

    /// <summary>
    /// Builds one image item centred on the transformed origin. Missing or non-positive W and H, or
    /// no usable bitmap file, give an empty list.
    /// </summary>
    private static List<WorkspaceItem> CreateExternalBitmapItems(XElement shape, System.Windows.Media.Matrix transform)
    {
        double width = ReadExternalDoubleAttribute(shape, "W", "Width", "width") ?? 0;
        double height = ReadExternalDoubleAttribute(shape, "H", "Height", "height") ?? 0;
        if (width <= 0 || height <= 0)
        {
            return [];
        }

        string? path = TryExtractExternalBitmapToCache(shape);
        if (string.IsNullOrWhiteSpace(path))
        {
            return [];
        }

        // Transforming the half-width and half-height axes gives the scaled size. Example: a scale
        // of 2 with translation (10, 20) and W = 30, H = 10 gives dx length 30 and dy length 10.
        // The item is then 60 × 20 at (-20, 10).
        Point origin = transform.Transform(new Point(0, 0));
        Point xAxis = transform.Transform(new Point(width * 0.5, 0));
        Point yAxis = transform.Transform(new Point(0, height * 0.5));
        Vector dx = xAxis - origin;
        Vector dy = yAxis - origin;
        double itemWidth = Math.Max(0.1, dx.Length * 2);
        double itemHeight = Math.Max(0.1, dy.Length * 2);

        WorkspaceItem item = WorkspaceItem.CreateImage(origin.X - itemWidth * 0.5, origin.Y - itemHeight * 0.5, itemWidth, itemHeight, path, isSvgPlaceholder: false);
        item.Name = "Immagine LightBurn importata";
        if (dx.Length > 0.01)
        {
            // The rotation is the angle of the transformed x axis, and it is set only when that
            // axis has a usable length.
            item.RotationDegrees = Math.Atan2(dx.Y, dx.X) * 180.0 / Math.PI;
        }

        // A negative determinant means the transform flips the shape, which is recorded as a
        // vertical mirror.
        double determinant = transform.M11 * transform.M22 - transform.M12 * transform.M21;
        if (determinant < 0)
        {
            item.IsMirroredVertical = true;
        }

        return [item];
    }

    /// <summary>
    /// Returns a local image path. Embedded base64 data, with any "data:" prefix removed up to its
    /// first comma, is written to the bitmap cache directory. Otherwise an existing referenced file
    /// path is used.
    /// </summary>
    private static string? TryExtractExternalBitmapToCache(XElement shape)
    {
        string? dataText = ReadExternalAttribute(shape, "Data", "data", "ImageData", "imageData");
        if (!string.IsNullOrWhiteSpace(dataText))
        {
            try
            {
                string payload = dataText.Trim();
                int marker = payload.IndexOf(',');
                if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && marker >= 0)
                {
                    payload = payload[(marker + 1)..];
                }

                byte[] bytes = Convert.FromBase64String(payload);
                // Data that decodes to zero bytes returns null straight away, without trying the
                // referenced file.
                if (bytes.Length == 0)
                {
                    return null;
                }

                string extension = DetectExternalBitmapExtension(bytes);
                string dir = GetWorkspaceBitmapCacheDirectory();
                Directory.CreateDirectory(dir);
                string? sourceName = ReadExternalAttribute(shape, "File", "file", "Path", "path");
                string baseName = string.IsNullOrWhiteSpace(sourceName)
                    ? "lightburn_bitmap"
                    : System.IO.Path.GetFileNameWithoutExtension(sourceName);
                // The GUID makes every extraction a new file, so images with the same source name
                // never overwrite each other.
                string fileName = $"{SanitizeFileName(baseName)}_lbrn2_{Guid.NewGuid():N}{extension}";
                string destination = System.IO.Path.Combine(dir, fileName);
                File.WriteAllBytes(destination, bytes);
                return destination;
            }
            catch
            {
                // Fall back to a referenced file below.
            }
        }

        string? referencedPath = ReadExternalAttribute(shape, "File", "file", "Path", "path");
        if (string.IsNullOrWhiteSpace(referencedPath) || !File.Exists(referencedPath))
        {
            return null;
        }

        return referencedPath;
    }

    /// <summary>
    /// Picks the file extension by comparing a few leading signature bytes. Anything unrecognised
    /// is saved as .png.
    /// </summary>
    private static string DetectExternalBitmapExtension(byte[] bytes)
    {
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            return ".png";
        }

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return ".jpg";
        }

        if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
        {
            return ".bmp";
        }

        if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
        {
            return ".gif";
        }

        return ".png";
    }

    /// <summary>
    /// Makes the item a raster engrave source. Only brightness, contrast, gamma, enhance and invert
    /// come from the shape. Dither mode, resolution and power come from the cut setting, and the
    /// other raster fields get fixed values.
    /// </summary>
    private static void ApplyExternalBitmapMetadata(WorkspaceItem item, XElement shape, int? cutIndex, ExternalImportContext context)
    {
        ExternalCutSetting? setting = cutIndex.HasValue && context.CutSettings.TryGetValue(cutIndex.Value, out ExternalCutSetting? cutSetting)
            ? cutSetting
            : null;
        item.Operation = OperationKind.Engrave;
        item.IsRasterEngraveSource = true;
        item.IsRasterPowerLine = false;
        item.RasterSettingsVersion = 3;
        item.RasterMode = MapExternalBitmapRasterMode(setting?.DitherMode);
        item.RasterDirection = "Orizzontale";
        item.RasterBrightness = ReadExternalDoubleAttribute(shape, "Brightness", "brightness") ?? 0;
        double contrast = ReadExternalDoubleAttribute(shape, "Contrast", "contrast") ?? 0;
        // Contrast is stored as 1 plus the offset and clamped to 0.05–5, so 0.5 gives 1.5 and -2
        // gives 0.05.
        item.RasterContrast = Math.Clamp(1.0 + contrast, 0.05, 5.0);
        item.RasterGamma = Math.Clamp(ReadExternalDoubleAttribute(shape, "Gamma", "gamma") ?? 1.0, 0.05, 5.0);
        item.RasterEnhanceAmount = Math.Max(0.0, ReadExternalDoubleAttribute(shape, "EnhanceAmount", "enhanceAmount") ?? 0.0);
        item.RasterEnhanceRadius = Math.Max(0.0, ReadExternalDoubleAttribute(shape, "EnhanceRadius", "enhanceRadius") ?? 0.0);
        item.RasterInvert = ReadExternalBoolAttribute(shape, "Negative", "negative", "Invert", "invert") ?? false;
        item.RasterThreshold = 150;
        // Without a positive resolution, it is derived from the line interval: 0.1 mm gives
        // MillimetersPerInch × 10. When there is neither value, 318 is used. The result is then
        // clamped to 10–1000.
        double dpi = setting?.ImageDpi ?? 0;
        if (!double.IsFinite(dpi) || dpi <= 0)
        {
            double intervalMm = setting?.ImageIntervalMm ?? 0;
            dpi = double.IsFinite(intervalMm) && intervalMm > 0 ? MillimetersPerInch / intervalMm : 318;
        }

        item.RasterLpi = Math.Clamp(dpi, 10, 1000);
        item.RasterMaxRuns = RasterEngraveInternalPathLimit;
        item.RasterCleanupRuns = false;
        item.RasterMergeGapMm = 0;
        item.RasterMinSegmentMm = 0;
        item.RasterMinPowerPercent = Math.Clamp(setting?.MinPowerPercent ?? 0.0, 0.0, 100.0);
        // The maximum can never fall below the minimum: min 20 with power 10 stores a maximum of
        // 20. A missing power means 100.
        item.RasterMaxPowerPercent = Math.Clamp(setting?.PowerPercent ?? 100.0, item.RasterMinPowerPercent, 100.0);
        // 256 tone levels.
        item.RasterToneLevels = 256;
        item.RasterWhiteSkipPercent = 0.0;
    }

    /// <summary>
    /// Matches the dither mode name by substring, in a fixed order, and the first match wins. A
    /// missing or unmatched mode gives the grayscale variable-power mode.
    /// </summary>
    private static string MapExternalBitmapRasterMode(string? ditherMode)
    {
        string lower = (ditherMode ?? string.Empty).Trim().ToLowerInvariant();
        if (lower.Contains("jarvis", StringComparison.Ordinal))
        {
            return "Dithering Jarvis";
        }

        if (lower.Contains("stucki", StringComparison.Ordinal))
        {
            return "Dithering Stucki";
        }

        if (lower.Contains("atkinson", StringComparison.Ordinal))
        {
            return "Dithering Atkinson";
        }

        if (lower.Contains("floyd", StringComparison.Ordinal))
        {
            return "Dithering Floyd-Steinberg";
        }

        if (lower.Contains("threshold", StringComparison.Ordinal))
        {
            return "Soglia";
        }

        if (lower.Contains("ordered", StringComparison.Ordinal))
        {
            return "Dithering ordinato";
        }

        return "Scala grigi (potenza variabile)";
    }

    /// <summary>
    /// Transforms the four corners of a W × H rectangle centred on the origin. Example: 10 × 4
    /// gives (-5, -2), (5, -2), (5, 2) and (-5, 2) before the transform.
    /// </summary>
    private static List<WorkspaceItem> CreateExternalRectangleItems(XElement shape, System.Windows.Media.Matrix transform)
    {
        double width = ReadExternalDoubleAttribute(shape, "W", "Width", "width") ?? 0;
        double height = ReadExternalDoubleAttribute(shape, "H", "Height", "height") ?? 0;
        if (width <= 0 || height <= 0)
        {
            return [];
        }

        var points = new List<Point>
        {
            new(-width / 2.0, -height / 2.0),
            new(width / 2.0, -height / 2.0),
            new(width / 2.0, height / 2.0),
            new(-width / 2.0, height / 2.0)
        }.Select(point => transform.Transform(point)).ToList();

        // The corner radius "Cr" is applied only when the transformed corners still form an
        // axis-aligned rectangle; negative values become 0.
        if (TryCreateAxisAlignedRectangle(points, out WorkspaceItem? rectangle) && rectangle != null)
        {
            rectangle.RectangleCornerRadius = Math.Max(0, ReadExternalDoubleAttribute(shape, "Cr", "CornerRadius") ?? 0);
            rectangle.Name = "Rettangolo importato";
            return [rectangle];
        }

        // A rotated or sheared rectangle becomes a closed polyline through the transformed
        // corners, and any corner radius is dropped.
        WorkspaceItem polygon = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(points);
        polygon.Name = "Rettangolo importato";
        return [polygon];
    }
}
