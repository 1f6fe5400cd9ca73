using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Transform = System.Windows.Media.Transform;
using WpfColor = System.Windows.Media.Color;
using WpfPath = System.Windows.Shapes.Path;
using WinBitmap = System.Windows.Media.Imaging.BitmapImage;
using WpfMatrix = System.Windows.Media.Matrix;
using WinScreen = System.Windows.Forms.Screen;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private static bool TryMergeOpenTraces(
            TracedPolyline first,
            TracedPolyline second,
            double maxGap,
            double maxAngleDifferenceDegrees,
            out TracedPolyline merged)
        {
            merged = null;

            // Closed loops have no free ends, and fewer than two points give no direction at an
            // end.
            if (first.IsClosed || second.IsClosed || first.Points.Count < 2 || second.Points.Count < 2)
            {
                return false;
            }

            // Each entry pairs one end of first with one end of second, plus each end's
            // neighbouring point to give a direction. Mode selects how the lists are concatenated
            // below.
            var options = new List<(Point TargetEnd, Point TargetPrev, Point CandidateStart, Point CandidateSecond, int Mode)>
            {
                (first.Points[first.Points.Count - 1], first.Points[first.Points.Count - 2], second.Points[0], second.Points[1], 0),
                (first.Points[0], first.Points[1], second.Points[second.Points.Count - 1], second.Points[second.Points.Count - 2], 1),
                (first.Points[first.Points.Count - 1], first.Points[first.Points.Count - 2], second.Points[second.Points.Count - 1], second.Points[second.Points.Count - 2], 2),
                (first.Points[0], first.Points[1], second.Points[0], second.Points[1], 3)
            };

            double best = double.MaxValue;
            int bestMode = -1;

            foreach (var option in options)
            {
                double distance = Distance(option.TargetEnd, option.CandidateStart);
                if (distance > maxGap)
                {
                    continue;
                }

                var incoming = option.TargetEnd - option.TargetPrev;
                var outgoing = option.CandidateSecond - option.CandidateStart;

                // A repeated point at an end leaves a zero-length direction that cannot be
                // normalized, so that pairing is skipped.
                if (incoming.Length < 0.001 || outgoing.Length < 0.001)
                {
                    continue;
                }

                // Both directions already point the way the merged line runs through the joint
                // (in modes 1 and 3 both point backwards), so a straight continuation measures 0°.
                incoming.Normalize();
                outgoing.Normalize();

                // Rounding can push the dot product of two unit vectors slightly past ±1, where
                // Math.Acos returns NaN.
                double dot = Math.Max(-1.0, Math.Min(1.0, incoming.X * outgoing.X + incoming.Y * outgoing.Y));
                double angle = Math.Acos(dot) * 180.0 / Math.PI;

                if (angle > maxAngleDifferenceDegrees)
                {
                    continue;
                }

                // Each degree of turn costs as much as 0.05 units of gap. A 1-unit gap turning 20°
                // scores 2.0, the same as a straight 2-unit gap. On a tie, the earlier pairing in
                // the list is kept.
                double score = distance + angle * 0.05;

                if (score < best)
                {
                    best = score;
                    bestMode = option.Mode;
                }
            }

            if (bestMode < 0)
            {
                return false;
            }

            List<Point> mergedPoints;

            // In every mode, one of the two meeting endpoints is dropped so the joint has a single
            // vertex. Modes 2 and 3 reverse second so the points run continuously.
            switch (bestMode)
            {
                case 0:
                    mergedPoints = first.Points.Concat(second.Points.Skip(1)).ToList();
                    break;

                case 1:
                    mergedPoints = second.Points.Concat(first.Points.Skip(1)).ToList();
                    break;

                case 2:
                    mergedPoints = first.Points.Concat(second.Points.AsEnumerable().Reverse().Skip(1)).ToList();
                    break;

                case 3:
                    mergedPoints = second.Points.AsEnumerable().Reverse().Concat(first.Points.Skip(1)).ToList();
                    break;

                default:
                    mergedPoints = new List<Point>();
                    break;
            }

            // The tolerance never goes below 0.75, however small maxGap is.
            mergedPoints = SimplifyOpenPolyline(mergedPoints, Math.Max(0.75, maxGap * 0.35));

            if (mergedPoints.Count < 2)
            {
                return false;
            }

            merged = new TracedPolyline(false, mergedPoints);
            return true;
        }

        /// <summary>
        /// Returns the 8-connected set neighbours as row-major indices (y * width + x), skipping
        /// positions outside the image. The mask must hold width * height entries.
        /// </summary>
        private static List<int> GetSkeletonNeighbors(bool[] mask, int width, int height, int x, int y)
        {
            var neighbors = new List<int>(8);

            for (int dy = -1; dy <= 1; dy++)
            {
                int ny = y + dy;
                if (ny < 0 || ny >= height)
                {
                    continue;
                }

                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    int nx = x + dx;
                    if (nx < 0 || nx >= width)
                    {
                        continue;
                    }

                    int index = ny * width + nx;
                    if (mask[index])
                    {
                        neighbors.Add(index);
                    }
                }
            }

            return neighbors;
        }

        private static int CountTrue(params bool[] values)
        {
            return values.Count(v => v);
        }

        private static int CountTransitions(
            bool p2, bool p3, bool p4, bool p5,
            bool p6, bool p7, bool p8, bool p9)
        {
            // p2 is repeated at the end so the p9-to-p2 pair is counted. A single contiguous run
            // of set neighbours gives 1.
            bool[] ring = { p2, p3, p4, p5, p6, p7, p8, p9, p2 };
            int transitions = 0;

            for (int i = 0; i < 8; i++)
            {
                if (!ring[i] && ring[i + 1])
                {
                    transitions++;
                }
            }

            return transitions;
        }

        /// <summary>
        /// This is the signed shoelace area, whose sign follows the winding, so callers take
        /// Math.Abs. A repeated closing point adds a zero term. The unit square gives 1.
        /// </summary>
        private static double ComputePolygonArea(IReadOnlyList<Point> points)
        {
            if (points.Count < 3)
            {
                return 0;
            }

            double sum = 0;

            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }

            return sum / 2.0;
        }

        private static List<Point> SmoothClosedPolyline(List<Point> points, int iterations)
        {
            if (points.Count < 3 || iterations <= 0)
            {
                return points.ToList();
            }

            var current = points.ToList();
            // A repeated closing point would create a zero-length wrap edge that emits two
            // coincident points on every pass.
            if (ArePointsNear(current[0], current[current.Count - 1], 0.001))
            {
                current.RemoveAt(current.Count - 1);
            }

            for (int iteration = 0; iteration < iterations; iteration++)
            {
                // Corner cutting places points at 1/4 and 3/4 of each edge and drops the original
                // vertices, doubling the count each pass: 100 points and 3 iterations give 800.
                var next = new List<Point>(current.Count * 2);

                for (int i = 0; i < current.Count; i++)
                {
                    var p0 = current[i];
                    var p1 = current[(i + 1) % current.Count];

                    next.Add(new Point((p0.X * 0.75) + (p1.X * 0.25), (p0.Y * 0.75) + (p1.Y * 0.25)));
                    next.Add(new Point((p0.X * 0.25) + (p1.X * 0.75), (p0.Y * 0.25) + (p1.Y * 0.75)));
                }

                current = next;
            }

            return current;
        }

        private static List<Point> ChaikinSmoothClosedPolyline(List<Point> points, int iterations)
        {
            return SmoothClosedPolyline(points, iterations);
        }

        private static List<TracedPolyline> KeepRelevantSubjectContours(List<TracedPolyline> contours)
        {
            if (contours.Count <= 1)
            {
                // This returns the caller's own list, not a copy, as does the no-closed-contour
                // case below.
                return contours;
            }

            var ranked = contours
                .Where(c => c.IsClosed && c.Points.Count >= 3)
                .OrderByDescending(c => Math.Abs(ComputePolygonArea(c.Points)))
                .ToList();

            if (ranked.Count == 0)
            {
                return contours;
            }

            var anchor = ranked[0];
            var anchorBounds = GetPolylineBounds(anchor.Points);
            var kept = new List<TracedPolyline> { anchor };

            foreach (var contour in ranked.Skip(1))
            {
                var area = Math.Abs(ComputePolygonArea(contour.Points));
                if (area < 6.0)
                {
                    continue;
                }

                var bounds = GetPolylineBounds(contour.Points);
                // Only bounding boxes are compared, so a contour outside the anchor but inside its
                // box is still kept. Open contours are dropped whenever a closed one exists.
                if (anchorBounds.Contains(bounds))
                {
                    kept.Add(contour);
                }
            }

            return kept;
        }

        private static List<TracedPolyline> CleanupTraceResults(
            List<TracedPolyline> traces,
            bool[] subjectMask,
            bool preferDetailsOnly)
        {
            var cleaned = new List<TracedPolyline>();
            var seenKeys = new HashSet<string>();

            foreach (var trace in traces)
            {
                int minimumPointCount = trace.IsClosed ? 3 : 2;
                if (trace.Points.Count < minimumPointCount)
                {
                    continue;
                }

                var normalized = NormalizePathPoints(trace.Points, trace.IsClosed);

                if (normalized.Count < minimumPointCount)
                {
                    continue;
                }

                // Closed traces need an area of at least 4.0 and open ones a length of at least
                // 4.0, both in the traces' own units.
                if (trace.IsClosed)
                {
                    var area = Math.Abs(ComputePolygonArea(normalized));
                    if (area < 4.0)
                    {
                        continue;
                    }
                }
                else
                {
                    var length = ComputePolylineLength(normalized);
                    if (length < 4.0)
                    {
                        continue;
                    }
                }

                var key = BuildTraceKey(normalized, trace.IsClosed);

                // The first trace with a given key is kept, so input order decides which of two
                // duplicates survives.
                if (!seenKeys.Add(key))
                {
                    continue;
                }

                cleaned.Add(new TracedPolyline(trace.IsClosed, normalized));
            }

            // Closed traces ranked by area and open ones ranked by length share a single
            // largest-first ordering.
            cleaned = cleaned
                .OrderByDescending(t => t.IsClosed
                    ? Math.Abs(ComputePolygonArea(t.Points))
                    : ComputePolylineLength(t.Points))
                .ToList();

            return cleaned;
        }

        private static double ComputePolylineLength(IReadOnlyList<Point> points)
        {
            double total = 0.0;

            for (int i = 1; i < points.Count; i++)
            {
                total += Distance(points[i - 1], points[i]);
            }

            return total;
        }

        /// <summary>
        /// Traces with equal keys are treated as duplicates. The key depends on where the points
        /// start and which way they run, so the same loop traversed differently gets a different
        /// key.
        /// </summary>
        private static string BuildTraceKey(IReadOnlyList<Point> points, bool isClosed)
        {
            var parts = new List<string>();
            parts.Add(isClosed ? "C" : "O");

            // About 24 points are sampled: 100 points give a step of 4 and 25 samples, and below
            // 48 points every point is used. Traces that differ only between samples share a key.
            int step = Math.Max(1, points.Count / 24);

            for (int i = 0; i < points.Count; i += step)
            {
                // Invariant culture keeps '.' as the decimal separator in any locale, so the ','
                // and '|' separators stay unambiguous. Rounding to 0.1 merges close values, but
                // values either side of a rounding boundary, such as 1.04 and 1.06, still differ.
                parts.Add($"{Math.Round(points[i].X, 1).ToString(CultureInfo.InvariantCulture)},{Math.Round(points[i].Y, 1).ToString(CultureInfo.InvariantCulture)}");
            }

            return string.Join("|", parts);
        }

        private static Rect GetPolylineBounds(IReadOnlyList<Point> points)
        {
            if (points.Count == 0)
            {
                return Rect.Empty;
            }

            double minX = points.Min(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxX = points.Max(p => p.X);
            double maxY = points.Max(p => p.Y);

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        private static List<Point> ResampleClosedPolyline(List<Point> points, double segmentLength)
        {
            if (points.Count < 3)
            {
                return points.ToList();
            }

            var closed = points.ToList();

            if (ArePointsNear(closed[0], closed[closed.Count - 1], 0.001))
            {
                closed.RemoveAt(closed.Count - 1);
            }

            if (closed.Count < 3)
            {
                return closed;
            }

            // The spacing never goes below 0.35.
            double safeSegmentLength = Math.Max(0.35, segmentLength);
            var resampled = new List<Point>();

            for (int index = 0; index < closed.Count; index++)
            {
                var current = closed[index];
                var next = closed[(index + 1) % closed.Count];
                double dx = next.X - current.X;
                double dy = next.Y - current.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Each edge is cut into equal pieces no longer than the spacing: an edge of 10
                // with spacing 3 gives 4 pieces of 2.5. Only the start and interior points are
                // added because the next edge supplies the end, so there is no closing duplicate.
                int divisions = Math.Max(1, (int)Math.Ceiling(length / safeSegmentLength));

                for (int step = 0; step < divisions; step++)
                {
                    double t = step / (double)divisions;
                    resampled.Add(new Point(current.X + dx * t, current.Y + dy * t));
                }
            }

            return resampled;
        }

        private static List<Point> SimplifyPolylineByTolerance(List<Point> points, bool closed, double tolerance)
        {
            return closed ? SimplifyClosedPolyline(points, tolerance) : SimplifyOpenPolyline(points, tolerance);
        }

        private static List<Point> SimplifyOpenPolyline(List<Point> points, double tolerance)
        {
            if (points.Count <= 2 || tolerance <= 0.0)
            {
                return points;
            }

            return RamerDouglasPeucker(points, tolerance);
        }

        private static List<Point> SimplifyClosedPolyline(List<Point> points, double tolerance)
        {
            if (points.Count < 4 || tolerance <= 0.0)
            {
                if (points.Count > 1 && ArePointsNear(points[0], points[points.Count - 1], 0.001))
                {
                    points.RemoveAt(points.Count - 1);
                }

                return points;
            }

            var closed = points.ToList();
            if (ArePointsNear(closed[0], closed[closed.Count - 1], 0.001))
            {
                closed.RemoveAt(closed.Count - 1);
            }

            // Simplification always keeps its first and last point, so the seam is placed at the
            // vertex with the largest X+Y rather than wherever the loop happened to start. On a
            // tie, the lowest index wins.
            int anchorIndex = 0;
            double extreme = double.MinValue;

            for (int i = 0; i < closed.Count; i++)
            {
                double value = closed[i].X + closed[i].Y;
                if (value > extreme)
                {
                    extreme = value;
                    anchorIndex = i;
                }
            }

            var rotated = closed.Skip(anchorIndex).Concat(closed.Take(anchorIndex)).ToList();
            // Repeating the anchor at the end lets the simplification see the closing edge. The
            // copy is removed again below, so the result has no repeated closing point.
            rotated.Add(rotated[0]);

            var simplified = RamerDouglasPeucker(rotated, tolerance);

            if (simplified.Count > 1 && ArePointsNear(simplified[0], simplified[simplified.Count - 1], 0.001))
            {
                simplified.RemoveAt(simplified.Count - 1);
            }

            return simplified;
        }

        private static List<Point> RamerDouglasPeucker(List<Point> points, double epsilon)
        {
            if (points.Count < 3)
            {
                return points.ToList();
            }

            int firstIndex = 0;
            double maxDistance = 0.0;
            var start = points[0];
            var end = points[points.Count - 1];

            for (int index = 1; index < points.Count - 1; index++)
            {
                double distance = PerpendicularDistance(points[index], start, end);
                if (distance > maxDistance)
                {
                    firstIndex = index;
                    maxDistance = distance;
                }
            }

            // The firstIndex check stops endless recursion when epsilon is negative and every
            // interior point lies exactly on the chord.
            if (maxDistance > epsilon && firstIndex > 0)
            {
                var left = RamerDouglasPeucker(points.GetRange(0, firstIndex + 1), epsilon);
                var right = RamerDouglasPeucker(points.GetRange(firstIndex, points.Count - firstIndex), epsilon);
                // Both halves contain the pivot, so the left half's last point is dropped to keep
                // only one copy. The input's first and last points always survive.
                return left.Take(left.Count - 1).Concat(right).ToList();
            }

            return new List<Point> { start, end };
        }

        private static double PerpendicularDistance(Point p, Point lineStart, Point lineEnd)
        {
            // When start and end coincide, as they do for the rotated closed loop in
            // SimplifyClosedPolyline, the plain distance to that point is used instead. The vertex
            // farthest from the anchor then becomes the first split.
            if (ArePointsNear(lineStart, lineEnd, 0.0001))
            {
                return Distance(lineStart, p);
            }

            // The numerator is twice the area of the triangle formed by the three points, and
            // dividing by the base length gives its height. For the line (0,0)-(4,0) and the point
            // (2,3) this is 12 / 4 = 3.
            double numerator = Math.Abs(
                lineStart.X * lineEnd.Y +
                lineEnd.X * p.Y +
                p.X * lineStart.Y -
                lineEnd.X * lineStart.Y -
                p.X * lineEnd.Y -
                lineStart.X * p.Y);

            double denominator = Distance(lineStart, lineEnd);
            return numerator / denominator;
        }
        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private List<WorkspaceItem> ExecuteImageTraceWithIsolatedEngine(WorkspaceItem imageItem, ImageTraceOptions options)
        {
            if (string.IsNullOrWhiteSpace(imageItem.ImagePath) || !File.Exists(imageItem.ImagePath))
            {
                throw new InvalidOperationException("Il file immagine da tracciare non è disponibile.");
            }

            // Raster output and BitmapOutline are handled only by the in-process tracer.
            bool externalModeSupported = options.RasterOutputMode == ImageTraceRasterOutputMode.None &&
                                         options.Mode != ImageTraceMode.BitmapOutline;
            if (!externalModeSupported)
            {
                return ExecuteImageTrace(imageItem, options);
            }

            Mitania.ImageTracing.ImageTraceMode externalMode;
            if (options.Mode == ImageTraceMode.Auto)
            {
                // Auto mode preprocesses a downscaled raster only to choose a mode. The engine
                // still receives the original file bytes below.
                int rasterMax = EstimateTraceRasterMaxDimension(imageItem, options);
                var raster = LoadRasterTraceImage(imageItem.ImagePath, rasterMax);
                var prepForMode = TracePreprocessPipeline.Run(raster, options, this);
                externalMode = ResolveExternalTraceMode(prepForMode, options);
            }
            else
            {
                // Each explicit mode must map the same way as in ResolveExternalTraceMode. Auto
                // never reaches this switch.
                externalMode = options.Mode switch
                {
                    ImageTraceMode.Contour => Mitania.ImageTracing.ImageTraceMode.Silhouette,
                    ImageTraceMode.SilhouetteDetails => Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails,
                    ImageTraceMode.Outline => Mitania.ImageTracing.ImageTraceMode.LineArt,
                    ImageTraceMode.Centerline => Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline,
                    _ => Mitania.ImageTracing.ImageTraceMode.Silhouette
                };
            }

            var sourceBytes = File.ReadAllBytes(imageItem.ImagePath);
            var externalOptions = BuildExternalTraceOptions(options, imageItem, externalMode, detailPassForSilhouetteWithDetails: false);
            // Only SilhouetteWithDetails gets a second option set, used for its outer silhouette.
            Mitania.ImageTracing.ImageTraceOptions? outerOptions = externalMode == Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails
                ? BuildExternalTraceOptions(options, imageItem, Mitania.ImageTracing.ImageTraceMode.Silhouette, detailPassForSilhouetteWithDetails: true)
                : null;

            var request = new Mitania.ImageTracing.ImageTraceRequest
            {
                EncodedImageBytes = sourceBytes,
                Mode = externalMode,
                Options = externalOptions,
                OuterSilhouetteOptions = outerOptions,
                PreviewOnly = false
            };

            var service = CreateTraceService();
            // This blocks the calling thread until tracing ends. GetResult rethrows the engine's
            // own exception rather than an AggregateException.
            var externalResult = service.TraceAsync(request).GetAwaiter().GetResult();

            return BuildWorkspaceItemsFromExternalTraceResult(imageItem, externalResult, options, externalMode);
        }

        private static Mitania.ImageTracing.ImageTraceService CreateTraceService()
        {
            return new Mitania.ImageTracing.ImageTraceService(null);
        }

        /// <summary>
        /// Carries the studio options over to the engine options. The outer silhouette that goes
        /// with a silhouette-with-details trace keeps only the external contour, holes dropped.
        /// </summary>
        private static Mitania.ImageTracing.ImageTraceOptions BuildExternalTraceOptions(
            ImageTraceOptions options,
            WorkspaceItem imageItem,
            Mitania.ImageTracing.ImageTraceMode mode,
            bool detailPassForSilhouetteWithDetails)
        {
            return new Mitania.ImageTracing.ImageTraceOptions
            {
                WorkingMaxDimension = EstimateTraceRasterMaxDimension(imageItem, options),
                Brightness = options.Brightness,
                Contrast = options.Contrast,
                Gamma = options.Gamma,
                MedianBlurKernel = options.BlurPasses > 0 ? 3 : 0,
                Threshold = options.ThresholdMode == ImageThresholdMode.Manual ? options.ManualThreshold : -1,
                InvertForDarkLines = !options.Invert,
                MorphOpenIterations = options.MorphOpenIterations,
                MorphCloseIterations = options.CloseGaps ? options.MorphCloseIterations : 0,
                MinContourAreaPx = Math.Max(1, options.MinFeaturePixels * 4),
                MinHoleAreaPx = options.MinHoleAreaPixels,
                MinBranchLengthPx = Math.Max(2, options.MinFeaturePixels),
                SimplifyTolerancePx = options.SimplifyTolerancePx,
                KeepHoles = options.KeepHoles && !detailPassForSilhouetteWithDetails,
                AdaptiveBlockSize = options.AdaptiveBlockSize,
                AdaptiveC = options.AdaptiveC,
                PreferExternalContourOnly = detailPassForSilhouetteWithDetails || mode == Mitania.ImageTracing.ImageTraceMode.Silhouette && !options.IncludeDetails,
                UseCenterlineForLineArt = mode == Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline,
                UseAlphaAsForeground = options.UseAlphaAsForeground,
                AlphaThreshold = (byte)Math.Clamp(options.AlphaThreshold, 0, 255),
                DetectUniformBackground = options.RemoveBackground && options.DetectUniformBackground,
                BackgroundTolerance = options.BackgroundTolerance,
                PreferLargestContour = options.PreferLargestContour || detailPassForSilhouetteWithDetails,
                OrderHolesFirst = options.OrderHolesFirst,
                InternalDetailStrength = (int)Math.Round(Math.Clamp(options.InternalDetailCleanupStrength, 0, 100)),
                CurveSmoothness = Math.Clamp(options.BezierSmoothStrength, 0, 100),
                LowQualityContourMode = options.LowQualityContourMode,
                LowQualityContourStrength = options.LowQualityContourStrength
            };
        }

        /// <summary>
        /// Engine paths are in source pixels; they are mapped onto the image item's rectangle and
        /// become items the same way the in-process tracer builds them.
        /// </summary>
        private List<WorkspaceItem> BuildWorkspaceItemsFromExternalTraceResult(
            WorkspaceItem imageItem,
            Mitania.ImageTracing.ImageTraceResult result,
            ImageTraceOptions options,
            Mitania.ImageTracing.ImageTraceMode mode)
        {
            var sourceWidth = Math.Max(1, result.SourceWidth);
            var sourceHeight = Math.Max(1, result.SourceHeight);
            var resultLabel = mode switch
            {
                Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline => options.ResultOperation == OperationKind.Engrave ? "linee interne" : "linea centrale",
                Mitania.ImageTracing.ImageTraceMode.LineArt => options.ResultOperation == OperationKind.Engrave ? "linee interne" : "line art",
                Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails => "contorno + dettagli",
                _ => "contorno esterno"
            };

            var items = new List<WorkspaceItem>();
            var index = 1;
            foreach (var path in result.Paths)
            {
                var minimumPointCount = path.Closed ? 3 : 2;
                var absolutePoints = path.Points
                    .Select(p => new Point(
                        imageItem.X + p.X / sourceWidth * imageItem.Width,
                        imageItem.Y + p.Y / sourceHeight * imageItem.Height))
                    .ToList();
                absolutePoints = NormalizePathPoints(absolutePoints, path.Closed);
                if (absolutePoints.Count < minimumPointCount)
                {
                    continue;
                }

                var tracedItem = path.Closed
                    ? WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(absolutePoints)
                    : CreateOpenPolylineFromAbsolutePoints(absolutePoints);
                tracedItem.Operation = options.ResultOperation;
                tracedItem.Name = $"{System.IO.Path.GetFileNameWithoutExtension(imageItem.ImagePath)} - {resultLabel} {index++}";
                tracedItem.StrokeThickness = 1.0;
                tracedItem.IsImageTraceResult = true;
                tracedItem.TraceBezierStrength = Math.Clamp(options.BezierSmoothStrength, 0.0, 100.0);
                tracedItem.TraceSourcePolylinePoints = tracedItem.PolylinePoints
                    .Select(point => new Point(point.X, point.Y))
                    .ToList();
                ApplyBezierSmoothingToImageTraceItem(tracedItem, tracedItem.TraceBezierStrength);
                items.Add(tracedItem);
            }

            return items;
        }

        private static Mitania.ImageTracing.ImageTraceMode ResolveExternalTraceMode(TracePreprocessResult prep, ImageTraceOptions options)
        {
            if (options.Mode == ImageTraceMode.Contour)
            {
                return Mitania.ImageTracing.ImageTraceMode.Silhouette;
            }

            if (options.Mode == ImageTraceMode.SilhouetteDetails)
            {
                return Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails;
            }

            if (options.Mode == ImageTraceMode.Outline)
            {
                return Mitania.ImageTracing.ImageTraceMode.LineArt;
            }

            if (options.Mode == ImageTraceMode.Centerline)
            {
                return Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline;
            }

            return ResolveExternalAutoTraceMode(prep, options);
        }

        private static Mitania.ImageTracing.ImageTraceMode ResolveExternalAutoTraceMode(TracePreprocessResult prep, ImageTraceOptions options)
        {
            // At least 2% transparent pixels counts as transparency.
            bool hasTransparency = prep.TransparentPixelRatio >= 0.02;
            bool isColorStrokeDrawing = !hasTransparency &&
                                        prep.AverageSaturation <= 0.10 &&
                                        prep.BrightPixelRatio >= 0.4 &&
                                        prep.DarkPixelRatio >= 0.010 &&
                                        prep.DarkPixelRatio <= 0.38 &&
                                        prep.EdgePixelRatio >= 0.11;
            bool isThinLineDrawing = prep.EdgePixelRatio >= 0.045 &&
                                     prep.EdgePixelRatio <= 0.18 &&
                                     prep.ColorBucketCount <= 20;
            // isPhotoLike also requires isThinLineDrawing.
            bool isPhotoLike = prep.SubjectPixelRatio >= 0.06 &&
                               prep.SubjectPixelRatio <= 0.88 &&
                               prep.DarkPixelRatio >= 0.015 &&
                               prep.DarkPixelRatio <= 0.24 &&
                               prep.AverageSaturation >= 0.12 &&
                               prep.ColorBucketCount <= 20 &&
                               isThinLineDrawing;
            bool isNoisyImage = prep.ColorBucketCount >= 28 ||
                                prep.EdgePixelRatio >= 0.18 ||
                                prep.AverageSaturation <= 0.08;

            // This test runs first, so a likely single-stroke drawing gets centerline, or details
            // when requested, even if the transparency or colour-stroke tests also match.
            if (IsLikelySingleStrokeLineDrawing(prep))
            {
                return options.IncludeDetails
                    ? Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails
                    : Mitania.ImageTracing.ImageTraceMode.TechnicalCenterline;
            }

            if (isColorStrokeDrawing)
            {
                return Mitania.ImageTracing.ImageTraceMode.LineArt;
            }

            if (hasTransparency)
            {
                return options.IncludeDetails && isPhotoLike && !isNoisyImage
                    ? Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails
                    : Mitania.ImageTracing.ImageTraceMode.Silhouette;
            }

            // If neither inner condition holds, evaluation falls through to the remaining checks.
            if (isPhotoLike)
            {
                if ((options.IncludeDetails || prep.BrightPixelRatio >= 0.28))
                {
                    return Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails;
                }
            }

            if (options.IncludeDetails && !isNoisyImage && prep.DarkPixelRatio >= 0.020)
            {
                return Mitania.ImageTracing.ImageTraceMode.SilhouetteWithDetails;
            }

            return Mitania.ImageTracing.ImageTraceMode.Silhouette;
        }
        /// <summary>
        /// All five tests must pass. For example, 60% bright, 5% dark, 20% subject, 8% edges and
        /// saturation 0.05 qualifies.
        /// </summary>
        private static bool IsLikelySingleStrokeLineDrawing(TracePreprocessResult prep)
        {
            bool hasWhiteOrTransparentBackground = prep.TransparentPixelRatio >= 0.02 || prep.BrightPixelRatio >= 0.32;
            bool hasLimitedPalette = prep.AverageSaturation <= 0.14 || prep.ColorBucketCount <= 18;
            bool hasContourPixels = prep.DarkPixelRatio >= 0.004 && prep.DarkPixelRatio <= 0.32;
            bool isMostlySubject = prep.SubjectPixelRatio <= 0.48;
            bool hasThinDrawingEdges = prep.EdgePixelRatio >= 0.035 && prep.EdgePixelRatio <= 0.34;

            return hasWhiteOrTransparentBackground &&
                   hasLimitedPalette &&
                   hasContourPixels &&
                   isMostlySubject &&
                   hasThinDrawingEdges;
        }
    }
}
