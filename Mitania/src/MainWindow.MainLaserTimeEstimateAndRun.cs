/*
 * Estimates how long a laser job will take and drives the main job's progress display.
 * EstimateMainLaserDurationDetailed works from the planned paths through a shared accumulator, in
 * engrave-then-cut order. BuildMainLaserRuntimeEstimateProfile parses the generated G-code, models
 * every X/Y move with junction speeds and a trapezoidal acceleration profile, and produces
 * cumulative seconds per line. BeginMainLaserRun and BeginManualLaserCommandWithoutProgress set
 * the shared _mainLaser* fields and the job buttons. UpdateMainLaserJobProgressUi reads those
 * fields while a run is active, and FinishMainLaserRun clears them. The remaining methods format
 * estimate text and check that the preview matches the job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Estimates the job from planned paths rather than from G-code. Every EmitLayerPasses call
        /// adds into the same estimate object and moves the accumulator's currentPosition, so
        /// travel between groups depends on the order of the calls below.
        /// </summary>
        private LaserJobTimeEstimate EstimateMainLaserDurationDetailed(LaserJobOptions options, LaserJobSummary summary)
        {
            // Returning Empty here keeps an empty job from picking up the fixed safety seconds and
            // overheads added at the end.
            if (summary.PlannedPaths.Count == 0)
                return LaserJobTimeEstimate.Empty;

            var estimate = new LaserJobTimeEstimate();
            // The head is assumed to start at the origin, so the first travel move is measured
            // from (0,0).
            var accumulator = new JobTimeEstimateAccumulator { owner = this, options = options, summary = summary, estimate = estimate, currentPosition = new Point(0, 0) };

            // All engrave-like paths are emitted first with their own pass count, before any cut
            // component.
            accumulator.EmitLayerPasses(
                summary.PlannedPaths.Where(path => IsEngraveLikeOperation(path.Operation)).ToList(),
                options.EngravePasses);

            List<List<LaserPlannedPath>> cutComponents = BuildCutExecutionComponents(summary.PlannedPaths);
            // CompleteLayerPass pools every component's paths into one internal group and one
            // outer group, so each group runs its passes across the whole job. The other strategy
            // finishes one component's internals and outer before moving to the next component.
            if (options.MultiPassStrategy == GCodeMultiPassStrategy.CompleteLayerPass)
            {
                // IsPrimaryOuter splits each component; CutInternalsFirst only decides which group
                // is emitted first.
                var internalPaths = cutComponents.SelectMany(component => component.Where(path => !path.IsPrimaryOuter)).ToList();
                var outerPaths = cutComponents.SelectMany(component => component.Where(path => path.IsPrimaryOuter)).ToList();
                if (options.CutInternalsFirst)
                {
                    accumulator.EmitLayerPasses(internalPaths, options.Passes);
                    accumulator.EmitLayerPasses(outerPaths, options.Passes);
                }
                else
                {
                    accumulator.EmitLayerPasses(outerPaths, options.Passes);
                    accumulator.EmitLayerPasses(internalPaths, options.Passes);
                }
            }
            else
            {
                foreach (var component in cutComponents)
                {
                    var internalPaths = component.Where(path => !path.IsPrimaryOuter).ToList();
                    var outerPaths = component.Where(path => path.IsPrimaryOuter).ToList();
                    if (options.CutInternalsFirst)
                    {
                        accumulator.EmitLayerPasses(internalPaths, options.Passes);
                        accumulator.EmitLayerPasses(outerPaths, options.Passes);
                    }
                    else
                    {
                        accumulator.EmitLayerPasses(outerPaths, options.Passes);
                        accumulator.EmitLayerPasses(internalPaths, options.Passes);
                    }
                }
            }

            // The home move is only added when a travel speed exists. The 0.001 mm threshold adds
            // nothing when the head is already at the origin. Example: ending at (30,40) gives 50
            // mm, which takes 50 / 3000 * 60 = 1 s at 3000 mm/min.
            if (options.ReturnHomeAtEnd && options.TravelSpeed > 0)
            {
                double homeDistance = (new Point(0, 0) - accumulator.currentPosition).Length;
                if (homeDistance > 0.001)
                {
                    estimate.TravelDistanceMm += homeDistance;
                    estimate.RapidMoveCount++;
                    estimate.TravelSeconds += homeDistance / options.TravelSpeed * 60;
                }
            }

            // Overheads are fixed fractions. Travel of 100 s and work of 500 s give 10 + 30 = 40
            // s. Serial overhead is capped at 180 s: 10,000 segments and 500 rapids give 120 + 15
            // = 135 s.
            estimate.MotionOverheadSeconds = estimate.TravelSeconds * 0.1 + estimate.WorkSeconds * 0.06;
            estimate.SerialOverheadSeconds = Math.Min(180, estimate.WorkSegmentCount * 0.012 + estimate.RapidMoveCount * 0.03);
            estimate.FixedSafetySeconds = 3;
            // The correction factor is only stored on the estimate; none of the second totals
            // above are scaled by it here.
            estimate.TimeCorrectionFactor = options.TimeEstimateCorrectionFactor;
            return estimate;
        }

        /// <summary>
        /// Times the G-code that will actually be sent. fallbackEstimate is returned as the
        /// detailed estimate when no line or no motion can be parsed. Indices of
        /// CumulativeLineSeconds refer to the filtered line list built below, not to raw text
        /// lines.
        /// </summary>
        private MainLaserRuntimeEstimateProfile BuildMainLaserRuntimeEstimateProfile(LaserJobOptions options, string generatedGCode, LaserJobTimeEstimate fallbackEstimate)
        {
            var lines = new List<string>();
            // Null G-code is read as empty, which leads to the fallback profile.
            using (var reader = new StringReader(generatedGCode ?? string.Empty))
            {
                string? rawLine;
                while ((rawLine = reader.ReadLine()) != null)
                {
                    string line = rawLine.Trim();
                    // Skipped blank and ';' lines get no slot in lineSeconds and add no characters
                    // to the serial time.
                    if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                        continue;
                    // Only whole-line parenthesised comments are dropped here; inline comments are
                    // stripped later, after their characters have been counted.
                    if (line.StartsWith("(", StringComparison.Ordinal) && line.EndsWith(")", StringComparison.Ordinal))
                        continue;
                    lines.Add(line);
                }
            }

            if (lines.Count == 0)
            {
                return new MainLaserRuntimeEstimateProfile
                {
                    DetailedEstimate = fallbackEstimate,
                    CumulativeLineSeconds = Array.Empty<double>(),
                    TotalLineSeconds = 0
                };
            }

            var estimate = new LaserJobTimeEstimate { TimeCorrectionFactor = options.TimeEstimateCorrectionFactor };
            var motions = new List<MainLaserEstimatedMotion>();
            var lineSeconds = new double[lines.Count];
            bool absolute = true;
            double unitScale = 1;
            var position = new Point(0, 0);
            // Until the first usable F word, work moves use WorkSpeed, with a floor of 1 mm/min.
            double feedMmPerMinute = Math.Max(1, options.WorkSpeed);
            // 0 = none, 1 = rapid, 2 = linear, 3 = clockwise arc, 4 = counter-clockwise arc
            int motionMode = 0;
            int nonMotionLineCount = 0;
            int laserSwitchCount = 0;
            int transmittedCharacters = 0;

            // A code counts whether it opens the command or appears later in it.
            static bool HasCommand(string command, string code) =>
                StartsWithGCodeCommand(command, code) || ContainsGCodeCommand(command, code);

            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                string sourceLine = lines[lineIndex];
                // The +1 counts the line terminator in the characters sent over the serial link.
                transmittedCharacters += sourceLine.Length + 1;
                string command = StripGCodeComment(sourceLine).Trim().ToUpperInvariant();
                if (command.Length == 0)
                    continue;

                bool inches = HasCommand(command, "G20");
                bool millimetres = HasCommand(command, "G21");
                if (inches)
                    unitScale = 25.4;
                else if (millimetres)
                    unitScale = 1;

                // G91 is checked after G90, so a line carrying both leaves relative mode on.
                if (HasCommand(command, "G90"))
                    absolute = true;
                if (HasCommand(command, "G91"))
                    absolute = false;

                // Feed is modal and scaled by the current unit: F10 under G20 becomes 254 mm/min.
                // Rapids ignore it and use TravelSpeed.
                if (TryReadGCodeWord(command, 'F', out double feed) && double.IsFinite(feed) && feed > 0)
                    feedMmPerMinute = feed * unitScale;

                // When several motion codes appear, rapid beats linear, linear beats clockwise and
                // clockwise beats counter-clockwise. The mode persists, so a later line with only
                // X/Y continues the last motion type.
                bool rapid = HasCommand(command, "G0") || HasCommand(command, "G00");
                bool linear = HasCommand(command, "G1") || HasCommand(command, "G01");
                bool clockwiseArc = HasCommand(command, "G2") || HasCommand(command, "G02");
                bool counterClockwiseArc = HasCommand(command, "G3") || HasCommand(command, "G03");
                if (rapid)
                    motionMode = 1;
                else if (linear)
                    motionMode = 2;
                else if (clockwiseArc)
                    motionMode = 3;
                else if (counterClockwiseArc)
                    motionMode = 4;

                // P is preferred over S, and the value is added as seconds to both this line and
                // DwellSeconds. A dwell line without X/Y is still counted as non-motion below.
                if (HasCommand(command, "G4") || HasCommand(command, "G04"))
                {
                    double dwellSeconds = 0;
                    if (TryReadGCodeWord(command, 'P', out double dwellP) && double.IsFinite(dwellP) && dwellP > 0)
                        dwellSeconds = dwellP;
                    else if (TryReadGCodeWord(command, 'S', out double dwellS) && double.IsFinite(dwellS) && dwellS > 0)
                        dwellSeconds = dwellS;

                    if (dwellSeconds > 0)
                    {
                        estimate.DwellSeconds += dwellSeconds;
                        lineSeconds[lineIndex] += dwellSeconds;
                    }
                }

                // Each line with M3, M4 or M5 counts as one laser switch, costed later at 15 ms.
                if (ContainsGCodeCommand(command, "M3") || ContainsGCodeCommand(command, "M03")
                    || ContainsGCodeCommand(command, "M4") || ContainsGCodeCommand(command, "M04")
                    || ContainsGCodeCommand(command, "M5") || ContainsGCodeCommand(command, "M05"))
                {
                    laserSwitchCount++;
                }

                bool hasX = TryReadGCodeWord(command, 'X', out double wordX);
                bool hasY = TryReadGCodeWord(command, 'Y', out double wordY);
                // Only X and Y are read. A line with no active motion mode, or with neither word,
                // counts as non-motion and contributes nothing except any dwell.
                if (motionMode == 0 || (!hasX && !hasY))
                {
                    nonMotionLineCount++;
                    continue;
                }

                // In absolute mode a missing axis keeps its current coordinate. In relative mode a
                // missing axis moves by 0: from (10,5), "X2" under G91 reaches (12,5).
                double x = hasX ? wordX * unitScale : 0;
                double y = hasY ? wordY * unitScale : 0;
                Point target = absolute
                    ? new Point(hasX ? x : position.X, hasY ? y : position.Y)
                    : new Point(position.X + x, position.Y + y);
                bool isRapid = motionMode == 1;

                double lengthMm;
                double startDirectionX, startDirectionY, endDirectionX, endDirectionY;
                // An arc with I/J is measured as radius times sweep. Its start and end tangents
                // are the radius vectors rotated a quarter turn: (y,-x) for clockwise and (-y,x)
                // for counter-clockwise. A counter-clockwise start radius of (1,0) gives tangent
                // (0,1).
                if (motionMode == 3 || motionMode == 4)
                {
                    bool hasI = TryReadGCodeWord(command, 'I', out double wordI);
                    bool hasJ = TryReadGCodeWord(command, 'J', out double wordJ);
                    double offsetI = hasI ? wordI * unitScale : 0;
                    double offsetJ = hasJ ? wordJ * unitScale : 0;
                    bool clockwise = motionMode == 3;
                    if ((hasI || hasJ) && TryDescribeGCodeArc(position, target, offsetI, offsetJ, clockwise, out Point center, out double radius, out double sweep))
                    {
                        lengthMm = radius * sweep;
                        Vector startRadius = position - center;
                        Vector endRadius = target - center;
                        Vector startTangent = clockwise ? new Vector(startRadius.Y, -startRadius.X) : new Vector(-startRadius.Y, startRadius.X);
                        Vector endTangent = clockwise ? new Vector(endRadius.Y, -endRadius.X) : new Vector(-endRadius.Y, endRadius.X);
                        NormalizeEstimateDirection(startTangent, out startDirectionX, out startDirectionY);
                        NormalizeEstimateDirection(endTangent, out endDirectionX, out endDirectionY);
                    }
                    else
                    {
                        Vector chord = target - position;
                        lengthMm = chord.Length;
                        NormalizeEstimateDirection(chord, out startDirectionX, out startDirectionY);
                        endDirectionX = startDirectionX;
                        endDirectionY = startDirectionY;
                    }
                }
                else
                {
                    Vector segment = target - position;
                    lengthMm = segment.Length;
                    NormalizeEstimateDirection(segment, out startDirectionX, out startDirectionY);
                    endDirectionX = startDirectionX;
                    endDirectionY = startDirectionY;
                }

                // Position advances even when the move is too short to record, so later relative
                // moves still start from the right place.
                position = target;
                // Moves of 1e-6 mm or less produce no motion entry and no time.
                if (!double.IsFinite(lengthMm) || lengthMm <= 1e-06)
                    continue;

                // Both speeds are floored at 1 mm/min, so the per-second speed stored below is
                // always positive.
                double speedMmPerMinute = isRapid ? Math.Max(1, options.TravelSpeed) : Math.Max(1, feedMmPerMinute);
                motions.Add(new MainLaserEstimatedMotion
                {
                    LineIndex = lineIndex,
                    LengthMm = lengthMm,
                    SpeedMmPerSecond = speedMmPerMinute / 60,
                    IsRapid = isRapid,
                    StartDirectionX = startDirectionX,
                    StartDirectionY = startDirectionY,
                    EndDirectionX = endDirectionX,
                    EndDirectionY = endDirectionY
                });

                if (isRapid)
                {
                    estimate.TravelDistanceMm += lengthMm;
                    estimate.RapidMoveCount++;
                }
                else
                {
                    estimate.EngraveDistanceMm += lengthMm;
                    estimate.WorkSegmentCount++;
                }
            }

            // Without motions, the detailed estimate falls back, but line seconds still carry any
            // dwells, with the per-line floor applied.
            if (motions.Count == 0)
            {
                return new MainLaserRuntimeEstimateProfile
                {
                    DetailedEstimate = fallbackEstimate,
                    CumulativeLineSeconds = BuildCumulativeLineSeconds(lineSeconds),
                    TotalLineSeconds = lineSeconds.Sum()
                };
            }

            // Junction speeds between consecutive motions, limited by direction change and acceleration.
            var junctionSpeeds = new double[motions.Count + 1];
            // Both ends are pinned at zero, so the job starts and ends at rest.
            junctionSpeeds[0] = 0;
            junctionSpeeds[junctionSpeeds.Length - 1] = 0;
            for (int index = 1; index < motions.Count; index++)
            {
                var previous = motions[index - 1];
                var current = motions[index];
                // Switching between rapid and work motion forces a full stop at that junction.
                if (previous.IsRapid != current.IsRapid)
                {
                    junctionSpeeds[index] = 0;
                    continue;
                }

                // Alignment is ((dot+1)/2)². A straight continuation gives 1, a right angle gives
                // 0.25 and a reversal gives 0. Example: 50 mm/s followed by 30 mm/s at 90° gives
                // 30 * 0.25 = 7.5 mm/s. A (0,0) direction gives dot 0, and therefore 0.25.
                double dot = Math.Clamp(previous.EndDirectionX * current.StartDirectionX + previous.EndDirectionY * current.StartDirectionY, -1, 1);
                double alignment = Math.Pow(Math.Clamp((dot + 1) * 0.5, 0, 1), 2);
                junctionSpeeds[index] = Math.Min(previous.SpeedMmPerSecond, current.SpeedMmPerSecond) * alignment;
            }

            // The forward pass caps each exit speed at what acceleration can reach over the
            // motion, using v² = v0² + 2aL with a = 500, hence 1000 * L. From rest over 2 mm this
            // gives √2000 ≈ 44.7 mm/s.
            for (int index = 0; index < motions.Count; index++)
            {
                double reachable = Math.Sqrt(Math.Max(0, junctionSpeeds[index] * junctionSpeeds[index] + 1000 * motions[index].LengthMm));
                junctionSpeeds[index + 1] = Math.Min(junctionSpeeds[index + 1], reachable);
            }

            // The backward pass caps each entry speed so the motion can still slow to its exit
            // speed. Without it, a short move before a sharp corner or the final stop could keep
            // an entry speed it cannot brake from.
            for (int index = motions.Count - 1; index >= 0; index--)
            {
                double reachable = Math.Sqrt(Math.Max(0, junctionSpeeds[index + 1] * junctionSpeeds[index + 1] + 1000 * motions[index].LengthMm));
                junctionSpeeds[index] = Math.Min(junctionSpeeds[index], reachable);
            }

            for (int index = 0; index < motions.Count; index++)
            {
                var motion = motions[index];
                // The 500 mm/s² acceleration here must stay consistent with the 1000 (2 × 500)
                // factor in both junction passes.
                double seconds = EstimateAcceleratedMotionSeconds(motion.LengthMm, motion.SpeedMmPerSecond, junctionSpeeds[index], junctionSpeeds[index + 1], 500);
                motion.EstimatedSeconds = seconds;
                lineSeconds[motion.LineIndex] += seconds;
                if (motion.IsRapid)
                    estimate.TravelSeconds += seconds;
                else
                    estimate.WorkSeconds += seconds;
            }

            // Each non-motion line costs 1.5 ms, capped at 8 s, a cap first reached at 5,334
            // lines.
            estimate.StopStartSeconds = laserSwitchCount * 0.015;
            estimate.MotionOverheadSeconds = Math.Min(8, nonMotionLineCount * 0.0015);

            // Serial time is only modelled for serial connections. The connection's own baud rate
            // is preferred over options.BaudRate, and at least 9600 is assumed.
            double baudRate = options.Connection.Kind == GrblConnectionKind.Serial
                ? Math.Max(9600, (double)(options.Connection.BaudRate > 0 ? options.Connection.BaudRate : options.BaudRate))
                : 0;
            // Each character is costed as 10 bits: 120,000 characters at 115200 baud take about
            // 10.4 s. Only the part exceeding motion time is added, since sending overlaps with
            // moving.
            double serialSeconds = baudRate > 0 ? transmittedCharacters * 10.0 / baudRate : 0;
            double motionSeconds = estimate.TravelSeconds + estimate.WorkSeconds + estimate.DwellSeconds + estimate.StopStartSeconds + estimate.MotionOverheadSeconds;
            estimate.SerialOverheadSeconds = Math.Max(0, serialSeconds - motionSeconds);
            estimate.FixedSafetySeconds = 1.5;
            estimate.ExecutedPathCount = motions.Count;

            // The total is the last cumulative value. It includes per-line floors, dwells and
            // motion seconds, but not the overhead fields set above.
            double[] cumulativeSeconds = BuildCumulativeLineSeconds(lineSeconds);
            double totalSeconds = cumulativeSeconds.Length != 0 ? cumulativeSeconds[cumulativeSeconds.Length - 1] : 0;
            return new MainLaserRuntimeEstimateProfile
            {
                DetailedEstimate = estimate,
                CumulativeLineSeconds = cumulativeSeconds,
                TotalLineSeconds = totalSeconds
            };
        }

        /// <summary>
        /// Builds a running sum where each line counts for at least 0.5 ms, so the result strictly
        /// increases. Example: [0, 2, 0] gives [0.0005, 2.0005, 2.001].
        /// </summary>
        private static double[] BuildCumulativeLineSeconds(double[] lineSeconds)
        {
            if (lineSeconds.Length == 0)
                return Array.Empty<double>();

            var cumulative = new double[lineSeconds.Length];
            double total = 0;
            for (int index = 0; index < lineSeconds.Length; index++)
            {
                total += Math.Max(0.0005, lineSeconds[index]);
                cumulative[index] = total;
            }
            return cumulative;
        }

        /// <summary>
        /// Lengths that are non-finite or at most 1e-7 give (0,0), which the junction pass then
        /// treats as a dot product of 0.
        /// </summary>
        private static void NormalizeEstimateDirection(Vector direction, out double x, out double y)
        {
            double length = direction.Length;
            if (!double.IsFinite(length) || length <= 1e-07)
            {
                x = 0;
                y = 0;
                return;
            }
            x = direction.X / length;
            y = direction.Y / length;
        }

        /// <summary>
        /// Times a trapezoidal profile. The peak follows from requiring the acceleration and
        /// deceleration distances to sum to the length. Example: 10 mm, 50 mm/s maximum, rest to
        /// rest, a = 500: peak² = 5000 is above the limit, so the peak is 50. That gives 2.5 mm
        /// accelerating, 2.5 mm decelerating and 5 mm cruising, for 0.1 + 0.1 + 0.1 = 0.3 s.
        /// </summary>
        private static double EstimateAcceleratedMotionSeconds(double lengthMm, double maximumSpeedMmPerSecond, double entrySpeedMmPerSecond, double exitSpeedMmPerSecond, double accelerationMmPerSecondSquared)
        {
            if (!double.IsFinite(lengthMm) || lengthMm <= 0 || !double.IsFinite(maximumSpeedMmPerSecond) || maximumSpeedMmPerSecond <= 0)
                return 0;

            double acceleration = Math.Max(1, accelerationMmPerSecondSquared);
            double maximumSpeed = Math.Max(0.001, maximumSpeedMmPerSecond);
            double entrySpeed = Math.Clamp(entrySpeedMmPerSecond, 0, maximumSpeed);
            double exitSpeed = Math.Clamp(exitSpeedMmPerSecond, 0, maximumSpeed);
            double peakSpeedSquared = Math.Max(0, acceleration * lengthMm + (entrySpeed * entrySpeed + exitSpeed * exitSpeed) * 0.5);
            double peakSpeed = Math.Min(maximumSpeed, Math.Sqrt(peakSpeedSquared));
            // Raising the peak to the faster end speed keeps the acceleration and deceleration
            // times from going negative when a short move cannot connect its end speeds.
            peakSpeed = Math.Max(peakSpeed, Math.Max(entrySpeed, exitSpeed));
            double accelerationDistance = Math.Max(0, (peakSpeed * peakSpeed - entrySpeed * entrySpeed) / (2 * acceleration));
            double decelerationDistance = Math.Max(0, (peakSpeed * peakSpeed - exitSpeed * exitSpeed) / (2 * acceleration));
            double cruiseDistance = Math.Max(0, lengthMm - accelerationDistance - decelerationDistance);
            double accelerationSeconds = Math.Max(0, (peakSpeed - entrySpeed) / acceleration);
            double decelerationSeconds = Math.Max(0, (peakSpeed - exitSpeed) / acceleration);
            double cruiseSeconds = cruiseDistance > 0 ? cruiseDistance / Math.Max(0.001, peakSpeed) : 0;
            return accelerationSeconds + cruiseSeconds + decelerationSeconds;
        }

        /// <summary>
        /// Shows "--" when no executed path is recorded. Overhead combines motion, serial,
        /// stop/start, dwell and safety seconds. The correction suffix appears only when the factor
        /// differs from 1 by more than 0.001. The T/I/G0 distances are cut, engrave and travel.
        /// </summary>
        private static string FormatLaserTimeEstimateLine(LaserJobTimeEstimate estimate)
        {
            if (estimate.ExecutedPathCount == 0)
                return "Stima dettagliata: --";

            double overheadSeconds = estimate.MotionOverheadSeconds + estimate.SerialOverheadSeconds + estimate.StopStartSeconds + estimate.DwellSeconds + estimate.FixedSafetySeconds;
            string correction = Math.Abs(estimate.TimeCorrectionFactor - 1) > 0.001
                ? " | correzione tempo x" + estimate.TimeCorrectionFactor.ToString("0.###", CultureInfo.InvariantCulture)
                : string.Empty;
            return "Stima dettagliata: tot " + FormatMainLaserTime(estimate.TotalTime)
                + " | lavoro " + FormatMainLaserTime(TimeSpan.FromSeconds(estimate.WorkSeconds))
                + " | rapidi " + FormatMainLaserTime(TimeSpan.FromSeconds(estimate.TravelSeconds))
                + " | overhead " + FormatMainLaserTime(TimeSpan.FromSeconds(overheadSeconds))
                + " | distanze T/I/G0 " + Fmt(estimate.CutDistanceMm) + "/" + Fmt(estimate.EngraveDistanceMm) + "/" + Fmt(estimate.TravelDistanceMm) + " mm"
                + correction;
        }

        private static string FormatMainLaserTime(TimeSpan time)
        {
            // The hh specifier shows only the TimeSpan hours component (0–23), so whole days are
            // not displayed.
            return time.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts a job state with no timing: the start time stays null, so
        /// UpdateMainLaserJobProgressUi returns early and the bar stays at 0. Only Stop is enabled.
        /// </summary>
        private void BeginManualLaserCommandWithoutProgress(string label)
        {
            _mainLaserStopRequested = false;
            _mainLaserJobRunning = true;
            _mainLaserJobStartedAt = null;
            _mainLaserJobEstimate = TimeSpan.Zero;
            _mainLaserAdaptiveEstimate = TimeSpan.Zero;
            _mainLaserRuntimeEstimateProfile = null;
            _mainLaserJobTimer.Stop();
            MainJobProgressBar.Value = 0;
            MainJobPhaseTextBlock.Text = Loc.T(label);
            if (MainJobTimeTextBlock != null)
                MainJobTimeTextBlock.Text = Loc.T("Tempo: -- | Stima: --");

            MainJobStartButton.IsEnabled = false;
            MainJobFrameButton.IsEnabled = false;
            MainJobStopButton.IsEnabled = true;
            if (MainJobPauseButton != null)
            {
                MainJobPauseButton.IsEnabled = false;
                MainJobPauseButton.Content = Loc.T("Ⅱ Pausa");
            }
            UpdateLaserRecoveryButtonState();
        }

        /// <summary>
        /// Pause bookkeeping and confirmed progress are reset before the run is marked active. The
        /// optional profile is stored for use while the run is in progress.
        /// </summary>
        private void BeginMainLaserRun(TimeSpan estimate, string label, bool allowPause = false, MainLaserRuntimeEstimateProfile? runtimeEstimateProfile = null)
        {
            _mainLaserStopRequested = false;
            _mainLaserPauseRequested = false;
            _mainLaserPaused = false;
            _mainLaserPauseStartedAt = null;
            _mainLaserAccumulatedPause = TimeSpan.Zero;
            _mainLaserConfirmedProgressPercent = 0;
            _mainLaserRuntimeEstimateProfile = runtimeEstimateProfile;
            _mainLaserJobRunning = true;
            _mainLaserJobStartedAt = DateTime.Now;
            // A non-positive estimate becomes 1 s, so progress always has a positive denominator.
            // The adaptive estimate starts equal to it.
            _mainLaserJobEstimate = estimate > TimeSpan.Zero ? estimate : TimeSpan.FromSeconds(1);
            _mainLaserAdaptiveEstimate = _mainLaserJobEstimate;
            MainJobPhaseTextBlock.Text = label;
            MainJobProgressBar.Value = 0;
            if (MainJobTimeTextBlock != null)
                MainJobTimeTextBlock.Text = Loc.F("Dynamic.035", $"Tempo: 00:00:00 | Stima: {FormatMainLaserTime(_mainLaserJobEstimate)}");

            MainJobStartButton.IsEnabled = false;
            MainJobFrameButton.IsEnabled = false;
            // In manual command mode the frame guide controls are left as they are.
            if (MainJobFrameGuideLaserCheckBox != null && !_manualLaserCommandModeActive)
                MainJobFrameGuideLaserCheckBox.IsEnabled = false;
            if (MainJobFrameGuideLaserPowerTextBox != null && !_manualLaserCommandModeActive)
                MainJobFrameGuideLaserPowerTextBox.IsEnabled = false;
            MainJobStopButton.IsEnabled = true;
            if (MainJobPauseButton != null)
            {
                MainJobPauseButton.IsEnabled = allowPause;
                MainJobPauseButton.Content = Loc.T("Ⅱ Pausa");
            }
            // The timer starts only after all run state and controls are set.
            _mainLaserJobTimer.Start();
            UpdateLaserRecoveryButtonState();
        }

        private void FinishMainLaserRun(string label)
        {
            // Elapsed time is captured before any run state is reset.
            TimeSpan elapsed = GetMainLaserEffectiveElapsed();
            _mainLaserJobRunning = false;
            _mainLaserStopRequested = false;
            _mainLaserPauseRequested = false;
            _mainLaserPaused = false;
            _mainLaserPauseStartedAt = null;
            _mainLaserAccumulatedPause = TimeSpan.Zero;
            _mainLaserConfirmedProgressPercent = 0;
            _mainLaserJobTimer.Stop();
            MainJobProgressBar.Value = 0;
            MainJobPhaseTextBlock.Text = label;
            if (MainJobTimeTextBlock != null)
            {
                // The final text shows the adaptive estimate when one was in use, so an estimate
                // extended during the run stays visible after it ends.
                TimeSpan shownEstimate = _mainLaserAdaptiveEstimate > TimeSpan.Zero ? _mainLaserAdaptiveEstimate : _mainLaserJobEstimate;
                MainJobTimeTextBlock.Text = Loc.F("Dynamic.040", $"Tempo: {FormatMainLaserTime(elapsed)} | Stima: {FormatMainLaserTime(shownEstimate)}");
            }

            MainJobStartButton.IsEnabled = true;
            MainJobFrameButton.IsEnabled = true;
            // Frame guide controls come back only for non-CO2 machines, and only when no guide
            // laser toggle is in progress.
            if (MainJobFrameGuideLaserCheckBox != null && !_mainFrameGuideLaserToggleBusy)
                MainJobFrameGuideLaserCheckBox.IsEnabled = !IsCurrentMachineCo2;
            if (MainJobFrameGuideLaserPowerTextBox != null && !_mainFrameGuideLaserToggleBusy)
                MainJobFrameGuideLaserPowerTextBox.IsEnabled = !IsCurrentMachineCo2;
            MainJobStopButton.IsEnabled = false;
            if (MainJobPauseButton != null)
            {
                MainJobPauseButton.IsEnabled = false;
                MainJobPauseButton.Content = Loc.T("Ⅱ Pausa");
            }
            // Profile and adaptive estimate are cleared after the final text has used them.
            _mainLaserRuntimeEstimateProfile = null;
            _mainLaserAdaptiveEstimate = TimeSpan.Zero;
            UpdateLaserRecoveryButtonState();
        }

        private void UpdateMainLaserJobProgressUi()
        {
            if (!_mainLaserJobRunning || !_mainLaserJobStartedAt.HasValue)
                return;

            TimeSpan elapsed = GetMainLaserEffectiveElapsed();
            TimeSpan currentEstimate = _mainLaserAdaptiveEstimate > TimeSpan.Zero ? _mainLaserAdaptiveEstimate : _mainLaserJobEstimate;
            // Once an unpaused run reaches 98.5% of the current estimate, the estimate becomes
            // elapsed plus 2% of the original, bounded to 5–90 s. Example: original 600 s, elapsed
            // 592 s (over 591) gives 592 + 12 = 604 s.
            if (!_mainLaserPaused && elapsed.TotalSeconds > 0 && currentEstimate.TotalSeconds > 0 && elapsed.TotalSeconds >= currentEstimate.TotalSeconds * 0.985)
            {
                // Running past the estimate: extend it so the bar never reaches 100% early.
                double extensionSeconds = Math.Clamp(_mainLaserJobEstimate.TotalSeconds * 0.02, 5, 90);
                double extendedSeconds = elapsed.TotalSeconds + extensionSeconds;
                if (extendedSeconds > currentEstimate.TotalSeconds)
                {
                    _mainLaserAdaptiveEstimate = TimeSpan.FromSeconds(extendedSeconds);
                    currentEstimate = _mainLaserAdaptiveEstimate;
                }
            }

            // Time-based progress stops at 99%. Confirmed progress counts up to 99.5%, and the bar
            // keeps its current value if it is higher, so it never moves backwards here.
            double timeProgress = Math.Clamp(elapsed.TotalSeconds / Math.Max(1, currentEstimate.TotalSeconds), 0, 0.99) * 100;
            double targetProgress = Math.Max(timeProgress, Math.Clamp(_mainLaserConfirmedProgressPercent, 0, 99.5));
            double progress = Math.Max(Math.Clamp(MainJobProgressBar.Value, 0, 99.5), targetProgress);
            MainJobProgressBar.Value = progress;
            MainJobPhaseTextBlock.Text = _mainLaserPaused
                ? Loc.F("Dynamic.041", $"Lavorazione in pausa {progress:0}%")
                : Loc.F("Dynamic.042", $"Lavorazione in corso {progress:0}%");

            if (MainJobTimeTextBlock != null)
            {
                // Remaining time is shown as zero rather than negative.
                TimeSpan remaining = currentEstimate - elapsed;
                if (remaining < TimeSpan.Zero)
                    remaining = TimeSpan.Zero;
                MainJobTimeTextBlock.Text = Loc.F("Dynamic.043", $"Tempo: {FormatMainLaserTime(elapsed)} | Resta: {FormatMainLaserTime(remaining)} | Stima: {FormatMainLaserTime(currentEstimate)}");
            }
        }

        /// <summary>
        /// The check only runs when the preview is shown. Otherwise it passes with an empty
        /// warning.
        /// </summary>
        private bool ValidateLaserPreviewAgainstCurrentJob(LaserJobSummary summary, out string warning)
        {
            warning = string.Empty;
            if (MainJobShowLaserPreviewCheckBox?.IsChecked != true)
                return true;

            WorkspaceLaserPreviewSnapshot snapshot = BuildWorkspaceLaserPreviewSnapshot(true, summary);
            // The preview must report itself synchronized and have been built from the same number
            // of planned paths as the job.
            if (snapshot.IsSynchronized && snapshot.SourcePlannedPathCount == summary.PlannedPaths.Count)
                return true;

            warning = "L'anteprima percorsi non è allineata al job che stai per inviare. Aggiorna il pannello lavorazione e ricontrolla il canvas prima di avviare il laser.\n\n"
                + $"Job: {summary.PlannedPaths.Count} percorsi | Preview: {snapshot.PreviewWorkPathCount} percorsi | Saltati: {snapshot.SkippedPathCount}";
            return false;
        }

        /// <summary>
        /// Any preview option change refreshes the diagnostics and queues a workspace redraw.
        /// </summary>
        private void MainJobLaserPreviewOptionsChanged(object sender, RoutedEventArgs e)
        {
            RefreshLaserPreviewDiagnostics(null);
            QueueSkiaWorkspaceRenderRefresh();
        }
    }
}
