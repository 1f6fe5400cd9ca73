/*
 * Copies the persisted application configuration into the window's in-memory UI preferences, and
 * into a few working fields, once per window. The configuration is normalized first, and then each
 * preference is mapped across: flags are copied as they are, numbers are clamped to fixed ranges
 * (with fallbacks for non-positive input), and string-coded options are turned into enum values by
 * helper parsers or switch expressions that fall back to a default. Three working fields are set
 * from the parsed values so the rest of the window starts from the saved transform anchor and
 * job-start settings. After that, the machine work area is applied, speed defaults are set for the
 * current unit, and the operation and material library panels are refreshed. A guard flag, set
 * only at the very end, makes later calls return immediately.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Window = System.Windows.Window;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps `_appConfig.Preferences` onto `_uiPreferences` and then applies the machine
        /// section. It is safe to call more than once, because only the first call that completes
        /// does any work.
        /// </summary>
        private void ApplyPersistedConfigurationToUi()
        {
            // The flag is set only at the end of the method. If any step below throws, the flag
            // stays false, and the next call repeats the whole mapping from the start.
            if (_persistedConfigurationApplied)
            {
                return;
            }

            // Normalization runs before any value is read, so every assignment below sees the
            // normalized configuration. Several values are still clamped again here, so the UI
            // side keeps its own ranges whatever the configuration holds.
            _appConfig.Normalize();
            // The comparison is exact and case-sensitive: only "light" selects the light theme.
            // Any other value, including "Light", an empty string or null, falls through to dark.
            _uiPreferences.Theme = _appConfig.Preferences.Theme == "light" ? ThemeMode.Light : ThemeMode.Dark;
            _uiPreferences.ShowSafetyChecklistInStartJobWindow = _appConfig.Preferences.ShowSafetyChecklistInStartJobWindow;
            _uiPreferences.ShowMachinePanelInSidebar = _appConfig.Preferences.ShowMachinePanelInSidebar;
            _uiPreferences.ShowPinnedMeasurementLabels = _appConfig.Preferences.ShowPinnedMeasurementLabels;
            _uiPreferences.ShowWorkspaceLabels = _appConfig.Preferences.ShowWorkspaceLabels;
            _uiPreferences.ShowCreationLabels = _appConfig.Preferences.ShowCreationLabels;
            _uiPreferences.ShowResizeLabels = _appConfig.Preferences.ShowResizeLabels;
            _uiPreferences.ShowRotationAndRadiusLabels = _appConfig.Preferences.ShowRotationAndRadiusLabels;
            _uiPreferences.ShowSnapAndCoordinateLabels = _appConfig.Preferences.ShowSnapAndCoordinateLabels;
            _uiPreferences.ShowCadMeasurementLabels = _appConfig.Preferences.ShowCadMeasurementLabels;
            _uiPreferences.ShowConstructionConstraintLabels = _appConfig.Preferences.ShowConstructionConstraintLabels;
            _uiPreferences.ShowLaserPreviewLabels = _appConfig.Preferences.ShowLaserPreviewLabels;
            _uiPreferences.ShowWorkspaceGrid = _appConfig.Preferences.ShowWorkspaceGrid;
            _uiPreferences.ShowWorkspaceMinorGrid = _appConfig.Preferences.ShowWorkspaceMinorGrid;
            _uiPreferences.ShowWorkspaceMajorGrid = _appConfig.Preferences.ShowWorkspaceMajorGrid;
            _uiPreferences.WorkspaceGridStepMm = _appConfig.Preferences.WorkspaceGridStepMm;
            _uiPreferences.WorkspaceMajorGridEvery = _appConfig.Preferences.WorkspaceMajorGridEvery;
            // The grid style is stored as text in the configuration and is turned into its UI form
            // by a helper parser. The ruler sides and several later options follow the same
            // pattern.
            _uiPreferences.WorkspaceGridStyle = ParseWorkspaceGridStylePreference(_appConfig.Preferences.WorkspaceGridStyle);
            _uiPreferences.WorkspaceAdaptiveGridDensity = _appConfig.Preferences.WorkspaceAdaptiveGridDensity;
            _uiPreferences.WorkspaceMinorGridOpacity = _appConfig.Preferences.WorkspaceMinorGridOpacity;
            _uiPreferences.WorkspaceMajorGridOpacity = _appConfig.Preferences.WorkspaceMajorGridOpacity;
            _uiPreferences.LinkGridSnapToVisualGrid = _appConfig.Preferences.LinkGridSnapToVisualGrid;
            _uiPreferences.ShowWorkspaceMachineBorder = _appConfig.Preferences.ShowWorkspaceMachineBorder;
            _uiPreferences.WorkspaceMachineBorderThickness = _appConfig.Preferences.WorkspaceMachineBorderThickness;
            _uiPreferences.ShadeWorkspaceOutsideArea = _appConfig.Preferences.ShadeWorkspaceOutsideArea;
            _uiPreferences.WorkspaceOutsideAreaShadeIntensity = _appConfig.Preferences.WorkspaceOutsideAreaShadeIntensity;
            _uiPreferences.WorkspaceMachineAreaColorHex = _appConfig.Preferences.WorkspaceMachineAreaColorHex;
            _uiPreferences.WorkspaceOutsideAreaColorHex = _appConfig.Preferences.WorkspaceOutsideAreaColorHex;
            _uiPreferences.WorkspaceMinorGridColorHex = _appConfig.Preferences.WorkspaceMinorGridColorHex;
            _uiPreferences.WorkspaceMajorGridColorHex = _appConfig.Preferences.WorkspaceMajorGridColorHex;
            _uiPreferences.WorkspaceBorderColorHex = _appConfig.Preferences.WorkspaceBorderColorHex;
            _uiPreferences.ShowWorkspaceRulerNumbers = _appConfig.Preferences.ShowWorkspaceRulerNumbers;
            _uiPreferences.ShowWorkspaceRulerTicks = _appConfig.Preferences.ShowWorkspaceRulerTicks;
            _uiPreferences.WorkspaceRulerSides = ParseWorkspaceRulerSidesPreference(_appConfig.Preferences.WorkspaceRulerSides);
            _uiPreferences.WorkspaceRulerTextScale = _appConfig.Preferences.WorkspaceRulerTextScale;
            _uiPreferences.ShowWorkspaceMachineOrigin = _appConfig.Preferences.ShowWorkspaceMachineOrigin;
            _uiPreferences.ShowWorkspaceMachineAxes = _appConfig.Preferences.ShowWorkspaceMachineAxes;
            _uiPreferences.ShowMachinePositionOnWorkspace = _appConfig.Preferences.ShowMachinePositionOnWorkspace;
            _uiPreferences.ShowWorkspaceSafetyMargin = _appConfig.Preferences.ShowWorkspaceSafetyMargin;
            _uiPreferences.WorkspaceSafetyMarginMm = _appConfig.Preferences.WorkspaceSafetyMarginMm;
            _uiPreferences.SnapCadEnabled = _appConfig.Preferences.SnapCadEnabled;
            _uiPreferences.SnapToGridByDefault = _appConfig.Preferences.SnapToGridByDefault;
            _uiPreferences.SnapToNodes = _appConfig.Preferences.SnapToNodes;
            _uiPreferences.SnapToEndpoints = _appConfig.Preferences.SnapToEndpoints;
            _uiPreferences.SnapToCenters = _appConfig.Preferences.SnapToCenters;
            _uiPreferences.SnapCenterAnchor = _appConfig.Preferences.SnapCenterAnchor;
            _uiPreferences.SnapToMidpoints = _appConfig.Preferences.SnapToMidpoints;
            _uiPreferences.SnapToEdges = _appConfig.Preferences.SnapToEdges;
            _uiPreferences.SnapToIntersections = _appConfig.Preferences.SnapToIntersections;
            _uiPreferences.GridSnapStep = _appConfig.Preferences.GridSnapStep;
            _uiPreferences.SnapToleranceMm = _appConfig.Preferences.SnapToleranceMm;
            // Zoom steps are kept between 5 and 100 percent. For example, a saved value of 150
            // becomes 100, and a saved 2 becomes 5.
            _uiPreferences.ZoomInStepPercent = Math.Clamp(_appConfig.Preferences.ZoomInStepPercent, 5.0, 100.0);
            _uiPreferences.ZoomOutStepPercent = Math.Clamp(_appConfig.Preferences.ZoomOutStepPercent, 5.0, 100.0);
            _uiPreferences.ShowBottomZoomBar = _appConfig.Preferences.ShowBottomZoomBar;
            // The line thickness scale is limited to 0.5–2.5, so a saved 3.0 becomes 2.5.
            _uiPreferences.WorkspaceLineThicknessScale = Math.Clamp(_appConfig.Preferences.WorkspaceLineThicknessScale, 0.5, 2.5);
            _uiPreferences.RotationHandleDistancePixels = Math.Clamp(_appConfig.Preferences.RotationHandleDistancePixels, 8.0, 200.0);
            // The upper bound for the corner radius handle is the class constant, not a literal
            // like the neighbouring handle distances, which cap at 200.
            _uiPreferences.RectangleCornerRadiusHandleDistancePixels = Math.Clamp(_appConfig.Preferences.RectangleCornerRadiusHandleDistancePixels, 2.0, MaximumRectangleCornerRadiusHandleDistancePixels);
            _uiPreferences.CurveHandleDistancePixels = Math.Clamp(_appConfig.Preferences.CurveHandleDistancePixels, 8.0, 200.0);
            // The transform anchor is parsed once and then mirrored into
            // `_numericTransformAnchor`, so the working field starts equal to the saved
            // preference.
            _uiPreferences.TransformAnchor = ParseNumericTransformAnchorPreference(_appConfig.Preferences.TransformAnchor);
            _numericTransformAnchor = _uiPreferences.TransformAnchor;
            _uiPreferences.JobStartMode = ParseLaserJobStartModePreference(_appConfig.Preferences.LaserJobStartMode);
            _uiPreferences.JobStartAnchor = ParseLaserJobStartAnchorPreference(_appConfig.Preferences.LaserJobStartAnchor);
            // These working fields take the parsed job-start mode and anchor, so they hold the
            // same values as `_uiPreferences` at startup.
            _laserJobStartMode = _uiPreferences.JobStartMode;
            _laserJobStartAnchor = _uiPreferences.JobStartAnchor;
            // If the new rule-mode string is blank or null, the older boolean decides instead:
            // true gives Block and false gives Off. A non-blank string is parsed, with Block as
            // the fallback for values that cannot be parsed.
            string preflightOutsideMode = _appConfig.Preferences.PreflightOutsideMachineAreaMode;
            _uiPreferences.PreflightOutsideMachineAreaMode = string.IsNullOrWhiteSpace(preflightOutsideMode)
                ? (_appConfig.Preferences.BlockStartJobIfOutsideMachineArea ? LaserPreflightRuleMode.Block : LaserPreflightRuleMode.Off)
                : ParseLaserPreflightRuleMode(preflightOutsideMode, LaserPreflightRuleMode.Block);
            // The boolean is derived back from the rule mode, so the two always agree after this
            // point. For example, a mode of Warning leaves the boolean false.
            _uiPreferences.BlockStartJobIfOutsideMachineArea = _uiPreferences.PreflightOutsideMachineAreaMode == LaserPreflightRuleMode.Block;
            // Each preflight rule is parsed with its own fallback. Open paths, tiny segments,
            // duplicate points and removed redundant points fall back to Warning, while
            // unsupported items, invalid layer parameters and rotary fall back to Off.
            _uiPreferences.PreflightOpenCutPathsMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightOpenCutPathsMode, LaserPreflightRuleMode.Warning);
            _uiPreferences.PreflightTinySegmentsMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightTinySegmentsMode, LaserPreflightRuleMode.Warning);
            _uiPreferences.PreflightDuplicatePointsMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightDuplicatePointsMode, LaserPreflightRuleMode.Warning);
            _uiPreferences.PreflightRemovedRedundantPointsMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightRemovedRedundantPointsMode, LaserPreflightRuleMode.Warning);
            _uiPreferences.PreflightUnsupportedItemsMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightUnsupportedItemsMode, LaserPreflightRuleMode.Off);
            _uiPreferences.PreflightInvalidLayerParametersMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightInvalidLayerParametersMode, LaserPreflightRuleMode.Off);
            _uiPreferences.PreflightRotaryActiveMode = ParseLaserPreflightRuleMode(_appConfig.Preferences.PreflightRotaryActiveMode, LaserPreflightRuleMode.Off);
            // A non-positive font scale is first replaced by 1.0 and then clamped to 1.00–1.20.
            // For example, 0 becomes 1.0 and 1.5 becomes 1.20.
            _uiPreferences.UiFontScale = Math.Clamp(_appConfig.Preferences.UiFontScale <= 0 ? 1.0 : _appConfig.Preferences.UiFontScale, 1.00, 1.20);
            // A non-positive import DPI is replaced by `SvgDefaultPixelsPerInch` before being
            // clamped to 10–1200. So 0 becomes the default, and 5000 becomes 1200.
            _uiPreferences.SvgImportDpi = Math.Clamp(_appConfig.Preferences.SvgImportDpi <= 0 ? SvgDefaultPixelsPerInch : _appConfig.Preferences.SvgImportDpi, 10.0, 1200.0);
            _uiPreferences.ImportPlacement = ParseImportPlacementMode(_appConfig.Preferences.ImportPlacement);
            _uiPreferences.DxfUnitlessHandling = ParseDxfUnitlessMode(_appConfig.Preferences.DxfUnitlessMode);
            _uiPreferences.AskForDxfUnitlessUnits = _appConfig.Preferences.AskForDxfUnitlessUnits;
            _uiPreferences.GroupImportedVectorFiles = _appConfig.Preferences.GroupImportedVectorFiles;
            _uiPreferences.SimplifyImportedPaths = _appConfig.Preferences.SimplifyImportedPaths;
            // The simplification tolerance never reaches zero here, because its lowest value is
            // 0.001 mm.
            _uiPreferences.ImportSimplificationToleranceMm = Math.Clamp(_appConfig.Preferences.ImportSimplificationToleranceMm, 0.001, 5.0);
            // Null folder and G-code text settings become empty strings, so their later uses do
            // not receive null from this mapping.
            _uiPreferences.DefaultExportFolder = _appConfig.Preferences.DefaultExportFolder ?? string.Empty;
            _uiPreferences.RememberLastExportFormat = _appConfig.Preferences.RememberLastExportFormat;
            // Only ".png", compared without regard to case, stays PNG; everything else, including
            // null, becomes ".svg". For example, ".PNG" is stored as ".png".
            _uiPreferences.LastExportExtension = string.Equals(_appConfig.Preferences.LastExportExtension, ".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
            _uiPreferences.ExportOnlySelection = _appConfig.Preferences.ExportOnlySelection;
            _uiPreferences.ExportIncludeHiddenItems = _appConfig.Preferences.ExportIncludeHiddenItems;
            _uiPreferences.ExportIncludeConstructionGeometry = _appConfig.Preferences.ExportIncludeConstructionGeometry;
            // Export precision is kept between 0 and 6 decimals.
            _uiPreferences.ExportCoordinateDecimals = Math.Clamp(_appConfig.Preferences.ExportCoordinateDecimals, 0, 6);
            _uiPreferences.OpenExportFolderWhenDone = _appConfig.Preferences.OpenExportFolderWhenDone;
            // Recent-entry limits are kept between 1 and `AbsoluteMaximumRecentEntries`, so a
            // saved 0 becomes 1.
            _uiPreferences.MaximumRecentProjects = Math.Clamp(_appConfig.Preferences.MaximumRecentProjects, 1, AbsoluteMaximumRecentEntries);
            _uiPreferences.RememberRecentImportedFiles = _appConfig.Preferences.RememberRecentImportedFiles;
            _uiPreferences.MaximumRecentImportedFiles = Math.Clamp(_appConfig.Preferences.MaximumRecentImportedFiles, 1, AbsoluteMaximumRecentEntries);
            _uiPreferences.RememberLastFileDialogFolders = _appConfig.Preferences.RememberLastFileDialogFolders;
            _uiPreferences.LastProjectFolder = _appConfig.Preferences.LastProjectFolder ?? string.Empty;
            _uiPreferences.LastImportFolder = _appConfig.Preferences.LastImportFolder ?? string.Empty;
            _uiPreferences.LastGCodeFolder = _appConfig.Preferences.LastGCodeFolder ?? string.Empty;
            // The UI gets the result of `Clone()` rather than the configuration's own instance. If
            // the section is null, a new default `LaserTestPreferencesConfiguration` is used
            // instead.
            _uiPreferences.LaserTests = _appConfig.Preferences.LaserTests?.Clone() ?? new LaserTestPreferencesConfiguration();
            // Hidden toolbar item IDs go through a normalizing helper before they are stored,
            // rather than being copied directly.
            _uiPreferences.HiddenTopToolbarItems = NormalizeHiddenTopToolbarItemIds(_appConfig.Preferences.HiddenTopToolbarItems);
            _uiPreferences.EnableCutTabs = _appConfig.Preferences.EnableCutTabs;
            // A non-positive tab width falls back to 2.0 mm, and the result is kept between 0.1
            // and 50 mm. For example, -1 becomes 2.0 and 60 becomes 50.
            _uiPreferences.CutTabWidthMm = Math.Clamp(_appConfig.Preferences.CutTabWidthMm <= 0 ? 2.0 : _appConfig.Preferences.CutTabWidthMm, 0.1, 50.0);
            // A non-positive tab count falls back to 2, and the result is kept between 1 and 64.
            _uiPreferences.CutTabCount = Math.Clamp(_appConfig.Preferences.CutTabCount <= 0 ? 2 : _appConfig.Preferences.CutTabCount, 1, 64);
            _uiPreferences.EnablePerforationMode = _appConfig.Preferences.EnablePerforationMode;
            // The perforation cut and gap each fall back (6.0 mm for the cut, 2.0 mm for the gap)
            // when the saved value is non-positive, and both are clamped to 0.1–200 mm.
            _uiPreferences.PerforationCutMm = Math.Clamp(_appConfig.Preferences.PerforationCutMm <= 0 ? 6.0 : _appConfig.Preferences.PerforationCutMm, 0.1, 200.0);
            _uiPreferences.PerforationGapMm = Math.Clamp(_appConfig.Preferences.PerforationGapMm <= 0 ? 2.0 : _appConfig.Preferences.PerforationGapMm, 0.1, 200.0);
            _uiPreferences.CustomStartGCode = _appConfig.Preferences.CustomStartGCode ?? string.Empty;
            _uiPreferences.CustomEndGCode = _appConfig.Preferences.CustomEndGCode ?? string.Empty;
            _uiPreferences.CustomLayerStartGCode = _appConfig.Preferences.CustomLayerStartGCode ?? string.Empty;
            _uiPreferences.CustomLayerEndGCode = _appConfig.Preferences.CustomLayerEndGCode ?? string.Empty;
            // G-code precision is kept between 2 and 5 decimals, which is narrower than the 0–6
            // range allowed for export precision.
            _uiPreferences.GCodeCoordinateDecimals = Math.Clamp(_appConfig.Preferences.GCodeCoordinateDecimals, 2, 5);
            // The cut and engrave simplification tolerances may be 0 and are capped at 1 mm.
            _uiPreferences.GCodeCutSimplificationToleranceMm = Math.Clamp(_appConfig.Preferences.GCodeCutSimplificationToleranceMm, 0.0, 1.0);
            _uiPreferences.GCodeEngraveSimplificationToleranceMm = Math.Clamp(_appConfig.Preferences.GCodeEngraveSimplificationToleranceMm, 0.0, 1.0);
            // The duplicate-point tolerance is never zero, because its lowest value is 0.0001 mm,
            // and it is capped at 0.5 mm.
            _uiPreferences.GCodeDuplicatePointToleranceMm = Math.Clamp(_appConfig.Preferences.GCodeDuplicatePointToleranceMm, 0.0001, 0.5);
            _uiPreferences.GCodeOptimizeTravelOrder = _appConfig.Preferences.GCodeOptimizeTravelOrder;
            _uiPreferences.GCodeCutInternalsFirst = _appConfig.Preferences.GCodeCutInternalsFirst;
            _uiPreferences.GCodeLaserTravelMode = ParseGCodeLaserTravelStrategy(_appConfig.Preferences.GCodeLaserTravelStrategy);
            _uiPreferences.GCodeMultiPassMode = ParseGCodeMultiPassStrategy(_appConfig.Preferences.GCodeMultiPassStrategy);
            // The dwell at the start of each path is limited to 0–5000 milliseconds.
            _uiPreferences.GCodePathStartDwellMilliseconds = Math.Clamp(_appConfig.Preferences.GCodePathStartDwellMilliseconds, 0.0, 5000.0);
            _uiPreferences.GCodeIncludeProfessionalHeader = _appConfig.Preferences.GCodeIncludeProfessionalHeader;
            _uiPreferences.GCodeIncludeDetailedComments = _appConfig.Preferences.GCodeIncludeDetailedComments;
            _uiPreferences.GCodeArcFitMode = ParseGCodeArcFitMode(_appConfig.Preferences.GCodeArcFitMode);
            // The arc-fit tolerance is kept between 0.001 and 0.5 mm.
            _uiPreferences.GCodeArcFitToleranceMm = Math.Clamp(_appConfig.Preferences.GCodeArcFitToleranceMm, 0.001, 0.5);
            // The minimum arc radius is bounded to 0.05..100000 mm.
            _uiPreferences.GCodeArcMinimumRadiusMm = Math.Clamp(_appConfig.Preferences.GCodeArcMinimumRadiusMm, 0.05, 100000.0);
            // The minimum arc sweep is kept between 1 and 170 degrees.
            _uiPreferences.GCodeArcMinimumSweepDegrees = Math.Clamp(_appConfig.Preferences.GCodeArcMinimumSweepDegrees, 1.0, 170.0);
            _uiPreferences.GCodeStreamingMode = ParseGrblStreamingMode(_appConfig.Preferences.GCodeStreamingMode);
            _uiPreferences.GCodeRxBufferSizeMode = ParseGrblRxBufferSizeMode(_appConfig.Preferences.GCodeRxBufferSizeMode);
            // The manual RX buffer size is kept between 32 and 4096 bytes, and the safety margin
            // below it between 0 and 256 bytes.
            _uiPreferences.GCodeManualRxBufferBytes = Math.Clamp(_appConfig.Preferences.GCodeManualRxBufferBytes, 32, 4096);
            _uiPreferences.GCodeRxSafetyMarginBytes = Math.Clamp(_appConfig.Preferences.GCodeRxSafetyMarginBytes, 0, 256);
            // The number of lines in flight is kept between 1 and 256.
            _uiPreferences.GCodeMaximumInFlightLines = Math.Clamp(_appConfig.Preferences.GCodeMaximumInFlightLines, 1, 256);
            _uiPreferences.GCodeDetailedBufferLog = _appConfig.Preferences.GCodeDetailedBufferLog;
            _uiPreferences.LaserJobJournalEnabled = _appConfig.Preferences.LaserJobJournalEnabled;
            _uiPreferences.LaserInterruptedRecoveryEnabled = _appConfig.Preferences.LaserInterruptedRecoveryEnabled;
            // The journal update interval is kept between 1 and 1000 lines, so a saved 0 becomes
            // 1.
            _uiPreferences.LaserRecoveryJournalUpdateEveryLines = Math.Clamp(_appConfig.Preferences.LaserRecoveryJournalUpdateEveryLines, 1, 1000);
            _uiPreferences.ProjectRecoveryEnabled = _appConfig.Preferences.ProjectRecoveryEnabled;
            // The project recovery timings and copy count, and the values after them up to the
            // frame rate limit, are copied without any clamp in this method.
            _uiPreferences.ProjectRecoveryIdleSeconds = _appConfig.Preferences.ProjectRecoveryIdleSeconds;
            _uiPreferences.ProjectRecoveryMaximumIntervalSeconds = _appConfig.Preferences.ProjectRecoveryMaximumIntervalSeconds;
            _uiPreferences.ProjectRecoveryCopiesToKeep = _appConfig.Preferences.ProjectRecoveryCopiesToKeep;
            _uiPreferences.ConfirmUnsavedChangesOnClose = _appConfig.Preferences.ConfirmUnsavedChangesOnClose;
            _uiPreferences.WorkspaceOverlayLabelScale = _appConfig.Preferences.WorkspaceOverlayLabelScale;
            _uiPreferences.MaximumUndoStates = _appConfig.Preferences.MaximumUndoStates;
            _uiPreferences.AutomaticDiagnosticLogCleanup = _appConfig.Preferences.AutomaticDiagnosticLogCleanup;
            _uiPreferences.DiagnosticLogRetentionDays = _appConfig.Preferences.DiagnosticLogRetentionDays;
            _uiPreferences.DiagnosticLogMaximumFolderMb = _appConfig.Preferences.DiagnosticLogMaximumFolderMb;
            _uiPreferences.MirrorFullGCodeStreamToUi = _appConfig.Preferences.MirrorFullGCodeStreamToUi;
            _uiPreferences.WorkspaceFrameRateLimit = _appConfig.Preferences.WorkspaceFrameRateLimit;
            _uiPreferences.SimplifyCanvasDuringInteraction = _appConfig.Preferences.SimplifyCanvasDuringInteraction;
            // The match is exact and case-sensitive: only "high" and "fast" are recognised, and
            // any other value, including null, gives Balanced.
            _uiPreferences.RasterPreviewQuality = _appConfig.Preferences.RasterPreviewQuality switch
            {
                "high" => WorkspaceRasterPreviewQuality.High,
                "fast" => WorkspaceRasterPreviewQuality.Fast,
                _ => WorkspaceRasterPreviewQuality.Balanced,
            };
            _uiPreferences.GraphicsCompatibilityMode = _appConfig.Preferences.GraphicsCompatibilityMode;
            // The resolution profile passes through a normalizing helper instead of being copied
            // directly.
            _uiPreferences.InterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(_appConfig.Preferences.InterfaceResolutionProfile);
            _uiPreferences.CompactInterfaceMode = _appConfig.Preferences.CompactInterfaceMode;
            // Only the lowercase "compact" and "large" are recognised, and everything else gives
            // the normal handle size.
            _uiPreferences.SelectionHandleSize = _appConfig.Preferences.SelectionHandleSize switch
            {
                "compact" => SelectionHandleSizeMode.Compact,
                "large" => SelectionHandleSizeMode.Large,
                _ => SelectionHandleSizeMode.Normal,
            };

            // Width and height are formatted with the invariant culture, so a decimal value keeps
            // a '.' separator whatever the system locale. For example, 300.5 is passed as "300.5"
            // and not "300,5". The out result is discarded, so a failure here does not stop the
            // steps that follow.
            TryApplyMachineSettings(
                _appConfig.Machine.WorkAreaWidthMm.ToString(CultureInfo.InvariantCulture),
                _appConfig.Machine.WorkAreaHeightMm.ToString(CultureInfo.InvariantCulture),
                _appConfig.Machine.OriginIndex,
                out _);

            // These calls run after the machine settings and the working job-start fields have
            // been set, so they read the values applied above.
            ApplyMainSpeedDefaultsForCurrentUnit();
            UpdateOperationPanelUI();
            RefreshMaterialLibraryPanel();
            // The flag is set only after every step has completed, which is what makes any later
            // call return at the guard.
            _persistedConfigurationApplied = true;
        }
    }
}
