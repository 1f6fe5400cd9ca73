/*
 * Turns a workspace image into raster engraving polylines. BuildRasterEngraveItems is the entry
 * point: it may sharpen the gray buffer first, then works out how many pixel rows or columns to
 * skip from the Lpi line spacing. It then scans either by variable-power tone levels or through a
 * boolean dark mask, built by thresholding, ordered, halftone, sketch or error-diffusion
 * dithering. Each scanline becomes one open polyline whose segments carry their own power percent,
 * placed in millimetres over the source image's bounds. The size helpers check the requested
 * raster against the pixel caps before any buffer is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Chooses the pixel size of the raster. A direct image keeps its own bitmap size; any other
    /// case derives the size from the item's size in millimetres and the Lpi option. Both paths
    /// throw InvalidOperationException when a side exceeds RasterEngraveMaxProcessingSide (12000)
    /// or the area exceeds 64 million pixels.
    /// </summary>
    private static void GetRasterEngraveTargetSize(string imagePath, WorkspaceItem sourceImage, RasterEngraveOptions options, out int targetWidth, out int targetHeight)
    {
        if (options.DirectImage)
        {
            // The path must be absolute, because the Uri is built with UriKind.Absolute; only the
            // frame's pixel dimensions are read from it here.
            var frame = BitmapFrame.Create(new Uri(imagePath, UriKind.Absolute), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            targetWidth = Math.Max(1, frame.PixelWidth);
            targetHeight = Math.Max(1, frame.PixelHeight);
            // The area is computed as a long so that very large bitmap sides cannot overflow int
            // before the cap test; a 0-pixel side has already been raised to 1.
            var directPixels = (long)targetWidth * targetHeight;
            if (targetWidth > RasterEngraveMaxProcessingSide || targetHeight > RasterEngraveMaxProcessingSide || directPixels > 64_000_000L)
            {
                throw new InvalidOperationException($"Immagine diretta troppo grande: {targetWidth} × {targetHeight} px. Riduci la bitmap prima di importarla.");
            }

            return;
        }

        GetRasterOutputPixelSize(sourceImage.Width, sourceImage.Height, options.Lpi, out targetWidth, out targetHeight);
    }

    /// <summary>
    /// Converts millimetres to inches and multiplies by the dpi clamped to 10..1000, rounding up.
    /// Example: 100 mm at 254 gives 100 / 25.4 × 254 = 1000 px; 1 mm at 10 dpi gives ceil(0.39) =
    /// 1, which is raised to the 16 px floor. Sizes under 0.01 inch count as 0.01 inch.
    /// </summary>
    private static void GetRasterOutputPixelSize(double widthMm, double heightMm, double dpi, out int targetWidth, out int targetHeight)
    {
        var clampedDpi = Math.Clamp(dpi, 10.0, 1000.0);
        var widthInch = Math.Max(0.01, widthMm / SvgMillimetresPerInch);
        var heightInch = Math.Max(0.01, heightMm / SvgMillimetresPerInch);
        targetWidth = Math.Max(16, (int)Math.Ceiling(widthInch * clampedDpi));
        targetHeight = Math.Max(16, (int)Math.Ceiling(heightInch * clampedDpi));
        // The area cap can trip even when both sides are under 12000: 8000 × 8001 is 64,008,000
        // pixels and throws, and the message asks for lower DPI or size instead of scaling down.
        var pixels = (long)targetWidth * targetHeight;
        if (targetWidth > RasterEngraveMaxProcessingSide || targetHeight > RasterEngraveMaxProcessingSide || pixels > 64_000_000L)
        {
            var megaPixels = pixels / 1_000_000.0;
            throw new InvalidOperationException(
                $"Raster richiesto troppo grande: {targetWidth} × {targetHeight} px ({megaPixels:0.0} MP). " +
                "Riduci DPI o dimensioni. Mitania non riduce più automaticamente la qualità.");
        }
    }

    /// <summary>
    /// Unless the source is marked as already processed, local-contrast enhancement runs first and
    /// the enhanced copy is what gets scanned. The original buffer only supplies dimensions for the
    /// step computation, and enhancement keeps those dimensions equal.
    /// </summary>
    private List<WorkspaceItem> BuildRasterEngraveItems(WorkspaceItem sourceImage, RasterEngraveImageData data, RasterEngraveOptions options)
    {
        var engraveData = options.SourceAlreadyProcessed
            ? data
            : ApplyRasterEnhancement(data, options);
        // Line spacing in millimetres is 25.4 divided by Lpi, with Lpi floored at 10. Example: Lpi
        // 254 gives 0.1 mm.
        var lineSpacingMm = Math.Max(0.01, SvgMillimetresPerInch / Math.Max(10.0, options.Lpi));

        // The step converts that spacing into pixels along the scan axis. Example: an item 50 mm
        // tall holding 1000 rows at 0.1 mm spacing gives 0.1 / 50 × 1000 = 2, so every second row
        // is scanned. A direct image uses every row and column.
        var rowStep = options.DirectImage
            ? 1
            : Math.Max(1, (int)Math.Round(lineSpacingMm / Math.Max(0.01, sourceImage.Height) * data.Height));
        var colStep = options.DirectImage
            ? 1
            : Math.Max(1, (int)Math.Round(lineSpacingMm / Math.Max(0.01, sourceImage.Width) * data.Width));

        var items = new List<WorkspaceItem>();
        // A copy is used so that the internal MaxRuns cap does not leak back into the caller's
        // options object.
        var internalOptions = CloneRasterEngraveOptions(options);
        internalOptions.MaxRuns = RasterEngraveInternalPathLimit;

        BuildRasterEngraveItemsWithSteps(sourceImage, engraveData, internalOptions, rowStep, colStep, items);
        // The scan loops stop once the list reaches the cap, so reaching it means rows or columns
        // may have been left out; that case throws instead of returning a partial engraving.
        if (items.Count >= RasterEngraveInternalPathLimit)
        {
            throw new InvalidOperationException(
                "Raster troppo complesso per essere generato in sicurezza. " +
                "Riduci le dimensioni fisiche o il DPI dell'immagine.");
        }

        ApplyRasterEngraveItemDefaults(sourceImage, items);
        return items;
    }

    /// <summary>
    /// A Direction equal to "Verticale" (any case) scans columns stepped by colStep; anything else
    /// scans rows stepped by rowStep. Variable-power modes read gray values straight from data per
    /// scanline, while all other modes first build one dark mask for the whole image. Each scanline
    /// appends at most one item, and every loop also stops at options.MaxRuns.
    /// </summary>
    private void BuildRasterEngraveItemsWithSteps(WorkspaceItem sourceImage, RasterEngraveImageData data, RasterEngraveOptions options, int rowStep, int colStep, List<WorkspaceItem> items)
    {
        var vertical = string.Equals(options.Direction, "Verticale", StringComparison.OrdinalIgnoreCase);
        if (IsRasterVariablePowerMode(options.Mode))
        {
            if (vertical)
            {
                for (var x = 0; x < data.Width && items.Count < options.MaxRuns; x += colStep)
                {
                    AppendRasterVariablePowerScanlineForColumn(sourceImage, data, x, options, items);
                }
            }
            else
            {
                for (var y = 0; y < data.Height && items.Count < options.MaxRuns; y += rowStep)
                {
                    AppendRasterVariablePowerScanlineForRow(sourceImage, data, y, options, items);
                }
            }

            return;
        }

        var dark = BuildRasterDarkMask(data, options);

        if (vertical)
        {
            for (var x = 0; x < data.Width && items.Count < options.MaxRuns; x += colStep)
            {
                AppendRasterMaskScanlineForColumn(sourceImage, dark, data.Width, data.Height, x, options, items);
            }
        }
        else
        {
            for (var y = 0; y < data.Height && items.Count < options.MaxRuns; y += rowStep)
            {
                AppendRasterMaskScanlineForRow(sourceImage, dark, data.Width, data.Height, y, options, items);
            }
        }
    }

    /// <summary>
    /// Copies the listed option fields into a new object; any field not listed here keeps its
    /// default in the copy used for generation.
    /// </summary>
    private static RasterEngraveOptions CloneRasterEngraveOptions(RasterEngraveOptions source)
    {
        return new RasterEngraveOptions
        {
            Brightness = source.Brightness,
            Contrast = source.Contrast,
            Gamma = source.Gamma,
            EnhanceRadius = source.EnhanceRadius,
            EnhanceAmount = source.EnhanceAmount,
            CellsPerInch = source.CellsPerInch,
            DitherAngleDegrees = source.DitherAngleDegrees,
            Invert = source.Invert,
            Threshold = source.Threshold,
            Lpi = source.Lpi,
            Mode = source.Mode,
            Direction = source.Direction,
            MaxRuns = source.MaxRuns,
            KeepOriginalImage = source.KeepOriginalImage,
            CleanupRuns = source.CleanupRuns,
            MergeGapMm = source.MergeGapMm,
            MinSegmentMm = source.MinSegmentMm,
            MinPowerPercent = source.MinPowerPercent,
            MaxPowerPercent = source.MaxPowerPercent,
            ToneLevels = source.ToneLevels,
            WhiteSkipPercent = source.WhiteSkipPercent,
            PreviewMode = source.PreviewMode,
            SourceAlreadyProcessed = source.SourceAlreadyProcessed,
            DirectImage = source.DirectImage
        };
    }

    /// <summary>
    /// Finishes each generated item with a 1-based name built from the source's name, else its file
    /// name without extension, else "immagine". It also sets the engrave operation, the raster
    /// output layer derived from the source item's effective layer, and the raster flags.
    /// </summary>
    private void ApplyRasterEngraveItemDefaults(WorkspaceItem sourceImage, List<WorkspaceItem> items)
    {
        var sourceLayer = GetEffectiveLayerForItem(sourceImage);
        var rasterLayer = GetSafeRasterOutputLayer(sourceLayer);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            item.Name = $"Raster {sourceImage.Name ?? Path.GetFileNameWithoutExtension(sourceImage.ImagePath) ?? "immagine"} #{i + 1}";
            item.Operation = OperationKind.Engrave;
            item.LayerId = rasterLayer.Id;
            // A non-positive source stroke falls back to DefaultWorkspaceStrokeThickness (0.6);
            // any result is kept at 0.05 or above.
            item.StrokeThickness = Math.Max(0.05, sourceImage.StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : sourceImage.StrokeThickness);
            item.IsRasterEngraveSource = true;
            item.IsRasterPowerLine = true;
        }
    }

    /// <summary>
    /// Local-contrast boost: each pixel moves away from the mean of the square window of the given
    /// radius around it, scaled by amount. Example: center 100, window mean 120, amount 1 gives 100
    /// + (100 − 120) × 1 = 80. A radius that rounds to 0, an amount at or below 0.0001, or an empty
    /// buffer returns the input unchanged.
    /// </summary>
    private static RasterEngraveImageData ApplyRasterEnhancement(RasterEngraveImageData data, RasterEngraveOptions options)
    {
        var radius = Math.Clamp((int)Math.Round(options.EnhanceRadius), 0, 20);
        var amount = Math.Clamp(options.EnhanceAmount, 0.0, 5.0);
        if (radius <= 0 || amount <= 0.0001 || data.Gray.Length == 0)
        {
            return data;
        }

        var width = data.Width;
        var height = data.Height;
        // Summed-area table with an extra zero row and column, so entry (x + 1, y + 1) holds the
        // sum of all pixels from (0, 0) through (x, y); long keeps large images from overflowing.
        var integral = new long[(width + 1) * (height + 1)];
        for (var y = 0; y < height; y++)
        {
            long rowSum = 0;
            var sourceRow = y * width;
            var integralRow = (y + 1) * (width + 1);
            var previousIntegralRow = y * (width + 1);
            for (var x = 0; x < width; x++)
            {
                rowSum += data.Gray[sourceRow + x];
                // Each entry adds the running sum of the current row to the entry directly above
                // it.
                integral[integralRow + x + 1] = integral[previousIntegralRow + x + 1] + rowSum;
            }
        }

        var result = new byte[data.Gray.Length];
        for (var y = 0; y < height; y++)
        {
            // The window is clipped at the borders, so edge pixels average over fewer samples;
            // count follows the clipped area.
            var minY = Math.Max(0, y - radius);
            var maxY = Math.Min(height - 1, y + radius);
            for (var x = 0; x < width; x++)
            {
                var minX = Math.Max(0, x - radius);
                var maxX = Math.Min(width - 1, x + radius);
                var a = minY * (width + 1) + minX;
                var b = minY * (width + 1) + (maxX + 1);
                var c = (maxY + 1) * (width + 1) + minX;
                var d = (maxY + 1) * (width + 1) + (maxX + 1);
                // Rectangle sum from four table corners: bottom-right minus top-right minus
                // bottom-left plus top-left. Example: a 1 × 1 window at (0, 0) reduces to the
                // entry at (1, 1), which is that pixel alone, because the other three sit in the
                // zero row and column.
                var sum = integral[d] - integral[b] - integral[c] + integral[a];
                var count = (maxX - minX + 1) * (maxY - minY + 1);
                var localAverage = (double)sum / Math.Max(1, count);
                var center = data.Gray[y * width + x];
                var enhanced = center + (center - localAverage) * amount;
                // Results are rounded and clamped to 0..255, so strong amounts saturate to pure
                // black or white.
                result[y * width + x] = (byte)Math.Clamp((int)Math.Round(enhanced), 0, 255);
            }
        }

        return new RasterEngraveImageData(width, height, result);
    }

    /// <summary>
    /// Builds an [x, y] mask where true means burn. Direct or already-processed sources in an
    /// on/off mode skip tone adjustment and use a fixed cutoff: gray below 128 burns. Otherwise
    /// gray goes through ApplyRasterTone, and the mode text picks a method in this order: ordered,
    /// halftone, newsprint, sketch, then error-diffusion kernels. When no kernel matches, a plain
    /// Threshold test is used. A mode text that contains several keywords gets the first match.
    /// </summary>
    private static bool[,] BuildRasterDarkMask(RasterEngraveImageData data, RasterEngraveOptions options)
    {
        if (options.DirectImage || options.SourceAlreadyProcessed)
        {
            // Incisione diretta NxN: seguire il raster di anteprima pixel per pixel.
            if (!IsRasterVariablePowerMode(options.Mode))
            {
                var binaryDark = new bool[data.Width, data.Height];
                for (var y = 0; y < data.Height; y++)
                {
                    var row = y * data.Width;
                    for (var x = 0; x < data.Width; x++)
                    {
                        binaryDark[x, y] = data.Gray[row + x] < 128;
                    }
                }

                return binaryDark;
            }
        }

        var values = new double[data.Width * data.Height];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = ApplyRasterTone(data.Gray[i], options);
        }

        // A null mode counts as empty and is trimmed before the keyword tests; matching is by
        // substring, so Italian and English labels share one branch.
        var mode = (options.Mode ?? string.Empty).Trim();
        if (mode.Contains("Ordin", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("Ordered", StringComparison.OrdinalIgnoreCase))
        {
            return BuildOrderedRasterMask(values, data.Width, data.Height);
        }

        if (mode.Contains("Mezzetinte", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("Halftone", StringComparison.OrdinalIgnoreCase))
        {
            return BuildHalftoneRasterMask(values, data.Width, data.Height, options, newsprint: false);
        }

        if (mode.Contains("Retino stampa", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("Newsprint", StringComparison.OrdinalIgnoreCase))
        {
            return BuildHalftoneRasterMask(values, data.Width, data.Height, options, newsprint: true);
        }

        if (mode.Contains("Schizzo", StringComparison.OrdinalIgnoreCase) ||
            mode.Contains("Sketch", StringComparison.OrdinalIgnoreCase))
        {
            return BuildSketchRasterMask(values, data.Width, data.Height, options.Threshold);
        }

        var dark = new bool[data.Width, data.Height];

        // With no recognised kernel, each toned value is compared to Threshold: with threshold
        // 128, a value of 100 burns and 128 does not.
        if (!TryGetRasterDitherKernel(options.Mode, out var kernel, out var denominator))
        {
            for (var y = 0; y < data.Height; y++)
            {
                var row = y * data.Width;
                for (var x = 0; x < data.Width; x++)
                {
                    dark[x, y] = values[row + x] < options.Threshold;
                }
            }

            return dark;
        }

        // Error diffusion works on a copy so the toned values stay untouched. Rows alternate
        // direction in a serpentine pattern, and odd rows mirror the kernel's horizontal offsets
        // so that error is always pushed ahead of the scan.
        var work = (double[])values.Clone();
        for (var y = 0; y < data.Height; y++)
        {
            var leftToRight = y % 2 == 0;
            if (leftToRight)
            {
                for (var x = 0; x < data.Width; x++)
                {
                    ApplyRasterDitherPixel(work, dark, data.Width, data.Height, x, y, kernel, denominator, mirrorX: false);
                }
            }
            else
            {
                for (var x = data.Width - 1; x >= 0; x--)
                {
                    ApplyRasterDitherPixel(work, dark, data.Width, data.Height, x, y, kernel, denominator, mirrorX: true);
                }
            }
        }

        return dark;
    }

    /// <summary>
    /// Ordered dithering against the 4 × 4 Bayer matrix, tiled by taking x and y modulo 4 through
    /// &amp; 3. Cell value k gives a threshold of (k + 0.5) / 16 × 255, from about 7.97 for 0 up to
    /// about 247.03 for 15. A flat gray of 128 therefore burns in the 8 cells whose threshold lies
    /// above it.
    /// </summary>
    private static bool[,] BuildOrderedRasterMask(double[] values, int width, int height)
    {
        int[,] bayer =
        {
            { 0, 8, 2, 10 },
            { 12, 4, 14, 6 },
            { 3, 11, 1, 9 },
            { 15, 7, 13, 5 }
        };
        var dark = new bool[width, height];
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var threshold = (bayer[y & 3, x & 3] + 0.5) / 16.0 * 255.0;
                dark[x, y] = values[row + x] < threshold;
            }
        }

        return dark;
    }

    /// <summary>
    /// Draws amplitude-modulated dots on a rotated grid. The cell size in pixels is Lpi divided by
    /// dots per inch, clamped to 2..48; dots per inch is CellsPerInch clamped to 5..500, or a fixed
    /// 55 for newsprint. Each pixel is rotated by the angle (45° for newsprint, else
    /// DitherAngleDegrees) and folded into its cell centred on zero. It burns when it lies inside a
    /// circle whose area is darkness × cell area.
    /// </summary>
    private static bool[,] BuildHalftoneRasterMask(double[] values, int width, int height, RasterEngraveOptions options, bool newsprint)
    {
        var dark = new bool[width, height];
        var dotsPerInch = newsprint ? 55.0 : Math.Clamp(options.CellsPerInch, 5.0, 500.0);
        // Example: Lpi 300 and 50 cells per inch give a 6-pixel cell with half 3.
        var cellPixels = Math.Clamp(Math.Max(2.0, options.Lpi / dotsPerInch), 2.0, 48.0);
        var angle = (newsprint ? 45.0 : options.DitherAngleDegrees) * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var half = cellPixels * 0.5;
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var darkness = Math.Clamp(1.0 - values[row + x] / 255.0, 0, 1);
                // Pixels within 0.001 of white are skipped and stay unburned.
                if (darkness <= 0.001)
                {
                    continue;
                }

                var rotatedX = x * cos + y * sin;
                var rotatedY = -x * sin + y * cos;
                // PositiveModulo keeps negative rotated coordinates within 0..cell before the
                // shift by half, so cells tile without a seam across the origin.
                var cellX = PositiveModulo(rotatedX + half, cellPixels) - half;
                var cellY = PositiveModulo(rotatedY + half, cellPixels) - half;
                // A radius of cell × sqrt(darkness / π) makes π r² equal darkness × cell²; for a
                // 6-pixel cell and darkness 0.5, r ≈ 2.39. The cap at 1.03 × half lets the darkest
                // dots reach slightly past the cell's edge midpoints, while the corners, at half ×
                // √2, stay open.
                var radius = Math.Min(half * 1.03, cellPixels * Math.Sqrt(darkness / Math.PI));
                dark[x, y] = cellX * cellX + cellY * cellY <= radius * radius;
            }
        }

        return dark;
    }

    /// <summary>
    /// Edge-only mask: central differences in x and y give a gradient magnitude, and pixels at or
    /// above the cutoff burn. The cutoff is (255 − threshold) × 0.45, clamped to 12..110; threshold
    /// 128 gives 57.15. The outermost ring of pixels is never tested and stays false, so images
    /// under 3 pixels on a side give an empty mask.
    /// </summary>
    private static bool[,] BuildSketchRasterMask(double[] values, int width, int height, int threshold)
    {
        var mask = new bool[width, height];
        var gradientThreshold = Math.Clamp((255.0 - threshold) * 0.45, 12, 110);
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var i = y * width + x;
                var gx = values[i + 1] - values[i - 1];
                var gy = values[i + width] - values[i - width];
                mask[x, y] = Math.Sqrt(gx * gx + gy * gy) >= gradientThreshold;
            }
        }

        return mask;
    }

    /// <summary>
    /// Remainder that is never negative for a positive divisor: -1 modulo 6 gives 5 instead of -1.
    /// </summary>
    private static double PositiveModulo(double value, double divisor)
    {
        var result = value % divisor;
        return result < 0 ? result + divisor : result;
    }

    /// <summary>
    /// Maps the mode text to an error-diffusion kernel of (dx, dy, weight) taps. The
    /// Floyd-Steinberg, Jarvis and Stucki weights add up to their denominators (16, 48, 42), so
    /// they spread all the error. Atkinson's six taps of weight 1 over 8 spread only three quarters
    /// and drop the rest. Unmatched modes return false with an empty kernel and a denominator of 1.
    /// </summary>
    private static bool TryGetRasterDitherKernel(string mode, out RasterDitherTap[] kernel, out double denominator)
    {
        var normalized = (mode ?? string.Empty).Trim();
        if (normalized.Equals("Dithering FS", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Dithering Floyd-Steinberg", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Floyd", StringComparison.OrdinalIgnoreCase))
        {
            denominator = 16.0;
            kernel =
            [
                new RasterDitherTap(1, 0, 7),
                new RasterDitherTap(-1, 1, 3),
                new RasterDitherTap(0, 1, 5),
                new RasterDitherTap(1, 1, 1)
            ];
            return true;
        }

        if (normalized.Contains("Jarvis", StringComparison.OrdinalIgnoreCase))
        {
            denominator = 48.0;
            kernel =
            [
                new RasterDitherTap(1, 0, 7), new RasterDitherTap(2, 0, 5),
                new RasterDitherTap(-2, 1, 3), new RasterDitherTap(-1, 1, 5), new RasterDitherTap(0, 1, 7), new RasterDitherTap(1, 1, 5), new RasterDitherTap(2, 1, 3),
                new RasterDitherTap(-2, 2, 1), new RasterDitherTap(-1, 2, 3), new RasterDitherTap(0, 2, 5), new RasterDitherTap(1, 2, 3), new RasterDitherTap(2, 2, 1)
            ];
            return true;
        }

        if (normalized.Contains("Stucki", StringComparison.OrdinalIgnoreCase))
        {
            denominator = 42.0;
            kernel =
            [
                new RasterDitherTap(1, 0, 8), new RasterDitherTap(2, 0, 4),
                new RasterDitherTap(-2, 1, 2), new RasterDitherTap(-1, 1, 4), new RasterDitherTap(0, 1, 8), new RasterDitherTap(1, 1, 4), new RasterDitherTap(2, 1, 2),
                new RasterDitherTap(-2, 2, 1), new RasterDitherTap(-1, 2, 2), new RasterDitherTap(0, 2, 4), new RasterDitherTap(1, 2, 2), new RasterDitherTap(2, 2, 1)
            ];
            return true;
        }

        if (normalized.Contains("Atkinson", StringComparison.OrdinalIgnoreCase))
        {
            denominator = 8.0;
            kernel =
            [
                new RasterDitherTap(1, 0, 1), new RasterDitherTap(2, 0, 1),
                new RasterDitherTap(-1, 1, 1), new RasterDitherTap(0, 1, 1), new RasterDitherTap(1, 1, 1),
                new RasterDitherTap(0, 2, 1)
            ];
            return true;
        }

        denominator = 1.0;
        kernel = [];
        return false;
    }

    /// <summary>
    /// Quantizes one pixel at 128 to black (burn) or white and pushes the error onto neighbours not
    /// yet visited. Example: 100 becomes 0 and burns, leaving an error of 100; with
    /// Floyd-Steinberg, the next pixel in scan direction gets 100 × 7 / 16 = 43.75.
    /// </summary>
    private static void ApplyRasterDitherPixel(
        double[] work,
        bool[,] dark,
        int width,
        int height,
        int x,
        int y,
        RasterDitherTap[] kernel,
        double denominator,
        bool mirrorX)
    {
        var index = y * width + x;
        var oldValue = work[index];
        var newValue = oldValue < 128 ? 0 : 255;
        dark[x, y] = newValue <= 0;
        var error = oldValue - newValue;
        foreach (var tap in kernel)
        {
            var dx = mirrorX ? -tap.Dx : tap.Dx;
            AddDitherError(work, width, height, x + dx, y + tap.Dy, error * tap.Weight / denominator);
        }
    }

    /// <summary>
    /// Tone pipeline on a 0..1 scale: add Brightness in gray units, stretch around 0.5 by Contrast,
    /// raise to Gamma (floored at 0.05), optionally invert, and return 0..255. Clamping before Pow
    /// keeps its base non-negative. Example: gray 191 with contrast 2 and gamma 1 gives 0.749, then
    /// 0.998, then 254.5.
    /// </summary>
    private static double ApplyRasterTone(byte gray, RasterEngraveOptions options)
    {
        var value = Math.Clamp((gray + options.Brightness) / 255.0, 0.0, 1.0);
        value = (value - 0.5) * options.Contrast + 0.5;
        value = Math.Clamp(value, 0.0, 1.0);
        value = Math.Pow(value, Math.Max(0.05, options.Gamma));
        value = Math.Clamp(value, 0.0, 1.0);
        if (options.Invert)
        {
            value = 1.0 - value;
        }

        return value * 255.0;
    }

    /// <summary>
    /// Taps that fall outside the image are dropped, and kept values are clamped to 0..255 so that
    /// accumulated error cannot drift without bound.
    /// </summary>
    private static void AddDitherError(double[] values, int width, int height, int x, int y, double error)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            return;
        }

        var index = y * width + x;
        values[index] = Math.Clamp(values[index] + error, 0.0, 255.0);
    }

    /// <summary>
    /// True when the mode text contains "grigi", "variabile" or "grayscale" in any case; a null
    /// mode counts as empty and gives false.
    /// </summary>
    private static bool IsRasterVariablePowerMode(string mode)
    {
        return (mode ?? string.Empty).Contains("grigi", StringComparison.OrdinalIgnoreCase)
               || (mode ?? string.Empty).Contains("variabile", StringComparison.OrdinalIgnoreCase)
               || (mode ?? string.Empty).Contains("grayscale", StringComparison.OrdinalIgnoreCase);
    }

    private static double GetRasterDarkness(byte gray, RasterEngraveOptions options)
    {
        var value = ApplyRasterTone(gray, options);
        return Math.Clamp(1.0 - value / 255.0, 0.0, 1.0);
    }

    /// <summary>
    /// Already-processed sources are read as raw darkness, 1 − gray / 255, with no tone options;
    /// other sources go through ApplyRasterTone first.
    /// </summary>
    private static double GetRasterDarknessForEngraving(byte gray, RasterEngraveOptions options)
    {
        if (options.SourceAlreadyProcessed)
        {
            return Math.Clamp(1.0 - (gray / 255.0), 0.0, 1.0);
        }

        return GetRasterDarkness(gray, options);
    }

    private static int QuantizeRasterToneLevel(double darkness, RasterEngraveOptions options)
    {
        var levels = Math.Clamp(options.ToneLevels, 2, 256);
        var d = Math.Clamp(darkness, 0.0, 1.0);
        if (d <= 0.0)
        {
            return 0;
        }

        // White (darkness 0) gives level 0, which is skipped; other darkness maps onto levels
        // 1..levels. Example: 256 levels and darkness 0.5
        // give 1 + round(127.5) = 129, with midpoints rounded away from zero.
        return Math.Clamp(1 + (int)Math.Round(d * (levels - 1), MidpointRounding.AwayFromZero), 1, levels);
    }

    /// <summary>
    /// Linear map from tone level to power: level 1 gives the lower bound and the top level gives
    /// the upper bound. The two bounds are ordered and clamped to 0..100 whatever order they were
    /// entered in. Example: 256 levels, 10 % and 60 %, level 129 gives n = 128 / 255 ≈ 0.502 and a
    /// power of about 35.1 %. Level 0 means no burn.
    /// </summary>
    private static double RasterPowerForToneLevel(int level, RasterEngraveOptions options)
    {
        var levels = Math.Clamp(options.ToneLevels, 2, 256);
        var min = Math.Clamp(Math.Min(options.MinPowerPercent, options.MaxPowerPercent), 0.0, 100.0);
        var max = Math.Clamp(Math.Max(options.MinPowerPercent, options.MaxPowerPercent), 0.0, 100.0);
        if (level <= 0)
        {
            return 0.0;
        }

        var n = Math.Clamp((level - 1.0) / Math.Max(1, levels - 1), 0.0, 1.0);
        return Math.Clamp(min + (max - min) * n, 0.0, 100.0);
    }

    /// <summary>
    /// Every pixel in the row is quantized first. The line runs from the left edge of the first
    /// non-white pixel to the right edge of the last, with a break wherever the level changes.
    /// White gaps inside the span become 0 % segments, so there is always one more point than
    /// powers. Example: levels 0, 3, 3, 0, 5, 0 give breaks at boundaries 1, 3, 4 and 5 with powers
    /// p(3), 0, p(5). A row with no burn adds nothing.
    /// </summary>
    private void AppendRasterVariablePowerScanlineForRow(WorkspaceItem sourceImage, RasterEngraveImageData data, int y, RasterEngraveOptions options, List<WorkspaceItem> items)
    {
        var levels = new List<int>(data.Width);
        var first = -1;
        var last = -1;

        for (var x = 0; x < data.Width; x++)
        {
            var darkness = GetRasterDarknessForEngraving(data.Gray[y * data.Width + x], options);
            var level = QuantizeRasterToneLevel(darkness, options);
            levels.Add(level);
            if (level > 0)
            {
                if (first < 0)
                {
                    first = x;
                }

                last = x;
            }
        }

        if (first < 0 || last < first)
        {
            return;
        }

        // Points sit on the row's pixel centre vertically and on pixel boundaries horizontally, so
        // each run covers whole pixels.
        var centerY = RasterPixelCenterToY(sourceImage, y, data.Height);
        var points = new List<Point>();
        var powers = new List<double>();
        points.Add(new Point(RasterPixelBoundaryToX(sourceImage, first, data.Width), centerY));
        var current = levels[first];
        for (var x = first + 1; x <= last; x++)
        {
            var next = levels[x];
            if (next != current)
            {
                points.Add(new Point(RasterPixelBoundaryToX(sourceImage, x, data.Width), centerY));
                powers.Add(RasterPowerForContinuousLevel(current, options));
                current = next;
            }
        }

        points.Add(new Point(RasterPixelBoundaryToX(sourceImage, last + 1, data.Width), centerY));
        powers.Add(RasterPowerForContinuousLevel(current, options));
        AddContinuousRasterPowerLine(points, powers, items);
    }

    /// <summary>
    /// Same as the row version with the axes swapped: it walks down column x, breaks at level
    /// changes on pixel boundaries in Y, and places the line on the column's centre X.
    /// </summary>
    private void AppendRasterVariablePowerScanlineForColumn(WorkspaceItem sourceImage, RasterEngraveImageData data, int x, RasterEngraveOptions options, List<WorkspaceItem> items)
    {
        var levels = new List<int>(data.Height);
        var first = -1;
        var last = -1;

        for (var y = 0; y < data.Height; y++)
        {
            var darkness = GetRasterDarknessForEngraving(data.Gray[y * data.Width + x], options);
            var level = QuantizeRasterToneLevel(darkness, options);
            levels.Add(level);
            if (level > 0)
            {
                if (first < 0)
                {
                    first = y;
                }

                last = y;
            }
        }

        if (first < 0 || last < first)
        {
            return;
        }

        var centerX = RasterPixelCenterToX(sourceImage, x, data.Width);
        var points = new List<Point>();
        var powers = new List<double>();
        points.Add(new Point(centerX, RasterPixelBoundaryToY(sourceImage, first, data.Height)));
        var current = levels[first];
        for (var y = first + 1; y <= last; y++)
        {
            var next = levels[y];
            if (next != current)
            {
                points.Add(new Point(centerX, RasterPixelBoundaryToY(sourceImage, y, data.Height)));
                powers.Add(RasterPowerForContinuousLevel(current, options));
                current = next;
            }
        }

        points.Add(new Point(centerX, RasterPixelBoundaryToY(sourceImage, last + 1, data.Height)));
        powers.Add(RasterPowerForContinuousLevel(current, options));
        AddContinuousRasterPowerLine(points, powers, items);
    }

    /// <summary>
    /// On/off counterpart for one mask row. The span runs from the first to the last burning pixel
    /// and breaks wherever the mask flips; burning runs get the on/off power and gaps inside the
    /// span get 0 %. Example: mask 0 1 1 0 1 yields points at boundaries 1, 3, 4 and 5 with powers
    /// on, 0, on.
    /// </summary>
    private void AppendRasterMaskScanlineForRow(WorkspaceItem sourceImage, bool[,] dark, int width, int height, int y, RasterEngraveOptions options, List<WorkspaceItem> items)
    {
        var first = -1;
        var last = -1;
        for (var x = 0; x < width; x++)
        {
            if (!dark[x, y])
            {
                continue;
            }

            if (first < 0)
                first = x;
            last = x;
        }

        if (first < 0 || last < first)
            return;
        
        var onPower = RasterOnOffPowerPercent(options);
        var centerY = RasterPixelCenterToY(sourceImage, y, height);
        var points = new List<Point> { new Point(RasterPixelBoundaryToX(sourceImage, first, width), centerY) };
        var powers = new List<double>();
        var current = dark[first, y];
        for (var x = first + 1; x <= last; x++)
        {
            var isDark = dark[x, y];
            if (isDark == current) continue;
            
            points.Add(new Point(RasterPixelBoundaryToX(sourceImage, x, width), centerY));
            powers.Add(current ? onPower : 0.0);
            current = isDark;
        }

        points.Add(new Point(RasterPixelBoundaryToX(sourceImage, last + 1, width), centerY));
        powers.Add(current ? onPower : 0.0);
        AddContinuousRasterPowerLine(points, powers, items);
    }

    /// <summary>
    /// Column counterpart of the mask row scan: it breaks along Y at mask flips and places the line
    /// on the column's centre X.
    /// </summary>
    private void AppendRasterMaskScanlineForColumn(WorkspaceItem sourceImage, bool[,] dark, int width, int height, int x, RasterEngraveOptions options, List<WorkspaceItem> items)
    {
        var first = -1;
        var last = -1;
        for (var y = 0; y < height; y++)
        {
            if (!dark[x, y])
            {
                continue;
            }

            if (first < 0)
                first = y;
            last = y;
        }

        if (first < 0 || last < first)
            return;

        var onPower = RasterOnOffPowerPercent(options);
        var centerX = RasterPixelCenterToX(sourceImage, x, width);
        var points = new List<Point>
        {
            new Point(centerX, RasterPixelBoundaryToY(sourceImage, first, height))
        };
        var powers = new List<double>();
        var current = dark[x, first];
        for (var y = first + 1; y <= last; y++)
        {
            var isDark = dark[x, y];
            if (isDark == current) continue;
            
            points.Add(new Point(centerX, RasterPixelBoundaryToY(sourceImage, y, height)));
            powers.Add(current ? onPower : 0.0);
            current = isDark;
        }

        points.Add(new Point(centerX, RasterPixelBoundaryToY(sourceImage, last + 1, height)));
        powers.Add(current ? onPower : 0.0);
        AddContinuousRasterPowerLine(points, powers, items);
    }

    /// <summary>
    /// Wraps a scanline into one open polyline item whose power list holds one entry per segment,
    /// clamped to 0..100. Nothing is added when there are fewer than 2 points, when the power count
    /// is not one less than the point count, or when no segment exceeds 0.001 %.
    /// </summary>
    private void AddContinuousRasterPowerLine(IReadOnlyList<Point> points, IReadOnlyList<double> powers, List<WorkspaceItem> items)
    {
        if (points.Count < 2 || powers.Count != points.Count - 1 || !powers.Any(power => power > 0.001))
        {
            return;
        }

        var item = new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            Operation = OperationKind.Engrave,
            IsClosedPolyline = false,
            IsRasterEngraveSource = true,
            IsRasterPowerLine = true,
            RasterSegmentPowerPercentOverrides = powers.Select(power => Math.Clamp(power, 0.0, 100.0)).ToList()
        };
        SetPolylineFromAbsolutePoints(item, points, isClosed: false);
        items.Add(item);
    }

    private static double RasterPowerForContinuousLevel(int level, RasterEngraveOptions options)
    {
        return level <= 0 ? 0.0 : RasterPowerForToneLevel(level, options);
    }

    private static double RasterOnOffPowerPercent(RasterEngraveOptions options)
    {
        // Le modalità On/Off usano la potenza massima; se è 0 viene usato il 40%.
        var maximum = Math.Clamp(options.MaxPowerPercent, 0.0, 100.0);
        return maximum <= 0.001 ? 40.0 : maximum;
    }

    /// <summary>
    /// Maps a pixel boundary index from 0 to width onto millimetres across the item, where boundary
    /// width lands on the right edge. Example: X 10, Width 100 and 1000 px put boundary 500 at 60.
    /// Out-of-range boundaries are clamped, and a zero width is treated as 1.
    /// </summary>
    private static double RasterPixelBoundaryToX(WorkspaceItem sourceImage, int boundary, int width)
    {
        var n = Math.Clamp(boundary, 0, Math.Max(1, width));
        return sourceImage.X + n / (double)Math.Max(1, width) * sourceImage.Width;
    }

    private static double RasterPixelBoundaryToY(WorkspaceItem sourceImage, int boundary, int height)
    {
        var n = Math.Clamp(boundary, 0, Math.Max(1, height));
        return sourceImage.Y + n / (double)Math.Max(1, height) * sourceImage.Height;
    }

    /// <summary>
    /// Maps a pixel index to its centre. Example: pixel 0 of 1000 on an item at X 10 that is 100 mm
    /// wide lands at 10.05. Indices are clamped into the image.
    /// </summary>
    private static double RasterPixelCenterToX(WorkspaceItem sourceImage, int x, int width)
    {
        return sourceImage.X + ((Math.Clamp(x, 0, Math.Max(0, width - 1)) + 0.5) / Math.Max(1.0, width)) * sourceImage.Width;
    }

    private static double RasterPixelCenterToY(WorkspaceItem sourceImage, int y, int height)
    {
        return sourceImage.Y + ((Math.Clamp(y, 0, Math.Max(0, height - 1)) + 0.5) / Math.Max(1.0, height)) * sourceImage.Height;
    }

    /// <summary>
    /// Delegates entirely to TryEvaluateNumericInput, so any input that method accepts is accepted
    /// here too.
    /// </summary>
    private static bool TryParseDoubleInvariant(string? text, out double value)
    {
        return TryEvaluateNumericInput(text, out value);
    }

    // The inclusive range is checked after the text is read as a number or formula.
    private static bool TryParseDoubleInRange(string? text, double min, double max, out double value)
    {
        return TryParseDoubleInvariant(text, out value) && value >= min && value <= max;
    }

    /// <summary>
    /// Reads the saved recent-projects count and keeps it within 1..AbsoluteMaximumRecentEntries
    /// (50), so a zero, negative or oversized preference still gives a usable list size.
    /// </summary>
    private int GetMaximumRecentProjects()
    {
        return Math.Clamp(_uiPreferences.MaximumRecentProjects, 1, AbsoluteMaximumRecentEntries);
    }
}
