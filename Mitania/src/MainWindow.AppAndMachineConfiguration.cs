/*
 * Holds the persisted application and machine settings and the defaults for one kind of workspace
 * item, all nested inside the main window. VectorforgeAppConfig is the root: its Normalize first
 * replaces null members, then trims, de-duplicates and caps the path lists, runs a one-time legacy
 * migration and normalizes each child object. Only after all of that does it stamp the schema
 * version. MachineConfiguration repairs every field of one machine profile into a usable range and
 * copies itself through Clone. BuildConnectionConfiguration normalizes the profile before deriving
 * connection settings from it, so calling it changes the profile in place. UpdateConfiguration
 * only trims its text fields.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using System.Windows.Interop;
using Mitania.Licensing;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial class WorkspaceItem
        {
            /// <summary>
            /// Keyed by RectangleSide, so each side holds at most one JointSettings entry.
            /// </summary>
            private readonly Dictionary<RectangleSide, JointSettings> _rectangleJoints = new();
            private readonly Dictionary<RectangleSide, List<JointSegmentData>> _rectangleJointSegments = new();
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens. Each new item gets a fresh id;
            /// the setter lets an existing id be restored.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Starts at -1, which lies outside any zero-based index, so a fresh item has no source
            /// segment. The two point-source indexes below use the same start value.
            /// </summary>
            public int ConstructionReferenceSourceSegmentIndex { get; set; } = -1;
            /// <summary>
            /// Nullable even though it starts empty, because the setter accepts null; readers must
            /// handle both null and an empty list.
            /// </summary>
            public List<ConstructionGeometricConstraint>? ConstructionGeometricConstraints { get; set; } = [];
            public int ConstructionPointSourceSegmentIndex { get; set; } = -1;
            public int ConstructionPointSecondSourceSegmentIndex { get; set; } = -1;
            public double StrokeThickness { get; set; } = 0.6;
            public double FontSize { get; set; } = 18;
            public int TextWaveNodeCount { get; set; } = 3;
            public List<double> TextWaveNodeOffsets { get; set; } = new();
            public List<double> ShapeCornerValues { get; set; } = new();
            public List<bool> ShapeCornerChamfered { get; set; } = new();
            public List<string> ImageMaskItemIds { get; set; } = new();
            public List<double> RasterSegmentPowerPercentOverrides { get; set; } = new();
            /// <summary>
            /// The raster mode and direction are plain strings, not enums, so the setter accepts
            /// any text unchanged.
            /// </summary>
            public string RasterMode { get; set; } = "Scala grigi (potenza variabile)";
            public string RasterDirection { get; set; } = "Orizzontale";
            public double RasterContrast { get; set; } = 1.0;
            public double RasterGamma { get; set; } = 1.0;
            public double RasterCellsPerInch { get; set; } = 50;
            public double RasterDitherAngleDegrees { get; set; } = 22.5;
            public int RasterThreshold { get; set; } = 150;
            public double RasterLpi { get; set; } = 120;
            public int RasterMaxRuns { get; set; } = 20000;
            public bool RasterCleanupRuns { get; set; } = true;
            public double RasterMergeGapMm { get; set; } = 0.06;
            public double RasterMinSegmentMm { get; set; } = 0.05;
            /// <summary>
            /// With the default 2 and 32 percent, power is bounded by these two values, stated as
            /// percentages.
            /// </summary>
            public double RasterMinPowerPercent { get; set; } = 2;
            public double RasterMaxPowerPercent { get; set; } = 32;
            public int RasterToneLevels { get; set; } = 16;
            public double RasterWhiteSkipPercent { get; set; } = 7.0;
            public List<Point> TraceSourcePolylinePoints { get; set; } = [];
            public List<Point> PolylinePoints { get; set; } = [];
            public List<BezierPathSegment> BezierSegments { get; set; } = [];
            public List<BezierNodeMode> BezierNodeModes { get; set; } = [];
            /// <summary>
            /// Stored as a string, like the raster mode; the tab and perforation values below sit
            /// beside it.
            /// </summary>
            public string CutPatternMode { get; set; } = "Normal";
            public double CutPatternTabWidthMm { get; set; } = 2;
            public int CutPatternTabCount { get; set; } = 4;
            public double CutPatternPerforationCutMm { get; set; } = 6;
            public double CutPatternPerforationGapMm { get; set; } = 2;
        }
        /// <summary>
        /// Root object of the saved settings. It is always brought into shape through Normalize,
        /// which CreateDefault also uses.
        /// </summary>
        private sealed class VectorforgeAppConfig
        {
            /// <summary>
            /// Stored configurations whose version is below this value go through
            /// MigrateLegacyConfiguration once; Normalize then writes this value back.
            /// </summary>
            private const int CurrentConfigurationSchemaVersion = 2;

            /// <summary>
            /// Reads as 0 on a new object or when a stored config lacks it. A freshly created
            /// default therefore also passes through the legacy migration.
            /// </summary>
            public int ConfigurationSchemaVersion { get; set; }
            public bool IsOnboardingCompleted { get; set; }
            public bool DisclaimerAccepted { get; set; }
            public DateTime? DisclaimerAcceptedUtc { get; set; }
            public DateTime? InstalledUtc { get; set; }
            public DateTime? LastUpdatedUtc { get; set; }
            public MachineConfiguration Machine { get; set; } = new();
            public List<MachineConfiguration> MachineProfiles { get; set; } = [];
            public PersistedUiPreferences Preferences { get; set; } = new();
            public UpdateConfiguration Update { get; set; } = new();
            public List<string> RecentProjects { get; set; } = [];
            public List<string> RecentImportedFiles { get; set; } = [];
            public List<string> FavoriteFolders { get; set; } = [];

            /// <summary>
            /// A new object is sent through Normalize rather than returned as is. Its profile list
            /// therefore ends up holding one clone of Machine, and the migration sets the adaptive
            /// high-speed preference.
            /// </summary>
            public static VectorforgeAppConfig CreateDefault()
            {
                var config = new VectorforgeAppConfig();
                config.Normalize();
                return config;
            }

            /// <summary>
            /// The order matters: the null replacements come first because every later step
            /// dereferences these members. Migration reads Preferences before Preferences.Normalize
            /// runs. The version is stamped last, so calling Normalize a second time skips the
            /// migration.
            /// </summary>
            public void Normalize()
            {
                Machine ??= new MachineConfiguration();
                MachineProfiles ??= [];
                Preferences ??= new PersistedUiPreferences();
                Update ??= new UpdateConfiguration();
                RecentProjects ??= [];
                RecentImportedFiles ??= [];
                FavoriteFolders ??= [];
                // Recent lists are capped at AbsoluteMaximumRecentEntries and favorites at
                // MaximumFavoriteFolders, after blanks and duplicates are removed.
                RecentProjects = NormalizePathList(RecentProjects, AbsoluteMaximumRecentEntries);
                RecentImportedFiles = NormalizePathList(RecentImportedFiles, AbsoluteMaximumRecentEntries);
                FavoriteFolders = NormalizePathList(FavoriteFolders, MaximumFavoriteFolders);
                MigrateLegacyConfiguration();
                Machine.Normalize();
                // Runs after Machine.Normalize so that Machine.ProfileName is already trimmed or
                // defaulted when profiles are compared with it and cloned from it.
                NormalizeMachineProfiles();
                Preferences.Normalize();
                Update.Normalize();
                ConfigurationSchemaVersion = CurrentConfigurationSchemaVersion;
            }

            /// <summary>
            /// A no-op once the schema version has reached the current value. Otherwise it rewrites
            /// one streaming/arc-fit pair and turns adaptive optimization on.
            /// </summary>
            private void MigrateLegacyConfiguration()
            {
                if (ConfigurationSchemaVersion >= CurrentConfigurationSchemaVersion)
                {
                    return;
                }

                // Both conditions must hold. Only the exact pair of "compatible" streaming with
                // the LaserPreflightModeOff arc-fit value becomes buffered with exact. Any other
                // pair is left as stored.
                if (string.Equals(Preferences.GCodeStreamingMode, "compatible", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Preferences.GCodeArcFitMode, LaserPreflightModeOff, StringComparison.OrdinalIgnoreCase))
                {
                    Preferences.GCodeStreamingMode = "buffered";
                    Preferences.GCodeArcFitMode = "exact";
                }

                // This is unconditional for every configuration older than the current schema, so
                // a stored false is overwritten with true.
                Preferences.GCodeAdaptiveHighSpeedOptimization = true;
            }

            /// <summary>
            /// A null source counts as empty. Blank entries are dropped and the rest are trimmed
            /// before case-insensitive de-duplication, so " C:\a " and "c:\A" collapse into one
            /// entry. Math.Max keeps at least one item even when the limit is 0 or negative.
            /// </summary>
            private static List<string> NormalizePathList(IEnumerable<string> paths, int maximumItems)
            {
                return (paths ?? Array.Empty<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => path.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(Math.Max(1, maximumItems))
                    .ToList();
            }

            /// <summary>
            /// Rebuilds the profile list in order, skipping null entries. It normalizes each
            /// remaining profile in place rather than copying it, and makes profile names unique
            /// without regard to case.
            /// </summary>
            private void NormalizeMachineProfiles()
            {
                var normalized = new List<MachineConfiguration>();
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var originalProfile in MachineProfiles)
                {
                    if (originalProfile == null)
                    {
                        continue;
                    }

                    originalProfile.Normalize();
                    // A blank name falls back to the generic Italian default before the uniqueness
                    // check.
                    var baseName = string.IsNullOrWhiteSpace(originalProfile.ProfileName)
                        ? "Profilo macchina"
                        : originalProfile.ProfileName.Trim();
                    var uniqueName = baseName;
                    // The suffix restarts at 2 for each profile. For stored names "A", "a", "A"
                    // the loop yields "A", then "a 2", and then "A 3", because "A 2" collides with
                    // "a 2" when case is ignored.
                    var suffix = 2;
                    while (!names.Add(uniqueName))
                    {
                        uniqueName = $"{baseName} {suffix++}";
                    }

                    originalProfile.ProfileName = uniqueName;
                    normalized.Add(originalProfile);
                }

                // An empty or all-null list gets a copy of the active machine, so the list is
                // never empty afterward.
                if (normalized.Count == 0)
                {
                    normalized.Add(Machine.Clone());
                }

                // Guarantees that a profile named like the active machine exists, inserting a copy
                // at the front if none does. After the branch above this test already matches, so
                // Machine is never added twice.
                if (!normalized.Any(profile => string.Equals(profile.ProfileName, Machine.ProfileName, StringComparison.OrdinalIgnoreCase)))
                {
                    normalized.Insert(0, Machine.Clone());
                }

                MachineProfiles = normalized;
            }
        }
        /// <summary>
        /// One calibration sample pairing a speed with a scanning offset. Only OffsetMm takes part
        /// in the sign conversion in MachineConfiguration.Normalize.
        /// </summary>
        private sealed class ScanningOffsetCalibrationPoint
        {
            public double SpeedMmMin { get; set; }
            public double OffsetMm { get; set; }
            public double InitialOffsetMm { get; set; }

            // Calibration points are project data. Clone explicitly so dialog edits and temporary
            // machine-profile captures do not share mutable objects with the active document.
            public ScanningOffsetCalibrationPoint Clone()
            {
                return new ScanningOffsetCalibrationPoint
                {
                    SpeedMmMin = SpeedMmMin,
                    OffsetMm = OffsetMm,
                    InitialOffsetMm = InitialOffsetMm
                };
            }
        }
        /// <summary>
        /// One machine profile with its work area, laser, connection, time-estimate,
        /// scanning-offset, rotary and camera settings. Normalize may be called repeatedly: the
        /// one-way steps are guarded or idempotent.
        /// </summary>
        private sealed class MachineConfiguration
        {
            public string ProfileName { get; set; } = "Profilo principale";
            public string MachineName { get; set; } = "Vectorforge Machine";
            public double WorkAreaWidthMm { get; set; } = 400;
            public double WorkAreaHeightMm { get; set; } = 400;
            /// <summary>
            /// Clamped to 0 through 3 by Normalize, so four values are possible.
            /// </summary>
            public int OriginIndex { get; set; }
            public string LaserType { get; set; } = "Diodo";
            public double NominalPowerWatts { get; set; } = 10;
            public string ControllerType { get; set; } = "GRBL / grblHAL / ESP32";
            /// <summary>
            /// Defaults to the enum's zero value. Normalize replaces any undefined numeric value
            /// with Serial.
            /// </summary>
            public GrblConnectionKind ConnectionKind { get; set; }
            public string PreferredPortName { get; set; } = string.Empty;
            public int DefaultBaudRate { get; set; } = 115200;
            public string NetworkHost { get; set; } = string.Empty;
            public int NetworkPort { get; set; } = 23;
            public string WebSocketPath { get; set; } = "/";
            public bool WebSocketUseTls { get; set; }
            public bool AutoConnectOnStartup { get; set; }
            public bool MaintainAndReconnectWhenIdle { get; set; }
            public bool RememberLastSelectedPort { get; set; }
            public int GrblResponseTimeoutMs { get; set; } = 12000;
            public int GrblHandshakeTimeoutMs { get; set; } = 12000;
            public int MaxSValue { get; set; } = 1000;
            public string DefaultLaserMode { get; set; } = "M4";
            public double DefaultTravelSpeedMmMin { get; set; } = 4500;
            public double DefaultFrameSpeedMmMin { get; set; } = 3000;
            public double DefaultFramePowerPercent { get; set; } = 1.0;
            public double TimeEstimateCorrectionFactor { get; set; } = 1.0;
            public int TimeEstimateModelVersion { get; set; }
            public DateTime? TimeEstimateLastCalibrationUtc { get; set; }
            public double TimeEstimateLastTheoreticalSeconds { get; set; }
            public double TimeEstimateLastMeasuredSeconds { get; set; }
            public bool HasAirAssist { get; set; }
            public string AirAssistOnCommand { get; set; } = "M8";
            public bool HomeOnConnect { get; set; }
            public bool ReturnHomeAtEnd { get; set; } = true;
            public bool RequireFrameBeforeStart { get; set; } = true;
            public double PointerOffsetXmm { get; set; }
            public double PointerOffsetYmm { get; set; }
            public string SpeedUnitMode { get; set; } = "mm/min";
            public bool RequireCo2FirmwareValidation { get; set; } = true;
            public bool AllowCo2LowPowerFrame { get; set; }
            public double Co2RasterOverscanMm { get; set; } = 3.0;
            /// <summary>
            /// Normalize forces this off unless at least two calibration points have a positive
            /// speed.
            /// </summary>
            public bool ScanningOffsetEnabled { get; set; }
            // Persisted for projects saved before the Machine Settings convention correction.
            // Null/0 means legacy positive offsets; normalization converts them once to the
            // physically matched negative convention and marks the profile as upgraded.
            public int? ScanningOffsetConventionVersion { get; set; }
            public string DefaultScanDirectionMode { get; set; } = "bidirectional";
            public List<ScanningOffsetCalibrationPoint> ScanningOffsetCalibrationPoints { get; set; } = [];
            public bool RotaryEnabled { get; set; }
            public string RotaryMode { get; set; } = "Y_AXIS_SURFACE_MM";
            public string RotaryHardwareType { get; set; } = "ROLLER";
            public double RotaryDiameterMm { get; set; } = 50;
            public double RotaryRollerDiameterMm { get; set; } = 20;
            public double RotaryMotorStepsPerRev { get; set; } = 200;
            public double RotaryMicrosteps { get; set; } = 16;
            public double RotaryGearRatio { get; set; } = 1;
            public double RotarySafeMarginMm { get; set; } = 2;
            public bool RotaryMirrorY { get; set; }
            public CameraProfileConfiguration Camera { get; set; } = new();

            // Camera framing/distortion calibration is deliberately nested under the machine
            // configuration so each saved profile owns its camera and workarea calibration.
            public void Normalize()
            {
                // Blank names fall back to the defaults; anything else is trimmed.
                ProfileName = string.IsNullOrWhiteSpace(ProfileName) ? "Profilo principale" : ProfileName.Trim();
                MachineName = string.IsNullOrWhiteSpace(MachineName) ? "Vectorforge Machine" : MachineName.Trim();
                // A NaN or non-positive size fails the test and becomes 400.
                WorkAreaWidthMm = WorkAreaWidthMm > 0 ? WorkAreaWidthMm : 400;
                WorkAreaHeightMm = WorkAreaHeightMm > 0 ? WorkAreaHeightMm : 400;
                OriginIndex = Math.Clamp(OriginIndex, 0, 3);
                LaserType = LaserSpeedUnits.NormalizeLaserType(LaserType);
                // Zero watts is kept; a negative or NaN value becomes 10.
                NominalPowerWatts = NominalPowerWatts >= 0 ? NominalPowerWatts : 10d;
                // Overwritten on every call, whatever was stored.
                ControllerType = "GRBL / grblHAL / ESP32";
                if (!Enum.IsDefined(ConnectionKind))
                {
                    ConnectionKind = GrblConnectionKind.Serial;
                }

                PreferredPortName = string.IsNullOrWhiteSpace(PreferredPortName) ? string.Empty : PreferredPortName.Trim();
                DefaultBaudRate = DefaultBaudRate > 0 ? DefaultBaudRate : 115200;
                NetworkHost = string.IsNullOrWhiteSpace(NetworkHost) ? string.Empty : NetworkHost.Trim();
                // The fallback depends on the connection kind: 81 for WebSocket, 23 otherwise. It
                // is applied only when the stored port lies outside 1 to 65535, so a valid 23
                // stays even on a WebSocket profile.
                var defaultNetworkPort = ConnectionKind == GrblConnectionKind.WebSocket
                    ? 81
                    : 23;
                if (NetworkPort < 1 || NetworkPort > 65_535)
                {
                    NetworkPort = defaultNetworkPort;
                }

                // A blank path becomes "/". Otherwise the path is trimmed and given a leading
                // slash if it lacks one: " ws " becomes "/ws", and "/ws" stays.
                WebSocketPath = string.IsNullOrWhiteSpace(WebSocketPath)
                    ? "/"
                    : WebSocketPath.Trim().StartsWith("/", StringComparison.Ordinal)
                        ? WebSocketPath.Trim()
                        : "/" + WebSocketPath.Trim();
                // Non-positive values are first replaced by 12000 and then clamped, so 500 becomes
                // 2000 and 200000 becomes 120000. The handshake timeout below has a floor of 3000
                // instead.
                GrblResponseTimeoutMs = Math.Clamp(
                    GrblResponseTimeoutMs <= 0 ? 12000 : GrblResponseTimeoutMs,
                    2000,
                    120000);
                GrblHandshakeTimeoutMs = Math.Clamp(
                    GrblHandshakeTimeoutMs <= 0 ? 12000 : GrblHandshakeTimeoutMs,
                    3000,
                    120000);
                MaxSValue = MaxSValue > 0 ? MaxSValue : 1000;
                // Any value other than the M3 constant, compared without case, becomes the M4
                // constant.
                DefaultLaserMode = string.Equals(DefaultLaserMode, LayerLaserModeM3, StringComparison.OrdinalIgnoreCase) ? LayerLaserModeM3 : LayerLaserModeM4;
                DefaultTravelSpeedMmMin = DefaultTravelSpeedMmMin > 0 ? DefaultTravelSpeedMmMin : 4500;
                DefaultFrameSpeedMmMin = DefaultFrameSpeedMmMin > 0 ? DefaultFrameSpeedMmMin : 3000;
                // A non-finite or non-positive value resets to 1.0. Other values are clamped, so
                // 25 becomes 10 and 0.05 becomes 0.1.
                DefaultFramePowerPercent = double.IsFinite(DefaultFramePowerPercent) && DefaultFramePowerPercent > 0
                    ? Math.Clamp(DefaultFramePowerPercent, 0.1d, 10d)
                    : 1.0;
                // Clamped to the 0.25 to 4 range, so a factor of 5 becomes 4. NaN, infinity and
                // non-positive values reset to 1.
                TimeEstimateCorrectionFactor = double.IsFinite(TimeEstimateCorrectionFactor) && TimeEstimateCorrectionFactor > 0
                    ? Math.Clamp(TimeEstimateCorrectionFactor, 0.25d, 4.0d)
                    : 1.0d;
                TimeEstimateModelVersion = Math.Clamp(TimeEstimateModelVersion, 0, 2);
                TimeEstimateLastTheoreticalSeconds = double.IsFinite(TimeEstimateLastTheoreticalSeconds) && TimeEstimateLastTheoreticalSeconds >= 0
                    ? TimeEstimateLastTheoreticalSeconds
                    : 0d;
                TimeEstimateLastMeasuredSeconds = double.IsFinite(TimeEstimateLastMeasuredSeconds) && TimeEstimateLastMeasuredSeconds >= 0
                    ? TimeEstimateLastMeasuredSeconds
                    : 0d;
                // This flag and AllowCo2LowPowerFrame below are overwritten with fixed values on
                // every call, whatever was stored.
                ReturnHomeAtEnd = true;
                // Only "M7", in any case, is kept as "M7"; every other value becomes "M8".
                AirAssistOnCommand = string.Equals(AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase) ? "M7" : "M8";
                // Each offset is kept within ±1000 mm. NaN and infinity become 0.
                PointerOffsetXmm = double.IsFinite(PointerOffsetXmm) ? Math.Clamp(PointerOffsetXmm, -1000, 1000) : 0;
                PointerOffsetYmm = double.IsFinite(PointerOffsetYmm) ? Math.Clamp(PointerOffsetYmm, -1000, 1000) : 0;
                SpeedUnitMode = LaserSpeedUnits.NormalizeSpeedUnitMode(SpeedUnitMode);
                AllowCo2LowPowerFrame = false;
                Co2RasterOverscanMm = double.IsFinite(Co2RasterOverscanMm) ? Math.Clamp(Co2RasterOverscanMm, 0, 50) : 3.0;
                DefaultScanDirectionMode = NormalizeScanDirectionMode(DefaultScanDirectionMode, allowProfile: false);
                // Runs when the version is null or any value other than 1. Each non-null point
                // with a finite offset is negated, so 0.3 becomes -0.3. The version is then set to
                // 1, so a second Normalize does not flip the sign back.
                if (ScanningOffsetConventionVersion != 1)
                {
                    foreach (var calibrationPoint in ScanningOffsetCalibrationPoints ?? [])
                    {
                        if (calibrationPoint != null && double.IsFinite(calibrationPoint.OffsetMm))
                        {
                            // The shift is defined as shiftX = -offsetMm. Negating both existing
                            // fields preserves generation while correcting inverted legacy settings.
                            calibrationPoint.OffsetMm = -calibrationPoint.OffsetMm;
                        }
                    }

                    ScanningOffsetConventionVersion = 1;
                }

                ScanningOffsetCalibrationPoints = NormalizeScanningOffsetCalibrationPoints(ScanningOffsetCalibrationPoints);
                // Points with a speed of 0 or less do not count. Speeds of 0 and 3000, for
                // example, leave only one qualifying point, which disables the offset.
                if (ScanningOffsetCalibrationPoints.Count(point => point.SpeedMmMin > 0.000001) < 2)
                {
                    ScanningOffsetEnabled = false;
                }
                RotaryMode = NormalizeRotaryMode(RotaryMode);
                RotaryHardwareType = NormalizeRotaryHardwareType(RotaryHardwareType);
                // A NaN or non-positive value takes the default, and the rest are clamped. A
                // microstep count of 1000 becomes 512 and 0 becomes 16. A negative safe margin
                // becomes 0, and NaN becomes 2.
                RotaryDiameterMm = RotaryDiameterMm > 0 ? Math.Clamp(RotaryDiameterMm, 1, 10_000) : 50;
                RotaryRollerDiameterMm = RotaryRollerDiameterMm > 0 ? Math.Clamp(RotaryRollerDiameterMm, 1, 10_000) : 20;
                RotaryMotorStepsPerRev = RotaryMotorStepsPerRev > 0 ? Math.Clamp(RotaryMotorStepsPerRev, 1, 100000.0) : 200;
                RotaryMicrosteps = RotaryMicrosteps > 0 ? Math.Clamp(RotaryMicrosteps, 1, 512) : 16;
                RotaryGearRatio = RotaryGearRatio > 0 ? Math.Clamp(RotaryGearRatio, 0.001, 1_000) : 1;
                RotarySafeMarginMm = double.IsFinite(RotarySafeMarginMm) ? Math.Clamp(RotarySafeMarginMm, 0, 1_000) : 2;
                // A missing camera section gets default settings before being normalized.
                Camera ??= new CameraProfileConfiguration();
                Camera.Normalize();
            }

            /// <summary>
            /// Copies every property into a new object. The scan direction mode and calibration
            /// points are passed through their normalizers rather than copied directly, and the
            /// camera is cloned, or replaced with defaults when null.
            /// </summary>
            public MachineConfiguration Clone()
            {
                return new MachineConfiguration
                {
                    ProfileName = ProfileName,
                    MachineName = MachineName,
                    WorkAreaWidthMm = WorkAreaWidthMm,
                    WorkAreaHeightMm = WorkAreaHeightMm,
                    OriginIndex = OriginIndex,
                    LaserType = LaserType,
                    NominalPowerWatts = NominalPowerWatts,
                    ControllerType = ControllerType,
                    ConnectionKind = ConnectionKind,
                    PreferredPortName = PreferredPortName,
                    DefaultBaudRate = DefaultBaudRate,
                    NetworkHost = NetworkHost,
                    NetworkPort = NetworkPort,
                    WebSocketPath = WebSocketPath,
                    WebSocketUseTls = WebSocketUseTls,
                    AutoConnectOnStartup = AutoConnectOnStartup,
                    MaintainAndReconnectWhenIdle = MaintainAndReconnectWhenIdle,
                    RememberLastSelectedPort = RememberLastSelectedPort,
                    GrblResponseTimeoutMs = GrblResponseTimeoutMs,
                    GrblHandshakeTimeoutMs = GrblHandshakeTimeoutMs,
                    MaxSValue = MaxSValue,
                    DefaultLaserMode = DefaultLaserMode,
                    DefaultTravelSpeedMmMin = DefaultTravelSpeedMmMin,
                    DefaultFrameSpeedMmMin = DefaultFrameSpeedMmMin,
                    DefaultFramePowerPercent = DefaultFramePowerPercent,
                    TimeEstimateCorrectionFactor = TimeEstimateCorrectionFactor,
                    TimeEstimateModelVersion = TimeEstimateModelVersion,
                    TimeEstimateLastCalibrationUtc = TimeEstimateLastCalibrationUtc,
                    TimeEstimateLastTheoreticalSeconds = TimeEstimateLastTheoreticalSeconds,
                    TimeEstimateLastMeasuredSeconds = TimeEstimateLastMeasuredSeconds,
                    HasAirAssist = HasAirAssist,
                    AirAssistOnCommand = AirAssistOnCommand,
                    HomeOnConnect = HomeOnConnect,
                    ReturnHomeAtEnd = ReturnHomeAtEnd,
                    RequireFrameBeforeStart = RequireFrameBeforeStart,
                    PointerOffsetXmm = PointerOffsetXmm,
                    PointerOffsetYmm = PointerOffsetYmm,
                    SpeedUnitMode = SpeedUnitMode,
                    RequireCo2FirmwareValidation = RequireCo2FirmwareValidation,
                    AllowCo2LowPowerFrame = AllowCo2LowPowerFrame,
                    Co2RasterOverscanMm = Co2RasterOverscanMm,
                    ScanningOffsetEnabled = ScanningOffsetEnabled,
                    DefaultScanDirectionMode = NormalizeScanDirectionMode(DefaultScanDirectionMode, allowProfile: false),
                    ScanningOffsetCalibrationPoints = NormalizeScanningOffsetCalibrationPoints(ScanningOffsetCalibrationPoints),
                    ScanningOffsetConventionVersion = ScanningOffsetConventionVersion,
                    RotaryEnabled = RotaryEnabled,
                    RotaryMode = RotaryMode,
                    RotaryHardwareType = RotaryHardwareType,
                    RotaryDiameterMm = RotaryDiameterMm,
                    RotaryRollerDiameterMm = RotaryRollerDiameterMm,
                    RotaryMotorStepsPerRev = RotaryMotorStepsPerRev,
                    RotaryMicrosteps = RotaryMicrosteps,
                    RotaryGearRatio = RotaryGearRatio,
                    RotarySafeMarginMm = RotarySafeMarginMm,
                    RotaryMirrorY = RotaryMirrorY,
                    Camera = Camera?.Clone() ?? new CameraProfileConfiguration()
                };
            }

            /// <summary>
            /// Calls Normalize on this profile first, so the profile itself is changed, including
            /// the one-time offset sign conversion. A non-blank port override is trimmed and
            /// replaces the preferred port. All other connection fields come from the normalized
            /// profile.
            /// </summary>
            public GrblConnectionConfiguration BuildConnectionConfiguration(string? serialPortOverride = null)
            {
                Normalize();
                var configuration = new GrblConnectionConfiguration
                {
                    Kind = ConnectionKind,
                    SerialPortName = string.IsNullOrWhiteSpace(serialPortOverride) ? PreferredPortName : serialPortOverride.Trim(),
                    BaudRate = DefaultBaudRate,
                    NetworkHost = NetworkHost,
                    NetworkPort = NetworkPort,
                    WebSocketPath = WebSocketPath,
                    WebSocketUseTls = WebSocketUseTls
                };
                configuration.Normalize();
                return configuration;
            }
        }
        /// <summary>
        /// Stored state of update checks. Normalize touches only the text fields; the timestamp and
        /// the startup flag keep whatever was stored.
        /// </summary>
        private sealed class UpdateConfiguration
        {
            public DateTime? LastCheckedUtc { get; set; }
            public bool CheckForUpdatesOnStartup { get; set; } = true;
            public string ManifestSource { get; set; } = string.Empty;
            public string LastStatus { get; set; } = string.Empty;
            public string LastAvailableVersion { get; set; } = string.Empty;
            public string LastDownloadUrl { get; set; } = string.Empty;
            public string LastExpectedPackageSha256 { get; set; } = string.Empty;
            public string LastDownloadedPackageSha256 { get; set; } = string.Empty;
            public string LastReleaseNotes { get; set; } = string.Empty;
            public string LastDownloadedPackagePath { get; set; } = string.Empty;

            public void Normalize()
            {
                // Each text field is trimmed and null becomes empty, so readers can call string
                // methods without a null check.
                ManifestSource = ManifestSource?.Trim() ?? string.Empty;
                LastStatus = LastStatus?.Trim() ?? string.Empty;
                LastAvailableVersion = LastAvailableVersion?.Trim() ?? string.Empty;
                LastDownloadUrl = LastDownloadUrl?.Trim() ?? string.Empty;
                LastExpectedPackageSha256 = LastExpectedPackageSha256?.Trim() ?? string.Empty;
                LastDownloadedPackageSha256 = LastDownloadedPackageSha256?.Trim() ?? string.Empty;
                LastReleaseNotes = LastReleaseNotes?.Trim() ?? string.Empty;
                LastDownloadedPackagePath = LastDownloadedPackagePath?.Trim() ?? string.Empty;
            }
        }
        private sealed partial class PersistedUiPreferences
        {
            /// <summary>
            /// These declarations carry no initializers, so each member starts at false or 0 unless
            /// assigned. The root Normalize calls Preferences.Normalize after the legacy migration
            /// has read the streaming fields.
            /// </summary>
            public bool ShowMachinePanelInSidebar { get; set; }
            public bool ShowPinnedMeasurementLabels { get; set; }
            public bool WorkspaceAdaptiveGridDensity { get; set; }
            public bool LinkGridSnapToVisualGrid { get; set; }
            public bool ShowWorkspaceMachineOrigin { get; set; }
            public bool ShowWorkspaceMachineAxes { get; set; }
            public bool ShowWorkspaceSafetyMargin { get; set; }
            public bool SnapCadEnabled { get; set; }
            public bool SnapToEdges { get; set; }
            public bool ShowBottomZoomBar { get; set; }
            public int DefaultImagePowerRangeVersion { get; set; }
            public double DefaultImageMinPowerPercent { get; set; }

            public bool AskForDxfUnitlessUnits { get; set; }
            public bool SimplifyImportedPaths { get; set; }
            public bool RememberLastExportFormat { get; set; }
            public bool ExportOnlySelection { get; set; }
            public bool ExportIncludeHiddenItems { get; set; }
            public bool ExportIncludeConstructionGeometry { get; set; }
            public bool OpenExportFolderWhenDone { get; set; }
            public bool RememberRecentImportedFiles { get; set; }
            public bool RememberLastFileDialogFolders { get; set; }
            public bool EnableCutTabs { get; set; }
            public bool EnablePerforationMode { get; set; }
            public double GCodePathStartDwellMilliseconds { get; set; }
            public bool GCodeDetailedBufferLog { get; set; }
            public bool LaserInterruptedRecoveryEnabled { get; set; }
            public int MaximumUndoStates { get; set; }
            public bool AutomaticDiagnosticLogCleanup { get; set; }
            public bool MirrorFullGCodeStreamToUi { get; set; }
            public int WorkspaceFrameRateLimit { get; set; }
            public bool SimplifyCanvasDuringInteraction { get; set; }
            public bool GraphicsCompatibilityMode { get; set; }
            public bool CompactInterfaceMode { get; set; }
            public bool SmallScreenModeSuggestionHandled { get; set; }
            public bool LastRotaryEnabled { get; set; }
            public bool LastRotaryUseObjectHeightAsCircumference { get; set; }
            public bool LastRotaryMirrorY { get; set; }
        }
    }
}
