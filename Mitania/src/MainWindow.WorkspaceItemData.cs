/*
 * Converts saved workspace item records back into live WorkspaceItem objects for the main window.
 * The records hold enums as names and points as plain X/Y pairs. WorkspaceItemData.ToWorkspaceItem
 * is the way in: it parses each enum name with a fixed fallback and replaces zero, negative or
 * out-of-range numbers with defaults and clamps. It copies the lists into new ones, then applies
 * joints and ends with EnsureTextWaveNodeOffsets on the built item. PointData, BezierSegmentData
 * and JointData each pair a From method for saving with a To method for loading.
 * BooleanTargetOption only wraps an item to give it a display label.
 */
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;
using OpenCvSharp;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using FormsComboBox = System.Windows.Controls.ComboBox;
using FormsTextBox = System.Windows.Controls.TextBox;
using FormsCheckBox = System.Windows.Controls.CheckBox;
using FormsRadioButton = System.Windows.Controls.RadioButton;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class WorkspaceItemData
    {
        /// <summary>
        /// A fresh 32-digit hex GUID without hyphens (format "N") is made for every new record, and
        /// a record loaded with a blank Id still gets a new one in ToWorkspaceItem.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Kind, TextHeightMode and Operation are kept as enum names, so a name that no longer
        /// parses loads as Rectangle, ExactMillimeters and Cut respectively instead of failing the
        /// load.
        /// </summary>
        public string Kind { get; set; } = nameof(WorkspaceItemKind.Rectangle);
        /// <summary>
        /// Zero or negative thickness loads as DefaultWorkspaceStrokeThickness, a separate constant
        /// from this 0.6 default.
        /// </summary>
        public double StrokeThickness { get; set; } = 0.6;
        /// <summary>
        /// Zero or negative font size loads as 18, and a blank FontFamilyName loads as "Segoe UI".
        /// </summary>
        public double FontSize { get; set; } = 18;
        public string TextHeightMode { get; set; } = nameof(TextHeightSizingMode.ExactMillimeters);
        /// <summary>
        /// The default of 3 matches the load fallback, where zero or negative becomes 3 and the
        /// result is clamped to 2..MaxTextWaveNodeCount, so a stored 1 loads as 2.
        /// </summary>
        public int TextWaveNodeCount { get; set; } = 3;
        public List<double> TextWaveNodeOffsets { get; set; } = new();
        public string Operation { get; set; } = nameof(OperationKind.Cut);
        /// <summary>
        /// -1 is the default for this index and for the two point source indexes below, and
        /// ToWorkspaceItem copies all three unchanged, without range checks.
        /// </summary>
        public int ConstructionReferenceSourceSegmentIndex { get; set; } = -1;
        public List<ConstructionGeometricConstraintData> ConstructionGeometricConstraints { get; set; } = new();
        public int ConstructionPointSourceSegmentIndex { get; set; } = -1;
        public int ConstructionPointSecondSourceSegmentIndex { get; set; } = -1;
        /// <summary>
        /// Corner values and chamfer flags are copied into new lists on load, and a null list loads
        /// as an empty one.
        /// </summary>
        public List<double> ShapeCornerValues { get; set; } = new();
        public List<bool> ShapeCornerChamfered { get; set; } = new();
        /// <summary>
        /// On load, blank ids are dropped and duplicates removed with ordinal, case-sensitive
        /// comparison, so "a", "A", "a" yields "a", "A".
        /// </summary>
        public List<string> ImageMaskItemIds { get; set; } = new();
        /// <summary>
        /// Each per-segment power override is clamped to 0..100 on load with its order kept, so 120
        /// becomes 100 and -5 becomes 0.
        /// </summary>
        public List<double> RasterSegmentPowerPercentOverrides { get; set; } = new();
        /// <summary>
        /// Raster mode and direction are stored as the display strings themselves. A blank mode
        /// reverts to this same default string, and any direction other than "Verticale" (ignoring
        /// case), including null, loads as "Orizzontale".
        /// </summary>
        public string RasterMode { get; set; } = "Scala grigi (potenza variabile)";
        public string RasterDirection { get; set; } = "Orizzontale";
        /// <summary>
        /// Contrast and gamma both load with zero or negative turned into 1 and then clamped to
        /// 0.05..5, so 0 becomes 1 and 8 becomes 5.
        /// </summary>
        public double RasterContrast { get; set; } = 1;
        public double RasterGamma { get; set; } = 1;
        /// <summary>
        /// Zero or negative becomes 50 on load and is then clamped to 5..500, while the dither
        /// angle below is only clamped to -180..180 degrees.
        /// </summary>
        public double RasterCellsPerInch { get; set; } = 50;
        public double RasterDitherAngleDegrees { get; set; } = 22.5;
        /// <summary>
        /// RasterThreshold, RasterMaxPowerPercent and RasterToneLevels are read back only when
        /// RasterSettingsVersion is above zero. A record with version 0 or below loads 150, 32 and
        /// 16 whatever these fields hold; otherwise they are clamped to 0..255, 0..100 and 2..32.
        /// </summary>
        public int RasterThreshold { get; set; } = 150;
        /// <summary>
        /// On load a zero or negative value is replaced by 318, not by this 120 default, before
        /// clamping to 10..1000.
        /// </summary>
        public double RasterLpi { get; set; } = 120;
        /// <summary>
        /// Zero or negative becomes 20000 on load, and the count is then clamped to 100..60000.
        /// </summary>
        public int RasterMaxRuns { get; set; } = 20000;
        public bool RasterCleanupRuns { get; set; } = true;
        /// <summary>
        /// Merge gap is clamped to 0..5 mm and minimum segment to 0..20 mm, and zero stays zero
        /// here instead of being replaced by a default.
        /// </summary>
        public double RasterMergeGapMm { get; set; } = 0.06;
        public double RasterMinSegmentMm { get; set; } = 0.05;
        /// <summary>
        /// Minimum power is clamped to 0..100 on every load. Maximum power is clamped the same way
        /// only when RasterSettingsVersion is above zero and is otherwise 32.
        /// </summary>
        public double RasterMinPowerPercent { get; set; } = 2;
        public double RasterMaxPowerPercent { get; set; } = 32;
        public int RasterToneLevels { get; set; } = 16;
        /// <summary>
        /// Clamped to 0..80 on load, so a stored 95 loads as 80.
        /// </summary>
        public double RasterWhiteSkipPercent { get; set; } = 7;
        /// <summary>
        /// Traced source points and polyline points are stored as PointData and rebuilt one-to-one
        /// as WPF Points in the same order.
        /// </summary>
        public List<PointData> TraceSourcePolylinePoints { get; set; } = new();
        public List<PointData> PolylinePoints { get; set; } = new();
        public List<BezierSegmentData> BezierSegments { get; set; } = new();
        /// <summary>
        /// Node modes are stored by name, one per entry, and any name that does not parse as
        /// BezierNodeMode loads as Smooth without shifting the other entries.
        /// </summary>
        public List<string> BezierNodeModes { get; set; } = new();
        /// <summary>
        /// Each joint entry names its own side, and entries whose side does not parse are skipped
        /// when loading.
        /// </summary>
        public List<JointData> Joints { get; set; } = new();
        /// <summary>
        /// A blank mode loads as CutPatternModeNormal. The tab and perforation sizes below fall
        /// back to these same defaults when zero or negative and are then clamped, so a tab count
        /// of 0 becomes 4 and 100 becomes 64.
        /// </summary>
        public string CutPatternMode { get; set; } = "Normal";
        public double CutPatternTabWidthMm { get; set; } = 2;
        public int CutPatternTabCount { get; set; } = 4;
        public double CutPatternPerforationCutMm { get; set; } = 6;
        public double CutPatternPerforationGapMm { get; set; } = 2;

        /// <summary>
        /// Builds the runtime item in one object initializer, so every property is set before
        /// joints are applied and before EnsureTextWaveNodeOffsets runs.
        /// </summary>
        public WorkspaceItem ToWorkspaceItem()
        {
            // Enum.TryParse also accepts numeric strings, so a stored "2" loads as the value 2
            // even when no member is defined for it.
            var kind = Enum.TryParse<WorkspaceItemKind>(Kind, out var parsedKind) ? parsedKind : WorkspaceItemKind.Rectangle;
            var operation = Enum.TryParse<OperationKind>(Operation, out var parsedOperation) ? parsedOperation : OperationKind.Cut;
            // Unlike Kind and Operation, a missing or unparseable slot side gives null instead of
            // a default side.
            RectangleSide? slotTargetSide = Enum.TryParse<RectangleSide>(SlotTargetSide, out var side) ? side : null;
            // Further load rules: null constraint entries are skipped and a null constraint list
            // gives an empty one. FillSpacingOverride is kept only when finite, clamped to
            // 0.05..5, so NaN becomes null. HasManualStartPoint is true only when the flag is set
            // and a point was saved, and a missing point loads as (0,0). RasterSettingsVersion is
            // raised to at least 0, brightness is clamped to -100..100, enhance radius to 0..20
            // and enhance amount to 0..5.
            var item = new WorkspaceItem
            {
                Kind = kind,
                Operation = operation,
                LayerId = LayerId,
                IsLayerDetached = IsLayerDetached,
                IsConstructionGeometry = IsConstructionGeometry,
                ConstructionSourceLayerId = ConstructionSourceLayerId,
                ConstructionStartAttachment = ConstructionStartAttachment?.Clone(),
                ConstructionEndAttachment = ConstructionEndAttachment?.Clone(),
                ConstructionReferenceKind = ConstructionReferenceKind,
                ConstructionReferenceOriginX = ConstructionReferenceOriginX,
                ConstructionReferenceOriginY = ConstructionReferenceOriginY,
                ConstructionReferenceDirectionX = ConstructionReferenceDirectionX,
                ConstructionReferenceDirectionY = ConstructionReferenceDirectionY,
                ConstructionReferenceSourceItemId = ConstructionReferenceSourceItemId,
                ConstructionReferenceSourceSegmentIndex = ConstructionReferenceSourceSegmentIndex,
                ConstructionReferenceAngleDegrees = ConstructionReferenceAngleDegrees,
                ConstructionReferenceOffsetMm = ConstructionReferenceOffsetMm,
                ConstructionGeometricConstraints = ConstructionGeometricConstraints?.Where(data => data is not null).Select(data => data.ToConstraint()).ToList() ?? new(),
                ConstructionPointKind = ConstructionPointKind,
                ConstructionPointSourceItemId = ConstructionPointSourceItemId,
                ConstructionPointSourceSegmentIndex = ConstructionPointSourceSegmentIndex,
                ConstructionPointSecondSourceItemId = ConstructionPointSecondSourceItemId,
                ConstructionPointSecondSourceSegmentIndex = ConstructionPointSecondSourceSegmentIndex,
                ConstructionPointParameter = ConstructionPointParameter,
                Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id,
                Text = Text,
                Name = Name,
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                StrokeThickness = StrokeThickness <= 0 ? DefaultWorkspaceStrokeThickness : StrokeThickness,
                FontSize = FontSize <= 0 ? 18.0 : FontSize,
                TextHeightMode = Enum.TryParse<TextHeightSizingMode>(TextHeightMode, out var textHeightMode) ? textHeightMode : TextHeightSizingMode.ExactMillimeters,
                FontFamilyName = string.IsNullOrWhiteSpace(FontFamilyName) ? "Segoe UI" : FontFamilyName,
                IsFontBold = IsFontBold,
                IsFontItalic = IsFontItalic,
                IsTextUppercase = IsTextUppercase,
                TextHorizontalSpacing = TextHorizontalSpacing,
                TextVerticalSpacing = TextVerticalSpacing,
                TextCurveAmount = TextCurveAmount,
                TextCurveCenterOffset = TextCurveCenterOffset,
                IsTextWaveEnabled = IsTextWaveEnabled,
                TextWaveNodeCount = Math.Clamp(TextWaveNodeCount <= 0 ? 3 : TextWaveNodeCount, 2, MaxTextWaveNodeCount),
                TextWaveNodeOffsets = TextWaveNodeOffsets?.ToList() ?? new(),
                RectangleCornerRadius = RectangleCornerRadius,
                IsRectangleCornerChamfered = IsRectangleCornerChamfered,
                ShapeCornerValues = ShapeCornerValues?.ToList() ?? new(),
                ShapeCornerChamfered = ShapeCornerChamfered?.ToList() ?? new(),
                RotationDegrees = RotationDegrees,
                IsMirroredHorizontal = IsMirroredHorizontal,
                IsMirroredVertical = IsMirroredVertical,
                LockAspectRatio = LockAspectRatio,
                LockWidth = LockWidth,
                LockHeight = LockHeight,
                ImagePath = ImagePath,
                OriginalImagePath = OriginalImagePath,
                PhotoStudioSettingsJson = PhotoStudioSettingsJson,
                ImageMaskItemIds = ImageMaskItemIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList() ?? new(),
                IsSvgPlaceholder = IsSvgPlaceholder,
                IsClosedPolyline = IsClosedPolyline,
                IsImageTraceResult = IsImageTraceResult,
                IsRasterEngraveSource = IsRasterEngraveSource,
                IsRasterPowerLine = IsRasterPowerLine,
                RasterSegmentPowerPercentOverrides = RasterSegmentPowerPercentOverrides?.Select(power => Math.Clamp(power, 0, 100)).ToList() ?? new(),
                RasterSettingsVersion = Math.Max(0, RasterSettingsVersion),
                RasterMode = string.IsNullOrWhiteSpace(RasterMode) ? "Scala grigi (potenza variabile)" : RasterMode,
                RasterDirection = string.Equals(RasterDirection, "Verticale", StringComparison.OrdinalIgnoreCase) ? "Verticale" : "Orizzontale",
                RasterBrightness = Math.Clamp(RasterBrightness, -100, 100),
                RasterContrast = Math.Clamp(RasterContrast <= 0 ? 1 : RasterContrast, .05, 5),
                RasterGamma = Math.Clamp(RasterGamma <= 0 ? 1 : RasterGamma, .05, 5),
                RasterEnhanceRadius = Math.Clamp(RasterEnhanceRadius, 0, 20),
                RasterEnhanceAmount = Math.Clamp(RasterEnhanceAmount, 0, 5),
                RasterCellsPerInch = Math.Clamp(RasterCellsPerInch <= 0 ? 50 : RasterCellsPerInch, 5, 500),
                RasterDitherAngleDegrees = Math.Clamp(RasterDitherAngleDegrees, -180, 180),
                RasterInvert = RasterInvert,
                RasterThreshold = RasterSettingsVersion > 0 ? Math.Clamp(RasterThreshold, 0, 255) : 150,
                RasterLpi = Math.Clamp(RasterLpi <= 0 ? 318 : RasterLpi, 10, 1000),
                RasterMaxRuns = Math.Clamp(RasterMaxRuns <= 0 ? 20000 : RasterMaxRuns, 100, 60000),
                RasterCleanupRuns = RasterCleanupRuns,
                RasterMergeGapMm = Math.Clamp(RasterMergeGapMm, 0, 5),
                RasterMinSegmentMm = Math.Clamp(RasterMinSegmentMm, 0, 20),
                RasterMinPowerPercent = Math.Clamp(RasterMinPowerPercent, 0, 100),
                RasterMaxPowerPercent = RasterSettingsVersion > 0 ? Math.Clamp(RasterMaxPowerPercent, 0, 100) : 32,
                RasterToneLevels = RasterSettingsVersion > 0 ? Math.Clamp(RasterToneLevels, 2, 32) : 16,
                RasterWhiteSkipPercent = Math.Clamp(RasterWhiteSkipPercent, 0, 80),
                IsTraceFilledArea = IsTraceFilledArea,
                TraceBezierStrength = TraceBezierStrength,
                TraceSourcePolylinePoints = TraceSourcePolylinePoints.Select(p => new Point(p.X, p.Y)).ToList(),
                PolylinePoints = PolylinePoints.Select(p => new Point(p.X, p.Y)).ToList(),
                BezierSegments = BezierSegments.Select(s => s.ToBezierSegment()).ToList(),
                BezierNodeModes = BezierNodeModes.Select(mode => Enum.TryParse<BezierNodeMode>(mode, out var parsed) ? parsed : BezierNodeMode.Smooth).ToList(),
                FourWaySymmetryEnabled = FourWaySymmetryEnabled,
                FourWaySymmetryCenterX = FourWaySymmetryCenterX,
                FourWaySymmetryCenterY = FourWaySymmetryCenterY,
                IsSlotItem = IsSlotItem,
                SlotGroupId = SlotGroupId,
                BooleanCompoundGroupId = BooleanCompoundGroupId,
                ObjectGroupId = ObjectGroupId,
                SlotAnchorItemId = SlotAnchorItemId,
                SlotTargetSide = slotTargetSide,
                SlotOffsetAlong = SlotOffsetAlong,
                SlotSpan = SlotSpan,
                SlotDepth = SlotDepth,
                SlotInset = SlotInset,
                CutPatternMode = string.IsNullOrWhiteSpace(CutPatternMode) ? CutPatternModeNormal : CutPatternMode,
                CutPatternTabWidthMm = Math.Clamp(CutPatternTabWidthMm <= 0 ? 2 : CutPatternTabWidthMm, .1, 50),
                CutPatternTabCount = Math.Clamp(CutPatternTabCount <= 0 ? 4 : CutPatternTabCount, 1, 64),
                CutPatternPerforationCutMm = Math.Clamp(CutPatternPerforationCutMm <= 0 ? 6 : CutPatternPerforationCutMm, .1, 200),
                CutPatternPerforationGapMm = Math.Clamp(CutPatternPerforationGapMm <= 0 ? 2 : CutPatternPerforationGapMm, .1, 200),
                WorkSpeedOverride = WorkSpeedOverride,
                PowerPercentOverride = PowerPercentOverride,
                FillSpacingOverride = FillSpacingOverride is { } fillOverride && double.IsFinite(fillOverride) ? Math.Clamp(fillOverride, .05, 5) : null,
                CompletePassesBeforeNextItem = CompletePassesBeforeNextItem,
                ManualCutOrderIndex = ManualCutOrderIndex,
                HasManualStartPoint = HasManualStartPoint && ManualStartPoint is not null,
                ManualStartPoint = ManualStartPoint?.ToPoint() ?? default
            };
            // Joints are applied per side through methods after the initializer, and each saved
            // segment is copied into a new JointSegmentData.
            foreach (var jointData in Joints)
                if (Enum.TryParse<RectangleSide>(jointData.Side, out var jointSide))
                {
                    // A side's settings go in before its segments, and an entry whose Mode does
                    // not parse gets Male from ToJointSettings.
                    item.SetJoint(jointSide, jointData.ToJointSettings());
                    item.SetJointSegments(jointSide, jointData.Segments.Select(s => new JointSegmentData { Start = s.Start, Length = s.Length }));
                }
            // Runs last, on the finished item, so it sees the clamped TextWaveNodeCount and the
            // copied TextWaveNodeOffsets, not the raw saved values.
            EnsureTextWaveNodeOffsets(item);
            return item;
        }
    }
    /// <summary>
    /// Plain X/Y pair used in saved records in place of a WPF Point, and From and ToPoint convert
    /// each way without changing the values.
    /// </summary>
    private sealed class PointData
    {
        public double X { get; set; }
        public double Y { get; set; }
        public static PointData From(Point point) => new() { X = point.X, Y = point.Y };
        public Point ToPoint() => new(X, Y);
    }
    /// <summary>
    /// One cubic Bezier piece in runtime Points, with Start and End on the curve and Control1 and
    /// Control2 as its handles. Clone returns a new segment with the same four points.
    /// </summary>
    private sealed class BezierPathSegment
    {
        public Point Start { get; set; }
        public Point Control1 { get; set; }
        public Point Control2 { get; set; }
        public Point End { get; set; }

        public BezierPathSegment Clone() => new()
        {
            Start = new Point(Start.X, Start.Y),
            Control1 = new Point(Control1.X, Control1.Y),
            Control2 = new Point(Control2.X, Control2.Y),
            End = new Point(End.X, End.Y)
        };
    }
    /// <summary>
    /// Saved counterpart of BezierPathSegment, where From and ToBezierSegment map the four points
    /// field by field. Each point starts as a new PointData at (0,0), so a JSON record that omits
    /// one still converts.
    /// </summary>
    private sealed class BezierSegmentData
    {
        public PointData Start { get; set; } = new();
        public PointData Control1 { get; set; } = new();
        public PointData Control2 { get; set; } = new();
        public PointData End { get; set; } = new();

        public static BezierSegmentData From(BezierPathSegment segment) => new()
        {
            Start = PointData.From(segment.Start),
            Control1 = PointData.From(segment.Control1),
            Control2 = PointData.From(segment.Control2),
            End = PointData.From(segment.End)
        };

        public BezierPathSegment ToBezierSegment() => new()
        {
            Start = Start.ToPoint(),
            Control1 = Control1.ToPoint(),
            Control2 = Control2.ToPoint(),
            End = End.ToPoint()
        };
    }
    /// <summary>
    /// Wraps an item to list it as a boolean-operation target, and Label is recomputed on every
    /// read, so a rename or resize shows on the next read. Without a name it reads "KindLabel (W ×
    /// H mm)", with a name that text is prefixed by "Name · ", and both sizes pass through Fmt.
    /// </summary>
    private sealed class BooleanTargetOption
    {
        public BooleanTargetOption(WorkspaceItem item) => Item = item;
        public WorkspaceItem Item { get; }
        public string Label => string.IsNullOrWhiteSpace(Item.Name)
            ? $"{Item.KindLabel} ({Fmt(Item.Width)} × {Fmt(Item.Height)} mm)"
            : $"{Item.Name} · {Item.KindLabel} ({Fmt(Item.Width)} × {Fmt(Item.Height)} mm)";
    }
    /// <summary>
    /// One joint segment along a side, kept as a start and a length; the same type is used in saved
    /// records and passed to SetJointSegments.
    /// </summary>
    private sealed class JointSegmentData
    {
        public double Start { get; set; }
        public double Length { get; set; }
    }
    /// <summary>
    /// Saved form of one side's joint, with side and mode stored as enum names and defaults of the
    /// top side, tooth size 10, depth 3 and Male.
    /// </summary>
    private sealed class JointData
    {
        public string Side { get; set; } = RectangleSide.Top.ToString();
        public double ToothSize { get; set; } = 10;
        public double Depth { get; set; } = 3;
        public double Offset { get; set; }
        public double OffsetEnd { get; set; }
        public double FitCompensation { get; set; }
        public string Mode { get; set; } = JointMode.Male.ToString();
        public List<JointSegmentData> Segments { get; set; } = new();

        /// <summary>
        /// A null segments argument gives an empty list, and each segment is copied into a new
        /// JointSegmentData, so the record holds none of the caller's segment objects.
        /// </summary>
        public static JointData From(RectangleSide side, JointSettings settings, IEnumerable<JointSegmentData>? segments = null) => new()
        {
            Side = side.ToString(),
            ToothSize = settings.ToothSize,
            Depth = settings.Depth,
            Offset = settings.Offset,
            OffsetEnd = settings.OffsetEnd,
            FitCompensation = settings.FitCompensation,
            Mode = settings.Mode.ToString(),
            Segments = segments?.Select(s => new JointSegmentData { Start = s.Start, Length = s.Length }).ToList() ?? new()
        };

        /// <summary>
        /// Copies the numbers as they are, without clamping, and checks only Mode, falling back to
        /// Male. Segments are left out and are applied separately by ToWorkspaceItem.
        /// </summary>
        public JointSettings ToJointSettings() => new()
        {
            ToothSize = ToothSize,
            Depth = Depth,
            Offset = Offset,
            OffsetEnd = OffsetEnd,
            FitCompensation = FitCompensation,
            Mode = Enum.TryParse<JointMode>(Mode, out var mode) ? mode : JointMode.Male
        };
    }
    private sealed partial class WorkspaceItem
    {
        /// <summary>
        /// Init-only, so an item's kind is fixed once it is built, and ToWorkspaceItem sets it from
        /// the parsed name or Rectangle.
        /// </summary>
        public WorkspaceItemKind Kind { get; init; }
        public string? Name { get; set; }
        public string? Text { get; set; }
        public OperationKind Operation { get; set; }
        public string? LayerId { get; set; }
        public bool IsLayerDetached { get; set; }
        public bool IsConstructionGeometry { get; set; }
        public string? ConstructionSourceLayerId { get; set; }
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
        /// Nullable, and copied from the record with no default, so null loads as null.
        /// </summary>
        public double? ConstructionReferenceOffsetMm { get; set; }
        public string? ConstructionPointKind { get; set; }
        public string? ConstructionPointSourceItemId { get; set; }
        public string? ConstructionPointSecondSourceItemId { get; set; }
        public double ConstructionPointParameter { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public TextHeightSizingMode TextHeightMode { get; set; }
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
        public double RotationDegrees { get; set; }
        public bool IsMirroredHorizontal { get; set; }
        public bool IsMirroredVertical { get; set; }
        public bool LockAspectRatio { get; set; }
        public bool LockWidth { get; set; }
        public bool LockHeight { get; set; }
        public string? ImagePath { get; set; }
        public string? OriginalImagePath { get; set; }
        public string? PhotoStudioSettingsJson { get; set; }
        public bool IsSvgPlaceholder { get; set; }
        public bool IsClosedPolyline { get; set; }
        public bool IsImageTraceResult { get; set; }
        public bool IsRasterEngraveSource { get; set; }
        public bool IsRasterPowerLine { get; set; }
        /// <summary>
        /// Controls whether three raster settings are read from the record in ToWorkspaceItem, and
        /// a loaded item always has it at 0 or above.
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
        /// <summary>
        /// WPF element for this item, which ToWorkspaceItem does not set, so a freshly loaded item
        /// has none until something assigns it.
        /// </summary>
        public FrameworkElement? Visual { get; set; }
        public bool IsSlotItem { get; set; }
        public string? SlotGroupId { get; set; }
        public string? BooleanCompoundGroupId { get; set; }
        public string? ObjectGroupId { get; set; }
        public string? SlotAnchorItemId { get; set; }
        /// <summary>
        /// Null when the saved side name was absent or did not parse.
        /// </summary>
        public RectangleSide? SlotTargetSide { get; set; }
        public double SlotOffsetAlong { get; set; }
        public double SlotSpan { get; set; }
        public double SlotDepth { get; set; }
        public double SlotInset { get; set; }
    }
}
