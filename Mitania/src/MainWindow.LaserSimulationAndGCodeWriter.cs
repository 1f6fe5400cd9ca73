/*
 * Animates a laser job preview, builds scanline fill segments and writes G-code through three
 * nested helper classes of the main window. LaserSimulationState advances a simulated clock on
 * each timer tick, scaled by the speed multiplier. It completes every segment whose end time has
 * passed and interpolates the head inside the current one, throttling redraws and status text.
 * LayerFillScanContext turns horizontal intervals at a given y into rotated two-point fill
 * segments, subtracting spans already claimed on the same row and alternating direction between
 * emitted rows. GCodeWriterContext appends lines to a shared list while tracking modal state
 * (position, feed rate, inline S power, laser mode, air assist and a pending CO2 mode command) so
 * unchanged words are left out; EmitPreamble's G90 or G91 choice must match
 * UseAbsoluteCoordinates, which every motion builder reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class LaserSimulationState
    {
        // The moving stroke shows travel only while rapids are displayed; other segments only with the laser on.
        internal bool ShouldDrawSegment(MainWindow.LaserJobSimulationSegment segment) =>
            segment.IsTravel ? showRapidCheck.IsChecked == true : segment.IsLaserOn;

        /// <summary>
        /// Draws the part of the current segment from its start to the interpolated head position.
        /// Segments that ShouldDrawSegment rejects hide the stroke entirely instead of drawing it
        /// in another style.
        /// </summary>
        internal void UpdateActivePath(MainWindow.LaserJobSimulationSegment segment, Point end)
        {
            if (!ShouldDrawSegment(segment))
            {
                activePath.Visibility = Visibility.Collapsed;
                return;
            }

            // Colour and thickness come from the same pen GetSegmentPen gives this segment, so the
            // growing stroke matches its kind of segment.
            Pen pen = GetSegmentPen(segment);
            activeLineGeometry.StartPoint = ToCanvas(segment.Start);
            activeLineGeometry.EndPoint = ToCanvas(end);
            activePath.Stroke = pen.Brush;
            activePath.StrokeThickness = pen.Thickness;
            // WPF round caps extend past each endpoint by half the stroke width. Raster segments
            // use flat caps and miter joins so their ends stay exactly at the row boundaries.
            activePath.StrokeStartLineCap = segment.IsRaster ? PenLineCap.Flat : PenLineCap.Round;
            activePath.StrokeEndLineCap = segment.IsRaster ? PenLineCap.Flat : PenLineCap.Round;
            activePath.StrokeLineJoin = segment.IsRaster ? PenLineJoin.Miter : PenLineJoin.Round;
            // Setting null clears a dash pattern left over from an earlier travel segment, so burn
            // segments always draw solid.
            activePath.StrokeDashArray = segment.IsTravel ? travelDash : null;
            activePath.Visibility = Visibility.Visible;
        }

        internal void UpdatePlaybackInterval()
        {
            double playbackSpeed = GetSpeedMultiplier();
            double intervalMs;
            // Higher speeds tick less often to cut redraw work. Simulated time still follows
            // measured elapsed time, so the interval does not change the speed. Speeds above
            // 64 use 50 ms.
            if (playbackSpeed <= 4d)
            {
                intervalMs = 25d;
            }
            else if (playbackSpeed <= 16d)
            {
                intervalMs = 33d;
            }
            else if (playbackSpeed <= 64d)
            {
                intervalMs = 40d;
            }
            else
            {
                intervalMs = 50d;
            }

            // The interval is set even while the timer is running, so a speed change takes effect
            // from the next tick. For example, x10 falls in the second band and ticks every 33 ms.
            playbackTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
        }

        /// <summary>
        /// Only the timer and clocks stop. The segment index and simulated times are kept, so
        /// StartPlayback resumes from the same point.
        /// </summary>
        internal void StopPlayback()
        {
            playbackTimer.Stop();
            isPlaying = false;
            frameClock.Stop();
        }

        internal void StartPlayback()
        {
            // Returning early keeps a second Play from restarting frameClock, which would drop the
            // time measured since the last tick.
            if (isPlaying)
            {
                return;
            }

            isPlaying = true;
            UpdatePlaybackInterval();
            // Restarting here makes the first tick measure only the time since Play, not the time
            // spent paused.
            frameClock.Restart();
            playbackTimer.Start();
        }

        /// <summary>
        /// Rewinds to time zero and restores the ready state. segments[0] is read without a check,
        /// so the segment list must hold at least one entry.
        /// </summary>
        internal void ResetPlayback()
        {
            StopPlayback();
            simulatedSeconds = 0d;
            targetSimulatedSeconds = 0d;
            segmentIndex = 0;
            currentSegmentStartSeconds = 0d;
            frameClock.Reset();
            // Both throttle clocks restart so refresh intervals are measured from the reset, not
            // from an earlier run.
            uiRefreshClock.Restart();
            pathRefreshClock.Restart();
            DrawBackground();
            MoveHead(segments[0].Start);
            progress.Value = 0d;
            stateText.Text = Loc.T("Pronto");
            timeText.Text = Loc.T("Tempo simulato: 00:00:00");
        }

        /// <summary>
        /// Moves the simulation up to targetSimulatedSeconds. First every segment whose end time
        /// has been reached goes to the completed layer. Then the head is placed by linear
        /// interpolation inside the first unfinished segment. forceUiRefresh bypasses both refresh
        /// throttles.
        /// </summary>
        internal void AdvanceSimulation(bool forceUiRefresh = false)
        {
            // The moving stroke is hidden first. If the loop finishes the job, the method returns
            // without calling UpdateActivePath, and no stale stroke stays on screen.
            activePath.Visibility = Visibility.Collapsed;
            bool completedPathChanged = false;
            bool stoppedEarly = false;
            int processedSegments = 0;
            Stopwatch batchClock = Stopwatch.StartNew();
            while (segmentIndex < segments.Count)
            {
                MainWindow.LaserJobSimulationSegment completedSegment = segments[segmentIndex];
                // Durations are floored at 0.01 s, so a zero-length segment still takes time and
                // the loop steps past it instead of stalling the clock. A 0 s segment counts as
                // 0.01 s.
                double completedDuration = Math.Max(.01, completedSegment.DurationSeconds);
                // A segment stays current until the target reaches its end. With start 2.0 s,
                // duration 0.5 s and target 2.3 s, the loop stops here and the head is drawn 60%
                // along it.
                if (targetSimulatedSeconds < currentSegmentStartSeconds + completedDuration)
                {
                    break;
                }

                // The flag is kept only if at least one added segment reports a change to the
                // completed layer, so pure no-draw stretches skip the layer refresh below.
                completedPathChanged |= AddCompletedSegment(completedSegment);
                currentSegmentStartSeconds += completedDuration;
                segmentIndex++;
                processedSegments++;
                // Caps one call at 4096 segments, or at 96 once 6 ms have passed. Dense jobs
                // therefore cannot freeze the UI thread. The unprocessed backlog stays behind
                // targetSimulatedSeconds and is picked up on the next tick.
                if (processedSegments >= 4096 || (processedSegments >= 96 && batchClock.Elapsed.TotalMilliseconds >= 6d))
                {
                    stoppedEarly = true;
                    break;
                }
            }

            // After an early stop the clock is held at the end of the last completed segment, not
            // at the target. The head and progress then match what has been drawn.
            simulatedSeconds = stoppedEarly ? currentSegmentStartSeconds : targetSimulatedSeconds;

            if (completedPathChanged)
            {
                // The completed layer is refreshed at most every 100 ms at x64 and above,
                // otherwise every 55 ms. Skipped refreshes are caught by a later call or by the
                // unconditional refresh at the end.
                double pathRefreshIntervalMs = GetSpeedMultiplier() >= 64d ? 100d : 55d;
                if (forceUiRefresh || pathRefreshClock.Elapsed.TotalMilliseconds >= pathRefreshIntervalMs)
                {
                    completedPathLayer.Refresh();
                    pathRefreshClock.Restart();
                }
            }

            // The end-of-job refresh runs whatever the throttle says, so the last segments are
            // always shown. Both counters snap to totalSegmentSeconds, and a later Play sees
            // segmentIndex at the end and resets.
            if (segmentIndex >= segments.Count)
            {
                completedPathLayer.Refresh();
                simulatedSeconds = totalSegmentSeconds;
                targetSimulatedSeconds = totalSegmentSeconds;
                MoveHead(segments[segments.Count - 1].End);
                progress.Value = 100d;
                stateText.Text = Loc.T("Completato");
                timeText.Text = Loc.F("Dynamic.191", $"Tempo simulato: {MainWindow.FormatMainLaserTime(TimeSpan.FromSeconds(totalSegmentSeconds))}");
                StopPlayback();
                return;
            }

            MainWindow.LaserJobSimulationSegment segment = segments[segmentIndex];
            double duration = Math.Max(.01, segment.DurationSeconds);
            // The fraction is clamped to 0–1, so a target slightly past or before the segment
            // bounds never places the head outside the segment.
            double fraction = Math.Clamp((simulatedSeconds - currentSegmentStartSeconds) / duration, 0d, 1d);
            Point position = new Point(
                segment.Start.X + (segment.End.X - segment.Start.X) * fraction,
                segment.Start.Y + (segment.End.Y - segment.Start.Y) * fraction);
            UpdateActivePath(segment, position);
            MoveHead(position);

            // Progress and the two text blocks change at most every 80 ms unless forced. This
            // keeps text layout out of most ticks.
            if (forceUiRefresh || uiRefreshClock.ElapsedMilliseconds >= 80L)
            {
                uiRefreshClock.Restart();
                progress.Value = Math.Clamp(simulatedSeconds / totalSegmentSeconds * 100d, 0d, 100d);
                // The segment number is shown 1-based. N0 adds group separators, so 12345 of 20000
                // reads as 12,345/20,000 in an English culture.
                stateText.Text = Loc.F("Direct.003", $"{segment.Label} | segmento {segmentIndex + 1:N0}/{segments.Count:N0} | passata {segment.PassNumber}");
                timeText.Text = Loc.F("Dynamic.192", $"Tempo simulato: {MainWindow.FormatMainLaserTime(TimeSpan.FromSeconds(Math.Min(simulatedSeconds, totalSegmentSeconds)))} / {MainWindow.FormatMainLaserTime(TimeSpan.FromSeconds(totalSegmentSeconds))}");
            }
        }

        /// <summary>
        /// Turns real time into simulated time: elapsed wall time since the last tick, times the
        /// speed multiplier, moves the target forward, capped at the job length.
        /// </summary>
        internal void OnPlaybackTick(object? sender, EventArgs e)
        {
            if (!isPlaying)
            {
                return;
            }

            double elapsedSeconds = frameClock.Elapsed.TotalSeconds;
            frameClock.Restart();
            // A tick with no measured time adds nothing, so the method returns without redrawing.
            if (elapsedSeconds <= 0d)
            {
                return;
            }

            // Wall time per tick is capped at 75 ms, so a stalled UI thread does not make the head
            // jump. After a 1 s stall at x10, the target moves 0.75 s instead of 10 s.
            elapsedSeconds = Math.Min(elapsedSeconds, .075);
            targetSimulatedSeconds = Math.Min(totalSegmentSeconds, targetSimulatedSeconds + elapsedSeconds * GetSpeedMultiplier());
            AdvanceSimulation(false);
        }

        internal void OnSpeedChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Invariant culture with "0.##" always prints a dot and at most two decimals, so x2.5
            // shows "2.5" and x16 shows "16".
            speedLabel.Text = Loc.T("Velocità simulazione: x") + GetSpeedMultiplier().ToString("0.##", CultureInfo.InvariantCulture);
            UpdatePlaybackInterval();
        }

        /// <summary>
        /// Checking or unchecking either option always restarts playback from time zero. Segments
        /// already drawn are not kept across the change.
        /// </summary>
        internal void OnFirstOptionChecked(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }

        internal void OnFirstOptionUnchecked(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }

        internal void OnSecondOptionChecked(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }

        internal void OnSecondOptionUnchecked(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }

        internal void OnPlayClick(object? sender, RoutedEventArgs e)
        {
            // A finished job is rewound first, so Play replays from the start. Otherwise it
            // resumes where it stopped.
            if (segmentIndex >= segments.Count)
            {
                ResetPlayback();
            }

            // The text is set before StartPlayback, so it is written even when playback was
            // already running and StartPlayback returns early.
            stateText.Text = Loc.T("In riproduzione");
            StartPlayback();
        }

        internal void OnPauseClick(object? sender, RoutedEventArgs e)
        {
            StopPlayback();
            // Pulling the target back to the shown time drops any backlog left by an early batch
            // stop. Resuming then continues from the visible position instead of jumping ahead.
            targetSimulatedSeconds = simulatedSeconds;
            stateText.Text = Loc.T("In pausa");
        }

        internal void OnResetClick(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }

        internal void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            window.Close();
        }

        internal void OnWindowClosed(object? sender, EventArgs e)
        {
            // Stopping the timer on close keeps later ticks from updating controls of a window
            // that is gone.
            StopPlayback();
        }

        internal void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            ResetPlayback();
        }
    }

    private sealed partial class LayerFillScanContext
    {
        /// <summary>
        /// Spans already filled on each scanline, keyed by GetLayerFillScanlineKey. EmitScanRow
        /// subtracts them before emitting and adds what it emits, so no span is filled twice. A
        /// null map turns this off.
        /// </summary>
        public Dictionary<long, List<(double, double)>> claimedIntervalsByRow;

        /// <summary>
        /// Direction for the next row that emits anything. It flips after each emitted row, giving
        /// a back-and-forth (serpentine) fill.
        /// </summary>
        public bool reverseRow;

        /// <summary>
        /// Rows are computed in an unrotated frame. Each endpoint is rotated about this pivot by
        /// outputAngle before it is stored in fillSegments.
        /// </summary>
        public Point pivot;

        public double outputAngle;

        public List<List<Point>> fillSegments;

        /// <summary>
        /// Records each emitted span as (y, start, end) in the unrotated frame, always start before
        /// end, whatever direction was used for output.
        /// </summary>
        public List<(double, double, double)> emittedScanSegments;

        public HashSet<int> activeRoots;

        /// <summary>
        /// IsThinIsland compares a polygon's height against this value.
        /// </summary>
        public double safeSpacing;

        /// <summary>
        /// Clips the intervals to the optional bounds and drops slivers. It removes spans claimed
        /// earlier on the same row, then adds one two-point segment per remaining interval. Finally
        /// it records the claims and flips the row direction.
        /// </summary>
        internal void EmitScanRow(double y, IEnumerable<(double, double)> intervals, double? clipLeft = default, double? clipRight = default, bool? forcedReverse = default)
        {
            List<(double, double)> cleanIntervals = new List<(double, double)>();
            foreach ((double, double) interval in intervals)
            {
                double start = interval.Item1;
                double end = interval.Item2;
                // Clipping narrows each interval to the optional bounds. With interval (2, 10),
                // clipLeft 4 and clipRight 8, the row keeps (4, 8).
                double intervalStart = clipLeft.HasValue ? Math.Max(start, clipLeft.Value) : start;
                double intervalEnd = clipRight.HasValue ? Math.Min(end, clipRight.Value) : end;
                if (intervalEnd - intervalStart <= MainWindow.LayerFillGeometryTolerance)
                    continue;
                cleanIntervals.Add((intervalStart, intervalEnd));
            }
            // An empty row returns before reverseRow changes, so direction alternates only between
            // rows that actually emit.
            if (cleanIntervals.Count == 0)
            {
                return;
            }
            long rowKey = MainWindow.GetLayerFillScanlineKey(y);
            if (claimedIntervalsByRow != null && claimedIntervalsByRow.TryGetValue(rowKey, out List<(double, double)> claimedIntervals) && claimedIntervals.Count > 0)
            {
                cleanIntervals = MainWindow.SubtractLayerFillIntervals(cleanIntervals, claimedIntervals, MainWindow.LayerFillGeometryTolerance);
                if (cleanIntervals.Count == 0)
                {
                    return;
                }
            }
            // An explicit forcedReverse wins over the alternating state. The row after it is then
            // based on the forced direction.
            bool useReverse = forcedReverse.GetValueOrDefault(reverseRow);
            // Reversing both the interval order and each segment's endpoints makes the head run
            // right to left across the whole row.
            IEnumerable<(double, double)> orderedIntervals = useReverse ? cleanIntervals.AsEnumerable().Reverse() : cleanIntervals;
            foreach ((double, double) interval in orderedIntervals)
            {
                double intervalStart = interval.Item1;
                double intervalEnd = interval.Item2;
                Point rotatedStart = MainWindow.RotatePointAround(new Point(intervalStart, y), pivot, outputAngle);
                Point rotatedEnd = MainWindow.RotatePointAround(new Point(intervalEnd, y), pivot, outputAngle);
                fillSegments.Add(useReverse ? new List<Point> { rotatedEnd, rotatedStart } : new List<Point> { rotatedStart, rotatedEnd });
                // The unrotated record is added alongside each rotated segment, so both lists grow
                // by the same count on every call.
                emittedScanSegments.Add((y, intervalStart, intervalEnd));
            }
            if (claimedIntervalsByRow != null)
            {
                // New spans are merged with existing claims through the union helper within the
                // tolerance, so touching spans become one claim.
                if (claimedIntervalsByRow.TryGetValue(rowKey, out List<(double, double)> existingClaims))
                {
                    claimedIntervalsByRow[rowKey] = MainWindow.UnionLayerFillIntervals(existingClaims.Concat(cleanIntervals), MainWindow.LayerFillGeometryTolerance);
                }
                else
                {
                    claimedIntervalsByRow[rowKey] = MainWindow.UnionLayerFillIntervals(cleanIntervals, MainWindow.LayerFillGeometryTolerance);
                }
            }
            // The next row runs opposite to this one. A forced reverse row is followed by a
            // forward row unless that row is forced too.
            reverseRow = !useReverse;
        }

        /// <summary>
        /// True for a polygon whose root is in activeRoots, whose nesting depth is even, and whose
        /// height is above the geometry tolerance but below safeSpacing.
        /// </summary>
        internal bool IsThinIsland(MainWindow.LayerFillPolygon item)
        {
            return activeRoots.Contains(item.RootIndex)
                && item.Depth % 2 == 0
                && item.Bounds.Height > MainWindow.LayerFillGeometryTolerance
                && item.Bounds.Height < safeSpacing;
        }
    }

    private sealed partial class GCodeWriterContext
    {
        public int gCodeCoordinateDecimals;

        /// <summary>
        /// Threshold for treating coordinate values as equal or as zero. It is used both when
        /// rounding and when deciding whether an axis word is needed.
        /// </summary>
        public double gCodeCoordinateHalfStep;

        public string gCodeCoordinateFormat;

        /// <summary>
        /// Last F value written. Null forces the next motion line to state F again.
        /// </summary>
        public double? activeFeedRate;

        /// <summary>
        /// Last S value written on a motion line. Null forces the next powered move to repeat S,
        /// which happens after every laser mode change.
        /// </summary>
        public int? activeInlinePowerValue;

        public MainWindow.LaserJobOptions options;

        /// <summary>
        /// Tracked in rounded machine units. In relative mode it advances by the rounded deltas
        /// actually written, so rounding errors do not pile up over many moves.
        /// </summary>
        public Point currentPosition;

        public bool laserIsOn;

        public List<string> lines;

        public string activeLaserModeCommand;

        /// <summary>
        /// On CO2 lasers the mode command is held here and appended to the next G1, G2 or G3 line,
        /// then cleared.
        /// </summary>
        public string pendingCo2LaserModeCommand;

        /// <summary>
        /// Power for the current laser-on state. MoveLinear and TryEmitArc write it as S while
        /// laserIsOn holds.
        /// </summary>
        public int activeLaserPowerValue;

        public MainWindow owner;

        public bool airAssistIsOn;

        public MainWindow.LaserJobSummary summary;

        /// <summary>
        /// Rounds half away from zero, then snaps anything smaller than half a step to positive
        /// zero. With three decimals, -0.0001 rounds to negative zero, which .NET would print as
        /// "-0"; the snap writes "0".
        /// </summary>
        internal double NormalizeCoordinate(double value)
        {
            double rounded = Math.Round(value, gCodeCoordinateDecimals, MidpointRounding.AwayFromZero);
            return Math.Abs(rounded) < gCodeCoordinateHalfStep ? 0d : rounded;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the user's locale.
        /// </summary>
        internal string FormatCoordinate(double value)
            => NormalizeCoordinate(value).ToString(gCodeCoordinateFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Always forgets the last inline S, so the next powered move restates it. The feed rate is
        /// kept unless asked, because F stays valid across M3, M4 and M5.
        /// </summary>
        internal void ResetModalState(bool resetFeedRate = false)
        {
            if (resetFeedRate)
            {
                activeFeedRate = null;
            }

            activeInlinePowerValue = null;
        }

        /// <summary>
        /// Builds a G0 or G1 line with only the words that change. In absolute mode an axis is
        /// written when it differs from currentPosition by at least half a step; in relative mode
        /// it is written when it is non-zero. F and S are written only when they differ from the
        /// last ones written.
        /// </summary>
        internal string BuildMotionLine(string motionCommand, double xValue, double yValue, double speed, int? powerValue)
        {
            bool includeX = options.UseAbsoluteCoordinates ? Math.Abs(xValue - currentPosition.X) >= gCodeCoordinateHalfStep : xValue != 0d;
            bool includeY = options.UseAbsoluteCoordinates ? Math.Abs(yValue - currentPosition.Y) >= gCodeCoordinateHalfStep : yValue != 0d;
            // A line with no axis word would be a bare command, so X is forced. This happens for
            // an absolute move to the current spot or a zero relative move.
            if (!includeX && !includeY)
            {
                includeX = true;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(motionCommand);
            if (includeX)
            {
                builder.Append(" X");
                builder.Append(FormatCoordinate(xValue));
            }

            if (includeY)
            {
                builder.Append(" Y");
                builder.Append(FormatCoordinate(yValue));
            }

            if (!activeFeedRate.HasValue || Math.Abs(activeFeedRate.Value - speed) > .0001)
            {
                builder.Append(" F");
                builder.Append(MainWindow.Fmt(speed));
                activeFeedRate = speed;
            }

            if (powerValue.HasValue)
            {
                // S is clamped to 0–MaxSValue. With MaxSValue 1000, a request of 1200 is written
                // as S1000 and remembered as 1000.
                int clampedInlinePower = Math.Clamp(powerValue.Value, 0, options.MaxSValue);
                if (!activeInlinePowerValue.HasValue || activeInlinePowerValue.Value != clampedInlinePower)
                {
                    builder.Append(" S");
                    builder.Append(clampedInlinePower.ToString(CultureInfo.InvariantCulture));
                    activeInlinePowerValue = clampedInlinePower;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes M5 only when the laser is on. It clears the mode, the pending CO2 command and the
        /// power, so the next TurnLaserOn always writes its mode and S again.
        /// </summary>
        internal void TurnLaserOff()
        {
            if (!laserIsOn)
            {
                return;
            }

            lines.Add("M5");
            laserIsOn = false;
            activeLaserModeCommand = null;
            pendingCo2LaserModeCommand = null;
            activeLaserPowerValue = 0;
            ResetModalState();
        }

        /// <summary>
        /// Wraps a user block with the laser and air assist off. An empty block writes nothing and
        /// changes no state.
        /// </summary>
        internal void EmitCustomGCode(string label, string block)
        {
            List<string> customLines = MainWindow.NormalizeCustomGCodeRuntimeLines(block).ToList();
            if (customLines.Count == 0)
            {
                return;
            }

            // Laser and air are switched off through the tracked methods before the block, so they
            // are not left running during user commands.
            TurnLaserOff();
            SetAirAssist(enabled: false);

            lines.Add($"; Custom G-code {label}: begin");
            foreach (string customLine in customLines)
            {
                lines.Add(customLine);
            }

            // M5 and, when fitted, M9 are written after the block without checking tracked state,
            // because the user lines may have switched the laser or air on.
            lines.Add($"; Custom G-code {label}: safety off");
            lines.Add("M5");
            if (owner._appConfig.Machine.HasAirAssist)
            {
                lines.Add("M9");
            }

            lines.Add($"; Custom G-code {label}: end");

            activeLaserModeCommand = null;
            pendingCo2LaserModeCommand = null;
            activeLaserPowerValue = 0;
            laserIsOn = false;
            airAssistIsOn = false;
            // All tracking, including the feed rate, is cleared because the block may have set any
            // of them. currentPosition is not changed here.
            ResetModalState(resetFeedRate: true);
        }

        internal void EmitPreamble()
        {
            // G17 selects the XY plane, G21 millimetres, G40 cancels cutter compensation and G94
            // sets feed per minute.
            lines.Add("G17 G21 G40 G94");
            lines.Add(GetLaserJobWorkCoordinateCommand(options));
            // The distance mode must match UseAbsoluteCoordinates. BuildMotionLine and TryEmitArc
            // write absolute targets or deltas from that same flag.
            lines.Add(options.UseAbsoluteCoordinates ? "G90" : "G91");
            ResetModalState(resetFeedRate: true);
        }

        /// <summary>
        /// Does nothing when the laser is already on with the same mode and power. Any other change
        /// writes M5 first and then the mode. S is not written here: the cleared inline power makes
        /// the next move carry it. For example, going from M4 at 500 to M4 at 300 writes M5, then
        /// M4, then a G1 with S300.
        /// </summary>
        internal void TurnLaserOn(LaserPathSettings settings)
        {
            string modeCommand = settings.LaserModeCommand;
            if (laserIsOn && string.Equals(activeLaserModeCommand, modeCommand, StringComparison.Ordinal) && activeLaserPowerValue == settings.PowerValue)
            {
                return;
            }

            if (laserIsOn)
            {
                TurnLaserOff();
            }

            if (IsCo2Laser(options))
            {
                // CO2 lasers: the mode command is attached to the next motion line
                // instead of being emitted on a line of its own.
                pendingCo2LaserModeCommand = modeCommand;
            }
            else
            {
                lines.Add(modeCommand);
            }
            laserIsOn = true;
            activeLaserModeCommand = modeCommand;
            activeLaserPowerValue = settings.PowerValue;
            ResetModalState();
        }

        /// <summary>
        /// Unlike TurnLaserOn, this always switches off first, even in the same mode, then arms the
        /// laser with power 0.
        /// </summary>
        internal void ArmLaserAtZeroPower(LaserPathSettings settings)
        {
            string modeCommand = settings.LaserModeCommand;
            if (laserIsOn)
            {
                TurnLaserOff();
            }

            if (IsCo2Laser(options))
            {
                pendingCo2LaserModeCommand = modeCommand;
            }
            else
            {
                // On non-CO2 machines S0 goes on the mode line itself, so the laser is on in the
                // given mode with zero power.
                lines.Add(modeCommand + " S0");
            }
            laserIsOn = true;
            activeLaserModeCommand = modeCommand;
            activeLaserPowerValue = 0;
            ResetModalState();
            // Set after ResetModalState, which would otherwise clear it. On CO2 it stays clear, so
            // the next motion line carries S0 together with the pending mode command.
            if (!IsCo2Laser(options))
            {
                activeInlinePowerValue = 0;
            }
        }

        /// <summary>
        /// Does nothing on machines without air assist or when the state already matches. M7 is
        /// used only when the configured command is M7 (case-insensitive); any other value gives
        /// M8. Off is always M9.
        /// </summary>
        internal void SetAirAssist(bool enabled)
        {
            if (!owner._appConfig.Machine.HasAirAssist)
            {
                return;
            }

            if (enabled == airAssistIsOn)
            {
                return;
            }

            string onCommand = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase) ? "M7" : "M8";
            lines.Add(enabled ? onCommand : "M9");
            airAssistIsOn = enabled;
        }

        /// <summary>
        /// Wraps a bare point list as a primary outer cut with no per-layer overrides. Its key is
        /// "legacy:" plus the index, its air assist comes from the job option, and M4 or M3 is
        /// chosen by UseDynamicLaserMode.
        /// </summary>
        internal LaserPlannedPath CreateLegacyPlannedPath(List<Point> path, int index)
            => new LaserPlannedPath
            {
                CanvasPath = path,
                Operation = OperationKind.Cut,
                ComponentKey = "legacy:" + index.ToString(CultureInfo.InvariantCulture),
                IsPrimaryOuter = true,
                WorkSpeedOverride = null,
                PowerPercentOverride = null,
                PassesOverride = null,
                EnableAirAssistOverride = options.EnableAirAssist,
                LaserMode = options.UseDynamicLaserMode ? LayerLaserModeM4 : LayerLaserModeM3
            };

        internal LaserPathSettings ResolvePathSettings(LaserPlannedPath plannedPath)
        {
            OperationKind operation = plannedPath.Operation;
            // Engrave, EngraveFill and Guide take the engraving globals. Every other operation takes
            // the cutting globals.
            bool usesEngravingSettings = operation is OperationKind.Engrave or OperationKind.EngraveFill or OperationKind.Guide;

            double globalPowerPercent = usesEngravingSettings ? options.EngravePowerPercent : options.PowerPercent;
            double globalWorkSpeed = usesEngravingSettings ? options.EngraveWorkSpeed : options.WorkSpeed;

            // Per-layer overrides win, otherwise fall back on the globals.
            double percent = plannedPath.PowerPercentOverride ?? globalPowerPercent;
            // Percent is scaled to 0–MaxSValue and clamped. Math.Round rounds halves to even, so
            // 50% of 255 gives 127.5 and becomes S128; 120% of 1000 is clamped to 1000.
            int powerValue = Math.Clamp((int)Math.Round(options.MaxSValue * (percent / 100.0)), 0, options.MaxSValue);
            double speed = plannedPath.WorkSpeedOverride ?? globalWorkSpeed;
            string laserMode = NormalizeLayerLaserMode(plannedPath.LaserMode);

            return new LaserPathSettings(percent, powerValue, speed, laserMode);
        }

        /// <summary>
        /// The laser is always switched off first, even if the move is then skipped because the
        /// target is within half a step of the current position.
        /// </summary>
        internal void MoveRapid(Point target, double speed)
        {
            TurnLaserOff();
            if (ArePointsNear(target, currentPosition, gCodeCoordinateHalfStep))
            {
                return;
            }

            if (options.UseAbsoluteCoordinates)
            {
                double xAbs = NormalizeCoordinate(target.X);
                double yAbs = NormalizeCoordinate(target.Y);
                lines.Add(BuildMotionLine("G0", xAbs, yAbs, speed, null));
                // The tracked position becomes the rounded target, matching what the machine
                // reaches, not the unrounded input.
                currentPosition = new Point(xAbs, yAbs);
            }
            else
            {
                Vector delta = target - currentPosition;
                double xDelta = NormalizeCoordinate(delta.X);
                double yDelta = NormalizeCoordinate(delta.Y);
                lines.Add(BuildMotionLine("G0", xDelta, yDelta, speed, null));
                currentPosition = new Point(
                    currentPosition.X + xDelta,
                    currentPosition.Y + yDelta);
            }
        }

        /// <summary>
        /// Writes one G1 at the current laser power, or with no S when the laser is off. A target
        /// within 0.001 of the current position is skipped.
        /// </summary>
        internal void MoveLinear(Point point, double speed)
        {
            if (ArePointsNear(point, currentPosition, .001))
            {
                return;
            }

            int? currentEffectiveLaserPowerValue = laserIsOn ? activeLaserPowerValue : null;
            int?
            inlinePowerValue = currentEffectiveLaserPowerValue;
            if (options.UseAbsoluteCoordinates)
            {
                double xAbs = NormalizeCoordinate(point.X);
                double yAbs = NormalizeCoordinate(point.Y);
                string motionLine = BuildMotionLine("G1", xAbs, yAbs, speed, inlinePowerValue);
                if (!string.IsNullOrWhiteSpace(pendingCo2LaserModeCommand))
                {
                    // The pending CO2 mode command follows any F and S words, and is cleared so it
                    // appears only once.
                    motionLine += " " + pendingCo2LaserModeCommand;
                    pendingCo2LaserModeCommand = null;
                }

                lines.Add(motionLine);
                currentPosition = new Point(xAbs, yAbs);
            }
            else
            {
                Vector delta = point - currentPosition;
                double xDelta = NormalizeCoordinate(delta.X);
                double yDelta = NormalizeCoordinate(delta.Y);
                // In relative mode a delta that rounds to zero on both axes writes nothing. The
                // absolute branch has no such check and relies on BuildMotionLine forcing X.
                if (xDelta == 0 && yDelta == 0)
                {
                    return;
                }

                string motionLine = BuildMotionLine("G1", xDelta, yDelta, speed, inlinePowerValue);
                if (!string.IsNullOrWhiteSpace(pendingCo2LaserModeCommand))
                {
                    motionLine += " " + pendingCo2LaserModeCommand;
                    pendingCo2LaserModeCommand = null;
                }

                lines.Add(motionLine);
                currentPosition = new Point(
                    currentPosition.X + xDelta,
                    currentPosition.Y + yDelta);
            }
        }

        /// <summary>
        /// Like MoveLinear, but the caller supplies S for this move, whether or not laserIsOn is
        /// set. The value is clamped here and again in BuildMotionLine.
        /// </summary>
        internal void MoveLinearWithPower(Point point, double speed, int powerValue)
        {
            if (ArePointsNear(point, currentPosition, .001))
            {
                return;
            }

            int clampedPowerValue = Math.Clamp(powerValue, 0, options.MaxSValue);

            if (options.UseAbsoluteCoordinates)
            {
                double xAbs = NormalizeCoordinate(point.X);
                double yAbs = NormalizeCoordinate(point.Y);
                string motionLine = BuildMotionLine("G1", xAbs, yAbs, speed, clampedPowerValue);
                if (!string.IsNullOrWhiteSpace(pendingCo2LaserModeCommand))
                {
                    motionLine += " " + pendingCo2LaserModeCommand;
                    pendingCo2LaserModeCommand = null;
                }

                lines.Add(motionLine);
                currentPosition = new Point(xAbs, yAbs);
            }
            else
            {
                Vector delta = point - currentPosition;
                double xDelta = NormalizeCoordinate(delta.X);
                double yDelta = NormalizeCoordinate(delta.Y);
                if (xDelta == 0 && yDelta == 0)
                {
                    return;
                }

                string motionLine = BuildMotionLine("G1", xDelta, yDelta, speed, clampedPowerValue);
                if (!string.IsNullOrWhiteSpace(pendingCo2LaserModeCommand))
                {
                    motionLine += " " + pendingCo2LaserModeCommand;
                    pendingCo2LaserModeCommand = null;
                }

                lines.Add(motionLine);
                currentPosition = new Point(
                    currentPosition.X + xDelta,
                    currentPosition.Y + yDelta);
            }
        }

        /// <summary>
        /// Writes one G2 (clockwise) or G3 line and returns true. It returns false without writing
        /// anything when the arc is degenerate or fails validation, so the caller can fall back to
        /// G1 moves.
        /// </summary>
        internal bool TryEmitArc(Point point, Point center, bool clockwise, double speed, int? explicitPowerValue)
        {
            if (ArePointsNear(point, currentPosition, .001))
            {
                return false;
            }

            Point startPosition = currentPosition;
            double commandedEndX;
            double commandedEndY;
            Point endPosition;
            if (options.UseAbsoluteCoordinates)
            {
                commandedEndX = NormalizeCoordinate(point.X);
                commandedEndY = NormalizeCoordinate(point.Y);
                endPosition = new Point(commandedEndX, commandedEndY);
            }
            else
            {
                Vector endDelta = point - currentPosition;
                commandedEndX = NormalizeCoordinate(endDelta.X);
                commandedEndY = NormalizeCoordinate(endDelta.Y);
                if (commandedEndX == 0d && commandedEndY == 0d)
                {
                    return false;
                }

                endPosition = new Point(
                    currentPosition.X + commandedEndX,
                    currentPosition.Y + commandedEndY);
            }

            double commandedCenterOffsetX = NormalizeCoordinate(center.X - startPosition.X);
            double commandedCenterOffsetY = NormalizeCoordinate(center.Y - startPosition.Y);
            // A zero offset would put the centre on the start point, which describes no arc.
            if (commandedCenterOffsetX == 0d && commandedCenterOffsetY == 0d)
            {
                return false;
            }

            // The arc is checked using the rounded endpoints and offsets, as the machine will read
            // them. Sweeps over a half circle plus 0.001 rad are refused. So are radii below
            // ArcMinimumRadiusMm, taken within 0.05 and 100000.
            if (!TryDescribeGCodeArc(
                    startPosition,
                    endPosition,
                    commandedCenterOffsetX,
                    commandedCenterOffsetY,
                    clockwise,
                    out Point _,
                    out double radius,
                    out double sweepRadians)
                || sweepRadians > Math.PI + .001
                || radius < Math.Clamp(options.ArcMinimumRadiusMm, .05, 100000.0))
            {
                return false;
            }

            // Explicit power wins. Otherwise the current power is used only while the laser is on;
            // with the laser off, no S is written.
            int? currentEffectiveLaserPowerValue = explicitPowerValue ?? (laserIsOn ? activeLaserPowerValue : null);
            bool includeX = options.UseAbsoluteCoordinates
                ? Math.Abs(commandedEndX - startPosition.X) >= gCodeCoordinateHalfStep
                : commandedEndX != 0d;
            bool includeY = options.UseAbsoluteCoordinates
                ? Math.Abs(commandedEndY - startPosition.Y) >= gCodeCoordinateHalfStep
                : commandedEndY != 0d;
            if (!includeX && !includeY)
            {
                includeX = true;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(clockwise ? "G2" : "G3");
            if (includeX)
            {
                builder.Append(" X");
                builder.Append(FormatCoordinate(commandedEndX));
            }

            if (includeY)
            {
                builder.Append(" Y");
                builder.Append(FormatCoordinate(commandedEndY));
            }

            builder.Append(" I");
            builder.Append(FormatCoordinate(commandedCenterOffsetX));
            builder.Append(" J");
            builder.Append(FormatCoordinate(commandedCenterOffsetY));

            if (!activeFeedRate.HasValue || Math.Abs(activeFeedRate.Value - speed) > .0001)
            {
                builder.Append(" F");
                builder.Append(MainWindow.Fmt(speed));
                activeFeedRate = speed;
            }

            if (currentEffectiveLaserPowerValue.HasValue)
            {
                int clampedInlinePower = Math.Clamp(currentEffectiveLaserPowerValue.Value, 0, options.MaxSValue);
                if (!activeInlinePowerValue.HasValue || activeInlinePowerValue.Value != clampedInlinePower)
                {
                    builder.Append(" S");
                    builder.Append(clampedInlinePower.ToString(CultureInfo.InvariantCulture));
                    activeInlinePowerValue = clampedInlinePower;
                }
            }

            string motionLine = builder.ToString();
            if (!string.IsNullOrWhiteSpace(pendingCo2LaserModeCommand))
            {
                motionLine += " " + pendingCo2LaserModeCommand;
                pendingCo2LaserModeCommand = null;
            }

            lines.Add(motionLine);
            // The tracked position becomes the rounded end, whichever distance mode is in use.
            currentPosition = endPosition;
            return true;
        }

        /// <summary>
        /// Writes a path that starts at the head's current position, which is point 0, so output
        /// starts at index 1. With arc fitting off, every point becomes a G1. Otherwise each
        /// planned primitive becomes a G1 run or an arc, and a rejected arc falls back to G1 over
        /// the same points.
        /// </summary>
        internal void EmitPath(IReadOnlyList<Point> machinePath, LaserPlannedPath plannedPath, double speed, int? explicitPowerValue = null)
        {
            if (options.ArcFitMode == GCodeArcFitMode.Off)
            {
                for (int pointIndex = 1; pointIndex < machinePath.Count; pointIndex++)
                {
                    if (explicitPowerValue.HasValue)
                    {
                        MoveLinearWithPower(machinePath[pointIndex], speed, explicitPowerValue.Value);
                    }
                    else
                    {
                        MoveLinear(machinePath[pointIndex], speed);
                    }
                }

                return;
            }

            GCodeArcPlan arcPlan = BuildGCodeArcPlan(machinePath, plannedPath, options, speed);
            // With detailed comments on, an empty placeholder is reserved before the moves, so the
            // arc summary can be written above the lines it describes.
            int summaryIndex = options.IncludeDetailedComments ? lines.Count : -1;
            if (summaryIndex >= 0)
            {
                lines.Add(string.Empty);
            }

            int acceptedArcCount = 0;
            int replacedLinearPointCount = 0;
            foreach (GCodePathPrimitive primitive in arcPlan.Primitives)
            {
                if (!primitive.IsArc)
                {
                    EmitLinearRange(primitive.StartIndex, primitive.EndIndex, explicitPowerValue, speed, machinePath);
                    continue;
                }

                if (TryEmitArc(
                        machinePath[primitive.EndIndex],
                        primitive.Center,
                        primitive.Clockwise,
                        speed,
                        explicitPowerValue))
                {
                    acceptedArcCount++;
                    // Each accepted arc counts at least one replaced segment, even if its start
                    // and end indices are equal.
                    replacedLinearPointCount += Math.Max(1, primitive.EndIndex - primitive.StartIndex);
                    continue;
                }

                EmitLinearRange(primitive.StartIndex, primitive.EndIndex, explicitPowerValue, speed, machinePath);
            }

            if (summaryIndex >= 0)
            {
                if (acceptedArcCount > 0)
                {
                    string highSpeedMode = arcPlan.AutomaticHighSpeedRecognition
                        ? " | riconoscimento automatico alte velocita"
                        : string.Empty;
                    lines[summaryIndex] =
                        $"; G2/G3: {acceptedArcCount.ToString(CultureInfo.InvariantCulture)} archi sostituiscono " +
                        $"{replacedLinearPointCount.ToString(CultureInfo.InvariantCulture)} segmenti G1 | " +
                        $"tolleranza {Fmt(arcPlan.EffectiveToleranceMm)} mm{highSpeedMode}";
                }
                else
                {
                    // With no accepted arcs the placeholder is removed, so no empty line stays in
                    // the output.
                    lines.RemoveAt(summaryIndex);
                }
            }
        }

        /// <summary>
        /// Writes G1 moves to points startIndex+1 through endIndex inclusive. The start point is
        /// skipped because the head is already there at the end of the previous primitive.
        /// </summary>
        internal void EmitLinearRange(int startIndex, int endIndex, int? explicitPowerValue, double speed, IReadOnlyList<Point> machinePath)
        {
            for (int pointIndex = startIndex + 1; pointIndex <= endIndex; pointIndex++)
            {
                if (explicitPowerValue.HasValue)
                {
                    MoveLinearWithPower(machinePath[pointIndex], speed, explicitPowerValue.Value);
                }
                else
                {
                    MoveLinear(machinePath[pointIndex], speed);
                }
            }
        }
    }
}
