/*
 * Turns a binary edge image into smoothed, simplified open and closed detail polylines. Trace
 * walks the image twice: first it starts chains at pixels whose neighbor count is not two (line
 * ends, junctions), then it sweeps every still-unvisited edge, which picks up loops made only of
 * two-neighbor pixels. One set of undirected edge keys is shared by all TraceChain calls, so a
 * step that has been walked is not walked again. Each raw chain then goes through BuildPath: a
 * length check, capped smoothing, Douglas–Peucker simplification, and a second length check.
 * Survivors are sorted longest first and capped at 320.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;

namespace Mitania.ImageTracing
{
    internal static class StructuralDetailCurveTracer
    {
        public static IReadOnlyList<TracedPath> Trace(
            Mat structuralEdges,
            ImageTraceOptions options,
            out int pathCountBeforeFilter,
            out int pathCountAfterFilter,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[,] pixels = ImageTraceVectorBuilder.ToBinaryArray(structuralEdges);
            int height = pixels.GetLength(0);
            int width = pixels.GetLength(1);
            // Clamped to at least 1 so EdgeKey keeps a nonzero multiplier on an empty image;
            // TraceChain also uses it as its loop bound.
            int pixelCount = Math.Max(1, width * height);
            // Holds undirected edge keys from EdgeKey and is filled by every TraceChain call, so
            // both passes below skip edges that are already traced.
            var visitedEdges = new HashSet<long>();
            var rawChains = new List<(List<int> Indices, bool Closed)>();
            // Eight slots cover the largest possible 8-neighborhood; the buffer is reused for
            // every pixel.
            Span<int> neighbors = stackalloc int[8];

            // Junctions and endpoints are skeleton nodes: trace one chain from
            // each of their unvisited edges first.
            for (int y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y, x] == 0)
                    {
                        continue;
                    }

                    int index = y * width + x;
                    int neighborCount = CollectNeighbors(pixels, width, height, index, neighbors);
                    // Two-neighbor pixels are chain interiors and are reached by walking from the
                    // ends. Isolated pixels (zero neighbors) start no chain here or in the second
                    // pass.
                    if (neighborCount == 2)
                    {
                        continue;
                    }

                    for (int b = 0; b < neighborCount; b++)
                    {
                        int neighbor = neighbors[b];
                        long edge = EdgeKey(index, neighbor, pixelCount);
                        if (visitedEdges.Contains(edge))
                        {
                            continue;
                        }

                        rawChains.Add(TraceChain(pixels, width, height, index, neighbor, pixelCount, visitedEdges));
                    }
                }
            }

            // Edges still unvisited now belong to rings where every pixel has exactly two
            // neighbors; TraceChain walks such a ring back to its start and reports it closed.
            for (int y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y, x] == 0)
                    {
                        continue;
                    }

                    int index = y * width + x;
                    int neighborCount = CollectNeighbors(pixels, width, height, index, neighbors);
                    for (int b = 0; b < neighborCount; b++)
                    {
                        int neighbor = neighbors[b];
                        long edge = EdgeKey(index, neighbor, pixelCount);
                        if (!visitedEdges.Contains(edge))
                        {
                            rawChains.Add(TraceChain(pixels, width, height, index, neighbor, pixelCount, visitedEdges));
                        }
                    }
                }
            }

            pathCountBeforeFilter = rawChains.Count;
            // Worked example: strength 100 gives 4.5 and strength 0 gives 9.0; with
            // MinContourAreaPx 10 the second term is 4.5 (clamped to 3.5..20), and the larger
            // value wins.
            double strength = Math.Clamp(options.InternalDetailStrength, 0, 100);
            double minimumLength = Math.Max(4.5 + (100d - strength) * 0.045,
                Math.Clamp(options.MinContourAreaPx * 0.45, 3.5, 20d));
            // Example: SimplifyTolerancePx 0.5 and CurveSmoothness 50 give 0.35 + 0.175 = 0.525.
            double simplifyTolerance = Math.Clamp(options.SimplifyTolerancePx * 0.7 + options.CurveSmoothness * 0.0035, 0.24, 0.82);
            // Smoothness 0 gives 1 pass, 50 gives 1 + round(1.32) = 2, and 76 or more gives 3.
            int smoothingPasses = Math.Clamp(1 + (int)Math.Round(options.CurveSmoothness / 38d), 1, 3);
            // Smoothness 50 gives 0.50; the blend reaches its 0.58 cap at 70.
            double smoothingBlend = Math.Clamp(0.30 + options.CurveSmoothness / 250d, 0.30, 0.58);

            // Ordering uses the simplified length, so the 320 kept are the longest paths after
            // filtering.
            var paths = rawChains
                .Select(chain => BuildPath(chain.Indices, chain.Closed, width, minimumLength, simplifyTolerance, smoothingPasses, smoothingBlend))
                .Where(path => path is not null)
                .Cast<TracedPath>()
                .OrderByDescending(path => EstimateLength(path.Points, path.Closed))
                .Take(320)
                .ToList();
            pathCountAfterFilter = paths.Count;
            return paths;
        }

        /// <summary>
        /// Walks from start through next while each reached pixel has exactly two neighbors,
        /// recording every step in visitedEdges. A pixel with another count ends the chain and is
        /// kept as its last point. The walk also stops on an already-visited edge, or after
        /// totalPixels steps.
        /// </summary>
        private static (List<int> Indices, bool Closed) TraceChain(
            byte[,] pixels,
            int width,
            int height,
            int start,
            int next,
            int totalPixels,
            ISet<long> visitedEdges)
        {
            var chain = new List<int> { start, next };
            visitedEdges.Add(EdgeKey(start, next, totalPixels));
            int previous = start;
            int current = next;
            bool closed = false;
            Span<int> neighbors = stackalloc int[8];
            int guard = 0;

            while (guard++ < totalPixels)
            {
                int count = CollectNeighbors(pixels, width, height, current, neighbors);
                if (count != 2)
                {
                    break;
                }

                // Continues to whichever of the two neighbors is not the pixel just left.
                int candidate = neighbors[0] == previous ? neighbors[1] : neighbors[0];
                long edge = EdgeKey(current, candidate, totalPixels);
                // Checked before the visited test so the closing step back to start is accepted.
                // Start is not appended twice, even when start is a junction.
                if (candidate == start)
                {
                    visitedEdges.Add(edge);
                    closed = true;
                    break;
                }

                if (visitedEdges.Contains(edge))
                {
                    break;
                }

                visitedEdges.Add(edge);
                chain.Add(candidate);
                previous = current;
                current = candidate;
            }

            return (chain, closed);
        }

        private static readonly (int dx, int dy)[] NeighborOffsets =
        {
            (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1)
        };

        /// <summary>
        /// Writes flat indices of foreground 8-neighbors in NeighborOffsets order and returns their
        /// count. A diagonal is dropped when either pixel sharing that corner is set. Example: with
        /// (0,0), (1,0) and (1,1) set, (0,0) gets only (1,0), so the three pixels form a two-step
        /// path instead of a triangle.
        /// </summary>
        private static int CollectNeighbors(byte[,] pixels, int width, int height, int pixelIndex, Span<int> destination)
        {
            int x = pixelIndex % width;
            int y = pixelIndex / width;
            int count = 0;
            foreach ((int dx, int dy) in NeighborOffsets)
            {
                int nx = x + dx;
                int ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height || pixels[ny, nx] == 0)
                {
                    continue;
                }

                if (dx != 0 && dy != 0 && (pixels[y, nx] != 0 || pixels[ny, x] != 0))
                {
                    continue; // Do not cut across a foreground 4-neighbor corner.
                }

                destination[count++] = ny * width + nx;
            }

            return count;
        }

        private static TracedPath? BuildPath(
            IReadOnlyList<int> chain,
            bool closed,
            int width,
            double minimumLength,
            double simplifyTolerance,
            int smoothingPasses,
            double smoothingBlend)
        {
            // A closed chain repeats no point, so it needs more pixels than an open one to make a
            // loop worth keeping.
            int minimumPoints = closed ? 5 : 3;
            if (chain.Count < minimumPoints)
            {
                return null;
            }

            var sourcePoints = chain
                .Select(index => new TracePoint(index % width, index / width))
                .ToList();
            // Measured on raw pixel centers, before smoothing, so short stubs are dropped without
            // further work.
            double rawLength = EstimateLength(sourcePoints, closed);
            if (rawLength < minimumLength)
            {
                return null;
            }

            var smoothed = Smooth(sourcePoints, closed, smoothingPasses, smoothingBlend);
            var simplified = closed
                ? SimplifyClosed(smoothed, simplifyTolerance)
                : SimplifyOpen(smoothed, simplifyTolerance);
            // The second check accepts 12% less than minimumLength, because smoothing and
            // simplification can make a path a little shorter.
            if (simplified.Count < (closed ? 3 : 2) || EstimateLength(simplified, closed) < minimumLength * 0.88)
            {
                return null;
            }

            return new TracedPath
            {
                Points = simplified,
                Closed = closed,
                IsHole = false,
                Semantic = PathSemantic.Detail,
                AreaPx = 0,
                LayerHint = "Trace/Engrave",
                HierarchyDepth = 1
            };
        }

        /// <summary>
        /// Each pass blends every point toward a 1-2-1 weighted average of itself and its two
        /// neighbors. Reads come from the previous pass while writes go to a copy, so moves do not
        /// cascade within one pass. Closed chains wrap by modulo; open chains keep both endpoints
        /// fixed. Example: a=(-1,1), b=(0,0), c=(1,1) average to (0,0.5); blend 0.5 moves b to
        /// (0,0.25).
        /// </summary>
        private static List<TracePoint> Smooth(IReadOnlyList<TracePoint> source, bool closed, int passes, double blend)
        {
            var original = source.ToList();
            var points = source.ToList();
            int n = points.Count;
            for (int pass = 0; pass < passes; pass++)
            {
                var next = points.ToList();
                for (int i = 0; i < n; i++)
                {
                    if (!closed && (i == 0 || i == n - 1))
                    {
                        continue;
                    }

                    TracePoint a = points[(i - 1 + n) % n];
                    TracePoint b = points[i];
                    TracePoint c = points[(i + 1) % n];
                    var average = new TracePoint((a.X + 2 * b.X + c.X) / 4d, (a.Y + 2 * b.Y + c.Y) / 4d);
                    // Smooth only a fraction of the way toward the local average
                    // so stems, apexes and terminals retain their drawn position.
                    var smooth = new TracePoint(
                        b.X + (average.X - b.X) * blend,
                        b.Y + (average.Y - b.Y) * blend);
                    // Clamped against the unsmoothed point, not the previous pass, so total drift
                    // over all passes stays at most 0.82 px.
                    next[i] = ClampShift(smooth, original[i], 0.82);
                }

                points = next;
            }

            return points;
        }

        /// <summary>
        /// Pulls point back along its offset from origin to at most maximumShift away. Example:
        /// offset (3,4), distance 5, limit 0.82 gives scale 0.164 and offset (0.492,0.656).
        /// </summary>
        private static TracePoint ClampShift(TracePoint point, TracePoint origin, double maximumShift)
        {
            double dx = point.X - origin.X;
            double dy = point.Y - origin.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= maximumShift || distance <= 1e-9)
            {
                return point;
            }
            double scale = maximumShift / distance;
            return new TracePoint(origin.X + dx * scale, origin.Y + dy * scale);
        }

        /// <summary>
        /// Keeps both endpoints and lets SimplifyRange mark interior points; the tolerance is
        /// squared to match the squared distances used there.
        /// </summary>
        private static List<TracePoint> SimplifyOpen(IReadOnlyList<TracePoint> points, double tolerance)
        {
            if (points.Count <= 2)
            {
                return points.ToList();
            }

            var keep = new bool[points.Count];
            keep[0] = true;
            keep[^1] = true;
            SimplifyRange(points, 0, points.Count - 1, tolerance * tolerance, keep);
            return points.Where((_, index) => keep[index]).ToList();
        }

        /// <summary>
        /// Splits the loop at point 0 and the point farthest from it, simplifies each half as an
        /// open line, and rejoins them. The second half runs back to points[0] so the wrap segment
        /// is simplified too.
        /// </summary>
        private static List<TracePoint> SimplifyClosed(IReadOnlyList<TracePoint> points, double tolerance)
        {
            if (points.Count <= 4)
            {
                return points.ToList();
            }

            int farthestIndex = 1;
            double farthest = 0;
            for (int i = 1; i < points.Count; i++)
            {
                double distance = DistanceSquared(points[0], points[i]);
                if (distance > farthest)
                {
                    farthest = distance;
                    farthestIndex = i;
                }
            }

            // A farthest point next to point 0 at either end leaves a half with no interior, so
            // the loop is returned unchanged.
            if (farthestIndex <= 1 || farthestIndex >= points.Count - 1)
            {
                return points.ToList();
            }

            var first = SimplifyOpen(points.Take(farthestIndex + 1).ToList(), tolerance);
            var second = SimplifyOpen(points.Skip(farthestIndex).Concat(new[] { points[0] }).ToList(), tolerance);
            var joined = new List<TracePoint>(first);
            // Drops the second half's first point (already the last of first) and its final copy
            // of points[0].
            joined.AddRange(second.Skip(1).Take(Math.Max(0, second.Count - 2)));
            return joined.Count >= 3 ? joined : points.ToList();
        }

        /// <summary>
        /// Recursive Douglas–Peucker step: finds the interior point farthest from the start–end
        /// segment, keeps it if it is beyond tolerance, then repeats on both sides. Recursion depth
        /// can reach the number of points.
        /// </summary>
        private static void SimplifyRange(IReadOnlyList<TracePoint> points, int start, int end, double toleranceSquared, bool[] keep)
        {
            if (end <= start + 1)
            {
                return;
            }

            double worst = -1;
            int worstIndex = -1;
            for (int i = start + 1; i < end; i++)
            {
                double distance = DistanceToSegmentSquared(points[i], points[start], points[end]);
                if (distance > worst)
                {
                    worst = distance;
                    worstIndex = i;
                }
            }

            if (worstIndex < 0 || worst <= toleranceSquared)
            {
                return;
            }

            keep[worstIndex] = true;
            SimplifyRange(points, start, worstIndex, toleranceSquared, keep);
            SimplifyRange(points, worstIndex, end, toleranceSquared, keep);
        }

        private static double EstimateLength(IReadOnlyList<TracePoint> points, bool closed)
        {
            double total = 0;
            for (int i = 1; i < points.Count; i++)
            {
                total += Math.Sqrt(DistanceSquared(points[i - 1], points[i]));
            }

            // The closing segment is added only when there are more than two points.
            if (closed && points.Count > 2)
            {
                total += Math.Sqrt(DistanceSquared(points[^1], points[0]));
            }

            return total;
        }

        private static double DistanceToSegmentSquared(TracePoint point, TracePoint start, TracePoint end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;
            // A zero-length segment is treated as a single point, which avoids dividing by zero
            // below.
            if (lengthSquared <= 1e-12)
            {
                return DistanceSquared(point, start);
            }

            // Clamping t to [0,1] measures distance to the segment itself, not to its infinite
            // line.
            double t = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0d, 1d);
            var projected = new TracePoint(start.X + dx * t, start.Y + dy * t);
            return DistanceSquared(point, projected);
        }

        private static double DistanceSquared(TracePoint a, TracePoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Orders the pair so both directions give one key; because max &lt; totalPixels, keys do
        /// not collide. Example: totalPixels 100, pixels 5 and 12 give 512 either way. Using long
        /// keeps the product from overflowing int.
        /// </summary>
        private static long EdgeKey(int first, int second, int totalPixels)
        {
            int min = Math.Min(first, second);
            int max = Math.Max(first, second);
            return (long)min * totalPixels + max;
        }
    }
}
