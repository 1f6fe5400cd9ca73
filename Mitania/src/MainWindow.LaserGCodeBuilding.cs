/*
 * Turns a planned laser job into GRBL-style G-code text and decides when cut tabs and perforation
 * apply to a cut path. BuildLaserGCode drives the process: it gets the time estimate and the
 * preflight report, optionally writes the comment header from BuildProfessionalGCodeHeader, and
 * sets up the machine modes. It then hands all motion output to a GCodeWriterContext, which
 * carries the laser, air, feed and position state across guide, engrave and cut phases. The
 * custom-block helpers let the header report which blocks are present, and let a positioned job
 * reject blocks that could move the head or shift its origin. The tab, perforation and polyline
 * helpers measure paths in millimetres along their points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
namespace Mitania
{
public partial class MainWindow : Window
{
/// <summary>
/// Builds the comment lines placed at the top of the program, each starting with ';'. The header
/// only reports on the job and never changes it. Most lines are always written. The scanning line,
/// the CAM detail lines, the CO2 lines, the rotary lines and the time-calibration line appear only
/// when their conditions hold. Free text from the options goes through SanitizeGCodeHeaderText so
/// that it cannot break out of its comment line.
/// </summary>
private static List<string> BuildProfessionalGCodeHeader(
    LaserJobOptions options,
    LaserJobSummary summary,
    LaserJobTimeEstimate estimate,
    LaserSafetyPreflightReport preflight)
{
    var header = new List<string>();
    int cutCount = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Cut);
    // Counts paths through IsEngraveLikeOperation rather than one enum value, so every
    // engrave-like operation falls under "engrave".
    int engraveCount = summary.PlannedPaths.Count(path => IsEngraveLikeOperation(path.Operation));
    int guideCount = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Guide);
    string modeDescription = GetLaserJobCoordinateModeDescription(options);
    string laserModeSummary = GetLaserModeSummary(options, summary);

    header.Add("; Vectorforge");
    header.Add("; GRBL device profile, " + modeDescription);
    header.Add("; Job placement: " + SanitizeGCodeHeaderText(GetLaserJobPlacementDescription(options)));
    header.Add("; Job: " + SanitizeGCodeHeaderText(options.JobName));
    // Uses the local clock at the moment of generation, so two exports of the same job give
    // different headers.
    header.Add($"; Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
    // The bounds come from the preflight report, not from the options. An empty rectangle prints
    // "not available" so the line never shows meaningless numbers.
    if (!preflight.MachineBounds.IsEmpty)
        header.Add($"; Bounds: X{Fmt(preflight.MachineBounds.Left)} Y{Fmt(preflight.MachineBounds.Top)} to X{Fmt(preflight.MachineBounds.Right)} Y{Fmt(preflight.MachineBounds.Bottom)}");
    else
        header.Add("; Bounds: not available");
    header.Add($"; Machine: {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm");
    header.Add($"; Laser: {SanitizeGCodeHeaderText(options.LaserType)}, {laserModeSummary}, max S{options.MaxSValue}");
    header.Add($"; Paths: cut {cutCount}, engrave {engraveCount}, guide {guideCount}, segments {summary.TotalSegments}");
    // The pass count is shown as at least 1, so a stored 0 or a negative value still reads as one
    // pass.
    header.Add($"; Cut @ {FormatSpeedForUnitWithFeed(options.WorkSpeed, options.SpeedUnitMode)}, {Fmt(options.PowerPercent)}% power, passes {Math.Max(1, options.Passes)}");
    header.Add($"; Engrave @ {FormatSpeedForUnitWithFeed(options.EngraveWorkSpeed, options.SpeedUnitMode)}, {Fmt(options.EngravePowerPercent)}% power, passes {Math.Max(1, options.EngravePasses)}");
    var realScanningPaths = summary.PlannedPaths.Where(IsTrueScanningPath).ToList();
    bool hasUnidirectionalScanning = realScanningPaths.Any(path => !UsesBidirectionalScanning(options, path));
    // Only calibration points with a positive speed count as measured. Offset compensation is
    // reported as on only when a scanning path uses it and at least two such points exist. With
    // one valid point, the line says the offset is off.
    int completeOffsetPointCount = NormalizeScanningOffsetCalibrationPoints(options.ScanningOffsetCalibrationPoints)
        .Count(point => point.SpeedMmMin > 0.000001);
    bool hasAppliedOffset = realScanningPaths.Any(path => UsesScanningOffset(options, path)) && completeOffsetPointCount >= 2;
    // The scanning line is left out entirely when all scanning is bidirectional and no offset is
    // applied.
    if (hasUnidirectionalScanning || hasAppliedOffset)
    {
        string direction = hasUnidirectionalScanning ? "unidirectional present" : ScanDirectionBidirectional;
        string offset = hasAppliedOffset ? "on, " + completeOffsetPointCount.ToString(CultureInfo.InvariantCulture) + " measured speeds" : LaserPreflightModeOff;
        header.Add("; Scanning: " + direction + ", offset compensation " + offset);
    }
    bool usesAirAssist = JobUsesAirAssist(options, summary);
    int tabPathCount = summary.PlannedPaths.Count(path => ItemUsesTabs(path.SourceItem));
    int perforationPathCount = summary.PlannedPaths.Count(path => ItemUsesPerforation(path.SourceItem));
    header.Add($"; G0 rapid moves: {FormatRapidG0SpeedForReport(options.TravelSpeed, options.SpeedUnitMode)}, air assist {(usesAirAssist ? "on" : LaserPreflightModeOff)}, return to work origin {(options.ReturnHomeAtEnd ? "on" : LaserPreflightModeOff)}");
    header.Add($"; Cut tabs global: {(options.EnableCutTabs ? "on" : LaserPreflightModeOff)}, width {Fmt(options.CutTabWidthMm)} mm, count {options.CutTabCount.ToString(CultureInfo.InvariantCulture)}");
    header.Add($"; Perforation global: {(options.EnablePerforationMode ? "on" : LaserPreflightModeOff)}, cut {Fmt(options.PerforationCutMm)} mm, gap {Fmt(options.PerforationGapMm)} mm");
    header.Add("; Cut pattern per object: tabs paths " + tabPathCount.ToString(CultureInfo.InvariantCulture) + ", perforation paths " + perforationPathCount.ToString(CultureInfo.InvariantCulture));
    bool usesManualCutOrder = summary.PlannedPaths.Any(path => path.ManualCutOrderIndex >= 0);
    // True only when every CAM setting matches the fixed defaults: 4 decimals, tolerances of
    // 0.02/0.05/0.005 mm (compared within 1e-7 so stored doubles still match), travel optimisation
    // and internals-first on, automatic travel, complete-object passes and arc fitting off. In
    // that case one fixed sentence is written and the three CAM detail lines are skipped.
    bool usesStandardCutSettings = options.CoordinateDecimals == 4
        && Math.Abs(options.CutSimplificationToleranceMm - 0.02) <= 0.0000001
        && Math.Abs(options.EngraveSimplificationToleranceMm - 0.05) <= 0.0000001
        && Math.Abs(options.DuplicatePointToleranceMm - 0.005) <= 0.0000001
        && options.OptimizeTravelOrder
        && options.CutInternalsFirst
        && options.LaserTravelStrategy == GCodeLaserTravelStrategy.Automatic
        && options.MultiPassStrategy == GCodeMultiPassStrategy.CompleteObjectPasses
        && options.ArcFitMode == GCodeArcFitMode.Off;
    if (usesStandardCutSettings)
    {
        header.Add(usesManualCutOrder
            ? "; Cut order: manual object/component order active, with safety phases preserved and internals before outer contours"
            : "; Cut order: guide/marks first, engrave/fill second, cuts last with internals before outer contours and nearest-travel component order");
    }
    else
    {
        // With non-default settings, the cut-order sentence is built from the two flags that
        // actually differ.
        string internalOrder = options.CutInternalsFirst ? "internals before outer contours" : "outer contours before internals";
        string travelOrder = options.OptimizeTravelOrder ? "nearest-travel optimization on" : "nearest-travel optimization off, CAM safety order preserved";
        header.Add(usesManualCutOrder
            ? "; Cut order: manual object/component order active, " + internalOrder
            : "; Cut order: guide/marks first, engrave/fill second, cuts last, " + internalOrder + ", " + travelOrder);
        header.Add($"; CAM precision: coordinates {options.CoordinateDecimals} decimals, simplify cut {Fmt(options.CutSimplificationToleranceMm)} mm, engrave {Fmt(options.EngraveSimplificationToleranceMm)} mm, duplicate points {Fmt(options.DuplicatePointToleranceMm)} mm, adaptive high-speed {(options.AdaptiveHighSpeedOptimization ? "on" : LaserPreflightModeOff)}");
        header.Add($"; CAM execution: laser travel {SerializeGCodeLaserTravelStrategy(options.LaserTravelStrategy)}, multipass {SerializeGCodeMultiPassStrategy(options.MultiPassStrategy)}, dwell {Fmt(options.DwellMilliseconds)} ms");
        header.Add($"; CAM arcs: {SerializeGCodeArcFitMode(options.ArcFitMode)}, tolerance {Fmt(options.ArcFitToleranceMm)} mm, minimum radius {Fmt(options.ArcMinimumRadiusMm)} mm, minimum sweep {Fmt(options.ArcMinimumSweepDegrees)} deg");
    }
    header.Add($"; Custom G-code: start {(HasCustomGCodeBlock(options.CustomStartGCode) ? "on" : LaserPreflightModeOff)}, layer start {(HasCustomGCodeBlock(options.CustomLayerStartGCode) ? "on" : LaserPreflightModeOff)}, layer end {(HasCustomGCodeBlock(options.CustomLayerEndGCode) ? "on" : LaserPreflightModeOff)}, end {(HasCustomGCodeBlock(options.CustomEndGCode) ? "on" : LaserPreflightModeOff)}");
    // The CO2 lines are written only for CO2 lasers. They record whether a firmware check is
    // required and the raster overscan distance.
    if (IsCo2Laser(options))
    {
        header.Add("; CO2 firmware preflight: " + (options.RequireCo2FirmwareValidation
            ? "$30/$32 required before laser output"
            : "disabled by machine profile"));
        header.Add("; CO2 raster overscan: " + Fmt(options.Co2RasterOverscanMm) + " mm");
    }
    if (options.RotaryEnabled)
    {
        header.Add("; Rotary: " + SanitizeGCodeHeaderText(BuildRotaryStatusText(options, summary)));
        // Each rotary warning gets its own comment line, and each warning is sanitised separately.
        foreach (string warning in BuildRotaryWarnings(options, summary))
            header.Add("; Rotary warning: " + SanitizeGCodeHeaderText(warning));
    }
    header.Add("; Estimate: " + FormatMainLaserTime(estimate.TotalTime));
    // A factor within 0.001 of 1.0 is treated as no calibration. For example, 1.0005 prints
    // nothing, while 1.05 prints "x1.05" using invariant formatting.
    if (Math.Abs(options.TimeEstimateCorrectionFactor - 1.0) > 0.001)
        header.Add("; Time calibration factor: x" + options.TimeEstimateCorrectionFactor.ToString("0.###", CultureInfo.InvariantCulture));
    header.Add("; Preflight: " + preflight.StatusLabel);
    header.Add("; Full diagnostics are exported in the .report.txt file.");
    header.Add("; Safety: laser is forced off before generated G0 rapid moves.");
    return header;
}

/// <summary>
/// Keeps user text on a single comment line. Line breaks become spaces and ';' becomes ',', so
/// "Box;v2\nfinal" becomes "Box,v2 final". Null, empty or blank text becomes "-" so the header
/// field is never empty.
/// </summary>
private static string SanitizeGCodeHeaderText(string text)
{
    if (string.IsNullOrWhiteSpace(text))
        return "-";
    return text.Replace("\r", " ").Replace("\n", " ").Replace(";", ",").Trim();
}

/// <summary>
/// A block counts as present only if at least one of its lines holds a non-space character. Text
/// made only of blank lines reports "off".
/// </summary>
private static bool HasCustomGCodeBlock(string text)
    => !string.IsNullOrWhiteSpace(text) && text.Replace("\r", string.Empty).Split('\n').Any(line => !string.IsNullOrWhiteSpace(line));

/// <summary>
/// Lazily yields the trimmed, non-blank lines of a custom block. Removing '\r' first makes CRLF and
/// LF text split the same way.
/// </summary>
private static IEnumerable<string> NormalizeCustomGCodeRuntimeLines(string text)
{
    if (string.IsNullOrWhiteSpace(text))
        yield break;
    foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
    {
        string line = raw.Trim();
        if (!string.IsNullOrWhiteSpace(line))
            yield return line;
    }
}

/// <summary>
/// Looks for custom G-code that could move the head or change the origin of a job placed by a saved
/// or machine origin. It returns true on the first offending command and puts a message in detail.
/// Jobs started at the current head position skip the check. Only the job-start, layer-start and
/// layer-end blocks are scanned.
/// </summary>
private static bool TryFindUnsafePositionedJobCustomGCode(LaserJobOptions options, out string detail)
{
    detail = string.Empty;
    if (options.StartMode == LaserJobStartMode.CurrentPosition)
        return false;

    var blocks = new (string Name, string Text)[]
    {
        ("inizio job", options.CustomStartGCode),
        ("inizio layer", options.CustomLayerStartGCode),
        ("fine layer", options.CustomLayerEndGCode)
    };

    // Matches coordinate-system, homing, probing, scaling, rotation, distance-mode and offset
    // commands, plus the $H, $J and $RST system commands. The lookbehind stops a match inside a
    // longer word. The trailing (?![0-9]) stops G10 from matching G100, while G28.1 and G54.1
    // still match.
    var forbidden = new Regex(@"(?ix)(?<![A-Z0-9])(?:G10|G28(?:\.[0-9]+)?|G30(?:\.[0-9]+)?|G38(?:\.[0-9]+)?|G51|G52|G5[3-9](?:\.[0-9]+)?|G68|G69|G90|G91|G92(?:\.[0-9]+)?|\$H|\$J|\$RST)(?![0-9])", RegexOptions.CultureInvariant);
    // Matches motion words with any leading zeros: G0, G00, G1, G01, G2, G3, and G5 with an
    // optional decimal such as G5.1.
    var motion = new Regex(@"(?ix)(?<![A-Z0-9])(?:G0*0|G0*1|G0*2|G0*3|G0*5(?:\.[0-9]+)?)(?![0-9])", RegexOptions.CultureInvariant);
    // Matches an axis letter followed by a number, with optional sign, space and dot or comma
    // decimal, as in "X10", "y-.5" or "Z 3,2". The lookbehind means "MAX5" does not count as an X
    // coordinate.
    var coordinate = new Regex(@"(?ix)(?<![A-Z0-9])(?:X|Y|Z|A|B|C)\s*[-+]?(?:[0-9]+(?:[\.,][0-9]*)?|[\.,][0-9]+)", RegexOptions.CultureInvariant);
    foreach ((string blockName, string text) in blocks)
    {
        foreach (string rawLine in NormalizeCustomGCodeRuntimeLines(text))
        {
            // Parenthesised comments and everything after ';' are removed first, so commands that
            // appear only in comments are not rejected.
            string line = Regex.Replace(rawLine, @"\([^)]*\)", " ");
            int comment = line.IndexOf(';');
            if (comment >= 0)
                line = line.Substring(0, comment);

            // The three checks run in a fixed order: forbidden commands, then motion, then bare
            // coordinates. When a line matches more than one, the message names the first kind
            // found.
            Match match = forbidden.Match(line);
            if (match.Success)
            {
                detail = $"Il G-code personalizzato '{blockName}' contiene {match.Value.ToUpperInvariant()}, comando non compatibile con {GetLaserJobStartModeDisplayName(options.StartMode)} perché può alterare la posizione o l'origine usata dal lavoro.";
                return true;
            }
            match = motion.Match(line);
            if (match.Success)
            {
                detail = $"Il G-code personalizzato '{blockName}' contiene {match.Value.ToUpperInvariant()}, comando non compatibile con {GetLaserJobStartModeDisplayName(options.StartMode)} perché Vectorforge non potrebbe più conoscere con certezza la posizione della testa.";
                return true;
            }
            match = coordinate.Match(line);
            if (match.Success)
            {
                detail = $"Il G-code personalizzato '{blockName}' contiene la coordinata {match.Value.ToUpperInvariant()}, non compatibile con {GetLaserJobStartModeDisplayName(options.StartMode)} perché può produrre un movimento modale non tracciato da Vectorforge.";
                return true;
            }
        }
    }
    return false;
}
/// <summary>
/// Produces the whole program. It emits the preamble and modes, the custom start block and air
/// assist, then guides, engraving and cuts. Next come laser and air off, an optional return to the
/// origin, mode resets around the custom end block, and M2. Finally it normalises the lines,
/// optionally strips comments and applies the rotary transform.
/// </summary>
private string BuildLaserGCode(LaserJobOptions options, LaserJobSummary summary)
        {
            // Runs before the estimate, the preflight and any path output, so all of them work
            // from the same rotary-adjusted summary.
            ApplyRotaryRuntimeGeometry(options, summary);
            var lines = new List<string>();
            var estimate = EstimateMainLaserDurationDetailed(options, summary);
            var preflight = BuildMainLaserSafetyPreflightReport(summary, options, null);
            // The header needs both flags. Comment lines are removed later when detailed comments
            // are off, so the header would be dropped anyway.
            if (options.IncludeProfessionalHeader && options.IncludeDetailedComments)
                lines.AddRange(BuildProfessionalGCodeHeader(options, summary, estimate, preflight));
            // Sets the XY plane (G17), cancels cutter compensation (G40) and selects millimetres
            // (G21), then selects the work coordinate system that fits the start mode.
            lines.Add("G00 G17 G40 G21 " + GetLaserJobWorkCoordinateCommand(options));
            lines.Add(options.UseAbsoluteCoordinates ? "G90" : "G91");
            bool laserIsOn = false;
            bool airAssistIsOn = false;
            string? activeLaserModeCommand = null;
            string? pendingCo2LaserModeCommand = null;
            int? activeLaserPowerValue = 0;
            double? activeFeedRate = null;
            int? activeInlinePowerValue = null;
            Point currentPosition = new Point(0, 0);
            // Coordinates are limited to 2 to 5 decimals. With 4 decimals, the half step is
            // 0.00005 and the format is "0.####", so 12.5 prints as "12.5" without trailing zeros.
            int gCodeCoordinateDecimals = Math.Clamp(options.CoordinateDecimals, 2, 5);
            double gCodeCoordinateHalfStep = 0.5 * Math.Pow(10.0, -gCodeCoordinateDecimals);
            string gCodeCoordinateFormat = "0." + new string('#', gCodeCoordinateDecimals);
            // From here on the writer holds the laser, air, mode, feed and position state. Later
            // code reads and changes that state through the writer, not through the locals above.
            var writer = new GCodeWriterContext
            {
                owner = this, options = options, summary = summary, lines = lines,
                laserIsOn = laserIsOn, airAssistIsOn = airAssistIsOn, activeLaserModeCommand = activeLaserModeCommand,
                pendingCo2LaserModeCommand = pendingCo2LaserModeCommand, activeLaserPowerValue = activeLaserPowerValue ?? 0,
                activeFeedRate = activeFeedRate, activeInlinePowerValue = activeInlinePowerValue, currentPosition = currentPosition,
                gCodeCoordinateDecimals = gCodeCoordinateDecimals, gCodeCoordinateHalfStep = gCodeCoordinateHalfStep, gCodeCoordinateFormat = gCodeCoordinateFormat
            };
            // Turns the laser off explicitly before any custom block or motion, whatever state the
            // machine was left in.
            lines.Add("M5");

            // When the summary has no planned paths, its raw paths are turned into planned paths
            // by their index, so older summaries still produce output.
            List<LaserPlannedPath> plannedPaths = summary.PlannedPaths.Count > 0
                ? summary.PlannedPaths
                : summary.Paths.Select((path, index) => writer.CreateLegacyPlannedPath(path.ToList(), index)).ToList();

            writer.EmitCustomGCode("inizio job", options.CustomStartGCode);
            writer.SetAirAssist(options.EnableAirAssist);

            // Safety order: guide marks and engraving are fully completed first.
            // Vector cuts are emitted last.
            writer.RunGroupedPasses(plannedPaths.Where(path => path.Operation == OperationKind.Guide).ToList(), "Segno / guida", 1);
            writer.RunGroupedPasses(plannedPaths.Where(path => IsEngraveLikeOperation(path.Operation)).ToList(), "Incisione", options.EngravePasses);

            // The cut paths are grouped into components. The multipass strategy then decides
            // whether passes run across all components per contour type or one component at a
            // time.
            var cutComponents = BuildCutExecutionComponents(plannedPaths);
            if (options.MultiPassStrategy == GCodeMultiPassStrategy.CompleteLayerPass)
            {
                // In layer mode, the internals of every component are gathered into one group and
                // all primary outer contours into another. Each group runs all of its passes
                // before the other starts.
                var cutPaths = cutComponents.SelectMany(component => component.Where(path => !path.IsPrimaryOuter)).ToList();
                var outerPaths = cutComponents.SelectMany(component => component.Where(path => path.IsPrimaryOuter)).ToList();
                if (options.CutInternalsFirst)
                {
                    writer.RunGroupedPasses(cutPaths, "Interni di tutti i componenti", options.Passes);
                    writer.RunGroupedPasses(outerPaths, "Contorni esterni di tutti i componenti", options.Passes);
                }
                else
                {
                    writer.RunGroupedPasses(outerPaths, "Contorni esterni di tutti i componenti", options.Passes);
                    writer.RunGroupedPasses(cutPaths, "Interni di tutti i componenti", options.Passes);
                }
            }
            else
            {
                // Component labels start at 1 and follow the order returned by
                // BuildCutExecutionComponents.
                int componentNumber = 1;
                foreach (var component in cutComponents)
                {
                    var cutPaths = component.Where(path => !path.IsPrimaryOuter).ToList();
                    var outerPaths = component.Where(path => path.IsPrimaryOuter).ToList();
                    if (options.CutInternalsFirst)
                    {
                        writer.RunGroupedPasses(cutPaths, "Interni componente " + componentNumber.ToString(CultureInfo.InvariantCulture), options.Passes);
                        writer.RunGroupedPasses(outerPaths, "Esterno componente " + componentNumber.ToString(CultureInfo.InvariantCulture), options.Passes);
                    }
                    else
                    {
                        writer.RunGroupedPasses(outerPaths, "Esterno componente " + componentNumber.ToString(CultureInfo.InvariantCulture), options.Passes);
                        writer.RunGroupedPasses(cutPaths, "Interni componente " + componentNumber.ToString(CultureInfo.InvariantCulture), options.Passes);
                    }
                    componentNumber++;
                }
            }

            // The laser goes off and air assist stops before any return move, so the return travel
            // is never done with the beam on.
            writer.TurnLaserOff();
            writer.SetAirAssist(false);
            if (options.ReturnHomeAtEnd)
            {
                lines.Add("M5");
                // With a job started at the current head position, the origin is the place where
                // the head started. A relative move by the negated tracked position returns it
                // there. For example, from (120, 45) it emits G91 followed by G0 X-120 Y-45, and
                // then restores G90.
                if (options.StartMode == LaserJobStartMode.CurrentPosition)
                {
                    lines.Add("; return to the head position used as job origin");
                    lines.Add("G91");
                    lines.Add($"G0 X{writer.FormatCoordinate(-writer.currentPosition.X)} Y{writer.FormatCoordinate(-writer.currentPosition.Y)} F{Fmt(options.TravelSpeed)}");
                    lines.Add("G90");
                    lines.Add("G54");
                }
                else
                {
                    lines.Add("G90");
                    lines.Add(GetLaserJobWorkCoordinateCommand(options));
                    lines.Add(options.StartMode == LaserJobStartMode.UserOrigin ? "; return to saved user origin X0 Y0" : "; return to machine/work origin X0 Y0");
                    lines.Add("G0 X0 Y0 F" + Fmt(options.TravelSpeed));
                    lines.Add("G54");
                }
                // Once the head has returned, the tracked position is set back to the origin so it
                // matches the machine.
                writer.currentPosition = new Point(0, 0);
            }
            // Restores absolute mode and G54 before the custom end block, so it starts from a
            // known state. The block itself may change modes, which the lines below reset before M2.
            lines.Add("G90");
            lines.Add("G54");
            writer.EmitCustomGCode("fine job", options.CustomEndGCode);
            // Resets plane, units, compensation, feed mode, distance mode and coordinate system
            // after the user's end block, so the program finishes in a known state before M2.
            lines.Add("G17 G21 G40 G94");
            lines.Add("G90");
            lines.Add("G54");
            lines.Add("M2");
            IEnumerable<string> outputLines = NormalizeGeneratedGCodeLines(lines);
            // Only lines whose first non-space character is ';' are removed. Parenthesised
            // comments and text after a command on the same line are kept.
            if (!options.IncludeDetailedComments)
                outputLines = outputLines.Where(line => !line.TrimStart().StartsWith(";", StringComparison.Ordinal));
            string gcode = string.Join(Environment.NewLine, outputLines);
            // The rotary transform runs last, on the finished text, after normalisation and
            // comment stripping.
            return ApplyRotaryTransformToGeneratedGCode(options, summary, gcode);
        }

        /// <summary>
        /// Explains in Italian why perforation is not used on a path. It checks the same conditions
        /// as ShouldUsePerforationMode in the same order and returns the first one that fails. If
        /// every check passes, it returns a generic "conditions not valid" message.
        /// </summary>
        private static string GetPerforationSkipReason(LaserJobOptions options, LaserPlannedPath plannedPath, IReadOnlyList<Point> machinePath)
        {
            if (!options.EnablePerforationMode && !ItemUsesPerforation(plannedPath.SourceItem))
                return "disattivato";

            if (plannedPath.Operation != OperationKind.Cut)
                return "non e un taglio";

            if (machinePath.Count < 2)
                return "troppi pochi punti";

            double cutLength = GetEffectivePerforationCutMm(options, plannedPath);
            double gapLength = GetEffectivePerforationGapMm(options, plannedPath);
            if (cutLength <= 0.01)
                return "lunghezza tratto non valida";
            if (gapLength <= 0.01)
                return "lunghezza spazio non valida";
            if (CalculatePolylineLength(machinePath) <= cutLength + gapLength)
                return "percorso troppo corto";

            return "condizioni non valide";
        }

        /// <summary>
        /// Perforation applies when the item or the global option enables it, the path is a cut
        /// with at least two points, both lengths exceed 0.01 mm, and the path is longer than one
        /// cut plus one gap. For example, with a 3 mm cut and a 2 mm gap, the path must be longer
        /// than 5 mm.
        /// </summary>
        private static bool ShouldUsePerforationMode(LaserJobOptions options, LaserPlannedPath plannedPath, IReadOnlyList<Point> machinePath)
        {
            bool enabled = ItemUsesPerforation(plannedPath.SourceItem) || options.EnablePerforationMode;
            double cutLength = GetEffectivePerforationCutMm(options, plannedPath);
            double gapLength = GetEffectivePerforationGapMm(options, plannedPath);
            return enabled
                && plannedPath.Operation == OperationKind.Cut
                && machinePath.Count >= 2
                && cutLength > 0.01
                && gapLength > 0.01
                && CalculatePolylineLength(machinePath) > cutLength + gapLength;
        }

        /// <summary>
        /// Explains in Italian why tabs are not used on a path. It follows the same checks and
        /// order as ShouldUseCutTabs, and ends with a generic message when none of them fail.
        /// </summary>
        private static string GetCutTabsSkipReason(LaserJobOptions options, LaserPlannedPath plannedPath, IReadOnlyList<Point> machinePath)
        {
            if (!options.EnableCutTabs && !ItemUsesTabs(plannedPath.SourceItem))
                return "disattivati";

            if (plannedPath.Operation != OperationKind.Cut)
                return "non e un taglio";

            if (!plannedPath.IsClosed)
                return "percorso aperto";

            if (machinePath.Count < 4)
                return "troppi pochi punti";

            int count = GetEffectiveTabCount(options, plannedPath);
            double width = GetEffectiveTabWidthMm(options, plannedPath);
            if (count <= 0)
                return "numero tabs non valido";
            if (width <= 0.01)
                return "larghezza tabs non valida";

            if (CalculatePolylineLength(machinePath) <= width * count * 2.0)
                return "percorso troppo corto";

            return "condizioni non valide";
        }

        /// <summary>
        /// Tabs need a closed cut path with at least four points, a positive count, a width above
        /// 0.01 mm, and a length above twice the total tab width. For example, 4 tabs of 3 mm need
        /// a path longer than 24 mm.
        /// </summary>
        private static bool ShouldUseCutTabs(LaserJobOptions options, LaserPlannedPath plannedPath, IReadOnlyList<Point> machinePath)
        {
            bool enabled = ItemUsesTabs(plannedPath.SourceItem) || options.EnableCutTabs;
            int count = GetEffectiveTabCount(options, plannedPath);
            double width = GetEffectiveTabWidthMm(options, plannedPath);
            return enabled && plannedPath.Operation == OperationKind.Cut && plannedPath.IsClosed && machinePath.Count >= 4 && count > 0 && width > 0.01 && CalculatePolylineLength(machinePath) > width * count * 2.0;
        }

        /// <summary>
        /// Spaces the tabs evenly by distance along the path and returns their start and end
        /// distances. For example, with length 100, 4 tabs and width 2, the spacing is 25, the
        /// centres are 12.5, 37.5, 62.5 and 87.5, and the first interval is 11.5 to 13.5.
        /// </summary>
        private static List<CutTabInterval> BuildCutTabIntervals(IReadOnlyList<Point> path, int requestedCount, double requestedWidth)
        {
            double length = CalculatePolylineLength(path);
            if (length <= 0.01)
                return new List<CutTabInterval>();

            // The count is limited to 1 to 64, so a requested 0 becomes 1. The width may not
            // exceed a third of the spacing, and the 0.1 mm floor keeps the upper limit of the
            // clamp valid.
            int count = Math.Clamp(requestedCount, 1, 64);
            double width = Math.Clamp(requestedWidth, 0.1, Math.Max(0.1, length / (count * 3.0)));
            // This can only be reached when the 0.1 mm floor makes the tabs too wide for a very
            // short path. For example, 64 tabs on a 0.5 mm path need 9.6 mm, so no tabs are
            // produced.
            if (length <= width * count * 1.5)
                return new List<CutTabInterval>();

            double spacing = length / count;
            var intervals = new List<CutTabInterval>();
            for (int i = 0; i < count; i++)
            {
                double center = (i + 0.5) * spacing;
                double start = Math.Max(0, center - width / 2.0);
                double end = Math.Min(length, center + width / 2.0);
                // Intervals of 0.01 mm or less are dropped, so the result can hold fewer tabs than
                // requested.
                if (end - start > 0.01)
                    intervals.Add(new CutTabInterval(start, end));
            }
            return intervals;
        }

        /// <summary>
        /// Sums the straight-segment lengths between consecutive points. A path with zero or one
        /// point has length 0.
        /// </summary>
        private static double CalculatePolylineLength(IReadOnlyList<Point> path)
        {
            double length = 0;
            for (int i = 1; i < path.Count; i++)
                length += LaserPathDistance(path[i - 1], path[i]);
            return length;
        }

        /// <summary>
        /// Plain Euclidean distance in the same units as the points, which are millimetres for
        /// machine paths.
        /// </summary>
        private static double LaserPathDistance(Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Clamps t to the range 0 to 1, so the result always lies on the segment. From (0,0) to
        /// (10,0), t = 0.25 gives (2.5,0), and t = 1.5 gives (10,0).
        /// </summary>
        private static Point InterpolateOnSegment(Point a, Point b, double t)
        {
            double tt = Math.Clamp(t, 0, 1);
            return new Point(a.X + (b.X - a.X) * tt, a.Y + (b.Y - a.Y) * tt);
        }

    }
}
