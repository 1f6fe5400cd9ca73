/*
 * Converts binary raster masks into vector paths in three ways. BuildContourPaths traces region
 * boundaries and sorts them into outlines and holes by their nesting depth. It then either
 * curve-fits each boundary or approximates it as a polygon and cleans it up. BuildCenterlinePaths
 * turns a one-pixel skeleton, which ToBinaryArray can produce from a Mat, into an 8-neighbour
 * graph and walks chains that continue straight through junctions. BuildFilledRegionPaths splices
 * each outer boundary and its nested loops into a single closed loop, and ScaleToSource maps any
 * result back by per-axis factors. All three builders share private helpers for removing
 * duplicates, resampling, smoothing, simplifying and dropping collinear points.
 */
using OpenCvSharp;

namespace Mitania.ImageTracing;

/// <summary>
/// Every member is static, and the only shared state is the read-only NeighborOffsets table, so the
/// public methods can be called in any order.
/// </summary>
internal static class ImageTraceVectorBuilder
{
    /// <summary>
    /// Returns closed paths for the mask's boundaries. The first count is the raw number of
    /// contours found; the second is the number left after the area, hole, point-count and
    /// largest-contour filters.
    /// </summary>
    public static IReadOnlyList<TracedPath> BuildContourPaths(
        Mat binaryMask,
        ImageTraceMode mode,
        ImageTraceOptions options,
        out int contourCountBeforeFilter,
        out int contourCountAfterFilter)
    {
        // External retrieval returns outer boundaries only, so depth stays 0 and no contour is
        // classed as a hole. Tree retrieval is needed to tell holes from outer boundaries.
        var retrievalMode = options.PreferExternalContourOnly || (mode == ImageTraceMode.Silhouette && !options.KeepHoles)
            ? RetrievalModes.External
            : RetrievalModes.Tree;
        // The three curve-fitting modes get every boundary pixel, which the fit below needs,
        // because it only runs on contours of at least 10 points. Other modes get ApproxSimple's
        // compressed runs.
        var approximationMode = mode == ImageTraceMode.Silhouette || mode == ImageTraceMode.SilhouetteWithDetails || mode == ImageTraceMode.LineArt
            ? ContourApproximationModes.ApproxNone
            : ContourApproximationModes.ApproxSimple;

        // FindContours works on a clone, so the caller's mask is not the image handed to it.
        using var clone = binaryMask.Clone();
        Cv2.FindContours(clone, out var contourPoints, out var hierarchy, retrievalMode, approximationMode);

        // This counts every contour returned, including holes and tiny specks that are dropped
        // below.
        contourCountBeforeFilter = contourPoints.Length;

        var contourCandidates = new List<ContourCandidate>(contourPoints.Length);
        for (var contourIndex = 0; contourIndex < contourPoints.Length; contourIndex++)
        {
            var contour = contourPoints[contourIndex];
            // Depth is the number of parent links. An outer boundary is 0, a hole in it is 1, and
            // an island inside that hole is 2, so odd depth means hole.
            var depth = retrievalMode == RetrievalModes.Tree
                ? GetHierarchyDepth(contourIndex, hierarchy)
                : 0;
            var isHole = (depth & 1) == 1;
            var area = Math.Abs(Cv2.ContourArea(contour));
            // The floor of 1 means zero or negative options still reject contours of zero area.
            var minimumArea = isHole ? Math.Max(1, options.MinHoleAreaPx) : Math.Max(1, options.MinContourAreaPx);

            if (area < minimumArea)
            {
                continue;
            }

            // Holes are only found under Tree retrieval. For example, SilhouetteWithDetails with
            // KeepHoles off and PreferExternalContourOnly off still finds holes, and they are
            // dropped here.
            if (isHole && !options.KeepHoles)
            {
                continue;
            }

            List<TracePoint> points;
            IReadOnlyList<TraceBezierSegment> bezierSegments = Array.Empty<TraceBezierSegment>();
            var usedCurveFit = false;

            // Curve fitting is tried only in the three outline modes and only on contours with at
            // least 10 pixels. Anything else goes straight to the polygon fallback.
            if ((mode == ImageTraceMode.Silhouette || mode == ImageTraceMode.SilhouetteWithDetails || mode == ImageTraceMode.LineArt) && contour.Length >= 10)
            {
                var raw = contour.Select(point => new TracePoint(point.X, point.Y)).ToList();
                var lowQualityContourMode = options.LowQualityContourMode && mode == ImageTraceMode.Silhouette;
                double smooth;
                double tolerance;
                if (lowQualityContourMode)
                {
                    // Strength is mapped to 0..1. For example, strength 50 gives 0.5, a smoothness
                    // floor of 0.55+0.175=0.725 and a simplify scale of 1.05, so
                    // SimplifyTolerancePx 1 gives tolerance 1.05, within the 0.45..2.0 clamp.
                    var strength = Math.Clamp(options.LowQualityContourStrength, 0, 100) / 100d;
                    smooth = Math.Clamp(Math.Max(options.CurveSmoothness / 100d, 0.55 + (0.35 * strength)), 0d, 0.95);
                    // Scaling by 4/3 happens after the clamp, so the smoothness passed on can
                    // reach about 1.267 here and about 1.067 in the normal branch.
                    smooth *= 1.3333333333333333d;
                    var simplifyScale = 0.9 + (0.3 * strength);
                    tolerance = Math.Clamp(options.SimplifyTolerancePx * simplifyScale, 0.45, 2.0);
                }
                else
                {
                    // With CurveSmoothness 60, smooth is 0.6 and then 0.8. With
                    // SimplifyTolerancePx 1, tolerance is 0.72 for LineArt and 0.64 for the
                    // others, and any value of 1.22 or more clamps to 0.78.
                    smooth = Math.Clamp(options.CurveSmoothness / 100d, 0d, 0.8);
                    smooth *= 1.3333333333333333d;
                    var simplifyScale = mode == ImageTraceMode.LineArt ? 0.72 : 0.64;
                    tolerance = Math.Clamp(options.SimplifyTolerancePx * simplifyScale, 0.12, 0.78);
                }
                // Low-quality mode applies only to Silhouette; every other mode uses the precision
                // tracer.
                var fit = lowQualityContourMode
                    ? LowQualityContourTracer.Trace(
                        raw,
                        Math.Clamp(options.LowQualityContourStrength, 0, 100) / 100d,
                        smooth,
                        tolerance)
                    : PrecisionSplineTracer.Trace(raw, smooth, tolerance);
                // A fit is rejected when it has fewer than two segments, when it has more segments
                // than about 68% of the raw pixel count, or when it has fewer than three points.
                // For example, 100 raw points allow 68 segments, while 12 raw points allow
                // ceil(8.16)=9, raised to the floor of 10.
                var maximumAllowedSegments = Math.Max(10, (int)Math.Ceiling(raw.Count * 0.68));
                if (fit.CurveSegments.Count >= 2 && fit.CurveSegments.Count <= maximumAllowedSegments && fit.Points.Count >= 3)
                {
                    points = fit.Points;
                    bezierSegments = fit.CurveSegments.Select(segment => new TraceBezierSegment(segment.Start, segment.Control1, segment.Control2, segment.End)).ToList();
                    usedCurveFit = true;
                }
                else
                {
                    // An empty list leaves usedCurveFit false, so the polygon fallback below
                    // supplies the points.
                    points = new List<TracePoint>();
                }
            }
            else
            {
                points = new List<TracePoint>();
            }

            if (!usedCurveFit)
            {
            // With SimplifyTolerancePx 1, epsilon is 0.45 for Silhouette, 0.4 for
            // SilhouetteWithDetails, 0.32 for LineArt and 1.0 otherwise. Each mode has its own
            // floor for small tolerances.
            var epsilon = mode switch
            {
                ImageTraceMode.Silhouette => Math.Max(0.1, options.SimplifyTolerancePx * 0.45),
                ImageTraceMode.SilhouetteWithDetails => Math.Max(0.12, options.SimplifyTolerancePx * 0.4),
                ImageTraceMode.LineArt => Math.Max(0.08, options.SimplifyTolerancePx * 0.32),
                _ => Math.Max(0.25, options.SimplifyTolerancePx)
            };
            var approximated = Cv2.ApproxPolyDP(contour, epsilon, true);
            points = approximated.Select(point => new TracePoint(point.X, point.Y)).ToList();
                // Boundary cleanup runs only on the polygon fallback; curve-fit points are used
                // exactly as the tracer returned them.
                points = CleanupContourBoundary(points, options, mode);
            }

            // A contour that ends with fewer than three points cannot form a closed path, so it is
            // skipped and not counted in the after-filter total.
            if (points.Count < 3)
            {
                continue;
            }

            // The root is the outermost ancestor. Under External retrieval every contour is its
            // own root.
            var rootIndex = retrievalMode == RetrievalModes.Tree ? GetHierarchyRoot(contourIndex, hierarchy) : contourIndex;
            // The source index, root and depth are kept beside the path for the selection and
            // ordering steps below. Holes go to "Trace/Holes", non-hole Silhouette paths to
            // "Trace/Cut", and all others to "Trace/Engrave".
            contourCandidates.Add(new ContourCandidate(
                contourIndex,
                rootIndex,
                depth,
                new TracedPath
                {
                    Points = points,
                    BezierSegments = bezierSegments,
                    Closed = true,
                    IsHole = isHole,
                    Semantic = isHole ? PathSemantic.Hole : InferContourSemantic(mode),
                    AreaPx = area,
                    LayerHint = isHole ? "Trace/Holes" : mode == ImageTraceMode.Silhouette ? "Trace/Cut" : "Trace/Engrave",
                    HierarchyDepth = depth
                }));
        }

        // Keeps the largest depth-0 boundary plus every surviving candidate with the same root,
        // which means its own holes and the islands inside them. Other top-level shapes are
        // discarded.
        if (options.PreferLargestContour && contourCandidates.Count > 0)
        {
            var selectedRoot = contourCandidates
                .Where(candidate => candidate.Depth == 0)
                .OrderByDescending(candidate => candidate.Path.AreaPx)
                .FirstOrDefault();

            // No depth-0 candidate can survive when every outer boundary failed the area filter
            // while some holes passed. In that case the list is left unchanged.
            if (selectedRoot is not null)
            {
                var selectedRootIndex = selectedRoot.RootIndex;
                contourCandidates = contourCandidates
                    .Where(candidate => candidate.RootIndex == selectedRootIndex)
                    .ToList();
            }
        }

        var orderedCandidates = contourCandidates.AsEnumerable();
        // Deepest candidates come first, and at equal depth smaller areas come first, so inner
        // holes are emitted before the boundaries that contain them. Otherwise FindContours' own
        // order is kept.
        if (options.OrderHolesFirst)
        {
            orderedCandidates = orderedCandidates
                .OrderByDescending(candidate => candidate.Depth)
                .ThenBy(candidate => candidate.Path.AreaPx);
        }
        else
        {
            orderedCandidates = orderedCandidates.OrderBy(candidate => candidate.SourceIndex);
        }

        var contourPaths = orderedCandidates
            .Select(candidate => candidate.Path)
            .ToList();

        contourCountAfterFilter = contourPaths.Count;
        return contourPaths;
    }

