/*
 * Turns a nested polygon topology into filled scanline intervals and sets the defaults that
 * workspace layers start with and remember. Containment and crossing tests compare closed rings
 * through their edges. For scanning, a node's fill is its own intervals minus the evaluated
 * intervals of its children, so holes and islands alternate by depth. A grid layout fixes the
 * first scanline for one angle, or for two angles when cross-hatching. The default-parameter half
 * reads clamped values from the application preferences, writes edited layer values back to them
 * by operation, and builds the built-in layers from those values.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;
using System.Xml.Linq;
using System.Xml.Serialization;
using Forms = System.Windows.Forms;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decides whether the inner ring lies within the outer one. Each inner edge is sampled at
        /// its start and at its quarter, half and three-quarter points; the end point is sampled as
        /// the start of the next edge. Any sample outside the outer ring rejects the test at once.
        /// Samples on the outer boundary are allowed, but at least one must be strictly inside.
        /// Finally the edges must not cross properly.
        /// </summary>
        private static bool IsLayerFillPolygonContained(
            IReadOnlyList<Point> inner,
            IReadOnlyList<Point> outer)
        {
            // Both lists are read as closed rings whose last point repeats the first, so fewer
            // than four points cannot enclose an area.
            if (inner.Count < 4 || outer.Count < 4)
            {
                return false;
            }

            var foundInsideSample = false;
            for (var segmentIndex = 0; segmentIndex < inner.Count - 1; segmentIndex++)
            {
                var a = inner[segmentIndex];
                var b = inner[segmentIndex + 1];
                var mid = new Point(a.X + (b.X - a.X) * 0.5, a.Y + (b.Y - a.Y) * 0.5);
                var quarter = new Point(a.X + (b.X - a.X) * 0.25, a.Y + (b.Y - a.Y) * 0.25);
                var threeQuarter = new Point(a.X + (b.X - a.X) * 0.75, a.Y + (b.Y - a.Y) * 0.75);
                foreach (var sample in new[] { a, quarter, mid, threeQuarter })
                {
                    var relation = GetLayerFillPointPolygonRelation(sample, outer);
                    if (relation < 0)
                    {
                        return false;
                    }

                    // A ring that only touches the outer boundary at every sample stays false
                    // here, which keeps identical or edge-sharing rings from counting as nested.
                    foundInsideSample |= relation > 0;
                }
            }

            // Edge sampling alone can miss a thin part of the inner ring that pokes out between
            // two samples; the crossing test catches that case.
            return foundInsideSample && !LayerFillPolygonsProperlyIntersect(inner, outer);
        }

        /// <summary>
        /// Returns 0 when the point lies within the geometry tolerance of any edge, 1 when it is
        /// inside, and -1 when it is outside. It uses an even-odd ray cast toward increasing X. The
        /// boundary check runs edge by edge inside the same loop, so a point near any edge returns
        /// 0 before the parity is finished.
        /// </summary>
        private static int GetLayerFillPointPolygonRelation(Point point, IReadOnlyList<Point> polygon)
        {
            var inside = false;
            // j starts at Count - 2 and i stops before Count - 1, so the repeated closing point is
            // never read; the first edge runs from the second-to-last point back to the first.
            for (int i = 0, j = polygon.Count - 2; i < polygon.Count - 1; j = i++)
            {
                var current = polygon[j];
                var target = polygon[i];
                if (LayerFillDistancePointToSegment(point, current, target) <= LayerFillGeometryTolerance)
                {
                    return 0;
                }

                // The edge counts only when it straddles the point's Y, with one end strictly
                // above and one at or below, so a vertex lying exactly on the ray is counted once
                // and not twice. The crossing's X is then linearly interpolated and compared with
                // the point.
                var crosses = ((current.Y > point.Y) != (target.Y > point.Y))
                    && (point.X < (target.X - current.X) * (point.Y - current.Y) / ((target.Y - current.Y) + double.Epsilon) + current.X);
                if (crosses)
                {
                    inside = !inside;
                }
            }

            return inside ? 1 : -1;
        }

        /// <summary>
        /// Checks every edge of the first ring against every edge of the second, at a cost of
        /// (first.Count - 1) × (second.Count - 1) segment tests, and stops at the first proper
        /// crossing.
        /// </summary>
        private static bool LayerFillPolygonsProperlyIntersect(
            IReadOnlyList<Point> first,
            IReadOnlyList<Point> second)
        {
            for (var firstIndex = 0; firstIndex < first.Count - 1; firstIndex++)
            {
                var a = first[firstIndex];
                var b = first[firstIndex + 1];
                for (var secondIndex = 0; secondIndex < second.Count - 1; secondIndex++)
                {
                    var c = second[secondIndex];
                    var d = second[secondIndex + 1];
                    if (LayerFillSegmentsProperlyIntersect(a, b, c, d))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Two segments cross properly only when each has its endpoints on strictly opposite sides
        /// of the other by more than the tolerance. Touching at an endpoint, a T-junction, or
        /// overlapping collinear segments all return false.
        /// </summary>
        private static bool LayerFillSegmentsProperlyIntersect(Point a, Point b, Point c, Point d)
        {
            var firstOrientation = LayerFillCross(a, b, c);
            var secondOrientation = LayerFillCross(a, b, d);
            var thirdOrientation = LayerFillCross(c, d, a);
            var fourthOrientation = LayerFillCross(c, d, b);
            var epsilon = LayerFillGeometryTolerance;
            return ((firstOrientation > epsilon && secondOrientation < -epsilon)
                    || (firstOrientation < -epsilon && secondOrientation > epsilon))
                && ((thirdOrientation > epsilon && fourthOrientation < -epsilon)
                    || (thirdOrientation < -epsilon && fourthOrientation > epsilon));
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c. Its sign tells which side of a→b the point c
        /// lies on, and it is zero for collinear points. For example, a=(0,0), b=(1,0), c=(0,1)
        /// gives 1·1 − 0·0 = 1.
        /// </summary>
        private static double LayerFillCross(Point a, Point b, Point c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Projects the point onto the line through a and b, clamps the projection parameter t to
        /// the segment, and measures to that projection. For example, with a=(0,0) and b=(4,0), the
        /// point (2,1) gives t=8/16=0.5 and a distance of 1. The point (6,0) gives t=1.5, clamped
        /// to 1, and a distance of 2.
        /// </summary>
        private static double LayerFillDistancePointToSegment(Point point, Point a, Point b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lengthSquared = dx * dx + dy * dy;
            // A segment whose length is effectively zero would divide by almost nothing, so it is
            // treated as the single point a.
            if (lengthSquared <= 0.000000000001)
            {
                var pointDx = point.X - a.X;
                var pointDy = point.Y - a.Y;
                return Math.Sqrt(pointDx * pointDx + pointDy * pointDy);
            }

            var t = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared, 0, 1);
            var projectionX = a.X + t * dx;
            var projectionY = a.Y + t * dy;
            var distanceX = point.X - projectionX;
            var distanceY = point.Y - projectionY;
            return Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
        }

        /// <summary>
        /// Creates one region for each root polygon, meaning one with no parent, and records its
        /// index and bounds. Child polygons are not listed in RootIndices. The result is ordered by
        /// that root index.
        /// </summary>
        private static List<LayerFillRegion> BuildLayerFillRegions(
            IReadOnlyList<LayerFillPolygon> topology)
        {
            var regions = new List<LayerFillRegion>();
            for (var rootIndex = 0; rootIndex < topology.Count; rootIndex++)
            {
                if (topology[rootIndex].ParentIndex >= 0)
                {
                    continue;
                }

                var region = new LayerFillRegion
                {
                    FirstRootIndex = rootIndex,
                    Bounds = topology[rootIndex].Bounds
                };
                region.RootIndices.Add(rootIndex);
                regions.Add(region);
            }

            return regions.OrderBy(region => region.FirstRootIndex).ToList();
        }

        /// <summary>
        /// Convenience overload that scans every root polygon of the topology.
        /// </summary>
        private static LayerFillScanContext BuildLayerFillScanContext(
            IReadOnlyList<LayerFillPolygon> topology)
        {
            var roots = Enumerable.Range(0, topology.Count)
                .Where(index => topology[index].ParentIndex < 0)
                .ToList();
            return BuildLayerFillScanContext(topology, roots);
        }

        /// <summary>
        /// Inverts the ParentIndex links into a parent → children map so the scanline evaluation
        /// can walk down from each root. Only polygons that have children appear as keys. Each
        /// child list is in ascending topology index because polygons are visited in order. The
        /// root list is copied, so later changes to the caller's list do not affect the context.
        /// </summary>
        private static LayerFillScanContext BuildLayerFillScanContext(
            IReadOnlyList<LayerFillPolygon> topology,
            IReadOnlyList<int> rootIndices)
        {
            var children = new Dictionary<int, List<int>>();
            for (var polygonIndex = 0; polygonIndex < topology.Count; polygonIndex++)
            {
                var parentIndex = topology[polygonIndex].ParentIndex;
                if (parentIndex < 0)
                {
                    continue;
                }

                if (!children.TryGetValue(parentIndex, out var childIndices))
                {
                    childIndices = [];
                    children[parentIndex] = childIndices;
                }

                childIndices.Add(polygonIndex);
            }

            return new LayerFillScanContext
            {
                Polygons = topology,
                RootIndices = rootIndices.ToList(),
                ChildrenByParent = children
            };
        }
        /// <summary>
        /// Rotates every polygon about the pivot. Area and nesting do not change under rotation, so
        /// they are carried over; the bounds are measured again from the rotated points.
        /// </summary>
        private static List<LayerFillPolygon> RotateLayerFillTopology(IReadOnlyList<LayerFillPolygon> topology, Point pivot, double angleDegrees)
        {
            var rotated = new List<LayerFillPolygon>(topology.Count);
            foreach (LayerFillPolygon polygon in topology)
            {
                List<Point> points = polygon.Points.Select(point => RotatePointAround(point, pivot, angleDegrees)).ToList();
                rotated.Add(new LayerFillPolygon
                {
                    Points = points,
                    Bounds = GetPointsBounds(points),
                    AbsoluteArea = polygon.AbsoluteArea,
                    ParentIndex = polygon.ParentIndex,
                    RootIndex = polygon.RootIndex,
                    Depth = polygon.Depth
                });
            }

            return rotated;
        }


        /// <summary>
        /// Works out where the first scanline lies for the main angle and, if requested, for the
        /// perpendicular cross-hatch angle. The whole topology is rotated by the negative angle
        /// about the centre of its bounds, so that lines at the requested angle become horizontal
        /// and can be placed by Y in that rotated frame.
        /// </summary>
        private static LayerFillScanGridLayout? BuildLayerFillScanGridLayout(
            IReadOnlyList<LayerFillPolygon> topology,
            double spacingMm,
            double angleDegrees,
            bool crossHatch)
        {
            // Shapes no wider or taller than 0.001 (for example a single straight stroke) have
            // nothing to fill, so null is returned.
            var bounds = GetLayerFillTopologyBounds(topology);
            if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001)
            {
                return null;
            }

            // Spacing is held to the same 0.05–5.0 range that the fill-spacing defaults use.
            var spacing = Math.Clamp(spacingMm, 0.05, 5.0);
            var angle = NormalizeLayerFillAngle(angleDegrees);
            var pivot = new Point(
                bounds.Left + bounds.Width / 2,
                bounds.Top + bounds.Height / 2);
            // Rotating can turn a shape that was fine in its original orientation into one that is
            // degenerate for this angle, so the size check is repeated.
            var rotatedBounds = GetLayerFillTopologyBounds(RotateLayerFillTopology(topology, pivot, -angle));
            if (rotatedBounds.IsEmpty || rotatedBounds.Width <= 0.001 || rotatedBounds.Height <= 0.001)
            {
                return null;
            }

            // SecondAngleScanlineY stays null when cross-hatching is off or the perpendicular
            // bounds are degenerate, even though the first angle still has a layout.
            double? secondAngleScanlineY = null;
            if (crossHatch)
            {
                var secondAngle = NormalizeLayerFillAngle(angle + 90.0);
                var secondBounds = GetLayerFillTopologyBounds(RotateLayerFillTopology(topology, pivot, -secondAngle));
                if (!secondBounds.IsEmpty && secondBounds.Width > 0.001 && secondBounds.Height > 0.001)
                {
                    secondAngleScanlineY = CalculateLayerFillFirstScanlineY(secondBounds, spacing);
                }
            }

            return new LayerFillScanGridLayout
            {
                Pivot = pivot,
                FirstAngleScanlineY = CalculateLayerFillFirstScanlineY(rotatedBounds, spacing),
                SecondAngleScanlineY = secondAngleScanlineY
            };
        }

        /// <summary>
        /// Chooses how many lines fit across the height and centres that set. For example, with a
        /// height of 10, a spacing of 3 and a tolerance well below the spacing, ceil(9.99…/3) gives
        /// 4 lines spanning 9, so the inset is 0.5 and the lines fall at 0.5, 3.5, 6.5 and 9.5 from
        /// the top.
        /// </summary>
        private static double CalculateLayerFillFirstScanlineY(Rect scanBounds, double spacing)
        {
            var safeSpacing = Math.Max(0.000001, spacing);
            var height = Math.Max(0, scanBounds.Height);
            // Subtracting the tolerance keeps an exact multiple from gaining a line. A height of 9
            // with a spacing of 3 gives 3 lines at 1.5, 4.5 and 7.5, not 4. A shape shorter than
            // one spacing still gets a single centred line.
            var count = Math.Max(1, (int)Math.Ceiling(Math.Max(0, height - LayerFillGeometryTolerance) / safeSpacing));
            var usedHeight = (count - 1) * safeSpacing;
            var centeredInset = Math.Max(0, (height - usedHeight) / 2.0);
            return scanBounds.Top + centeredInset;
        }

        /// <summary>
        /// Quantizes Y to whole multiples of the geometry tolerance, so Y values within about half
        /// a tolerance of each other get the same integer key. Exact halves round away from zero,
        /// so the rounding is symmetric around 0.
        /// </summary>
        private static long GetLayerFillScanlineKey(double y)
        {
            return (long)Math.Round(y / LayerFillGeometryTolerance, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Evaluates each root's nesting tree on this line and then unions the results, so separate
        /// roots that overlap or touch along the line produce one continuous interval.
        /// </summary>
        private static List<(double Start, double End)> BuildLayerFillIntervalsForScanline(
            LayerFillScanContext context,
            double y)
        {
            var rawIntervals = new List<(double Start, double End)>();
            foreach (var rootIndex in context.RootIndices)
            {
                rawIntervals.AddRange(EvaluateLayerFillNodeIntervals(
                    context.Polygons,
                    context.ChildrenByParent,
                    rootIndex,
                    y));
            }

            return UnionLayerFillIntervals(rawIntervals);
        }

        /// <summary>
        /// Recursive fill rule: the node's own span, minus the union of its children's evaluated
        /// spans. Because each child has already subtracted its own children, islands inside holes
        /// return. For example, with an outer span 0–10, a hole at 3–7 and an island at 4–6, the
        /// island gives [4,6], the hole gives [3,4] and [6,7], and the outer gives [0,3], [4,6] and
        /// [7,10]. The recursion is as deep as the nesting.
        /// </summary>
        private static List<(double Start, double End)> EvaluateLayerFillNodeIntervals(
            IReadOnlyList<LayerFillPolygon> topology,
            IReadOnlyDictionary<int, List<int>> childrenByParent,
            int nodeIndex,
            double y)
        {
            var filled = BuildLayerFillPolygonIntervals(topology[nodeIndex].Points, y);
            // Children are skipped when the node itself has nothing on this line, since
            // subtracting from nothing leaves nothing.
            if (filled.Count == 0
                || !childrenByParent.TryGetValue(nodeIndex, out var childIndices)
                || childIndices.Count == 0)
            {
                return filled;
            }

            var childIntervals = new List<(double Start, double End)>();
            foreach (var childIndex in childIndices)
            {
                childIntervals.AddRange(EvaluateLayerFillNodeIntervals(
                    topology,
                    childrenByParent,
                    childIndex,
                    y));
            }

            return SubtractLayerFillIntervals(filled, UnionLayerFillIntervals(childIntervals));
        }

        /// <summary>
        /// Pairs the sorted edge crossings on this Y as even-odd entry and exit points.
        /// </summary>
        private static List<(double Start, double End)> BuildLayerFillPolygonIntervals(
            IReadOnlyList<Point> polygon,
            double y)
        {
            var intersections = new List<double>();
            AddScanlineIntersections(polygon, y, intersections);
            // One crossing or none cannot bound a span, so the list is empty.
            if (intersections.Count < 2)
            {
                return new List<(double Start, double End)>();
            }

            intersections.Sort();
            var intervals = new List<(double Start, double End)>();
            // With an odd count, the last crossing has no partner and the loop bound drops it.
            for (var index = 0; index + 1 < intersections.Count; index += 2)
            {
                var start = intersections[index];
                var end = intersections[index + 1];
                // Spans shorter than 0.02 are discarded, which matches the default minimum length
                // used by the union and subtraction helpers.
                if (end - start >= 0.02)
                {
                    intervals.Add((start, end));
                }
            }

            return intervals;
        }

        /// <summary>
        /// Drops spans shorter than the minimum, sorts by start and then end, and sweeps once,
        /// extending the current span while the next one begins within tolerance of its end. For
        /// example, [0,2], [1,3] and [5,6] become [0,3] and [5,6]. The output is sorted and
        /// non-overlapping, which is what the subtraction step relies on.
        /// </summary>
        private static List<(double Start, double End)> UnionLayerFillIntervals(
            IEnumerable<(double Start, double End)> source,
            double minimumLength = 0.02)
        {
            var intervals = source
                .Where(interval => interval.End - interval.Start >= minimumLength)
                .OrderBy(interval => interval.Start)
                .ThenBy(interval => interval.End)
                .ToList();
            // After filtering, zero or one span needs no merging. That span is still returned even
            // when the input had more entries.
            if (intervals.Count <= 1)
            {
                return intervals;
            }

            var merged = new List<(double Start, double End)>();
            var currentStart = intervals[0].Start;
            var currentEnd = intervals[0].End;
            for (var index = 1; index < intervals.Count; index++)
            {
                var next = intervals[index];
                if (next.Start <= currentEnd + LayerFillGeometryTolerance)
                {
                    currentEnd = Math.Max(currentEnd, next.End);
                    continue;
                }

                merged.Add((currentStart, currentEnd));
                currentStart = next.Start;
                currentEnd = next.End;
            }

            merged.Add((currentStart, currentEnd));
            return merged;
        }

        /// <summary>
        /// Removes the cutter spans from each source span by walking a cursor from the source
        /// start. The gaps before each cutter are kept, along with any remainder after the last
        /// one. For example, source [0,10] with cutters [2,3] and [5,12] yields [0,2] and [3,5].
        /// Cutters must be sorted by start, as a union result is, for the early exit to be correct.
        /// </summary>
        private static List<(double Start, double End)> SubtractLayerFillIntervals(
            IReadOnlyList<(double Start, double End)> source,
            IReadOnlyList<(double Start, double End)> cutters,
            double minimumLength = 0.02)
        {
            // When there is nothing to cut or nothing to cut from, the source is copied unchanged,
            // and its short spans are not filtered on this path.
            if (source.Count == 0 || cutters.Count == 0)
            {
                return source.ToList();
            }

            var result = new List<(double Start, double End)>();
            foreach (var sourceInterval in source)
            {
                var sourceStart = sourceInterval.Start;
                var sourceEnd = sourceInterval.End;
                var cursor = sourceStart;
                foreach (var cutterInterval in cutters)
                {
                    var cutStart = cutterInterval.Start;
                    var cutEnd = cutterInterval.End;
                    // A cutter that ends at or before the cursor has already been passed.
                    if (cutEnd <= cursor + LayerFillGeometryTolerance)
                    {
                        continue;
                    }

                    // Because cutters are sorted, once one starts at or past the source end, no
                    // later cutter can overlap this source span.
                    if (cutStart >= sourceEnd - LayerFillGeometryTolerance)
                    {
                        break;
                    }

                    // The piece between the cursor and this cutter's start is kept only when it is
                    // longer than the tolerance.
                    if (cutStart > cursor + LayerFillGeometryTolerance)
                    {
                        result.Add((cursor, Math.Min(cutStart, sourceEnd)));
                    }

                    // Max keeps the cursor from moving backwards when a cutter lies inside an area
                    // that has already been cut.
                    cursor = Math.Max(cursor, cutEnd);
                    if (cursor >= sourceEnd - LayerFillGeometryTolerance)
                    {
                        break;
                    }
                }

                // Whatever is left after the last relevant cutter is kept.
                if (cursor < sourceEnd - LayerFillGeometryTolerance)
                {
                    result.Add((cursor, sourceEnd));
                }
            }

            return result
                .Where(interval => interval.End - interval.Start >= minimumLength)
                .ToList();
        }

        /// <summary>
        /// Any value other than the M4 constant, compared without case, becomes M3, including null
        /// and unknown strings. The result is always one of the two constants, so later ordinal
        /// comparisons stay consistent.
        /// </summary>
        private static string NormalizeLayerLaserMode(string? laserMode)
        {
            return string.Equals(laserMode, LayerLaserModeM4, StringComparison.OrdinalIgnoreCase)
                ? LayerLaserModeM4
                : LayerLaserModeM3;
        }

        /// <summary>
        /// A missing config or machine section falls through the null checks and gives M3.
        /// </summary>
        private string GetMachineDefaultLayerLaserMode()
        {
            return NormalizeLayerLaserMode(_appConfig?.Machine?.DefaultLaserMode);
        }

        /// <summary>
        /// Reads the stored defaults for the operation, with power clamped to 0–100 and speed to
        /// 0.001–100000. Only EngraveFill uses the stored fill spacing, clamped to 0.05–5.0. The
        /// others return a fixed line distance of 0.2. Every operation other than Engrave,
        /// EngraveFill and Guide uses the Cut preferences.
        /// </summary>
        private (double PowerPercent, double WorkSpeed, double LineDistance) GetDefaultLayerParameters(OperationKind operation)
        {
            var preferences = _appConfig.Preferences;
            return operation switch
            {
                OperationKind.Engrave => (
                    Math.Clamp(preferences.DefaultEngravePowerPercent, 0, 100),
                    Math.Clamp(preferences.DefaultEngraveWorkSpeed, 0.001, 100000.0),
                    0.2),
                OperationKind.EngraveFill => (
                    Math.Clamp(preferences.DefaultFillPowerPercent, 0, 100),
                    Math.Clamp(preferences.DefaultFillWorkSpeed, 0.001, 100000.0),
                    Math.Clamp(preferences.DefaultFillSpacing, 0.05, 5.0)),
                OperationKind.Guide => (
                    Math.Clamp(preferences.DefaultGuidePowerPercent, 0, 100),
                    Math.Clamp(preferences.DefaultGuideWorkSpeed, 0.001, 100000.0),
                    0.2),
                _ => (
                    Math.Clamp(preferences.DefaultCutPowerPercent, 0, 100),
                    Math.Clamp(preferences.DefaultCutWorkSpeed, 0.001, 100000.0),
                    0.2)
            };
        }

        /// <summary>
        /// Returns the stored image power range with the minimum never above the maximum. For
        /// example, a stored minimum of 80 and maximum of 60 gives (60, 60). The line distance of
        /// 0.2 is fixed, and the callers shown here ignore it.
        /// </summary>
        private (double MinimumPowerPercent, double MaximumPowerPercent, double WorkSpeed, double LineDistance) GetDefaultImageLayerParameters()
        {
            var preferences = _appConfig.Preferences;
            var maximum = Math.Clamp(preferences.DefaultImageMaxPowerPercent, 0, 100);
            var minimum = Math.Clamp(preferences.DefaultImageMinPowerPercent, 0, 100);
            return (
                Math.Min(minimum, maximum),
                maximum,
                Math.Clamp(preferences.DefaultImageWorkSpeed, 0.001, 100000.0),
                0.2);
        }

        /// <summary>
        /// For image layers, a new power value becomes both the single image power and the top of
        /// the image range. The stored minimum is not changed; it is held at or below the new
        /// maximum when it is next read. Non-finite values are ignored.
        /// </summary>
        private void RememberDefaultLayerPowerPercent(WorkspaceLayer layer, double value)
        {
            if (layer.IsImageLayer)
            {
                if (double.IsFinite(value))
                {
                    var clamped = Math.Clamp(value, 0, 100);
                    _appConfig.Preferences.DefaultImagePowerPercent = clamped;
                    _appConfig.Preferences.DefaultImageMaxPowerPercent = clamped;
                }

                return;
            }

            RememberDefaultLayerPowerPercent(layer.Operation, value);
        }

        /// <summary>
        /// Uses the same operation-to-preference mapping as GetDefaultLayerParameters, so a
        /// remembered value is read back by the same branch.
        /// </summary>
        private void RememberDefaultLayerPowerPercent(OperationKind operation, double value)
        {
            if (!double.IsFinite(value))
            {
                return;
            }

            var clamped = Math.Clamp(value, 0, 100);
            switch (operation)
            {
                case OperationKind.Engrave:
                    _appConfig.Preferences.DefaultEngravePowerPercent = clamped;
                    break;
                case OperationKind.EngraveFill:
                    _appConfig.Preferences.DefaultFillPowerPercent = clamped;
                    break;
                case OperationKind.Guide:
                    _appConfig.Preferences.DefaultGuidePowerPercent = clamped;
                    break;
                default:
                    _appConfig.Preferences.DefaultCutPowerPercent = clamped;
                    break;
            }
        }

        /// <summary>
        /// Stores the layer's image power range as the new default, with the minimum held at or
        /// below the maximum. The single image power is kept equal to the maximum.
        /// </summary>
        private void RememberDefaultImageLayerPowerRange(WorkspaceLayer layer)
        {
            if (!layer.IsImageLayer || _appConfig?.Preferences == null)
            {
                return;
            }

            var preferences = _appConfig.Preferences;
            var maximum = Math.Clamp(layer.ImageMaxPowerPercent, 0, 100);
            var minimum = Math.Min(Math.Clamp(layer.ImageMinPowerPercent, 0, 100), maximum);
            // Marks the stored range as written in this form by setting the version field to 1.
            preferences.DefaultImagePowerRangeVersion = 1;
            preferences.DefaultImageMinPowerPercent = minimum;
            preferences.DefaultImageMaxPowerPercent = maximum;
            preferences.DefaultImagePowerPercent = maximum;
        }

        /// <summary>
        /// Normalizes the layer's image range and pushes it to every raster item assigned to this
        /// layer, matched by exact id.
        /// </summary>
        private void SyncImageLayerPowerRangeToRasterItems(WorkspaceLayer layer)
        {
            if (!layer.IsImageLayer)
            {
                return;
            }

            // Clamping comes before the copy so that each item receives an already valid range,
            // and PowerPercent follows the maximum as in the other image paths.
            layer.ImageMaxPowerPercent = Math.Clamp(layer.ImageMaxPowerPercent, 0, 100);
            layer.ImageMinPowerPercent = Math.Min(Math.Clamp(layer.ImageMinPowerPercent, 0, 100), layer.ImageMaxPowerPercent);
            layer.PowerPercent = layer.ImageMaxPowerPercent;

            foreach (var item in EnumerateWorkspaceItemsForLayerMaintenance().Where(item =>
                         IsWorkspaceRasterImage(item) && string.Equals(item.LayerId, layer.Id, StringComparison.Ordinal)))
            {
                // The settings version is only raised, never lowered, so an item already above 6
                // keeps its version.
                item.RasterSettingsVersion = Math.Max(item.RasterSettingsVersion, 6);
                item.RasterMinPowerPercent = layer.ImageMinPowerPercent;
                item.RasterMaxPowerPercent = layer.ImageMaxPowerPercent;
                // Each item's cached CAM output is dropped so the new power range takes effect the
                // next time it is needed.
                InvalidateDeferredRasterCamCache(item.Id);
            }
        }

        /// <summary>
        /// Image layers store their speed separately from the operation speeds. Zero, negative and
        /// non-finite values are ignored.
        /// </summary>
        private void RememberDefaultLayerWorkSpeed(WorkspaceLayer layer, double value)
        {
            if (layer.IsImageLayer)
            {
                if (double.IsFinite(value) && value > 0)
                {
                    _appConfig.Preferences.DefaultImageWorkSpeed = Math.Clamp(value, 0.001, 100000.0);
                }

                return;
            }

            RememberDefaultLayerWorkSpeed(layer.Operation, value);
        }

        /// <summary>
        /// Same operation mapping as the power overload. A speed that is not positive is ignored
        /// here, whereas a power of 0 is stored.
        /// </summary>
        private void RememberDefaultLayerWorkSpeed(OperationKind operation, double value)
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                return;
            }

            var clamped = Math.Clamp(value, 0.001, 100000.0);
            switch (operation)
            {
                case OperationKind.Engrave:
                    _appConfig.Preferences.DefaultEngraveWorkSpeed = clamped;
                    break;
                case OperationKind.EngraveFill:
                    _appConfig.Preferences.DefaultFillWorkSpeed = clamped;
                    break;
                case OperationKind.Guide:
                    _appConfig.Preferences.DefaultGuideWorkSpeed = clamped;
                    break;
                default:
                    _appConfig.Preferences.DefaultCutWorkSpeed = clamped;
                    break;
            }
        }

        /// <summary>
        /// Non-finite values are ignored. Others are held to the same 0.05–5.0 range that the grid
        /// layout applies.
        /// </summary>
        private void RememberDefaultFillSpacing(double value)
        {
            if (!double.IsFinite(value))
            {
                return;
            }

            _appConfig.Preferences.DefaultFillSpacing = Math.Clamp(value, 0.05, 5.0);
        }

        /// <summary>
        /// Resets an existing layer's power and speed to the stored defaults. Image layers ignore
        /// the operation argument and take the image range, image speed and image overscan instead.
        /// For other layers, spacing changes only for EngraveFill, and the layer's Operation, laser
        /// mode and overscan are left as they are.
        /// </summary>
        private void ApplyDefaultLayerParametersForOperation(WorkspaceLayer layer, OperationKind operation)
        {
            if (layer.IsImageLayer)
            {
                var (minimum, maximum, workSpeed, _) = GetDefaultImageLayerParameters();
                layer.ImageMinPowerPercent = minimum;
                layer.ImageMaxPowerPercent = maximum;
                layer.PowerPercent = maximum;
                layer.WorkSpeed = workSpeed;
                layer.FillOverscanPercent = GetDefaultImageOverscanPercent();
                return;
            }

            var (powerPercent, speed, spacing) = GetDefaultLayerParameters(operation);
            layer.PowerPercent = powerPercent;
            layer.WorkSpeed = speed;
            if (operation == OperationKind.EngraveFill)
            {
                layer.FillSpacing = spacing;
            }
        }

        /// <summary>
        /// Uses 2.5 when the config or preferences are missing or the stored value is not finite.
        /// Otherwise the value is clamped to 0–50.
        /// </summary>
        private double GetDefaultFillOverscanPercent()
        {
            var percent = _appConfig?.Preferences?.DefaultFillOverscanPercent ?? 2.5;
            return double.IsFinite(percent) ? Math.Clamp(percent, 0, 50) : 2.5;
        }

        private double GetDefaultImageOverscanPercent()
        {
            var percent = _appConfig?.Preferences?.DefaultImageOverscanPercent ?? 2.5;
            return double.IsFinite(percent) ? Math.Clamp(percent, 0, 50) : 2.5;
        }

        /// <summary>
        /// Only image layers and EngraveFill layers have an overscan default to update. Values from
        /// cut, engrave and guide layers are ignored.
        /// </summary>
        private void RememberDefaultLayerOverscanPercent(WorkspaceLayer layer, double value)
        {
            if (_appConfig?.Preferences == null || !double.IsFinite(value))
            {
                return;
            }

            if (layer.IsImageLayer)
            {
                _appConfig.Preferences.DefaultImageOverscanPercent = Math.Clamp(value, 0, 50);
            }
            else if (layer.Operation == OperationKind.EngraveFill)
            {
                _appConfig.Preferences.DefaultFillOverscanPercent = Math.Clamp(value, 0, 50);
            }
        }

        /// <summary>
        /// When the machine's default laser mode changes, this moves the built-in layers along with
        /// it.
        /// </summary>
        private void SynchronizeDefaultWorkspaceLayersWithMachineLaserMode(string? previousMode, string? newMode)
        {
            var previousNormalized = NormalizeLayerLaserMode(previousMode);
            var newNormalized = NormalizeLayerLaserMode(newMode);
            // Modes are normalized first, so a change such as null to "M3" counts as no change.
            if (string.Equals(previousNormalized, newNormalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            foreach (var layer in _workspaceLayers)
            {
                // Construction layers are skipped even when their id would otherwise match.
                if (IsConstructionWorkspaceLayer(layer.Id))
                {
                    continue;
                }

                // Only the four built-in layer ids are touched; layers created any other way keep
                // their mode.
                if (!string.Equals(layer.Id, DefaultCutLayerId, StringComparison.Ordinal)
                    && !string.Equals(layer.Id, DefaultEngraveLayerId, StringComparison.Ordinal)
                    && !string.Equals(layer.Id, DefaultImageLayerId, StringComparison.Ordinal)
                    && !string.Equals(layer.Id, DefaultGuideLayerId, StringComparison.Ordinal))
                {
                    continue;
                }

                // A built-in layer is updated only if its normalized mode matched the old machine
                // mode. Values that are not normalized, such as a null mode that already
                // normalizes to the new one, are left as they are.
                if (string.Equals(NormalizeLayerLaserMode(layer.LaserMode), previousNormalized, StringComparison.OrdinalIgnoreCase))
                {
                    layer.LaserMode = newNormalized;
                }
            }
        }

        /// <summary>
        /// Shows the localized built-in name when a built-in layer still carries one of its
        /// built-in names in any of the listed languages, compared after trimming and without case.
        /// A renamed layer shows its own name. A blank or null name, or a null layer, shows the
        /// generic label.
        /// </summary>
        private static string GetWorkspaceLayerDisplayName(WorkspaceLayer? layer)
        {
            if (layer == null)
            {
                return Loc.T("Layer");
            }

            var name = (layer.Name ?? string.Empty).Trim();
            if (string.Equals(layer.Id, DefaultCutLayerId, StringComparison.Ordinal)
                && IsBuiltInLayerName(name, "Taglio", "Cut", "Schnitt", "Découpe", "Corte"))
            {
                return Loc.K("UI.Taglio");
            }

            if (string.Equals(layer.Id, DefaultEngraveLayerId, StringComparison.Ordinal)
                && IsBuiltInLayerName(name, "Incisione", "Engraving", "Gravur", "Gravure", "Grabado"))
            {
                return Loc.K("UI.Incisione");
            }

            if (string.Equals(layer.Id, DefaultGuideLayerId, StringComparison.Ordinal)
                && IsBuiltInLayerName(name, "Segno / guida", "Mark / guide", "Markierung / Führung", "Marque / guide", "Marca / guía"))
            {
                return Loc.K("UI.SegnoGuida");
            }

            if (string.Equals(layer.Id, DefaultImageLayerId, StringComparison.Ordinal)
                && IsBuiltInLayerName(name, "Immagine", "Image", "Bild", "Imagen"))
            {
                return Loc.K("UI.Immagine");
            }

            // The fill check uses the operation rather than an id, because fill layers are created
            // with fresh GUIDs.
            if (layer.Operation == OperationKind.EngraveFill
                && IsBuiltInLayerName(name, "Fill", "Incisione riempita", "Filled engraving", "Flächengravur", "Gravure remplie", "Grabado relleno"))
            {
                return Loc.K("UI.IncisioneRiempita");
            }

            return string.IsNullOrWhiteSpace(name)
                ? Loc.T("Layer")
                : name;
        }

        /// <summary>
        /// Returns true when the value matches any of the names under an ordinal case-insensitive
        /// comparison, and false when no names are given.
        /// </summary>
        private static bool IsBuiltInLayerName(string value, params string[] names)
        {
            foreach (var name in names)
            {
                if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a layer from the stored defaults. Engrave, Guide and Cut reuse their fixed
        /// built-in ids, so repeated calls for the same operation produce the same id. EngraveFill
        /// gets a new 32-digit GUID each time. Any other operation becomes a Cut layer. The stored
        /// names are among the built-in names that GetWorkspaceLayerDisplayName localizes.
        /// </summary>
        private WorkspaceLayer CreateDefaultLayer(OperationKind operation, int order)
        {
            var (powerPercent, speed, spacing) = GetDefaultLayerParameters(operation);

            return operation switch
            {
                OperationKind.Engrave => new WorkspaceLayer
                {
                    Id = DefaultEngraveLayerId,
                    Name = "Incisione",
                    Color = ColorToHex(GetOperationColor(OperationKind.Engrave)),
                    Operation = OperationKind.Engrave,
                    PowerPercent = powerPercent,
                    WorkSpeed = speed,
                    Passes = 1,
                    LaserMode = GetMachineDefaultLayerLaserMode(),
                    FillOverscanPercent = GetDefaultFillOverscanPercent(),
                    Order = order
                },
                OperationKind.EngraveFill => new WorkspaceLayer
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = "Fill",
                    Color = ColorToHex(GetOperationColor(OperationKind.EngraveFill)),
                    Operation = OperationKind.EngraveFill,
                    PowerPercent = powerPercent,
                    WorkSpeed = speed,
                    Passes = 1,
                    LaserMode = GetMachineDefaultLayerLaserMode(),
                    FillSpacing = spacing,
                    FillOverscanPercent = GetDefaultFillOverscanPercent(),
                    Order = order
                },
                OperationKind.Guide => new WorkspaceLayer
                {
                    Id = DefaultGuideLayerId,
                    Name = "Segno / guida",
                    Color = ColorToHex(GetOperationColor(OperationKind.Guide)),
                    Operation = OperationKind.Guide,
                    PowerPercent = powerPercent,
                    WorkSpeed = speed,
                    Passes = 1,
                    IsOutputEnabled = true,
                    LaserMode = GetMachineDefaultLayerLaserMode(),
                    FillOverscanPercent = GetDefaultFillOverscanPercent(),
                    Order = order
                },
                _ => new WorkspaceLayer
                {
                    Id = DefaultCutLayerId,
                    Name = "Taglio",
                    Color = ColorToHex(GetOperationColor(OperationKind.Cut)),
                    Operation = OperationKind.Cut,
                    PowerPercent = powerPercent,
                    WorkSpeed = speed,
                    Passes = 1,
                    LaserMode = GetMachineDefaultLayerLaserMode(),
                    FillOverscanPercent = GetDefaultFillOverscanPercent(),
                    Order = order
                }
            };
        }

        /// <summary>
        /// The default image layer is an Engrave layer flagged as an image, with direct mode off.
        /// Its power follows the top of the stored image range, and it uses the image overscan
        /// default rather than the fill overscan default.
        /// </summary>
        private WorkspaceLayer CreateDefaultImageLayer(int order)
        {
            var (minimumPowerPercent, maximumPowerPercent, workSpeed, _) = GetDefaultImageLayerParameters();

            return new WorkspaceLayer
            {
                Id = DefaultImageLayerId,
                Name = "Immagine",
                Color = ColorToHex(GetOperationColor(OperationKind.Engrave)),
                IsImageLayer = true,
                ImageDirectMode = false,
                Operation = OperationKind.Engrave,
                ImageMinPowerPercent = minimumPowerPercent,
                ImageMaxPowerPercent = maximumPowerPercent,
                PowerPercent = maximumPowerPercent,
                WorkSpeed = workSpeed,
                Passes = 1,
                LaserMode = GetMachineDefaultLayerLaserMode(),
                FillOverscanPercent = GetDefaultImageOverscanPercent(),
                Order = order
            };
        }
    }
}
