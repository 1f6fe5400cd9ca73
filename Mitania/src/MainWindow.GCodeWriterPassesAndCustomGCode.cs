/*
 * Turns planned laser paths into G-code one layer and one pass group at a time. For each group it
 * tries three ways in turn: a continuous raster stream for image scanlines with per-segment power,
 * a continuous zero-power-travel stream for the other paths, and a per-pass loop that wraps each
 * pass in the custom layer G-code. The two continuous ways share one pattern: prepare every path
 * first, return false if any path does not fit, require one laser mode command and one air assist
 * state for all paths, then emit. Helper classes hold shared state for scanning raster passes,
 * callbacks for the laser stream, and the custom G-code dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    // Overscan is a share of the speed in mm/s: 2.5 % at 6000 mm/min (100 mm/s) gives 2.5 mm.
    private static double CalculateLayerFillOverscanMm(double workSpeed, double overscanPercent) =>
        Math.Max(0, workSpeed) / 60.0 * Math.Clamp(overscanPercent, 0, 50) / 100.0;

    private sealed partial class GCodeWriterContext
    {
    /// <summary>
    /// Paths are bucketed by layer, and each bucket's passes are emitted before the next bucket
    /// starts.
    /// </summary>
    internal void RunGroupedPasses(IReadOnlyList<LaserPlannedPath> paths, string phaseLabel, int defaultPassCount)
    {
        // Paths with a blank LayerId all fall into one shared bucket. GroupBy keeps buckets in the
        // order their first path appears, so layer order follows the input list.
        var layerGroups = paths
            .GroupBy(path => string.IsNullOrWhiteSpace(path.LayerId) ? "__no_layer__" : path.LayerId);

        foreach (var layerGroup in layerGroups)
        {
            var layerPaths = layerGroup.ToList();
            // Only the first path of a layer supplies the pass count and the layer name, so
            // per-path values on later paths of the same layer are not read here.
            var representative = layerPaths[0];
            // A null override falls back to the default, and any count below 1 becomes 1. For
            // example, an override of 0 still gives one pass.
            var layerPassCount = Math.Max(1, representative.PassesOverride ?? defaultPassCount);
            var layerPhaseLabel = string.IsNullOrWhiteSpace(representative.LayerName)
                ? phaseLabel
                : $"{phaseLabel} / {representative.LayerName}";
            // The layer's paths are split by the multi-pass strategy, and each resulting group is
            // emitted through RunGroupedLaserPass with the layer's full pass count.
            var passGroups = BuildPassExecutionGroups(layerPaths, layerPassCount, options.MultiPassStrategy);

            foreach (var passGroup in passGroups)
            {
                RunGroupedLaserPass(passGroup, layerPhaseLabel, layerPassCount);
            }
        }
    }

    private void RunGroupedLaserPass(IReadOnlyList<LaserPlannedPath> paths, string phaseLabel, int passCount)
    {
        // An empty group emits nothing, not even a pass marker.
        if (paths.Count == 0)
        {
            return;
        }

        // A group counts as true scanning when any scanning path is either unidirectional or
        // carries a scanning offset. Such a group blocks the optimized fill raster in the per-pass
        // fallback below.
        var hasTrueScanningPath = paths.Any(path => IsTrueScanningPath(path) && (!UsesBidirectionalScanning(options, path) || UsesScanningOffset(options, path)));
        var canEmitScanningRaster = !hasTrueScanningPath &&
            paths.All(path => IsEngraveLikeOperation(path.Operation));
        var groupPassCount = Math.Max(1, passCount);
        // Each of these flags needs every path in the group to qualify, so a single path that
        // differs turns the flag off.
        var allowRasterOverscanReversal = paths.All(path => path.Operation == OperationKind.EngraveFill && path.UseSmartFillTraversal);
        var allFillPaths = paths.All(path => path.Operation == OperationKind.EngraveFill);
        // This requires one power override per canvas segment, for example 4 overrides for a
        // 5-point canvas path. TryEmitOptimizedRasterSourcePassGroup checks again against the
        // converted machine path, and a mismatch there returns false.
        var allOptimizedRasterSources = paths.All(path =>
            path.SourceItem.Kind == WorkspaceItemKind.Image &&
            path.SourceItem.IsRasterEngraveSource &&
            path.SourceItem.RasterSettingsVersion >= 3 &&
            path.SegmentPowerPercentOverrides.Count > 0 &&
            path.SegmentPowerPercentOverrides.Count == Math.Max(0, path.CanvasPath.Count - 1));

        // Both continuous ways emit every pass without the layer start and end blocks, so either
        // block being present forces the per-pass loop.
        var hasCustomLayerGCode = HasCustomGCodeBlock(options.CustomLayerStartGCode) ||
                                  HasCustomGCodeBlock(options.CustomLayerEndGCode);

        // Air assist is switched off after a continuous group has written all of its passes.
        if (!hasCustomLayerGCode && allOptimizedRasterSources && TryEmitOptimizedRasterSourcePassGroup(paths, phaseLabel, groupPassCount))
        {
            SetAirAssist(false);
            return;
        }

        // In Automatic mode, continuous travel is chosen for multi-pass groups, smart-fill groups
        // and all-fill groups. ContinuousS0 always chooses it, and FullLaserOff never does.
        var useContinuousRasterTravel =
            options.LaserTravelStrategy == GCodeLaserTravelStrategy.ContinuousS0 ||
            (options.LaserTravelStrategy == GCodeLaserTravelStrategy.Automatic &&
             (groupPassCount > 1 || allowRasterOverscanReversal || allFillPaths));
        var useFullLaserRasterTravelBurn =
            options.LaserTravelStrategy != GCodeLaserTravelStrategy.FullLaserOff;

        if (!hasCustomLayerGCode && useFullLaserRasterTravelBurn && useContinuousRasterTravel && TryEmitContinuousRasterPassGroup(paths, phaseLabel, groupPassCount))
        {
            SetAirAssist(false);
            return;
        }

        // Fallback: every pass writes its own marker and is wrapped by the layer start and end
        // G-code. Air assist is off at the start and at the end of each pass.
        for (var pass = 0; pass < groupPassCount; pass++)
        {
            lines.Add($"; Layer {phaseLabel} pass {pass + 1} of {groupPassCount}");
            EmitCustomGCode("inizio layer", options.CustomLayerStartGCode);
            SetAirAssist(false);

            // The optimized fill is asked for exactly one pass, because the loop around it already
            // counts the passes.
            if (options.LaserTravelStrategy != GCodeLaserTravelStrategy.FullLaserOff &&
                canEmitScanningRaster &&
                TryEmitOptimizedFillGroup(paths, $"{phaseLabel} pass {pass + 1}", 1, false))
            {
                EmitCustomGCode("fine layer", options.CustomLayerEndGCode);
                SetAirAssist(false);
                continue;
            }

            foreach (var path in paths)
            {
                // Each path is emitted separately, and the laser is not kept on from one path to
                // the next.
                EmitPlannedPath(path, keepLaserOnAtEnd: false, skipTravelWhenAlreadyAtStart: false, applyDwell: true);
            }

            EmitCustomGCode("fine layer", options.CustomLayerEndGCode);
            SetAirAssist(false);
        }
    }

    /// <summary>
    /// Streams image raster scanlines with per-segment power as one continuous job across all
    /// passes. It returns false before writing any line if any path fails the checks, so the caller
    /// can fall back.
    /// </summary>
    private bool TryEmitOptimizedRasterSourcePassGroup(
        IReadOnlyList<LaserPlannedPath> paths,
        string phaseLabel,
        int passCount)
    {
        if (paths.Count == 0)
        {
            return false;
        }

        var prepared = new List<(LaserPlannedPath Path, List<Point> Points, List<double> Overrides, LaserPathSettings Settings, AppliedScanningOffset Offset)>();
        foreach (var path in paths)
        {
            // Paths are converted to machine coordinates first, so the override count is checked
            // against the machine path rather than the canvas path.
            var workPath = owner.ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds);
            var expectedOverrideCount = Math.Max(0, workPath.Count - 1);

            if (path.SourceItem.Kind != WorkspaceItemKind.Image ||
                !path.SourceItem.IsRasterEngraveSource ||
                path.SourceItem.RasterSettingsVersion < 3 ||
                path.SegmentPowerPercentOverrides.Count == 0 ||
                path.SegmentPowerPercentOverrides.Count != expectedOverrideCount ||
                workPath.Count < 2)
            {
                return false;
            }

            var settings = ResolvePathSettings(path);
            // The overrides are copied so the scanning preparation works on a per-call list and
            // not on the path's own list.
            var overrides = path.SegmentPowerPercentOverrides.ToList();
            var offset = owner.PrepareScanningPathForEmission(path, options, settings.WorkSpeed, workPath, overrides, isVariablePowerRasterLine: true);
            prepared.Add((path, workPath, overrides, settings, offset));
        }

        if (prepared.Count == 0)
        {
            return false;
        }

        // The first entry sets the reference laser mode and air assist. Any entry that differs,
        // with the mode compared case-insensitively, rejects the whole group.
        var modeCommand = prepared[0].Settings.LaserModeCommand;
        var pathUsesAirAssist = prepared[0].Path.EnableAirAssistOverride ?? options.EnableAirAssist;
        if (prepared.Any(entry =>
                !string.Equals(entry.Settings.LaserModeCommand, modeCommand, StringComparison.OrdinalIgnoreCase) ||
                (entry.Path.EnableAirAssistOverride ?? options.EnableAirAssist) != pathUsesAirAssist))
        {
            return false;
        }

        if (owner._appConfig.Machine.HasAirAssist)
        {
            // The on command is written as M7 only when the configured command is M7. Any other
            // value is written as M8.
            var on = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase)
                ? "M7"
                : "M8";
            lines.Add($"; Air assist raster continuo: {(pathUsesAirAssist ? on : "OFF")}");
        }
        SetAirAssist(pathUsesAirAssist);

        var groupPassCount = Math.Max(1, passCount);
        for (var pass = 0; pass < groupPassCount; pass++)
        {
            // Inside each pass, started is reset, so every pass begins with a rapid move and arms
            // the laser again, and TurnLaserOff ends the pass.
            lines.Add($"; Layer {phaseLabel} raster continuo pass {pass + 1} of {groupPassCount}");
            var started = false;
            foreach (var entry in prepared)
            {
                var path = entry.Path;
                var workPath = entry.Points;
                var overrides = entry.Overrides;
                var settings = entry.Settings;
                var offset = entry.Offset;

                var pathStart = workPath[0];
                var pathEnd = workPath[^1];
                var normalTravelStart = pathStart;
                Point? overscanStart = null;
                Point? overscanEnd = null;
                var overscanMm = path.FillOverscanEnabled
                    ? CalculateLayerFillOverscanMm(settings.WorkSpeed, path.FillOverscanPercent)
                    : 0d;
                // On CO2 lasers the overscan is raised to at least the configured CO2 raster
                // overscan, even when fill overscan is off.
                if (IsCo2Laser(options))
                {
                    overscanMm = Math.Max(overscanMm, options.Co2RasterOverscanMm);
                }
                // The scanline is extended on both ends along its own direction. For example, a
                // line from (1,10) to (50,10) with 2.5 mm of overscan runs from (-1.5,10) to
                // (52.5,10). With absolute coordinates the start is clamped to (0,10).
                if (overscanMm > 0.001)
                {
                    var direction = pathEnd - pathStart;
                    // A line shorter than 0.001 mm has no usable direction, so it gets no
                    // overscan.
                    if (direction.Length > 0.001)
                    {
                        direction.Normalize();
                        var start = pathStart - direction * overscanMm;
                        var end = pathEnd + direction * overscanMm;
                        if (options.UseAbsoluteCoordinates)
                        {
                            start = new Point(
                                Math.Clamp(start.X, 0, options.MachineWidth),
                                Math.Clamp(start.Y, 0, options.MachineHeight));
                            end = new Point(
                                Math.Clamp(end.X, 0, options.MachineWidth),
                                Math.Clamp(end.Y, 0, options.MachineHeight));
                        }

                        normalTravelStart = start;
                        overscanStart = start;
                        overscanEnd = end;
                    }
                }

                if (!started)
                {
                    MoveRapid(normalTravelStart, options.TravelSpeed);
                    if (options.DwellMilliseconds > 0)
                    {
                        // The dwell is given in seconds. For example, 250 ms becomes G4 P0.25.
                        lines.Add($"G4 P{Fmt(options.DwellMilliseconds / 1000.0)}");
                    }

                    ArmLaserAtZeroPower(settings);
                    started = true;
                }
                else
                {
                    // Between scanlines the laser stays armed at zero power. A gap longer than 2
                    // mm is crossed at travel speed, and a shorter hop is crossed at the work
                    // speed.
                    var segmentTravelSpeed = (normalTravelStart - currentPosition).Length > 2.0
                        ? options.TravelSpeed
                        : settings.WorkSpeed;
                    MoveLinearWithPower(normalTravelStart, segmentTravelSpeed, 0);
                }

                if (!offset.IsZero)
                {
                    lines.Add($"; Compensazione scansione raster: spostamento linee {Fmt(offset.LineShiftMm)} mm, scostamento iniziale {Fmt(offset.InitialOffsetMm)} mm");
                }

                EmitRasterScanline(path, workPath, overrides, settings, overscanStart, overscanEnd);
            }

            TurnLaserOff();
        }

        return true;
    }

    /// <summary>
    /// Streams non-raster paths as one continuous job: the laser is armed once, and the moves
    /// between paths are linear moves at zero power instead of laser-off travel. It returns false
    /// if any path carries per-segment power overrides, or needs perforation or cut tabs.
    /// </summary>
    private bool TryEmitContinuousRasterPassGroup(
        IReadOnlyList<LaserPlannedPath> paths,
        string phaseLabel,
        int passCount)
    {
        if (paths.Count == 0)
        {
            return false;
        }

        var prepared = new List<(LaserPlannedPath Path, List<Point> Points, LaserPathSettings Settings, AppliedScanningOffset Offset)>();
        foreach (var path in paths)
        {
            var workPath = owner.ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds);
            // A path with one override per segment belongs to the raster route, so it sends the
            // group back. A single-point path with no overrides also matches here, because 0
            // equals 0.
            if (path.SegmentPowerPercentOverrides.Count == Math.Max(0, workPath.Count - 1))
            {
                return false;
            }

            var settings = ResolvePathSettings(path);
            var simplifiedPath = SimplifyMachinePath(
                workPath,
                GetGCodeSimplificationToleranceForPath(options, path, settings.WorkSpeed),
                options.DuplicatePointToleranceMm,
                preserveTwoPointPath: path.Operation == OperationKind.EngraveFill);
            // Paths that collapse to fewer than two points after simplification are skipped and do
            // not reject the group.
            if (simplifiedPath.Count < 2)
            {
                continue;
            }

            var offset = owner.PrepareScanningPathForEmission(path, options, settings.WorkSpeed, simplifiedPath, null, isVariablePowerRasterLine: false);
            if (ShouldUsePerforationMode(options, path, simplifiedPath) ||
                ShouldUseCutTabs(options, path, simplifiedPath))
            {
                return false;
            }

            prepared.Add((path, simplifiedPath, settings, offset));
        }

        if (prepared.Count == 0)
        {
            return false;
        }

        var modeCommand = prepared[0].Settings.LaserModeCommand;
        var pathUsesAirAssist = prepared[0].Path.EnableAirAssistOverride ?? options.EnableAirAssist;
        if (prepared.Any(entry =>
                !string.Equals(entry.Settings.LaserModeCommand, modeCommand, StringComparison.OrdinalIgnoreCase) ||
                (entry.Path.EnableAirAssistOverride ?? options.EnableAirAssist) != pathUsesAirAssist))
        {
            return false;
        }

        if (owner._appConfig.Machine.HasAirAssist)
        {
            var on = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase)
                ? "M7"
                : "M8";
            lines.Add($"; Air assist gruppo continuo: {(pathUsesAirAssist ? on : "OFF")}");
        }
        SetAirAssist(pathUsesAirAssist);

        var groupPassCount = Math.Max(1, passCount);
        // started lives outside the pass loop, so the laser-on sequence runs once. All passes run
        // with the laser mode held on, and TurnLaserOff runs once after the last pass.
        var started = false;
        // The overscan note is written once for the whole group, from the first path that actually
        // gets overscan.
        var overscanAnnounced = false;
        for (var pass = 0; pass < groupPassCount; pass++)
        {
            lines.Add($"; Layer {phaseLabel} passaggio continuo {pass + 1} di {groupPassCount}");
            for (var pathIndex = 0; pathIndex < prepared.Count; pathIndex++)
            {
                var (path, workPath, settings, offset) = prepared[pathIndex];
                var pathStart = workPath[0];
                // pathEnd holds the first real point of the path. When overscan moves pathStart
                // back, the zero-power move from pathStart to pathEnd is the lead-in.
                var pathEnd = workPath[0];
                Point? overscanEnd = null;

                // Overscan here applies only to two-point fill lines with overscan enabled, in
                // absolute coordinates and without rotary. No CO2 minimum is used on this route.
                if (path.Operation == OperationKind.EngraveFill &&
                    workPath.Count == 2 &&
                    path.FillOverscanEnabled &&
                    options.UseAbsoluteCoordinates &&
                    !options.RotaryEnabled)
                {
                    var fillDirection = workPath[1] - workPath[0];
                    if (fillDirection.Length > 0.001)
                    {
                        fillDirection.Normalize();
                        // For example, 3000 mm/min at 5 % gives 50 mm/s × 0.05 = 2.5 mm on each
                        // side. Percentages above 50 count as 50.
                        var overscanMm = CalculateLayerFillOverscanMm(settings.WorkSpeed, path.FillOverscanPercent);
                        if (overscanMm > 0.0001)
                        {
                            var start = workPath[0] - fillDirection * overscanMm;
                            var end = workPath[1] + fillDirection * overscanMm;
                            start = new Point(
                                Math.Clamp(start.X, 0, options.MachineWidth),
                                Math.Clamp(start.Y, 0, options.MachineHeight));
                            end = new Point(
                                Math.Clamp(end.X, 0, options.MachineWidth),
                                Math.Clamp(end.Y, 0, options.MachineHeight));
                            pathStart = start;
                            overscanEnd = end;
                            if (!overscanAnnounced)
                            {
                                lines.Add($"; Fill overscan: {Fmt(path.FillOverscanPercent)}% = {Fmt(overscanMm)} mm per lato a {Fmt(settings.WorkSpeed)} mm/min");
                                overscanAnnounced = true;
                            }
                        }
                    }
                }

                if (!started)
                {
                    MoveRapid(pathStart, options.TravelSpeed);
                    if (options.DwellMilliseconds > 0)
                    {
                        lines.Add($"G4 P{Fmt(options.DwellMilliseconds / 1000.0)}");
                    }

                    // On CO2 the mode command is held as pending instead of written now. In both
                    // cases the writer records the laser as on, in this mode, at power 0, and
                    // resets its modal state so the next moves write their words in full.
                    if (IsCo2Laser(options))
                    {
                        pendingCo2LaserModeCommand = modeCommand;
                    }
                    else
                    {
                        lines.Add(modeCommand);
                    }
                    laserIsOn = true;
                    activeLaserModeCommand = modeCommand;
                    activeLaserPowerValue = 0;
                    ResetModalState(false);
                    started = true;
                }
                else
                {
                    // After the first path, the laser stays in its mode and moves to the next
                    // start at zero power and at travel speed, whatever the distance.
                    MoveLinearWithPower(pathStart, options.TravelSpeed, 0);
                }

                if (!ArePointsNear(pathStart, pathEnd, 0.001))
                {
                    MoveLinearWithPower(pathEnd, settings.WorkSpeed, 0);
                }

                if (path.SourceItem.HasManualStartPoint && path.IsClosed)
                {
                    lines.Add($"; Punto iniziale manuale: X{Fmt(pathEnd.X)} Y{Fmt(pathEnd.Y)} mm");
                }

                lines.Add($"; Parametri percorso: P{Fmt(settings.PowerPercent)}% velocita {FormatSpeedForUnitWithFeed(settings.WorkSpeed, options.SpeedUnitMode)}");
                if (!offset.IsZero)
                {
                    lines.Add($"; Compensazione scansione applicata: spostamento linee {Fmt(offset.LineShiftMm)} mm, scostamento iniziale {Fmt(offset.InitialOffsetMm)} mm");
                }

                EmitPath(workPath, path, settings.WorkSpeed, settings.PowerValue);

                // The run-out at zero power is added only when the clamped overscan end differs
                // from the last point of the line.
                if (overscanEnd.HasValue && !ArePointsNear(workPath[^1], overscanEnd.Value, 0.001))
                {
                    MoveLinearWithPower(overscanEnd.Value, settings.WorkSpeed, 0);
                }
            }
        }

        // The laser is turned off once, after every pass of every path has been written.
        TurnLaserOff();
        return true;
    }
    }

    /// <summary>
    /// Holds the values that a scanning raster pass compares each segment against: the reference
    /// laser mode and air assist state, whether every segment is a fill, and the source paths that
    /// segment indexes point into.
    /// </summary>
    private sealed class ScanningRasterPassState
    {
        public string modeCommand;
        public bool pathUsesAirAssist;
        public bool allFillSegments;
        public IReadOnlyList<LaserPlannedPath> paths;
        public GCodeWriterContext owner;

        internal bool HasDifferentModeCommand(MachineEngraveSegment segment)
        {
            return !string.Equals(segment.Settings.LaserModeCommand, modeCommand, StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasDifferentAirAssist(LaserPlannedPath path)
        {
            return (path.EnableAirAssistOverride ?? owner.options.EnableAirAssist) != pathUsesAirAssist;
        }

        /// <summary>
        /// Returns 0 unless every segment is a fill, coordinates are absolute, rotary is off, the
        /// index falls inside paths, and that path has overscan enabled. For example, index 3 with
        /// 3 paths returns 0.
        /// </summary>
        internal double ResolveFillOverscanMm(double workSpeed, int sourceIndex)
        {
            if (!allFillSegments ||
                !owner.options.UseAbsoluteCoordinates ||
                owner.options.RotaryEnabled ||
                sourceIndex < 0 ||
                sourceIndex >= paths.Count)
            {
                return 0d;
            }

            var path = paths[sourceIndex];
            if (!path.FillOverscanEnabled)
            {
                return 0d;
            }

            return CalculateLayerFillOverscanMm(workSpeed, path.FillOverscanPercent);
        }

        internal double ResolveSegmentFillOverscanMm(MachineEngraveProjectedSegment segment)
        {
            return ResolveFillOverscanMm(segment.Settings.WorkSpeed, segment.SourceIndex);
        }
    }

    /// <summary>
    /// Forwards events from the laser stream to the window, the recovery session and the G-code
    /// log.
    /// </summary>
    private sealed class MainLaserStreamCallbacks
    {
        public MainWindow owner;
        public LaserJobRecoverySession recoverySession;
        public LaserStreamRuntimeContext runtimeContext;
        public bool updateConfirmedProgressInUi;
        public bool mirrorFullStreamToUi;
        public Action<string> gcodeLog;

        internal bool IsPauseRequested()
        {
            // Reads the window's pause flag on each call, so a pause requested during streaming is
            // seen at the next check.
            return owner._mainLaserPauseRequested;
        }

        internal void OnPauseStateChanged(bool paused, string message)
        {
            owner.HandleMainLaserPauseStateChanged(paused, message, recoverySession);
        }

        internal void OnProgress(LaserJobProgressInfo progress)
        {
            // The recovery session gets progress whenever it exists. When a runtime context
            // supplies its own progress handler, that handler replaces the window's UI update.
            recoverySession?.UpdateProgress(progress);
            if (runtimeContext?.ProgressChanged != null)
            {
                runtimeContext.ProgressChanged.Invoke(progress);
                return;
            }

            if (updateConfirmedProgressInUi)
            {
                owner.HandleMainLaserStreamProgress(progress);
            }
        }

        internal void OnSafeCheckpoint(LaserJobSafeCheckpointInfo checkpoint, int confirmedLines)
        {
            // Records the checkpoint together with the count of lines the controller has confirmed
            // up to that point.
            recoverySession.MarkSafeCheckpoint(checkpoint, confirmedLines);
        }

        internal void OnLogMessage(string message)
        {
            // Unless the full stream is mirrored, only messages classed as important reach the
            // log.
            if (mirrorFullStreamToUi || IsImportantTechnicalLaserMessage(message))
            {
                gcodeLog?.Invoke(message);
            }
        }
    }

    private sealed partial class CustomGCodeDialogContext
    {
        public MainWindow owner;
        public Brush border;
        public Brush panel;
        public Brush foreground;
        public Brush subtle;
        public StackPanel root;
        public TextBox startBox;
        public TextBox layerStartBox;
        public TextBox layerEndBox;
        public TextBox endBox;
        public Window dialog;

        /// <summary>
        /// Returns the fallback when the resource is missing or is not a Brush.
        /// </summary>
        internal Brush FindBrush(string key, Brush fallback)
        {
            return owner.TryFindResource(key) as Brush ?? fallback;
        }

        internal Style FindStyle(string key)
        {
            // Returns null when the resource is missing or is not a Style.
            return owner.TryFindResource(key) as Style;
        }

        internal TextBox CreateGCodeTextBox(string text)
        {
            // The editor accepts returns and tabs and does not wrap, so long G-code lines scroll
            // sideways instead of breaking. A null text opens as empty.
            var textBox = new TextBox
            {
                Text = text ?? string.Empty,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 88,
                MinWidth = 560,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                Background = Brushes.White,
                Foreground = Brushes.Black,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 10)
            };
            return textBox;
        }

        internal TextBox AddGCodeSection(string title, string description, string current)
        {
            // Each section is a bordered card holding a localized title, a description and an
            // editor. Cards are appended to root in call order.
            var card = new Border
            {
                Background = panel,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var content = new StackPanel { Orientation = Orientation.Vertical };
            card.Child = content;
            content.Children.Add(new TextBlock
            {
                Text = Loc.T(title),
                Foreground = foreground,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 2)
            });
            content.Children.Add(new TextBlock
            {
                Text = Loc.T(description),
                Foreground = subtle,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var textBox = CreateGCodeTextBox(current);
            content.Children.Add(textBox);
            root.Children.Add(card);
            // The editor is returned so the caller can keep it, for example in startBox, and read
            // it later.
            return textBox;
        }

        internal void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the four editors are emptied. Nothing is saved and the dialog stays open.
            startBox.Text = string.Empty;
            layerStartBox.Text = string.Empty;
            layerEndBox.Text = string.Empty;
            endBox.Text = string.Empty;
        }

        internal void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }
    }
}
