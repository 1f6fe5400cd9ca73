/*
 * Orders planned laser paths to cut travel while keeping each fill or raster source together, and
 * provides the angle, projection, distance and median helpers used by smart-fill planning. The
 * ordering first buckets paths into groups that keep their input order. It then greedily chains
 * whole groups, each time picking the group whose first point is nearest to where the previous
 * group ended.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using WpfPath = System.Windows.Shapes.Path;
using OpenCvRect = OpenCvSharp.Rect;

namespace Mitania
{
    public partial class MainWindow
    {
        private static List<LaserPlannedPath> OptimizeEngravePathOrderPreservingSmartFill(
            IReadOnlyList<LaserPlannedPath> paths,
            Point start)
        {
            // Raster items are generated as one coherent serpentine scan.
            // Keep each raster source grouped, then optimize travel between complete sources.
            var groups = new List<List<LaserPlannedPath>>();
            var grouped = new Dictionary<string, List<LaserPlannedPath>>(StringComparer.Ordinal);
            var smartFillRuns = new Dictionary<string, List<LaserPlannedPath>>(StringComparer.Ordinal);
            foreach (LaserPlannedPath path in paths)
            {
                // Raster sources at settings version 3 or later are bucketed by source and layer
                // only, so every scan line of one image on one layer stays in a single run.
                if (path.SourceItem.Kind == WorkspaceItemKind.Image &&
                    path.SourceItem.IsRasterEngraveSource &&
                    path.SourceItem.RasterSettingsVersion >= 3)
                {
                    string key = "raster|" + path.SourceItem.Id + "|" + path.LayerId;
                    if (!smartFillRuns.TryGetValue(key, out List<LaserPlannedPath>? run))
                    {
                        run = new List<LaserPlannedPath>();
                        smartFillRuns.Add(key, run);
                        groups.Add(run);
                    }
                    run.Add(path);
                    continue;
                }

                // Anything that is not a fill, such as a cut outline, becomes its own group and
                // can be reordered freely.
                if (path.Operation != OperationKind.EngraveFill)
                {
                    groups.Add(new List<LaserPlannedPath> { path });
                    continue;
                }

                // Older fills also split by item order and traversal mode, so a smart and a scan
                // fill of the same item form separate groups.
                string legacyKey = string.Join("|",
                    path.LayerId,
                    path.SourceItem.Id,
                    path.ItemOrder.ToString(CultureInfo.InvariantCulture),
                    path.UseSmartFillTraversal ? "smart" : "scan");
                if (!grouped.TryGetValue(legacyKey, out List<LaserPlannedPath>? legacyGroup))
                {
                    legacyGroup = new List<LaserPlannedPath>();
                    grouped.Add(legacyKey, legacyGroup);
                    groups.Add(legacyGroup);
                }
                legacyGroup.Add(path);
            }

            var optimized = new List<LaserPlannedPath>(paths.Count);
            Point current = start;
            while (groups.Count > 0)
            {
                // If every remaining group has an empty first path, no distance beats infinity and
                // index 0 is taken, so the loop still drains the list.
                int bestIndex = 0;
                double bestDistance = double.PositiveInfinity;
                for (int i = 0; i < groups.Count; i++)
                {
                    List<LaserPlannedPath> group = groups[i];
                    if (group.Count == 0 || group[0].CanvasPath.Count == 0) continue;
                    // Only the group's entry point is measured; groups are never reversed and
                    // their inner order is left unchanged.
                    double distance = SmartFillDistance(current, group[0].CanvasPath[0]);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                List<LaserPlannedPath> next = groups[bestIndex];
                groups.RemoveAt(bestIndex);
                optimized.AddRange(next);
                // The pen position moves to the last point of the group's last path; a group
                // ending in an empty path leaves it where it was.
                if (next.Count > 0 && next[next.Count - 1].CanvasPath.Count > 0)
                {
                    List<Point> endPath = next[next.Count - 1].CanvasPath;
                    current = endPath[endPath.Count - 1];
                }
            }

            return optimized;
        }

        /// <summary>
        /// Maps a direction to a key in tenths of a degree within [0, 1800), treating opposite
        /// directions as equal. For example, -π/4 becomes 3π/4 after the shift and gives key 1350.
        /// </summary>
        private static int NormalizeSmartFillAngleKey(double angleRadians)
        {
            double normalized = angleRadians % Math.PI;
            if (normalized < 0) normalized += Math.PI;
            int key = (int)Math.Round(normalized * 1800.0 / Math.PI);
            // An angle just below π rounds up to 1800 and wraps to 0, so a direction and its
            // reverse share a key.
            return key < 1800 ? key : 0;
        }

        /// <summary>
        /// Projects the point onto the axis; the result is a true coordinate along the axis only
        /// when the axis has unit length.
        /// </summary>
        private static double DotSmartFill(Point point, Vector axis)
        {
            return point.X * axis.X + point.Y * axis.Y;
        }

        private static double SmartFillDistance(Point first, Point second)
        {
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. The list must hold at least one
        /// value. For example, {4, 1, 3, 2} sorts to 1, 2, 3, 4, and the result is (2 + 3) / 2 =
        /// 2.5.
        /// </summary>
        private static double MedianSmartFill(List<double> values)
        {
            List<double> sorted = values.OrderBy(value => value).ToList();
            int middle = sorted.Count / 2;
            return sorted.Count % 2 == 0
                ? (sorted[middle - 1] + sorted[middle]) / 2.0
                : sorted[middle];
        }

    }
}
