/*
 * Draws tag-generator previews onto a WPF Canvas and provides the geometry helpers used to build
 * text-offset keychain outlines. The preview methods map model coordinates to canvas pixels as
 * origin + value * scale. DrawTagTextOffsetPreview chains these steps: it computes text bounds,
 * builds an envelope polygon, fits the glyph outlines into the bounds and then places the hole.
 * The sampling helpers turn flattened geometry and connector tabs into dense boundary point lists.
 * BuildVerticalEnvelopeFromSamples reduces such a list to a closed top/bottom profile, with gap
 * filling and smoothing. The remaining helpers simplify polylines, compute signed area, build
 * rounded rectangles and place holes by side index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Converts a hole centred on a model point into a canvas shape, with each side floored at one
    /// pixel. Example: HoleWidth 4, scale 10, center.X 20 and originX 5 give width 40 and left = 5
    /// + (20 - 2) * 10 = 185.
    /// </summary>
    private static void AddTagPreviewHole(
        Canvas canvas,
        TagGeneratorSettings settings,
        Point center,
        double scale,
        double originX,
        double originY,
        Brush stroke)
    {
        var width = Math.Max(1.0, settings.HoleWidth * scale);
        var height = Math.Max(1.0, settings.HoleHeight * scale);
        var left = originX + (center.X - settings.HoleWidth / 2.0) * scale;
        var top = originY + (center.Y - settings.HoleHeight / 2.0) * scale;

        System.Windows.Shapes.Shape hole;
        if (settings.HoleKind == TagHoleKind.Circle)
        {
            hole = new System.Windows.Shapes.Ellipse
            {
                Width = width,
                Height = height,
                Stroke = stroke,
                StrokeThickness = 1.1,
                Fill = Brushes.Transparent
            };
        }
        else
        {
            // A non-circle hole gets a corner radius of half its shorter side, so it draws as a
            // slot with fully rounded ends. A 40 by 20 hole gets radius 10.
            hole = new System.Windows.Shapes.Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = Math.Min(width, height) / 2.0,
                RadiusY = Math.Min(width, height) / 2.0,
                Stroke = stroke,
                StrokeThickness = 1.1,
                Fill = Brushes.Transparent
            };
        }

        Canvas.SetLeft(hole, left);
        Canvas.SetTop(hole, top);
        canvas.Children.Add(hole);
    }

    /// <summary>
    /// The Viewbox with Stretch.Uniform scales the text to fit the line bounds, so
    /// settings.FontSize plays no part here. The text keeps its aspect ratio and is centred inside
    /// the box.
    /// </summary>
    private static void AddTagPreviewText(
        Canvas canvas,
        TagGeneratorSettings settings,
        TagTextLayoutLine line,
        double scale,
        double originX,
        double originY,
        Brush foreground)
    {
        var textBlock = new TextBlock
        {
            Text = line.Text,
            FontFamily = ResolveFontFamily(settings.FontFamilyName),
            FontWeight = settings.IsFontBold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        var viewbox = new Viewbox
        {
            Width = Math.Max(1.0, line.Bounds.Width * scale),
            Height = Math.Max(1.0, line.Bounds.Height * scale),
            Stretch = Stretch.Uniform,
            Child = textBlock
        };
        Canvas.SetLeft(viewbox, originX + line.Bounds.Left * scale);
        Canvas.SetTop(viewbox, originY + line.Bounds.Top * scale);
        canvas.Children.Add(viewbox);
    }

    /// <summary>
    /// Builds a temporary text item to obtain the keychain envelope, draws that envelope as a
    /// translucent cut polygon, draws the glyph outlines fitted into the text bounds and, if
    /// enabled, adds the hole.
    /// </summary>
    private void DrawTagTextOffsetPreview(
        Canvas canvas,
        TagGeneratorSettings settings,
        double x,
        double y,
        double scale,
        double originX,
        double originY,
        Brush cutBrush,
        Brush engraveBrush)
    {
        var textBounds = CalculateTextOffsetKeychainTextBounds(settings, x, y);
        // With degenerate text bounds nothing at all is drawn, not even the hole.
        if (textBounds.Width <= 0.01 || textBounds.Height <= 0.01)
        {
            return;
        }

        // This item exists only as input to BuildTextOffsetKeychainEnvelope; it carries the
        // settings' font so the envelope matches the previewed text.
        var virtualText = WorkspaceItem.CreateText(textBounds.Left, textBounds.Top, settings.Text);
        virtualText.Width = textBounds.Width;
        virtualText.Height = textBounds.Height;
        virtualText.FontSize = settings.FontSize;
        virtualText.FontFamilyName = settings.FontFamilyName;
        virtualText.IsFontBold = settings.IsFontBold;

        var envelope = BuildTextOffsetKeychainEnvelope(settings, virtualText, x, y);
        // Fewer than three points enclose no area, so the envelope is skipped, but the text and
        // hole are still drawn.
        if (envelope.Count >= 3)
        {
            var previewPoints = new PointCollection();
            foreach (var point in envelope)
            {
                previewPoints.Add(new Point(originX + point.X * scale, originY + point.Y * scale));
            }

            // The fill uses a modifiable copy so the 0.22 opacity does not touch cutBrush, which
            // is also used for the stroke and the hole.
            var envelopeBrush = cutBrush.CloneCurrentValue();
            envelopeBrush.Opacity = 0.22;
            var envelopePreview = new System.Windows.Shapes.Polygon
            {
                Points = previewPoints,
                Stroke = cutBrush,
                StrokeThickness = 1.25,
                Fill = envelopeBrush
            };
            canvas.Children.Add(envelopePreview);
        }

        double pixelsPerDip;
        // If the DPI lookup throws, 1.0 is used so text shaping can still go ahead.
        try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { pixelsPerDip = 1.0; }
        var typeface = new Typeface(
            ResolveFontFamily(settings.FontFamilyName),
            FontStyles.Normal,
            settings.IsFontBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // The glyphs are shaped at a fixed em size of 100; the absolute size does not matter
        // because the geometry is rescaled below.
        var formatted = new FormattedText(
            settings.Text,
            CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            100,
            Brushes.White,
            pixelsPerDip);
        var glyphGeometry = formatted.BuildGeometry(new Point(0, 0));
        var glyphBounds = glyphGeometry.Bounds;
        // Whitespace-only text yields empty glyph bounds, and then neither the outline nor the
        // hole is drawn.
        if (glyphBounds.IsEmpty || glyphBounds.Width <= 0.01 || glyphBounds.Height <= 0.01)
        {
            return;
        }

        // Fits the glyphs uniformly into the target box and centres them. Example: glyph bounds
        // 300x100 and a 60x40 target give scaleX 0.2 and scaleY 0.4, so fitScale is 0.2. The
        // fitted size is 60x20, which is offset (40 - 20) / 2 = 10 pixels down.
        var targetX = originX + textBounds.Left * scale;
        var targetY = originY + textBounds.Top * scale;
        var targetW = Math.Max(1.0, textBounds.Width * scale);
        var targetH = Math.Max(1.0, textBounds.Height * scale);
        var scaleX = targetW / glyphBounds.Width;
        var scaleY = targetH / glyphBounds.Height;
        var fitScale = Math.Min(scaleX, scaleY);
        var fittedW = glyphBounds.Width * fitScale;
        var fittedH = glyphBounds.Height * fitScale;
        // The order matters: first move the glyph bounds to the origin, then scale, then move into
        // the target. Scaling before the first translate would also scale the glyph offset.
        var transform = new TransformGroup();
        transform.Children.Add(new TranslateTransform(-glyphBounds.Left, -glyphBounds.Top));
        transform.Children.Add(new ScaleTransform(fitScale, fitScale));
        transform.Children.Add(new TranslateTransform(targetX + (targetW - fittedW) / 2.0, targetY + (targetH - fittedH) / 2.0));

        // The transform is set on a copy of the glyph geometry.
        var scaledGlyphs = glyphGeometry.CloneCurrentValue();
        scaledGlyphs.Transform = transform;
        var textOutline = new System.Windows.Shapes.Path
        {
            Data = scaledGlyphs,
            Stroke = engraveBrush,
            StrokeThickness = 1.0,
            Fill = Brushes.Transparent
        };
        canvas.Children.Add(textOutline);

        if (settings.HasHole)
        {
            // Uses the Rect overload with the same text bounds that the preview was fitted to.
            var holeCenter = ResolveTextOffsetKeychainHoleCenter(settings, textBounds, x, y);
            AddTagPreviewHole(canvas, settings, holeCenter, scale, originX, originY, cutBrush);
        }
    }

    /// <summary>
    /// Flattens the geometry to line segments at an absolute tolerance of 0.02 and then resamples
    /// every edge at roughly the given step. All figures are concatenated into one list with no
    /// separator. A closed figure has its closing edge sampled back to its start point, so that
    /// point appears at both its start and its end. Only PolyLineSegment and LineSegment are
    /// handled; other segment kinds are skipped.
    /// </summary>
    private static List<Point> SampleGeometryBoundary(Geometry geometry, double step)
    {
        var result = new List<Point>();
        if (ReferenceEquals(geometry, Geometry.Empty) || geometry.Bounds.IsEmpty)
        {
            return result;
        }

        var flattenedGeometry = geometry.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
        foreach (var figure in flattenedGeometry.Figures)
        {
            var current = figure.StartPoint;
            result.Add(current);

            foreach (var segment in figure.Segments)
            {
                switch (segment)
                {
                    case PolyLineSegment polyLine:
                        foreach (var next in polyLine.Points)
                        {
                            AddSegmentSamples(result, current, next, step);
                            current = next;
                        }
                        break;
                    case LineSegment lineSegment:
                        AddSegmentSamples(result, current, lineSegment.Point, step);
                        current = lineSegment.Point;
                        break;
                }
            }

            if (figure.IsClosed)
            {
                AddSegmentSamples(result, current, figure.StartPoint, step);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a rounded-rectangle connector tab that bridges the text and the hole, and returns
    /// samples along its whole boundary. The tab overlaps the text by tabOverlap so that an
    /// envelope built from both sample sets joins them.
    /// </summary>
    private static List<Point> CreateTextOffsetKeychainTabSamples(
        TagGeneratorSettings settings,
        Rect textBounds,
        WorkspaceItem textItem,
        double tagX,
        double tagY,
        double step)
    {
        var result = new List<Point>();
        var gap = Math.Max(0.5, settings.TextOffsetDistance);
        var radius = settings.HoleDiameter / 2.0;
        // The hole centre comes from the item's rectangle, not from textBounds, so the tab lines
        // up with the hole only when the two agree.
        var holeCenter = ResolveTextOffsetKeychainHoleCenter(settings, textItem, tagX, tagY);
        // Example: HoleDiameter 4, gap 1 and TextMargin 5 give connectorMargin max(2.2, 2.1) =
        // 2.2. Text height 10 and Height 20 give min(8.8, 17.5) = 8.8, and max(4 + 4.4, 8.8) = 8.8
        // is the thickness. The second floor, HoleDiameter + 1.5, applies only when both earlier
        // terms are smaller.
        var connectorMargin = Math.Max(gap + 1.2, settings.TextMargin * 0.42);
        var connectorThicknessAlongSide = Math.Max(settings.HoleDiameter + connectorMargin * 2.0, Math.Min(textBounds.Height * 0.88, settings.Height - settings.TextMargin * 0.50));
        connectorThicknessAlongSide = Math.Max(settings.HoleDiameter + 1.5, connectorThicknessAlongSide);
        var tabOverlap = Math.Max(gap * 1.6, 2.0);

        Rect connectorRect;
        // Side 1 runs from the text's right edge past the hole, 2 and 3 run above and below it,
        // and any other value runs to the left. On each side the length is floored at the hole
        // diameter plus two margins.
        switch (settings.HoleSideIndex)
        {
            case 1:
                connectorRect = new Rect(
                    textBounds.Right - tabOverlap,
                    holeCenter.Y - connectorThicknessAlongSide / 2.0,
                    Math.Max(holeCenter.X + radius + connectorMargin - (textBounds.Right - tabOverlap), settings.HoleDiameter + connectorMargin * 2.0),
                    connectorThicknessAlongSide);
                break;
            case 2:
                connectorRect = new Rect(
                    holeCenter.X - connectorThicknessAlongSide / 2.0,
                    holeCenter.Y - radius - connectorMargin,
                    connectorThicknessAlongSide,
                    Math.Max(textBounds.Top + tabOverlap - (holeCenter.Y - radius - connectorMargin), settings.HoleDiameter + connectorMargin * 2.0));
                break;
            case 3:
                connectorRect = new Rect(
                    holeCenter.X - connectorThicknessAlongSide / 2.0,
                    textBounds.Bottom - tabOverlap,
                    connectorThicknessAlongSide,
                    Math.Max(holeCenter.Y + radius + connectorMargin - (textBounds.Bottom - tabOverlap), settings.HoleDiameter + connectorMargin * 2.0));
                break;
            default:
                connectorRect = new Rect(
                    holeCenter.X - radius - connectorMargin,
                    holeCenter.Y - connectorThicknessAlongSide / 2.0,
                    Math.Max(textBounds.Left + tabOverlap - (holeCenter.X - radius - connectorMargin), settings.HoleDiameter + connectorMargin * 2.0),
                    connectorThicknessAlongSide);
                break;
        }

        // The tab is clipped to the tag rectangle grown by TextMargin on every side.
        // Rect.Intersect leaves it empty when there is no overlap, and then no samples are
        // returned.
        var tagBounds = new Rect(tagX - settings.TextMargin, tagY - settings.TextMargin, settings.Width + settings.TextMargin * 2.0, settings.Height + settings.TextMargin * 2.0);
        connectorRect.Intersect(tagBounds);
        if (connectorRect.IsEmpty || connectorRect.Width < 0.5 || connectorRect.Height < 0.5)
        {
            return result;
        }

        // The corner radius is the smaller of half the tab's short side and max(gap + radius / 4,
        // 1).
        var connectorRadius = Math.Min(Math.Min(connectorRect.Width, connectorRect.Height) / 2.0, Math.Max(gap + radius * 0.25, 1.0));
        var points = CreateRoundedRectanglePoints(connectorRect.Left, connectorRect.Top, connectorRect.Width, connectorRect.Height, connectorRadius, 8);
        // Each corner is followed by samples up to the next corner, wrapping at the end, so the
        // closing edge is included.
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            result.Add(a);
            AddSegmentSamples(result, a, b, step);
        }

        return result;
    }

    /// <summary>
    /// Overload that takes the text bounds from the item's position and size.
    /// </summary>
    private static Point ResolveTextOffsetKeychainHoleCenter(TagGeneratorSettings settings, WorkspaceItem textItem, double tagX, double tagY)
    {
        return ResolveTextOffsetKeychainHoleCenter(settings, new Rect(textItem.X, textItem.Y, textItem.Width, textItem.Height), tagX, tagY);
    }

    /// <summary>
    /// Places the hole beyond the text on the chosen side, at HoleOffset + hole radius +
    /// connectorMargin from the text edge. It is clamped to stay HoleOffset inside the tag edge.
    /// Example for side 1: tagX 0, Width 50, HoleOffset 4, text right 40, radius 2 and margin 2
    /// give min(46, 48) = 46. The margin formula here, with factor 0.35 and gap + 1.0, differs from
    /// the one used for the tab.
    /// </summary>
    private static Point ResolveTextOffsetKeychainHoleCenter(TagGeneratorSettings settings, Rect textRect, double tagX, double tagY)
    {
        var holeRadius = settings.HoleDiameter / 2.0;
        var gap = Math.Max(0.5, settings.TextOffsetDistance);
        var connectorMargin = Math.Max(settings.TextMargin * 0.35, gap + 1.0);
        switch (settings.HoleSideIndex)
        {
            case 1:
                return new Point(
                    Math.Min(tagX + settings.Width - settings.HoleOffset, textRect.Right + settings.HoleOffset + holeRadius + connectorMargin),
                    textRect.Top + textRect.Height / 2.0);
            case 2:
                return new Point(
                    textRect.Left + textRect.Width / 2.0,
                    Math.Max(tagY + settings.HoleOffset, textRect.Top - settings.HoleOffset - holeRadius - connectorMargin));
            case 3:
                return new Point(
                    textRect.Left + textRect.Width / 2.0,
                    Math.Min(tagY + settings.Height - settings.HoleOffset, textRect.Bottom + settings.HoleOffset + holeRadius + connectorMargin));
            default:
                return new Point(
                    Math.Max(tagX + settings.HoleOffset, textRect.Left - settings.HoleOffset - holeRadius - connectorMargin),
                    textRect.Top + textRect.Height / 2.0);
        }
    }

    private static void AddSegmentSamples(List<Point> points, Point a, Point b, double step)
    {
        var distance = TagDistance(a, b);
        // The step is floored at 0.08 so a zero or tiny step
        // cannot produce a huge sample count. Samples start at i = 1, so point a is never added
        // here and the caller must add it. Example: distance 1.0 with step 0.3 gives ceil(3.33) =
        // 4 points at t = 0.25, 0.5, 0.75 and 1.0. A zero-length segment still adds b once.
        var steps = Math.Max(1, (int)Math.Ceiling(distance / Math.Max(0.08, step)));
        for (var i = 1; i <= steps; i++)
        {
            var t = i / (double)steps;
            points.Add(new Point(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t));
        }
    }

    /// <summary>
    /// Discards NaN and infinite points, buckets the rest into X columns of width at least 0.18,
    /// and keeps the minimum Y as the top and the maximum Y as the bottom of each column. It then
    /// fills gaps, smooths and emits the upper edge left to right followed by the lower edge right
    /// to left as one closed outline. Concavities that open up or down are lost, because each
    /// column keeps only its extremes. Fewer than three clean points are returned unchanged.
    /// </summary>
    private static List<Point> BuildVerticalEnvelopeFromSamples(List<Point> samples, double step, int smoothingPasses)
    {
        var cleanPoints = samples
            .Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y))
            .ToList();
        if (cleanPoints.Count < 3)
        {
            return cleanPoints;
        }

        var minX = cleanPoints.Min(p => p.X);
        var maxX = cleanPoints.Max(p => p.X);
        var bucketStep = Math.Max(0.18, step);
        // Example: X from 0 to 10 with a bucket step of 0.5 gives ceil(20) + 1 = 21 columns. The
        // count is never below 4.
        var bucketCount = Math.Max(4, (int)Math.Ceiling((maxX - minX) / bucketStep) + 1);
        var top = Enumerable.Repeat(double.PositiveInfinity, bucketCount).ToArray();
        var bottom = Enumerable.Repeat(double.NegativeInfinity, bucketCount).ToArray();

        foreach (var point in cleanPoints)
        {
            // Rounding sends each point to its nearest column centre, and the clamp guards the
            // ends.
            var index = Math.Clamp((int)Math.Round((point.X - minX) / bucketStep), 0, bucketCount - 1);
            top[index] = Math.Min(top[index], point.Y);
            bottom[index] = Math.Max(bottom[index], point.Y);
        }

        FillEnvelopeGaps(top, bottom);
        for (var i = 0; i < smoothingPasses; i++)
        {
            SmoothEnvelope(top, bottom);
        }

        var upper = new List<Point>();
        var lower = new List<Point>();
        for (var i = 0; i < bucketCount; i++)
        {
            // Columns can stay infinite only past the last filled one when the floor of 4 applies.
            // Example: a width of 0.3 with step 0.18 gives ceil(1.67) + 1 = 3, raised to 4, and
            // maxX lands in column 2, so column 3 stays empty and is skipped.
            if (double.IsInfinity(top[i]) || double.IsInfinity(bottom[i]))
            {
                continue;
            }
            // The outline uses column centres, not the original sample X values, so it is
            // quantised to the bucket grid.
            var x = minX + i * bucketStep;
            upper.Add(new Point(x, top[i]));
            lower.Add(new Point(x, bottom[i]));
        }

        lower.Reverse();
        var contour = new List<Point>(upper.Count + lower.Count);
        contour.AddRange(upper);
        contour.AddRange(lower);
        return contour;
    }

    /// <summary>
    /// Linearly interpolates the top and bottom of empty columns between the nearest filled columns
    /// on each side. Example: top[2] = 10 and top[5] = 16 give top[3] = 12 and top[4] = 14. Empty
    /// columns before the first or after the last filled column stay infinite.
    /// </summary>
    private static void FillEnvelopeGaps(double[] top, double[] bottom)
    {
        var previous = -1;
        for (var i = 0; i < top.Length; i++)
        {
            if (double.IsInfinity(top[i]) || double.IsInfinity(bottom[i]))
            {
                continue;
            }

            if (previous >= 0 && i - previous > 1)
            {
                var startTop = top[previous];
                var endTop = top[i];
                var startBottom = bottom[previous];
                var endBottom = bottom[i];
                var gap = i - previous;
                for (var j = previous + 1; j < i; j++)
                {
                    var t = (j - previous) / (double)gap;
                    top[j] = startTop + (endTop - startTop) * t;
                    bottom[j] = startBottom + (endBottom - startBottom) * t;
                }
            }
            previous = i;
        }
    }

    /// <summary>
    /// Applies one 1-2-1 weighted average pass, reading from copies so every column sees the values
    /// from before this pass. The end columns never change. Example: 10, 14, 10 becomes (10 + 28 +
    /// 10) / 4 = 12 in the middle.
    /// </summary>
    private static void SmoothEnvelope(double[] top, double[] bottom)
    {
        if (top.Length < 3)
        {
            return;
        }

        var oldTop = (double[])top.Clone();
        var oldBottom = (double[])bottom.Clone();
        for (var i = 1; i < top.Length - 1; i++)
        {
            if (double.IsInfinity(oldTop[i - 1]) || double.IsInfinity(oldTop[i]) || double.IsInfinity(oldTop[i + 1]))
            {
                continue;
            }
            top[i] = (oldTop[i - 1] + oldTop[i] * 2.0 + oldTop[i + 1]) / 4.0;
            bottom[i] = (oldBottom[i - 1] + oldBottom[i] * 2.0 + oldBottom[i + 1]) / 4.0;
        }
    }

    /// <summary>
    /// Drops each point that lies closer than the tolerance, floored at 0.01, to the last kept
    /// point, so a run of tiny steps collapses until the total distance reaches the tolerance. For
    /// a closed outline, a last point that coincides with the first is removed, as long as more
    /// than two points remain.
    /// </summary>
    private static List<Point> SimplifyPolyline(IReadOnlyList<Point> points, double tolerance, bool closed)
    {
        var result = new List<Point>();
        if (points.Count == 0)
        {
            return result;
        }

        var minimumDistance = Math.Max(0.01, tolerance);
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (result.Count == 0 || TagDistance(result[result.Count - 1], point) >= minimumDistance)
            {
                result.Add(point);
            }
        }

        if (closed && result.Count > 2 && TagDistance(result[0], result[result.Count - 1]) < minimumDistance)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    /// <summary>
    /// Shoelace formula, returning a signed area whose sign reflects the winding order. Example:
    /// the square (0,0), (1,0), (1,1), (0,1) sums to 0 + 1 + 1 + 0 = 2, which halves to 1.
    /// </summary>
    private static double TagPolygonArea(IReadOnlyList<Point> points)
    {
        if (points.Count < 3)
        {
            return 0.0;
        }

        var area = 0.0;
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2.0;
    }

    /// <summary>
    /// ShapeIndex 3 gives an ellipse. Index 1 gives a rectangle whose radius is clamped to half the
    /// shorter side, 2 and 4 always use half the shorter side, and any other value gives a sharp
    /// rectangle. Example: 60 by 20 with Radius 15 clamps to 10.
    /// </summary>
    private static WorkspaceItem CreateTagBorderItem(TagGeneratorSettings settings, double x, double y)
    {
        if (settings.ShapeIndex == 3)
        {
            return WorkspaceItem.CreateEllipse(x, y, settings.Width, settings.Height, circle: false);
        }

        var rectangle = WorkspaceItem.CreateRectangle(x, y, settings.Width, settings.Height);
        if (settings.ShapeIndex is 1 or 2 or 4)
        {
            rectangle.RectangleCornerRadius = settings.ShapeIndex == 1
                ? Math.Clamp(settings.Radius, 0.0, Math.Min(settings.Width, settings.Height) / 2.0)
                : Math.Min(settings.Width, settings.Height) / 2.0;
        }
        return rectangle;
    }

    /// <summary>
    /// Corner arcs are emitted from -90 to 270 degrees, starting at the top of the top-right
    /// corner; with WPF's downward Y this runs clockwise on screen. The straight edges come
    /// implicitly from joining consecutive arcs. A radius that clamps to 0.001 or less returns just
    /// the four corners.
    /// </summary>
    private static List<Point> CreateRoundedRectanglePoints(double x, double y, double width, double height, double radius, int segmentsPerCorner)
    {
        var safeRadius = Math.Clamp(radius, 0.0, Math.Min(width, height) / 2.0);
        if (safeRadius <= 0.001)
        {
            return new List<Point>
            {
                new(x, y),
                new(x + width, y),
                new(x + width, y + height),
                new(x, y + height)
            };
        }

        var points = new List<Point>();
        AddTagArcPoints(points, x + width - safeRadius, y + safeRadius, safeRadius, -90, 0, segmentsPerCorner);
        AddTagArcPoints(points, x + width - safeRadius, y + height - safeRadius, safeRadius, 0, 90, segmentsPerCorner);
        AddTagArcPoints(points, x + safeRadius, y + height - safeRadius, safeRadius, 90, 180, segmentsPerCorner);
        AddTagArcPoints(points, x + safeRadius, y + safeRadius, safeRadius, 180, 270, segmentsPerCorner);
        return points;
    }

    /// <summary>
    /// Emits steps + 1 evenly spaced points including both ends, with at least 2 segments, so 8
    /// segments give 9 points. A point within 0.01 of the previous one is skipped. This drops the
    /// shared point where two arcs meet when the radius equals half the shorter side.
    /// </summary>
    private static void AddTagArcPoints(List<Point> points, double centerX, double centerY, double radius, double startDegrees, double endDegrees, int segments)
    {
        var steps = Math.Max(2, segments);
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (double)steps;
            var angle = (startDegrees + (endDegrees - startDegrees) * t) * Math.PI / 180.0;
            var point = new Point(centerX + Math.Cos(angle) * radius, centerY + Math.Sin(angle) * radius);
            if (points.Count == 0 || TagDistance(points[points.Count - 1], point) > 0.01)
            {
                points.Add(point);
            }
        }
    }

    /// <summary>
    /// Insets the hole by HoleOffset from the chosen edge and centres it along that edge, with side
    /// 1 right, 2 top, 3 bottom and any other value left. Unlike the keychain version, only the tag
    /// rectangle is used.
    /// </summary>
    private static Point ResolveTagHoleCenter(TagGeneratorSettings settings, double x, double y)
    {
        return settings.HoleSideIndex switch
        {
            1 => new Point(x + settings.Width - settings.HoleOffset, y + settings.Height / 2.0),
            2 => new Point(x + settings.Width / 2.0, y + settings.HoleOffset),
            3 => new Point(x + settings.Width / 2.0, y + settings.Height - settings.HoleOffset),
            _ => new Point(x + settings.HoleOffset, y + settings.Height / 2.0)
        };
    }

    private static double TagDistance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
