/*
 * Declares nested types for the main window: editing options for four-way symmetry, records that
 * carry G-code arc fitting data, slider range specs, and immutable settings bundles for the frame,
 * gear and comic cloud generators. Arc candidates hold a radius that path primitives lack, and a
 * GCodeArcPlan gathers primitives and derives its arc and segment counts from them on every read.
 * The generator settings structs take every value through their constructors and expose it
 * read-only. Their label properties map numeric indices to Italian display strings, with a
 * fallback for indices not listed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaImage = System.Windows.Controls.Image;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using PolygonShape = System.Windows.Shapes.Polygon;

namespace Mitania;

public partial class MainWindow
{
    private sealed partial class FourWaySymmetryOptions
    {
        /// <summary>
        /// Every flag here defaults to true, so a new instance has all of them on until a caller
        /// clears one.
        /// </summary>
        public bool MirrorHorizontal { get; set; } = true;
        public bool MirrorVertical { get; set; } = true;
        public bool LockVerticalAxisNodes { get; set; } = true;
        public bool LockHorizontalAxisNodes { get; set; } = true;
        public bool ReplicateNodeMove { get; set; } = true;
        public bool ReplicateBezierHandles { get; set; } = true;
        public bool ReplicateNodeType { get; set; } = true;
        public bool MirrorNodeInsert { get; set; } = true;
        public bool MirrorNodeDelete { get; set; } = true;
        public bool KeepOriginalOnActivation { get; set; } = true;
        public bool ConvertMinimalNodes { get; set; } = true;
        /// <summary>
        /// Held as free text with a default of "Normale"; nothing in this type limits it to a fixed
        /// set of values.
        /// </summary>
        public string CloneToleranceMode { get; set; } = "Normale";
    }

    /// <summary>
    /// StartIndex and EndIndex bound a run of indices, and IsArc tells arcs from linear runs. As a
    /// readonly record struct it compares by value over all six fields.
    /// </summary>
    private readonly record struct GCodePathPrimitive(bool IsArc, int StartIndex, int EndIndex, Point Center, bool Clockwise, double SweepRadians);

    /// <summary>
    /// Groups the fitting limits into one immutable value. Tolerance and minimum radius are in
    /// millimetres and the sweep and tangent limits in radians, as the parameter names state; the
    /// record itself checks no ranges.
    /// </summary>
    private readonly record struct GCodeArcFitSettings(
        GCodeArcFitMode Mode,
        double ToleranceMm,
        double MinimumRadiusMm,
        double MinimumSweepRadians,
        double MaximumTangentErrorRadians,
        bool AutomaticHighSpeedRecognition,
        bool TrustedSmoothSource);

    /// <summary>
    /// Mutable holder for a fitted result: callers add primitives to the list and set the effective
    /// values, and the counts are computed from the list.
    /// </summary>
    private sealed class GCodeArcPlan
    {
        /// <summary>
        /// The list is created once and the property has no setter, so callers can change its
        /// contents but cannot replace it.
        /// </summary>
        public List<GCodePathPrimitive> Primitives { get; } = [];
        /// <summary>
        /// Recounted by a full scan of Primitives on every read, so repeated reads over a large
        /// plan each cost a pass over the list.
        /// </summary>
        public int ArcCount => Primitives.Count(primitive => primitive.IsArc);
        /// <summary>
        /// Each arc adds EndIndex - StartIndex, but at least 1. For arcs spanning 4..10 and 7..7
        /// the total is 6 + 1 = 7; an arc whose EndIndex is below its StartIndex also adds 1.
        /// Linear primitives add nothing.
        /// </summary>
        public int ReplacedLinearSegmentCount => Primitives.Where(primitive => primitive.IsArc).Sum(primitive => Math.Max(1, primitive.EndIndex - primitive.StartIndex));
        /// <summary>
        /// These three values are plain settable properties; the plan does not derive them from its
        /// primitives, so the caller must keep them consistent.
        /// </summary>
        public GCodeArcFitMode EffectiveMode { get; set; }
        public double EffectiveToleranceMm { get; set; }
        public bool AutomaticHighSpeedRecognition { get; set; }
    }

    /// <summary>
    /// Unlike GCodePathPrimitive this record carries the fitted Radius alongside the centre,
    /// direction and sweep.
    /// </summary>
    private readonly record struct GCodeArcCandidate(int StartIndex, int EndIndex, Point Center, double Radius, bool Clockwise, double SweepRadians);

    /// <summary>
    /// Describes a slider's range and step sizes. The constructor stores the values unchanged and
    /// does not check that Minimum is at most Maximum or that steps are positive.
    /// </summary>
    private readonly struct GeneratorSliderSpec
    {
        public GeneratorSliderSpec(double minimum, double maximum, double smallChange, double largeChange, bool allowSigned)
        {
            Minimum = minimum;
            Maximum = maximum;
            SmallChange = smallChange;
            LargeChange = largeChange;
            AllowSigned = allowSigned;
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public double SmallChange { get; }
        public double LargeChange { get; }
        public bool AllowSigned { get; }
    }

    private readonly partial record struct GroupDimensionLockState(bool WidthLocked, bool HeightLocked, bool AspectRatioLocked);

    /// <summary>
    /// Immutable bundle of every frame generator input. Values are fixed at construction, and only
    /// the font family name is adjusted on the way in.
    /// </summary>
    private readonly struct FrameGeneratorSettings
    {
        /// <summary>
        /// Each parameter is copied to the property of the same name; Text is stored as given,
        /// including null.
        /// </summary>
        public FrameGeneratorSettings(
            double width,
            double height,
            double innerMargin,
            double radius,
            double decorativeInset,
            double holeDiameter,
            double holeSlotLength,
            double holeInset,
            FrameHoleLayout holeLayout,
            FrameHoleKind holeKind,
            string text,
            double fontSize,
            double textMargin,
            string fontFamilyName,
            bool isFontBold,
            int columns,
            int rows,
            double gapX,
            double gapY,
            int shapeIndex,
            int decorationStyleIndex,
            int textPositionIndex,
            bool hasInnerWindow,
            bool hasText,
            bool integrateTextOffset,
            double textOutlineOffset,
            double textOffsetX,
            double textOffsetY,
            double textRotationDegrees)
        {
            Width = width;
            Height = height;
            InnerMargin = innerMargin;
            Radius = radius;
            DecorativeInset = decorativeInset;
            HoleDiameter = holeDiameter;
            HoleSlotLength = holeSlotLength;
            HoleInset = holeInset;
            HoleLayout = holeLayout;
            HoleKind = holeKind;
            Text = text;
            FontSize = fontSize;
            TextMargin = textMargin;
            // A null, empty or whitespace-only name such as "  " becomes "Segoe UI", so
            // FontFamilyName always holds visible text.
            FontFamilyName = string.IsNullOrWhiteSpace(fontFamilyName) ? "Segoe UI" : fontFamilyName;
            IsFontBold = isFontBold;
            Columns = columns;
            Rows = rows;
            GapX = gapX;
            GapY = gapY;
            ShapeIndex = shapeIndex;
            DecorationStyleIndex = decorationStyleIndex;
            TextPositionIndex = textPositionIndex;
            HasInnerWindow = hasInnerWindow;
            HasText = hasText;
            IntegrateTextOffset = integrateTextOffset;
            TextOutlineOffset = textOutlineOffset;
            TextOffsetX = textOffsetX;
            TextOffsetY = textOffsetY;
            TextRotationDegrees = textRotationDegrees;
        }

        public double Width { get; }
        public double Height { get; }
        public double InnerMargin { get; }
        public double Radius { get; }
        public double DecorativeInset { get; }
        public double HoleDiameter { get; }
        public double HoleSlotLength { get; }
        public double HoleInset { get; }
        public FrameHoleLayout HoleLayout { get; }
        public FrameHoleKind HoleKind { get; }
        /// <summary>
        /// Slot orientation decides which axis takes the slot length. With diameter 4 and slot
        /// length 10, a horizontal slot gives 10 × 4, a vertical slot 4 × 10, and any other kind 4
        /// × 4.
        /// </summary>
        public double HoleWidth => HoleKind == FrameHoleKind.HorizontalSlot ? HoleSlotLength : HoleDiameter;
        public double HoleHeight => HoleKind == FrameHoleKind.VerticalSlot ? HoleSlotLength : HoleDiameter;
        public string Text { get; }
        public double FontSize { get; }
        public double TextMargin { get; }
        public string FontFamilyName { get; }
        public bool IsFontBold { get; }
        public int Columns { get; }
        public int Rows { get; }
        public double GapX { get; }
        public double GapY { get; }
        public int ShapeIndex { get; }
        public int DecorationStyleIndex { get; }
        /// <summary>
        /// Alias for DecorationStyleIndex; both names return the same value.
        /// </summary>
        public int StyleIndex => DecorationStyleIndex;
        public int TextPositionIndex { get; }
        public bool HasInnerWindow { get; }
        public bool HasText { get; }
        public bool IntegrateTextOffset { get; }
        public double TextOutlineOffset { get; }
        public double TextOffsetX { get; }
        public double TextOffsetY { get; }
        public double TextRotationDegrees { get; }
        /// <summary>
        /// Indices 1 to 3 have their own labels; 0, negatives and anything above 3 (for example 7)
        /// all give "Rettangolare".
        /// </summary>
        public string ShapeLabel => ShapeIndex switch
        {
            1 => "Angoli arrotondati",
            2 => "Capsula",
            3 => "Ovale",
            _ => "Rettangolare"
        };
        /// <summary>
        /// Indices 1 to 4 map to decoration names; every other value, including 0, gives "Senza
        /// decorazione".
        /// </summary>
        public string DecorationLabel => DecorationStyleIndex switch
        {
            1 => "Doppio bordo inciso",
            2 => "Tacche angolari",
            3 => "Doppio bordo + tacche",
            4 => "Rombi angolari",
            _ => "Senza decorazione"
        };
        /// <summary>
        /// Same string as DecorationLabel, matching the StyleIndex alias.
        /// </summary>
        public string StyleLabel => DecorationLabel;
    }

    /// <summary>
    /// Immutable bundle of gear generator inputs. The constructor copies every argument as is, with
    /// no clamping of counts or diameters, so any range limits must come from the caller.
    /// </summary>
    private readonly struct GearGeneratorSettings
    {
        public GearGeneratorSettings(
            int teeth,
            double outerDiameter,
            double rootDiameter,
            double toothTipPercent,
            bool hasBore,
            double boreDiameter,
            bool hasBoltHoles,
            int boltHoleCount,
            double boltCircleDiameter,
            double boltHoleDiameter,
            int columns,
            int rows,
            double gapX,
            double gapY)
        {
            Teeth = teeth;
            OuterDiameter = outerDiameter;
            RootDiameter = rootDiameter;
            ToothTipPercent = toothTipPercent;
            HasBore = hasBore;
            BoreDiameter = boreDiameter;
            HasBoltHoles = hasBoltHoles;
            BoltHoleCount = boltHoleCount;
            BoltCircleDiameter = boltCircleDiameter;
            BoltHoleDiameter = boltHoleDiameter;
            Columns = columns;
            Rows = rows;
            GapX = gapX;
            GapY = gapY;
        }

        public int Teeth { get; }
        public double OuterDiameter { get; }
        public double RootDiameter { get; }
        public double ToothTipPercent { get; }
        public bool HasBore { get; }
        public double BoreDiameter { get; }
        public bool HasBoltHoles { get; }
        public int BoltHoleCount { get; }
        public double BoltCircleDiameter { get; }
        public double BoltHoleDiameter { get; }
        public int Columns { get; }
        public int Rows { get; }
        public double GapX { get; }
        public double GapY { get; }
    }

    /// <summary>
    /// Immutable bundle of comic cloud inputs, copied unchanged from the constructor arguments.
    /// </summary>
    private readonly struct ComicCloudGeneratorSettings
    {
        public ComicCloudGeneratorSettings(
            double width,
            double height,
            int lobes,
            double puffiness,
            int styleIndex,
            int tailIndex,
            double tailLength,
            double tailPosition,
            double tailOpening,
            double tailCurve,
            int columns,
            int rows,
            double gapX,
            double gapY)
        {
            Width = width;
            Height = height;
            Lobes = lobes;
            Puffiness = puffiness;
            StyleIndex = styleIndex;
            TailIndex = tailIndex;
            TailLength = tailLength;
            TailPosition = tailPosition;
            TailOpening = tailOpening;
            TailCurve = tailCurve;
            Columns = columns;
            Rows = rows;
            GapX = gapX;
            GapY = gapY;
        }

        public double Width { get; }
        public double Height { get; }
        public int Lobes { get; }
        public double Puffiness { get; }
        public int StyleIndex { get; }
        public int TailIndex { get; }
        public double TailLength { get; }
        public double TailPosition { get; }
        public double TailOpening { get; }
        public double TailCurve { get; }
        public int Columns { get; }
        public int Rows { get; }
        public double GapX { get; }
        public double GapY { get; }

        /// <summary>
        /// Indices 1 to 3 name a tail side; 0 and any unlisted value give "Nessuna".
        /// </summary>
        public string TailLabel => TailIndex switch
        {
            1 => "Basso",
            2 => "Sinistra",
            3 => "Destra",
            _ => "Nessuna"
        };

        /// <summary>
        /// Unlike the other label switches, the fallback here is not index 0: 0 gives "Morbida", 2
        /// gives "Marcata", and 1 or any other value, such as 5, gives "Classica".
        /// </summary>
        public string StyleLabel => StyleIndex switch
        {
            0 => "Morbida",
            2 => "Marcata",
            _ => "Classica"
        };
    }
}
