/*
 * Holds the small nested data types that MainWindow uses for selection geometry, nesting layout,
 * array and duplicate commands, smart fill ordering and tag generation. Most of them only carry
 * values, but the nesting types work together: each NestingOrientation records one candidate
 * rotation with its bounds, and a PlannedSelectionMove keeps a list of these. The move picks its
 * current orientation through NestingAngleComparer, then offsets that orientation's bounds by
 * Delta to give the planned bounds. The array request classes set default values, so a new request
 * is ready to use before the user edits it.
 */
using System.IO.Ports;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using SkiaSharp.Views.Desktop;
using WpfColor = System.Windows.Media.Color;
using WpfBezierSegment = System.Windows.Media.BezierSegment;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPathFigure = System.Windows.Media.PathFigure;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSweepDirection = System.Windows.Media.SweepDirection;
using WpfSize = System.Windows.Size;
using WpfVector = System.Windows.Vector;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SkiaSharp;
using Media = System.Windows.Media;

namespace Mitania;

public partial class MainWindow : Window
{
    private readonly partial record struct SelectionQuad : IEquatable<SelectionQuad>
    {
        public WpfRect Bounds
        {
            // Returns the axis-aligned box that encloses all four corners, so it stays correct
            // when the quad is rotated or skewed. For example, corners (0,0), (10,2), (8,12) and
            // (-2,10) give minX -2, minY 0, maxX 10 and maxY 12.
            get
            {
                var minX = Math.Min(Math.Min(TopLeft.X, TopRight.X), Math.Min(BottomRight.X, BottomLeft.X));
                var minY = Math.Min(Math.Min(TopLeft.Y, TopRight.Y), Math.Min(BottomRight.Y, BottomLeft.Y));
                var maxX = Math.Max(Math.Max(TopLeft.X, TopRight.X), Math.Max(BottomRight.X, BottomLeft.X));
                var maxY = Math.Max(Math.Max(TopLeft.Y, TopRight.Y), Math.Max(BottomRight.Y, BottomLeft.Y));
                return new WpfRect(new WpfPoint(minX, minY), new WpfPoint(maxX, maxY));
            }
        }
    }

    private sealed class SelectionRotationSnapshot
    {
        /// <summary>
        /// Copies the item's X, Y and RotationDegrees when the snapshot is built. These doubles
        /// keep their starting values even if the item is moved or rotated later, while Item still
        /// points to the live object.
        /// </summary>
        public SelectionRotationSnapshot(WorkspaceItem item, WpfPoint center)
        {
            Item = item;
            X = item.X;
            Y = item.Y;
            Center = center;
            RotationDegrees = item.RotationDegrees;
        }

        public WorkspaceItem Item { get; }
        public double X { get; }
        public double Y { get; }
        public WpfPoint Center { get; }
        public double RotationDegrees { get; }
    }

    private sealed class NestingOrientation
    {
        /// <summary>
        /// The angle is normalized here, so stored deltas are in one range and the comparer sees
        /// them the same way. A null contour is allowed; the default orientation of
        /// PlannedSelectionMove uses null.
        /// </summary>
        public NestingOrientation(double rotationDeltaDegrees, WpfRect bounds, List<WpfPoint>? contourPoints)
        {
            RotationDeltaDegrees = NormalizeDegrees(rotationDeltaDegrees);
            Bounds = bounds;
            ContourPoints = contourPoints;
        }

        public double RotationDeltaDegrees { get; }
        public WpfRect Bounds { get; }
        public List<WpfPoint>? ContourPoints { get; }
    }

    private sealed class PlannedSelectionMove
    {
        public PlannedSelectionMove(
            WorkspaceItem item,
            WpfRect originalBounds,
            WpfVector delta,
            IReadOnlyList<NestingOrientation>? nestingOrientations = null)
            : this(new[] { item }, originalBounds, delta, nestingOrientations)
        {
        }

