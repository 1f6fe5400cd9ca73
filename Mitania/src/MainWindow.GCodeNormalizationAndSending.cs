/*
 * Builds the Italian pre-start report for a laser job from the job summary, options, preflight
 * result and time estimate, listing effective speeds and pass counts as single values or ranges.
 * It normalizes generated G-code in one pass, tracking G90/G91 mode and the current XY point to
 * drop zero-length rapids and repeated M5 lines. Machine paths are simplified by removing
 * near-duplicate points and then applying Douglas–Peucker, with a tolerance chosen per operation
 * and speed. It also builds the frame-tracing program, passes send requests on to the shared
 * streaming routine, and sends an emergency stop that differs for network and serial links.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The values go through GetDistinctSortedEffectiveValues first, so non-finite entries are
        /// dropped and near-equal ones merge. For example, {1200, 800, 1200.0000001} becomes {800,
        /// 1200} and prints as a range from the 800 value to the 1200 value.
        /// </summary>
        private static string FormatEffectiveSpeedRange(IEnumerable<double> sourceValues, string speedUnitMode)
        {
            List<double> values = GetDistinctSortedEffectiveValues(sourceValues);
            if (values.Count == 0)
            {
                // An empty input, or one holding only NaN or infinity, prints as a dash.
                return "-";
            }

            if (values.Count == 1)
            {
                return FormatSpeedForUnitWithFeed(values[0], speedUnitMode);
            }

            return $"variabile da {FormatSpeedForUnitWithFeed(values[0], speedUnitMode)} a {FormatSpeedForUnitWithFeed(values[^1], speedUnitMode)}";
        }

        /// <summary>
        /// Values below 1 are raised to 1 before the distinct step. For example, {0, 1, 3} becomes
        /// {1, 3} and prints "variabili (1, 3)".
        /// </summary>
        private static string FormatEffectivePassRange(IEnumerable<int> sourceValues)
        {
            List<int> values = sourceValues
                .Select(value => Math.Max(1, value))
                .Distinct()
                .OrderBy(value => value)
                .ToList();

            if (values.Count == 0)
            {
                return "-";
            }

            if (values.Count == 1)
            {
                return values[0].ToString(CultureInfo.InvariantCulture);
            }

            // Up to six distinct counts are listed in full. Seven or more collapse to the smallest
            // and largest.
            if (values.Count <= 6)
            {
                return $"variabili ({string.Join(", ", values)})";
            }

            return $"variabili da {values[0]} a {values[^1]}";
        }

        /// <summary>
        /// Rounding to six decimals makes floating-point noise from speed conversions count as one
        /// value in Distinct.
        /// </summary>
        private static List<double> GetDistinctSortedEffectiveValues(IEnumerable<double> sourceValues)
        {
            return sourceValues
                .Where(double.IsFinite)
                .Select(value => Math.Round(value, 6))
                .Distinct()
                .OrderBy(value => value)
                .ToList();
        }

        /// <summary>
        /// The verdict line gives errors priority over warnings. A job with both is reported as
        /// blocked.
        /// </summary>
        private static string FormatFinalLaserStartValidationReport(
            LaserJobSummary summary,
            LaserJobOptions options,
            LaserSafetyPreflightReport preflight,
            LaserJobTimeEstimate estimate)
        {
            List<LaserPlannedPath> cutPaths = summary.PlannedPaths.Where(path => path.Operation == OperationKind.Cut).ToList();
            // Engrave-like paths are chosen with IsEngraveLikeOperation and cut paths by exact Cut
            // kind. Guide paths are only counted and never get a parameters line.
            List<LaserPlannedPath> engravePaths = summary.PlannedPaths.Where(path => IsEngraveLikeOperation(path.Operation)).ToList();
            int cutCount = cutPaths.Count;
            int engraveCount = engravePaths.Count;
            int guideCount = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Guide);
            var builder = new StringBuilder();

            if (preflight.HasErrors)
            {
                builder.AppendLine("ESITO: BLOCCATO. Il lavoro NON verra inviato al laser.");
            }
            else if (preflight.HasWarnings)
            {
                builder.AppendLine("ESITO: WARNING. Controlla bene prima di continuare.");
            }
            else
            {
                builder.AppendLine("ESITO: OK. Nessun errore bloccante rilevato.");
            }

            builder.AppendLine();
            builder.AppendLine($"Collegamento: {GetLaserConnectionDisplayName(options)}");
            builder.AppendLine($"Area macchina: {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm");
            builder.AppendLine($"Posizione lavoro: {GetLaserJobPlacementDescription(options)}");
            // The envelope line is left out when preflight produced empty machine bounds.
            if (!preflight.MachineBounds.IsEmpty)
            {
                builder.AppendLine($"Ingombro lavoro: X{Fmt(preflight.MachineBounds.Left)}-{Fmt(preflight.MachineBounds.Right)} Y{Fmt(preflight.MachineBounds.Top)}-{Fmt(preflight.MachineBounds.Bottom)} mm");
            }

            builder.AppendLine($"Percorsi: taglio {cutCount}, incisione {engraveCount}, guida {guideCount}, segmenti {summary.TotalSegments}");

            if (cutPaths.Count > 0)
            {
                builder.AppendLine($"Parametri taglio effettivi: {FormatEffectiveLaserOperationParameters(cutPaths, options, engraveLikeOperation: false)}");
            }

            if (engravePaths.Count > 0)
            {
                builder.AppendLine($"Parametri incisione effettivi: {FormatEffectiveLaserOperationParameters(engravePaths, options, engraveLikeOperation: true)}");
            }

            builder.AppendLine($"Rapidi G0: {FormatRapidG0SpeedForReport(options.TravelSpeed, options.SpeedUnitMode)}");
            builder.AppendLine($"Air assist: {(options.EnableAirAssist ? "ON" : "OFF")} | Ritorno origine lavoro: {(options.ReturnHomeAtEnd ? "ON" : "OFF")}");
            // The overhead figure is the sum of motion, serial, stop/start, dwell and fixed safety
            // seconds, each shown separately from work and rapid time.
            builder.AppendLine($"Stima: {FormatMainLaserTime(estimate.TotalTime)} (lavoro {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.WorkSeconds))}, rapidi {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.TravelSeconds))}, overhead {FormatMainLaserTime(TimeSpan.FromSeconds(estimate.MotionOverheadSeconds + estimate.SerialOverheadSeconds + estimate.StopStartSeconds + estimate.DwellSeconds + estimate.FixedSafetySeconds))})");
            builder.AppendLine();
            // The preflight summary is added without details. The full error and warning texts
            // follow from AppendFinalValidationMessages.
            builder.AppendLine(FormatLaserPreflightReport(preflight, includeDetails: false));
            AppendFinalValidationMessages(builder, "ERRORI BLOCCANTI", preflight.Errors);
            AppendFinalValidationMessages(builder, "WARNING", preflight.Warnings);
            builder.AppendLine();
            // The confirmation question only appears when there are no blocking errors.
            builder.AppendLine(preflight.HasErrors ? "Correggi gli errori prima di avviare il lavoro." : "Confermi l'invio del lavoro al laser?");
            return builder.ToString();
        }

        private static void AppendFinalValidationMessages(StringBuilder builder, string title, IReadOnlyList<string> messages)
        {
            // An empty list adds nothing, not even its title.
            if (messages.Count == 0)
            {
                return;
            }

            builder.AppendLine();
            builder.AppendLine(title + ":");
            // At most 12 messages are listed. The rest are summarized with their
            // count.
            int shown = Math.Min(messages.Count, 12);
            for (int i = 0; i < shown; i++)
            {
                builder.AppendLine($"- {messages[i]}");
            }

            // For example, 15 messages print 12 lines and then "altri 3 messaggi".
            if (messages.Count > shown)
            {
                builder.AppendLine($"- ... altri {messages.Count - shown} messaggi nel log/preflight.");
            }
        }

        /// <summary>
        /// Blank and ';' comment lines are copied unchanged and leave lastLineWasLaserOff as it is,
        /// so "M5", a comment, then "M5" keeps only the first M5. Every kept line keeps its
        /// original spacing except M5, which is rewritten as "M5".
        /// </summary>
        private static List<string> NormalizeGeneratedGCodeLines(IEnumerable<string> sourceLines)
        {
            var normalized = new List<string>();
            bool lastLineWasLaserOff = false;
            bool redundantOffRemovalEnabled = true;
            bool absoluteCoordinates = true;
            // Tracking starts at (0,0). In absolute mode, a leading rapid to X0 Y0 is therefore
            // treated as zero-length and dropped.
            Point currentPoint = new(0, 0);

            foreach (string sourceLine in sourceLines)
            {
                string line = sourceLine.Trim();
                if (line.Length == 0)
                {
                    normalized.Add(sourceLine);
                    continue;
                }

                if (line.StartsWith(";", StringComparison.Ordinal))
                {
                    normalized.Add(sourceLine);
                    continue;
                }

                // The mode only changes when the trimmed line is exactly G90 or G91. A line such
                // as "G90 G21" passes through without changing the tracked mode.
                if (string.Equals(line, "G90", StringComparison.OrdinalIgnoreCase))
                {
                    absoluteCoordinates = true;
                    normalized.Add(sourceLine);
                    lastLineWasLaserOff = false;
                    continue;
                }

                if (string.Equals(line, "G91", StringComparison.OrdinalIgnoreCase))
                {
                    absoluteCoordinates = false;
                    normalized.Add(sourceLine);
                    lastLineWasLaserOff = false;
                    continue;
                }

                if (string.Equals(line, "M5", StringComparison.OrdinalIgnoreCase))
                {
                    // redundantOffRemovalEnabled is set to true above and never changed in this
                    // method.
                    if (redundantOffRemovalEnabled && lastLineWasLaserOff)
                    {
                        continue;
                    }

                    normalized.Add("M5");
                    lastLineWasLaserOff = true;
                    continue;
                }

                // G0 and G00 are checked separately because StartsWithGCodeCommand needs
                // whitespace or the end of the line after the command. "G00" therefore does not
                // match "G0", and "G10" does not match "G1".
                bool isRapid = StartsWithGCodeCommand(line, "G0") || StartsWithGCodeCommand(line, "G00");
                bool isLinearCut = StartsWithGCodeCommand(line, "G1") || StartsWithGCodeCommand(line, "G01");
                bool isArcCut = StartsWithGCodeCommand(line, "G2") || StartsWithGCodeCommand(line, "G02") || StartsWithGCodeCommand(line, "G3") || StartsWithGCodeCommand(line, "G03");
                bool isMotion = isLinearCut || isArcCut;

                if (isRapid || isMotion)
                {
                    bool hasX = TryReadGCodeWord(line, 'X', out double xValue);
                    bool hasY = TryReadGCodeWord(line, 'Y', out double yValue);

                    // Motion lines with no X or Y, such as a feed-only "G1 F800", are kept and
                    // leave currentPoint unchanged.
                    if (hasX || hasY)
                    {
                        Point targetPoint = currentPoint;
                        if (absoluteCoordinates)
                        {
                            targetPoint = new Point(
                                hasX ? xValue : currentPoint.X,
                                hasY ? yValue : currentPoint.Y);
                        }
                        else
                        {
                            // In G91 mode, the X and Y words are deltas, and a missing axis adds
                            // nothing.
                            targetPoint = new Point(
                                currentPoint.X + (hasX ? xValue : 0),
                                currentPoint.Y + (hasY ? yValue : 0));
                        }

                        // Only rapids are dropped when their target is within 0.001 mm of the
                        // current point. Cutting and arc moves are always kept. For example, at
                        // (10,5), "G0 X10 Y5.0004" is removed in absolute mode.
                        if (isRapid && ArePointsNear(targetPoint, currentPoint, 0.001))
                        {
                            // A dropped rapid still clears the laser-off flag. "M5", a dropped G0,
                            // then "M5" keeps both M5 lines.
                            lastLineWasLaserOff = false;
                            continue;
                        }

                        currentPoint = targetPoint;
                    }
                }

                // Everything else, including M3, S words and moves that change the point, is
                // copied verbatim and ends any run of M5 lines.
                normalized.Add(sourceLine);
                lastLineWasLaserOff = false;
            }

            RemoveRedundantTrailingLaserOffAfterHomeTravel(normalized);
            return normalized;
        }

        /// <summary>
        /// Looks only at the last three commands, skipping blanks and ';' comments. If they are M5,
        /// a G0/G00 rapid and M5, the final M5 is removed, because the beam is already off during
        /// that last rapid. At most one line is removed.
        /// </summary>
        private static void RemoveRedundantTrailingLaserOffAfterHomeTravel(List<string> lines)
        {
            int lastIndex = FindPreviousEffectiveGCodeCommandIndex(lines, lines.Count - 1);
            if (lastIndex < 0 || !string.Equals(lines[lastIndex].Trim(), "M5", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int travelIndex = FindPreviousEffectiveGCodeCommandIndex(lines, lastIndex - 1);
            if (travelIndex < 0)
            {
                return;
            }

            string travel = lines[travelIndex].Trim();
            if (!StartsWithGCodeCommand(travel, "G0") && !StartsWithGCodeCommand(travel, "G00"))
            {
                return;
            }

            int offIndex = FindPreviousEffectiveGCodeCommandIndex(lines, travelIndex - 1);
            if (offIndex >= 0 && string.Equals(lines[offIndex].Trim(), "M5", StringComparison.OrdinalIgnoreCase))
            {
                lines.RemoveAt(lastIndex);
            }
        }

        /// <summary>
        /// Scans backward from startIndex, clamped to the last index. It returns -1 when only
        /// blanks or ';' comments remain, or when startIndex is negative. Parenthesized comments
        /// count as commands here.
        /// </summary>
        private static int FindPreviousEffectiveGCodeCommandIndex(IReadOnlyList<string> lines, int startIndex)
        {
            for (int i = Math.Min(startIndex, lines.Count - 1); i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// The match ignores case and needs a word boundary after the command. "G1 X5" matches
        /// "G1", but "G1X5" does not, so commands written without a space after them go
        /// unrecognized.
        /// </summary>
        private static bool StartsWithGCodeCommand(string line, string command)
        {
            if (!line.StartsWith(command, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return line.Length == command.Length || char.IsWhiteSpace(line[command.Length]);
        }

        /// <summary>
        /// Unlike StartsWithGCodeCommand, this finds the command as a whole space- or tab-separated
        /// word anywhere in the line. For example, "G1 X5 M3" contains "M3".
        /// </summary>
        private static bool ContainsGCodeCommand(string line, string command)
        {
            foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(word, command, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the first uppercase occurrence of the letter and only tries lowercase if there is
        /// none. It then reads the following run of digits, signs, dots and E/e and parses it with
        /// the invariant culture. For example, "G1 X-12.5 Y3" with 'X' yields -12.5. It returns
        /// false when nothing numeric follows the letter or parsing fails.
        /// </summary>
        private static bool TryReadGCodeWord(string line, char word, out double value)
        {
            value = 0;
            int index = line.IndexOf(word);
            if (index < 0)
            {
                index = line.IndexOf(char.ToLowerInvariant(word));
            }

            if (index < 0 || index + 1 >= line.Length)
            {
                return false;
            }

            int start = index + 1;
            int end = start;
            while (end < line.Length)
            {
                char current = line[end];
                if (!(char.IsDigit(current) || current == '-' || current == '+' || current == '.' || current == 'E' || current == 'e'))
                {
                    break;
                }

                end++;
            }

            if (end <= start)
            {
                return false;
            }

            string text = line[start..end];
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// Engrave-like paths default to EngraveWorkSpeed and the rest to WorkSpeed. A per-path
        /// override wins when present. A zero, negative or non-finite result falls back to the
        /// default, raised to at least 1. For example, override 0 with default 1500 gives 1500.
        /// </summary>
        private static double GetLaserPathWorkSpeed(LaserJobOptions options, LaserPlannedPath plannedPath)
        {
            double defaultSpeed = IsEngraveLikeOperation(plannedPath.Operation)
                ? options.EngraveWorkSpeed
                : options.WorkSpeed;

            double value = plannedPath.WorkSpeedOverride ?? defaultSpeed;
            if (!double.IsFinite(value) || value <= 0)
            {
                return Math.Max(1, defaultSpeed);
            }

            return value;
        }

        private static double GetGCodeSimplificationToleranceForPath(LaserJobOptions options, LaserPlannedPath plannedPath, double effectiveSpeedMmPerMinute = 0)
        {
            double tolerance = GetGCodeSimplificationTolerance(options, plannedPath.Operation, effectiveSpeedMmPerMinute);
            // Closed fill paths with more than two canvas points get zero tolerance.
            // SimplifyMachinePath then only removes duplicates and skips Douglas–Peucker for them.
            if (plannedPath.Operation == OperationKind.EngraveFill && plannedPath.IsClosed && plannedPath.CanvasPath.Count > 2)
            {
                return 0;
            }

            return tolerance;
        }

        /// <summary>
        /// Both configured tolerances are clamped to 0–1 mm. Plain Engrave is capped at 0.015 mm
        /// and never gets the speed-based increase, so that increase only applies to cuts and the
        /// other engrave-like kinds.
        /// </summary>
        private static double GetGCodeSimplificationTolerance(LaserJobOptions options, OperationKind operation, double effectiveSpeedMmPerMinute = 0)
        {
            bool isEngrave = IsEngraveLikeOperation(operation);
            double baseTolerance = isEngrave
                ? Math.Clamp(options.EngraveSimplificationToleranceMm, 0, 1)
                : Math.Clamp(options.CutSimplificationToleranceMm, 0, 1);

            if (operation == OperationKind.Engrave)
            {
                return Math.Min(baseTolerance, 0.015);
            }

            // The default speed of 0 and any speed up to 3000 mm/min keep the configured
            // tolerance. So does turning AdaptiveHighSpeedOptimization off.
            if (!options.AdaptiveHighSpeedOptimization || !double.IsFinite(effectiveSpeedMmPerMinute) || effectiveSpeedMmPerMinute <= 3000)
            {
                return baseTolerance;
            }

            // speedFactor rises linearly from 0 at 3000 to 1 at 20000 mm/min. For example, a cut
            // at 11500 mm/min gives 0.5, an adaptive 0.030 mm, and a result of 0.030 if the
            // configured value is 0.01. Engrave-like kinds reach at most 0.070 mm.
            double speedFactor = Math.Clamp((effectiveSpeedMmPerMinute - 3000) / 17000.0, 0, 1);
            double adaptiveTolerance = isEngrave
                ? 0.050 + 0.020 * speedFactor
                : 0.020 + 0.020 * speedFactor;

            return Math.Max(baseTolerance, adaptiveTolerance);
        }

        private static List<Point> SimplifyMachinePath(
            IReadOnlyList<Point> points,
            double toleranceMillimeters,
            double duplicatePointToleranceMillimeters,
            bool preserveTwoPointPath = false)
        {
            // The duplicate tolerance is kept within 0.0001–0.5 mm whatever the caller passes.
            double duplicateTolerance = Math.Clamp(duplicatePointToleranceMillimeters, 0.0001, 0.5);

            // Un percorso centrato di un tratto/cella sagomata può avere solo
            // due punti. Quel segmento è la geometria e non va rimosso se lungo
            // pochi decimillimetri. Il resto del lavoro continua a usare il
            // deduplicatore conservativo normale.
            if (preserveTwoPointPath && points.Count == 2)
            {
                duplicateTolerance = Math.Min(duplicateTolerance, 0.0005);
            }

            // Paths with two or fewer points are only deduplicated and never run through
            // Douglas–Peucker.
            if (points.Count <= 2)
            {
                return RemoveNearDuplicatePoints(points, duplicateTolerance);
            }

            List<Point> prepared = RemoveNearDuplicatePoints(points, duplicateTolerance);

            if (prepared.Count <= 2 || toleranceMillimeters <= 0)
            {
                return prepared;
            }

            // A path counts as closed when its ends lie within 0.01 mm, whatever the duplicate
            // tolerance.
            bool closed = ArePointsNear(prepared[0], prepared[^1], 0.01);
            // The closing point is removed so the recursion runs from the first to the last
            // distinct vertex. It is added back below so the output still ends where it starts.
            List<Point> work = closed
                ? prepared.Take(prepared.Count - 1).ToList()
                : prepared;

            // A closed path with only two distinct vertices, such as A-B-A, is returned as
            // deduplicated.
            if (work.Count <= 2)
            {
                return prepared;
            }

            // Endpoints are always kept. MarkDouglasPeuckerPoints only sets interior flags to
            // true.
            bool[] keep = new bool[work.Count];
            keep[0] = true;
            keep[^1] = true;

            MarkDouglasPeuckerPoints(work, 0, work.Count - 1, toleranceMillimeters, keep);

            List<Point> simplified = new();
            for (int i = 0; i < work.Count; i++)
            {
                if (keep[i])
                {
                    simplified.Add(work[i]);
                }
            }

            if (closed && simplified.Count > 0)
            {
                simplified.Add(simplified[0]);
            }

            if (simplified.Count < 2)
            {
                return prepared;
            }

            return simplified;
        }

        /// <summary>
        /// Each point is compared with the last kept point, not with the previous input point, so a
        /// chain of small steps is thinned. For example, with tolerance 0.01, x = 0, 0.006, 0.012
        /// keeps 0 and 0.012. The first point is always kept, and empty input gives an empty list.
        /// </summary>
        private static List<Point> RemoveNearDuplicatePoints(IReadOnlyList<Point> points, double tolerance)
        {
            List<Point> result = new();
            foreach (Point point in points)
            {
                if (result.Count == 0 || !ArePointsNear(result[^1], point, tolerance))
                {
                    result.Add(point);
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the interior point farthest from the chord between first and last. If it lies
        /// beyond tolerance, the point is marked and both halves are processed recursively, sharing
        /// that point. For example, (0,0), (5,0.3), (10,0) keeps the middle point with tolerance
        /// 0.1 but drops it with 0.5. A point exactly at tolerance is dropped.
        /// </summary>
        private static void MarkDouglasPeuckerPoints(
            IReadOnlyList<Point> points,
            int first,
            int last,
            double tolerance,
            bool[] keep)
        {
            // Spans with no interior point have nothing to mark.
            if (last <= first + 1)
            {
                return;
            }

            double maxDistance = 0;
            int bestIndex = first;

            Point a = points[first];
            Point b = points[last];

            for (int i = first + 1; i < last; i++)
            {
                double distance = DistancePointToSegment(points[i], a, b);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    bestIndex = i;
                }
            }

            if (maxDistance > tolerance)
            {
                keep[bestIndex] = true;
                MarkDouglasPeuckerPoints(points, first, bestIndex, tolerance, keep);
                MarkDouglasPeuckerPoints(points, bestIndex, last, tolerance, keep);
            }
        }

        /// <summary>
        /// Returns an empty string for empty bounds. Otherwise it builds a setup header, a G0 to
        /// the first corner, four G1 edges, M5, and a return move that depends on StartMode. The
        /// whole text then goes through the rotary transform.
        /// </summary>
        private string BuildFrameGCode(LaserJobOptions options, Rect bounds)
        {
            if (bounds.IsEmpty)
            {
                return string.Empty;
            }

            LaserJobSummary frameSummary = new() { Bounds = bounds };
            // The rotary geometry is applied to a summary holding only the bounds. If that leaves
            // the bounds empty, the original bounds are used.
            ApplyRotaryRuntimeGeometry(options, frameSummary);
            Rect frameBounds = frameSummary.Bounds.IsEmpty ? bounds : frameSummary.Bounds;

            // Non-finite pointer offsets count as zero. Offsets of 0.0001 mm or less are ignored.
            double pointerOffsetX = double.IsFinite(options.PointerOffsetXmm) ? options.PointerOffsetXmm : 0;
            double pointerOffsetY = double.IsFinite(options.PointerOffsetYmm) ? options.PointerOffsetYmm : 0;
            bool usePointerOffset = Math.Abs(pointerOffsetX) > 0.0001 || Math.Abs(pointerOffsetY) > 0.0001;

            // A non-finite frame power falls back to 1 percent. The value is then held within
            // 0.1–10 percent.
            double requestedFramePowerPercent = double.IsFinite(options.FramePowerPercent) ? options.FramePowerPercent : 1.0;
            double framePowerPercent = Math.Clamp(requestedFramePowerPercent, 0.1, 10.0);
            // For example, MaxSValue 1000 at 1 percent gives S10. MaxSValue 100 at 0.1 percent
            // rounds to 0 and is raised to S1.
            int framePowerS = Math.Clamp(
                (int)Math.Round(options.MaxSValue * framePowerPercent / 100.0),
                1,
                Math.Max(1, options.MaxSValue));

            bool frameUsesCo2NoFireMode = IsCo2Laser(options);

            var lines = new List<string>
            {
                frameUsesCo2NoFireMode
                    ? "; Vectorforge - cornice CO2 sicura senza attivazione del tubo"
                    : "; Vectorforge - test cornice con raggio laser basso",
                "; Posizione lavoro: " + GetLaserJobPlacementDescription(options),
                frameUsesCo2NoFireMode
                    ? "; Tubo CO2: M5 permanente; usare il puntatore rosso esterno per vedere la cornice"
                    : $"; Potenza cornice: {Fmt(framePowerPercent)}% -> S{framePowerS}",
                $"; Offset puntatore rosso cornice: X{Fmt(pointerOffsetX)} Y{Fmt(pointerOffsetY)} mm",
                "G21",
                GetLaserJobWorkCoordinateCommand(options),
                options.UseAbsoluteCoordinates ? "G90" : "G91",
                "M5"
            };

            // The first corner is repeated, so the closed rectangle has four edges. The corners
            // are in canvas space and are converted to machine coordinates next.
            List<Point> framePoints = new()
            {
                new Point(frameBounds.Left, frameBounds.Top),
                new Point(frameBounds.Right, frameBounds.Top),
                new Point(frameBounds.Right, frameBounds.Bottom),
                new Point(frameBounds.Left, frameBounds.Bottom),
                new Point(frameBounds.Left, frameBounds.Top)
            };

            List<Point> machinePoints = ConvertCanvasPathToJobMachinePath(framePoints, options, frameBounds);
            if (usePointerOffset)
            {
                // Each point is moved by the negative offset. For example, a corner at X100 with a
                // pointer offset of X20 is commanded at X80.
                machinePoints = machinePoints
                    .Select(machinePoint => new Point(machinePoint.X - pointerOffsetX, machinePoint.Y - pointerOffsetY))
                    .ToList();
            }

            // In relative mode, the first travel is measured from (0,0), so its delta equals the
            // first point's coordinates.
            Point currentMachinePoint = new(0, 0);
            Point first = machinePoints[0];

            if (options.UseAbsoluteCoordinates)
            {
                lines.Add($"G0 X{Fmt(first.X)} Y{Fmt(first.Y)} F{Fmt(options.TravelSpeed)}");
            }
            else
            {
                var travel = first - currentMachinePoint;
                lines.Add($"G0 X{Fmt(travel.X)} Y{Fmt(travel.Y)} F{Fmt(options.TravelSpeed)}");
            }

            currentMachinePoint = first;
            bool firstMove = true;

            for (int i = 1; i < machinePoints.Count; i++)
            {
                Point p = machinePoints[i];

                string frameCommand;
                if (options.UseAbsoluteCoordinates)
                {
                    // In CO2 mode, edges carry no S word and no M3 is added, so the head only
                    // moves.
                    frameCommand = frameUsesCo2NoFireMode
                        ? $"G1 X{Fmt(p.X)} Y{Fmt(p.Y)} F{Fmt(options.FrameSpeed)}"
                        : $"G1 X{Fmt(p.X)} Y{Fmt(p.Y)} F{Fmt(options.FrameSpeed)} S{framePowerS}";
                }
                else
                {
                    var delta = p - currentMachinePoint;
                    frameCommand = frameUsesCo2NoFireMode
                        ? $"G1 X{Fmt(delta.X)} Y{Fmt(delta.Y)} F{Fmt(options.FrameSpeed)}"
                        : $"G1 X{Fmt(delta.X)} Y{Fmt(delta.Y)} F{Fmt(options.FrameSpeed)} S{framePowerS}";
                }

                // M3 is appended to the first edge only. The beam stays on at framePowerS until
                // the M5 after the loop.
                if (firstMove && !frameUsesCo2NoFireMode)
                {
                    frameCommand += " M3";
                    firstMove = false;
                }

                lines.Add(frameCommand);
                currentMachinePoint = p;
            }

            lines.Add("M5");

            // The rectangle ends on its first corner, so currentMachinePoint is that corner. A
            // relative move by its negation brings the head back to 0,0 before G90 and G54 are
            // restored. Other start modes add no return move.
            if (options.StartMode == LaserJobStartMode.CurrentPosition)
            {
                lines.Add("; ritorno alla posizione attuale usata come origine del frame");
                lines.Add("G91");
                lines.Add($"G0 X{Fmt(-currentMachinePoint.X)} Y{Fmt(-currentMachinePoint.Y)} F{Fmt(options.TravelSpeed)}");
                lines.Add("G90");
                lines.Add("G54");
            }
            else if (options.StartMode == LaserJobStartMode.UserOrigin)
            {
                lines.Add("; ritorno all'origine utente salvata");
                lines.Add("G90");
                // G55 is selected only for the move to the saved origin. G54 is then selected
                // again.
                lines.Add("G55");
                lines.Add("G0 X0 Y0 F" + Fmt(options.TravelSpeed));
                lines.Add("G54");
            }

            string frameGcode = string.Join(Environment.NewLine, lines);
            return ApplyRotaryTransformToGeneratedGCode(options, frameSummary, frameGcode);
        }

        /// <summary>
        /// Wraps the port name and baud rate in a serial connection configuration and passes every
        /// other argument on unchanged.
        /// </summary>
        private Task SendGCodeToLaserAsync(
            string portName,
            int baudRate,
            string gcode,
            Action<string> log,
            Action<string>? gcodeLog = null,
            bool allowSingleRetry = false,
            Func<bool>? shouldStop = null,
            bool mirrorFullStreamToUi = false,
            bool homeOnConnect = false,
            string machineProfile = "",
            bool fastManualCommand = false,
            bool keepConnectionOpen = false,
            bool reuseVerifiedConnection = false,
            bool preserveLaserStateAtEnd = false,
            bool useConfiguredStreaming = false,
            LaserJobRecoverySession? recoverySession = null,
            bool enablePause = false,
            Action<string>? controllerResponseReceived = null,
            bool abortAfterPerformedHoming = false,
            bool waitForPhysicalCompletion = false,
            LaserStreamRuntimeContext? runtimeContext = null)
        {
            return SendGCodeToLaserAsync(
                GrblConnectionConfiguration.CreateSerial(portName, baudRate),
                gcode,
                log,
                gcodeLog,
                allowSingleRetry,
                shouldStop,
                mirrorFullStreamToUi,
                homeOnConnect,
                machineProfile,
                fastManualCommand,
                keepConnectionOpen,
                reuseVerifiedConnection,
                preserveLaserStateAtEnd,
                useConfiguredStreaming,
                recoverySession,
                enablePause,
                controllerResponseReceived,
                abortAfterPerformedHoming,
                waitForPhysicalCompletion,
                runtimeContext
            );
        }

        /// <summary>
        /// An empty or whitespace machine profile falls back to the configured profile name. All
        /// other arguments are passed to StreamGCodeToLaserAsync in its own parameter order.
        /// </summary>
        private Task SendGCodeToLaserAsync(
            GrblConnectionConfiguration connection,
            string gcode,
            Action<string> log,
            Action<string>? gcodeLog = null,
            bool allowSingleRetry = false,
            Func<bool>? shouldStop = null,
            bool mirrorFullStreamToUi = false,
            bool homeOnConnect = false,
            string machineProfile = "",
            bool fastManualCommand = false,
            bool keepConnectionOpen = false,
            bool reuseVerifiedConnection = false,
            bool preserveLaserStateAtEnd = false,
            bool useConfiguredStreaming = false,
            LaserJobRecoverySession? recoverySession = null,
            bool enablePause = false,
            Action<string>? controllerResponseReceived = null,
            bool abortAfterPerformedHoming = false,
            bool waitForPhysicalCompletion = false,
            LaserStreamRuntimeContext? runtimeContext = null)
        {
            // The frame and the manual commands stream as the job does, so they get the Settings
            // timeouts, the homing callback and the job's log filter.
            return StreamGCodeToLaserAsync(
                connection,
                gcode,
                string.IsNullOrWhiteSpace(machineProfile) ? _appConfig.Machine.ProfileName : machineProfile,
                homeOnConnect,
                abortAfterPerformedHoming,
                allowSingleRetry,
                fastManualCommand,
                keepConnectionOpen,
                reuseVerifiedConnection,
                preserveLaserStateAtEnd,
                shouldStop,
                log,
                controllerResponseReceived,
                gcodeLog,
                mirrorFullStreamToUi,
                useConfiguredStreaming,
                enablePause,
                waitForPhysicalCompletion,
                recoverySession,
                runtimeContext
            );
        }

        /// <summary>
        /// Matching ignores case. Only the full-log marker and replies prefixed "&lt; error" or
        /// "&lt; alarm" must start the message. The error, alarm, disconnect and timeout markers
        /// may appear anywhere. Blank messages are never important.
        /// </summary>
        private static bool IsImportantTechnicalLaserMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.StartsWith("; Log completo", StringComparison.OrdinalIgnoreCase) ||
                   message.StartsWith("< error", StringComparison.OrdinalIgnoreCase) ||
                   message.StartsWith("< alarm", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("error:", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("alarm:", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("disconnected", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("timeout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null input is read as empty. Lines are trimmed, and blanks, ';' lines and lines fully
        /// wrapped in parentheses are dropped. Inline comments after a command stay, so "G1 X1 ; a"
        /// is kept whole.
        /// </summary>
        private static List<string> ParseGcodeLines(string gcode)
        {
            var lines = new List<string>();
            using var reader = new StringReader(gcode ?? string.Empty);

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string clean = line.Trim();

                if (clean.Length == 0)
                {
                    continue;
                }

                if (clean.StartsWith(";"))
                {
                    continue;
                }

                if (clean.StartsWith("(") && clean.EndsWith(")"))
                {
                    continue;
                }

                lines.Add(clean);
            }

            return lines;
        }

        /// <summary>
        /// Each marker is a case-insensitive substring test anywhere in the text, not a whole-line
        /// match.
        /// </summary>
        private static bool IsTerminalGrblResponse(string text)
        {
            return text.Contains("ok", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("error:", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("alarm:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each discard has its own try, so a failure clearing the input buffer still lets the
        /// output buffer be cleared. Both exceptions are ignored.
        /// </summary>
        private static void TryDiscardSerialBuffers(SerialPort port)
        {
            try
            {
                port.DiscardInBuffer();
            }
            catch
            {
            }

            try
            {
                port.DiscardOutBuffer();
            }
            catch
            {
            }
        }

        private static Task SendImmediateStopAsync(string portName, int baudRate, Action<string> log)
        {
            return SendImmediateStopAsync(
                GrblConnectionConfiguration.CreateSerial(portName, baudRate),
                log);
        }

        /// <summary>
        /// Runs inside Task.Run because the sequence blocks on Thread.Sleep. A clone of the
        /// configuration is normalized, and the session is acquired with no cancellation token.
        /// Network links get a feed hold, the realtime 0x19 stop, M5, then invalidation and abort.
        /// Serial links get a Ctrl+X reset, M5 and a feed hold, and their lease is released without
        /// being invalidated.
        /// </summary>
        private static async Task SendImmediateStopAsync(GrblConnectionConfiguration connectionConfiguration, Action<string> log)
        {
            await Task.Run(async () =>
            {
                GrblConnectionConfiguration connection = connectionConfiguration.Clone();
                connection.Normalize();
                using GrblConnectionLease lease = await GrblConnectionSessionManager.AcquireAsync(
                    connection,
                    CancellationToken.None).ConfigureAwait(false);
                IGrblConnection port = lease.Connection;

                log(lease.Reused
                    ? $"STOP: sessione esistente riutilizzata tramite {connection.DisplayName}."
                    : $"STOP: collegato tramite {connection.DisplayName}.");

                // After a short pause, pending input and output are discarded, so the response
                // read at the end comes from the stop commands rather than earlier traffic.
                Thread.Sleep(100);

                port.DiscardInBuffer();
                port.DiscardOutBuffer();

                if (port.IsNetwork)
                {
                    // Rete: feed hold prima, STOP realtime grblHAL dopo.
                    port.WriteRealtime(0x21); // !
                    log("> ! ; feed hold immediato rete");
                    Thread.Sleep(40);
                    port.WriteRealtime(0x19);
                    log("> 0x19 ; STOP realtime grblHAL rete");
                    Thread.Sleep(80);

                    // M5 is written only if the connection is still open after the realtime stop.
                    if (port.IsOpen)
                    {
                        port.Write("M5\n");
                        log("> M5 ; sicurezza STOP rete");
                    }

                    Thread.Sleep(80);
                    LogImmediateStopResponse(port, log);

                    // STOP di emergenza: la sessione non viene riutilizzata.
                    lease.Invalidate();
                    port.Abort();
                    return;
                }

                // 0x18 is GRBL's realtime soft reset. M5 and the '!' feed hold follow it, each
                // after a short pause.
                port.WriteRealtime(0x18); // Ctrl+X
                log("> Ctrl+X ; STOP immediato GRBL");
                Thread.Sleep(80);

                port.Write("M5\n");
                log("> M5");
                Thread.Sleep(40);

                port.WriteRealtime(0x21); // !
                log("> !");
                Thread.Sleep(40);

                LogImmediateStopResponse(port, log);
            });
        }

        /// <summary>
        /// Reads only what is already buffered, without waiting. Carriage returns are removed, the
        /// text is split on line feeds, and each non-empty line is logged trimmed.
        /// </summary>
        private static void LogImmediateStopResponse(IGrblConnection port, Action<string> log)
        {
            string response = port.ReadExisting();
            if (string.IsNullOrWhiteSpace(response))
            {
                return;
            }

            string[] lines = response
                .Replace("\r", string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                log(line.Trim());
            }
        }

        /// <summary>
        /// The flag makes later calls do nothing, so the tick handlers are attached once and timer
        /// events are not doubled. The port auto-refresh timer starts here, but the job progress
        /// timer does not.
        /// </summary>
        private void InitializeMainLaserJobPanel()
        {
            if (_mainLaserJobPanelInitialized)
            {
                return;
            }

            _mainLaserJobPanelInitialized = true;
            _mainLaserJobTimer.Tick += (_, _) => UpdateMainLaserJobProgressUi();
            _mainLaserPortAutoRefreshTimer.Tick += (_, _) => AutoRefreshMainLaserPorts();
            _mainLaserPortAutoRefreshTimer.Start();

            // The default baud rate is selected only when the combo box exists.
            if (MainJobBaudComboBox != null)
            {
                SelectComboBoxText(
                    MainJobBaudComboBox,
                    _appConfig.Machine.DefaultBaudRate.ToString(CultureInfo.InvariantCulture));
            }

            ApplyLaserJobOriginPreferencesToUi();
            ApplyConfiguredMainFrameGuideLaserPowerToUi();
            RefreshMainLaserPorts(false);
            InitializeEmbeddedConsoleCommandBar();
            RefreshMainLaserJobPanel();
        }

        /// <summary>
        /// Lines that would move the working origin or send the head home: WCS selection
        /// (G54–G59), origin setting (G10 L2/L20, G92) and G28/G30. The stream sets its own origin,
        /// so such lines are dropped from a job.
        /// </summary>
        private static bool IsSafetyHomeModalGCodeLine(string line)
        {
            // Any comment is stripped first and the text is upper-cased, so the checks below
            // compare whole upper-case words.
            var words = StripGCodeComment(line).ToUpperInvariant()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return false;
            }

            var first = words[0];
            if (first is "G10")
            {
                // G10 counts only with an L2 or L20 word. For example, "G10 L2 P1 X0" matches, but
                // "G10 L1" does not.
                return words.Any(word => word is "L2" or "L20");
            }

            // && binds tighter than ||, so G54–G59 match only as the sole word on the line, while
            // G92, G28 and G30 match whatever follows. For example, "G54 G0 X0" gives false and
            // "G92 X0 Y0" gives true. "G28.1" is not matched, because words are compared exactly.
            return words.Length == 1 && first is "G54" or "G55" or "G56" or "G57" or "G58" or "G59"
                || first is "G92" or "G28" or "G30";
        }

        /// <summary>
        /// 0x85 is GRBL's realtime jog cancel; it stops a jog in progress and is ignored otherwise.
        /// </summary>
        private static void SendNormalGrblJogCancelCommand(IGrblConnection port, Action<string> log)
        {
            port.WriteRealtime(0x85);
            log("> jog cancel (0x85)");
        }

        /// <summary>
        /// Raised when there is nothing valid to send, such as an empty G-code.
        /// </summary>
        private sealed class LaserJobSelectionException : Exception
        {
            public LaserJobSelectionException(string message)
                : base(message)
            {
            }
        }
    }
}
