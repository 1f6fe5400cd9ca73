/*
 * Turns a closed pixel contour into a closed outline made of straight segments and cubic Bezier
 * segments. Trace cleans the points and rotates them so the sharpest corner comes first. It then
 * picks polygon vertices by a shortest-path search over runs that stay nearly straight, and moves
 * each vertex within a half-pixel box to fit the lines of its two edges. Each vertex becomes
 * either a sharp corner of two lines or a cubic between the midpoints of its edges. Adjacent
 * cubics may be merged within a tolerance, and the result is checked against the raw contour's
 * area and bounds; if any stage fails, the polygon is returned as plain line segments.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mitania.ImageTracing;

/// <summary>
/// Builds polygonal vertices and tangent-continuous cubic curves from a raw closed image contour.
/// </summary>
internal static class PaperContourTracer
{
    /// <summary>
    /// Shared near-zero threshold for lengths, determinants and convexity signs.
    /// </summary>
    private const double Epsilon = 1e-10;
    /// <summary>
    /// Half the side of the square around each raw polygon vertex inside which
    /// AdjustPolygonVertices may move it, so a vertex shifts at most 0.5 along each axis.
    /// </summary>
    private const double VertexHalfSquare = 0.5;
    /// <summary>
    /// Largest max-norm distance a contour point may lie from the fitted line for a run to still
    /// count as straight in IsPossibleSegment.
    /// </summary>
    private const double StraightMaxNormTolerance = 0.52;
    /// <summary>
    /// Lower bound on the control-point fraction of a smooth vertex, so even very flat vertices
    /// keep their handles at least 55% of the way toward the vertex.
    /// </summary>
    private const double MinimumAlpha = 0.55;

    /// <summary>
    /// When a stage fails, Points and CurveSegments both describe the straight-edged fallback
    /// instead of curves.
    /// </summary>
    public static Result Trace(
        IReadOnlyList<TracePoint> sourcePath,
        double cornerThreshold,
        double optimizationTolerancePx)
    {
        var normalized = NormalizeClosedPath(sourcePath);
        // With fewer than four distinct points there is no room for the polygon search, whose
        // spans reach up to n - 3.
        if (normalized.Count < 4) return BuildPolygonFallback(normalized);

        // The polygon search always keeps index 0 as a vertex. Rotating the sharpest corner to the
        // front puts that forced vertex on a real corner rather than in the middle of a straight
        // run.
        int anchor = SelectStableAnchor(normalized);
        normalized = RotateClosedPath(normalized, anchor);
        var polygonIndices = FindOptimalPolygon(normalized);
        if (polygonIndices.Count < 3) return BuildPolygonFallback(normalized);

        var vertices = AdjustPolygonVertices(normalized, polygonIndices);
        if (vertices.Count < 3) return BuildPolygonFallback(normalized);

        // Alpha from ComputePaperAlpha is 4/3 times a fraction below 1. A threshold of 4/3
        // therefore keeps every finite alpha smooth, while 0 turns every positive alpha into a
        // corner.
        double cornerRange = System.Math.Clamp(cornerThreshold, 0, 4.0 / 3.0);
        var curves = BuildBezierOutline(vertices, cornerRange);
        if (curves.Count == 0) return BuildPolygonFallback(vertices);

        // The tolerance is in pixels and capped at 1; at or below 0.0001 the merging pass is
        // skipped entirely.
        double tolerance = System.Math.Clamp(optimizationTolerancePx, 0, 1.0);
        if (tolerance > 0.0001)
            curves = OptimizeCurvesConservatively(curves, tolerance);
        // Validation compares against the rotated raw path, not the adjusted vertices, so drift
        // from the source contour is what triggers the fallback.
        if (!ValidateClosedCurve(curves, normalized))
            return BuildPolygonFallback(vertices);

        // Anchors come from the segment starts. Fewer than three falls back to the adjusted
        // polygon vertices, while the curves are still returned.
        var anchors = BuildAnchorPoints(curves);
        return new Result
        {
            Points = anchors.Count >= 3 ? anchors : vertices,
            CurveSegments = curves
        };
    }

    /// <summary>
    /// Drops points with NaN or infinite coordinates and consecutive duplicates within 1e-8. It
    /// then removes a trailing point that repeats the first, so the closing edge is implicit. For
    /// example, (0,0),(1,0),(1,0),(1,1),(0,0) becomes (0,0),(1,0),(1,1).
    /// </summary>
    private static List<TracePoint> NormalizeClosedPath(IReadOnlyList<TracePoint> source)
    {
        var points = new List<TracePoint>(source.Count);
        foreach (var raw in source)
        {
            if (!double.IsFinite(raw.X) || !double.IsFinite(raw.Y)) continue;
            if (points.Count == 0 || Distance(points[^1], raw) > 1e-8)
                points.Add(raw);
        }
        if (points.Count > 1 && Distance(points[0], points[^1]) <= 1e-8)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    /// <summary>
    /// Scores each point by how sharply the direction turns across it and returns the
    /// highest-scoring index. The turn compares the directions to the points window steps behind
    /// and ahead. The score is 1 minus the cosine of the turn: 0 on a straight run, 2 at a full
    /// reversal, and 1 when a direction has zero length. The strict comparison keeps the first
    /// index on ties.
    /// </summary>
    private static int SelectStableAnchor(IReadOnlyList<TracePoint> points)
    {
        int count = points.Count;
        int bestIndex = 0;
        double bestScore = double.NegativeInfinity;
        // The look-around grows with contour length so pixel-step jitter does not dominate on
        // longer contours: 2 below 80 points, 4 below 400, 6 otherwise.
        int window = count < 80 ? 2 : count < 400 ? 4 : 6;

        for (int i = 0; i < count; i++)
        {
            var previous = points[Mod(i - window, count)];
            var current = points[i];
            var next = points[Mod(i + window, count)];
            var inDir = Normalize(Subtract(current, previous));
            var outDir = Normalize(Subtract(next, current));
            double corner = 1.0 - System.Math.Clamp(Dot(inDir, outDir), -1.0, 1.0);
            if (corner <= bestScore) continue;
            bestScore = corner;
            bestIndex = i;
        }

        return bestIndex;
    }

    /// <summary>
    /// Returns a copy that begins at index start and wraps around; for 5 points and start 3 the
    /// order is 3, 4, 0, 1, 2.
    /// </summary>
    private static List<TracePoint> RotateClosedPath(
        IReadOnlyList<TracePoint> points,
        int start)
    {
        var result = new List<TracePoint>(points.Count);
        for (int i = 0; i < points.Count; i++)
            result.Add(points[(start + i) % points.Count]);
        return result;
    }

    /// <summary>
    /// Returns polygon vertices as indices into path, beginning with 0; node n stands for point 0
    /// reached again after a full lap. A forward shortest-path pass picks the fewest segments, and
    /// among equal counts the lowest total penalty, then the chain is walked back from n. For n =
    /// 10, a best chain 0→4→7→10 yields [0, 4, 7]. An empty list means no closed chain was found.
    /// </summary>
    private static List<int> FindOptimalPolygon(IReadOnlyList<TracePoint> path)
    {
        int n = path.Count;
        if (n < 4) return [];

        // crosscut[start] holds the farthest end reachable from start while every span in between
        // stays straight.
        var crosscut = new int[n];
        for (int start = 0; start < n; start++)
        {
            // Spans are capped at n - 3 so a single edge never covers nearly the whole lap. last
            // starts at start + 1 because a one-step edge is always allowed.
            int max = System.Math.Min(n, start + n - 3);
            int last = System.Math.Min(n, start + 1);
            for (int end = start + 1; end <= max; end++)
            {
                // The scan stops at the first end that fails, so the reach is the end of the
                // unbroken straight prefix.
                if (!IsPossibleSegment(path, start, end)) break;
                last = end;
            }

            crosscut[start] = last;
        }

        // n + 1 slots keep the closing node n distinct from the starting node 0.
        var bestByNode = Enumerable.Repeat(CostState.Infinite, n + 1).ToArray();
        bestByNode[0] = new CostState(0, 0, -1);

        // Edges only go forward, so relaxing nodes in index order settles each from before it is
        // used.
        for (int from = 0; from < n; from++)
        {
            // A node counts as reached once it has a segment count, whatever its penalty.
            if (!bestByNode[from].IsFinite) continue;
            // Every edge from from+1 up to the straight reach is a candidate, so shorter edges
            // stay available when the longest one leads to a worse chain.
            int minEnd = System.Math.Max(from + 1, crosscut[from]);
            for (int to = from + 1; to <= minEnd; to++)
            {
                double penalty = SegmentPenalty(path, from, to);
                var candidate = new CostState(
                    bestByNode[from].Segments + 1,
                    bestByNode[from].Penalty + penalty,
                    from);
                if (IsBetter(candidate, bestByNode[to])) bestByNode[to] = candidate;
            }
        }

        if (!bestByNode[n].IsFinite) return [];

        var reversed = new List<int>();
        int node = n;
        // Walks predecessor links back from n. Only node 0 has Previous -1, so meeting -1 anywhere
        // else means the chain is broken.
        while (node > 0)
        {
            reversed.Add(node);
            node = bestByNode[node].Previous;
            if (node < 0) return [];
        }
        reversed.Add(0);
        reversed.Reverse();
        // The first index added was n, which sits last after reversing. It names point 0 again and
        // is dropped so each vertex appears once.
        if (reversed.Count > 1 && reversed[^1] == n)
            reversed.RemoveAt(reversed.Count - 1);
        return reversed;
    }
    /// <summary>
    /// Orders states by segment count first and penalty second. The 1e-12 margin lets near-equal
    /// penalties keep the earlier state, and any reached state beats an unreached one.
    /// </summary>
    private static bool IsBetter(CostState candidate, CostState existing)
    {
        if (!existing.IsFinite) return true;
        if (candidate.Segments != existing.Segments)
            return candidate.Segments < existing.Segments;
        return candidate.Penalty + 1e-12 < existing.Penalty;
    }

    /// <summary>
    /// Decides whether path indices start..end may form one polygon edge. The test adds one extra
    /// point on each side, fits a least-squares line and requires every point within 0.52 of it.
    /// Spans of one step always pass, and spans longer than n - 3 never do.
    /// </summary>
    private static bool IsPossibleSegment(IReadOnlyList<TracePoint> path, int start, int end)
    {
        int n = path.Count;
        int span = end - start;
        if (span <= 1) return true;
        if (span > n - 3) return false;

        // Indices start-1 and end+1 wrap cyclically, so at start 0 the point before is the last
        // point of the path.
        var range = CollectCyclicRange(path, start - 1, end + 1);
        if (range.Count <= 3) return true;

        var line = FitLeastSquaresLine(range, 0, range.Count - 1);
        var normal = line.Normal;
        // The normal has unit length, so this L1 norm lies between 1 and about 1.414. Dividing a
        // projection by it gives the max-norm distance to the line, the smallest largest-axis
        // offset needed to reach it.
        double normSum = System.Math.Abs(normal.X) + System.Math.Abs(normal.Y);
        if (normSum <= Epsilon) return false;

        foreach (var point in range)
        {
            double distance = System.Math.Abs(Dot(normal, Subtract(point, line.Center))) / normSum;
            if (distance > StraightMaxNormTolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// Cost of using the chord from start to end as an edge: chord length times the
    /// root-mean-square perpendicular distance of the points start..end from it. For a chord of
    /// length 4 with points at distances 0, 1 and 0, the penalty is 4 × sqrt(1/3) ≈ 2.31. End n
    /// wraps to point 0, and a zero-length chord costs infinity.
    /// </summary>
    private static double SegmentPenalty(IReadOnlyList<TracePoint> path, int start, int end)
    {
        var origin = GetCyclic(path, start);
        var delta = Subtract(GetCyclic(path, end), origin);
        double length = Length(delta);
        if (length <= Epsilon) return double.PositiveInfinity;

        var tangent = Multiply(delta, 1.0 / length);
        double squaredDistance = 0;
        int count = 0;
        for (int i = start; i <= end; i++)
        {
            var relative = Subtract(GetCyclic(path, i), origin);
            double distance = System.Math.Abs(Cross(tangent, relative));
            squaredDistance += distance * distance;
            count++;
        }

        return count == 0 ? 0 : length * System.Math.Sqrt(squaredDistance / count);
    }

    /// <summary>
    /// Fits one least-squares line to the raw points of each polygon edge, endpoints included,
    /// where vertex i sits between edge i - 1 and edge i. Each vertex then moves to the point in
    /// the half-pixel square around its raw position with the smallest summed squared distance to
    /// its two edge lines.
    /// </summary>
    private static List<TracePoint> AdjustPolygonVertices(
        IReadOnlyList<TracePoint> path,
        IReadOnlyList<int> polygonIndices)
    {
        int n = path.Count;
        int count = polygonIndices.Count;
        if (count < 3) return [];

        var lines = new FitLine[count];
        for (int i = 0; i < count; i++)
        {
            int startIndex = polygonIndices[i];
            // The last edge ends at index n, which CollectCyclicRange wraps back to point 0 to
            // close the polygon.
            int endIndex = i == count - 1 ? n : polygonIndices[i + 1];
            var range = CollectCyclicRange(path, startIndex, endIndex);
            lines[i] = FitLeastSquaresLine(range, 0, range.Count - 1);
        }

        var vertices = new List<TracePoint>(count);
        for (int i = 0; i < count; i++)
        {
            var original = path[polygonIndices[i] % n];
            var previousLine = lines[(i - 1 + count) % count];
            var nextLine = lines[i];
            vertices.Add(MinimizeLineDistanceOnSquare(original, previousLine, nextLine));
        }
        return vertices;
    }

    /// <summary>
    /// Minimizes the summed squared distance to two lines over the square of half-side 0.5 around
    /// original. The cost is a convex quadratic, so its constrained minimum is either the
    /// unconstrained minimum, when that lies inside the square, or the best point on one of the
    /// four edges. All of these are collected and the cheapest is kept.
    /// </summary>
    private static TracePoint MinimizeLineDistanceOnSquare(
        TracePoint original,
        FitLine first,
        FitLine second)
    {
        var n1 = first.Normal;
        var n2 = second.Normal;
        // Points p on each line satisfy Normal·p = q, so the cost is (n1·p − q1)² + (n2·p − q2)².
        double q1 = Dot(n1, first.Center);
        double q2 = Dot(n2, second.Center);

        // Setting the gradient to zero gives the 2x2 system A p = b with A = n1 n1ᵀ + n2 n2ᵀ,
        // solved below by Cramer's rule.
        double a11 = n1.X * n1.X + n2.X * n2.X;
        double a12 = n1.X * n1.Y + n2.X * n2.Y;
        double a22 = n1.Y * n1.Y + n2.Y * n2.Y;
        double b1 = q1 * n1.X + q2 * n2.X;
        double b2 = q1 * n1.Y + q2 * n2.Y;

        double minX = original.X - VertexHalfSquare;
        double maxX = original.X + VertexHalfSquare;
        double minY = original.Y - VertexHalfSquare;
        double maxY = original.Y + VertexHalfSquare;
        var candidates = new List<TracePoint>(8);

        // Near-parallel lines make A singular; the interior candidate is then skipped and only the
        // square's edges are searched.
        double determinant = a11 * a22 - a12 * a12;
        if (System.Math.Abs(determinant) > 1e-12)
        {
            var interior = new TracePoint(
                (b1 * a22 - b2 * a12) / determinant,
                (a11 * b2 - a12 * b1) / determinant);
            if (interior.X >= minX && interior.X <= maxX &&
                interior.Y >= minY && interior.Y <= maxY)
            {
                candidates.Add(interior);
            }
        }

        AddBestOnVerticalEdge(candidates, minX, minY, maxY, n1, n2, q1, q2, original.Y);
        AddBestOnVerticalEdge(candidates, maxX, minY, maxY, n1, n2, q1, q2, original.Y);
        AddBestOnHorizontalEdge(candidates, minY, minX, maxX, n1, n2, q1, q2, original.X);
        AddBestOnHorizontalEdge(candidates, maxY, minX, maxX, n1, n2, q1, q2, original.X);

        if (candidates.Count == 0) candidates.Add(original);
        var best = candidates[0];
        double bestCost = VertexCost(best, first, second);
        for (int i = 1; i < candidates.Count; i++)
        {
            double cost = VertexCost(candidates[i], first, second);
            if (cost < bestCost)
            {
                best = candidates[i];
                bestCost = cost;
            }
        }
        return best;
    }

    /// <summary>
    /// With x fixed, the cost is a quadratic in y whose derivative vanishes at y = −Σ nY(nX·x − q)
    /// / Σ nY². Because the quadratic is convex, clamping that value to the edge gives the edge's
    /// minimum. When both normals are horizontal the cost does not depend on y, so the original y
    /// is used.
    /// </summary>
    private static void AddBestOnVerticalEdge(
        ICollection<TracePoint> candidates,
        double x,
        double minY,
        double maxY,
        TracePoint n1,
        TracePoint n2,
        double q1,
        double q2,
        double fallbackY)
    {
        double denominator = n1.Y * n1.Y + n2.Y * n2.Y;
        double numerator = n1.Y * (n1.X * x - q1) + n2.Y * (n2.X * x - q2);
        double y = denominator > Epsilon ? -numerator / denominator : fallbackY;
        candidates.Add(new TracePoint(x, System.Math.Clamp(y, minY, maxY)));
    }

    /// <summary>
    /// Same as AddBestOnVerticalEdge with the axes swapped: y is fixed, and x is solved and clamped
    /// to the edge.
    /// </summary>
    private static void AddBestOnHorizontalEdge(
        ICollection<TracePoint> candidates,
        double y,
        double minX,
        double maxX,
        TracePoint n1,
        TracePoint n2,
        double q1,
        double q2,
        double fallbackX)
    {
        double denominator = n1.X * n1.X + n2.X * n2.X;
        double numerator = n1.X * (n1.Y * y - q1) + n2.X * (n2.Y * y - q2);
        double x = denominator > Epsilon ? -numerator / denominator : fallbackX;
        candidates.Add(new TracePoint(System.Math.Clamp(x, minX, maxX), y));
    }

    /// <summary>
    /// Sum of squared perpendicular distances to both lines; FitLine normals have unit length, so
    /// the signed distances are true distances.
    /// </summary>
    private static double VertexCost(TracePoint point, FitLine first, FitLine second)
    {
        double a = SignedDistanceToLine(point, first);
        double b = SignedDistanceToLine(point, second);
        return a * a + b * b;
    }

    private static double SignedDistanceToLine(TracePoint point, FitLine line)
    {
        return Dot(line.Normal, Subtract(point, line.Center));
    }

    /// <summary>
    /// Fits a line through the centroid of points start..end along the principal axis of their
    /// scatter, which minimizes the sum of squared perpendicular distances. Indices are clamped
    /// into range, and a single point gives a horizontal line through it.
    /// </summary>
    private static FitLine FitLeastSquaresLine(
        IReadOnlyList<TracePoint> points,
        int start,
        int end)
    {
        start = System.Math.Clamp(start, 0, points.Count - 1);
        end = System.Math.Clamp(end, start, points.Count - 1);
        int n = end - start + 1;
        if (n <= 1) return new FitLine(points[start], new TracePoint(1, 0));

        double sumX = 0;
        double sumY = 0;
        for (int i = start; i <= end; i++)
        {
            sumX += points[i].X;
            sumY += points[i].Y;
        }

        double centerX = sumX / n;
        double centerY = sumY / n;
        double a = 0;
        double b = 0;
        double c = 0;
        for (int i = start; i <= end; i++)
        {
            double dx = points[i].X - centerX;
            double dy = points[i].Y - centerY;
            a += dx * dx;
            b += dx * dy;
            c += dy * dy;
        }

        // With a = Σdx², b = Σdxdy and c = Σdy², the principal-axis angle is half of atan2(2b, a −
        // c). For points along y = x, a = b = c and the angle is 45 degrees.
        double angle = 0.5 * System.Math.Atan2(2 * b, a - c);
        var direction = new TracePoint(System.Math.Cos(angle), System.Math.Sin(angle));
        // When the points nearly coincide the scatter gives no direction, so the end-to-end
        // direction is used, or the x-axis if that is also zero.
        if (a + c <= Epsilon)
        {
            var delta = Subtract(points[end], points[start]);
            direction = Length(delta) > Epsilon ? Normalize(delta) : new TracePoint(1, 0);
        }
        return new FitLine(new TracePoint(centerX, centerY), direction);
    }

    /// <summary>
    /// Each vertex spans the midpoints of its two edges. A non-finite alpha, or one above alphaMax,
    /// makes two lines meeting at the vertex. Otherwise one cubic runs midpoint to midpoint, with
    /// controls the fraction alpha of the way toward the vertex. Both handles at a shared midpoint
    /// lie on the same edge line, which keeps tangents continuous.
    /// </summary>
    private static List<TraceCurveSegment> BuildBezierOutline(
        IReadOnlyList<TracePoint> vertices,
        double alphaMax)
    {
        int n = vertices.Count;
        var midpoints = new List<TracePoint>(n);
        for (int i = 0; i < n; i++)
            midpoints.Add(Mid(vertices[i], vertices[(i + 1) % n]));

        var result = new List<TraceCurveSegment>(n * 2);
        for (int i = 0; i < n; i++)
        {
            var vertex = vertices[i];
            var previousMid = midpoints[(i - 1 + n) % n];
            var currentMid = midpoints[i];
            double alpha = ComputePaperAlpha(previousMid, vertex, currentMid);

            if (!double.IsFinite(alpha) || alpha > alphaMax)
            {
                AddLineIfNonZero(result, previousMid, vertex);
                AddLineIfNonZero(result, vertex, currentMid);
                continue;
            }

            // Alpha below the minimum, including negative values from vertices very close to the
            // chord, is raised to 0.55. Values are capped at 1 so handles never pass the vertex.
            alpha = System.Math.Clamp(alpha, MinimumAlpha, 1.0);
            result.Add(new TraceCurveSegment
            {
                Start = previousMid,
                Control1 = Lerp(previousMid, vertex, alpha),
                Control2 = Lerp(currentMid, vertex, alpha),
                End = currentMid,
                IsLine = false
            });
        }
        return result;
    }

    /// <summary>
    /// Returns (4/3)(1 − norm/|d|), where d is the vertex's signed distance from the chord between
    /// the midpoints. For midpoints (0,0) and (4,0) with vertex (2,2): normal (0,1), norm 0.5 and d
    /// = 2 give parameter 0.75 and alpha 1.0. A zero-length chord, or a vertex on the chord,
    /// returns infinity, which the caller turns into a corner.
    /// </summary>
    private static double ComputePaperAlpha(
        TracePoint start,
        TracePoint vertex,
        TracePoint end)
    {
        var delta = Subtract(end, start);
        double length = Length(delta);
        if (length <= Epsilon) return double.PositiveInfinity;

        var normal = new TracePoint(-delta.Y / length, delta.X / length);
        double side = Dot(normal, vertex) - Dot(normal, start);
        // Half the L1 norm of the unit normal: 0.5 for axis-aligned chords and about 0.707 for
        // diagonal ones.
        double norm = 0.5 * (System.Math.Abs(normal.X) + System.Math.Abs(normal.Y));
        double intended = side >= 0 ? 1.0 : -1.0;
        double alphaSide = Dot(normal, vertex) - intended * norm;
        var toVertex = Subtract(vertex, start);
        double normalDot = Dot(normal, toVertex);
        if (System.Math.Abs(normalDot) <= Epsilon) return double.PositiveInfinity;

        double parameter = (alphaSide - Dot(normal, start)) / normalDot;
        return 4.0 * parameter / 3.0;
    }

    /// <summary>
    /// Runs at most two greedy passes, merging each adjacent pair that TryMergeCurves accepts, and
    /// stops early once a pass merges nothing. A merged pair is consumed whole, so each segment
    /// joins at most one merge per pass. The last and first segments are never paired, so the join
    /// at the list's start stays in place.
    /// </summary>
    private static List<TraceCurveSegment> OptimizeCurvesConservatively(
        IReadOnlyList<TraceCurveSegment> source,
        double tolerance)
    {
        // Works on clones, so none of the caller's segment objects end up in the returned list.
        var result = source.Select(CloneSegment).ToList();
        for (int pass = 0; pass < 2; pass++)
        {
            bool changed = false;
            var optimized = new List<TraceCurveSegment>(result.Count);
            for (int i = 0; i < result.Count; i++)
            {
                if (i + 1 < result.Count && TryMergeCurves(
                        result[i], result[i + 1], tolerance, out var merged))
                {
                    optimized.Add(merged);
                    i++;
                    changed = true;
                }
                else
                {
                    optimized.Add(result[i]);
                }
            }
            result = optimized;
            if (!changed) break;
        }
        return result;
    }

    /// <summary>
    /// Replaces two adjacent cubics with one cubic. Both must bend the same way, join within 1e-5,
    /// and be matched within tolerance at all 19 samples by a cubic keeping the first's start
    /// tangent and the second's end tangent. The merged curve must also bend the same way, and
    /// lines are never merged.
    /// </summary>
    private static bool TryMergeCurves(
        TraceCurveSegment first,
        TraceCurveSegment second,
        double tolerance,
        out TraceCurveSegment merged)
    {
        merged = null;
        if (first.IsLine || second.IsLine || Distance(first.End, second.Start) > 1e-5)
            return false;

        double firstConvexity = SegmentConvexity(first);
        double secondConvexity = SegmentConvexity(second);
        if (System.Math.Abs(firstConvexity) <= Epsilon ||
            System.Math.Abs(secondConvexity) <= Epsilon ||
            System.Math.Sign(firstConvexity) != System.Math.Sign(secondConvexity))
        {
            return false;
        }

        var startTangent = Normalize(Subtract(first.Control1, first.Start));
        var endTangent = Normalize(Subtract(second.End, second.Control2));
        if (Length(startTangent) <= Epsilon || Length(endTangent) <= Epsilon)
            return false;

        // Nine steps per segment give 10 points from the first, endpoints included, and 9 from the
        // second after its shared start: 19 in all.
        var samples = SampleCurvePair(first, second, 9);
        // Cumulative chord-length parameters spread the fit's parameter over distance along the
        // samples rather than over the two source curves.
        var parameters = BuildChordParameters(samples);
        if (!TryFitEndpointTangents(
                samples, parameters, startTangent, endTangent, out var candidate))
        {
            return false;
        }

        double maxError = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            maxError = System.Math.Max(maxError, Distance(Evaluate(candidate, parameters[i]), samples[i]));
            if (maxError > tolerance) return false;
        }

        double mergedConvexity = SegmentConvexity(candidate);
        // A fit that bends the other way, or flattens to zero convexity, is rejected even when it
        // lies within tolerance.
        if (System.Math.Sign(mergedConvexity) != System.Math.Sign(firstConvexity))
            return false;

        merged = candidate;
        return true;
    }

    /// <summary>
    /// Fits a cubic with fixed endpoints and fixed tangent directions, solving only for the two
    /// handle lengths. The curve is linear in those lengths, so a 2x2 least-squares system over the
    /// interior samples gives them directly.
    /// </summary>
    private static bool TryFitEndpointTangents(
        IReadOnlyList<TracePoint> samples,
        IReadOnlyList<double> parameters,
        TracePoint startTangent,
        TracePoint endTangent,
        out TraceCurveSegment candidate)
    {
        candidate = null;
        var start = samples[0];
        var end = samples[^1];

        double a11 = 0, a12 = 0, a22 = 0, b1 = 0, b2 = 0;
        for (int i = 1; i < samples.Count - 1; i++)
        {
            double t = parameters[i];
            double u = 1.0 - t;
            double b0 = u * u * u;
            double b1Coefficient = 3 * u * u * t;
            double b2Coefficient = 3 * u * t * t;
            double b3 = t * t * t;
            // Part of the Bernstein form fixed by the endpoints. The handles are start + αs·tS and
            // end − αe·tE, so start carries b0 + b1 and end carries b2 + b3.
            var autonomous = Add(Multiply(start, b0 + b1Coefficient), Multiply(end, b2Coefficient + b3));
            var residual = Subtract(samples[i], autonomous);
            // Columns of the least-squares system: how a sample point moves per unit of αs and of
            // αe. The minus sign comes from the second handle lying behind the end point.
            var start1 = Multiply(startTangent, b1Coefficient);
            var end2 = Multiply(endTangent, -b2Coefficient);

            a11 += Dot(start1, start1);
            a12 += Dot(start1, end2);
            a22 += Dot(end2, end2);
            b1 += Dot(start1, residual);
            b2 += Dot(end2, residual);
        }

        double det = a11 * a22 - a12 * a12;
        if (System.Math.Abs(det) <= Epsilon) return false;
        double alphaStart = (b1 * a22 - b2 * a12) / det;
        double alphaEnd = (a11 * b2 - a12 * b1) / det;
        double chord = Distance(start, end);
        // Handle lengths must be positive and at most twice the start-to-end distance; for a chord
        // of 10, each must lie in (0, 20].
        if (!double.IsFinite(alphaStart) || !double.IsFinite(alphaEnd) ||
            alphaStart <= 0 || alphaEnd <= 0 ||
            alphaStart > chord * 2 || alphaEnd > chord * 2)
        {
            return false;
        }

        candidate = new TraceCurveSegment
        {
            Start = start,
            Control1 = Add(start, Multiply(startTangent, alphaStart)),
            Control2 = Subtract(end, Multiply(endTangent, alphaEnd)),
            End = end,
            IsLine = false
        };
        return true;
    }

    /// <summary>
    /// Accepts the outline only if all of these hold: every segment is finite; each segment ends
    /// within 0.03 of the next one's start, including last-to-first; the sampled area is within 10%
    /// of the raw area when that exceeds 4; and every sample lies inside the raw bounds grown by 1.
    /// </summary>
    private static bool ValidateClosedCurve(
        IReadOnlyList<TraceCurveSegment> curves,
        IReadOnlyList<TracePoint> raw)
    {
        if (curves.Count == 0) return false;
        for (int i = 0; i < curves.Count; i++)
        {
            var current = curves[i];
            var next = curves[(i + 1) % curves.Count];
            if (!IsFinite(current) || Distance(current.End, next.Start) > 0.03)
                return false;
        }

        double rawArea = System.Math.Abs(SignedArea(raw));
        var sampled = SampleCurve(curves, 10);
        double outlineArea = System.Math.Abs(SignedArea(sampled));
        if (rawArea > 4)
        {
            // For a raw area of 100, the sampled outline must enclose between 90 and 110.
            double ratio = outlineArea / rawArea;
            if (ratio is < 0.9 or > 1.1) return false;
        }

        var (minX, minY, maxX, maxY) = Bounds(raw);
        foreach (var point in sampled)
        {
            if (point.X < minX - 1 || point.X > maxX + 1 ||
                point.Y < minY - 1 || point.Y > maxY + 1)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Renormalizes the points and joins each to the next, last back to first, with straight
    /// segments; Points is that normalized path. Input with fewer than two distinct points gives no
    /// segments.
    /// </summary>
    private static Result BuildPolygonFallback(IReadOnlyList<TracePoint> source)
    {
        var path = NormalizeClosedPath(source);
        var segments = new List<TraceCurveSegment>();
        for (int i = 0; i < path.Count; i++)
        {
            var a = path[i];
            var b = path[(i + 1) % path.Count];
            AddLineIfNonZero(segments, a, b);
        }
        return new Result { Points = path, CurveSegments = segments };
    }

    /// <summary>
    /// Gathers start..end inclusive with wraparound, so indices may be negative or past the end.
    /// For 5 points, start -1 and end 2 give points 4, 0, 1, 2.
    /// </summary>
    private static List<TracePoint> CollectCyclicRange(
        IReadOnlyList<TracePoint> path,
        int start,
        int end)
    {
        var result = new List<TracePoint>(System.Math.Max(1, end - start + 1));
        for (int i = start; i <= end; i++)
            result.Add(GetCyclic(path, i));
        return result;
    }

    private static TracePoint GetCyclic(IReadOnlyList<TracePoint> path, int index)
        => path[Mod(index, path.Count)];

    private static void AddLineIfNonZero(
        ICollection<TraceCurveSegment> result,
        TracePoint a,
        TracePoint b)
    {
        if (Distance(a, b) <= 1e-8) return;
        result.Add(CreateLineSegment(a, b));
    }

    /// <summary>
    /// Stores a line in cubic form with controls at one and two thirds, so the cubic form matches
    /// the direct interpolation Evaluate uses for lines.
    /// </summary>
    private static TraceCurveSegment CreateLineSegment(TracePoint a, TracePoint b)
    {
        return new TraceCurveSegment
        {
            Start = a,
            Control1 = Lerp(a, b, 1.0 / 3.0),
            Control2 = Lerp(a, b, 2.0 / 3.0),
            End = b,
            IsLine = true
        };
    }

    /// <summary>
    /// Collects each segment's start, skipping one within 1e-8 of the previously kept point. A
    /// corner contributes its leading midpoint and the vertex, while a smooth cubic contributes
    /// only its starting midpoint.
    /// </summary>
    private static List<TracePoint> BuildAnchorPoints(IReadOnlyList<TraceCurveSegment> segments)
    {
        var result = new List<TracePoint>(segments.Count);
        foreach (var segment in segments)
        {
            if (result.Count == 0 || Distance(result[^1], segment.Start) > 1e-8)
                result.Add(segment.Start);
        }
        return result;
    }

    private static List<TracePoint> SampleCurvePair(
        TraceCurveSegment first,
        TraceCurveSegment second,
        int perSegment)
    {
        // The second segment starts at its first step so the shared join appears only once.
        var points = new List<TracePoint>();
        for (int i = 0; i <= perSegment; i++)
            points.Add(Evaluate(first, (double)i / perSegment));
        for (int i = 1; i <= perSegment; i++)
            points.Add(Evaluate(second, (double)i / perSegment));
        return points;
    }

    /// <summary>
    /// Maps each point to its cumulative distance along the polyline divided by the total, running
    /// from 0 to 1. For step lengths 1 and 3 the values are 0, 0.25, 1. When the total is near
    /// zero, the unscaled sums are returned.
    /// </summary>
    private static double[] BuildChordParameters(IReadOnlyList<TracePoint> points)
    {
        var result = new double[points.Count];
        double total = 0;
        for (int i = 1; i < points.Count; i++)
        {
            total += Distance(points[i - 1], points[i]);
            result[i] = total;
        }
        if (total <= Epsilon) return result;
        for (int i = 1; i < result.Length; i++) result[i] /= total;
        return result;
    }

    /// <summary>
    /// Takes perSegment points per segment at t = 0, 1/perSegment, and so on, leaving out t = 1
    /// because the next segment starts there. The result is a closed polygon for the area and
    /// bounds checks.
    /// </summary>
    private static List<TracePoint> SampleCurve(
        IReadOnlyList<TraceCurveSegment> curves,
        int perSegment)
    {
        var result = new List<TracePoint>(curves.Count * perSegment);
        foreach (var curve in curves)
        {
            for (int i = 0; i < perSegment; i++)
                result.Add(Evaluate(curve, (double)i / perSegment));
        }
        return result;
    }

    private static TracePoint Evaluate(TraceCurveSegment segment, double t)
    {
        if (segment.IsLine) return Lerp(segment.Start, segment.End, t);
        double u = 1.0 - t;
        double b0 = u * u * u;
        double b1 = 3 * u * u * t;
        double b2 = 3 * u * t * t;
        double b3 = t * t * t;
        return new TracePoint(
            b0 * segment.Start.X + b1 * segment.Control1.X + b2 * segment.Control2.X + b3 * segment.End.X,
            b0 * segment.Start.Y + b1 * segment.Control1.Y + b2 * segment.Control2.Y + b3 * segment.End.Y);
    }

    private static TraceCurveSegment CloneSegment(TraceCurveSegment segment)
    {
        return new TraceCurveSegment
        {
            Start = segment.Start,
            Control1 = segment.Control1,
            Control2 = segment.Control2,
            End = segment.End,
            IsLine = segment.IsLine
        };
    }

    /// <summary>
    /// Cross product of the start handle and the end handle. Its sign tells which way the segment
    /// turns, and zero means the two tangents are parallel.
    /// </summary>
    private static double SegmentConvexity(TraceCurveSegment segment)
        => Cross(Subtract(segment.Control1, segment.Start), Subtract(segment.End, segment.Control2));

    private static bool IsFinite(TraceCurveSegment segment)
    {
        return double.IsFinite(segment.Start.X) && double.IsFinite(segment.Start.Y) &&
               double.IsFinite(segment.Control1.X) && double.IsFinite(segment.Control1.Y) &&
               double.IsFinite(segment.Control2.X) && double.IsFinite(segment.Control2.Y) &&
               double.IsFinite(segment.End.X) && double.IsFinite(segment.End.Y);
    }

    /// <summary>
    /// Shoelace formula over the closed polygon; fewer than three points enclose nothing and give
    /// 0.
    /// </summary>
    private static double SignedArea(IReadOnlyList<TracePoint> points)
    {
        if (points.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var n = points[(i + 1) % points.Count];
            area += p.X * n.Y - n.X * p.Y;
        }
        return area * 0.5;
    }

    /// <summary>
    /// Axis-aligned bounds; an empty list leaves the infinite starting values in place.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(
        IReadOnlyList<TracePoint> points)
    {
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach (var point in points)
        {
            minX = System.Math.Min(minX, point.X);
            minY = System.Math.Min(minY, point.Y);
            maxX = System.Math.Max(maxX, point.X);
            maxY = System.Math.Max(maxY, point.Y);
        }
        return (minX, minY, maxX, maxY);
    }

    private static TracePoint Mid(TracePoint a, TracePoint b)
        => new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    private static TracePoint Lerp(TracePoint a, TracePoint b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static TracePoint Add(TracePoint a, TracePoint b)
        => new(a.X + b.X, a.Y + b.Y);

    private static TracePoint Subtract(TracePoint a, TracePoint b)
        => new(a.X - b.X, a.Y - b.Y);

    private static TracePoint Multiply(TracePoint a, double value)
        => new(a.X * value, a.Y * value);

    private static double Dot(TracePoint a, TracePoint b)
        => a.X * b.X + a.Y * b.Y;

    private static double Cross(TracePoint a, TracePoint b)
        => a.X * b.Y - a.Y * b.X;

    private static double Length(TracePoint a)
        => System.Math.Sqrt(a.X * a.X + a.Y * a.Y);

    private static double Distance(TracePoint a, TracePoint b)
        => Length(Subtract(a, b));

    private static TracePoint Normalize(TracePoint a)
    {
        double length = Length(a);
        return length <= Epsilon ? new TracePoint(0, 0) : new TracePoint(a.X / length, a.Y / length);
    }

    /// <summary>
    /// Remainder in 0..modulo-1 even for negative values, since C# % keeps the dividend's sign:
    /// Mod(-2, 5) is 3.
    /// </summary>
    private static int Mod(int value, int modulo)
    {
        int result = value % modulo;
        return result < 0 ? result + modulo : result;
    }

    /// <summary>
    /// Shortest-path label for a node: segments used, total penalty, and predecessor node, with -1
    /// meaning none.
    /// </summary>
    private readonly record struct CostState(int Segments, double Penalty, int Previous)
    {
        /// <summary>
        /// Unreached marker; int.MaxValue segments loses to any real count in IsBetter.
        /// </summary>
        public static CostState Infinite => new(int.MaxValue, double.PositiveInfinity, -1);
        public bool IsFinite => Segments != int.MaxValue;
    }

    private readonly record struct FitLine(TracePoint Center, TracePoint Direction)
    {
        /// <summary>
        /// Direction rotated a quarter turn counterclockwise, so the normal has unit length
        /// whenever Direction does.
        /// </summary>
        public TracePoint Normal => new(-Direction.Y, Direction.X);
    }

    internal sealed class Result
    {
        public required List<TracePoint> Points { get; init; }
        public required List<TraceCurveSegment> CurveSegments { get; init; }
    }
}