        /// <summary>
        /// Null entries and repeats are removed first, and the first remaining item becomes Item.
        /// If nothing is left, an ArgumentException is thrown, so Item is never null. When no
        /// orientations are given, or the list is empty, a single zero-degree orientation is used,
        /// built from originalBounds with no contour. This means NestingOrientations[0] always
        /// exists.
        /// </summary>
        public PlannedSelectionMove(
            IReadOnlyList<WorkspaceItem> items,
            WpfRect originalBounds,
            WpfVector delta,
            IReadOnlyList<NestingOrientation>? nestingOrientations = null)
        {
            Items = items?.Where(item => item != null).Distinct().ToList() ?? new List<WorkspaceItem>();
            Item = Items.FirstOrDefault() ?? throw new ArgumentException("Il movimento pianificato richiede almeno un oggetto.", nameof(items));
            OriginalBounds = originalBounds;
            NestingOrientations = nestingOrientations is { Count: > 0 }
                ? nestingOrientations.ToList()
                : new List<NestingOrientation> { new NestingOrientation(0, originalBounds, null) };
            Delta = delta;
        }

        public IReadOnlyList<WorkspaceItem> Items { get; }
        public WorkspaceItem Item { get; }
        public WpfRect OriginalBounds { get; }
        public IReadOnlyList<NestingOrientation> NestingOrientations { get; }
        public double RotationDeltaDegrees { get; set; }
        /// <summary>
        /// Null when no orientation matches 90 degrees within the comparer's tolerance.
        /// </summary>
        public WpfRect? QuarterTurnBounds => TryGetOrientation(90, out var orientation) && orientation is not null
            ? orientation.Bounds
            : null;

        /// <summary>
        /// The getter matches 90 using the same tolerance as the lookups. The setter only writes 90
        /// or 0, so setting false while the delta is 180 resets it to 0.
        /// </summary>
        public bool RotateQuarterTurn
        {
            get => NestingAngleComparer.Instance.Equals(RotationDeltaDegrees, 90);
            set => RotationDeltaDegrees = value ? 90 : 0;
        }

        public WpfVector Delta { get; set; }

        /// <summary>
        /// If no orientation matches RotationDeltaDegrees, this falls back to the first
        /// orientation. In that case LayoutBounds and PlannedBounds use that orientation's bounds,
        /// not the requested angle.
        /// </summary>
        public NestingOrientation CurrentOrientation =>
            TryGetOrientation(RotationDeltaDegrees, out var orientation) && orientation is not null
                ? orientation
                : NestingOrientations[0];

        public WpfRect LayoutBounds => CurrentOrientation.Bounds;
        public WpfRect PlannedBounds => OffsetRect(LayoutBounds, Delta);

        /// <summary>
        /// This is a linear search. The first candidate within the comparer's 0.01-degree tolerance
        /// wins.
        /// </summary>
        public bool TryGetOrientation(double rotationDeltaDegrees, out NestingOrientation? orientation)
        {
            orientation = NestingOrientations.FirstOrDefault(candidate =>
                NestingAngleComparer.Instance.Equals(candidate.RotationDeltaDegrees, rotationDeltaDegrees));
            return orientation is not null;
        }
    }

    private sealed class NestingAngleComparer : IEqualityComparer<double>
    {
        public static NestingAngleComparer Instance { get; } = new();
        /// <summary>
        /// Both angles are normalized, and the shorter way round the circle is used, so a raw
        /// difference near a full turn counts as close. For example, a difference of 359.992
        /// becomes 360 - 359.992 = 0.008, which passes the 0.01 test.
        /// </summary>
        public bool Equals(double x, double y)
        {
            var delta = Math.Abs(NormalizeDegrees(x) - NormalizeDegrees(y));
            delta = Math.Min(delta, 360.0 - delta);
            return delta <= 0.01;
        }

        /// <summary>
        /// A constant hash puts every value in the same bucket. Hashed collections then fall back
        /// on Equals, so angles that match within tolerance are never split across buckets.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }

    private sealed class NestingPlacedShape
    {
        public NestingPlacedShape(WpfRect bounds, List<WpfPoint> points)
        {
            Bounds = bounds;
            Points = points;
        }

        public WpfRect Bounds { get; }
        public List<WpfPoint> Points { get; }
    }

    private sealed class NestingDoubleComparer : IEqualityComparer<double>
    {
        public static readonly NestingDoubleComparer Instance = new();
        private NestingDoubleComparer() { }
        /// <summary>
        /// Two values count as equal when they are within 0.01 of each other, regardless of angle
        /// wrap-around.
        /// </summary>
        public bool Equals(double x, double y) => Math.Abs(x - y) <= 0.01;
        public int GetHashCode(double obj) => Math.Round(obj, 2).GetHashCode();
    }

