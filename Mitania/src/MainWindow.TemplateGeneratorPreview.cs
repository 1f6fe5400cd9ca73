/*
 * Draws a to-scale preview of a generated template on a WPF canvas: a plate outline, optional
 * centre axes and ruler, a grid of elements and optional centre marks, and a size label above the
 * plate. The plate's width and height are fitted uniformly into the canvas, and every later shape
 * is positioned from the same origin and scale. Element centres come from the two pitch helpers,
 * which work in template units before scaling. Children are added in drawing order, so later
 * shapes paint over earlier ones.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow
    {
        private static void DrawTemplateGeneratorPreview(System.Windows.Controls.Canvas canvas, TemplateGeneratorSettings settings, TemplateBorderMode borderMode, TemplateCenterMarkMode markMode, bool addCenterAxes, TemplateRulerSettings rulerSettings)
        {
            // Clearing first means each call redraws the preview from scratch instead of stacking
            // on the previous drawing.
            canvas.Children.Clear();
            // ActualWidth and ActualHeight stay at 0 until layout has run, so fixed fallback sizes
            // keep the first draw usable.
            double canvasW = canvas.ActualWidth > 1 ? canvas.ActualWidth : 500;
            double canvasH = canvas.ActualHeight > 1 ? canvas.ActualHeight : 380;
            // For the 500×380 fallback, 380 × 0.07 = 26.6, which already lies inside the 16 to 34
            // clamp.
            double padding = Math.Clamp(Math.Min(canvasW, canvasH) * 0.07, 16, 34);
            double availableW = Math.Max(10, canvasW - padding * 2);
            double availableH = Math.Max(10, canvasH - padding * 2);
            // One scale for both axes keeps the aspect ratio, and the 0.001 floor avoids dividing
            // by zero. With 446.8×326.8 available and a 200×100 plate, the scale is min(2.234,
            // 3.268) = 2.234, so the plate is drawn 446.8×223.4 at (26.6, 78.3).
            double scale = Math.Min(availableW / Math.Max(0.001, settings.Width), availableH / Math.Max(0.001, settings.Height));
            double drawnW = settings.Width * scale;
            double drawnH = settings.Height * scale;
            double drawnX = (canvasW - drawnW) / 2;
            double drawnY = (canvasH - drawnH) / 2;

            Brush borderBrush = borderMode == TemplateBorderMode.Guide ? new SolidColorBrush(Color.FromRgb(105, 184, 255)) : new SolidColorBrush(Color.FromRgb(240, 91, 91));
            Brush axesBrush = new SolidColorBrush(Color.FromRgb(105, 184, 255));
            Brush markBrush = new SolidColorBrush(Color.FromRgb(255, 203, 92));
            Brush engravingBrush = new SolidColorBrush(Color.FromRgb(240, 91, 91));

            // With no border, a thin grey dashed outline still shows the plate's extent. The
            // corner radius is scaled like every other length.
            Rectangle border = new()
            {
                Width = drawnW,
                Height = drawnH,
                Stroke = borderMode == TemplateBorderMode.None ? new SolidColorBrush(Color.FromRgb(92, 104, 122)) : borderBrush,
                StrokeThickness = borderMode == TemplateBorderMode.None ? 1 : 1.5,
                StrokeDashArray = borderMode == TemplateBorderMode.None ? new DoubleCollection { 5, 4 } : null,
                RadiusX = settings.CornerRadius * scale,
                RadiusY = settings.CornerRadius * scale,
                Fill = new SolidColorBrush(Color.FromArgb(32, 180, 195, 215))
            };
            Canvas.SetLeft(border, drawnX);
            Canvas.SetTop(border, drawnY);
            canvas.Children.Add(border);

            if (addCenterAxes)
            {
                Line hAxis = new() { X1 = drawnX, Y1 = drawnY + drawnH / 2, X2 = drawnX + drawnW, Y2 = drawnY + drawnH / 2, Stroke = axesBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 }, Opacity = .75 };
                Line vAxis = new() { X1 = drawnX + drawnW / 2, Y1 = drawnY, X2 = drawnX + drawnW / 2, Y2 = drawnY + drawnH, Stroke = axesBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 }, Opacity = .75 };
                canvas.Children.Add(hAxis);
                canvas.Children.Add(vAxis);
            }

            if (rulerSettings.Enabled)
            {
                // The ruler is drawn before the elements, so elements and marks paint over it.
                DrawTemplateRulerPreview(canvas, settings, rulerSettings, drawnX, drawnY, scale, axesBrush, markBrush);
            }

            // Pitch and first centre are in template units, and each centre is converted to pixels
            // below with drawnX/drawnY plus scale.
            double pitchX = ResolveTemplatePitch(settings.Width, settings.MarginX, settings.Columns, settings.PitchX, settings.UseManualPitch);
            double pitchY = ResolveTemplatePitch(settings.Height, settings.MarginY, settings.Rows, settings.PitchY, settings.UseManualPitch);
            double firstX = ResolveTemplateFirstCenter(settings.Width, settings.MarginX, settings.Columns, settings.UseManualPitch);
            double firstY = ResolveTemplateFirstCenter(settings.Height, settings.MarginY, settings.Rows, settings.UseManualPitch);
            // The mark's half-length is 45% of the element's drawn size, capped at 7 px and never below 2.5.
            double mark = Math.Max(2.5, Math.Min(settings.ElementSize * scale * 0.45, 7));

            // A Rows or Columns value of zero or less skips the loop, leaving only the plate and
            // label.
            for (int row = 0; row < settings.Rows; row++)
            {
                for (int col = 0; col < settings.Columns; col++)
                {
                    // With width 200, margin 10, 4 columns and automatic spacing, the pitch is 45
                    // and the first centre is 32.5, giving centres at 32.5, 77.5, 122.5 and 167.5.
                    double cadX = firstX + col * pitchX;
                    double cadY = firstY + row * pitchY;
                    double x = drawnX + cadX * scale;
                    double y = drawnY + cadY * scale;

                    if (settings.ElementKind == TemplateElementKind.Circle)
                    {
                        // The 2 px floor keeps tiny elements visible at small scales.
                        double size = Math.Max(2, settings.ElementSize * scale);
                        Ellipse circle = new() { Width = size, Height = size, Stroke = engravingBrush, StrokeThickness = 1.25, Fill = new SolidColorBrush(Color.FromArgb(26, 240, 91, 91)) };
                        Canvas.SetLeft(circle, x - size / 2);
                        Canvas.SetTop(circle, y - size / 2);
                        canvas.Children.Add(circle);
                    }
                    else
                    {
                        // SlotLength replaces the width for a horizontal slot and the height for a
                        // vertical slot. Any other kind uses ElementSize on both sides.
                        double widthMm = settings.ElementKind == TemplateElementKind.HorizontalSlot ? settings.SlotLength : settings.ElementSize;
                        double heightMm = settings.ElementKind == TemplateElementKind.VerticalSlot ? settings.SlotLength : settings.ElementSize;
                        double w = Math.Max(2, widthMm * scale);
                        double h = Math.Max(2, heightMm * scale);
                        // For slots, a corner radius of half the shorter side gives fully rounded
                        // ends. Other rectangles keep square corners.
                        double radius = settings.ElementKind is TemplateElementKind.HorizontalSlot or TemplateElementKind.VerticalSlot ? Math.Min(w, h) / 2 : 0;
                        Rectangle rect = new() { Width = w, Height = h, Stroke = engravingBrush, StrokeThickness = 1.25, RadiusX = radius, RadiusY = radius, Fill = new SolidColorBrush(Color.FromArgb(26, 240, 91, 91)) };
                        Canvas.SetLeft(rect, x - w / 2);
                        Canvas.SetTop(rect, y - h / 2);
                        canvas.Children.Add(rect);
                    }

                    if (markMode == TemplateCenterMarkMode.None) continue;
                    // Engrave marks use the amber brush, and any other non-None mode reuses the
                    // blue axes brush.
                    Brush stroke = markMode == TemplateCenterMarkMode.Engrave ? markBrush : axesBrush;
                    Line a = new() { X1 = x - mark, Y1 = y, X2 = x + mark, Y2 = y, Stroke = stroke, StrokeThickness = 1 };
                    Line b = new() { X1 = x, Y1 = y - mark, X2 = x, Y2 = y + mark, Stroke = stroke, StrokeThickness = 1 };
                    canvas.Children.Add(a);
                    canvas.Children.Add(b);
                }
            }

            TextBlock label = new() { Text = $"{Fmt(settings.Width)} × {Fmt(settings.Height)} mm", Foreground = new SolidColorBrush(Color.FromRgb(180, 194, 212)), FontSize = 11 };
            // Measuring with unbounded space fills DesiredSize, which is needed to centre the
            // label and set it above the plate.
            label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, Math.Max(4, drawnX + (drawnW - label.DesiredSize.Width) / 2));
            // The Max clamps stop the label from leaving the canvas when the plate reaches the
            // left or top edge.
            Canvas.SetTop(label, Math.Max(2, drawnY - label.DesiredSize.Height - 5));
            canvas.Children.Add(label);
        }

        /// <summary>
        /// Automatic spacing splits the span inside the margins into equal cells, one element
        /// centred in each; a manual pitch is used as entered.
        /// </summary>
        private static double ResolveTemplatePitch(double size, double margin, int count, double manualPitch, bool useManualPitch)
        {
            // Math.Max(0, …) gives a pitch of 0 when the margins exceed the size, and Math.Max(1,
            // count) avoids dividing by zero. For example, (200 − 20) / 4 = 45.
            return useManualPitch ? manualPitch : Math.Max(0, size - 2 * margin) / Math.Max(1, count);
        }

        /// <summary>
        /// With automatic spacing the first centre sits half a cell inside the margin, so a single
        /// element lands in the middle; with a manual pitch it sits on the margin.
        /// </summary>
        private static double ResolveTemplateFirstCenter(double size, double margin, int count, bool useManualPitch)
        {
            // A manual pitch of 0 with the flag false forces the automatic pitch, so a manual
            // pitch never shifts the first centre.
            return useManualPitch ? margin : margin + ResolveTemplatePitch(size, margin, count, 0, false) / 2;
        }
    }
}
