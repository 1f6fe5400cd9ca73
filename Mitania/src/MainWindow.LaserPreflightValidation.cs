// ============================================================
// MainWindow.LaserPreflightValidation.cs
// Vectorforge
// WPF window logic and main application workflow.
// ============================================================

using System.Net.Http;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows;
using SkiaSharp;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shortcut overload that assumes one pass and the automatic strategy, so paths are split
        /// per item only when every path has CompletePassesBeforeNextItem set.
        /// </summary>
        private static List<List<LaserPlannedPath>> BuildPassExecutionGroups(IReadOnlyList<LaserPlannedPath> paths)
            => BuildPassExecutionGroups(paths, 1, GCodeMultiPassStrategy.Automatic);

        /// <summary>
        /// Returns either one group holding all paths in their input order, or one group per source
        /// item. An item's paths are pulled together even when they are interleaved with other
        /// items in the input. Empty input gives an empty list rather than one empty group.
        /// </summary>
        private static List<List<LaserPlannedPath>> BuildPassExecutionGroups(
            IReadOnlyList<LaserPlannedPath> paths,
            int passCount,
            GCodeMultiPassStrategy strategy)
        {
            if (paths.Count == 0)
            {
                return [];
            }

            // Forced strategies ignore passCount. Under Automatic, a passCount of 0 or less is
            // clamped to 1. For example, passCount 3 groups per item, while passCount 1 groups per
            // item only if every path asks for complete passes.
            var completePasses = strategy switch
            {
                GCodeMultiPassStrategy.CompleteLayerPass => false,
                GCodeMultiPassStrategy.CompleteObjectPasses => true,
                _ => Math.Max(1, passCount) > 1 || paths.All(static path => path.CompletePassesBeforeNextItem)
            };

            if (!completePasses)
            {
                // A single group holding a fresh copy of the input, so callers can change it
                // without touching the source list.
                return [paths.ToList()];
            }

            // Ordinal comparison, so ids that differ only by case become separate items.
            var pathsByItem = new Dictionary<string, List<LaserPlannedPath>>(StringComparer.Ordinal);
            var itemOrder = new List<string>();

            foreach (var path in paths)
            {
                // Paths whose item has a blank id are keyed by their ItemOrder number, written in
                // invariant culture, so blank-id paths with the same order share one group.
                var itemKey = string.IsNullOrWhiteSpace(path.SourceItem.Id)
                    ? path.ItemOrder.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : path.SourceItem.Id;

                if (!pathsByItem.TryGetValue(itemKey, out var itemPaths))
                {
                    itemPaths = [];
                    pathsByItem[itemKey] = itemPaths;
                    itemOrder.Add(itemKey);
                }

                itemPaths.Add(path);
            }

            // Groups follow the order in which each item first appears, and paths inside a group
            // keep their input order.
            return itemOrder.Select(itemKey => pathsByItem[itemKey]).ToList();
        }

        /// <summary>
        /// Builds groups from Cut paths only; engrave paths are left out entirely. Paths sharing a
        /// ComponentKey form one group, and paths without one fall back to BuildPathKey. Groups
        /// follow first appearance, and input with no cut paths gives an empty list.
        /// </summary>
        private static List<List<LaserPlannedPath>> BuildCutExecutionComponents(IReadOnlyList<LaserPlannedPath> plannedPaths)
        {
            var groups = new Dictionary<string, List<LaserPlannedPath>>(StringComparer.Ordinal);
            var orderedKeys = new List<string>();
            foreach (var path in plannedPaths.Where(static path => path.Operation == OperationKind.Cut))
            {
                var key = string.IsNullOrWhiteSpace(path.ComponentKey) ? BuildPathKey(path) : path.ComponentKey;
                if (!groups.TryGetValue(key, out var bucket))
                {
                    bucket = [];
                    groups[key] = bucket;
                    orderedKeys.Add(key);
                }

                bucket.Add(path);
            }

            return orderedKeys.Select(key => groups[key]).ToList();
        }

        /// <summary>
        /// Builds the preflight report from per-path geometry checks, option checks and, when
        /// G-code text is supplied, checks on that text. Most findings go through
        /// AddConfiguredPreflightIssue, so user preferences decide their severity. A few findings
        /// go straight into Errors or Warnings. An empty job returns at once with one error and
        /// every counter left at zero.
        /// </summary>
        private LaserSafetyPreflightReport BuildMainLaserSafetyPreflightReport(LaserJobSummary summary, LaserJobOptions options, string? generatedGCode = null)
        {
            var report = new LaserSafetyPreflightReport();
            if (summary.PlannedPaths.Count == 0)
            {
                report.Errors.Add("Nessun percorso lavorabile nel job.");
                return report;
            }

            // An unsafe custom command adds an error but does not stop the remaining checks.
            if (TryFindUnsafePositionedJobCustomGCode(options, out var unsafeCustomCommand))
            {
                report.Errors.Add(unsafeCustomCommand + " Rimuovi quel comando oppure usa una modalità di posizionamento compatibile.");
            }

            // Warning only; when firmware validation is switched on, this profile adds nothing
            // here.
            if (IsCo2Laser(options) && !options.RequireCo2FirmwareValidation)
            {
                report.Warnings.Add("Profilo CO2: controllo automatico firmware $30/$32 disattivato. Verifica manualmente che Max S coincida con $30 e che Laser Mode sia $32=1.");
            }

            // Warns only when the job has at least one Cut path and internal cuts are not ordered
            // first.
            if (!options.CutInternalsFirst && summary.PlannedPaths.Any(path => path.Operation == OperationKind.Cut))
            {
                report.Warnings.Add("Ordine CAM avanzato: i contorni esterni verranno lavorati prima dei tagli interni. Il pezzo potrebbe liberarsi o spostarsi durante il lavoro.");
            }

            // Clamps the option to the range 0.0001 to 0.001 mm. An option of 0.01 gives 0.001,
            // and 0.00005 gives 0.0001. SimplifyMachinePath below still receives the unclamped
            // option value.
            var duplicateTolerance = Math.Min(0.001, Math.Max(0.0001, options.DuplicatePointToleranceMm));
            List<Point> allMachinePoints = [];

            foreach (var path in summary.PlannedPaths)
            {
                var machinePath = ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds);
                var pathSpeed = GetLaserPathWorkSpeed(options, path);
                var tolerance = GetGCodeSimplificationToleranceForPath(options, path, pathSpeed);
                // The last argument is true only for EngraveFill paths, so fill scanlines are
                // simplified differently from outlines.
                var exportedMachinePath = SimplifyMachinePath(machinePath, tolerance, options.DuplicatePointToleranceMm, path.Operation == OperationKind.EngraveFill);
                // Counts points dropped by simplification, clamped at zero in case the simplified
                // path has more points.
                report.RemovedRedundantPointCount += Math.Max(0, machinePath.Count - exportedMachinePath.Count);

                // Each degenerate path adds its own error and skips every later check, so its
                // points count toward neither the bounds nor the segment counters.
                if (machinePath.Count < 2 || exportedMachinePath.Count < 2)
                {
                    report.Errors.Add("Un percorso contiene meno di due punti validi dopo la pulizia G-code.");
                    continue;
                }

                allMachinePoints.AddRange(exportedMachinePath);

                // The outside-area test runs only for absolute coordinates, because other start
                // modes shift the job to a chosen point. It counts paths, not points.
                if (options.StartMode == LaserJobStartMode.AbsoluteCoordinates &&
                    exportedMachinePath.Any(point => IsMachinePointOutsideConfiguredArea(point, options)))
                {
                    report.OutsideMachinePathCount++;
                }

                // Open cuts count unless the source item is a puzzle cut line, which is open on
                // purpose.
                if (path.Operation == OperationKind.Cut &&
                    !path.IsClosed &&
                    !IsIntentionalPuzzleOpenCut(path.SourceItem))
                {
                    report.OpenCutPathCount++;
                }

                // Segment checks use the path before simplification, so they describe the raw
                // geometry. With a tolerance of 0.001, a 0.0005 mm step counts as a duplicate,
                // 0.015 mm as a tiny segment, and 0.02 mm as neither.
                for (var index = 1; index < machinePath.Count; index++)
                {
                    var length = (machinePath[index] - machinePath[index - 1]).Length;
                    if (length <= duplicateTolerance)
                    {
                        report.DuplicatePointCount++;
                    }
                    else if (length < 0.020)
                    {
                        report.TinySegmentCount++;
                    }
                }

            }

            // Bounds come from the simplified points of valid paths only.
            if (allMachinePoints.Count > 0)
            {
                report.MachineBounds = BuildPointBounds(allMachinePoints);
                if (options.StartMode == LaserJobStartMode.AbsoluteCoordinates)
                {
                    // In absolute mode, the message for overflowing paths is added further down
                    // from OutsideMachinePathCount; here only the largest overflow is recorded.
                    report.MaxOutsideOverflowMm = CalculateMaxOutsideMachineOverflow(allMachinePoints, options);
                }
                else if (report.MachineBounds.Width > options.MachineWidth + 0.01 ||
                         report.MachineBounds.Height > options.MachineHeight + 0.01)
                {
                    // In relative start modes only the job's size matters, checked with 0.01 mm
                    // slack, because its position depends on where the head is placed.
                    AddConfiguredPreflightIssue(
                        report,
                        GetOutsideMachineAreaPreflightMode(),
                        $"L'ingombro del lavoro ({Fmt(report.MachineBounds.Width)} x {Fmt(report.MachineBounds.Height)} mm) supera l'area macchina configurata ({Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm).");
                }
                else if (!_mainLaserFrameExecuted)
                {
                    // The job fits by size, but until the frame test has run in this window the
                    // space around the start point is unverified.
                    report.Warnings.Add(GetLaserJobPlacementDescription(options) + ": Vectorforge può verificare l'ingombro, ma non lo spazio fisico disponibile attorno al punto scelto. Esegui il test cornice prima del lavoro.");
                }
            }

            // OutsideMachinePathCount can be non-zero only in absolute mode, so this message never
            // repeats the size message above.
            if (report.OutsideMachinePathCount > 0)
            {
                AddConfiguredPreflightIssue(
                    report,
                    GetOutsideMachineAreaPreflightMode(),
                    $"{report.OutsideMachinePathCount} percorsi escono dall'area macchina configurata. Ingombro macchina X{Fmt(report.MachineBounds.Left)}-{Fmt(report.MachineBounds.Right)} Y{Fmt(report.MachineBounds.Top)}-{Fmt(report.MachineBounds.Bottom)}, limite {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm, sforamento massimo {Fmt(report.MaxOutsideOverflowMm)} mm.");
            }

            if (report.OpenCutPathCount > 0)
            {
                AddConfiguredPreflightIssue(report, _uiPreferences.PreflightOpenCutPathsMode, $"{report.OpenCutPathCount} percorsi di taglio sono aperti. Va bene per linee decorative, non va bene per contorni che devono staccare un pezzo.");
            }

            if (report.TinySegmentCount > 0)
            {
                AddConfiguredPreflightIssue(report, _uiPreferences.PreflightTinySegmentsMode, $"{report.TinySegmentCount} segmenti sono molto piccoli: potrebbero rallentare o far vibrare la macchina.");
            }

            if (report.DuplicatePointCount > 0)
            {
                AddConfiguredPreflightIssue(report, _uiPreferences.PreflightDuplicatePointsMode, $"{report.DuplicatePointCount} punti quasi duplicati verranno ignorati o compattati dal percorso.");
            }

            if (report.RemovedRedundantPointCount > 0)
            {
                AddConfiguredPreflightIssue(report, _uiPreferences.PreflightRemovedRedundantPointsMode, $"Pulizia G-code: {report.RemovedRedundantPointCount} punti ridondanti sono stati rimossi prima dell'esportazione/invio.");
            }

            // When this rule is Off, UnsupportedObjectCount keeps the report's default value
            // instead of the summary's count.
            if (_uiPreferences.PreflightUnsupportedItemsMode != LaserPreflightRuleMode.Off)
            {
                report.UnsupportedObjectCount = Math.Max(0, summary.UnsupportedObjectCount);
                if (report.UnsupportedObjectCount > 0)
                {
                    AddConfiguredPreflightIssue(report, _uiPreferences.PreflightUnsupportedItemsMode, $"{report.UnsupportedObjectCount} oggetti visibili e abilitati non sono stati convertiti in percorsi e verranno ignorati.");
                }
            }

            // Parameters are checked only when the rule is enabled, so InvalidParameterPathCount
            // otherwise keeps its default.
            if (_uiPreferences.PreflightInvalidLayerParametersMode != LaserPreflightRuleMode.Off)
            {
                report.InvalidParameterPathCount = CountInvalidLaserPathParameters(summary, options);
                if (report.InvalidParameterPathCount > 0)
                {
                    AddConfiguredPreflightIssue(report, _uiPreferences.PreflightInvalidLayerParametersMode, $"{report.InvalidParameterPathCount} percorsi hanno velocità, potenza o numero passaggi non validi. Controlla i layer e gli override degli oggetti.");
                }
            }

            // RotaryActive stays false when the rule is Off, even if rotary is enabled in the
            // options.
            report.RotaryActive = options.RotaryEnabled && _uiPreferences.PreflightRotaryActiveMode != LaserPreflightRuleMode.Off;
            if (report.RotaryActive)
            {
                AddConfiguredPreflightIssue(report, _uiPreferences.PreflightRotaryActiveMode, "Rotary attivo: verifica asse, diametro, circonferenza, origine e test cornice prima dell'avvio.");
            }

            // G-code checks run last and add to the findings already collected. Whitespace-only
            // text is treated as absent.
            if (!string.IsNullOrWhiteSpace(generatedGCode))
            {
                ValidateGeneratedGCodeSafety(generatedGCode, report);
                ValidateGeneratedGCodeStreamingDensity(generatedGCode, options, report);
            }

            return report;
        }

        /// <summary>
        /// Counts paths whose effective speed, power or pass count is invalid. Each value is the
        /// path's override if present, else the cut or engrave base value. Speed and power must be
        /// finite and above zero, power at most 100, and passes at least 1. A power override of 120
        /// or a NaN speed marks the path, and each path counts once however many values fail.
        /// </summary>
        private static int CountInvalidLaserPathParameters(LaserJobSummary summary, LaserJobOptions options)
        {
            var invalid = 0;
            foreach (var path in summary.PlannedPaths)
            {
                var engraveLikeOperation = IsEngraveLikeOperation(path.Operation);
                var baseSpeed = engraveLikeOperation ? options.EngraveWorkSpeed : options.WorkSpeed;
                var basePower = engraveLikeOperation ? options.EngravePowerPercent : options.PowerPercent;
                var basePasses = engraveLikeOperation ? options.EngravePasses : options.Passes;
                var speed = path.WorkSpeedOverride ?? baseSpeed;
                var power = path.PowerPercentOverride ?? basePower;
                var passes = path.PassesOverride ?? basePasses;
                var pathInvalid = !double.IsFinite(speed) || speed <= 0.0 ||
                                  !double.IsFinite(power) || power <= 0.0 || power > 100.0 ||
                                  passes <= 0;

                // Segment power overrides are checked only for paths that already passed, and they
                // may be 0, unlike the path's own power.
                if (!pathInvalid && path.SegmentPowerPercentOverrides.Count > 0)
                {
                    foreach (var segmentPower in path.SegmentPowerPercentOverrides)
                    {
                        if (!double.IsFinite(segmentPower) || segmentPower < 0 || segmentPower > 100)
                        {
                            pathInvalid = true;
                            break;
                        }
                    }
                }

                if (pathInvalid)
                {
                    invalid++;
                }
            }

            return invalid;
        }

        /// <summary>
        /// Allows 0.01 mm of slack on every edge. X = -0.005 counts as inside, while X = -0.02
        /// counts as outside.
        /// </summary>
        private static bool IsMachinePointOutsideConfiguredArea(Point point, LaserJobOptions options)
            => point.X < -0.01 ||
               point.Y < -0.01 ||
               point.X > options.MachineWidth + 0.01 ||
               point.Y > options.MachineHeight + 0.01;

        /// <summary>
        /// Returns Rect.Empty for null or empty input. A single point gives a zero-size rect at
        /// that point.
        /// </summary>
        private static Rect BuildPointBounds(IReadOnlyList<Point> points)
        {
            if (points == null || points.Count == 0)
            {
                return Rect.Empty;
            }

            var minX = points[0].X;
            var minY = points[0].Y;
            var maxX = points[0].X;
            var maxY = points[0].Y;
            for (var index = 1; index < points.Count; index++)
            {
                var point = points[index];
                if (point.X < minX)
                {
                    minX = point.X;
                }

                if (point.Y < minY)
                {
                    minY = point.Y;
                }

                if (point.X > maxX)
                {
                    maxX = point.X;
                }

                if (point.Y > maxY)
                {
                    maxY = point.Y;
                }
            }

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        /// <summary>
        /// Returns how far any point lies past any machine edge, without the 0.01 mm slack used by
        /// IsMachinePointOutsideConfiguredArea. With a width of 300, a point at X = 302.5 gives
        /// 2.5. Empty input, or points all inside, gives 0.
        /// </summary>
        private static double CalculateMaxOutsideMachineOverflow(IEnumerable<Point> points, LaserJobOptions options)
        {
            var maxOverflow = 0.0;
            foreach (var point in points)
            {
                maxOverflow = Math.Max(maxOverflow, -point.X);
                maxOverflow = Math.Max(maxOverflow, -point.Y);
                maxOverflow = Math.Max(maxOverflow, point.X - options.MachineWidth);
                maxOverflow = Math.Max(maxOverflow, point.Y - options.MachineHeight);
            }

            return Math.Max(0, maxOverflow);
        }

        /// <summary>
        /// Recognizes puzzle cut lines as open Cut polylines whose name starts with the given
        /// prefix, in any letter case.
        /// </summary>
        private static bool IsIntentionalPuzzleOpenCut(WorkspaceItem item)
            => item.Kind == WorkspaceItemKind.Polyline &&
               !item.IsClosedPolyline &&
               item.Operation == OperationKind.Cut &&
               !string.IsNullOrWhiteSpace(item.Name) &&
               item.Name.StartsWith("Puzzle - taglio", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when there are no errors, or when every error text also appears in
        /// ConfiguredBlockingIssues. The comparison is by string, so errors with the same text are
        /// matched together.
        /// </summary>
        private static bool PreflightHasOnlyExportAllowedErrors(LaserSafetyPreflightReport report)
        {
            if (!report.HasErrors)
            {
                return true;
            }

            return report.Errors.All(error => report.ConfiguredBlockingIssues.Contains(error));
        }

        /// <summary>
        /// Scans the G-code line by line and tracks whether the laser is on with non-zero power. It
        /// counts G0 moves made in that state, and M5 commands that follow another M5.
        /// </summary>
        private static void ValidateGeneratedGCodeSafety(string generatedGCode, LaserSafetyPreflightReport report)
        {
            var state = new LaserGCodeSafetyState();

            // Removing carriage returns lets CRLF and LF text split the same way, and empty lines
            // are dropped.
            foreach (var rawLine in generatedGCode.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Comment text is removed and the line is upper-cased, so command matching ignores
                // letter case.
                var line = StripGCodeComment(rawLine).Trim().ToUpperInvariant();
                if (line.Length == 0)
                {
                    continue;
                }

                // M5 is checked first, so a line carrying both M5 and M3 or M4 is treated only as
                // laser off.
                var laserOff = StartsWithGCodeCommand(line, "M5") || ContainsGCodeCommand(line, "M5");
                var laserOn = StartsWithGCodeCommand(line, LayerLaserModeM3) ||
                              StartsWithGCodeCommand(line, LayerLaserModeM4) ||
                              ContainsGCodeCommand(line, LayerLaserModeM3) ||
                              ContainsGCodeCommand(line, LayerLaserModeM4);
                var rapid = StartsWithGCodeCommand(line, "G0") || StartsWithGCodeCommand(line, "G00");

                if (laserOff)
                {
                    // The first M5 of a run does not count; each further M5 directly after it
                    // does, so three in a row give 2. Comment-only lines are skipped before this
                    // point and do not break a run.
                    if (state.PreviousWasLaserOff)
                    {
                        state.ConsecutiveLaserOffCount++;
                    }

                    state.LaserHasNonZeroPower = false;
                    state.PreviousWasLaserOff = true;
                    continue;
                }

                state.PreviousWasLaserOff = false;

                if (laserOn)
                {
                    // Power is read only from an S word on the same M3 or M4 line. M3 without S
                    // counts as zero power. An S word on any other line does not change the state.
                    var power = TryReadGCodeSPower(line);
                    state.LaserHasNonZeroPower = (power ?? 0) > 0;
                }

                // Only lines that start with G0 count as rapids. For example, "M3 S500" followed
                // by "G0 X10" adds one unsafe rapid.
                if (rapid && state.LaserHasNonZeroPower)
                {
                    state.UnsafeRapidWithLaserOnCount++;
                }
            }

            report.UnsafeRapidWithLaserOnCount = state.UnsafeRapidWithLaserOnCount;
            report.ConsecutiveLaserOffCount = state.ConsecutiveLaserOffCount;

            if (report.UnsafeRapidWithLaserOnCount > 0)
            {
                report.Errors.Add($"G-code non sicuro: trovati {report.UnsafeRapidWithLaserOnCount} G0 mentre il laser risulta acceso con potenza non zero.");
            }

            if (report.ConsecutiveLaserOffCount > 0)
            {
                report.Warnings.Add($"G-code ripulibile: trovati {report.ConsecutiveLaserOffCount} M5 consecutivi residui.");
            }
        }

        /// <summary>
        /// Estimates whether fast cutting moves need more serial bandwidth than the link can carry.
        /// It replays G90/G91 and feed state to get each G1, G2 or G3 segment length and the time
        /// it takes at the current feed. It warns only when at least five such segments exceed the
        /// bandwidth budget.
        /// </summary>
        private void ValidateGeneratedGCodeStreamingDensity(string generatedGCode, LaserJobOptions options, LaserSafetyPreflightReport report)
        {
            // Tracking starts in absolute mode at the origin, so the first move is measured from
            // (0,0).
            var absolute = true;
            var machinePosition = new Point(0, 0);
            var activeFeed = 0.0;
            var highFeedSegmentCount = 0;
            var hotHighFeedSegmentCount = 0;
            var maximumHotRows = 0.0;
            var maximumHotRowsPerSecond = 0.0;
            var shortestHotSegmentMm = double.MaxValue;

            // Conservative estimate of usable serial bandwidth: 10 bits per character at 70% efficiency.
            var assumedSerialBytesPerSecond = options.Connection.Kind == GrblConnectionKind.Serial
                ? Math.Max(2400.0, Math.Max(9600, options.Connection.BaudRate) / 10.0 * 0.70)
                : 12000.0;

            foreach (var rawLine in generatedGCode.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var line = StripGCodeComment(rawLine).Trim().ToUpperInvariant();
                if (line.Length == 0)
                {
                    continue;
                }

                // When a line holds both G90 and G91, the G91 test runs later and wins.
                if (StartsWithGCodeCommand(line, "G90") || ContainsGCodeCommand(line, "G90"))
                {
                    absolute = true;
                }

                if (StartsWithGCodeCommand(line, "G91") || ContainsGCodeCommand(line, "G91"))
                {
                    absolute = false;
                }

                // Feed is modal: it stays until a later finite, positive F value replaces it.
                if (TryReadGCodeWord(line, 'F', out var newFeed) && double.IsFinite(newFeed) && newFeed > 0)
                {
                    activeFeed = newFeed;
                }

                // Only G1, G2 and G3 lines go on. All other lines, G0 included, leave the tracked
                // position unchanged.
                var linear = StartsWithGCodeCommand(line, "G1") || StartsWithGCodeCommand(line, "G01");
                var arcClockwise = StartsWithGCodeCommand(line, "G2") || StartsWithGCodeCommand(line, "G02");
                var arcCounterclockwise = StartsWithGCodeCommand(line, "G3") || StartsWithGCodeCommand(line, "G03");
                if (!linear && !arcClockwise && !arcCounterclockwise)
                {
                    continue;
                }

                var hasX = TryReadGCodeWord(line, 'X', out var coordinateX);
                var hasY = TryReadGCodeWord(line, 'Y', out var coordinateY);
                // A missing axis word keeps the current coordinate in absolute mode and adds zero
                // in relative mode.
                var nextPosition = absolute
                    ? new Point(hasX ? coordinateX : machinePosition.X, hasY ? coordinateY : machinePosition.Y)
                    : new Point(machinePosition.X + (hasX ? coordinateX : 0), machinePosition.Y + (hasY ? coordinateY : 0));

                double segmentLengthMm;
                if (linear)
                {
                    segmentLengthMm = (nextPosition - machinePosition).Length;
                }
                else
                {
                    var hasI = TryReadGCodeWord(line, 'I', out var centerOffsetX);
                    var hasJ = TryReadGCodeWord(line, 'J', out var centerOffsetY);
                    if (!hasI && !hasJ || !TryDescribeGCodeArc(machinePosition, nextPosition, hasI ? centerOffsetX : 0, hasJ ? centerOffsetY : 0, arcClockwise, out _, out var radius, out var sweep))
                    {
                        segmentLengthMm = (nextPosition - machinePosition).Length;
                    }
                    else
                    {
                        segmentLengthMm = radius * sweep;
                    }
                }

                // The position advances before filtering, so skipped slow or zero-length moves
                // still move the tracked head.
                machinePosition = nextPosition;
                // Only moves at F6000 or faster, which is 100 mm/s, count as high-feed segments.
                if (segmentLengthMm <= 0.0001 || activeFeed < 6000)
                {
                    continue;
                }

                highFeedSegmentCount++;
                shortestHotSegmentMm = Math.Min(shortestHotSegmentMm, segmentLengthMm);
                // For example, a 0.5 mm move at F6000 takes 0.005 s. A 12-character line plus its
                // newline is 13 bytes, so it needs 2600 bytes/s at 200 rows/s.
                var secondsAtFeed = segmentLengthMm / (activeFeed / 60.0);
                if (secondsAtFeed <= 0)
                {
                    continue;
                }

                // Include the newline; every character, not merely every command, occupies the serial link.
                var byteCount = System.Text.Encoding.ASCII.GetByteCount(line) + 1;
                var bytesPerSecond = byteCount / secondsAtFeed;
                var rowsPerSecond = 1.0 / secondsAtFeed;
                // maximumHotRows holds the peak bytes per second, not rows.
                maximumHotRows = Math.Max(maximumHotRows, bytesPerSecond);
                maximumHotRowsPerSecond = Math.Max(maximumHotRowsPerSecond, rowsPerSecond);
                // The budget is 10 bits per character at 70% of the baud rate, with baud raised to
                // at least 9600 and the result to at least 2400. At 115200 baud the budget is 8064
                // bytes/s; at 9600 baud, 672 is raised to 2400. Non-serial links use 12000.
                if (bytesPerSecond > assumedSerialBytesPerSecond)
                {
                    hotHighFeedSegmentCount++;
                }
            }

            // Fewer than five over-budget segments is treated as acceptable and adds no warning.
            if (hotHighFeedSegmentCount < 5 || highFeedSegmentCount == 0)
            {
                return;
            }

            // Peak demand as a multiple of the budget. A peak of 24192 bytes/s against 8064 gives
            // 3.0, which reaches the last warning branch.
            var requiredHeadroom = maximumHotRows / Math.Max(1.0, assumedSerialBytesPerSecond);
            var details = $"{hotHighFeedSegmentCount}/{highFeedSegmentCount} segmenti ad alta velocità, picco {maximumHotRowsPerSecond:0} righe/s, segmento minimo {shortestHotSegmentMm:0.###} mm";

            // At most one warning is added: the first matching condition among streaming mode,
            // adaptive optimization and headroom.
            if (_uiPreferences.GCodeStreamingMode != GrblStreamingMode.Buffered)
            {
                report.Warnings.Add($"Densità G-code elevata ({details}). La modalità compatibile può svuotare il planner GRBL e produrre tagli tremolanti o seghettati. Attiva il buffer GRBL controllato.");
            }
            else if (!options.AdaptiveHighSpeedOptimization)
            {
                report.Warnings.Add($"Densità G-code elevata ({details}). Il buffer è attivo, ma l'ottimizzazione adattiva delle alte velocità è disabilitata: curve molto segmentate possono ancora saturare il flusso.");
            }
            else if (requiredHeadroom >= 3.0)
            {
                report.Warnings.Add($"Densità G-code eccezionalmente elevata ({details}). Buffer e ottimizzazione adattiva sono attivi, ma il progetto supera di circa {requiredHeadroom:0.0}× la banda seriale prudenziale nei segmenti peggiori. Verifica il risultato con una prova breve.");
            }
        }

        /// <summary>
        /// Only semicolon comments are removed; text in parentheses stays in the line.
        /// </summary>
        private static string StripGCodeComment(string line)
        {
            var commentStart = line.IndexOf(';');
            return commentStart >= 0 ? line[..commentStart] : line;
        }

        /// <summary>
        /// Reads the number after the first S in the line, taking digits, dots and minus signs,
        /// then rounds it. "M3 S500.6" gives 501. An S with no digits after it, or a number
        /// TryEvaluateNumericInput rejects, gives null.
        /// </summary>
        private static int? TryReadGCodeSPower(string line)
        {
            var index = line.IndexOf('S');
            if (index < 0 || index + 1 >= line.Length)
            {
                return null;
            }

            var start = index + 1;
            var end = start;
            while (end < line.Length && (char.IsDigit(line[end]) || line[end] == '.' || line[end] == '-'))
            {
                end++;
            }

            if (end <= start)
            {
                return null;
            }

            return TryEvaluateNumericInput(line.Substring(start, end - start), out var value)
                ? (int)Math.Round(value)
                : null;
        }

        /// <summary>
        /// Writes the status and counters on one line, then one ERRORE or WARNING line per message
        /// when details are requested.
        /// </summary>
        private static string FormatLaserPreflightReport(LaserSafetyPreflightReport report, bool includeDetails)
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(report.StatusLabel);
            builder.Append(Loc.F("Dynamic.029", 
                $" | fuori area {report.OutsideMachinePathCount}, tagli aperti {report.OpenCutPathCount}, micro-segmenti {report.TinySegmentCount}, duplicati {report.DuplicatePointCount}, puliti {report.RemovedRedundantPointCount}"));
            if (report.UnsupportedObjectCount > 0)
            {
                builder.Append($", ignorati {report.UnsupportedObjectCount}");
            }

            if (report.InvalidParameterPathCount > 0)
            {
                builder.Append($", parametri non validi {report.InvalidParameterPathCount}");
            }

            if (report.OutsideMachinePathCount > 0)
            {
                // Bounds and overflow are shown only when some path leaves the area and the bounds
                // were computed.
                if (!report.MachineBounds.IsEmpty)
                {
                    builder.Append($" | ingombro X{Fmt(report.MachineBounds.Left)}-{Fmt(report.MachineBounds.Right)} Y{Fmt(report.MachineBounds.Top)}-{Fmt(report.MachineBounds.Bottom)}");
                    builder.Append($" | fuori limite max {Fmt(report.MaxOutsideOverflowMm)} mm");
                }
            }

            if (report.UnsafeRapidWithLaserOnCount > 0)
            {
                builder.Append($" | G0 unsafe {report.UnsafeRapidWithLaserOnCount}");
            }

            if (includeDetails)
            {
                foreach (var error in report.Errors)
                {
                    builder.AppendLine();
                    builder.Append("ERRORE: ");
                    builder.Append(error);
                }

                foreach (var warning in report.Warnings)
                {
                    builder.AppendLine();
                    builder.Append("WARNING: ");
                    builder.Append(warning);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Collects the effective power, speed and pass values of the given paths for a summary
        /// line. Per-segment power overrides join the power list, so a range can include them.
        /// Passes are raised to at least 1 here, although the validation above counts zero as
        /// invalid.
        /// </summary>
        private static string FormatEffectiveLaserOperationParameters(IReadOnlyList<LaserPlannedPath> paths, LaserJobOptions options, bool engraveLikeOperation)
        {
            var basePower = engraveLikeOperation ? options.EngravePowerPercent : options.PowerPercent;
            var baseSpeed = engraveLikeOperation ? options.EngraveWorkSpeed : options.WorkSpeed;
            var basePasses = engraveLikeOperation ? options.EngravePasses : options.Passes;

            List<double> powers = [];
            List<double> speeds = [];
            List<int> passes = [];
            foreach (var path in paths)
            {
                powers.Add(path.PowerPercentOverride ?? basePower);
                if (path.SegmentPowerPercentOverrides.Count > 0)
                {
                    powers.AddRange(path.SegmentPowerPercentOverrides);
                }
                speeds.Add(path.WorkSpeedOverride ?? baseSpeed);
                passes.Add(Math.Max(1, path.PassesOverride ?? basePasses));
            }

            return $"potenza {FormatEffectivePercentRange(powers)} / velocita {FormatEffectiveSpeedRange(speeds, options.SpeedUnitMode)} / passaggi {FormatEffectivePassRange(passes)}";
        }

        /// <summary>
        /// Reduces the values through GetDistinctSortedEffectiveValues and returns "-" when none
        /// remain. One value prints alone. Otherwise the first and last entries of the helper's
        /// list mark the range, so 20, 35 and 20 show as a range from 20 to 35.
        /// </summary>
        private static string FormatEffectivePercentRange(IEnumerable<double> sourceValues)
        {
            var values = GetDistinctSortedEffectiveValues(sourceValues);
            if (values.Count == 0)
            {
                return "-";
            }

            return values.Count == 1 ? $"{Fmt(values[0])}%" : $"variabile {Fmt(values[0])}-{Fmt(values[^1])}%";
        }
    }
}