    private sealed class ArrayGridRequest
    {
        /// <summary>
        /// The defaults give a single row of three copies with a 4-unit gap on each axis.
        /// </summary>
        public int Columns { get; set; } = 3;
        public int Rows { get; set; } = 1;
        public double GapX { get; set; } = 4;
        public double GapY { get; set; } = 4;
    }

    private sealed class ArrayLinearRequest
    {
        /// <summary>
        /// By default, three copies are spaced along X with a 4-unit gap, and GapY is zero.
        /// </summary>
        public int Copies { get; set; } = 3;
        public double GapX { get; set; } = 4;
        public double GapY { get; set; }
    }

    private sealed class ArrayCircularRequest
    {
        /// <summary>
        /// With the defaults, eight copies are spread over a full 360-degree span starting at -90
        /// degrees, on a radius of 40. Rotation and the guide pivot are off.
        /// </summary>
        public int Copies { get; set; } = 8;
        public double Radius { get; set; } = 40;
        public double StartAngleDegrees { get; set; } = -90;
        public double SpanAngleDegrees { get; set; } = 360;
        public bool RotateCopies { get; set; }
        public bool UseGuidePivot { get; set; }
    }

    /// <summary>
    /// Every member is required, so an object initializer must set all of them when the context is
    /// created.
    /// </summary>
    private sealed class CircularArrayGuideContext
    {
        public required WorkspaceItem GuideItem { get; init; }
        public required List<WorkspaceItem> SourceItems { get; init; }
        public required WpfRect GuideBounds { get; init; }
        public required WpfRect SourceBounds { get; init; }
        public required WpfPoint Pivot { get; init; }
        public required double SuggestedRadius { get; init; }
        public required double SuggestedStartAngleDegrees { get; init; }
    }

    private sealed class ArrayFillAreaRequest
    {
        public double GapX { get; set; } = 4;
        public double GapY { get; set; } = 4;
    }

    private sealed class DuplicateOffsetRequest
    {
        public double OffsetX { get; set; } = 10;
        public double OffsetY { get; set; }
    }

    /// <summary>
    /// Kind tells which command was last used. Each request payload is nullable and init-only, so a
    /// stored command stays fixed once it is built.
    /// </summary>
    private sealed class LastDuplicateArrayCommand
    {
        public DuplicateArrayCommandKind Kind { get; init; }
        public DuplicateOffsetRequest? DuplicateOffset { get; init; }
        public ArrayLinearRequest? Linear { get; init; }
        public ArrayCircularRequest? Circular { get; init; }
        public ArrayFillAreaRequest? FillArea { get; init; }
        public ArrayGridRequest? Grid { get; init; }
    }

    private readonly record struct DiagnosticLogCleanupResult(int DeletedFiles, long DeletedBytes);

    private readonly record struct ShapeCornerTreatment(
        WpfPoint Incoming,
        WpfPoint Outgoing,
        WpfPoint Center,
        double Radius,
        double SweepRadians,
        bool IsChamfer,
        bool IsConcave);

    private sealed class SlotSegmentDefinition
    {
        public double Start { get; init; }
        public double Length { get; init; }
    }

    private readonly struct PuzzleLineInterval
    {
        /// <summary>
        /// Start and end are put in order, so Length is never negative. For example, (5, 2) gives
        /// Start 2, End 5 and Length 3.
        /// </summary>
        public PuzzleLineInterval(double start, double end)
        {
            Start = Math.Min(start, end);
            End = Math.Max(start, end);
        }

        public double Start { get; }
        public double End { get; }
        public double Length => End - Start;
    }

    private sealed class SmartFillSegmentDescriptor
    {
        public List<WpfPoint> SourcePath { get; init; } = new();
        public WpfPoint LowPoint { get; init; }
        public WpfPoint HighPoint { get; init; }
        public double MinU { get; init; }
        public double MaxU { get; init; }
        public double Row { get; init; }
        public int SourceIndex { get; init; }
    }