    /// <summary>
    /// Follows Parent links up to the top and counts the steps. An index outside the hierarchy
    /// gives 0, and the safety counter caps the walk at hierarchy.Count steps if the links form a
    /// cycle.
    /// </summary>
    private static int GetHierarchyDepth(int contourIndex, IReadOnlyList<HierarchyIndex> hierarchy)
    {
        var depth = 0;
        var current = contourIndex;
        var safety = 0;
        while (current >= 0 && current < hierarchy.Count && hierarchy[current].Parent >= 0 && safety++ < hierarchy.Count)
        {
            depth++;
            current = hierarchy[current].Parent;
        }

        return depth;
    }

    /// <summary>
    /// Uses the same walk as GetHierarchyDepth but returns the last index reached, which is the
    /// contour with a negative Parent. If the safety cap stops the walk, it returns whatever node
    /// it had reached.
    /// </summary>
    private static int GetHierarchyRoot(int contourIndex, IReadOnlyList<HierarchyIndex> hierarchy)
    {
        var current = contourIndex;
        var safety = 0;
        while (current >= 0 && current < hierarchy.Count && hierarchy[current].Parent >= 0 && safety++ < hierarchy.Count)
        {
            current = hierarchy[current].Parent;
        }

        return current;
    }

    /// <summary>
    /// The skeleton is indexed [y, x] and any nonzero cell is on. branchCount equals the number of
    /// paths returned after the length and point filters.
    /// </summary>
    public static IReadOnlyList<TracedPath> BuildCenterlinePaths(byte[,] skeleton, ImageTraceOptions options, out int branchCount)
    {
        var scanHeight = skeleton.GetLength(0);
        var scanWidth = skeleton.GetLength(1);
        // Only pixels with at least one neighbour become nodes, so isolated single pixels produce
        // no path.
        var adjacency = new Dictionary<(int X, int Y), List<(int X, int Y)>>();

        for (var y = 0; y < scanHeight; y++)
        {
            for (var x = 0; x < scanWidth; x++)
            {
                if (skeleton[y, x] == 0)
                {
                    continue;
                }

                var node = (X: x, Y: y);
                var neighbors = new List<(int X, int Y)>();
                foreach (var offset in NeighborOffsets)
                {
                    var candidateX = x + offset.OffsetX;
                    var candidateY = y + offset.OffsetY;
                    if (candidateX < 0 || candidateY < 0 || candidateX >= scanWidth || candidateY >= scanHeight)
                    {
                        continue;
                    }

                    if (skeleton[candidateY, candidateX] == 0)
                    {
                        continue;
                    }

                    // Keep only single-pixel skeleton branches. Diagonal links are suppressed
                    // when an orthogonal bridge connects the same two strokes, avoiding double edges.
                    if (offset.OffsetX != 0 &&
                        offset.OffsetY != 0 &&
                        (skeleton[y, candidateX] > 0 || skeleton[candidateY, x] > 0))
                    {
                        continue;
                    }

                    // For example, with (5,5), (6,5) and (6,6) set, (5,5) links only to (6,5) and
                    // (6,5) links to (6,6). The corner becomes one chain instead of a triangle,
                    // and the check is symmetric for both ends of the diagonal.
                    neighbors.Add((candidateX, candidateY));
                }

                if (neighbors.Count > 0)
                {
                    adjacency[node] = neighbors;
                }
            }
        }

        // Edges are keyed without direction. The set is shared by both passes, so each skeleton
        // edge is walked into at most one path, including edges whose path is later dropped.
        var visitedEdges = new HashSet<string>(StringComparer.Ordinal);
        var paths = new List<TracedPath>();
        // Maps "node reached from neighbour" to the neighbour the walk should go on to. Nodes and
        // directions without an entry end a walk.
        var continuationPairs = BuildContinuationPairs(adjacency);

        // Skips any edge whose start node would simply continue the same chain from that edge. As
        // a result, the first pass starts walks only at chain ends, at unpaired junction branches
        // and at endpoints.
        foreach (var start in adjacency.Keys)
        {
            foreach (var next in adjacency[start])
            {
                if (continuationPairs.ContainsKey(DirectedEdgeKey(start, next)))
                {
                    continue;
                }

                var edgeKey = EdgeKey(start, next);
                if (visitedEdges.Contains(edgeKey))
                {
                    continue;
                }

                AddContinuationAwarePath(start, next, continuationPairs, visitedEdges, options, paths);
            }
        }

        // Picks up edges left unvisited after the first pass, such as a ring in which every node
        // has a continuation, so no start qualified earlier.
        foreach (var start in adjacency.Keys)
        {
            foreach (var next in adjacency[start])
            {
                if (visitedEdges.Contains(EdgeKey(start, next)))
                {
                    continue;
                }

                AddContinuationAwarePath(start, next, continuationPairs, visitedEdges, options, paths);
            }
        }

        branchCount = paths.Count;
        return paths;
    }

