/*
 * Repairs a preferences object read from storage so later code can rely on every value it touches.
 * Normalize runs over the fields in order, and each step either clamps a number into a fixed
 * range, maps text onto a fixed set of lowercase choices, or replaces a missing or unusable value
 * with a default. Order matters in two places: the snap step copies the grid step only after that
 * step has been clamped, and image power migration runs before the image bounds are clamped and
 * reconciled. The static helpers at the end handle preflight modes, custom G-code text and
 * workspace color strings, while keyboard shortcuts, toolbar items, laser tests, rotary and
 * resolution values go to other normalizers.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using MessageBox = System.Windows.MessageBox;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using SysRegex = System.Text.RegularExpressions.Regex;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;

#nullable disable

namespace Mitania;

/// <summary>Main laser-cutting workspace window.</summary>
public partial class MainWindow : System.Windows.Window, IComponentConnector, IStyleConnector {
    /// <summary>Persisted user-interface and job preferences.</summary>
    private sealed partial class PersistedUiPreferences {
        /// <summary>Normalizes configuration values before validation or use.</summary>
        public void Normalize() {
            // The comparison does not trim, so " light" becomes "dark"; a null value also becomes
            // "dark", because the static string.Equals returns false for null.
            Theme = string.Equals(Theme, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
            // The finite check comes first because Math.Clamp hands NaN back unchanged and would
            // clamp an infinity to a bound; here +∞ and NaN both become 10.0, while 5000 becomes
            // 1000.0.
            WorkspaceGridStepMm = double.IsFinite(WorkspaceGridStepMm) ? Math.Clamp(WorkspaceGridStepMm, 0.1, 1000.0) : 10.0;
            // Zero or a negative value takes the default before clamping, so 0 becomes 5, 1
            // becomes 2 and 500 becomes 100.
            WorkspaceMajorGridEvery = Math.Clamp(WorkspaceMajorGridEvery <= 0 ? 5 : WorkspaceMajorGridEvery, 2, 100);
            // Null becomes empty before trimming and lowercasing, so " Dots " becomes "dots", and
            // null or any unknown text becomes "lines".
            WorkspaceGridStyle = (WorkspaceGridStyle ?? string.Empty).Trim().ToLowerInvariant() switch {
                "dots" => "dots",
                "crosses" => "crosses",
                _ => "lines"
            };
            WorkspaceMinorGridOpacity = double.IsFinite(WorkspaceMinorGridOpacity) ? Math.Clamp(WorkspaceMinorGridOpacity, 0.0, 1.0) : 1.0;
            WorkspaceMajorGridOpacity = double.IsFinite(WorkspaceMajorGridOpacity) ? Math.Clamp(WorkspaceMajorGridOpacity, 0.0, 1.0) : 1.0;
            WorkspaceMachineBorderThickness = double.IsFinite(WorkspaceMachineBorderThickness) ? Math.Clamp(WorkspaceMachineBorderThickness, 0.5, 4.0) : 1.0;
            WorkspaceOutsideAreaShadeIntensity = double.IsFinite(WorkspaceOutsideAreaShadeIntensity) ? Math.Clamp(WorkspaceOutsideAreaShadeIntensity, 0.0, 1.0) : 1.0;
            // No fallback is passed to the color helper, so an empty or malformed color becomes
            // the empty string, meaning no override.
            WorkspaceMachineAreaColorHex = NormalizeWorkspaceColorHex(WorkspaceMachineAreaColorHex);
            WorkspaceOutsideAreaColorHex = NormalizeWorkspaceColorHex(WorkspaceOutsideAreaColorHex);
            WorkspaceMinorGridColorHex = NormalizeWorkspaceColorHex(WorkspaceMinorGridColorHex);
            WorkspaceMajorGridColorHex = NormalizeWorkspaceColorHex(WorkspaceMajorGridColorHex);
            WorkspaceBorderColorHex = NormalizeWorkspaceColorHex(WorkspaceBorderColorHex);
            // Only the two named sides survive; any other text, including null, selects rulers on
            // all sides.
            WorkspaceRulerSides = (WorkspaceRulerSides ?? string.Empty).Trim().ToLowerInvariant() switch {
                "top-left" => "top-left",
                "bottom-right" => "bottom-right",
                _ => "all"
            };
            WorkspaceRulerTextScale = double.IsFinite(WorkspaceRulerTextScale) ? Math.Clamp(WorkspaceRulerTextScale, 0.7, 1.8) : 1.0;
            WorkspaceSafetyMarginMm = double.IsFinite(WorkspaceSafetyMarginMm) ? Math.Clamp(WorkspaceSafetyMarginMm, 0.0, 1000.0) : 5.0;
            // Only positivity is checked here; NaN fails the comparison and becomes 10.0, and a
            // value such as 0.5 is kept as it is.
            GridSnapStep = GridSnapStep > 0.0 ? GridSnapStep : 10.0;
            // This runs after the grid step was clamped above, so a linked snap step always copies
            // an in-range value; moving it earlier would copy raw stored data.
            if (LinkGridSnapToVisualGrid) {
                GridSnapStep = WorkspaceGridStepMm;
            }
            const double snapToleranceMinimumMillimeters = 2.0;
            const double snapToleranceMaximumMillimeters = 40.0;
            const double snapToleranceDefaultMillimeters = 12.0;
            // An out-of-range tolerance is reset rather than clamped: 50 becomes 12, not 40, and
            // NaN fails both comparisons and also becomes 12.
            SnapToleranceMm = SnapToleranceMm is >= snapToleranceMinimumMillimeters and <= snapToleranceMaximumMillimeters
                ? SnapToleranceMm
                : snapToleranceDefaultMillimeters;
            ZoomInStepPercent = double.IsFinite(ZoomInStepPercent) ? Math.Clamp(ZoomInStepPercent, 5.0, 100.0) : 20.0;
            ZoomOutStepPercent = double.IsFinite(ZoomOutStepPercent) ? Math.Clamp(ZoomOutStepPercent, 5.0, 100.0) : 20.0;
            WorkspaceLineThicknessScale = double.IsFinite(WorkspaceLineThicknessScale) ? Math.Clamp(WorkspaceLineThicknessScale, 0.5, 2.5) : 1.0;
            // A non-finite distance takes the RotationHandleOffset constant instead of a literal
            // default.
            RotationHandleDistancePixels = double.IsFinite(RotationHandleDistancePixels) ? Math.Clamp(RotationHandleDistancePixels, 8.0, 200.0) : RotationHandleOffset;
            // The upper bound comes from the MaximumRectangleCornerRadiusHandleDistancePixels
            // constant, so changing that constant moves the accepted range.
            RectangleCornerRadiusHandleDistancePixels = double.IsFinite(RectangleCornerRadiusHandleDistancePixels) ? Math.Clamp(RectangleCornerRadiusHandleDistancePixels, 2.0, MaximumRectangleCornerRadiusHandleDistancePixels) : 7.0;
            CurveHandleDistancePixels = double.IsFinite(CurveHandleDistancePixels) ? Math.Clamp(CurveHandleDistancePixels, 8.0, 200.0) : 12.0;
            // The switch accepts eight named anchors; anything else, including null or "top-left"
            // itself, lands on "top-left".
            TransformAnchor = (TransformAnchor ?? string.Empty).Trim().ToLowerInvariant() switch {
                "top-center" => "top-center",
                "top-right" => "top-right",
                "middle-left" => "middle-left",
                "center" => "center",
                "middle-right" => "middle-right",
                "bottom-left" => "bottom-left",
                "bottom-center" => "bottom-center",
                "bottom-right" => "bottom-right",
                _ => "top-left"
            };
            LaserJobStartMode = (LaserJobStartMode ?? string.Empty).Trim().ToLowerInvariant() switch {
                "current-position" => "current-position",
                "user-origin" => "user-origin",
                _ => "absolute"
            };
            // This uses the same nine-anchor rule as the transform anchor, but the two values are
            // normalized independently.
            LaserJobStartAnchor = (LaserJobStartAnchor ?? string.Empty).Trim().ToLowerInvariant() switch {
                "top-center" => "top-center",
                "top-right" => "top-right",
                "middle-left" => "middle-left",
                "center" => "center",
                "middle-right" => "middle-right",
                "bottom-left" => "bottom-left",
                "bottom-center" => "bottom-center",
                "bottom-right" => "bottom-right",
                _ => "top-left"
            };
            // Zero or below becomes 1.0 before clamping, so the scale ends up between 1.0 and 1.2:
            // 0.9 becomes 1.0 and 1.5 becomes 1.2.
            UiFontScale = Math.Clamp(UiFontScale <= 0.0 ? 1.0 : UiFontScale, 1.0, 1.2);
            const double svgImportMinimumDpi = 10.0;
            const double svgImportMaximumDpi = 1200.0;
            // Like the snap tolerance, an out-of-range DPI is reset to SvgDefaultPixelsPerInch
            // instead of clamped, so 2000 does not become 1200.
            SvgImportDpi = SvgImportDpi is >= svgImportMinimumDpi and <= svgImportMaximumDpi
                ? SvgImportDpi
                : SvgDefaultPixelsPerInch;
            DefaultCutPowerPercent = double.IsFinite(DefaultCutPowerPercent) ? Math.Clamp(DefaultCutPowerPercent, 0.0, 100.0) : 70.0;
            // Speeds must also be above zero, so 0 becomes the 300 default instead of the 0.001
            // floor, while 0.0005 is clamped up to 0.001.
            DefaultCutWorkSpeed = double.IsFinite(DefaultCutWorkSpeed) && DefaultCutWorkSpeed > 0.0 ? Math.Clamp(DefaultCutWorkSpeed, 0.001, 100000.0) : 300.0;
            DefaultEngravePowerPercent = double.IsFinite(DefaultEngravePowerPercent) ? Math.Clamp(DefaultEngravePowerPercent, 0.0, 100.0) : 40.0;
            DefaultEngraveWorkSpeed = double.IsFinite(DefaultEngraveWorkSpeed) && DefaultEngraveWorkSpeed > 0.0 ? Math.Clamp(DefaultEngraveWorkSpeed, 0.001, 100000.0) : 900.0;
            DefaultImagePowerPercent = double.IsFinite(DefaultImagePowerPercent) ? Math.Clamp(DefaultImagePowerPercent, 0.0, 100.0) : 40.0;
            // A version of zero or below marks data saved before separate image bounds existed.
            // The single power value, already clamped at this point, becomes the upper bound.
            // Setting the version to 1 means the next save skips this branch.
            if (DefaultImagePowerRangeVersion <= 0) {
                // Preserve values saved before image PWM had a separate low bound.
                DefaultImageMinPowerPercent = 0.0;
                DefaultImageMaxPowerPercent = DefaultImagePowerPercent;
                DefaultImagePowerRangeVersion = 1;
            }
            DefaultImageMinPowerPercent = double.IsFinite(DefaultImageMinPowerPercent)
                ? Math.Clamp(DefaultImageMinPowerPercent, 0.0, 100.0)
                : 0.0;
            // The fallback is the single power value, which has already been clamped into 0–100.
            DefaultImageMaxPowerPercent = double.IsFinite(DefaultImageMaxPowerPercent)
                ? Math.Clamp(DefaultImageMaxPowerPercent, 0.0, 100.0)
                : DefaultImagePowerPercent;
            // The minimum is lowered to meet the maximum, never the other way round; a stored min
            // of 60 with a max of 40 leaves both at 40.
            if (DefaultImageMinPowerPercent > DefaultImageMaxPowerPercent) {
                DefaultImageMinPowerPercent = DefaultImageMaxPowerPercent;
            }
            // The single power value is overwritten with the upper bound, so the two are equal in
            // every object this method has normalized.
            DefaultImagePowerPercent = DefaultImageMaxPowerPercent;
            DefaultImageWorkSpeed = double.IsFinite(DefaultImageWorkSpeed) && DefaultImageWorkSpeed > 0.0 ? Math.Clamp(DefaultImageWorkSpeed, 0.001, 100000.0) : 900.0;
            DefaultImageOverscanPercent = double.IsFinite(DefaultImageOverscanPercent) ? Math.Clamp(DefaultImageOverscanPercent, 0.0, 50.0) : 2.5;
            DefaultFillPowerPercent = double.IsFinite(DefaultFillPowerPercent) ? Math.Clamp(DefaultFillPowerPercent, 0.0, 100.0) : 40.0;
            DefaultFillWorkSpeed = double.IsFinite(DefaultFillWorkSpeed) && DefaultFillWorkSpeed > 0.0 ? Math.Clamp(DefaultFillWorkSpeed, 0.001, 100000.0) : 900.0;
            // Spacing has no positivity check, so 0 is clamped to 0.05 rather than replaced by the
            // 0.2 default.
            DefaultFillSpacing = double.IsFinite(DefaultFillSpacing) ? Math.Clamp(DefaultFillSpacing, 0.05, 5.0) : 0.2;
            DefaultGuidePowerPercent = double.IsFinite(DefaultGuidePowerPercent) ? Math.Clamp(DefaultGuidePowerPercent, 0.0, 100.0) : 10.0;
            DefaultGuideWorkSpeed = double.IsFinite(DefaultGuideWorkSpeed) && DefaultGuideWorkSpeed > 0.0 ? Math.Clamp(DefaultGuideWorkSpeed, 0.001, 100000.0) : 1800.0;
            DefaultFillOverscanPercent = double.IsFinite(DefaultFillOverscanPercent) ? Math.Clamp(DefaultFillOverscanPercent, 0.0, 50.0) : 2.5;
            ImportPlacement = (ImportPlacement ?? string.Empty).Trim().ToLowerInvariant() switch {
                "machine-center" => "machine-center",
                "viewport-center" => "viewport-center",
                "workspace-origin" => "workspace-origin",
                _ => "current"
            };
            DxfUnitlessMode = (DxfUnitlessMode ?? string.Empty).Trim().ToLowerInvariant() switch {
                "millimeters" => "millimeters",
                "centimeters" => "centimeters",
                "inches" => "inches",
                _ => "automatic"
            };
            ImportSimplificationToleranceMm = double.IsFinite(ImportSimplificationToleranceMm) ? Math.Clamp(ImportSimplificationToleranceMm, 0.001, 5.0) : 0.1;
            // Folder paths are only trimmed; the code here checks neither existence nor format.
            DefaultExportFolder = (DefaultExportFolder ?? string.Empty).Trim();
            // This is not trimmed either: only a case-insensitive ".png" survives, and everything
            // else becomes ".svg".
            LastExportExtension = string.Equals(LastExportExtension, ".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
            // No default is substituted, so 0 decimals stays valid and -3 becomes 0.
            ExportCoordinateDecimals = Math.Clamp(ExportCoordinateDecimals, 0, 6);
            // Zero or below becomes 10, and the cap is the shared AbsoluteMaximumRecentEntries
            // constant.
            MaximumRecentProjects = Math.Clamp(MaximumRecentProjects <= 0 ? 10 : MaximumRecentProjects, 1, AbsoluteMaximumRecentEntries);
            MaximumRecentImportedFiles = Math.Clamp(MaximumRecentImportedFiles <= 0 ? 10 : MaximumRecentImportedFiles, 1, AbsoluteMaximumRecentEntries);
            LastProjectFolder = (LastProjectFolder ?? string.Empty).Trim();
            LastImportFolder = (LastImportFolder ?? string.Empty).Trim();
            LastGCodeFolder = (LastGCodeFolder ?? string.Empty).Trim();
            // A missing section is created before its own Normalize call, so that call never runs
            // on null.
            LaserTests ??= new LaserTestPreferencesConfiguration();
            LaserTests.Normalize();
            KeyboardShortcuts = NormalizeShortcutBindings(KeyboardShortcuts);
            HiddenTopToolbarItems = NormalizeHiddenTopToolbarItemIds(HiddenTopToolbarItems);
            // The null-conditional gives null for a missing value, which matches no case and falls
            // through to "normal".
            SelectionHandleSize = SelectionHandleSize?.Trim().ToLowerInvariant() switch {
                "compact" => "compact",
                "large" => "large",
                _ => "normal"
            };
            CutTabWidthMm = Math.Clamp(CutTabWidthMm <= 0.0 ? 2.0 : CutTabWidthMm, 0.1, 50.0);
            // 0 becomes the default of 2 tabs, and 100 is capped at 64.
            CutTabCount = Math.Clamp(CutTabCount <= 0 ? 2 : CutTabCount, 1, 64);
            PerforationCutMm = Math.Clamp(PerforationCutMm <= 0.0 ? 6.0 : PerforationCutMm, 0.1, 200.0);
            PerforationGapMm = Math.Clamp(PerforationGapMm <= 0.0 ? 2.0 : PerforationGapMm, 0.1, 200.0);
            // Each of the four custom blocks goes through the same cleanup, so blank or null text
            // is stored as an empty string.
            CustomStartGCode = NormalizeCustomGCodeBlock(CustomStartGCode);
            CustomEndGCode = NormalizeCustomGCodeBlock(CustomEndGCode);
            CustomLayerStartGCode = NormalizeCustomGCodeBlock(CustomLayerStartGCode);
            CustomLayerEndGCode = NormalizeCustomGCodeBlock(CustomLayerEndGCode);
            // 0 becomes 4 before clamping, 1 is raised to 2 and 9 is capped at 5.
            GCodeCoordinateDecimals = Math.Clamp(GCodeCoordinateDecimals <= 0 ? 4 : GCodeCoordinateDecimals, 2, 5);
            // Zero is allowed for both simplification tolerances; only non-finite values take the
            // defaults.
            GCodeCutSimplificationToleranceMm = double.IsFinite(GCodeCutSimplificationToleranceMm)
                ? Math.Clamp(GCodeCutSimplificationToleranceMm, 0.0, 1.0)
                : 0.02;
            GCodeEngraveSimplificationToleranceMm = double.IsFinite(GCodeEngraveSimplificationToleranceMm)
                ? Math.Clamp(GCodeEngraveSimplificationToleranceMm, 0.0, 1.0)
                : 0.015;
            // The floor is 0.0001 rather than zero, so this tolerance is never exactly zero after
            // normalizing.
            GCodeDuplicatePointToleranceMm = double.IsFinite(GCodeDuplicatePointToleranceMm)
                ? Math.Clamp(GCodeDuplicatePointToleranceMm, 0.0001, 0.5)
                : 0.005;
            GCodeLaserTravelStrategy = (GCodeLaserTravelStrategy ?? string.Empty).Trim().ToLowerInvariant() switch {
                "full-off" => "full-off",
                "continuous-s0" => "continuous-s0",
                _ => "automatic"
            };
            GCodeMultiPassStrategy = (GCodeMultiPassStrategy ?? string.Empty).Trim().ToLowerInvariant() switch {
                "layer-pass" => "layer-pass",
                "object-passes" => "object-passes",
                _ => "automatic"
            };
            GCodePathStartDwellMilliseconds = double.IsFinite(GCodePathStartDwellMilliseconds)
                ? Math.Clamp(GCodePathStartDwellMilliseconds, 0.0, 5000.0)
                : 0.0;
            // The "off" case reuses the LaserPreflightModeOff constant as its label, so this
            // setting depends on that constant's text; unknown text selects "exact".
            GCodeArcFitMode = (GCodeArcFitMode ?? string.Empty).Trim().ToLowerInvariant() switch {
                LaserPreflightModeOff => LaserPreflightModeOff,
                "advanced" => "advanced",
                _ => "exact"
            };
            GCodeArcFitToleranceMm = double.IsFinite(GCodeArcFitToleranceMm) ? Math.Clamp(GCodeArcFitToleranceMm, 0.001, 0.5) : 0.02;
            GCodeArcMinimumRadiusMm = double.IsFinite(GCodeArcMinimumRadiusMm) ? Math.Clamp(GCodeArcMinimumRadiusMm, 0.05, 100000.0) : 0.5;
            GCodeArcMinimumSweepDegrees = double.IsFinite(GCodeArcMinimumSweepDegrees) ? Math.Clamp(GCodeArcMinimumSweepDegrees, 1.0, 170.0) : 10.0;
            // This match does not trim, so " compatible" falls back to "buffered".
            GCodeStreamingMode = string.Equals(GCodeStreamingMode, "compatible", StringComparison.OrdinalIgnoreCase)
                ? "compatible"
                : "buffered";
            // The manual value is the InterfaceResolutionProfileManual constant, which is shared
            // with the resolution profile setting.
            GCodeRxBufferSizeMode = string.Equals(GCodeRxBufferSizeMode, InterfaceResolutionProfileManual, StringComparison.OrdinalIgnoreCase)
                ? InterfaceResolutionProfileManual
                : "automatic";
            GCodeManualRxBufferBytes = Math.Clamp(GCodeManualRxBufferBytes <= 0 ? 128 : GCodeManualRxBufferBytes, 32, 4096);
            // Unlike its neighbours, this uses a strictly-negative test, so a margin of 0 is kept
            // and -1 becomes 8.
            GCodeRxSafetyMarginBytes = Math.Clamp(GCodeRxSafetyMarginBytes < 0 ? 8 : GCodeRxSafetyMarginBytes, 0, 256);
            GCodeMaximumInFlightLines = Math.Clamp(GCodeMaximumInFlightLines <= 0 ? 24 : GCodeMaximumInFlightLines, 1, 256);
            LaserRecoveryJournalUpdateEveryLines = Math.Clamp(
                LaserRecoveryJournalUpdateEveryLines <= 0 ? 25 : LaserRecoveryJournalUpdateEveryLines,
                1,
                1000);
            ProjectRecoveryIdleSeconds = Math.Clamp(
                ProjectRecoveryIdleSeconds <= 0 ? 3 : ProjectRecoveryIdleSeconds,
                1,
                120);
            // Zero or below becomes 30, and 1 through 4 are raised to the floor of 5.
            ProjectRecoveryMaximumIntervalSeconds = Math.Clamp(
                ProjectRecoveryMaximumIntervalSeconds <= 0 ? 30 : ProjectRecoveryMaximumIntervalSeconds,
                5,
                600);
            // The upper bound is the ProjectRecoveryMaximumCopies constant.
            ProjectRecoveryCopiesToKeep = Math.Clamp(
                ProjectRecoveryCopiesToKeep <= 0 ? 3 : ProjectRecoveryCopiesToKeep,
                1,
                ProjectRecoveryMaximumCopies);
            WorkspaceOverlayLabelScale = double.IsFinite(WorkspaceOverlayLabelScale) ? Math.Clamp(WorkspaceOverlayLabelScale, 0.75, 1.75) : 1.0;
            // No default is substituted, so 0 stays allowed and a negative count becomes 0.
            MaximumUndoStates = Math.Clamp(MaximumUndoStates, 0, 2000);
            DiagnosticLogRetentionDays = Math.Clamp(
                DiagnosticLogRetentionDays <= 0 ? 30 : DiagnosticLogRetentionDays,
                1,
                3650);
            // The lower bound comes from DiagnosticLogMinimumFolderMb, so a small positive size is
            // raised to that constant.
            DiagnosticLogMaximumFolderMb = Math.Clamp(
                DiagnosticLogMaximumFolderMb <= 0 ? 250 : DiagnosticLogMaximumFolderMb,
                DiagnosticLogMinimumFolderMb,
                10000);
            // Only the three listed rates survive; any other number, such as 45, becomes 0.
            WorkspaceFrameRateLimit = WorkspaceFrameRateLimit is 20 or 30 or 60 ? WorkspaceFrameRateLimit : 0;
            RasterPreviewQuality = (RasterPreviewQuality ?? string.Empty).Trim().ToLowerInvariant() switch {
                "high" => "high",
                "fast" => "fast",
                _ => "balanced"
            };
            InterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(InterfaceResolutionProfile);
            // Only this check passes allowEmpty, so an empty stored mode stays empty; the other
            // checks turn empty into their fallback.
            PreflightOutsideMachineAreaMode = NormalizePersistedPreflightMode(PreflightOutsideMachineAreaMode, true, LaserPreflightModeBlock);
            PreflightOpenCutPathsMode = NormalizePersistedPreflightMode(PreflightOpenCutPathsMode, false, LaserPreflightModeWarning);
            PreflightTinySegmentsMode = NormalizePersistedPreflightMode(PreflightTinySegmentsMode, false, LaserPreflightModeWarning);
            PreflightDuplicatePointsMode = NormalizePersistedPreflightMode(PreflightDuplicatePointsMode, false, LaserPreflightModeWarning);
            PreflightRemovedRedundantPointsMode = NormalizePersistedPreflightMode(PreflightRemovedRedundantPointsMode, false, LaserPreflightModeWarning);
            PreflightUnsupportedItemsMode = NormalizePersistedPreflightMode(PreflightUnsupportedItemsMode, false, LaserPreflightModeOff);
            PreflightInvalidLayerParametersMode = NormalizePersistedPreflightMode(PreflightInvalidLayerParametersMode, false, LaserPreflightModeOff);
            PreflightRotaryActiveMode = NormalizePersistedPreflightMode(PreflightRotaryActiveMode, false, LaserPreflightModeOff);
            LastRotaryMode = NormalizeRotaryMode(LastRotaryMode);
            LastRotaryHardwareType = NormalizeRotaryHardwareType(LastRotaryHardwareType);
            // The positivity test sends NaN to the 50 default, but +∞ passes it and is clamped to
            // 10000.
            LastRotaryDiameterMm = LastRotaryDiameterMm > 0.0 ? Math.Clamp(LastRotaryDiameterMm, 1.0, 10000.0) : 50.0;
            LastRotaryRollerDiameterMm = LastRotaryRollerDiameterMm > 0.0 ? Math.Clamp(LastRotaryRollerDiameterMm, 1.0, 10000.0) : 20.0;
            LastRotaryMotorStepsPerRev = LastRotaryMotorStepsPerRev > 0.0 ? Math.Clamp(LastRotaryMotorStepsPerRev, 1.0, 100000.0) : 200.0;
            LastRotaryMicrosteps = LastRotaryMicrosteps > 0.0 ? Math.Clamp(LastRotaryMicrosteps, 1.0, 512.0) : 16.0;
            LastRotaryGearRatio = LastRotaryGearRatio > 0.0 ? Math.Clamp(LastRotaryGearRatio, 0.001, 1000.0) : 1.0;
            LastRotarySafeMarginMm = double.IsFinite(LastRotarySafeMarginMm) ? Math.Clamp(LastRotarySafeMarginMm, 0.0, 1000.0) : 2.0;
        }

        /// <summary>Normalizes a stored preflight mode for an exposed setting.</summary>
        /// <param name="value">The preference value being interpreted.</param>
        /// <param name="allowEmpty">True when empty values are valid.</param>
        /// <param name="fallback">The mode to use when the stored value is invalid.</param>
        private static string NormalizePersistedPreflightMode(
            string value,
            bool allowEmpty,
            string fallback) {
            // Trimming and lowercasing happen before the switch, so " Warning " can match, and the
            // mode constants must be lowercase for their cases ever to match.
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            // Whitespace-only input trims to empty, so with allowEmpty it returns an empty string;
            // otherwise it goes to the switch and gets the fallback.
            return allowEmpty && normalized.Length == 0
                ? string.Empty
                : normalized switch {
                    LaserPreflightModeOff => LaserPreflightModeOff,
                    LaserPreflightModeWarning => LaserPreflightModeWarning,
                    LaserPreflightModeBlock => LaserPreflightModeBlock,
                    _ => fallback
                };
        }

        /// <summary>Normalizes a persisted G-code text block without
        /// trailing whitespace or blank lines.</summary>
        private static string NormalizeCustomGCodeBlock(string value) {
            // Null, empty and whitespace-only blocks all become an empty string before any
            // splitting.
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            // Removing carriage returns first turns CRLF endings into LF before splitting.
            // Trailing spaces go from each line and blank lines are dropped, but leading
            // indentation is kept. "G0 X0  \r\n\r\n  M3" yields the lines "G0 X0" and "  M3".
            var lines = value
                .Replace("\r", string.Empty)
                .Split('\n')
                .Select(line => line.TrimEnd())
                .Where(line => !string.IsNullOrWhiteSpace(line));
            // Lines are rejoined with the platform newline. The final Trim only removes leading
            // whitespace from the first line, because trailing whitespace is already gone.
            return string.Join(Environment.NewLine, lines).Trim();
        }
    }

    /// <summary>Normalizes the optional persisted workspace color override; an empty or invalid
    /// value gives fallback (no override by default).</summary>
    private static string NormalizeWorkspaceColorHex(string value, string fallback = "") {
        // Uppercasing makes the stored text canonical, so "#ff8800" and "#FF8800" both end up as
        // "#FF8800".
        string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        // An empty value means no color override; it and every invalid value give the fallback.
        if (normalized.Length == 0) {
            return fallback;
        }

        // A missing leading '#' is added, so "ff8800" becomes "#FF8800". Only exactly 6 or 8
        // hex digits after the '#' are accepted. "#12345", or a value starting with "##",
        // gives the fallback.
        if (!normalized.StartsWith('#')) {
            normalized = "#" + normalized;
        }

        // The range slice drops the first '#', so "##123456" leaves "#123456", which fails the hex
        // test.
        var hex = normalized[1..];
        // The accepted result is the uppercased string with '#'. A rejected value returns the
        // fallback exactly as given, without any normalizing of its own.
        return hex.Length is 6 or 8 && hex.All(Uri.IsHexDigit)
            ? normalized
            : fallback;
    }
}
