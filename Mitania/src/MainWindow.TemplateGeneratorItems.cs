/*
 * Builds the workspace items for a generated template sheet: an optional border rectangle, a grid
 * of holes or slots with optional center crosses, optional center axes, and an optional ruler. It
 * also draws a scaled preview of that ruler, or an error message, on a WPF canvas.
 * CreateTemplateGeneratorItems lays out the grid and appends the items from
 * CreateTemplateRulerItems last. The ruler export, the ruler preview and the item counts all take
 * their ticks from BuildTemplateRulerTicks and the same effective edge offset, so all three agree
 * on tick positions and labels. In each of them the vertical ruler drops its zero label when both
 * rulers are drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Items are added in a fixed order: the border, then for each cell its element followed by
        /// its two center-mark lines, then the center axes, then the ruler. Cells run row by row,
        /// and names use 1-based column-row numbers, so the cell at column 0, row 2 is named with
        /// "1-3".
        /// </summary>
        private List<WorkspaceItem> CreateTemplateGeneratorItems(
            TemplateGeneratorSettings settings,
            TemplateBorderMode borderMode,
            TemplateCenterMarkMode centerMarkMode,
            bool addCenterAxes,
            TemplateRulerSettings rulerSettings)
        {
            List<WorkspaceItem> items = new List<WorkspaceItem>();
            // The border is a rectangle from 0,0 that spans the whole sheet and takes the sheet's
            // corner radius. Cut mode gives it the Cut operation and a 0.45 stroke, and Guide mode
            // gives the Guide operation and a 0.35 stroke.
            if (borderMode != TemplateBorderMode.None)
            {
                var sheetItem = WorkspaceItem.CreateRectangle(0, 0, settings.Width, settings.Height);
                sheetItem.RectangleCornerRadius = settings.CornerRadius;
                sheetItem.Name = borderMode == TemplateBorderMode.Cut ? "Dima bordo taglio" : "Dima bordo guida";
                sheetItem.Operation = borderMode == TemplateBorderMode.Cut ? OperationKind.Cut : OperationKind.Guide;
                sheetItem.StrokeThickness = borderMode == TemplateBorderMode.Cut ? 0.45 : 0.35;
                items.Add(sheetItem);
            }

            // Pitch and first center are worked out separately for each axis, and both helpers
            // receive the same UseManualPitch flag. The grid positions below depend only on these
            // four values.
            double pitchX = ResolveTemplatePitch(settings.Width, settings.MarginX, settings.Columns, settings.PitchX, settings.UseManualPitch);
            double pitchY = ResolveTemplatePitch(settings.Height, settings.MarginY, settings.Rows, settings.PitchY, settings.UseManualPitch);
            double firstCenterX = ResolveTemplateFirstCenter(settings.Width, settings.MarginX, settings.Columns, settings.UseManualPitch);
            double firstCenterY = ResolveTemplateFirstCenter(settings.Height, settings.MarginY, settings.Rows, settings.UseManualPitch);
            // Each arm of a center cross is 45% of the element size, limited to the range 1.5 to
            // 5. For example, an element size of 4 gives 1.8, a size of 20 gives 9, which is cut
            // to 5, and a size of 2 gives 0.9, which is raised to 1.5.
            double markSize = Math.Max(1.5, Math.Min(settings.ElementSize * 0.45, 5));
            for (int row = 0; row < settings.Rows; row++)
            {
                for (int column = 0; column < settings.Columns; column++)
                {
                    // A cell's center is the first center plus its index times the pitch. For
                    // example, firstCenterX 10 with pitchX 20 puts column 2 at 50.
                    double centerX = firstCenterX + (column * pitchX);
                    double centerY = firstCenterY + (row * pitchY);
                    var element = CreateTemplateElement(settings, centerX, centerY);
                    // The default arm names every element kind not listed here, Circle included.
                    element.Name = settings.ElementKind switch
                    {
                        TemplateElementKind.Square => $"Foro quadrato {column + 1}-{row + 1}",
                        TemplateElementKind.HorizontalSlot => $"Asola H {column + 1}-{row + 1}",
                        TemplateElementKind.VerticalSlot => $"Asola V {column + 1}-{row + 1}",
                        _ => $"Foro {column + 1}-{row + 1}"
                    };
                    // Every grid element is a Cut, whatever the border mode is.
                    element.Operation = OperationKind.Cut;
                    element.StrokeThickness = 0.35;
                    items.Add(element);

                    // The cross is two lines through the element center, each 2·markSize long, so
                    // the center falls at each line's midpoint.
                    if (centerMarkMode != TemplateCenterMarkMode.None)
                    {
                        var markOperation = centerMarkMode == TemplateCenterMarkMode.Engrave
                            ? OperationKind.Engrave
                            : OperationKind.Guide;
                        // The line starts markSize to the left of the center and runs 2·markSize
                        // along x with no change in y.
                        var horizontal = WorkspaceItem.CreateLine(centerX - markSize, centerY, markSize * 2, 0);
                        horizontal.Name = $"Centro {column + 1}-{row + 1} H";
                        horizontal.Operation = markOperation;
                        horizontal.StrokeThickness = 0.25;
                        items.Add(horizontal);

                        var vertical = WorkspaceItem.CreateLine(centerX, centerY - markSize, 0, markSize * 2);
                        vertical.Name = $"Centro {column + 1}-{row + 1} V";
                        vertical.Operation = markOperation;
                        vertical.StrokeThickness = 0.25;
                        items.Add(vertical);
                    }
                }
            }

            // The axes cross the whole sheet through its midpoint and are always Guide lines.
            if (addCenterAxes)
            {
                var horizontal = WorkspaceItem.CreateLine(0, settings.Height / 2, settings.Width, 0);
                horizontal.Name = "Asse centrale orizzontale";
                horizontal.Operation = OperationKind.Guide;
                horizontal.StrokeThickness = 0.25;
                items.Add(horizontal);

                var vertical = WorkspaceItem.CreateLine(settings.Width / 2, 0, 0, settings.Height);
                vertical.Name = "Asse centrale verticale";
                vertical.Operation = OperationKind.Guide;
                vertical.StrokeThickness = 0.25;
                items.Add(vertical);
            }

            // Ruler items come after all grid and axis items.
            if (rulerSettings.Enabled)
            {
                items.AddRange(CreateTemplateRulerItems(settings, rulerSettings));
            }

            return items;
        }

        /// <summary>
        /// A circle is an ellipse placed by the top-left corner of its bounding box, with
        /// ElementSize as its diameter. Every other kind is a centered rectangle.
        /// </summary>
        private static WorkspaceItem CreateTemplateElement(TemplateGeneratorSettings settings, double centerX, double centerY)
        {
            if (settings.ElementKind == TemplateElementKind.Circle)
            {
                double radius = settings.ElementSize / 2;
                return WorkspaceItem.CreateEllipse(centerX - radius, centerY - radius, settings.ElementSize, settings.ElementSize, true);
            }

            double width = settings.ElementSize;
            double height = settings.ElementSize;
            double cornerRadius = 0;
            // A slot uses a corner radius of half its short side, which rounds both ends fully.
            // For example, SlotLength 12 with ElementSize 4 gives a 12×4 rectangle with radius 2.
            // A square falls through both branches and keeps ElementSize on both sides with radius
            // 0.
            if (settings.ElementKind == TemplateElementKind.HorizontalSlot)
            {
                width = settings.SlotLength;
                height = settings.ElementSize;
                cornerRadius = settings.ElementSize / 2;
            }
            else if (settings.ElementKind == TemplateElementKind.VerticalSlot)
            {
                width = settings.ElementSize;
                height = settings.SlotLength;
                cornerRadius = settings.ElementSize / 2;
            }

            // The top-left corner is the center minus half the width and half the height.
            var element = WorkspaceItem.CreateRectangle(centerX - width / 2, centerY - height / 2, width, height);
            element.RectangleCornerRadius = cornerRadius;
            return element;
        }

        /// <summary>
        /// Millimeters and any unlisted unit value both return "mm".
        /// </summary>
        private static string GetTemplateRulerUnitShortLabel(TemplateRulerUnit unit)
        {
            switch (unit)
            {
                case TemplateRulerUnit.Centimeters: return "cm";
                case TemplateRulerUnit.Inches: return "in";
                default: return "mm";
            }
        }

        /// <summary>
        /// Returns tick distances in millimetres, measured from the ruler's zero end. The list is
        /// empty when the ruler is disabled or the length is 0.001 or less.
        /// </summary>
        private static List<TemplateRulerTick> BuildTemplateRulerTicks(double length, TemplateRulerSettings rulerSettings)
        {
            List<TemplateRulerTick> ticks = new List<TemplateRulerTick>();
            if (!rulerSettings.Enabled || length <= 0.001)
            {
                return ticks;
            }

            bool inches = rulerSettings.Unit == TemplateRulerUnit.Inches;
            // For inches, minor ticks fall every 1/16 in (1.5875 mm) and numbered ticks every inch
            // (25.4 mm). Centimeters share the millimetre spacing: minor ticks every 1 mm and
            // numbers every 10 mm.
            double minorStep = inches ? 1.5875 : 1;
            double numberedMajorStep = inches ? 25.4 : 10;
            // requiredSteps counts the numbered positions, zero included. Above 600, the numbered
            // step is multiplied by a whole factor. For example, a 7000 mm metric ruler gives
            // floor(700 + 1) = 701, and ceil(701 / 600) = 2, so numbers fall every 20 mm.
            int requiredSteps = (int)Math.Floor((length / numberedMajorStep) + 1);
            const int maximumNumberedSteps = 600;
            double majorStep = requiredSteps > maximumNumberedSteps
                ? numberedMajorStep * Math.Ceiling(requiredSteps / (double)maximumNumberedSteps)
                : numberedMajorStep;
            // Minor ticks are used only when they are switched on and there are at most 600 of
            // them. Otherwise every tick sits on majorStep and is numbered. For example, an 800 mm
            // ruler makes 800 minor steps, which is over the limit, so it falls back to 10 mm
            // steps.
            double step = rulerSettings.ShowMinorTicks && (length / minorStep) <= maximumNumberedSteps ? minorStep : majorStep;
            // The 0.001 allowance keeps a tick that falls exactly on the far end, despite rounding
            // in index * step.
            double maximumDistance = length + 0.001;
            const int maximumTickCount = 650;
            // The loop stops at 650 ticks, whatever the step.
            for (int index = 0; index < maximumTickCount; index++)
            {
                double distance = index * step;
                if (distance > maximumDistance)
                {
                    break;
                }

                // Numbered ticks are 5 long. Other inch ticks are 4.0 at half inches, 3.2 at
                // quarters, 2.6 at eighths and 2.0 at sixteenths. Other metric ticks are 3.5 at
                // each 5 mm and 2 elsewhere.
                bool isNumbered = IsTemplateRulerMultiple(distance, majorStep);
                double tickLength = isNumbered
                    ? 5
                    : (inches
                        ? (IsTemplateRulerMultiple(distance, 12.7) ? 4.0
                            : IsTemplateRulerMultiple(distance, 6.35) ? 3.2
                            : IsTemplateRulerMultiple(distance, 3.175) ? 2.6
                            : 2.0)
                        : (IsTemplateRulerMultiple(distance, 5) ? 3.5 : 2));
                // A label appears only on numbered ticks when ShowNumbers is set. The millimetre
                // distance is converted to the display unit before formatting, so 30 mm reads as 3
                // in centimeters and 50.8 mm as 2 in inches.
                string? label = rulerSettings.ShowNumbers && isNumbered
                    ? (rulerSettings.Unit == TemplateRulerUnit.Centimeters
                        ? Fmt(distance / 10.0)
                        : rulerSettings.Unit == TemplateRulerUnit.Inches
                            ? Fmt(distance / 25.4)
                            : Fmt(distance))
                    : null;
                ticks.Add(new TemplateRulerTick(distance, tickLength, label));
            }

            return ticks;
        }

        /// <summary>
        /// The value counts as a multiple when it lies within 0.02 of the nearest whole multiple of
        /// step. For example, 76.2 / 12.7 rounds to 6 with a residue near 0, so it is true. 77.7875
        /// / 12.7 rounds to 6 but leaves 1.5875, so it is false. A step of 0.0001 or less always
        /// gives false.
        /// </summary>
        private static bool IsTemplateRulerMultiple(double value, double step)
        {
            if (step <= 0.0001)
            {
                return false;
            }

            double quotient = Math.Round(value / step);
            return Math.Abs(value - (quotient * step)) <= 0.02;
        }

        /// <summary>
        /// The ruler is set in from the edge by at least the sheet's corner radius. An EdgeOffset
        /// of 2 on a sheet with corner radius 6 places the base line at 6.
        /// </summary>
        private static double GetEffectiveTemplateRulerOffset(TemplateGeneratorSettings settings, TemplateRulerSettings rulerSettings)
        {
            return Math.Max(rulerSettings.EdgeOffset, settings.CornerRadius);
        }

        /// <summary>
        /// These counts follow CreateTemplateRulerItems: each drawn ruler adds one base line, all
        /// of its ticks and its labelled ticks. The vertical ruler loses its zero label when both
        /// rulers are drawn.
        /// </summary>
        private static void GetTemplateRulerItemCounts(TemplateGeneratorSettings settings, TemplateRulerSettings rulerSettings,
            out int tickCount, out int labelCount, out int baseLineCount)
        {
            tickCount = 0;
            labelCount = 0;
            baseLineCount = 0;
            if (!rulerSettings.Enabled)
            {
                return;
            }

            bool drawHorizontal = rulerSettings.Orientation is TemplateRulerOrientation.Horizontal or TemplateRulerOrientation.Both;
            bool drawVertical = rulerSettings.Orientation is TemplateRulerOrientation.Vertical or TemplateRulerOrientation.Both;
            if (drawHorizontal)
            {
                var ticks = BuildTemplateRulerTicks(settings.Width, rulerSettings);
                tickCount += ticks.Count;
                baseLineCount++;
                labelCount += ticks.Count(t => t.Label != null);
            }

            if (drawVertical)
            {
                var ticks = BuildTemplateRulerTicks(settings.Height, rulerSettings);
                tickCount += ticks.Count;
                baseLineCount++;
                int verticalLabelCount = ticks.Count(t => t.Label != null);
                // This is the same zero-label test that CreateTemplateRulerItems and the preview
                // apply, so the count matches the items produced. Math.Max keeps the total from
                // going below zero.
                if (rulerSettings.Orientation == TemplateRulerOrientation.Both && ticks.Any(t => t.Label != null && Math.Abs(t.Distance) <= 0.001))
                {
                    verticalLabelCount--;
                }
                labelCount += Math.Max(0, verticalLabelCount);
            }
        }

        private static List<WorkspaceItem> CreateTemplateRulerItems(TemplateGeneratorSettings settings, TemplateRulerSettings rulerSettings)
        {
            List<WorkspaceItem> items = new List<WorkspaceItem>();
            if (!rulerSettings.Enabled)
            {
                return items;
            }

            // Any MarkMode other than Guide produces Engrave marks.
            OperationKind markOperation = rulerSettings.MarkMode == TemplateRulerMarkMode.Guide
                ? OperationKind.Guide
                : OperationKind.Engrave;
            // The corner becomes two flags that give the edges where both base lines sit and where
            // tick distance 0 begins.
            bool top = rulerSettings.Corner is TemplateRulerCorner.TopLeft or TemplateRulerCorner.TopRight;
            bool left = rulerSettings.Corner is TemplateRulerCorner.BottomLeft or TemplateRulerCorner.TopLeft;
            bool drawHorizontal = rulerSettings.Orientation is TemplateRulerOrientation.Horizontal or TemplateRulerOrientation.Both;
            bool drawVertical = rulerSettings.Orientation is TemplateRulerOrientation.Vertical or TemplateRulerOrientation.Both;
            double edgeOffset = GetEffectiveTemplateRulerOffset(settings, rulerSettings);

            if (drawHorizontal)
            {
                // The horizontal base line sits edgeOffset from the top or bottom edge. The sign
                // makes ticks grow downward from a top line and upward from a bottom line, toward
                // the sheet interior.
                double lineY = top ? edgeOffset : settings.Height - edgeOffset;
                double inward = top ? 1 : -1;
                bool mirrorFromRight = !left;
                var baseLine = WorkspaceItem.CreateLine(0, lineY, settings.Width, 0);
                baseLine.Name = "Righello orizzontale - linea base";
                baseLine.Operation = markOperation;
                baseLine.StrokeThickness = 0.2;
                items.Add(baseLine);
                foreach (var tick in BuildTemplateRulerTicks(settings.Width, rulerSettings))
                {
                    // When the corner is on the right, distances are measured from the right edge.
                    // For example, on a sheet 300 wide a 40 mm tick lands at x 260.
                    double tickX = mirrorFromRight ? settings.Width - tick.Distance : tick.Distance;
                    var item = WorkspaceItem.CreateLine(tickX, lineY, 0, inward * tick.Length);
                    // The tick name carries its millimetre distance, whatever the display unit.
                    item.Name = "Righello H tacca " + Fmt(tick.Distance);
                    item.Operation = markOperation;
                    item.StrokeThickness = 0.2;
                    items.Add(item);
                    if (tick.Label != null)
                    {
                        items.Add(CreateTemplateRulerLabel(settings, tick.Label, tickX, lineY, inward, true, rulerSettings.FontSize, markOperation));
                    }
                }
            }

            if (drawVertical)
            {
                double lineX = left ? edgeOffset : settings.Width - edgeOffset;
                double inward = left ? 1 : -1;
                bool mirrorFromBottom = !top;
                var baseLine = WorkspaceItem.CreateLine(lineX, 0, 0, settings.Height);
                baseLine.Name = "Righello verticale - linea base";
                baseLine.Operation = markOperation;
                baseLine.StrokeThickness = 0.2;
                items.Add(baseLine);
                foreach (var tick in BuildTemplateRulerTicks(settings.Height, rulerSettings))
                {
                    double tickY = mirrorFromBottom ? settings.Height - tick.Distance : tick.Distance;
                    var item = WorkspaceItem.CreateLine(lineX, tickY, inward * tick.Length, 0);
                    item.Name = "Righello V tacca " + Fmt(tick.Distance);
                    item.Operation = markOperation;
                    item.StrokeThickness = 0.2;
                    items.Add(item);
                    // The zero label is skipped on the vertical ruler when both rulers are drawn,
                    // which matches the count in GetTemplateRulerItemCounts.
                    if (tick.Label != null
                        && !(rulerSettings.Orientation == TemplateRulerOrientation.Both && Math.Abs(tick.Distance) <= 0.001))
                    {
                        items.Add(CreateTemplateRulerLabel(settings, tick.Label, lineX, tickY, inward, false, rulerSettings.FontSize, markOperation));
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// The label box is sized from font size and character count. For example, font size 3 and
        /// "120" give a width of max(3.45, 6.3) = 6.3 and a height of 3. The clearance of 5 equals
        /// the length of a numbered tick, and 0.8 more keeps the text past its tip.
        /// Horizontal-ruler labels are centered on the tick, and vertical-ruler labels sit beside
        /// it, centered vertically.
        /// </summary>
        private static WorkspaceItem CreateTemplateRulerLabel(TemplateGeneratorSettings settings,
            string label, double axisX, double axisY, double inward, bool horizontalRuler,
            double fontSize, OperationKind operation)
        {
            double width = Math.Max(fontSize * 1.15, label.Length * fontSize * 0.70);
            double height = Math.Max(1, fontSize);
            double clearance = 5;
            double labelGap = 0.8;
            double left;
            double top;
            if (horizontalRuler)
            {
                left = axisX - (width / 2);
                top = inward > 0
                    ? axisY + clearance + labelGap
                    : axisY - clearance - labelGap - height;
            }
            else
            {
                left = inward > 0
                    ? axisX + clearance + labelGap
                    : axisX - clearance - labelGap - width;
                top = axisY - (height / 2);
            }

            // Labels are kept inside the sheet. The Math.Max(0, …) bound stops Math.Clamp from
            // throwing when a label is wider or taller than the sheet; such a label is pinned at
            // 0.
            left = Math.Clamp(left, 0, Math.Max(0, settings.Width - width));
            top = Math.Clamp(top, 0, Math.Max(0, settings.Height - height));
            var labelItem = WorkspaceItem.CreateText(left, top, label);
            labelItem.Width = width;
            labelItem.Height = height;
            labelItem.FontSize = fontSize;
            // The text styling is set explicitly to plain, straight, unrotated Arial.
            labelItem.FontFamilyName = "Arial";
            labelItem.RotationDegrees = 0;
            labelItem.TextCurveAmount = 0;
            labelItem.TextCurveCenterOffset = 0;
            labelItem.IsTextWaveEnabled = false;
            labelItem.TextHorizontalSpacing = 0;
            labelItem.TextVerticalSpacing = 0;
            labelItem.Operation = operation;
            labelItem.Name = "Righello numero " + label;
            return labelItem;
        }

        /// <summary>
        /// Maps millimetres to canvas pixels as origin + mm·scale and uses the same ticks, corner
        /// flags and offset as CreateTemplateRulerItems. Lines are drawn at a fixed 1-pixel stroke.
        /// </summary>
        private static void DrawTemplateRulerPreview(Canvas canvas, TemplateGeneratorSettings settings,
            TemplateRulerSettings rulerSettings, double originX, double originY, double scale,
            Brush guideStroke, Brush engraveStroke)
        {
            if (!rulerSettings.Enabled)
            {
                return;
            }

            // The brush choice matches markOperation: Guide uses the guide brush, and every other
            // mode uses the engrave brush.
            Brush rulerBrush = rulerSettings.MarkMode == TemplateRulerMarkMode.Guide ? guideStroke : engraveStroke;
            bool top = rulerSettings.Corner is TemplateRulerCorner.TopLeft or TemplateRulerCorner.TopRight;
            bool left = rulerSettings.Corner is TemplateRulerCorner.BottomLeft or TemplateRulerCorner.TopLeft;
            bool drawHorizontal = rulerSettings.Orientation is TemplateRulerOrientation.Horizontal or TemplateRulerOrientation.Both;
            bool drawVertical = rulerSettings.Orientation is TemplateRulerOrientation.Vertical or TemplateRulerOrientation.Both;
            double edgeOffset = GetEffectiveTemplateRulerOffset(settings, rulerSettings);

            if (drawHorizontal)
            {
                double y = originY + ((top ? edgeOffset : settings.Height - edgeOffset) * scale);
                double inward = top ? 1 : -1;
                bool mirrorFromRight = !left;
                canvas.Children.Add(new Line
                {
                    X1 = originX,
                    Y1 = y,
                    X2 = originX + (settings.Width * scale),
                    Y2 = y,
                    Stroke = rulerBrush,
                    StrokeThickness = 1,
                    Opacity = 0.9
                });
                foreach (var tick in BuildTemplateRulerTicks(settings.Width, rulerSettings))
                {
                    double x = originX + ((mirrorFromRight ? settings.Width - tick.Distance : tick.Distance) * scale);
                    // Ticks are never shorter than 2 pixels. At scale 0.3, a 2 mm tick would be
                    // 0.6 px and is drawn at 2.
                    double tickLength = Math.Max(2, tick.Length * scale);
                    canvas.Children.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x,
                        Y2 = y + (inward * tickLength),
                        Stroke = rulerBrush,
                        StrokeThickness = 1,
                        Opacity = 0.95
                    });
                    // Numbers are drawn only when 10 mm spans at least 24
                    // pixels. Zoomed-out previews show ticks without numbers.
                    if (tick.Label != null && scale * 10 >= 24)
                    {
                        // The preview font is held between 7 and 12 pixels. For example, FontSize
                        // 3 at scale 2.4 gives 7.2.
                        var text = new TextBlock
                        {
                            Text = tick.Label,
                            Foreground = rulerBrush,
                            FontSize = Math.Clamp(rulerSettings.FontSize * scale, 7, 12),
                            Opacity = 0.95
                        };
                        // Measuring with unbounded space fills DesiredSize, which the centering
                        // and clamping below need before the text is placed.
                        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        double labelX = x - (text.DesiredSize.Width / 2);
                        // The label is kept within the sheet's pixel rectangle, and Math.Max keeps
                        // the clamp range valid when the text is wider than the sheet.
                        labelX = Math.Clamp(labelX, originX, Math.Max(originX, originX + (settings.Width * scale) - text.DesiredSize.Width));
                        double labelY = inward > 0
                            ? y + tickLength + 2
                            : y - tickLength - text.DesiredSize.Height - 2;
                        labelY = Math.Clamp(labelY, originY, Math.Max(originY, originY + (settings.Height * scale) - text.DesiredSize.Height));
                        Canvas.SetLeft(text, labelX);
                        Canvas.SetTop(text, labelY);
                        canvas.Children.Add(text);
                    }
                }
            }

            if (drawVertical)
            {
                double x = originX + ((left ? edgeOffset : settings.Width - edgeOffset) * scale);
                double inward = left ? 1 : -1;
                bool mirrorFromBottom = !top;
                canvas.Children.Add(new Line
                {
                    X1 = x,
                    Y1 = originY,
                    X2 = x,
                    Y2 = originY + (settings.Height * scale),
                    Stroke = rulerBrush,
                    StrokeThickness = 1,
                    Opacity = 0.9
                });
                foreach (var tick in BuildTemplateRulerTicks(settings.Height, rulerSettings))
                {
                    double y = originY + ((mirrorFromBottom ? settings.Height - tick.Distance : tick.Distance) * scale);
                    double tickLength = Math.Max(2, tick.Length * scale);
                    canvas.Children.Add(new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = x + (inward * tickLength),
                        Y2 = y,
                        Stroke = rulerBrush,
                        StrokeThickness = 1,
                        Opacity = 0.95
                    });
                    // Labels here pass the same pixel-density test as the horizontal ruler and the
                    // same zero-label filter as CreateTemplateRulerItems.
                    if (tick.Label != null
                        && scale * 10 >= 24
                        && !(rulerSettings.Orientation == TemplateRulerOrientation.Both && Math.Abs(tick.Distance) <= 0.001))
                    {
                        var text = new TextBlock
                        {
                            Text = tick.Label,
                            Foreground = rulerBrush,
                            FontSize = Math.Clamp(rulerSettings.FontSize * scale, 7, 12),
                            Opacity = 0.95
                        };
                        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // The label starts 2 px beyond the tick tip, on the inward side.
                        double labelX = inward > 0
                            ? x + tickLength + 2
                            : x - tickLength - text.DesiredSize.Width - 2;
                        double labelY = y - (text.DesiredSize.Height / 2);
                        labelX = Math.Clamp(labelX, originX, Math.Max(originX, originX + (settings.Width * scale) - text.DesiredSize.Width));
                        labelY = Math.Clamp(labelY, originY, Math.Max(originY, originY + (settings.Height * scale) - text.DesiredSize.Height));
                        Canvas.SetLeft(text, labelX);
                        Canvas.SetTop(text, labelY);
                        canvas.Children.Add(text);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces everything on the canvas with the localized message, centered. If the canvas
        /// has not been laid out yet and its actual size is 1 or less, a 420×300 area is assumed.
        /// </summary>
        private static void DrawTemplatePreviewError(Canvas canvas, string message)
        {
            canvas.Children.Clear();
            double width = canvas.ActualWidth > 1 ? canvas.ActualWidth : 420;
            double height = canvas.ActualHeight > 1 ? canvas.ActualHeight : 300;
            var text = new TextBlock
            {
                Text = Loc.T(message),
                Foreground = new SolidColorBrush(Color.FromRgb(255, 194, 115)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Width = Math.Max(120, width - 40)
            };
            // Measuring at the fixed width gives the wrapped height that is used to center the
            // text vertically. Its top is never above 16.
            text.Measure(new Size(text.Width, double.PositiveInfinity));
            Canvas.SetLeft(text, 20);
            Canvas.SetTop(text, Math.Max(16, (height - text.DesiredSize.Height) / 2));
            canvas.Children.Add(text);
        }
    }
}
