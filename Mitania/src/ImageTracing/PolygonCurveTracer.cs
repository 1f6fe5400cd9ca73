/*
 * Turns a closed sequence of trace points into a closed run of cubic segments plus a list of
 * anchor points. Trace runs the stages in a fixed order: drop repeated points, drop points that
 * continue straight on, rotate the loop to start at a strong turn, search for the fewest straight
 * edges, move each polygon vertex toward where its neighbouring fitted lines meet, and then emit a
 * curve or a pair of lines per vertex, optionally merging adjacent curves. Any stage that leaves
 * too few points hands its current points to BuildFallback, which outlines them with straight
 * segments. The stages pass new lists forward and share no mutable state beyond the constants.
 */
namespace Mitania.ImageTracing;

/// <summary>
/// Converts a clean closed polyline into a smooth vector contour.
///
/// Production strategy:
/// 1. canonicalize exact duplicates and collinear runs;
/// 2. choose a stable closed-path start instead of the topmost-left artifact;
/// 3. find a provably good closed polygon of long straight segments;
/// 4. adjust vertices by line intersections while keeping each vertex inside
///    its original anchor's half-pixel square;
/// 5. fit PostScript-style Bezier curves between adjacent corner anchors;
/// 6. optionally merge curve pairs only when the merged cubic remains within a
///    conservative tolerance of the two original curves.
/// </summary>
internal static class PolygonCurveTracer
{
    /// <summary>
    /// Largest distance any sampled point may lie from a run's least-squares line for the run to
    /// count as one straight polygon edge; only IsPossibleSegment reads it.
    /// </summary>
    private const double StraightCorridorPx = 0.82;
    /// <summary>
    /// Each adjusted vertex may move at most this far along each axis from its path point, so it
    /// stays inside a one-by-one square centred on that point.
    /// </summary>
    private const double VertexSquareHalfSize = 0.5;
    /// <summary>
    /// Smooth curves never use an alpha below this, so a computed alpha of 0.3 is raised to 0.55
    /// and the control points sit at least 55% of the way from each edge midpoint toward the
    /// vertex.
    /// </summary>
    private const double MinimumCurveAlpha = 0.55;

    /// <summary>
    /// Returns the anchor list and the segment list; the segments form a closed chain when the full
    /// pipeline succeeds, and the fallback path returns straight segments between consecutive
    /// points.
    /// </summary>
    public static Result Trace(
        IReadOnlyList<TracePoint> sourcePath,
        double cornerThreshold,
        double optimizationTolerancePx)
    {
        var path = NormalizeClosedPath(sourcePath);
        if (path.Count < 4)
        {
            return BuildFallback(path);
        }

        path = CollapseExactCollinearRuns(path);
        if (path.Count < 4)
        {
            return BuildFallback(path);
        }

        // FindOptimalPolygon keeps index 0 as a vertex, so rotating first makes that forced vertex
        // the strongest turn rather than whatever point the input happened to start with.
        var start = SelectStableAnchor(path);
        path = RotateClosedPath(path, start);

        var polygonIndices = FindOptimalPolygon(path);
        if (polygonIndices.Count < 3)
        {
            return BuildFallback(path);
        }

        var anchors = AdjustPolygonVertices(path, polygonIndices);
        if (anchors.Count < 3)
        {
            return BuildFallback(path);
        }

        // A vertex whose alpha exceeds this threshold becomes a sharp corner, so 0 makes every
        // vertex with positive alpha a corner and 4/3 is the largest value accepted.
        var threshold = Math.Clamp(cornerThreshold, 0.0, 4.0 / 3.0);
        var curves = BuildBezierOutline(anchors, threshold);
        if (curves.Count == 0)
        {
            return BuildFallback(anchors);
        }

        // Tolerance is a distance in pixels between 0 and 2; values of 0.0001 or less skip merging
        // entirely.
        var tolerance = Math.Clamp(optimizationTolerancePx, 0.0, 2.0);
        if (tolerance > 0.0001)
        {
            curves = OptimizeCurvesConservatively(curves, tolerance);
        }

        // Anchors are rebuilt from the segment starts; when that yields fewer than 3 points the
        // adjusted polygon vertices are returned instead.
        var anchorPoints = BuildAnchorPoints(curves);
        return new Result
        {
            Points = anchorPoints.Count >= 3 ? anchorPoints : anchors,
            CurveSegments = curves,
        };
    }

    /// <summary>
    /// Renormalizes the points and joins each one to the next, including last back to first,
    /// skipping zero-length joins; one point gives no segments and two points give a segment out
    /// and a segment back.
    /// </summary>
    private static Result BuildFallback(IReadOnlyList<TracePoint> points)
    {
        var path = NormalizeClosedPath(points);
        var curves = new List<TraceCurveSegment>();
        if (path.Count >= 2)
        {
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                if (Distance(a, b) > 1e-8)
                {
                    curves.Add(CreateLineSegment(a, b));
                }
            }
        }

