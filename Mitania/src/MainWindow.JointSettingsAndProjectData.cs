/*
 * Defines the data shapes behind a workspace project: layers, pinned measurements, assembly-guide
 * pairs, joint settings, DXF entities, undo snapshots and image-trace defaults. The classes ending
 * in Data are flat forms that hold enums as name strings and points as separate X/Y doubles, with
 * Version marking their format. Their From… and To… methods convert to and from the runtime
 * classes. The To… direction repairs stored values: it parses enum names with fixed fallbacks,
 * clamps numbers and fills in blank strings. Clone methods give history snapshots copies that
 * later edits to the live objects cannot change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using DrawingGraphicsUnit = System.Drawing.GraphicsUnit;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingPoint = System.Drawing.Point;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPath = System.Windows.Shapes.Path;
using MediaPen = System.Windows.Media.Pen;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using OpenCvSharp;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using RotateTransform = System.Windows.Media.RotateTransform;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using SelectionMode = System.Windows.Controls.SelectionMode;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    private sealed partial class ImageTraceOptions
    {
        /// <summary>
        /// Starting values for a trace run, applied by the property initializers whenever an
        /// instance is created, including through CreateDefault.
        /// </summary>
        public int ManualThreshold { get; set; } = 160;
        public int BlurPasses { get; set; } = 1;
        public int MinFeaturePixels { get; set; } = 16;
        public double SimplifyTolerancePx { get; set; } = 1.5;
        public double Contrast { get; set; } = 1.15;
        public double Gamma { get; set; } = 1.0;
        public bool CloseGaps { get; set; } = true;
        public int TargetResolution { get; set; } = 1024;
        public double LowQualityContourStrength { get; set; } = 58;
        public bool KeepOriginalImage { get; set; } = true;
        public bool CreateRasterEngraveSource { get; set; } = true;
        public double InternalDetailCleanupStrength { get; set; } = 65;
        public int CenterlineMaxStrokeWidthPixels { get; set; } = 18;
        public double CenterlineGapCloseStrength { get; set; } = 45;
        public bool PreferLargestContour { get; set; } = true;
        public int MinHoleAreaPixels { get; set; } = 8;
        public int AdaptiveBlockSize { get; set; } = 31;
        public double AdaptiveC { get; set; } = 7;
        public int MorphCloseIterations { get; set; } = 1;
        public bool OrderHolesFirst { get; set; } = true;
        public bool UseAlphaAsForeground { get; set; } = true;
        public int AlphaThreshold { get; set; } = 8;
        public bool DetectUniformBackground { get; set; } = true;
        public double BackgroundTolerance { get; set; } = 28;
        public OperationKind ResultOperation { get; set; } = OperationKind.Engrave;
        /// <summary>
        /// Italian display label for the current Mode. For BitmapOutline the text also depends on
        /// RasterOutputMode, and any raster output other than the two named ones reads "bitmap
        /// soglia". Any mode not named in an arm falls to the final case, which picks between the
        /// two contour labels using KeepHoles.
        /// </summary>
        public string ModeLabel => Mode switch
    {
        ImageTraceMode.BitmapOutline => RasterOutputMode switch
        {
            ImageTraceRasterOutputMode.StrokeOutlines => "bordi linee interne",
            ImageTraceRasterOutputMode.FillRuns => "fill interni",
            _ => "bitmap soglia"
        },
        ImageTraceMode.Centerline => "linea centrale",
        ImageTraceMode.Outline => "line art",
        ImageTraceMode.SilhouetteDetails => "contorno + dettagli",
        ImageTraceMode.Auto => "auto cartoon",
        _ => KeepHoles ? "contorno e fori" : "contorno esterno"
    };

        /// <summary>
        /// Returns a new instance each call, so a caller that edits the result never changes the
        /// defaults another caller receives.
        /// </summary>
        public static ImageTraceOptions CreateDefault() => new();
    }

    /// <summary>
    /// Four per-side margins held as an immutable value type, so two instances with the same
    /// numbers compare equal.
    /// </summary>
    private readonly record struct JointVisualMargins(
        double Left,
        double Top,
        double Right,
        double Bottom);

    /// <summary>
    /// Parameters for a toothed joint. Each instance is an independent mutable object; use Clone
    /// before sharing one that will be edited.
    /// </summary>
    private sealed class JointSettings
    {
        public double ToothSize { get; set; } = 10;
        public double Depth { get; set; } = 3;
        /// <summary>
        /// Offset, OffsetEnd and FitCompensation start at 0, and Mode starts at the enum's zero
        /// value unless it is set.
        /// </summary>
        public double Offset { get; set; }
        public double OffsetEnd { get; set; }
        public double FitCompensation { get; set; }
        public JointMode Mode { get; set; }

        /// <summary>
        /// Every property is a value type, so this member-wise copy shares no state with the
        /// source.
        /// </summary>
        public JointSettings Clone()
        {
            return new JointSettings
            {
                ToothSize = ToothSize,
                Depth = Depth,
                Offset = Offset,
                OffsetEnd = OffsetEnd,
                FitCompensation = FitCompensation,
                Mode = Mode
            };
        }

        /// <summary>
        /// Scales the defaults to a material thickness: the tooth is three times the thickness but
        /// never below 6, and the depth equals the thickness. For example, thickness 3 gives tooth
        /// 9 and depth 3, and thickness 1.5 gives 4.5, which is raised to 6. Zero or negative input
        /// is not rejected: 0 gives tooth 6 and depth 0. Offsets and FitCompensation stay at 0.
        /// </summary>
        public static JointSettings FromThickness(double thickness)
        {
            return new JointSettings
            {
                ToothSize = Math.Max(6, thickness * 3),
                Depth = thickness,
                Mode = JointMode.Male
            };
        }
    }

    /// <summary>
    /// One DXF geometry record. Its fields cover two endpoints, a center with radius and start/end
    /// angles, and a point list with a closed flag, and Type decides which of them apply.
    /// </summary>
    private sealed class DxfEntity
    {
        public DxfEntityType Type { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// The list has no setter, so callers fill this instance rather than assigning a new list.
        /// </summary>
        public List<Point> Points { get; } = new();
    }

    /// <summary>
    /// Root object of a saved project. Every list starts empty rather than null, so a new instance
    /// can be enumerated without null checks.
    /// </summary>
    private sealed class WorkspaceProjectData
    {
        /// <summary>
        /// Format marker that a new instance carries; it defaults to 4.
        /// </summary>
        public int Version { get; set; } = 4;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        /// <summary>
        /// The view starts at zoom 1 with zero pan offsets.
        /// </summary>
        public double Zoom { get; set; } = 1;
        public List<WorkspaceLayerData> Layers { get; set; } = new();
        public List<WorkspaceItemData> Items { get; set; } = new();
        public List<WorkspaceVirtualSheetData> VirtualSheets { get; set; } = new();
        /// <summary>
        /// Items that belong to no virtual sheet are kept here, apart from the per-sheet lists in
        /// VirtualSheets.
        /// </summary>
        public List<WorkspaceItemData> VirtualSheetFloatingItems { get; set; } = new();
        /// <summary>
        /// Defaults to 0 and is not checked against the VirtualSheets count in this class.
        /// </summary>
        public int ActiveVirtualSheetIndex { get; set; }
        public List<PinnedMeasurementData> Measurements { get; set; } = new();
        /// <summary>
        /// Same literal that PinnedMeasurementData uses as its color default and as its fallback
        /// for a blank color.
        /// </summary>
        public string DefaultMeasurementColorHex { get; set; } = "#FFFFD668";
        public double DefaultMeasurementStrokeScale { get; set; } = 1.0;
        public bool DefaultMeasurementShowArrowheads { get; set; } = true;
        public AssemblyGuideProjectData AssemblyGuide { get; set; } = new();
    }

    /// <summary>
    /// Saved form of AssemblyGuideState, with the same 4.0 mm thickness and 0.2 mm tolerance
    /// defaults.
    /// </summary>
    private sealed class AssemblyGuideProjectData
    {
        public string? BaseItemId { get; set; }
        public double MaterialThicknessMm { get; set; } = 4.0;
        public double DetectionToleranceMm { get; set; } = 0.2;
        public List<AssemblyGuidePairData> Pairs { get; set; } = new();
    }

    /// <summary>
    /// Saved form of AssemblyGuidePairSetting. Each of its four edge points is stored as separate X
    /// and Y doubles instead of a Point.
    /// </summary>
    private sealed class AssemblyGuidePairData
    {
        public string PairKey { get; set; } = string.Empty;
        public string? FirstItemId { get; set; }
        public string? SecondItemId { get; set; }
        public bool Confirmed { get; set; }
        public bool Excluded { get; set; }
        /// <summary>
        /// Defaults to 90 degrees, the same default the runtime pair uses.
        /// </summary>
        public double MountAngleDegrees { get; set; } = 90.0;
        public bool FlipSecondPanel { get; set; }
        public bool FirstEdgeIsManual { get; set; }
        public double FirstStartX { get; set; }
        public double FirstStartY { get; set; }
        public double FirstEndX { get; set; }
        public double FirstEndY { get; set; }
        public bool SecondEdgeIsManual { get; set; }
        public double SecondStartX { get; set; }
        public double SecondStartY { get; set; }
        public double SecondEndX { get; set; }
        public double SecondEndY { get; set; }
    }

    /// <summary>
    /// Runtime assembly-guide settings, carried in WorkspaceSnapshot.AssemblyGuide.
    /// </summary>
    private sealed class AssemblyGuideState
    {
        public string? BaseItemId { get; set; }
        public double MaterialThicknessMm { get; set; } = 4.0;
        public double DetectionToleranceMm { get; set; } = 0.2;
        public List<AssemblyGuidePairSetting> Pairs { get; set; } = new();
        /// <summary>
        /// Deep copy: each pair is cloned, so editing a pair in the copy leaves the original
        /// untouched. A null Pairs list makes Select throw.
        /// </summary>
        public AssemblyGuideState Clone()
        {
            return new AssemblyGuideState
            {
                BaseItemId = BaseItemId,
                MaterialThicknessMm = MaterialThicknessMm,
                DetectionToleranceMm = DetectionToleranceMm,
                Pairs = Pairs.Select(pair => pair.Clone()).ToList()
            };
        }
    }

    /// <summary>
    /// Runtime settings for one pair of items in the assembly guide, with its edge endpoints held
    /// as Points in each item's local coordinates.
    /// </summary>
    private sealed class AssemblyGuidePairSetting
    {
        public string PairKey { get; set; } = string.Empty;
        public string? FirstItemId { get; set; }
        public string? SecondItemId { get; set; }
        public bool Confirmed { get; set; }
        public bool Excluded { get; set; }
        public double MountAngleDegrees { get; set; } = 90.0;
        public bool FlipSecondPanel { get; set; }
        public bool FirstEdgeIsManual { get; set; }
        public Point FirstStartLocal { get; set; }
        public Point FirstEndLocal { get; set; }
        public bool SecondEdgeIsManual { get; set; }
        public Point SecondStartLocal { get; set; }
        public Point SecondEndLocal { get; set; }
        /// <summary>
        /// Strings are immutable, and the other members are bools, doubles or Point structs, so
        /// this member-wise copy is fully independent of the source.
        /// </summary>
        public AssemblyGuidePairSetting Clone()
        {
            return new AssemblyGuidePairSetting
            {
                PairKey = PairKey,
                FirstItemId = FirstItemId,
                SecondItemId = SecondItemId,
                Confirmed = Confirmed,
                Excluded = Excluded,
                MountAngleDegrees = MountAngleDegrees,
                FlipSecondPanel = FlipSecondPanel,
                FirstEdgeIsManual = FirstEdgeIsManual,
                FirstStartLocal = FirstStartLocal,
                FirstEndLocal = FirstEndLocal,
                SecondEdgeIsManual = SecondEdgeIsManual,
                SecondStartLocal = SecondStartLocal,
                SecondEndLocal = SecondEndLocal
            };
        }
    }

    /// <summary>
    /// One named virtual sheet together with its own item list.
    /// </summary>
    private sealed class WorkspaceVirtualSheetData
    {
        public string Name { get; set; } = string.Empty;
        public List<WorkspaceItemData> Items { get; set; } = new();
    }

    /// <summary>
    /// Saved form of a pinned measurement. Enum values are stored as their names, and
    /// ToPinnedMeasurement parses them back.
    /// </summary>
    private sealed class PinnedMeasurementData
    {
        public int Index { get; set; }
        /// <summary>
        /// The default is the name of the Linear member, which matches the parse fallback used on
        /// load.
        /// </summary>
        public string Kind { get; set; } = nameof(PinnedMeasurementKind.Linear);
        public double StartX { get; set; }
        public double StartY { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }
        public double AngleSecondEndX { get; set; }
        public double AngleSecondEndY { get; set; }
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        public string ColorHex { get; set; } = "#FFFFD668";
        public double StrokeScale { get; set; } = 1.0;
        public bool ShowArrowheads { get; set; } = true;
        public string? ConstraintSourceItemId { get; set; }
        public string? ConstraintTargetItemId { get; set; }
        /// <summary>
        /// Both defaults match the fallbacks in ToPinnedMeasurement (Left and Center), so an unset
        /// field reads back the same as a missing one.
        /// </summary>
        public string ConstraintTargetEdgeName { get; set; } = nameof(DistanceConstraintTargetEdge.Left);
        public string ConstraintSourceReferenceName { get; set; } = nameof(DistanceConstraintSourceReference.Center);
        public double ConstraintDistanceMm { get; set; }
        /// <summary>
        /// On load, any negative value becomes -1 and anything else becomes 1.
        /// </summary>
        public int ConstraintDirectionSign { get; set; } = 1;
        public bool IsPermanentDistanceConstraint { get; set; }

        /// <summary>
        /// Copies a runtime measurement field by field, splitting each Point into X/Y and storing
        /// enums as their ToString names. A blank color is replaced with the default literal.
        /// StrokeScale, distance and sign are written unchanged and are sanitized only when read
        /// back.
        /// </summary>
        public static PinnedMeasurementData FromPinnedMeasurement(PinnedMeasurementAnnotation measurement)
        {
            return new PinnedMeasurementData
            {
                Index = measurement.Index,
                Kind = measurement.Kind.ToString(),
                StartX = measurement.Start.X,
                StartY = measurement.Start.Y,
                EndX = measurement.End.X,
                EndY = measurement.End.Y,
                AngleSecondEndX = measurement.AngleSecondEnd.X,
                AngleSecondEndY = measurement.AngleSecondEnd.Y,
                LabelOffsetX = measurement.LabelOffsetX,
                LabelOffsetY = measurement.LabelOffsetY,
                ColorHex = string.IsNullOrWhiteSpace(measurement.ColorHex) ? "#FFFFD668" : measurement.ColorHex,
                StrokeScale = measurement.StrokeScale,
                ShowArrowheads = measurement.ShowArrowheads,
                ConstraintSourceItemId = measurement.ConstraintSourceItemId,
                ConstraintTargetItemId = measurement.ConstraintTargetItemId,
                ConstraintTargetEdgeName = measurement.ConstraintTargetEdge.ToString(),
                ConstraintSourceReferenceName = measurement.ConstraintSourceReference.ToString(),
                ConstraintDistanceMm = measurement.ConstraintDistanceMm,
                ConstraintDirectionSign = measurement.ConstraintDirectionSign,
                IsPermanentDistanceConstraint = measurement.IsPermanentDistanceConstraint
            };
        }

        public PinnedMeasurementAnnotation ToPinnedMeasurement()
        {
            // The parse ignores case, so "linear" and "LINEAR" both resolve; an unrecognised name
            // falls back to Linear. Enum.TryParse also accepts numeric strings.
            var kind = Enum.TryParse<PinnedMeasurementKind>(Kind, true, out var parsedKind)
                ? parsedKind
                : PinnedMeasurementKind.Linear;
            var targetEdge = Enum.TryParse<DistanceConstraintTargetEdge>(ConstraintTargetEdgeName, true, out var parsedTargetEdge)
                ? parsedTargetEdge
                : DistanceConstraintTargetEdge.Left;
            var sourceReference = Enum.TryParse<DistanceConstraintSourceReference>(ConstraintSourceReferenceName, true, out var parsedSourceReference)
                ? parsedSourceReference
                : DistanceConstraintSourceReference.Center;
            // Repairs values while rebuilding: a StrokeScale of 0 or less becomes 1.0, a negative
            // distance such as -2.5 becomes 0, and a direction of -3 becomes -1 while 0 becomes 1.
            return new PinnedMeasurementAnnotation
            {
                Index = Index,
                Kind = kind,
                Start = new Point(StartX, StartY),
                End = new Point(EndX, EndY),
                AngleSecondEnd = new Point(AngleSecondEndX, AngleSecondEndY),
                LabelOffsetX = LabelOffsetX,
                LabelOffsetY = LabelOffsetY,
                ColorHex = string.IsNullOrWhiteSpace(ColorHex) ? "#FFFFD668" : ColorHex,
                StrokeScale = StrokeScale <= 0 ? 1.0 : StrokeScale,
                ShowArrowheads = ShowArrowheads,
                ConstraintSourceItemId = ConstraintSourceItemId,
                ConstraintTargetItemId = ConstraintTargetItemId,
                ConstraintTargetEdge = targetEdge,
                ConstraintSourceReference = sourceReference,
                ConstraintDistanceMm = Math.Max(0.0, ConstraintDistanceMm),
                ConstraintDirectionSign = ConstraintDirectionSign < 0 ? -1 : 1,
                IsPermanentDistanceConstraint = IsPermanentDistanceConstraint
            };
        }
    }

    /// <summary>
    /// Saved form of a workspace layer, with Operation, LaserMode and the scan modes held as
    /// strings.
    /// </summary>
    private sealed class WorkspaceLayerData
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Layer";
        public string Color { get; set; } = "#FFFFFFFF";
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsOutputEnabled { get; set; } = true;
        public bool IsImageLayer { get; set; }
        public bool ImageDirectMode { get; set; }
        /// <summary>
        /// Tells the loader whether the image min/max fields can be used. FromWorkspaceLayer writes
        /// 1 for image layers and 0 otherwise, and a value of 0 makes ToWorkspaceLayer ignore both
        /// fields.
        /// </summary>
        public int ImagePowerRangeVersion { get; set; }
        public double ImageMinPowerPercent { get; set; }
        public double ImageMaxPowerPercent { get; set; } = 40.0;
        public string Operation { get; set; } = "Cut";
        public double PowerPercent { get; set; } = 70.0;
        public double WorkSpeed { get; set; } = 300.0;
        public int Passes { get; set; } = 1;
        public bool EnableAirAssist { get; set; }
        public string LaserMode { get; set; } = "M3";
        public double KerfOffset { get; set; }
        public double FillSpacing { get; set; } = 0.2;
        public double FillAngleDegrees { get; set; }
        public bool FillCrossHatch { get; set; }
        public bool FillSmartTraversal { get; set; }
        public bool FillOverscanEnabled { get; set; } = true;
        public double FillOverscanPercent { get; set; } = 2.5;
        public bool FillOutlineEnabled { get; set; } = true;
        public string ScanDirectionMode { get; set; } = "profile";
        public string ScanningOffsetMode { get; set; } = "profile";
        public int Order { get; set; }

        /// <summary>
        /// Copies a runtime layer, writing Operation as its enum name and passing LaserMode and
        /// both scan modes through the same normalizers used on load. All other numbers are written
        /// unchanged.
        /// </summary>
        public static WorkspaceLayerData FromWorkspaceLayer(WorkspaceLayer layer)
        {
            return new WorkspaceLayerData
            {
                Id = layer.Id,
                Name = layer.Name,
                Color = layer.Color,
                IsVisible = layer.IsVisible,
                IsLocked = layer.IsLocked,
                IsOutputEnabled = layer.IsOutputEnabled,
                IsImageLayer = layer.IsImageLayer,
                ImageDirectMode = layer.ImageDirectMode,
                ImagePowerRangeVersion = layer.IsImageLayer ? 1 : 0,
                ImageMinPowerPercent = layer.ImageMinPowerPercent,
                ImageMaxPowerPercent = layer.ImageMaxPowerPercent,
                Operation = layer.Operation.ToString(),
                PowerPercent = layer.PowerPercent,
                WorkSpeed = layer.WorkSpeed,
                Passes = layer.Passes,
                EnableAirAssist = layer.EnableAirAssist,
                LaserMode = NormalizeLayerLaserMode(layer.LaserMode),
                KerfOffset = layer.KerfOffset,
                FillSpacing = layer.FillSpacing,
                FillAngleDegrees = layer.FillAngleDegrees,
                FillCrossHatch = layer.FillCrossHatch,
                FillSmartTraversal = layer.FillSmartTraversal,
                FillOverscanEnabled = layer.FillOverscanEnabled,
                FillOverscanPercent = layer.FillOverscanPercent,
                FillOutlineEnabled = layer.FillOutlineEnabled,
                ScanDirectionMode = NormalizeScanDirectionMode(layer.ScanDirectionMode, true),
                ScanningOffsetMode = NormalizeScanningOffsetMode(layer.ScanningOffsetMode),
                Order = layer.Order
            };
        }

        public WorkspaceLayer ToWorkspaceLayer()
        {
            // Unlike the measurement parse, this one is case-sensitive, so "engrave" falls back to
            // Cut while "Engrave" parses.
            var operation = Enum.TryParse<OperationKind>(Operation, out var parsedOperation)
                ? parsedOperation
                : OperationKind.Cut;
            // A blank Id gets a new 32-hex-digit GUID, a blank Name becomes "Layer", other names
            // are trimmed, and a blank Color takes LayerDetachedColorHex.
            return new WorkspaceLayer
            {
                Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id,
                Name = string.IsNullOrWhiteSpace(Name) ? "Layer" : Name.Trim(),
                Color = string.IsNullOrWhiteSpace(Color) ? LayerDetachedColorHex : Color,
                IsVisible = IsVisible,
                IsLocked = IsLocked,
                IsOutputEnabled = IsOutputEnabled,
                IsImageLayer = IsImageLayer,
                ImageDirectMode = ImageDirectMode,
                ImageMinPowerPercent = ImagePowerRangeVersion > 0 && double.IsFinite(ImageMinPowerPercent)
                    ? Math.Clamp(ImageMinPowerPercent, 0.0, 100.0)
                    : 0.0,
                ImageMaxPowerPercent = ImagePowerRangeVersion > 0 && double.IsFinite(ImageMaxPowerPercent)
                    ? Math.Clamp(ImageMaxPowerPercent, 0.0, 100.0)
                    : Math.Clamp(PowerPercent, 0.0, 100.0),
                Operation = operation,
                PowerPercent = IsImageLayer
                    ? ImagePowerRangeVersion > 0 && double.IsFinite(ImageMaxPowerPercent)
                        ? Math.Clamp(ImageMaxPowerPercent, 0.0, 100.0)
                        : Math.Clamp(PowerPercent, 0.0, 100.0)
                    : Math.Clamp(PowerPercent, 0.0, 100.0),
                WorkSpeed = WorkSpeed > 0
                    ? WorkSpeed
                    : operation is OperationKind.EngraveFill or OperationKind.Engrave ? 900 : 6000,
                Passes = Math.Max(1, Passes),
                EnableAirAssist = EnableAirAssist,
                LaserMode = NormalizeLayerLaserMode(LaserMode),
                KerfOffset = KerfOffset,
                FillSpacing = FillSpacing > 0 ? Math.Clamp(FillSpacing, 0.05, 5.0) : 0.2,
                FillAngleDegrees = NormalizeLayerFillAngle(FillAngleDegrees),
                FillCrossHatch = FillCrossHatch,
                FillSmartTraversal = FillSmartTraversal,
                FillOverscanEnabled = FillOverscanEnabled,
                FillOverscanPercent = double.IsFinite(FillOverscanPercent) ? Math.Clamp(FillOverscanPercent, 0.0, 50.0) : 2.5,
                FillOutlineEnabled = FillOutlineEnabled,
                ScanDirectionMode = NormalizeScanDirectionMode(ScanDirectionMode, true),
                ScanningOffsetMode = NormalizeScanningOffsetMode(ScanningOffsetMode),
                Order = Order
            };
        }
    }

    /// <summary>
    /// Runtime layer with Operation as a real enum. WorkspaceSnapshot holds instances of it, and
    /// WorkspaceLayerData converts it to and from its saved form.
    /// </summary>
    private sealed class WorkspaceLayer
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Layer";
        public string Color { get; set; } = "#FFFFFFFF";
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsOutputEnabled { get; set; } = true;
        public bool IsImageLayer { get; set; }
        public bool ImageDirectMode { get; set; }
        public double ImageMinPowerPercent { get; set; }
        public double ImageMaxPowerPercent { get; set; } = 40.0;
        public OperationKind Operation { get; set; }
        public double PowerPercent { get; set; } = 70.0;
        public double WorkSpeed { get; set; } = 300.0;
        public int Passes { get; set; } = 1;
        public bool EnableAirAssist { get; set; }
        public string LaserMode { get; set; } = "M3";
        public double KerfOffset { get; set; }
        public double FillSpacing { get; set; } = 0.2;
        public double FillAngleDegrees { get; set; }
        public bool FillCrossHatch { get; set; }
        public bool FillSmartTraversal { get; set; }
        public bool FillOverscanEnabled { get; set; } = true;
        public double FillOverscanPercent { get; set; } = 2.5;
        public bool FillOutlineEnabled { get; set; } = true;
        public string ScanDirectionMode { get; set; } = "profile";
        public string ScanningOffsetMode { get; set; } = "profile";
        public int Order { get; set; }

        /// <summary>
        /// Copies every value but runs LaserMode and both scan modes through their normalizers. If
        /// the source holds a value that a normalizer changes, the clone will differ from the
        /// source in that field.
        /// </summary>
        public WorkspaceLayer Clone()
        {
            return new WorkspaceLayer
            {
                Id = Id,
                Name = Name,
                Color = Color,
                IsVisible = IsVisible,
                IsLocked = IsLocked,
                IsOutputEnabled = IsOutputEnabled,
                IsImageLayer = IsImageLayer,
                ImageDirectMode = ImageDirectMode,
                ImageMinPowerPercent = ImageMinPowerPercent,
                ImageMaxPowerPercent = ImageMaxPowerPercent,
                Operation = Operation,
                PowerPercent = PowerPercent,
                WorkSpeed = WorkSpeed,
                Passes = Passes,
                EnableAirAssist = EnableAirAssist,
                LaserMode = NormalizeLayerLaserMode(LaserMode),
                KerfOffset = KerfOffset,
                FillSpacing = FillSpacing,
                FillAngleDegrees = FillAngleDegrees,
                FillCrossHatch = FillCrossHatch,
                FillSmartTraversal = FillSmartTraversal,
                FillOverscanEnabled = FillOverscanEnabled,
                FillOverscanPercent = FillOverscanPercent,
                FillOutlineEnabled = FillOutlineEnabled,
                ScanDirectionMode = NormalizeScanDirectionMode(ScanDirectionMode, true),
                ScanningOffsetMode = NormalizeScanningOffsetMode(ScanningOffsetMode),
                Order = Order
            };
        }
    }

    /// <summary>
    /// A captured copy of the workspace for the undo history, holding items, layers, measurements,
    /// selection state and the assembly guide.
    /// </summary>
    private sealed class WorkspaceSnapshot
    {
        public List<WorkspaceItem> Items { get; set; } = new();
        public List<WorkspaceLayer> Layers { get; set; } = new();
        public List<PinnedMeasurementAnnotation> Measurements { get; set; } = new();
        public string? SelectedLayerId { get; set; }
        public List<string> SelectedItemIds { get; set; } = new();
        public string? PrimarySelectedItemId { get; set; }
        /// <summary>
        /// Defaults to -1, which lies outside any list index.
        /// </summary>
        public int ActiveNodeIndex { get; set; } = -1;
        public List<int> SelectedNodeIndices { get; set; } = new();
        public int PinnedMeasureCounter { get; set; }
        /// <summary>
        /// Null by default, unlike ActiveNodeIndex, which uses -1 instead.
        /// </summary>
        public int? SelectedPinnedMeasurementIndex { get; set; }
        public string HistoryDescription { get; set; } = "Modifica area di lavoro";
        /// <summary>
        /// Holds DateTime's default value until the code that captures the snapshot sets it.
        /// </summary>
        public DateTime HistoryCreatedAt { get; set; }
        public AssemblyGuideState AssemblyGuide { get; set; } = new();
    }

    private sealed partial class LaserJobOptions
    {
        /// <summary>
        /// Defaults to 0 milliseconds.
        /// </summary>
        public double DwellMilliseconds { get; set; }
    }
}
