/*
 * Builds a photo-engraving calibration job for the workspace. It repurposes three layers for
 * raster samples, labels, and either a cut frame or a guide, then lays out centered titles and a
 * grid of raster samples per section, each with a label beneath. The raster items all point at two
 * 640x640 grayscale PNG targets, which are generated into local application data only when the
 * files are missing. CreateLaserPhotoTestLayers must run first, because
 * BuildPhotoEngravingTestItems consumes the layer ids it returns. The pixel helpers write into a
 * flat BGRA byte buffer with alpha always set to 255.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Overwrites in place the three workspace layers with the lowest Order, so whatever settings
    /// they held before are lost. The returned OuterCutLayerId is null unless the outer cut is
    /// included.
    /// </summary>
    private LaserPhotoTestLayerSet CreateLaserPhotoTestLayers(LaserTestSettings settings)
    {
        EnsureDefaultWorkspaceLayers();
        var orderedLayers = _workspaceLayers.OrderBy(layer => layer.Order).Take(3).ToList();
        if (orderedLayers.Count < 3)
        {
            // Tops the list up toward three layers with defaults for Cut, Engrave and Guide, in
            // that order. An operation whose default id is already present is skipped.
            foreach (var operation in new[] { OperationKind.Cut, OperationKind.Engrave, OperationKind.Guide })
            {
                // Stops adding as soon as three layers exist.
                if (_workspaceLayers.Count >= 3)
                    break;
                var id = GetDefaultLayerIdForOperation(operation);
                if (_workspaceLayers.Any(layer => string.Equals(layer.Id, id, StringComparison.Ordinal)))
                    continue;
                // The current count becomes the new layer's order index, so new layers sort after
                // the existing ones.
                _workspaceLayers.Add(CreateDefaultLayer(operation, _workspaceLayers.Count));
            }

            // Orders are renumbered before the three lowest are taken again.
            NormalizeLayerOrders();
            orderedLayers = _workspaceLayers.OrderBy(layer => layer.Order).Take(3).ToList();
        }

        // Roles follow order position: the lowest Order holds the samples, the next holds the
        // labels, and the third holds the frame or guide.
        var sampleLayer = orderedLayers[0];
        var labelLayer = orderedLayers[1];
        var outerLayer = orderedLayers[2];
        var photo = settings.PhotoEngraving;

        // Only CO2 machines have the laser mode rewritten, using the configured default for all
        // three layers. Other machines keep each layer's current mode.
        if (IsCurrentMachineCo2)
        {
            var laserMode = NormalizeLayerLaserMode(_appConfig.Machine.DefaultLaserMode);
            sampleLayer.LaserMode = laserMode;
            labelLayer.LaserMode = laserMode;
            outerLayer.LaserMode = laserMode;
        }

        sampleLayer.Name = "Test foto - Campioni raster";
        sampleLayer.Color = "#FF8B5CF6";
        sampleLayer.IsVisible = true;
        sampleLayer.IsLocked = false;
        sampleLayer.IsOutputEnabled = true;
        sampleLayer.Operation = OperationKind.Engrave;
        // Layer power and speed here are baselines. Each raster sample carries its own power and
        // speed overrides, set in CreatePhotoTestRasterItem.
        sampleLayer.PowerPercent = 100d;
        sampleLayer.WorkSpeed = photo.ReferenceSpeed;
        sampleLayer.Passes = 1;
        sampleLayer.EnableAirAssist = photo.EnableAirAssist;
        sampleLayer.KerfOffset = 0d;
        sampleLayer.FillSpacing = 0.2;
        sampleLayer.FillAngleDegrees = 0d;
        sampleLayer.FillCrossHatch = false;

        labelLayer.Name = "Test foto - Etichette";
        labelLayer.Color = "#FF06B6D4";
        labelLayer.IsVisible = true;
        labelLayer.IsLocked = false;
        labelLayer.IsOutputEnabled = true;
        labelLayer.Operation = OperationKind.Engrave;
        labelLayer.PowerPercent = settings.LabelPower;
        labelLayer.WorkSpeed = settings.LabelSpeed;
        labelLayer.Passes = 1;
        labelLayer.EnableAirAssist = false;
        labelLayer.KerfOffset = 0d;
        labelLayer.FillSpacing = 0.2;
        labelLayer.FillAngleDegrees = 0d;
        labelLayer.FillCrossHatch = false;

        // Stays null when the outer cut is off. BuildPhotoEngravingTestItems then adds no border.
        string? outerLayerId = null;
        if (settings.IncludeOuterCut)
        {
            outerLayer.Name = "Test foto - Cornice di taglio";
            outerLayer.Color = "#FFEF4444";
            outerLayer.IsVisible = true;
            outerLayer.IsLocked = false;
            outerLayer.IsOutputEnabled = true;
            outerLayer.Operation = OperationKind.Cut;
            outerLayer.PowerPercent = settings.OuterCutPower;
            outerLayer.WorkSpeed = settings.OuterCutSpeed;
            outerLayer.Passes = settings.OuterCutPasses;
            outerLayer.EnableAirAssist = settings.OuterCutAirAssist;
            outerLayer.KerfOffset = 0d;
            outerLayer.FillSpacing = 0.2;
            outerLayer.FillAngleDegrees = 0d;
            outerLayer.FillCrossHatch = false;
            outerLayerId = outerLayer.Id;
        }
        else
        {
            // Without an outer cut, the third layer becomes a guide layer at 10% power and speed
            // 1800.
            outerLayer.Name = "Segno / guida";
            outerLayer.Color = ColorToHex(GetOperationColor(OperationKind.Guide));
            outerLayer.IsVisible = true;
            outerLayer.IsLocked = false;
            outerLayer.IsOutputEnabled = true;
            outerLayer.Operation = OperationKind.Guide;
            outerLayer.PowerPercent = 10d;
            outerLayer.WorkSpeed = 1800d;
            outerLayer.Passes = 1;
            outerLayer.EnableAirAssist = false;
            outerLayer.KerfOffset = 0d;
            outerLayer.FillSpacing = 0.2;
            outerLayer.FillAngleDegrees = 0d;
            outerLayer.FillCrossHatch = false;
        }

        NormalizeLayerOrders();
        return new LaserPhotoTestLayerSet
        {
            SampleLayerId = sampleLayer.Id,
            LabelLayerId = labelLayer.Id,
            OuterCutLayerId = outerLayerId
        };
    }

    /// <summary>
    /// Stacks content top to bottom by advancing cursorY: the main title, then each section's title
    /// and sample grid. The optional cut border goes last so it follows all engraving in the list.
    /// </summary>
    private List<WorkspaceItem> BuildPhotoEngravingTestItems(LaserTestSettings settings, LaserPhotoTestLayerSet layers)
    {
        var items = new List<WorkspaceItem>();
        var layout = CalculatePhotoEngravingTestLayout(settings);
        var sections = BuildPhotoTestSections(settings);
        var targets = EnsurePhotoTestTargetFiles();
        var cursorY = layout.Margin;

        var titleWidth = EstimatePowerSpeedSingleLineTextWidth("TEST INCISIONE FOTO", 4.4);
        // Centers text within the area inside the margins. With TotalWidth 100, Margin 5 and
        // titleWidth 30, x = 5 + (90 - 30) / 2 = 35. Text wider than the inner area starts at the
        // left margin.
        var titleX = layout.Margin + Math.Max(0d, (layout.TotalWidth - layout.Margin * 2 - titleWidth) / 2d);
        AddPowerSpeedSingleLineTextItems(items, titleX, cursorY, "TEST INCISIONE FOTO", 4.4, OperationKind.Engrave, null, null, "Titolo calibrazione foto", layers.LabelLayerId);
        cursorY += layout.TitleHeight;

        foreach (var section in sections)
        {
            var sectionTitleWidth = EstimatePowerSpeedSingleLineTextWidth(section.Title, 3.2);
            var sectionTitleX = layout.Margin + Math.Max(0d, (layout.TotalWidth - layout.Margin * 2 - sectionTitleWidth) / 2d);
            AddPowerSpeedSingleLineTextItems(items, sectionTitleX, cursorY, section.Title, 3.2, OperationKind.Engrave, null, null, "Titolo " + section.Title, layers.LabelLayerId);
            cursorY += layout.SectionTitleHeight;

            for (var sampleIndex = 0; sampleIndex < section.Samples.Count; sampleIndex++)
            {
                var sample = section.Samples[sampleIndex];
                // Fills rows left to right. With ColumnsPerRow 4, index 5 lands at row 1, column
                // 1.
                var row = sampleIndex / layout.ColumnsPerRow;
                var column = sampleIndex % layout.ColumnsPerRow;
                var sampleX = layout.GridX + column * (layout.SampleSize + layout.Gap);
                // The row pitch includes the label strip under each sample as well as the gap.
                var sampleY = cursorY + row * (layout.SampleSize + layout.SampleLabelHeight + layout.Gap);
                // Detail samples use the detail target. Every other target kind uses the tone
                // target.
                var targetPath = sample.Target == PhotoTestTargetKind.Detail ? targets.DetailPath : targets.TonePath;
                var item = CreatePhotoTestRasterItem(sampleX, sampleY, layout.SampleSize, targetPath, sample, layers.SampleLayerId);
                items.Add(item);

                var labelAvailable = layout.SampleSize + layout.Gap * 0.75;
                var labelFont = EstimatePowerSpeedSingleLineTextWidth(sample.Label, 1.8);
                // Keeps size 1.8 when the label fits within the sample width plus three quarters
                // of a gap. Otherwise it scales down proportionally, never below 1.25. With
                // SampleSize 20 and Gap 4, the room is 23; a label 30 wide at 1.8 becomes 1.8 * 23
                // / 30 = 1.38.
                var labelSize = labelFont <= labelAvailable ? 1.8 : Math.Max(1.25, 1.8 * labelAvailable / labelFont);
                var labelWidth = EstimatePowerSpeedSingleLineTextWidth(sample.Label, labelSize);
                // Centered under the sample. A label still wider than the sample starts left of
                // the sample's edge.
                var labelX = sampleX + (layout.SampleSize - labelWidth) / 2d;
                AddPowerSpeedSingleLineTextItems(items, labelX, sampleY + layout.SampleSize + 0.8, sample.Label, labelSize, OperationKind.Engrave, null, null, "Etichetta " + sample.Label, layers.LabelLayerId);
            }

            // At least one row is reserved, so a section with no samples still takes up one row of
            // height.
            var rows = Math.Max(1, (int)Math.Ceiling(section.Samples.Count / (double)layout.ColumnsPerRow));
            cursorY += rows * (layout.SampleSize + layout.SampleLabelHeight + layout.Gap);
            cursorY += layout.SectionGap;
        }

        // The border needs both the flag and a layer id from CreateLaserPhotoTestLayers.
        if (settings.IncludeOuterCut && !string.IsNullOrWhiteSpace(layers.OuterCutLayerId))
        {
            // The frame spans the full layout from the origin, enclosing the margins as well.
            var border = WorkspaceItem.CreateRectangle(0d, 0d, layout.TotalWidth, layout.TotalHeight);
            border.Name = "Cornice esterna di taglio - test foto";
            border.Operation = OperationKind.Cut;
            border.LayerId = layers.OuterCutLayerId;
            border.CompletePassesBeforeNextItem = true;
            border.StrokeThickness = 0.35d;
            items.Add(border);
        }

        return items;
    }

    /// <summary>
    /// Copies a sample definition into an image item and clamps each raster parameter into a fixed
    /// range. Threshold 150 and max runs 60000 are fixed for every sample.
    /// </summary>
    private WorkspaceItem CreatePhotoTestRasterItem(double x, double y, double size, string targetPath, PhotoTestSampleDefinition sample, string sampleLayerId)
    {
        var item = WorkspaceItem.CreateImage(x, y, size, size, targetPath, false);
        item.Name = sample.Description;
        item.Operation = OperationKind.Engrave;
        item.LayerId = sampleLayerId;
        item.LockAspectRatio = false;
        item.IsRasterEngraveSource = true;
        item.IsRasterPowerLine = false;
        item.RasterSettingsVersion = 1;
        item.RasterMode = sample.Mode;
        // Any direction other than "Verticale" (case-insensitive) becomes "Orizzontale".
        item.RasterDirection = string.Equals(sample.Direction, "Verticale", StringComparison.OrdinalIgnoreCase) ? "Verticale" : "Orizzontale";
        item.RasterBrightness = Math.Clamp(sample.Brightness, -100d, 100d);
        item.RasterContrast = Math.Clamp(sample.Contrast, 0.05d, 5d);
        item.RasterGamma = Math.Clamp(sample.Gamma, 0.05d, 5d);
        item.RasterInvert = false;
        item.RasterThreshold = 150;
        item.RasterLpi = Math.Clamp(sample.Lpi, 10d, 300d);
        item.RasterMaxRuns = 60000;
        item.RasterCleanupRuns = sample.CleanupRuns;
        item.RasterMergeGapMm = Math.Clamp(sample.MergeGapMm, 0d, 5d);
        item.RasterMinSegmentMm = Math.Clamp(sample.MinSegmentMm, 0d, 20d);
        // Minimum tone power is capped at the sample's own power, so the minimum does not exceed
        // the power the item runs at.
        item.RasterMinPowerPercent = Math.Clamp(sample.MinTonePowerPercent, 0d, sample.Power);
        item.RasterMaxPowerPercent = Math.Clamp(sample.Power, 0d, 100d);
        item.RasterToneLevels = Math.Clamp(sample.ToneLevels, 2, 32);
        item.RasterWhiteSkipPercent = Math.Clamp(sample.WhiteSkipPercent, 0d, 80d);
        item.WorkSpeedOverride = sample.Speed;
        item.PowerPercentOverride = sample.Power;
        item.CompletePassesBeforeNextItem = true;
        return item;
    }

    /// <summary>
    /// Files are generated only when absent. An existing file at either path is reused exactly as
    /// it is.
    /// </summary>
    private PhotoTestTargetPaths EnsurePhotoTestTargetFiles()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "GeneratedTests");
        // Creating a directory that already exists is not an error, so this call runs every time.
        Directory.CreateDirectory(appData);
        var tonePath = Path.Combine(appData, "photo_calibration_tone_v2.png");
        var detailPath = Path.Combine(appData, "photo_calibration_detail_v2.png");

        if (!File.Exists(tonePath))
            SavePhotoTestTarget(tonePath, 640, 640, BuildPhotoToneTargetPixels);
        if (!File.Exists(detailPath))
            SavePhotoTestTarget(detailPath, 640, 640, BuildPhotoDetailTargetPixels);

        return new PhotoTestTargetPaths(tonePath, detailPath);
    }

    private sealed record PhotoTestTargetPaths(string TonePath, string DetailPath);

    /// <summary>
    /// The factory must return width * height * 4 bytes in BGRA order, matching the width * 4
    /// stride below. FileMode.Create replaces any existing file at the path.
    /// </summary>
    private static void SavePhotoTestTarget(string path, int width, int height, Func<int, int, byte[]> pixelFactory)
    {
        var pixels = pixelFactory(width, height);
        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
    }

    /// <summary>
    /// Splits the image into horizontal bands by normalized row. Below 0.30 is a smooth ramp from
    /// white to black across the width. From 0.30 to 0.52 are 12 gray steps. From 0.52 to 0.78 is
    /// an elliptical radial gradient with a sine texture. The rest is mid gray 132 with stripes on
    /// the left and a checkerboard on the right. Circles and a border are painted over the bands
    /// afterward.
    /// </summary>
    private static byte[] BuildPhotoToneTargetPixels(int width, int height)
    {
        var pixels = CreateSolidBgra(width, height, 255);
        for (var y = 0; y < height; y++)
        {
            // Dividing by height - 1 makes the last row exactly 1.0. Max(1, ...) avoids dividing
            // by zero when height is 1.
            var rowNormalized = y / (double)Math.Max(1, height - 1);
            for (var x = 0; x < width; x++)
            {
                var xNormalized = x / (double)Math.Max(1, width - 1);
                double gray;
                if (rowNormalized < 0.30)
                {
                    gray = 255d * (1d - xNormalized);
                }
                else if (rowNormalized < 0.52)
                {
                    // At xNormalized 0.5, step = 6 and gray = 255 - 6 * 23.18 ≈ 116. At 1.0 the
                    // floor gives 12, which is clamped to 11, giving gray 0.
                    var step = Math.Clamp((int)Math.Floor(xNormalized * 12d), 0, 11);
                    gray = 255d - step * (255d / 11d);
                }
                else if (rowNormalized < 0.78)
                {
                    var cx = 0.5d;
                    var cy = 0.65d;
                    var dx = (xNormalized - cx) / 0.48d;
                    var dy = (rowNormalized - cy) / 0.15d;
                    // Distance from the center (0.5, 0.65), scaled by 0.48 horizontally and 0.15
                    // vertically and capped at 1. Gray runs from 25 at the center to 245 at the
                    // rim, plus or minus 18 from the texture.
                    var radius = Math.Clamp(Math.Sqrt(dx * dx + dy * dy), 0d, 1d);
                    var texture = 18d * Math.Sin(xNormalized * Math.PI * 18d) * Math.Sin(rowNormalized * Math.PI * 22d);
                    gray = Math.Clamp(25d + radius * 220d + texture, 0d, 255d);
                }
                else
                {
                    gray = 132d;
                    if (xNormalized < 0.22d)
                        gray = Math.Floor(xNormalized * width / 3d) % 2d == 0d ? 45d : 215d;
                    else if (xNormalized > 0.78d)
                        gray = (Math.Floor(xNormalized * width / 5d) + Math.Floor(rowNormalized * height / 5d)) % 2d == 0d ? 70d : 205d;
                }

                SetBgraGray(pixels, width, x, y, (byte)Math.Clamp((int)Math.Round(gray), 0, 255));
            }
        }

        // Five circles along row 0.88 shrink from left to right and alternate dark and light.
        // Radii are fractions of the shorter side; at 640 px, 0.045 is about 29 px and 0.007 is
        // about 4.5 px.
        DrawPhotoTargetCircle(pixels, width, height, 0.31, 0.88, 0.045, 25);
        DrawPhotoTargetCircle(pixels, width, height, 0.41, 0.88, 0.030, 245);
        DrawPhotoTargetCircle(pixels, width, height, 0.50, 0.88, 0.020, 20);
        DrawPhotoTargetCircle(pixels, width, height, 0.58, 0.88, 0.012, 250);
        DrawPhotoTargetCircle(pixels, width, height, 0.66, 0.88, 0.007, 20);
        // Drawn last, so the frame overwrites the edge pixels of everything beneath it.
        DrawPhotoTargetBorder(pixels, width, height, 2, 80);
        return pixels;
    }

    /// <summary>
    /// At 640 px, border is Max(6, 8) = 8. Seven dark bands start at 8 + band * 53, each running 53
    /// / 18 ≈ 35 px down. Each band has white vertical lines every 53 px, with widths 1, 3, 5 and
    /// so on up to 13.
    /// </summary>
    private static byte[] BuildPhotoDetailTargetPixels(int width, int height)
    {
        var pixels = CreateSolidBgra(width, height, 255);
        var border = Math.Max(6, width / 80);
        for (var band = 0; band < 7; band++)
        {
            var y = border + band * (height / 12);
            // This value is the band's bottom coordinate, not a height, and it is capped at the
            // inner border.
            var bandHeight = Math.Min(height - border, y + height / 18);
            FillPhotoTargetRect(pixels, width, height, border, y, width - border, bandHeight, 20);
            var lineWidth = Math.Max(1, 1 + band * 2);
            var step = Math.Max(18, width / 12);
            for (var x = border + step / 2; x < width - border; x += step)
                FillPhotoTargetRect(pixels, width, height, x, y, Math.Min(width, x + lineWidth), bandHeight, 255);
        }

        // A dark block fills the lower half inside the border. Fills are applied in sequence, so
        // later ones overwrite any pixels they share with earlier ones.
        var grayStart = height / 2 + 5;
        FillPhotoTargetRect(pixels, width, height, border, grayStart, width - border, height - border, 25);
        // Nine white dots from x 0.10 to 0.90 alternate between rows 0.66 and 0.78. The radius
        // grows from 0.004 to 0.032 of the shorter side, about 2.6 to 20.5 px at 640.
        for (var i = 0; i < 9; i++)
        {
            var cx = 0.10d + i * 0.10d;
            var cy = 0.66d + (i % 2 == 0 ? 0d : 0.12d);
            var radius = 0.004d + i * 0.0035d;
            DrawPhotoTargetCircle(pixels, width, height, cx, cy, radius, 255);
        }

        // Twelve light bars run up from the bottom eighth, spaced Max(4, width / 55) = 11 px apart
        // at 640. Integer division gives widths 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3.
        for (var i = 0; i < 12; i++)
        {
            var x = border + i * Math.Max(4, width / 55);
            var w = Math.Max(1, 1 + i / 4);
            FillPhotoTargetRect(pixels, width, height, x, height - height / 8, x + w, height - border, 235);
        }

        DrawPhotoTargetBorder(pixels, width, height, 2, 70);
        return pixels;
    }

    /// <summary>
    /// Sets B, G and R to the same gray with opaque alpha, giving a uniform canvas to draw on.
    /// </summary>
    private static byte[] CreateSolidBgra(int width, int height, byte gray)
    {
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            var o = i * 4;
            pixels[o] = gray;
            pixels[o + 1] = gray;
            pixels[o + 2] = gray;
            pixels[o + 3] = 255;
        }
        return pixels;
    }

    /// <summary>
    /// Only the flat offset is bounds-checked. An x at or beyond width would land on the next row,
    /// so callers keep x inside 0..width-1; FillPhotoTargetRect and DrawPhotoTargetCircle clamp
    /// before calling.
    /// </summary>
    private static void SetBgraGray(byte[] pixels, int width, int x, int y, byte gray)
    {
        var offset = (y * width + x) * 4;
        if (offset < 0 || offset + 3 >= pixels.Length)
            return;
        pixels[offset] = gray;
        pixels[offset + 1] = gray;
        pixels[offset + 2] = gray;
        pixels[offset + 3] = 255;
    }

    /// <summary>
    /// Fills the half-open area [x1, x2) by [y1, y2). Corners may be given in either order, and the
    /// area is clamped to the image.
    /// </summary>
    private static void FillPhotoTargetRect(byte[] pixels, int width, int height, int x1, int y1, int x2, int y2, byte gray)
    {
        var left = Math.Clamp(Math.Min(x1, x2), 0, width);
        var right = Math.Clamp(Math.Max(x1, x2), 0, width);
        var top = Math.Clamp(Math.Min(y1, y2), 0, height);
        var bottom = Math.Clamp(Math.Max(y1, y2), 0, height);
        for (var y = top; y < bottom; y++)
        for (var x = left; x < right; x++)
            SetBgraGray(pixels, width, x, y, gray);
    }

    /// <summary>
    /// Center and radius are normalized. The radius scales by the shorter side, so circles stay
    /// round on non-square images. The loops scan the bounding box clamped to the image, inclusive
    /// of both ends.
    /// </summary>
    private static void DrawPhotoTargetCircle(byte[] pixels, int width, int height, double centerX, double centerY, double radiusNormalized, byte gray)
    {
        var radius = radiusNormalized * Math.Min(width, height);
        var cx = centerX * width;
        var cy = centerY * height;
        var minX = Math.Max(0, (int)Math.Floor(cx - radius));
        var maxX = Math.Min(width - 1, (int)Math.Ceiling(cx + radius));
        var minY = Math.Max(0, (int)Math.Floor(cy - radius));
        var maxY = Math.Min(height - 1, (int)Math.Ceiling(cy + radius));
        var radiusSquared = radius * radius;
        for (var y = minY; y <= maxY; y++)
        for (var x = minX; x <= maxX; x++)
        {
            var dx = x - cx;
            var dy = y - cy;
            if (dx * dx + dy * dy <= radiusSquared)
                SetBgraGray(pixels, width, x, y, gray);
        }
    }

    private static void DrawPhotoTargetBorder(byte[] pixels, int width, int height, int thickness, byte gray)
    {
        // Thickness is limited to between 1 and a quarter of the shorter side. The four strips
        // overlap at the corners.
        thickness = Math.Clamp(thickness, 1, Math.Max(1, Math.Min(width, height) / 4));
        FillPhotoTargetRect(pixels, width, height, 0, 0, width, thickness, gray);
        FillPhotoTargetRect(pixels, width, height, 0, height - thickness, width, height, gray);
        FillPhotoTargetRect(pixels, width, height, 0, 0, thickness, height, gray);
        FillPhotoTargetRect(pixels, width, height, width - thickness, 0, width, height, gray);
    }
}
