/*
 * Builds WPF geometry for workspace text items, either laid out straight or bent along a circular
 * arc and/or a node-driven wave, and supplies the snap points that CAD snapping uses for workspace
 * items. For curved text, prepared glyphs are placed in a linear layout and fitted to the
 * available box. Each glyph is then moved rigidly so that its centre-baseline point lands on the
 * curved path, rotated to the local tangent, and its outline is never bent. The natural-bounds
 * helpers build unscaled source geometry with spacing applied, and the callers use it to derive
 * scale factors and to resize text boxes. The polyline helpers convert between item-relative and
 * absolute points. The snap helpers return node, endpoint, centre and anchor points, mirrored and
 * rotated around the item's rotation centre, together with a label and a numeric priority for each
 * snap kind.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using SkiaMatrix = SkiaSharp.SKMatrix;
using SkiaBlendMode = SkiaSharp.SKBlendMode;
using SkiaCanvas = SkiaSharp.SKCanvas;
using SkiaClipOperation = SkiaSharp.SKClipOperation;
using SkiaMaskFilter = SkiaSharp.SKMaskFilter;
using SkiaPaint = SkiaSharp.SKPaint;
using SkiaPaintStyle = SkiaSharp.SKPaintStyle;
using SkiaPath = SkiaSharp.SKPath;
using SkiaStrokeCap = SkiaSharp.SKStrokeCap;
using SkiaStrokeJoin = SkiaSharp.SKStrokeJoin;
using SkiaTextAlign = SkiaSharp.SKTextAlign;
using SkiaSurface = SkiaSharp.SKSurface;
using Mitania.Localization;
using UserControl = System.Windows.Controls.UserControl;
namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Produces the glyph outlines in box coordinates. Each glyph is laid out by line and element
    /// index, the union of the glyph bounds is fitted into availableWidth × availableHeight, and
    /// one of two branches places the glyphs. Without a curve or wave, every glyph is only
    /// translated and scaled. Otherwise, every glyph's centre-baseline point is projected onto the
    /// arc or wave and the glyph is rotated to the path tangent. When materializeCurves is set, the
    /// resulting group is passed through CreateMaterializedCurvePathGeometry before it is returned.
    /// </summary>
    private System.Windows.Media.Geometry BuildNonDeformingCurvedTextGeometry(
        string text,
        System.Windows.Media.Typeface typeface,
        double fontSize,
        double pixelsPerDip,
        double horizontalSpacing,
        double verticalSpacing,
        double availableWidth,
        double availableHeight,
        double curveAmountMm,
        double curveCenterOffsetMm,
        bool waveEnabled,
        IReadOnlyList<double> waveNodeOffsets,
        double padding,
        bool preserveFontShape,
        bool materializeCurves)
    {
        // Flooring the step at 1 stops a negative vertical spacing from stacking or inverting
        // lines; fontSize 10 with verticalSpacing -12 gives a step of 1, not -2.
        var lineStep = Math.Max(1.0, fontSize + verticalSpacing);
        var preparedGlyphs = GetOrCreateCurvedTextGlyphPreparation(
            text,
            typeface,
            fontSize,
            pixelsPerDip);

        var positionedGlyphs = new List<(System.Windows.Media.Geometry Geometry, double X, double Y, double Center, double Baseline)>();
        var sourceBounds = Rect.Empty;
        foreach (var preparedGlyph in preparedGlyphs.Glyphs)
        {
            // Horizontal spacing accumulates once per element before this glyph: element 3 with
            // spacing 0.5 is shifted right by 1.5 from its natural position.
            var x = preparedGlyph.NaturalStartX
                    + (preparedGlyph.ElementIndex * horizontalSpacing);
            var y = preparedGlyph.LineIndex * lineStep;
            // The mid-advance point and the absolute baseline are what later get mapped onto the
            // curve, so each glyph pivots around its own centre on the baseline.
            var center = x + (preparedGlyph.Advance * 0.5);
            var baseline = y + preparedGlyph.Baseline;

            var localBounds = preparedGlyph.Geometry.Bounds;
            var worldBounds = new Rect(
                localBounds.X + x,
                localBounds.Y + y,
                localBounds.Width,
                localBounds.Height);

            // The first glyph seeds the bounds, and later glyphs widen them, so sourceBounds
            // covers every glyph outline in layout coordinates.
            if (sourceBounds.IsEmpty)
            {
                sourceBounds = worldBounds;
            }
            else
            {
                sourceBounds.Union(worldBounds);
            }

            positionedGlyphs.Add((preparedGlyph.Geometry, x, y, center, baseline));
        }

        // When there are no glyphs or the bounds are degenerate, an empty path is returned before
        // the divisions by width and height below.
        if (sourceBounds.IsEmpty
            || sourceBounds.Width <= double.Epsilon
            || sourceBounds.Height <= double.Epsilon
            || positionedGlyphs.Count == 0)
        {
            return new System.Windows.Media.PathGeometry
            {
                FillRule = System.Windows.Media.FillRule.Nonzero
            };
        }

        // The box is fitted independently on each axis: bounds of 50×10 with 100×10 available give
        // scaleX 2 and scaleY 1.
        var scaleX = availableWidth / sourceBounds.Width;
        var scaleY = availableHeight / sourceBounds.Height;
        // With preserveFontShape, a single height-driven factor replaces both axes, so the same
        // 50×10 bounds in a 100×10 box keep scale 1 and end up 50 wide.
        if (preserveFontShape)
        {
            // Preserve the original font's anisotropy: fit to the height, not the
            // independent X/Y bounding-box ratios.
            var uniformScale = availableHeight / sourceBounds.Height;
            if (double.IsFinite(uniformScale) && uniformScale > 0.001)
            {
                scaleX = uniformScale;
                scaleY = uniformScale;
            }
        }
        // Non-finite or near-zero factors, for example from a zero or infinite available size,
        // fall back to 1 so the transforms stay usable.
        if (!double.IsFinite(scaleX) || scaleX <= 0.001)
        {
            scaleX = 1.0;
        }
        if (!double.IsFinite(scaleY) || scaleY <= 0.001)
        {
            scaleY = 1.0;
        }

        // visualWidth is the fitted text width. The curve centre is the middle of that span plus
        // curveCenterOffsetMm, and padding shifts the whole span to the right.
        var visualWidth = Math.Max(0.001, sourceBounds.Width * scaleX);
        var curveCenterX = padding + visualWidth * 0.5 + curveCenterOffsetMm;
        var visualLeft = padding;
        var visualRight = padding + visualWidth;
        var hasCurve = Math.Abs(curveAmountMm) > 0.001;
        // A wave is applied only with at least two node offsets, at least one of which is larger
        // than 0.001 in magnitude.
        var hasWave = waveEnabled
                      && waveNodeOffsets is not null
                      && waveNodeOffsets.Count >= 2
                      && waveNodeOffsets.Any(offset => Math.Abs(offset) > 0.001);

        // The straight path uses the same transform chain as the curved one, minus the final
        // rotation: layout position, move the bounds origin to zero, scale, then add padding.
        if (!hasCurve && !hasWave)
        {
            var linearGeometry = new System.Windows.Media.GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.Nonzero
            };

            foreach (var positioned in positionedGlyphs)
            {
                // The prepared geometry is cloned so that the transform is set on a copy and not
                // on the prepared glyph itself.
                var transformedGlyph = positioned.Geometry.CloneCurrentValue();
                var glyphTransform = new System.Windows.Media.TransformGroup();
                glyphTransform.Children.Add(
                    new System.Windows.Media.TranslateTransform(positioned.X, positioned.Y));
                glyphTransform.Children.Add(
                    new System.Windows.Media.TranslateTransform(-sourceBounds.Left, -sourceBounds.Top));
                glyphTransform.Children.Add(
                    new System.Windows.Media.ScaleTransform(scaleX, scaleY));
                glyphTransform.Children.Add(
                    new System.Windows.Media.TranslateTransform(padding, padding));
                transformedGlyph.Transform = glyphTransform;
                linearGeometry.Children.Add(transformedGlyph);
            }

            if (!materializeCurves)
            {
                return linearGeometry;
            }

            var materializedLinearGeometry = CreateMaterializedCurvePathGeometry(linearGeometry);
            materializedLinearGeometry.FillRule = System.Windows.Media.FillRule.Nonzero;
            return materializedLinearGeometry;
        }

        // The radius is chosen so that an arc of sweepAngle radians is exactly visualWidth long: a
        // width of 100 with a 1 rad sweep gives radius 100. Without a curve the radius is infinite
        // and unused.
        var sweepAngle = hasCurve
            ? GetTextCurveSweepRadians(curveAmountMm, availableHeight)
            : 0.0;
        var curveSign = hasCurve ? Math.Sign(curveAmountMm) : 0.0;
        var radius = hasCurve
            ? Math.Max(0.0001, visualWidth / Math.Max(0.000001, sweepAngle))
            : double.PositiveInfinity;

        // Arc-length mapping: the angle equals the horizontal distance from the curve centre
        // divided by the radius, so 50 units right of the centre at radius 100 is 0.5 rad.
        double angleAtVisualX(double visualX) =>
            hasCurve ? (visualX - curveCenterX) / radius : 0.0;

        var leftAngle = angleAtVisualX(visualLeft);
        var rightAngle = angleAtVisualX(visualRight);
        // The larger end angle becomes the reference, and subtracting its cosine keeps that end on
        // the baseline. With r=100 and a reference of 0.5 rad, the point under the curve centre
        // moves by curveSign × 100 × (1 − 0.8776) ≈ 12.2.
        var referenceCenterAngle = hasCurve
            ? Math.Max(Math.Abs(leftAngle), Math.Abs(rightAngle))
            : 0.0;
        var referenceCosine = hasCurve ? Math.Cos(referenceCenterAngle) : 1.0;
        // The sampling density for arc-length measurement along the wave is at least 192 samples,
        // or 32 per node: 10 nodes give 320 samples.
        var pathSampleCount = hasWave
            ? Math.Max(192, (waveNodeOffsets?.Count ?? 0) * 32)
            : 0;
        var pathParameters = new List<double>(pathSampleCount + 1);
        var cumulativeLengths = new List<double>(pathSampleCount + 1);
        var totalPathLength = 0.0;

        // Maps a parameter in [0,1] across the visual span to a path point at the given baseline.
        // The point lies on the arc when there is a curve, and is then displaced along the arc
        // normal (-sin, cos) of normalAngle by the interpolated wave offset.
        Point EvaluateBaselinePoint(double normalizedPosition, double baselineY)
        {
            var normalized = Math.Clamp(normalizedPosition, 0.0, 1.0);
            var visualX = visualLeft + visualWidth * normalized;

            double x;
            double y;
            double normalAngle;
            if (hasCurve)
            {
                var angle = angleAtVisualX(visualX);
                x = curveCenterX + radius * Math.Sin(angle);
                y = baselineY + curveSign * radius * (Math.Cos(angle) - referenceCosine);
                normalAngle = -curveSign * angle;
            }
            else
            {
                x = visualX;
                y = baselineY;
                normalAngle = 0.0;
            }

            if (hasWave && waveNodeOffsets is not null)
            {
                var waveOffset = EvaluateTextWaveOffset(waveNodeOffsets, normalized);
                var normalX = -Math.Sin(normalAngle);
                var normalY = Math.Cos(normalAngle);
                x += normalX * waveOffset;
                y += normalY * waveOffset;
            }

            return new Point(x, y);
        }

        // Converts a fraction of travelled path length into the sample parameter by scanning for
        // the first cumulative length that reaches the target and interpolating linearly. Without
        // a wave, the fraction is returned unchanged, because arc position is already linear in
        // the parameter. This function reads the tables filled in the hasWave block below, so it
        // is only called after that block runs.
        double MapDistanceFractionToParameter(double distanceFraction)
        {
            var clampedDistanceFraction = Math.Clamp(distanceFraction, 0.0, 1.0);
            if (!hasWave || totalPathLength <= 0.000001)
            {
                return clampedDistanceFraction;
            }

            var targetLength = totalPathLength * clampedDistanceFraction;
            var upper = 0;
            while (upper < cumulativeLengths.Count
                   && cumulativeLengths[upper] < targetLength)
            {
                upper++;
            }

            // Clamping to at least 1 keeps lower a valid index; a target of 0 stops the scan at
            // index 0, which becomes the segment 0–1.
            upper = Math.Clamp(upper, 1, cumulativeLengths.Count - 1);
            var lower = upper - 1;
            var startLength = cumulativeLengths[lower];
            var endLength = cumulativeLengths[upper];
            var segmentLength = endLength - startLength;
            // A zero-length segment yields fraction 0 instead of dividing by zero.
            var segmentFraction = segmentLength <= 0.000001
                ? 0.0
                : (targetLength - startLength) / segmentLength;
            return pathParameters[lower]
                   + ((pathParameters[upper] - pathParameters[lower])
                      * Math.Clamp(segmentFraction, 0.0, 1.0));
        }

        // The length table is sampled at baseline 0. baselineY only translates the path
        // vertically, so segment lengths, and therefore the table, are the same for every text
        // line.
        if (hasWave)
        {
            var previousPoint = EvaluateBaselinePoint(0.0, 0.0);
            pathParameters.Add(0.0);
            cumulativeLengths.Add(0.0);
            for (var sampleIndex = 1; sampleIndex <= pathSampleCount; sampleIndex++)
            {
                var parameter = sampleIndex / (double)pathSampleCount;
                var point = EvaluateBaselinePoint(parameter, 0.0);
                totalPathLength += (point - previousPoint).Length;
                pathParameters.Add(parameter);
                cumulativeLengths.Add(totalPathLength);
                previousPoint = point;
            }
        }

        var transformed = new System.Windows.Media.GeometryGroup
        {
            FillRule = System.Windows.Media.FillRule.Nonzero
        };

        foreach (var positioned in positionedGlyphs)
        {
            // Convert the linear layout X coordinate into a normalized visual
            // position. This ensures the glyph baseline is projected onto the
            // arc without warping the vector outline itself.
            var linearX = padding + ((positioned.Center - sourceBounds.Left) * scaleX);
            var linearY = padding + ((positioned.Baseline - sourceBounds.Top) * scaleY);
            var distanceFraction = Math.Clamp((linearX - visualLeft) / visualWidth, 0.0, 1.0);
            var normalizedPosition = MapDistanceFractionToParameter(distanceFraction);
            var anchor = EvaluateBaselinePoint(normalizedPosition, linearY);
            // The tangent is a central difference with a step of at most 1/512 of the parameter
            // range. The step is clamped at the ends, so the first and last glyphs use a one-sided
            // difference. Atan2 gives the rotation in degrees.
            var tangentSampleDistance = 1.0 / Math.Max(512.0, pathSampleCount * 2.0);
            var tangentStart = Math.Max(0.0, normalizedPosition - tangentSampleDistance);
            var tangentEnd = Math.Min(1.0, normalizedPosition + tangentSampleDistance);
            var tangentStartPoint = EvaluateBaselinePoint(tangentStart, linearY);
            var tangentEndPoint = EvaluateBaselinePoint(tangentEnd, linearY);
            var tangent = tangentEndPoint - tangentStartPoint;
            var angle = tangent.Length <= 0.000001
                ? 0.0
                : Math.Atan2(tangent.Y, tangent.X) * 180.0 / Math.PI;

            var transformedGlyph = positioned.Geometry.CloneCurrentValue();
            var glyphTransform = new System.Windows.Media.TransformGroup();

            // Move the glyph from font-local coordinates into its natural
            // layout position, then to its linear X/Y position on the line.
            glyphTransform.Children.Add(
                new System.Windows.Media.TranslateTransform(positioned.X, positioned.Y));

            glyphTransform.Children.Add(
                new System.Windows.Media.TranslateTransform(-sourceBounds.Left, -sourceBounds.Top));
            glyphTransform.Children.Add(
                new System.Windows.Media.ScaleTransform(scaleX, scaleY));

            // Return to the item coordinate system and center the arc inside
            // the text box margins.
            glyphTransform.Children.Add(
                new System.Windows.Media.TranslateTransform(padding, padding));

            // Rotate the already-scaled linear visual position around its own
            // pixel, not around the center of the text box. This is what makes
            // the arc naturally loop around the text without warping text width.
            glyphTransform.Children.Add(
                new System.Windows.Media.TranslateTransform(-linearX, -linearY));
            glyphTransform.Children.Add(
                new System.Windows.Media.RotateTransform(angle));
            // Moving to the anchor last places the glyph's centre-baseline point exactly on the
            // evaluated path point, after the rotation around that same point.
            glyphTransform.Children.Add(
                new System.Windows.Media.TranslateTransform(anchor.X, anchor.Y));

            transformedGlyph.Transform = glyphTransform;
            transformed.Children.Add(transformedGlyph);
        }

        // The unmaterialized group keeps one transformed child per glyph.
        if (!materializeCurves)
        {
            return transformed;
        }

        var materializedCurveGeometry = CreateMaterializedCurvePathGeometry(transformed);
        materializedCurveGeometry.FillRule = System.Windows.Media.FillRule.Nonzero;
        return materializedCurveGeometry;
    }

    /// <summary>
    /// Returns the factor that scales the unspaced text height to targetHeight: a source height of
    /// 20 with a target of 40 gives 2. Degenerate bounds or targets, and factors of 0.001 or less,
    /// give 1. Because both spacings are zero, this goes through the cached whole-string geometry.
    /// </summary>
    private double EstimateTextSpacingScale(
        string text,
        System.Windows.Media.Typeface typeface,
        double fontSize,
        double pixelsPerDip,
        double targetHeight)
    {
        var sourceGeometry = BuildTextSourceGeometry(
            text,
            typeface,
            fontSize,
            pixelsPerDip,
            0.0,
            0.0);
        var sourceBounds = sourceGeometry.Bounds;

        if (sourceBounds.IsEmpty
            || sourceBounds.Height <= double.Epsilon
            || !double.IsFinite(targetHeight)
            || targetHeight <= double.Epsilon)
        {
            return 1.0;
        }

        var scale = targetHeight / sourceBounds.Height;
        return double.IsFinite(scale) && scale > 0.001
            ? scale
            : 1.0;
    }

    /// <summary>
    /// Measures the unscaled geometry that the item's text would produce, with optional overrides
    /// for spacing and font size. Uppercasing uses the current culture, whitespace-only text yields
    /// Rect.Empty, and a DPI query that throws falls back to 1 pixel per DIP.
    /// </summary>
    private Rect GetTextNaturalBounds(
        WorkspaceItem item,
        double? horizontalSpacingOverride = null,
        double? verticalSpacingOverride = null,
        double? fontSizeOverride = null)
    {
        var text = item.Text ?? string.Empty;
        if (item.IsTextUppercase && !string.IsNullOrEmpty(text))
        {
            text = text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return Rect.Empty;
        }

        double pixelsPerDip;
        System.Windows.Media.Typeface typeface;
        System.Windows.DpiScale dpi;

        try
        {
            dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            pixelsPerDip = dpi.PixelsPerDip;
        }
        catch
        {
            pixelsPerDip = 1.0;
        }

        typeface = ResolveTextTypeface(item);
        var geometry = BuildTextSourceGeometry(
            text,
            typeface,
            GetEffectiveTextSourceFontSize(item, fontSizeOverride),
            pixelsPerDip,
            horizontalSpacingOverride ?? item.TextHorizontalSpacing,
            verticalSpacingOverride ?? item.TextVerticalSpacing);

        return geometry.Bounds;
    }

    /// <summary>
    /// Computes the ratio of the item's size, each axis floored at the minimum item size, to its
    /// natural text bounds. It returns false with both scales at 1 for non-text items or empty
    /// bounds, and false for any non-finite or non-positive ratio.
    /// </summary>
    private bool TryGetTextNaturalScale(WorkspaceItem item, out double scaleX, out double scaleY)
    {
        scaleX = 1.0;
        scaleY = 1.0;

        if (item.Kind != WorkspaceItemKind.Text)
        {
            return false;
        }

        var naturalBounds = GetTextNaturalBounds(item);
        if (naturalBounds.IsEmpty
            || naturalBounds.Width <= double.Epsilon
            || naturalBounds.Height <= double.Epsilon)
        {
            return false;
        }

        scaleX = Math.Max(GetItemMinimumSize(item), item.Width) / naturalBounds.Width;
        scaleY = Math.Max(GetItemMinimumSize(item), item.Height) / naturalBounds.Height;
        return double.IsFinite(scaleX)
               && double.IsFinite(scaleY)
               && scaleX > 0.0
               && scaleY > 0.0;
    }

    /// <summary>
    /// Re-fits a text box after a spacing change. The stored spacing is divided by the previous
    /// vertical scale to express it in source units, the natural bounds are rebuilt with it, and
    /// both dimensions are multiplied back by that same scale. With scale 2 and spacing 4,
    /// measuring uses spacing 2, and a natural width of 60 becomes an item width of 120. Each
    /// dimension is floored at the minimum item size.
    /// </summary>
    private void ResizeTextBoxToNaturalSpacing(
        WorkspaceItem item,
        double previousScaleX,
        double previousScaleY)
    {
        if (item.Kind != WorkspaceItemKind.Text)
        {
            return;
        }

        // A non-finite or near-zero previous scale is treated as 1, which avoids division by zero.
        var previousScaleYSafe = double.IsFinite(previousScaleY) && previousScaleY > 0.001
            ? previousScaleY
            : 1.0;
        var naturalBounds = GetTextNaturalBounds(
            item,
            item.TextHorizontalSpacing / previousScaleYSafe,
            item.TextVerticalSpacing / previousScaleYSafe);
        if (naturalBounds.IsEmpty
            || naturalBounds.Width <= double.Epsilon
            || naturalBounds.Height <= double.Epsilon)
        {
            return;
        }

        var minimumSize = GetItemMinimumSize(item);
        item.Width = Math.Max(
            minimumSize,
            naturalBounds.Width * previousScaleYSafe);
        item.Height = Math.Max(
            minimumSize,
            naturalBounds.Height * previousScaleYSafe);
    }

    /// <summary>
    /// Builds unscaled text outlines with the origin at (0,0). With both spacings below 0.001, the
    /// whole string is shaped at once and the result is cached. Otherwise, each character is shaped
    /// on its own and advanced by hand, line by line, so spacing can be inserted between
    /// characters.
    /// </summary>
    private Geometry BuildTextSourceGeometry(
        string text,
        System.Windows.Media.Typeface typeface,
        double fontSize,
        double pixelsPerDip,
        double horizontalSpacing,
        double verticalSpacing)
    {
        if (Math.Abs(horizontalSpacing) < 0.001
            && Math.Abs(verticalSpacing) < 0.001)
        {
            var cacheKey = BuildTextGeometryCacheKey(
                text,
                typeface,
                fontSize,
                pixelsPerDip);
            // The cache key covers text, typeface, size and DPI, so any change to one of them
            // misses and builds new geometry.
            if (_zeroSpacingTextGeometryCache.TryGetValue(cacheKey, out var cachedGeometry)
                && cachedGeometry is not null)
            {
                return cachedGeometry;
            }

            var formattedText = new System.Windows.Media.FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                fontSize,
                System.Windows.Media.Brushes.White,
                pixelsPerDip);

            Geometry geometry = formattedText.BuildGeometry(new Point(0.0, 0.0));
            // Freezing makes the cached geometry immutable, so callers that receive the same
            // instance cannot alter it.
            if (geometry.CanFreeze)
            {
                geometry.Freeze();
            }
            _zeroSpacingTextGeometryCache[cacheKey] = geometry;
            // The key is enqueued only on a miss, and the queue is handed with the dictionary to
            // TrimTextGeometryCache together with the capacity.
            _zeroSpacingTextGeometryCacheOrder.Enqueue(cacheKey);
            TrimTextGeometryCache(
                _zeroSpacingTextGeometryCache,
                _zeroSpacingTextGeometryCacheOrder,
                TextGeometryCacheCapacity);
            return geometry;
        }

        var combined = new System.Windows.Media.GeometryGroup
        {
            FillRule = System.Windows.Media.FillRule.Nonzero
        };

        // CRLF is replaced before lone CR, so "a\r\nb" splits into two lines rather than three.
        var lines = text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        var lineY = 0.0;
        var lineStep = Math.Max(1.0, fontSize + verticalSpacing);

        foreach (var line in lines)
        {
            var cursorX = 0.0;

            // Blank lines still consume a line step, so a blank line in the text leaves a visible
            // gap.
            if (line.Length == 0)
            {
                lineY += lineStep;
                continue;
            }

            foreach (var c in line)
            {
                // Shaping every character separately means that no kerning or ligatures apply
                // between neighbouring characters in this path.
                var glyphFormattedText = new System.Windows.Media.FormattedText(
                    c.ToString(),
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    System.Windows.Media.Brushes.White,
                    pixelsPerDip);

                var glyphGeometry = glyphFormattedText.BuildGeometry(new Point(cursorX, lineY));

                // Glyphs with empty bounds, such as spaces, add no geometry but still advance the
                // cursor below.
                if (!glyphGeometry.Bounds.IsEmpty)
                {
                    combined.Children.Add(glyphGeometry);
                }

                // WidthIncludingTrailingWhitespace is the typographic advance,
                // so a lone space still moves the cursor; Width is only a fallback.
                var rawAdvance = glyphFormattedText.WidthIncludingTrailingWhitespace;
                if (rawAdvance <= double.Epsilon)
                {
                    rawAdvance = glyphFormattedText.Width;
                }

                // The advance is floored at 0.1, so a large negative spacing can never move the
                // cursor backwards: an advance of 5 with spacing -10 becomes 0.1.
                var advance = Math.Max(0.1, rawAdvance + horizontalSpacing);
                cursorX += advance;
            }

            lineY += lineStep;
        }

        return combined;
    }

    /// <summary>
    /// Builds the outline of a polyline item, offset by padding. Bezier segments take precedence
    /// over plain points. Closed polylines that are corner-editable and have corner treatment use
    /// the corner-treated builder, and a result of Geometry.Empty falls back to straight segments.
    /// The figure is filled only when the item is both trace-filled and closed, and fewer than two
    /// points return an empty geometry.
    /// </summary>
    private Geometry BuildPolylineGeometry(WorkspaceItem item, double padding = 0.0)
    {
        var geometry = new StreamGeometry();
        if (item.BezierSegments.Count > 0)
        {
            var first = item.BezierSegments[0];
            using var context = geometry.Open();
            context.BeginFigure(
                new Point(first.Start.X + padding, first.Start.Y + padding),
                item.IsTraceFilledArea && item.IsClosedPolyline,
                item.IsClosedPolyline);
            foreach (var segment in item.BezierSegments)
            {
                context.BezierTo(
                    new Point(segment.Control1.X + padding, segment.Control1.Y + padding),
                    new Point(segment.Control2.X + padding, segment.Control2.Y + padding),
                    new Point(segment.End.X + padding, segment.End.Y + padding),
                    isStroked: true,
                    isSmoothJoin: false);
            }

            context.Close();
            geometry.Freeze();
            return geometry;
        }
        if (item.PolylinePoints.Count < 2)
        {
            return geometry;
        }

        if (item.IsClosedPolyline
            && IsCornerEditableClosedPolyline(item)
            && HasAnyShapeCornerTreatment(item))
        {
            var cornerTreatedGeometry = BuildCornerTreatedPolylineGeometry(item, padding);
            if (!ReferenceEquals(cornerTreatedGeometry, Geometry.Empty))
            {
                return cornerTreatedGeometry;
            }
        }

        var start = new Point(
            item.PolylinePoints[0].X + padding,
            item.PolylinePoints[0].Y + padding);

        var points = item.PolylinePoints
            .Skip(1)
            .Select(p => new Point(
                p.X + padding,
                p.Y + padding))
            .ToList();

        using (var context = geometry.Open())
        {
            context.BeginFigure(
                start,
                item.IsTraceFilledArea && item.IsClosedPolyline,
                item.IsClosedPolyline);
            context.PolyLineTo(points, isStroked: true, isSmoothJoin: false);

            context.Close();
            geometry.Freeze();
            return geometry;
        }
    }

    /// <summary>
    /// Converts the item-relative points to workspace coordinates by adding the item origin.
    /// Mirroring and rotation are not applied.
    /// </summary>
    private static List<Point> GetAbsolutePolylinePoints(WorkspaceItem item)
    {
        return item.PolylinePoints
            .Select(p => new Point(item.X + p.X, item.Y + p.Y))
            .ToList();
    }

    /// <summary>
    /// Rebases a polyline on its bounding box. The minimum corner becomes the item origin, the
    /// points are stored relative to it, and each size is at least 0.1, so a perfectly horizontal
    /// line keeps a height. Clearing the Bezier data matters because BuildPolylineGeometry prefers
    /// Bezier segments over PolylinePoints. With fewer than two points, the item is left unchanged.
    /// </summary>
    private static void SetPolylineFromAbsolutePoints(
        WorkspaceItem item,
        IReadOnlyList<Point> absolutePoints,
        bool isClosed)
    {
        if (absolutePoints.Count < 2)
        {
            return;
        }

        var minX = absolutePoints.Min(p => p.X);
        var minY = absolutePoints.Min(p => p.Y);
        var maxX = absolutePoints.Max(p => p.X);
        var maxY = absolutePoints.Max(p => p.Y);

        item.X = minX;
        item.Y = minY;
        item.Width = Math.Max(0.1, maxX - minX);
        item.Height = Math.Max(0.1, maxY - minY);
        item.IsClosedPolyline = isClosed;

        item.PolylinePoints = absolutePoints
            .Select(p => new Point(p.X - minX, p.Y - minY))
            .ToList();
        item.BezierSegments.Clear();
        item.BezierNodeModes.Clear();
    }

    /// <summary>
    /// Mirrors first and rotates second, both about the rotation centre. A horizontal mirror
    /// reflects x as 2·cx − x, so with a centre at 10 a point at 4 maps to 16, which is then
    /// rotated by RotationDegrees.
    /// </summary>
    private Point TransformSnapPointForItem(WorkspaceItem item, Point point)
    {
        // Snapping should speak the same language already shown by the item
        // gizmos. Rotation and mirroring are applied around the visible
        // rotation center, never around the workspace origin.
        var center = GetItemRotationCenter(item);
        var transformedPoint = point;

        if (item.IsMirroredHorizontal)
        {
            transformedPoint.X = 2.0 * center.X - transformedPoint.X;
        }

        if (item.IsMirroredVertical)
        {
            transformedPoint.Y = 2.0 * center.Y - transformedPoint.Y;
        }

        // Rotations of 0.0001 degrees or less are skipped, and the mirrored point is returned as
        // is.
        if (Math.Abs(item.RotationDegrees) <= 0.0001)
        {
            return transformedPoint;
        }

        return RotatePoint(transformedPoint, center, item.RotationDegrees);
    }

    private List<Point> TransformSnapPointsForItem(WorkspaceItem item, IEnumerable<Point> points)
    {
        return points.Select(point => TransformSnapPointForItem(item, point)).ToList();
    }

    /// <summary>
    /// Returns the node snap points for each kind. A construction point gives its single position
    /// without the item transform. A line gives its two ends, and a polyline gives its Bezier nodes
    /// or plain points. Text, images and plain rectangles give their four corners clockwise from
    /// top-left, ellipses give the four side midpoints, and every other case gives an empty list.
    /// </summary>
    private List<Point> GetItemNodePoints(WorkspaceItem item)
    {
        if (IsConstructionPoint(item))
        {
            return [GetConstructionPointPosition(item)];
        }

        if (item.Kind == WorkspaceItemKind.Line)
        {
            return TransformSnapPointsForItem(item,
            [
                new Point(item.X, item.Y),
                new Point(item.X + item.Width, item.Y + item.Height)
            ]);
        }

        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            var polylinePoints = item.BezierSegments.Count > 0
                ? GetAbsoluteBezierNodePoints(item)
                : GetAbsolutePolylinePoints(item);
            return TransformSnapPointsForItem(item, polylinePoints);
        }

        var bounds = GetRawItemBounds(item);
        if (bounds.IsEmpty)
        {
            return [];
        }

        // Rectangles with any corner treatment or a non-zero clamped radius fall through to the
        // empty list, because their bounding corners are not on the outline.
        if (item.Kind is WorkspaceItemKind.Text or WorkspaceItemKind.Image
            || (item.Kind == WorkspaceItemKind.Rectangle
                && !HasAnyShapeCornerTreatment(item)
                && Math.Abs(GetClampedRectangleCornerRadius(item)) <= 0.001))
        {
            return TransformSnapPointsForItem(item,
            [
                bounds.TopLeft,
                bounds.TopRight,
                bounds.BottomRight,
                bounds.BottomLeft
            ]);
        }

        // Ellipse nodes are the four side midpoints of the bounds, starting at the top and going
        // clockwise.
        if (item.Kind is WorkspaceItemKind.Ellipse)
        {
            var center = GetRectCenter(bounds);
            return TransformSnapPointsForItem(item,
            [
                new Point(center.X, bounds.Top),
                new Point(bounds.Right, center.Y),
                new Point(center.X, bounds.Bottom),
                new Point(bounds.Left, center.Y)
            ]);
        }

        return [];
    }

    /// <summary>
    /// Only lines and open polylines have endpoints: the first start and last end of the Bezier
    /// segments, or the first and last plain points. An open polyline whose Bezier segments resolve
    /// to none returns empty without falling back to PolylinePoints.
    /// </summary>
    private List<Point> GetItemEndpointPoints(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            return TransformSnapPointsForItem(item,
            [
                new Point(item.X, item.Y),
                new Point(item.X + item.Width, item.Y + item.Height)
            ]);
        }

        if (item.Kind == WorkspaceItemKind.Polyline && !item.IsClosedPolyline)
        {
            if (item.BezierSegments.Count > 0)
            {
                var absoluteSegments = GetAbsoluteBezierSegments(item);
                if (absoluteSegments.Count > 0)
                {
                    return TransformSnapPointsForItem(item,
                    [
                        absoluteSegments[0].Start,
                        absoluteSegments[^1].End
                    ]);
                }
            }
            else if (item.PolylinePoints.Count > 0)
            {
                return TransformSnapPointsForItem(item,
                [
                    new Point(item.X + item.PolylinePoints[0].X, item.Y + item.PolylinePoints[0].Y),
                    new Point(item.X + item.PolylinePoints[^1].X, item.Y + item.PolylinePoints[^1].Y)
                ]);
            }
        }

        return [];
    }

    /// <summary>
    /// Maps each snap kind to the short text tag for that kind; unknown kinds get an empty label.
    /// </summary>
    private static string GetCadSnapKindLabel(CadSnapKind kind)
    {
        return kind switch
        {
            CadSnapKind.Grid => "GRIGLIA",
            CadSnapKind.Node => "NODO",
            CadSnapKind.Endpoint => "END",
            CadSnapKind.Center => "CENTRO",
            CadSnapKind.Anchor => "ANCORA",
            CadSnapKind.Midpoint => "MID",
            CadSnapKind.Edge => "BORDO",
            CadSnapKind.Intersection => "INCROCIO",
            CadSnapKind.Point => "PUNTO",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Ranks the snap kinds numerically from Intersection at 100 down to Grid at 10. Node and Point
    /// share 90, Center and Anchor share 70, and unknown kinds get 0.
    /// </summary>
    private static int GetCadSnapKindPriority(CadSnapKind kind)
    {
        return kind switch
        {
            CadSnapKind.Intersection => 100,
            CadSnapKind.Endpoint => 95,
            CadSnapKind.Node => 90,
            CadSnapKind.Point => 90,
            CadSnapKind.Midpoint => 80,
            CadSnapKind.Center => 70,
            CadSnapKind.Anchor => 70,
            CadSnapKind.Edge => 50,
            CadSnapKind.Grid => 10,
            _ => 0
        };
    }

    private static Point GetRectCenter(Rect bounds)
    {
        return new Point(
            bounds.Left + (bounds.Width * 0.5),
            bounds.Top + (bounds.Height * 0.5));
    }

    /// <summary>
    /// A line's centre is its transformed midpoint. Every other item reports its rotation centre,
    /// which is not transformed again because it is already the visible pivot.
    /// </summary>
    private IEnumerable<Point> GetItemCenterPoints(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            var lineCenter = new Point(
                item.X + (item.Width * 0.5),
                item.Y + (item.Height * 0.5));
            yield return TransformSnapPointForItem(item, lineCenter);
            yield break;
        }

        yield return GetItemRotationCenter(item);
    }

    /// <summary>
    /// The anchor is the same rotation centre, so for non-line items the centre and anchor snaps
    /// always coincide.
    /// </summary>
    private IEnumerable<Point> GetItemAnchorPoints(WorkspaceItem item)
    {
        yield return GetItemRotationCenter(item);
    }
}
