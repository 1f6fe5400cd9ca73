/*
 * Defines the data holders that the laser job pipeline and project saving pass around inside the
 * main window. LaserJobOptions carries job-wide settings with their defaults and computes spindle
 * S values from power percentages. LaserJobSummary and LaserPlannedPath hold the collected paths,
 * with per-path overrides. LaserSafetyPreflightReport and LaserGCodeSafetyState gather check
 * counts and messages. ConstructionGeometricConstraintData and WorkspaceItemData are flat
 * snapshots of live objects: the constraint type converts both ways, and the item type copies an
 * item field by field, turning enums into strings and collections into fresh lists.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace Mitania
{
    public partial class MainWindow
    {
        private sealed partial class LaserJobOptions
        {
            public string JobName { get; set; } = "Lavoro Vectorforge";
            public string LaserType { get; set; } = "Diodo";
            /// <summary>
            /// Connection settings sit beside the separate PortName and BaudRate values below, so
            /// both forms are stored and each can be read on its own.
            /// </summary>
            public GrblConnectionConfiguration Connection { get; set; } = new();
            public string PortName { get; set; } = string.Empty;
            /// <summary>
            /// The default of 115200 baud is used until a value is chosen; PortName starts empty,
            /// so no port is selected by default.
            /// </summary>
            public int BaudRate { get; set; } = 115200;
            /// <summary>
            /// The default speeds are 300 for cutting, 900 for engraving and 4500 for travel, all
            /// in the unit named by SpeedUnitMode, which defaults to "mm/min".
            /// </summary>
            public double WorkSpeed { get; set; } = 300;
            public double EngraveWorkSpeed { get; set; } = 900;
            public double TravelSpeed { get; set; } = 4500;
            /// <summary>
            /// Cut and engrave pass counts are kept apart, and each starts at a single pass.
            /// </summary>
            public int Passes { get; set; } = 1;
            public int EngravePasses { get; set; } = 1;
            public double PowerPercent { get; set; } = 70;
            public double EngravePowerPercent { get; set; } = 40;
            /// <summary>
            /// Top of the S-value range that the power percentages are scaled onto; PowerValue and
            /// EngravePowerValue both depend on it.
            /// </summary>
            public int MaxSValue { get; set; } = 1000;
            /// <summary>
            /// Recomputed on every read, so a change to MaxSValue or PowerPercent shows up at once.
            /// With the defaults, 1000 × 70 / 100 gives S700. Math.Round rounds halves to the even
            /// neighbour, so MaxSValue 255 at 50% gives 127.5, which becomes 128. Nothing here
            /// clamps the result, so 120% of 1000 yields 1200.
            /// </summary>
            public int PowerValue => (int)Math.Round(MaxSValue * (PowerPercent / 100.0));
            /// <summary>
            /// Computed the same way from EngravePowerPercent; the defaults give 1000 × 40 / 100 =
            /// S400.
            /// </summary>
            public int EngravePowerValue => (int)Math.Round(MaxSValue * (EngravePowerPercent / 100.0));
            public string SpeedUnitMode { get; set; } = "mm/min";
            public double FrameSpeed { get; set; } = 3000;
            /// <summary>
            /// Framing uses its own speed and power, defaulting to 3000 and 1%, separate from the
            /// cut and engrave settings.
            /// </summary>
            public double FramePowerPercent { get; set; } = 1.0;
            public double TimeEstimateCorrectionFactor { get; set; } = 1.0;
            public bool UseDynamicLaserMode { get; set; } = true;
            /// <summary>
            /// StartMode and StartAnchor have no initializer, so they start at the enum member
            /// whose value is zero.
            /// </summary>
            public LaserJobStartMode StartMode { get; set; }
            public LaserJobStartAnchor StartAnchor { get; set; }
            public bool UseAbsoluteCoordinates { get; set; } = true;
            public bool ReturnHomeAtEnd { get; set; } = true;
            public bool EnableAirAssist { get; set; }
            /// <summary>
            /// The machine work area defaults to 400 by 400; the pointer offsets below start at
            /// zero.
            /// </summary>
            public double MachineWidth { get; set; } = 400;
            public double MachineHeight { get; set; } = 400;
            public double PointerOffsetXmm { get; set; }
            public double PointerOffsetYmm { get; set; }
            public bool RequireCo2FirmwareValidation { get; set; } = true;
            /// <summary>
            /// Overscan distance in millimetres for CO2 raster work, defaulting to 3.
            /// </summary>
            public double Co2RasterOverscanMm { get; set; } = 3.0;
            public string DefaultScanDirectionMode { get; set; } = "bidirectional";
            /// <summary>
            /// Starts as an empty list rather than null, so a new options object can be enumerated
            /// without a null check. ScanningOffsetEnabled is a separate flag that starts false.
            /// </summary>
            public List<ScanningOffsetCalibrationPoint> ScanningOffsetCalibrationPoints { get; set; } = new();
            public bool ScanningOffsetEnabled { get; set; }
            public bool AllowCo2LowPowerFrame { get; set; }
            public bool EnableCutTabs { get; set; }
            /// <summary>
            /// Tabs default to two tabs 2 mm wide, and perforation defaults to 6 mm cut and 2 mm
            /// gap; both stay off until their Enable flags are set.
            /// </summary>
            public double CutTabWidthMm { get; set; } = 2.0;
            public int CutTabCount { get; set; } = 2;
            public bool EnablePerforationMode { get; set; }
            public double PerforationCutMm { get; set; } = 6.0;
            public double PerforationGapMm { get; set; } = 2.0;
            /// <summary>
            /// LaserTravelStrategy and MultiPassStrategy have no initializer, so they hold their
            /// enum's zero value.
            /// </summary>
            public GCodeLaserTravelStrategy LaserTravelStrategy { get; set; }
            public GCodeMultiPassStrategy MultiPassStrategy { get; set; }
            /// <summary>
            /// The four custom G-code blocks start as empty strings, not null.
            /// </summary>
            public string CustomStartGCode { get; set; } = string.Empty;
            public string CustomEndGCode { get; set; } = string.Empty;
            public string CustomLayerStartGCode { get; set; } = string.Empty;
            public string CustomLayerEndGCode { get; set; } = string.Empty;
            /// <summary>
            /// Number of decimals used for coordinates, defaulting to 4.
            /// </summary>
            public int CoordinateDecimals { get; set; } = 4;
            /// <summary>
            /// Cut and engrave have separate simplification tolerances (0.02 mm and 0.015 mm).
            /// DuplicatePointToleranceMm is smaller still at 0.005 mm.
            /// </summary>
            public double CutSimplificationToleranceMm { get; set; } = 0.02;
            public double EngraveSimplificationToleranceMm { get; set; } = 0.015;
            public double DuplicatePointToleranceMm { get; set; } = 0.005;
            public bool AdaptiveHighSpeedOptimization { get; set; } = true;
            public bool OptimizeTravelOrder { get; set; } = true;
            public bool CutInternalsFirst { get; set; } = true;
            public bool IncludeProfessionalHeader { get; set; } = true;
            public bool IncludeDetailedComments { get; set; } = true;
            /// <summary>
            /// Arc fitting defaults to ExactGeometryOnly, with a 0.02 mm tolerance, a 0.5 mm
            /// minimum radius and a 10 degree minimum sweep.
            /// </summary>
            public GCodeArcFitMode ArcFitMode { get; set; } = GCodeArcFitMode.ExactGeometryOnly;
            public double ArcFitToleranceMm { get; set; } = 0.02;
            public double ArcMinimumRadiusMm { get; set; } = 0.5;
            public double ArcMinimumSweepDegrees { get; set; } = 10.0;
            public bool RotaryEnabled { get; set; }
            public bool RotaryUseObjectHeightAsCircumference { get; set; }
            public string RotaryMode { get; set; } = "Y_AXIS_SURFACE_MM";
            public string RotaryHardwareType { get; set; } = "ROLLER";
            /// <summary>
            /// Rotary defaults describe a 50 mm object on a 20 mm roller, driven by a 200-step
            /// motor with 16 microsteps and a 1:1 gear ratio.
            /// </summary>
            public double RotaryDiameterMm { get; set; } = 50;
            public double RotaryRollerDiameterMm { get; set; } = 20;
            public double RotaryMotorStepsPerRev { get; set; } = 200;
            public double RotaryMicrosteps { get; set; } = 16;
            public double RotaryGearRatio { get; set; } = 1.0;
            /// <summary>
            /// These two defaults are worked out from the diameter defaults: π × 50 ≈ 157.08 and π
            /// × 20 ≈ 62.83. They are independent properties, so changing RotaryDiameterMm or
            /// RotaryRollerDiameterMm here does not update them.
            /// </summary>
            public double RotaryCircumferenceMm { get; set; } = Math.PI * 50.0;
            public double RotaryDriveCircumferenceMm { get; set; } = Math.PI * 20.0;
            public double RotarySafeMarginMm { get; set; } = 2.0;
            public bool RotaryMirrorY { get; set; }
        }

        /// <summary>
        /// Result of collecting a job: the geometry, its bounds and counts of what could and could
        /// not be handled.
        /// </summary>
        private sealed class LaserJobSummary
        {
            /// <summary>
            /// Paths holds bare point lists. PlannedPaths holds the same kind of geometry with its
            /// item, operation, layer and override data attached.
            /// </summary>
            public List<List<Point>> Paths { get; set; } = new();
            public List<LaserPlannedPath> PlannedPaths { get; set; } = new();
            /// <summary>
            /// Starts as Rect.Empty, so a job with no paths has empty bounds. Rect.Union with
            /// Rect.Empty returns the other rectangle, which lets bounds be grown from this start.
            /// </summary>
            public Rect Bounds { get; set; } = Rect.Empty;
            public int SupportedObjectCount { get; set; }
            public int UnsupportedObjectCount { get; set; }
            public int TotalSegments { get; set; }
            public int OpenCutPolylineCount { get; set; }
            public int DeferredRasterObjectCount { get; set; }
            /// <summary>
            /// Defaults to true, unlike the count fields, which start at zero.
            /// </summary>
            public bool DeferredRasterPathsIncluded { get; set; } = true;
        }

        /// <summary>
        /// One path ready for planning, tied to the item it came from and carrying its order keys
        /// and per-path parameters.
        /// </summary>
        private sealed class LaserPlannedPath
        {
            /// <summary>
            /// Defaults to a fresh polyline-kind item, so SourceItem is not null even before it is
            /// assigned.
            /// </summary>
            public WorkspaceItem SourceItem { get; set; } = new() { Kind = WorkspaceItemKind.Polyline };
            public List<Point> CanvasPath { get; set; } = new();
            public OperationKind Operation { get; set; }
            public bool IsPrimaryOuter { get; set; }
            public bool IsClosed { get; set; }
            /// <summary>
            /// ItemOrder, PathOrder, LayerOrder, ContainmentDepth and ManualCutOrderIndex are
            /// separate order keys held side by side on each path.
            /// </summary>
            public int ItemOrder { get; set; }
            public int PathOrder { get; set; }
            public int LayerOrder { get; set; }
            public int ContainmentDepth { get; set; }
            public string ComponentKey { get; set; } = string.Empty;
            public string LayerId { get; set; } = string.Empty;
            public string LayerName { get; set; } = string.Empty;
            public Rect Bounds { get; set; } = Rect.Empty;
            /// <summary>
            /// These overrides are nullable, so "no override" can be told apart from an explicit
            /// zero.
            /// </summary>
            public double? WorkSpeedOverride { get; set; }
            public double? PowerPercentOverride { get; set; }
            public int? PassesOverride { get; set; }
            /// <summary>
            /// Power percentages kept per segment; the list starts empty rather than null.
            /// </summary>
            public List<double> SegmentPowerPercentOverrides { get; set; } = new();
            public bool CompletePassesBeforeNextItem { get; set; }
            public bool UseSmartFillTraversal { get; set; }
            public bool FillOverscanEnabled { get; set; }
            /// <summary>
            /// The overscan percentage defaults to 2.5, but FillOverscanEnabled starts false.
            /// </summary>
            public double FillOverscanPercent { get; set; } = 2.5;
            /// <summary>
            /// Scan direction and scanning offset modes default to the string "profile", and
            /// LaserMode defaults to "M3".
            /// </summary>
            public string ScanDirectionMode { get; set; } = "profile";
            public string ScanningOffsetMode { get; set; } = "profile";
            public string LaserMode { get; set; } = "M3";
            /// <summary>
            /// Tri-state: null, true or false. Null is kept distinct from false.
            /// </summary>
            public bool? EnableAirAssistOverride { get; set; }
            public double KerfOffset { get; set; }
            public int ManualCutOrderIndex { get; set; }
        }

        /// <summary>
        /// Collects the results of the safety checks made before a job runs: counts by category,
        /// the machine bounds, and error and warning messages.
        /// </summary>
        private sealed class LaserSafetyPreflightReport
        {
            public int OutsideMachinePathCount { get; set; }
            public double MaxOutsideOverflowMm { get; set; }
            public int OpenCutPathCount { get; set; }
            public int TinySegmentCount { get; set; }
            public int DuplicatePointCount { get; set; }
            public int RemovedRedundantPointCount { get; set; }
            public int UnsupportedObjectCount { get; set; }
            public int InvalidParameterPathCount { get; set; }
            public bool RotaryActive { get; set; }
            public int UnsafeRapidWithLaserOnCount { get; set; }
            public int ConsecutiveLaserOffCount { get; set; }
            /// <summary>
            /// Compared ordinally, so the match is case-sensitive and does not depend on culture.
            /// Adding the same issue twice keeps only one entry.
            /// </summary>
            public HashSet<string> ConfiguredBlockingIssues { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Errors and Warnings are get-only, so the list instances cannot be replaced; callers
            /// add to them instead.
            /// </summary>
            public List<string> Errors { get; } = new();
            public List<string> Warnings { get; } = new();
            public Rect MachineBounds { get; set; } = Rect.Empty;
            public bool HasErrors => Errors.Count > 0;
            public bool HasWarnings => Warnings.Count > 0;
            /// <summary>
            /// Errors take priority over warnings. One error with three warnings gives the blocked
            /// label, no errors with one warning gives the warning label, and empty lists give OK.
            /// </summary>
            public string StatusLabel => HasErrors ? "Preflight: BLOCCATO" : HasWarnings ? "Preflight: warning" : "Preflight: OK";
        }

        /// <summary>
        /// Running state kept while scanning G-code output for laser-on rapids and repeated
        /// laser-off commands; all members start false or zero.
        /// </summary>
        private sealed class LaserGCodeSafetyState
        {
            /// <summary>
            /// Tracks whether the laser was last set to a non-zero power, so that a rapid move made
            /// while it is on can be counted in UnsafeRapidWithLaserOnCount.
            /// </summary>
            public bool LaserHasNonZeroPower { get; set; }
            /// <summary>
            /// Records whether the last laser command was an off, so that a following off can be
            /// counted in ConsecutiveLaserOffCount.
            /// </summary>
            public bool PreviousWasLaserOff { get; set; }
            public int UnsafeRapidWithLaserOnCount { get; set; }
            public int ConsecutiveLaserOffCount { get; set; }
        }

        /// <summary>
        /// Serializable form of a geometric constraint, converted with FromConstraint and
        /// ToConstraint.
        /// </summary>
        private sealed class ConstructionGeometricConstraintData
        {
            /// <summary>
            /// Each new instance gets a fresh GUID in "N" form, 32 hex digits with no hyphens.
            /// FromConstraint replaces it with the source constraint's Id.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Kind is kept as a string, defaulting to "Horizontal". IsDriving and IsEnabled both
            /// default to true.
            /// </summary>
            public string Kind { get; set; } = "Horizontal";
            public int SourceSegmentIndex { get; set; }
            /// <summary>
            /// Nullable, so a constraint can have no target item.
            /// </summary>
            public string? TargetItemId { get; set; }
            public int TargetSegmentIndex { get; set; }
            public double Value { get; set; }
            public bool IsDriving { get; set; } = true;
            public bool IsEnabled { get; set; } = true;

            /// <summary>
            /// Copies every field of a live constraint one to one, including its Id unchanged, with
            /// no checks.
            /// </summary>
            public static ConstructionGeometricConstraintData FromConstraint(ConstructionGeometricConstraint constraint)
            {
                return new ConstructionGeometricConstraintData
                {
                    Id = constraint.Id,
                    Kind = constraint.Kind,
                    SourceSegmentIndex = constraint.SourceSegmentIndex,
                    TargetItemId = constraint.TargetItemId,
                    TargetSegmentIndex = constraint.TargetSegmentIndex,
                    Value = constraint.Value,
                    IsDriving = constraint.IsDriving,
                    IsEnabled = constraint.IsEnabled
                };
            }

            /// <summary>
            /// Rebuilds a live constraint. A null, empty or whitespace-only Id is replaced with a
            /// new "N"-format GUID, so a restored constraint always has a non-blank Id.
            /// </summary>
            public ConstructionGeometricConstraint ToConstraint()
            {
                return new ConstructionGeometricConstraint
                {
                    Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id,
                    Kind = Kind,
                    SourceSegmentIndex = SourceSegmentIndex,
                    TargetItemId = TargetItemId,
                    TargetSegmentIndex = TargetSegmentIndex,
                    Value = Value,
                    IsDriving = IsDriving,
                    IsEnabled = IsEnabled
                };
            }
        }

        private sealed partial class WorkspaceItemData
        {
            /// <summary>
            /// Text and Name are nullable, so an item with neither keeps null instead of an empty
            /// string.
            /// </summary>
            public string? Text { get; set; }
            public string? Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public string? FontFamilyName { get; set; }
            public bool IsFontBold { get; set; }
            public bool IsFontItalic { get; set; }
            public bool IsTextUppercase { get; set; }
            public double TextHorizontalSpacing { get; set; }
            public double TextVerticalSpacing { get; set; }
            public double TextCurveAmount { get; set; }
            public double TextCurveCenterOffset { get; set; }
            public bool IsTextWaveEnabled { get; set; }
            public double RectangleCornerRadius { get; set; }
            public bool IsRectangleCornerChamfered { get; set; }
            /// <summary>
            /// Rotation is stored in degrees. The two mirror flags are kept separately from it.
            /// </summary>
            public double RotationDegrees { get; set; }
            public bool IsMirroredHorizontal { get; set; }
            public bool IsMirroredVertical { get; set; }
            /// <summary>
            /// LockAspectRatio, LockWidth and LockHeight are three independent flags.
            /// </summary>
            public bool LockAspectRatio { get; set; }
            public bool LockWidth { get; set; }
            public bool LockHeight { get; set; }
            public string? ImagePath { get; set; }
            /// <summary>
            /// Both the current and the original image path are kept, together with photo settings
            /// stored as a JSON string.
            /// </summary>
            public string? OriginalImagePath { get; set; }
            public string? PhotoStudioSettingsJson { get; set; }
            public bool IsSvgPlaceholder { get; set; }
            public bool IsClosedPolyline { get; set; }
            public bool IsImageTraceResult { get; set; }
            public bool IsRasterEngraveSource { get; set; }
            public bool IsRasterPowerLine { get; set; }
            /// <summary>
            /// The raster settings version is saved next to the raster values, so the version the
            /// values were written under travels with them.
            /// </summary>
            public int RasterSettingsVersion { get; set; }
            public double RasterBrightness { get; set; }
            public double RasterEnhanceRadius { get; set; }
            public double RasterEnhanceAmount { get; set; }
            public bool RasterInvert { get; set; }
            public bool IsTraceFilledArea { get; set; }
            public double TraceBezierStrength { get; set; }
            public bool FourWaySymmetryEnabled { get; set; }
            public double FourWaySymmetryCenterX { get; set; }
            public double FourWaySymmetryCenterY { get; set; }
            public string? LayerId { get; set; }
            public bool IsLayerDetached { get; set; }
            public bool IsConstructionGeometry { get; set; }
            public string? ConstructionSourceLayerId { get; set; }
            /// <summary>
            /// Attachments are copied with Clone in FromWorkspaceItem, so the snapshot does not
            /// share these objects with the live item.
            /// </summary>
            public ConstructionLineAttachment? ConstructionStartAttachment { get; set; }
            public ConstructionLineAttachment? ConstructionEndAttachment { get; set; }
            public string? ConstructionReferenceKind { get; set; }
            public double ConstructionReferenceOriginX { get; set; }
            public double ConstructionReferenceOriginY { get; set; }
            public double ConstructionReferenceDirectionX { get; set; }
            public double ConstructionReferenceDirectionY { get; set; }
            public string? ConstructionReferenceSourceItemId { get; set; }
            public double ConstructionReferenceAngleDegrees { get; set; }
            /// <summary>
            /// Nullable, so a missing reference offset is kept apart from an offset of zero.
            /// </summary>
            public double? ConstructionReferenceOffsetMm { get; set; }
            public string? ConstructionPointKind { get; set; }
            public string? ConstructionPointSourceItemId { get; set; }
            public string? ConstructionPointSecondSourceItemId { get; set; }
            public double ConstructionPointParameter { get; set; }
            public bool IsSlotItem { get; set; }
            /// <summary>
            /// SlotGroupId, BooleanCompoundGroupId and ObjectGroupId are separate string keys, so
            /// an item can belong to more than one kind of group.
            /// </summary>
            public string? SlotGroupId { get; set; }
            public string? BooleanCompoundGroupId { get; set; }
            public string? ObjectGroupId { get; set; }
            public string? SlotAnchorItemId { get; set; }
            public string? SlotTargetSide { get; set; }
            public double SlotOffsetAlong { get; set; }
            public double SlotSpan { get; set; }
            public double SlotDepth { get; set; }
            public double SlotInset { get; set; }
            /// <summary>
            /// These overrides stay nullable in the saved form, so "not overridden" survives saving
            /// instead of turning into zero.
            /// </summary>
            public double? WorkSpeedOverride { get; set; }
            public double? PowerPercentOverride { get; set; }
            public double? FillSpacingOverride { get; set; }
            public bool CompletePassesBeforeNextItem { get; set; }
            public int ManualCutOrderIndex { get; set; }
            /// <summary>
            /// ManualStartPoint is only filled when HasManualStartPoint is true and is null
            /// otherwise. The flag records whether a start point exists.
            /// </summary>
            public PointData? ManualStartPoint { get; set; }
            public bool HasManualStartPoint { get; set; }

            /// <summary>
            /// Builds a snapshot of a live workspace item for saving. Enum values such as Kind,
            /// TextHeightMode, Operation, the Bezier node modes and SlotTargetSide are stored by
            /// their ToString name, and a null SlotTargetSide stays null.
            /// </summary>
            public static WorkspaceItemData FromWorkspaceItem(WorkspaceItem item)
            {
                // Each collection is copied into a new list with ToList, so later edits to the
                // item do not change the snapshot. TextWaveNodeOffsets, ShapeCornerValues,
                // ShapeCornerChamfered and ImageMaskItemIds fall back to empty lists when null,
                // while the other collections are read directly. Points, Bezier segments,
                // constraints and joints are turned into their data forms, and each joint is
                // paired with its segments from GetJointSegments.
                return new WorkspaceItemData
                {
                    Kind = item.Kind.ToString(),
                    Text = item.Text,
                    Name = item.Name,
                    X = item.X,
                    Y = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    StrokeThickness = item.StrokeThickness,
                    FontSize = item.FontSize,
                    TextHeightMode = item.TextHeightMode.ToString(),
                    FontFamilyName = item.FontFamilyName,
                    IsFontBold = item.IsFontBold,
                    IsFontItalic = item.IsFontItalic,
                    IsTextUppercase = item.IsTextUppercase,
                    TextHorizontalSpacing = item.TextHorizontalSpacing,
                    TextVerticalSpacing = item.TextVerticalSpacing,
                    TextCurveAmount = item.TextCurveAmount,
                    TextCurveCenterOffset = item.TextCurveCenterOffset,
                    IsTextWaveEnabled = item.IsTextWaveEnabled,
                    TextWaveNodeCount = item.TextWaveNodeCount,
                    TextWaveNodeOffsets = item.TextWaveNodeOffsets?.ToList() ?? new List<double>(),
                    RectangleCornerRadius = item.RectangleCornerRadius,
                    IsRectangleCornerChamfered = item.IsRectangleCornerChamfered,
                    ShapeCornerValues = item.ShapeCornerValues?.ToList() ?? new List<double>(),
                    ShapeCornerChamfered = item.ShapeCornerChamfered?.ToList() ?? new List<bool>(),
                    RotationDegrees = item.RotationDegrees,
                    IsMirroredHorizontal = item.IsMirroredHorizontal,
                    IsMirroredVertical = item.IsMirroredVertical,
                    LockAspectRatio = item.LockAspectRatio,
                    LockWidth = item.LockWidth,
                    LockHeight = item.LockHeight,
                    ImagePath = item.ImagePath,
                    OriginalImagePath = item.OriginalImagePath,
                    PhotoStudioSettingsJson = item.PhotoStudioSettingsJson,
                    ImageMaskItemIds = item.ImageMaskItemIds?.ToList() ?? new List<string>(),
                    IsSvgPlaceholder = item.IsSvgPlaceholder,
                    IsClosedPolyline = item.IsClosedPolyline,
                    IsImageTraceResult = item.IsImageTraceResult,
                    IsRasterEngraveSource = item.IsRasterEngraveSource,
                    IsRasterPowerLine = item.IsRasterPowerLine,
                    RasterSegmentPowerPercentOverrides = item.RasterSegmentPowerPercentOverrides.ToList(),
                    RasterSettingsVersion = item.RasterSettingsVersion,
                    RasterMode = item.RasterMode,
                    RasterDirection = item.RasterDirection,
                    RasterBrightness = item.RasterBrightness,
                    RasterContrast = item.RasterContrast,
                    RasterGamma = item.RasterGamma,
                    RasterEnhanceRadius = item.RasterEnhanceRadius,
                    RasterEnhanceAmount = item.RasterEnhanceAmount,
                    RasterCellsPerInch = item.RasterCellsPerInch,
                    RasterDitherAngleDegrees = item.RasterDitherAngleDegrees,
                    RasterInvert = item.RasterInvert,
                    RasterThreshold = item.RasterThreshold,
                    RasterLpi = item.RasterLpi,
                    RasterMaxRuns = item.RasterMaxRuns,
                    RasterCleanupRuns = item.RasterCleanupRuns,
                    RasterMergeGapMm = item.RasterMergeGapMm,
                    RasterMinSegmentMm = item.RasterMinSegmentMm,
                    RasterMinPowerPercent = item.RasterMinPowerPercent,
                    RasterMaxPowerPercent = item.RasterMaxPowerPercent,
                    RasterToneLevels = item.RasterToneLevels,
                    RasterWhiteSkipPercent = item.RasterWhiteSkipPercent,
                    IsTraceFilledArea = item.IsTraceFilledArea,
                    TraceBezierStrength = item.TraceBezierStrength,
                    TraceSourcePolylinePoints = item.TraceSourcePolylinePoints.Select(PointData.From).ToList(),
                    PolylinePoints = item.PolylinePoints.Select(PointData.From).ToList(),
                    BezierSegments = item.BezierSegments.Select(BezierSegmentData.From).ToList(),
                    BezierNodeModes = item.BezierNodeModes.Select(mode => mode.ToString()).ToList(),
                    FourWaySymmetryEnabled = item.FourWaySymmetryEnabled,
                    FourWaySymmetryCenterX = item.FourWaySymmetryCenterX,
                    FourWaySymmetryCenterY = item.FourWaySymmetryCenterY,
                    Joints = item.GetAllJoints().Select(kv => JointData.From(kv.Key, kv.Value, item.GetJointSegments(kv.Key))).ToList(),
                    Operation = item.Operation.ToString(),
                    LayerId = item.LayerId,
                    IsLayerDetached = item.IsLayerDetached,
                    IsConstructionGeometry = item.IsConstructionGeometry,
                    ConstructionSourceLayerId = item.ConstructionSourceLayerId,
                    ConstructionStartAttachment = item.ConstructionStartAttachment?.Clone(),
                    ConstructionEndAttachment = item.ConstructionEndAttachment?.Clone(),
                    ConstructionReferenceKind = item.ConstructionReferenceKind,
                    ConstructionReferenceOriginX = item.ConstructionReferenceOriginX,
                    ConstructionReferenceOriginY = item.ConstructionReferenceOriginY,
                    ConstructionReferenceDirectionX = item.ConstructionReferenceDirectionX,
                    ConstructionReferenceDirectionY = item.ConstructionReferenceDirectionY,
                    ConstructionReferenceSourceItemId = item.ConstructionReferenceSourceItemId,
                    ConstructionReferenceSourceSegmentIndex = item.ConstructionReferenceSourceSegmentIndex,
                    ConstructionReferenceAngleDegrees = item.ConstructionReferenceAngleDegrees,
                    ConstructionReferenceOffsetMm = item.ConstructionReferenceOffsetMm,
                    ConstructionGeometricConstraints = item.ConstructionGeometricConstraints.Select(ConstructionGeometricConstraintData.FromConstraint).ToList(),
                    ConstructionPointKind = item.ConstructionPointKind,
                    ConstructionPointSourceItemId = item.ConstructionPointSourceItemId,
                    ConstructionPointSourceSegmentIndex = item.ConstructionPointSourceSegmentIndex,
                    ConstructionPointSecondSourceItemId = item.ConstructionPointSecondSourceItemId,
                    ConstructionPointSecondSourceSegmentIndex = item.ConstructionPointSecondSourceSegmentIndex,
                    ConstructionPointParameter = item.ConstructionPointParameter,
                    Id = item.Id,
                    IsSlotItem = item.IsSlotItem,
                    SlotGroupId = item.SlotGroupId,
                    BooleanCompoundGroupId = item.BooleanCompoundGroupId,
                    ObjectGroupId = item.ObjectGroupId,
                    SlotAnchorItemId = item.SlotAnchorItemId,
                    SlotTargetSide = item.SlotTargetSide?.ToString(),
                    SlotOffsetAlong = item.SlotOffsetAlong,
                    SlotSpan = item.SlotSpan,
                    SlotDepth = item.SlotDepth,
                    SlotInset = item.SlotInset,
                    CutPatternMode = item.CutPatternMode,
                    CutPatternTabWidthMm = item.CutPatternTabWidthMm,
                    CutPatternTabCount = item.CutPatternTabCount,
                    CutPatternPerforationCutMm = item.CutPatternPerforationCutMm,
                    CutPatternPerforationGapMm = item.CutPatternPerforationGapMm,
                    WorkSpeedOverride = item.WorkSpeedOverride,
                    PowerPercentOverride = item.PowerPercentOverride,
                    FillSpacingOverride = item.FillSpacingOverride,
                    CompletePassesBeforeNextItem = item.CompletePassesBeforeNextItem,
                    ManualCutOrderIndex = item.ManualCutOrderIndex,
                    HasManualStartPoint = item.HasManualStartPoint,
                    ManualStartPoint = item.HasManualStartPoint ? PointData.From(item.ManualStartPoint) : null
                };
            }
        }
    }
}
