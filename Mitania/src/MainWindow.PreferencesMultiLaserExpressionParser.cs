/*
 * Groups nested helper types that MainWindow uses: a bag of persisted UI and machine preferences
 * with their starting values, runtime and per-tab state for several laser workspaces, the WPF
 * controls that make up each tab and center card, small result holders for arrangement, offset and
 * photo-engraving test features, and a recursive-descent parser that evaluates arithmetic text.
 * The parser is the only type with behaviour. It reads one string left to right with a single
 * cursor. Expression, term, factor and primary levels call each other to give the usual
 * precedence, with an optional dictionary supplying named values. The other types only hold data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class PersistedUiPreferences
    {
        /// <summary>
        /// Each initializer is the value a newly created instance carries. Many settings are stored
        /// as plain strings holding keywords such as "dark", "lines" or "automatic" rather than
        /// enum values, so readers of these properties must compare text.
        /// </summary>
        public string Theme { get; set; } = "dark";
        public string LanguageCode { get; set; } = "it";
        public bool ShowSafetyChecklistInStartJobWindow { get; set; } = true;
        public bool ShowWorkspaceLabels { get; set; } = true;
        public bool ShowCreationLabels { get; set; } = true;
        public bool ShowResizeLabels { get; set; } = true;
        public bool ShowRotationAndRadiusLabels { get; set; } = true;
        public bool ShowSnapAndCoordinateLabels { get; set; } = true;
        public bool ShowCadMeasurementLabels { get; set; } = true;
        public bool ShowConstructionConstraintLabels { get; set; } = true;
        public bool ShowLaserPreviewLabels { get; set; } = true;
        public bool ShowWorkspaceGrid { get; set; } = true;
        public bool ShowWorkspaceMinorGrid { get; set; } = true;
        public bool ShowWorkspaceMajorGrid { get; set; } = true;
        /// <summary>
        /// The grid step and the every-Nth major line count work together: with 10 mm and 5, a
        /// major line would fall every 50 mm. GridSnapStep below is a separate property, even
        /// though it also starts at 10.
        /// </summary>
        public double WorkspaceGridStepMm { get; set; } = 10;
        public int WorkspaceMajorGridEvery { get; set; } = 5;
        public string WorkspaceGridStyle { get; set; } = "lines";
        public double WorkspaceMinorGridOpacity { get; set; } = 1.0;
        public double WorkspaceMajorGridOpacity { get; set; } = 1.0;
        public bool ShowWorkspaceMachineBorder { get; set; } = true;
        public double WorkspaceMachineBorderThickness { get; set; } = 1.0;
        public bool ShadeWorkspaceOutsideArea { get; set; } = true;
        public double WorkspaceOutsideAreaShadeIntensity { get; set; } = 1.0;
        public string WorkspaceMachineAreaColorHex { get; set; } = string.Empty;
        public string WorkspaceOutsideAreaColorHex { get; set; } = string.Empty;
        public string WorkspaceMinorGridColorHex { get; set; } = string.Empty;
        public string WorkspaceMajorGridColorHex { get; set; } = string.Empty;
        public string WorkspaceBorderColorHex { get; set; } = string.Empty;
        public bool ShowWorkspaceRulerNumbers { get; set; } = true;
        public bool ShowWorkspaceRulerTicks { get; set; } = true;
        public string WorkspaceRulerSides { get; set; } = "all";
        public double WorkspaceRulerTextScale { get; set; } = 1.0;
        public bool ShowMachinePositionOnWorkspace { get; set; } = true;
        public double WorkspaceSafetyMarginMm { get; set; } = 5.0;
        public bool SnapToGridByDefault { get; set; } = true;
        public bool SnapToNodes { get; set; } = true;
        public bool SnapToEndpoints { get; set; } = true;
        public bool SnapToCenters { get; set; } = true;
        public bool SnapCenterAnchor { get; set; } = true;
        public bool SnapToMidpoints { get; set; } = true;
        public bool SnapToIntersections { get; set; } = true;
        public double GridSnapStep { get; set; } = 10.0;
        public double SnapToleranceMm { get; set; } = 12.0;
        /// <summary>
        /// Zoom in and zoom out steps are kept as two independent percentages, so they can be set
        /// to different values.
        /// </summary>
        public double ZoomInStepPercent { get; set; } = 20.0;
        public double ZoomOutStepPercent { get; set; } = 20.0;
        public double WorkspaceLineThicknessScale { get; set; } = 1.0;
        public string TransformAnchor { get; set; } = "top-left";
        public string LaserJobStartMode { get; set; } = "absolute";
        public string LaserJobStartAnchor { get; set; } = "top-left";
        public bool BlockStartJobIfOutsideMachineArea { get; set; } = true;
        public string SelectionHandleSize { get; set; } = "normal";
        public double RotationHandleDistancePixels { get; set; } = 18.0;
        public double RectangleCornerRadiusHandleDistancePixels { get; set; } = 7.0;
        public double CurveHandleDistancePixels { get; set; } = 12.0;
        public double UiFontScale { get; set; } = 1.0;
        public double SvgImportDpi { get; set; } = 96.0;
        public double DefaultCutPowerPercent { get; set; } = 70.0;
        public double DefaultCutWorkSpeed { get; set; } = 300.0;
        public double DefaultEngravePowerPercent { get; set; } = 40.0;
        public double DefaultEngraveWorkSpeed { get; set; } = 900.0;
        public double DefaultImagePowerPercent { get; set; } = 40.0;
        public double DefaultImageMaxPowerPercent { get; set; } = 40.0;
        public double DefaultImageWorkSpeed { get; set; } = 900.0;
        public double DefaultImageOverscanPercent { get; set; } = 2.5;
        public double DefaultFillPowerPercent { get; set; } = 40.0;
        public double DefaultFillWorkSpeed { get; set; } = 900.0;
        public double DefaultFillSpacing { get; set; } = 0.2;
        public double DefaultGuidePowerPercent { get; set; } = 10.0;
        public double DefaultGuideWorkSpeed { get; set; } = 1800.0;
        public double DefaultFillOverscanPercent { get; set; } = 2.5;
        public string ImportPlacement { get; set; } = "current";
        public string DxfUnitlessMode { get; set; } = "automatic";
        public bool GroupImportedVectorFiles { get; set; } = true;
        public double ImportSimplificationToleranceMm { get; set; } = 0.1;
        public string DefaultExportFolder { get; set; } = string.Empty;
        public string LastExportExtension { get; set; } = ".svg";
        public int ExportCoordinateDecimals { get; set; } = 3;
        public int MaximumRecentProjects { get; set; } = 10;
        public int MaximumRecentImportedFiles { get; set; } = 10;
        public string LastProjectFolder { get; set; } = string.Empty;
        public string LastImportFolder { get; set; } = string.Empty;
        public string LastGCodeFolder { get; set; } = string.Empty;
        /// <summary>
        /// Nested configuration and the two lists start as fresh, empty objects rather than null.
        /// Code that reads a new instance can enumerate them without a null check.
        /// </summary>
        public LaserTestPreferencesConfiguration LaserTests { get; set; } = new LaserTestPreferencesConfiguration();
        public List<ShortcutBindingConfiguration> KeyboardShortcuts { get; set; } = [];
        public List<string> HiddenTopToolbarItems { get; set; } = [];
        public double CutTabWidthMm { get; set; } = 2.0;
        public int CutTabCount { get; set; } = 2;
        public double PerforationCutMm { get; set; } = 6.0;
        public double PerforationGapMm { get; set; } = 2.0;
        public string CustomStartGCode { get; set; } = string.Empty;
        public string CustomEndGCode { get; set; } = string.Empty;
        public string CustomLayerStartGCode { get; set; } = string.Empty;
        public string CustomLayerEndGCode { get; set; } = string.Empty;
        public int GCodeCoordinateDecimals { get; set; } = 4;
        public double GCodeCutSimplificationToleranceMm { get; set; } = 0.020;
        public double GCodeEngraveSimplificationToleranceMm { get; set; } = 0.015;
        public double GCodeDuplicatePointToleranceMm { get; set; } = 0.005;
        public bool GCodeAdaptiveHighSpeedOptimization { get; set; } = true;
        public bool GCodeOptimizeTravelOrder { get; set; } = true;
        public bool GCodeCutInternalsFirst { get; set; } = true;
        public string GCodeLaserTravelStrategy { get; set; } = "automatic";
        public string GCodeMultiPassStrategy { get; set; } = "automatic";
        public bool GCodeIncludeProfessionalHeader { get; set; } = true;
        public bool GCodeIncludeDetailedComments { get; set; } = true;
        public string GCodeArcFitMode { get; set; } = "exact";
        public double GCodeArcFitToleranceMm { get; set; } = 0.020;
        public double GCodeArcMinimumRadiusMm { get; set; } = 0.5;
        public double GCodeArcMinimumSweepDegrees { get; set; } = 10.0;
        public string GCodeStreamingMode { get; set; } = "buffered";
        public string GCodeRxBufferSizeMode { get; set; } = "automatic";
        /// <summary>
        /// The manual buffer size, the safety margin and the in-flight line limit are plain
        /// integers. Nothing in this class checks them against each other or against zero.
        /// </summary>
        public int GCodeManualRxBufferBytes { get; set; } = 128;
        public int GCodeRxSafetyMarginBytes { get; set; } = 8;
        public int GCodeMaximumInFlightLines { get; set; } = 24;
        public bool LaserJobJournalEnabled { get; set; } = true;
        public int LaserRecoveryJournalUpdateEveryLines { get; set; } = 25;
        public bool ProjectRecoveryEnabled { get; set; } = true;
        public int ProjectRecoveryIdleSeconds { get; set; } = 3;
        public int ProjectRecoveryMaximumIntervalSeconds { get; set; } = 30;
        public int ProjectRecoveryCopiesToKeep { get; set; } = 3;
        public bool ConfirmUnsavedChangesOnClose { get; set; } = true;
        public double WorkspaceOverlayLabelScale { get; set; } = 1.0;
        public int DiagnosticLogRetentionDays { get; set; } = 30;
        public int DiagnosticLogMaximumFolderMb { get; set; } = 250;
        public string RasterPreviewQuality { get; set; } = "balanced";
        public string InterfaceResolutionProfile { get; set; } = "auto";
        public string PreflightOutsideMachineAreaMode { get; set; } = string.Empty;
        public string PreflightOpenCutPathsMode { get; set; } = "warning";
        public string PreflightTinySegmentsMode { get; set; } = "warning";
        public string PreflightDuplicatePointsMode { get; set; } = "warning";
        public string PreflightRemovedRedundantPointsMode { get; set; } = "warning";
        public string PreflightUnsupportedItemsMode { get; set; } = "off";
        public string PreflightInvalidLayerParametersMode { get; set; } = "off";
        public string PreflightRotaryActiveMode { get; set; } = "off";
        /// <summary>
        /// The rotary fields hold the last values entered. Mode and hardware type are upper-case
        /// keyword strings, unlike the lower-case keywords used elsewhere in this class.
        /// </summary>
        public string LastRotaryMode { get; set; } = "Y_AXIS_SURFACE_MM";
        public string LastRotaryHardwareType { get; set; } = "ROLLER";
        public double LastRotaryDiameterMm { get; set; } = 50.0;
        public double LastRotaryRollerDiameterMm { get; set; } = 20.0;
        public double LastRotaryMotorStepsPerRev { get; set; } = 200.0;
        public double LastRotaryMicrosteps { get; set; } = 16.0;
        public double LastRotaryGearRatio { get; set; } = 1.0;
        public double LastRotarySafeMarginMm { get; set; } = 2.0;
    }

    /// <summary>
    /// Bundles the machine configuration with the callbacks a streaming run uses to ask whether to
    /// pause and to report pause changes, progress and homing. All members are init-only, so the
    /// bundle is fixed once built.
    /// </summary>
    private sealed class LaserStreamRuntimeContext
    {
        public MachineConfiguration Machine { get; init; }
        public Func<bool> ShouldPause { get; init; }
        public Action<bool, string> PauseStateChanged { get; init; }
        public Action<LaserJobProgressInfo> ProgressChanged { get; init; }
        public Action HomingPerformed { get; init; }
    }
    /// <summary>
    /// Live state of one job in one workspace. StopRequested and PauseRequested are volatile
    /// fields, so a write on one thread is seen by reads on another without a lock. The properties
    /// below are not volatile and carry no such guarantee.
    /// </summary>
    private sealed class MultiLaserJobState
    {
        public volatile bool StopRequested;
        public volatile bool PauseRequested;
        public bool Running { get; set; }
        public bool Paused { get; set; }
        /// <summary>
        /// Both timestamps are null until assigned. AccumulatedPause starts at TimeSpan.Zero and
        /// Estimate at zero as well.
        /// </summary>
        public DateTime? StartedAt { get; set; }
        public DateTime? PauseStartedAt { get; set; }
        public TimeSpan AccumulatedPause { get; set; }
        public TimeSpan Estimate { get; set; }
        public double ProgressPercent { get; set; }
        /// <summary>
        /// Phase starts as a fixed status string and RunnerTask starts null, so a new state looks
        /// idle with no task attached.
        /// </summary>
        public string Phase { get; set; } = "Pronto";
        public Task? RunnerTask { get; set; }
        public string ConnectionDisplayName { get; set; } = string.Empty;
        public string SessionKey { get; set; } = string.Empty;
        public LaserJobRecoverySession? RecoverySession { get; set; }
        public string JobName { get; set; } = string.Empty;
        public string MachineProfile { get; set; } = string.Empty;
        public bool HomeOnConnect { get; set; }
        public bool VerboseGCodeLog { get; set; }

    }
    /// <summary>
    /// Everything one workspace tab keeps: project data, undo and redo history, machine and port
    /// selection, typed speed and power fields, the job, cut-tab and perforation options, and log
    /// text.
    /// </summary>
    private sealed class MultiLaserWorkspaceState
    {
        /// <summary>
        /// Id is getter-only and filled from Guid.NewGuid when the instance is built. It therefore
        /// differs for each workspace and never changes. Number is a separate, settable value.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public WorkspaceProjectData? ProjectData { get; set; }
        public string? ProjectFilePath { get; set; }
        public string? ExternalProjectSourcePath { get; set; }
        /// <summary>
        /// Undo and redo snapshot lists belong to this workspace alone. Each tab keeps its own
        /// history because every instance creates its own empty lists.
        /// </summary>
        public List<WorkspaceSnapshot> UndoSnapshots { get; set; } = [];
        public List<WorkspaceSnapshot> RedoSnapshots { get; set; } = [];
        public bool HasUnsavedChanges { get; set; }
        public MachineConfiguration Machine { get; set; } = new();
        public string SelectedPortName { get; set; } = string.Empty;
        public string SelectedBaudText { get; set; } = string.Empty;
        public LaserJobStartMode StartMode { get; set; }
        public LaserJobStartAnchor StartAnchor { get; set; }
        /// <summary>
        /// Speed, power and pass values are kept as raw text, exactly as typed. Turning them into
        /// numbers is left to whoever reads them.
        /// </summary>
        public string WorkSpeedText { get; set; } = string.Empty;
        public string WorkPowerText { get; set; } = string.Empty;
        public string WorkPassesText { get; set; } = string.Empty;
        public string EngraveSpeedText { get; set; } = string.Empty;
        public string EngravePowerText { get; set; } = string.Empty;
        public string EngravePassesText { get; set; } = string.Empty;
        /// <summary>
        /// Job is created together with the workspace and has no setter. Callers change its members
        /// and cannot swap in a different state object.
        /// </summary>
        public MultiLaserJobState Job { get; } = new();
        public string ConfirmedUserOriginSessionKey { get; set; } = string.Empty;
        public bool FrameExecuted { get; set; }
        public bool CutTabsEnabled { get; set; }
        /// <summary>
        /// These per-workspace cut-tab and perforation starting values are independent of the
        /// preference class above. For example, CutTabCount starts at 4 here but at 2 in the
        /// preferences.
        /// </summary>
        public double CutTabWidthMm { get; set; } = 2;
        public int CutTabCount { get; set; } = 4;
        public bool PerforationEnabled { get; set; }
        public double PerforationCutMm { get; set; } = 6;
        public double PerforationGapMm { get; set; } = 2;
        public string LaserLogText { get; set; } = string.Empty;
        public string GCodeLogText { get; set; } = string.Empty;
    }
    /// <summary>
    /// The required init members must be set in the object initializer, or the creating code does
    /// not compile. That ensures a tab always has its button, label and close button.
    /// </summary>
    private sealed class MultiLaserTabVisual
    {
        public required Button TabButton { get; init; }
        public required TextBlock Label { get; init; }
        public required Button CloseButton { get; init; }
    }
    /// <summary>
    /// Card, heading, details, job text and open button are required. PauseButton and StopButton
    /// are optional and may stay null, so code using them must check first.
    /// </summary>
    private sealed class MultiLaserCenterCardVisual
    {
        public required Border Card { get; init; }
        public required TextBlock Heading { get; init; }
        public required System.Windows.Controls.TextBlock Details { get; init; }
        public required TextBlock JobText { get; init; }
        public required Button OpenButton { get; init; }
        public Button? PauseButton { get; init; }
        public Button? StopButton { get; init; }
    }
    /// <summary>
    /// Pairs a node's position in its sequence with the point where it is shown.
    /// </summary>
    private sealed record NodeOverlayDisplayPoint(int Index, Point Point);
    /// <summary>
    /// Recursive-descent evaluator over one string. Precedence from loosest to tightest is + and -
    /// first, then * and /, then postfix %, then unary signs, parentheses, names and numbers.
    /// Binary operators associate to the left. For example, "2+3*4" gives 14 and "10-2-3" gives 5.
    /// Every error surfaces as an exception, not as a sentinel value.
    /// </summary>
    private sealed class NumericExpressionParser
    {
        private readonly string _text;
        private readonly IReadOnlyDictionary<string, double>? _variables;
        /// <summary>
        /// _pos is the only mutable state and is never reset. After Parse has run, a second call
        /// starts at the end of the text and throws, so each instance is good for one evaluation.
        /// </summary>
        private int _pos;

        public NumericExpressionParser(string text, IReadOnlyDictionary<string, double>? variables)
        {
            // The variables dictionary may be null. In that case any name in the text throws when
            // it is reached.
            _text = text;
            _variables = variables;
        }

        /// <summary>
        /// Evaluates the whole text and then requires that only whitespace remains. "3 4" parses 3,
        /// stops at '4' and throws. An empty or blank string throws from the number reader because
        /// no digit is found.
        /// </summary>
        public double Parse()
        {
            var value = ParseExpression();
            SkipWhiteSpace();
            if (_pos != _text.Length)
                throw new FormatException("Carattere non valido nell'espressione numerica.");
            return value;
        }

        private double ParseExpression()
        {
            // Evaluates terms and folds them one by one into the running total, which gives left
            // association: "10-2-3" is (10-2)-3 = 5.
            var value = ParseTerm();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('+')) value += ParseTerm();
                else if (Match('-')) value -= ParseTerm();
                else break;
            }

            return value;
        }

        /// <summary>
        /// Multiplies or divides factors left to right, so "8/2*2" is 8. A divisor whose magnitude
        /// is below 1e-10 throws DivideByZeroException instead of producing Infinity or NaN.
        /// Multiplication has no such check.
        /// </summary>
        private double ParseTerm()
        {
            var value = ParseFactor();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('*')) value *= ParseFactor();
                else if (Match('/'))
                {
                    var divisor = ParseFactor();
                    if (Math.Abs(divisor) < 0.0000000001) throw new DivideByZeroException();
                    value /= divisor;
                }
                else break;
            }

            return value;
        }

        /// <summary>
        /// Applies any number of postfix % signs, each dividing by 100. "50%" gives 0.5 and "50%%"
        /// gives 0.005. Because % binds tighter than * and /, "50%*10" gives 5.
        /// </summary>
        private double ParseFactor()
        {
            var value = ParsePrimary();
            SkipWhiteSpace();
            while (Match('%'))
            {
                value /= 100.0d;
                SkipWhiteSpace();
            }

            return value;
        }

        /// <summary>
        /// A leading sign recurses into ParseFactor, so signs stack: "--5" gives 5. "-50%" gives
        /// -0.5, because the percent is applied before the negation. A parenthesis parses a full
        /// expression and requires a matching ')'. A letter or underscore starts a name. Anything
        /// else must be a number.
        /// </summary>
        private double ParsePrimary()
        {
            SkipWhiteSpace();

            if (Match('+')) return ParseFactor();
            if (Match('-')) return -ParseFactor();
            if (Match('('))
            {
                var value = ParseExpression();
                SkipWhiteSpace();
                if (!Match(')'))
                    throw new FormatException("Parentesi non chiusa nell'espressione numerica.");
                return value;
            }
            // A name may start with any Unicode letter or an underscore. Whether the lookup
            // ignores case depends on the dictionary's comparer, not on this code.
            if (_pos < _text.Length && (char.IsLetter(_text[_pos]) || _text[_pos] == '_'))
            {
                var identifier = ParseIdentifier();
                if (_variables != null && _variables.TryGetValue(identifier, out var variableValue))
                    return variableValue;
                throw new FormatException("Variabile numerica non riconosciuta: " + identifier);
            }

            return ParseNumber();
        }

        /// <summary>
        /// Collects digits and dots in any order, then lets double.TryParse validate the run. ".5"
        /// gives 0.5. "1.2.3" is collected whole and then rejected. A lone "." throws because
        /// hasDigit stays false.
        /// </summary>
        private double ParseNumber()
        {
            SkipWhiteSpace();
            var start = _pos;
            var hasDigit = false;

            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
            {
                if (char.IsDigit(_text[_pos]))
                    hasDigit = true;
                _pos++;
            }

            // An exponent is taken only when at least one digit follows the 'e' and its optional
            // sign. For "2e" or "2e+", the cursor rewinds to the 'e', the number ends as 2, and
            // Parse then throws on the leftover text. "1.5e3" gives 1500.
            if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
            {
                var exponentStart = _pos;
                _pos++;
                if (_pos < _text.Length && (_text[_pos] == '+' || _text[_pos] == '-'))
                    _pos++;

                var exponentDigitsStart = _pos;
                while (_pos < _text.Length && char.IsDigit(_text[_pos]))
                    _pos++;

                if (exponentDigitsStart == _pos)
                    _pos = exponentStart;
            }

            if (!hasDigit)
                throw new FormatException("Numero mancante nell'espressione numerica.");

            var text = _text.Substring(start, _pos - start);
            // The invariant culture fixes '.' as the decimal separator. "1,5" reads 1, stops at
            // the comma and then fails as trailing text.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                throw new FormatException("Numero non valido nell'espressione numerica.");

            return result;
        }

        /// <summary>
        /// Called only after the first character was seen to be a letter or underscore. It then
        /// keeps taking letters, digits and underscores, so "x2_a" is one name.
        /// </summary>
        private string ParseIdentifier()
        {
            var start = _pos;
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
                _pos++;
            return _text.Substring(start, _pos - start);
        }

        /// <summary>
        /// Consumes the character only when it matches, leaving the cursor unchanged otherwise. It
        /// does not skip spaces, so each caller calls SkipWhiteSpace first.
        /// </summary>
        private bool Match(char expected)
        {
            if (_pos < _text.Length && _text[_pos] == expected)
            {
                _pos++;
                return true;
            }

            return false;
        }

        private void SkipWhiteSpace()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                _pos++;
        }
    }

    /// <summary>
    /// A set of items handled as one block during arrangement, with the bounds used to place it.
    /// Bounds defaults to Rect.Empty when not given.
    /// </summary>
    private sealed class SelectionArrangementUnit
    {
        public List<WorkspaceItem> Items { get; init; } = [];
        public Rect Bounds { get; init; } = Rect.Empty;
    }

    /// <summary>
    /// CreatedItems has no setter, so callers add to the list that comes with the result.
    /// WarningCount starts at zero.
    /// </summary>
    private sealed class OffsetToolResult
    {
        public List<WorkspaceItem> CreatedItems { get; } = [];
        public int WarningCount { get; set; }
    }

    /// <summary>
    /// Default parameters for a photo-engraving test. MinMergeGapMm has no initializer and
    /// therefore starts at 0. LPI and merge-gap values come with separate step counts.
    /// </summary>
    private sealed class PhotoEngravingTestSettings
    {
        public PhotoEngravingTestScope Scope { get; set; } = PhotoEngravingTestScope.Exposure;
        public double SampleSizeMm { get; set; } = 12.0;
        public double ReferenceSpeed { get; set; } = 1500.0;
        public double ReferencePower { get; set; } = 25.0;
        public double BaseLpi { get; set; } = 127.0;
        public double MinLpi { get; set; } = 80.0;
        public double MaxLpi { get; set; } = 160.0;
        public int LpiSteps { get; set; } = 5;
        public double BaseMergeGapMm { get; set; } = 0.05;
        public double MaxMergeGapMm { get; set; } = 0.12;
        public int MergeGapSteps { get; set; } = 4;
        public double MinMergeGapMm { get; set; }
        public double MinSegmentMm { get; set; } = 0.03;
        public double MinTonePowerPercent { get; set; } = 3.0;
        public int ToneLevels { get; set; } = 16;
        public double WhiteSkipPercent { get; set; } = 5.0;
        public bool EnableAirAssist { get; set; }
        public string Direction { get; set; } = "Orizzontale";
    }

    private sealed class LaserPhotoTestLayerSet
    {
        /// <summary>
        /// OuterCutLayerId has no initializer, while the two layer ids below default to an empty
        /// string.
        /// </summary>
        public string OuterCutLayerId { get; init; }
        public string SampleLayerId { get; init; } = string.Empty;
        public string LabelLayerId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Measurements and grid placement for a test sheet, fixed at creation through init-only
    /// properties. ColumnsPerRow is the only integer.
    /// </summary>
    private sealed class PhotoEngravingTestLayout
    {
        public double TotalWidth { get; init; }
        public double TotalHeight { get; init; }
        public double SampleSize { get; init; }
        public double Gap { get; init; }
        public double Margin { get; init; }
        public double TitleHeight { get; init; }
        public double SectionTitleHeight { get; init; }
        public double SampleLabelHeight { get; init; }
        public double SectionGap { get; init; }
        public double GridX { get; init; }
        public int ColumnsPerRow { get; init; }
    }

    private sealed partial record PhotoTestSampleDefinition(
        string Label,
        string Description,
        PhotoTestTargetKind Target,
        double Speed,
        double Power,
        double Lpi,
        double MergeGapMm,
        double MinSegmentMm,
        double MinTonePowerPercent,
        int ToneLevels,
        double WhiteSkipPercent,
        string Mode,
        string Direction,
        bool CleanupRuns,
        double Brightness = 0.0,
        double Contrast = 1.0,
        double Gamma = 1.0);

}
