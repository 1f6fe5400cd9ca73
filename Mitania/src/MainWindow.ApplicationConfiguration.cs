/*
 * Copies the window's in-memory UI preferences and machine settings into the persisted application
 * configuration, and gates startup on first-run onboarding.
 * CaptureCurrentConfigurationIntoAppConfig writes _appConfig.Preferences and _appConfig.Machine
 * from _uiPreferences, a few window fields and the origin combo box. Along the way it clamps
 * numbers to fixed ranges, turns enums into stored strings through helper methods, and writes a
 * few values back into _uiPreferences so both objects agree. RunStartupGate applies the persisted
 * configuration to the UI and scene before it checks onboarding.
 * EnsureFirstRunConfigurationCompleted shows the wizard again and warns when it is not finished.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Overwrites every stored preference with the current UI state, field by field, so
        /// _appConfig ends up matching what the window shows. Numeric values are clamped here even
        /// when _uiPreferences holds something outside the range, so an out-of-range value in
        /// memory never reaches the stored configuration. Enum-backed settings are converted to
        /// text, either by Serialize helpers or by inline switches.
        /// </summary>
        private void CaptureCurrentConfigurationIntoAppConfig()
        {
            // Normalize runs first, so every explicit assignment below takes precedence over
            // anything it sets on the same fields.
            _appConfig.Normalize();
            // Only ThemeMode.Light maps to "light"; any other theme value is stored as "dark".
            _appConfig.Preferences.Theme = _uiPreferences.Theme == ThemeMode.Light ? "light" : "dark";
            _appConfig.Preferences.LanguageCode = LocalizationService.CurrentLanguageCode;
            _appConfig.Preferences.ShowSafetyChecklistInStartJobWindow = _uiPreferences.ShowSafetyChecklistInStartJobWindow;
            _appConfig.Preferences.ShowMachinePanelInSidebar = _uiPreferences.ShowMachinePanelInSidebar;
            _appConfig.Preferences.ShowPinnedMeasurementLabels = _uiPreferences.ShowPinnedMeasurementLabels;
            _appConfig.Preferences.ShowWorkspaceLabels = _uiPreferences.ShowWorkspaceLabels;
            _appConfig.Preferences.ShowCreationLabels = _uiPreferences.ShowCreationLabels;
            _appConfig.Preferences.ShowResizeLabels = _uiPreferences.ShowResizeLabels;
            _appConfig.Preferences.ShowRotationAndRadiusLabels = _uiPreferences.ShowRotationAndRadiusLabels;
            _appConfig.Preferences.ShowSnapAndCoordinateLabels = _uiPreferences.ShowSnapAndCoordinateLabels;
            _appConfig.Preferences.ShowCadMeasurementLabels = _uiPreferences.ShowCadMeasurementLabels;
            _appConfig.Preferences.ShowConstructionConstraintLabels = _uiPreferences.ShowConstructionConstraintLabels;
            _appConfig.Preferences.ShowLaserPreviewLabels = _uiPreferences.ShowLaserPreviewLabels;
            _appConfig.Preferences.ShowWorkspaceGrid = _uiPreferences.ShowWorkspaceGrid;
            _appConfig.Preferences.ShowWorkspaceMinorGrid = _uiPreferences.ShowWorkspaceMinorGrid;
            _appConfig.Preferences.ShowWorkspaceMajorGrid = _uiPreferences.ShowWorkspaceMajorGrid;
            // The grid step is kept between 0.1 and 1000 mm, so 0.05 is stored as 0.1 and 2500 is
            // stored as 1000.
            _appConfig.Preferences.WorkspaceGridStepMm = Math.Clamp(_uiPreferences.WorkspaceGridStepMm, 0.1, 1000.0d);
            // This is an integer clamp to the range 2 through 100, so 0 or 1 becomes 2.
            _appConfig.Preferences.WorkspaceMajorGridEvery = Math.Clamp(_uiPreferences.WorkspaceMajorGridEvery, 2, 100);
            _appConfig.Preferences.WorkspaceGridStyle = SerializeWorkspaceGridStylePreference(_uiPreferences.WorkspaceGridStyle);
            _appConfig.Preferences.WorkspaceAdaptiveGridDensity = _uiPreferences.WorkspaceAdaptiveGridDensity;
            // Opacity values are limited to the unit range, so 1.4 becomes 1.0 and -0.2 becomes
            // 0.0.
            _appConfig.Preferences.WorkspaceMinorGridOpacity = Math.Clamp(_uiPreferences.WorkspaceMinorGridOpacity, 0.0d, 1.0d);
            _appConfig.Preferences.WorkspaceMajorGridOpacity = Math.Clamp(_uiPreferences.WorkspaceMajorGridOpacity, 0.0d, 1.0d);
            _appConfig.Preferences.LinkGridSnapToVisualGrid = _uiPreferences.LinkGridSnapToVisualGrid;
            _appConfig.Preferences.ShowWorkspaceMachineBorder = _uiPreferences.ShowWorkspaceMachineBorder;
            _appConfig.Preferences.WorkspaceMachineBorderThickness = Math.Clamp(_uiPreferences.WorkspaceMachineBorderThickness, 0.5, 4.0);
            _appConfig.Preferences.ShadeWorkspaceOutsideArea = _uiPreferences.ShadeWorkspaceOutsideArea;
            _appConfig.Preferences.WorkspaceOutsideAreaShadeIntensity = Math.Clamp(_uiPreferences.WorkspaceOutsideAreaShadeIntensity, 0.0d, 1.0d);
            // The colour hex strings are copied unchanged, with no validation or trimming at this
            // point.
            _appConfig.Preferences.WorkspaceMachineAreaColorHex = _uiPreferences.WorkspaceMachineAreaColorHex;
            _appConfig.Preferences.WorkspaceOutsideAreaColorHex = _uiPreferences.WorkspaceOutsideAreaColorHex;
            _appConfig.Preferences.WorkspaceMinorGridColorHex = _uiPreferences.WorkspaceMinorGridColorHex;
            _appConfig.Preferences.WorkspaceMajorGridColorHex = _uiPreferences.WorkspaceMajorGridColorHex;
            _appConfig.Preferences.WorkspaceBorderColorHex = _uiPreferences.WorkspaceBorderColorHex;
            _appConfig.Preferences.ShowWorkspaceRulerNumbers = _uiPreferences.ShowWorkspaceRulerNumbers;
            _appConfig.Preferences.ShowWorkspaceRulerTicks = _uiPreferences.ShowWorkspaceRulerTicks;
            _appConfig.Preferences.WorkspaceRulerSides = SerializeWorkspaceRulerSidesPreference(_uiPreferences.WorkspaceRulerSides);
            _appConfig.Preferences.WorkspaceRulerTextScale = Math.Clamp(_uiPreferences.WorkspaceRulerTextScale, 0.7, 1.8);
            _appConfig.Preferences.ShowWorkspaceMachineOrigin = _uiPreferences.ShowWorkspaceMachineOrigin;
            _appConfig.Preferences.ShowWorkspaceMachineAxes = _uiPreferences.ShowWorkspaceMachineAxes;
            _appConfig.Preferences.ShowMachinePositionOnWorkspace = _uiPreferences.ShowMachinePositionOnWorkspace;
            _appConfig.Preferences.ShowWorkspaceSafetyMargin = _uiPreferences.ShowWorkspaceSafetyMargin;
            _appConfig.Preferences.WorkspaceSafetyMarginMm = Math.Clamp(_uiPreferences.WorkspaceSafetyMarginMm, 0.0d, 1000.0d);
            _appConfig.Preferences.SnapCadEnabled = _uiPreferences.SnapCadEnabled;
            _appConfig.Preferences.SnapToGridByDefault = _uiPreferences.SnapToGridByDefault;
            _appConfig.Preferences.SnapToNodes = _uiPreferences.SnapToNodes;
            _appConfig.Preferences.SnapToEndpoints = _uiPreferences.SnapToEndpoints;
            _appConfig.Preferences.SnapToCenters = _uiPreferences.SnapToCenters;
            _appConfig.Preferences.SnapCenterAnchor = _uiPreferences.SnapCenterAnchor;
            _appConfig.Preferences.SnapToMidpoints = _uiPreferences.SnapToMidpoints;
            _appConfig.Preferences.SnapToEdges = _uiPreferences.SnapToEdges;
            _appConfig.Preferences.SnapToIntersections = _uiPreferences.SnapToIntersections;
            // The grid snap step and snap tolerance are copied as they are, with no clamp, unlike
            // most of the neighbouring numeric values.
            _appConfig.Preferences.GridSnapStep = _uiPreferences.GridSnapStep;
            _appConfig.Preferences.SnapToleranceMm = _uiPreferences.SnapToleranceMm;
            // Zoom steps are kept between 5 and 100 percent, so a 2 percent step is stored as 5.
            _appConfig.Preferences.ZoomInStepPercent = Math.Clamp(_uiPreferences.ZoomInStepPercent, 5.0d, 100.0d);
            _appConfig.Preferences.ZoomOutStepPercent = Math.Clamp(_uiPreferences.ZoomOutStepPercent, 5.0d, 100.0d);
            _appConfig.Preferences.ShowBottomZoomBar = _uiPreferences.ShowBottomZoomBar;
            // The line thickness scale comes from GetWorkspaceLineThicknessScale rather than
            // directly from _uiPreferences. The font scale, overlay label scale and frame rate
            // limit further down are handled the same way.
            _appConfig.Preferences.WorkspaceLineThicknessScale = GetWorkspaceLineThicknessScale();
            _appConfig.Preferences.RotationHandleDistancePixels = Math.Clamp(_uiPreferences.RotationHandleDistancePixels, 8.0, 200.0);
            // The rectangle corner-radius handle is capped by the
            // MaximumRectangleCornerRadiusHandleDistancePixels constant, while the rotation and
            // curve handles use a fixed cap of 200 pixels.
            _appConfig.Preferences.RectangleCornerRadiusHandleDistancePixels = Math.Clamp(_uiPreferences.RectangleCornerRadiusHandleDistancePixels, 2.0, MaximumRectangleCornerRadiusHandleDistancePixels);
            _appConfig.Preferences.CurveHandleDistancePixels = Math.Clamp(_uiPreferences.CurveHandleDistancePixels, 8.0, 200.0);
            // The window's current anchor field is first written back into _uiPreferences and then
            // serialized. This keeps the in-memory preferences and the stored configuration
            // consistent with the window state.
            _uiPreferences.TransformAnchor = _numericTransformAnchor;
            _appConfig.Preferences.TransformAnchor = GetNumericTransformAnchorPreferenceValue(_numericTransformAnchor);
            // The job start mode and anchor are synced the same way: the window fields go into
            // _uiPreferences, and then their serialized forms go into the configuration.
            _uiPreferences.JobStartMode = _laserJobStartMode;
            _uiPreferences.JobStartAnchor = _laserJobStartAnchor;
            _appConfig.Preferences.LaserJobStartMode = GetLaserJobStartModePreferenceValue(_laserJobStartMode);
            _appConfig.Preferences.LaserJobStartAnchor = GetLaserJobStartAnchorPreferenceValue(_laserJobStartAnchor);
            // The boolean is derived from the outside-area rule mode instead of being copied. It
            // is true only when that mode is Block, and the boolean and the serialized mode are
            // both stored.
            _uiPreferences.BlockStartJobIfOutsideMachineArea = _uiPreferences.PreflightOutsideMachineAreaMode == LaserPreflightRuleMode.Block;
            _appConfig.Preferences.BlockStartJobIfOutsideMachineArea = _uiPreferences.BlockStartJobIfOutsideMachineArea;
            _appConfig.Preferences.PreflightOutsideMachineAreaMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightOutsideMachineAreaMode);
            _appConfig.Preferences.PreflightOpenCutPathsMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightOpenCutPathsMode);
            _appConfig.Preferences.PreflightTinySegmentsMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightTinySegmentsMode);
            _appConfig.Preferences.PreflightDuplicatePointsMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightDuplicatePointsMode);
            _appConfig.Preferences.PreflightRemovedRedundantPointsMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightRemovedRedundantPointsMode);
            _appConfig.Preferences.PreflightUnsupportedItemsMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightUnsupportedItemsMode);
            _appConfig.Preferences.PreflightInvalidLayerParametersMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightInvalidLayerParametersMode);
            _appConfig.Preferences.PreflightRotaryActiveMode = SerializeLaserPreflightRuleMode(_uiPreferences.PreflightRotaryActiveMode);
            _appConfig.Preferences.UiFontScale = GetUiFontScale();
            // A zero or negative DPI falls back to SvgDefaultPixelsPerInch before the clamp is
            // applied. For example, 0 becomes the default value and 5000 becomes 1200.
            _appConfig.Preferences.SvgImportDpi = Math.Clamp(_uiPreferences.SvgImportDpi <= 0.0d ? SvgDefaultPixelsPerInch : _uiPreferences.SvgImportDpi, 10.0d, 1200.0d);
            _appConfig.Preferences.ImportPlacement = SerializeImportPlacementMode(_uiPreferences.ImportPlacement);
            _appConfig.Preferences.DxfUnitlessMode = SerializeDxfUnitlessMode(_uiPreferences.DxfUnitlessHandling);
            _appConfig.Preferences.AskForDxfUnitlessUnits = _uiPreferences.AskForDxfUnitlessUnits;
            _appConfig.Preferences.GroupImportedVectorFiles = _uiPreferences.GroupImportedVectorFiles;
            _appConfig.Preferences.SimplifyImportedPaths = _uiPreferences.SimplifyImportedPaths;
            // The simplification tolerance is kept between 0.001 and 5 mm, so a tolerance of 0 is
            // stored as 0.001 rather than turning simplification off.
            _appConfig.Preferences.ImportSimplificationToleranceMm = Math.Clamp(_uiPreferences.ImportSimplificationToleranceMm, 0.001, 5.0d);
            // A null folder becomes an empty string, and surrounding whitespace is trimmed. The
            // three last-used folder paths below get the same treatment.
            _appConfig.Preferences.DefaultExportFolder = (_uiPreferences.DefaultExportFolder ?? string.Empty).Trim();
            _appConfig.Preferences.RememberLastExportFormat = _uiPreferences.RememberLastExportFormat;
            // Only ".png", in any letter case, is kept, and it is stored in lower case. Any other
            // value, including null, is stored as ".svg". For example, ".PNG" gives ".png" and
            // ".pdf" gives ".svg".
            _appConfig.Preferences.LastExportExtension = string.Equals(_uiPreferences.LastExportExtension, ".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
            _appConfig.Preferences.ExportOnlySelection = _uiPreferences.ExportOnlySelection;
            _appConfig.Preferences.ExportIncludeHiddenItems = _uiPreferences.ExportIncludeHiddenItems;
            _appConfig.Preferences.ExportIncludeConstructionGeometry = _uiPreferences.ExportIncludeConstructionGeometry;
            _appConfig.Preferences.ExportCoordinateDecimals = Math.Clamp(_uiPreferences.ExportCoordinateDecimals, 0, 6);
            _appConfig.Preferences.OpenExportFolderWhenDone = _uiPreferences.OpenExportFolderWhenDone;
            // Recent-entry limits are at least 1 and at most AbsoluteMaximumRecentEntries, for
            // both projects and imported files.
            _appConfig.Preferences.MaximumRecentProjects = Math.Clamp(_uiPreferences.MaximumRecentProjects, 1, AbsoluteMaximumRecentEntries);
            _appConfig.Preferences.RememberRecentImportedFiles = _uiPreferences.RememberRecentImportedFiles;
            _appConfig.Preferences.MaximumRecentImportedFiles = Math.Clamp(_uiPreferences.MaximumRecentImportedFiles, 1, AbsoluteMaximumRecentEntries);
            _appConfig.Preferences.RememberLastFileDialogFolders = _uiPreferences.RememberLastFileDialogFolders;
            _appConfig.Preferences.LastProjectFolder = (_uiPreferences.LastProjectFolder ?? string.Empty).Trim();
            _appConfig.Preferences.LastImportFolder = (_uiPreferences.LastImportFolder ?? string.Empty).Trim();
            _appConfig.Preferences.LastGCodeFolder = (_uiPreferences.LastGCodeFolder ?? string.Empty).Trim();
            // The configuration receives the result of Clone() rather than the instance that
            // GetLaserTestPreferences keeps on _uiPreferences.
            _appConfig.Preferences.LaserTests = GetLaserTestPreferences().Clone();
            // Hidden toolbar item ids are passed through NormalizeHiddenTopToolbarItemIds instead
            // of being stored as they are.
            _appConfig.Preferences.HiddenTopToolbarItems = NormalizeHiddenTopToolbarItemIds(_uiPreferences.HiddenTopToolbarItems);
            _appConfig.Preferences.EnableCutTabs = _uiPreferences.EnableCutTabs;
            // A non-positive tab width falls back to 2 mm before the clamp is applied, so -1
            // becomes 2.0 and 80 becomes 50.
            _appConfig.Preferences.CutTabWidthMm = Math.Clamp(_uiPreferences.CutTabWidthMm <= 0.0d ? 2.0d : _uiPreferences.CutTabWidthMm, 0.1, 50.0d);
            // A tab count of 0 or less becomes 2, and the result stays between 1 and 64, so 100 is
            // stored as 64.
            _appConfig.Preferences.CutTabCount = Math.Clamp(_uiPreferences.CutTabCount <= 0 ? 2 : _uiPreferences.CutTabCount, 1, 64);
            _appConfig.Preferences.EnablePerforationMode = _uiPreferences.EnablePerforationMode;
            // Non-positive perforation lengths fall back to 6 mm for the cut and 2 mm for the gap,
            // and both are then limited to the range 0.1 through 200 mm.
            _appConfig.Preferences.PerforationCutMm = Math.Clamp(_uiPreferences.PerforationCutMm <= 0.0d ? 6.0d : _uiPreferences.PerforationCutMm, 0.1, 200.0d);
            _appConfig.Preferences.PerforationGapMm = Math.Clamp(_uiPreferences.PerforationGapMm <= 0.0d ? 2.0d : _uiPreferences.PerforationGapMm, 0.1, 200.0d);
            // All four custom G-code blocks go through the same line normalization before they are
            // stored.
            _appConfig.Preferences.CustomStartGCode = NormalizeCustomGCodeBlockForPreferences(_uiPreferences.CustomStartGCode);
            _appConfig.Preferences.CustomEndGCode = NormalizeCustomGCodeBlockForPreferences(_uiPreferences.CustomEndGCode);
            _appConfig.Preferences.CustomLayerStartGCode = NormalizeCustomGCodeBlockForPreferences(_uiPreferences.CustomLayerStartGCode);
            _appConfig.Preferences.CustomLayerEndGCode = NormalizeCustomGCodeBlockForPreferences(_uiPreferences.CustomLayerEndGCode);
            // G-code coordinate precision is limited to between 2 and 5 decimals, so 6 is stored
            // as 5.
            _appConfig.Preferences.GCodeCoordinateDecimals = Math.Clamp(_uiPreferences.GCodeCoordinateDecimals, 2, 5);
            _appConfig.Preferences.GCodeCutSimplificationToleranceMm = Math.Clamp(_uiPreferences.GCodeCutSimplificationToleranceMm, 0.0d, 1.0d);
            _appConfig.Preferences.GCodeEngraveSimplificationToleranceMm = Math.Clamp(_uiPreferences.GCodeEngraveSimplificationToleranceMm, 0.0d, 1.0d);
            _appConfig.Preferences.GCodeDuplicatePointToleranceMm = Math.Clamp(_uiPreferences.GCodeDuplicatePointToleranceMm, 0.0001, 0.5);
            _appConfig.Preferences.GCodeOptimizeTravelOrder = _uiPreferences.GCodeOptimizeTravelOrder;
            _appConfig.Preferences.GCodeCutInternalsFirst = _uiPreferences.GCodeCutInternalsFirst;
            _appConfig.Preferences.GCodeLaserTravelStrategy = SerializeGCodeLaserTravelStrategy(_uiPreferences.GCodeLaserTravelMode);
            _appConfig.Preferences.GCodeMultiPassStrategy = SerializeGCodeMultiPassStrategy(_uiPreferences.GCodeMultiPassMode);
            _appConfig.Preferences.GCodePathStartDwellMilliseconds = Math.Clamp(_uiPreferences.GCodePathStartDwellMilliseconds, 0.0d, 5000.0d);
            _appConfig.Preferences.GCodeIncludeProfessionalHeader = _uiPreferences.GCodeIncludeProfessionalHeader;
            _appConfig.Preferences.GCodeIncludeDetailedComments = _uiPreferences.GCodeIncludeDetailedComments;
            _appConfig.Preferences.GCodeArcFitMode = SerializeGCodeArcFitMode(_uiPreferences.GCodeArcFitMode);
            _appConfig.Preferences.GCodeArcFitToleranceMm = Math.Clamp(_uiPreferences.GCodeArcFitToleranceMm, 0.001, 0.5);
            _appConfig.Preferences.GCodeArcMinimumRadiusMm = Math.Clamp(_uiPreferences.GCodeArcMinimumRadiusMm, 0.05, 100000.0d);
            _appConfig.Preferences.GCodeArcMinimumSweepDegrees = Math.Clamp(_uiPreferences.GCodeArcMinimumSweepDegrees, 1.0d, 170.0d);
            _appConfig.Preferences.GCodeStreamingMode = SerializeGrblStreamingMode(_uiPreferences.GCodeStreamingMode);
            _appConfig.Preferences.GCodeRxBufferSizeMode = SerializeGrblRxBufferSizeMode(_uiPreferences.GCodeRxBufferSizeMode);
            // The manual receive buffer is kept between 32 and 4096 bytes, and the safety margin
            // between 0 and 256 bytes.
            _appConfig.Preferences.GCodeManualRxBufferBytes = Math.Clamp(_uiPreferences.GCodeManualRxBufferBytes, 32, 4096);
            _appConfig.Preferences.GCodeRxSafetyMarginBytes = Math.Clamp(_uiPreferences.GCodeRxSafetyMarginBytes, 0, 256);
            _appConfig.Preferences.GCodeMaximumInFlightLines = Math.Clamp(_uiPreferences.GCodeMaximumInFlightLines, 1, 256);
            _appConfig.Preferences.GCodeDetailedBufferLog = _uiPreferences.GCodeDetailedBufferLog;
            _appConfig.Preferences.LaserJobJournalEnabled = _uiPreferences.LaserJobJournalEnabled;
            _appConfig.Preferences.LaserInterruptedRecoveryEnabled = _uiPreferences.LaserInterruptedRecoveryEnabled;
            _appConfig.Preferences.LaserRecoveryJournalUpdateEveryLines = Math.Clamp(_uiPreferences.LaserRecoveryJournalUpdateEveryLines, 1, 1000);
            _appConfig.Preferences.ProjectRecoveryEnabled = _uiPreferences.ProjectRecoveryEnabled;
            // Recovery snapshots are limited to 1 through 120 idle seconds, 5 through 600 seconds
            // for the maximum interval, and 1 through 20 kept copies.
            _appConfig.Preferences.ProjectRecoveryIdleSeconds = Math.Clamp(_uiPreferences.ProjectRecoveryIdleSeconds, 1, 120);
            _appConfig.Preferences.ProjectRecoveryMaximumIntervalSeconds = Math.Clamp(_uiPreferences.ProjectRecoveryMaximumIntervalSeconds, 5, 600);
            _appConfig.Preferences.ProjectRecoveryCopiesToKeep = Math.Clamp(_uiPreferences.ProjectRecoveryCopiesToKeep, 1, 20);
            _appConfig.Preferences.ConfirmUnsavedChangesOnClose = _uiPreferences.ConfirmUnsavedChangesOnClose;
            _appConfig.Preferences.WorkspaceOverlayLabelScale = GetWorkspaceOverlayLabelScale();
            // The lower bound here is 0, unlike most counts in this method, so a stored undo limit
            // of zero is possible.
            _appConfig.Preferences.MaximumUndoStates = Math.Clamp(_uiPreferences.MaximumUndoStates, 0, 2000);
            _appConfig.Preferences.AutomaticDiagnosticLogCleanup = _uiPreferences.AutomaticDiagnosticLogCleanup;
            _appConfig.Preferences.DiagnosticLogRetentionDays = Math.Clamp(_uiPreferences.DiagnosticLogRetentionDays, 1, 3650);
            _appConfig.Preferences.DiagnosticLogMaximumFolderMb = Math.Clamp(_uiPreferences.DiagnosticLogMaximumFolderMb, 10, 10000);
            _appConfig.Preferences.MirrorFullGCodeStreamToUi = _uiPreferences.MirrorFullGCodeStreamToUi;
            _appConfig.Preferences.WorkspaceFrameRateLimit = GetWorkspaceFrameRateLimit();
            _appConfig.Preferences.SimplifyCanvasDuringInteraction = _uiPreferences.SimplifyCanvasDuringInteraction;
            // Fast maps to "fast" and High maps to "high". Any other quality value is stored as
            // "balanced".
            _appConfig.Preferences.RasterPreviewQuality = _uiPreferences.RasterPreviewQuality switch
            {
                WorkspaceRasterPreviewQuality.Fast => "fast",
                WorkspaceRasterPreviewQuality.High => "high",
                _ => "balanced"
            };
            _appConfig.Preferences.GraphicsCompatibilityMode = _uiPreferences.GraphicsCompatibilityMode;
            _appConfig.Preferences.InterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(_uiPreferences.InterfaceResolutionProfile);
            _appConfig.Preferences.CompactInterfaceMode = _uiPreferences.CompactInterfaceMode;
            // Compact maps to "compact" and Large maps to "large". Any other size value is stored
            // as "normal".
            _appConfig.Preferences.SelectionHandleSize = _uiPreferences.SelectionHandleSize switch
            {
                SelectionHandleSizeMode.Compact => "compact",
                SelectionHandleSizeMode.Large => "large",
                _ => "normal"
            };

            (double machineWidthMillimetres, double machineHeightMillimetres) = GetConfiguredMachineArea();
            // The machine area comes from GetConfiguredMachineArea and not from _uiPreferences.
            _appConfig.Machine.WorkAreaWidthMm = machineWidthMillimetres;
            _appConfig.Machine.WorkAreaHeightMm = machineHeightMillimetres;
            // A missing combo box gives 0, and a SelectedIndex of -1 (no selection) is raised to 0
            // by Math.Max.
            _appConfig.Machine.OriginIndex = Math.Max(0, MachineOriginComboBox?.SelectedIndex ?? 0);
        }

        /// <summary>
        /// Turns a custom G-code block into a stored form. Null, empty or whitespace-only input
        /// becomes an empty string. CR characters are removed before splitting on LF, so CRLF and
        /// LF input give the same lines. Trailing spaces are trimmed from each line, blank lines
        /// are dropped, and the lines are joined with Environment.NewLine. The final Trim only
        /// affects the start of the first line and the end of the last, so indentation on later
        /// lines survives. Example: "G21  \r\n\r\n  M3\n" becomes "G21", a newline, then "  M3".
        /// </summary>
        // The stored preferences object itself, created when missing and kept normalized.
        private LaserTestPreferencesConfiguration GetLaserTestPreferences()
        {
            _uiPreferences.LaserTests ??= new LaserTestPreferencesConfiguration();
            // Normalize runs on every call, not only when the object is created, so callers such
            // as the Clone in CaptureCurrentConfigurationIntoAppConfig always see normalized
            // values.
            _uiPreferences.LaserTests.Normalize();
            return _uiPreferences.LaserTests;
        }

        /// <summary>
        /// Produces the stored form of one custom G-code block; its caller uses it for the start,
        /// end, layer-start and layer-end blocks.
        /// </summary>
        private static string NormalizeCustomGCodeBlockForPreferences(string value)
        {
            // Null, empty and whitespace-only input all return early as an empty string.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Because CR is removed rather than treated as a line break, text that uses only CR
            // separators ends up joined together. For example, "G21\rM3" becomes "G21M3".
            string[] lines = value.Replace("\r", string.Empty).Split('\n');
            return string.Join(Environment.NewLine, lines.Select(line => line.TrimEnd()).Where(line => !string.IsNullOrWhiteSpace(line))).Trim();
        }

        /// <summary>
        /// Applies user config and required first-run setup before the window is shown.
        /// </summary>
        /// <param name="beforeFirstRunWizard">
        /// Optional action invoked just before the first-run wizard is shown.
        /// </param>
        /// <returns>
        /// True when the MainWindow may be displayed; false when the first-run wizard
        /// was not completed.
        /// </returns>
        public bool RunStartupGate(Action beforeFirstRunWizard = null)
        {
            // The flag is set before any other work and is never cleared here, even when the
            // wizard is not completed.
            _startupGateHandledExternally = true;
            // The persisted configuration is applied to the UI and the scene before the onboarding
            // check. The window state therefore reflects the stored settings whether or not the
            // wizard is shown.
            ApplyPersistedConfigurationToUi();
            ApplyUiPreferencesToScene();

            if (_appConfig.IsOnboardingCompleted)
            {
                return true;
            }

            // The optional callback runs only on the path that shows the wizard. A null callback
            // is skipped.
            beforeFirstRunWizard?.Invoke();
            // The wizard's result is returned directly. Unlike
            // EnsureFirstRunConfigurationCompleted, this path shows no warning when the wizard is
            // not finished.
            return ShowFirstRunWizard(true);
        }

        /// <summary>
        /// Returns true at once when onboarding is already complete. Otherwise it shows the wizard,
        /// adds a warning when the wizard was not completed, and returns the wizard's result.
        /// </summary>
        private bool EnsureFirstRunConfigurationCompleted()
        {
            if (_appConfig.IsOnboardingCompleted)
            {
                return true;
            }

            bool isCompleted = ShowFirstRunWizard(true);

            if (!isCompleted)
            {
                // The warning is owned by this window and offers only OK. The method still returns
                // false afterwards, so the caller decides what happens next.
                LocalizedMessageBox.Show(
                    this,
                    "Vectorforge richiede almeno la configurazione iniziale della macchina prima dell'uso. Senza area utile, origine e parametri base il rischio di mandare il laser a spasso dove non deve è fin troppo reale.",
                    "Configurazione iniziale obbligatoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return isCompleted;
        }
    }
}