    /// <summary>
    /// Walks one chain and applies the point-count check, cleanup and branch-length filter, then
    /// appends the path. The chain's edges stay marked as visited even when the path is rejected.
    /// </summary>
    private static void AddContinuationAwarePath(
        (int X, int Y) start,
        (int X, int Y) next,
        IReadOnlyDictionary<string, (int X, int Y)> continuationPairs,
        ISet<string> visitedEdges,
        ImageTraceOptions options,
        ICollection<TracedPath> paths)
    {
        var points = WalkContinuationAwarePath(start, next, continuationPairs, visitedEdges, out var closed);
        // Closed loops need three points and open branches need two. The same minimum is checked
        // again after cleanup.
        var minimumPoints = closed ? 3 : 2;
        if (points.Count < minimumPoints)
        {
            return;
        }

        var tracePoints = points.Select(point => new TracePoint(point.X, point.Y)).ToList();
        tracePoints = CleanupCenterline(tracePoints, options, closed);
        if (tracePoints.Count < minimumPoints)
        {
            return;
        }

        // Only open branches are length-filtered, and the length is measured on the cleaned
        // points. Closed loops are kept at any length.
        if (!closed && PolylineLength(tracePoints) < options.MinBranchLengthPx)
        {
            return;
        }

        paths.Add(new TracedPath
        {
            Points = tracePoints,
            Closed = closed,
            IsHole = false,
            Semantic = PathSemantic.Centerline,
            AreaPx = 0,
            LayerHint = "Trace/Centerline"
        });
    }

    /// <summary>
    /// A node with two neighbours always pairs them, and an endpoint pairs nothing. At junctions of
    /// three or more, two branches are paired only when each is the other's straightest partner by
    /// a clear margin.
    /// </summary>
    private static Dictionary<string, (int X, int Y)> BuildContinuationPairs(
        IReadOnlyDictionary<(int X, int Y), List<(int X, int Y)>> adjacency)
    {
        var pairs = new Dictionary<string, (int X, int Y)>(StringComparer.Ordinal);

        foreach (var (node, neighbors) in adjacency)
        {
            if (neighbors.Count == 2)
            {
                PairContinuation(pairs, node, neighbors[0], neighbors[1]);
                continue;
            }

            if (neighbors.Count < 3)
            {
                continue;
            }

            // Each direction points from the junction toward a pixel up to a few steps down that
            // branch, which is steadier than the single first pixel.
            var directions = neighbors
                .Select(neighbor => EstimateOutgoingDirection(node, neighbor, adjacency))
                .ToList();

            var dot = new double[neighbors.Count, neighbors.Count];
            var bestPartner = new int[neighbors.Count];
            var bestDot = new double[neighbors.Count];
            var secondBestDot = new double[neighbors.Count];
            Array.Fill(bestPartner, -1);
            Array.Fill(bestDot, double.NegativeInfinity);
            Array.Fill(secondBestDot, double.NegativeInfinity);

            for (var first = 0; first < neighbors.Count; first++)
            {
                for (var second = first + 1; second < neighbors.Count; second++)
                {
                    // This is the negated dot product of unit directions: 1 means the branches
                    // leave in exactly opposite directions (a straight pass-through), 0 means
                    // perpendicular, and -1 means the same direction. A zero direction scores 0
                    // with everything.
                    var value = -((directions[first].DX * directions[second].DX) + (directions[first].DY * directions[second].DY));
                    dot[first, second] = value;
                    dot[second, first] = value;
                }
            }

            for (var first = 0; first < neighbors.Count; first++)
            {
                for (var second = 0; second < neighbors.Count; second++)
                {
                    if (first == second)
                    {
                        continue;
                    }

                    var value = dot[first, second];
                    // Records, for each branch, its best score with the partner that gave it, and
                    // its second-best score, which is used as the ambiguity margin.
                    if (value > bestDot[first])
                    {
                        secondBestDot[first] = bestDot[first];
                        bestDot[first] = value;
                        bestPartner[first] = second;
                    }
                    else if (value > secondBestDot[first])
                    {
                        secondBestDot[first] = value;
                    }
                }
            }

            for (var first = 0; first < neighbors.Count; first++)
            {
                var second = bestPartner[first];
                // Only mutual best partners are paired, and each pair is handled once, from its
                // lower index.
                if (second <= first || bestPartner[second] != first)
                {
                    continue;
                }

                var bestAlternative = Math.Max(secondBestDot[first], secondBestDot[second]);
                // A score of 0.74 allows about 42 degrees of bend from straight. For example, at a
                // T with left (-1,0), right (1,0) and down (0,1), left-right scores 1 and the
                // others 0, so the margin is 1 and they pair while down stays a separate branch. A
                // symmetric Y scores 0.5 on every pair and pairs nothing.
                if (bestDot[first] < 0.74 || bestDot[first] - bestAlternative < 0.06)
                {
                    continue;
                }

                PairContinuation(pairs, node, neighbors[first], neighbors[second]);
            }
        }

        return pairs;
    }

    /// <summary>
    /// Writes both directions, so arriving from first continues to second and arriving from second
    /// continues to first.
    /// </summary>
    private static void PairContinuation(
        IDictionary<string, (int X, int Y)> pairs,
        (int X, int Y) node,
        (int X, int Y) first,
        (int X, int Y) second)
    {
        pairs[DirectedEdgeKey(node, first)] = second;
        pairs[DirectedEdgeKey(node, second)] = first;
    }

    /// <summary>
    /// Follows the branch from first through nodes with two neighbours, stopping at an end or
    /// junction or after at most five moves past first. It returns the unit vector from node to the
    /// last node reached, or (0,0) if that node coincides with node, as on a tiny ring.
    /// </summary>
    private static (double DX, double DY) EstimateOutgoingDirection(
        (int X, int Y) node,
        (int X, int Y) first,
        IReadOnlyDictionary<(int X, int Y), List<(int X, int Y)>> adjacency)
    {
        var previous = node;
        var current = first;
        var farthest = first;
        const int steps = 6;

        for (var step = 0; step < steps; step++)
        {
            farthest = current;
            if (!adjacency.TryGetValue(current, out var neighbors) || neighbors is null || neighbors.Count != 2)
            {
                break;
            }

            // At a node with two neighbours, the next step is whichever neighbour is not the one
            // just left.
            var next = neighbors[0] == previous ? neighbors[1] : neighbors[0];
            previous = current;
            current = next;
        }

        var dx = farthest.X - node.X;
        var dy = farthest.Y - node.Y;
        var magnitude = Math.Sqrt(dx * dx + dy * dy);
        return magnitude < 0.0001 ? (0, 0) : (dx / magnitude, dy / magnitude);
    }

