/*
 * Works out rotary attachment geometry: steps per output turn, the physical, logical and drive
 * circumferences, and recommended steps per mm or per degree. It also cleans up the rotary options
 * in place, builds the status line and warning list, and rewrites generated G-code motion lines
 * from Y to A degrees when the A-axis mode is selected. The second half handles the raster
 * scanning offset: it cleans up the calibration points, interpolates an offset for the work speed,
 * decides for each path whether scanning is bidirectional and whether the offset applies, and
 * shifts the line's machine points within the machine area. ApplyRotaryRuntimeGeometry writes its
 * cleaned values back into the options, so later resolver calls see clamped diameters and the
 * Safe* step values. EvaluateScanningOffsetValues searches its list as if sorted ascending by
 * speed, which is the order NormalizeScanningOffsetCalibrationPoints produces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Multiplies motor steps, microsteps and gear ratio, each passed through its Safe* helper
        /// first; for example 200 × 16 × 1 gives 3200 steps per output turn.
        /// </summary>
        private static double ResolveRotaryStepsPerOutputRevolution(LaserJobOptions options)
        {
            return SafeRotaryMotorStepsPerRev(options.RotaryMotorStepsPerRev)
                * SafeRotaryMicrosteps(options.RotaryMicrosteps)
                * SafeRotaryGearRatio(options.RotaryGearRatio);
        }

        /// <summary>
        /// Depends only on RotaryDiameterMm; unlike the logical resolver, it never looks at
        /// RotaryCircumferenceMm or the fit-to-object flag.
        /// </summary>
        private static double ResolveRotaryPhysicalWorkpieceCircumferenceMm(LaserJobOptions options)
        {
            return ComputeRotaryCircumferenceMm(options.RotaryDiameterMm);
        }

        /// <summary>
        /// Returns 0 when options are null or rotary is off, and callers treat 0.001 or less as
        /// invalid. Fit-to-object is used only if a summary has non-empty bounds taller than 0.001
        /// mm. Otherwise a positive RotaryCircumferenceMm wins over the diameter, and the result is
        /// clamped to 1..100000.
        /// </summary>
        private static double ResolveRotaryLogicalWorkpieceCircumferenceMm(LaserJobOptions options, LaserJobSummary summary = null)
        {
            if (options == null || !options.RotaryEnabled)
            {
                return 0.0;
            }

            if (options.RotaryUseObjectHeightAsCircumference && summary != null && !summary.Bounds.IsEmpty && summary.Bounds.Height > 0.001)
            {
                return Math.Clamp(summary.Bounds.Height, 1.0, 100000.0);
            }

            // ApplyRotaryRuntimeGeometry stores this method's result back into
            // RotaryCircumferenceMm. Later calls therefore take the first branch and return that
            // stored value instead of recomputing from the diameter.
            double physicalCircumference = options.RotaryCircumferenceMm > 0.0
                ? options.RotaryCircumferenceMm
                : ResolveRotaryPhysicalWorkpieceCircumferenceMm(options);
            return Math.Clamp(physicalCircumference, 1.0, 100000.0);
        }

        /// <summary>
        /// With roller hardware the motor turns a roller, so the roller diameter sets the distance
        /// per turn; it falls back to 20 mm when not finite or not positive. Any other hardware
        /// type uses the workpiece's own circumference.
        /// </summary>
        private static double ResolveRotaryDriveCircumferenceMm(LaserJobOptions options)
        {
            if (string.Equals(NormalizeRotaryHardwareType(options.RotaryHardwareType), RotaryHardwareRoller, StringComparison.OrdinalIgnoreCase))
            {
                double rollerDiameter = double.IsFinite(options.RotaryRollerDiameterMm) && options.RotaryRollerDiameterMm > 0.0
                    ? options.RotaryRollerDiameterMm
                    : 20.0;
                return ComputeRotaryCircumferenceMm(rollerDiameter);
            }

            return ResolveRotaryPhysicalWorkpieceCircumferenceMm(options);
        }

        /// <summary>
        /// Steps per turn divided by drive circumference; for example 3200 steps over a 64 mm drive
        /// circumference gives 50 steps/mm.
        /// </summary>
        private static double ResolveRotaryRecommendedYAxisStepsPerMm(LaserJobOptions options)
        {
            double driveCircumference = ResolveRotaryDriveCircumferenceMm(options);
            // Written as a negated comparison so a NaN circumference also returns 0 rather than
            // dividing.
            if (!(driveCircumference > 0.001))
            {
                return 0.0;
            }

            return ResolveRotaryStepsPerOutputRevolution(options) / driveCircumference;
        }

        /// <summary>
        /// Independent of any circumference, because the A value is an angle: 3200 steps per turn
        /// gives about 8.889 steps per degree.
        /// </summary>
        private static double ResolveRotaryRecommendedAAxisStepsPerDegree(LaserJobOptions options)
        {
            return ResolveRotaryStepsPerOutputRevolution(options) / 360.0;
        }

        /// <summary>
        /// Only the normalized chuck type gets the chuck label; every other value is shown as
        /// rollers.
        /// </summary>
        private static string GetRotaryHardwareDisplayName(string value)
        {
            return string.Equals(NormalizeRotaryHardwareType(value), RotaryHardwareChuck, StringComparison.OrdinalIgnoreCase)
                ? "Mandrino / chuck"
                : "Rulli";
        }

        /// <summary>
        /// Mutates options in place and does nothing when rotary is off. Out-of-range values are
        /// replaced here so that every resolver called afterwards works with the same cleaned
        /// numbers.
        /// </summary>
        private static void ApplyRotaryRuntimeGeometry(LaserJobOptions options, LaserJobSummary summary)
        {
            if (!options.RotaryEnabled)
            {
                return;
            }

            options.RotaryMode = NormalizeRotaryMode(options.RotaryMode);
            options.RotaryHardwareType = NormalizeRotaryHardwareType(options.RotaryHardwareType);
            // Non-positive or NaN diameters fail the comparison and get the 50 mm default; valid
            // ones are clamped to 1..10000 mm. The roller diameter below follows the same rule
            // with a 20 mm default.
            options.RotaryDiameterMm = options.RotaryDiameterMm > 0.0
                ? Math.Clamp(options.RotaryDiameterMm, 1.0, 10000.0)
                : 50.0;
            options.RotaryRollerDiameterMm = options.RotaryRollerDiameterMm > 0.0
                ? Math.Clamp(options.RotaryRollerDiameterMm, 1.0, 10000.0)
                : 20.0;
            options.RotaryMotorStepsPerRev = SafeRotaryMotorStepsPerRev(options.RotaryMotorStepsPerRev);
            options.RotaryMicrosteps = SafeRotaryMicrosteps(options.RotaryMicrosteps);
            options.RotaryGearRatio = SafeRotaryGearRatio(options.RotaryGearRatio);
            // A non-finite safe margin becomes 2 mm; otherwise it is limited to 0..1000 mm.
            options.RotarySafeMarginMm = double.IsFinite(options.RotarySafeMarginMm) ? Math.Clamp(options.RotarySafeMarginMm, 0.0, 1000.0) : 2.0;

            // Must run after the diameter and step values above are cleaned, since both
            // circumference resolvers read them.
            options.RotaryCircumferenceMm = ResolveRotaryLogicalWorkpieceCircumferenceMm(options, summary);
            options.RotaryDriveCircumferenceMm = ResolveRotaryDriveCircumferenceMm(options);
            if (options.RotaryCircumferenceMm > 0.0)
            {
                // In modalità A gradi il programma è in gradi, ma la logica foglio/simulazione resta su una lunghezza lineare equivalente.
                options.MachineHeight = options.RotaryCircumferenceMm;
            }
        }

        private static string GetRotaryModeDisplayName(string mode)
        {
            return string.Equals(NormalizeRotaryMode(mode), RotaryModeAAxisDegrees, StringComparison.OrdinalIgnoreCase)
                ? "A asse in gradi"
                : "Y asse, mm superficie";
        }

        /// <summary>
        /// Builds one status line. The roller diameter appears only for roller hardware, the
        /// recommended step value matches the selected mode, and the reversed-rotation note comes
        /// last.
        /// </summary>
        private static string BuildRotaryStatusText(LaserJobOptions options, LaserJobSummary summary)
        {
            if (!options.RotaryEnabled)
            {
                return "Rotary: disattivato";
            }

            double logicalCircumference = ResolveRotaryLogicalWorkpieceCircumferenceMm(options, summary);
            double physicalCircumference = ResolveRotaryPhysicalWorkpieceCircumferenceMm(options);
            ResolveRotaryDriveCircumferenceMm(options);
            string modeName = GetRotaryModeDisplayName(options.RotaryMode);
            string hardwareName = GetRotaryHardwareDisplayName(options.RotaryHardwareType);
            string objectHeight = summary.Bounds.IsEmpty ? "--" : Fmt(summary.Bounds.Height) + " mm";
            string circumferenceSource = options.RotaryUseObjectHeightAsCircumference ? "fit oggetto=360°" : "diametro pezzo";
            string mirrorText = options.RotaryMirrorY ? ", rotazione invertita" : string.Empty;
            string rollerText = string.Equals(NormalizeRotaryHardwareType(options.RotaryHardwareType), RotaryHardwareRoller, StringComparison.OrdinalIgnoreCase)
                ? " | rullo " + Fmt(options.RotaryRollerDiameterMm) + " mm"
                : string.Empty;
            // A mode reports steps per degree; any other mode reports steps per mm under the $101
            // label.
            string recommendedStep = string.Equals(NormalizeRotaryMode(options.RotaryMode), RotaryModeAAxisDegrees, StringComparison.OrdinalIgnoreCase)
                ? " | A consigliato " + Fmt(ResolveRotaryRecommendedAAxisStepsPerDegree(options)) + " step/°"
                : " | $101 consigliato " + Fmt(ResolveRotaryRecommendedYAxisStepsPerMm(options)) + " step/mm";

            return $"Rotary: ON ({hardwareName}, {modeName}) | pezzo Ø {Fmt(options.RotaryDiameterMm)} mm | circ. fisica {Fmt(physicalCircumference)} mm | circ. lavoro {Fmt(logicalCircumference)} mm | altezza oggetto {objectHeight} | {circumferenceSource}{rollerText}{recommendedStep}{mirrorText}";
        }

        /// <summary>
        /// Returns an empty list when rotary is off. Once the circumference check passes, exactly
        /// one hardware note and one mode note are always added, so an enabled, valid setup yields
        /// at least two entries.
        /// </summary>
        private static List<string> BuildRotaryWarnings(LaserJobOptions options, LaserJobSummary summary)
        {
            List<string> warnings = new List<string>();
            if (!options.RotaryEnabled)
            {
                return warnings;
            }

            double logicalCircumference = ResolveRotaryLogicalWorkpieceCircumferenceMm(options, summary);
            double physicalCircumference = ResolveRotaryPhysicalWorkpieceCircumferenceMm(options);
            double driveCircumference = ResolveRotaryDriveCircumferenceMm(options);
            // Returns early so that no later message is built from an unusable circumference.
            if (logicalCircumference <= 0.001 || physicalCircumference <= 0.001 || driveCircumference <= 0.001)
            {
                warnings.Add("Rotary: diametri/circonferenze non validi. Controlla diametro pezzo e, per i rulli, diametro rullo motore.");
                return warnings;
            }

            if (!summary.Bounds.IsEmpty)
            {
                // Usable height is the logical circumference minus the margin at both ends, with a
                // negative margin counted as 0; for example 157 mm with a 2 mm margin leaves 153
                // mm.
                double safeDraw = Math.Max(0.0, logicalCircumference - Math.Max(0.0, options.RotarySafeMarginMm) * 2.0);
                // Skipped under fit-to-object, because then the drawing height is itself the
                // circumference; the 0.01 mm tolerance keeps rounding noise from raising the
                // warning.
                if (!options.RotaryUseObjectHeightAsCircumference && safeDraw > 0.0 && summary.Bounds.Height > safeDraw + 0.01)
                {
                    warnings.Add($"Rotary: altezza lavoro {Fmt(summary.Bounds.Height)} mm oltre circonferenza utile {Fmt(safeDraw)} mm. Scala/riduci il lavoro o usa fit oggetto=360°.");
                }

                if (summary.Bounds.Height < 1.0)
                {
                    warnings.Add("Rotary: altezza lavoro molto piccola. Controlla scala e orientamento prima di inviare.");
                }
            }

            if (string.Equals(NormalizeRotaryHardwareType(options.RotaryHardwareType), RotaryHardwareRoller, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("Rotary rulli: la calibrazione meccanica usa il diametro del rullo motore (" + Fmt(options.RotaryRollerDiameterMm) + " mm), non il diametro del bicchiere. Il diametro pezzo serve per capire il giro completo/incisione a 360°.");
            }
            else
            {
                warnings.Add("Rotary mandrino/chuck: la calibrazione usa il diametro reale del pezzo (" + Fmt(options.RotaryDiameterMm) + " mm), perché il motore ruota direttamente il cilindro.");
            }

            if (options.RotaryUseObjectHeightAsCircumference)
            {
                warnings.Add("Fit 360°: l'altezza attuale del disegno viene trattata come un giro completo. Il diametro fisico resta comunque necessario per calcoli meccanici e avvisi.");
            }

            if (string.Equals(NormalizeRotaryMode(options.RotaryMode), RotaryModeYAxisSurface, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("Rotary Y: il G-code resta X/Y in millimetri superficie. Vectorforge NON modifica $101: valore consigliato " + Fmt(ResolveRotaryRecommendedYAxisStepsPerMm(options)) + " step/mm, da verificare manualmente sulla macchina.");
            }
            else
            {
                warnings.Add("Rotary A: il G-code sostituisce Y con A in gradi. Valore indicativo A " + Fmt(ResolveRotaryRecommendedAAxisStepsPerDegree(options)) + " step/°. Usalo solo se il firmware supporta davvero l'asse A.");
            }

            return warnings;
        }

        /// <summary>
        /// Leaves the text untouched unless rotary is on, the G-code is non-blank and the mode is A
        /// degrees. Y-surface mode keeps X/Y in millimetres and relies on machine calibration
        /// instead.
        /// </summary>
        private static string ApplyRotaryTransformToGeneratedGCode(LaserJobOptions options, LaserJobSummary summary, string gcode)
        {
            if (!options.RotaryEnabled || string.IsNullOrWhiteSpace(gcode))
            {
                return gcode;
            }

            // Writes the normalized mode and hardware type back into options as a side effect,
            // even when the mode check below then returns early.
            options.RotaryMode = NormalizeRotaryMode(options.RotaryMode);
            options.RotaryHardwareType = NormalizeRotaryHardwareType(options.RotaryHardwareType);
            if (!string.Equals(options.RotaryMode, RotaryModeAAxisDegrees, StringComparison.OrdinalIgnoreCase))
            {
                return gcode;
            }

            double logicalCircumference = ResolveRotaryLogicalWorkpieceCircumferenceMm(options, summary);
            double physicalCircumference = ResolveRotaryPhysicalWorkpieceCircumferenceMm(options);
            double driveCircumference = ResolveRotaryDriveCircumferenceMm(options);
            if (logicalCircumference <= 0.001 || physicalCircumference <= 0.001 || driveCircumference <= 0.001)
            {
                return gcode;
            }

            // With a user-origin start and a non-empty drawing, Y is measured from Bounds.Top, so
            // in absolute mode a Y equal to Top becomes A0; otherwise raw Y is used.
            double yZeroReference = options.StartMode == LaserJobStartMode.UserOrigin && !summary.Bounds.IsEmpty
                ? summary.Bounds.Top
                : 0.0;

            // Carriage returns are dropped and the lines are rejoined with Environment.NewLine, so
            // the output uses the platform's line endings whatever the input used.
            string[] lines = gcode.Replace("\r", string.Empty).Split('\n');
            List<string> output = new List<string>(lines.Length + 10);
            // Header comment lines go before all program lines; the extra capacity of 10 leaves
            // room for them.
            if (options.IncludeDetailedComments)
            {
                output.Add("; Rotary transform: Y -> A degrees");
                output.Add("; Rotary hardware: " + GetRotaryHardwareDisplayName(options.RotaryHardwareType));
                output.Add($"; Rotary workpiece diameter: {Fmt(options.RotaryDiameterMm)} mm, physical circumference: {Fmt(physicalCircumference)} mm");
                output.Add($"; Rotary logical circumference: {Fmt(logicalCircumference)} mm, drive circumference: {Fmt(driveCircumference)} mm, Y zero reference: {Fmt(yZeroReference)} mm");
            }

            // Each line is converted on its own, with no modal state carried between lines.
            foreach (string rawLine in lines)
            {
                output.Add(TransformRotaryGCodeLineYToA(rawLine, logicalCircumference, physicalCircumference, driveCircumference, yZeroReference, options.UseAbsoluteCoordinates, options.RotaryMirrorY));
            }

            return string.Join(Environment.NewLine, output);
        }

        private static string TransformRotaryGCodeLineYToA(
            string rawLine,
            double logicalCircumferenceMm,
            double physicalWorkpieceCircumferenceMm,
            double driveCircumferenceMm,
            double absoluteYOffset,
            bool absoluteCoordinates,
            bool mirrorY)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                return rawLine;
            }

            string line = rawLine;
            string comment = string.Empty;
            // Only a semicolon starts a comment here; everything from the first one is kept aside
            // and re-appended after conversion.
            int commentIndex = rawLine.IndexOf(';');
            if (commentIndex >= 0)
            {
                line = rawLine.Substring(0, commentIndex);
                comment = rawLine.Substring(commentIndex);
            }

            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                return rawLine;
            }

            // Splits on spaces only, so words must be separated: "G1X10Y5" is a single token that
            // does not match a motion command, and the line is returned unchanged.
            string[] tokens = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return rawLine;
            }

            // The first word must be exactly G0, G00, G1 or G01 in any case; a motion line that
            // relies on a modal G word without repeating it is left as is.
            string motion = tokens[0].Trim().ToUpperInvariant();
            bool isMotion = motion == "G0" || motion == "G00" || motion == "G1" || motion == "G01";
            if (!isMotion)
            {
                return rawLine;
            }

            List<string> outputTokens = new List<string>(tokens.Length + 1);
            bool foundY = false;
            double rawY = 0.0;
            foreach (string token in tokens)
            {
                // Every parsable Y word is removed and the last one's value is kept; a comma is
                // accepted as the decimal mark. A word like "Yabc" fails to parse and stays in the
                // line.
                if (token.Length > 1 && (token[0] == 'Y' || token[0] == 'y')
                    && double.TryParse(token.Substring(1).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedY))
                {
                    foundY = true;
                    rawY = parsedY;
                    continue;
                }

                outputTokens.Add(token);
            }

            // Moves without Y get no A word and pass through verbatim.
            if (!foundY)
            {
                return rawLine;
            }

            // In absolute mode the value is shifted by the zero reference, clamped to 0..logical
            // circumference, and mirrored as circumference minus value; for example a
            // circumference of 100 with Y 30 mirrored gives 70. Relative moves are only negated
            // when mirrored, without offset or clamp.
            double convertedY = absoluteCoordinates ? rawY - absoluteYOffset : rawY;
            if (absoluteCoordinates)
            {
                convertedY = Math.Clamp(convertedY, 0.0, logicalCircumferenceMm);
                if (mirrorY)
                {
                    convertedY = logicalCircumferenceMm - convertedY;
                }
            }
            else if (mirrorY)
            {
                convertedY = -convertedY;
            }

            // The Y value is first turned into surface millimetres on the workpiece: Y divided by
            // the logical circumference, times the physical circumference. That is then divided by
            // the drive circumference and multiplied by 360. For example, on
            // rollers with physical 200 mm and drive 50 mm, Y at a quarter of the logical
            // circumference gives 50 mm of surface, which is one full roller turn.
            double physicalSurfaceMm = logicalCircumferenceMm > 0.001
                ? convertedY / logicalCircumferenceMm * physicalWorkpieceCircumferenceMm
                : convertedY;
            // With chuck hardware the drive and physical circumferences match, so the angle
            // reduces to Y over logical circumference × 360; for example Y 25 on a logical 100 mm
            // gives A90.
            double commandValue = physicalSurfaceMm / driveCircumferenceMm * 360.0;
            string aToken = "A" + Fmt(commandValue);

            // A goes right after the X word when there is one, otherwise right after the G word,
            // which is always the first remaining token.
            int insertAfterCommand = Math.Min(1, outputTokens.Count);
            int xTokenIndex = outputTokens.FindIndex(token => token.Length > 1 && (token[0] == 'X' || token[0] == 'x'));
            if (xTokenIndex >= 0)
            {
                insertAfterCommand = xTokenIndex + 1;
            }

            outputTokens.Insert(insertAfterCommand, aToken);
            // Words are rejoined with single spaces, so original spacing is not preserved; the
            // comment is re-appended after one space.
            return string.Join(" ", outputTokens) + (string.IsNullOrWhiteSpace(comment) ? string.Empty : " " + comment.TrimStart());
        }

        /// <summary>
        /// Known values come back in their constant spelling. Anything else, including null,
        /// becomes "profile" when allowed, meaning defer to the job default; otherwise it becomes
        /// bidirectional.
        /// </summary>
        private static string NormalizeScanDirectionMode(string value, bool allowProfile)
        {
            if (string.Equals(value, ScanDirectionUnidirectional, StringComparison.OrdinalIgnoreCase))
            {
                return ScanDirectionUnidirectional;
            }

            if (string.Equals(value, ScanDirectionBidirectional, StringComparison.OrdinalIgnoreCase))
            {
                return ScanDirectionBidirectional;
            }

            return allowProfile ? "profile" : ScanDirectionBidirectional;
        }

        /// <summary>
        /// Unknown or null values become "profile", which UsesScanningOffset resolves with the
        /// job-level flag.
        /// </summary>
        private static string NormalizeScanningOffsetMode(string value)
        {
            if (string.Equals(value, ScanningOffsetEnabled, StringComparison.OrdinalIgnoreCase))
            {
                return ScanningOffsetEnabled;
            }

            if (string.Equals(value, ScanningOffsetDisabled, StringComparison.OrdinalIgnoreCase))
            {
                return ScanningOffsetDisabled;
            }

            return "profile";
        }

        /// <summary>
        /// Drops null points, non-finite values and speeds outside 0..100000, and
        /// copies offsets clamped to ±5 mm. Speeds that are equal after rounding to 6 decimals keep
        /// the last one in source order. The result is sorted ascending and keeps at most the 64
        /// slowest points.
        /// </summary>
        private static List<ScanningOffsetCalibrationPoint> NormalizeScanningOffsetCalibrationPoints(IEnumerable<ScanningOffsetCalibrationPoint> source)
        {
            // Builds new point objects, so the caller's points are never modified. The Where
            // filter already rejects out-of-range speeds, so the speed clamp leaves those values
            // unchanged.
            return (source ?? Array.Empty<ScanningOffsetCalibrationPoint>())
                .Where(point => point != null
                    && double.IsFinite(point.SpeedMmMin)
                    && point.SpeedMmMin >= 0.0
                    && point.SpeedMmMin <= 100000.0
                    && double.IsFinite(point.OffsetMm)
                    && double.IsFinite(point.InitialOffsetMm))
                .Select(point => new ScanningOffsetCalibrationPoint
                {
                    SpeedMmMin = Math.Clamp(point.SpeedMmMin, 0.0, 100000.0),
                    OffsetMm = Math.Clamp(point.OffsetMm, -5.0, 5.0),
                    InitialOffsetMm = Math.Clamp(point.InitialOffsetMm, -5.0, 5.0)
                })
                .GroupBy(point => Math.Round(point.SpeedMmMin, 6))
                .Select(group => group.Last())
                .OrderBy(point => point.SpeedMmMin)
                .Take(64)
                .ToList();
        }

        /// <summary>
        /// Interpolates linearly between the two calibration points around the work speed; outside
        /// the table it extrapolates from the two end points. For example, with (1000, 0.2) and
        /// (3000, 0.6), 2000 mm/min gives 0.4 and 5000 mm/min gives 1.0. Fewer than two points or a
        /// bad speed returns default.
        /// </summary>
        private static ScanningOffsetValues EvaluateScanningOffsetValues(
            IReadOnlyList<ScanningOffsetCalibrationPoint> source,
            double workSpeedMmMin)
        {
            if (source == null || source.Count < 2 || !double.IsFinite(workSpeedMmMin) || workSpeedMmMin < 0.0)
            {
                return default;
            }

            IReadOnlyList<ScanningOffsetCalibrationPoint> points = source;
            ScanningOffsetCalibrationPoint low;
            ScanningOffsetCalibrationPoint high;
            if (workSpeedMmMin <= points[0].SpeedMmMin)
            {
                low = points[0];
                high = points[1];
            }
            else if (workSpeedMmMin >= points[^1].SpeedMmMin)
            {
                low = points[^2];
                high = points[^1];
            }
            else
            {
                low = points[0];
                high = points[1];
                // Only reached when the speed lies strictly between the first and last speeds, so
                // in an ascending list the loop always finds the first point at or above it and
                // pairs it with its predecessor.
                for (int index = 1; index < points.Count; index++)
                {
                    if (workSpeedMmMin <= points[index].SpeedMmMin)
                    {
                        low = points[index - 1];
                        high = points[index];
                        break;
                    }
                }
            }

            double speedSpan = high.SpeedMmMin - low.SpeedMmMin;
            // Points with practically equal speeds cannot be interpolated, so the higher point's
            // stored values are returned as they are.
            if (speedSpan <= 0.000001)
            {
                return new ScanningOffsetValues(high.OffsetMm, high.InitialOffsetMm);
            }

            double ratio = (workSpeedMmMin - low.SpeedMmMin) / speedSpan;
            double offsetMm = low.OffsetMm + (high.OffsetMm - low.OffsetMm) * ratio;
            double initialOffsetMm = low.InitialOffsetMm + (high.InitialOffsetMm - low.InitialOffsetMm) * ratio;
            return new ScanningOffsetValues(
                Math.Clamp(offsetMm, -5.0, 5.0),
                Math.Clamp(initialOffsetMm, -5.0, 5.0));
        }

        /// <summary>
        /// A path's own mode wins over the job default. Only an explicit unidirectional result
        /// disables bidirectional scanning, and an unknown default counts as bidirectional.
        /// </summary>
        private static bool UsesBidirectionalScanning(LaserJobOptions options, LaserPlannedPath path)
        {
            string pathMode = NormalizeScanDirectionMode(path.ScanDirectionMode, allowProfile: true);
            string effectiveMode = pathMode == "profile"
                ? NormalizeScanDirectionMode(options.DefaultScanDirectionMode, allowProfile: false)
                : pathMode;
            return effectiveMode != ScanDirectionUnidirectional;
        }

        /// <summary>
        /// An explicit enabled or disabled setting on the path wins; any other path value falls
        /// back to options.ScanningOffsetEnabled.
        /// </summary>
        private static bool UsesScanningOffset(LaserJobOptions options, LaserPlannedPath path)
        {
            string pathMode = NormalizeScanningOffsetMode(path.ScanningOffsetMode);
            return pathMode switch
            {
                ScanningOffsetEnabled => true,
                ScanningOffsetDisabled => false,
                _ => options.ScanningOffsetEnabled
            };
        }

        /// <summary>
        /// Compares only the endpoints and tests the dominant axis, with ties going to X; for
        /// example (10,5) → (2,6) is X-dominant with negative X, so it is reversed.
        /// </summary>
        private static bool ShouldReverseForCanonicalScanDirection(IReadOnlyList<Point> machinePath)
        {
            if (machinePath.Count < 2)
            {
                return false;
            }

            Vector direction = machinePath[^1] - machinePath[0];
            return Math.Abs(direction.X) >= Math.Abs(direction.Y)
                ? direction.X < 0.0
                : direction.Y < 0.0;
        }

        /// <summary>
        /// Same half-plane rule as above, applied to a vector: returns the unit direction flipped
        /// to point along positive X, or positive Y when Y dominates. A zero-length input yields
        /// the zero vector.
        /// </summary>
        private static Vector GetCanonicalScanAxis(Vector direction)
        {
            if (direction.Length <= 0.000001)
            {
                return default;
            }

            direction.Normalize();
            bool primarilyHorizontal = Math.Abs(direction.X) >= Math.Abs(direction.Y);
            bool negativeHalfPlane = primarilyHorizontal ? direction.X < 0.0 : direction.Y < 0.0;
            return negativeHalfPlane ? -direction : direction;
        }

        /// <summary>
        /// A path counts as scanning when it is an open two-point EngraveFill, or when it has
        /// exactly one power override per segment; for example five points with four overrides.
        /// </summary>
        private static bool IsTrueScanningPath(LaserPlannedPath path)
        {
            bool singleSegmentEngrave =
                path.Operation == OperationKind.EngraveFill
                && !path.IsClosed
                && path.CanvasPath.Count == 2;
            bool variablePowerLine =
                path.SegmentPowerPercentOverrides.Count > 0
                && path.SegmentPowerPercentOverrides.Count == Math.Max(0, path.CanvasPath.Count - 1);
            return singleSegmentEngrave || variablePowerLine;
        }

        /// <summary>
        /// Returns the fraction 0..1 of the shift that keeps every point within 0..MachineWidth and
        /// 0..MachineHeight. For example, width 300, point X 299 and shift +2 give 0.5. Relative
        /// coordinates return 1, and a point already outside the area drives the result to 0.
        /// </summary>
        private static double ClampScanningShiftToMachineArea(
            IReadOnlyList<Point> machinePath,
            Vector requestedShift,
            LaserJobOptions options)
        {
            if (!options.UseAbsoluteCoordinates || machinePath.Count == 0)
            {
                return 1.0;
            }

            double factor = 1.0;
            foreach (Point point in machinePath)
            {
                if (requestedShift.X > 0.0000001)
                {
                    factor = Math.Min(factor, (options.MachineWidth - point.X) / requestedShift.X);
                }
                else if (requestedShift.X < -0.0000001)
                {
                    factor = Math.Min(factor, (0.0 - point.X) / requestedShift.X);
                }

                if (requestedShift.Y > 0.0000001)
                {
                    factor = Math.Min(factor, (options.MachineHeight - point.Y) / requestedShift.Y);
                }
                else if (requestedShift.Y < -0.0000001)
                {
                    factor = Math.Min(factor, (0.0 - point.Y) / requestedShift.Y);
                }
            }

            if (!double.IsFinite(factor))
            {
                return 0.0;
            }

            return Math.Clamp(factor, 0.0, 1.0);
        }

        /// <summary>
        /// Mutates machinePath and the power overrides in place, and returns the shifts actually
        /// applied after scaling by the area limit.
        /// </summary>
        private AppliedScanningOffset PrepareScanningPathForEmission(
            LaserPlannedPath plannedPath,
            LaserJobOptions options,
            double workSpeedMmMin,
            List<Point> machinePath,
            List<double> segmentPowerPercentOverrides,
            bool isVariablePowerRasterLine)
        {
            // Tests the machine path's point count rather than the canvas path used by
            // IsTrueScanningPath.
            bool isTrueScanningLine =
                plannedPath.Operation == OperationKind.EngraveFill
                && machinePath.Count == 2
                && !plannedPath.IsClosed;
            if (!isVariablePowerRasterLine && !isTrueScanningLine)
            {
                return default;
            }

            bool bidirectional = UsesBidirectionalScanning(options, plannedPath);

            // Per raster unidirezionale inverto la linea verso una direzione canonica:
            // XY con X positiva; YX con Y positiva. Se il raster è bidirezionale non scambio mai
            // i due estremi della linea, così la logica di offset resta sensata.
            if (!bidirectional)
            {
                // Reversal happens before the offset checks, so unidirectional lines are turned
                // canonical even when no offset is applied afterwards.
                if (ShouldReverseForCanonicalScanDirection(machinePath))
                {
                    machinePath.Reverse();
                    // Reversed together with the points so each power value stays on its own
                    // segment.
                    segmentPowerPercentOverrides?.Reverse();
                }
            }

            // The offset is skipped whenever rotary is on, in either the job options or the
            // machine configuration.
            if (!UsesScanningOffset(options, plannedPath) || options.RotaryEnabled || _appConfig.Machine.RotaryEnabled)
            {
                return default;
            }

            if ((options.ScanningOffsetCalibrationPoints?.Count ?? 0) < 2)
            {
                return default;
            }

            // Measured after any reversal, so it reflects the direction the line will actually be
            // cut.
            Vector scanDirection = machinePath[^1] - machinePath[0];
            if (scanDirection.Length <= 0.001)
            {
                return default;
            }
            scanDirection.Normalize();
            // For bidirectional lines scanDirection flips sign on alternate passes, so the line
            // shift follows each pass's travel. scanAxis always points the same way, so the
            // initial offset moves every line identically.
            Vector scanAxis = GetCanonicalScanAxis(scanDirection);

            ScanningOffsetValues offsetValues = EvaluateScanningOffsetValues(options.ScanningOffsetCalibrationPoints, workSpeedMmMin);
            if (offsetValues.IsZero)
            {
                return default;
            }

            // Il semiperiodo si applica solo a raster bidirezionali. La linea iniziale si applica
            // sempre lungo il medesimo asse di scansione.
            Vector requestedShift = scanAxis * offsetValues.InitialOffsetMm;
            if (bidirectional)
            {
                requestedShift += scanDirection * offsetValues.LineShiftMm;
            }

            // One factor scales both components together, keeping the shift's direction and
            // shrinking only its length.
            double allowedFactor = ClampScanningShiftToMachineArea(machinePath, requestedShift, options);
            Vector appliedShift = requestedShift * allowedFactor;
            for (int index = 0; index < machinePath.Count; index++)
            {
                machinePath[index] += appliedShift;
            }

            // The returned values are scaled by the same factor; the line shift is reported as 0
            // for unidirectional scanning, where it was never added.
            return new AppliedScanningOffset(
                bidirectional ? offsetValues.LineShiftMm * allowedFactor : 0.0,
                offsetValues.InitialOffsetMm * allowedFactor);
        }

        /// <summary>
        /// Trims the input, treats a comma as the decimal mark and parses with the invariant
        /// culture; null parses as empty and fails. Infinity and NaN are rejected, and "1.234,5"
        /// fails because it becomes "1.234.5".
        /// </summary>
        private static bool TryParseScanningOffsetEditorNumber(string raw, out double value)
        {
            return double.TryParse(
                (raw ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) && double.IsFinite(value);
        }
    }
}
