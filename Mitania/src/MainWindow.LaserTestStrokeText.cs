/*
 * Turns text into single-stroke line items for laser test patterns, drawing each character in a
 * 0–1 box that is scaled by the text height. AddLaserTestStrokeTextItems upper-cases the text and
 * walks it left to right. For each character it adds one WorkspaceItem line per stroke segment,
 * stamped with the caller's operation, layer and speed/power overrides, then moves a cursor on by
 * GetLaserTestStrokeCharAdvance. EstimateLaserTestStrokeTextWidth sums the same advances, so
 * callers can measure text before placing it. GetPowerSpeedSingleLineGlyph describes characters in
 * the same unit box as polylines and curves instead of straight segments.
 */
using Mitania;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Straight-segment stroke: the given corner points are handed to ToQuadraticPoints, and
    /// whatever point list that returns is used as the stroke.
    /// </summary>
    private static List<Point> CreatePolyline(params (double X, double Y)[] points) => ToQuadraticPoints(points);

    /// <summary>
    /// Curved stroke: the given control points go through CreateBoardCatmullRomPoints, so the
    /// stroke bends through them rather than making sharp corners.
    /// </summary>
    private static List<Point> CreateSmoothPolyline(params (double X, double Y)[] points) => CreateBoardCatmullRomPoints(points);

    /// <summary>
    /// Returns a character's strokes as separate point lists, each drawn as one continuous line.
    /// Coordinates lie in a unit box where x runs left to right and y runs downward: 0.06 is near
    /// the top and 0.94 near the bottom, as the foot of 'L' shows.
    /// </summary>
    private static List<List<Point>> GetPowerSpeedSingleLineGlyph(char ch)
    {
        // Only digits, upper-case letters and '/', '-', '.' have shapes here. A lower-case letter
        // falls through to the default box unless the caller upper-cases it first.
        switch (ch)
        {
            case '0':
            case 'O':
                // '0' and 'O' share one closed ellipse centred in the box, with radii 0.36 wide
                // and 0.45 tall.
                return [CreateBoardEllipsisPoints(0.5, 0.5, 0.36, 0.45, 48)];
            case '1':
                return
                [
                    CreatePolyline((0.34, 0.20), (0.50, 0.06), (0.50, 0.94)),
                    CreatePolyline((0.30, 0.94), (0.70, 0.94))
                ];
            case '2':
                return
                [
                    CreateSmoothPolyline(
                        (0.16, 0.23), (0.23, 0.10), (0.40, 0.05), (0.67, 0.07), (0.82, 0.19),
                        (0.82, 0.34), (0.68, 0.48), (0.18, 0.93)),
                    CreatePolyline((0.18, 0.93), (0.84, 0.93))
                ];
            case '3':
                return
                [
                    CreateSmoothPolyline(
                        (0.18, 0.12), (0.34, 0.05), (0.65, 0.06), (0.80, 0.18),
                        (0.78, 0.35), (0.62, 0.48), (0.43, 0.50), (0.64, 0.52),
                        (0.81, 0.65), (0.81, 0.83), (0.66, 0.94), (0.35, 0.95),
                        (0.17, 0.87))
                ];
            case '4':
                return
                [
                    CreatePolyline((0.68, 0.95), (0.68, 0.05)),
                    CreatePolyline((0.68, 0.58), (0.14, 0.58), (0.58, 0.06))
                ];
            case '5':
                return
                [
                    CreatePolyline((0.82, 0.06), (0.22, 0.06), (0.18, 0.48)),
                    CreateSmoothPolyline(
                        (0.18, 0.48), (0.55, 0.46), (0.76, 0.55), (0.84, 0.71),
                        (0.80, 0.86), (0.65, 0.95), (0.34, 0.95), (0.16, 0.87))
                ];
            case '6':
                return
                [
                    CreateSmoothPolyline(
                        (0.76, 0.12), (0.63, 0.05), (0.38, 0.07), (0.23, 0.22),
                        (0.17, 0.52), (0.19, 0.78), (0.33, 0.92), (0.58, 0.95),
                        (0.77, 0.84), (0.82, 0.66), (0.75, 0.52), (0.58, 0.45),
                        (0.34, 0.48), (0.19, 0.61))
                ];
            case '7':
                return [CreatePolyline((0.14, 0.07), (0.86, 0.07), (0.38, 0.95))];
            case '8':
                return
                [
                    CreateBoardEllipsisPoints(0.5, 0.28, 0.30, 0.23, 36),
                    CreateBoardEllipsisPoints(0.5, 0.72, 0.33, 0.25, 40)
                ];
            case '9':
                return
                [
                    CreateBoardEllipsisPoints(0.5, 0.29, 0.32, 0.24, 40),
                    CreateSmoothPolyline(
                        (0.81, 0.30), (0.82, 0.49), (0.76, 0.76), (0.62, 0.92),
                        (0.38, 0.95), (0.23, 0.88))
                ];
            case 'A':
                return
                [
                    CreatePolyline((0.10, 0.95), (0.50, 0.05), (0.90, 0.95)),
                    CreatePolyline((0.28, 0.58), (0.72, 0.58))
                ];
            case 'B':
                return
                [
                    CreatePolyline((0.18, 0.95), (0.18, 0.06)),
                    CreatePolyline(
                        (0.18, 0.06), (0.58, 0.06), (0.76, 0.13), (0.82, 0.27),
                        (0.76, 0.42), (0.58, 0.50), (0.18, 0.50)),
                    CreatePolyline(
                        (0.58, 0.50), (0.78, 0.57), (0.84, 0.72), (0.78, 0.87),
                        (0.60, 0.94), (0.18, 0.94))
                ];
            case 'C':
                // The open side of the arc faces right; the start and end angles are passed
                // straight to CreateBoardCircularArcPoints.
                return [CreateBoardCircularArcPoints(0.52, 0.50, 0.38, 0.45, -45, -315, 18)];
            case 'D':
                return [CreatePolyline((0.18, 0.94), (0.18, 0.06), (0.52, 0.06), (0.72, 0.14), (0.84, 0.31), (0.84, 0.69), (0.72, 0.86), (0.52, 0.94), (0.18, 0.94))];
            case 'E':
                return
                [
                    CreatePolyline((0.82, 0.06), (0.18, 0.06), (0.18, 0.94), (0.84, 0.94)),
                    CreatePolyline((0.18, 0.50), (0.72, 0.50))
                ];
            case 'F':
                return
                [
                    CreatePolyline((0.18, 0.94), (0.18, 0.06), (0.84, 0.06)),
                    CreatePolyline((0.18, 0.50), (0.70, 0.50))
                ];
            case 'G':
                return
                [
                    CreateBoardCircularArcPoints(0.52, 0.50, 0.38, 0.45, -45, -315, 18),
                    CreatePolyline((0.52, 0.54), (0.84, 0.54), (0.84, 0.80))
                ];
            case 'H':
                return
                [
                    CreatePolyline((0.16, 0.06), (0.16, 0.94)),
                    CreatePolyline((0.84, 0.06), (0.84, 0.94)),
                    CreatePolyline((0.16, 0.50), (0.84, 0.50))
                ];
            case 'I':
                return [CreatePolyline((0.34, 0.06), (0.34, 0.94))];
            case 'J':
                return
                [
                    CreatePolyline((0.18, 0.06), (0.84, 0.06)),
                    CreatePolyline(
                        (0.70, 0.06), (0.70, 0.74), (0.64, 0.88), (0.50, 0.95),
                        (0.32, 0.93), (0.20, 0.82))
                ];
            case 'K':
                return
                [
                    CreatePolyline((0.18, 0.06), (0.18, 0.94)),
                    CreatePolyline((0.82, 0.06), (0.18, 0.54), (0.84, 0.94))
                ];
            case 'L':
                return [CreatePolyline((0.20, 0.06), (0.20, 0.94), (0.84, 0.94))];
            case 'M':
                return [CreatePolyline((0.12, 0.94), (0.12, 0.06), (0.50, 0.56), (0.88, 0.06), (0.88, 0.94))];
            case 'N':
                return [CreatePolyline((0.16, 0.94), (0.16, 0.06), (0.84, 0.94), (0.84, 0.06))];
            case 'P':
                return
                [
                    CreatePolyline((0.18, 0.95), (0.18, 0.06)),
                    CreateSmoothPolyline(
                        (0.18, 0.06), (0.58, 0.06), (0.76, 0.13), (0.83, 0.27),
                        (0.80, 0.40), (0.64, 0.49), (0.18, 0.49))
                ];
            case 'Q':
                return
                [
                    CreateBoardEllipsisPoints(0.5, 0.5, 0.36, 0.45, 48),
                    CreatePolyline((0.56, 0.72), (0.88, 0.98))
                ];
            case 'R':
                return
                [
                    CreatePolyline((0.18, 0.95), (0.18, 0.06)),
                    CreateSmoothPolyline(
                        (0.18, 0.06), (0.58, 0.06), (0.76, 0.13), (0.83, 0.27),
                        (0.80, 0.40), (0.64, 0.49), (0.18, 0.49)),
                    CreatePolyline((0.54, 0.49), (0.86, 0.95))
                ];
            case 'S':
                return
                [
                    CreatePolyline(
                        (0.82, 0.14), (0.68, 0.06), (0.38, 0.06), (0.20, 0.18),
                        (0.20, 0.36), (0.34, 0.48), (0.66, 0.52), (0.82, 0.64),
                        (0.82, 0.82), (0.66, 0.94), (0.34, 0.94), (0.18, 0.86))
                ];
            case 'T':
                return
                [
                    CreatePolyline((0.10, 0.06), (0.90, 0.06)),
                    CreatePolyline((0.50, 0.06), (0.50, 0.94))
                ];
            case 'U':
                return
                [
                    CreatePolyline((0.16, 0.06), (0.16, 0.68)),
                    CreateSmoothPolyline(
                        (0.16, 0.68), (0.18, 0.82), (0.28, 0.92), (0.42, 0.95),
                        (0.58, 0.95), (0.72, 0.92), (0.82, 0.82), (0.84, 0.68)),
                    CreatePolyline((0.84, 0.68), (0.84, 0.06))
                ];
            case 'V':
                return [CreatePolyline((0.10, 0.06), (0.50, 0.94), (0.90, 0.06))];
            case 'W':
                return [CreatePolyline((0.08, 0.06), (0.26, 0.94), (0.50, 0.56), (0.74, 0.94), (0.92, 0.06))];
            case 'X':
                return
                [
                    CreatePolyline((0.12, 0.06), (0.88, 0.94)),
                    CreatePolyline((0.88, 0.06), (0.12, 0.94))
                ];
            case 'Y':
                return
                [
                    CreatePolyline((0.10, 0.06), (0.50, 0.52), (0.90, 0.06)),
                    CreatePolyline((0.50, 0.52), (0.50, 0.94))
                ];
            case 'Z':
                return [CreatePolyline((0.12, 0.06), (0.88, 0.06), (0.12, 0.94), (0.88, 0.94))];
            case '/':
                return [CreatePolyline((0.82, 0.04), (0.18, 0.96))];
            case '-':
                return [CreatePolyline((0.18, 0.52), (0.82, 0.52))];
            case '.':
                // The period is a tiny horizontal dash, 0.04 wide, so it still yields a drawable
                // line near the baseline.
                return [CreatePolyline((0.48, 0.91), (0.52, 0.91))];
            default:
                // Any other character becomes a closed rectangle: the first and last points are
                // both (0.18, 0.08), so the outline closes.
                return [CreatePolyline((0.18, 0.08), (0.82, 0.08), (0.82, 0.92), (0.18, 0.92), (0.18, 0.08))];
        }
    }

    /// <summary>
    /// The result matches the distance the cursor moves in AddLaserTestStrokeTextItems for the same
    /// non-whitespace text. Example: "1." at height 5 gives 0.42·5 + 0.24·5 = 3.3.
    /// </summary>
    private static double EstimateLaserTestStrokeTextWidth(string text, double height)
    {
        double width = 0;
        // Null text is measured as empty, so the width is 0.
        string source = text ?? string.Empty;
        for (int index = 0; index < source.Length; index++)
        {
            char ch = source[index];
            width += GetLaserTestStrokeCharAdvance(char.ToUpperInvariant(ch), height);
        }

        return width;
    }

    /// <summary>
    /// Appends lines to the items list; nothing earlier in the list is changed. Each glyph segment
    /// becomes its own item, and x, y is the top-left corner of the first character's box.
    /// </summary>
    private void AddLaserTestStrokeTextItems(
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
        // Empty or whitespace-only text, or a zero or negative height, adds nothing.
        if (string.IsNullOrWhiteSpace(text) || height <= 0)
        {
            return;
        }

        double cursorX = x;
        // Upper-casing lets lower-case input use the same shapes and advances as capitals.
        string label = text.ToUpperInvariant();
        for (int charIndex = 0; charIndex < label.Length; charIndex++)
        {
            char ch = label[charIndex];
            // Every whitespace character, including a tab, moves the cursor by the advance of a
            // space.
            if (char.IsWhiteSpace(ch))
            {
                cursorX += GetLaserTestStrokeCharAdvance(' ', height);
                continue;
            }

            // GetLaserTestStrokeCharSegments returns (startX, startY, endX, endY) tuples, which
            // are read here as unit-box coordinates.
            foreach ((double startX, double startY, double endX, double endY) in GetLaserTestStrokeCharSegments(ch))
            {
                // The start point is scaled to document units and the end is passed as an offset
                // from it. Width uses 0.62·height, so a glyph is narrower than it is tall.
                // Example: height 10, segment (0, 0.5) to (1, 0.5) starts 5 below y and extends
                // 6.2 to the right.
                WorkspaceItem line = WorkspaceItem.CreateLine(
                    cursorX + (startX * height * 0.62),
                    y + (startY * height),
                    (endX - startX) * height * 0.62,
                    (endY - startY) * height);
                // Every segment of one character gets the same name, the prefix followed by that
                // character.
                line.Name = $"{namePrefix} {ch}";
                line.Operation = operation;
                line.LayerId = layerId;
                line.WorkSpeedOverride = speedOverride;
                line.PowerPercentOverride = powerOverride;
                // Stroke width grows with height but never drops below 0.12. Height 2 gives
                // max(0.12, 0.09) = 0.12, while height 10 gives 0.45.
                line.StrokeThickness = Math.Max(0.12, height * 0.045);
                items.Add(line);
            }

            // A full-width glyph spans 0.62·height while the default advance is 0.74·height, which
            // leaves a gap of about 0.12·height before the next character.
            cursorX += GetLaserTestStrokeCharAdvance(ch, height);
        }
    }

    /// <summary>
    /// Returns how far the cursor moves past a character, as a fixed fraction of the text height.
    /// Narrow characters get smaller fractions and '%' a larger one.
    /// </summary>
    private static double GetLaserTestStrokeCharAdvance(char ch, double height)
    {
        if (ch == ' ')
        {
            return height * 0.36;
        }
        if (ch == '/')
        {
            return height * 0.42;
        }
        if (ch == '.')
        {
            return height * 0.24;
        }
        if (ch == '+')
        {
            return height * 0.56;
        }
        if (ch == '%')
        {
            return height * 0.86;
        }
        if (ch == '(' || ch == ')')
        {
            return height * 0.42;
        }
        // '1' is narrower than the other digits, so it gets 0.42 instead of the default 0.74.
        if (ch == '1')
        {
            return height * 0.42;
        }

        // Letters, most digits and '-' use this default advance, as do characters that are drawn
        // as the fallback box.
        return height * 0.74;
    }
}
