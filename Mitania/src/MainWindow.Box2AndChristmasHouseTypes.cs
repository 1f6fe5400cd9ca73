/*
 * Defines the private data types MainWindow uses for box previews, the Christmas house generator,
 * clock settings, construction lines and constraints, external file import and fill interval
 * tests. Most of them only hold values: immutable structs are filled once through their
 * constructors, and init-only classes are filled once through object initializers. Small tag
 * objects carry identifiers (axis and index, or an accessory Guid), and Clone methods copy option
 * and constraint records field by field. The import context groups several dictionaries keyed by
 * integer index, so that cut settings, vertex lists and primitive lists can be looked up by that
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Identifies a box divider in the preview by axis name and index. SegmentIndex stays -1 when
    /// the caller omits it, so a tag built as new("X", 2) refers to the whole divider rather than
    /// one segment.
    /// </summary>
    private sealed class Box2DividerPreviewTag
    {
        public Box2DividerPreviewTag(string axis, int index, int segmentIndex = -1)
        {
            Axis = axis;
            Index = index;
            SegmentIndex = segmentIndex;
        }

        public string Axis { get; }
        public int Index { get; }
        public int SegmentIndex { get; }
    }

    /// <summary>
    /// The inner rectangle is the outer box inset by Thickness on every side. With BoxX 10,
    /// BoxWidth 100 and Thickness 3, InnerX is 13 and InnerWidth is 94. With BoxWidth 5 and
    /// Thickness 3, the width would be -1, so it is clamped to 1.
    /// </summary>
    private readonly struct Box2PreviewLayout
    {
        public Box2PreviewLayout(double boxX, double boxY, double boxWidth, double boxDepth, double thickness)
        {
            BoxX = boxX;
            BoxY = boxY;
            BoxWidth = boxWidth;
            BoxDepth = boxDepth;
            Thickness = thickness;
        }

        public double BoxX { get; }
        public double BoxY { get; }
        public double BoxWidth { get; }
        public double BoxDepth { get; }
        public double Thickness { get; }
        public double InnerX => BoxX + Thickness;
        public double InnerY => BoxY + Thickness;
        /// <summary>
        /// The clamp keeps inner sizes positive even when the wall thickness is larger than half
        /// the box, so later divisions by these sizes are never by zero.
        /// </summary>
        public double InnerWidth => Math.Max(1, BoxWidth - (Thickness * 2));
        public double InnerDepth => Math.Max(1, BoxDepth - (Thickness * 2));
    }

    /// <summary>
    /// A pattern shape is either an ellipse or a polygon, and Kind decides which of EllipseBounds
    /// or Points means anything. The unused one keeps its default: an empty list or an empty-size
    /// Rect.
    /// </summary>
    private sealed class Box2PatternPrimitive
    {
        public Box2PatternPrimitiveKind Kind { get; init; }
        public List<Point> Points { get; init; } = new();
        public Rect EllipseBounds { get; init; }

        // Round holes are laid out as the square that bounds them.
        public static Box2PatternPrimitive FromRect(Rect bounds) => new() { Kind = Box2PatternPrimitiveKind.Ellipse, EllipseBounds = bounds };

        /// <summary>
        /// The list reference is stored as given, not copied, so later changes to that list by the
        /// caller show up in this primitive and in its Bounds.
        /// </summary>
        public static Box2PatternPrimitive FromPolygon(List<Point> points) => new() { Kind = Box2PatternPrimitiveKind.Polygon, Points = points };

        /// <summary>
        /// For an ellipse this returns the stored rectangle. For a polygon it takes the minimum and
        /// maximum X and Y over all points, using four LINQ passes. An empty polygon gives
        /// Rect.Empty.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                if (Kind == Box2PatternPrimitiveKind.Ellipse)
                    return EllipseBounds;
                if (Points.Count == 0) return Rect.Empty;
                double minX = Points.Min(point => point.X);
                double minY = Points.Min(point => point.Y);
                double maxX = Points.Max(point => point.X);
                double maxY = Points.Max(point => point.Y);
                // Width and height never fall below 0.001, so a flat polygon still gets a usable
                // rectangle. For points (0,0) and (10,0) the result is Rect(0, 0, 10, 0.001).
                return new Rect(minX, minY, Math.Max(0.001, maxX - minX), Math.Max(0.001, maxY - minY));
            }
        }
    }

    /// <summary>
    /// One polygon to draw in the assembled box view, with any pattern polygons it carries. Unless
    /// Fill or Stroke is set, both brushes default to transparent and the stroke thickness to 1.
    /// </summary>
    private sealed class Box2AssemblyRenderLayer
    {
        public List<Point> Points { get; init; } = new();
        public List<List<Point>> PatternPolygons { get; init; } = new();
        public Brush Fill { get; init; } = Brushes.Transparent;
        public Brush Stroke { get; init; } = Brushes.Transparent;
        public double StrokeThickness { get; init; } = 1;
        public double Depth { get; init; }
        public bool IsDivider { get; init; }
    }

    /// <summary>
    /// Execute has no default and stays null unless an initializer sets it.
    /// </summary>
    private sealed class CadCommandRegistration
    {
        public string CanonicalAlias { get; init; } = string.Empty;
        public Action Execute { get; init; }
    }

    /// <summary>
    /// Holds the Christmas house generator's editing state between UI updates. The preview starts
    /// at yaw -34 degrees, pitch 23 degrees and zoom 1. The chimney position defaults to 0.68 while
    /// IncludeChimney is false. Accessories has a getter only, so callers change its contents but
    /// cannot replace the list.
    /// </summary>
    private sealed class ChristmasHouseGeneratorUiState
    {
        public double ChimneyPosition { get; set; } = 0.68;
        public Guid? SelectedAccessoryId { get; set; }
        public double PreviewYawDegrees { get; set; } = -34;
        public double PreviewPitchDegrees { get; set; } = 23;
        public double PreviewZoom { get; set; } = 1;
        public bool IncludeChimney { get; set; }
        public List<ChristmasHouseAccessoryPlacement> Accessories { get; } = new();
    }

    /// <summary>
    /// Each new placement gets its own Guid unless an initializer supplies one. This Id is the key
    /// that preview tags and SelectedAccessoryId use to find it.
    /// </summary>
    private sealed class ChristmasHouseAccessoryPlacement
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Kind { get; init; } = string.Empty;
        public string Style { get; init; } = string.Empty;
        public string Face { get; set; } = "Fronte";
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The center defaults to 0.5, 0.5, the midpoint when the face is treated on a 0-to-1
        /// scale.
        /// </summary>
        public double CenterX { get; set; } = 0.5;
        public double CenterY { get; set; } = 0.5;
        /// <summary>
        /// Built fresh on each read from Kind, Style and Face. For example, Kind "Star", Style
        /// "Big" and the default Face give "Star Big · Fronte".
        /// </summary>
        public string Label => $"{Kind} {Style} · {Face}";
    }

    /// <summary>
    /// Attached to preview shapes so a hit can be traced back to an accessory. The same AccessoryId
    /// with IsResizeHandle true marks the handle rather than the accessory body.
    /// </summary>
    private sealed class ChristmasHousePreviewAccessoryTag
    {
        public ChristmasHousePreviewAccessoryTag(Guid accessoryId, bool isResizeHandle = false)
        {
            AccessoryId = accessoryId;
            IsResizeHandle = isResizeHandle;
        }

        public Guid AccessoryId { get; }
        public bool IsResizeHandle { get; }
    }

    /// <summary>
    /// The constructor raises Width and Height to at least 1 but leaves X and Y as passed, so width
    /// 0 at X 20 gives Right 21. A default(...) value skips the constructor and has Width and
    /// Height 0.
    /// </summary>
    private readonly struct ChristmasHouseAccessorySafeArea
    {
        public ChristmasHouseAccessorySafeArea(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    /// <summary>
    /// Stores the house dimensions, scale and screen offset together with ready-made cosine and
    /// sine values for yaw and pitch, so code using it does no trigonometry of its own.
    /// </summary>
    private readonly struct ChristmasHousePreviewProjection
    {
        public ChristmasHousePreviewProjection(double width, double depth, double wallHeight, double roofHeight, double scale,
            double offsetX, double offsetY, double cosYaw, double sinYaw, double cosPitch, double sinPitch)
        {
            Width = width;
            Depth = depth;
            WallHeight = wallHeight;
            RoofHeight = roofHeight;
            Scale = scale;
            OffsetX = offsetX;
            OffsetY = offsetY;
            CosYaw = cosYaw;
            SinYaw = sinYaw;
            CosPitch = cosPitch;
            SinPitch = sinPitch;
        }

        public double Width { get; }
        public double Depth { get; }
        public double WallHeight { get; }
        public double RoofHeight { get; }
        public double Scale { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public double CosYaw { get; }
        public double SinYaw { get; }
        public double CosPitch { get; }
        public double SinPitch { get; }
    }

    /// <summary>
    /// One filled polygon in the house preview. Tag is untyped and may hold any object, for example
    /// an accessory tag; both brushes default to transparent.
    /// </summary>
    private sealed class ChristmasHousePreviewLayer
    {
        public double Depth { get; init; }
        public object Tag { get; init; }
        public List<Point> Points { get; init; } = new();
        public Brush Fill { get; init; } = Brushes.Transparent;
        public Brush Stroke { get; init; } = Brushes.Transparent;
        public double StrokeThickness { get; init; } = 1;
    }

    /// <summary>
    /// An immutable snapshot of the house generator inputs. The constructor copies arguments by
    /// position without checks, so two double arguments swapped in a call still compile.
    /// </summary>
    private readonly struct ChristmasHouseSettings
    {
        public ChristmasHouseSettings(double width, double depth, double wallHeight, double roofHeight, double thickness,
            double kerf, double tolerance, double gap, bool generateDecorations,
            string doorStyle, string windowStyle, int windowCount, double doorWidth, double doorHeight,
            double windowWidth, double windowHeight)
        {
            Width = width;
            Depth = depth;
            WallHeight = wallHeight;
            RoofHeight = roofHeight;
            Thickness = thickness;
            Kerf = kerf;
            Tolerance = tolerance;
            Gap = gap;
            GenerateDecorations = generateDecorations;
            DoorStyle = doorStyle;
            WindowStyle = windowStyle;
            WindowCount = windowCount;
            DoorWidth = doorWidth;
            DoorHeight = doorHeight;
            WindowWidth = windowWidth;
            WindowHeight = windowHeight;
        }

        public double Width { get; }
        public double Depth { get; }
        public double WallHeight { get; }
        public double RoofHeight { get; }
        public double Thickness { get; }
        public double Kerf { get; }
        public double Tolerance { get; }
        public double Gap { get; }
        public bool GenerateDecorations { get; }
        public string DoorStyle { get; }
        /// <summary>
        /// Both label properties return the style string unchanged.
        /// </summary>
        public string DoorStyleLabel => DoorStyle;
        public string WindowStyle { get; }
        public string WindowStyleLabel => WindowStyle;
        public int WindowCount { get; }
        public double DoorWidth { get; }
        public double DoorHeight { get; }
        public double WindowWidth { get; }
        public double WindowHeight { get; }
        /// <summary>
        /// Computed again on every read from Kerf and Tolerance through
        /// GetEffectiveJointFitFromKerfAndTolerance; nothing is cached.
        /// </summary>
        public double FitCompensation => GetEffectiveJointFitFromKerfAndTolerance(Kerf, Tolerance);
        public double TotalFrontHeight => WallHeight + RoofHeight;
        /// <summary>
        /// The length of one roof slope, the hypotenuse of half the width and the roof height. For
        /// Width 200 and RoofHeight 75 it is sqrt(100² + 75²) = 125.
        /// </summary>
        public double RoofSlopeLength => Math.Sqrt((Width * 0.5 * Width * 0.5) + (RoofHeight * RoofHeight));
    }

    /// <summary>
    /// Segments defaults to an empty array rather than null, so callers can enumerate it without a
    /// null check.
    /// </summary>
    private sealed class ChristmasHouseEdge
    {
        public IReadOnlyList<JointSegmentData> Segments { get; init; } = Array.Empty<JointSegmentData>();
        public JointMode Mode { get; init; }
        public double Thickness { get; init; }
        public double FitCompensation { get; init; }
    }

    /// <summary>
    /// An immutable record of every clock face generator input, assigned in parameter order without
    /// validation or clamping. Many parameters are doubles or bools of the same type, so a call
    /// with two neighbouring arguments swapped still compiles.
    /// </summary>
    private readonly struct ClockGeneratorSettings
    {
        public ClockGeneratorSettings(
            ClockFaceShape shape,
            double width,
            double height,
            double cornerRadius,
            double centerHoleDiameter,
            ClockDialStyle dialStyle,
            bool minuteTicks,
            double markerInset,
            double hourMarkerLength,
            double minuteMarkerLength,
            double markerThickness,
            double numberHeight,
            string fontFamily,
            bool boldNumbers,
            bool rotateNumbersRadially,
            bool outerRing,
            double outerRingInset,
            bool innerRing,
            double innerRingInset,
            bool centerRing,
            double centerRingDiameter,
            bool hangerHole,
            double hangerHoleDiameter,
            double hangerInset,
            bool mechanismGuide,
            double mechanismWidth,
            double mechanismHeight,
            string upperText,
            string lowerText,
            double labelHeight,
            bool showHandsPreview,
            double previewHour,
            double previewMinute,
            int columns,
            int rows,
            double gapX,
            double gapY)
        {
            Shape = shape;
            Width = width;
            Height = height;
            CornerRadius = cornerRadius;
            CenterHoleDiameter = centerHoleDiameter;
            DialStyle = dialStyle;
            MinuteTicks = minuteTicks;
            MarkerInset = markerInset;
            HourMarkerLength = hourMarkerLength;
            MinuteMarkerLength = minuteMarkerLength;
            MarkerThickness = markerThickness;
            NumberHeight = numberHeight;
            FontFamily = fontFamily;
            BoldNumbers = boldNumbers;
            RotateNumbersRadially = rotateNumbersRadially;
            OuterRing = outerRing;
            OuterRingInset = outerRingInset;
            InnerRing = innerRing;
            InnerRingInset = innerRingInset;
            CenterRing = centerRing;
            CenterRingDiameter = centerRingDiameter;
            HangerHole = hangerHole;
            HangerHoleDiameter = hangerHoleDiameter;
            HangerInset = hangerInset;
            MechanismGuide = mechanismGuide;
            MechanismWidth = mechanismWidth;
            MechanismHeight = mechanismHeight;
            UpperText = upperText;
            LowerText = lowerText;
            LabelHeight = labelHeight;
            ShowHandsPreview = showHandsPreview;
            PreviewHour = previewHour;
            PreviewMinute = previewMinute;
            Columns = columns;
            Rows = rows;
            GapX = gapX;
            GapY = gapY;
        }

        public ClockFaceShape Shape { get; }
        public double Width { get; }
        public double Height { get; }
        public double CornerRadius { get; }
        public double CenterHoleDiameter { get; }
        public ClockDialStyle DialStyle { get; }
        public bool MinuteTicks { get; }
        public double MarkerInset { get; }
        public double HourMarkerLength { get; }
        public double MinuteMarkerLength { get; }
        public double MarkerThickness { get; }
        public double NumberHeight { get; }
        public string FontFamily { get; }
        public bool BoldNumbers { get; }
        public bool RotateNumbersRadially { get; }
        public bool OuterRing { get; }
        public double OuterRingInset { get; }
        public bool InnerRing { get; }
        public double InnerRingInset { get; }
        public bool CenterRing { get; }
        public double CenterRingDiameter { get; }
        public bool HangerHole { get; }
        public double HangerHoleDiameter { get; }
        public double HangerInset { get; }
        public bool MechanismGuide { get; }
        public double MechanismWidth { get; }
        public double MechanismHeight { get; }
        public string UpperText { get; }
        public string LowerText { get; }
        public double LabelHeight { get; }
        public bool ShowHandsPreview { get; }
        public double PreviewHour { get; }
        public double PreviewMinute { get; }
        public int Columns { get; }
        public int Rows { get; }
        public double GapX { get; }
        public double GapY { get; }
    }

    /// <summary>
    /// Anchors a construction line to a target item. The defaults are AnchorKind "Normalized",
    /// AnchorIndex -1 and local coordinates 0.5, 0.5.
    /// </summary>
    private sealed class ConstructionLineAttachment
    {
        public string TargetItemId { get; set; } = string.Empty;
        public string AnchorKind { get; set; } = "Normalized";
        public int AnchorIndex { get; set; } = -1;
        public double AnchorParameter { get; set; }
        public double LocalU { get; set; } = 0.5;
        public double LocalV { get; set; } = 0.5;

        /// <summary>
        /// Copies the six properties into a new instance. A property added to this class stays at
        /// its default in clones unless it is also added here.
        /// </summary>
        public ConstructionLineAttachment Clone()
        {
            return new ConstructionLineAttachment
            {
                TargetItemId = TargetItemId,
                AnchorKind = AnchorKind,
                AnchorIndex = AnchorIndex,
                AnchorParameter = AnchorParameter,
                LocalU = LocalU,
                LocalV = LocalV
            };
        }
    }

    /// <summary>
    /// A candidate reference segment from point A to point B of Item at SegmentIndex, with its
    /// Distance.
    /// </summary>
    private sealed class ConstructionReferenceSegmentCandidate
    {
        public WorkspaceItem Item { get; init; }
        public Point A { get; init; }
        public Point B { get; init; }
        public int SegmentIndex { get; init; }
        public double Distance { get; init; }
    }

    private sealed class ConstructionGeometricConstraint
    {
        /// <summary>
        /// A new constraint gets a Guid in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Kind { get; set; } = "Horizontal";
        public int SourceSegmentIndex { get; set; }
        /// <summary>
        /// TargetItemId has no default and is null until set.
        /// </summary>
        public string TargetItemId { get; set; }
        public int TargetSegmentIndex { get; set; }
        public double Value { get; set; }
        public bool IsDriving { get; set; } = true;
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// The clone keeps the same Id, so matching by Id treats the copy and the original as one
        /// constraint.
        /// </summary>
        public ConstructionGeometricConstraint Clone() => new()
        {
            Id = Id,
            Kind = Kind,
            SourceSegmentIndex = SourceSegmentIndex,
            TargetItemId = TargetItemId,
            TargetSegmentIndex = TargetSegmentIndex,
            Value = Value,
            IsDriving = IsDriving,
            IsEnabled = IsEnabled
        };
    }

    /// <summary>
    /// One row of the constraint manager. ToString returns DisplayText, so an ItemsControl without
    /// a template shows that text.
    /// </summary>
    private sealed class ConstructionConstraintManagerEntry
    {
        public WorkspaceItem Item { get; init; }
        public ConstructionGeometricConstraint Constraint { get; init; }
        public string DisplayText { get; init; } = string.Empty;
        public bool HasIssue { get; init; }
        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Draws a rounded highlight over a UI element for contextual help.
    /// </summary>
    private sealed class ContextualHelpHighlightAdorner : Adorner
    {
        /// <summary>
        /// Each instance creates its own 2-unit pen and its fill brush through ContextualHelpBrush.
        /// </summary>
        private readonly Pen _outlinePen = new(ContextualHelpBrush("#FF76C8FF"), 2);
        private readonly Brush _fillBrush = ContextualHelpBrush("#263AABF2");

        public ContextualHelpHighlightAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // With hit testing off, mouse input passes through the highlight to the element below
            // it.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Grows the highlight 2 units past each edge. A 100 x 30 element gets a rectangle at
            // (-2, -2) of size 104 x 34, drawn with corner radius 6.
            Rect rect = new(new Point(-2, -2), new Size(AdornedElement.RenderSize.Width + 4, AdornedElement.RenderSize.Height + 4));
            drawingContext.DrawRoundedRectangle(_fillBrush, _outlinePen, rect, 6, 6);
        }
    }

    /// <summary>
    /// The points and Bezier segments of one path figure, with flags for whether it is closed and
    /// whether it has curves.
    /// </summary>
    private sealed class CurvePathFigureData
    {
        public List<Point> Points { get; init; } = new();
        public List<BezierPathSegment> BezierSegments { get; init; } = new();
        public bool IsClosed { get; init; }
        public bool HasCurves { get; init; }
    }

    /// <summary>
    /// The values returned by the distance constraint dialog: distance in millimetres, direction
    /// sign, source reference and whether the constraint is permanent.
    /// </summary>
    private sealed class DistanceConstraintDialogResult
    {
        public double DistanceMm { get; init; }
        public int DirectionSign { get; init; }
        public DistanceConstraintSourceReference SourceReference { get; init; }
        public bool IsPermanent { get; init; }
    }

    /// <summary>
    /// A console preset with a display label and the command it runs.
    /// </summary>
    private sealed class EmbeddedConsolePreset
    {
        public EmbeddedConsolePreset(string label, string command)
        {
            Label = label;
            Command = command;
        }

        public string Label { get; }
        public string Command { get; }

        /// <summary>
        /// Only Label passes through Loc.T, on each call; Command is returned raw.
        /// </summary>
        public override string ToString() => Loc.T(Label);
    }

    /// <summary>
    /// State shared while an external file is imported. Cut settings, vertex lists and primitive
    /// lists are keyed by integer index, and ClosedLinePrimitiveLists records which primitive list
    /// indexes form closed lines.
    /// </summary>
    private sealed class ExternalImportContext
    {
        public Dictionary<int, ExternalCutSetting> CutSettings { get; } = new();
        public Dictionary<int, List<ExternalVertex>> VertexLists { get; } = new();
        public Dictionary<int, List<ExternalPrimitive>> PrimitiveLists { get; } = new();
        public HashSet<int> ClosedLinePrimitiveLists { get; } = new();
        /// <summary>
        /// Maps each created item to its cut setting index; the value may be null.
        /// </summary>
        public Dictionary<WorkspaceItem, int?> ItemCutIndexes { get; } = new();
        public Dictionary<WorkspaceItem, Point> TextPlacementCenters { get; } = new();
        public List<WorkspaceItem> Items { get; } = new();
        /// <summary>
        /// NameIndex starts at 1, and both shape counters start at 0.
        /// </summary>
        public int NameIndex { get; set; } = 1;
        public int ImportedShapeCount { get; set; }
        public int UnsupportedShapeCount { get; set; }
    }

    /// <summary>
    /// One cut setting read from an external file. The nullable fields stay null when the source
    /// gives no value.
    /// </summary>
    private sealed class ExternalCutSetting
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public OperationKind Operation { get; set; }
        public bool IsGenericLineMode { get; set; }
        public bool IsImageMode { get; set; }
        public string Color { get; set; }
        public double? WorkSpeed { get; set; }
        public double? PowerPercent { get; set; }
        public double? MinPowerPercent { get; set; }
        public double? ImageIntervalMm { get; set; }
        public double? ImageDpi { get; set; }
        public string DitherMode { get; set; }
        public int? Passes { get; set; }
        public bool? IsOutputEnabled { get; set; }
    }

    /// <summary>
    /// A path vertex with optional outgoing and incoming Bezier control points; either one may be
    /// null.
    /// </summary>
    private sealed class ExternalVertex
    {
        public Point Point { get; set; }
        public Point? OutControl { get; set; }
        public Point? InControl { get; set; }
    }

    /// <summary>
    /// A primitive spanning StartIndex to EndIndex, with its type string normalized once in the
    /// constructor.
    /// </summary>
    private readonly struct ExternalPrimitive
    {
        public ExternalPrimitive(string type, int startIndex, int endIndex)
        {
            // A null, empty or whitespace type becomes "L"; any other value is trimmed, so " B "
            // is stored as "B".
            Type = string.IsNullOrWhiteSpace(type) ? "L" : type.Trim();
            StartIndex = startIndex;
            EndIndex = endIndex;
        }

        public string Type { get; }
        public int StartIndex { get; }
        public int EndIndex { get; }
        /// <summary>
        /// Compared without regard to case, so a type "b" counts as Bezier. A default(...) value
        /// has a null Type, and this then returns false.
        /// </summary>
        public bool IsBezier => string.Equals(Type, "B", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects the bounds found for one generic layer setting. MedianArea is set afterwards by
    /// whoever fills Bounds.
    /// </summary>
    private sealed class ExternalGenericLayerGeometryStats
    {
        public ExternalGenericLayerGeometryStats(ExternalCutSetting setting)
        {
            Setting = setting;
        }

        public ExternalCutSetting Setting { get; }
        public List<Rect> Bounds { get; } = new();
        public double MedianArea { get; set; }
    }

    /// <summary>
    /// Layer settings with defaults of 6000 mm/min, 20 % power, one pass, output and air assist on,
    /// fill spacing 0.10 and 2.5 % overscan.
    /// </summary>
    private sealed class ExternalOpenedLayerSettings
    {
        public int Index { get; set; }
        public double WorkSpeedMmMin { get; set; } = 6000;
        public double PowerPercent { get; set; } = 20;
        public double KerfOffset { get; set; }
        public int Passes { get; set; } = 1;
        public bool IsOutputEnabled { get; set; } = true;
        public bool EnableAirAssist { get; set; } = true;
        public double FillAngleDegrees { get; set; }
        public double FillSpacing { get; set; } = 0.10;
        public bool FillOverscanEnabled { get; set; } = true;
        public double FillOverscanPercent { get; set; } = 2.5;
        public bool FillCrossHatch { get; set; }
        public bool ForceConstantPower { get; set; }
    }

    /// <summary>
    /// The layer ids used by the fill interval test: one for the samples and one for their labels.
    /// Both default to an empty string.
    /// </summary>
    private sealed class LaserFillIntervalTestLayerSet
    {
        public string SampleLayerId { get; init; } = string.Empty;
        public string LabelLayerId { get; init; } = string.Empty;
    }

    /// <summary>
    /// The sizes, margins, gaps and grid counts of the fill interval test layout, set once through
    /// initializers.
    /// </summary>
    private sealed class FillIntervalTestLayout
    {
        public double TotalWidth { get; init; }
        public double TotalHeight { get; init; }
        public double Margin { get; init; }
        public double TitleHeight { get; init; }
        public double GridX { get; init; }
        public double GridY { get; init; }
        public double Gap { get; init; }
        public double SampleLabelHeight { get; init; }
        public int Columns { get; init; }
        public int Rows { get; init; }
    }

    private sealed partial class FourWaySymmetryOptions
    {
        public FourWaySymmetryCenterMode CenterMode { get; set; }

        /// <summary>
        /// Returns a new instance with CenterMode and each option listed below copied, so changing
        /// the copy leaves this instance as it is.
        /// </summary>
        public FourWaySymmetryOptions Clone() => new()
        {
            CenterMode = CenterMode,
            MirrorHorizontal = MirrorHorizontal,
            MirrorVertical = MirrorVertical,
            LockVerticalAxisNodes = LockVerticalAxisNodes,
            LockHorizontalAxisNodes = LockHorizontalAxisNodes,
            ReplicateNodeMove = ReplicateNodeMove,
            ReplicateBezierHandles = ReplicateBezierHandles,
            ReplicateNodeType = ReplicateNodeType,
            MirrorNodeInsert = MirrorNodeInsert,
            MirrorNodeDelete = MirrorNodeDelete,
            KeepOriginalOnActivation = KeepOriginalOnActivation,
            ConvertMinimalNodes = ConvertMinimalNodes,
            CloneToleranceMode = CloneToleranceMode
        };
    }
}
