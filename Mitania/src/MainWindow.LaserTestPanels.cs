/*
 * Draws the test previews on a WPF Canvas for the matrix (power/speed and material), kerf, focus
 * and scale kinds, and also holds the number formatting and kerf value rules. DrawLaserTestPreview
 * calls each drawer with a rectangle already scaled and centred. Inside it, each drawer works in
 * canvas pixels. The power/speed drawer converts its mm layout by the ratio of that rectangle's
 * width to the layout width. The kerf value rule is shared by the kerf preview and the kerf
 * summary line, so both show the same offsets. All text goes through AddPreviewText, which also
 * localises it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Draws a labelled grid in which rows step through speed and columns step through power.
    /// Power/speed follows the mm layout used for generation. Material uses fixed pixel spacing and
    /// generic "P"/"V" labels.
    /// </summary>
    private void DrawMatrixLaserTestPreview(Canvas canvas, double x, double y, double width, double height, LaserTestSettings settings)
    {
        bool isPowerSpeedTest = settings.Kind == LaserTestKind.PowerSpeed;
        double outerInset, labelLeft, labelTop, gap, cellW, cellH, gridX, gridY;
        PowerSpeedTestLayout? layout = null;
        double previewScale = 1.0;

        if (isPowerSpeedTest)
        {
            layout = CalculatePowerSpeedTestLayout(settings);
            PowerSpeedTestLayout powerSpeedLayout = layout;
            // The width ratio is the same as the uniform scale chosen by DrawLaserTestPreview, so
            // it is also applied to vertical measures. Math.Max avoids dividing by a zero width.
            double scaledW = width / Math.Max(1.0, powerSpeedLayout.TotalWidth);
            previewScale = scaledW;
            outerInset = powerSpeedLayout.Margin * scaledW;
            labelLeft = powerSpeedLayout.LabelLeft * scaledW;
            labelTop = powerSpeedLayout.LabelTop * scaledW;
            gap = powerSpeedLayout.Gap * scaledW;
            cellW = powerSpeedLayout.CellSize * scaledW;
            // Power/speed cells are always square.
            cellH = cellW;
            gridX = x + powerSpeedLayout.GridX * scaledW;
            gridY = y + powerSpeedLayout.GridY * scaledW;
        }
        else
        {
            outerInset = 20; labelLeft = 40; labelTop = 24; gap = 5;
            // Cells share the space left after insets, labels and gaps, with a minimum of 8 px.
            // For example, width 400 with 5 columns gives (400 - 40 - 40 - 20) / 5 = 60 px. With
            // the minimum applied, the grid can overflow the area.
            cellW = Math.Max(8, (width - outerInset * 2 - labelLeft - gap * (settings.Columns - 1)) / settings.Columns);
            cellH = Math.Max(8, (height - outerInset * 2 - labelTop - gap * (settings.Rows - 1)) / settings.Rows);
            double gridW = cellW * settings.Columns + gap * Math.Max(0, settings.Columns - 1);
            double gridH = cellH * settings.Rows + gap * Math.Max(0, settings.Rows - 1);
            // Any space left over is split evenly on both sides, so the grid is centred after the
            // label margin.
            gridX = x + outerInset + labelLeft + Math.Max(0,(width - outerInset*2 - labelLeft - gridW)/2);
            gridY = y + outerInset + labelTop + Math.Max(0,(height - outerInset*2 - labelTop - gridH)/2);
        }

        string rowLabel = isPowerSpeedTest
            ? settings.PowerSpeedMode == PowerSpeedTestMode.CutLines ? "TAGLIO P% / V" : "RIEMPIMENTO P% / V"
            : "P / V";

        double titleX = x + 6;
        double titleY = y + 4;
        double titleFont = 11;
        double axisFont = 7.5;
        double axisLabelX = x + outerInset + 2;
        double axisLabelY = y + outerInset + 5;
        if (layout != null)
        {
            titleX = x + (layout.OuterInset + layout.Margin) * previewScale;
            titleY = y + layout.TitleY * previewScale;
            // Text heights from the mm layout are turned into font sizes with a factor of 1.55 and
            // clamped, so the text stays readable at small scales and bounded at large ones.
            titleFont = Math.Clamp(layout.TitleHeight * previewScale * 1.55, 7, 11);
            axisFont = Math.Clamp(layout.AxisLabelHeight * previewScale * 1.55, 5.5, 8);
            axisLabelX = x + (layout.OuterInset + layout.Margin + 1.0) * previewScale;
            axisLabelY = y + layout.PowerLabelY * previewScale;
        }

        AddPreviewText(canvas, rowLabel, titleX, titleY, titleFont, FontWeights.SemiBold);

        // Only power/speed has a layout, so only it shows the information lines, each one line
        // height plus gap below the previous.
        if (layout != null)
        {
            IReadOnlyList<string> infoLines = BuildPowerSpeedTestInformationLines(settings);
            double infoFont = Math.Clamp(layout.InfoLineHeight * previewScale * 1.55, 4.8, 7.4);
            double infoX = x + (layout.OuterInset + layout.Margin) * previewScale;
            for (int i = 0; i < infoLines.Count; i++)
            {
                double infoY = y + (layout.InfoY + i * (layout.InfoLineHeight + layout.InfoLineGap)) * previewScale;
                AddPreviewText(canvas, infoLines[i], infoX, infoY, infoFont, FontWeights.Normal);
            }
        }

        for (int row=0; row<settings.Rows; row++)
        {
            // Rows map MinSpeed to MaxSpeed by row index. The value is converted to the current
            // display unit only for the label.
            double speedMmS = InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, settings.Rows, row);
            string axisVText = isPowerSpeedTest
                ? FormatLaserTestAxisNumber(LaserSpeedUnits.ToDisplayUnit(speedMmS, CurrentSpeedUnitMode))
                : "V";
            // The label is centred vertically on its row, using the font size as an estimate of
            // the text height.
            AddPreviewText(canvas, axisVText, axisLabelX, gridY + row * (cellH + gap) + Math.Max(0, (cellH-axisFont)/2), isPowerSpeedTest ? axisFont : 8, FontWeights.Normal);
        }
        for (int col=0; col<settings.Columns; col++)
        {
            // Columns map MinPower to MaxPower in the same way.
            double power = InterpolateLaserTest(settings.MinPower, settings.MaxPower, settings.Columns, col);
            string axisPText = isPowerSpeedTest
                ? FormatLaserTestAxisNumber(power) + "%"
                : "P";
            AddPreviewText(canvas, axisPText, gridX + col * (cellW + gap) + 1, axisLabelY, isPowerSpeedTest ? axisFont : 8, FontWeights.Normal);
        }
        for (int row=0; row<settings.Rows; row++)
        {
            for (int col=0; col<settings.Columns; col++)
            {
                // Fill mode shows shaded cells with a thin engrave outline. Cut-line mode shows
                // the cut brush outline. Material cells use the engrave brush.
                bool fillMode = isPowerSpeedTest && settings.PowerSpeedMode == PowerSpeedTestMode.EngraveFill;
                Rectangle r = new Rectangle
                {
                    Width = cellW, Height = cellH,
                    RadiusX = isPowerSpeedTest ? Math.Clamp(cellW * 0.14, 1.2, 6) : 0,
                    RadiusY = isPowerSpeedTest ? Math.Clamp(cellH * 0.14, 1.2, 6) : 0,
                    Stroke = fillMode ? _laserTestPreviewEngraveBrush : isPowerSpeedTest ? _laserTestPreviewCutBrush : _laserTestPreviewEngraveBrush,
                    StrokeThickness = fillMode ? 0.7 : 1.2, Fill = fillMode ? new SolidColorBrush(Color.FromArgb(85, 95, 190, 255)) : Brushes.Transparent
                };
                Canvas.SetLeft(r, gridX + col*(cellW+gap));
                Canvas.SetTop(r, gridY + row*(cellH+gap));
                canvas.Children.Add(r);
            }
        }
    }

    /// <summary>
    /// Values within 0.05 of an integer print as that integer, and others print with one decimal.
    /// For example, 12.96 gives "13", 12.5 gives "12.5" and 12.94 gives "12.9". The invariant
    /// culture always uses a dot as the decimal separator.
    /// </summary>
    private static string FormatLaserTestAxisNumber(double value)
    {
        double rounded = Math.Round(value);
        return Math.Abs(value - rounded) < 0.05
            ? rounded.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the slot offset in mm for a kerf column. The start is KerfNominalSlotMm, and the
    /// step is KerfStepMm clamped to 0.01–0.2.
    /// </summary>
    private static double GetKerfTestValue(LaserTestSettings settings, int index)
    {
        double step = Math.Clamp(settings.KerfStepMm, 0.01, 0.2);
        double firstValue = settings.KerfNominalSlotMm;
        double lastValue = firstValue + step * Math.Max(0, settings.Columns - 1);
        // If the requested row starts outside [-1, 0.5] or ends outside ±0.75, the whole row
        // switches to a fixed start of -0.5 with a 0.10 step, and the requested step is ignored.
        // For example, nominal 0.4, step 0.1 and 5 columns would end at 0.8, so the values become
        // -0.5, -0.4, -0.3, -0.2, -0.1.
        if (firstValue < -1.0 || firstValue > 0.5 || lastValue > 0.75 || lastValue < -0.75)
        {
            firstValue = -0.5;
            step = 0.10;
        }
        // Each value is clamped to ±0.75. With many columns, the last columns of a fallback row
        // all come out as 0.75.
        return Math.Clamp(firstValue + step * index, -0.75, 0.75);
    }

    private static string FormatKerfTestValue(double value)
    {
        // The three format sections always show an explicit sign on non-zero values with two
        // decimals, for example "+0.05" and "-0.10", and plain "0.00" for zero.
        return value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each column shows its kerf value, a slot strip, a tab strip, and circle and square pairs.
    /// Only the slot and the male markers change size with the value; the tab and female markers
    /// stay fixed as references.
    /// </summary>
    private void DrawKerfLaserTestPreview(Canvas canvas, double x, double y, double width, double height, LaserTestSettings settings)
    {
        AddPreviewText(canvas, "KERF / TAGLIO", x + 7, y + 5, 14.5, FontWeights.SemiBold);
        AddPreviewText(canvas, $"P{Math.Round(settings.MinPower)}  V{Math.Round(LaserSpeedUnits.ToDisplayUnit(settings.MinSpeed, CurrentSpeedUnitMode))} {CurrentSpeedUnitLabel}", x + 7, y + 26, 10.5, FontWeights.Normal);
        AddPreviewText(canvas, "Ogni colonna: linguetta/slot + cerchio M/F + quadro M/F", x + 7, y + 40, 8.8, FontWeights.Normal);
        Rectangle r = new Rectangle { Width = width, Height = height, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.2, Fill = Brushes.Transparent };
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y); canvas.Children.Add(r);
        // The preview shows 3 to 11 columns whatever the requested count. The values still come
        // from the real column indices 0 to cols-1.
        int cols = Math.Min(Math.Clamp(settings.Columns, 3, 21), 11);
        double gap = 5;
        double cellW = (width - 18 - gap * (cols - 1)) / cols;
        const double minCellWidth = 18;
        // When columns would be narrower than 18 px, the width is held at 18 and the gap is
        // recomputed, with a minimum of 2. At that minimum the row can run past the right edge.
        if (cellW < minCellWidth) { cellW = minCellWidth; gap = Math.Max(2,(width - 18 - cellW * cols) / Math.Max(1,cols-1)); }
        // The rows sit at fixed fractions of the frame height, so their spacing follows the
        // preview height.
        double topLabelY = y + height * 0.23;
        double bijTopMaleY = y + height * 0.35;
        double bijBottomMaleY = y + height * 0.46;
        double circleRowY = y + height * 0.60;
        double squareRowY = y + height * 0.77;
        double shownSquareSize = Math.Max(7, cellW * 0.50);
        double symbolGap = Math.Max(1.2, cellW * 0.08);
        // Each cell holds two squares side by side, clamped to 5.5–12 px. For example, cellW 30
        // gives a symbolGap of 2.4, a raw size of 13.8 clamped to 12, and a female size of 6.96.
        double squareSize = Math.Clamp((cellW - symbolGap) / 2.0, 5.5, 12);
        double femaleCircleSize = Math.Max(3.5, squareSize * 0.58);
        double femaleSquareSize = Math.Max(3.5, squareSize * 0.58);
        AddPreviewText(canvas, "slot", x + 8, bijTopMaleY - 10, 8.8, FontWeights.SemiBold);
        AddPreviewText(canvas, "tab", x + 8, bijBottomMaleY - 8, 8.8, FontWeights.SemiBold);
        AddPreviewText(canvas, "cerchi M/F", x + 8, circleRowY - 10, 8.8, FontWeights.SemiBold);
        AddPreviewText(canvas, "quadri M/F", x + 8, squareRowY - 10, 8.8, FontWeights.SemiBold);
        for (int col = 0; col < cols; col++)
        {
            double tx = x + 9 + col * (cellW + gap);
            double value = GetKerfTestValue(settings, col);
            double visualValue = Math.Clamp(value, -2.0, 2.0);
            // The slot widens by 2.2 px per mm of offset from its base of half a cell (at least 7
            // px). The clamp keeps it between 3 px and just under the cell width. For example, a
            // cell of 30 with +0.5 gives 15 + 1.1 = 16.1 px.
            double bijWidth = Math.Clamp(shownSquareSize + visualValue * 2.2, 3.0, Math.Max(3.0, cellW - 1.0));
            double bijSquareWidth = shownSquareSize;
            AddPreviewText(canvas, FormatKerfTestValue(value), tx, topLabelY, 8.8, FontWeights.SemiBold);
            Polyline topMale = new Polyline { Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.15, Fill = Brushes.Transparent };
            // A strip 9 px tall with a centred notch 6 px deep and bijWidth wide cut into its top
            // edge.
            topMale.Points = new PointCollection { new Point(tx, bijTopMaleY), new Point(tx + (cellW - bijWidth) / 2, bijTopMaleY), new Point(tx + (cellW - bijWidth) / 2, bijTopMaleY + 6), new Point(tx + (cellW + bijWidth) / 2, bijTopMaleY + 6), new Point(tx + (cellW + bijWidth) / 2, bijTopMaleY), new Point(tx + cellW, bijTopMaleY), new Point(tx + cellW, bijTopMaleY + 9), new Point(tx, bijTopMaleY + 9), new Point(tx, bijTopMaleY) };
            canvas.Children.Add(topMale);
            Polyline botMale = new Polyline { Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.15, Fill = Brushes.Transparent };
            // A strip whose centred tab rises 6 px and always uses the base width, so it can be
            // compared with the slot above.
            botMale.Points = new PointCollection { new Point(tx, bijBottomMaleY + 6), new Point(tx + (cellW - bijSquareWidth) / 2, bijBottomMaleY + 6), new Point(tx + (cellW - bijSquareWidth) / 2, bijBottomMaleY), new Point(tx + (cellW + bijSquareWidth) / 2, bijBottomMaleY), new Point(tx + (cellW + bijSquareWidth) / 2, bijBottomMaleY + 6), new Point(tx + cellW, bijBottomMaleY + 6), new Point(tx + cellW, bijBottomMaleY + 9), new Point(tx, bijBottomMaleY + 9), new Point(tx, bijBottomMaleY + 6) };
            canvas.Children.Add(botMale);

            double leftColumnX = tx + Math.Max(0, (cellW - squareSize * 2 - symbolGap) / 2);
            double rightColumnX = leftColumnX + squareSize + symbolGap;
            // Male markers grow by 1.3 px per mm. They are clamped to at least 2.4 px and to 1.4
            // px less than their enclosing square.
            double markerCircleDiameter = Math.Clamp(femaleCircleSize + visualValue * 1.3, 2.4, squareSize - 1.4);
            double markerSquareSize = Math.Clamp(femaleSquareSize + visualValue * 1.3, 2.4, squareSize - 1.4);

            Rectangle circEmpty = new Rectangle { Width = squareSize, Height = squareSize, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(circEmpty, leftColumnX); Canvas.SetTop(circEmpty, circleRowY); canvas.Children.Add(circEmpty);
            Ellipse circMale = new Ellipse { Width = markerCircleDiameter, Height = markerCircleDiameter, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(circMale, leftColumnX + (squareSize - markerCircleDiameter) / 2); Canvas.SetTop(circMale, circleRowY + (squareSize - markerCircleDiameter) / 2); canvas.Children.Add(circMale);
            Ellipse circFemale = new Ellipse { Width = femaleCircleSize, Height = femaleCircleSize, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(circFemale, rightColumnX + (squareSize - femaleCircleSize) / 2); Canvas.SetTop(circFemale, circleRowY + (squareSize - femaleCircleSize) / 2); canvas.Children.Add(circFemale);

            Rectangle sqEmpty = new Rectangle { Width = squareSize, Height = squareSize, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(sqEmpty, leftColumnX); Canvas.SetTop(sqEmpty, squareRowY); canvas.Children.Add(sqEmpty);
            Rectangle sqMale = new Rectangle { Width = markerSquareSize, Height = markerSquareSize, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(sqMale, leftColumnX + (squareSize - markerSquareSize) / 2); Canvas.SetTop(sqMale, squareRowY + (squareSize - markerSquareSize) / 2); canvas.Children.Add(sqMale);
            Rectangle sqFemale = new Rectangle { Width = femaleSquareSize, Height = femaleSquareSize, Stroke = _laserTestPreviewCutBrush, StrokeThickness = 1.0, Fill = Brushes.Transparent };
            Canvas.SetLeft(sqFemale, rightColumnX + (squareSize - femaleSquareSize) / 2); Canvas.SetTop(sqFemale, squareRowY + (squareSize - femaleSquareSize) / 2); canvas.Children.Add(sqFemale);
        }
    }

    private void DrawFocusLaserTestPreview(Canvas canvas, double x, double y, double width, double height, LaserTestSettings settings)
    {
        AddPreviewText(canvas, "FOCUS", x + 6, y + 4, 11, FontWeights.SemiBold);
        double startY = y + height * 0.22;
        // Lines are spread evenly over 62% of the height, starting at 22%. Math.Max keeps a single
        // row from dividing by zero and places it at the start.
        double spacing = (height * 0.62) / Math.Max(1, settings.Rows - 1);
        for (int row=0; row<settings.Rows; row++)
        {
            Line l = new Line { X1=x+width*0.18, X2=x+width*0.84, Y1=startY+row*spacing, Y2=startY+row*spacing, Stroke=_laserTestPreviewEngraveBrush, StrokeThickness=1.2 };
            canvas.Children.Add(l);
        }
    }

    private void DrawScaleLaserTestPreview(Canvas canvas, double x, double y, double width, double height)
    {
        AddPreviewText(canvas, "SCALA", x + 6, y + 4, 11, FontWeights.SemiBold);
        // A centred square 70% of the shorter side of the drawn area.
        double size = Math.Min(width, height) * 0.70;
        Rectangle r = new Rectangle { Width=size, Height=size, Stroke=_laserTestPreviewCutBrush, StrokeThickness=1.2, Fill=Brushes.Transparent };
        Canvas.SetLeft(r, x + (width-size)/2); Canvas.SetTop(r, y + (height-size)/2); canvas.Children.Add(r);
    }

    private void AddPreviewText(Canvas canvas, string text, double x, double y, double size, FontWeight weight)
    {
        // Text is passed through Loc.T before display, so numeric labels are also looked up for
        // translation.
        TextBlock tb = new TextBlock { Text=Mitania.Loc.T(text), FontSize=size, FontWeight=weight, Foreground=_laserTestDialogMutedTextBrush };
        Canvas.SetLeft(tb,x); Canvas.SetTop(tb,y); canvas.Children.Add(tb);
    }
}
