/*
 * Builds the workspace items for three laser test patterns from a LaserTestSettings: a kerf fit
 * test, a focus test and a scale test. It also holds helpers that make guide frames, text boxes
 * and single-line stroke lettering. Each builder lays out its geometry from origin (0,0) and
 * returns a new list, and the kerf builder writes the width and height it actually used back into
 * the settings. Cut and engrave items carry speed and power from the settings as per-item
 * overrides. The stroke-lettering helpers share one advance table, so a width estimate matches the
 * text as it is laid out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO.Ports;
using System.Drawing.Text;
using System.Windows.Ink;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using SkiaSharp;
using DPoint = System.Drawing.Point;
using System.Buffers;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lays out one column per kerf value. Each column has a female slot coupon above a male
        /// tab coupon, a circle pair and a square pair, with the value engraved above and below.
        /// Only the female openings change with the value; every male part keeps the nominal size.
        /// </summary>
        private List<WorkspaceItem> BuildKerfLaserTestItems(LaserTestSettings settings)
        {
            List<WorkspaceItem> engraveItems = new();
            List<WorkspaceItem> cutHoleItems = new();
            List<WorkspaceItem> cutPartItems = new();

            double originX = 0.0;
            double originY = 0.0;
            // Whatever the settings hold, there are between 3 and 21 columns.
            int columns = Math.Clamp(settings.Columns, 3, 21);
            double speed = settings.MinSpeed;
            double power = settings.MinPower;
            // Engraving gets its own values derived from the cut values: speed at least 1000, and
            // power kept between 8 and 30. For example, speed 300 and power 60 give 1000 and 19.2.
            double engraveSpeed = Math.Max(1000.0, speed * 3.0);
            double engravePower = Math.Min(30.0, Math.Max(8.0, power * 0.32));
            double sideMargin = 6.0;
            double topMargin = 30.0;
            double areaWidth = Math.Max(settings.Width, 150.0);
            // The gap between cells is 6% of the nominal cell width, kept within 1.6..3.0. For
            // example, width 300 with 5 columns gives 3.6, which becomes 3.0.
            double betweenSpacing = Math.Clamp(areaWidth / Math.Max(1, columns) * 0.06, 1.6, 3.0);
            // A cell is never narrower than 26, and the area widens to fit instead. For example,
            // width 200 with 11 columns gives gap 1.6 and cell (200−12−16)/11 = 15.64. That
            // becomes 26, so the area grows to 12 + 286 + 16 = 314.
            double cellWidth = (areaWidth - sideMargin * 2.0 - betweenSpacing * (columns - 1)) / columns;
            if (cellWidth < 26.0)
            {
                cellWidth = 26.0;
                areaWidth = sideMargin * 2.0 + cellWidth * columns + betweenSpacing * (columns - 1);
            }

            // This final width sizes the outer contour and is written back into the settings.
            double contentWidth = areaWidth;
            double cellPitch = cellWidth + betweenSpacing;
            double firstX = originX + sideMargin;
            // Vertical stack for couponHeight 9.2: top labels at 31, female coupon 38–47.2, male
            // coupon from 48.2 after 1 of clearance, circles at 67.4, squares at 82.4 and bottom
            // labels at 97.6. The content height is therefore at least 106.6.
            double topLabelY = originY + topMargin + 1.0;
            double couponY = originY + topMargin + 8.0;
            double couponHeight = 9.2;
            double clearance = 1.0;
            double maleY = couponY + couponHeight + clearance;
            double contourHeight = 10.0;
            double cutY = maleY + couponHeight + contourHeight;
            double squareY = cutY + 15.0;
            double bottomLabelY = squareY + 15.2;
            double contentHeight = Math.Max(settings.Height, bottomLabelY + 9.0);

            // The title shows the values for index 0 and the last index of the clamped column
            // count.
            double firstValue = GetKerfTestValue(settings, 0);
            double lastValue = GetKerfTestValue(settings, columns - 1);
            AddLaserTestStrokeTextItems(
                engraveItems,
                originX + 3.0,
                originY + 2.6,
                "KERF DA " + FormatKerfTestValue(firstValue) + " A " + FormatKerfTestValue(lastValue),
                5.4,
                OperationKind.Engrave,
                engraveSpeed,
                engravePower,
                "Titolo kerf");
            AddLaserTestStrokeTextItems(
                engraveItems,
                originX + 3.0,
                originY + 11.4,
                $"P{Math.Round(power)} V{Math.Round(speed)}",
                3.8,
                OperationKind.Engrave,
                engraveSpeed,
                engravePower,
                "Parametri kerf");
            AddLaserTestStrokeTextItems(
                engraveItems,
                originX + 3.0,
                originY + 18.0,
                "SLOT LINGUETTA  CERCHIO  QUADRATO",
                3.2,
                OperationKind.Engrave,
                engraveSpeed,
                engravePower,
                "Legenda kerf");

            // Every size comes from cellWidth. Because cellWidth is at least 26, each Clamp gets
            // min ≤ max, and Math.Clamp throws otherwise. At cellWidth 26: coupon 13.52, gap 2.08,
            // shape slot 11.96, square and circle 6.94.
            double couponWidth = Math.Clamp(cellWidth * 0.52, 9.0, cellWidth - 3.0);
            double shapeGap = Math.Clamp(cellWidth * 0.08, 1.4, 2.6);
            double shapeSize = Math.Clamp((cellWidth - shapeGap) / 2.0, 9.0, 14.0);
            double squareSize = Math.Clamp(shapeSize * 0.58, 5.0, shapeSize - 2.0);
            double circleSize = Math.Clamp(shapeSize * 0.58, 5.0, shapeSize - 2.0);
            // This is the largest change any female opening may get: half of the spare width
            // beside the coupon less 1.2, held between 0.05 and 0.75. At cellWidth 26,
            // (26−13.52−1.2)/2 = 5.64, which becomes 0.75.
            double orderedValueOffset = Math.Min(0.75, Math.Max(0.05, (cellWidth - couponWidth - 1.2) * 0.5));

            for (int index = 0; index < columns; index++)
            {
                double value = GetKerfTestValue(settings, index);
                // Geometry uses the clamped offset, but the label uses the raw value. A value of
                // 1.2 therefore widens openings by only 0.75 while still being engraved as 1.2.
                double valueOffset = Math.Clamp(value, -orderedValueOffset, orderedValueOffset);
                double cellX = firstX + index * cellPitch;
                string label = FormatKerfTestValue(value);
                // Labels are centred in the cell using the estimated stroke-text width.
                double labelWidth = EstimateLaserTestStrokeTextWidth(label, 2.9);
                AddLaserTestStrokeTextItems(
                    engraveItems,
                    cellX + (cellWidth - labelWidth) / 2.0,
                    topLabelY,
                    label,
                    2.9,
                    OperationKind.Engrave,
                    engraveSpeed,
                    engravePower,
                    "Valore kerf");

                // The slot takes the offset and the tab keeps the nominal width. With tab 13.52
                // and value 0.1 the slot is 13.62. The slot opens downward and the tab points up
                // toward it, 1 apart.
                double femaleSlotWidth = couponWidth + valueOffset;
                double maleTabWidth = couponWidth;
                cutPartItems.Add(CreateKerfFemaleCoupon(cellX, couponY, cellWidth, couponHeight, femaleSlotWidth, "Slot femmina " + label, speed, power));
                cutPartItems.Add(CreateKerfMaleCoupon(cellX, maleY, cellWidth, couponHeight, maleTabWidth, "Linguetta maschio " + label, speed, power));

                // The female plate sits in the left slot and the male piece in the right. The pair
                // is centred once shapeSize reaches its cap of 14, and Max(0) stops the group from
                // starting left of the cell.
                double groupWidth = shapeSize * 2.0 + shapeGap;
                double firstShapeX = cellX + Math.Max(0.0, (cellWidth - groupWidth) / 2.0);
                double secondShapeX = firstShapeX + shapeSize + shapeGap;
                // The hole diameter is the nominal circle plus the offset, limited to
                // 2.5..shapeSize−1.4. This leaves at least 0.7 of plate on each side.
                double femaleCircleOuter = Math.Clamp(circleSize + valueOffset, 2.5, shapeSize - 1.4);
                // The plate around the circular hole is a shapeSize square. It goes to the part
                // list while its hole goes to the hole list.
                WorkspaceItem femaleCircle = WorkspaceItem.CreateRectangle(firstShapeX, cutY, shapeSize, shapeSize);
                femaleCircle.Name = "Femmina cerchio esterno " + label;
                femaleCircle.Operation = OperationKind.Cut;
                femaleCircle.WorkSpeedOverride = speed;
                femaleCircle.PowerPercentOverride = power;
                femaleCircle.StrokeThickness = 0.25;
                cutPartItems.Add(femaleCircle);
                WorkspaceItem femaleCircleHole = WorkspaceItem.CreateEllipse(
                    firstShapeX + (shapeSize - femaleCircleOuter) / 2.0,
                    cutY + (shapeSize - femaleCircleOuter) / 2.0,
                    femaleCircleOuter,
                    femaleCircleOuter,
                    true);
                femaleCircleHole.Name = "Foro femmina cerchio " + label;
                femaleCircleHole.Operation = OperationKind.Cut;
                femaleCircleHole.WorkSpeedOverride = speed;
                femaleCircleHole.PowerPercentOverride = power;
                femaleCircleHole.StrokeThickness = 0.25;
                cutHoleItems.Add(femaleCircleHole);
                // The male circle keeps the nominal diameter, centred in the right-hand slot.
                WorkspaceItem maleCircle = WorkspaceItem.CreateEllipse(
                    secondShapeX + (shapeSize - circleSize) / 2.0,
                    cutY + (shapeSize - circleSize) / 2.0,
                    circleSize,
                    circleSize,
                    true);
                maleCircle.Name = "Maschio cerchio " + label;
                maleCircle.Operation = OperationKind.Cut;
                maleCircle.WorkSpeedOverride = speed;
                maleCircle.PowerPercentOverride = power;
                maleCircle.StrokeThickness = 0.25;
                cutPartItems.Add(maleCircle);

                // The square pair follows the same rule: only the hole takes the offset, with the
                // same 2.5..shapeSize−1.4 limits.
                double femaleSquareOuter = Math.Clamp(squareSize + valueOffset, 2.5, shapeSize - 1.4);
                WorkspaceItem femaleSquare = WorkspaceItem.CreateRectangle(firstShapeX, squareY, shapeSize, shapeSize);
                femaleSquare.Name = "Femmina quadro esterno " + label;
                femaleSquare.Operation = OperationKind.Cut;
                femaleSquare.WorkSpeedOverride = speed;
                femaleSquare.PowerPercentOverride = power;
                femaleSquare.StrokeThickness = 0.25;
                cutPartItems.Add(femaleSquare);
                WorkspaceItem femaleSquareHole = WorkspaceItem.CreateRectangle(
                    firstShapeX + (shapeSize - femaleSquareOuter) / 2.0,
                    squareY + (shapeSize - femaleSquareOuter) / 2.0,
                    femaleSquareOuter,
                    femaleSquareOuter);
                femaleSquareHole.Name = "Foro femmina quadro " + label;
                femaleSquareHole.Operation = OperationKind.Cut;
                femaleSquareHole.WorkSpeedOverride = speed;
                femaleSquareHole.PowerPercentOverride = power;
                femaleSquareHole.StrokeThickness = 0.25;
                cutHoleItems.Add(femaleSquareHole);
                // The male square keeps the nominal size, centred in the right-hand slot.
                WorkspaceItem maleSquare = WorkspaceItem.CreateRectangle(
                    secondShapeX + (shapeSize - squareSize) / 2.0,
                    squareY + (shapeSize - squareSize) / 2.0,
                    squareSize,
                    squareSize);
                maleSquare.Name = "Maschio quadro " + label;
                maleSquare.Operation = OperationKind.Cut;
                maleSquare.WorkSpeedOverride = speed;
                maleSquare.PowerPercentOverride = power;
                maleSquare.StrokeThickness = 0.25;
                cutPartItems.Add(maleSquare);

                // The bottom label repeats the value in smaller 2.35 lettering under the square
                // row.
                double bottomLabelWidth = EstimateLaserTestStrokeTextWidth(label, 2.35);
                AddLaserTestStrokeTextItems(
                    engraveItems,
                    cellX + (cellWidth - bottomLabelWidth) / 2.0,
                    bottomLabelY,
                    label,
                    2.35,
                    OperationKind.Engrave,
                    engraveSpeed,
                    engravePower,
                    "Valore kerf basso");
            }

            // The engraving list becomes the result. The final order is engraving, then every
            // hole, then the parts that enclose them, then the outer contour.
            engraveItems.AddRange(cutHoleItems);
            engraveItems.AddRange(cutPartItems);

            // The outer contour frames the whole area, title included, with a thicker stroke than
            // the parts.
            WorkspaceItem outer = WorkspaceItem.CreateRectangle(originX, originY, contentWidth, contentHeight);
            outer.Name = "Contorno taglio test kerf";
            outer.Operation = OperationKind.Cut;
            outer.WorkSpeedOverride = speed;
            outer.PowerPercentOverride = power;
            outer.StrokeThickness = 0.35;
            engraveItems.Add(outer);
            // Mutates the caller's settings so they report the area actually used, which may be
            // larger than requested.
            settings.Width = contentWidth;
            settings.Height = contentHeight;

            return engraveItems;
        }

        /// <summary>
        /// Outline of a width×height rectangle with a notch slotWidth wide, centred in its bottom
        /// edge and 52% of the height deep. The notch is 4.784 deep at height 9.2. The points trace
        /// the outline once, and the last repeats the first to close it.
        /// </summary>
        private WorkspaceItem CreateKerfFemaleCoupon(double x, double y, double width, double height, double slotWidth, string name, double speed, double power)
        {
            double slotX = x + (width - slotWidth) / 2.0;
            double slotOpenStart = slotX;
            double slotOpenEnd = slotX + slotWidth;
            double slotDepth = height * 0.52;
            var outer = new List<Point>
            {
                new Point(x, y),
                new Point(x + width, y),
                new Point(x + width, y + height),
                new Point(slotOpenEnd, y + height),
                new Point(slotOpenEnd, y + height - slotDepth),
                new Point(slotOpenStart, y + height - slotDepth),
                new Point(slotOpenStart, y + height),
                new Point(x, y + height),
                new Point(x, y)
            };
            WorkspaceItem item = CreateLaserTestClosedPolyline(outer, name, OperationKind.Cut, speed, power);
            item.StrokeThickness = 0.28;
            return item;
        }

        /// <summary>
        /// Outline of a body filling the lower 48% of the height, with a centred tab of tabWidth
        /// rising to the top edge. The tab depth equals the female slot depth, so the overall
        /// height matches the female coupon.
        /// </summary>
        private WorkspaceItem CreateKerfMaleCoupon(double x, double y, double width, double height, double tabWidth, string name, double speed, double power)
        {
            double tabX = x + (width - tabWidth) / 2.0;
            double tabRightX = tabX + tabWidth;
            double tabDepth = height * 0.52;
            var outer = new List<Point>
            {
                new Point(x, y + tabDepth),
                new Point(tabX, y + tabDepth),
                new Point(tabX, y),
                new Point(tabRightX, y),
                new Point(tabRightX, y + tabDepth),
                new Point(x + width, y + tabDepth),
                new Point(x + width, y + height),
                new Point(x, y + height),
                new Point(x, y + tabDepth)
            };
            WorkspaceItem item = CreateLaserTestClosedPolyline(outer, name, OperationKind.Cut, speed, power);
            item.StrokeThickness = 0.28;
            return item;
        }

        /// <summary>
        /// Draws a guide frame, a title and evenly spaced engraved lines. Every line has the same
        /// speed and power; each is only labelled and named with its signed offset from the middle
        /// row.
        /// </summary>
        private List<WorkspaceItem> BuildFocusLaserTestItems(LaserTestSettings settings)
        {
            var items = new List<WorkspaceItem>();
            double originX = 0.0;
            double originY = 0.0;
            // Allows between 5 and 10 rows.
            int rows = Math.Clamp(settings.Rows, 5, 10);
            double speed = settings.MinSpeed;
            double power = settings.MinPower;

            items.Add(CreateLaserTestGuideRectangle(originX, originY, settings.Width, settings.Height, "Area test focus"));
            items.Add(CreateLaserTestText(originX + 6, originY + 2, 45, 7, "TEST FOCUS", 7.0, OperationKind.Engrave, speed, power));

            double startY = originY + 19;
            double endY = originY + settings.Height - 10;
            // Height 80 with 5 rows puts the lines from 19 to 70, 12.75 apart.
            double step = (endY - startY) / Math.Max(1, rows - 1);
            double startX = originX + 34;
            double lineLength = settings.Width - 45;
            // With 5 rows the offsets run −2..+2. With an even count such as 6 they are halves
            // (−2.5..+2.5), which the format below prints without decimals.
            double center = (rows - 1) / 2.0;

            for (int row = 0; row < rows; row++)
            {
                double y = startY + row * step;
                double value = row - center;
                // The format sections give positives a leading '+', negatives '−' and zero a plain
                // "0", with invariant culture. The label box spans x 6..30, just left of the
                // lines.
                items.Add(CreateLaserTestText(originX + 6, y - 2.5, 24, 5, value.ToString("+0;-0;0", CultureInfo.InvariantCulture), 4.6, OperationKind.Engrave, speed, power));
                // Lines begin at x 34 and are Width−45 long, ending 11 before the right edge.
                var line = WorkspaceItem.CreateLine(startX, y, lineLength, 0);
                line.Name = "Focus offset " + value.ToString("+0;-0;0", CultureInfo.InvariantCulture);
                line.Operation = OperationKind.Engrave;
                line.WorkSpeedOverride = speed;
                line.PowerPercentOverride = power;
                line.StrokeThickness = 0.35;
                items.Add(line);
            }

            return items;
        }

        /// <summary>
        /// Draws a guide frame, a title and a centred cut square with engraved diagonals and tick
        /// marks at every tenth of its side.
        /// </summary>
        private List<WorkspaceItem> BuildScaleLaserTestItems(LaserTestSettings settings)
        {
            var items = new List<WorkspaceItem>();
            // The side is the smaller area dimension less 20, kept in 40..120. For a 100×80 area:
            // size 60, x 20, y 14, since the vertical centre is moved down 4.
            double size = Math.Min(settings.Width, settings.Height) - 20.0;
            size = Math.Clamp(size, 40.0, 120.0);
            double x = (settings.Width - size) / 2.0;
            double y = (settings.Height - size) / 2.0 + 4.0;
            double speed = settings.MinSpeed;
            // Unlike the other patterns, this one cuts the square at maximum power with minimum
            // speed.
            double power = settings.MaxPower;

            items.Add(CreateLaserTestGuideRectangle(0, 0, settings.Width, settings.Height, "Area test scala"));
            // The title passes null overrides, so it carries no per-item speed or power.
            items.Add(CreateLaserTestText(6, 2, 58, 7, $"SCALA {Math.Round(size)} mm", 7.0, OperationKind.Engrave, null, null));

            WorkspaceItem square = WorkspaceItem.CreateRectangle(x, y, size, size);
            square.Name = "Quadrato calibrazione " + Fmt(size) + " mm";
            square.Operation = OperationKind.Cut;
            square.WorkSpeedOverride = speed;
            square.PowerPercentOverride = power;
            square.StrokeThickness = 0.45;
            items.Add(square);

            // CreateLine takes a start point and a delta, as the negative width on the second
            // diagonal shows. The diagonals join opposite corners and carry no speed or power
            // override.
            var d1 = WorkspaceItem.CreateLine(x, y, size, size);
            d1.Name = "Diagonale scala 1";
            d1.Operation = OperationKind.Engrave;
            d1.StrokeThickness = 0.35;
            items.Add(d1);
            var d2 = WorkspaceItem.CreateLine(x + size, y, -size, size);
            d2.Name = "Diagonale scala 2";
            d2.Operation = OperationKind.Engrave;
            d2.StrokeThickness = 0.35;
            items.Add(d2);

            // Each side gets 11 ticks, including both corners. Ticks 0, 5 and 10 are 5 long and
            // the rest 3. X ticks hang down from the top edge and Y ticks run right from the left
            // edge.
            for (int i = 0; i <= 10; i++)
            {
                double tx = x + size * i / 10.0;
                double tickLength = i % 5 == 0 ? 5.0 : 3.0;
                var itemX = WorkspaceItem.CreateLine(tx, y, 0, tickLength);
                itemX.Name = "Tacche scala X";
                itemX.Operation = OperationKind.Engrave;
                items.Add(itemX);

                double ty = y + size * i / 10.0;
                var itemY = WorkspaceItem.CreateLine(x, ty, tickLength, 0);
                itemY.Name = "Tacche scala Y";
                itemY.Operation = OperationKind.Engrave;
                items.Add(itemY);
            }

            return items;
        }

        /// <summary>
        /// Frames a test area as a Guide-operation rectangle with a thin 0.25 stroke.
        /// </summary>
        private WorkspaceItem CreateLaserTestGuideRectangle(double x, double y, double width, double height, string name)
        {
            WorkspaceItem item = WorkspaceItem.CreateRectangle(x, y, width, height);
            item.Name = name;
            item.Operation = OperationKind.Guide;
            item.StrokeThickness = 0.25;
            return item;
        }

        /// <summary>
        /// Creates a text box named after its own text. Width is at least 5, height at least 4 and
        /// font size at least 3.5; speed and power are null unless given.
        /// </summary>
        private WorkspaceItem CreateLaserTestText(
            double x,
            double y,
            double width,
            double height,
            string text,
            double fontSize,
            OperationKind operation,
            double? speedOverride = null,
            double? powerOverride = null)
        {
            WorkspaceItem item = WorkspaceItem.CreateText(x, y, text);
            item.Name = text;
            item.Width = Math.Max(5.0, width);
            item.Height = Math.Max(4.0, height);
            item.FontSize = Math.Max(3.5, fontSize);
            item.Operation = operation;
            item.WorkSpeedOverride = speedOverride;
            item.PowerPercentOverride = powerOverride;
            item.StrokeThickness = 0.25;
            return item;
        }

        /// <summary>
        /// Sums the per-character advances of the upper-cased text, so the result matches the
        /// stroke layout. Null text counts as empty and gives 0.
        /// </summary>
        private static double EstimatePowerSpeedSingleLineTextWidth(string text, double height)
        {
            double width = 0.0;
            string source = text ?? string.Empty;
            for (int index = 0; index < source.Length; index++)
            {
                char ch = source[index];
                width += GetPowerSpeedSingleLineCharAdvance(char.ToUpperInvariant(ch), height);
            }

            return width;
        }

        /// <summary>
        /// Writes text as single-line strokes. Each glyph stroke becomes its own polyline item,
        /// placed left to right from x with its top at y.
        /// </summary>
        private void AddPowerSpeedSingleLineTextItems(
            List<WorkspaceItem> items,
            double x,
            double y,
            string text,
            double height,
            OperationKind operation,
            double? speedOverride,
            double? powerOverride,
            string namePrefix,
            string? layerId = null)
        {
            // Blank text or a non-positive height adds nothing.
            if (string.IsNullOrWhiteSpace(text) || height <= 0.0)
            {
                return;
            }

            double cursor = x;
            // The text is upper-cased so glyph and advance lookups see only upper-case characters.
            string normalized = text.ToUpperInvariant();
            for (int index = 0; index < normalized.Length; index++)
            {
                char ch = normalized[index];
                if (char.IsWhiteSpace(ch))
                {
                    // Every whitespace character moves the cursor by the space advance and emits
                    // no strokes.
                    cursor += GetPowerSpeedSingleLineCharAdvance(' ', height);
                    continue;
                }

                IEnumerable<List<Point>> strokes = GetPowerSpeedSingleLineGlyph(ch);
                foreach (List<Point> stroke in strokes)
                {
                    // Strokes of fewer than two points are skipped, but the character's advance
                    // still applies.
                    if (stroke.Count < 2)
                    {
                        continue;
                    }

                    // Glyph coordinates are scaled by 0.62·height across and by height down, then
                    // offset to the cursor and the baseline y.
                    var absolute = stroke
                        .Select(point => new Point(cursor + point.X * height * 0.62, y + point.Y * height))
                        .ToList();
                    // A stroke is closed when it has at least 4 points and its ends lie within
                    // 0.001; otherwise it stays open.
                    WorkspaceItem item = absolute.Count >= 4 && (absolute[0] - absolute[^1]).Length <= 0.001
                        ? WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(absolute)
                        : CreateOpenPolylineFromAbsolutePoints(absolute);
                    item.Name = $"{namePrefix} {ch}";
                    item.Operation = operation;
                    item.LayerId = layerId;
                    item.WorkSpeedOverride = speedOverride;
                    item.PowerPercentOverride = powerOverride;
                    // Stroke width is 4.2% of the height with a floor of 0.14. Height 3 gives 0.14
                    // and height 5 gives 0.21.
                    item.StrokeThickness = Math.Max(0.14, height * 0.042);
                    items.Add(item);
                }

                cursor += GetPowerSpeedSingleLineCharAdvance(ch, height);
            }
        }

        /// <summary>
        /// Advances are fractions of the height: narrow for space, '.', '/', 'I' and '1', wide for
        /// 'M' and 'W', and 0.70 otherwise. For example, "M1" at height 5 advances 4.1 + 2.1 = 6.2.
        /// </summary>
        private static double GetPowerSpeedSingleLineCharAdvance(char ch, double height)
        {
            double normalized = ch switch
            {
                ' ' => 0.32,
                '.' => 0.24,
                '/' => 0.42,
                'I' => 0.42,
                '1' => 0.42,
                'M' or 'W' => 0.82,
                'J' or 'L' => 0.58,
                _ => 0.70
            };
            return height * normalized;
        }
    }
}
