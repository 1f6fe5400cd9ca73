/*
 * Draws two previews on WPF canvases for the box generator: a rotatable 3D view of the assembled
 * box and a flat sample of the cut pattern. The assembly view first tidies the divider state,
 * sizes the canvas, and projects the box's eight corners to get a scale and offset that fit and
 * centre it. It then passes them to a shared projection object, which collects faces into render
 * layers. Those layers are drawn after a drop shadow, farthest first, and an overlay label and
 * hint go on top. The pattern sample lays out pattern primitives in a small local area and scales
 * them onto the canvas.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    private static void DrawBox2AssemblyPreview(Canvas canvas, BoxGenerator2State state)
    {
        canvas.Children.Clear();
        // Divider fractions are tidied and removed segments pruned before any fraction or boundary
        // below is read, so the walls drawn match the cleaned state.
        NormalizeBox2DividerFractions(state);
        PruneBox2RemovedDividerSegments(state);

        // An explicit canvas size wins, then the laid-out size, then a default; for example, Width
        // NaN and ActualWidth 0 give 560, and anything under 180 is raised to 180.
        var width = Math.Max(180, !double.IsNaN(canvas.Width) && canvas.Width > 1 ? canvas.Width : canvas.ActualWidth > 1 ? canvas.ActualWidth : 560);
        var height = Math.Max(180, !double.IsNaN(canvas.Height) && canvas.Height > 1 ? canvas.Height : canvas.ActualHeight > 1 ? canvas.ActualHeight : 430);
        canvas.Width = width;
        canvas.Height = height;

        // Each dimension is floored at 1, so a zero or negative size still gives a box that can be
        // drawn.
        var boxWidth = Math.Max(1, state.Width);
        var boxDepth = Math.Max(1, state.Depth);
        var boxHeight = Math.Max(1, state.Height);
        double yaw = state.PreviewYawDegrees * Math.PI / 180;
        double pitch = state.PreviewPitchDegrees * Math.PI / 180;
        double cosYaw = Math.Cos(yaw), sinYaw = Math.Sin(yaw), cosPitch = Math.Cos(pitch), sinPitch = Math.Sin(pitch);
        var projection = new Box2AssemblyProjection { boxWidth = boxWidth, boxDepth = boxDepth, boxHeight = boxHeight, cosYaw = cosYaw, sinYaw = sinYaw, cosPitch = cosPitch, sinPitch = sinPitch, state = state };

        var projected = new List<(double x, double y)>();
        foreach (var x in new[] { 0, boxWidth })
            foreach (var y in new[] { 0, boxDepth })
                foreach (var z in new[] { 0, boxHeight })
                {
                    // The eight corners are rotated by yaw and pitch only to find the view's
                    // extent; world Z is negated so that up in the box goes up on screen, where Y
                    // grows downward.
                    var point = projection.RotateToView(x, y, z, true);
                    projected.Add((point.X, -point.Z));
                }

        double minX = projected.Min(point => point.x), maxX = projected.Max(point => point.x);
        double minY = projected.Min(point => point.y), maxY = projected.Max(point => point.y);
        double projectedWidth = Math.Max(1, maxX - minX), projectedHeight = Math.Max(1, maxY - minY);
        double availableSide = Math.Min(width, height);
        // For a 560×430 canvas the shorter side is 430, giving a horizontal inset of 47.3 (clamped
        // to 18–54) and a vertical inset of 48 (0.12·430 = 51.6, clamped to 24–48).
        double topInset = Math.Max(18.0, Math.Min(54, availableSide * .11));
        double bottomInset = Math.Max(24.0, Math.Min(48, availableSide * .12));
        // topInset sets the left and right margins and bottomInset sets the top and bottom ones;
        // for 560×430 this leaves a safe area of 465.4×334.
        double safeWidth = Math.Max(60, width - topInset * 2), safeHeight = Math.Max(60, height - bottomInset * 2);
        // The smaller ratio is used, so the projected box fits in both directions at zoom 1.
        double fit = Math.Min(safeWidth / projectedWidth, safeHeight / projectedHeight);
        // User zoom is clamped to 0.5–3, and the final scale never drops below 0.01.
        double scale = Math.Max(.01, fit * Math.Max(.5, Math.Min(3, state.PreviewZoom)));
        double drawnWidth = projectedWidth * scale, drawnHeight = projectedHeight * scale;
        // Subtracting minX·scale moves the leftmost projected point to the margin so the drawing
        // is centred; the vertical offset also adds 4 px to nudge it down.
        double offsetX = (width - drawnWidth) / 2 - minX * scale;
        double offsetY = (height - drawnHeight) / 2 - minY * scale + 4;
        projection.scale = scale;
        projection.offsetX = offsetX;
        projection.offsetY = offsetY;

        var edge = new SolidColorBrush(Color.FromRgb(121, 193, 242));
        var innerEdge = new SolidColorBrush(Color.FromRgb(139, 218, 255));
        var holeFill = new SolidColorBrush(Color.FromRgb(10, 14, 20));
        var pattern = new SolidColorBrush(Color.FromRgb(72, 171, 231));
        var layers = new List<Box2AssemblyRenderLayer>();
        // Counts the faces that can carry a pattern: front/back and left/right count two each, the
        // top counts only when the box is closed, and the bottom counts one, for at most 6.
        int patternPotential = 0;
        if (state.PatternEnabled)
        {
            if (state.PatternFrontBack) patternPotential += 2;
            if (state.PatternLeftRight) patternPotential += 2;
            if (!state.OpenTop && state.PatternTop) patternPotential += 1;
            if (state.PatternBottom) patternPotential += 1;
        }
        // While the view is being dragged, 160 pattern items are allowed instead of 520, to keep
        // redraws light.
        int renderPatternBudget = state.PreviewIsInteracting ? Math.Min(160, 520) : 520;
        int remainingPatternItems = renderPatternBudget;
        // The budget is split across the pattern faces with a floor of 24; for example, 520/6
        // gives 86 and 160/6 gives 26.
        int perFacePatternBudget = patternPotential > 0 ? Math.Max(24, renderPatternBudget / patternPotential) : 0;
        // With finger joints the walls sit inside the panels, so interior sizes lose one thickness
        // per side; for example, height 100, thickness 3 and a closed top give an interior height
        // of 94.
        var bottomOffset = state.UseFingerJoints ? state.Thickness : 0;
        var topOffset = state.UseFingerJoints && !state.OpenTop ? state.Thickness : 0;
        var interiorHeight = Math.Max(1, boxHeight - bottomOffset - topOffset);
        var interiorWidth = Math.Max(1, boxWidth - (state.UseFingerJoints ? state.Thickness * 2 : 0));
        var interiorDepth = Math.Max(1, boxDepth - (state.UseFingerJoints ? state.Thickness * 2 : 0));
        var horizontalOffset = state.UseFingerJoints ? state.Thickness : 0;
        projection.edge = edge;
        projection.layers = layers;
        projection.remainingPatternItems = remainingPatternItems;
        projection.perFacePatternBudget = perFacePatternBudget;
        projection.horizontalOffset = horizontalOffset;
        projection.bottomOffset = bottomOffset;

        // The three numbers after the corners match each face's outward axis (bottom 0,0,−1, top
        // 0,0,1). The bottom and top use the full box size for their pattern area, while the walls
        // use interior sizes and a mapping from pattern coordinates to box points.
        projection.AddFace(new (double, double, double)[] { (0, 0, 0), (boxWidth, 0, 0), (boxWidth, boxDepth, 0), (0, boxDepth, 0) }, 0, 0, -1, true, state.PatternEnabled && state.PatternBottom, boxWidth, boxDepth, point => (point.X, point.Y, 0));
        projection.AddFace(new (double, double, double)[] { (0, boxDepth, 0), (boxWidth, boxDepth, 0), (boxWidth, boxDepth, boxHeight), (0, boxDepth, boxHeight) }, 0, 1, 0, false, state.PatternEnabled && state.PatternFrontBack, interiorWidth, interiorHeight, projection.MapBackFacePoint);
        projection.AddFace(new (double, double, double)[] { (0, 0, 0), (0, boxDepth, 0), (0, boxDepth, boxHeight), (0, 0, boxHeight) }, -1, 0, 0, false, state.PatternEnabled && state.PatternLeftRight, interiorDepth, interiorHeight, projection.MapLeftFacePoint);
        projection.AddFace(new (double, double, double)[] { (0, 0, 0), (boxWidth, 0, 0), (boxWidth, 0, boxHeight), (0, 0, boxHeight) }, 0, -1, 0, false, state.PatternEnabled && state.PatternFrontBack, interiorWidth, interiorHeight, projection.MapFrontFacePoint);
        projection.AddFace(new (double, double, double)[] { (boxWidth, 0, 0), (boxWidth, boxDepth, 0), (boxWidth, boxDepth, boxHeight), (boxWidth, 0, boxHeight) }, 1, 0, 0, false, state.PatternEnabled && state.PatternLeftRight, interiorDepth, interiorHeight, projection.MapRightFacePoint);
        // An open box adds no top face, so the inside and the dividers stay visible.
        if (!state.OpenTop)
            projection.AddFace(new (double, double, double)[] { (0, 0, boxHeight), (boxWidth, 0, boxHeight), (boxWidth, boxDepth, boxHeight), (0, boxDepth, boxHeight) }, 0, 0, 1, true, state.PatternEnabled && state.PatternTop, boxWidth, boxDepth, point => (point.X, point.Y, boxHeight));

        // Dividers occupy the space inside the walls, from one thickness above the floor up to the
        // lid, or up to the rim when the top is open. Their top is kept at least 0.5 above their
        // bottom.
        var thickness = Math.Max(.1, state.Thickness);
        var dividerAreaWidth = Math.Max(1, boxWidth - thickness * 2);
        var dividerAreaDepth = Math.Max(1, boxDepth - thickness * 2);
        var dividerBottom = thickness;
        var dividerTop = Math.Max(dividerBottom + .5, boxHeight - (state.OpenTop ? 0 : thickness));
        var xDividerSegmentOuterFill = new SolidColorBrush(Color.FromArgb(232, 54, 126, 173));
        var yDividerSegmentOuterFill = new SolidColorBrush(Color.FromArgb(232, 66, 145, 190));
        var xSegmentBoundaries = GetBox2SegmentBoundaries(state, "X");
        for (int xIndex = 0; xIndex < state.DividerXFractions.Count; xIndex++)
        {
            // For example, width 100 and thickness 3 give a 94-wide area, so fraction 0.5 puts the
            // divider at x = 50.
            double worldX = thickness + dividerAreaWidth * state.DividerXFractions[xIndex];
            // N boundaries give N−1 segments along the divider's length; each segment is a
            // separate face so that removed ones can be skipped.
            for (int segmentIndex = 0; segmentIndex < xSegmentBoundaries.Count - 1; segmentIndex++)
            {
                if (IsBox2DividerSegmentRemoved(state, "X", xIndex, segmentIndex))
                    continue;
                double startY = thickness + dividerAreaDepth * xSegmentBoundaries[segmentIndex];
                double endY = thickness + dividerAreaDepth * xSegmentBoundaries[segmentIndex + 1];
                // Dividers of this kind lie at constant X and run along the depth; the pattern
                // arguments are off, and a custom fill and a thinner stroke set them apart from
                // the walls.
                projection.AddFace(new[] { (worldX, startY, dividerBottom), (worldX, endY, dividerBottom), (worldX, endY, dividerTop), (worldX, startY, dividerTop) }, 1, 0, 0, false, false, 0, 0, null, isDivider: true, customFill: xDividerSegmentOuterFill, customStroke: innerEdge, customStrokeThickness: .90);
            }
        }
        var ySegmentBoundaries = GetBox2SegmentBoundaries(state, "Y");
        for (int yIndex = 0; yIndex < state.DividerYFractions.Count; yIndex++)
        {
            // Dividers of this kind lie at constant Y and run across the width, split by the Y
            // boundaries into X spans.
            double worldY = thickness + dividerAreaDepth * state.DividerYFractions[yIndex];
            for (int segmentIndex = 0; segmentIndex < ySegmentBoundaries.Count - 1; segmentIndex++)
            {
                if (IsBox2DividerSegmentRemoved(state, "Y", yIndex, segmentIndex))
                    continue;
                double startX = thickness + dividerAreaWidth * ySegmentBoundaries[segmentIndex];
                double endX = thickness + dividerAreaWidth * ySegmentBoundaries[segmentIndex + 1];
                projection.AddFace(new[] { (startX, worldY, dividerBottom), (endX, worldY, dividerBottom), (endX, worldY, dividerTop), (startX, worldY, dividerTop) }, 0, 1, 0, false, false, 0, 0, null, isDivider: true, customFill: yDividerSegmentOuterFill, customStroke: innerEdge, customStrokeThickness: .90);
            }
        }

        // The shadow is the projected floor outline shifted by (8, 12) in semi-transparent black;
        // it is added before every layer, so it stays underneath.
        var dims = new[] { projection.Project(0, 0, 0), projection.Project(boxWidth, 0, 0), projection.Project(boxWidth, boxDepth, 0), projection.Project(0, boxDepth, 0) }
            .Select(p => new Point(p.X + 8, p.Y + 12)).ToList();
        canvas.Children.Add(new Polygon { Points = new PointCollection(dims), Fill = new SolidColorBrush(Color.FromArgb(62, 0, 0, 0)), IsHitTestVisible = false });

        // Layers with greater Depth are added first, so layers with smaller depth end up painted
        // over them.
        foreach (var layer in layers.OrderByDescending(layer => layer.Depth))
        {
            canvas.Children.Add(new Polygon { Points = new PointCollection(layer.Points), Fill = layer.Fill, Stroke = layer.Stroke, StrokeThickness = layer.StrokeThickness, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false });
            // Pattern holes are added right after their own face, so a face drawn later still
            // covers them.
            foreach (var strokedSamples in layer.PatternPolygons)
            {
                canvas.Children.Add(new Polygon
                {
                    Points = new PointCollection(strokedSamples),
                    Fill = holeFill,
                    Stroke = pattern,
                    StrokeThickness = state.PreviewIsInteracting ? 0.35 : 0.55,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                });
            }
        }

        var previewLabel = new TextBlock
        {
            Text = state.OpenTop ? Loc.K("Box.Preview.Open") : Loc.K("Box.Preview.Closed"),
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromArgb(180, 10, 13, 18)),
            Padding = new Thickness(8, 4, 8, 4),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(previewLabel, 10);
        Canvas.SetTop(previewLabel, 10);
        canvas.Children.Add(previewLabel);

        // On canvases narrower than 430 the hint uses a smaller font and sits 48 px from the
        // bottom so two wrapped lines fit. It never goes above y = 42, which keeps it clear of the
        // label.
        var interactionHint = new TextBlock
        {
            Text = Loc.T("Trascina per ruotare a 360° · rotella per lo zoom · doppio clic per reimpostare la vista"),
            Foreground = new SolidColorBrush(Color.FromRgb(188, 216, 236)),
            FontSize = width < 430 ? 9 : 10.5,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(150, width - 24.0),
            Background = new SolidColorBrush(Color.FromArgb(175, 10, 13, 18)),
            Padding = new Thickness(7, 3, 7, 3),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(interactionHint, 10);
        Canvas.SetTop(interactionHint, Math.Max(42, height - (width < 430 ? 48 : 34)));
        canvas.Children.Add(interactionHint);
    }

    /// <summary>
    /// Yields at least 8 evenly spaced points around the ellipse inscribed in bounds. It starts at
    /// the right-hand midpoint, and because screen Y points down the points run clockwise; for
    /// example, a request for 4 segments becomes 8 points every 45°.
    /// </summary>
    private static IEnumerable<Point> CreateBox2EllipsePreviewPoints(Rect bounds, int segments)
    {
        segments = Math.Max(8, segments);
        var centerX = bounds.Left + bounds.Width / 2;
        var centerY = bounds.Top + bounds.Height / 2;
        var radiusX = bounds.Width / 2;
        var radiusY = bounds.Height / 2;
        for (int i = 0; i < segments; i++)
        {
            var angle = Math.PI * 2 * i / segments;
            yield return new Point(centerX + Math.Cos(angle) * radiusX, centerY + Math.Sin(angle) * radiusY);
        }
    }

    private static void DrawBox2PatternSample(Canvas canvas, BoxGenerator2State state)
    {
        canvas.Children.Clear();
        // A canvas that has not been laid out yet (under 20 px) falls back to 320×132.
        var width = double.IsNaN(canvas.ActualWidth) || canvas.ActualWidth < 20 ? 320 : canvas.ActualWidth;
        var height = double.IsNaN(canvas.ActualHeight) || canvas.ActualHeight < 20 ? 132 : canvas.ActualHeight;
        canvas.Width = width;
        canvas.Height = height;
        var background = new Rectangle { Width = Math.Max(1, width - 16), Height = Math.Max(1, height - 16), Fill = new SolidColorBrush(Color.FromRgb(44, 53, 67)), Stroke = new SolidColorBrush(Color.FromRgb(90, 111, 139)), StrokeThickness = 1.5, RadiusX = 6, RadiusY = 6 };
        Canvas.SetLeft(background, 8); Canvas.SetTop(background, 8); canvas.Children.Add(background);
        if (!state.PatternEnabled)
        {
            var disabled = new TextBlock { Text = Loc.T("Pattern disattivato"), Foreground = new SolidColorBrush(Color.FromRgb(170, 181, 198)), FontWeight = FontWeights.SemiBold };
            Canvas.SetLeft(disabled, 18); Canvas.SetTop(disabled, 18); canvas.Children.Add(disabled);
            return;
        }
        // The scale is chosen so a 90×38 unit sample fits inside 16 px margins, and it is never
        // below 1. At 320×132 that gives min(3.2, 2.63) = 2.63, so primitives are built in about
        // 109×38 units.
        var sampleScale = Math.Max(1, Math.Min((width - 32) / 90, (height - 32) / 38));
        var primitives = BuildBox2PatternPrimitives(new Rect(0, 0, (width - 32) / sampleScale, (height - 32) / sampleScale), state.PatternKind, state.PatternCellSize, state.PatternWallThickness, state.Kerf, 220);
        var cutFill = new SolidColorBrush(Color.FromRgb(15, 18, 24));
        var cutStroke = new SolidColorBrush(Color.FromRgb(100, 200, 255));
        foreach (var primitive in primitives)
        {
            // Ellipse primitives are placed from their bounds; the other primitives are polygons.
            // Both are scaled and shifted by the same 16 px margin.
            if (primitive.Kind == Box2PatternPrimitiveKind.Ellipse)
            {
                var bounds = primitive.EllipseBounds;
                Ellipse ellipse = new() { Width = Math.Max(.5, bounds.Width * sampleScale), Height = Math.Max(.5, bounds.Height * sampleScale), Fill = cutFill, Stroke = cutStroke, StrokeThickness = .8 };
                Canvas.SetLeft(ellipse, 16 + bounds.X * sampleScale); Canvas.SetTop(ellipse, 16 + bounds.Y * sampleScale); canvas.Children.Add(ellipse);
            }
            else
            {
                Polygon polygon = new() { Points = new PointCollection(primitive.Points.Select(point => new Point(16 + point.X * sampleScale, 16 + point.Y * sampleScale))), Fill = cutFill, Stroke = cutStroke, StrokeThickness = .8 };
                canvas.Children.Add(polygon);
            }
        }
        // The caption combines the pattern's display name with a summary of the faces it applies
        // to.
        var summary = new TextBlock { Text = GetBox2PatternDisplayName(state.PatternKind) + " · " + GetBox2PatternFaceSummary(state), Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), Padding = new Thickness(6, 3, 6, 3) };
        Canvas.SetLeft(summary, 14); Canvas.SetTop(summary, 12); canvas.Children.Add(summary);
    }
}