    /// <summary>
    /// Builds a chain from the edge start→next by repeatedly looking up where to go after arriving
    /// at current from previous. It stops when there is no continuation, when the next edge is
    /// already visited, or when it returns to start, in which case closed is set and start is not
    /// appended twice.
    /// </summary>
    private static List<(int X, int Y)> WalkContinuationAwarePath(
        (int X, int Y) start,
        (int X, int Y) next,
        IReadOnlyDictionary<string, (int X, int Y)> continuationPairs,
        ISet<string> visitedEdges,
        out bool closed)
    {
        var points = new List<(int X, int Y)> { start, next };
        visitedEdges.Add(EdgeKey(start, next));
        closed = false;

        var previous = start;
        var current = next;
        var safety = 0;

        // The step cap bounds the walk even if the continuation map were to keep producing
        // unvisited edges.
        while (safety++ < 1_000_000)
        {
            if (!continuationPairs.TryGetValue(DirectedEdgeKey(current, previous), out var continuation))
            {
                break;
            }

            var edgeKey = EdgeKey(current, continuation);
            // The return-to-start test comes before the visited test, so a loop closing on its own
            // first point is reported as closed. A walk that meets an earlier point in the middle
            // of the chain stops as an open path.
            if (continuation == start)
            {
                visitedEdges.Add(edgeKey);
                closed = true;
                break;
            }

            if (visitedEdges.Contains(edgeKey))
            {
                break;
            }

            visitedEdges.Add(edgeKey);
            points.Add(continuation);
            previous = current;
            current = continuation;
        }

        return points;
    }

    /// <summary>
    /// Traces every boundary of a filled mask at full point density. Holes are always kept here,
    /// regardless of KeepHoles. Each outer boundary is then merged with its nested loops into one
    /// path, and the results are sorted largest first. The after count is the number of merged
    /// groups.
    /// </summary>
    public static IReadOnlyList<TracedPath> BuildFilledRegionPaths(
        Mat filledMask,
        ImageTraceOptions options,
        out int contourCountBeforeFilter,
        out int contourCountAfterFilter)
    {
        using var clone = filledMask.Clone();
        Cv2.FindContours(clone, out var contourPoints, out var hierarchy, RetrievalModes.Tree, ContourApproximationModes.ApproxNone);
        contourCountBeforeFilter = contourPoints.Length;

        var paths = new List<TracedPath>(contourPoints.Length);
        // The area floors are stricter than in BuildContourPaths: 4 pixels for boundaries and 2
        // for holes.
        var minimumContourArea = Math.Max(4, options.MinContourAreaPx);
        var minimumHoleArea = Math.Max(2, options.MinHoleAreaPx);

        for (var contourIndex = 0; contourIndex < contourPoints.Length; contourIndex++)
        {
            var contour = contourPoints[contourIndex];
            var depth = GetHierarchyDepth(contourIndex, hierarchy);
            var isHole = (depth & 1) == 1;
            var area = Math.Abs(Cv2.ContourArea(contour));
            var minimumArea = isHole ? minimumHoleArea : minimumContourArea;

            if (area < minimumArea)
            {
                continue;
            }

            // A small epsilon keeps fill boundaries close to the pixels. SimplifyTolerancePx 1
            // gives 0.1, and any value of 0.6 or less uses the 0.06 floor.
            var epsilon = Math.Max(0.06, options.SimplifyTolerancePx * 0.1);
            var approximated = Cv2.ApproxPolyDP(contour, epsilon, true);
            var points = approximated.Select(point => new TracePoint(point.X, point.Y)).ToList();
            points = CleanupFilledBoundary(points, options);
            if (points.Count < 3)
            {
                continue;
            }

            // The root index becomes the group id, so an outer boundary, its holes and the islands
            // inside those holes share one id.
            var rootIndex = GetHierarchyRoot(contourIndex, hierarchy);

            paths.Add(new TracedPath
            {
                Points = points,
                Closed = true,
                IsHole = isHole,
                Semantic = PathSemantic.FilledRegion,
                AreaPx = area,
                LayerHint = "Trace/CenterlineFill",
                HierarchyDepth = depth,
                FillGroupId = rootIndex
            });
        }

        // Each group is flattened into a single loop, and only results whose IsValid is true are
        // kept.
        var groupedPaths = paths
            .GroupBy(path => path.FillGroupId)
            .Select(FlattenFilledRegionGroup)
            .Where(path => path.IsValid)
            .OrderByDescending(path => path.AreaPx)
            .ToList();

        contourCountAfterFilter = groupedPaths.Count;
        return groupedPaths;
    }

    /// <summary>
    /// Sorting by depth and then by area makes the first item the outer boundary when it survived
    /// filtering, or otherwise the shallowest, largest loop. Every other loop is spliced into it.
    /// The merged path reports only that first loop's area and is never marked as a hole.
    /// </summary>
    private static TracedPath FlattenFilledRegionGroup(IGrouping<int, TracedPath> group)
    {
        var ordered = group
            .OrderBy(path => path.HierarchyDepth)
            .ThenByDescending(path => path.AreaPx)
            .ToList();
        var root = ordered[0];
        var points = root.Points.ToList();

        foreach (var candidate in ordered.Skip(1))
        {
            points = SpliceClosedLoop(points, candidate.Points);
        }

        return new TracedPath
        {
            Points = points,
            Closed = true,
            IsHole = false,
            Semantic = PathSemantic.FilledRegion,
            AreaPx = root.AreaPx,
            LayerHint = "Trace/CenterlineFill",
            HierarchyDepth = 0,
            FillGroupId = group.Key
        };
    }

    /// <summary>
    /// Finds the closest pair of vertices by checking every pair, then inserts the whole inserted
    /// loop there, with a bridge out to it and back. For example, host A,B,C,D with loop P,Q,R and
    /// closest pair B–Q gives A,B,Q,R,P,Q,B,C,D. If either side has fewer than three points, a copy
    /// of the host is returned and the loop is dropped.
    /// </summary>
    private static List<TracePoint> SpliceClosedLoop(
        IReadOnlyList<TracePoint> host,
        IReadOnlyList<TracePoint> insertedLoop)
    {
        if (host.Count < 3 || insertedLoop.Count < 3)
        {
            return host.ToList();
        }

        var hostIndex = 0;
        var insertedIndex = 0;
        var bestDistance = double.MaxValue;
        for (var hostCandidate = 0; hostCandidate < host.Count; hostCandidate++)
        {
            for (var insertedCandidate = 0; insertedCandidate < insertedLoop.Count; insertedCandidate++)
            {
                var distance = Distance(host[hostCandidate], insertedLoop[insertedCandidate]);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    hostIndex = hostCandidate;
                    insertedIndex = insertedCandidate;
                }
            }
        }

        // The result grows by the loop's length plus two: the repeated loop entry point and the
        // repeated host point.
        var result = new List<TracePoint>(host.Count + insertedLoop.Count + 3);
        result.AddRange(host.Take(hostIndex + 1));
        result.Add(insertedLoop[insertedIndex]);

        for (var step = 1; step < insertedLoop.Count; step++)
        {
            result.Add(insertedLoop[(insertedIndex + step) % insertedLoop.Count]);
        }

