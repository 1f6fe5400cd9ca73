/*
 * Turns planned laser paths into G-code lines on the shared writer context. EmitPlannedPath
 * converts a canvas path to machine coordinates, writes travel, dwell and note lines, then hands
 * the points to one emitter: the scanline raster, perforation, cut tabs, or a plain cut through
 * EmitPath. TryEmitOptimizedFillGroup instead batches many two-point engrave paths, groups them by
 * direction into rows, and sweeps the rows back and forth with lead-ins and lead-outs at power 0.
 * Every method writes to the same lines list and laser state fields (laserIsOn,
 * activeLaserModeCommand, activeLaserPowerValue), so the on/off and mode changes of one emitter
 * carry over into the next call. The point emitters start from machinePath[0] without moving
 * there, so the travel move must already have been written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace Mitania
{
    public partial class MainWindow
    {
        private sealed partial class GCodeWriterContext
        {
            /// <summary>
            /// Cuts the path but leaves the laser off across each tab interval. Tabs are measured
            /// as cumulative distance along the whole path, compared against the running total
            /// travelled. The head is assumed to already sit at machinePath[0]. The laser is
            /// switched on before any move is written.
            /// </summary>
            internal void EmitPathWithCutTabs(IReadOnlyList<Point> machinePath, LaserPathSettings settings, int tabCount, double tabWidthMm)
            {
                List<CutTabInterval> tabs = BuildCutTabIntervals(machinePath, tabCount, tabWidthMm);
                // With no tabs the path is cut in one pass, one linear move per vertex after the
                // first.
                if (tabs.Count == 0)
                {
                    TurnLaserOn(settings);
                    for (int index = 1; index < machinePath.Count; index++)
                    {
                        MoveLinear(machinePath[index], settings.WorkSpeed);
                    }
                    return;
                }

                TurnLaserOn(settings);
                // Distance along the path up to the start of the current segment. Segments skipped
                // as too short add nothing to it.
                double travelled = 0d;
                for (int index = 1; index < machinePath.Count; index++)
                {
                    Point start = machinePath[index - 1];
                    Point end = machinePath[index];
                    double length = LaserPathDistance(start, end);
                    if (length <= 0.001)
                    {
                        continue;
                    }

                    double segmentStart = travelled;
                    double segmentEnd = travelled + length;
                    // Split points inside this segment, in path distance: the segment ends plus
                    // the clamped start and end of every tab that overlaps it. Example: segment
                    // 10..20 and tab 15..25 give 10, 20, 15, 20.
                    var breaks = new List<double> { segmentStart, segmentEnd };
                    foreach (CutTabInterval tab in tabs)
                    {
                        // A tab that only touches the segment at an endpoint adds no split.
                        if (tab.End <= segmentStart || tab.Start >= segmentEnd)
                        {
                            continue;
                        }
                        breaks.Add(Math.Clamp(tab.Start, segmentStart, segmentEnd));
                        breaks.Add(Math.Clamp(tab.End, segmentStart, segmentEnd));
                    }

                    // Split points that round to the same value at 4 decimals are merged, keeping
                    // the first one, and the rest are sorted. In the example this leaves 10, 15,
                    // 20.
                    breaks = breaks.DistinctBy(value => Math.Round(value, 4)).OrderBy(value => value).ToList();
                    for (int breakIndex = 1; breakIndex < breaks.Count; breakIndex++)
                    {
                        double rangeStart = breaks[breakIndex - 1];
                        double rangeEnd = breaks[breakIndex];
                        // A sub-range of 0.001 or less gets no move of its own. The next move
                        // still runs from the last written point, so its short length is folded
                        // into that move.
                        if (rangeEnd - rangeStart <= 0.001)
                        {
                            continue;
                        }

                        // The midpoint of the sub-range decides the laser state for all of it,
                        // because its ends come from tab edges. Example: range 15..20 has midpoint
                        // 17.5, which lies in tab 15..25, so the laser goes off.
                        double mid = (rangeStart + rangeEnd) / 2d;
                        // The target is the fraction of the segment reached at rangeEnd. For range
                        // 10..15 on segment 10..20 that is (15 - 10) / 10 = 0.5, the midpoint.
                        Point target = InterpolateOnSegment(start, end, (rangeEnd - segmentStart) / length);
                        if (tabs.Any(tab => mid >= tab.Start && mid <= tab.End))
                        {
                            // The head keeps moving at WorkSpeed over the tab with the laser off,
                            // so that stretch stays uncut.
                            TurnLaserOff();
                        }
                        else
                        {
                            TurnLaserOn(settings);
                        }
                        MoveLinear(target, settings.WorkSpeed);
                    }

                    // Advancing by the whole segment length keeps tab positions continuous across
                    // vertices.
                    travelled = segmentEnd;
                }
            }

            /// <summary>
            /// Alternates cut and gap stretches along the path. The phase is based on total
            /// distance, so the pattern carries on across vertices instead of restarting at each
            /// one. Both lengths are clamped to 0.1..200 mm.
            /// </summary>
            internal void EmitPerforatedPath(IReadOnlyList<Point> machinePath, LaserPathSettings settings, double cutMm, double gapMm)
            {
                double cutLength = Math.Clamp(cutMm, 0.1, 200d);
                double gapLength = Math.Clamp(gapMm, 0.1, 200d);
                double period = cutLength + gapLength;
                double travelled = 0d;
                for (int index = 1; index < machinePath.Count; index++)
                {
                    Point start = machinePath[index - 1];
                    Point end = machinePath[index];
                    double length = LaserPathDistance(start, end);
                    if (length <= 0.001)
                    {
                        continue;
                    }

                    // Distance already emitted inside the current segment.
                    double offset = 0d;
                    // The loop stops when less than 0.001 of the segment is left. Because step is
                    // capped by the remaining length, the last move normally lands exactly on the
                    // segment end.
                    while (offset < length - 0.001)
                    {
                        // Example: cut 2 and gap 1 give period 3. At a path distance of 4 the
                        // phase is 1, so it is cutting with 1 mm left in the cut. At a distance of
                        // 5 the phase is 2, so it is in the gap with 1 mm left.
                        double phase = (travelled + offset) % period;
                        bool cutting = phase < cutLength;
                        double remainingInPhase = cutting ? cutLength - phase : period - phase;
                        // The 0.001 floor keeps the loop moving forward when rounding leaves
                        // almost nothing of the current phase.
                        double step = Math.Min(length - offset, Math.Max(0.001, remainingInPhase));
                        Point target = InterpolateOnSegment(start, end, (offset + step) / length);
                        if (cutting)
                        {
                            TurnLaserOn(settings);
                        }
                        else
                        {
                            TurnLaserOff();
                        }
                        MoveLinear(target, settings.WorkSpeed);
                        offset += step;
                    }

                    // The full segment length is added, which keeps the phase of the next segment
                    // continuous with this one.
                    travelled += length;
                }
            }

            /// <summary>
            /// Writes one raster scanline where each segment has its own power, taken in order from
            /// segmentPowerPercentOverrides. Only as many segments are written as there are both
            /// overrides and path segments. With overscan, the head is expected to wait at the
            /// entry point. It then runs to the first point and, after the last segment, to the
            /// exit point, both at S0.
            /// </summary>
            internal void EmitRasterScanline(LaserPlannedPath plannedPath, IReadOnlyList<Point> machinePath, IReadOnlyList<double> segmentPowerPercentOverrides, LaserPathSettings fallbackSettings, Point? overscanEntry, Point? overscanExit)
            {
                int segmentCount = Math.Min(segmentPowerPercentOverrides.Count, Math.Max(0, machinePath.Count - 1));
                if (segmentCount <= 0)
                {
                    return;
                }

                string modeCommand = fallbackSettings.LaserModeCommand;
                // If the laser is on in a different mode (compared without regard to case), it is
                // switched off first so that it can be armed again in the mode this path needs.
                if (laserIsOn && !string.Equals(activeLaserModeCommand, modeCommand, StringComparison.OrdinalIgnoreCase))
                {
                    TurnLaserOff();
                }
                if (!laserIsOn)
                {
                    ArmLaserAtZeroPower(fallbackSettings);
                }

                // Every segment power is limited by this cap, which is the layer's PowerPercent
                // clamped to 0..100.
                double powerCap = Math.Clamp(fallbackSettings.PowerPercent, 0d, 100d);
                var source = plannedPath.SourceItem;
                // For image raster sources, the settings version and raster mode choose between
                // scaling and capping. Example: with a cap of 60 and a request of 50, scaledPower
                // gives 60 × 0.5 = 30%, while the other branch gives min(50, 60) = 50%. Any source
                // that is not an image raster is capped.
                bool variablePower = source.Kind == WorkspaceItemKind.Image && source.IsRasterEngraveSource && source.RasterSettingsVersion >= 6 && IsRasterVariablePowerMode(source.RasterMode);
                bool scaledPower = source.Kind == WorkspaceItemKind.Image && source.IsRasterEngraveSource && source.RasterSettingsVersion >= 3 && !variablePower;

                lines.Add("; Raster scanline continua: " + segmentCount.ToString(CultureInfo.InvariantCulture) + " segmenti a potenza variabile");
                lines.Add($"; Raster safety: layer incisione '{plannedPath.LayerName}' velocita {FormatSpeedForUnitWithFeed(fallbackSettings.WorkSpeed, options.SpeedUnitMode)} cap potenza {Fmt(powerCap)}%");
                // The lead-in move to the first point is written only when both overscan points
                // are present. EmitPlannedPath always sets them together.
                if (overscanEntry.HasValue && overscanExit.HasValue)
                {
                    // The length in this note is the distance from the entry point to the first
                    // point.
                    double overscanLength = (machinePath[0] - overscanEntry.Value).Length;
                    lines.Add("; Raster overscan: " + Fmt(overscanLength) + " mm per lato, accelerazione e frenata a S0");
                    MoveLinearWithPower(machinePath[0], fallbackSettings.WorkSpeed, 0);
                }

                for (int index = 1; index < machinePath.Count && index <= segmentCount; index++)
                {
                    double requestedPercent = Math.Clamp(segmentPowerPercentOverrides[index - 1], 0d, 100d);
                    double effectivePercent = scaledPower ? powerCap * (requestedPercent / 100d) : Math.Min(requestedPercent, powerCap);
                    // The percent is turned into an S value by rounding and clamping to
                    // 0..MaxSValue. Example: with MaxSValue 1000, 30% gives S300.
                    int powerValue = Math.Clamp((int)Math.Round(options.MaxSValue * (effectivePercent / 100d)), 0, options.MaxSValue);
                    MoveLinearWithPower(machinePath[index], fallbackSettings.WorkSpeed, powerValue);
                }

                if (overscanExit.HasValue)
                {
                    MoveLinearWithPower(overscanExit.Value, fallbackSettings.WorkSpeed, 0);
                }
            }

            /// <summary>
            /// Writes one planned path end to end. The order is: air assist, coordinate conversion
            /// and simplification, scanning offset preparation, overscan points, travel to the
            /// start, optional dwell, note lines, then the emitter for the chosen mode. The laser
            /// is switched off at the end unless keepLaserOnAtEnd is set, except for scanlines,
            /// which are always switched off.
            /// </summary>
            internal void EmitPlannedPath(LaserPlannedPath plannedPath, bool keepLaserOnAtEnd = false, bool skipTravelWhenAlreadyAtStart = false, bool applyDwell = true)
            {
                LaserPathSettings settings = ResolvePathSettings(plannedPath);
                bool useAirAssist = plannedPath.EnableAirAssistOverride ?? options.EnableAirAssist;
                if (owner._appConfig.Machine.HasAirAssist)
                {
                    // Only a configured command equal to M7 (ignoring case) shows as M7 in this
                    // note. Anything else shows as M8.
                    string airCommand = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase) ? "M7" : "M8";
                    lines.Add("; Air assist percorso: " + (useAirAssist ? airCommand : "OFF"));
                }
                SetAirAssist(useAirAssist);

                double tolerance = GetGCodeSimplificationToleranceForPath(options, plannedPath, settings.WorkSpeed);
                List<Point> rawPath = owner.ConvertCanvasPathToJobMachinePath(plannedPath.CanvasPath, options, summary.Bounds);
                // A path counts as a scanline when it has exactly one power override per raw
                // segment. A path with fewer than two points and no overrides also counts, but it
                // is dropped at the Count < 2 check below.
                bool isScanline = plannedPath.SegmentPowerPercentOverrides.Count == Math.Max(0, rawPath.Count - 1);
                // Scanlines are not simplified, so their points stay matched one to one with the
                // power overrides.
                List<Point> path = isScanline
                    ? rawPath
                    : SimplifyMachinePath(rawPath, tolerance, options.DuplicatePointToleranceMm, plannedPath.Operation == OperationKind.EngraveFill);
                int removedPoints = isScanline ? 0 : Math.Max(0, rawPath.Count - path.Count);
                if (path.Count < 2)
                {
                    return;
                }

                // The overrides are copied into a list of their own before it is passed to
                // PrepareScanningPathForEmission together with the path.
                List<double> powerOverrides = isScanline ? plannedPath.SegmentPowerPercentOverrides.ToList() : new List<double>();
                AppliedScanningOffset scanningOffset = owner.PrepareScanningPathForEmission(plannedPath, options, settings.WorkSpeed, path, powerOverrides, isScanline);
                Point pathStart = path[0];
                Point travelTarget = pathStart;
                Point? overscanEntry = null;
                Point? overscanExit = null;
                if (isScanline)
                {
                    // The overscan is the layer's value when fill overscan is enabled, otherwise
                    // 0. On a CO2 laser it is raised to at least Co2RasterOverscanMm.
                    double overscan = plannedPath.FillOverscanEnabled ? CalculateLayerFillOverscanMm(settings.WorkSpeed, plannedPath.FillOverscanPercent) : 0d;
                    if (IsCo2Laser(options))
                    {
                        overscan = Math.Max(overscan, options.Co2RasterOverscanMm);
                    }
                    if (overscan > 0.001)
                    {
                        // The overscan direction runs from the first point to the last, and both
                        // entry and exit lie on that line. When those points coincide there is no
                        // overscan.
                        Vector direction = path[path.Count - 1] - path[0];
                        if (direction.Length > 0.001)
                        {
                            direction.Normalize();
                            Point entry = ClampToMachineBounds(path[0] - direction * overscan);
                            Point exit = ClampToMachineBounds(path[path.Count - 1] + direction * overscan);
                            // Travel goes to the entry point rather than the path start, so the
                            // head reaches cutting speed before the first powered segment.
                            travelTarget = entry;
                            overscanEntry = entry;
                            overscanExit = exit;
                        }
                    }
                }

                if (plannedPath.SourceItem.HasManualStartPoint && plannedPath.IsClosed)
                {
                    lines.Add($"; Punto iniziale manuale: X{Fmt(pathStart.X)} Y{Fmt(pathStart.Y)} mm");
                }

                // The travel move is skipped only when the caller asks for that and the head is
                // already within 0.001 of the target.
                bool alreadyAtStart = ArePointsNear(travelTarget, currentPosition, 0.001);
                if (!skipTravelWhenAlreadyAtStart || !alreadyAtStart)
                {
                    MoveRapid(travelTarget, options.TravelSpeed);
                }
                if (applyDwell && options.DwellMilliseconds > 0d)
                {
                    // The dwell is given in milliseconds and written as seconds. Example: 250 ms
                    // becomes G4 P0.25.
                    lines.Add("G4 P" + Fmt(options.DwellMilliseconds / 1000d));
                }
                lines.Add("; Parametri percorso: P" + Fmt(settings.PowerPercent) + "% velocita " + FormatSpeedForUnitWithFeed(settings.WorkSpeed, options.SpeedUnitMode));
                if (!scanningOffset.IsZero)
                {
                    lines.Add($"; Compensazione scansione applicata: spostamento linee {Fmt(scanningOffset.LineShiftMm)} mm, scostamento iniziale {Fmt(scanningOffset.InitialOffsetMm)} mm");
                }
                if (removedPoints > 0)
                {
                    lines.Add("; Pulizia percorso: " + removedPoints.ToString(CultureInfo.InvariantCulture) + " punti ridondanti rimossi");
                }

                if (isScanline)
                {
                    EmitRasterScanline(plannedPath, path, powerOverrides, settings, overscanEntry, overscanExit);
                    // Scanlines always end with TurnLaserOff() and ignore keepLaserOnAtEnd.
                    TurnLaserOff();
                    return;
                }

                // Perforation takes priority, so tabs are considered only when perforation is not
                // used. The second ShouldUseCutTabs call below only decides whether to write the
                // note that tabs were ignored.
                bool usePerforation = ShouldUsePerforationMode(options, plannedPath, path);
                bool useTabs = !usePerforation && ShouldUseCutTabs(options, plannedPath, path);
                if (usePerforation)
                {
                    double cutMm = GetEffectivePerforationCutMm(options, plannedPath);
                    double gapMm = GetEffectivePerforationGapMm(options, plannedPath);
                    lines.Add($"; Perforation mode: cut {Fmt(cutMm)} mm / gap {Fmt(gapMm)} mm");
                    if (ShouldUseCutTabs(options, plannedPath, path))
                    {
                        lines.Add("; Tabs taglio: ignorati perche perforation mode ha priorita sullo stesso percorso");
                    }
                    EmitPerforatedPath(path, settings, cutMm, gapMm);
                }
                else if (useTabs)
                {
                    int tabCount = GetEffectiveTabCount(options, plannedPath);
                    double tabWidthMm = GetEffectiveTabWidthMm(options, plannedPath);
                    lines.Add($"; Tabs taglio: {tabCount.ToString(CultureInfo.InvariantCulture)} x {Fmt(tabWidthMm)} mm");
                    EmitPathWithCutTabs(path, settings, tabCount, tabWidthMm);
                }
                else
                {
                    // Skip reasons are written only for Cut operations whose option is enabled but
                    // was not applied to this path.
                    if (options.EnablePerforationMode && plannedPath.Operation == OperationKind.Cut)
                    {
                        lines.Add("; Perforation mode: non applicato (" + GetPerforationSkipReason(options, plannedPath, path) + ")");
                    }
                    if (options.EnableCutTabs && plannedPath.Operation == OperationKind.Cut)
                    {
                        lines.Add("; Tabs taglio: non applicati (" + GetCutTabsSkipReason(options, plannedPath, path) + ")");
                    }
                    // The merged path replaces the original only when TryRemoveRedundantPathPoints returns true.
                    if (TryRemoveRedundantPathPoints(path, out List<Point> mergedPath, out int mergedCount))
                    {
                        path = mergedPath;
                        if (mergedCount > 0)
                        {
                            lines.Add("; G-code Optimizer V2: " + mergedCount.ToString(CultureInfo.InvariantCulture) + " punti collineari uniti");
                        }
                    }
                    // For the plain cut the laser is switched on before EmitPath, which gets the
                    // work speed and null as its last argument.
                    TurnLaserOn(settings);
                    EmitPath(path, plannedPath, settings.WorkSpeed, null);
                }

                // With keepLaserOnAtEnd a caller can chain the next path without switching the
                // laser off in between.
                if (!keepLaserOnAtEnd)
                {
                    TurnLaserOff();
                }
            }

            /// <summary>
            /// Tries to write a group of two-point engrave paths as direction-grouped rows in a
            /// back-and-forth sweep. Every false return happens before any line is written or air
            /// assist is set, so the caller can emit the paths one by one instead. passCount values
            /// below 1 count as one pass.
            /// </summary>
            internal bool TryEmitOptimizedFillGroup(IReadOnlyList<LaserPlannedPath> paths, string phaseLabel, int passCount, bool keepLaserModeAcrossPasses = false)
            {
                var fillGroup = new ScanningRasterPassState();
                fillGroup.owner = this;
                fillGroup.paths = paths;
                if (fillGroup.paths.Count == 0)
                {
                    return false;
                }

                var segments = new List<MachineEngraveSegment>();
                for (int index = 0; index < fillGroup.paths.Count; index++)
                {
                    LaserPlannedPath path = fillGroup.paths[index];
                    LaserPathSettings settings = ResolvePathSettings(path);
                    List<Point> machinePath = SimplifyMachinePath(
                        owner.ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds),
                        GetGCodeSimplificationToleranceForPath(options, path, settings.WorkSpeed),
                        options.DuplicatePointToleranceMm,
                        path.Operation == OperationKind.EngraveFill);
                    // Every path must simplify to exactly two points, or the whole group is
                    // rejected. Segments shorter than 0.01 are dropped without rejecting the
                    // group.
                    if (machinePath.Count != 2)
                    {
                        return false;
                    }

                    Point first = machinePath[0];
                    Point second = machinePath[1];
                    Vector delta = second - first;
                    if (delta.Length < 0.01)
                    {
                        continue;
                    }

                    // The angle is folded into [0, π), so a segment and its reverse get the same
                    // angle. Example: direction (-1, 0) gives atan2 = π, which becomes 0.
                    double angle = Math.Atan2(delta.Y, delta.X);
                    while (angle < 0d)
                    {
                        angle += Math.PI;
                    }
                    while (angle >= Math.PI)
                    {
                        angle -= Math.PI;
                    }
                    segments.Add(new MachineEngraveSegment(first, second, angle, settings, path.Operation, index));
                }

                fillGroup.allFillSegments = segments.Count > 0 && segments.All(segment => segment.Operation == OperationKind.EngraveFill);
                // A group made only of fill segments needs at least 2 segments. Any other mix
                // needs at least 12.
                int minimumSegments = fillGroup.allFillSegments ? 2 : 12;
                if (segments.Count < minimumSegments)
                {
                    return false;
                }

                // The first segment's mode command and the first path's air assist setting are the
                // reference values. The group is rejected if either helper reports a difference
                // from them.
                fillGroup.modeCommand = segments[0].Settings.LaserModeCommand;
                fillGroup.pathUsesAirAssist = fillGroup.paths[0].EnableAirAssistOverride ?? options.EnableAirAssist;
                if (segments.Any(fillGroup.HasDifferentModeCommand) || fillGroup.paths.Any(fillGroup.HasDifferentAirAssist))
                {
                    return false;
                }

                var angleGroups = segments
                    .GroupBy(segment => GetUndirectedAngleKey(segment.AngleRadians))
                    .Select(group =>
                    {
                        // The axis averages the doubled angles and then halves the result, so
                        // angles near 0 and near π average correctly. Example: 0.01 and π - 0.01
                        // double to 0.02 and 2π - 0.02, which average to 0. A plain average would
                        // give π/2.
                        double sumCos = group.Sum(segment => Math.Cos(segment.AngleRadians * 2d));
                        double sumSin = group.Sum(segment => Math.Sin(segment.AngleRadians * 2d));
                        double axisAngle = 0.5 * Math.Atan2(sumSin, sumCos);
                        // Half of atan2 lies in (-π/2, π/2]. Adding π to negative results puts the
                        // axis in [0, π).
                        if (axisAngle < 0d)
                        {
                            axisAngle += Math.PI;
                        }

                        var axis = new Vector(Math.Cos(axisAngle), Math.Sin(axisAngle));
                        // The normal is the axis turned by 90°. Projecting both ends onto it gives
                        // the row position across the scan direction.
                        var normal = new Vector(-axis.Y, axis.X);
                        List<MachineEngraveProjectedSegment> projected = group.Select(segment =>
                        {
                            double firstU = ProjectOntoAxis(segment.First, axis);
                            double secondU = ProjectOntoAxis(segment.Second, axis);
                            // The values from ProjectOntoAxis along the axis decide which end is stored as
                            // low. The row key is the mean of both ends projected on the normal.
                            bool firstIsLow = firstU <= secondU;
                            return new MachineEngraveProjectedSegment(
                                firstIsLow ? segment.First : segment.Second,
                                firstIsLow ? segment.Second : segment.First,
                                Math.Min(firstU, secondU),
                                Math.Max(firstU, secondU),
                                (ProjectOntoAxis(segment.First, normal) + ProjectOntoAxis(segment.Second, normal)) / 2d,
                                segment.Settings,
                                segment.SourceIndex);
                        }).ToList();

                        // FirstIndex orders the angle groups by the earliest source path in each,
                        // so the groups are written in input order.
                        return (FirstIndex: group.Min(segment => segment.SourceIndex), Angle: axisAngle, Axis: axis, Segments: projected);
                    })
                    .OrderBy(group => group.FirstIndex)
                    .ToList();

                if (owner._appConfig.Machine.HasAirAssist)
                {
                    string airCommand = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase) ? "M7" : "M8";
                    lines.Add("; Air assist gruppo incisione: " + (fillGroup.pathUsesAirAssist ? airCommand : "OFF"));
                }
                // Air assist is set once for the whole group, since every path was checked to use
                // the same setting.
                SetAirAssist(fillGroup.pathUsesAirAssist);

                int totalPasses = Math.Max(1, passCount);
                bool laserModeStarted = false;
                for (int pass = 0; pass < totalPasses; pass++)
                {
                    lines.Add($"; Layer {phaseLabel} optimized fill pass {pass + 1} of {totalPasses}");
                    foreach (var angleGroup in angleGroups)
                    {
                        Vector axis = angleGroup.Axis;
                        var rows = GroupSegmentsIntoRows(angleGroup.Segments);
                        if (rows.Count == 0)
                        {
                            continue;
                        }

                        double angleDegrees = angleGroup.Angle * 180d / Math.PI;
                        // The largest overscan in the angle group is used only for the note line.
                        double maxOverscan = rows
                            .SelectMany(row => row.Item2)
                            .Select(fillGroup.ResolveSegmentFillOverscanMm)
                            .DefaultIfEmpty(0d)
                            .Max();
                        lines.Add($"; Fill scan: {rows.Count.ToString(CultureInfo.InvariantCulture)} righe a {Fmt(angleDegrees)}°");
                        if (maxOverscan > 0.001)
                        {
                            lines.Add("; Fill overscan configurato: fino a " + Fmt(maxOverscan) + " mm per lato, ingresso/uscita a S0");
                        }

                        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                        {
                            List<MachineEngraveProjectedSegment> rowSegments = rows[rowIndex].Item2;
                            // Odd rows run in the opposite direction. Their segments are ordered
                            // by MaxU descending, and each segment runs from its high point to its
                            // low point.
                            bool reversed = rowIndex % 2 != 0;
                            List<MachineEngraveProjectedSegment> ordered = reversed
                                ? rowSegments.OrderByDescending(candidate => candidate.MaxU).ToList()
                                : rowSegments.OrderBy(candidate => candidate.MinU).ToList();
                            MachineEngraveProjectedSegment firstSegment = ordered[0];
                            MachineEngraveProjectedSegment lastSegment = ordered[ordered.Count - 1];
                            Point rowStart = reversed ? firstSegment.HighPoint : firstSegment.LowPoint;
                            Point rowEnd = reversed ? lastSegment.LowPoint : lastSegment.HighPoint;
                            Vector scanDirection = reversed ? new Vector(-axis.X, -axis.Y) : axis;
                            // The overscan for both lead-in and lead-out comes from the first
                            // segment's speed and source index.
                            double overscan = fillGroup.ResolveFillOverscanMm(firstSegment.Settings.WorkSpeed, firstSegment.SourceIndex);
                            Point leadIn = ClampToMachineBounds(rowStart - scanDirection * overscan);
                            Point leadOut = ClampToMachineBounds(rowEnd + scanDirection * overscan);

                            // Only the first row of a pass writes the mode command and sets the
                            // laser state fields directly. Later rows reach their lead-in with MoveLinearWithPower
                            // at power value 0.
                            if (!laserModeStarted)
                            {
                                // Before the mode is started, the head reaches the first lead-in
                                // with a rapid move. On a CO2 laser the mode command is stored in
                                // pendingCo2LaserModeCommand instead of being written directly.
                                MoveRapid(leadIn, options.TravelSpeed);
                                if (IsCo2Laser(options))
                                {
                                    pendingCo2LaserModeCommand = fillGroup.modeCommand;
                                }
                                else
                                {
                                    lines.Add(fillGroup.modeCommand);
                                }
                                // These fields are set by hand to "on, this mode, power 0", so a
                                // later TurnLaserOff or MoveLinearWithPower sees the laser as
                                // already armed.
                                laserIsOn = true;
                                activeLaserModeCommand = fillGroup.modeCommand;
                                activeLaserPowerValue = 0;
                                laserModeStarted = true;
                            }
                            else
                            {
                                // Between rows the laser stays in its mode, and the head moves to
                                // the next lead-in at travel speed with S0.
                                MoveLinearWithPower(leadIn, options.TravelSpeed, 0);
                            }

                            if (!ArePointsNear(leadIn, rowStart, 0.001))
                            {
                                // Running from the lead-in to the row start at work speed and S0
                                // gives the head room to accelerate before power is applied.
                                MoveLinearWithPower(rowStart, firstSegment.Settings.WorkSpeed, 0);
                            }

                            foreach (MachineEngraveProjectedSegment rowSegment in ordered)
                            {
                                LaserPathSettings segmentSettings = rowSegment.Settings;
                                Point segmentStart = reversed ? rowSegment.HighPoint : rowSegment.LowPoint;
                                Point segmentEnd = reversed ? rowSegment.LowPoint : rowSegment.HighPoint;
                                // An S0 move to each segment start covers gaps between segments in
                                // the same row. For the first segment the head is already at
                                // rowStart.
                                MoveLinearWithPower(segmentStart, segmentSettings.WorkSpeed, 0);
                                // Only the move along the segment itself uses that segment's power
                                // value.
                                MoveLinearWithPower(segmentEnd, segmentSettings.WorkSpeed, segmentSettings.PowerValue);
                            }

                            if (!ArePointsNear(rowEnd, leadOut, 0.001))
                            {
                                MoveLinearWithPower(leadOut, lastSegment.Settings.WorkSpeed, 0);
                            }
                        }
                    }

                    // Without keepLaserModeAcrossPasses, every pass ends with TurnLaserOff() and the next
                    // pass starts again with MoveRapid to its first lead-in.
                    if (!keepLaserModeAcrossPasses)
                    {
                        TurnLaserOff();
                        laserModeStarted = false;
                    }
                }

                // When the mode is kept across passes, the laser is switched off once, after the
                // last pass.
                if (keepLaserModeAcrossPasses)
                {
                    TurnLaserOff();
                }
                return true;
            }

            /// <summary>
            /// Clamps a point to 0..MachineWidth and 0..MachineHeight, but only in absolute
            /// coordinates; in relative mode the point is returned unchanged. Example: an overscan
            /// point at X = -3 becomes X = 0.
            /// </summary>
            internal Point ClampToMachineBounds(Point point)
            {
                if (!options.UseAbsoluteCoordinates)
                {
                    return point;
                }
                return new Point(Math.Clamp(point.X, 0d, options.MachineWidth), Math.Clamp(point.Y, 0d, options.MachineHeight));
            }
        }
    }
}
