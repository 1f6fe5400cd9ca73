/*
 * Draws the flat divider preview of the box onto a WPF Canvas, with millimetre rulers above and to
 * the left of the inner area. It also styles the pattern-choice and preview-mode buttons and
 * builds a labelled text-box-plus-slider row. DrawBox2Preview is the entry point. In Assembly mode
 * it hands off to DrawBox2AssemblyPreview. Otherwise it clears the canvas, updates the divider
 * state, gets a pixel layout, then adds rulers, outer and inner walls, one line per divider
 * segment, intersection dots and an info label, in that stacking order. The rulers turn internal
 * millimetres into pixels by dividing the layout's inner pixel size by the width or depth less two
 * wall thicknesses.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MColor = System.Windows.Media.Color;
using Point = System.Windows.Point;
using WColors = System.Windows.Media.Colors;
using WMessageBox = System.Windows.MessageBox;
using WOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds a horizontal ruler above and a vertical ruler left of the inner area, ticks through
        /// the two tick helpers, then a dashed projection line and millimetre callout at each inner
        /// wall and each divider position.
        /// </summary>
        private static void DrawBox2Rulers(Canvas canvas, BoxGenerator2State state, Box2PreviewLayout layout)
        {
            // Internal size is outer size less one wall on each side, clamped to 1 mm so the scale
            // below never divides by zero or a negative. Example: Width 100, Thickness 3 gives 94;
            // Width 5, Thickness 3 gives -1, clamped to 1.
            double internalWidth = Math.Max(1, state.Width - state.Thickness * 2);
            double internalDepth = Math.Max(1, state.Depth - state.Thickness * 2);
            // Pixels per millimetre, kept per axis, so each axis maps its own millimetres onto its
            // own pixel span.
            double scaleX = layout.InnerWidth / internalWidth;
            double scaleY = layout.InnerDepth / internalDepth;
            Brush ruler = new SolidColorBrush(MColor.FromRgb(138, 156, 184));
            Brush major = new SolidColorBrush(MColor.FromRgb(205, 224, 248));
            Brush cm = new SolidColorBrush(MColor.FromRgb(230, 240, 255));
            Brush text = new SolidColorBrush(MColor.FromRgb(205, 220, 240));
            Brush projection = new SolidColorBrush(MColor.FromArgb(170, 176, 194, 218));

            // Rulers sit 32 px above and 36 px left of the inner area; the tick helpers place
            // their labels further out, relative to these coordinates.
            double topY = layout.InnerY - 32;
            double leftX = layout.InnerX - 36;

            Line hr = new Line
            {
                X1 = layout.InnerX,
                X2 = layout.InnerX + layout.InnerWidth,
                Y1 = topY,
                Y2 = topY,
                Stroke = ruler,
                StrokeThickness = 1
            };
            canvas.Children.Add(hr);
            Line vr = new Line
            {
                X1 = leftX,
                X2 = leftX,
                Y1 = layout.InnerY,
                Y2 = layout.InnerY + layout.InnerDepth,
                Stroke = ruler,
                StrokeThickness = 1
            };
            canvas.Children.Add(vr);

            // Minor tick step is 1 mm when a millimetre spans at least 2 px, else 5 mm. Example:
            // 400 px over 94 mm is about 4.26 px/mm, giving 1 mm ticks; 150 px over 94 mm is about
            // 1.6, giving 5 mm ticks.
            double minorX = scaleX >= 2 ? 1 : 5;
            double minorY = scaleY >= 2 ? 1 : 5;
            DrawBox2HorizontalRulerTicks(canvas, layout, internalWidth, scaleX, topY, minorX, ruler, major, cm, text);
            DrawBox2VerticalRulerTicks(canvas, layout, internalDepth, scaleY, leftX, minorY, ruler, major, cm, text);

            // Callout positions are both inner walls plus each divider fraction times the internal
            // width, clamped to [0, internalWidth], so a fraction outside 0..1 lands on a wall.
            List<double> xPositions = new List<double> { 0, internalWidth };
            xPositions.AddRange(
                state.DividerXFractions.Select(
                    f => Math.Max(0, Math.Min(internalWidth, f * internalWidth))));
            List<double> yPositions = new List<double> { 0, internalDepth };
            yPositions.AddRange(
                state.DividerYFractions.Select(
                    f => Math.Max(0, Math.Min(internalDepth, f * internalDepth))));
            // Distinct drops exact duplicates, so a divider at fraction 0 or 1 shares one line and
            // label with the wall. Each position gets a dashed vertical line from the ruler down
            // to the inner bottom edge, with its label just right of it.
            foreach (double mm in xPositions.Distinct().OrderBy(v => v))
            {
                double x = layout.InnerX + mm * scaleX;
                AddBox2ProjectionLine(canvas, x, topY, x, layout.InnerY + layout.InnerDepth, projection);
                AddBox2RulerCallout(canvas, Fmt(mm), x + 3, topY + 5, text);
            }
            foreach (double mm in yPositions.Distinct().OrderBy(v => v))
            {
                double y = layout.InnerY + mm * scaleY;
                // Horizontal projections run from the left ruler across to the inner right edge.
                AddBox2ProjectionLine(canvas, leftX, y, layout.InnerX + layout.InnerWidth, y, projection);
                AddBox2RulerCallout(canvas, Fmt(mm), leftX + 5, y + 3, text);
            }
        }

        /// <summary>
        /// Walks the width from 0 in minorStep increments, classing each tick as boundary,
        /// centimetre, half-centimetre or plain, and labelling only boundaries and centimetres.
        /// </summary>
        private static void DrawBox2HorizontalRulerTicks(
            Canvas canvas,
            Box2PreviewLayout layout,
            double internalWidth,
            double scaleX,
            double topY,
            double minorStep,
            Brush rulerBrush,
            Brush majorBrush,
            Brush cmBrush,
            Brush textBrush)
        {
            // The 0.001 slack keeps the final tick when repeated addition leaves mm a hair above
            // internalWidth. With a 5 mm step and 94 mm width the loop stops at 90, and the end is
            // handled after the loop.
            for (double mm = 0; mm <= internalWidth + 0.001; mm += minorStep)
            {
                // A centimetre tick is a multiple of 10 within 0.001, and a half-centimetre tick a
                // multiple of 5. Every centimetre tick also counts as a half-centimetre tick, but
                // isCm is tested first in the length choice.
                bool isCm = Math.Abs(mm % 10) < 0.001;
                bool isHalfCm = Math.Abs(mm % 5) < 0.001;
                // A tick counts as the end boundary only if the stepping lands on internalWidth,
                // which fails when the width is not a multiple of the step.
                bool isBoundary = mm < 0.001 || Math.Abs(mm - internalWidth) < 0.001;
                double x = layout.InnerX + mm * scaleX;
                // Ticks are 13 px on centimetres, 9 px on half-centimetres and 5 px otherwise.
                // Boundaries get 15 px.
                double len = isBoundary ? 15.0 : isCm ?
                    13 :
                    isHalfCm ?
                        9 :
                        5;
                // Ticks hang downward from the ruler line. Boundary and centimetre ticks are
                // heavier and fully opaque; the rest are thinner at 75% opacity.
                canvas.Children.Add(new Line
                {
                    X1 = x, X2 = x, Y1 = topY, Y2 = topY + len,
                    Stroke = isCm || isBoundary ? cmBrush : rulerBrush,
                    StrokeThickness = isCm || isBoundary ? 1.15 : 0.75,
                    Opacity = isCm || isBoundary ? 1 : 0.75
                });
                if (isCm || isBoundary)
                {
                    // Boundaries show the raw millimetre value; centimetre ticks show mm / 10 with
                    // a " cm" suffix, so mm 30 is labelled as Fmt(3.0) + " cm".
                    string label = isBoundary ? Fmt(mm) : Fmt(mm / 10.0) + " cm";
                    TextBlock tb = new TextBlock
                    {
                        Text = Loc.T(label),
                        Foreground = textBrush,
                        FontSize = 10,
                        Background = new SolidColorBrush(MColor.FromArgb(130, 15, 18, 24))
                    };
                    // Boundary labels shift 8 px left of the tick and centimetre labels 15 px,
                    // both 18 px above the ruler.
                    Canvas.SetLeft(tb, x - (isBoundary ? 8 : 15));
                    Canvas.SetTop(tb, topY - 18);
                    canvas.Children.Add(tb);
                }
            }

            // If the width is not a whole number of steps, the loop never reached the end, so the
            // full width is labelled at the inner right edge (no tick line). Example: 94 / 5 =
            // 18.8, which differs from 19 by 0.2, so "94" is added; 94 / 1 is whole, and the loop
            // already labelled it.
            if (Math.Abs(internalWidth / minorStep - Math.Round(internalWidth / minorStep)) > 0.001)
            {
                double x = layout.InnerX + layout.InnerWidth;
                TextBlock tb = new TextBlock
                {
                    Text = Fmt(internalWidth),
                    Foreground = textBrush,
                    FontSize = 10,
                    Background = new SolidColorBrush(MColor.FromArgb(130, 15, 18, 24))
                };
                Canvas.SetLeft(tb, x - 18);
                Canvas.SetTop(tb, topY - 18);
                canvas.Children.Add(tb);
            }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal ticks, using the same classification and
        /// end-label rule. Ticks extend rightward from leftX, and labels sit 35 px left of the
        /// ruler and 8 px above each tick.
        /// </summary>
        private static void DrawBox2VerticalRulerTicks(
            Canvas canvas,
            Box2PreviewLayout layout,
            double internalDepth,
            double scaleY,
            double leftX,
            double minorStep,
            Brush rulerBrush,
            Brush majorBrush,
            Brush cmBrush,
            Brush textBrush)
        {
            for (double mm = 0; mm <= internalDepth + 0.001; mm += minorStep)
            {
                bool isCm = Math.Abs(mm % 10) < 0.001;
                bool isHalfCm = Math.Abs(mm % 5) < 0.001;
                bool isBoundary = mm < 0.001 || Math.Abs(mm - internalDepth) < 0.001;
                double y = layout.InnerY + mm * scaleY;
                double len = isBoundary ? 15.0 : isCm ?
                    13 :
                    isHalfCm ?
                        9 :
                        5;
                canvas.Children.Add(new Line
                {
                    X1 = leftX, X2 = leftX + len, Y1 = y, Y2 = y,
                    Stroke = isCm || isBoundary ? cmBrush : rulerBrush,
                    StrokeThickness = isCm || isBoundary ? 1.15 : 0.75,
                    Opacity = isCm || isBoundary ? 1 : 0.75
                });
                if (isCm || isBoundary)
                {
                    string label = isBoundary ? Fmt(mm) : Fmt(mm / 10.0) + " cm";
                    TextBlock tb = new TextBlock
                    {
                        Text = Loc.T(label),
                        Foreground = textBrush,
                        FontSize = 10,
                        Background = new SolidColorBrush(MColor.FromArgb(130, 15, 18, 24))
                    };
                    Canvas.SetLeft(tb, leftX - 35);
                    Canvas.SetTop(tb, y - 8);
                    canvas.Children.Add(tb);
                }
            }

            // Same whole-step test as the horizontal ruler. The depth label goes at the inner
            // bottom edge when the stepping fell short of it.
            if (Math.Abs(internalDepth / minorStep - Math.Round(internalDepth / minorStep)) > 0.001)
            {
                double y = layout.InnerY + layout.InnerDepth;
                TextBlock tb = new TextBlock
                {
                    Text = Fmt(internalDepth),
                    Foreground = textBrush,
                    FontSize = 10,
                    Background = new SolidColorBrush(MColor.FromArgb(130, 15, 18, 24))
                };
                Canvas.SetLeft(tb, leftX - 35);
                Canvas.SetTop(tb, y - 8);
                canvas.Children.Add(tb);
            }
        }

        /// <summary>
        /// Dashed, partly transparent guide line that mouse hit testing ignores, so it never
        /// catches clicks meant for elements beneath it.
        /// </summary>
        private static void AddBox2ProjectionLine(Canvas canvas, double x1, double y1, double x2, double y2, Brush brush)
        {
            Line line = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = brush,
                StrokeThickness = 1,
                Opacity = 0.62,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                IsHitTestVisible = false
            };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Small label with a translucent backing, passed through Loc.T, and ignored by hit testing
        /// like the projection lines.
        /// </summary>
        private static void AddBox2RulerCallout(Canvas canvas, string text, double x, double y, Brush textBrush)
        {
            TextBlock tb = new TextBlock
            {
                Text = Loc.T(text),
                Foreground = textBrush,
                FontSize = 10,
                Background = new SolidColorBrush(MColor.FromArgb(145, 15, 18, 24)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
        }

        /// <summary>
        /// In Assembly mode the method returns after delegating, so the clearing and divider
        /// preparation below run only for the Dividers view.
        /// </summary>
        private static void DrawBox2Preview(Canvas canvas, BoxGenerator2State state)
        {
            if (state.PreviewMode == Box2PreviewMode.Assembly)
            {
                DrawBox2AssemblyPreview(canvas, state);
                return;
            }

            // Every call rebuilds all children from state; without the clear, each redraw would
            // stack a new copy on the old one.
            canvas.Children.Clear();
            // Both run before the layout is taken and before any fraction or segment is read, so
            // everything drawn below reflects the state they leave.
            NormalizeBox2DividerFractions(state);
            PruneBox2RemovedDividerSegments(state);
            // Layout values are pixels; w, h, x0, y0 and th are the outer box rectangle and wall
            // thickness on the canvas.
            Box2PreviewLayout layout = GetBox2PreviewLayout(canvas, state);
            double w = layout.BoxWidth;
            double h = layout.BoxDepth;
            double x0 = layout.BoxX;
            double y0 = layout.BoxY;
            double th = layout.Thickness;

            // Rulers are added before the wall rectangles. Those have opaque fills and come later,
            // so they paint over any ruler or projection pixels they overlap.
            DrawBox2Rulers(canvas, state, layout);

            Rectangle outer = new Rectangle
            {
                Width = w,
                Height = h,
                Fill = new SolidColorBrush(MColor.FromRgb(31, 38, 49)),
                Stroke = new SolidColorBrush(MColor.FromRgb(95, 112, 138)),
                StrokeThickness = 2,
                RadiusX = 8,
                RadiusY = 8
            };
            Canvas.SetLeft(outer, x0);
            Canvas.SetTop(outer, y0);
            canvas.Children.Add(outer);

            // Inner rectangle is inset by the wall thickness on every side and clamped to at least
            // 1 px. Example: w 300 and th 10 give width 280 at x0 + 10.
            Rectangle inner = new Rectangle
            {
                Width = Math.Max(1, w - th * 2),
                Height = Math.Max(1, h - th * 2),
                Fill = new SolidColorBrush(MColor.FromRgb(42, 51, 64)),
                Stroke = new SolidColorBrush(MColor.FromRgb(70, 86, 108)),
                StrokeThickness = 1,
                RadiusX = 5,
                RadiusY = 5
            };
            Canvas.SetLeft(inner, x0 + th);
            Canvas.SetTop(inner, y0 + th);
            canvas.Children.Add(inner);

            Brush dividerBrush = new SolidColorBrush(MColor.FromRgb(130, 205, 255));
            Brush selectedBrush = new SolidColorBrush(MColor.FromRgb(255, 85, 85));
            Brush intersectionBrush = new SolidColorBrush(MColor.FromRgb(255, 196, 87));
            double innerX = layout.InnerX;
            double innerY = layout.InnerY;
            double innerW = layout.InnerWidth;
            double innerH = layout.InnerDepth;
            // Divider stroke is 75% of the pixel wall thickness but never under 4 px, so th 12
            // gives 9 and th 4 gives 4.
            double strokeW = Math.Max(4, th * .75);
            // Boundary lists are fractions along each divider's length, read with innerY/innerH
            // for X dividers and innerX/innerW for Y dividers. Each consecutive pair bounds one
            // segment, so n boundaries give n - 1 segments.
            List<double> xDividerSegments = GetBox2SegmentBoundaries(state, "X");
            List<double> yDividerSegments = GetBox2SegmentBoundaries(state, "Y");

            // Each X divider is a vertical line at its fraction of the inner width, drawn as
            // separate segments. A removed segment is still shown, dashed in selectedBrush at 45%
            // opacity with the restore tooltip. Each line's Tag records axis, divider index and
            // segment index.
            for (int i = 0; i < state.DividerXFractions.Count; i++)
            {
                double x = innerX + innerW * state.DividerXFractions[i];
                // With fewer than two boundaries the inner loop does not run and the divider draws
                // nothing.
                for (int segmentIndex = 0; segmentIndex < xDividerSegments.Count - 1; segmentIndex++)
                {
                    bool removed = IsBox2DividerSegmentRemoved(state, "X", i, segmentIndex);
                    double y1 = innerY + innerH * xDividerSegments[segmentIndex];
                    double y2 = innerY + innerH * xDividerSegments[segmentIndex + 1];
                    Line divider = new Line
                    {
                        X1 = x,
                        X2 = x,
                        Y1 = y1,
                        Y2 = y2,
                        Stroke = removed ? selectedBrush : dividerBrush,
                        StrokeThickness = strokeW,
                        Opacity = removed ? .45 : 1,
                        Cursor = Cursors.SizeWE,
                        Tag = new Box2DividerPreviewTag("X", i, segmentIndex),
                        ToolTip = removed ? Loc.K("Box.Divider.RestoreTooltip") : Loc.K("Box.Divider.EditTooltip")
                    };
                    if (removed)
                        divider.StrokeDashArray = new DoubleCollection { 4, 4 };
                    canvas.Children.Add(divider);
                }
            }

            // Y dividers mirror the X loop: horizontal lines at a fraction of the inner depth,
            // segmented along the width by yDividerSegments, with a north-south resize cursor.
            for (int i = 0; i < state.DividerYFractions.Count; i++)
            {
                double y = innerY + innerH * state.DividerYFractions[i];
                for (int segmentIndex = 0; segmentIndex < yDividerSegments.Count - 1; segmentIndex++)
                {
                    bool removed = IsBox2DividerSegmentRemoved(state, "Y", i, segmentIndex);
                    double x1 = innerX + innerW * yDividerSegments[segmentIndex];
                    double x2 = innerX + innerW * yDividerSegments[segmentIndex + 1];
                    Line divider = new Line
                    {
                        X1 = x1,
                        X2 = x2,
                        Y1 = y,
                        Y2 = y,
                        Stroke = removed ? selectedBrush : dividerBrush,
                        StrokeThickness = strokeW,
                        Opacity = removed ? .45 : 1,
                        Cursor = Cursors.SizeNS,
                        Tag = new Box2DividerPreviewTag("Y", i, segmentIndex),
                        ToolTip = removed ? Loc.K("Box.Divider.RestoreTooltip") : Loc.K("Box.Divider.EditTooltip")
                    };
                    if (removed)
                        divider.StrokeDashArray = new DoubleCollection { 4, 4 };
                    canvas.Children.Add(divider);
                }
            }

            // Dots are drawn only when both divider counts are positive. One 9 px dot goes at
            // every X/Y fraction pair, centred by subtracting 4.5, even where a crossing segment
            // is removed. Added after the divider lines, so the dots sit on top.
            if (state.DividersX > 0 && state.DividersY > 0)
            {
                for (int xi = 0; xi < state.DividerXFractions.Count; xi++)
                {
                    for (int yi = 0; yi < state.DividerYFractions.Count; yi++)
                    {
                        double cx = innerX + innerW * state.DividerXFractions[xi];
                        double cy = innerY + innerH * state.DividerYFractions[yi];
                        Ellipse point = new Ellipse
                        {
                            Width = 9,
                            Height = 9,
                            Fill = intersectionBrush,
                            Stroke = Brushes.Black,
                            StrokeThickness = 1
                        };
                        Canvas.SetLeft(point, cx - 4.5);
                        Canvas.SetTop(point, cy - 4.5);
                        canvas.Children.Add(point);
                    }
                }
            }

            // The label uses millimetres from state, not pixels. Example: 2 X and 1 Y dividers
            // with Width 100, Depth 60 and Thickness 3 give compartments 3 × 2, usable 94 × 54.
            double baseX = Math.Max(1, state.Width - state.Thickness * 2);
            double baseY = Math.Max(1, state.Depth - state.Thickness * 2);
            TextBlock info = new TextBlock
            {
                Text = Loc.F("RuntimeUI.005", $"{state.DividersX + 1} × {state.DividersY + 1} scomparti · utile {Fmt(baseX)} × {Fmt(baseY)} mm"),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(MColor.FromArgb(180, 0, 0, 0)),
                Padding = new Thickness(8, 4, 8, 4)
            };
            // Pinned 8 px inside the outer box's top-left corner and added last, so it is drawn
            // above everything else.
            Canvas.SetLeft(info, x0 + 8);
            Canvas.SetTop(info, y0 + 8);
            canvas.Children.Add(info);
        }

        /// <summary>
        /// Pattern kinds not listed fall through to "Pattern"; Hilbert returns a literal name
        /// rather than a Loc key.
        /// </summary>
        private static string GetBox2PatternDisplayName(Box2PatternKind kind) =>
            kind switch
            {
                Box2PatternKind.Brick => Loc.K("Box.Pattern.Brick"),
                Box2PatternKind.BasketWeave => Loc.K("Box.Pattern.BasketWeave"),
                Box2PatternKind.Herringbone => Loc.K("Box.Pattern.Herringbone"),
                Box2PatternKind.Chevron => Loc.K("Box.Pattern.Chevron"),
                Box2PatternKind.Diamond => Loc.K("Box.Pattern.Diamond"),
                Box2PatternKind.CircleGrid => Loc.K("Box.Pattern.CircleGrid"),
                Box2PatternKind.Hex => Loc.K("Box.Pattern.Hex"),
                Box2PatternKind.Lines => Loc.K("Box.Pattern.Lines"),
                Box2PatternKind.Dots => Loc.K("Box.Pattern.Dots"),
                Box2PatternKind.Concentric => Loc.K("Box.Pattern.Concentric"),
                Box2PatternKind.Waves => Loc.K("Box.Pattern.Waves"),
                Box2PatternKind.Hilbert => "Hilbert",
                _ => "Pattern"
            };

        /// <summary>
        /// Tag holds the kind so UpdateBox2PatternChoiceButtons can find the selected button;
        /// colours are left to that method.
        /// </summary>
        private static Button CreateBox2PatternChoiceButton(Box2PatternKind kind)
        {
            Button button = new Button
            {
                Content = GetBox2PatternDisplayName(kind),
                Tag = kind,
                Margin = new Thickness(3),
                Padding = new Thickness(6, 6, 6, 6),
                MinHeight = 34,
                Cursor = Cursors.Hand,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(1)
            };
            return button;
        }

        /// <summary>
        /// Restyles every button on each call; a button is active when its Tag is a Box2PatternKind
        /// equal to selected. Disabling works through hit testing, focus and tab stop rather than
        /// IsEnabled, with opacity reset to 1. Disabled buttons therefore stay fully visible in
        /// muted brushes, and the active one still stands out by border, text colour and weight.
        /// </summary>
        private static void UpdateBox2PatternChoiceButtons(IEnumerable<Button> buttons, Box2PatternKind selected, bool enabled = true)
        {
            foreach (Button button in buttons)
            {
                bool active = button.Tag is Box2PatternKind kind && kind == selected;
                button.IsHitTestVisible = enabled;
                button.Focusable = enabled;
                button.IsTabStop = enabled;
                button.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
                button.Opacity = 1;
                if (!enabled)
                {
                    button.Background = new SolidColorBrush(MColor.FromRgb(31, 37, 47));
                    button.BorderBrush = active ?
                        new SolidColorBrush(MColor.FromRgb(78, 94, 116)) :
                        new SolidColorBrush(MColor.FromRgb(55, 65, 80));
                    button.Foreground = active ?
                        new SolidColorBrush(MColor.FromRgb(190, 204, 224)) :
                        new SolidColorBrush(MColor.FromRgb(155, 166, 182));
                    button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                }
                else
                {
                    button.Background = active ?
                        new SolidColorBrush(MColor.FromRgb(49, 124, 220)) :
                        new SolidColorBrush(MColor.FromRgb(42, 49, 62));
                    button.BorderBrush = active ?
                        new SolidColorBrush(MColor.FromRgb(95, 169, 255)) :
                        new SolidColorBrush(MColor.FromRgb(74, 85, 105));
                    button.Foreground = Brushes.White;
                    button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// Each button is active only when mode equals its own value, so at most one is
        /// highlighted; a mode matching neither leaves both plain.
        /// </summary>
        private static void UpdateBox2PreviewModeButtons(Button assemblyButton, Button dividersButton, Box2PreviewMode mode)
        {
            void Apply(Button button, bool active)
            {
                button.Background = active ?
                    new SolidColorBrush(MColor.FromRgb(49, 124, 220)) :
                    new SolidColorBrush(MColor.FromRgb(42, 49, 62));
                button.BorderBrush = active ?
                    new SolidColorBrush(MColor.FromRgb(95, 169, 255)) :
                    new SolidColorBrush(MColor.FromRgb(74, 85, 105));
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }

            Apply(assemblyButton, mode == Box2PreviewMode.Assembly);
            Apply(dividersButton, mode == Box2PreviewMode.Dividers);
        }

        /// <summary>
        /// Builds a two-row, two-column grid: label in a star column, text box in a fixed 116 px
        /// column, and the slider on the second row spanning both. The given box and slider have
        /// their layout properties overwritten and become children of this grid. WPF throws if
        /// either already has another parent.
        /// </summary>
        private static Grid CreateBox2PatternMetricRow(string label, TextBox box, Slider slider)
        {
            Grid grid = new Grid { Margin = new Thickness(0, 4, 0, 6) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });

            TextBlock text = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = new SolidColorBrush(MColor.FromRgb(205, 213, 226)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(text, 0);
            Grid.SetColumn(text, 0);
            grid.Children.Add(text);

            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.MinWidth = 100;
            Grid.SetRow(box, 0);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);

            slider.Margin = new Thickness(0, 4, 0, 0);
            slider.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetRow(slider, 1);
            Grid.SetColumnSpan(slider, 2);
            grid.Children.Add(slider);
            return grid;
        }
    }
}
