/*
 * Builds the point geometry for jigsaw-style cutting: outer borders (a heart outline sampled from
 * four cubic curves, or a rectangle with optional rounded corners), tab-shaped seams between
 * cells, and the closed or open polyline item that carries the result. All members are static and
 * share no state; each appender writes into a caller-owned List<Point> through
 * AddPointIfDifferent, so consecutive pieces join end to end. The tab-fit checks rebuild the same
 * depth formula as the random cell builders with worst-case factors, and probe the border polygon
 * with an even-odd point test and point-to-edge distances. Borders and clipped seams end up as
 * WorkspaceItem polylines in local coordinates, marked for cutting.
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
        /// Deterministic tab on a vertical seam at x from y0 to y1: the path runs along the seam to
        /// the neck, steps out by 32% of the tab depth, traces the four-curve head out to the crown
        /// at x ± depth, returns to the neck and ends on the seam at y1. Depth and head span come
        /// from PuzzleHeartTabDepth and PuzzleHeartTabSpan; the neck is 44% and the cheeks 76% of
        /// that span. Nothing is added when the seam is 0.001 or shorter.
        /// </summary>
        private static void AppendHeartPuzzleVerticalSegmentUniform(List<Point> points, double x, double y0,
            double y1, int polarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength,
            Random random, bool organic)
        {
            var span = y1 - y0;
            if (span <= 0.001) return;

            var u = Math.Min(cellWidth, cellHeight);
            // Positive or zero polarity pushes the tab toward +X; negative pushes it toward -X.
            var direction = polarity >= 0 ? 1.0 : -1.0;
            var center = (y0 + y1) * 0.5;
            var depth = PuzzleHeartTabDepth(u, cellWidth, span, tabRatio, curveStrength);
            var tabSpan = PuzzleHeartTabSpan(u, span);
            var neckHeight = tabSpan * 0.44;
            var cheekHeight = tabSpan * 0.76;
            var neckDepth = depth * 0.32;
            var neckTop = center - neckHeight * 0.5;
            var neckBottom = center + neckHeight * 0.5;
            // Drift and skew are held at zero here, so the cheeks sit exactly symmetric about the
            // center and the crown lies on the center line.
            var drift = 0.0;
            var skew = 0.0;
            var neckT = new Point(x, neckTop);
            var neckB = new Point(x + direction * neckDepth, neckTop);
            var cheekT = new Point(x + direction * depth * 0.88, center - cheekHeight * 0.32 + drift);
            var bulb = new Point(x + direction * depth, center + skew);
            var cheekB = new Point(x + direction * depth * 0.88, center + cheekHeight * 0.32 + drift);
            var neckBottomPt = new Point(x + direction * neckDepth, neckBottom);
            var end = new Point(x, neckBottom);

            AddPointIfDifferent(points, neckT);
            AddPointIfDifferent(points, neckB);
            AppendRealVerticalPuzzleHead(points, neckB, cheekT, bulb, cheekB, neckBottomPt, direction);
            AddPointIfDifferent(points, end);
            AddPointIfDifferent(points, new Point(x, y1));
        }

        /// <summary>
        /// Horizontal counterpart of the vertical heart segment: the seam runs along y from x0 to
        /// x1, the tab grows toward +Y for polarity &gt;= 0, and depth is bounded by cell height
        /// instead of width.
        /// </summary>
        private static void AppendHeartPuzzleHorizontalSegmentUniform(List<Point> points, double x0, double x1, double y,
            int polarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength, Random random,
            bool organic)
        {
            var span = x1 - x0;
            if (span <= 0.001) return;

            var u = Math.Min(cellWidth, cellHeight);
            var direction = polarity >= 0 ? 1.0 : -1.0;
            var center = (x0 + x1) * 0.5;
            var depth = PuzzleHeartTabDepth(u, cellHeight, span, tabRatio, curveStrength);
            var tabSpan = PuzzleHeartTabSpan(u, span);
            var neckWidth = tabSpan * 0.44;
            var cheekWidth = tabSpan * 0.76;
            var neckDepth = depth * 0.32;
            var neckLeft = center - neckWidth * 0.5;
            var neckRight = center + neckWidth * 0.5;
            var drift = 0.0;
            var skew = 0.0;
            var neckL = new Point(neckLeft, y);
            var neckB = new Point(neckLeft, y + direction * neckDepth);
            var cheekL = new Point(center - cheekWidth * 0.32 + drift, y + direction * depth * 0.88);
            var bulb = new Point(center + skew, y + direction * depth);
            var cheekR = new Point(center + cheekWidth * 0.32 + drift, y + direction * depth * 0.88);
            var neckBR = new Point(neckRight, y + direction * neckDepth);
            var end = new Point(neckRight, y);

            AddPointIfDifferent(points, neckL);
            AddPointIfDifferent(points, neckB);
            AppendRealHorizontalPuzzleHead(points, neckB, cheekL, bulb, cheekR, neckBR, direction);
            AddPointIfDifferent(points, end);
            AddPointIfDifferent(points, new Point(x1, y));
        }

        /// <summary>
        /// Heart outline in the unit square, scaled into the given box. The four curves go from the
        /// bottom tip (0.5, 0.995) up the left lobe to (0.035, 0.39), over to the top notch (0.5,
        /// 0.245), across the right lobe and back down to the tip, 36 steps each. A 0.6% inset on
        /// every side keeps the curve off the box edges; for example width 200 gives inset 1.2 and
        /// a drawable width of 197.6.
        /// </summary>
        private static List<Point> BuildHeartPuzzleOuterBorder(double x, double y, double width, double height)
        {
            var samples = new List<Point>();

            AddCubicSamples(samples, new Point(0.50, 0.995), new Point(0.26, 0.780), new Point(0.035, 0.660),
                new Point(0.035, 0.390), 36);
            AddCubicSamples(samples, new Point(0.035, 0.390), new Point(0.035, 0.100), new Point(0.340, -0.035),
                new Point(0.500, 0.245), 36);
            AddCubicSamples(samples, new Point(0.500, 0.245), new Point(0.660, -0.035), new Point(0.965, 0.100),
                new Point(0.965, 0.390), 36);
            AddCubicSamples(samples, new Point(0.965, 0.390), new Point(0.965, 0.660), new Point(0.740, 0.780),
                new Point(0.50, 0.995), 36);

            var unitPoints = new List<Point>();
            var inset = width * 0.006;
            var verticalInset = height * 0.006;
            // The floor of 1 keeps a tiny or zero box from collapsing the scale to zero or a
            // negative size.
            var drawableWidth = Math.Max(1, width - inset * 2);
            var drawableHeight = Math.Max(1, height - verticalInset * 2);

            foreach (var p in samples)
            {
                var px = x + inset + p.X * drawableWidth;
                var py = y + verticalInset + p.Y * drawableHeight;
                AddPointIfDifferent(unitPoints, new Point(px, py));
            }

            // Appending the first point closes the ring; since the last curve already ends at the
            // tip, AddPointIfDifferent decides whether a second copy is stored.
            if (unitPoints.Count > 0)
                AddPointIfDifferent(unitPoints, unitPoints[0]);

            return unitPoints;
        }


        /// <summary>
        /// Samples a cubic Bézier at steps + 1 evenly spaced t values using the Bernstein form.
        /// When the list already holds points, t = 0 is skipped because it repeats the previous
        /// curve's end; so in the heart border the first call adds up to 37 points and each later
        /// call up to 36.
        /// </summary>
        private static void AddCubicSamples(List<Point> points, Point p0, Point p1, Point p2, Point p3, int steps)
        {
            for (var i = points.Count == 0 ? 0 : 1; i <= steps; i++)
            {
                var t = i / (double)steps;
                var mt = 1 - t;
                var x = mt * mt * mt * p0.X + 3 * mt * mt * t * p1.X + 3 * mt * t * t * p2.X + t * t * t * p3.X;
                var y = mt * mt * mt * p0.Y + 3 * mt * mt * t * p1.Y + 3 * mt * t * t * p2.Y + t * t * t * p3.Y;

                AddPointIfDifferent(points, new Point(x, y));
            }
        }

        /// <summary>
        /// True when the border polygon covers enough area on both sides of a vertical seam. Each
        /// side is sampled along a line offset by 28% of the cell width, at least 0.5; for example
        /// cellWidth 40 gives lines at x - 11.2 and x + 11.2.
        /// </summary>
        private static bool PuzzleHasAreaOnBothSidesOfVerticalSeam(double x, double y0, double y1, double cellWidth,
            IReadOnlyList<Point> polygon)
        {
            var offset = Math.Max(0.5, cellWidth * 0.28);
            return PuzzleSideHasArea(x - offset, y0, y1, true, polygon) &&
                   PuzzleSideHasArea(x + offset, y0, y1, true, polygon);
        }

        /// <summary>
        /// Same check for a horizontal seam, with lines above and below y offset by 28% of the cell
        /// height.
        /// </summary>
        private static bool PuzzleHasAreaOnBothSidesOfHorizontalSeam(double x0, double x1, double y, double cellHeight,
            IReadOnlyList<Point> polygon)
        {
            var offset = Math.Max(0.5, cellHeight * 0.28);
            return PuzzleSideHasArea(x0, x1, y - offset, false, polygon) &&
                   PuzzleSideHasArea(x0, x1, y + offset, false, polygon);
        }

        /// <summary>
        /// Samples seven points at t = 1/14, 3/14, … 13/14 along a line and needs at least two
        /// inside the polygon. For vertical sampling the arguments are read as x = a running from y
        /// = b to y = fixedCoordinate; for horizontal sampling as y = fixedCoordinate running from
        /// x = a to x = b.
        /// </summary>
        private static bool PuzzleSideHasArea(double a, double b, double fixedCoordinate, bool verticalSample,
            IReadOnlyList<Point> polygon)
        {
            const int sampleCount = 7;
            var hits = 0;

            for (var i = 0; i < sampleCount; i++)
            {
                var t = (i + 0.5) / sampleCount;
                var p = verticalSample
                    ? new Point(a, b + (fixedCoordinate - b) * t)
                    : new Point(a + (b - a) * t, fixedCoordinate);

                if (IsPointInsidePolygon(p, polygon))
                    hits++;
            }

            return hits >= 2;
        }

        /// <summary>
        /// Returns the preferred polarity if its tab fits inside the polygon, else the opposite
        /// one, else 0 when neither fits. The cell appenders treat any polarity &gt;= 0 as a +X
        /// tab, so a 0 passed on to them draws a +X tab.
        /// </summary>
        private static int ChoosePuzzleVerticalPolarity(double x, double y0, double y1, int preferredPolarity,
            double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
        {
            if (PuzzleVerticalCellCanUseTab(x, y0, y1, preferredPolarity, cellWidth, cellHeight, tabRatio,
                    curveStrength, polygon))
                return preferredPolarity;

            var opposite = -preferredPolarity;
            if (PuzzleVerticalCellCanUseTab(x, y0, y1, opposite, cellWidth, cellHeight, tabRatio, curveStrength,
                    polygon))
                return opposite;

            return 0;
        }

        /// <summary>
        /// Horizontal counterpart: keeps the preferred polarity, flips it, or returns 0.
        /// </summary>
        private static int ChoosePuzzleHorizontalPolarity(double x0, double x1, double y, int preferredPolarity,
            double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
        {
            if (PuzzleHorizontalCellCanUseTab(x0, x1, y, preferredPolarity, cellWidth, cellHeight, tabRatio,
                    curveStrength, polygon))
                return preferredPolarity;

            var opposite = -preferredPolarity;
            if (PuzzleHorizontalCellCanUseTab(x0, x1, y, opposite, cellWidth, cellHeight, tabRatio, curveStrength,
                    polygon))
                return opposite;

            return 0;
        }

        /// <summary>
        /// Checks whether a tab on this vertical seam would stay inside the border with a margin.
        /// It uses the cell builder's depth formula with factor 1.12, above its largest random
        /// factor 1.10, and the largest bulb height, span * 0.52. Example: u 40, tabRatio 0.2,
        /// curveStrength 1 gives depth 8.96; with cellWidth 40 and span 40 the cap is min(12.4,
        /// 11.2) = 11.2, so 8.96 stands.
        /// </summary>
        private static bool PuzzleVerticalCellCanUseTab(double x, double y0, double y1, int polarity, double cellWidth,
            double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
        {
            var span = y1 - y0;
            if (span <= 0.001) return false;

            var u = Math.Min(cellWidth, cellHeight);
            var direction = polarity >= 0 ? 1.0 : -1.0;
            var depth = u * tabRatio * curveStrength * 1.12;
            // Clamp swaps reversed bounds, so on a short seam whose cap falls below 2.2 the range
            // becomes [cap, 2.2]; for example span 5 gives cap 1.4 and depth lands between 1.4 and
            // 2.2.
            depth = Clamp(depth, 2.2, Math.Min(cellWidth * 0.31, span * 0.28));
            var bulbHeight = Clamp(span * 0.52, span * 0.34, span * 0.52);
            var center = (y0 + y1) * 0.5;
            // Margin is 7.5% of the smaller cell side with a floor of 0.8, e.g. 3 for u = 40; it
            // is both the required clearance from the border and the step probed behind the seam.
            var margin = Math.Max(0.8, u * 0.075);

            // The probes cover the crown, both cheeks at 90% depth, both sides of the neck at 38%
            // depth, a point one margin behind the seam, and the seam center itself.
            var probes = new[]
            {
                new Point(x + direction * depth, center),
                new Point(x + direction * depth * 0.90, center - bulbHeight * 0.20),
                new Point(x + direction * depth * 0.90, center + bulbHeight * 0.20),
                new Point(x + direction * depth * 0.38, center - bulbHeight * 0.28),
                new Point(x + direction * depth * 0.38, center + bulbHeight * 0.28),
                new Point(x - direction * margin, center),
                new Point(x, center)
            };

            return PuzzleAllProbePointsSafelyInside(probes, polygon, margin);
        }

        /// <summary>
        /// Horizontal counterpart: probes grow along Y from the seam at y, and the depth cap uses
        /// cell height.
        /// </summary>
        private static bool PuzzleHorizontalCellCanUseTab(double x0, double x1, double y, int polarity, double cellWidth,
            double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
        {
            var span = x1 - x0;
            if (span <= 0.001) return false;

            var u = Math.Min(cellWidth, cellHeight);
            var direction = polarity >= 0 ? 1.0 : -1.0;
            var depth = u * tabRatio * curveStrength * 1.12;
            depth = Clamp(depth, 2.2, Math.Min(cellHeight * 0.31, span * 0.28));
            var bulbWidth = Clamp(span * 0.52, span * 0.34, span * 0.52);
            var center = (x0 + x1) * 0.5;
            var margin = Math.Max(0.8, u * 0.075);

            var probes = new[]
            {
                new Point(center, y + direction * depth),
                new Point(center - bulbWidth * 0.20, y + direction * depth * 0.90),
                new Point(center + bulbWidth * 0.20, y + direction * depth * 0.90),
                new Point(center - bulbWidth * 0.28, y + direction * depth * 0.38),
                new Point(center + bulbWidth * 0.28, y + direction * depth * 0.38),
                new Point(center, y - direction * margin),
                new Point(center, y)
            };

            return PuzzleAllProbePointsSafelyInside(probes, polygon, margin);
        }

        /// <summary>
        /// Every probe must lie inside the polygon and at least margin away from every edge; the
        /// first failure returns false. An empty probe list returns true.
        /// </summary>
        private static bool PuzzleAllProbePointsSafelyInside(IEnumerable<Point> probes, IReadOnlyList<Point> polygon,
            double margin)
        {
            foreach (var p in probes)
                if (!IsPointInsidePolygon(p, polygon) ||
                    PuzzleDistancePointToPolygonBoundary(p, polygon) < margin)
                    return false;

            return true;
        }

        /// <summary>
        /// Smallest distance from the point to any polygon edge, including the closing edge from
        /// the last vertex back to the first through the modulo. An empty polygon gives
        /// double.MaxValue.
        /// </summary>
        private static double PuzzleDistancePointToPolygonBoundary(Point point, IReadOnlyList<Point> polygon)
        {
            var best = double.MaxValue;

            for (var i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                best = Math.Min(best, PuzzleDistancePointToSegment(point, a, b));
            }

            return best;
        }

        /// <summary>
        /// Sum of straight distances between consecutive points; lists with fewer than two points
        /// give 0.
        /// </summary>
        private static double GetPuzzlePolylineLength(IReadOnlyList<Point> points)
        {
            var length = 0.0;
            for (var i = 1; i < points.Count; i++)
            {
                var dx = points[i].X - points[i - 1].X;
                var dy = points[i].Y - points[i - 1].Y;
                length += Math.Sqrt(dx * dx + dy * dy);
            }

            return length;
        }

        /// <summary>
        /// Splits a polyline into the runs whose vertices lie inside the polygon. Only vertex
        /// inside states are tested, and when a segment changes state the crossing point is found
        /// by bisection. Each run starts either at the first vertex, if it is inside, or at an
        /// entry crossing, and ends at an exit crossing or at the last vertex. Runs with fewer than
        /// two points are dropped, and fewer than two source points or three polygon points give an
        /// empty result.
        /// </summary>
        private static List<List<Point>> ClipPolylineToPolygon(IReadOnlyList<Point> source, IReadOnlyList<Point> polygon)
        {
            var result = new List<List<Point>>();
            if (source.Count < 2 || polygon.Count < 3) return result;

            List<Point>? current = null;
            var previousInside = IsPointInsidePolygon(source[0], polygon);
            if (previousInside)
            {
                current = new List<Point>();
                AddPointIfDifferent(current, source[0]);
            }

            for (var i = 1; i < source.Count; i++)
            {
                var a = source[i - 1];
                var b = source[i];
                var inside = IsPointInsidePolygon(b, polygon);

                // Both ends inside: the run continues with b.
                if (previousInside && inside)
                {
                    if (current == null)
                        current = new List<Point>();
                    AddPointIfDifferent(current, b);
                }
                else if (previousInside && !inside)
                {
                    if (current == null)
                        current = new List<Point>();
                    AddPointIfDifferent(current, FindPolygonBoundaryPoint(a, b, polygon, previousInside));
                    if (current.Count >= 2) result.Add(current);
                    current = null;
                }
                else if (!previousInside && inside)
                {
                    current = new List<Point>();
                    AddPointIfDifferent(current, FindPolygonBoundaryPoint(a, b, polygon, previousInside));
                    AddPointIfDifferent(current, b);
                }

                previousInside = inside;
            }

            if (current != null && current.Count >= 2)
                result.Add(current);

            return result;
        }

        /// <summary>
        /// Bisects the segment for 26 rounds, keeping a on the side whose inside state equals
        /// firstPointInside and b on the other, then returns the midpoint. The bracket shrinks by
        /// 2^26 (about 6.7e7), so a segment of length 100 ends within roughly 1.5e-6 of the state
        /// change.
        /// </summary>
        private static Point FindPolygonBoundaryPoint(Point outsideOrInside, Point other,
            IReadOnlyList<Point> polygon, bool firstPointInside)
        {
            var a = outsideOrInside;
            var b = other;

            for (var i = 0; i < 26; i++)
            {
                var mid = new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
                var midInside = IsPointInsidePolygon(mid, polygon);
                if (midInside == firstPointInside)
                    a = mid;
                else
                    b = mid;
            }

            return new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        }

        /// <summary>
        /// Even-odd ray test toward +X, except that any point within 0.15 of an edge counts as
        /// inside at once, so points on or very near the border pass. The j/i pairing starts with
        /// the closing edge from the last vertex to the first. An empty polygon gives false.
        /// </summary>
        private static bool IsPointInsidePolygon(Point point, IReadOnlyList<Point> polygon)
        {
            var inside = false;
            var count = polygon.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                if (PuzzleDistancePointToSegment(point, pj, pi) <= 0.15) return true;

                // The division is reached only when the edge's ends straddle the point's Y, so
                // their Y values differ; the 1e-7 slightly offsets the denominator.
                var intersects = pi.Y > point.Y != pj.Y > point.Y &&
                                 point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y + 1e-7) + pi.X;
                if (intersects)
                    inside = !inside;
            }

            return inside;
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the projection parameter to [0, 1] so the
        /// nearest point stays between a and b, and returns the Euclidean distance. A segment with
        /// almost zero length is treated as the single point a.
        /// </summary>
        private static double PuzzleDistancePointToSegment(Point point, Point a, Point b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lengthSquared = dx * dx + dy * dy;

            if (lengthSquared <= 0.0000001)
            {
                var pdx = point.X - a.X;
                var pdy = point.Y - a.Y;
                return Math.Sqrt(pdx * pdx + pdy * pdy);
            }

            var t = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
            t = Clamp(t, 0.0, 1.0);
            var x = a.X + t * dx;
            var y = a.Y + t * dy;
            var ddx = point.X - x;
            var ddy = point.Y - y;
            return Math.Sqrt(ddx * ddx + ddy * ddy);
        }

        /// <summary>
        /// Closed rectangle outline, with quarter-circle corners when the radius is usable. The
        /// radius is capped at 48% of the shorter side, e.g. width 100, height 60 and a requested
        /// 40 give 28.8. At 0.001 or less a plain five-point closed rectangle is returned.
        /// </summary>
        private static List<Point> BuildRoundedPuzzleOuterBorder(double x, double y, double width, double height,
            double requestedRadius)
        {
            var radius = Clamp(requestedRadius, 0.0, Math.Min(width, height) * 0.48);
            if (radius <= 0.001)
                return new List<Point>
                {
                    new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height), new(x, y)
                };

            // Path order in screen coordinates (Y down): along the top edge, top-right arc from
            // -90° to 0°, down the right edge, bottom-right arc, along the bottom, bottom-left
            // arc, up the left edge, top-left arc from 180° to 270°, then back to the first point.
            var points = new List<Point>();
            AddPointIfDifferent(points, new Point(x + radius, y));
            AddPointIfDifferent(points, new Point(x + width - radius, y));
            AppendPuzzleCornerArc(points, new Point(x + width - radius, y + radius), radius, -90, 0);
            AddPointIfDifferent(points, new Point(x + width, y + height - radius));
            AppendPuzzleCornerArc(points, new Point(x + width - radius, y + height - radius), radius, 0, 90);
            AddPointIfDifferent(points, new Point(x + radius, y + height));
            AppendPuzzleCornerArc(points, new Point(x + radius, y + height - radius), radius, 90, 180);
            AddPointIfDifferent(points, new Point(x, y + radius));
            AppendPuzzleCornerArc(points, new Point(x + radius, y + radius), radius, 180, 270);
            AddPointIfDifferent(points, points[0]);
            return points;
        }

        /// <summary>
        /// Adds arc points from center at radius, stepping from the start angle to the end angle.
        /// The step count comes from CalculateCurveArcSubdivisionCount for this radius and sweep. i
        /// starts at 1 because the straight edge already ends at the arc's start point.
        /// </summary>
        private static void AppendPuzzleCornerArc(List<Point> points, Point center, double radius, double startDegrees,
            double endDegrees)
        {
            var start = startDegrees * Math.PI / 180.0;
            var end = endDegrees * Math.PI / 180.0;
            var steps = CalculateCurveArcSubdivisionCount(radius, Math.Abs(end - start), 0.015);

            for (var i = 1; i <= steps; i++)
            {
                var t = i / (double)steps;
                var angle = start + (end - start) * t;
                AddPointIfDifferent(points,
                    new Point(center.X + Math.Cos(angle) * radius, center.Y + Math.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// With randomize, each seam gets -1 or +1 from one random draw. Otherwise a checkerboard
        /// by column + row, shifted by one for horizontal seams: column 2, row 1 gives -1 on a
        /// vertical seam (3 is odd) and +1 on a horizontal one (4 is even).
        /// </summary>
        private static int ComputePuzzlePolarity(int column, int row, bool vertical, bool randomize, Random random)
        {
            if (randomize) return random.Next(0, 2) == 0 ? -1 : 1;

            var checker = vertical ? column + row : column + row + 1;
            return checker % 2 == 0 ? 1 : -1;
        }

        /// <summary>
        /// Random vertical tab: same path as the heart segment, but depth, bulb, neck, cheek and
        /// neck depth are drawn around their base values. The depth cap is the same one the fit
        /// check uses. With organic off, every drift and skew is multiplied by 0, yet all eleven
        /// random draws still happen, so the amount of the Random sequence used does not depend on
        /// organic.
        /// </summary>
        private static void AppendPuzzleVerticalCell(List<Point> points, double x, double y0, double y1, int polarity,
            double cellWidth, double cellHeight, double tabRatio, double curveStrength, Random random, bool organic)
        {
            var span = y1 - y0;
            if (span <= 0.001) return;

            var a = Math.Min(cellWidth, cellHeight);
            var effectiveOrganic = organic ? 1.0 : 0.0;
            var direction = polarity >= 0 ? 1.0 : -1.0;
            // The tab center may shift by up to ±3.5% of the seam length when organic.
            var center = (y0 + y1) * 0.5 + RandomRange(random, -0.035, 0.035) * span * effectiveOrganic;
            var depth = a * tabRatio * curveStrength * RandomRange(random, 0.96, 1.10);
            depth = Clamp(depth, 2.2, Math.Min(cellWidth * 0.31, span * 0.28));
            var bulbHeight = span * RandomRange(random, 0.40, 0.48);
            bulbHeight = Clamp(bulbHeight, span * 0.34, span * 0.52);
            var neckHeight = bulbHeight * RandomRange(random, 0.40, 0.48);
            var cheekHeight = bulbHeight * RandomRange(random, 0.72, 0.82);
            var neckDepth = depth * RandomRange(random, 0.28, 0.36);
            var neckTop = center - neckHeight * 0.5;
            var neckBottom = center + neckHeight * 0.5;
            // The seam-side points of the neck move sideways by separate small drifts, one at the
            // top and one at the bottom; the final point returns exactly to (x, y1), so the next
            // cell starts on the straight seam line.
            var driftY = RandomRange(random, -0.018, 0.018) * cellWidth * effectiveOrganic;
            var driftEnd = RandomRange(random, -0.018, 0.018) * cellWidth * effectiveOrganic;
            var driftBulbY = RandomRange(random, -0.03, 0.03) * bulbHeight * effectiveOrganic;
            var skewY = RandomRange(random, -0.02, 0.02) * bulbHeight * effectiveOrganic;
            var skewDepth = RandomRange(random, -0.02, 0.02) * depth * effectiveOrganic;

            var neckT = new Point(x + driftY, neckTop);
            var neckB = new Point(x + driftY + direction * neckDepth, neckTop);
            var cheekT = new Point(x + direction * depth * 0.88, center - cheekHeight * 0.32 + driftBulbY);
            var bulb = new Point(x + direction * (depth + skewDepth), center + skewY);
            var cheekB = new Point(x + direction * depth * 0.88, center + cheekHeight * 0.32 + driftBulbY);
            var neckBottomPt = new Point(x + driftEnd + direction * neckDepth, neckBottom);
            var end = new Point(x + driftEnd, neckBottom);

            AddPointIfDifferent(points, neckT);
            AddPointIfDifferent(points, neckB);
            AppendRealVerticalPuzzleHead(points, neckB, cheekT, bulb, cheekB, neckBottomPt, direction);
            AddPointIfDifferent(points, end);
            AddPointIfDifferent(points, new Point(x, y1));
        }

        /// <summary>
        /// Horizontal counterpart of the random vertical tab: the tab grows along Y and drifts
        /// scale with cell height.
        /// </summary>
        private static void AppendPuzzleHorizontalCell(List<Point> points, double x0, double x1, double y, int polarity,
            double cellWidth, double cellHeight, double tabRatio, double curveStrength, Random random, bool organic)
        {
            var span = x1 - x0;
            if (span <= 0.001) return;

            var a = Math.Min(cellWidth, cellHeight);
            var effectiveOrganic = organic ? 1.0 : 0.0;
            var direction = polarity >= 0 ? 1.0 : -1.0;
            var center = (x0 + x1) * 0.5 + RandomRange(random, -0.035, 0.035) * span * effectiveOrganic;
            var depth = a * tabRatio * curveStrength * RandomRange(random, 0.96, 1.10);
            depth = Clamp(depth, 2.2, Math.Min(cellHeight * 0.31, span * 0.28));
            var bulbWidth = span * RandomRange(random, 0.40, 0.48);
            bulbWidth = Clamp(bulbWidth, span * 0.34, span * 0.52);
            var neckWidth = bulbWidth * RandomRange(random, 0.40, 0.48);
            var cheekWidth = bulbWidth * RandomRange(random, 0.72, 0.82);
            var neckDepth = depth * RandomRange(random, 0.28, 0.36);
            var neckLeft = center - neckWidth * 0.5;
            var neckRight = center + neckWidth * 0.5;
            var driftX = RandomRange(random, -0.018, 0.018) * cellHeight * effectiveOrganic;
            var driftEnd = RandomRange(random, -0.018, 0.018) * cellHeight * effectiveOrganic;
            var driftBulbX = RandomRange(random, -0.03, 0.03) * bulbWidth * effectiveOrganic;
            var skewX = RandomRange(random, -0.02, 0.02) * bulbWidth * effectiveOrganic;
            var skewDepth = RandomRange(random, -0.02, 0.02) * depth * effectiveOrganic;

            var neckL = new Point(neckLeft, y + driftX);
            var neckB = new Point(neckLeft, y + driftX + direction * neckDepth);
            var cheekL = new Point(center - cheekWidth * 0.32 + driftBulbX, y + direction * depth * 0.88);
            var bulb = new Point(center + skewX, y + direction * (depth + skewDepth));
            var cheekR = new Point(center + cheekWidth * 0.32 + driftBulbX, y + direction * depth * 0.88);
            var neckBR = new Point(neckRight, y + driftEnd + direction * neckDepth);
            var end = new Point(neckRight, y + driftEnd);

            AddPointIfDifferent(points, neckL);
            AddPointIfDifferent(points, neckB);
            AppendRealHorizontalPuzzleHead(points, neckB, cheekL, bulb, cheekR, neckBR, direction);
            AddPointIfDifferent(points, end);
            AddPointIfDifferent(points, new Point(x1, y));
        }

        /// <summary>
        /// Four cubic pieces for a vertical tab head: neck top to upper cheek, upper cheek to
        /// crown, crown to lower cheek, lower cheek to neck bottom. Control handles scale with the
        /// crown's horizontal distance from the neck and with the heights above and below the
        /// crown, each floored at 0.5. The crown handles are vertical, so the outline meets the
        /// crown with a vertical tangent.
        /// </summary>
        private static void AppendRealVerticalPuzzleHead(List<Point> points, Point neckTop, Point cheekTop,
            Point crown, Point cheekBottom, Point neckBottom, double dir)
        {
            var exposedDepth = Math.Max(0.5, Math.Abs(crown.X - neckTop.X));
            var upperHeight = Math.Max(0.5, Math.Abs(crown.Y - neckTop.Y));
            var lowerHeight = Math.Max(0.5, Math.Abs(neckBottom.Y - crown.Y));

            AppendCubicPuzzlePoints(points, neckTop,
                new Point(neckTop.X + dir * exposedDepth * 0.42, neckTop.Y - upperHeight * 0.02),
                new Point(cheekTop.X - dir * exposedDepth * 0.16, cheekTop.Y - upperHeight * 0.42), cheekTop);
            AppendCubicPuzzlePoints(points, cheekTop,
                new Point(cheekTop.X + dir * exposedDepth * 0.24, cheekTop.Y + upperHeight * 0.18),
                new Point(crown.X, crown.Y - upperHeight * 0.42), crown);
            AppendCubicPuzzlePoints(points, crown,
                new Point(crown.X, crown.Y + lowerHeight * 0.42),
                new Point(cheekBottom.X + dir * exposedDepth * 0.24, cheekBottom.Y - lowerHeight * 0.18), cheekBottom);
            AppendCubicPuzzlePoints(points, cheekBottom,
                new Point(cheekBottom.X - dir * exposedDepth * 0.16, cheekBottom.Y + lowerHeight * 0.42),
                new Point(neckBottom.X + dir * exposedDepth * 0.42, neckBottom.Y + lowerHeight * 0.02), neckBottom);
        }

        /// <summary>
        /// Horizontal version of the head: the crown handles are horizontal, and the handle lengths
        /// scale with the widths left and right of the crown and with the crown's depth from the
        /// neck.
        /// </summary>
        private static void AppendRealHorizontalPuzzleHead(List<Point> points, Point neckLeft, Point cheekLeft,
            Point crown, Point cheekRight, Point neckRight, double dir)
        {
            var exposedDepth = Math.Max(0.5, Math.Abs(crown.Y - neckLeft.Y));
            var leftWidth = Math.Max(0.5, Math.Abs(crown.X - neckLeft.X));
            var rightWidth = Math.Max(0.5, Math.Abs(neckRight.X - crown.X));

            AppendCubicPuzzlePoints(points, neckLeft,
                new Point(neckLeft.X - leftWidth * 0.02, neckLeft.Y + dir * exposedDepth * 0.42),
                new Point(cheekLeft.X - leftWidth * 0.42, cheekLeft.Y - dir * exposedDepth * 0.16), cheekLeft);
            AppendCubicPuzzlePoints(points, cheekLeft,
                new Point(cheekLeft.X + leftWidth * 0.18, cheekLeft.Y + dir * exposedDepth * 0.24),
                new Point(crown.X - leftWidth * 0.42, crown.Y), crown);
            AppendCubicPuzzlePoints(points, crown,
                new Point(crown.X + rightWidth * 0.42, crown.Y),
                new Point(cheekRight.X - rightWidth * 0.18, cheekRight.Y + dir * exposedDepth * 0.24), cheekRight);
            AppendCubicPuzzlePoints(points, cheekRight,
                new Point(cheekRight.X + rightWidth * 0.42, cheekRight.Y - dir * exposedDepth * 0.16),
                new Point(neckRight.X + rightWidth * 0.02, neckRight.Y + dir * exposedDepth * 0.42), neckRight);
        }

        /// <summary>
        /// Uniform value in [min, max); when max is not above min it returns min without drawing
        /// from random.
        /// </summary>
        private static double RandomRange(Random random, double min, double max)
        {
            if (max <= min) return min;
            return min + (max - min) * random.NextDouble();
        }

        /// <summary>
        /// Reversed bounds are swapped before clamping rather than rejected, so Clamp(5, 3, 1)
        /// returns 3.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (min > max)
                (min, max) = (max, min);
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Adds the start point only if the list is empty or its last point is more than 0.0005
        /// away, so chained curves share their joints, then hands the curve to
        /// AppendAdaptiveCubicCurvePoints.
        /// </summary>
        private static void AppendCubicPuzzlePoints(List<Point> points, Point p0, Point c1, Point c2, Point p1)
        {
            if (points.Count == 0 || !ArePointsNear(points[^1], p0, 0.0005))
                AddPointIfDifferent(points, p0);

            AppendAdaptiveCubicCurvePoints(points, p0, c1, c2, p1, 0.015, 0);
        }

        /// <summary>
        /// Turns absolute points into a Polyline cut item: points are added in order through
        /// AddPointIfDifferent, and a closed path gets its first point appended when the ends are
        /// more than 0.01 apart. A closed path needs at least four points (three plus the closing
        /// repeat), an open one two; otherwise InvalidOperationException is thrown.
        /// </summary>
        private static WorkspaceItem CreateOpenOrClosedPolylineFromAbsolutePoints(
            IReadOnlyList<Point> absolutePoints, bool closed)
        {
            var normalized = new List<Point>();
            foreach (var p in absolutePoints) AddPointIfDifferent(normalized, p);

            if (closed && normalized.Count > 1 && !ArePointsNear(normalized[0], normalized[^1], 0.01))
                normalized.Add(normalized[0]);

            if (normalized.Count < (closed ? 4 : 2))
                throw new InvalidOperationException("Il percorso generato non contiene abbastanza punti validi.");

            // The bounding box becomes the item's position; points are stored relative to its
            // top-left corner.
            var minX = normalized.Min(p => p.X);
            var minY = normalized.Min(p => p.Y);
            var maxX = normalized.Max(p => p.X);
            var maxY = normalized.Max(p => p.Y);

            var localPoints = normalized.Select(p => new Point(p.X - minX, p.Y - minY)).ToList();
            // For closed items the repeated end point is removed again, since IsClosedPolyline
            // carries the closure.
            if (closed && localPoints.Count > 1 && ArePointsNear(localPoints[0], localPoints[^1], 0.01))
                localPoints.RemoveAt(localPoints.Count - 1);

            // Width and height have a floor of 0.1, so a straight horizontal or vertical line
            // still gets a nonzero size.
            return new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                X = minX,
                Y = minY,
                Width = Math.Max(0.1, maxX - minX),
                Height = Math.Max(0.1, maxY - minY),
                IsClosedPolyline = closed,
                PolylinePoints = localPoints,
                Operation = OperationKind.Cut,
                StrokeThickness = DefaultWorkspaceStrokeThickness
            };
        }
    }
}
