/*
 * Converts a row-major boolean raster mask, indexed y*width+x, into TracedPolyline vector paths
 * through three routes. Outline tracing builds the pixel-boundary edge graph, walks it into closed
 * loops, and then resamples, smooths and simplifies each loop. Fast engraving turns each row's
 * dark runs into two-point strokes, with each row's direction chosen by where the previous stroke
 * ended. Centerline tracing thins a copy of the mask with Zhang–Suen, bridges near endpoints,
 * prunes short spurs, walks the skeleton into open and closed paths, and then joins nearby open
 * paths. Each route has a cleanup filter that caps the count and drops tiny or wrongly shaped
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mitania;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The most workspaces multi-laser mode holds, and the distance within which scissor-trim
    /// ends join.
    /// </summary>
    private const int MultiLaserMaximumWorkspaces = 10;     private const double ScissorTrimAutoJoinToleranceMm = 0.08;

    /// <summary>
    /// Snap distance used while a node is dragged.
    /// </summary>
    private const double NodeDragExternalSnapDistance = 2.5;

        /// <summary>
        /// Returns a copy of the mask with every 8-connected component of fewer than minPixels set
        /// pixels cleared, leaving the input array untouched. A breadth-first flood fill collects
        /// each component. For example, with minPixels 3, two diagonally touching pixels form one
        /// 2-pixel component and are both cleared, while an L of three pixels survives.
        /// </summary>
        private static bool[] RemoveSmallComponents(bool[] mask, int width, int height, int minPixels)
    {
        // Every component has at least one pixel, so nothing can be removed here, but a copy is
        // still returned so the caller never shares the input array.
        if (minPixels <= 1)
            return mask.ToArray();

        var result = mask.ToArray();
        // Marks pixels already assigned to a component, so each pixel is queued at most once
        // across the whole scan.
        var visited = new bool[mask.Length];

        for (int start = 0; start < mask.Length; start++)
        {
            // Skips background pixels and pixels already collected into an earlier component.
            if (!result[start] || visited[start])
                continue;

            var queue = new Queue<int>();
            var component = new List<int>();
            queue.Enqueue(start);
            // Marking on enqueue rather than dequeue stops a pixel reachable from several
            // neighbours being queued twice.
            visited[start] = true;

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                component.Add(idx);
                int x0 = idx % width;
                int y0 = idx / width;

                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y0 + dy;
                    if (yy < 0 || yy >= height)
                        continue;

                    for (int dx = -1; dx <= 1; dx++)
                    {
                        // The remaining eight offsets give 8-connectivity, so pixels touching only
                        // at a corner join the same component.
                        if (dx == 0 && dy == 0)
                            continue;

                        int xx = x0 + dx;
                        if (xx < 0 || xx >= width)
                            continue;

                        int nidx = yy * width + xx;
                        // Reads result, not mask, but pixels cleared so far all belong to finished
                        // components and are already visited, so the test matches the original
                        // mask.
                        if (result[nidx] && !visited[nidx])
                        {
                            visited[nidx] = true;
                            queue.Enqueue(nidx);
                        }
                    }
                }
            }

            // Small components are cleared only after they are fully collected, so a partial fill
            // never decides the outcome.
            if (component.Count < minPixels)
            {
                foreach (int idx in component)
                    result[idx] = false;
            }
        }

        return result;
    }


    /// <summary>
    /// Traces filled-shape outlines with TraceContours and keeps only plausible glyph loops. A loop
    /// must be closed, have at least 3 points, enclose at least max(2, 0.75*minAreaPixels) px², and
    /// have a bounding box at least 1.5 px on each side and under 96% of the image area. The
    /// survivors are sorted by descending area and cut to maxContours, with at least 1 kept.
    /// Invalid dimensions or a mask length other than width*height give an empty list.
    /// </summary>
    private static List<TracedPolyline> TraceDarkStrokeOutlineContours(
        bool[] mask,
        int width,
        int height,
        int minAreaPixels,
        double simplifyTolerancePx,
        int maxContours)
    {
        if (width <= 0 || height <= 0 || mask.Length != width * height)
            return new List<TracedPolyline>();

        // For hard internal text, follow the actual filled raster outlines.
        // Do not thin/skeletonize. This preserves both outer edges and inner
        // holes in letters such as O, e, R, P, B, 8.
        var traces = TraceContours(
            mask,
            width,
            height,
            minAreaPixels: Math.Max(2, minAreaPixels),
            simplifyTolerancePx: Math.Max(0.08, simplifyTolerancePx));

        if (traces.Count == 0)
            return traces;

        // The denominator for the frame test below.
        double imageArea = Math.Max(1, width * height);

        return traces
            .Where(t => t.IsClosed && t.Points.Count >= 3)
            .Where(t => Math.Abs(ComputePolygonArea(t.Points)) >= Math.Max(2.0, minAreaPixels * 0.75))
            .Where(t =>
            {
                var b = GetPolylineBounds(t.Points);

                // Outer raster border can produce a meaningless frame around the
                // whole artwork. Keep real internal and external glyph contours.
                if (b.Width < 1.5 || b.Height < 1.5)
                    return false;

                double bboxArea = Math.Max(1, b.Width * b.Height);
                // For example, on a 100x100 image a loop with a 99x98 box covers 9702/10000 = 0.97
                // of the image and is treated as a border frame and dropped, while a 90x90 box at
                // 0.81 is kept.
                return bboxArea / imageArea < 0.96;
            })
            .OrderByDescending(t => Math.Abs(ComputePolygonArea(t.Points)))
            .Take(Math.Max(1, maxContours))
            .ToList();
    }

    /// <summary>
    /// Second-stage filter over outline traces: keeps closed loops with at least 3 points and at
    /// least 2 px² of area, largest first, capped at maxContours (at least 1). An empty input list
    /// is returned as the same instance.
    /// </summary>
    private static List<TracedPolyline> CleanupInternalStrokeOutlineTraceResults(
        List<TracedPolyline> traces,
        int maxContours)
    {
        if (traces.Count == 0)
            return traces;

        // Keep closed contour loops only. Overlapping polygons are acceptable for
        // fill scissoring and much safer than turning hard text into a wobbly
        // centerline/skeleton. Open strays are harmless but add clutter.
        return traces
            .Where(t => t.IsClosed && t.Points.Count >= 3)
            .Where(t => Math.Abs(ComputePolygonArea(t.Points)) >= 2.0)
            .OrderByDescending(t => Math.Abs(ComputePolygonArea(t.Points)))
            .Take(Math.Max(1, maxContours))
            .ToList();
    }

    /// <summary>
    /// Produces horizontal engrave strokes, one per dark run, keeping the count within a clamped
    /// limit. If a full-density scan exceeds the limit, whole rows are skipped with increasing step
    /// until the count fits. Invalid dimensions or a mask length other than width*height give an
    /// empty list.
    /// </summary>
    private static List<TracedPolyline> TraceDarkRunsForFastInternalEngrave(
        bool[] mask,
        int width,
        int height,
        int minRunPixels,
        int maxSegments)
    {
        if (width <= 0 || height <= 0 || mask.Length != width * height)
            return new List<TracedPolyline>();

        // For example, minRunPixels 1 becomes 2 and 10 becomes 6. maxSegments 1000 becomes 4000,
        // so the caller cannot request fewer than 4000 strokes.
        int clampedMinRun = Math.Clamp(minRunPixels, 2, 6);
        int clampedMaxSegments = Math.Clamp(maxSegments, 4000, 32000);

        // Ultra-performance rule: horizontal dark runs that are adjacent at both
        // ends collapse into one long engrave stroke. This avoids hundreds of
        // tiny 1-8px segments on dense letters while still tracing from the
        // cleaned raster mask rather than a vector skeleton.
        var traces = BuildOptimizedHorizontalRunTraces(mask, width, height, clampedMinRun, 1, clampedMaxSegments + 1);

        // If the image is extremely complex after the optimized row scan, make
        // lower-density passes. This keeps cleaning fast on dense scans.
        if (traces.Count > clampedMaxSegments)
        {
            // Step 2 scans every other row, and so on up to every sixth row. The first step whose
            // result fits is kept.
            for (int step = 2; step <= 6; step++)
            {
                traces = BuildOptimizedHorizontalRunTraces(mask, width, height, clampedMinRun, step, clampedMaxSegments + 1);
                if (traces.Count <= clampedMaxSegments)
                    break;
            }
        }

        if (traces.Count <= clampedMaxSegments)
            return traces;

        // Reached only when even step 6 overflows. The list then holds limit+1 strokes, and the
        // last one is dropped.
        return traces.Take(clampedMaxSegments).ToList();
    }

    /// <summary>
    /// Emits each dark run as a two-point open polyline at pixel centres, scanning from the bottom
    /// row upwards every rowStep rows. Each row's direction is chosen to begin near the x where the
    /// previous stroke ended, which shortens travel between rows. It returns early once stopAfter
    /// strokes exist.
    /// </summary>
    private static List<TracedPolyline> BuildOptimizedHorizontalRunTraces(
        bool[] mask,
        int width,
        int height,
        int minRunPixels,
        int rowStep,
        int stopAfter)
    {
        var traces = new List<TracedPolyline>();
        // The first row is compared against the right edge, so it usually runs right-to-left when
        // its rightmost run ends near that edge.
        double lastX = width - 1;
        int step = Math.Max(1, rowStep);

        for (int y = height - 1; y >= 0; y -= step)
        {
            var spans = GetDarkRunsOnRow(mask, width, y, minRunPixels);
            if (spans.Count == 0)
                continue;

            IntSpan first = spans[0];
            IntSpan last = spans[spans.Count - 1];
            // For example, with width 100 and lastX 99, spans [10..20] and [70..90] give |90-99| =
            // 9 against |10-99| = 89, so the row is reversed. It emits 90.5→70.5 and then
            // 20.5→10.5, leaving lastX at 10.5 for the next row.
            bool reverseRow = Math.Abs(last.End - lastX) < Math.Abs(first.Start - lastX);
            IEnumerable<IntSpan> ordered = reverseRow ? spans.AsEnumerable().Reverse() : spans;
            // Adding 0.5 puts the stroke on the pixel centre line. Run ends likewise get +0.5
            // below.
            double outY = y + 0.5;

            foreach (IntSpan span in ordered)
            {
                Point a;
                Point b;

                if (reverseRow)
                {
                    a = new Point(span.End + 0.5, outY);
                    b = new Point(span.Start + 0.5, outY);
                }
                else
                {
                    a = new Point(span.Start + 0.5, outY);
                    b = new Point(span.End + 0.5, outY);
                }

                traces.Add(new TracedPolyline(false, new List<Point> { a, b }));
                // Updated after every stroke, so the next row's direction depends on where this
                // row finished.
                lastX = b.X;
                if (traces.Count >= stopAfter)
                    return traces;
            }
        }

        return traces;
    }

    /// <summary>
    /// Finds maximal runs of set pixels on row y and drops runs shorter than minRunPixels (at least
    /// 1). Runs separated by a single empty pixel are then joined. Short runs are removed before
    /// joining, so two 1-pixel runs one gap apart vanish even though their merge would be long
    /// enough.
    /// </summary>
    private static List<IntSpan> GetDarkRunsOnRow(bool[] mask, int width, int y, int minRunPixels)
    {
        var spans = new List<IntSpan>();
        int rowStart = y * width;
        int x = 0;
        int run = Math.Max(1, minRunPixels);

        while (x < width)
        {
            // Skips background to the next run start.
            while (x < width && !mask[rowStart + x])
                x++;

            if (x >= width)
                break;

            int startX = x;
            while (x < width && mask[rowStart + x])
                x++;

            int endX = x - 1;
            // For example, row 1101111 with minRunPixels 2 gives runs [0..1] and [3..6]. Both
            // pass, and the merge below joins them into [0..6].
            if (endX - startX + 1 >= run)
                spans.Add(new IntSpan(startX, endX));
        }

        return MergeCloseHorizontalSpans(spans, 1);
    }

    /// <summary>
    /// Joins consecutive spans whose gap of empty pixels is at most maxGapPixels. It relies on
    /// spans being sorted by Start and not overlapping, as GetDarkRunsOnRow produces them. With one
    /// span or none, the input list itself is returned.
    /// </summary>
    private static List<IntSpan> MergeCloseHorizontalSpans(List<IntSpan> spans, int maxGapPixels)
    {
        if (spans.Count <= 1)
            return spans;

        var merged = new List<IntSpan>();
        IntSpan current = spans[0];
        int gap = Math.Max(0, maxGapPixels);

        for (int i = 1; i < spans.Count; i++)
        {
            var next = spans[i];
            // The gap counts empty pixels between spans. For example, current [0..1] and next
            // [3..6] give 3-1-1 = 1, which is within a gap of 1, so they become [0..6].
            if (next.Start - current.End - 1 <= gap)
                current = new IntSpan(current.Start, next.End);
            else
            {
                merged.Add(current);
                current = next;
            }
        }

        merged.Add(current);
        return merged;
    }

    /// <summary>
    /// Keeps open strokes with at least 2 points and length at least 1.5 px, capped at the same
    /// 4000..32000 clamp as the tracer. A 2-pixel run spans Start+0.5 to End+0.5, length 1, and is
    /// dropped; a 3-pixel run has length 2 and is kept. An empty input list is returned as the same
    /// instance.
    /// </summary>
    private static List<TracedPolyline> CleanupFastInternalRasterTraceResults(
        List<TracedPolyline> traces,
        int maxSegments)
    {
        if (traces.Count == 0)
            return traces;

        int safeMax = Math.Clamp(maxSegments, 4000, 32000);

        return traces
            .Where(t => !t.IsClosed && t.Points.Count >= 2 && ComputePolylineLength(t.Points) >= 1.5)
            .Take(safeMax)
            .ToList();
    }

    /// <summary>
    /// Builds an undirected graph of pixel edges: each side of a set pixel that faces a clear pixel
    /// or the image border becomes a segment between two corners. Unused edges are then walked into
    /// loops. Each loop that closes and is large enough is converted to points, resampled,
    /// smoothed, Chaikin-rounded and simplified twice. Results are sorted by descending area.
    /// </summary>
    private static List<TracedPolyline> TraceContours(bool[] mask, int width, int height, int minAreaPixels, double simplifyTolerancePx)
    {
        var adjacency = new Dictionary<LongPoint, List<LongPoint>>();

        void AddSegment(LongPoint a, LongPoint b)
        {
            if (!adjacency.TryGetValue(a, out var list))
            {
                list = new List<LongPoint>();
                adjacency[a] = list;
            }
            if (!adjacency.TryGetValue(b, out var list2))
            {
                list2 = new List<LongPoint>();
                adjacency[b] = list2;
            }

            // Undirected graph. Each vertex is a 2x crossing of the integer raster grid.
            list.Add(b);
            list2.Add(a);
        }

        // Pixel centers are at half-integers. Multiplying by two keeps all edge crossings exact.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!mask[y * width + x])
                    continue;

                if (y == 0 || !mask[(y - 1) * width + x])
                    AddSegment(new LongPoint(x * 2, y * 2), new LongPoint((x + 1) * 2, y * 2));
                if (x == width - 1 || !mask[y * width + x + 1])
                    AddSegment(new LongPoint((x + 1) * 2, y * 2), new LongPoint((x + 1) * 2, (y + 1) * 2));
                if (y == height - 1 || !mask[(y + 1) * width + x])
                    AddSegment(new LongPoint((x + 1) * 2, (y + 1) * 2), new LongPoint(x * 2, (y + 1) * 2));
                if (x == 0 || !mask[y * width + x - 1])
                    AddSegment(new LongPoint(x * 2, (y + 1) * 2), new LongPoint(x * 2, y * 2));
            }
        }

        var used = new HashSet<LongEdge>();
        var result = new List<TracedPolyline>();

        foreach (var kvp in adjacency)
        {
            var start = kvp.Key;
            foreach (var second in kvp.Value)
            {
                var firstEdge = new LongEdge(start, second);
                if (used.Contains(firstEdge))
                    continue;

                var path = new List<LongPoint> { start };
                var prev = start;
                var current = second;
                used.Add(new LongEdge(prev, current));
                path.Add(current);

                // Follows the first unused edge that does not lead straight back. Where two pixels
                // touch diagonally, a corner has four edges, and list order decides which way the
                // walk turns.
                while (!current.Equals(start))
                {
                    var neighbors = adjacency[current];
                    LongPoint? next = null;

                    foreach (var neighbor in neighbors)
                    {
                        if (neighbor.Equals(prev))
                            continue;

                        var e = new LongEdge(current, neighbor);
                        if (used.Contains(e))
                            continue;

                        next = neighbor;
                        break;
                    }

                    // No unused edge leads onward, so the walk is abandoned and the check below
                    // discards the path.
                    if (next == null)
                        break;

                    prev = current;
                    current = next.Value;
                    used.Add(new LongEdge(prev, current));
                    path.Add(current);
                }

                // A single pixel walks start, three corners, start (5 entries) and passes here,
                // but its 1 px² area fails the next test, which needs at least max(4,
                // minAreaPixels).
                if (path.Count < 4 || !path[path.Count - 1].Equals(start))
                    continue;

                var polygon = path.Select(p => new Point(p.X / 2.0, p.Y / 2.0)).ToList();
                if (Math.Abs(ComputePolygonArea(polygon)) < Math.Max(4, minAreaPixels))
                    continue;

                // Denser raster resampling + stronger smoothing produces the smooth
                // woodcut contours instead of a stair-stepped pixel outline.
                var resampled = ResampleClosedPolyline(polygon, 0.75);
                // For example, 150 resampled points get 4 smoothing passes, then 2 more, then 2
                // Chaikin rounds because 150 ≥ 120. A 60-point loop gets 3 passes, then 2, then 1
                // Chaikin round.
                int passes = resampled.Count >= 180 ? 5 : (resampled.Count >= 100 ? 4 : 3);
                var smoothed = SmoothClosedPolyline(resampled, passes);
                smoothed = SmoothClosedPolyline(smoothed, 2);
                smoothed = ChaikinSmoothClosedPolyline(smoothed, resampled.Count >= 120 ? 2 : 1);

                // For example, a tolerance of 1.0 gives 0.42 here and max(0.22, 0.252) = 0.252 for
                // the final pass. A tolerance of 0.08 gives floors of 0.28 and 0.22.
                double conservativeTolerance = Math.Max(0.28, simplifyTolerancePx * 0.42);
                var simplified = SimplifyClosedPolyline(smoothed, conservativeTolerance);
                // Clean once more after simplification so loops stay smooth in CAM.
                simplified = SmoothClosedPolyline(simplified, 1);
                simplified = ChaikinSmoothClosedPolyline(simplified, 1);
                simplified = SimplifyClosedPolyline(simplified, Math.Max(0.22, conservativeTolerance * 0.6));
                // Loops simplified below 3 points are dropped.
                if (simplified.Count >= 3)
                    result.Add(new TracedPolyline(true, simplified));
            }
        }

        return result.OrderByDescending(l => Math.Abs(ComputePolygonArea(l.Points))).ToList();
    }

    /// <summary>
    /// Works on a copy, so the caller's mask is unchanged. The steps are: thin to a one-pixel
    /// skeleton, bridge endpoints 1 px apart (or 2 when minFeaturePixels exceeds 6), prune spurs of
    /// at most min(minFeaturePixels, 10) pixels, walk the skeleton into polylines, and finally join
    /// open ends. The join uses a gap of max(2, 2.5*tolerance) and an angle of 45 degrees; for
    /// example, tolerance 1.0 gives a gap of 2.5.
    /// </summary>
    private static List<TracedPolyline> TraceCenterlines(bool[] originalMask, int width, int height, int minFeaturePixels, double simplifyTolerancePx)
    {
        var mask = originalMask.ToArray();
        ZhangSuenThin(mask, width, height);

        // Full letters like "m" are many strokes in one glyph. Do not aggressively
        // bridge too far here, because doing that makes an m-shaped raster letter
        // join into a U-shaped pseudo-skeleton. Keep gaps tiny for thin text.
        int autoGap = minFeaturePixels <= 6 ? 1 : 2;
        BridgeNearbySkeletonEndpoints(mask, width, height, autoGap);

        // Do not let skeleton pruning remove fine internal text. Short internal
        // lines are exactly what laser users need for eyes, mouth, tiny letters.
        if (minFeaturePixels > 1)
            PruneShortSkeletonBranches(mask, width, height, Math.Min(minFeaturePixels, 10));

        var traces = BuildSkeletonPolylines(mask, width, height, simplifyTolerancePx);

        // Fragment repair belongs in vector space, not raster space.
        return MergeNearbyOpenTraces(traces, Math.Max(2.0, simplifyTolerancePx * 2.5), 45);
    }

    /// <summary>
    /// Thins the mask in place with two alternating subpasses. p2..p9 name the eight neighbours
    /// clockwise from north. A pixel is a deletion candidate when it has 2 to 6 set neighbours,
    /// CountTransitions returns 1, and both subpass-specific triple tests allow it. The outer loop
    /// stops after an iteration with no deletions, or after 42 iterations.
    /// </summary>
    private static void ZhangSuenThin(bool[] mask, int width, int height)
    {
        int iteration = 0;
        bool changed;
        do
        {
            changed = false;
            var toDelete = new List<int>();
            for (int step = 0; step < 2; step++)
            {
                toDelete.Clear();
                // The outer ring of pixels is never examined or removed, which keeps every
                // neighbour read inside the array.
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        int i = y * width + x;
                        if (!mask[i])
                            continue;

                        bool p2 = mask[(y - 1) * width + x];
                        bool p3 = mask[(y - 1) * width + x + 1];
                        bool p4 = mask[y * width + x + 1];
                        bool p5 = mask[(y + 1) * width + x + 1];
                        bool p6 = mask[(y + 1) * width + x];
                        bool p7 = mask[(y + 1) * width + x - 1];
                        bool p8 = mask[y * width + x - 1];
                        bool p9 = mask[(y - 1) * width + x - 1];

                        int neighbors = CountTrue(p2, p3, p4, p5, p6, p7, p8, p9);
                        int transitions = CountTransitions(p2, p3, p4, p5, p6, p7, p8, p9);
                        if (neighbors < 2 || neighbors > 6 || transitions != 1)
                            continue;

                        // Step 0 rejects a pixel whose N, E and S are all set or whose E, S and W
                        // are all set. Step 1 rejects a pixel whose N, E and W are all set or
                        // whose N, S and W are all set.
                        bool c1 = step == 0 ? !(p2 && p4 && p6) : !(p2 && p4 && p8);
                        bool c2 = step == 0 ? !(p4 && p6 && p8) : !(p2 && p6 && p8);
                        if (c1 && c2)
                            toDelete.Add(i);
                    }
                }

                // Deletions are applied only after the whole subpass, so every decision in it sees
                // the same mask.
                if (toDelete.Count > 0)
                {
                    changed = true;
                    foreach (int idx in toDelete)
                        mask[idx] = false;
                }
            }
            iteration++;
        }
        while (changed && iteration < 42);
    }

    /// <summary>
    /// Repeatedly removes short spurs. From each interior endpoint (exactly one neighbour), it
    /// walks through two-neighbour pixels. If it reaches a pixel with more neighbours within
    /// minLength steps, the walked pixels are cleared and the junction pixel is kept. Chains ending
    /// at another endpoint are kept whatever their length. Endpoints are recollected until a full
    /// round removes nothing.
    /// </summary>
    private static void PruneShortSkeletonBranches(bool[] mask, int width, int height, int minLength)
    {
        if (minLength <= 1)
            return;

        bool changed;
        do
        {
            changed = false;
            var endpoints = new List<int>();
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int i = y * width + x;
                    if (!mask[i])
                        continue;

                    int degree = GetSkeletonNeighbors(mask, width, height, x, y).Count;
                    if (degree == 1)
                        endpoints.Add(i);
                }
            }

            foreach (int start in endpoints)
            {
                // An earlier removal in this round may already have cleared this endpoint.
                if (!mask[start])
                    continue;

                var branch = new List<int> { start };
                int current = start;
                int cameFrom = -1;
                bool branchEndsAtJunction = false;

                while (branch.Count <= minLength)
                {
                    int cx = current % width;
                    int cy = current / width;
                    var neighbors = GetSkeletonNeighbors(mask, width, height, cx, cy);
                    if (cameFrom >= 0)
                        neighbors.Remove(cameFrom);

                    // A dead end: this is an isolated segment, not a spur.
                    if (neighbors.Count == 0)
                        break;

                    if (neighbors.Count > 1)
                    {
                        branchEndsAtJunction = true;
                        break;
                    }

                    cameFrom = current;
                    current = neighbors[0];
                    branch.Add(current);

                    // For example, with minLength 5, endpoint E, then a, b, and a junction J with
                    // three neighbours give [E,a,b,J]. J is popped, leaving 3 ≤ 5 pixels, so E, a
                    // and b are cleared.
                    int degree = GetSkeletonNeighbors(mask, width, height, current % width, current / width).Count;
                    if (degree != 2)
                    {
                        branchEndsAtJunction = degree > 1;
                        if (branchEndsAtJunction)
                            branch.RemoveAt(branch.Count - 1);
                        break;
                    }
                }

                // A walk that ran past minLength pixels without meeting a junction leaves the
                // branch in place.
                if (branchEndsAtJunction && branch.Count <= minLength)
                {
                    foreach (int idx in branch)
                        mask[idx] = false;
                    changed = true;
                }
            }
        }
        while (changed);
    }

    /// <summary>
    /// Joins pairs of skeleton endpoints that are at most maxGap apart in Euclidean distance by
    /// drawing a Bresenham line. Each endpoint joins at most one partner, chosen as the nearest
    /// later endpoint in scan order. Endpoints are collected once beforehand, so drawn pixels never
    /// add new candidates. For example, with maxGap 2, ends at (10,10) and (12,11) are √5 ≈ 2.24
    /// apart and stay apart, while ends at (10,10) and (11,11) are 1.41 apart and are joined.
    /// </summary>
    private static void BridgeNearbySkeletonEndpoints(bool[] mask, int width, int height, int maxGap)
    {
        if (maxGap < 1)
            return;

        var endpoints = new List<int>();
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x;
                if (!mask[i])
                    continue;

                if (GetSkeletonNeighbors(mask, width, height, x, y).Count == 1)
                    endpoints.Add(i);
            }
        }

        var used = new bool[mask.Length];
        for (int a = 0; a < endpoints.Count; a++)
        {
            int ia = endpoints[a];
            if (!mask[ia] || used[ia])
                continue;
            int xa = ia % width;
            int ya = ia / width;
            int best = -1;
            double bestDist = double.MaxValue;

            for (int b = a + 1; b < endpoints.Count; b++)
            {
                int ib = endpoints[b];
                if (!mask[ib] || used[ib])
                    continue;
                int xb = ib % width;
                int yb = ib / width;
                double dist = Math.Sqrt(Math.Pow(xa - xb, 2) + Math.Pow(ya - yb, 2));
                // The strict comparison keeps the earlier endpoint when distances tie.
                if (dist > maxGap || dist >= bestDist)
                    continue;
                best = ib;
                bestDist = dist;
            }

            if (best >= 0)
            {
                DrawMaskLine(mask, width, height, xa, ya, best % width, best / width);
                used[ia] = true;
                used[best] = true;
            }
        }
    }

    /// <summary>
    /// Sets every pixel on the Bresenham line between both ends inclusive, skipping any point
    /// outside the grid. err tracks the accumulated offset from the ideal line. For example, (0,0)
    /// to (2,1) sets (0,0), (1,0) and (2,1).
    /// </summary>
    private static void DrawMaskLine(bool[] mask, int width, int height, int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0);
        int dy = Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            if (x0 >= 0 && x0 < width && y0 >= 0 && y0 < height)
                mask[y0 * width + x0] = true;
            if (x0 == x1 && y0 == y1)
                break;
            int e2 = err * 2;
            if (e2 > -dy)
            {
                err -= dy;
                x0 += sx;
            }
            if (e2 < dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }

    /// <summary>
    /// First, pixels without exactly two neighbours act as nodes, and from each node every
    /// neighbour starts an open walk through two-neighbour pixels, recording walked edges. The walk
    /// stops at the next such pixel. A second pass starts at any pixel with an unrecorded edge,
    /// which picks up rings made only of two-neighbour pixels, and emits closed polylines. Points
    /// lie at pixel centres.
    /// </summary>
    private static List<TracedPolyline> BuildSkeletonPolylines(bool[] mask, int width, int height, double simplifyTolerancePx)
    {
        var used = new HashSet<LongEdge>();
        var nodes = new List<LongPoint>();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!mask[y * width + x])
                    continue;
                int degree = GetSkeletonNeighbors(mask, width, height, x, y).Count;
                if (degree != 2)
                    nodes.Add(new LongPoint(x, y));
            }
        }

        var result = new List<TracedPolyline>();
        foreach (var node in nodes)
        {
            int nx = node.X;
            int ny = node.Y;
            foreach (int startIdx in GetSkeletonNeighbors(mask, width, height, nx, ny))
            {
                int sx = startIdx % width;
                int sy = startIdx / width;
                var second = new LongPoint(sx, sy);
                var firstEdge = new LongEdge(node, second);
                if (used.Contains(firstEdge))
                    continue;

                var pts = new List<Point> { new Point(node.X + 0.5, node.Y + 0.5) };
                var prev = node;
                var current = second;
                used.Add(firstEdge);

                while (true)
                {
                    pts.Add(new Point(current.X + 0.5, current.Y + 0.5));
                    int previdx = prev.Y * width + prev.X;
                    var neighbors = GetSkeletonNeighbors(mask, width, height, current.X, current.Y);
                    neighbors.RemoveAll(i => i == previdx);

                    // Stop at both nodes and endpoints. This prevents false ring traces.
                    if (GetSkeletonNeighbors(mask, width, height, current.X, current.Y).Count != 2 || neighbors.Count == 0)
                        break;

                    int next = neighbors[0];
                    var nextPoint = new LongPoint(next % width, next / width);
                    used.Add(new LongEdge(current, nextPoint));
                    prev = current;
                    current = nextPoint;
                }

                // Open chains that simplify below 2 points are dropped.
                var simplified = SimplifyOpenPolyline(pts, simplifyTolerancePx);
                if (simplified.Count >= 2)
                    result.Add(new TracedPolyline(false, simplified));
            }
        }

        // Isolated loops, such as closed internal circle outlines in "e" or "o"-type glyphs.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                if (!mask[i])
                    continue;

                var p = new LongPoint(x, y);
                foreach (int start in GetSkeletonNeighbors(mask, width, height, x, y))
                {
                    var edge = new LongEdge(p, new LongPoint(start % width, start / width));
                    if (used.Contains(edge))
                        continue;

                    var pts = new List<Point> { new Point(p.X + 0.5, p.Y + 0.5) };
                    var prev = p;
                    var current = new LongPoint(start % width, start / width);
                    used.Add(edge);
                    while (true)
                    {
                        pts.Add(new Point(current.X + 0.5, current.Y + 0.5));
                        int previdx = prev.Y * width + prev.X;
                        var neighbors = GetSkeletonNeighbors(mask, width, height, current.X, current.Y);
                        neighbors.RemoveAll(i2 => i2 == previdx);
                        // A dead end: the chain is emitted as traced so far.
                        if (neighbors.Count == 0)
                            break;

                        int next = neighbors[0];
                        var nextPoint = new LongPoint(next % width, next / width);
                        var nextEdge = new LongEdge(current, nextPoint);
                        // Reaching the start closes the ring. The start point is repeated at the
                        // end before simplification.
                        if (nextPoint.Equals(p))
                        {
                            pts.Add(new Point(p.X + 0.5, p.Y + 0.5));
                            used.Add(nextEdge);
                            break;
                        }
                        // Stops on an edge already traced, so a ring is not walked twice.
                        if (used.Contains(nextEdge))
                            break;
                        used.Add(nextEdge);
                        prev = current;
                        current = nextPoint;
                    }

                    var simplified = SimplifyClosedPolyline(pts, simplifyTolerancePx);
                    // Closed results need at least 3 points after simplification.
                    if (simplified.Count >= 3)
                        result.Add(new TracedPolyline(true, simplified));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Copies each open trace's points and passes closed traces through unchanged. It repeatedly
    /// takes the first pair that TryMergeOpenTraces accepts within maxGap and the angle limit,
    /// stores the combined trace in the first slot, removes the second, and rescans from the start.
    /// It ends after a full scan with no merge. The output lists all closed traces before the open
    /// ones, so input order is not kept.
    /// </summary>
    private static List<TracedPolyline> MergeNearbyOpenTraces(List<TracedPolyline> traces, double maxGap, double maxAngleDifferenceDegrees)
    {
        var open = traces.Where(t => !t.IsClosed).Select(t => new TracedPolyline(false, t.Points.ToList())).ToList();
        var closed = traces.Where(t => t.IsClosed).ToList();

        bool merged;
        do
        {
            merged = false;
            // Stopping after one merge keeps indices valid after RemoveAt, at the cost of
            // restarting the pair scan each time.
            for (int i = 0; i < open.Count && !merged; i++)
            {
                for (int j = i + 1; j < open.Count && !merged; j++)
                {
                    if (TryMergeOpenTraces(open[i], open[j], maxGap, maxAngleDifferenceDegrees, out var combined))
                    {
                        open[i] = combined;
                        open.RemoveAt(j);
                        merged = true;
                    }
                }
            }
        }
        while (merged);

        var result = new List<TracedPolyline>();
        result.AddRange(closed);
        result.AddRange(open);
        return result;
    }
}
