/*
 * Parses G-code text from outside the program into counts, distances, a time estimate, bounding
 * boxes, preview segments, errors and warnings, without sending anything to the machine. Analyze
 * splits the text into lines and feeds each one in order to a single ParserState. That state
 * carries the modal position, units, coordinate mode, motion mode, laser state, power and feed
 * from one line to the next. Complete must run after the last line, because it adds the warnings
 * and errors that depend on the whole file, including the work-area check. The static helpers
 * resolve arc centres and sweeps, strip comments and parse numbers.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Mitania;

/// <summary>
/// One straight piece of the preview path in millimetres; an arc is stored as several of these
/// pieces.
/// </summary>
internal sealed class ExternalGCodePreviewSegment {
    public Point From { get; init; }
    public Point To { get; init; }
    public bool IsRapid { get; init; }
    public bool IsPowered { get; init; }
}

/// <summary>
/// The immutable result of one analysis; ParserState builds every figure in it except SourcePath,
/// GCode and SourceLineCount.
/// </summary>
internal sealed class ExternalGCodeAnalysis {
    public string SourcePath { get; init; } = string.Empty;
    public string GCode { get; init; } = string.Empty;
    public int SourceLineCount { get; init; }
    public int CommandLineCount { get; init; }
    public int MotionCount { get; init; }
    public int PoweredMotionCount { get; init; }
    public int RapidMotionCount { get; init; }
    public int ArcMotionCount { get; init; }
    public int UnknownCommandCount { get; init; }
    public double MaxPowerValue { get; init; }
    public double MaxFeedMmMin { get; init; }
    public double WorkDistanceMm { get; init; }
    public double RapidDistanceMm { get; init; }
    public TimeSpan EstimatedDuration { get; init; }
    public Rect MotionBoundsMm { get; init; } = Rect.Empty;
    public Rect PoweredBoundsMm { get; init; } = Rect.Empty;
    public IReadOnlyList<ExternalGCodePreviewSegment> PreviewSegments { get; init; } = Array.Empty<ExternalGCodePreviewSegment>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Errors is capped but never cleared, so any error at all blocks execution, as does a file
    /// with no motion.
    /// </summary>
    public bool CanExecute => Errors.Count == 0 && MotionCount > 0;

    /// <summary>
    /// Puts an M5 line before and after the trimmed original text, so the laser is switched off at
    /// both ends whatever modal state the file leaves.
    /// </summary>
    public string BuildSafeExecutionGCode()
        => "M5" + Environment.NewLine
           + GCode.Trim() + Environment.NewLine
           + "M5" + Environment.NewLine;
}

/// <summary>
/// Anteprima conservativa di un G-code non generato da Vectorforge.  Il parser non
/// tenta di emulare tutta la specifica GRBL: individua i movimenti utili a verificare
/// l'ingombro, stima un tempo indicativo e segnala comandi potenzialmente pericolosi
/// prima di accettarli per un'esecuzione manuale.
/// </summary>
internal static class ExternalGCodeAnalyzer {
    /// <summary>
    /// Caps only the stored preview list; counts, distances, bounds and time keep growing past it.
    /// </summary>
    private const int MaximumPreviewSegments = 120_000;
    /// <summary>
    /// A message list holds at most this many entries plus one final line saying the rest were
    /// omitted.
    /// </summary>
    private const int MaximumDetailedMessages = 18;

    /// <summary>
    /// Lines are numbered from 1 for messages. A trailing newline yields one extra empty line,
    /// which SourceLineCount includes but which is not a command.
    /// </summary>
    public static ExternalGCodeAnalysis Analyze(string sourcePath, string gcode, DirectLaserExecutionContext context) {
        ArgumentNullException.ThrowIfNull(gcode);
        ArgumentNullException.ThrowIfNull(context);

        var state = new ParserState(context);
        // "\r\n" is listed first so a Windows line break counts as one break rather than leaving
        // an empty line between two commands.
        string[] lines = gcode.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        for (int index = 0; index < lines.Length; index++)
            state.ParseLine(lines[index], index + 1);
        // Complete must follow the last ParseLine, since its checks read the totals.
        state.Complete();

        return new ExternalGCodeAnalysis {
            SourcePath = sourcePath,
            GCode = gcode,
            SourceLineCount = lines.Length,
            CommandLineCount = state.CommandLineCount,
            MotionCount = state.MotionCount,
            PoweredMotionCount = state.PoweredMotionCount,
            RapidMotionCount = state.RapidMotionCount,
            ArcMotionCount = state.ArcMotionCount,
            UnknownCommandCount = state.UnknownCommandCount,
            MaxPowerValue = state.MaxPowerValue,
            MaxFeedMmMin = state.MaxFeedMmMin,
            WorkDistanceMm = state.WorkDistanceMm,
            RapidDistanceMm = state.RapidDistanceMm,
            EstimatedDuration = TimeSpan.FromSeconds(Math.Max(0, state.EstimatedSeconds)),
            MotionBoundsMm = state.MotionBounds,
            PoweredBoundsMm = state.PoweredBounds,
            PreviewSegments = state.PreviewSegments.ToArray(),
            Errors = state.Errors.ToArray(),
            Warnings = state.Warnings.ToArray()
        };
    }

    /// <summary>
    /// Matches a letter, optional spaces and a signed number whose decimal point may be a comma,
    /// with an optional exponent; for example "X 1,5" gives X and "1,5". A letter with no number
    /// after it does not match.
    /// </summary>
    private static readonly Regex WordRegex = new(
        @"(?<letter>[A-Za-z])\s*(?<value>[-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+)(?:[Ee][-+]?\d+)?)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Holds the modal state of the controller as the lines are read in order, so each line is
    /// interpreted using the state left by the lines before it.
    /// </summary>
    private sealed class ParserState {
        private readonly DirectLaserExecutionContext _context;
        private readonly HashSet<string> _deduplicatedWarnings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at the origin, so the first move is measured from (0,0).
        /// </summary>
        private Point _position;
        private bool _absoluteCoordinates = true;
        private double _unitScale = 1.0;
        /// <summary>
        /// -1 means no G0–G3 has been seen yet; coordinates given in that state are an error.
        /// </summary>
        private int _modalMotion = -1;
        private bool _laserModeActive;
        private bool _sawMetricOrImperialMode;
        private bool _sawCoordinateMode;
        private bool _sawExplicitLaserOff;
        private double _modalPower;
        /// <summary>
        /// Always in mm/min, because F is scaled by the unit factor in force on its line.
        /// </summary>
        private double _modalFeedMmMin;

        public ParserState(DirectLaserExecutionContext context) {
            _context = context;
            // Starts at the travel speed, with a floor of 1, so a G1 before any F still gets a
            // time estimate.
            _modalFeedMmMin = Math.Max(1.0, context.DefaultTravelSpeedMmMin);
        }

        public int CommandLineCount { get; private set; }
        public int MotionCount { get; private set; }
        public int PoweredMotionCount { get; private set; }
        public int RapidMotionCount { get; private set; }
        public int ArcMotionCount { get; private set; }
        public int UnknownCommandCount { get; private set; }
        public double MaxPowerValue { get; private set; }
        public double MaxFeedMmMin { get; private set; }
        public double WorkDistanceMm { get; private set; }
        public double RapidDistanceMm { get; private set; }
        public double EstimatedSeconds { get; private set; }
        public Rect MotionBounds { get; private set; } = Rect.Empty;
        public Rect PoweredBounds { get; private set; } = Rect.Empty;
        public List<ExternalGCodePreviewSegment> PreviewSegments { get; } = new();
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Within a line, G words act first, then M words, then F and S, and only then is the
        /// motion built. Because of this, "G1 X10 S500 M3" is already powered on its own line. For
        /// letters other than G and M, the last value on the line wins.
        /// </summary>
        public void ParseLine(string sourceLine, int lineNumber) {
            string lineWithoutComments = StripComments(sourceLine);
            string line = lineWithoutComments.Trim();
            // Blank lines, comment-only lines and "%" markers are not counted as commands.
            if (line.Length == 0 || line == "%")
                return;
            CommandLineCount++;

            // A line beginning with "$" gives only an error; its other words are not parsed.
            if (line.StartsWith("$", StringComparison.Ordinal)) {
                AddError($"Riga {lineNumber}: i comandi di sistema GRBL '$' non vengono eseguiti da un file importato ({line}).");
                return;
            }

            MatchCollection matches = ExternalGCodeAnalyzer.WordRegex.Matches(line);
            if (matches.Count == 0) {
                AddWarningOnce("testo-non-riconosciuto", $"Riga {lineNumber}: contenuto non riconosciuto e ignorato nell'anteprima: {line}");
                return;
            }

            var words = new Dictionary<char, double>();
            var gCodes = new List<double>();
            var mCodes = new List<double>();
            foreach (Match match in matches) {
                char letter = char.ToUpperInvariant(match.Groups["letter"].Value[0]);
                string rawValue = match.Groups["value"].Value;
                // A number that fails to parse, or parses to infinity, adds an error and only that
                // word is dropped.
                if (!ExternalGCodeAnalyzer.TryParseNumber(rawValue, out double value)) {
                    AddError($"Riga {lineNumber}: valore numerico non valido in '{match.Value}'.");
                    continue;
                }

                if (letter == 'G')
                    gCodes.Add(value);
                else if (letter == 'M')
                    mCodes.Add(value);
                else
                    words[letter] = value;
            }

            foreach (double code in gCodes)
                ProcessGCode(code, lineNumber, line);
            foreach (double code in mCodes)
                ProcessMCode(code, lineNumber, line);
            // Each unexpected letter is warned about only once per file, under a key made from the
            // letter, so later lines with it add nothing.
            foreach (char unknownWord in words.Keys) {
                if (unknownWord is not ('F' or 'I' or 'J' or 'K' or 'L' or 'N' or 'P' or 'R' or 'S' or 'T' or 'X' or 'Y' or 'Z'))
                    AddWarningOnce("parola-" + unknownWord, $"Riga {lineNumber}: parola '{unknownWord}' non interpretata nell'anteprima.");
            }

            if (words.TryGetValue('F', out double feed)) {
                // Under G20, F10 becomes 254 mm/min.
                _modalFeedMmMin = feed * _unitScale;
                if (!double.IsFinite(_modalFeedMmMin) || _modalFeedMmMin <= 0)
                    AddError($"Riga {lineNumber}: velocità F non valida ({feed.ToString(CultureInfo.InvariantCulture)}).");
                else {
                    MaxFeedMmMin = Math.Max(MaxFeedMmMin, _modalFeedMmMin);
                    if (_modalFeedMmMin > 50_000)
                        AddWarningOnce("feed-alto", $"Riga {lineNumber}: velocità molto elevata, F{_modalFeedMmMin:0.###} mm/min.");
                }
            }

            if (words.TryGetValue('S', out double power)) {
                // S is taken as a plain value and is not scaled by units; it stays modal until the
                // next S.
                _modalPower = power;
                MaxPowerValue = Math.Max(MaxPowerValue, power);
                if (!double.IsFinite(power) || power < 0)
                    AddError($"Riga {lineNumber}: potenza S non valida ({power.ToString(CultureInfo.InvariantCulture)}).");
                else if (power > _context.MaxSValue)
                    AddError($"Riga {lineNumber}: potenza S{power:0.###} superiore al massimo S{_context.MaxSValue} del profilo macchina.");
            }

            bool hasX = words.TryGetValue('X', out double rawX);
            bool hasY = words.TryGetValue('Y', out double rawY);
            // A line with only Z, F, S or mode words moves nothing in the preview and leaves the
            // position unchanged.
            if (!hasX && !hasY) {
                // The controller refuses a G2/G3 with no X/Y end point (error 26), so such an arc
                // is reported rather than passed over as a line without motion.
                if (_modalMotion is 2 or 3 && (words.ContainsKey('I') || words.ContainsKey('J') || words.ContainsKey('R')))
                    AddError($"Riga {lineNumber}: arco G{_modalMotion} senza coordinate X/Y di arrivo; il controller rifiuta la riga. Per un cerchio completo ripeti X/Y del punto di partenza.");
                return;
            }
            if (_modalMotion < 0) {
                AddError($"Riga {lineNumber}: coordinate X/Y presenti senza una modalità di movimento G0, G1, G2 o G3.");
                return;
            }

            // Example: G20 X1 in absolute mode gives X 25.4 mm. In G91 mode, X5 from (10,2) gives
            // (15,2). In either mode an axis that is left out keeps its current value.
            double x = hasX ? rawX * _unitScale : 0;
            double y = hasY ? rawY * _unitScale : 0;
            Point end = _absoluteCoordinates
                ? new Point(hasX ? x : _position.X, hasY ? y : _position.Y)
                : new Point(_position.X + (hasX ? x : 0), _position.Y + (hasY ? y : 0));
            if (!double.IsFinite(end.X) || !double.IsFinite(end.Y)) {
                AddError($"Riga {lineNumber}: coordinata X/Y non finita.");
                return;
            }

            // A motion is powered only if it is G1–G3, M3 or M4 is active and the modal S is above
            // zero.
            bool powered = _modalMotion != 0 && _laserModeActive && _modalPower > 0;
            if (_modalMotion == 0) {
                if (_laserModeActive && _modalPower > 0)
                    AddWarningOnce("rapido-laser-modale", $"Riga {lineNumber}: G0 con laser modalmente attivo. Vectorforge aggiungerà M5 prima del file, ma verifica comunque il programma.");
                // Rapids are always drawn unpowered, even with the laser modally on.
                AddSegment(_position, end, isRapid: true, isPowered: false, feedMmMin: _modalFeedMmMin);
            }
            else if (_modalMotion == 1) {
                AddSegment(_position, end, isRapid: false, isPowered: powered, feedMmMin: _modalFeedMmMin);
            }
            else {
                AddArc(_position, end, clockwise: _modalMotion == 2, words, powered, _modalFeedMmMin, lineNumber);
            }

            // The position moves to the requested end point even when the arc could not be
            // resolved and was drawn as a straight line.
            _position = end;
        }

        /// <summary>
        /// Each code is compared with a tolerance of 0.0001, so G1.00001 counts as G1. Decimal
        /// codes are accepted through the ranges: G38.x and G54 to G59.3.
        /// </summary>
        private void ProcessGCode(double rawCode, int lineNumber, string line) {
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 0) || ExternalGCodeAnalyzer.Nearly(rawCode, 1) || ExternalGCodeAnalyzer.Nearly(rawCode, 2) || ExternalGCodeAnalyzer.Nearly(rawCode, 3)) {
                _modalMotion = (int)Math.Round(rawCode);
                return;
            }

            if (ExternalGCodeAnalyzer.Nearly(rawCode, 20)) {
                _unitScale = 25.4;
                _sawMetricOrImperialMode = true;
                AddWarningOnce("pollici", "Il file usa G20 (pollici). L'anteprima converte le coordinate in millimetri prima del controllo area.");
                return;
            }
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 21)) {
                _unitScale = 1.0;
                _sawMetricOrImperialMode = true;
                return;
            }
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 90)) {
                _absoluteCoordinates = true;
                _sawCoordinateMode = true;
                return;
            }
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 91)) {
                _absoluteCoordinates = false;
                _sawCoordinateMode = true;
                return;
            }
            // These codes move or redefine machine references that this preview does not track, so
            // they are errors rather than warnings.
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 92) || ExternalGCodeAnalyzer.Nearly(rawCode, 10) || ExternalGCodeAnalyzer.Nearly(rawCode, 28) || ExternalGCodeAnalyzer.Nearly(rawCode, 30) || ExternalGCodeAnalyzer.Nearly(rawCode, 53) || (rawCode is >= 38 and < 39)) {
                AddError($"Riga {lineNumber}: G{ExternalGCodeAnalyzer.FormatCode(rawCode)} modifica/richiama riferimenti macchina non verificabili in sicurezza da Vectorforge ({line}).");
                return;
            }
            // These codes are accepted without changing the preview state; G4 dwell time is not
            // added to the estimate.
            if (ExternalGCodeAnalyzer.Nearly(rawCode, 4) || ExternalGCodeAnalyzer.Nearly(rawCode, 17) || ExternalGCodeAnalyzer.Nearly(rawCode, 40) || ExternalGCodeAnalyzer.Nearly(rawCode, 49) || (rawCode is >= 54 and <= 59.3) || ExternalGCodeAnalyzer.Nearly(rawCode, 80) || ExternalGCodeAnalyzer.Nearly(rawCode, 93) || ExternalGCodeAnalyzer.Nearly(rawCode, 94)) {
                if (ExternalGCodeAnalyzer.Nearly(rawCode, 93))
                    AddWarningOnce("g93", "G93 (feed inverso) è supportato dal controller ma la stima del tempo non può essere considerata affidabile.");
                return;
            }

            // The count rises for every occurrence, but the warning appears once per distinct
            // code.
            UnknownCommandCount++;
            AddWarningOnce("g-" + ExternalGCodeAnalyzer.FormatCode(rawCode), $"Riga {lineNumber}: comando G{ExternalGCodeAnalyzer.FormatCode(rawCode)} non interpretato nell'anteprima; verrà comunque inviato solo dopo conferma.");
        }

        private void ProcessMCode(double rawCode, int lineNumber, string line) {
            // M codes are rounded to whole numbers before they are matched.
            int code = (int)Math.Round(rawCode);
            if (code is 3 or 4) {
                _laserModeActive = true;
                return;
            }
            if (code == 5) {
                _laserModeActive = false;
                // M5 keeps the modal S, as the controller does, so a later M3 without a new S
                // burns again at the last power.
                _sawExplicitLaserOff = true;
                return;
            }
            if (code is 0 or 1) {
                AddWarningOnce("pausa-programma", $"Riga {lineNumber}: {line} contiene una pausa programma. Il controller potrebbe attendere un intervento manuale.");
                return;
            }
            // End-of-program and coolant codes need no preview action.
            if (code is 2 or >= 7 and <= 9 or 30) {
                return;
            }

            UnknownCommandCount++;
            AddWarningOnce("m-" + code, $"Riga {lineNumber}: comando M{code} non interpretato nell'anteprima; verrà comunque inviato solo dopo conferma.");
        }

        /// <summary>
        /// A failed arc is still recorded, as a powered or unpowered straight line with an error,
        /// so bounds and time still cover its end point.
        /// </summary>
        private void AddArc(Point start, Point end, bool clockwise, IReadOnlyDictionary<char, double> words, bool powered, double feed, int lineNumber) {
            if (!ExternalGCodeAnalyzer.TryResolveArcCenter(start, end, clockwise, words, _unitScale, out Point center, out double signedSweep)) {
                AddError($"Riga {lineNumber}: arco G{(clockwise ? 2 : 3)} non valido; servono I/J oppure un raggio R coerente.");
                AddSegment(start, end, isRapid: false, isPowered: powered, feedMmMin: feed);
                return;
            }

            ArcMotionCount++;
            double radius = (start - center).Length;
            double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            // One step per 5 degrees with at least 2 steps: a quarter circle (π/2) gives 18 steps
            // and a full circle gives 72.
            int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(signedSweep) / (Math.PI / 36.0)), 2, 720); // un passo ogni 5°
            Point previous = start;
            for (int step = 1; step <= steps; step++) {
                double angle = startAngle + signedSweep * step / steps;
                // The last step uses the given end point instead of the computed one. With I/J the
                // end need not lie exactly on the start radius, so this keeps the path joined to
                // the next move.
                Point next = step == steps
                    ? end
                    : new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                // Only the first sub-segment counts as a motion, so an arc adds one to MotionCount
                // and one to ArcMotionCount.
                AddSegment(previous, next, isRapid: false, isPowered: powered, feedMmMin: feed, countMotion: step == 1);
                previous = next;
            }
        }

        /// <summary>
        /// Rapid moves widen MotionBounds too, so the work-area check covers travel as well as
        /// burning. An unpowered G1 adds time but no distance to either total.
        /// </summary>
        private void AddSegment(Point from, Point to, bool isRapid, bool isPowered, double feedMmMin, bool countMotion = true) {
            double length = (to - from).Length;
            if (countMotion) {
                MotionCount++;
                if (isRapid)
                    RapidMotionCount++;
                if (isPowered)
                    PoweredMotionCount++;
            }

            Rect motionBounds = MotionBounds;
            ExternalGCodeAnalyzer.AddPointToBounds(ref motionBounds, from);
            ExternalGCodeAnalyzer.AddPointToBounds(ref motionBounds, to);
            MotionBounds = motionBounds;
            if (isPowered) {
                Rect poweredBounds = PoweredBounds;
                ExternalGCodeAnalyzer.AddPointToBounds(ref poweredBounds, from);
                ExternalGCodeAnalyzer.AddPointToBounds(ref poweredBounds, to);
                PoweredBounds = poweredBounds;
                WorkDistanceMm += length;
            }
            else if (isRapid) {
                RapidDistanceMm += length;
            }

            // Rapids are timed at the travel speed from the context, not at the modal F. Example:
            // 100 mm at 1000 mm/min adds 6 s.
            double segmentFeed = isRapid ? Math.Max(1.0, _context.DefaultTravelSpeedMmMin) : Math.Max(1.0, feedMmMin);
            EstimatedSeconds += length / segmentFeed * 60.0;

            if (PreviewSegments.Count < MaximumPreviewSegments)
                PreviewSegments.Add(new ExternalGCodePreviewSegment { From = from, To = to, IsRapid = isRapid, IsPowered = isPowered });
        }

        public void Complete() {
            if (!_sawMetricOrImperialMode)
                AddWarningOnce("unita-assente", "Il file non dichiara G20/G21: per l'anteprima vengono assunti millimetri.");
            if (!_sawCoordinateMode)
                AddWarningOnce("coordinate-assenti", "Il file non dichiara G90/G91: per l'anteprima vengono assunte coordinate assolute.");
            if (!_sawExplicitLaserOff)
                AddWarningOnce("m5-assente", "Nel file non è stato rilevato M5. Vectorforge aggiungerà uno spegnimento laser prima e dopo l'esecuzione.");
            // Reaching the cap is reported once, after parsing, instead of per dropped segment.
            if (PreviewSegments.Count >= ExternalGCodeAnalyzer.MaximumPreviewSegments)
                AddWarningOnce("preview-limitata", $"Anteprima limitata ai primi {ExternalGCodeAnalyzer.MaximumPreviewSegments:N0} segmenti; l'intero file verrà comunque analizzato ed eseguito.");
            if (MotionCount == 0)
                AddError("Il file non contiene movimenti G0/G1/G2/G3 eseguibili.");
            if (PoweredMotionCount == 0)
                AddWarningOnce("nessun-laser", "Non sono stati rilevati movimenti con potenza laser attiva: il file potrebbe essere un movimento a laser spento.");

            // A margin of 0.01 mm is allowed on each side; with a width of 400, a right edge of
            // 400.005 passes and 400.02 fails. Rect.Top and Bottom are the smallest and largest Y.
            if (!MotionBounds.IsEmpty && (MotionBounds.Left < -0.01 || MotionBounds.Top < -0.01 || MotionBounds.Right > _context.WorkAreaWidthMm + 0.01 || MotionBounds.Bottom > _context.WorkAreaHeightMm + 0.01)) {
                AddError($"Il file esce dall'area macchina {_context.WorkAreaWidthMm:0.###} × {_context.WorkAreaHeightMm:0.###} mm. Ingombro rilevato: X {MotionBounds.Left:0.###}…{MotionBounds.Right:0.###}, Y {MotionBounds.Top:0.###}…{MotionBounds.Bottom:0.###} mm.");
            }
        }

        /// <summary>
        /// The list stops at 18 detailed messages plus one "omitted" line, so it never holds more
        /// than 19 entries.
        /// </summary>
        private void AddError(string message) {
            if (Errors.Count < ExternalGCodeAnalyzer.MaximumDetailedMessages)
                Errors.Add(message);
            else if (Errors.Count == ExternalGCodeAnalyzer.MaximumDetailedMessages)
                Errors.Add("Altri errori omessi.");
        }

        /// <summary>
        /// The key is used up even when the list is full and the message is dropped, and keys are
        /// compared ignoring case.
        /// </summary>
        private void AddWarningOnce(string key, string message) {
            if (!_deduplicatedWarnings.Add(key))
                return;
            if (Warnings.Count < ExternalGCodeAnalyzer.MaximumDetailedMessages)
                Warnings.Add(message);
            else if (Warnings.Count == ExternalGCodeAnalyzer.MaximumDetailedMessages)
                Warnings.Add("Altri avvisi omessi.");
        }
    }

    private static bool TryResolveArcCenter(Point start, Point end, bool clockwise, IReadOnlyDictionary<char, double> words, double unitScale, out Point center, out double signedSweep) {
        bool hasI = words.TryGetValue('I', out double i);
        bool hasJ = words.TryGetValue('J', out double j);
        if (hasI || hasJ) {
            center = new Point(start.X + (hasI ? i * unitScale : 0), start.Y + (hasJ ? j * unitScale : 0));
            double angleStart = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double angleEnd = Math.Atan2(end.Y - center.Y, end.X - center.X);
            signedSweep = CalculateSignedSweep(angleStart, angleEnd, clockwise, fullCircle: start == end);
            // Fails when the centre lies within 1e-6 mm of the start, because the radius would be
            // zero.
            return (start - center).Length > 0.000001 && double.IsFinite(signedSweep);
        }

        if (!words.TryGetValue('R', out double rawRadius)) {
            center = default;
            signedSweep = 0;
            return false;
        }

        double radius = rawRadius * unitScale;
        double radiusAbs = Math.Abs(radius);
        Vector chord = end - start;
        double chordLength = chord.Length;
        // Fails for a zero radius, a zero-length chord, or a chord longer than the diameter by
        // more than 0.001 mm.
        if (radiusAbs <= 0 || chordLength <= 0 || chordLength > radiusAbs * 2.0 + 0.001) {
            center = default;
            signedSweep = 0;
            return false;
        }

        var midpoint = new Point((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
        double halfChord = chordLength * 0.5;
        // Within that tolerance the square root is clamped at zero, so both candidates fall on the
        // chord midpoint.
        double height = Math.Sqrt(Math.Max(0.0, radiusAbs * radiusAbs - halfChord * halfChord));
        // The unit normal to the chord; the two possible centres lie on either side of the
        // midpoint along it.
        var unitChord = new Vector(-chord.Y / chordLength, chord.X / chordLength);
        Point candidateA = midpoint + unitChord * height;
        Point candidateB = midpoint - unitChord * height;

        var candidates = new[] {
            new { Center = candidateA, Sweep = SweepForCenter(start, end, candidateA, clockwise) },
            new { Center = candidateB, Sweep = SweepForCenter(start, end, candidateB, clockwise) }
        };

        // A negative R asks for the arc longer than 180 degrees, a positive R for the shorter one.
        // Each candidate scores 0 if it fits that choice, and the stable OrderBy takes candidate A
        // when both score the same.
        bool wantsLongArc = radius < 0;
        var selected = candidates
            .OrderBy(candidate => wantsLongArc ? (Math.Abs(candidate.Sweep) < Math.PI - 0.0001 ? 1 : 0) : (Math.Abs(candidate.Sweep) > Math.PI + 0.0001 ? 1 : 0))
            .First();
        center = selected.Center;
        signedSweep = selected.Sweep;
        return double.IsFinite(signedSweep);
    }

    private static double SweepForCenter(Point start, Point end, Point center, bool clockwise) {
        double angleStart = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double angleEnd = Math.Atan2(end.Y - center.Y, end.X - center.X);
        return CalculateSignedSweep(angleStart, angleEnd, clockwise, fullCircle: false);
    }

    /// <summary>
    /// Clockwise sweeps come back negative, counter-clockwise positive, and the magnitude always
    /// lies in (0, 2π]. Example: from 0 to π/2, counter-clockwise gives π/2 and clockwise gives
    /// -3π/2. Equal angles without fullCircle give a whole turn.
    /// </summary>
    private static double CalculateSignedSweep(double startAngle, double endAngle, bool clockwise, bool fullCircle) {
        if (fullCircle)
            return clockwise ? -2.0 * Math.PI : 2.0 * Math.PI;
        if (clockwise) {
            double sweep = startAngle - endAngle;
            while (sweep <= 0)
                sweep += 2.0 * Math.PI;
            return -sweep;
        }
        else {
            double sweep = endAngle - startAngle;
            while (sweep <= 0)
                sweep += 2.0 * Math.PI;
            return sweep;
        }
    }

    /// <summary>
    /// Removes bracketed text, including nested brackets, and everything after a ";" that is
    /// outside brackets. For example "G1 (a (b) c) X5 ; note" becomes "G1  X5 ". An unclosed "("
    /// drops the rest of the line, and a stray ")" is kept as text.
    /// </summary>
    private static string StripComments(string line) {
        var result = new System.Text.StringBuilder(line.Length);
        int parenthesisDepth = 0;
        foreach (char character in line) {
            if (character == ';' && parenthesisDepth == 0)
                break;
            if (character == '(') {
                parenthesisDepth++;
                continue;
            }
            if (character == ')' && parenthesisDepth > 0) {
                parenthesisDepth--;
                continue;
            }
            if (parenthesisDepth == 0)
                result.Append(character);
        }
        return result.ToString();
    }

    /// <summary>
    /// Commas become dots so "1,5" reads as 1.5. Infinite results are rejected even when the parse
    /// succeeds.
    /// </summary>
    private static bool TryParseNumber(string value, out double parsed)
        => double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && double.IsFinite(parsed);

    private static bool Nearly(double value, double expected)
        => Math.Abs(value - expected) <= 0.0001;

    /// <summary>
    /// Drops trailing zeros: 38.2 prints as "38.2" and 1.0 as "1".
    /// </summary>
    private static string FormatCode(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The first point makes a zero-size rectangle; each later point grows it with Union.
    /// </summary>
    private static void AddPointToBounds(ref Rect bounds, Point point) {
        if (bounds.IsEmpty)
            bounds = new Rect(point, point);
        else
            bounds.Union(point);
    }
}
