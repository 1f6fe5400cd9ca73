/*
 * Checks generated laser G-code against the planned job before it is sent, and turns the findings
 * into a report of Italian error and warning messages. BuildGeneratedGCodeComparisonReport drives
 * the checks. AnalyzeGeneratedGCodeExecution replays the motion to collect counts, distances and
 * the powered work extent, and BuildExpectedMachineWorkBounds projects the planned paths into
 * machine coordinates so the two extents can be compared. ValidateGeneratedGCodeStrict then
 * rescans every line for unexpected commands, out-of-area coordinates, rapids with the laser on,
 * and out-of-range feed or power. When the laser preview checkbox is ticked, rapid travel between
 * paths is also compared with the workspace preview snapshot. Each scan keeps its own modal state,
 * starting in absolute mode at (0,0) with power zero, so the scans do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Rescans the serial ports for the main job panel and asks for the result to be logged.
    /// </summary>
    private void MainJobRefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshMainLaserPorts(writeLog: true);
    }

    /// <summary>
    /// Returns a report whose Errors and Warnings lists gather every finding; bad G-code adds
    /// messages rather than throwing. The execution stats are computed first because most checks
    /// below read them.
    /// </summary>
    private GeneratedGCodeComparisonReport BuildGeneratedGCodeComparisonReport(
        LaserJobSummary summary,
        LaserJobOptions options,
        string generatedGCode)
    {
        var stats = AnalyzeGeneratedGCodeExecution(generatedGCode);
        var expectedBounds = BuildExpectedMachineWorkBounds(summary, options);
        var report = new GeneratedGCodeComparisonReport
        {
            Stats = stats,
            ExpectedWorkBounds = expectedBounds
        };

        // A job with planned paths but no powered G1/G2/G3 move would burn nothing; WorkMoveCount
        // only counts moves whose effective S is above zero.
        if (summary.PlannedPaths.Count > 0 && stats.WorkMoveCount == 0)
        {
            report.Errors.Add("Il G-code generato non contiene movimenti di lavoro G1/G2/G3 con potenza laser maggiore di zero.");
        }

        if (stats.UnsafeRapidWithLaserOnCount > 0)
        {
            report.Errors.Add($"Trovati {stats.UnsafeRapidWithLaserOnCount} movimenti rapidi G0 mentre il laser risulta acceso.");
        }

        // Extents are compared only when both sides produced at least one point, so an empty job
        // or a program with no powered moves skips this check instead of reporting a huge
        // difference.
        if (!expectedBounds.IsEmpty
            && !stats.WorkBounds.IsEmpty)
        {
            // Allowed edge drift is a flat 0.2 mm without arc fitting. With arc fitting it is 1.5
            // times the fit tolerance clamped to 0.001–0.5 mm, never below 0.2. For example, 0.3
            // mm gives 0.45, 0.05 mm gives 0.2, and 2 mm is clamped to 0.5 and gives 0.75.
            var arcTolerance = options.ArcFitMode == GCodeArcFitMode.Off
                ? 0.2
                : Math.Max(0.2, Math.Clamp(options.ArcFitToleranceMm, 0.001, 0.500) * 1.5);

            // Takes the largest absolute difference over the four edges. For example, expected X
            // 10..110 against G-code X 10..110.3 with equal Y gives 0.3 mm, which warns under the
            // 0.2 mm tolerance.
            var boundsDelta = Math.Max(
                Math.Max(Math.Abs(expectedBounds.Left - stats.WorkBounds.Left), Math.Abs(expectedBounds.Right - stats.WorkBounds.Right)),
                Math.Max(Math.Abs(expectedBounds.Top - stats.WorkBounds.Top), Math.Abs(expectedBounds.Bottom - stats.WorkBounds.Bottom)));

            if (boundsDelta > arcTolerance)
            {
                report.Warnings.Add($"Ingombro G-code diverso dal job di {Fmt(boundsDelta)} mm. Job {FormatRectForReport(expectedBounds)}, G-code {FormatRectForReport(stats.WorkBounds)}.");
            }
        }

        // The null-conditional check treats a missing checkbox like an unticked one, so the
        // preview comparison is skipped.
        if (MainJobShowLaserPreviewCheckBox?.IsChecked == true)
        {
            var previewSnapshot = BuildWorkspaceLaserPreviewSnapshot(true, summary);
            // Flags a preview that reports itself out of sync, or one built from a different
            // number of planned paths than the job.
            if (!previewSnapshot.IsSynchronized || previewSnapshot.SourcePlannedPathCount != summary.PlannedPaths.Count)
            {
                report.Warnings.Add($"Anteprima non sincronizzata: job {summary.PlannedPaths.Count}, preview {previewSnapshot.PreviewWorkPathCount}, saltati {previewSnapshot.SkippedPathCount}. Aggiorna prima di fidarti del canvas.");
            }

            if (previewSnapshot.PreviewWorkPathCount > 0)
            {
                var expectedBetweenPathG0 = previewSnapshot.BetweenPathRapidMoveLengthMm;
                var actualBetweenPathG0 = stats.BetweenPathRapidDistanceMm;
                var g0Delta = Math.Abs(expectedBetweenPathG0 - actualBetweenPathG0);
                // Tolerance is 2 mm or 1.5% of the larger distance, whichever is bigger. For
                // example, preview 400 mm and G-code 410 mm differ by 10 against a tolerance of
                // 6.15, so a warning is added. Only between-path travel is compared; the initial
                // and final rapids appear in the message for context.
                var g0Tolerance = Math.Max(2.0, Math.Max(expectedBetweenPathG0, actualBetweenPathG0) * 0.015);
                if (g0Delta > g0Tolerance)
                {
                    report.Warnings.Add($"Distanza G0 tra percorsi diversa: preview {Fmt(expectedBetweenPathG0)} mm, G-code {Fmt(actualBetweenPathG0)} mm. Preview totale {Fmt(previewSnapshot.RapidMoveLengthMm)} mm, iniziale {Fmt(previewSnapshot.InitialRapidMoveLengthMm)} mm. Totale G-code {Fmt(stats.RapidDistanceMm)} mm, iniziale {Fmt(stats.InitialRapidDistanceMm)} mm, origine lavoro finale {Fmt(stats.FinalReturnHomeRapidDistanceMm)} mm.");
                }
            }
        }

        // LaserOnCount counts every line containing M3 or M4, with or without S.
        if (stats.LaserOnCount == 0 && summary.PlannedPaths.Count > 0)
        {
            report.Errors.Add("Il G-code non contiene accensioni laser M3/M4 valide.");
        }

        // Warns only when a multi-path job has at least two cut paths and no engrave-like path at
        // all; a single cut path or any engraving suppresses the warning.
        var cutPathCount = summary.PlannedPaths.Count(path => path.Operation == OperationKind.Cut);
        var engraveLikeCount = summary.PlannedPaths.Count(path => IsEngraveLikeOperation(path.Operation));
        if (summary.PlannedPaths.Count > 1 && cutPathCount > 1 && engraveLikeCount == 0)
        {
            report.Warnings.Add("Nessun percorso di incisione pianificato: tutti i percorsi lavorabili risultano TAGLIO. Se le linee interne dovevano essere incisioni, controlla operazione/livello degli oggetti prima di inviare al laser.");
        }

        // Strict validation findings are merged into the same lists, so one report carries both
        // the execution checks above and the line-level checks.
        var validation = ValidateGeneratedGCodeStrict(generatedGCode, options);
        report.Errors.AddRange(validation.Errors);
        report.Warnings.AddRange(validation.Warnings);

        // The validation counters keep growing after the message lists are capped, so this summary
        // reports the real totals.
        if (validation.HasErrors || validation.HasWarnings)
        {
            report.Warnings.Add($"Validazione severa: comandi non attesi {validation.UnknownCommandCount}, coordinate fuori area {validation.OutsideCoordinateCount}, sequenze G0 sospette {validation.RapidSequenceIssueCount}, G1 senza laser {validation.WorkMoveWithoutLaserCount}, feed sospetti {validation.SuspiciousFeedCount}, potenze sospette {validation.SuspiciousPowerCount}.");
        }

        return report;
    }

    /// <summary>
    /// Walks the program line by line, tracking coordinate mode, current point and laser power, and
    /// returns counters plus capped messages. Each line is passed through StripGCodeComment and
    /// upper-cased first, unlike in AnalyzeGeneratedGCodeExecution.
    /// </summary>
    private StrictGCodeValidationResult ValidateGeneratedGCodeStrict(string generatedGCode, LaserJobOptions options)
    {
        var result = new StrictGCodeValidationResult();
        // Starting state is absolute mode, no G21 seen yet, power 0, laser off and position (0,0).
        var commandAbsolute = true;
        var hasMillimeterUnits = false;
        var currentLaserS = 0;
        var laserIsOff = true;
        var current = new Point(0.0, 0.0);

        var lines = generatedGCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // Line numbers in messages are 1-based.
            var lineNumber = lineIndex + 1;
            var rawLine = lines[lineIndex];
            var line = StripGCodeComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Upper-casing lets lowercase commands match the uppercase codes tested below.
            var upperLine = line.ToUpperInvariant();
            // Motion codes count only at the start of the line, while modal and laser codes such
            // as G90, G21, M3 or M5 count anywhere in it.
            var isRapid = StartsWithGCodeCommand(upperLine, "G0") || StartsWithGCodeCommand(upperLine, "G00");
            var isFeed = StartsWithGCodeCommand(upperLine, "G1") || StartsWithGCodeCommand(upperLine, "G01");
            var isG2 = StartsWithGCodeCommand(upperLine, "G2") || StartsWithGCodeCommand(upperLine, "G02");
            var isG3 = StartsWithGCodeCommand(upperLine, "G3") || StartsWithGCodeCommand(upperLine, "G03");
            var isArc = isG2 || isG3;
            var isMove = isFeed || isArc;
            var isAbsolute = StartsWithGCodeCommand(upperLine, "G90") || ContainsGCodeCommand(upperLine, "G90");
            var isRelative = StartsWithGCodeCommand(upperLine, "G91") || ContainsGCodeCommand(upperLine, "G91");
            var isMillimeters = StartsWithGCodeCommand(upperLine, "G21") || ContainsGCodeCommand(upperLine, "G21");
            var isInches = StartsWithGCodeCommand(upperLine, "G20") || ContainsGCodeCommand(upperLine, "G20");
            var isPlane = StartsWithGCodeCommand(upperLine, "G17") || ContainsGCodeCommand(upperLine, "G17");
            var isCutterComp = StartsWithGCodeCommand(upperLine, "G40") || ContainsGCodeCommand(upperLine, "G40");
            var isCoordinateSystem = StartsWithGCodeCommand(upperLine, "G54") || ContainsGCodeCommand(upperLine, "G54")
                || StartsWithGCodeCommand(upperLine, "G55") || ContainsGCodeCommand(upperLine, "G55");
            // M2 and the M7/M8/M9 accessory codes are recognised only as the first command on the
            // line.
            var isProgramEnd = StartsWithGCodeCommand(upperLine, "M2");
            var isLaserOn = StartsWithGCodeCommand(upperLine, LayerLaserModeM3) || StartsWithGCodeCommand(upperLine, LayerLaserModeM4)
                || ContainsGCodeCommand(upperLine, LayerLaserModeM3) || ContainsGCodeCommand(upperLine, LayerLaserModeM4);
            var isLaserOff = StartsWithGCodeCommand(upperLine, "M5") || ContainsGCodeCommand(upperLine, "M5");
            var isAccessory = StartsWithGCodeCommand(upperLine, "M7") || StartsWithGCodeCommand(upperLine, "M8") || StartsWithGCodeCommand(upperLine, "M9");

            // An unrecognised line is rejected only if it starts with G or M. Other lines, such as
            // bare coordinate or S words, fall through and get only the feed check, because they
            // are neither laser nor motion lines.
            if (!isRapid
                && !isMove
                && !isAbsolute
                && !isRelative
                && !isMillimeters
                && !isInches
                && !isPlane
                && !isCutterComp
                && !isCoordinateSystem
                && !isProgramEnd
                && !isLaserOn
                && !isLaserOff
                && !isAccessory)
            {
                if (upperLine.StartsWith("G", StringComparison.Ordinal) || upperLine.StartsWith("M", StringComparison.Ordinal))
                {
                    result.UnknownCommandCount++;
                    AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: comando non atteso nella pipeline Vectorforge: {line}");
                    continue;
                }
            }

            // These branches are exclusive: a line matched by G21, G20 or G90 is not examined
            // further, so feed, power and motion words on that same line are neither checked nor
            // tracked.
            if (isMillimeters)
            {
                hasMillimeterUnits = true;
            }
            else if (isInches)
            {
                result.Errors.Add($"Riga {lineNumber}: G20 usa pollici. Vectorforge deve esportare in millimetri con G21.");
            }
            else if (isAbsolute)
            {
                commandAbsolute = true;
            }
            else if (!isPlane && !isCutterComp && !isCoordinateSystem && !isProgramEnd && !isAccessory)
            {
                if (isRelative)
                {
                    commandAbsolute = false;
                    // G91 switches tracking to relative coordinates in either case; the warning
                    // only notes that this contradicts the job options.
                    if (options.UseAbsoluteCoordinates)
                    {
                        AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: trovato G91 relativo anche se il job è configurato come G90 assoluto.");
                    }
                }
                else
                {
                    // Feed is checked on every remaining line: zero or negative F is an error, and
                    // F above 30000 is only a capped warning.
                    if (TryReadGCodeWord(upperLine, 'F', out var feed))
                    {
                        if (feed <= 0.0)
                        {
                            result.Errors.Add($"Riga {lineNumber}: feedrate F non valido: {Fmt(feed)}.");
                        }
                        else if (feed > 30000.0)
                        {
                            result.SuspiciousFeedCount++;
                            AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: feedrate molto alto: F{Fmt(feed)}.");
                        }
                    }

                    if (isLaserOn)
                    {
                        // Power from M3/M4 is stored without clamping at zero, so a negative S
                        // leaves currentLaserS negative and the laser counted as off. M3/M4
                        // without S keeps the previous power, so an M3 without S after M5 still
                        // leaves the laser off.
                        if (TryReadGCodeWord(upperLine, 'S', out var onPower))
                        {
                            currentLaserS = (int)Math.Round(onPower);
                            if (onPower < 0.0)
                            {
                                result.Errors.Add($"Riga {lineNumber}: potenza laser negativa S{Fmt(onPower)}.");
                            }
                            else if (onPower > options.MaxSValue)
                            {
                                result.SuspiciousPowerCount++;
                                AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: potenza S{Fmt(onPower)} oltre il massimo profilo S{options.MaxSValue.ToString(CultureInfo.InvariantCulture)}.");
                            }
                        }

                        laserIsOff = currentLaserS <= 0;
                        // A laser-on line without motion is fully handled here; a combined line
                        // continues so its move is checked with the new power.
                        if (!isRapid && !isMove)
                        {
                            continue;
                        }
                    }

                    // M5 anywhere on the line resets power to zero; any motion on the same line is
                    // then not tracked, and the current point stays put.
                    if (isLaserOff)
                    {
                        currentLaserS = 0;
                        laserIsOff = true;
                    }
                    else if (isRapid || isMove)
                    {
                        var hasX = TryReadGCodeWord(upperLine, 'X', out var x);
                        var hasY = TryReadGCodeWord(upperLine, 'Y', out var y);
                        // Without X or Y nothing moves. A G1/G2/G3 carrying only S updates the
                        // modal power, with negatives clamped to 0. A bare G0 is ignored silently,
                        // and a feed or arc with neither coordinates nor S gets a warning.
                        if (!hasX && !hasY)
                        {
                            if (!isRapid && isMove && TryReadGCodeWord(upperLine, 'S', out var powerOnlyS))
                            {
                                currentLaserS = Math.Max(0, (int)Math.Round(powerOnlyS));
                                laserIsOff = currentLaserS <= 0;
                            }
                            else if (!isRapid)
                            {
                                var moveCode = isRapid ? "G0" : (isG2 ? "G2" : (isG3 ? "G3" : "G1"));
                                AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: movimento {moveCode} senza coordinate X/Y.");
                            }

                            continue;
                        }

                        // Missing axes keep their value: absolute mode reuses the current
                        // coordinate and relative mode adds zero. From (10,5), relative X2 gives
                        // (12,5) and absolute X2 gives (2,5).
                        var next = commandAbsolute
                            ? new Point(hasX ? x : current.X, hasY ? y : current.Y)
                            : new Point(current.X + (hasX ? x : 0.0), current.Y + (hasY ? y : 0.0));

                        // The machine-area check runs only in user-origin start mode; end points
                        // are tested here, and arcs also get their swept extent tested below.
                        if (options.StartMode == LaserJobStartMode.UserOrigin && IsMachinePointOutsideConfiguredArea(next, options))
                        {
                            result.OutsideCoordinateCount++;
                            AddLimitedValidationMessage(result.Errors, 12, $"Riga {lineNumber}: coordinata fuori area macchina X{Fmt(next.X)} Y{Fmt(next.Y)} su area {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm.");
                        }

                        if (isArc)
                        {
                            var hasI = TryReadGCodeWord(upperLine, 'I', out var arcCenterX);
                            var hasJ = TryReadGCodeWord(upperLine, 'J', out var arcCenterY);

                            if (!hasI && !hasJ)
                            {
                                result.Errors.Add($"Riga {lineNumber}: arco {(isG2 ? "G2" : "G3")} senza centro I/J.");
                            }
                            else if (!TryDescribeGCodeArc(current, next, hasI ? arcCenterX : 0.0, hasJ ? arcCenterY : 0.0, isG2, out var arcCenter, out var arcRadius, out var arcSweep))
                            {
                                result.Errors.Add($"Riga {lineNumber}: arco {(isG2 ? "G2" : "G3")} geometricamente non valido o con raggi iniziale/finale incoerenti.");
                            }
                            else if (options.StartMode == LaserJobStartMode.UserOrigin)
                            {
                                // The whole swept box of the arc is tested, not only its end
                                // point, so an arc bulging past an edge is caught even when both
                                // ends lie inside; 0.001 mm of slack is allowed on each edge.
                                var arcBounds = Rect.Empty;
                                AddGCodeArcToBounds(ref arcBounds, current, next, arcCenter, arcRadius, isG2, arcSweep);
                                if (arcBounds.Left < -0.001
                                    || arcBounds.Top < -0.001
                                    || arcBounds.Right > options.MachineWidth + 0.001
                                    || arcBounds.Bottom > options.MachineHeight + 0.001)
                                {
                                    result.OutsideCoordinateCount++;
                                    AddLimitedValidationMessage(result.Errors, 12, $"Riga {lineNumber}: arco fuori area macchina. Ingombro X{Fmt(arcBounds.Left)}-{Fmt(arcBounds.Right)} Y{Fmt(arcBounds.Top)}-{Fmt(arcBounds.Bottom)}.");
                                }
                            }
                        }

                        // Effective power for this line is the modal S unless the line carries its
                        // own S. That S is clamped at zero for the decisions below, while a
                        // negative value is still reported.
                        var powerS = currentLaserS;
                        var hasS = TryReadGCodeWord(upperLine, 'S', out var currentS);
                        if (hasS)
                        {
                            powerS = Math.Max(0, (int)Math.Round(currentS));
                            if (currentS < 0.0)
                            {
                                result.Errors.Add($"Riga {lineNumber}: potenza laser negativa S{Fmt(currentS)}.");
                            }
                            else if (currentS > options.MaxSValue)
                            {
                                result.SuspiciousPowerCount++;
                                AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: potenza S{Fmt(currentS)} oltre il massimo profilo S{options.MaxSValue.ToString(CultureInfo.InvariantCulture)}.");
                            }
                        }

                        if (isRapid)
                        {
                            // A G0 is an error if it carries S above zero, or if the laser state
                            // tracked from earlier lines is still on because no M5 or zero-power
                            // command came in between.
                            if (powerS > 0 || !laserIsOff)
                            {
                                result.RapidSequenceIssueCount++;
                                AddLimitedValidationMessage(result.Errors, 12, $"Riga {lineNumber}: G0 non preceduto da spegnimento laser sicuro M5.");
                            }
                        }
                        else if (isMove)
                        {
                            // G1/G2/G3 with zero effective power gets a warning, not an error.
                            if (powerS <= 0)
                            {
                                result.WorkMoveWithoutLaserCount++;
                                var moveCode = isG2 ? "G2" : (isG3 ? "G3" : "G1");
                                AddLimitedValidationMessage(result.Warnings, 12, $"Riga {lineNumber}: {moveCode} con potenza laser nulla/spenta.");
                            }

                            // Only an explicit S changes the modal power, but laserIsOff follows
                            // this move's effective power in either case.
                            if (hasS)
                            {
                                currentLaserS = powerS;
                            }

                            laserIsOff = powerS <= 0;
                        }

                        // The point advances even for flagged moves, so later coordinates stay
                        // consistent with the program.
                        current = next;
                    }
                }
            }
        }

        // G21 needs to appear only once anywhere in the file; its absence is a warning, not an
        // error.
        if (!hasMillimeterUnits)
        {
            result.Warnings.Add("Il G-code non dichiara esplicitamente G21. Vectorforge dovrebbe lavorare sempre in millimetri.");
        }

        return result;
    }

    /// <summary>
    /// Adds messages until the list holds limit entries, then adds one overflow note, then drops
    /// further messages. The count includes entries added directly with Add, so a limited message
    /// is dropped once other errors have filled the list, while direct Add calls still append after
    /// the note.
    /// </summary>
    private static void AddLimitedValidationMessage(List<string> target, int limit, string message)
    {
        if (target.Count < limit)
        {
            target.Add(message);
            return;
        }

        if (target.Count == limit)
        {
            target.Add("Altri messaggi simili omessi per non trasformare il report in un romanzo russo.");
        }
    }

    /// <summary>
    /// Maps every planned path from canvas to machine coordinates using the job options and the
    /// summary bounds, and returns the box around all resulting points; the G-code work extent is
    /// compared with this box.
    /// </summary>
    private Rect BuildExpectedMachineWorkBounds(LaserJobSummary summary, LaserJobOptions options)
    {
        var points = new List<Point>();
        foreach (var path in summary.PlannedPaths)
        {
            points.AddRange(ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds));
        }

        return BuildPointBounds(points);
    }

    /// <summary>
    /// Replays the program to measure it: counts laser on/off lines and rapid and powered work
    /// moves, sums their lengths, and grows the box of powered work. Parsing is narrower than in
    /// the strict validator: only lines starting with ';' are skipped as comments, G90, G91 and M5
    /// are recognised only when they make up the whole line, and lines are not upper-cased.
    /// </summary>
    private static GeneratedGCodeExecutionStats AnalyzeGeneratedGCodeExecution(string generatedGCode)
    {
        var stats = new GeneratedGCodeExecutionStats();
        var commandAbsolute = true;
        // Becomes true at the first powered work move and is never reset, so it separates rapids
        // made before any work from all later ones.
        var includeWorkInCurrentPath = false;
        var current = new Point(0.0, 0.0);
        var currentLaserS = 0;
        // Every rapid is recorded with its end points, its length and whether work preceded it,
        // for ClassifyGeneratedRapidDistances.
        var rapidMoves = new List<(Point Start, Point End, double Length, bool FollowsWork)>();
        var lines = generatedGCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(line, "G90", StringComparison.OrdinalIgnoreCase))
            {
                commandAbsolute = true;
                continue;
            }

            if (string.Equals(line, "G91", StringComparison.OrdinalIgnoreCase))
            {
                commandAbsolute = false;
                continue;
            }

            var isLaserOn = StartsWithGCodeCommand(line, LayerLaserModeM3) || StartsWithGCodeCommand(line, LayerLaserModeM4)
                || ContainsGCodeCommand(line, LayerLaserModeM3) || ContainsGCodeCommand(line, LayerLaserModeM4);
            if (isLaserOn)
            {
                stats.LaserOnCount++;
                // M3/M4 without S keeps the previous power, and a negative S is clamped to 0. A
                // laser-on line that does not start with a motion code ends here.
                currentLaserS = TryReadGCodeWord(line, 'S', out var onPower) ? Math.Max(0, (int)Math.Round(onPower)) : currentLaserS;
                if (!StartsWithGCodeCommand(line, "G0")
                    && !StartsWithGCodeCommand(line, "G00")
                    && !StartsWithGCodeCommand(line, "G1")
                    && !StartsWithGCodeCommand(line, "G01")
                    && !StartsWithGCodeCommand(line, "G2")
                    && !StartsWithGCodeCommand(line, "G02")
                    && !StartsWithGCodeCommand(line, "G3")
                    && !StartsWithGCodeCommand(line, "G03"))
                {
                    continue;
                }
            }

            if (string.Equals(line, "M5", StringComparison.OrdinalIgnoreCase))
            {
                stats.LaserOffCount++;
                currentLaserS = 0;
                continue;
            }

            var isRapid = StartsWithGCodeCommand(line, "G0") || StartsWithGCodeCommand(line, "G00");
            var isFeed = StartsWithGCodeCommand(line, "G1") || StartsWithGCodeCommand(line, "G01");
            var isG2 = StartsWithGCodeCommand(line, "G2") || StartsWithGCodeCommand(line, "G02");
            var isG3 = StartsWithGCodeCommand(line, "G3") || StartsWithGCodeCommand(line, "G03");
            var isArc = isG2 || isG3;
            var isWorkInside = isFeed || isArc;
            if (!isRapid && !isWorkInside)
            {
                continue;
            }

            var hasX = TryReadGCodeWord(line, 'X', out var x);
            var hasY = TryReadGCodeWord(line, 'Y', out var y);
            // Effective power is the line's own S, clamped at 0, or otherwise the modal one.
            var lineLaserS = currentLaserS;
            if (TryReadGCodeWord(line, 'S', out var s))
            {
                lineLaserS = Math.Max(0, (int)Math.Round(s));
            }

            // Lines without X or Y do not move, but a G1/G2/G3 carrying S still updates the modal
            // power.
            if (!hasX && !hasY)
            {
                if (isWorkInside && TryReadGCodeWord(line, 'S', out _))
                {
                    currentLaserS = lineLaserS;
                }

                continue;
            }

            var next = commandAbsolute
                ? new Point(hasX ? x : current.X, hasY ? y : current.Y)
                : new Point(current.X + (hasX ? x : 0.0), current.Y + (hasY ? y : 0.0));

            var length = (next - current).Length;
            var arcCenter = default(Point);
            var arcRadius = 0.0;
            var arcSweep = 0.0;
            var arcDescribed = false;
            if (isArc)
            {
                var hasArcCenterX = TryReadGCodeWord(line, 'I', out var arcCenterX);
                var hasArcCenterY = TryReadGCodeWord(line, 'J', out var arcCenterY);
                if (hasArcCenterX || hasArcCenterY)
                {
                    arcDescribed = TryDescribeGCodeArc(
                        current,
                        next,
                        hasArcCenterX ? arcCenterX : 0.0,
                        hasArcCenterY ? arcCenterY : 0.0,
                        isG2,
                        out arcCenter,
                        out arcRadius,
                        out arcSweep);
                    if (arcDescribed)
                    {
                        length = arcRadius * arcSweep;
                    }
                }
            }

            if (isRapid)
            {
                stats.RapidMoveCount++;
                stats.RapidDistanceMm += length;
                rapidMoves.Add((current, next, length, includeWorkInCurrentPath));
                // A rapid counts as unsafe when its effective S is above zero, whether from its
                // own S word or carried over from an M3/M4 or powered move with no M5 since.
                if (lineLaserS > 0)
                {
                    stats.UnsafeRapidWithLaserOnCount++;
                }
            }
            else if (isWorkInside && lineLaserS > 0)
            {
                stats.WorkMoveCount++;
                if (isArc)
                {
                    stats.ArcMoveCount++;
                }

                stats.PoweredWorkDistanceMm += length;
                includeWorkInCurrentPath = true;
                // The box is copied into a local and written back so the ref helpers can grow it;
                // arcs add their swept extent, and straight moves add both end points.
                var workBounds = stats.WorkBounds;
                if (arcDescribed)
                {
                    AddGCodeArcToBounds(ref workBounds, current, next, arcCenter, arcRadius, isG2, arcSweep);
                }
                else
                {
                    AddPointToBounds(ref workBounds, current);
                    AddPointToBounds(ref workBounds, next);
                }

                stats.WorkBounds = workBounds;
            }

            // An explicit S on any move, including G0, becomes the modal power, so G0 S0 also
            // turns the tracked power off.
            if (TryReadGCodeWord(line, 'S', out _))
            {
                currentLaserS = lineLaserS;
            }

            current = next;
        }

        ClassifyGeneratedRapidDistances(stats, rapidMoves);
        return stats;
    }

    /// <summary>
    /// Splits total rapid distance into the approach before any work, a final return to origin, and
    /// the remaining between-path travel that the report compares with the preview. For example,
    /// rapids of 5 mm before work, then 20, 30 and 40 mm with the last one ending at (0,0), give
    /// initial 5, final return 40 and between-path 50 out of a 95 mm total.
    /// </summary>
    private static void ClassifyGeneratedRapidDistances(GeneratedGCodeExecutionStats stats, IReadOnlyList<(Point Start, Point End, double Length, bool FollowsWork)> rapidMoves)
    {
        // With no rapids only the between-path figure is set; the initial and final fields keep
        // whatever values they already hold.
        if (rapidMoves.Count == 0)
        {
            stats.BetweenPathRapidDistanceMm = 0.0;
            return;
        }

        stats.InitialRapidDistanceMm = rapidMoves.Where(move => !move.FollowsWork).Sum(move => move.Length);

        var finalReturn = 0.0;
        // Scans back from the last rapid. Zero-length rapids are skipped, the first real rapid
        // counts as the return only if it ends within 0.01 mm of (0,0), and reaching a rapid made
        // before any work stops the search.
        for (var index = rapidMoves.Count - 1; index >= 0; index--)
        {
            var move = rapidMoves[index];
            if (!move.FollowsWork)
            {
                break;
            }

            if (IsNearMachineOrigin(move.End) && move.Length > 0.001)
            {
                finalReturn = move.Length;
                break;
            }

            if (move.Length > 0.001)
            {
                break;
            }
        }

        stats.FinalReturnHomeRapidDistanceMm = finalReturn;
        // Floored at zero so the between-path figure is never negative.
        stats.BetweenPathRapidDistanceMm = Math.Max(0.0, stats.RapidDistanceMm - stats.InitialRapidDistanceMm - stats.FinalReturnHomeRapidDistanceMm);
    }

    /// <summary>
    /// Origin means machine (0,0), with 0.01 mm of slack on each axis.
    /// </summary>
    private static bool IsNearMachineOrigin(Point point) => Math.Abs(point.X) <= 0.01 && Math.Abs(point.Y) <= 0.01;

    /// <summary>
    /// The first point seeds a zero-size box at that point, and later points extend it with
    /// Rect.Union.
    /// </summary>
    private static void AddPointToBounds(ref Rect bounds, Point point)
    {
        if (bounds.IsEmpty)
        {
            bounds = new Rect(point, point);
        }
        else
        {
            bounds.Union(point);
        }
    }
}
