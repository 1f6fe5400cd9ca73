/*
 * Declares the nested enums and two native structs that MainWindow uses to name its tools, modes,
 * options and interaction states. All of them are private, so they exist only inside MainWindow
 * and its other partial parts. No enum assigns explicit values, so each member's integer is its
 * position counting from zero, and the first member is also the type's default value. Reordering
 * members therefore changes both the default and any integer obtained by casting. The two structs
 * hold plain integer fields laid out for exchange with unmanaged code, which is why the interop
 * namespace is imported.
 */
using System.Runtime.InteropServices;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Unknown comes first, so a default-initialized gender is Unknown rather than Male or Female.
    /// </summary>
    private enum AssemblyCheckFeatureGender { Unknown, Male, Female }

    private enum AssemblyCheckFeatureKind { Slot, Joint }

    /// <summary>
    /// Members run from least to most severe (Ok 0, Warning 1, Error 2), so comparing values
    /// numerically, or taking their maximum, yields the worst state.
    /// </summary>
    private enum AssemblyCheckState { Ok, Warning, Error }

    /// <summary>
    /// None is zero, so a field of this type starts with no Bezier handle selected.
    /// </summary>
    private enum BezierHandleKind { None, Control1, Control2 }

    private enum BezierNodeMode { Corner, Smooth, Symmetric }

    /// <summary>
    /// Twelve pattern kinds, Brick at 0 through Hilbert at 11; Brick is the default value.
    /// </summary>
    private enum Box2PatternKind
    {
        Brick,
        BasketWeave,
        Herringbone,
        Chevron,
        Diamond,
        CircleGrid,
        Hex,
        Lines,
        Dots,
        Concentric,
        Waves,
        Hilbert
    }

    private enum Box2PatternPrimitiveKind { Polygon, Ellipse }

    private enum Box2PreviewMode { Assembly, Dividers }

    private enum CadPointCommandKind { None, Move, Copy }

    /// <summary>
    /// None is the zero value, so a default snap kind means no snap.
    /// </summary>
    private enum CadSnapKind
    {
        None,
        Grid,
        Node,
        Endpoint,
        Center,
        Anchor,
        Midpoint,
        Edge,
        Intersection,
        Point
    }

    /// <summary>
    /// None is the zero value, so a default mode has neither center selection nor batch reference
    /// active.
    /// </summary>
    private enum CameraVisionInteractionMode { None, CenterSelection, BatchReference }

    private enum ClockDialStyle { Lines, Dots, Arabic, Roman, ArabicWithLines, RomanWithLines }

    private enum ClockFaceShape { Circle, Square, RoundedSquare, Hexagon, Oval }

    /// <summary>
    /// Four outcomes of applying a constraint; Unchanged is zero and therefore the default result.
    /// </summary>
    private enum ConstructionConstraintApplyResult { Unchanged, Changed, Broken, Invalid }

    private enum ConstructionPointToolKind { None, FreePoint }

    private enum ConstructionReferenceToolKind
    {
        None,
        InfiniteLine,
        Ray,
        HorizontalAxis,
        VerticalAxis,
        AngleAxis,
        ParallelThroughPoint,
        ParallelAtDistance,
        PerpendicularThroughPoint
    }

    private enum CreationMeasurementLabelPlacement { Width, Height, Pointer }

    private enum DeleteLayerDecision { Cancel, MoveObjects, DeleteObjects }

    private enum DistanceConstraintAxis { Horizontal, Vertical }

    private enum DistanceConstraintSourceReference { Center, NearestEdge }

    private enum DistanceConstraintTargetEdge { Left, Right, Top, Bottom }

    private enum DuplicateArrayCommandKind
    {
        DuplicateAuto,
        DuplicateOffset,
        ArrayLinear,
        ArrayCircular,
        ArrayFillArea,
        ArrayGrid
    }

    private enum DxfEntityType { Line, Circle, Arc, Polyline }

    /// <summary>
    /// AutomaticMillimeters is the zero value and therefore the default; the three fixed unit
    /// choices follow it.
    /// </summary>
    private enum DxfUnitlessMode { AutomaticMillimeters, Millimeters, Centimeters, Inches }

    private enum FileDialogFolderKind { Project, Import, GCode }

    private enum FillIntervalTestMode { UniformFill, DitherImage }

    private enum FourWayMirrorTransform { Identity, MirrorHorizontal, MirrorVertical, MirrorBoth }

    private enum FourWaySymmetryCenterMode { ObjectCenter, SelectionCenter, WorkspaceCenter }

    private enum FrameHoleKind { Circle, HorizontalSlot, VerticalSlot }

    private enum FrameHoleLayout { None, FourCorners, TopPair, BottomPair, LeftRightPair }

    /// <summary>
    /// Off is zero, so the default value of this type leaves arc fitting off.
    /// </summary>
    private enum GCodeArcFitMode { Off, ExactGeometryOnly, AdvancedRecognition }

    private enum GCodeLaserTravelStrategy { Automatic, FullLaserOff, ContinuousS0 }

    private enum GCodeMultiPassStrategy { Automatic, CompleteLayerPass, CompleteObjectPasses }

    private enum GroupDimensionLockKind { Width, Height, AspectRatio }

    private enum ImageThresholdMode { AutoOtsu, Adaptive, Manual }

    private enum ImageTraceMode { Auto, Contour, SilhouetteDetails, Outline, Centerline, BitmapOutline }

    private enum ImageTraceRasterOutputMode { None, StrokeOutlines, FillRuns }

    private enum ImportPlacementMode { CurrentBehavior, MachineCenter, ViewportCenter, WorkspaceOrigin }

    private enum InterfaceProfilePreset { Custom, Beginner, Standard, Advanced }

    private enum JointMode { Male, Female }

    /// <summary>
    /// Nine anchors in row-major 3×3 order: for value n, n / 3 gives the row and n % 3 the column,
    /// so MiddleRight = 5 gives row 1, column 2, and Center = 4 is the middle cell.
    /// </summary>
    private enum LaserJobStartAnchor
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    private enum LaserJobStartMode { AbsoluteCoordinates, CurrentPosition, UserOrigin }

    /// <summary>
    /// Off, Warning, Block rise in strictness, so Off is both the zero value and the default.
    /// </summary>
    private enum LaserPreflightRuleMode { Off, Warning, Block }

    /// <summary>
    /// PowerSpeed is the zero value and the default of the eight test kinds.
    /// </summary>
    private enum LaserTestKind
    {
        PowerSpeed,
        Kerf,
        Focus,
        Scale,
        Material,
        PhotoEngraving,
        FillInterval,
        ScanningOffset
    }

    private enum MazeBottomFeatureKind { CrossSlot, MountTab }

    private enum MazeDifficulty { Easy, Medium, Hard }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so the struct maps field by field
    /// onto an unmanaged structure when marshalled; CharSet.Auto picks the platform's character set
    /// for marshalling, though no field here is a string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        /// <summary>
        /// The two NativeRect values are stored inline at 16 bytes each, so the struct is 40 bytes:
        /// 4 for Size, 32 for the rectangles and 4 for Flags.
        /// </summary>
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    /// <summary>
    /// Without a StructLayout attribute a C# struct still gets sequential layout, so these four
    /// ints sit in the order Left, Top, Right, Bottom within 16 bytes.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private enum NestingAnchorMode { TopLeft, TopRight, BottomLeft, BottomRight }

    private enum NestingLayoutStrategy { Shelf, FreeRectangles, MaxRectsBestFit, ShapeAwareBestFit }

    private enum NestingPackingMode { OrderedRows, FillGaps }

    private enum NestingRotationStrategy
    {
        None,
        RotateWideItems,
        RotateTallItems,
        PreferNarrowForRows,
        PreferShortForColumns,
        RotateAll
    }

    private enum NodeAlignmentAxis { Horizontal, Vertical }

    private enum NodeContextTargetKind { Path, Node, Segment, MultipleNodes }

    private enum NodeDistributionAxis { Horizontal, Vertical }

    private enum NumericShapeCreationMode
    {
        None,
        CircleDiameter,
        EllipseDimensions,
        TriangleDimensions,
        PolygonDiameterRotation,
        StarDiameters
    }

    /// <summary>
    /// Same nine names in the same row-major order as LaserJobStartAnchor, so the integer values
    /// match one to one, but the two are distinct types and need an explicit cast to convert.
    /// </summary>
    private enum NumericTransformAnchor
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    private enum OffsetJoinMode { Miter, Round, Bevel }

    private enum OperationKind { Cut, Engrave, EngraveFill, Guide }

    private enum PhotoEngravingTestScope { Complete, Exposure, LineDensity, Cleanup, Processing }

    /// <summary>
    /// Ordered Info &lt; Warning &lt; Critical, so a numeric maximum across findings gives the most
    /// serious one.
    /// </summary>
    private enum PhotoStudioAnalysisSeverity { Info, Warning, Critical }

    private enum PhotoTestTargetKind { Tone, Detail }

    private enum PinnedMeasurementKind { Linear, Angle, DistanceConstraint }

    private enum PowerSpeedSizingMode { OverallTest, SingleCell }

    private enum PowerSpeedTestMode { CutLines, EngraveFill }

    private enum PreparedImageMode { Color, BlackWhite, InvertedBlackWhite }

    private enum ProductionFillPackingMode { AutoBest, GridOnly, CompactNesting }

    private enum ProductionFillRotationMode { NoRotation, Rotate90, AlternateRows, AutoBest }

    private enum PuzzleOuterShape { Rectangle, RoundedRectangle, Heart }

    /// <summary>
    /// Sides go clockwise from Top (Top 0, Right 1, Bottom 2, Left 3), so (side + 1) % 4 steps to
    /// the next side clockwise and (side + 2) % 4 gives the opposite side, e.g. Right + 2 is Left.
    /// </summary>
    private enum RectangleSide { Top, Right, Bottom, Left }

    private enum RegularShapeKind { Polygon, Star, DoubleStar }

    private enum ResizeAnchorMode { OppositeHandle, CenterLocked, CornerPerspective }

    /// <summary>
    /// None is zero; corners occupy 1 to 4 and edges 5 to 8, the edges in the same clockwise Top,
    /// Right, Bottom, Left order as RectangleSide, so an edge handle minus 5 equals the matching
    /// RectangleSide value.
    /// </summary>
    private enum ResizeHandleKind
    {
        None,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Top,
        Right,
        Bottom,
        Left
    }

    private enum SelectionAlignmentMode { Left, CenterHorizontal, Right, Top, CenterVertical, Bottom }

    private enum SelectionHandleSizeMode { Compact, Normal, Large }

    private enum TagHoleKind { Circle, HorizontalSlot, VerticalSlot }

    private enum TagHoleLayout { None, Single, TwoHorizontal, TwoVertical, FourCorners }

    private enum TagTextAlignment { Left, Center, Right }

    private enum TemplateBorderMode { Cut, Guide, None }

    private enum TemplateCenterMarkMode { None, Guide, Engrave }

    private enum TemplateElementKind { Circle, Square, HorizontalSlot, VerticalSlot }

    /// <summary>
    /// Declared in the order of the connector combo's labels, which pair with these by position.
    /// </summary>
    private enum TemplateRulerConnectorMode { Tongue, Ball, InternalSlot, None }

    private enum TemplateRulerCorner { TopLeft, TopRight, BottomLeft, BottomRight }

    private enum TemplateRulerMarkMode { Engrave, Guide }

    private enum TemplateRulerOrientation { Horizontal, Vertical, Both }

    /// <summary>
    /// Tray, the default, is first; the placement combo's labels pair with these by position.
    /// </summary>
    private enum TemplateRulerPlacementMode { Tray, Clamp, OverMaterial }

    private enum TemplateRulerTickEdgeMode { Bottom, Top }

    private enum TemplateRulerUnit { Millimeters, Centimeters, Inches }

    private enum TextHeightSizingMode { ExactMillimeters, FontMetrics }

    /// <summary>
    /// The new modifier hides a member of the same name inherited from the base class, so within
    /// MainWindow the name ThemeMode refers to this enum; Dark is first and therefore the default.
    /// </summary>
    private new enum ThemeMode { Dark, Light }

    private enum ThicknessAdapterCandidateKind { SlotGeometry, JointDepth, PolylineJointDepth }

    private enum ThicknessAdapterMode { PreserveOriginalDifference, UniformFinalSize }

    private enum UiDockZone { Top, Left, Right, Bottom, Floating }

    /// <summary>
    /// Grayscale is the zero value and so the default adjustment mode.
    /// </summary>
    private enum WorkspaceImageAdjustmentMode
    {
        Grayscale,
        Direct,
        Threshold,
        Ordered,
        FloydSteinberg,
        Jarvis,
        Stucki,
        Atkinson,
        Newsprint,
        Halftone,
        Sketch
    }

    /// <summary>
    /// None is the zero value, so a default interaction mode is None rather than any drag, resize
    /// or other gesture.
    /// </summary>
    private enum WorkspaceInteractionMode
    {
        None,
        Drag,
        Resize,
        Rotate,
        Pan,
        Create,
        NodeDrag,
        BezierHandleDrag,
        TextCurve,
        TextWaveNode,
        RectangleCornerRadius,
        Measure,
        SelectionBox
    }

    /// <summary>
    /// Circle and Ellipse are separate kinds, so the kind alone tells the two round shapes apart;
    /// Rectangle is zero and the default.
    /// </summary>
    private enum WorkspaceItemKind { Rectangle, Ellipse, Circle, Line, Polyline, Text, Image }

    /// <summary>
    /// Select is first, so the default tool value is Select; Image is the last of twelve tools, at
    /// 11.
    /// </summary>
    private enum WorkspaceTool
    {
        Select,
        Pan,
        Rectangle,
        RegularPolygon,
        Circle,
        Ellipse,
        Line,
        Text,
        Scissor,
        Nodes,
        Measure,
        Image
    }
}
