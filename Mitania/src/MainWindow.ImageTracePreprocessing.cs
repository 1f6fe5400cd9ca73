/*
 * Prepares raster images for tracing and cleans up the traced point lists. An image is loaded and
 * scaled to a bounded size, converted to BGRA bytes plus a luminance array, and can be blurred,
 * tone-adjusted and thresholded with Otsu's method into boolean masks. Statistics such as
 * transparency, colour count, saturation, edge density and border colour choose a trace mode when
 * Auto is requested. Mask helpers (flood-fill silhouette, erosion, dilation, closing, ink
 * detection) feed the internal-detail path, which traces centerlines, merges and filters them,
 * then smooths them into open polylines. Every mask and gray array is row-major, indexed y * width
 * + x.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using SkiaSharp;
using Microsoft.Win32;
using System.Text.Json;
using System.Linq;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Thins a polyline by dropping vertices where the direction barely turns. Below four
        /// points (closed) or three (open) there is nothing useful to remove, so a copy of the
        /// input is returned.
        /// </summary>
        private static List<Point> RemoveNearlyCollinearPoints(IReadOnlyList<Point> points, bool closed, double angleToleranceDegrees)
        {
            if (points.Count < (closed ? 4 : 3))
            {
                return points.ToList();
            }

            // The tolerance is clamped to 0.1–12 degrees before conversion, so extreme settings
            // cannot delete every corner or keep every point.
            var toleranceRadians = Math.Clamp(angleToleranceDegrees, 0.1, 12.0) * Math.PI / 180.0;
            var result = new List<Point>();
            var count = points.Count;

            for (int i = 0; i < count; i++)
            {
                // Open polylines always keep both endpoints; closed ones wrap around with modulo
                // indexing, so the first point is tested against the last.
                if (!closed && (i == 0 || i == count - 1))
                {
                    result.Add(points[i]);
                    continue;
                }

                var prev = points[(i - 1 + count) % count];
                var curr = points[i];
                var next = points[(i + 1) % count];

                var v1 = curr - prev;
                var v2 = next - curr;
                // A near-zero segment on either side skips the vertex, which also removes exact
                // duplicates instead of keeping them.
                if (v1.Length < 0.0001 || v2.Length < 0.0001)
                {
                    continue;
                }

                v1.Normalize();
                v2.Normalize();
                // Despite its name, cross holds the turning angle in radians, taken from the dot
                // product of the unit vectors; the clamp keeps Acos defined when rounding pushes
                // the dot product slightly past ±1. Example with 5°: (0,0),(10,0),(20,0.5) turns
                // about 2.86° at (10,0), so that point is dropped.
                var cross = Math.Acos(Math.Clamp(v1.X * v2.X + v1.Y * v2.Y, -1.0, 1.0));
                if (cross > toleranceRadians)
                {
                    result.Add(curr);
                }
            }

            // If thinning leaves fewer than three (closed) or two (open) points, the shape would
            // collapse, so the unmodified input is returned.
            if (result.Count < (closed ? 3 : 2))
            {
                return points.ToList();
            }

            return result;
        }

        /// <summary>
        /// Drops points closer than tolerance to the last kept point, not to the previous input
        /// point, so many small steps accumulate until the drift reaches the tolerance and a point
        /// is kept.
        /// </summary>
        private static List<Point> RemoveConsecutiveNearDuplicates(IReadOnlyList<Point> points, double tolerance)
        {
            if (points.Count == 0)
            {
                return new List<Point>();
            }

            var result = new List<Point> { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                if ((points[i] - result[^1]).Length >= tolerance)
                {
                    result.Add(points[i]);
                }
            }

            // When more than two points remain and the last lies within tolerance of the first,
            // the last is removed as a closing duplicate; this happens for open inputs too.
            if (result.Count > 2)
            {
                if ((result[0] - result[^1]).Length < tolerance)
                {
                    result.RemoveAt(result.Count - 1);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an open polyline item whose position is the bounding box's top-left and whose
        /// points are stored relative to it. Example: (10,5),(30,5) gives X=10, Y=5, Width=20,
        /// Height=0.1 and points (0,0),(20,0). Throws when fewer than two points survive
        /// NormalizePathPoints.
        /// </summary>
        private static WorkspaceItem CreateOpenPolylineFromAbsolutePoints(IReadOnlyList<Point> absolutePoints)
        {
            var points = NormalizePathPoints(absolutePoints, false);
            if (points.Count < 2)
            {
                throw new InvalidOperationException("La polilinea aperta richiede almeno due punti.");
            }

            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);

            // Width and Height have a floor of 0.1, so purely horizontal or vertical lines still
            // get a non-zero box.
            return new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                X = minX,
                Y = minY,
                Width = Math.Max(0.1, maxX - minX),
                Height = Math.Max(0.1, maxY - minY),
                IsClosedPolyline = false,
                PolylinePoints = points.Select(p => new Point(p.X - minX, p.Y - minY)).ToList()
            };
        }

        /// <summary>
        /// Picks the longest raster side used for tracing from the item's on-canvas size and the
        /// options. A TargetResolution above zero replaces the per-mode default; values of 1200 or
        /// more bypass the size rules and are only clamped to 512–2400.
        /// </summary>
        private static int EstimateTraceRasterMaxDimension(WorkspaceItem imageItem, ImageTraceOptions options)
        {
            var maxDimension = Math.Max(Math.Abs(imageItem.Width), Math.Abs(imageItem.Height));
            var resolution = options.TargetResolution > 0 ? options.TargetResolution : options.Mode switch
            {
                ImageTraceMode.Centerline => 640,
                ImageTraceMode.Outline => 768,
                ImageTraceMode.SilhouetteDetails => 896,
                ImageTraceMode.Auto => 768,
                _ => 960
            };

            if (options.TargetResolution >= 1200)
            {
                return Math.Clamp(options.TargetResolution, 512, 2400);
            }

            // Small items get a smaller raster and large ones a slightly larger one. Example:
            // Outline mode, no target, item 400 wide gives 768+64=832; an item 60 wide gives
            // min(768,512)=512. The final clamp to 384–1024 also limits explicit targets below
            // 1200.
            if (maxDimension <= 80)
            {
                resolution = Math.Min(resolution, 512);
            }
            else if (maxDimension <= 160)
            {
                resolution = Math.Min(resolution, 640);
            }
            else if (maxDimension >= 350)
            {
                resolution = Math.Min(resolution + 64, 1024);
            }

            return Math.Clamp(resolution, 384, 1024);
        }

        /// <summary>
        /// Loads the file fully into memory (OnLoad), downscales it uniformly when its longer side
        /// exceeds maxDimension, and converts it to Bgra32 so the loops below can assume four bytes
        /// per pixel. Example: 2000×1000 with maxDimension 768 gives scale 0.384 and roughly
        /// 768×384.
        /// </summary>
        private static RasterTraceImage LoadRasterTraceImage(string filePath, int maxDimension)
        {
            BitmapSource source = BitmapFrame.Create(new Uri(filePath, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (Math.Max(source.PixelWidth, source.PixelHeight) > maxDimension)
            {
                var scale = (double)maxDimension / Math.Max(source.PixelWidth, source.PixelHeight);
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            var converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = source;
            converted.DestinationFormat = PixelFormats.Bgra32;
            converted.EndInit();

            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            var rowBytes = width * 4;
            var bgra = new byte[rowBytes * height];
            converted.CopyPixels(bgra, rowBytes, 0);

            var gray = new byte[width * height];
            for (var y = 0; y < height; y++)
            {
                var rowOffset = y * rowBytes;
                var grayOffset = y * width;
                for (var x = 0; x < width; x++)
                {
                    var bo = rowOffset + x * 4;
                    var b = bgra[bo];
                    var g = bgra[bo + 1];
                    var r = bgra[bo + 2];
                    var a = bgra[bo + 3];
                    // Integer luminance with 299/587/114 weights; pure red (255,0,0) gives 76.
                    var luminance = (r * 299 + g * 587 + b * 114) / 1000;
                    // Any pixel with alpha below 250 becomes white, so transparent and
                    // semi-transparent areas read as background in later thresholding.
                    if (a < 250)
                    {
                        luminance = 255;
                    }
                    gray[grayOffset + x] = (byte)luminance;
                }
            }

            // Both arrays are returned: the gray array drives thresholding and the BGRA array is
            // reused for colour and alpha checks.
            return new RasterTraceImage(width, height, gray, bgra);
        }

        /// <summary>
        /// 3×3 mean filter that averages only neighbours inside the image, so corner pixels average
        /// four samples and edge pixels six, with no darkening at the border.
        /// </summary>
        private static byte[] ApplyBoxBlur3x3(byte[] input, int width, int height)
        {
            var output = new byte[input.Length];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var sum = 0;
                    var count = 0;
                    for (var ny = -1; ny <= 1; ny++)
                    {
                        var sampleY = y + ny;
                        if (sampleY < 0 || sampleY >= height)
                        {
                            continue;
                        }

                        for (var nx = -1; nx <= 1; nx++)
                        {
                            var sampleX = x + nx;
                            if (sampleX < 0 || sampleX >= width)
                            {
                                continue;
                            }

                            sum += input[sampleY * width + sampleX];
                            count++;
                        }
                    }

                    // Integer division truncates the mean; count is at least one for any in-range
                    // pixel, and the Max guard only protects the division.
                    output[y * width + x] = (byte)(sum / Math.Max(1, count));
                }
            }

            return output;
        }

        /// <summary>
        /// Otsu's method: chooses the gray level that maximises the between-class variance of the
        /// histogram when it is split into pixels at or below the level and pixels above it.
        /// </summary>
        private static int ComputeOtsuThreshold(byte[] gray)
        {
            var histogram = new int[256];
            foreach (var value in gray)
            {
                histogram[value]++;
            }

            var total = gray.Length;
            double sum = 0;
            for (var index = 0; index < 256; index++)
            {
                sum += index * histogram[index];
            }

            double sumBackground = 0;
            var backgroundWeight = 0;
            double maxBetween = double.MinValue;
            // Stays 127 when no split exists, such as an empty array or an image of a single gray
            // value, because the loop exits before any variance is computed.
            var threshold = 127;

            for (var index = 0; index < 256; index++)
            {
                backgroundWeight += histogram[index];
                if (backgroundWeight == 0)
                {
                    continue;
                }

                var foregroundWeight = total - backgroundWeight;
                // Once every pixel is in the background class, no higher level can split the
                // histogram, so the scan stops.
                if (foregroundWeight == 0)
                {
                    break;
                }

                sumBackground += index * histogram[index];
                var meanBackground = sumBackground / backgroundWeight;
                var meanForeground = (sum - sumBackground) / foregroundWeight;
                // Weight product times squared mean difference is proportional to the
                // between-class variance; the cast to double avoids int overflow of the two
                // weights on large images.
                var between = (double)backgroundWeight * foregroundWeight * Math.Pow(meanBackground - meanForeground, 2);
                if (between > maxBetween)
                {
                    maxBetween = between;
                    threshold = index;
                }
            }

            return threshold;
        }

        /// <summary>
        /// Applies contrast around mid-gray, then a brightness offset, then gamma. Contrast and
        /// gamma have a floor of 0.3, and brightness is clamped to ±100 and scaled to ±160 levels.
        /// </summary>
        private static byte[] ApplyTracePreprocess(byte[] gray, double brightness, double contrast, double gamma)
        {
            var output = new byte[gray.Length];
            var contrastFactor = Math.Max(0.3, contrast);
            var gammaFactor = Math.Max(0.3, gamma);
            var brightnessOffset = Math.Clamp(brightness, -100, 100) * 1.6;

            for (var index = 0; index < gray.Length; index++)
            {
                var value = (double)gray[index];
                // Example: value 100, contrast 1.2, brightness 10 gives (100−127.5)·1.2+127.5+16 =
                // 110.5; with gamma 2 this becomes sqrt(110.5/255)·255 ≈ 168.
                value = (((value - 127.5) * contrastFactor) + 127.5) + brightnessOffset;
                // Clamping before the power keeps the base of Math.Pow non-negative, so a negative
                // value cannot produce NaN.
                value = Math.Clamp(value, 0, 255);
                value = Math.Pow(value / 255.0, 1.0 / gammaFactor) * 255.0;
                output[index] = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
            }

            return output;
        }

        /// <summary>
        /// Flood-fills non-dark pixels from the image border with 4-connectivity; anything not
        /// reached is enclosed by dark strokes. The result is the dark pixels plus every enclosed
        /// region, which fills outlined shapes into solid silhouettes.
        /// </summary>
        private static bool[] BuildSilhouetteMaskFromDarkStrokes(bool[] darkMask, int width, int height)
        {
            var visited = new bool[darkMask.Length];
            var queue = new Queue<int>();

            void EnqueueIfBackground(int x, int y)
            {
                if (x < 0 || x >= width || y < 0 || y >= height)
                {
                    return;
                }

                var index = y * width + x;
                if (visited[index] || darkMask[index])
                {
                    return;
                }

                // Pixels are marked visited when enqueued, not when dequeued, so each pixel enters
                // the queue at most once.
                visited[index] = true;
                queue.Enqueue(index);
            }

            for (var x = 0; x < width; x++)
            {
                EnqueueIfBackground(x, 0);
                EnqueueIfBackground(x, height - 1);
            }

            for (var y = 0; y < height; y++)
            {
                EnqueueIfBackground(0, y);
                EnqueueIfBackground(width - 1, y);
            }

            while (queue.Count > 0)
            {
                var index = queue.Dequeue();
                var x = index % width;
                var y = index / width;
                EnqueueIfBackground(x + 1, y);
                EnqueueIfBackground(x - 1, y);
                EnqueueIfBackground(x, y + 1);
                EnqueueIfBackground(x, y - 1);
            }

            var mask = new bool[darkMask.Length];
            for (var index = 0; index < darkMask.Length; index++)
            {
                // A pixel is subject if it is dark or the border fill could not reach it.
                mask[index] = darkMask[index] || !visited[index];
            }

            return mask;
        }

        /// <summary>
        /// Internal-detail path: builds a black-ink mask inside the subject, cleans it and traces
        /// centerlines. The result is kept when it yields at least two lines or cleanup is 0.35 or
        /// higher; otherwise the traces are rebuilt from fallbackDarkMask.
        /// </summary>
        private static List<TracedPolyline> ExtractCleanInternalDetailTraces(
            RasterTraceImage raster,
            byte[] workingGray,
            bool[] fallbackDarkMask,
            bool[] subjectMask,
            int threshold,
            ImageTraceOptions options)
        {
            var width = raster.Width;
            var height = raster.Height;
            var blackInkMask = BuildBlackInkDetailMask(raster.Bgra, workingGray, width, height, subjectMask, threshold, options);
            if (options.CloseGaps)
            {
                blackInkMask = ApplyMorphologicalClose(blackInkMask, width, height, 1);
            }

            var cleanup = Math.Clamp(options.InternalDetailCleanupStrength, 0, 100) / 100.0;
            // Both size limits scale with cleanup strength. Example: MinFeaturePixels 12, strength
            // 50: component minimum round(12·0.475)=6, trace minimum round(12·0.725)=9, and with
            // SimplifyTolerancePx 2 the tolerance is 2·0.475=0.95.
            var minSize = Math.Max(2, (int)Math.Round(options.MinFeaturePixels * (0.25 + cleanup * 0.45)));
            blackInkMask = RemoveSmallComponents(blackInkMask, width, height, minSize);
            var traces = TraceCenterlines(
                blackInkMask,
                width,
                height,
                Math.Max(2, (int)Math.Round(options.MinFeaturePixels * (0.45 + cleanup * 0.55))),
                Math.Max(0.18, options.SimplifyTolerancePx * (0.35 + cleanup * 0.25)));

            traces = CleanInternalDetailLineSet(traces, options, width, height);
            if (traces.Count >= 2 || cleanup >= 0.35)
            {
                return traces;
            }

            return CleanInternalDetailLineSet(ExtractDetailTracesFromDarkMask(fallbackDarkMask, subjectMask, width, height, options), options, width, height);
        }

        /// <summary>
        /// Marks near-black ink pixels that lie at least two pixels inside the subject, so the
        /// silhouette's own outline is not traced again as detail.
        /// </summary>
        private static bool[] BuildBlackInkDetailMask(
            byte[] bgra,
            byte[] gray,
            int width,
            int height,
            bool[] subjectMask,
            int threshold,
            ImageTraceOptions options)
        {
            // Eroding twice removes a two-pixel rim of the subject; ErodeMask treats outside
            // pixels as unset, so the rim at the image edge goes too.
            var interiorMask = ErodeMask(subjectMask, width, height);
            interiorMask = ErodeMask(interiorMask, width, height);
            // The ink threshold sits 18 below the Otsu threshold and is clamped to 52–132.
            // Example: threshold 120 gives 102, 60 gives 52 and 200 gives 132.
            var blackInkThreshold = Math.Clamp(Math.Min(threshold - 18, 132), 52, 132);
            var mask = new bool[gray.Length];

            // The one-pixel image border is skipped so the 3×3 neighbourhood reads below always
            // stay inside the array.
            for (var y = 1; y < height - 1; y++)
            {
                for (var x = 1; x < width - 1; x++)
                {
                    var index = y * width + x;
                    if (!interiorMask[index])
                    {
                        continue;
                    }

                    var bo = index * 4;
                    var b = bgra[bo];
                    var g = bgra[bo + 1];
                    var r = bgra[bo + 2];
                    var a = bgra[bo + 3];
                    if (a < 8)
                    {
                        continue;
                    }

                    var max = Math.Max(r, Math.Max(g, b));
                    var min = Math.Min(r, Math.Min(g, b));
                    var saturation = max - min;
                    var luminance = gray[index];
                    // Dark pixels with chroma up to 92 count as ink. Very dark pixels (≤62) with
                    // chroma up to 130 also count, and they skip the local-contrast test.
                    var strongLuminance = luminance <= blackInkThreshold && saturation <= 92;
                    var strongSaturation = luminance <= 62 && saturation <= 130;
                    if (!strongLuminance && !strongSaturation)
                    {
                        continue;
                    }

                    var localMin = 255;
                    var localMax = 0;
                    for (var ny = -1; ny <= 1; ny++)
                    {
                        var yy = y + ny;
                        for (var nx = -1; nx <= 1; nx++)
                        {
                            var xx = x + nx;
                            var n = gray[yy * width + xx];
                            if (n < localMin) localMin = n;
                            if (n > localMax) localMax = n;
                        }
                    }

                    var localContrast = localMax - localMin;
                    // Moderately dark pixels need a spread of at least 10 gray levels in their 3×3
                    // neighbourhood, so flat dark fills are not taken as lines.
                    mask[index] = strongSaturation || (strongLuminance && localContrast >= 10);
                }
            }

            // With Invert, the mask becomes the interior pixels that were not classed as ink.
            if (options.Invert)
            {
                for (var index = 0; index < mask.Length; index++)
                {
                    mask[index] = !mask[index] && interiorMask[index];
                }
            }

            return mask;
        }

        /// <summary>
        /// Keeps only open traces, merges nearby ends in two passes, then simplifies,
        /// Bezier-smooths and de-duplicates each line. The longest survivors are returned.
        /// </summary>
        private static List<TracedPolyline> CleanInternalDetailLineSet(List<TracedPolyline> traces, ImageTraceOptions options, int width, int height)
        {
            var cleanup = Math.Clamp(options.InternalDetailCleanupStrength, 0, 100) / 100.0;
            var diag = Math.Sqrt(width * width + height * height);
            // Example: 800×600 raster (diagonal 1000), MinFeaturePixels 12, cleanup 0.5: min(35,
            // 17.1) gives minLength 17.1, openJoinDistance 5 and maximumBridgeLength 51.
            var minLength = Math.Max(4.0, Math.Min(diag * 0.035, options.MinFeaturePixels * (0.65 + cleanup * 1.55)));
            var openJoinDistance = Math.Clamp(1.5 + cleanup * 7.0, 1.5, 8.5);
            var maximumBridgeLength = Math.Clamp(32 + cleanup * 38, 32, 70);
            // Closed traces are dropped here. Each kept trace gets a fresh point list, so later
            // steps do not touch the caller's lists.
            var openTraces = traces
                .Where(t => !t.IsClosed && t.Points.Count >= 2)
                .Select(t => new TracedPolyline(false, t.Points.ToList()))
                .ToList();

            // Length thresholds rise from 0.45 to 0.55 to the full minLength, so short pieces
            // survive long enough to be merged before the final cut.
            openTraces = openTraces
                .Where(t => ComputePolylineLength(t.Points) >= Math.Max(2, minLength * 0.45))
                .ToList();

            for (var pass = 0; pass < 2; pass++)
            {
                openTraces = MergeNearbyOpenTraces(openTraces, openJoinDistance, maximumBridgeLength)
                    .Where(t => !t.IsClosed && ComputePolylineLength(t.Points) >= Math.Max(2, minLength * 0.55))
                    .ToList();
            }

            var cleaned = new List<TracedPolyline>();
            foreach (var trace in openTraces)
            {
                if (ComputePolylineLength(trace.Points) < minLength)
                {
                    continue;
                }

                var points = SimplifyOpenPolyline(
                    trace.Points,
                    Math.Max(0.25, options.SimplifyTolerancePx * (0.28 + cleanup * 0.45)));
                if (points.Count < 2)
                {
                    continue;
                }

                var bezierStrength = Math.Clamp(options.BezierSmoothStrength, 0.0, 100.0);
                points = BuildBezierSmoothedTrace(points, closed: false, bezierStrength);
                // Smoothing can place points almost on top of each other; these are collapsed
                // before the final length check.
                points = RemoveConsecutiveNearDuplicates(points, Math.Max(0.12, options.SimplifyTolerancePx * 0.18));
                if (points.Count < 2 || ComputePolylineLength(points) < minLength)
                {
                    continue;
                }

                cleaned.Add(new TracedPolyline(false, points));
            }

            // The count limit falls as cleanup rises: 150 at 0, round(107.5)=108 at 0.5 and 65 at
            // 1. Traces are sorted longest first before the limit is applied.
            var retainedLimit = (int)Math.Round(150 - cleanup * 85);
            return cleaned
                .OrderByDescending(t => ComputePolylineLength(t.Points))
                .Take(Math.Clamp(retainedLimit, 45, 150))
                .ToList();
        }

        /// <summary>
        /// Fallback detail extraction: intersects the dark mask with the twice-eroded subject,
        /// optionally closes gaps, removes small specks and traces centerlines. MinFeaturePixels /
        /// 2 uses integer division, so 7 gives 3.
        /// </summary>
        private static List<TracedPolyline> ExtractDetailTracesFromDarkMask(
            bool[] darkMask,
            bool[] subjectMask,
            int width,
            int height,
            ImageTraceOptions options)
        {
            var interiorMask = ErodeMask(subjectMask, width, height);
            interiorMask = ErodeMask(interiorMask, width, height);
            var detailMask = new bool[darkMask.Length];
            for (var index = 0; index < darkMask.Length; index++)
            {
                detailMask[index] = darkMask[index] && interiorMask[index];
            }

            if (options.CloseGaps)
            {
                detailMask = ApplyMorphologicalClose(detailMask, width, height, 1);
            }

            detailMask = RemoveSmallComponents(detailMask, width, height, Math.Max(2, options.MinFeaturePixels / 2));
            var traces = TraceCenterlines(
                detailMask,
                width,
                height,
                Math.Max(2, options.MinFeaturePixels / 2),
                Math.Max(0.2, options.SimplifyTolerancePx * 0.55));
            // Keeps the 80 longest open centerlines of at least max(3, 0.6·MinFeaturePixels)
            // pixels.
            traces = traces
                .Where(t => !t.IsClosed && ComputePolylineLength(t.Points) >= Math.Max(3, options.MinFeaturePixels * 0.6))
                .OrderByDescending(t => ComputePolylineLength(t.Points))
                .Take(80)
                .ToList();

            if (traces.Count >= 2)
            {
                return traces;
            }

            // When fewer than two centerlines remain, contours of the same mask are traced instead
            // and only the first 40 are returned.
            return TraceContours(
                    detailMask,
                    width,
                    height,
                    Math.Max(3, options.MinFeaturePixels / 2),
                    Math.Max(0.18, options.SimplifyTolerancePx * 0.45))
                .Take(40)
                .ToList();
        }

        /// <summary>
        /// A pixel at or below the threshold is dark; invert swaps the classes, so the threshold
        /// value itself becomes light.
        /// </summary>
        private static bool[] BuildDarkMask(byte[] gray, int width, int height, int threshold, bool invert)
        {
            var mask = new bool[gray.Length];
            for (var index = 0; index < gray.Length; index++)
            {
                var value = gray[index];
                var dark = value <= threshold;
                mask[index] = invert ? !dark : dark;
            }

            return mask;
        }

        /// <summary>
        /// Returns any explicit mode unchanged. For Auto, image statistics are checked in order:
        /// more than 2% transparency gives Contour, a light uniform border with low saturation
        /// gives Outline, and a few-colour saturated image keeps Auto. Anything else falls back to
        /// Contour.
        /// </summary>
        private static ImageTraceMode ResolveImageTraceMode(RasterTraceImage raster, byte[] workingGray, int threshold, ImageTraceMode requestedMode)
        {
            if (requestedMode != ImageTraceMode.Auto)
            {
                return requestedMode;
            }

            var transparentRatio = ComputeTransparentPixelRatio(raster.Bgra);
            var uniqueQuantizedColorCount = EstimateQuantizedColorCount(raster.Bgra, raster.Width, raster.Height);
            // Counts pixels at or below min(threshold, 110), so a high Otsu threshold on a light
            // image does not inflate the dark ratio.
            var darkRatio = (double)workingGray.Count(v => v <= Math.Min(threshold, 110)) / Math.Max(1, workingGray.Length);
            var hasLightUniformBorder = HasUniformLightBorder(raster.Bgra, raster.Width, raster.Height);
            var avgSaturation = ComputeAverageSaturation(raster.Bgra, raster.Width, raster.Height);
            var edgeDensity = ComputeEdgeDensity(workingGray, raster.Width, raster.Height);

            if (transparentRatio > 0.02)
            {
                return ImageTraceMode.Contour;
            }

            var isIconLikeDesignImage =
                hasLightUniformBorder &&
                avgSaturation < 0.22 &&
                darkRatio is >= 0.03 and <= 0.42 &&
                edgeDensity >= 0.025;

            if (isIconLikeDesignImage)
            {
                return ImageTraceMode.Outline;
            }

            var isSimpleFlatIcon =
                uniqueQuantizedColorCount <= 48 &&
                avgSaturation >= 0.12 &&
                edgeDensity >= 0.012 &&
                darkRatio is >= 0.02 and <= 0.28;

            return isSimpleFlatIcon ? ImageTraceMode.Auto : ImageTraceMode.Contour;
        }

        /// <summary>
        /// Mean HSV saturation (0–1) over a sampling grid of about 180 steps along the longer side;
        /// for example, a 900-pixel side gives a step of 5. Pixels with alpha below 200 are
        /// ignored, and 0 is returned when nothing qualifies.
        /// </summary>
        private static double ComputeAverageSaturation(byte[] bgra, int width, int height)
        {
            if (bgra.Length == 0 || width <= 0 || height <= 0)
            {
                return 0.0;
            }

            var step = Math.Max(1, Math.Max(width, height) / 180);
            var rowBytes = width * 4;
            double total = 0.0;
            var count = 0;
            for (var y = 0; y < height; y += step)
            {
                var rowOffset = y * rowBytes;
                for (var x = 0; x < width; x += step)
                {
                    var offset = rowOffset + x * 4;
                    var alpha = bgra[offset + 3];
                    if (alpha < 200)
                    {
                        continue;
                    }

                    var b = bgra[offset] / 255.0;
                    var g = bgra[offset + 1] / 255.0;
                    var r = bgra[offset + 2] / 255.0;
                    var max = Math.Max(r, Math.Max(g, b));
                    var min = Math.Min(r, Math.Min(g, b));
                    var saturation = max <= 0.000001 ? 0.0 : (max - min) / max;
                    total += saturation;
                    count++;
                }
            }

            return count > 0 ? total / count : 0.0;
        }

        /// <summary>
        /// Fraction of interior pixels whose central-difference gradient |dx|+|dy| is at least 42
        /// gray levels. Images narrower or shorter than three pixels have no interior and return 0.
        /// </summary>
        private static double ComputeEdgeDensity(byte[] gray, int width, int height)
        {
            if (gray.Length == 0 || width < 3 || height < 3)
            {
                return 0.0;
            }

            const int sobelGradientThreshold = 42;
            var strongEdgePixelCount = 0;
            var totalPixels = 0;

            for (var y = 1; y < height - 1; y++)
            {
                var rowOffset = y * width;
                for (var x = 1; x < width - 1; x++)
                {
                    var center = rowOffset + x;
                    var gradX = Math.Abs(gray[center + 1] - gray[center - 1]);
                    var gradY = Math.Abs(gray[center + width] - gray[center - width]);
                    if (gradX + gradY >= sobelGradientThreshold)
                    {
                        strongEdgePixelCount++;
                    }

                    totalPixels++;
                }
            }

            return totalPixels <= 0 ? 0.0 : (double)strongEdgePixelCount / totalPixels;
        }

        /// <summary>
        /// Fraction of pixels whose alpha is below 245. Only every fourth byte, starting at offset
        /// 3, is read.
        /// </summary>
        private static double ComputeTransparentPixelRatio(byte[] bgra)
        {
            if (bgra.Length == 0)
            {
                return 0.0;
            }

            var transparentCount = 0;
            for (var index = 3; index < bgra.Length; index += 4)
            {
                if (bgra[index] < 245)
                {
                    transparentCount++;
                }
            }

            return (double)transparentCount / Math.Max(1, bgra.Length / 4);
        }

        /// <summary>
        /// Counts distinct colours on the same sampling grid. Each channel is cut to its top three
        /// bits and an opaque flag is added, so red, green and blue fill bits 0–8 and opacity bit 9
        /// without overlap.
        /// </summary>
        private static int EstimateQuantizedColorCount(byte[] bgra, int width, int height)
        {
            var unique = new HashSet<int>();
            var step = Math.Max(1, Math.Max(width, height) / 180);
            var rowBytes = width * 4;
            for (var y = 0; y < height; y += step)
            {
                var rowOffset = y * rowBytes;
                for (var x = 0; x < width; x += step)
                {
                    var offset = rowOffset + x * 4;
                    var blue = (byte)(bgra[offset] >> 5);
                    var green = (byte)(bgra[offset + 1] >> 5);
                    var red = (byte)(bgra[offset + 2] >> 5);
                    var alpha = (byte)(bgra[offset + 3] >= 200 ? 1 : 0);
                    var key = (red << 6) | (green << 3) | blue | (alpha << 9);
                    unique.Add(key);
                    // Stops once 257 keys are seen, so any large count reads as "many colours"
                    // without scanning the whole image.
                    if (unique.Count > 256)
                    {
                        return unique.Count;
                    }
                }
            }

            return unique.Count;
        }

        /// <summary>
        /// The border counts as light and uniform when the mean border luma is at least 175 and the
        /// mean per-sample deviation, summed over R, G and B, is at most 22.
        /// </summary>
        private static bool HasUniformLightBorder(byte[] bgra, int width, int height)
        {
            EstimateBorderBackgroundColor(bgra, width, height, out var avgR, out var avgG, out var avgB, out var avgSpread);
            var luma = ((avgR * 299.0) + (avgG * 587.0) + (avgB * 114.0)) / 1000.0;
            return luma >= 175 && avgSpread <= 22;
        }

        /// <summary>
        /// Samples about 80 points along each edge; corners are sampled more than once. It returns
        /// the mean colour and the mean absolute deviation from it. Samples exist whenever width
        /// and height are positive, and white with zero spread is the default otherwise.
        /// </summary>
        private static void EstimateBorderBackgroundColor(
            byte[] bgra,
            int width,
            int height,
            out double avgR,
            out double avgG,
            out double avgB,
            out double avgSpread)
        {
            var samples = new List<(byte R, byte G, byte B)>();
            var stride = width * 4;
            var sampleStepX = Math.Max(1, width / 80);
            var sampleStepY = Math.Max(1, height / 80);

            void AddSample(int x, int y)
            {
                var offset = y * stride + x * 4;
                samples.Add((bgra[offset + 2], bgra[offset + 1], bgra[offset]));
            }

            for (var x = 0; x < width; x += sampleStepX)
            {
                AddSample(x, 0);
                AddSample(x, height - 1);
            }

            for (var y = 0; y < height; y += sampleStepY)
            {
                AddSample(0, y);
                AddSample(width - 1, y);
            }

            if (samples.Count == 0)
            {
                avgR = avgG = avgB = 255.0;
                avgSpread = 0.0;
                return;
            }

            avgR = samples.Average(s => s.R);
            avgG = samples.Average(s => s.G);
            avgB = samples.Average(s => s.B);
            // Out parameters cannot be captured by a lambda in C#, so the means are copied into
            // locals before the spread is averaged.
            var localAvgR = avgR;
            var localAvgG = avgG;
            var localAvgB = avgB;
            avgSpread = samples.Average(s =>
                Math.Abs(s.R - localAvgR) + Math.Abs(s.G - localAvgG) + Math.Abs(s.B - localAvgB));
        }

        /// <summary>
        /// Morphological closing: each pass dilates then erodes, which fills one-pixel gaps between
        /// strokes. The input is copied first, so zero passes returns an unchanged copy. Because
        /// erosion treats outside pixels as unset, pixels on the image edge end up cleared.
        /// </summary>
        private static bool[] ApplyMorphologicalClose(bool[] mask, int width, int height, int passes)
        {
            var output = mask.ToArray();
            for (var pass = 0; pass < passes; pass++)
            {
                output = ErodeMask(DilateMask(output, width, height), width, height);
            }

            return output;
        }

        /// <summary>
        /// A pixel is set if any in-bounds pixel of its 3×3 neighbourhood is set; neighbours
        /// outside the image are ignored.
        /// </summary>
        private static bool[] DilateMask(bool[] mask, int width, int height)
        {
            var output = new bool[mask.Length];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var keep = false;
                    for (var ny = -1; ny <= 1 && !keep; ny++)
                    {
                        var sampleY = y + ny;
                        if (sampleY < 0 || sampleY >= height)
                        {
                            continue;
                        }

                        for (var nx = -1; nx <= 1; nx++)
                        {
                            var sampleX = x + nx;
                            if (sampleX < 0 || sampleX >= width)
                            {
                                continue;
                            }

                            if (mask[sampleY * width + sampleX])
                            {
                                keep = true;
                                break;
                            }
                        }
                    }

                    output[y * width + x] = keep;
                }
            }

            return output;
        }

        /// <summary>
        /// A pixel is kept only if all nine pixels of its 3×3 neighbourhood are inside the image
        /// and set, so the outermost image row and column always become false.
        /// </summary>
        private static bool[] ErodeMask(bool[] mask, int width, int height)
        {
            var output = new bool[mask.Length];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var keep = true;
                    for (var ny = -1; ny <= 1 && keep; ny++)
                    {
                        var sampleY = y + ny;
                        if (sampleY < 0 || sampleY >= height)
                        {
                            keep = false;
                            break;
                        }

                        for (var nx = -1; nx <= 1; nx++)
                        {
                            var sampleX = x + nx;
                            if (sampleX < 0 || sampleX >= width || !mask[sampleY * width + sampleX])
                            {
                                keep = false;
                                break;
                            }
                        }
                    }

                    output[y * width + x] = keep;
                }
            }

            return output;
        }
    }
}