        return new Result
        {
            Points = path,
            CurveSegments = curves,
        };
    }

    /// <summary>
    /// Drops each point within 1e-8 of the previously kept point, then drops the last point if it
    /// repeats the first; for example A,B,B,C,A becomes A,B,C. Duplicates that are not adjacent are
    /// kept.
    /// </summary>
    private static List<TracePoint> NormalizeClosedPath(IReadOnlyList<TracePoint> source)
    {
        var path = new List<TracePoint>(source.Count);
        foreach (var point in source)
        {
            if (path.Count == 0 || Distance(path[^1], point) > 1e-8)
            {
                path.Add(point);
            }
        }

        if (path.Count > 1 && Distance(path[0], path[^1]) <= 1e-8)
        {
            path.RemoveAt(path.Count - 1);
        }

        return path;
    }

    /// <summary>
    /// Removes points where the incoming and outgoing directions are parallel and point the same
    /// way. A reversal has a negative dot product and is kept, so spurs survive.
    /// </summary>
    private static List<TracePoint> CollapseExactCollinearRuns(IReadOnlyList<TracePoint> points)
    {
        if (points.Count < 4)
        {
            return points.ToList();
        }

        var result = new List<TracePoint>(points.Count);
        var n = points.Count;
        // Each test uses the original neighbours rather than the points kept so far, so a whole
        // collinear run inside an edge disappears in one pass.
        for (var i = 0; i < n; i++)
        {
            var prev = points[(i - 1 + n) % n];
            var current = points[i];
            var next = points[(i + 1) % n];

            var cross = Cross(Subtract(current, prev), Subtract(next, current));
            var dot = Dot(Subtract(current, prev), Subtract(next, current));
            if (Math.Abs(cross) <= 1e-9 && dot > 0.0)
            {
                continue;
            }

            result.Add(current);
        }

        // If removal left fewer than 3 points, the unchanged input is returned as a copy.
        return result.Count >= 3 ? result : points.ToList();
    }

    /// <summary>
    /// Scores each point by turn * (1 + min(8, shorter adjacent edge)), where turn = 1 - cos(angle)
    /// ranges from 0 for straight on to 2 for a full reversal. A right angle with edges 3 and 5
    /// scores 1 * 4 = 4, while a 45 degree turn with edges 10 and 12 scores about 0.293 * 9 = 2.64.
    /// The strict comparison keeps the first index on ties.
    /// </summary>
    private static int SelectStableAnchor(IReadOnlyList<TracePoint> points)
    {
        var n = points.Count;
        var best = 0;
        var bestScore = double.NegativeInfinity;

        for (var i = 0; i < n; i++)
        {
            var prev = points[(i - 1 + n) % n];
            var current = points[i];
            var next = points[(i + 1) % n];

            var in1 = Normalize(Subtract(current, prev));
            var out1 = Normalize(Subtract(next, current));
            var turn = 1.0 - Math.Clamp(Dot(in1, out1), -1.0, 1.0);
            var localScale = Math.Min(
                Distance(prev, current),
                Distance(current, next));
            var score = turn * (1.0 + Math.Min(8.0, localScale));

            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        return best;
    }

    private static List<TracePoint> RotateClosedPath(IReadOnlyList<TracePoint> points, int start)
    {
        var rotated = new List<TracePoint>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            rotated.Add(points[(start + i) % points.Count]);
        }

        return rotated;
    }

    /// <summary>
    /// One dynamic-programming cell: the fewest edges found so far to reach an index, the summed
    /// penalty of that route, and the index it came from. Infinite marks an index not yet reached.
    /// </summary>
    private readonly record struct CostState(int Segments, double Penalty, int Previous)
    {
        public static CostState Infinite => new(int.MaxValue, double.PositiveInfinity, -1);
        public bool IsFinite => Segments != int.MaxValue;
    }

    /// <summary>
    /// Potrace-style optimal polygon.
    ///
    /// The searchable prefix segments are monotone: once a candidate line is
    /// bad, every longer candidate with the same forward start cannot be good.
    /// Therefore each start performs only an exponential/binary boundary search
    /// while preserving the globally optimal result inside the feasible range.
    /// </summary>
    private static List<int> FindOptimalPolygon(IReadOnlyList<TracePoint> closedPath)
    {
        var m = closedPath.Count;

        // Appending a copy of point 0 at index m lets a route from 0 to m describe the whole loop,
        // with index m meaning back at the start.
        var path = new List<TracePoint>(m + 1);
        path.AddRange(closedPath);
        path.Add(closedPath[0]);

        // state[k] holds the best route found from index 0 to index k; indices are finalized in
        // ascending order because edges only go forward.
        var state = Enumerable.Repeat(CostState.Infinite, m + 1).ToArray();
        state[0] = new CostState(0, 0.0, -1);
        var moments = new PrefixMoments(path);

        for (var i = 0; i < m; i++)
        {
            if (!state[i].IsFinite) continue;

            // Only the 13 ends from maxEnd - 12 up to maxEnd are tried from i; for example, maxEnd
            // 30 gives j = 18..30, and ends before 18 are reachable from i only through the
            // adjacent step below.
            var maxEnd = FindFarthestPossibleEnd(path, i, m);
            var searchStart = Math.Max(i + 1, maxEnd - 12);

            // Nearby angular alternatives.
            for (var j = searchStart; j <= maxEnd; j++)
            {
                // The step to i + 1 is accepted even when its widened four-point window fails the
                // corridor test, which keeps every index reachable one point at a time.
                if (j != i + 1 && !IsPossibleSegment(path, i, j))
                {
                    continue;
                }

                var penalty = moments.SegmentPenalty(i, j);
                var candidate = new CostState(
                    state[i].Segments + 1,
                    state[i].Penalty + penalty,
                    i);
                if (IsBetter(candidate, state[j]))
                {
                    state[j] = candidate;
                }
            }

            // The infeasible immediate edge is represented from its left
            // anchor, matching potrace's transition convention.
            if (searchStart > i + 1)
            {
                // SegmentPenalty returns 0 for adjacent indices, so this step adds one edge count
                // and no penalty.
                var adjacentPenalty = moments.SegmentPenalty(i, i + 1);
                var adjacentCandidate = new CostState(
                    state[i].Segments + 1,
                    state[i].Penalty + adjacentPenalty,
                    i);
                if (IsBetter(adjacentCandidate, state[i + 1]))
                {
                    state[i + 1] = adjacentCandidate;
                }
            }
        }

        if (!state[m].IsFinite)
        {
            return new List<int>();
        }

        // Walks Previous links back from m to 0; a negative link before reaching 0 means a broken
        // chain and yields an empty polygon, which makes Trace fall back.
        var reversed = new List<int>();
        var current = m;
        while (current > 0)
        {
            reversed.Add(current);
            current = state[current].Previous;
            if (current < 0)
            {
                return new List<int>();
            }
        }

        reversed.Add(0);
        reversed.Reverse();
        // Index m is the copy of point 0, which already starts the list, so it is dropped to leave
        // each vertex once in ascending order.
        if (reversed.Count > 1 && reversed[^1] == m)
        {
            reversed.RemoveAt(reversed.Count - 1);
        }

        return reversed;
    }

    /// <summary>
    /// Finds the largest end j for which IsPossibleSegment(start, j) holds, assuming that once an
    /// end fails every later end fails too. It first probes distances 2, 4, 8 and so on from start,
    /// then binary-searches between the last success and the first failure. For start 0 and
    /// maximumEnd 20, ends 2 and 4 pass, 8 fails, and the search narrows between 4 and 8. If even
    /// start + 2 fails, the result is start + 1.
    /// </summary>
    private static int FindFarthestPossibleEnd(
        IReadOnlyList<TracePoint> points,
        int start,
        int maximumEnd)
    {
        // With at most one step left to the limit, the limit itself is returned without testing.
        if (start + 1 >= maximumEnd)
        {
            return maximumEnd;
        }

        var known = start + 1;
        var impossible = known;
        var step = 2;

        while (impossible < maximumEnd)
        {
            var test = Math.Min(maximumEnd, start + step);
            if (test <= impossible)
            {
                break;
            }

            if (IsPossibleSegment(points, start, test))
            {
                known = test;
                impossible = test;
                if (test == maximumEnd) return test;
                step = Math.Min(maximumEnd - start, step * 2);
            }
            else
            {
                impossible = test;
                break;
            }
        }

        // When no failing end was recorded, the binary search upper bound becomes maximumEnd.
        if (impossible == known)
        {
            impossible = maximumEnd;
        }

        var low = known;
        var high = impossible;
        while (low + 1 < high)
        {
            var middle = low + (high - low) / 2;
            if (IsPossibleSegment(points, start, middle)) low = middle;
            else high = middle;
        }

        return low;
    }

    /// <summary>
    /// Fewer edges wins outright; penalties are compared only between routes with the same edge
    /// count.
    /// </summary>
    private static bool IsBetter(CostState candidate, CostState existing)
    {
        if (!existing.IsFinite) return true;

        if (candidate.Segments != existing.Segments)
        {
            return candidate.Segments < existing.Segments;
        }

        // Preserve the first optimal predecessor on exact ties. Because j is
        // processed in ascending order, this tie-breaker must not update on
        // equal cost; otherwise rounded arithmetic can drift into a suboptimal
        // but valid polygon.
        return candidate.Penalty + 1e-10 < existing.Penalty;
    }

    /// <summary>
    /// Widens the range by one point on each side, clamped to the list, and accepts it when every
    /// sampled point lies within StraightCorridorPx of the least-squares line through the widened
    /// range. Ranges of three or fewer points pass without fitting.
    /// </summary>
    private static bool IsPossibleSegment(IReadOnlyList<TracePoint> points, int i, int j)
    {
        var start = Math.Max(0, i - 1);
        var end = Math.Min(points.Count - 1, j + 1);
        if (end - start <= 2)
        {
            return true;
        }

        var fitted = FitLeastSquaresLine(points, start, end);
        var maxDistance = 0.0;
        var edgeCount = end - start + 1;
        // About 32 points are sampled per range; with 70 points the step is 2, so only every other
        // point is measured and points between samples are not checked.
        var sampleStep = Math.Max(1, edgeCount / 32);
        for (var point = start; point <= end; point += sampleStep)
        {
            maxDistance = Math.Max(maxDistance, DistanceToLine(points[point], fitted));

            if (maxDistance > StraightCorridorPx)
            {
                return false;
            }
        }

        // When stepping skips the last point, it is measured here; in the 70-point example end -
        // start is 69, which is odd, so the end gets this extra check.
        if ((end - start) % sampleStep != 0)
        {
            maxDistance = Math.Max(maxDistance, DistanceToLine(points[end], fitted));
        }

        return maxDistance <= StraightCorridorPx;
    }

    /// <summary>
    /// Move each polygon vertex to the intersection of neighboring fitted edge
    /// lines, constrained to the original one-pixel vertex square.
    /// </summary>
    private static List<TracePoint> AdjustPolygonVertices(
        IReadOnlyList<TracePoint> path,
        IReadOnlyList<int> polygonIndices)
    {
        // Fits one line per polygon edge through all path points from its start vertex to the next
        // vertex inclusive, with the last edge running to index m, the copy of point 0. Vertex j
        // is then placed where the incoming edge's line meets the outgoing edge's line, falling
        // back to the path point when the lines are parallel.
        var m = path.Count;
        var segmentCount = polygonIndices.Count;
        if (segmentCount < 3)
        {
            return new List<TracePoint>();
        }

        var extended = new List<TracePoint>(m + 1);
        extended.AddRange(path);
        extended.Add(path[0]);

        var fits = new FitLine[segmentCount];
        for (var i = 0; i < segmentCount; i++)
        {
            var start = polygonIndices[i];
            var end = i == segmentCount - 1 ? m : polygonIndices[i + 1];
            fits[i] = FitLeastSquaresLine(extended, start, end);
        }

        var result = new List<TracePoint>(segmentCount);
        for (var j = 0; j < segmentCount; j++)
        {
            var pathIndex = polygonIndices[j] % m;
            var anchor = path[pathIndex];
            var previous = fits[(j - 1 + segmentCount) % segmentCount];
            var current = fits[j];

            var vertex = TryIntersectLines(previous, current, out var intersection)
                ? intersection
                : anchor;

            // The clamp keeps the vertex within half a pixel per axis: anchor (10, 10) with
            // intersection (10.8, 9.7) becomes (10.5, 9.7).
            vertex = new TracePoint(
                Math.Clamp(vertex.X, anchor.X - VertexSquareHalfSize, anchor.X + VertexSquareHalfSize),
                Math.Clamp(vertex.Y, anchor.Y - VertexSquareHalfSize, anchor.Y + VertexSquareHalfSize));
            result.Add(vertex);
        }

        return result;
    }

    /// <summary>
    /// Center is the centroid of the fitted points and Direction is a unit vector along the line.
    /// </summary>
    private readonly record struct FitLine(TracePoint Center, TracePoint Direction);

    /// <summary>
    /// Computes the centroid and then the principal axis from the second moments, using angle = 0.5
    /// * atan2(2xy, xx - yy). For the points (0, 0) and (2, 2): xx = yy = xy = 2, atan2(4, 0) is
    /// pi/2, so the angle is pi/4 and the direction is about (0.707, 0.707). Out-of-range indices
    /// are clamped into the list.
    /// </summary>
    private static FitLine FitLeastSquaresLine(IReadOnlyList<TracePoint> points, int start, int end)
    {
        start = Math.Clamp(start, 0, points.Count - 1);
        end = Math.Clamp(end, start, points.Count - 1);
        var count = Math.Max(1, end - start + 1);

        double meanX = 0.0, meanY = 0.0;
        for (var i = start; i <= end; i++)
        {
            meanX += points[i].X;
            meanY += points[i].Y;
        }

        meanX /= count;
        meanY /= count;

        double xx = 0.0, xy = 0.0, yy = 0.0;
        for (var i = start; i <= end; i++)
        {
            var dx = points[i].X - meanX;
            var dy = points[i].Y - meanY;
            xx += dx * dx;
            xy += dx * dy;
            yy += dy * dy;
        }

        var angle = 0.5 * Math.Atan2(2.0 * xy, xx - yy);
        var direction = new TracePoint(Math.Cos(angle), Math.Sin(angle));
        // Zero spread means every point in the range coincides, so the angle from atan2 carries no
        // information.
        if (xx + yy < 1e-12)
        {
            // Degenerate spur: use the chord direction if possible, else +X.
            var reverse = Subtract(points[end], points[start]);
            direction = Length(reverse) > 1e-9 ? Normalize(reverse) : new TracePoint(1.0, 0.0);
        }

        return new FitLine(new TracePoint(meanX, meanY), direction);
    }

    /// <summary>
    /// Solves first.Center + t * first.Direction for the point on the second line, with t =
    /// cross(diff, d2) / cross(d1, d2); nearly parallel directions or a non-finite result return
    /// false.
    /// </summary>
    private static bool TryIntersectLines(
        FitLine first,
        FitLine second,
        out TracePoint intersection)
    {
        var diff = Subtract(second.Center, first.Center);
        var denom = Cross(first.Direction, second.Direction);
        if (Math.Abs(denom) < 1e-8)
        {
            intersection = default;
            return false;
        }

        var t = Cross(diff, second.Direction) / denom;
        intersection = Add(first.Center, Multiply(first.Direction, t));
        return double.IsFinite(intersection.X) && double.IsFinite(intersection.Y);
    }

    /// <summary>
    /// PostScript/potrace corner handling with the paper's smooth extension.
    /// Sharp-enough anchors become two straight segments through their corner;
    /// smooth anchors use one curve between the adjacent edge midpoints, with
    /// its controls pulled toward the corner.
    /// </summary>
    private static List<TraceCurveSegment> BuildBezierOutline(
        IReadOnlyList<TracePoint> vertices,
        double alphaMax)
    {
        // midpoints[i] lies halfway along the edge from vertex i to vertex i + 1. Vertex i then
        // gets the part of the outline from the previous edge's midpoint to its own edge's
        // midpoint, so consecutive pieces share endpoints and the outline closes. Each vertex
        // contributes one curve or up to two lines, which gives between n and 2n segments.
        var n = vertices.Count;
        var midpoints = new List<TracePoint>(n);
        for (var i = 0; i < n; i++)
        {
            midpoints.Add(Mid(vertices[i], vertices[(i + 1) % n]));
        }

        var result = new List<TraceCurveSegment>(n * 2);
        for (var i = 0; i < n; i++)
        {
            var vertex = vertices[i];
            var start = midpoints[(i - 1 + n) % n];
            var end = midpoints[i];
            var alpha = ComputePaperAlpha(start, vertex, end);

            // Non-finite alpha, from a degenerate chord, is treated as a sharp corner.
            if (!double.IsFinite(alpha) || alpha > alphaMax)
            {
                AddLineIfNonZero(result, start, vertex);
                AddLineIfNonZero(result, vertex, end);
                continue;
            }

            // Both control points sit the same fraction of the way toward the vertex; with alpha
            // 0.8, control1 is 80% of the way from the start midpoint to the vertex.
            alpha = Math.Clamp(alpha, MinimumCurveAlpha, 1.0);
            var control1 = Lerp(start, vertex, alpha);
            var control2 = Lerp(end, vertex, alpha);
            result.Add(new TraceCurveSegment
            {
                Start = start,
                Control1 = control1,
                Control2 = control2,
                End = end,
                IsLine = false,
            });
        }

        return result;
    }

    /// <summary>
    /// Potrace/PostScript corner rule: the vertex is moved half a pixel box
    /// toward the chord between start and end, the resulting offset is
    /// expressed as a fraction lambda of the vertex's own offset, and
    /// alpha = 4 * lambda / 3. A degenerate chord yields infinity.
    /// </summary>
    private static double ComputePaperAlpha(TracePoint start, TracePoint vertex, TracePoint end)
    {
        // Measures the vertex's signed offset l from the chord start-to-end along the chord's unit
        // normal, shrinks it toward the chord by half the square's extent along that normal, and
        // divides by the original offset, so lambda = 1 - extent / |l|. For start (0, 0), end (2,
        // 0) and vertex (1, 1): the normal is (0, 1), l = 1, the extent is 0.5, so lambda = 0.5
        // and alpha is about 0.667.
        var edge = Subtract(end, start);
        var edgeLength = Length(edge);
        if (edgeLength < 1e-9)
        {
            return double.PositiveInfinity;
        }

        var perpendicular = new TracePoint(-edge.Y / edgeLength, edge.X / edgeLength);
        var signedDistance = Dot(perpendicular, start);
        var l = Dot(perpendicular, vertex) - signedDistance;
        // Half the sum of the absolute normal components is how far a unit square centred on the
        // vertex reaches along the normal.
        var absoluteProjection = 0.5 * (Math.Abs(perpendicular.X) + Math.Abs(perpendicular.Y));
        var sign = l >= 0.0 ? 1.0 : -1.0;

        var p3Projection = Dot(perpendicular, vertex) - sign * absoluteProjection;

        var chord = Subtract(vertex, start);
        // This equals l, the vertex's offset from the chord, so a vertex lying on the chord gives
        // a zero denominator. A vertex closer than the extent, such as l = 0.25, gives a negative
        // lambda, which the smooth branch later raises to MinimumCurveAlpha.
        var denominator = Dot(perpendicular, chord);
        if (Math.Abs(denominator) < 1e-9)
        {
            return double.PositiveInfinity;
        }

        var lambda = (p3Projection - Dot(perpendicular, start)) / denominator;
        return 4.0 * lambda / 3.0;
    }

    /// <summary>
    /// Zero-length pieces are dropped so that corner vertices lying on an edge midpoint do not
    /// produce empty segments.
    /// </summary>
    private static void AddLineIfNonZero(
        ICollection<TraceCurveSegment> result,
        TracePoint a,
        TracePoint b)
    {
        if (Distance(a, b) > 1e-8)
        {
            result.Add(CreateLineSegment(a, b));
        }
    }

    /// <summary>
    /// Control points at the thirds make the cubic trace the straight line at uniform speed; IsLine
    /// marks it so TryMergeCurves leaves it alone.
    /// </summary>
    private static TraceCurveSegment CreateLineSegment(TracePoint a, TracePoint b)
    {
        return new TraceCurveSegment
        {
            Start = a,
            Control1 = Lerp(a, b, 1.0 / 3.0),
            Control2 = Lerp(a, b, 2.0 / 3.0),
            End = b,
            IsLine = true,
        };
    }

    /// <summary>
    /// Conservative replacement for Potrace's opticurve pass.
    ///
    /// A merge of two adjacent cubic curves is only accepted when one new cubic
    /// can reproduce both original curves with small error. Lines, disconnected
    /// curves and curve pairs whose convexity differs remain separate. This is
    /// intentionally less ambitious than a full optimizer.
    /// </summary>
    private static List<TraceCurveSegment> OptimizeCurvesConservatively(
        IReadOnlyList<TraceCurveSegment> source,
        double tolerance)
    {
        // Works on copies so the caller's segments are never modified. Each pass scans left to
        // right and merges a pair at most once, then continues after it; a merged segment can only
        // be merged again in a later pass. With five mergeable curves A to E, pass one gives AB,
        // CD, E and pass two gives ABCD, E. The last and first segments are never paired with each
        // other.
        var current = source.Select(CloneSegment).ToList();

        for (var pass = 0; pass < 3; pass++)
        {
            var changed = false;
            var merged = new List<TraceCurveSegment>(current.Count);
            var i = 0;

            while (i < current.Count)
            {
                if (i + 1 < current.Count &&
                    TryMergeCurves(current[i], current[i + 1], tolerance, out var replacement))
                {
                    merged.Add(replacement);
                    i += 2;
                    changed = true;
                    continue;
                }

                merged.Add(current[i]);
                i++;
            }

            current = merged;
            if (!changed) break;
        }

        return current;
    }

    private static bool TryMergeCurves(
        TraceCurveSegment first,
        TraceCurveSegment second,
        double tolerance,
        out TraceCurveSegment merged)
    {
        // Callers must ignore merged when the result is false.
        merged = null!;
        if (first.IsLine || second.IsLine ||
            Distance(first.End, second.Start) > 1e-5)
        {
            return false;
        }

        // Both curves must bend the same way; a zero value means parallel handles, and those pairs
        // are left alone.
        var firstConvexity = SegmentConvexity(first);
        var secondConvexity = SegmentConvexity(second);
        if (Math.Abs(firstConvexity) < 1e-8 ||
            Math.Abs(secondConvexity) < 1e-8 ||
            Math.Sign(firstConvexity) != Math.Sign(secondConvexity))
        {
            return false;
        }

        // The merged curve keeps the first curve's starting direction and the second curve's
        // ending direction; only the two handle lengths alpha1 and alpha2 are solved for.
        var startTangent = Normalize(Subtract(first.Control1, first.Start));
        var endTangent = Normalize(Subtract(second.End, second.Control2));
        if (Length(startTangent) < 1e-9 || Length(endTangent) < 1e-9)
        {
            return false;
        }

        // Fifteen points are sampled across the pair and given chord-length parameters from 0 to
        // 1.
        var samples = SampleCurvePair(first, second, 7);
        var t = BuildChordParameters(samples);

        // Solve cubic alpha coefficients for fixed endpoint tangents by least
        // squares.
        double xx = 0, xy = 0, yy = 0, xr = 0, yr = 0;
        // Endpoints are skipped because the candidate passes through them exactly. Each interior
        // sample contributes to a 2x2 system for the handle lengths, built on the model B(t) =
        // S(c0 + c1) + E(c2 + c3) + alpha1 * c1 * startTangent - alpha2 * c2 * endTangent.
        for (var index = 1; index < samples.Count - 1; index++)
        {
            var parameter = t[index];
            var inverse = 1.0 - parameter;
            var c0 = inverse * inverse * inverse;
            var c1 = 3.0 * inverse * inverse * parameter;
            var c2 = 3.0 * inverse * parameter * parameter;
            var c3 = parameter * parameter * parameter;
            var baseline = Add(
                Multiply(first.Start, c0 + c1),
                Multiply(second.End, c2 + c3));
            var residual = Subtract(samples[index], baseline);

            var xVector = Multiply(startTangent, c1);
            var yVector = Multiply(endTangent, -c2);
            xx += Dot(xVector, xVector);
            xy += Dot(xVector, yVector);
            yy += Dot(yVector, yVector);
            xr += Dot(xVector, residual);
            yr += Dot(yVector, residual);
        }

        var determinant = xx * yy - xy * xy;
        if (Math.Abs(determinant) < 1e-10)
        {
            return false;
        }

        // Cramer's rule solves the 2x2 system built above.
        var alpha1 = (xr * yy - yr * xy) / determinant;
        var alpha2 = (xx * yr - xy * xr) / determinant;

        // PostScript handles are constrained to reasonable local extension.
        var chord = Distance(first.Start, second.End);
        // Handles must point forward and be no longer than twice the distance between the outer
        // endpoints.
        if (alpha1 <= 0.0 || alpha2 <= 0.0 ||
            alpha1 > chord * 2.0 || alpha2 > chord * 2.0)
        {
            return false;
        }

        var candidate = new TraceCurveSegment
        {
            Start = first.Start,
            Control1 = Add(first.Start, Multiply(startTangent, alpha1)),
            Control2 = Subtract(second.End, Multiply(endTangent, alpha2)),
            End = second.End,
            IsLine = false,
        };

        // Every sample, including the endpoints, must lie within tolerance of the candidate at its
        // own parameter; the first sample beyond tolerance rejects the merge.
        var maxError = 0.0;
        for (var index = 0; index < samples.Count; index++)
        {
            var position = Evaluate(candidate, t[index]);
            maxError = Math.Max(maxError, Distance(position, samples[index]));
            if (maxError > tolerance)
            {
                return false;
            }
        }

        // A fit that flips the bend direction is rejected even when it is within tolerance.
        if (Math.Sign(SegmentConvexity(candidate)) != Math.Sign(firstConvexity))
        {
            return false;
        }

        merged = candidate;
        return true;
    }

    /// <summary>
    /// Returns 2 * perSegment + 1 points: all of the first curve from t = 0 to 1, then the second
    /// curve starting after its t = 0, so the shared joint appears once.
    /// </summary>
    private static List<TracePoint> SampleCurvePair(
        TraceCurveSegment first,
        TraceCurveSegment second,
        int perSegment)
    {
        var result = new List<TracePoint>();
        for (var i = 0; i <= perSegment; i++)
        {
            result.Add(Evaluate(first, i / (double)perSegment));
        }

        for (var i = 1; i <= perSegment; i++)
        {
            result.Add(Evaluate(second, i / (double)perSegment));
        }

        return result;
    }

    /// <summary>
    /// Maps each point to its cumulative polyline distance divided by the total, so the first value
    /// is 0 and the last is 1; steps of 1, 1 and 2 give 0, 0.25, 0.5 and 1. A zero-length polyline
    /// leaves every value at 0.
    /// </summary>
    private static double[] BuildChordParameters(IReadOnlyList<TracePoint> points)
    {
        var t = new double[points.Count];
        var cumulative = 0.0;
        for (var i = 1; i < points.Count; i++)
        {
            cumulative += Distance(points[i - 1], points[i]);
            t[i] = cumulative;
        }

        if (cumulative <= 1e-12)
        {
            return t;
        }

        for (var i = 1; i < t.Length; i++)
        {
            t[i] /= cumulative;
        }

        return t;
    }

    /// <summary>
    /// Cross product of the start handle and the end handle; its sign gives the turning direction,
    /// and it is zero when the handles are parallel or of zero length.
    /// </summary>
    private static double SegmentConvexity(TraceCurveSegment segment)
    {
        return Cross(
            Subtract(segment.Control1, segment.Start),
            Subtract(segment.End, segment.Control2));
    }

    private static TraceCurveSegment CloneSegment(TraceCurveSegment s)
    {
        return new TraceCurveSegment
        {
            Start = s.Start,
            Control1 = s.Control1,
            Control2 = s.Control2,
            End = s.End,
            IsLine = s.IsLine,
        };
    }

    /// <summary>
    /// Collects each segment's start point, skipping one that repeats the point just added; a
    /// corner contributes its edge midpoint and its vertex, and a smooth curve contributes its
    /// midpoint only.
    /// </summary>
    private static List<TracePoint> BuildAnchorPoints(IReadOnlyList<TraceCurveSegment> segments)
    {
        var result = new List<TracePoint>(segments.Count);
        foreach (var segment in segments)
        {
            if (result.Count == 0 || Distance(result[^1], segment.Start) > 1e-8)
            {
                result.Add(segment.Start);
            }
        }

        return result;
    }

    /// <summary>
    /// Bernstein form of the cubic: t = 0 gives Start and t = 1 gives End.
    /// </summary>
    private static TracePoint Evaluate(TraceCurveSegment segment, double t)
    {
        var u = 1.0 - t;
        var b0 = u * u * u;
        var b1 = 3 * u * u * t;
        var b2 = 3 * u * t * t;
        var b3 = t * t * t;
        return new TracePoint(
            b0 * segment.Start.X + b1 * segment.Control1.X + b2 * segment.Control2.X + b3 * segment.End.X,
            b0 * segment.Start.Y + b1 * segment.Control1.Y + b2 * segment.Control2.Y + b3 * segment.End.Y);
    }

    /// <summary>
    /// The magnitude of the cross product is the perpendicular distance only because FitLine
    /// directions are unit vectors.
    /// </summary>
    private static double DistanceToLine(TracePoint p, FitLine line)
    {
        var relative = Subtract(p, line.Center);
        return Math.Abs(Cross(relative, line.Direction));
    }

    private static TracePoint Mid(TracePoint a, TracePoint b)
    {
        return new TracePoint((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
    }

    private static TracePoint Lerp(TracePoint a, TracePoint b, double t)
    {
        return new TracePoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    private static TracePoint Add(TracePoint a, TracePoint b) => new(a.X + b.X, a.Y + b.Y);
    private static TracePoint Subtract(TracePoint a, TracePoint b) => new(a.X - b.X, a.Y - b.Y);
    private static TracePoint Multiply(TracePoint a, double k) => new(a.X * k, a.Y * k);
    private static double Dot(TracePoint a, TracePoint b) => a.X * b.X + a.Y * b.Y;
    private static double Cross(TracePoint a, TracePoint b) => a.X * b.Y - a.Y * b.X;
    private static double Length(TracePoint a) => Math.Sqrt(a.X * a.X + a.Y * a.Y);
    private static double Distance(TracePoint a, TracePoint b) => Length(Subtract(a, b));

    /// <summary>
    /// Near-zero vectors become (0, 0) instead of dividing by zero; TryMergeCurves relies on this
    /// by testing the length afterwards.
    /// </summary>
    private static TracePoint Normalize(TracePoint a)
    {
        var len = Length(a);
        return len <= 1e-12 ? new TracePoint(0.0, 0.0) : new TracePoint(a.X / len, a.Y / len);
    }

    /// <summary>
    /// Prefix sums of x, y, x*x, x*y and y*y over the closed path, so that the sums over any index
    /// range i..j cost two array reads each.
    /// </summary>
    private sealed class PrefixMoments
    {
        private readonly double[] _x;
        private readonly double[] _y;
        private readonly double[] _xx;
        private readonly double[] _xy;
        private readonly double[] _yy;
        private readonly IReadOnlyList<TracePoint> _points;

        public PrefixMoments(IReadOnlyList<TracePoint> points)
        {
            _points = points;
            var n = points.Count;
            _x = new double[n + 1];
            _y = new double[n + 1];
            _xx = new double[n + 1];
            _xy = new double[n + 1];
            _yy = new double[n + 1];

            for (var i = 0; i < n; i++)
            {
                var x = points[i].X;
                var y = points[i].Y;
                _x[i + 1] = _x[i] + x;
                _y[i + 1] = _y[i] + y;
                _xx[i + 1] = _xx[i] + x * x;
                _xy[i + 1] = _xy[i] + x * y;
                _yy[i + 1] = _yy[i] + y * y;
            }
        }

        /// <summary>
        /// Returns the root-mean-square residual of points i..j against the
        /// unnormalized line through point i and point j.
        /// </summary>
        public double SegmentPenalty(int i, int j)
        {
            // Adjacent or identical indices carry no interior points and cost nothing.
            if (j <= i + 1)
            {
                return 0.0;
            }

            var start = _points[i];
            var end = _points[j];
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            // Coincident endpoints define no line; the infinite cost keeps such a route from ever
            // winning on penalty.
            if (Math.Sqrt(dx * dx + dy * dy) <= 1e-12)
            {
                return double.PositiveInfinity;
            }

            // The normal (dy, -dx) has the chord's length, so the result is the RMS distance
            // scaled by that length. For (0, 0), (1, 1), (2, 0) with i = 0 and j = 2, the normal
            // is (0, -2) and the result is about 1.155, twice the true RMS distance of about
            // 0.577.
            var nx = dy;
            var ny = -dx;
            var c = -(nx * start.X + ny * start.Y);

            var count = j - i + 1;
            var sumX = Sum(_x, i, j);
            var sumY = Sum(_y, i, j);
            var sumXX = Sum(_xx, i, j);
            var sumXY = Sum(_xy, i, j);
            var sumYY = Sum(_yy, i, j);

            // sum((a*x + b*y + c)^2)
            var residual = nx * nx * sumXX + 2 * nx * ny * sumXY + ny * ny * sumYY +
                           2 * nx * c * sumX + 2 * ny * c * sumY + c * c * count;
            // Max with zero stops rounding error from producing a negative value under the square
            // root.
            return Math.Sqrt(Math.Max(0.0, residual / count));
        }

        /// <summary>
        /// The sum over indices start to end inclusive, using the extra leading zero in each prefix
        /// array.
        /// </summary>
        private static double Sum(double[] prefix, int start, int end) => prefix[end + 1] - prefix[start];
    }

    /// <summary>
    /// Points lists the anchors and CurveSegments holds the segments; both lists are set when the
    /// result is built.
    /// </summary>
    internal sealed class Result
    {
        public required List<TracePoint> Points { get; init; }
        public required List<TraceCurveSegment> CurveSegments { get; init; }
    }
}
