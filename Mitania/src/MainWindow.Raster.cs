/*
 * Turns shapes and images into laser tool geometry. The pyramid helpers trace polygon edges point
 * by point and can add rectangular finger joints: male edges get tabs that stick out, female edges
 * get notches cut in, and both are sized from kerf and tolerance. The raster half reads and writes
 * an item's engraving settings and converts older setting versions to current behaviour. It picks
 * the image file to read, loads that file as a grayscale buffer, and later builds scanline tool
 * paths. Those paths are mirrored, rotated, masked and kept in a small cache, so that an unchanged
 * image is not recomputed.
 */
using Mitania.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Adds the start point only when asked to or when the list is empty. Consecutive edges share a
    /// vertex, so the next edge can pass includeFirst false and avoid a duplicate corner.
    /// </summary>
    private static void AddPlainEdge(List<Point> output, Point a, Point b, bool includeFirst)
    {
        if (includeFirst || output.Count == 0)
            output.Add(a);

        output.Add(b);
    }

    /// <summary>
    /// Walks from a to b and adds a rectangular step for each tab. Male edges push tabs outward by
    /// Thickness. Female edges cut inward, and the notch is widened and deepened by the joint
    /// delta. Example: kerf 0.1, tolerance 0.2, SideTabWidth 10 and Thickness 3 give a delta of
    /// 0.1. A female notch is then 10.1 wide and 3.1 deep, and a male tab is 10 wide and 3 high.
    /// </summary>
    private static void AddPyramidEdgeWithJoints(List<Point> output, Point a, Point b, Point centroid, PyramidGeneratorSettings settings, bool isFemale, bool includeFirst)
    {
        if (includeFirst || output.Count == 0)
            output.Add(a);

        var edge = b - a;
        var length = edge.Length;
        // An edge shorter than 0.001 is reduced to its end point, which also avoids normalizing a
        // zero-length vector.
        if (length <= 0.001)
        {
            output.Add(b);
            return;
        }

        var edgeUnit = edge;
        edgeUnit.Normalize();
        // This is the left-hand perpendicular. Whichever side moves the edge midpoint farther from
        // the centroid is taken as outward.
        var normal = new Vector(-edgeUnit.Y, edgeUnit.X);
        var middle = new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        var normalDistanceA = DistanceSquared(middle + normal, centroid);
        var normalDistanceB = DistanceSquared(middle - normal, centroid);
        var outwardNormal = normalDistanceA > normalDistanceB ? normal : -normal;

        var jointDelta = GetPyramidFemaleJointDelta(settings.Kerf, settings.Tolerance);
        var nominalTabWidth = Math.Max(1.0, settings.SideTabWidth);
        // Width has a floor of 1 and depth a floor of 0.8, so a negative delta or a zero setting
        // still yields a visible feature.
        var tabWidth = Math.Max(1.0, nominalTabWidth + (isFemale ? jointDelta : 0.0));
        var tabDepth = Math.Max(0.8, settings.Thickness + (isFemale ? jointDelta : 0.0));
        var outwardOffset = isFemale ? -tabDepth : tabDepth;
        // Intervals come from the nominal width, not the widened one. Male and female tabs
        // therefore share the same centers, and the female notch grows evenly on both sides.
        var tabs = GetPyramidTabIntervals(length, settings.SideTabCount, nominalTabWidth);
        var cursor = 0.0;

        foreach (var tab in tabs)
        {
            var tabCenter = (tab.Start + tab.End) / 2.0;
            // Both ends are clamped to 0..length, so a widened or crowded tab cannot run past the
            // edge ends.
            var leftDistance = Math.Max(0.0, Math.Min(length, tabCenter - tabWidth / 2.0));
            var rightDistance = Math.Max(0.0, Math.Min(length, tabCenter + tabWidth / 2.0));
            if (rightDistance <= leftDistance + 0.001)
                continue;

            // A base point is added only when there is a gap after the previous tab. This keeps a
            // tab that starts at 0 from repeating point a.
            if (leftDistance > cursor + 0.001)
                output.Add(a + edgeUnit * leftDistance);

            var left = a + edgeUnit * leftDistance;
            var right = a + edgeUnit * rightDistance;
            // Each tab adds the offset left corner, the offset right corner and the right base
            // point. The cursor then moves to the tab's right end.
            output.Add(left + outwardNormal * outwardOffset);
            output.Add(right + outwardNormal * outwardOffset);
            output.Add(right);
            cursor = rightDistance;
        }

        // The edge always finishes on b, so the next edge can start with includeFirst false.
        if (length > cursor + 0.001)
            output.Add(b);
        else
            output.Add(b);
    }

    /// <summary>
    /// Splits the leftover length evenly into tabCount + 1 gaps around equal tabs. Example: length
    /// 100 with 3 tabs of 10 leaves 70, so spacing is 17.5 and the tabs sit at 17.5–27.5, 45–55 and
    /// 72.5–82.5. If the tabs do not fit, spacing is 0 and they sit end to end from 0. The caller
    /// clamps anything that runs past length.
    /// </summary>
    private static List<(double Start, double End)> GetPyramidTabIntervals(double length, int tabCount, double tabWidth)
    {
        var remaining = Math.Max(0.0, length - tabWidth * tabCount);
        var spacing = remaining / (tabCount + 1.0);
        var intervals = new List<(double Start, double End)>();
        for (var tabIndex = 0; tabIndex < tabCount; tabIndex++)
        {
            var start = spacing + tabIndex * (tabWidth + spacing);
            intervals.Add((start, start + tabWidth));
        }

        return intervals;
    }

    /// <summary>
    /// Repeats the origin at the end, so the outline is explicitly closed.
    /// </summary>
    private static List<Point> BuildPyramidRectanglePoints(double width, double height)
    {
        return new List<Point>
        {
            new(0, 0),
            new(width, 0),
            new(width, height),
            new(0, height),
            new(0, 0),
        };
    }

    /// <summary>
    /// Size comes from the bounds reported by NormalizePolylineToBounds, with a floor of 1. A flat
    /// or one-point outline therefore still gets a nonzero width and height.
    /// </summary>
    private static WorkspaceItem CreatePyramidPolylineItem(string name, double x, double y, List<Point> points, bool closed, OperationKind operation)
    {
        NormalizePolylineToBounds(points, out var minX, out var minY, out var maxX, out var maxY);
        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            X = x,
            Y = y,
            Width = Math.Max(1, maxX - minX),
            Height = Math.Max(1, maxY - minY),
            IsClosedPolyline = closed,
            PolylinePoints = points,
            Name = name,
            Operation = operation
        };
    }

    /// <summary>
    /// Each point is compared with the last point kept, not the last point read. A run of
    /// near-identical points therefore collapses to its first point. The threshold of 0.000001 is
    /// squared, so points within 0.001 of each other count as duplicates.
    /// </summary>
    private static List<Point> RemoveConsecutiveDuplicatePoints(List<Point> points)
    {
        var output = new List<Point>();
        foreach (var point in points)
        {
            if (output.Count == 0 || DistanceSquared(output[^1], point) > 0.000001)
                output.Add(point);
        }

        return output;
    }

    /// <summary>
    /// Returns the squared distance without a square root; callers only compare it with other
    /// values or with squared thresholds.
    /// </summary>
    private static double DistanceSquared(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Example: tolerance 0.2 and kerf 0.15 give +0.05, so female notches grow. If kerf is larger
    /// than tolerance, the result is negative and the notches shrink.
    /// </summary>
    private static double GetPyramidFemaleJointDelta(double kerf, double tolerance)
    {
        // Kerf and tolerance represent the opposite physical offsets from a workpart
        // perspective: compensation removes material around the laser beam, while tolerance
        // adds the requested fit clearance.
        return tolerance - kerf;
    }

    /// <summary>
    /// Rebuilds the options from the stored item and makes each field depend on
    /// RasterSettingsVersion. Items older than version 3 keep their own run limits, cleanup, merge
    /// gap, tone levels and white skip. From version 3 these are fixed: internal path limit, no
    /// cleanup, 256 tones. Missing or zero values fall back to defaults such as contrast 1, 50
    /// cells per inch, threshold 150, 318 LPI and 16 tones. Image layers and direct-image mode
    /// override some fields afterwards.
    /// </summary>
    private RasterEngraveOptions GetRasterEngraveOptionsFromWorkspaceItem(WorkspaceItem item)
    {
        var outputLayer = GetSafeRasterOutputLayer(GetEffectiveLayerForItem(item));
        // Direct image is used only when the feature is available and the output layer is an image
        // layer in direct mode.
        var isDirectImage = IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage) && outputLayer.IsImageLayer && outputLayer.ImageDirectMode;
        var mode = string.IsNullOrWhiteSpace(item.RasterMode) ? "Scala grigi (potenza variabile)" : item.RasterMode;
        // A saved direct-image mode falls back to the grayscale mode when direct image cannot be
        // used here.
        if (!isDirectImage && mode.Contains("Immagine diretta", StringComparison.OrdinalIgnoreCase))
            mode = "Scala grigi (potenza variabile)";

        var options = new RasterEngraveOptions
        {
            Brightness = Math.Clamp(item.RasterBrightness, -100, 100),
            Contrast = Math.Clamp(item.RasterContrast <= 0 ? 1.0 : item.RasterContrast, 0.05, 5.0),
            Gamma = item.RasterSettingsVersion >= 2
                ? Math.Clamp(item.RasterGamma <= 0 ? 1.0 : item.RasterGamma, 0.05, 5.0)
                : Math.Clamp(1.0 / Math.Clamp(item.RasterGamma <= 0 ? 1.0 : item.RasterGamma, 0.05, 5.0), 0.05, 5.0),
            EnhanceRadius = Math.Clamp(item.RasterEnhanceRadius, 0.0, 20.0),
            EnhanceAmount = Math.Clamp(item.RasterEnhanceAmount, 0.0, 5.0),
            CellsPerInch = Math.Clamp(item.RasterCellsPerInch <= 0 ? 50.0 : item.RasterCellsPerInch, 5.0, 500.0),
            DitherAngleDegrees = Math.Clamp(item.RasterDitherAngleDegrees, -180.0, 180.0),
            Invert = item.RasterInvert,
            Threshold = Math.Clamp(item.RasterThreshold <= 0 ? 150 : item.RasterThreshold, 0, 255),
            Lpi = Math.Clamp(item.RasterLpi <= 0 ? 318.0 : item.RasterLpi, 10.0, 1000.0),
            Mode = isDirectImage ? "Soglia B/N" : mode,
            Direction = string.Equals(item.RasterDirection, "Verticale", StringComparison.OrdinalIgnoreCase) ? "Verticale" : "Orizzontale",
            MaxRuns = item.RasterSettingsVersion >= 3 ? RasterEngraveInternalPathLimit : Math.Clamp(item.RasterMaxRuns <= 0 ? 20000 : item.RasterMaxRuns, 100, 60000),
            KeepOriginalImage = true,
            CleanupRuns = item.RasterSettingsVersion < 3 && item.RasterCleanupRuns,
            MergeGapMm = item.RasterSettingsVersion >= 3 ? 0.0 : Math.Clamp(item.RasterMergeGapMm, 0.0, 5.0),
            MinSegmentMm = item.RasterSettingsVersion >= 3 ? 0.0 : Math.Clamp(item.RasterMinSegmentMm, 0.0, 20.0),
            MinPowerPercent = item.RasterSettingsVersion >= 5
                ? Math.Clamp(item.RasterMinPowerPercent, 0.0, 100.0)
                : item.RasterSettingsVersion >= 3 ? 0.0 : Math.Clamp(item.RasterMinPowerPercent, 0.0, 100.0),
            MaxPowerPercent = item.RasterSettingsVersion >= 5
                ? Math.Clamp(item.RasterMaxPowerPercent, 0.0, 100.0)
                : item.RasterSettingsVersion >= 3 ? 100.0 : Math.Clamp(item.RasterMaxPowerPercent <= 0 ? 32.0 : item.RasterMaxPowerPercent, 0.0, 100.0),
            ToneLevels = item.RasterSettingsVersion >= 3 ? 256 : Math.Clamp(item.RasterToneLevels <= 0 ? 16 : item.RasterToneLevels, 2, 32),
            WhiteSkipPercent = item.RasterSettingsVersion >= 3 ? 0.0 : Math.Clamp(item.RasterWhiteSkipPercent, 0.0, 80.0),
            PreviewMode = "Simulazione immagine",
            SourceAlreadyProcessed = isDirectImage || item.RasterSettingsVersion >= 4,
            DirectImage = isDirectImage,
        };

        // An image layer's power range replaces whatever the item's version chose, and the minimum
        // is capped at the maximum. Example: layer max 60 and min 80 give min 60.
        if (outputLayer.IsImageLayer)
        {
            options.MaxPowerPercent = Math.Clamp(outputLayer.ImageMaxPowerPercent, 0.0, 100.0);
            options.MinPowerPercent = Math.Min(Math.Clamp(outputLayer.ImageMinPowerPercent, 0.0, 100.0), options.MaxPowerPercent);
        }

        // These values are set after the initializer, so they replace the item's stored tonal
        // edits in direct-image mode.
        if (isDirectImage)
        {
            options.Brightness = 0.0;
            options.Contrast = 1.0;
            options.Gamma = 1.0;
            options.EnhanceRadius = 0.0;
            options.EnhanceAmount = 0.0;
            options.Invert = false;
        }

        return options;
    }

    /// <summary>
    /// Writing version 6 makes later reads take the newest branches. Gamma is read as stored, power
    /// comes from the item, and the source counts as already processed. The fixed values written to
    /// the legacy fields (100000 runs, 32 tones, no cleanup, zero gaps) are ignored by those
    /// branches.
    /// </summary>
    private static void StoreRasterEngraveOptionsOnWorkspaceItem(WorkspaceItem item, RasterEngraveOptions options)
    {
        item.RasterSettingsVersion = 6;
        item.RasterMode = string.IsNullOrWhiteSpace(options.Mode) ? "Scala grigi (potenza variabile)" : options.Mode;
        item.RasterDirection = string.Equals(options.Direction, "Verticale", StringComparison.OrdinalIgnoreCase) ? "Verticale" : "Orizzontale";
        item.RasterBrightness = Math.Clamp(options.Brightness, -100, 100);
        item.RasterContrast = Math.Clamp(options.Contrast <= 0 ? 1.0 : options.Contrast, 0.05, 5.0);
        item.RasterGamma = Math.Clamp(options.Gamma <= 0 ? 1.0 : options.Gamma, 0.05, 5.0);
        item.RasterEnhanceRadius = Math.Clamp(options.EnhanceRadius, 0.0, 20.0);
        item.RasterEnhanceAmount = Math.Clamp(options.EnhanceAmount, 0.0, 5.0);
        item.RasterCellsPerInch = Math.Clamp(options.CellsPerInch <= 0 ? 50.0 : options.CellsPerInch, 5.0, 500.0);
        item.RasterDitherAngleDegrees = Math.Clamp(options.DitherAngleDegrees, -180.0, 180.0);
        item.RasterInvert = options.Invert;
        item.RasterThreshold = Math.Clamp(options.Threshold, 0, 255);
        item.RasterLpi = Math.Clamp(options.Lpi, 10.0, 1000.0);
        item.RasterMaxRuns = 100000;
        item.RasterCleanupRuns = false;
        item.RasterMergeGapMm = 0.0;
        item.RasterMinSegmentMm = 0.0;
        item.RasterMinPowerPercent = Math.Clamp(options.MinPowerPercent, 0.0, 100.0);
        item.RasterMaxPowerPercent = Math.Clamp(options.MaxPowerPercent, 0.0, 100.0);
        item.RasterToneLevels = 32;
        item.RasterWhiteSkipPercent = 0.0;
    }

    /// <summary>
    /// Picks the file in priority order. In direct-image mode, the original file comes first, then
    /// the current image file. Next come the override, then the current image for version 4 and
    /// later (already processed), then the original. If none of these exists, ImagePath is
    /// returned, or an empty string, without checking that the file exists. Callers must check
    /// existence themselves.
    /// </summary>
    private static string GetDeferredRasterSourcePath(WorkspaceItem sourceImage, bool directImage = false, string overridePath = null)
    {
        if (directImage && !string.IsNullOrWhiteSpace(sourceImage.OriginalImagePath) && File.Exists(sourceImage.OriginalImagePath))
            return sourceImage.OriginalImagePath;

        if (directImage && !string.IsNullOrWhiteSpace(sourceImage.ImagePath) && File.Exists(sourceImage.ImagePath))
            return sourceImage.ImagePath;

        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            return overridePath;

        if (sourceImage.RasterSettingsVersion >= 4 && !string.IsNullOrWhiteSpace(sourceImage.ImagePath) && File.Exists(sourceImage.ImagePath))
            return sourceImage.ImagePath;

        if (!string.IsNullOrWhiteSpace(sourceImage.OriginalImagePath) && File.Exists(sourceImage.OriginalImagePath))
            return sourceImage.OriginalImagePath;

        return sourceImage.ImagePath ?? string.Empty;
    }

    /// <summary>
    /// The image is loaded on a worker thread before the item is changed at all. A missing file or
    /// a failed decode throws with the item untouched. After that, the options are stored, the item
    /// becomes the single engraving object on the raster output layer, and its cached paths are
    /// dropped. Scanlines are not built here.
    /// </summary>
    private async Task ConfigureDeferredRasterImageAsync(WorkspaceItem sourceImage, RasterEngraveOptions options, string sourcePathOverride)
    {
        var rasterSourcePath = GetDeferredRasterSourcePath(sourceImage, options.DirectImage, sourcePathOverride);
        if (string.IsNullOrWhiteSpace(rasterSourcePath) || !File.Exists(rasterSourcePath))
            throw new FileNotFoundException("Il file originale dell'immagine raster non è disponibile.", rasterSourcePath);

        var previewData = await Task.Run(() => LoadRasterEngraveImageDataForEngraving(sourceImage, options, rasterSourcePath));
        StoreRasterEngraveOptionsOnWorkspaceItem(sourceImage, options);
        sourceImage.IsRasterEngraveSource = true;
        sourceImage.IsRasterPowerLine = false;
        // Per-segment power overrides from an earlier configuration are cleared, because they
        // would not line up with the new scanlines.
        sourceImage.RasterSegmentPowerPercentOverrides.Clear();
        sourceImage.Operation = OperationKind.Engrave;
        var outputLayer = GetSafeRasterOutputLayer(GetEffectiveLayerForItem(sourceImage));
        sourceImage.LayerId = outputLayer.Id;
        // The default name uses the original file name, then the image file name, then a fixed
        // word. A name that already exists is kept.
        var stem = Path.GetFileNameWithoutExtension(sourceImage.OriginalImagePath ?? sourceImage.ImagePath ?? "immagine");
        sourceImage.Name = string.IsNullOrWhiteSpace(sourceImage.Name) ? "Raster " + stem : sourceImage.Name;
        InvalidateDeferredRasterCamCache(sourceImage.Id);

        ApplyItemToVisual(sourceImage, true, true);
        SetSelection(new[] { sourceImage }, sourceImage);
        UpdateOperationPanelUI();
        QueueSkiaWorkspaceRenderRefresh();
        UpdateStatus(Loc.F("Status.052", $"Raster fotografico configurato come unico oggetto: {previewData.Width}×{previewData.Height} px di lavoro, ") + Fmt(options.Lpi) + " DPI, " + options.Mode + ". Le scanline saranno generate solo per simulazione, esportazione o avvio.");
    }


    /// <summary>
    /// Returns true when paths were built, or when the item has an active mask even if no paths
    /// were built. Any exception becomes the error text together with an empty list.
    /// </summary>
    private bool TryBuildDeferredRasterCamPaths(WorkspaceItem sourceImage, out List<DeferredRasterCamPath> paths, out string error)
    {
        try
        {
            paths = BuildDeferredRasterCamPaths(sourceImage);
            error = string.Empty;
            return paths.Count > 0 || HasActiveImageMask(sourceImage);
        }
        catch (Exception ex)
        {
            paths = new List<DeferredRasterCamPath>();
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns nothing for items that are not configured raster sources. Otherwise it resolves the
    /// final power range, looks up the cache, and on a miss rebuilds the scanlines, transforms them
    /// into canvas space, masks them and caches a copy.
    /// </summary>
    private List<DeferredRasterCamPath> BuildDeferredRasterCamPaths(WorkspaceItem sourceImage)
    {
        if (sourceImage.Kind != WorkspaceItemKind.Image || !sourceImage.IsRasterEngraveSource || sourceImage.RasterSettingsVersion <= 0)
            return new List<DeferredRasterCamPath>();

        var options = GetRasterEngraveOptionsFromWorkspaceItem(sourceImage);
        var rasterSourcePath = GetDeferredRasterSourcePath(sourceImage, options.DirectImage);
        if (string.IsNullOrWhiteSpace(rasterSourcePath) || !File.Exists(rasterSourcePath))
            throw new FileNotFoundException("Immagine raster non trovata. Ricollega o reimporta il file originale.", rasterSourcePath);

        // Power settings matter only in variable-power modes. The maximum comes from the layer's
        // image power, or from the plain layer power for other layers.
        if (IsRasterVariablePowerMode(options.Mode))
        {
            var outputLayer = GetSafeRasterOutputLayer(GetEffectiveLayerForItem(sourceImage));
            var maxPower = outputLayer.IsImageLayer
                ? Math.Clamp(outputLayer.ImageMaxPowerPercent, 0.0, 100.0)
                : Math.Clamp(outputLayer.PowerPercent, 0.0, 100.0);
            if (outputLayer.IsImageLayer)
            {
                // New projects keep intensity under Layer Origin/Image. Avoid
                // applying the same range a second time through the item.
                options.MaxPowerPercent = maxPower;
                options.MinPowerPercent = Math.Min(
                    Math.Clamp(outputLayer.ImageMinPowerPercent, 0.0, 100.0),
                    maxPower);
            }
            else if (sourceImage.RasterSettingsVersion >= 6)
            {
                options.MinPowerPercent = Math.Min(
                    Math.Clamp(options.MinPowerPercent, 0.0, 100.0),
                    maxPower);
                options.MaxPowerPercent = maxPower;
            }
            else if (sourceImage.RasterSettingsVersion >= 5)
            {
                options.MinPowerPercent = maxPower * Math.Clamp(options.MinPowerPercent, 0.0, 100.0) / 100.0;
                options.MaxPowerPercent = maxPower * Math.Clamp(options.MaxPowerPercent, 0.0, 100.0) / 100.0;
            }
            else
            {
                options.MinPowerPercent = 0.0;
                options.MaxPowerPercent = maxPower;
            }
        }

        // The key is built after the power range is resolved. A change to layer power therefore
        // misses the cache.
        var cacheKey = BuildDeferredRasterCamCacheKey(sourceImage, rasterSourcePath, options);
        if (_deferredRasterCamCache.TryGetValue(sourceImage.Id, out var cached) && cached.Key == cacheKey)
        {
            cached.LastAccessUtc = DateTime.UtcNow;
            // A hit returns a copy, so callers that edit the lists cannot change the cached entry.
            return CloneDeferredRasterCamPaths(cached.Paths);
        }

        var previewData = LoadRasterEngraveImageDataForEngraving(sourceImage, options, rasterSourcePath);
        var generatedItems = BuildRasterEngraveItems(sourceImage, previewData, options);
        var paths = new List<DeferredRasterCamPath>(generatedItems.Count);
        var scanlineIndex = 0;
        foreach (var generated in generatedItems)
        {
            foreach (var path in BuildToolPaths(generated))
            {
                // Paths with fewer than two points cannot be cut and are skipped without advancing
                // the counter.
                if (path.Count < 2)
                    continue;

                var transformedPath = path.Select(point => TransformDeferredRasterPoint(sourceImage, point)).ToList();
                var transformedSegmentPowers = generated.RasterSegmentPowerPercentOverrides.ToList();
                // Every second emitted path is reversed so that the scanlines alternate direction.
                // The counter runs across all generated items, not per item. Segment powers are
                // reversed too, so they stay matched to their segments.
                if ((scanlineIndex & 1) != 0)
                {
                    transformedPath.Reverse();
                    transformedSegmentPowers.Reverse();
                }

                paths.Add(new DeferredRasterCamPath(transformedPath, generated.PowerPercentOverride, transformedSegmentPowers));
                scanlineIndex++;
            }
        }

        // The mask is applied before caching. The cache key includes the mask state through
        // AppendImageMaskCacheKey.
        paths = ApplyImageMaskToDeferredRasterPaths(sourceImage, paths);
        _deferredRasterCamCache[sourceImage.Id] = new DeferredRasterCamCacheEntry
        {
            Key = cacheKey,
            LastAccessUtc = DateTime.UtcNow,
            Paths = CloneDeferredRasterCamPaths(paths),
        };
        TrimDeferredRasterCamCache();
        return paths;
    }

    /// <summary>
    /// Maps a point from the item's unrotated frame to the canvas. It mirrors about the item
    /// center, then rotates by RotationDegrees around that center. Example: a 10×10 item at the
    /// origin, point (10,5), 90° gives the offset (5,0), which rotates to (0,5) and ends at (5,10).
    /// </summary>
    private static Point TransformDeferredRasterPoint(WorkspaceItem sourceImage, Point point)
    {
        var center = new Point(sourceImage.X + sourceImage.Width / 2.0, sourceImage.Y + sourceImage.Height / 2.0);
        var x = point.X - center.X;
        var y = point.Y - center.Y;
        if (sourceImage.IsMirroredHorizontal)
            x = -x;
        if (sourceImage.IsMirroredVertical)
            y = -y;

        var radians = sourceImage.RotationDegrees * Math.PI / 180.0;
        if (Math.Abs(radians) > 0.0000001)
        {
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            var rotatedX = x * cos - y * sin;
            var rotatedY = x * sin + y * cos;
            x = rotatedX;
            y = rotatedY;
        }

        return new Point(center.X + x, center.Y + y);
    }

    /// <summary>
    /// Copies the point and power lists, so a cache entry and a returned list never share a list.
    /// </summary>
    private static List<DeferredRasterCamPath> CloneDeferredRasterCamPaths(IEnumerable<DeferredRasterCamPath> source)
    {
        return source
            .Select(path => new DeferredRasterCamPath(path.CanvasPath.ToList(), path.PowerPercentOverride, path.SegmentPowerPercentOverrides.ToList()))
            .ToList();
    }

    /// <summary>
    /// Combines the path, the file's write time, the geometry and every option into one string.
    /// Doubles use round-trip format with invariant culture, so culture settings never change the
    /// key and any numeric change does. If the timestamp cannot be read, it contributes '0'.
    /// </summary>
    private string BuildDeferredRasterCamCacheKey(WorkspaceItem item, string sourcePath, RasterEngraveOptions options)
    {
        var key = new System.Text.StringBuilder();
        void Add(double value) => key.Append('|').Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        key.Append(sourcePath).Append('|');
        try { key.Append(File.GetLastWriteTimeUtc(sourcePath).Ticks); } catch { key.Append('0'); }
        Add(item.X); Add(item.Y); Add(item.Width); Add(item.Height); Add(item.RotationDegrees);
        key.Append('|').Append(item.IsMirroredHorizontal).Append('|').Append(item.IsMirroredVertical);
        key.Append('|').Append(options.Mode).Append('|').Append(options.Direction).Append('|').Append(options.SourceAlreadyProcessed).Append('|').Append(options.DirectImage);
        Add(options.Brightness); Add(options.Contrast); Add(options.Gamma); Add(options.EnhanceRadius); Add(options.EnhanceAmount); Add(options.CellsPerInch); Add(options.DitherAngleDegrees);
        key.Append('|').Append(options.Invert).Append('|').Append(options.Threshold);
        Add(options.Lpi);
        key.Append('|').Append(options.MaxRuns).Append('|').Append(options.CleanupRuns); Add(options.MergeGapMm); Add(options.MinSegmentMm);
        Add(options.MinPowerPercent); Add(options.MaxPowerPercent);
        key.Append('|').Append(options.ToneLevels); Add(options.WhiteSkipPercent);
        AppendImageMaskCacheKey(key, item);
        return key.ToString();
    }

    /// <summary>
    /// A null or blank id clears the whole cache; otherwise only that item's entry is removed.
    /// </summary>
    private void InvalidateDeferredRasterCamCache(string itemId = null)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            _deferredRasterCamCache.Clear();
        else
            _deferredRasterCamCache.Remove(itemId);
    }

    /// <summary>
    /// Keeps at most two entries and evicts the one accessed least recently. Cache hits refresh
    /// LastAccessUtc.
    /// </summary>
    private void TrimDeferredRasterCamCache()
    {
        while (_deferredRasterCamCache.Count > 2)
        {
            var oldest = _deferredRasterCamCache.OrderBy(pair => pair.Value.LastAccessUtc).Select(pair => pair.Key).First();
            _deferredRasterCamCache.Remove(oldest);
        }
    }

    private void RasterEngraveSelectedImage_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedImage_Click(sender, e);
    }

    /// <summary>
    /// Returns without a message while a raster or trace job is running. The flag is set inside the
    /// try block, so the finally block always clears it and restores the buttons and cursor, even
    /// when configuration fails.
    /// </summary>
    private async Task CreateRasterFromImageAsync(WorkspaceItem sourceImage, RasterEngraveOptions options, string rasterSourceImagePathOverride = null)
    {
        if (_rasterEngraveInProgress || _imageTraceInProgress)
            return;

        if (sourceImage == null ||
            sourceImage.Kind != WorkspaceItemKind.Image ||
            sourceImage.IsSvgPlaceholder ||
            string.IsNullOrWhiteSpace(sourceImage.ImagePath))
        {
            UpdateStatus("Seleziona prima un'immagine raster valida da incidere.");
            return;
        }

        try
        {
            _rasterEngraveInProgress = true;
            SetRasterEngraveBusyState(true);
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateStatus("Configurazione raster fotografico in background...");

            await ConfigureDeferredRasterImageAsync(sourceImage, options, rasterSourceImagePathOverride);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this, Loc.F("Dynamic.055", $"Errore durante la configurazione raster:\n{ex.Message}"), "Modifica immagine", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _rasterEngraveInProgress = false;
            SetRasterEngraveBusyState(false);
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Both buttons stay disabled while either job is busy. The raster button's label swaps to a
    /// busy text.
    /// </summary>
    private void SetRasterEngraveBusyState(bool busy)
    {
        if (_rasterEngraveButton != null)
        {
            _rasterEngraveButton.IsEnabled = !busy && !_imageTraceInProgress;
            _rasterEngraveButton.Content = busy ? Loc.K("Raster.Busy") : Loc.T("Modifica immagine");
        }

        if (_traceImageButton != null)
            _traceImageButton.IsEnabled = !busy && !_imageTraceInProgress;
    }

    /// <summary>
    /// Target size 0×0 means the image is loaded at its own pixel size.
    /// </summary>
    private static RasterEngraveImageData LoadRasterEngraveImageData(string imagePath)
    {
        return LoadRasterEngraveImageData(imagePath, 0, 0);
    }

    /// <summary>
    /// The working size comes from GetRasterEngraveTargetSize, so the buffer matches the engraving
    /// resolution rather than the file's size.
    /// </summary>
    private RasterEngraveImageData LoadRasterEngraveImageDataForEngraving(WorkspaceItem sourceImage, RasterEngraveOptions options, string rasterSourcePath)
    {
        var rasterSourcePathOverride = rasterSourcePath;
        if (string.IsNullOrWhiteSpace(rasterSourcePathOverride))
            throw new InvalidOperationException("Immagine raster senza percorso file valido.");

        GetRasterEngraveTargetSize(rasterSourcePathOverride, sourceImage, options, out var targetWidth, out var targetHeight);
        return LoadRasterEngraveImageData(rasterSourcePathOverride, targetWidth, targetHeight);
    }

    /// <summary>
    /// OnLoad reads the whole file while the bitmap is initialized. Freezing the bitmaps lets this
    /// run on a worker thread, as ConfigureDeferredRasterImageAsync does. The image is scaled only
    /// when both targets are positive and differ from the source size.
    /// </summary>
    private static RasterEngraveImageData LoadRasterEngraveImageData(string imagePath, int targetWidth, int targetHeight)
    {
        var originalSource = new BitmapImage();
        originalSource.BeginInit();
        originalSource.CacheOption = BitmapCacheOption.OnLoad;
        originalSource.UriSource = new Uri(imagePath, UriKind.Absolute);
        originalSource.EndInit();
        originalSource.Freeze();

        BitmapSource displaySource = originalSource;
        if (targetWidth > 0 && targetHeight > 0 && (targetWidth != originalSource.PixelWidth || targetHeight != originalSource.PixelHeight))
        {
            var scaleX = (double)targetWidth / Math.Max(1, originalSource.PixelWidth);
            var scaleY = (double)targetHeight / Math.Max(1, originalSource.PixelHeight);
            var transformed = new TransformedBitmap(originalSource, new ScaleTransform(scaleX, scaleY));
            transformed.Freeze();
            displaySource = transformed;
        }
        // Converting to Bgra32 fixes the layout at four bytes per pixel in blue, green, red, alpha
        // order, which the loop below relies on.
        var converted = new FormatConvertedBitmap(displaySource, PixelFormats.Bgra32, null, 0);
        converted.Freeze();

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var bytes = new byte[stride * height];
        converted.CopyPixels(bytes, stride, 0);

        var gray = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var sourceRow = y * stride;
            var targetRow = y * width;
            for (var x = 0; x < width; x++)
            {
                var index = sourceRow + x * 4;
                var b = bytes[index];
                var g = bytes[index + 1];
                var r = bytes[index + 2];
                var a = bytes[index + 3];

                // Pixels that are fully or almost fully transparent become white. White is the
                // value the later steps treat as the paper colour.
                if (a <= 1)
                {
                    gray[targetRow + x] = 255;
                    continue;
                }

                // Colour is blended over white by alpha and then weighted with Rec. 709 luma
                // coefficients. Example: black at alpha 128 blends to about 127 in each channel,
                // so the gray value is 127.
                var alpha = a / 255.0;
                var compositeR = r * alpha + 255 * (1.0 - alpha);
                var compositeG = g * alpha + 255 * (1.0 - alpha);
                var compositeB = b * alpha + 255 * (1.0 - alpha);
                var luma = 0.2126 * compositeR + 0.7152 * compositeG + 0.0722 * compositeB;
                gray[targetRow + x] = (byte)Math.Clamp((int)Math.Round(luma), 0, 255);
            }
        }

        return new RasterEngraveImageData(width, height, gray);
    }
}
