/*
 * Helpers for the main window that work on small context structs passed by ref, so a caller can
 * keep building shared state over many calls: candidate lists with dedup sets, the best snap so
 * far, simulated laser segments with the machine position and pass counter, and warped outline
 * points. The laser simulation runs from layers to pass groups to paths to segments, and each
 * path's travel move starts where the previous path ended. The geometry helpers cover gizmo hit
 * testing, line snapping, curve warping by recursive halving, path point reduction and grouping of
 * engrave segments into rows. The rest are brush, tooltip, logging and image-mode label utilities.
 * Changes to context fields last only because the structs are passed by ref; a copy would drop
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow :
        Window
    {
        /// <summary>
        /// The local end points are offset by the handle's X/Y only; no rotation is applied. Edges
        /// not longer than 0.25 are skipped.
        /// </summary>
        private void AddAssemblyGuideManualEdge(string itemId, bool enabled, System.Windows.Point localStart, System.Windows.Point localEnd, ref AssemblyGuideManualEdgeContext state)
        {
            // A disabled edge, a blank id or an id missing from itemById adds nothing and leaves
            // state unchanged.
            if (enabled == false || string.IsNullOrWhiteSpace(itemId) || state.itemById.TryGetValue(itemId, out var handle) == false)
                return;
            var worldStart = new System.Windows.Point(handle.X + localStart.X, handle.Y + localStart.Y);
            var worldEnd = new System.Windows.Point(handle.X + localEnd.X, handle.Y + localEnd.Y);
            var span = AssemblyCheckDistance(worldStart, worldEnd);
            if (span <= 0.25)
                return;
            // The stable key removes duplicates: HashSet.Add returns false for a key already
            // present, so the same edge reached twice is stored once, and existingKeys must stay
            // in step with sequences.
            var guideSeq = CreateAssemblyGuideManualEdgeSequence(handle, worldStart, worldEnd, state.expectedThickness);
            if (state.existingKeys.Add(GetAssemblyCheckSequenceStableKey(guideSeq)))
                state.sequences.Add(guideSeq);
        }
        internal static double DistanceToGizmoSegment(System.Windows.Point point, System.Windows.Point a, System.Windows.Point b)
        {
            var segment = b - a;
            var lengthSq = segment.X * segment.X + segment.Y * segment.Y;
            // A squared length of 0.0001 or less means a segment of at most 0.01, treated as the
            // single point a.
            if (lengthSq <= 0.0001)
                return (point - a).Length;
            var rel = point - a;
            // t is the projection of point onto the segment, clamped to [0,1] so the nearest point
            // stays on the segment; a=(0,0), b=(10,0), point=(15,3) gives t=1.5, clamped to 1,
            // projection (10,0), distance about 5.83.
            var t = Math.Max(0.0, Math.Min(1.0, (rel.X * segment.X + rel.Y * segment.Y) / lengthSq));
            var projection = new System.Windows.Point(a.X + (segment.X) * (t), a.Y + (segment.Y) * (t));
            return (point - projection).Length;
        }
        /// <summary>
        /// Returns 0 when the point is more than 13 from all three fixed segments, otherwise 1, 2
        /// or 3 for the nearest one; ties go to the lower number, so (64,62), where all three
        /// segments cross, returns 1.
        /// </summary>
        internal static int HitTestRotationGizmoAxis(System.Windows.Point point)
        {
            var titleDistance = DistanceToGizmoSegment(point, new System.Windows.Point(19.0, 62.0), new System.Windows.Point(109.0, 62.0));
            var collapseDistance = DistanceToGizmoSegment(point, new System.Windows.Point(32.0, (96.0)), new System.Windows.Point((96.0), 28.0));
            var rotateDistance = DistanceToGizmoSegment(point, new System.Windows.Point((64.0), (18.0)), new System.Windows.Point((64.0), 110.0));
            var bestDistance = Math.Min(titleDistance, Math.Min(collapseDistance, rotateDistance));
            if (bestDistance > (13.0))
                return 0;
            if (Math.Abs(bestDistance - titleDistance) < 0.001)
                return 1;
            if (Math.Abs(bestDistance - collapseDistance) < 0.001)
                return 2;
            return 3;
        }
        private static WorkspaceItem ResolveAssemblyPanelOwner(WorkspaceItem featureItem, ref CompactAssemblyDimensionRefreshCacheEntry cache)
        {
            // A panel resolves to itself, a feature owned by a listed panel resolves to that
            // owner, and everything else, including a null owner map, resolves to null.
            if (cache.panelItems.Contains(featureItem))
                return featureItem;
            // Fori e tagli interni appartengono alla selezione del pannello host.
            if (cache.featureOwnerMap != null && cache.featureOwnerMap.TryGetValue(featureItem, out var owner) && cache.panelItems.Contains(owner))
            {
                // Non-structural internal features are not attributed to their host panel, even
                // when it is selected.
                if (IsAssemblyPreviewNonStructuralInternalFeature(featureItem))
                    return null;
                return owner;
            }
            return null;
        }

        private static bool IsPointOnPreviewHole(Point p, ref AssemblyPreviewViewHolePointContext ctx)
        {
            // Points within 0.02 of the hole outline count as on the hole even when the inside
            // test rejects them.
            return IsPointInsidePreviewPolygon(p, ctx.hole) || IsPointNearPreviewPolygonEdge(p, ctx.hole, 0.02);
        }

        private static void AddTileFlagValueInRange(double value, ref AssemblyPreviewViewTileFlagsContext ctx)
        {
            // The range is inclusive with 0.001 slack: for min 0 and max 10, 10.0005 is kept and
            // 10.002 is dropped. Stored values are rounded to 4 decimals and duplicates are not
            // removed.
            if (value >= ctx.min - 0.001 && value <= ctx.max + 0.001)
                ctx.values.Add(Math.Round(value, 4));
        }
        internal static double ClampBox2PreviewZoom(double zoom)
        {
            // Keeps zoom in [0.5, 3.0]; a NaN input stays NaN, because Math.Min and Math.Max
            // return NaN when either argument is NaN.
            return Math.Max(0.5, Math.Min(3.0, zoom));
        }
        private void SetSolidBrushResource(string key, byte r, byte g, byte b, byte a = 255)
        {
            // Replaces any resource with the same key; alpha defaults to opaque, and FromArgb
            // takes alpha first even though it is the last parameter here.
            Resources[key] = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }
        internal static SolidColorBrush CreateRgbBrush(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }
        internal static string GetColorBoxTagText(TextBox colorBox)
        {
            // A null Tag or a non-string Tag gives an empty string.
            return colorBox.Tag as string ?? string.Empty;
        }
        internal static bool TryParseInvariantInRange(string text, double min, double max, out double value)
        {
            // Commas become dots before an invariant parse, so " 1,5 " yields 1.5, but "1.234,5"
            // becomes "1.234.5" and fails. NaN, infinities and values outside the inclusive [min,
            // max] range return false.
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value) && value >= min && value <= max;
        }
        private static string GetImageAdjustmentModeName(WorkspaceImageAdjustmentMode mode)
        {
            return mode switch
            {
                WorkspaceImageAdjustmentMode.Threshold => "Soglia",
                WorkspaceImageAdjustmentMode.Ordered => "Ordinato",
                WorkspaceImageAdjustmentMode.Atkinson => "Atkinson",
                WorkspaceImageAdjustmentMode.FloydSteinberg => "Dithering",
                WorkspaceImageAdjustmentMode.Stucki => "Stucki",
                WorkspaceImageAdjustmentMode.Jarvis => "Jarvis",
                WorkspaceImageAdjustmentMode.Newsprint => "Retino stampa",
                WorkspaceImageAdjustmentMode.Halftone => "Mezzetinte",
                WorkspaceImageAdjustmentMode.Sketch => "Schizzo",
                WorkspaceImageAdjustmentMode.Direct => "Immagine diretta",
                _ => "Scala grigi"
            };
        }
        private static WorkspaceImageAdjustmentMode ParseImageAdjustmentModeName(string name)
        {
            // Unlisted names, null and empty all map to Grayscale.
            return (name ?? string.Empty) switch
            {
                "Soglia" => WorkspaceImageAdjustmentMode.Threshold,
                "Ordinato" => WorkspaceImageAdjustmentMode.Ordered,
                "Atkinson" => WorkspaceImageAdjustmentMode.Atkinson,
                "Dithering" => WorkspaceImageAdjustmentMode.FloydSteinberg,
                "Stucki" => WorkspaceImageAdjustmentMode.Stucki,
                "Jarvis" => WorkspaceImageAdjustmentMode.Jarvis,
                "Retino stampa" => WorkspaceImageAdjustmentMode.Newsprint,
                "Mezzetinte" => WorkspaceImageAdjustmentMode.Halftone,
                "Schizzo" => WorkspaceImageAdjustmentMode.Sketch,
                _ => WorkspaceImageAdjustmentMode.Grayscale
            };
        }
        private static string GetImageAdjustmentModeLongLabel(WorkspaceImageAdjustmentMode mode)
        {
            // For most modes these labels differ from the names ParseImageAdjustmentModeName
            // recognizes.
            return mode switch
            {
                WorkspaceImageAdjustmentMode.Threshold => "Soglia B/N",
                WorkspaceImageAdjustmentMode.Ordered => "Ordinato",
                WorkspaceImageAdjustmentMode.Atkinson => "Dithering Atkinson",
                WorkspaceImageAdjustmentMode.FloydSteinberg => "Dithering Floyd-Steinberg",
                WorkspaceImageAdjustmentMode.Stucki => "Dithering Stucki",
                WorkspaceImageAdjustmentMode.Jarvis => "Dithering Jarvis",
                WorkspaceImageAdjustmentMode.Newsprint => "Retino stampa",
                WorkspaceImageAdjustmentMode.Halftone => "Mezzetinte",
                WorkspaceImageAdjustmentMode.Sketch => "Schizzo",
                WorkspaceImageAdjustmentMode.Direct => "Immagine diretta",
                _ => "Scala grigi (potenza variabile)"
            };
        }

        private static void ConsiderLineSnapCandidate(System.Windows.Point candidate, CadSnapKind kind, ref CompactLineSnapCacheEntry cache)
        {
            var distance = (candidate - cache.canvasPoint).Length;
            // Candidates farther than snapDistance (plus 1e-06) never compete.
            if (distance > cache.snapDistance + 1e-06) return;
            const double tieEpsilon = 1e-06;
            var preferNewByDistance = distance < cache.bestDistance - tieEpsilon;
            var preferNewByPriority = Math.Abs(distance - cache.bestDistance) <= tieEpsilon && GetCadSnapKindPriority(kind) > GetCadSnapKindPriority(cache.bestKind);
            // A candidate wins if it is closer by more than 1e-06, or about equally close with a
            // higher kind priority; while bestKind is None, the first in-range candidate is taken
            // whatever bestDistance holds. For example, a best of 3.0 is replaced by 3.0000005
            // only when the new kind has higher priority.
            if (preferNewByDistance == false && preferNewByPriority == false && cache.bestKind != CadSnapKind.None)
                return;
            cache.bestDistance = distance;
            cache.bestPoint = candidate;
            cache.bestKind = kind;
        }
        private static bool IsLineSnapItemIgnored(WorkspaceItem item, ref CompactLineSnapCacheEntry cache)
        {
            // A null ignoredSet means no item is ignored.
            return cache.ignoredSet != null && cache.ignoredSet.Contains(item);
        }
        private static Point WarpAdvancedCopyPoint(Point point, ref AdvancedCopyVisualWarpEntry entry)
        {
            return WarpRectanglePointAlongCircularArcRaw(point, entry.bounds, entry.curveAmountMm, entry.curveCenterOffsetMm, entry.referenceHeight);
        }
        /// <summary>
        /// Halves the source segment until the warped midpoint lies within warpToleranceMm of the
        /// warped chord, then appends only each leaf's warped end point, first half first, so
        /// points stay in path order. The warped start of the first segment is never appended here,
        /// and depth 18 caps one call at 2^18 leaves.
        /// </summary>
        private static void AppendWarpedSegmentPoints(Point from, Point to, [Optional, DefaultParameterValue(0)] int depth, ref AdvancedCopyVisualWarpEntry entry, ref AdvancedCopyVisualWarpState state)
        {
            const int maximumDepth = 18;
            var warpedStart = WarpAdvancedCopyPoint(from, ref entry);
            var warpedEnd = WarpAdvancedCopyPoint(to, ref entry);
            var mid = new Point((from.X + to.X) * 0.5, (from.Y + to.Y) * 0.5);
            var warpedMid = WarpAdvancedCopyPoint(mid, ref entry);
            var chordVector = warpedEnd - warpedStart;
            var lengthSq = chordVector.LengthSquared;
            double error;
            // For a warped chord shorter than 1e-06, the error is the midpoint's distance from the
            // warped start.
            if (lengthSq <= ((0.000001) * (1e-06)))
            {
                error = (warpedMid - warpedStart).Length;
            }
            else
            {
                // Vector.Multiply of two vectors is their dot product, so t is the clamped
                // projection parameter of the midpoint on the chord.
                var t = Math.Clamp(System.Windows.Vector.Multiply(warpedMid - warpedStart, chordVector) / lengthSq, 0.0, 1.0);
                var projection = warpedStart + chordVector * t;
                error = (warpedMid - projection).Length;
            }

            // Recursion also stops when the source segment is 0.001 or shorter, whatever the
            // error.
            if (depth >= maximumDepth || error <= entry.warpToleranceMm || (to - from).Length <= 0.001)
            {
                // An end point within 1e-06 of the last stored point is skipped, so shared end
                // points of adjacent leaves appear once.
                if (state.warpedPoints.Count == 0 || (state.warpedPoints[state.warpedPoints.Count - 1] - warpedEnd).Length > 1e-06)
                    state.warpedPoints.Add(warpedEnd);
                return;
            }

            AppendWarpedSegmentPoints(from, mid, depth + 1, ref entry, ref state);
            AppendWarpedSegmentPoints(mid, to, depth + 1, ref entry, ref state);
        }
        /// <summary>
        /// Emits a travel segment from the current machine position to the path start, then one
        /// work segment per point pair, and leaves currentMachinePosition at the path end for the
        /// next path. Durations are length / speed(mm/min) * 60: 30 mm at 1800 mm/min is 1 s before
        /// the time correction, with a 0.01 s floor.
        /// </summary>
        private void AddSimulationPathSegments(LaserPlannedPath plannedPath, int passNumber, ref LaserJobSimulationAdvancedBuildContext context)
        {
            var baseWorkSpeed = plannedPath.Operation == OperationKind.EngraveFill || plannedPath.Operation == OperationKind.Engrave ? context.options.EngraveWorkSpeed : context.options.WorkSpeed;
            // The override takes priority over the operation's speed, and the floor of 1 keeps the
            // division by speed finite.
            var effectiveSpeed = Math.Max(1.0, plannedPath.WorkSpeedOverride ?? baseWorkSpeed);
            var machinePath = ConvertCanvasPathToMachinePath(plannedPath.CanvasPath);
            // Per-segment powers are used only when there is exactly one per segment (points minus
            // one) and at least one; then simplification is skipped so each power stays on its
            // segment.
            var hasPerSegmentPower = plannedPath.SegmentPowerPercentOverrides.Count == Math.Max(0, machinePath.Count - 1) && plannedPath.SegmentPowerPercentOverrides.Count > 0;
            var simplified = hasPerSegmentPower ? machinePath : SimplifyMachinePath(machinePath, GetGCodeSimplificationTolerance(context.options, plannedPath.Operation), context.options.DuplicatePointToleranceMm, plannedPath.Operation == OperationKind.EngraveFill);
            // With fewer than two points nothing is emitted and the machine position stays where
            // it was.
            if (simplified.Count < 2)
                return;
            var segmentPowers = hasPerSegmentPower ? plannedPath.SegmentPowerPercentOverrides.ToList() : new List<double>();
            PrepareScanningPathForEmission(plannedPath, context.options, effectiveSpeed, simplified, segmentPowers, hasPerSegmentPower);
            var isRasterPower = hasPerSegmentPower || plannedPath.SourceItem.IsRasterPowerLine || plannedPath.SourceItem.IsRasterEngraveSource;
            // Raster line spacing in mm from lines per inch: 254 LPI gives 0.1 mm; it is 0 for
            // non-raster paths or an LPI of 0.001 or less.
            var lineSpacing = isRasterPower && plannedPath.SourceItem.RasterLpi > 0.001 ? 25.4 / plannedPath.SourceItem.RasterLpi : 0.0;
            var powerPercent = Math.Clamp(plannedPath.PowerPercentOverride ?? 100.0, 0.0, 100.0);
            var moveStart = simplified[0];
            var moveLength = (moveStart - context.currentMachinePosition).Length;
            if (moveLength > 0.001)
            {
                // A travel speed of zero or less uses 0.01 s instead of dividing.
                var moveSeconds = context.options.TravelSpeed > 0.0 ? moveLength / context.options.TravelSpeed * 60.0 : 0.01;
                context.segments.Add(new LaserJobSimulationSegment
                {
                    Start = MachinePointToCanvasPoint(context.currentMachinePosition),
                    End = MachinePointToCanvasPoint(moveStart),
                    IsTravel = true,
                    Operation = plannedPath.Operation,
                    DurationSeconds = ApplyLaserTimeCorrectionToSeconds(Math.Max(0.01, moveSeconds), context.options),
                    LengthMm = moveLength,
                    PassNumber = passNumber,
                    Label = "Spostamento rapido"
                });
            }

            for (int pointIndex = 1; pointIndex < simplified.Count; pointIndex++)
            {
                var start = simplified[pointIndex - 1];
                var end = simplified[pointIndex];
                var length = (end - start).Length;
                // Very short segments are skipped, but pointIndex still advances, so later
                // segments keep their matching power entry.
                if (length <= 0.001)
                    continue;
                // Power is clamped to 0–100, and a segment counts as laser-on only above 0.001
                // percent.
                var segmentPower = hasPerSegmentPower && pointIndex - 1 < segmentPowers.Count ? Math.Clamp(segmentPowers[pointIndex - 1], 0.0, 100.0) : powerPercent;
                context.segments.Add(new LaserJobSimulationSegment
                {
                    Start = MachinePointToCanvasPoint(start),
                    End = MachinePointToCanvasPoint(end),
                    IsTravel = false,
                    IsLaserOn = segmentPower > 0.001,
                    IsRaster = isRasterPower,
                    LaserPowerPercent = segmentPower,
                    RasterLineSpacingMm = lineSpacing,
                    Operation = plannedPath.Operation,
                    DurationSeconds = ApplyLaserTimeCorrectionToSeconds(Math.Max(0.01, length / effectiveSpeed * 60.0), context.options),
                    LengthMm = length,
                    PassNumber = passNumber,
                    Label = plannedPath.Operation == OperationKind.Cut ? "Taglio" : plannedPath.Operation == OperationKind.Engrave ? "Incisione" : plannedPath.Operation == OperationKind.EngraveFill ? "Riempimento" : plannedPath.Operation == OperationKind.Guide ? "Guida" : plannedPath.Operation.ToString()
                });
            }

            context.currentMachinePosition = simplified[^1];
        }

        private void AddSimulationPassGroup(IReadOnlyList<LaserPlannedPath> paths, int passCount, ref LaserJobSimulationAdvancedBuildContext context)
        {
            if (paths.Count == 0)
                return;
            // A pass count below 1 runs once. Every path in the group is emitted each pass, so
            // paths A and B with 3 passes give A,B,A,B,A,B.
            for (int pass = 1; pass <= Math.Max(1, passCount); pass++)
            {
                // Post-increment: the pass uses the counter's current value, and the shared
                // counter moves on for later groups and layers.
                var globalPass = context.globalPassNumber++;
                foreach (var plannedPath in paths)
                    AddSimulationPathSegments(plannedPath, globalPass, ref context);
            }
        }
        private void AddSimulationLayerPaths(IReadOnlyList<LaserPlannedPath> paths, int defaultPassCount, ref LaserJobSimulationAdvancedBuildContext context)
        {
            // Paths with blank layer ids share one group; GroupBy keeps groups in order of first
            // appearance.
            var byLayer = paths.GroupBy(path => string.IsNullOrWhiteSpace(path.LayerId) ? "__no_layer__" : path.LayerId);
            foreach (var layerGroup in byLayer)
            {
                var first = layerGroup.First();
                // The pass count comes only from the layer's first path; overrides on other paths
                // in the same layer are not read here.
                var passes = Math.Max(1, first.PassesOverride ?? defaultPassCount);
                var candidates = layerGroup.ToList();
                var groups = BuildPassExecutionGroups(candidates, passes, context.options.MultiPassStrategy);
                // Each group runs through all its passes before the next group starts.
                foreach (var group in groups)
                    AddSimulationPassGroup(group, passes, ref context);
            }
        }

        /// <summary>
        /// Brush and pen are frozen, so they are read-only and can be shared across threads; a dash
        /// array starts at offset 0.
        /// </summary>
        internal static System.Windows.Media.Pen CreateFrozenRoundPen(System.Windows.Media.Color color, double thickness, DoubleCollection dashArray = null)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            if (dashArray != null)
                pen.DashStyle = new DashStyle(dashArray, 0.0);
            pen.Freeze();
            return pen;
        }
        private void ApplyMenuShortcutPresentation(MenuItem item, string commandId)
        {
            // A null menu item is ignored.
            if (item != null)
                item.InputGestureText = GetShortcutPresentation(commandId);
        }
        private void ApplyToolButtonTooltip(System.Windows.FrameworkElement element, string label, string commandId)
        {
            if (element == null)
                return;
            var shortcut = GetShortcutPresentation(commandId);
            var localizedLabel = Loc.T(label);
            // The shortcut is added in brackets only when one exists, e.g. "Label [Ctrl+S]".
            element.ToolTip = string.IsNullOrWhiteSpace(shortcut) ? localizedLabel : localizedLabel + " [" + shortcut + "]";
        }

        /// <summary>
        /// Returns true only when points were removed. First drops consecutive points within 0.001,
        /// then drops middle points that continue almost straight from the last kept point. Inputs
        /// with fewer than 4 points come back unchanged with false.
        /// </summary>
        internal static bool TryRemoveRedundantPathPoints(IReadOnlyList<Point> sourcePath, out List<Point> compressedPath, out int removedPoints)
        {
            compressedPath = sourcePath.ToList();
            removedPoints = 0;
            if (sourcePath.Count < 4)
                return false;
            var pointsMut = new List<Point>();
            foreach (var p in sourcePath)
            {
                if (pointsMut.Count == 0 || ArePointsNear(pointsMut[pointsMut.Count - 1], p, (0.001)) == false)
                    pointsMut.Add(p);
            }
            // If deduplication leaves fewer than 4 points, the deduplicated list is returned
            // without the collinearity pass.
            if (pointsMut.Count < 4)
            {
                compressedPath = pointsMut;
                removedPoints = Math.Max(0, sourcePath.Count - pointsMut.Count);
                return removedPoints > 0;
            }
            // Closure is detected before thinning so a closed outline can be re-closed afterwards.
            var isClosed = ArePointsNear(pointsMut[0], pointsMut[pointsMut.Count - 1], (0.01));
            var result = new List<Point>() { pointsMut[0] };
            for (int i = 1; i < pointsMut.Count - 1; i++)
            {
                var prev = result[result.Count - 1];
                var cur = pointsMut[i];
                var next = pointsMut[i + 1];
                var v1 = cur - prev;
                var v2 = next - cur;
                var len1 = v1.Length;
                var len2 = v2.Length;
                // A point this close to the last kept point or to the next point is dropped, since
                // continue skips adding it.
                if (len1 <= 0.001 || len2 <= 0.001)
                    continue;
                // deviazione angolare e distanza della riga dalla riga prev-next
                var angleDeviation = Math.Abs(v1.X * v2.Y - v1.Y * v2.X) / (len1 * len2);
                var cosine = (v1.X * v2.X + v1.Y * v2.Y) / (len1 * len2);
                var lineDistance = DistancePointToSegment(cur, prev, next);
                // rimuovere solo se: quasi colinear (seno ~0), molto vicino alla linea, va nella stessa direzione (nessuna inversione)
                var isRedundant = angleDeviation <= 0.00035 && lineDistance <= 0.015 && cosine > 0.9996;
                if (isRedundant == false)
                    result.Add(cur);
            }
            // The last point is always kept.
            result.Add(pointsMut[pointsMut.Count - 1]);
            if (isClosed && result.Count >= 3 && ArePointsNear(result[0], result[result.Count - 1], (0.01)) == false)
                result.Add(result[0]);
            if (result.Count < 2)
            {
                compressedPath = pointsMut;
                removedPoints = Math.Max(0, sourcePath.Count - pointsMut.Count);
                return removedPoints > 0;
            }
            compressedPath = result;
            // A re-closing point added above lowers the removed count by one.
            removedPoints = Math.Max(0, sourcePath.Count - compressedPath.Count);
            return removedPoints > 0;
        }
        internal static int GetUndirectedAngleKey(double angleRadians)
        {
            // Folds the direction into [0, π), since a line and its reverse are the same; e.g.
            // -π/4 becomes 3π/4.
            var normalized = angleRadians % Math.PI;
            if (normalized < (0.0)) normalized += Math.PI;
            // Keys are tenths of a degree (1800 per π), so 3π/4 gives 1350; values that round up
            // to 1800 wrap to 0.
            var key = (int)Math.Round(normalized * (1800.0) / Math.PI);
            return key >= 1800 ? 0 : key;
        }
        internal static double ProjectOntoAxis(Point point, Vector axis)
        {
            // This is the dot product; it is a distance along the axis only when axis has unit
            // length.
            return point.X * axis.X + point.Y * axis.Y;
        }
        private static List<(double, List<MachineEngraveProjectedSegment>)> GroupSegmentsIntoRows(List<MachineEngraveProjectedSegment> source)
        {
            var rows = new List<(double, List<MachineEngraveProjectedSegment>)>();
            // Sorting by Row then MinU puts rows in order and segments left to right within each
            // row.
            foreach (var segment in source.OrderBy(segment => segment.Row).ThenBy(segment => segment.MinU))
            {
                // A segment starts a new row when it is more than 0.030 from the current row's
                // average Row; because the average moves, 0, 0.02 and 0.035 all join one row.
                if (rows.Count == 0 || Math.Abs(segment.Row - rows.Last().Item1) > 0.030)
                    rows.Add((segment.Row, new List<MachineEngraveProjectedSegment> { segment }));
                else
                {
                    var current = rows[rows.Count - 1].Item2;
                    current.Add(segment);
                    rows[rows.Count - 1] = (current.Average(item => item.Row), current);
                }
            }
            return rows;
        }
        private void PostMainLaserLog(string message)
        {
            // BeginInvoke queues the append on the UI thread without waiting, so background work
            // can log; posts at the same priority run in order.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppendMainLaserLog(message);
            }));
        }
        private void PostMainGCodeLog(string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppendMainGCodeLog(message);
            }));
        }
        private bool IsMainLaserStopRequested()
        {
            return _mainLaserStopRequested;  // legge lo stato corrente dell'operazione
        }
        private MessageBoxResult ShowProjectRejectedLicenseWarning()
        {
            // The dialog offers only OK.
            return Mitania.Localization.LocalizedMessageBox.Show(this, "Progetto rifiutato: il dispositivo mittente non risulta associato alla stessa licenza locale.", "Condivisione locale", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        internal static RoutedEventArgs CreateEmptyRoutedEventArgs()
        {
            return new RoutedEventArgs();
        }
        internal static RoutedEventArgs CreateBlankRoutedEventArgs()
        {
            return new RoutedEventArgs();
        }
        private bool IsOtherVisibleWindow(Window window)
        {
            // This window and live canvas windows are not counted, even when visible.
            return window != this && window.IsVisible && !(window is Mitania.LiveCanvas.LiveCanvasWindow);
        }
        private bool IsOwnedByThisWindow(Window window)
        {
            return window.Owner == this;
        }
        private static void AddRectangleArcPlacementCandidate(double x, double y, ref RectangleSafeArcPlacementEntry entry)
        {
            // Keeps at most 420 candidates, and only positions where the layout rectangle placed
            // at (x,y) stays inside the workspace with 0.0001 slack.
            if (entry.candidates.Count >= 420 || x < entry.workspaceBounds.Left - 0.0001 || y < entry.workspaceBounds.Top - 0.0001 || x + entry.layoutBounds.Width > entry.workspaceBounds.Right + 0.0001 || y + entry.layoutBounds.Height > entry.workspaceBounds.Bottom + 0.0001)
                return;
            // Positions are compared at 0.01 resolution: 12.344 and 12.3449 both give key 1234, so
            // the second is dropped.
            var key = ((long)Math.Round(x * 100.0), (long)Math.Round(y * 100.0));
            if (entry.seen.Add(key))
                entry.candidates.Add(new System.Windows.Point(x, y));
        }
        private static void AddFrontierRepairCandidate(double x, double y, ref NestingFrontierRepairContext entry)
        {
            // Same filter and 0.01 dedup key as the arc placement helper, with a cap of 520
            // candidates.
            if (entry.candidates.Count >= 520 || x < entry.workspaceBounds.Left - 0.0001 || y < entry.workspaceBounds.Top - 0.0001 || x + entry.layoutBounds.Width > entry.workspaceBounds.Right + 0.0001 || y + entry.layoutBounds.Height > entry.workspaceBounds.Bottom + 0.0001)
                return;
            var key = ((long)Math.Round(x * 100.0), (long)Math.Round(y * 100.0));
            if (entry.seen.Add(key))
                entry.candidates.Add(new System.Windows.Point(x, y));
        }
        /// <summary>
        /// Same filter as AddFrontierRepairCandidate, for the contact candidates gathered around placed shapes.
        /// </summary>
        private static void AddNestingCandidate(double x, double y, ref NestingCandidateSearchContext context)
        {
            if (context.candidates.Count >= 520 || x < context.workspaceBounds.Left - 0.0001 || y < context.workspaceBounds.Top - 0.0001 || x + context.layoutBounds.Width > context.workspaceBounds.Right + 0.0001 || y + context.layoutBounds.Height > context.workspaceBounds.Bottom + 0.0001)
                return;
            var key = ((long)Math.Round(x * 100.0), (long)Math.Round(y * 100.0));
            if (context.seen.Add(key))
                context.candidates.Add(new System.Windows.Point(x, y));
        }

        // State shared by the helpers above with the methods that call them.
        private struct AssemblyGuideManualEdgeContext
        {
            /// <summary>
            /// Looks up the item whose X/Y offsets the local edge points.
            /// </summary>
            public Dictionary<string, WorkspaceItem> itemById;
            /// <summary>
            /// Passed on to every guide sequence built from this context.
            /// </summary>
            public double expectedThickness;
            /// <summary>
            /// Stable keys of the sequences already collected.
            /// </summary>
            public HashSet<string> existingKeys;
            public List<AssemblyCheckEdgeSequence> sequences;
        }

        private struct CompactAssemblyDimensionRefreshCacheEntry
        {
            /// <summary>
            /// Panels whose selection owns features; a panel resolves to itself.
            /// </summary>
            public HashSet<WorkspaceItem> panelItems;
            /// <summary>
            /// May be null; maps a feature to its host item.
            /// </summary>
            public Dictionary<WorkspaceItem, WorkspaceItem> featureOwnerMap;
        }

        private struct AssemblyPreviewViewHolePointContext
        {
            /// <summary>
            /// Polygon vertices used for both the inside test and the edge-distance test.
            /// </summary>
            public IReadOnlyList<System.Windows.Point> hole;
        }

        private struct AssemblyPreviewViewTileFlagsContext
        {
            /// <summary>
            /// Inclusive bounds, widened by 0.001 when values are tested.
            /// </summary>
            public double min;
            public double max;
            /// <summary>
            /// Collected values, rounded to 4 decimals; may contain duplicates.
            /// </summary>
            public List<double> values;
        }

        private struct CompactLineSnapCacheEntry
        {
            /// <summary>
            /// The query point that candidate distances are measured from.
            /// </summary>
            public System.Windows.Point canvasPoint;
            /// <summary>
            /// The largest distance at which a candidate can still snap.
            /// </summary>
            public double snapDistance;
            /// <summary>
            /// The distance of the current best candidate; it is not compared while bestKind is
            /// None.
            /// </summary>
            public double bestDistance;
            public System.Windows.Point bestPoint;
            /// <summary>
            /// None means no candidate accepted yet.
            /// </summary>
            public CadSnapKind bestKind;
            /// <summary>
            /// May be null, meaning no item is ignored.
            /// </summary>
            public HashSet<WorkspaceItem> ignoredSet;
        }

        private struct AdvancedCopyVisualWarpEntry
        {
            public System.Windows.Rect bounds;
            public double curveAmountMm;
            public double curveCenterOffsetMm;
            public double referenceHeight;
            /// <summary>
            /// The largest midpoint deviation from the warped chord before a segment is halved.
            /// </summary>
            public double warpToleranceMm;
        }

        private struct AdvancedCopyVisualWarpState
        {
            /// <summary>
            /// Warped points in path order, without duplicate neighbours.
            /// </summary>
            public List<System.Windows.Point> warpedPoints;
        }

        private struct LaserJobSimulationAdvancedBuildContext
        {
            public LaserJobOptions options;
            public List<LaserJobSimulationSegment> segments;
            /// <summary>
            /// Machine-space position where the next travel segment starts.
            /// </summary>
            public System.Windows.Point currentMachinePosition;
            /// <summary>
            /// The next pass number to hand out; it keeps counting across layers and groups.
            /// </summary>
            public int globalPassNumber;
        }

        private struct RectangleSafeArcPlacementEntry
        {
            public List<System.Windows.Point> candidates;
            /// <summary>
            /// Coordinates in hundredths already added, used to drop repeats.
            /// </summary>
            public HashSet<(long, long)> seen;
            public System.Windows.Rect workspaceBounds;
            /// <summary>
            /// Only Width and Height are read, as the footprint placed at each candidate.
            /// </summary>
            public System.Windows.Rect layoutBounds;
        }

        private struct NestingFrontierRepairContext
        {
            public List<System.Windows.Point> candidates;
            public HashSet<(long, long)> seen;
            public System.Windows.Rect workspaceBounds;
            public System.Windows.Rect layoutBounds;
        }

        private struct NestingCandidateSearchContext
        {
            public List<System.Windows.Point> candidates;
            public HashSet<(long, long)> seen;
            public System.Windows.Rect workspaceBounds;
            public System.Windows.Rect layoutBounds;
            public List<NestingPlacedShape> placedShapes;
            public PlannedSelectionMove move;
            public double spacing;
        }
    }
}
