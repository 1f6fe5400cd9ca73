/*
 * Plain nested data types that MainWindow uses to carry settings and intermediate results between
 * its operations: pyramid generator settings, deferred raster CAM paths and their cache entries,
 * raster engraving options and image buffers, scanning-offset values and test layouts,
 * scissor-trim lookups, and resize snapshots. Almost all of them only hold values, and the few
 * computed members derive from stored fields. The resize snapshots copy an item's geometry into
 * absolute coordinates when they are built. Later changes to the item therefore do not alter the
 * captured state.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using ColorConverter = System.Windows.Media.ColorConverter;
using MediaPathFigure = System.Windows.Media.PathFigure;
using MediaPathGeometry = System.Windows.Media.PathGeometry;
using MediaSize = System.Windows.Size;
using OpenCvSharp;

namespace Mitania;

public partial class MainWindow : Window
{
    private readonly partial struct PyramidGeneratorSettings
    {
        public double BaseSide { get; }
        public double PyramidHeight { get; }
        public double TopSide { get; }
        public double Thickness { get; }
        public double Kerf { get; }
        public double Tolerance { get; }
        public int SideTabCount { get; }
        public double SideTabWidth { get; }
        public double Gap { get; }
        public bool IsFlatTop { get; }
        public bool IncludeBase { get; }
        public bool IncludeTopCap { get; }
        public bool IncludeBaseHole { get; }
        public double BaseHoleDiameter { get; }
        public bool IncludeTopHole { get; }
        public double TopHoleDiameter { get; }
        /// <summary>
        /// Slant height of one trapezoidal side face, from the vertical height and half the
        /// difference between base and top sides. Example: BaseSide 100, TopSide 40 and
        /// PyramidHeight 40 give a half-difference of 30, so the result is sqrt(1600 + 900) = 50.
        /// </summary>
        public double FaceHeight => Math.Sqrt((PyramidHeight * PyramidHeight) + Math.Pow((BaseSide - TopSide) * 0.5, 2.0));
    }
    /// <summary>
    /// Carries a single canvas polyline together with an optional whole-path power percentage and a
    /// separate list of per-segment power percentages.
    /// </summary>
    private sealed record DeferredRasterCamPath(
        List<Point> CanvasPath,
        double? PowerPercentOverride,
        List<double> SegmentPowerPercentOverrides);
    /// <summary>
    /// Key and the Paths reference are init-only, while LastAccessUtc has a setter, so only the
    /// timestamp can be reassigned after construction. LastAccessUtc starts at the moment the entry
    /// is created, in UTC.
    /// </summary>
    private sealed class DeferredRasterCamCacheEntry
    {
        public string Key { get; init; } = string.Empty;
        public DateTime LastAccessUtc { get; set; } = DateTime.UtcNow;
        public List<DeferredRasterCamPath> Paths { get; init; } = new();
    }

    /// <summary>
    /// Mode, Direction and PreviewMode are free strings rather than enums, and their defaults are
    /// literal text. Any code comparing them has to match that text exactly.
    /// </summary>
    private sealed class RasterEngraveOptions
    {
        public string Mode { get; set; } = "Soglia B/N";
        public string Direction { get; set; } = "Orizzontale";
        public double Brightness { get; set; }
        public double Contrast { get; set; } = 1.0;
        public double Gamma { get; set; } = 1.0;
        public double EnhanceRadius { get; set; }
        public double EnhanceAmount { get; set; }
        public double CellsPerInch { get; set; } = 50.0;
        public double DitherAngleDegrees { get; set; } = 22.5;
        public int Threshold { get; set; } = 150;
        public double Lpi { get; set; } = 80;
        public bool Invert { get; set; }
        public int MaxRuns { get; set; } = 3500;
        public bool KeepOriginalImage { get; set; } = true;
        public bool CleanupRuns { get; set; } = true;
        public bool SourceAlreadyProcessed { get; set; }
        public bool DirectImage { get; set; }
        public double MergeGapMm { get; set; } = 0.12;
        public double MinSegmentMm { get; set; } = 0.08;
        /// <summary>
        /// The defaults keep the minimum power (2) below the maximum (30), but the setters do not
        /// enforce that order.
        /// </summary>
        public double MinPowerPercent { get; set; } = 2.0;
        public double MaxPowerPercent { get; set; } = 30.0;
        public int ToneLevels { get; set; } = 16;
        public double WhiteSkipPercent { get; set; } = 7.0;
        public string PreviewMode { get; set; } = "Simulazione immagine";
    }

    /// <summary>
    /// Nothing ties the length of Gray to Width times Height. Record-struct equality compares the
    /// array by reference, so two instances holding equal pixel bytes in different arrays are not
    /// equal.
    /// </summary>
    private readonly record struct RasterEngraveImageData(int Width, int Height, byte[] Gray);

    private readonly record struct RasterDitherTap(int Dx, int Dy, double Weight);

    private sealed class ReleaseHistoryManifestPointer
    {
        /// <summary>
        /// System.Text.Json maps this property to the JSON key "historyUrl". If the key is missing,
        /// the empty-string default remains.
        /// </summary>
        [JsonPropertyName("historyUrl")]
        public string HistoryUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cells are kept as raw text, so unparsed or invalid input survives here until something
    /// converts it.
    /// </summary>
    private sealed class ScanningOffsetEditorRow
    {
        public string Speed { get; set; } = string.Empty;
        public string LineShift { get; set; } = string.Empty;
        public string InitialOffset { get; set; } = string.Empty;
    }

    private readonly struct ScanningOffsetValues
    {
        public ScanningOffsetValues(double lineShiftMm, double initialOffsetMm)
        {
            LineShiftMm = lineShiftMm;
            InitialOffsetMm = initialOffsetMm;
        }

        public double LineShiftMm { get; }
        public double InitialOffsetMm { get; }
        /// <summary>
        /// Both components use a 1e-6 tolerance. For example, 0.0000005 and -0.0000008 count as
        /// zero, but 0.00001 does not.
        /// </summary>
        public bool IsZero => Math.Abs(LineShiftMm) <= 0.000001 && Math.Abs(InitialOffsetMm) <= 0.000001;
    }

    /// <summary>
    /// Has the same shape as ScanningOffsetValues but is a distinct type, so the two cannot be
    /// passed for each other without an explicit conversion.
    /// </summary>
    private readonly struct AppliedScanningOffset
    {
        public AppliedScanningOffset(double lineShiftMm, double initialOffsetMm)
        {
            LineShiftMm = lineShiftMm;
            InitialOffsetMm = initialOffsetMm;
        }

        public double LineShiftMm { get; }
        public double InitialOffsetMm { get; }
        public bool IsZero => Math.Abs(LineShiftMm) <= 0.000001 && Math.Abs(InitialOffsetMm) <= 0.000001;
    }

    /// <summary>
    /// Holds the ids of three layers as init-only strings that default to empty.
    /// </summary>
    private sealed class LaserScanningOffsetTestLayerSet
    {
        public string RawLayerId { get; init; } = string.Empty;
        public string CorrectedLayerId { get; init; } = string.Empty;
        public string LabelLayerId { get; init; } = string.Empty;
    }

    /// <summary>
    /// All measurements are init-only, so a layout is fixed once it has been constructed.
    /// </summary>
    private sealed class ScanningOffsetTestLayout
    {
        public double TotalWidth { get; init; }
        public double TotalHeight { get; init; }
        public double Margin { get; init; }
        public double LabelWidth { get; init; }
        public double HeaderHeight { get; init; }
        public double ColumnGap { get; init; }
        public double RowGap { get; init; }
        public double RawX { get; init; }
        public double CorrectedX { get; init; }
        public double FirstRowY { get; init; }
    }

    /// <summary>
    /// Every member is required, so an object initializer that omits any of the four does not
    /// compile.
    /// </summary>
    private sealed class ScissorTrimPathRef
    {
        public required WorkspaceItem Item { get; init; }
        public required int PathIndex { get; init; }
        public required List<Point> Points { get; init; }
        public required bool Closed { get; init; }
    }

    /// <summary>
    /// Besides the path pieces, this records a hover distance and the start and end distances of
    /// the trim along the source path.
    /// </summary>
    private sealed class ScissorTrimResolution
    {
        public required WorkspaceItem Item { get; init; }
        public required int PathIndex { get; init; }
        public required List<Point> SourcePath { get; init; }
        public required bool SourceClosed { get; init; }
        public required List<List<Point>> PreviewPaths { get; init; }
        public required List<List<Point>> KeptPaths { get; init; }
        public required List<Point> RemovedPath { get; init; }
        public required bool RemoveWholeItem { get; init; }
        public required double HoverDistanceAlongPath { get; init; }
        public required double TrimStartDistance { get; init; }
        public required double TrimEndDistance { get; init; }
    }

    /// <summary>
    /// Pairs an intersection point with its distance along the source path.
    /// </summary>
    private readonly record struct ScissorTrimIntersection(double DistanceAlongSource, Point Point);

    private sealed class CompoundResizeSnapshot
    {
        public CompoundResizeSnapshot(WorkspaceItem item)
        {
            Item = item;
            // ToList builds a new list, so later edits to the item's point list do not reach the
            // snapshot.
            AbsolutePoints = GetAbsolutePolylinePoints(item).Select(point => new Point(point.X, point.Y)).ToList();
            // Bezier segments are cloned individually, and only when the item has any. Otherwise
            // the list is empty rather than null.
            AbsoluteBezierSegments = item.BezierSegments.Count > 0
                ? GetAbsoluteBezierSegments(item).Select(segment => segment.Clone()).ToList()
                : new List<BezierPathSegment>();
            BezierNodeModes = item.BezierNodeModes.ToList();
            // Trace points are stored relative to the item and converted here by adding item.X and
            // item.Y. For example, an item at (10, 20) with a trace point (3, 4) gives (13, 24).
            AbsoluteTraceSourcePoints = item.TraceSourcePolylinePoints
                .Select(point => new Point(item.X + point.X, item.Y + point.Y))
                .ToList();
            IsClosed = item.IsClosedPolyline;
        }

        public WorkspaceItem Item { get; }
        public List<Point> AbsolutePoints { get; }
        public List<BezierPathSegment> AbsoluteBezierSegments { get; }
        public List<BezierNodeMode> BezierNodeModes { get; }
        public List<Point> AbsoluteTraceSourcePoints { get; }
        public bool IsClosed { get; }
    }

    private sealed class SelectionResizeSnapshot
    {
        /// <summary>
        /// Scalar fields are always captured. When captureGeometry is false, every geometry list is
        /// left empty instead.
        /// </summary>
        public SelectionResizeSnapshot(WorkspaceItem item, bool captureGeometry = true)
        {
            Item = item;
            X = item.X;
            Y = item.Y;
            Width = item.Width;
            Height = item.Height;
            TextCurveAmount = item.TextCurveAmount;
            TextCurveCenterOffset = item.TextCurveCenterOffset;
            // A null TextWaveNodeOffsets becomes an empty list, so the property is never null.
            TextWaveNodeOffsets = item.TextWaveNodeOffsets?.ToList() ?? new List<double>();
            IsClosedPolyline = item.IsClosedPolyline;
            // Polyline points, Bezier segments and trace points are captured only for Polyline
            // items.
            AbsolutePolylinePoints = captureGeometry && item.Kind == WorkspaceItemKind.Polyline
                ? GetAbsolutePolylinePoints(item).Select(point => new Point(point.X, point.Y)).ToList()
                : new List<Point>();
            AbsoluteBezierSegments = captureGeometry && item.Kind == WorkspaceItemKind.Polyline && item.BezierSegments.Count > 0
                ? GetAbsoluteBezierSegments(item).Select(segment => segment.Clone()).ToList()
                : new List<BezierPathSegment>();
            // Unlike the other geometry lists, node modes are copied for any item kind whenever
            // captureGeometry is true.
            BezierNodeModes = captureGeometry ? item.BezierNodeModes.ToList() : new List<BezierNodeMode>();
            AbsoluteTraceSourcePoints = captureGeometry && item.Kind == WorkspaceItemKind.Polyline
                ? item.TraceSourcePolylinePoints
                    .Select(point => new Point(item.X + point.X, item.Y + point.Y))
                    .ToList()
                : new List<Point>();
        }

        public WorkspaceItem Item { get; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double TextCurveAmount { get; }
        public double TextCurveCenterOffset { get; }
        public List<double> TextWaveNodeOffsets { get; }
        public bool IsClosedPolyline { get; }
        public List<Point> AbsolutePolylinePoints { get; }
        public List<BezierPathSegment> AbsoluteBezierSegments { get; }
        public List<BezierNodeMode> BezierNodeModes { get; }
        public List<Point> AbsoluteTraceSourcePoints { get; }
    }

    private readonly partial record struct SelectionQuad(Point TopLeft, Point TopRight, Point BottomRight, Point BottomLeft)
    {
        /// <summary>
        /// This is the average of the four corners. For the corners (0,0), (4,0), (4,2) and (0,2)
        /// it gives (2,1).
        /// </summary>
        public Point Center => new(
            (TopLeft.X + TopRight.X + BottomRight.X + BottomLeft.X) / 4.0,
            (TopLeft.Y + TopRight.Y + BottomRight.Y + BottomLeft.Y) / 4.0);
        /// <summary>
        /// Each edge center combines the two corners that share that edge.
        /// </summary>
        public Point TopCenter => SelectionMidpoint(TopLeft, TopRight);
        public Point RightCenter => SelectionMidpoint(TopRight, BottomRight);
        public Point BottomCenter => SelectionMidpoint(BottomLeft, BottomRight);
        public Point LeftCenter => SelectionMidpoint(TopLeft, BottomLeft);
    }
}
