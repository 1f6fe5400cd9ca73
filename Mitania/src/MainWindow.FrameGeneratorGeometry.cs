/*
 * Turns the raw text fields and selections of a frame generator form into a checked
 * FrameGeneratorSettings record, then expands that record into WorkspaceItem shapes to cut or
 * engrave. TryReadFrameGeneratorSettings must succeed first; CreateFrameGeneratorItems then lays
 * out a grid of copies, and AddSingleFrameItems builds each copy as a profile, decorations,
 * mounting holes and text, in that order. In integrated-text mode the profile is built from WPF
 * Geometry: the frame solid is united with the text offset outlines that connect to it, flattened,
 * simplified into polygons and sorted by area so the outer contour comes first. Sizes are in the
 * millimetres the validation messages quote.
 */
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfDrawingImage = System.Windows.Media.DrawingImage;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKey = System.Windows.Input.Key;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Checks the fields in a fixed order and stops at the first failure, returning false with a
    /// user-facing message in validationError. Later checks rely on values that earlier checks
    /// accepted, so the order matters: hole geometry is only resolved once width, height, margins
    /// and radius are valid. Index arguments are clamped rather than rejected. On success, settings
    /// holds a record whose disabled features still carry neutral default values.
    /// </summary>
    private bool TryReadFrameGeneratorSettings(
        string widthText,
        string heightText,
        string innerMarginText,
        string radiusText,
        string decorativeInsetText,
        string holeDiameterText,
        string holeSlotLengthText,
        string holeInsetText,
        string labelText,
        string fontSizeText,
        string textMarginText,
        string fontFamilyName,
        bool isFontBold,
        string columnsText,
        string rowsText,
        string gapXText,
        string gapYText,
        int shapeIndex,
        int decorationStyleIndex,
        int textPositionIndex,
        FrameHoleLayout holeLayout,
        FrameHoleKind holeKind,
        bool hasInnerWindow,
        bool hasText,
        bool integrateTextOffset,
        string textOutlineOffsetText,
        string textOffsetXText,
        string textOffsetYText,
        string textRotationText,
        out FrameGeneratorSettings settings,
        out string? validationError)
    {
        // An out parameter must be assigned on every return path, so settings is filled with a
        // placeholder here. Callers must read it only when the method returns true.
        settings = default!;
        validationError = null;

        // Width and height are parsed before anything else because most later range checks are
        // expressed relative to them.
        if (!TryParsePositive(widthText, out var width) || !TryParsePositive(heightText, out var height))
        {
            validationError = "Inserisci larghezza e altezza valide.";
            return false;
        }

        // Both bounds are inclusive. A 20 × 2000 frame passes, while 19.9 × 50 fails.
        if (width < 20 || height < 20 || width > 2000 || height > 2000)
        {
            validationError = "Misure cornice fuori scala. Resta tra 20 × 20 mm e 2000 × 2000 mm.";
            return false;
        }

        // Zero is accepted for all three values at this point. Stricter limits are applied further
        // down, and only when the related feature is switched on.
        if (!TryParseNonNegative(innerMarginText, out var innerMargin) ||
            !TryParseNonNegative(radiusText, out var radius) ||
            !TryParseNonNegative(decorativeInsetText, out var decorativeInset))
        {
            validationError = "Spessore cornice, raggio e distanza decorazione non possono essere negativi.";
            return false;
        }

        // Out-of-range selections are forced into range, for example -1 becomes 0. As used below,
        // shape 0 is a rectangle, 1 rounded, 2 pill and 3 oval. Decoration 0 is none, 1 double
        // border, 2 corner ticks, 3 both and 4 corner diamonds. Text position 2 is the centre.
        shapeIndex = Math.Clamp(shapeIndex, 0, 3);
        decorationStyleIndex = Math.Clamp(decorationStyleIndex, 0, 4);
        textPositionIndex = Math.Clamp(textPositionIndex, 0, 2);
        // The radius cannot exceed half the shorter side. For a 100 × 60 frame, a radius of 45
        // becomes 30.
        radius = Math.Clamp(radius, 0, Math.Min(width, height) / 2d);

        if (hasInnerWindow)
        {
            // The window must stay at least 2 wider than a degenerate shape. For a 100 × 60 frame,
            // maxInnerMargin is 30 - 2 = 28, so the margin must lie strictly between 1 and 28.
            var maxInnerMargin = Math.Min(width, height) / 2d - 2;
            if (innerMargin <= 1 || innerMargin >= maxInnerMargin)
            {
                validationError = "Lo spessore della cornice deve lasciare una finestra interna reale.";
                return false;
            }
        }

        if (decorationStyleIndex != 0)
        {
            // The inset must exceed 0.5 and leave room on both sides. For a 100 × 60 frame, 2 ×
            // inset must be below 58, so the inset must be below 29.
            if (decorativeInset <= 0.5 || decorativeInset * 2 >= Math.Min(width, height) - 2)
            {
                validationError = "La distanza della decorazione dal bordo non è valida.";
                return false;
            }

            // Styles 2, 3 and 4 all place elements at corners, so they are refused on the oval
            // shape.
            if (shapeIndex == 3 && decorationStyleIndex is 2 or 3 or 4)
            {
                validationError = "Su una cornice ovale usa il doppio bordo: tacche e rombi angolari richiedono veri angoli.";
                return false;
            }

            // The decoration must stay at least 0.5 inside the solid band. With a margin of 8, the
            // inset must be below 7.5.
            if (hasInnerWindow && decorativeInset >= innerMargin - 0.5)
            {
                validationError = "La decorazione finirebbe nella finestra tagliata. Riduci la distanza dal bordo o aumenta lo spessore della cornice.";
                return false;
            }
        }

        // TryParsePositiveIntFrame accepts only whole numbers of 1 or more, so a zero-sized grid
        // is impossible.
        if (!TryParsePositiveIntFrame(columnsText, out var columns) || !TryParsePositiveIntFrame(rowsText, out var rows))
        {
            validationError = "Colonne e righe devono essere interi maggiori di zero.";
            return false;
        }

        if (!TryParseNonNegative(gapXText, out var gapX) || !TryParseNonNegative(gapYText, out var gapY))
        {
            validationError = "Le distanze tra le copie non possono essere negative.";
            return false;
        }

        // Each axis may have up to 40 copies and the total up to 300. A 30 × 10 grid passes, while
        // 40 × 8 = 320 is rejected.
        if (columns > 40 || rows > 40 || columns * rows > 300)
        {
            validationError = "Troppe cornici. Riduci colonne o righe.";
            return false;
        }

        // These zeros stay in the record when no mounting layout is chosen.
        var holeDiameter = 0d;
        var holeSlotLength = 0d;
        var holeInset = 0d;

        if (holeLayout != FrameHoleLayout.None)
        {
            if (!TryParsePositive(holeDiameterText, out holeDiameter) ||
                !TryParsePositive(holeInsetText, out holeInset))
            {
                validationError = "Dimensione e distanza dei fissaggi devono essere maggiori di zero.";
                return false;
            }

            // Every kind other than Circle is treated as a slot, whose length must be at least its
            // width. A circle copies its diameter into the slot length so that later code can size
            // both kinds from the same two values.
            if (holeKind != FrameHoleKind.Circle)
            {
                if (!TryParsePositive(holeSlotLengthText, out holeSlotLength) || holeSlotLength < holeDiameter)
                {
                    validationError = "La lunghezza dell'asola deve essere almeno uguale alla sua larghezza.";
                    return false;
                }
            }
            else
            {
                holeSlotLength = holeDiameter;
            }

            // For a 90 × 60 frame, the diameter must stay below 20 and the slot length below 58.5.
            if (holeDiameter >= Math.Min(width, height) / 3d || holeSlotLength >= Math.Max(width, height) * 0.65)
            {
                validationError = "I fissaggi sono troppo grandi rispetto alla cornice.";
                return false;
            }

            // At this point the text fields are not validated yet, so a preview record is built
            // with text disabled and neutral text and grid values. It is used only to resolve and
            // test the hole positions.
            var holePreview = new FrameGeneratorSettings(
                width, height, innerMargin, radius, decorativeInset, holeDiameter, holeSlotLength, holeInset, holeLayout, holeKind,
                string.Empty, 10, 7, "Segoe UI", false, 1, 1, 0, 0,
                shapeIndex, decorationStyleIndex, textPositionIndex, hasInnerWindow, false, false, 1.2, 0, 0, 0);

            // The holes are tested on a single frame placed at 0, 0.
            var holeCenters = ResolveFrameHoleCenters(holePreview, 0, 0);
            foreach (var c in holeCenters)
            {
                // Every centre is tested, and the first one that does not fit ends validation.
                if (!FrameMountingElementFits(holePreview, c))
                {
                    validationError = "Un foro/asola esce dal profilo oppure invade la finestra interna. Aumenta lo spessore cornice o modifica distanza/dimensione del fissaggio.";
                    return false;
                }
            }

            // Each unordered pair is tested once. Four holes therefore need six overlap tests.
            for (var hi = 0; hi < holeCenters.Count; hi++)
            {
                for (var hj = hi + 1; hj < holeCenters.Count; hj++)
                {
                    if (FrameMountingElementsOverlap(holePreview, holeCenters[hi], holeCenters[hj]))
                    {
                        validationError = "I fissaggi si sovrappongono. Riduci la dimensione o avvicinali maggiormente ai bordi.";
                        return false;
                    }
                }
            }
        }

        // The label is trimmed and a null label becomes empty. The trimmed value is the one
        // stored, so leading and trailing spaces never reach the engraving.
        var text = labelText?.Trim() ?? string.Empty;
        // These defaults are stored in the record when text is off, so every field always holds a
        // usable number.
        var fontSize = 10.0;
        var textMargin = 7.0;
        var outlineOffset = 1.2;
        var textOffsetX = 0.0;
        var textOffsetY = 0.0;

        var textRotationDegrees = 0.0;
        if (hasText)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                validationError = "Hai attivato il testo inciso ma il testo è vuoto.";
                return false;
            }

            // The text margin may be zero, but the font size must be positive.
            if (!TryParsePositive(fontSizeText, out fontSize) || !TryParseNonNegative(textMarginText, out textMargin))
            {
                validationError = "Altezza testo e margine testo non sono validi.";
                return false;
            }

            // For a frame 50 high, the font size may be at most 40.
            if (fontSize > height * 0.8)
            {
                validationError = "Il testo è troppo alto rispetto alla cornice.";
                return false;
            }

            // The offsets may be signed, but each must be finite and within twice the frame size.
            // A width of 100 allows an X offset from -200 to 200.
            if (!TryEvaluateNumericInput(textOffsetXText, out textOffsetX) ||
                !TryEvaluateNumericInput(textOffsetYText, out textOffsetY) ||
                !double.IsFinite(textOffsetX) || !double.IsFinite(textOffsetY) ||
                Math.Abs(textOffsetX) > width * 2 ||
                Math.Abs(textOffsetY) > height * 2)
            {
                validationError = "Gli spostamenti X/Y del testo non sono validi.";
                return false;
            }

            // The rotation is limited to ±3600 degrees (ten turns) and then reduced by
            // NormalizeFrameGeneratorSignedDegrees before it is stored.
            if (!TryEvaluateNumericInput(textRotationText, out textRotationDegrees) ||
                !double.IsFinite(textRotationDegrees) ||
                Math.Abs(textRotationDegrees) > 3600)
            {
                validationError = "La rotazione del testo non è valida.";
                return false;
            }
            textRotationDegrees = NormalizeFrameGeneratorSignedDegrees(textRotationDegrees);

            if (integrateTextOffset)
            {
                // The outline offset is checked only when text is integrated. Its cap is the
                // larger of 20 and 0.9 × font size, so a font size of 10 allows up to 20 and a
                // font size of 40 allows up to 36.
                if (!TryParsePositive(textOutlineOffsetText, out outlineOffset) ||
                    outlineOffset > Math.Max(20, fontSize * 0.9))
                {
                    validationError = "L'offset della sagoma testo non è valido. Usa un valore positivo e proporzionato alla scritta.";
                    return false;
                }
            }

            // With a cut-out window and no integrated outline, centred text would sit over the
            // hole, so that combination is refused.
            if (!integrateTextOffset && hasInnerWindow && textPositionIndex == 2)
            {
                validationError = "Con la finestra interna il testo centrale cadrebbe nel vuoto. Scegli Alto/Basso oppure attiva il testo integrato nella cornice.";
                return false;
            }

            if (!integrateTextOffset && hasInnerWindow && textPositionIndex != 2)
            {
                // The estimated text height plus twice the margin, stacked on one frame band, must
                // leave more than 4 of height. For a frame 60 high with a margin of 10, a text
                // band of 26 gives 36, which is below 56, so it fits.
                var textHeight = GetEstimatedFrameTextHeight(fontSize) + textMargin * 2;
                var maxBand = innerMargin;
                if (textHeight + maxBand >= height - 4)
                {
                    validationError = "Il testo non entra nella fascia della cornice: riduci altezza/margine testo o aumenta l'altezza della cornice.";
                    return false;
                }
            }
        }

        var frameSettings = new FrameGeneratorSettings(
            width,
            height,
            innerMargin,
            radius,
            decorativeInset,
            holeDiameter,
            holeSlotLength,
            holeInset,
            holeLayout,
            holeKind,
            text,
            fontSize,
            textMargin,
            fontFamilyName,
            isFontBold,
            columns,
            rows,
            gapX,
            gapY,
            shapeIndex,
            decorationStyleIndex,
            textPositionIndex,
            hasInnerWindow,
            hasText,
            integrateTextOffset,
            outlineOffset,
            textOffsetX,
            textOffsetY,
            textRotationDegrees);

        // This check runs on the final record, because the text bounds depend on font, offsets and
        // rotation. Each hole box is padded by 0.75 on every side before it is compared with the
        // rotated text bounds.
        if (frameSettings.HasText && frameSettings.HoleLayout != FrameHoleLayout.None)
        {
            var textBounds = GetFrameRotatedTextBounds(frameSettings, 0, 0);
            var centers = ResolveFrameHoleCenters(frameSettings, 0, 0);
            foreach (var center in centers)
            {
                var holeBounds = new Rect(
                    center.X - frameSettings.HoleWidth / 2 - 0.75,
                    center.Y - frameSettings.HoleHeight / 2 - 0.75,
                    frameSettings.HoleWidth + 1.5,
                    frameSettings.HoleHeight + 1.5);
                if (holeBounds.IntersectsWith(textBounds))
                {
                    validationError = "Testo e fissaggi si sovrappongono. Riduci il testo, sposta i fissaggi o scegli un'altra posizione del testo.";
                    return false;
                }
            }
        }

        settings = frameSettings;
        return true;
    }

    /// <summary>
    /// Uses the shared integer evaluator with a lower bound of 1 and no practical upper bound.
    /// </summary>
    private static bool TryParsePositiveIntFrame(string text, out int value)
    {
        return TryEvaluateIntegerInput(text, out value, 1, int.MaxValue);
    }

    /// <summary>
    /// Places copies row by row. Copy (column c, row r) starts at (c × (Width + GapX), r × (Height
    /// + GapY)). With a width of 100 and GapX of 5, the columns start at 0, 105 and 210.
    /// </summary>
    private List<WorkspaceItem> CreateFrameGeneratorItems(FrameGeneratorSettings settings)
    {
        var items = new List<WorkspaceItem>();

        for (var row = 0; row < settings.Rows; row++)
        {
            for (var column = 0; column < settings.Columns; column++)
            {
                var x = column * (settings.Width + settings.GapX);
                var y = row * (settings.Height + settings.GapY);

                AddSingleFrameItems(items, settings, x, y);
            }
        }

        return items;
    }

    /// <summary>
    /// Adds the items for one copy at offset x, y. In integrated-text mode, the outer and inner
    /// cuts are replaced by the outlines traced from the united geometry. Otherwise the outer shape
    /// is added, plus an inner window sized by the effective top and bottom bands. Decorations,
    /// holes and text follow in every case.
    /// </summary>
    private void AddSingleFrameItems(List<WorkspaceItem> items, FrameGeneratorSettings settings, double x, double y)
    {
        if (settings.HasText && settings.IntegrateTextOffset)
        {
            items.AddRange(CreateIntegratedFrameCutItems(settings, x, y));
        }
        else
        {
            var outer = CreateFrameShape(
                settings.ShapeIndex,
                x,
                y,
                settings.Width,
                settings.Height,
                settings.Radius,
                OperationKind.Cut,
                "Cornice esterna");
            items.Add(outer);

            GetEffectiveFrameBands(settings, out var inspectTopBand, out var inspectBottomBand);
            if (settings.HasInnerWindow)
            {
                var inner = CreateFrameInnerWindow(settings, x, y, inspectTopBand, inspectBottomBand);
                if (inner is not null)
                {
                    items.Add(inner);
                }
            }
        }

        // Style 3 matches both this branch and the next one, so it receives both the double border
        // and the corner ticks.
        if (settings.DecorationStyleIndex is 1 or 3)
        {
            AddDoubleBorderDecoration(items, settings, x, y);
        }

        if (settings.DecorationStyleIndex is 2 or 3)
        {
            AddCornerTickDecoration(items, settings, x, y);
        }

        if (settings.DecorationStyleIndex == 4)
        {
            AddCornerDiamondDecoration(items, settings, x, y);
        }

        if (settings.HoleLayout != FrameHoleLayout.None)
        {
            AddFrameMountingHoles(items, settings, x, y);
        }

        // The text item is also added in integrated mode, alongside the outline that surrounds it.
        if (settings.HasText && !string.IsNullOrWhiteSpace(settings.Text))
        {
            var text = CreateFrameText(settings, x, y);
            items.Add(text);
        }
    }

    /// <summary>
    /// The horizontal margins use InnerMargin, while the vertical margins use the given bands,
    /// which may differ. Returns null when either inner side would be 2 or less. The corner radius
    /// shrinks by the larger of the margin and the smaller band: with radius 10, margin 6 and bands
    /// 6 and 14, the inner radius is 4.
    /// </summary>
    private WorkspaceItem? CreateFrameInnerWindow(
        FrameGeneratorSettings settings,
        double x,
        double y,
        double topBand,
        double bottomBand)
    {
        var innerX = x + settings.InnerMargin;
        var innerY = y + topBand;
        var innerWidth = settings.Width - settings.InnerMargin * 2;
        var innerHeight = settings.Height - topBand - bottomBand;

        if (innerWidth <= 2 || innerHeight <= 2)
        {
            return null;
        }

        var innerRadius = Math.Max(0, settings.Radius - Math.Max(settings.InnerMargin, Math.Min(topBand, bottomBand)));
        return CreateFrameShape(settings.ShapeIndex, innerX, innerY, innerWidth, innerHeight, innerRadius, OperationKind.Cut, "Finestra interna cornice");
    }

    /// <summary>
    /// Each point list becomes a closed, filled StreamGeometry, and lists with fewer than 3 points
    /// are skipped. Freeze makes each figure immutable before it is added to the group. Under
    /// Nonzero filling, overlapping figures with the same winding fill as their union.
    /// </summary>
    private static Geometry BuildFrameGeometryFromFigures(IReadOnlyList<List<WpfPoint>> figures)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var points in figures)
        {
            if (points.Count < 3)
            {
                continue;
            }

            var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], isFilled: true, isClosed: true);
                if (points.Count > 1)
                {
                    context.PolyLineTo(points.GetRange(1, points.Count - 1), isStroked: true, isSmoothJoin: true);
                }
            }
            geometry.Freeze();
            group.Children.Add(geometry);
        }

        return group;
    }

    /// <summary>
    /// Reads only PolyLineSegment and LineSegment, the segment types a flattened path is made of;
    /// any other segment type is ignored. Points within 0.01 of the previous point are dropped.
    /// </summary>
    private static List<WpfPoint> ExtractFrameFigurePoints(PathFigure figure)
    {
        var points = new List<WpfPoint>();
        AddFramePathPoint(points, figure.StartPoint);

        foreach (var segment in figure.Segments)
        {
            switch (segment)
            {
                case PolyLineSegment polyLine:
                    foreach (var point in polyLine.Points)
                    {
                        AddFramePathPoint(points, point);
                    }
                    break;
                case LineSegment line:
                    AddFramePathPoint(points, line.Point);
                    break;
            }
        }

        // A closed figure returns implicitly to its start, so an explicit last point within 0.08
        // of the first point is removed to avoid a zero-length closing edge.
        if (points.Count > 1 && FrameDistance(points[0], points[^1]) <= 0.08)
        {
            points.RemoveAt(points.Count - 1);
        }

        return points;
    }

    /// <summary>
    /// Uses the shoelace formula. The sign shows the winding direction and the caller takes the
    /// absolute value. For the square (0,0), (1,0), (1,1), (0,1), the sum is 2 and the area is 1.
    /// </summary>
    private static double GetFramePolygonArea(IReadOnlyList<WpfPoint> points)
    {
        if (points.Count < 3)
        {
            return 0;
        }

        double twiceArea = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var p0 = points[i];
            var p1 = points[(i + 1) % points.Count];
            twiceArea += p0.X * p1.Y - p1.X * p0.Y;
        }
        return twiceArea * 0.5;
    }

    /// <summary>
    /// The 0.01 threshold drops exact and near repeats only, keeping the outline as it is.
    /// </summary>
    private static void AddFramePathPoint(List<WpfPoint> points, WpfPoint point)
    {
        if (points.Count == 0 || FrameDistance(points[^1], point) > 0.01)
        {
            points.Add(point);
        }
    }

    /// <summary>
    /// First keeps only points more than tolerance away from the last kept point. Then it treats
    /// the list as a closed ring and removes one vertex at a time where either neighbouring edge is
    /// shorter than tolerance or the turn is nearly straight. After each removal it rescans from
    /// the start, and it stops when a full scan removes nothing or fewer than 3 points remain.
    /// </summary>
    private static List<WpfPoint> SimplifyFramePathPoints(IReadOnlyList<WpfPoint> points, double tolerance)
    {
        var result = new List<WpfPoint>();
        foreach (var point in points)
        {
            if (result.Count == 0 || FrameDistance(result[^1], point) > tolerance)
            {
                result.Add(point);
            }
        }

        if (result.Count < 3)
        {
            return result;
        }

        bool removed;
        do
        {
            removed = false;
            for (var i = 0; i < result.Count && result.Count >= 3; i++)
            {
                var prev = result[(i - 1 + result.Count) % result.Count];
                var cur = result[i];
                var next = result[(i + 1) % result.Count];
                var a = cur - prev;
                var b = next - cur;
                if (a.Length < tolerance || b.Length < tolerance)
                {
                    result.RemoveAt(i);
                    removed = true;
                    break;
                }
                // cross / denom is the sine of the turn angle, and 0.003 is about 0.17 degrees.
                // For (0,0), (5,0.001), (10,0), the cross is 0.01 and the denominator about 25,
                // giving about 0.0004, so the middle point is removed. The 0.001 floor on the
                // denominator prevents division by zero.
                var cross = Math.Abs(a.X * b.Y - a.Y * b.X);
                var denom = Math.Max(0.001, a.Length * b.Length);
                if (cross / denom < 0.003)
                {
                    result.RemoveAt(i);
                    removed = true;
                    break;
                }
            }
        } while (removed);

        return result;
    }

    /// <summary>
    /// Unites the frame solid with the connected text offsets, flattens the result at 0.02, then
    /// simplifies each closed figure at 0.025. Figures left with fewer than 3 points or an area
    /// below 0.05 are discarded. All survivors become Cut items.
    /// </summary>
    private List<WorkspaceItem> CreateIntegratedFrameCutItems(
        FrameGeneratorSettings settings,
        double x,
        double y)
    {
        var frameSolid = BuildFrameSolidGeometry(settings, x, y);
        var unionGeometry = BuildConnectedFrameTextOffsetGeometry(settings, x, y, frameSolid);
        var source = unionGeometry is null ? frameSolid : Geometry.Combine(frameSolid, unionGeometry, GeometryCombineMode.Union, null, 0.02, ToleranceType.Absolute);
        var flattened = source.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
        var candidates = new List<(List<WpfPoint> Points, double Area)>();
        foreach (var figure in flattened.Figures)
        {
            if (!figure.IsClosed)
            {
                continue;
            }

            var points = SimplifyFramePathPoints(ExtractFrameFigurePoints(figure), 0.025);
            if (points.Count < 3)
            {
                continue;
            }

            var area = Math.Abs(GetFramePolygonArea(points));
            if (area < 0.05)
            {
                continue;
            }
            candidates.Add((points, area));
        }

        // Prima il profilo esterno (area maggiore), poi i contorni interni.
        candidates.Sort((a, b) => b.Area.CompareTo(a.Area));

        var items = new List<WorkspaceItem>();
        for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            // Candidates that TryCreateOffsetWorkspaceItem rejects are skipped. The name depends
            // on how many items were already accepted, so the first accepted candidate gets the
            // outer-profile name.
            if (!TryCreateOffsetWorkspaceItem(candidates[candidateIndex].Points, out var item))
            {
                continue;
            }

            item.Operation = OperationKind.Cut;
            item.Name = items.Count == 0 ? "Cornice con testo offset integrato" : "Contorno interno cornice con testo offset";
            items.Add(item);
        }

        // If no outline survives, a plain outer shape is used so the copy still has a cut profile;
        // no inner window is added in this case.
        if (items.Count == 0)
        {
            var outer = CreateFrameShape(
                settings.ShapeIndex, x, y, settings.Width, settings.Height, settings.Radius,
                OperationKind.Cut, "Cornice esterna");
            items.Add(outer);
        }

        return items;
    }

    /// <summary>
    /// Returns only the text offset outlines that reach the frame, directly or through a chain of
    /// other outlines, united into one geometry. Returns null when the text produces no polygon
    /// outline or when none of them touches frameSolid. The frame itself is left out of the result;
    /// the caller unites the two.
    /// </summary>
    private Geometry? BuildConnectedFrameTextOffsetGeometry(
        FrameGeneratorSettings settings,
        double x,
        double y,
        Geometry frameSolid)
    {
        var textItem = CreateFrameText(settings, x, y);
        var textFigures = BuildTextExternalOffsetFigures(textItem, settings.TextOutlineOffset, OffsetJoinMode.Round);
        if (textFigures.Count == 0)
        {
            return null;
        }

        var polygonTextFigures = textFigures.Where(figure => figure.Count >= 3).ToList();
        var textGeometries = polygonTextFigures.Select(figure => BuildFrameGeometryFromFigures(new[] { figure })).ToList();
        if (textGeometries.Count == 0)
        {
            return null;
        }

        // Union transitiva: parti dagli offset che toccano la cornice e
        // aggiungi in cascata quelli che toccano gli offset già inclusi.
        var included = new bool[textGeometries.Count];
        var anyContact = false;
        for (var index = 0; index < textGeometries.Count; index++)
        {
            if (FrameGeometriesTouch(frameSolid, textGeometries[index]))
            {
                included[index] = true;
                anyContact = true;
            }
        }

        if (!anyContact)
        {
            // Nessun contatto diretto: l'offset formerebbe una forma isolata.
            return null;
        }

        // Repeats passes until one adds nothing. Each pass is O(n²) touch tests, and at most n
        // passes are needed. If A touches the frame, B touches A and C touches only B, then A, B
        // and C are all included. An outline with no chain to the frame is dropped, so no floating
        // island is cut.
        bool expanded;
        do
        {
            expanded = false;
            for (var index = 0; index < textGeometries.Count; index++)
            {
                if (included[index])
                {
                    continue;
                }

                for (var otherIndex = 0; otherIndex < textGeometries.Count; otherIndex++)
                {
                    if (!included[otherIndex] || index == otherIndex)
                    {
                        continue;
                    }

                    if (FrameGeometriesTouch(textGeometries[index], textGeometries[otherIndex]))
                    {
                        included[index] = true;
                        expanded = true;
                        break;
                    }
                }
            }
        } while (expanded);

        // Unites the included outlines one at a time with the same 0.02 absolute tolerance that
        // the rest of the file uses.
        Geometry? result = null;
        for (var index = 0; index < textGeometries.Count; index++)
        {
            if (!included[index])
            {
                continue;
            }
            result = result is null ? textGeometries[index] : Geometry.Combine(result, textGeometries[index], GeometryCombineMode.Union, null, 0.02, ToleranceType.Absolute);
        }
        return result;
    }

    /// <summary>
    /// Returns true when integration is off, since there is then nothing that could float loose.
    /// Any exception raised while building the geometry is reported as not connected.
    /// </summary>
    private bool IsIntegratedFrameTextConnected(FrameGeneratorSettings settings, double x, double y)
    {
        if (!settings.HasText || !settings.IntegrateTextOffset)
        {
            return true;
        }

        try
        {
            var frameSolid = BuildFrameSolidGeometry(settings, x, y);
            return BuildConnectedFrameTextOffsetGeometry(settings, x, y, frameSolid) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Two shapes count as touching only when their intersection has a nonzero extent (width plus
    /// height of its bounds above 0.01). A failure inside Combine is treated as no contact.
    /// </summary>
    private static bool FrameGeometriesTouch(Geometry first, Geometry second)
    {
        try
        {
            var intersection = Geometry.Combine(first, second, GeometryCombineMode.Intersect, null, 0.02, ToleranceType.Absolute);
            return !intersection.IsEmpty() && !intersection.Bounds.IsEmpty && (intersection.Bounds.Width + intersection.Bounds.Height) > 0.01;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The solid band of the frame in Geometry form, used to test and unite the text outlines.
    /// Unlike CreateFrameInnerWindow, the hole here is inset by InnerMargin on all four sides, and
    /// its radius is reduced by that margin. The outer shape is returned unchanged when there is no
    /// window or the window would be 0.5 or less.
    /// </summary>
    private static Geometry BuildFrameSolidGeometry(
        FrameGeneratorSettings settings,
        double x,
        double y)
    {
        var outer = BuildFrameFilledShapeGeometry(
            settings.ShapeIndex,
            new Rect(x, y, settings.Width, settings.Height),
            settings.Radius);

        if (!settings.HasInnerWindow)
        {
            return outer;
        }

        var innerWidth = settings.Width - settings.InnerMargin * 2;
        var innerHeight = settings.Height - settings.InnerMargin * 2;
        if (innerWidth <= 0.5 || innerHeight <= 0.5)
        {
            return outer;
        }

        var innerRadius = Math.Max(0, settings.Radius - settings.InnerMargin);
        var inner = BuildFrameFilledShapeGeometry(
            settings.ShapeIndex,
            new Rect(x + settings.InnerMargin, y + settings.InnerMargin, innerWidth, innerHeight),
            innerRadius);
        return Geometry.Combine(outer, inner, GeometryCombineMode.Exclude, null, 0.02, ToleranceType.Absolute);
    }

    /// <summary>
    /// Shape 3 gives an ellipse filling the rectangle. Shape 2 gives a pill with a radius of half
    /// the shorter side. Shape 1 uses the clamped radius. Any other value gives sharp corners.
    /// </summary>
    private static Geometry BuildFrameFilledShapeGeometry(int shapeIndex, Rect rect, double radius)
    {
        if (shapeIndex == 3)
        {
            return new EllipseGeometry(rect);
        }

        var displayedCornerRadius = shapeIndex == 2
            ? Math.Min(rect.Width, rect.Height) / 2d
            : (shapeIndex == 1
                ? Math.Clamp(radius, 0, Math.Min(rect.Width, rect.Height) / 2d)
                : 0);

        return new RectangleGeometry(rect, displayedCornerRadius, displayedCornerRadius);
    }

    /// <summary>
    /// Maps the shape index to a WorkspaceItem with the same scheme as
    /// BuildFrameFilledShapeGeometry, then sets the operation and a name that overrides any default
    /// name.
    /// </summary>
    private WorkspaceItem CreateFrameShape(
        int shapeIndex,
        double x,
        double y,
        double width,
        double height,
        double radius,
        OperationKind operation,
        string name)
    {
        WorkspaceItem item;
        if (shapeIndex == 3)
        {
            item = WorkspaceItem.CreateEllipse(x, y, width, height, false);
        }
        else if (shapeIndex == 2)
        {
            var pillRadius = Math.Min(width, height) / 2d;
            item = CreateFrameRoundedPolyline(x, y, width, height, pillRadius);
        }
        else if (shapeIndex == 1)
        {
            item = CreateFrameRoundedPolyline(x, y, width, height, radius);
        }
        else
        {
            item = WorkspaceItem.CreateRectangle(x, y, width, height);
        }

        item.Operation = operation;
        item.Name = name;
        return item;
    }

    /// <summary>
    /// Clamps the radius to half the shorter side and returns a rectangle item with that corner
    /// radius. The name set here is replaced when the call comes from CreateFrameShape.
    /// </summary>
    private static WorkspaceItem CreateFrameRoundedPolyline(
        double x,
        double y,
        double width,
        double height,
        double radius)
    {
        var safeRadius = Math.Clamp(radius, 0, Math.Min(width, height) / 2d);
        var item = WorkspaceItem.CreateRectangle(x, y, width, height);
        item.RectangleCornerRadius = safeRadius;
        item.Name = safeRadius > 0.01 ? "Cornice arrotondata" : "Cornice rettangolare";
        return item;
    }

    /// <summary>
    /// Does nothing if twice the inset reaches the width or height. A rectangular frame with
    /// non-integrated top or bottom text gets separate lines with a gap for the text. Every other
    /// case gets an engraved copy of the outer shape, moved in by the inset, with the radius
    /// reduced by the inset and floored at 0.
    /// </summary>
    private void AddDoubleBorderDecoration(
        List<WorkspaceItem> items,
        FrameGeneratorSettings settings,
        double x,
        double y)
    {
        var inset = settings.DecorativeInset;
        if (inset * 2 >= settings.Width || inset * 2 >= settings.Height)
        {
            return;
        }

        if (!settings.IntegrateTextOffset &&
            settings.ShapeIndex == 0 &&
            settings.HasText &&
            !string.IsNullOrWhiteSpace(settings.Text) &&
            settings.TextPositionIndex != 2)
        {
            AddDoubleBorderDecorationSplitAroundText(items, settings, x, y, inset);
            return;
        }

        var innerBorder = CreateFrameShape(
            settings.ShapeIndex,
            x + inset,
            y + inset,
            settings.Width - inset * 2,
            settings.Height - inset * 2,
            Math.Max(0, settings.Radius - inset),
            OperationKind.Engrave,
            "Doppio bordo inciso");
        items.Add(innerBorder);
    }

    /// <summary>
    /// The gap runs from 3 left of the text bounds to 3 right of them, clamped to the border. With
    /// left 5, right 95 and text from 30 to 70, the gapped line runs 5→27 and 73→95. Position 1
    /// gaps the top line; any other position gaps the bottom line.
    /// </summary>
    private static void AddDoubleBorderDecorationSplitAroundText(
        List<WorkspaceItem> items,
        FrameGeneratorSettings settings,
        double x,
        double y,
        double inset)
    {
        var textBounds = GetFrameRotatedTextBounds(settings, x, y);
        var left = x + inset;
        var right = x + settings.Width - inset;
        var top = y + inset;
        var bottom = y + settings.Height - inset;
        var gapLeft = Math.Max(left, textBounds.Left - 3);
        var gapRight = Math.Min(right, textBounds.Right + 3);

        AddFrameLineIfVisible(items, left, top, left, bottom, "Doppio bordo inciso sinistro");
        AddFrameLineIfVisible(items, right, top, right, bottom, "Doppio bordo inciso destro");

        if (settings.TextPositionIndex == 1)
        {
            AddFrameLineIfVisible(items, left, top, gapLeft, top, "Doppio bordo inciso superiore sinistro");
            AddFrameLineIfVisible(items, gapRight, top, right, top, "Doppio bordo inciso superiore destro");
            AddFrameLineIfVisible(items, left, bottom, right, bottom, "Doppio bordo inciso inferiore");
        }
        else
        {
            AddFrameLineIfVisible(items, left, top, right, top, "Doppio bordo inciso superiore");
            AddFrameLineIfVisible(items, left, bottom, gapLeft, bottom, "Doppio bordo inciso inferiore sinistro");
            AddFrameLineIfVisible(items, gapRight, bottom, right, bottom, "Doppio bordo inciso inferiore destro");
        }
    }

    /// <summary>
    /// Lines shorter than 0.5 along both axes are skipped. This drops the zero-length piece left
    /// when the text gap reaches a border corner.
    /// </summary>
    private static void AddFrameLineIfVisible(List<WorkspaceItem> items, double x1, double y1, double x2, double y2, string name)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5)
        {
            return;
        }

        var item = WorkspaceItem.CreateLine(x1, y1, dx, dy);
        item.Operation = OperationKind.Engrave;
        item.Name = name;
        items.Add(item);
    }

    /// <summary>
    /// The tick length is 12% of the shorter side, at least 5, capped at maxLength, which is itself
    /// never below 4. For a 100 × 60 frame with inset 5, maxLength is 24 and the tick is 7.2.
    /// </summary>
    private static void AddCornerTickDecoration(
        List<WorkspaceItem> items,
        FrameGeneratorSettings settings,
        double x,
        double y)
    {
        var inset = GetEffectiveFrameCornerDecorationInset(settings);
        var maxLength = Math.Max(4, Math.Min(settings.Width, settings.Height) / 2d - inset - 1);
        var tickLength = Math.Min(Math.Max(5, Math.Min(settings.Width, settings.Height) * 0.12), maxLength);
        var left = x + inset;
        var right = x + settings.Width - inset;
        var top = y + inset;
        var bottom = y + settings.Height - inset;

        AddFrameTick(items, left, top, tickLength, toRight: true, toBottom: true);
        AddFrameTick(items, right, top, tickLength, toRight: false, toBottom: true);
        AddFrameTick(items, left, bottom, tickLength, toRight: true, toBottom: false);
        AddFrameTick(items, right, bottom, tickLength, toRight: false, toBottom: false);
    }

    /// <summary>
    /// Draws an L of two engraved lines from a corner. The two flags set the signs so that each arm
    /// points toward the inside of the frame.
    /// </summary>
    private static void AddFrameTick(
        List<WorkspaceItem> items,
        double x,
        double y,
        double length,
        bool toRight,
        bool toBottom)
    {
        var dx = toRight ? length : -length;
        var dy = toBottom ? length : -length;

        var horizontal = WorkspaceItem.CreateLine(x, y, dx, 0);
        horizontal.Operation = OperationKind.Engrave;
        horizontal.Name = "Tacca angolare orizzontale";

        var vertical = WorkspaceItem.CreateLine(x, y, 0, dy);
        vertical.Operation = OperationKind.Engrave;
        vertical.Name = "Tacca angolare verticale";

        items.Add(horizontal);
        items.Add(vertical);
    }

    /// <summary>
    /// Converts a centre and a radius into the bounding box that CreateEllipse expects. The
    /// top-left corner is the centre minus the radius and the side is twice the radius.
    /// </summary>
    private static void AddFrameHole(
        List<WorkspaceItem> items,
        double centerX,
        double centerY,
        double radius)
    {
        var hole = WorkspaceItem.CreateEllipse(
            centerX - radius,
            centerY - radius,
            radius * 2,
            radius * 2,
            true);
        hole.Operation = OperationKind.Cut;
        hole.Name = "Foro angolare cornice";
        items.Add(hole);
    }

    /// <summary>
    /// Centres are resolved for this copy's x, y offset, and one mounting element is added for each
    /// centre.
    /// </summary>
    private static void AddFrameMountingHoles(
        List<WorkspaceItem> items,
        FrameGeneratorSettings settings,
        double x,
        double y)
    {
        foreach (var center in ResolveFrameHoleCenters(settings, x, y))
        {
            AddFrameMountingElement(items, settings, center);
        }
    }
}
