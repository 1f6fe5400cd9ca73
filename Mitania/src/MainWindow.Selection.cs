/*
 * Works out scissor-trim cuts and manages which workspace items are selected. For the cut, a
 * source path is normalized to an explicit point list in which closed paths repeat their first
 * point. FindScissorTrimIntersections collects the arc-length positions where other eligible items
 * cross it. TryBuildScissorTrimInterval picks the piece between the crossings that surrounds the
 * hover position, and BuildScissorTrimKeptPaths returns what remains.
 * TryAutoJoinScissorTrimResults then merges the resulting open paths with nearby open paths. The
 * selection methods keep _selectedItems and the primary _selectedItem consistent, then refresh the
 * inspector, visuals and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;


namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the smallest distance from the point to any of the item's tool paths, or
        /// double.MaxValue when no path has a usable segment. Each path is normalized first, so a
        /// closed path also offers its closing edge.
        /// </summary>
        private double DistanceToScissorTrimItem(Point canvasPoint, WorkspaceItem item)
        {
            var bestDistance = double.MaxValue;
            foreach (var path in BuildToolPaths(item))
            {
                var closed = IsPathEffectivelyClosed(item, path);
                var normalized = NormalizeScissorTrimPath(path, closed);
                if (TryProjectPointAlongScissorTrimPath(canvasPoint, normalized, out var distance, out _))
                {
                    bestDistance = Math.Min(bestDistance, distance);
                }
            }

            return bestDistance;
        }

        /// <summary>
        /// Projects the point onto each segment in turn and keeps the nearest projection, reporting
        /// both its distance and its arc length from the path start. Example: for the path
        /// (0,0),(10,0),(10,10) and the point (12,5), the second segment gives (10,5) at distance
        /// 2, so distanceAlong is 10 + 10*0.5 = 15. Because the test is strict, a tie keeps the
        /// earlier segment.
        /// </summary>
        private static bool TryProjectPointAlongScissorTrimPath(Point point, IReadOnlyList<Point> path, out double bestDistance, out double distanceAlong)
        {
            bestDistance = double.MaxValue;
            distanceAlong = 0.0;
            if (path.Count < 2)
            {
                return false;
            }

            var accumulated = 0.0;
            for (var index = 0; index < path.Count - 1; index++)
            {
                var start = path[index];
                var end = path[index + 1];
                var segment = end - start;
                var segmentLength = segment.Length;
                // A zero-length segment adds no length and has no direction to project onto.
                // Skipping it also keeps the projection factor from dividing by zero.
                if (segmentLength <= 1e-9)
                {
                    continue;
                }

                var t = GetSegmentProjectionFactor(point, start, end);
                var projection = new Point(start.X + ((end.X - start.X) * t), start.Y + ((end.Y - start.Y) * t));
                var distance = (point - projection).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    distanceAlong = accumulated + (segmentLength * t);
                }

                accumulated += segmentLength;
            }

            // The result is false when there are fewer than two points, or when every segment is
            // degenerate.
            return bestDistance < double.MaxValue;
        }

        /// <summary>
        /// Tests every source segment against every segment of each visible, unlocked, ungrouped,
        /// supported item, and records each hit by its arc length along the source. The source path
        /// is never tested against itself, so its self-crossings do not split it. The hits come
        /// back sorted from the source start, which is the boundary order
        /// TryBuildScissorTrimInterval expects.
        /// </summary>
        private List<ScissorTrimIntersection> FindScissorTrimIntersections(ScissorTrimPathRef source)
        {
            var intersections = new List<ScissorTrimIntersection>();
            // Cumulative lengths turn a hit's segment index and fraction into an arc length.
            // Example: with [0,10,20], a hit on segment 1 at firstT 0.3 lies at 10 + 10*0.3 = 13.
            var sourceCumulative = BuildScissorTrimCumulativeDistances(source.Points);
            const double tolerance = 0.025;
            foreach (var candidate in _workspaceItems)
            {
                if (!IsItemVisible(candidate) || IsItemLocked(candidate) || IsScissorTrimGrouped(candidate) || !IsScissorTrimSupportedItem(candidate))
                {
                    continue;
                }

                var candidatePaths = BuildToolPaths(candidate);
                for (var candidateIndex = 0; candidateIndex < candidatePaths.Count; candidateIndex++)
                {
                    // Only the source path itself is excluded. The same item's other tool paths
                    // still act as cutters.
                    if (ReferenceEquals(candidate, source.Item) && candidateIndex == source.PathIndex)
                    {
                        continue;
                    }

                    var candidatePath = NormalizeScissorTrimPath(candidatePaths[candidateIndex], IsPathEffectivelyClosed(candidate, candidatePaths[candidateIndex]));
                    if (candidatePath.Count < 2)
                    {
                        continue;
                    }

                    for (var sourceSegment = 0; sourceSegment < source.Points.Count - 1; sourceSegment++)
                    {
                        var sourceStart = source.Points[sourceSegment];
                        var sourceEnd = source.Points[sourceSegment + 1];
                        var sourceSegmentLength = (sourceEnd - sourceStart).Length;
                        if (sourceSegmentLength <= 1e-9)
                        {
                            continue;
                        }

                        for (var candidateSegment = 0; candidateSegment < candidatePath.Count - 1; candidateSegment++)
                        {
                            if (!TryScissorTrimSegmentIntersection(
                                sourceStart,
                                sourceEnd,
                                candidatePath[candidateSegment],
                                candidatePath[candidateSegment + 1],
                                out var point,
                                out var firstT))
                            {
                                continue;
                            }

                            var distanceAlongSource = sourceCumulative[sourceSegment] + (sourceSegmentLength * firstT);
                            AddScissorTrimIntersectionDistinct(
                                intersections,
                                new ScissorTrimIntersection(distanceAlongSource, point),
                                tolerance);
                        }
                    }
                }
            }

            return intersections
                .OrderBy(hit => hit.DistanceAlongSource)
                .ToList();
        }

        /// <summary>
        /// Drops the candidate when an existing hit is within tolerance either by arc length or by
        /// position. This is how a source crossing a shared candidate vertex, which is reported
        /// once per adjacent segment, becomes one boundary. On a closed source, whose start and end
        /// coincide, it also merges a hit at the start with one at the end.
        /// </summary>
        private static void AddScissorTrimIntersectionDistinct(
            List<ScissorTrimIntersection> intersections,
            ScissorTrimIntersection candidate,
            double tolerance)
        {
            foreach (var existing in intersections)
            {
                if (Math.Abs(existing.DistanceAlongSource - candidate.DistanceAlongSource) <= tolerance ||
                    (existing.Point - candidate.Point).Length <= tolerance)
                {
                    return;
                }
            }

            intersections.Add(candidate);
        }

        /// <summary>
        /// Intersects segment a–b with segment c–d using the parametric form a + t*r = c + u*s with
        /// 2D cross products. tOnFirst is the fraction along a–b.
        /// </summary>
        private static bool TryScissorTrimSegmentIntersection(
            Point a,
            Point b,
            Point c,
            Point d,
            out Point intersection,
            out double tOnFirst)
        {
            intersection = default;
            tOnFirst = 0.0;
            var r = b - a;
            var s = d - c;
            var denominator = CrossScissorTrim(r, s);
            var offset = c - a;
            const double tolerance = 0.025;
            // A near-zero cross product means the segments are parallel, collinear or degenerate,
            // so there is no single crossing to solve for.
            if (Math.Abs(denominator) <= 1e-10)
            {
                // Endpoint contact on parallel edges is enough to split the source path.
                foreach (var (pointA, tValue, pointB) in new[]
                {
                    (a, 0.0, c), (a, 0.0, d), (b, 1.0, c), (b, 1.0, d),
                })
                {
                    if ((pointA - pointB).Length <= tolerance)
                    {
                        intersection = new Point((pointA.X + pointB.X) * 0.5, (pointA.Y + pointB.Y) * 0.5);
                        tOnFirst = tValue;
                        return true;
                    }
                }

                return false;
            }

            // Example: a=(0,0), b=(10,0), c=(4,-2), d=(4,2) give r=(10,0), s=(0,4), a denominator
            // of 40 and offset (4,-2). Then t = 16/40 = 0.4 and u = 20/40 = 0.5, so the hit is
            // (4,0).
            var t = CrossScissorTrim(offset, s) / denominator;
            var u = CrossScissorTrim(offset, r) / denominator;
            const double segmentTolerance = 1e-8;
            if (t < -segmentTolerance || t > 1.0 + segmentTolerance || u < -segmentTolerance || u > 1.0 + segmentTolerance)
            {
                return false;
            }

            // The 1e-8 slack admits hits just past a segment end, such as at shared vertices.
            // Clamping then keeps the point and its arc length on the segment.
            t = Math.Clamp(t, 0.0, 1.0);
            intersection = new Point(a.X + (r.X * t), a.Y + (r.Y * t));
            tOnFirst = t;
            return true;
        }

        private static double CrossScissorTrim(Vector a, Vector b)
        {
            return (a.X * b.Y) - (a.Y * b.X);
        }

        /// <summary>
        /// Picks the piece between consecutive boundaries that contains hoverDistance. Intervals
        /// are checked in order and the first match decides. A match that is too short returns
        /// false without trying a later interval, and hovering exactly on a boundary matches the
        /// earlier interval. For a closed path, trimEnd can exceed the total length when the piece
        /// wraps past the start.
        /// </summary>
        private static bool TryBuildScissorTrimInterval(
            IReadOnlyList<Point> path,
            bool closed,
            double hoverDistance,
            IReadOnlyList<ScissorTrimIntersection> intersections,
            out double trimStart,
            out double trimEnd)
        {
            trimStart = 0.0;
            trimEnd = 0.0;
            var total = GetPathLength(path);
            if (total <= 1e-9)
            {
                return false;
            }

            const double boundaryTolerance = 0.025;
            var boundaries = intersections
                .Select(hit => Math.Clamp(hit.DistanceAlongSource, 0.0, total))
                .OrderBy(value => value)
                .ToList();

            if (!closed)
            {
                // On an open path, both ends are always boundaries. Example: with total 30, hits
                // at 10 and 20, and hover 14, the boundaries are [0,10,20,30] and the trim is
                // 10..20.
                var points = new List<double> { 0.0 };
                foreach (var boundary in boundaries)
                {
                    // Hits within tolerance of either end are skipped, because the ends are
                    // already boundaries and would otherwise yield near-empty pieces.
                    if (boundary <= boundaryTolerance || boundary >= total - boundaryTolerance)
                    {
                        continue;
                    }

                    if (Math.Abs(points[points.Count - 1] - boundary) > boundaryTolerance)
                    {
                        points.Add(boundary);
                    }
                }

                points.Add(total);
                for (var index = 0; index < points.Count - 1; index++)
                {
                    var start = points[index];
                    var end = points[index + 1];
                    if (hoverDistance >= start - boundaryTolerance && hoverDistance <= end + boundaryTolerance)
                    {
                        trimStart = start;
                        trimEnd = end;
                        return trimEnd - trimStart > 0.05;
                    }
                }

                return false;
            }

            // A closed path needs at least two crossings to isolate a piece. With one crossing,
            // the whole loop would be removed.
            if (boundaries.Count < 2)
            {
                return false;
            }

            // The last interval runs from the final boundary around to the first, shifted by
            // total. Example: with boundaries 5 and 25, total 30, and hover 2, the hover becomes
            // 32 and the trim is 25..35.
            for (var index = 0; index < boundaries.Count; index++)
            {
                var start = boundaries[index];
                var end = index == boundaries.Count - 1
                    ? boundaries[0] + total
                    : boundaries[index + 1];
                var hover = hoverDistance;
                if (index == boundaries.Count - 1 && hover < boundaries[0])
                {
                    hover += total;
                }

                if (hover >= start - boundaryTolerance && hover <= end + boundaryTolerance)
                {
                    trimStart = start;
                    trimEnd = end;
                    return trimEnd - trimStart > 0.05;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the complement of the trim interval. An open path can keep up to two pieces, and
        /// each is kept only if it is longer than 0.05. A closed path keeps a single piece running
        /// from trimEnd around to trimStart. An empty list means nothing remains.
        /// </summary>
        private static List<List<Point>> BuildScissorTrimKeptPaths(
            IReadOnlyList<Point> path,
            bool closed,
            double trimStart,
            double trimEnd)
        {
            var total = GetPathLength(path);
            var results = new List<List<Point>>();
            if (total <= 1e-9)
            {
                return results;
            }

            if (!closed)
            {
                if (trimStart > 0.05)
                {
                    results.Add(ExtractScissorTrimRange(path, 0.0, trimStart, circular: false));
                }

                if (trimEnd < total - 0.05)
                {
                    results.Add(ExtractScissorTrimRange(path, trimEnd, total, circular: false));
                }

                return results;
            }

            // Example: trim 25..35 on a loop of length 30 gives the gap 35..55, which
            // ExtractScissorTrimRange reduces to the plain range 5..25.
            var gapStart = trimEnd;
            var gapEnd = trimStart + total;
            var kept = ExtractScissorTrimRange(path, gapStart, gapEnd, circular: true);
            if (kept.Count >= 2)
            {
                results.Add(kept);
            }

            return results;
        }

        /// <summary>
        /// Cuts the sub-path between two arc lengths. In circular mode, distances may lie beyond
        /// the total and are wrapped, and a span covering the whole loop returns a copy of every
        /// point.
        /// </summary>
        private static List<Point> ExtractScissorTrimRange(IReadOnlyList<Point> path, double startDistance, double endDistance, bool circular)
        {
            var total = GetPathLength(path);
            if (path.Count < 2 || total <= 1e-9 || endDistance <= startDistance)
            {
                return new List<Point>();
            }

            if (!circular)
            {
                return ExtractScissorTrimLinearRange(path, Math.Clamp(startDistance, 0.0, total), Math.Clamp(endDistance, 0.0, total));
            }

            var span = endDistance - startDistance;
            if (span >= total - 1e-9)
            {
                return path.Select(point => new Point(point.X, point.Y)).ToList();
            }

            // C#'s % keeps the sign of the dividend, so a negative start has to be shifted back
            // into 0..total.
            var normalizedStart = startDistance % total;
            if (normalizedStart < 0.0)
            {
                normalizedStart += total;
            }

            var normalizedEnd = normalizedStart + span;
            if (normalizedEnd <= total + 1e-9)
            {
                return ExtractScissorTrimLinearRange(path, normalizedStart, Math.Min(total, normalizedEnd));
            }

            // A range that wraps past the end is taken in two parts. Example: 25..35 on total 30
            // becomes 25..30 followed by 0..5.
            var first = ExtractScissorTrimLinearRange(path, normalizedStart, total);
            var second = ExtractScissorTrimLinearRange(path, 0.0, normalizedEnd - total);
            if (first.Count == 0)
            {
                return second;
            }

            if (second.Count == 0)
            {
                return first;
            }

            var tolerance = 0.025;
            // On a normalized closed path, the first part ends and the second part begins at the
            // same seam point, so one copy is removed.
            if ((first[first.Count - 1] - second[0]).Length <= tolerance)
            {
                second.RemoveAt(0);
            }

            first.AddRange(second);
            return first;
        }

        /// <summary>
        /// Builds the result from the interpolated start point, then the original vertices that lie
        /// strictly inside the range, then the interpolated end point. The first and last vertices
        /// are never added directly, because the clamped end points already stand for them.
        /// </summary>
        private static List<Point> ExtractScissorTrimLinearRange(IReadOnlyList<Point> path, double startDistance, double endDistance)
        {
            var result = new List<Point>();
            if (path.Count < 2 || endDistance <= startDistance)
            {
                return result;
            }

            var cumulative = BuildScissorTrimCumulativeDistances(path);
            var total = cumulative[cumulative.Length - 1];
            startDistance = Math.Clamp(startDistance, 0.0, total);
            endDistance = Math.Clamp(endDistance, 0.0, total);
            if (endDistance <= startDistance)
            {
                return result;
            }

            AddPointIfDifferent(result, GetScissorTrimPointAtDistance(path, cumulative, startDistance));
            for (var index = 1; index < path.Count - 1; index++)
            {
                var distance = cumulative[index];
                if (distance > startDistance + 1e-9 && distance < endDistance - 1e-9)
                {
                    AddPointIfDifferent(result, path[index]);
                }
            }

            AddPointIfDifferent(result, GetScissorTrimPointAtDistance(path, cumulative, endDistance));
            return result;
        }

        /// <summary>
        /// Entry i holds the arc length from the first point to vertex i. Example:
        /// (0,0),(3,4),(3,10) gives [0,5,11]. An empty path gives an empty array.
        /// </summary>
        private static double[] BuildScissorTrimCumulativeDistances(IReadOnlyList<Point> path)
        {
            var cumulative = new double[path.Count];
            for (var index = 1; index < path.Count; index++)
            {
                cumulative[index] = cumulative[index - 1] + (path[index] - path[index - 1]).Length;
            }

            return cumulative;
        }

        /// <summary>
        /// Finds the first segment whose cumulative span contains the distance and interpolates
        /// along it. Example: with [0,5,11], distance 8 falls in segment 1 at t = (8-5)/6 = 0.5,
        /// which is (3,7). A zero-length segment returns its start vertex.
        /// </summary>
        private static Point GetScissorTrimPointAtDistance(IReadOnlyList<Point> path, IReadOnlyList<double> cumulative, double distance)
        {
            if (distance <= 0.0)
            {
                return path[0];
            }

            if (distance >= cumulative[cumulative.Count - 1])
            {
                return path[path.Count - 1];
            }

            for (var index = 0; index < path.Count - 1; index++)
            {
                var start = cumulative[index];
                var end = cumulative[index + 1];
                if (distance < start - 1e-9 || distance > end + 1e-9)
                {
                    continue;
                }

                var span = end - start;
                if (span <= 1e-9)
                {
                    return path[index];
                }

                var t = Math.Clamp((distance - start) / span, 0.0, 1.0);
                return new Point(
                    path[index].X + ((path[index + 1].X - path[index].X) * t),
                    path[index].Y + ((path[index + 1].Y - path[index].Y) * t));
            }

            return path[path.Count - 1];
        }

        /// <summary>
        /// Keeps only finite points, added through AddPointIfDifferent. For a closed path, it
        /// appends the first point when the last is not within 0.001 of it, so the closing edge
        /// becomes an explicit segment. The arc-length code can then treat a loop as a polyline
        /// from start back to start.
        /// </summary>
        private static List<Point> NormalizeScissorTrimPath(IReadOnlyList<Point> source, bool closed)
        {
            var result = new List<Point>();
            foreach (var point in source)
            {
                if (IsFinitePoint(point))
                {
                    AddPointIfDifferent(result, point);
                }
            }

            if (closed && result.Count >= 2 && !ArePointsNear(result[0], result[result.Count - 1], 0.001))
            {
                result.Add(result[0]);
            }

            return result;
        }

        /// <summary>
        /// More than two points are required, so a two-point path whose ends coincide is not
        /// treated as closed.
        /// </summary>
        private static bool IsClosedScissorTrimPath(IReadOnlyList<Point> path)
        {
            return path.Count > 2 && ArePointsNear(path[0], path[path.Count - 1], 0.001);
        }

        /// <summary>
        /// Undoes the closing duplicate that NormalizeScissorTrimPath adds, so a closed result
        /// stores each vertex once. The points are copied, and open paths are returned unchanged.
        /// </summary>
        private static List<Point> PrepareScissorTrimPathForItem(IReadOnlyList<Point> path, bool closed)
        {
            var result = path.Select(point => new Point(point.X, point.Y)).ToList();
            if (closed && result.Count > 2 && ArePointsNear(result[0], result[result.Count - 1], 0.001))
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// True only when at least one other workspace item shares this item's non-blank
        /// ObjectGroupId. The count includes the item itself, hence the &gt; 1 test, so an item
        /// that is alone in its group counts as ungrouped.
        /// </summary>
        private bool IsScissorTrimGrouped(WorkspaceItem item)
        {
            if (string.IsNullOrWhiteSpace(item.ObjectGroupId))
            {
                return false;
            }

            return _workspaceItems.Count(candidate => string.Equals(candidate.ObjectGroupId, item.ObjectGroupId, StringComparison.Ordinal)) > 1;
        }

        private static bool IsScissorTrimSupportedItem(WorkspaceItem item)
        {
            return !IsSpecialConstructionReference(item) &&
                item.Kind is WorkspaceItemKind.Rectangle or
                    WorkspaceItemKind.Ellipse or
                    WorkspaceItemKind.Line or
                    WorkspaceItemKind.Text or
                    WorkspaceItemKind.Polyline;
        }

        /// <summary>
        /// For each created result that is still present and joinable, it first closes the result
        /// if the result's own ends meet. Otherwise it joins the result to the nearest open
        /// endpoint of a compatible item and repeats. The return value counts both joins and
        /// closings. joinedResult starts as the first created result still present, and it ends as
        /// the last item that was joined or closed.
        /// </summary>
        private int TryAutoJoinScissorTrimResults(IReadOnlyList<WorkspaceItem> createdResults, out WorkspaceItem? joinedResult)
        {
            joinedResult = createdResults.FirstOrDefault(item => _workspaceItems.Contains(item));
            var joinCount = 0;
            foreach (var createdResult in createdResults.ToList())
            {
                if (!_workspaceItems.Contains(createdResult) || !CanConvertOpenNodePathForJoin(createdResult))
                {
                    continue;
                }

                var currentResult = createdResult;
                // Capping the rounds at four bounds how many neighbours one result can absorb in a
                // chain.
                for (var iteration = 0; iteration < 4; iteration++)
                {
                    if (!_workspaceItems.Contains(currentResult) || !CanConvertOpenNodePathForJoin(currentResult))
                    {
                        break;
                    }

                    var currentPoints = GetScissorTrimOpenPathPoints(currentResult);
                    if (currentPoints.Count < 2)
                    {
                        break;
                    }

                    if (TryCloseScissorTrimPathIfEndpointsMeet(currentResult, currentPoints))
                    {
                        joinedResult = currentResult;
                        joinCount++;
                        break;
                    }

                    WorkspaceItem? bestMate = null;
                    var bestStartEnd = -1;
                    var bestMateEnd = -1;
                    // Starting at the tolerance means only endpoints within it qualify. Because
                    // the test is <=, a later pair at an equal distance replaces an earlier one.
                    var bestDistance = ScissorTrimAutoJoinToleranceMm;
                    foreach (var candidate in _workspaceItems.ToList())
                    {
                        // Other created results are excluded, so results from the same cut are not
                        // merged with each other. Mates must be on the same layer and have the
                        // same Operation.
                        if (ReferenceEquals(candidate, currentResult) ||
                            createdResults.Contains(candidate) ||
                            IsItemLocked(candidate) ||
                            IsScissorTrimGrouped(candidate) ||
                            !CanConvertOpenNodePathForJoin(candidate) ||
                            !string.Equals(candidate.LayerId, currentResult.LayerId, StringComparison.Ordinal) ||
                            candidate.Operation != currentResult.Operation)
                        {
                            continue;
                        }

                        var candidatePoints = GetScissorTrimOpenPathPoints(candidate);
                        if (candidatePoints.Count < 2)
                        {
                            continue;
                        }

                        // All four start/end pairings are compared. Index 0 is a path's start and
                        // Count - 1 is its end.
                        var currentIndices = new[] { 0, currentPoints.Count - 1 };
                        var candidateIndices = new[] { 0, candidatePoints.Count - 1 };
                        foreach (var currentIndex in currentIndices)
                        {
                            foreach (var candidateIndex in candidateIndices)
                            {
                                var distance = (currentPoints[currentIndex] - candidatePoints[candidateIndex]).Length;
                                if (distance <= bestDistance)
                                {
                                    bestDistance = distance;
                                    bestMate = candidate;
                                    bestStartEnd = currentIndex;
                                    bestMateEnd = candidateIndex;
                                }
                            }
                        }
                    }

                    if (bestMate == null || bestStartEnd < 0 || bestMateEnd < 0)
                    {
                        break;
                    }

                    var matePoints = GetScissorTrimOpenPathPoints(bestMate);
                    var joined = BuildJoinedOpenPathFromEndpoints(
                        currentPoints,
                        bestStartEnd,
                        matePoints,
                        bestMateEnd,
                        out _);
                    if (joined.Count < 2)
                    {
                        break;
                    }

                    joined = NormalizePathPoints(joined, false);
                    SetPolylineFromAbsolutePoints(currentResult, joined, false);
                    ApplyItemToVisual(currentResult);
                    // The mate's points now live in currentResult, so the mate is removed from the
                    // workspace.
                    RemoveWorkspaceItem(bestMate, pushUndo: false);
                    joinCount++;
                    joinedResult = currentResult;

                    // The points are read back from the item rather than taken from joined, so the
                    // closing check sees exactly what was stored.
                    var joinedPoints = GetScissorTrimOpenPathPoints(currentResult);
                    if (TryCloseScissorTrimPathIfEndpointsMeet(currentResult, joinedPoints))
                    {
                        joinCount++;
                        break;
                    }
                }
            }

            return joinCount;
        }

        /// <summary>
        /// Only an open polyline with at least three points can close. When its ends are within
        /// tolerance, both ends are moved to their midpoint and one copy is dropped. Example: ends
        /// (0,0) and (0.2,0) both become (0.1,0), then the last point is removed.
        /// </summary>
        private bool TryCloseScissorTrimPathIfEndpointsMeet(WorkspaceItem item, IReadOnlyList<Point> points)
        {
            if (item.Kind != WorkspaceItemKind.Polyline || item.IsClosedPolyline || points.Count < 3)
            {
                return false;
            }

            if ((points[0] - points[points.Count - 1]).Length > ScissorTrimAutoJoinToleranceMm)
            {
                return false;
            }

            var closed = points.Select(point => new Point(point.X, point.Y)).ToList();
            var mid = new Point(
                (closed[0].X + closed[closed.Count - 1].X) * 0.5,
                (closed[0].Y + closed[closed.Count - 1].Y) * 0.5);
            closed[0] = mid;
            closed[closed.Count - 1] = mid;
            if (ArePointsNear(closed[0], closed[closed.Count - 1], 0.001))
            {
                closed.RemoveAt(closed.Count - 1);
            }

            SetPolylineFromAbsolutePoints(item, NormalizePathPoints(closed, true), isClosed: true);
            ApplyItemToVisual(item);
            return true;
        }

        /// <summary>
        /// A Line becomes two points, with Width and Height used as the offset of its end from X,Y.
        /// An open polyline gives its absolute points. Every other item gives an empty list, which
        /// callers treat as not joinable.
        /// </summary>
        private static List<Point> GetScissorTrimOpenPathPoints(WorkspaceItem item)
        {
            if (item.Kind == WorkspaceItemKind.Line)
            {
                return new List<Point>
                {
                    new Point(item.X, item.Y),
                    new Point(item.X + item.Width, item.Y + item.Height),
                };
            }

            if (item.Kind == WorkspaceItemKind.Polyline && !item.IsClosedPolyline)
            {
                return GetAbsolutePolylinePoints(item);
            }

            return new List<Point>();
        }

		/// <summary>
		/// Replaces the selection with one item. An item whose hit testing is disabled is treated
		/// as null.
		/// </summary>
		private void SelectItem(WorkspaceItem? item)
		{
			if (item != null && !IsConstructionGeometryHitTestEnabled(item))
			{
				item = null;
			}

			// The node selection, corner-radius hover and numeric preview belong to the previous
			// item, so they are reset only when the primary item actually changes.
			if (!ReferenceEquals(item, _selectedItem))
			{
				ClearNodeSelection();
				_isRectangleCornerRadiusMeasurementHovered = false;
				CancelShapeCornerNumericInputPreview();
			}

			_selectedItems.Clear();
			_selectedItem = item;

			// Selecting an item clears any selected pinned measurement and refreshes the quote
			// panel. Passing null leaves the pinned measurement selected.
			if (item != null && _selectedPinnedMeasurement != null)
			{
				_selectedPinnedMeasurement = null;
				UpdateQuotePropertiesPanel();
			}

			if (item != null)
			{
				// _selectedItems holds the expanded set, while _selectedItem stays the requested
				// item. Unlike SetSelection, the expanded items are not filtered by hit-test
				// state.
				foreach (var selectedItem in ExpandItemsForObjectSelection(new[] { item }))
				{
					_selectedItems.Add(selectedItem);
				}
			}

			UpdateInspector();
			RefreshSelectionVisuals();
			UpdateStatus(item == null ? "Nessuna selezione." : $"Selezionato: {BuildSelectionStatusText()}");
		}

		/// <summary>
		/// Returns the selection in workspace order, not in the order items were selected, as a new
		/// list on every call.
		/// </summary>
		private IReadOnlyList<WorkspaceItem> GetSelectedItems()
		{
			if (_selectedItems.Count == 0)
			{
				return Array.Empty<WorkspaceItem>();
			}

			return _workspaceItems.Where(item => _selectedItems.Contains(item)).ToList();
		}

		private bool IsItemSelected(WorkspaceItem item)
		{
			return _selectedItems.Contains(item);
		}

		/// <summary>
		/// Returns every polyline that shares the non-blank compound id, including the item itself
		/// when it is a polyline.
		/// </summary>
		private IReadOnlyList<WorkspaceItem> GetBooleanCompoundItems(WorkspaceItem item)
		{
			if (string.IsNullOrWhiteSpace(item.BooleanCompoundGroupId))
			{
				return Array.Empty<WorkspaceItem>();
			}

			return _workspaceItems
				.Where(candidate =>
					candidate.Kind == WorkspaceItemKind.Polyline &&
					candidate.BooleanCompoundGroupId == item.BooleanCompoundGroupId)
				.ToList();
		}

		/// <summary>
		/// Returns the axis-aligned box around all snapshot points. Only the first snapshot is
		/// checked for emptiness, and later empty snapshots simply add no points.
		/// </summary>
		private Rect GetCompoundResizeBounds(IReadOnlyList<CompoundResizeSnapshot> snapshots)
		{
			if (snapshots.Count == 0 || snapshots[0].AbsolutePoints.Count == 0)
			{
				return Rect.Empty;
			}

			var minX = snapshots.SelectMany(snapshot => snapshot.AbsolutePoints).Min(point => point.X);
			var minY = snapshots.SelectMany(snapshot => snapshot.AbsolutePoints).Min(point => point.Y);
			var maxX = snapshots.SelectMany(snapshot => snapshot.AbsolutePoints).Max(point => point.X);
			var maxY = snapshots.SelectMany(snapshot => snapshot.AbsolutePoints).Max(point => point.Y);
			return new Rect(new Point(minX, minY), new Point(maxX, maxY));
		}

		/// <summary>
		/// Expands the requested items, drops those that cannot be hit-tested, and reorders the
		/// rest into workspace order. Unlike SelectItem, it leaves any pinned measurement selection
		/// alone.
		/// </summary>
		private void SetSelection(IEnumerable<WorkspaceItem> items, WorkspaceItem? primaryItem = null)
		{
			var requested = ExpandItemsForObjectSelection(items)
				.Where(IsConstructionGeometryHitTestEnabled)
				.ToList();
			var requestedItems = _workspaceItems.Where(requested.Contains).ToList();
			// The node selection survives only in the Nodes tool, and only when the new selection
			// is exactly the current primary item.
			if (_currentTool != WorkspaceTool.Nodes ||
				requestedItems.Count != 1 ||
				!ReferenceEquals(requestedItems[0], _selectedItem))
			{
				ClearNodeSelection();
			}

			_selectedItems.Clear();
			foreach (var requestedItem in requestedItems)
			{
				_selectedItems.Add(requestedItem);
			}

			// The primary item is chosen in this order: none when the selection is empty, then the
			// given primaryItem if it is included, then the current primary if it is still
			// selected. Otherwise it falls to the last selected item in workspace order.
			if (_selectedItems.Count == 0)
			{
				_selectedItem = null;
			}
			else if (primaryItem != null && _selectedItems.Contains(primaryItem))
			{
				_selectedItem = primaryItem;
			}
			else if (_selectedItem == null || !_selectedItems.Contains(_selectedItem))
			{
				_selectedItem = requestedItems[^1];
			}

			UpdateInspector();
			RefreshSelectionVisuals();
			UpdateStatus(_selectedItems.Count == 0 ? "Nessuna selezione." : $"Selezionato: {BuildSelectionStatusText()}");
		}

        /// <summary>
        /// Selects every visible, hit-testable item and makes the last one primary. The status set
        /// inside SetSelection is then overwritten with a count, which is the size of allItems
        /// before expansion.
        /// </summary>
        private void SelectAllWorkspaceItems_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var allItems = _workspaceItems
                .Where(item => IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item))
                .ToList();

            if (allItems.Count == 0)
            {
                SelectItem(null);
                UpdateStatus("Nessun elemento selezionabile nell'area di lavoro.");
                return;
            }

            SetSelection(allItems, allItems.LastOrDefault());
            UpdateStatus(allItems.Count == 1 ? "Selezionato 1 elemento." : $"Selezionati {allItems.Count} elementi.");
        }

        /// <summary>
        /// Clears node editing and any pinned measurement before clearing the item selection, so
        /// the status and panels end up showing no selection.
        /// </summary>
        private void DeselectAllWorkspaceItems_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearNodeSelection();
            if (_selectedPinnedMeasurement != null)
            {
                SelectPinnedMeasurement(null, true);
            }

            SelectItem(null);
        }
    }
}
