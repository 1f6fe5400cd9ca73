/*
 * Reduces binary raster strokes to one-pixel-wide skeletons and repairs them. Thinning returns a
 * new array, while bridging and pruning edit the array they are given in place. Any nonzero byte
 * counts as ink, bridging writes 1 for new pixels, and arrays are indexed [y, x]. The shared
 * neighbor rule in CountNeighbors and GetNeighbors treats a diagonal pixel as adjacent only when
 * neither orthogonal pixel between them is set, so endpoints and junctions are judged on that
 * reduced connectivity. Thinning never clears the outermost row or column, and endpoints are only
 * looked for inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitania.ImageTracing
{
    internal static class ImageTraceSkeletonizer
    {
        /// <summary>
        /// Offsets in row-major order from the top-left; GetNeighbors returns neighbors in this
        /// order.
        /// </summary>
        private static readonly (int dx, int dy)[] NeighborOffsets =
        {
            (-1, -1), (0, -1), (1, -1),
            (-1, 0),           (1, 0),
            (-1, 1),  (0, 1),  (1, 1)
        };

        /// <summary>
        /// Repeats two sub-passes until a full round removes nothing. Each sub-pass collects every
        /// deletable pixel against the unchanged buffer and only then clears them, so deletions in
        /// one scan do not affect tests later in the same scan. A pixel is deletable when it has 2
        /// to 6 set neighbors, exactly one 0-to-1 transition around p2..p9, and the
        /// direction-specific products are zero. The input is cloned and left unchanged.
        /// </summary>
        public static byte[,] ZhangSuenThin(byte[,] input)
        {
            int height = input.GetLength(0);
            int width = input.GetLength(1);
            byte[,] buffer = (byte[,])input.Clone();
            var changed = true;
            var removals = new List<(int x, int y)>(1024);

            while (changed)
            {
                changed = false;
                removals.Clear();

                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        if (buffer[y, x] == 0)
                        {
                            continue;
                        }

                        // p2..p9 run clockwise from north: p2 north, p4 east, p6 south, p8 west,
                        // with the odd ones on the diagonals between them.
                        int p2 = buffer[y - 1, x] > 0 ? 1 : 0;
                        int p3 = buffer[y - 1, x + 1] > 0 ? 1 : 0;
                        int p4 = buffer[y, x + 1] > 0 ? 1 : 0;
                        int p5 = buffer[y + 1, x + 1] > 0 ? 1 : 0;
                        int p6 = buffer[y + 1, x] > 0 ? 1 : 0;
                        int p7 = buffer[y + 1, x - 1] > 0 ? 1 : 0;
                        int p8 = buffer[y, x - 1] > 0 ? 1 : 0;
                        int p9 = buffer[y - 1, x - 1] > 0 ? 1 : 0;

                        // One neighbor marks a stroke tip and seven or eight mark a pixel inside a
                        // solid region; neither is removed, so strokes keep their length and
                        // regions are eroded only from their edges.
                        int bp1 = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                        if (bp1 < 2 || bp1 > 6)
                        {
                            continue;
                        }

                        // Exactly one transition means the set neighbors form one contiguous arc,
                        // so removing the pixel cannot split the stroke.
                        int ap1 = CountTransitions(p2, p3, p4, p5, p6, p7, p8, p9);
                        if (ap1 != 1)
                        {
                            continue;
                        }

                        // First sub-pass keeps a pixel only when east, south and either north or
                        // west are all set, i.e. it deletes pixels with east or south clear, or
                        // with north and west both clear: south-east edges and north-west corners.
                        if (p2 * p4 * p6 != 0 || p4 * p6 * p8 != 0)
                        {
                            continue;
                        }

                        removals.Add((x, y));
                    }
                }

                // changed is set when either sub-pass removed something, so the loop ends only
                // after a round in which both sub-passes found nothing.
                if (removals.Count > 0)
                {
                    changed = true;
                    foreach (var point in removals)
                    {
                        buffer[point.y, point.x] = 0;
                    }
                }

                removals.Clear();

                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        if (buffer[y, x] == 0)
                        {
                            continue;
                        }

                        int p2 = buffer[y - 1, x] > 0 ? 1 : 0;
                        int p3 = buffer[y - 1, x + 1] > 0 ? 1 : 0;
                        int p4 = buffer[y, x + 1] > 0 ? 1 : 0;
                        int p5 = buffer[y + 1, x + 1] > 0 ? 1 : 0;
                        int p6 = buffer[y + 1, x] > 0 ? 1 : 0;
                        int p7 = buffer[y + 1, x - 1] > 0 ? 1 : 0;
                        int p8 = buffer[y, x - 1] > 0 ? 1 : 0;
                        int p9 = buffer[y - 1, x - 1] > 0 ? 1 : 0;

                        int bp1 = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                        if (bp1 < 2 || bp1 > 6)
                        {
                            continue;
                        }

                        int ap1 = CountTransitions(p2, p3, p4, p5, p6, p7, p8, p9);
                        if (ap1 != 1)
                        {
                            continue;
                        }

                        // Second sub-pass mirrors the first: it deletes pixels with north or west
                        // clear, or with east and south both clear, i.e. north-west edges and
                        // south-east corners.
                        if (p2 * p4 * p8 != 0 || p2 * p6 * p8 != 0)
                        {
                            continue;
                        }

                        removals.Add((x, y));
                    }
                }

                if (removals.Count > 0)
                {
                    changed = true;
                    foreach (var point in removals)
                    {
                        buffer[point.y, point.x] = 0;
                    }
                }
            }

            return buffer;
        }

        /// <summary>
        /// Joins pairs of endpoints (pixels with exactly one neighbor) at most maxGap apart,
        /// greedily in row-major order. Each unused endpoint picks the lowest-scoring later unused
        /// endpoint, a straight line is drawn between them, and both are marked used, so each
        /// endpoint is bridged at most once. Endpoints are collected once before any drawing, so
        /// new lines add no candidates. A maxGap below 1 does nothing.
        /// </summary>
        public static void BridgeNearbyEndpoints(byte[,] skeleton, int maxGap)
        {
            if (maxGap < 1)
            {
                return;
            }

            int height = skeleton.GetLength(0);
            int width = skeleton.GetLength(1);
            var endpoints = new List<(int x, int y)>();

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    if (skeleton[y, x] == 0)
                    {
                        continue;
                    }

                    if (CountNeighbors(skeleton, x, y) == 1)
                    {
                        endpoints.Add((x, y));
                    }
                }
            }

            var used = new HashSet<(int x, int y)>();

            for (int i = 0; i < endpoints.Count; i++)
            {
                var a = endpoints[i];
                if (used.Contains(a) || skeleton[a.y, a.x] == 0)
                {
                    continue;
                }

                (int x, int y)? bestPeer = null;
                double bestDistance = double.MaxValue;

                // When a has no outward direction, its alignment is taken as 1, which adds no
                // penalty.
                bool hasOutward = TryGetEndpointOutwardDirection(skeleton, a, out double aOutX, out double aOutY);

                for (int j = i + 1; j < endpoints.Count; j++)
                {
                    var b = endpoints[j];
                    if (used.Contains(b) || skeleton[b.y, b.x] == 0)
                    {
                        continue;
                    }

                    int dx = b.x - a.x;
                    int dy = b.y - a.y;
                    double center = Math.Sqrt((dx * dx) + (dy * dy));
                    // The lower bound keeps the division below from dividing by zero.
                    if (center > maxGap || center < 0.001)
                    {
                        continue;
                    }

                    double bridgeDirX = dx / center;
                    double bridgeDirY = dy / center;

                    // alignment is the cosine between a's outward direction and the bridge;
                    // peerAlignment uses the reversed bridge, since b's end must point back toward
                    // a.
                    double alignment = hasOutward
                        ? (aOutX * bridgeDirX) + (aOutY * bridgeDirY)
                        : 1d;

                    double peerAlignment = TryGetEndpointOutwardDirection(skeleton, b, out double bOutX, out double bOutY)
                        ? (bOutX * -bridgeDirX) + (bOutY * -bridgeDirY)
                        : 1d;

                    // Either cosine below 0.3 (about 73 degrees off) rejects the pair, so bridges
                    // continue strokes roughly head-on instead of joining ends that lie side by
                    // side.
                    if (alignment < 0.3 || peerAlignment < 0.3)
                    {
                        continue;
                    }

                    // The penalty grows as the ends turn away from the bridge and scales with
                    // max(1, 0.35 * maxGap). Example: maxGap 10, distance 4, alignments 1 and 0.5
                    // give (2 - 1 - 0.5) * 3.5 = 1.75 and a score of 5.75, so a perfectly aligned
                    // peer at distance 5.5 would win.
                    double junctionPenalty = (2d - alignment - peerAlignment) * Math.Max(1d, maxGap * 0.35d);
                    double score = center + junctionPenalty;
                    // On equal scores the earlier peer in row-major order is kept.
                    if (score >= bestDistance)
                    {
                        continue;
                    }

                    bestPeer = b;
                    bestDistance = score;
                }

                if (bestPeer is null)
                {
                    continue;
                }

                var peer = bestPeer.Value;
                DrawLine(skeleton, a.x, a.y, peer.x, peer.y);
                used.Add(a);
                used.Add(peer);
            }
        }

        /// <summary>
        /// Walks at most six pixels inward from the endpoint, stopping early at a dead end or where
        /// more than one pixel continues the path. It returns the unit vector from the last reached
        /// pixel back to the endpoint, the direction the stroke points out of its end. Example: an
        /// endpoint at (10,5) on a horizontal stroke extending left ends the walk at (4,5) and
        /// gives (1,0). If the walk never leaves the endpoint, it returns false with a zero vector.
        /// </summary>
        private static bool TryGetEndpointOutwardDirection(byte[,] skeleton, (int x, int y) endpoint, out double directionX, out double directionY)
        {
            directionX = 0d;
            directionY = 0d;

            var previous = (x: -1, y: -1);
            var current = endpoint;
            var last = endpoint;

            for (int step = 0; step < 6; step++)
            {
                var neighbors = GetNeighbors(skeleton, current.x, current.y);
                (int x, int y)? forward = null;

                foreach (var neighbor in neighbors)
                {
                    if (neighbor.x == previous.x && neighbor.y == previous.y)
                    {
                        continue;
                    }

                    // A second candidate means a branch, so the walk stops and the direction uses
                    // only the pixels reached so far.
                    if (forward != null)
                    {
                        forward = null;
                        break;
                    }

                    forward = neighbor;
                }

                if (forward == null)
                {
                    break;
                }

                previous = current;
                current = forward.Value;
                last = current;
            }

            double dx = endpoint.x - last.x;
            double dy = endpoint.y - last.y;
            double length = Math.Sqrt((dx * dx) + (dy * dy));
            if (length < 0.5)
            {
                return false;
            }

            directionX = dx / length;
            directionY = dy / length;
            return true;
        }

        /// <summary>
        /// Removes short spurs by following the single-pixel path from each endpoint until a pixel
        /// whose neighbor count is not 2. If that pixel is a junction (more than two neighbors) and
        /// the path, junction included, has fewer than minLength pixels, every path pixel except
        /// the junction is cleared. Example: with minLength 5, a three-pixel spur gives a path of
        /// 4, so its three pixels go. Segments ending in another endpoint are kept, and a minLength
        /// of 1 or less does nothing.
        /// </summary>
        public static void PruneShortBranches(byte[,] skeleton, int minLength)
        {
            if (minLength <= 1)
            {
                return;
            }

            int height = skeleton.GetLength(0);
            int width = skeleton.GetLength(1);
            // visited is shared by all walks, so the far endpoint of an already walked segment is
            // skipped.
            var visited = new HashSet<(int x, int y)>();
            var toRemove = new List<(int x, int y)>();

            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    if (skeleton[y, x] == 0 || CountNeighbors(skeleton, x, y) != 1)
                    {
                        continue;
                    }

                    var start = (x, y);
                    if (visited.Contains(start))
                    {
                        continue;
                    }

                    var path = new List<(int x, int y)>();
                    (int x, int y) previous = (-1, -1);
                    var current = start;

                    while (true)
                    {
                        if (visited.Contains(current))
                        {
                            break;
                        }

                        visited.Add(current);
                        path.Add(current);
                        var neighbors = GetNeighbors(skeleton, current.x, current.y);
                        if (neighbors.Count == 0)
                        {
                            break;
                        }

                        (int x, int y)? next = null;
                        foreach (var candidate in neighbors)
                        {
                            if (candidate.x == previous.x && candidate.y == previous.y)
                            {
                                continue;
                            }

                            next = candidate;
                            break;
                        }

                        if (next is null)
                        {
                            break;
                        }

                        previous = current;
                        current = next.Value;

                        if (CountNeighbors(skeleton, current.x, current.y) != 2)
                        {
                            // The stopping pixel joins the path but is not marked visited, so
                            // other spurs can still reach the same junction.
                            path.Add(current);
                            break;
                        }
                    }

                    // path always holds at least the start pixel. When the walk ended on a visited
                    // pixel or a dead end, the tail is usually an ordinary path pixel and the
                    // branch is kept.
                    var tail = path[^1];
                    var tailNeighborCount = CountNeighbors(skeleton, tail.x, tail.y);
                    if (tailNeighborCount > 2 && path.Count < minLength)
                    {
                        toRemove.AddRange(path.Take(path.Count - 1));
                    }
                }
            }

            // Clearing waits until every walk has finished, so all neighbor counts during the scan
            // come from the unpruned skeleton and removing one spur cannot change how another is
            // judged.
            foreach (var point in toRemove)
            {
                skeleton[point.y, point.x] = 0;
            }
        }

        /// <summary>
        /// Counts set 8-neighbors, but a diagonal one only when both orthogonal pixels between it
        /// and the center are clear, so ink reached through an orthogonal pixel is not counted
        /// twice; pixels outside the array are skipped. Example: with the east and north-east
        /// pixels set, only east counts, giving 1 and making the center an endpoint.
        /// </summary>
        private static int CountNeighbors(byte[,] skeleton, int x, int y)
        {
            int height = skeleton.GetLength(0);
            int width = skeleton.GetLength(1);
            int count = 0;

            foreach (var (dx, dy) in NeighborOffsets)
            {
                int nx = x + dx;
                int ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height || skeleton[ny, nx] <= 0)
                {
                    continue;
                }

                if (dx == 0 || dy == 0 || (skeleton[y, nx] <= 0 && skeleton[ny, x] <= 0))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Applies the same rule as CountNeighbors; the walks mix counts from one with lists from
        /// the other, so the two must stay in step.
        /// </summary>
        private static List<(int x, int y)> GetNeighbors(byte[,] skeleton, int x, int y)
        {
            int height = skeleton.GetLength(0);
            int width = skeleton.GetLength(1);
            var result = new List<(int x, int y)>(8);

            foreach (var (dx, dy) in NeighborOffsets)
            {
                int nx = x + dx;
                int ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height || skeleton[ny, nx] <= 0)
                {
                    continue;
                }

                if (dx == 0 || dy == 0 || (skeleton[y, nx] <= 0 && skeleton[ny, x] <= 0))
                {
                    result.Add((nx, ny));
                }
            }

            return result;
        }

        /// <summary>
        /// Bresenham line that sets every pixel from (x0,y0) through (x1,y1) inclusive to 1, with
        /// no bounds checks. Example: (0,0) to (3,1) sets (0,0), (1,0), (2,1), (3,1).
        /// </summary>
        private static void DrawLine(byte[,] skeleton, int x0, int y0, int x1, int y1)
        {
            int dx = Math.Abs(x1 - x0);
            int dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int error = dx - dy;

            while (true)
            {
                skeleton[y0, x0] = 1;
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                int e2 = 2 * error;
                // Both branches can fire in the same step, which produces a diagonal move.
                if (e2 > -dy)
                {
                    error -= dy;
                    x0 += sx;
                }

                if (e2 < dx)
                {
                    error += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Counts 0-to-1 steps through the values cyclically, wrapping from the last value back to
        /// the first. Example: p2 and p4 set, all others clear, gives 2 (p3 to p4 and p9 to p2).
        /// </summary>
        private static int CountTransitions(params int[] values)
        {
            int transitions = 0;
            for (int i = 0; i < values.Length; i++)
            {
                int current = values[i];
                int next = values[(i + 1) % values.Length];
                if (current == 0 && next == 1)
                {
                    transitions++;
                }
            }
            return transitions;
        }
    }
}