        result.Add(insertedLoop[insertedIndex]);
        result.Add(host[hostIndex]);
        result.AddRange(host.Skip(hostIndex + 1));
        return result;
    }

    /// <summary>
    /// Produces the [y, x] array that BuildCenterlinePaths expects. Each element is read as a byte,
    /// and any nonzero value becomes 1.
    /// </summary>
    public static byte[,] ToBinaryArray(Mat binaryMask)
    {
        var height = binaryMask.Rows;
        var width = binaryMask.Cols;
        var result = new byte[height, width];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                result[y, x] = binaryMask.At<byte>(y, x) > 0 ? (byte)1 : (byte)0;
            }
        }

        return result;
    }

    /// <summary>
    /// When both factors are within 0.0001 of 1, the same list instance is returned. Otherwise new
    /// paths are built with every point and Bézier control point scaled. Area scales by the product
    /// of the factors, so scaling both axes by 2 multiplies AreaPx by 4.
    /// </summary>
    public static IReadOnlyList<TracedPath> ScaleToSource(IReadOnlyList<TracedPath> paths, double scaleX, double scaleY)
    {
        if (Math.Abs(scaleX - 1) < 0.0001 && Math.Abs(scaleY - 1) < 0.0001)
        {
            return paths;
        }

        return paths.Select(path => new TracedPath
        {
            Closed = path.Closed,
            IsHole = path.IsHole,
            Semantic = path.Semantic,
            AreaPx = path.AreaPx * scaleX * scaleY,
            LayerHint = path.LayerHint,
            HierarchyDepth = path.HierarchyDepth,
            FillGroupId = path.FillGroupId,
            Points = path.Points.Select(point => new TracePoint(point.X * scaleX, point.Y * scaleY)).ToList(),
            BezierSegments = path.BezierSegments
                .Select(segment => new TraceBezierSegment(
                    new TracePoint(segment.Start.X * scaleX, segment.Start.Y * scaleY),
                    new TracePoint(segment.Control1.X * scaleX, segment.Control1.Y * scaleY),
                    new TracePoint(segment.Control2.X * scaleX, segment.Control2.Y * scaleY),
                    new TracePoint(segment.End.X * scaleX, segment.End.Y * scaleY)))
                .ToList()
        }).ToList();
    }

    /// <summary>
    /// Modes without an outline or detail mapping fall back to the centerline semantic.
    /// </summary>
    private static PathSemantic InferContourSemantic(ImageTraceMode mode)
    {
        return mode switch
        {
            ImageTraceMode.Silhouette => PathSemantic.Outline,
            ImageTraceMode.SilhouetteWithDetails => PathSemantic.Detail,
            ImageTraceMode.LineArt => PathSemantic.Detail,
            _ => PathSemantic.Centerline
        };
    }

    /// <summary>
    /// Greedily keeps points at least MinPointSpacingPx apart (never less than 0.25) from the last
    /// kept point. A closed path also drops its last point if it lies near the first. It then runs
    /// at least one 1-2-1 smoothing pass when there are enough points.
    /// </summary>
    private static List<TracePoint> CleanupPolyline(List<TracePoint> points, ImageTraceOptions options, bool closed)
    {
        if (points.Count == 0)
        {
            return points;
        }

        var filtered = new List<TracePoint>(points.Count);
        TracePoint? lastKept = null;

        foreach (var point in points)
        {
            if (lastKept is null || Distance(lastKept.Value, point) >= Math.Max(0.25, options.MinPointSpacingPx))
            {
                filtered.Add(point);
                lastKept = point;
            }
        }

        if (closed && filtered.Count >= 2 && Distance(filtered[0], filtered[^1]) < Math.Max(0.25, options.MinPointSpacingPx))
        {
            filtered.RemoveAt(filtered.Count - 1);
        }

        if (options.SmoothPolylines && filtered.Count >= (closed ? 4 : 3))
        {
            for (var pass = 0; pass < Math.Max(1, options.SmoothPasses); pass++)
            {
                filtered = closed ? SmoothClosed(filtered) : SmoothOpen(filtered);
            }
        }

        return filtered;
    }

    /// <summary>
    /// The pipeline is: remove near-duplicates, then (if smoothing is on) resample, run adaptive
    /// smoothing passes and one Taubin pass, then simplify and remove nearly collinear vertices.
    /// Inputs under four points use the simpler CleanupPolyline, and a result under three points
    /// falls back to the input.
    /// </summary>
    private static List<TracePoint> CleanupContourBoundary(
        List<TracePoint> points,
        ImageTraceOptions options,
        ImageTraceMode mode)
    {
        if (points.Count < 4)
        {
            return CleanupPolyline(points, options, closed: true);
        }

        // With MinPointSpacingPx 1, the duplicate distance is 0.8 for Silhouette, 0.7 for
        // SilhouetteWithDetails, 0.48 for LineArt and 1.0 otherwise. The clamps keep large spacing
        // options from erasing detail.
        var minimumDuplicateDistance = mode switch
        {
            ImageTraceMode.Silhouette => Math.Clamp(Math.Max(0.3, options.MinPointSpacingPx * 0.8), 0.3, 0.9),
            ImageTraceMode.SilhouetteWithDetails => Math.Clamp(Math.Max(0.26, options.MinPointSpacingPx * 0.7), 0.26, 0.78),
            ImageTraceMode.LineArt => Math.Clamp(Math.Max(0.16, options.MinPointSpacingPx * 0.48), 0.16, 0.52),
            _ => Math.Max(0.25, options.MinPointSpacingPx)
        };
        var filtered = RemoveNearDuplicates(points, minimumDuplicateDistance, closed: true);
        if (filtered.Count < 4)
        {
            return filtered;
        }

        if (options.SmoothPolylines)
        {
            // With MinPointSpacingPx 1, the resample spacing is 0.96, 0.86, 0.58 or 1.0 by mode.
            // Even spacing is needed because the adaptive smoother works on neighbour indices, not
            // distances.
            var resampleSpacing = mode switch
            {
                // Keep that slight low-stepping while preserving a softer outline.
                ImageTraceMode.Silhouette => Math.Clamp(Math.Max(0.46, options.MinPointSpacingPx * 0.96), 0.46, 1.18),
                ImageTraceMode.SilhouetteWithDetails => Math.Clamp(Math.Max(0.4, options.MinPointSpacingPx * 0.86), 0.4, 1.0),
                ImageTraceMode.LineArt => Math.Clamp(Math.Max(0.24, options.MinPointSpacingPx * 0.58), 0.24, 0.68),
                _ => Math.Clamp(Math.Max(0.44, options.MinPointSpacingPx), 0.44, 1.2)
            };
            filtered = ResampleCenterline(filtered, true, resampleSpacing);

            // SmoothPasses 1 gives 2 passes in each outline mode. SmoothPasses 5 gives 4 for
            // Silhouette and LineArt but only 3 for SilhouetteWithDetails.
            var passes = mode switch
            {
                ImageTraceMode.Silhouette => Math.Clamp(options.SmoothPasses + 1, 2, 4),
                // One extra pass keeps mechanical detail, with reduced self-intersection risk.
                ImageTraceMode.SilhouetteWithDetails => Math.Clamp(options.SmoothPasses + 1, 2, 3),
                ImageTraceMode.LineArt => Math.Clamp(options.SmoothPasses + 1, 2, 4),
                _ => Math.Max(1, options.SmoothPasses)
            };
            for (var pass = 0; pass < passes; pass++)
            {
                filtered = SmoothClosedContourAdaptive(filtered, mode);
            }

            // The mu step pushes back almost as far as the lambda step pulled in, which limits how
            // far the loop shrinks after the adaptive passes.
            filtered = TaubinSmoothClosed(filtered, lambda: 0.20, mu: -0.19);
        }

        // With SimplifyTolerancePx 1, the tolerance is 0.72, 0.58, 0.28 or 1.0 by mode.
        var simplifyTolerance = mode switch
        {
            // Keep the silhouette rounded without forcing a large simplification.
            ImageTraceMode.Silhouette => Math.Max(0.18, options.SimplifyTolerancePx * 0.72),
            // Keep tighter detail fidelity while still enabling softer transitions.
            ImageTraceMode.SilhouetteWithDetails => Math.Max(0.15, options.SimplifyTolerancePx * 0.58),
            ImageTraceMode.LineArt => Math.Max(0.06, options.SimplifyTolerancePx * 0.28),
            _ => Math.Max(0.2, options.SimplifyTolerancePx)
        };
        filtered = SimplifyClosed(filtered, simplifyTolerance);
        // A vertex is dropped when its turn is no more than this many degrees. For example,
        // Silhouette removes vertices that bend by 0.95 degrees or less.
        filtered = RemoveNearlyCollinear(filtered, closed: true, angleToleranceDegrees: mode switch
        {
            ImageTraceMode.LineArt => 0.88,
            ImageTraceMode.Silhouette => 0.95,
            _ => 0.72
        });
        // If simplification leaves fewer than three points, the original input points are returned
        // unchanged.
        if (filtered.Count < 3)
        {
            return points;
        }

        return filtered;
    }

    /// <summary>
    /// Follows the same sequence as the contour cleanup, with centerline thresholds: duplicates
    /// under 0.45, resampling at 0.62 to 1.15, two or three adaptive smoothing passes, a simplify
    /// tolerance of at least 0.22, and a 0.85 degree collinear limit. Resampling here happens
    /// whether or not smoothing is on.
    /// </summary>
    private static List<TracePoint> CleanupCenterline(List<TracePoint> points, ImageTraceOptions options, bool closed)
    {
        if (points.Count < (closed ? 4 : 3))
        {
            return CleanupPolyline(points, options, closed);
        }

        var duplicateDistance = Math.Max(0.45, options.MinPointSpacingPx * 0.7);
        var filtered = RemoveNearDuplicates(points, duplicateDistance, closed);
        if (filtered.Count < (closed ? 4 : 3))
        {
            return filtered;
        }

        var resampleSpacing = Math.Clamp(Math.Max(0.62, options.MinPointSpacingPx * 0.78), 0.62, 1.15);
        filtered = ResampleCenterline(filtered, closed, resampleSpacing);

        if (options.SmoothPolylines)
        {
            var passes = Math.Clamp(options.SmoothPasses + 1, 2, 3);
            for (var pass = 0; pass < passes; pass++)
            {
                filtered = SmoothCenterlineAdaptive(filtered, closed);
            }
        }

        var simplifyTolerance = Math.Max(0.22, options.SimplifyTolerancePx * 0.54);
        filtered = closed
            ? SimplifyClosed(filtered, simplifyTolerance)
            : SimplifyOpen(filtered, simplifyTolerance);
        filtered = RemoveNearlyCollinear(filtered, closed, angleToleranceDegrees: 0.85);
        if (filtered.Count < (closed ? 3 : 2))
        {
            return points;
        }

        return filtered;
    }

    /// <summary>
    /// Replaces the polyline with points evenly spaced by arc length. For example, an open line of
    /// length 10 with spacing 3 gives 4 segments of 2.5, sampled at 0, 2.5, 5, 7.5 and 10. A closed
    /// loop of length 10 gives the four points at 0 to 7.5 without repeating the start.
    /// </summary>
    private static List<TracePoint> ResampleCenterline(
        IReadOnlyList<TracePoint> points,
        bool closed,
        double spacing)
    {
        var minimumPoints = closed ? 3 : 2;
        if (points.Count < minimumPoints || spacing <= 0.05)
        {
            // Too few points or a spacing of 0.05 or less returns an unchanged copy.
            return points.ToList();
        }

        var source = points.ToList();
        if (closed)
        {
            // Appending the first point makes the closing segment part of the measured length.
            source.Add(source[0]);
        }

        var cumulative = new double[source.Count];
        for (var index = 1; index < source.Count; index++)
        {
            cumulative[index] = cumulative[index - 1] + Distance(source[index - 1], source[index]);
        }

        var totalLength = cumulative[^1];
        // A path shorter than spacing times the minimum point count is returned as is, so tiny
        // loops are not collapsed to near-duplicate samples.
        if (totalLength < spacing * minimumPoints)
        {
            return points.ToList();
        }

        var segmentCount = Math.Max(closed ? minimumPoints : 1, (int)Math.Ceiling(totalLength / spacing));
        var targetCount = closed ? segmentCount : segmentCount + 1;
        var sampleSpacing = totalLength / segmentCount;
        var result = new List<TracePoint>(targetCount);
        var sourceIndex = 1;

        for (var targetIndex = 0; targetIndex < targetCount; targetIndex++)
        {
            var target = closed ? targetIndex * sampleSpacing : Math.Min(totalLength, targetIndex * sampleSpacing);
            // Targets only increase, so the source segment pointer only moves forward and the
            // whole pass stays linear.
            while (sourceIndex < cumulative.Length - 1 && cumulative[sourceIndex] < target)
            {
                sourceIndex++;
            }

            var start = cumulative[sourceIndex - 1];
            var end = cumulative[sourceIndex];
            // The 0.000001 floor stops zero-length source segments from dividing by zero.
            var segmentLength = Math.Max(0.000001, end - start);
            var t = Math.Clamp((target - start) / segmentLength, 0, 1);
            var a = source[sourceIndex - 1];
            var b = source[sourceIndex];
            result.Add(new TracePoint(
                a.X + ((b.X - a.X) * t),
                a.Y + ((b.Y - a.Y) * t)));
        }

        if (!closed && result.Count > 0)
        {
            // The last open sample is pinned to the exact source end point, so branch endpoints do
            // not drift.
            result[^1] = source[^1];
        }

        return result;
    }

    /// <summary>
    /// Applies 1-4-6-4-1 weights (summing to 16) over the points two either side. A point is left
    /// unchanged when the direction from two back to it and from it to two ahead turns by 76
    /// degrees or more, as at a right-angle corner. Open paths keep their first two and last two
    /// points.
    /// </summary>
    private static List<TracePoint> SmoothCenterlineAdaptive(IReadOnlyList<TracePoint> points, bool closed)
    {
        var minimumPoints = closed ? 7 : 6;
        if (points.Count < minimumPoints)
        {
            // Short paths fall back to the simpler 1-2-1 smoothing.
            return closed ? SmoothClosed(points.ToList()) : SmoothOpen(points.ToList());
        }

        var result = new List<TracePoint>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            if (!closed && (index < 2 || index >= points.Count - 2))
            {
                result.Add(points[index]);
                continue;
            }

            var west = points[WrapTraceIndex(index - 2, points.Count, closed)];
            var near = points[WrapTraceIndex(index - 1, points.Count, closed)];
            var current = points[index];
            var east = points[WrapTraceIndex(index + 1, points.Count, closed)];
            var farEast = points[WrapTraceIndex(index + 2, points.Count, closed)];

            var inX = current.X - west.X;
            var inY = current.Y - west.Y;
            var outX = farEast.X - current.X;
            var outY = farEast.Y - current.Y;
            var inLength = Math.Sqrt((inX * inX) + (inY * inY));
            var outLength = Math.Sqrt((outX * outX) + (outY * outY));
            var directionDelta = 0d;
            if (inLength > 0.0001 && outLength > 0.0001)
            {
                var dot = ((inX * outX) + (inY * outY)) / (inLength * outLength);
                directionDelta = Math.Acos(Math.Clamp(dot, -1, 1)) * 180 / Math.PI;
            }

            if (directionDelta >= 76)
            {
                // Preserve sharper geometric features.
                result.Add(current);
                continue;
            }

            result.Add(new TracePoint(
                ((west.X + farEast.X) + (4 * (near.X + east.X)) + (6 * current.X)) / 16,
                ((west.Y + farEast.Y) + (4 * (near.Y + east.Y)) + (6 * current.Y)) / 16));
        }

        return result;
    }

    /// <summary>
    /// Uses the same 1-4-6-4-1 weights, but the outer taps sit three points away. The corner
    /// threshold depends on the mode: 56 degrees for Silhouette, 80 for LineArt and 62 otherwise.
    /// </summary>
    private static List<TracePoint> SmoothClosedContourAdaptive(IReadOnlyList<TracePoint> points, ImageTraceMode mode)
    {
        if (points.Count < 7)
        {
            return SmoothClosed(points.ToList());
        }

        var directionThreshold = mode switch
        {
            ImageTraceMode.Silhouette => 56d,
            ImageTraceMode.SilhouetteWithDetails => 62d,
            ImageTraceMode.LineArt => 80d,
            _ => 62d
        };

        var result = new List<TracePoint>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            var west = points[WrapTraceIndex(index - 3, points.Count, closed: true)];
            var near = points[WrapTraceIndex(index - 1, points.Count, closed: true)];
            var current = points[index];
            var east = points[WrapTraceIndex(index + 1, points.Count, closed: true)];
            var farEast = points[WrapTraceIndex(index + 3, points.Count, closed: true)];

            var inX = current.X - west.X;
            var inY = current.Y - west.Y;
            var outX = farEast.X - current.X;
            var outY = farEast.Y - current.Y;
            var inLength = Math.Sqrt((inX * inX) + (inY * inY));
            var outLength = Math.Sqrt((outX * outX) + (outY * outY));
            var directionDelta = 0d;
            if (inLength > 0.0001 && outLength > 0.0001)
            {
                var dot = ((inX * outX) + (inY * outY)) / (inLength * outLength);
                directionDelta = Math.Acos(Math.Clamp(dot, -1, 1)) * 180 / Math.PI;
            }

            if (directionDelta >= directionThreshold)
            {
                result.Add(current);
                continue;
            }

            result.Add(new TracePoint(
                ((west.X + farEast.X) + (4 * (near.X + east.X)) + (6 * current.X)) / 16,
                ((west.Y + farEast.Y) + (4 * (near.Y + east.Y)) + (6 * current.Y)) / 16));
        }

        return result;
    }

    /// <summary>
    /// Open paths clamp to the end points. Closed paths wrap, so index -2 with count 10 gives 8.
    /// </summary>
    private static int WrapTraceIndex(int index, int count, bool closed)
    {
        if (!closed)
        {
            return Math.Clamp(index, 0, count - 1);
        }

        return ((index % count) + count) % count;
    }

    /// <summary>
    /// Removes near-duplicates, resamples finely, applies two Taubin passes with lambda and mu of
    /// nearly equal size, then simplifies lightly. If fewer than three points remain, a copy of the
    /// input is returned.
    /// </summary>
    private static List<TracePoint> CleanupFilledBoundary(IReadOnlyList<TracePoint> points, ImageTraceOptions options)
    {
        if (points.Count < 4)
        {
            return points.ToList();
        }

        var filtered = RemoveNearDuplicates(
            points,
            Math.Max(0.2, options.MinPointSpacingPx * 0.26),
            closed: true);
        if (filtered.Count < 4)
        {
            return filtered;
        }

        filtered = ResampleCenterline(
            filtered,
            closed: true,
            spacing: Math.Clamp(Math.Max(0.34, options.MinPointSpacingPx * 0.44), 0.34, 0.72));
        filtered = TaubinSmoothClosed(filtered, lambda: 0.34d, mu: -0.35d);
        filtered = TaubinSmoothClosed(filtered, lambda: 0.24d, mu: -0.25d);
        filtered = SimplifyClosed(filtered, tolerance: Math.Max(0.09, options.SimplifyTolerancePx * 0.14));
        if (filtered.Count < 3)
        {
            return points.ToList();
        }

        return filtered;
    }

    /// <summary>
    /// The positive lambda step pulls each point toward its neighbours' midpoint, and the negative
    /// mu step pushes it back, which smooths the loop while limiting shrinkage. For example, lambda
    /// 0.2 moves (0,1) between (-1,0) and (1,0) to (0,0.8).
    /// </summary>
    private static List<TracePoint> TaubinSmoothClosed(
        IReadOnlyList<TracePoint> points,
        double lambda,
        double mu)
    {
        return ApplyClosedLaplacian(ApplyClosedLaplacian(points, lambda), mu);
    }

    /// <summary>
    /// Every new point is computed from the unmodified input list, so the result does not depend on
    /// processing order.
    /// </summary>
    private static List<TracePoint> ApplyClosedLaplacian(IReadOnlyList<TracePoint> points, double factor)
    {
        var result = new List<TracePoint>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            var previous = points[(index - 1 + points.Count) % points.Count];
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            var averageX = (previous.X + next.X) * 0.5d;
            var averageY = (previous.Y + next.Y) * 0.5d;
            result.Add(new TracePoint(
                current.X + ((averageX - current.X) * factor),
                current.Y + ((averageY - current.Y) * factor)));
        }

        return result;
    }

    /// <summary>
    /// Compares each point with the last one kept, not with its raw predecessor. The list must not
    /// be empty, and every caller here passes at least three points.
    /// </summary>
    private static List<TracePoint> RemoveNearDuplicates(IReadOnlyList<TracePoint> points, double minimumSpacing, bool closed)
    {
        var filtered = new List<TracePoint>(points.Count) { points[0] };
        for (var index = 1; index < points.Count; index++)
        {
            if (Distance(filtered[^1], points[index]) >= minimumSpacing)
            {
                filtered.Add(points[index]);
            }
        }

        if (closed && filtered.Count > 2 && Distance(filtered[0], filtered[^1]) < minimumSpacing)
        {
            filtered.RemoveAt(filtered.Count - 1);
        }

        return filtered;
    }

    /// <summary>
    /// Uses Douglas–Peucker simplification. Both endpoints are always kept, and squared distances
    /// avoid square roots.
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
        SimplifyOpenRange(points, 0, points.Count - 1, tolerance * tolerance, keep);

        var result = new List<TracePoint>();
        for (var index = 0; index < points.Count; index++)
        {
            if (keep[index])
            {
                result.Add(points[index]);
            }
        }

        return result;
    }

    /// <summary>
    /// Marks the interior point farthest from the start–end chord and recurses on both halves while
    /// that distance exceeds the tolerance. Recursion depth can approach the point count on a path
    /// where one point is split off at a time.
    /// </summary>
    private static void SimplifyOpenRange(
        IReadOnlyList<TracePoint> points,
        int start,
        int end,
        double toleranceSquared,
        bool[] keep)
    {
        if (end <= start + 1)
        {
            return;
        }

        var farthestDistance = -1d;
        var farthestIndex = -1;
        for (var index = start + 1; index < end; index++)
        {
            var distance = DistanceToSegmentSquared(points[index], points[start], points[end]);
            if (distance > farthestDistance)
            {
                farthestDistance = distance;
                farthestIndex = index;
            }
        }

        if (farthestIndex < 0 || farthestDistance <= toleranceSquared)
        {
            return;
        }

        keep[farthestIndex] = true;
        SimplifyOpenRange(points, start, farthestIndex, toleranceSquared, keep);
        SimplifyOpenRange(points, farthestIndex, end, toleranceSquared, keep);
    }

    /// <summary>
    /// Splits the loop at the vertex farthest from point 0, simplifies each half as an open
    /// polyline, and joins them. Loops of four or fewer points, or splits at an index next to 0,
    /// are returned unchanged.
    /// </summary>
    private static List<TracePoint> SimplifyClosed(IReadOnlyList<TracePoint> points, double tolerance)
    {
        if (points.Count <= 4)
        {
            return points.ToList();
        }

        var splitIndex = 1;
        var farthest = 0d;
        for (var index = 1; index < points.Count; index++)
        {
            var distance = Distance(points[0], points[index]);
            if (distance > farthest)
            {
                farthest = distance;
                splitIndex = index;
            }
        }

        if (splitIndex <= 1 || splitIndex >= points.Count - 1)
        {
            return points.ToList();
        }

        var first = points.Take(splitIndex + 1).ToList();
        // The second half runs from the split point back to point 0, so both halves share their
        // end points.
        var second = points.Skip(splitIndex).Concat(new[] { points[0] }).ToList();
        var firstSimplified = SimplifyOpen(first, tolerance);
        var secondSimplified = SimplifyOpen(second, tolerance);

        var result = new List<TracePoint>(firstSimplified);
        // The second half begins with the split point, already last in the first half, and ends
        // with point 0, already first. Trimming both ends avoids duplicate points.
        result.AddRange(secondSimplified.Skip(1).Take(Math.Max(0, secondSimplified.Count - 2)));
        if (result.Count < 3)
        {
            return points.ToList();
        }

        return result;
    }

    /// <summary>
    /// Drops every vertex that turns by no more than the tolerance, plus any vertex with a
    /// zero-length edge beside it. Open paths keep both ends. Decisions use the original
    /// neighbours, so a long run of nearly straight vertices can be removed in one call.
    /// </summary>
    private static List<TracePoint> RemoveNearlyCollinear(
        IReadOnlyList<TracePoint> points,
        bool closed,
        double angleToleranceDegrees)
    {
        if (points.Count < (closed ? 4 : 3))
        {
            return points.ToList();
        }

        // For example, 0.85 degrees gives a cosine of about 0.99989; only vertices whose dot
        // product is below that survive.
        var cos = Math.Cos(angleToleranceDegrees * Math.PI / 180d);
        var result = new List<TracePoint>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            if (!closed && (index == 0 || index == points.Count - 1))
            {
                result.Add(points[index]);
                continue;
            }

            var previous = points[(index - 1 + points.Count) % points.Count];
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            var firstX = current.X - previous.X;
            var firstY = current.Y - previous.Y;
            var secondX = next.X - current.X;
            var secondY = next.Y - current.Y;
            var firstLength = Math.Sqrt((firstX * firstX) + (firstY * firstY));
            var secondLength = Math.Sqrt((secondX * secondX) + (secondY * secondY));
            if (firstLength < 0.0001 || secondLength < 0.0001)
            {
                continue;
            }

            var dot = ((firstX * secondX) + (firstY * secondY)) / (firstLength * secondLength);
            if (dot < cos)
            {
                result.Add(current);
            }
        }

        // If too few points remain, a copy of the input is returned instead.
        return result.Count < (closed ? 3 : 2) ? points.ToList() : result;
    }

    /// <summary>
    /// Projects the point onto segment a–b, with the projection clamped to the segment. A segment
    /// of almost zero length is treated as the point a.
    /// </summary>
    private static double DistanceToSegmentSquared(TracePoint point, TracePoint a, TracePoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        if (lengthSquared <= 0.0000001)
        {
            var px = point.X - a.X;
            var py = point.Y - a.Y;
            return (px * px) + (py * py);
        }

        var t = Math.Clamp((((point.X - a.X) * dx) + ((point.Y - a.Y) * dy)) / lengthSquared, 0, 1);
        var projectedX = a.X + (t * dx);
        var projectedY = a.Y + (t * dy);
        var distX = point.X - projectedX;
        var distY = point.Y - projectedY;
        return (distX * distX) + (distY * distY);
    }

    /// <summary>
    /// Uses 1-2-1 weights and keeps both endpoints fixed. Callers pass at least one point.
    /// </summary>
    private static List<TracePoint> SmoothOpen(List<TracePoint> points)
    {
        var result = new List<TracePoint>(points.Count) { points[0] };
        for (var index = 1; index < points.Count - 1; index++)
        {
            var previous = points[index - 1];
            var current = points[index];
            var next = points[index + 1];
            result.Add(new TracePoint((previous.X + (2 * current.X) + next.X) / 4, (previous.Y + (2 * current.Y) + next.Y) / 4));
        }

        result.Add(points[^1]);
        return result;
    }

    /// <summary>
    /// The same 1-2-1 weights, applied with wrap-around so the first and last points are
    /// neighbours.
    /// </summary>
    private static List<TracePoint> SmoothClosed(List<TracePoint> points)
    {
        var result = new List<TracePoint>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            var previous = points[(index - 1 + points.Count) % points.Count];
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            result.Add(new TracePoint((previous.X + (2 * current.X) + next.X) / 4, (previous.Y + (2 * current.Y) + next.Y) / 4));
        }

        return result;
    }

    /// <summary>
    /// Sums only the open segments; no closing segment is added.
    /// </summary>
    private static double PolylineLength(IReadOnlyList<TracePoint> points)
    {
        double length = 0;
        for (var index = 1; index < points.Count; index++)
        {
            length += Distance(points[index - 1], points[index]);
        }

        return length;
    }

    /// <summary>
    /// Puts the point with the lower Y first, then the lower X, so (3,4)-(2,4) and (2,4)-(3,4) both
    /// give "2,4-3,4".
    /// </summary>
    private static string EdgeKey((int X, int Y) a, (int X, int Y) b)
    {
        return a.Y < b.Y || (a.Y == b.Y && a.X <= b.X)
            ? $"{a.X},{a.Y}-{b.X},{b.Y}"
            : $"{b.X},{b.Y}-{a.X},{a.Y}";
    }

    /// <summary>
    /// Order matters here: it means at node after arriving from incomingNeighbor. The "&gt;"
    /// separator keeps these keys distinct from undirected ones.
    /// </summary>
    private static string DirectedEdgeKey((int X, int Y) node, (int X, int Y) incomingNeighbor)
    {
        return $"{node.X},{node.Y}>{incomingNeighbor.X},{incomingNeighbor.Y}";
    }

    private static double Distance(TracePoint a, TracePoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// The eight surrounding pixels in row-major order. This order sets each node's neighbour list
    /// order.
    /// </summary>
    private static readonly (int OffsetX, int OffsetY)[] NeighborOffsets =
    {
        (-1, -1), (0, -1), (1, -1),
        (-1, 0), (1, 0),
        (-1, 1), (0, 1), (1, 1)
    };

    /// <summary>
    /// SourceIndex supports the default ordering, RootIndex supports largest-contour selection, and
    /// Depth supports holes-first ordering.
    /// </summary>
    private sealed record ContourCandidate(
        int SourceIndex,
        int RootIndex,
        int Depth,
        TracedPath Path);
}