    /// <summary>
    /// MinU, MaxU and Row can be changed after creation, so a band's range can be widened as
    /// segments are added to its list.
    /// </summary>
    private sealed class SmartFillRowBand
    {
        public double Row { get; set; }
        public double MinU { get; set; }
        public double MaxU { get; set; }
        public List<SmartFillSegmentDescriptor> Segments { get; } = new();
    }

    /// <summary>
    /// CreationOrder is set once at creation, while the Bands list is filled afterwards.
    /// </summary>
    private sealed class SmartFillTrack
    {
        public int CreationOrder { get; init; }
        public List<SmartFillRowBand> Bands { get; } = new();
    }

    private sealed class SmartFillOrientationGroup
    {
        public int AngleKey { get; init; }
        public int FirstSourceIndex { get; init; }
        public double AngleRadians { get; init; }
        public List<SmartFillSegmentDescriptor> Segments { get; } = new();
    }

    private sealed class SmartFillTraversalVariant
    {
        public List<List<WpfPoint>> Paths { get; init; } = new();
        public WpfPoint Start { get; init; }
        public WpfPoint End { get; init; }
    }

    private readonly partial struct TagGeneratorSettings
    {
        /// <summary>
        /// Every value is set only through this constructor and exposed through getters, so a
        /// settings value cannot change once built.
        /// </summary>
        public TagGeneratorSettings(double width, double height, double radius, string text, string secondaryText, double fontSize, double secondaryFontSize, double textLineGap, double textMargin, double textOffsetDistance, string fontFamilyName, bool isFontBold, double holeDiameter, double holeSlotLength, double holeOffset, int holeSideIndex, TagHoleLayout holeLayout, TagHoleKind holeKind, TagTextAlignment textAlignment, bool innerFrameEnabled, double innerFrameInset, int columns, int rows, double gapX, double gapY, int shapeIndex)
        {
            Width = width;
            Height = height;
            Radius = radius;
            Text = text;
            SecondaryText = secondaryText;
            FontSize = fontSize;
            SecondaryFontSize = secondaryFontSize;
            TextLineGap = textLineGap;
            TextMargin = textMargin;
            TextOffsetDistance = textOffsetDistance;
            FontFamilyName = fontFamilyName;
            IsFontBold = isFontBold;
            HoleDiameter = holeDiameter;
            HoleSlotLength = holeSlotLength;
            HoleOffset = holeOffset;
            HoleSideIndex = holeSideIndex;
            HoleLayout = holeLayout;
            HoleKind = holeKind;
            TextAlignment = textAlignment;
            InnerFrameEnabled = innerFrameEnabled;
            InnerFrameInset = innerFrameInset;
            Columns = columns;
            Rows = rows;
            GapX = gapX;
            GapY = gapY;
            ShapeIndex = shapeIndex;
        }

        public double Width { get; }
        public double Height { get; }
        public double Radius { get; }
        public string Text { get; }
        public string SecondaryText { get; }
        public double FontSize { get; }
        public double SecondaryFontSize { get; }
        public double TextLineGap { get; }
        public double TextMargin { get; }
        public double TextOffsetDistance { get; }
        public string FontFamilyName { get; }
        public bool IsFontBold { get; }
        public double HoleDiameter { get; }
        public double HoleSlotLength { get; }
        public double HoleOffset { get; }
        public int HoleSideIndex { get; }
        public TagHoleLayout HoleLayout { get; }
        public TagHoleKind HoleKind { get; }
        public TagTextAlignment TextAlignment { get; }
        public bool InnerFrameEnabled { get; }
        public double InnerFrameInset { get; }
        public int Columns { get; }
        public int Rows { get; }
        public double GapX { get; }
        public double GapY { get; }
        public int ShapeIndex { get; }

        /// <summary>
        /// Every layout except None counts as having a hole.
        /// </summary>
        public bool HasHole => HoleLayout != TagHoleLayout.None;
        /// <summary>
        /// A horizontal slot uses its slot length as the width, and every other hole kind uses the
        /// diameter. For example, a slot length of 12 with a diameter of 4 gives 12 for a
        /// horizontal slot and 4 otherwise.
        /// </summary>
        public double HoleWidth => HoleKind == TagHoleKind.HorizontalSlot ? HoleSlotLength : HoleDiameter;
    }
}
