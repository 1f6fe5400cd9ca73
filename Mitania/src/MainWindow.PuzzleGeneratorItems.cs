/*
 * Builds jigsaw cut lines as workspace polylines and draws a scaled preview of them.
 * BuildPuzzleWorkspaceItems splits a rectangle into a columns × rows grid. It optionally adds a
 * closed outer border, then joins the cells along each interior grid line into one seam, each cell
 * getting a tab whose side comes from a seeded Random. For the heart shape it hands off to
 * AddHeartPuzzleInternalSeams, which keeps only the spans of each grid line inside the heart
 * polygon, probes each tab for a side that stays inside, and clips the result to the polygon. The
 * one Random instance is passed to the polarity and cell calls in loop order, so a seed's output
 * depends on that order. DrawPuzzleGeneratorPreview fits the resulting polylines into a canvas and
 * colours them by substrings of their names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fits every polyline with at least two absolute points into the canvas at a single uniform
    /// scale, centred, and draws it read-only (no hit testing). Stroke colour and style come from
    /// name substrings. Writes an error text instead when nothing drawable remains.
    /// </summary>
    private static void DrawPuzzleGeneratorPreview(Canvas canvas, IReadOnlyList<WorkspaceItem> items)
    {
        // Clearing first makes each call a full redraw, so earlier previews and labels never pile
        // up.
        canvas.Children.Clear();
        if (items.Count == 0)
        {
            DrawTagGeneratorPreviewError(canvas, "Nessun percorso da mostrare.");
            return;
        }

        var paths = new List<(WorkspaceItem Item, List<Point> Points)>();
        foreach (var item in items)
        {
            // Only polylines with two or more stored points are considered, and the count is
            // checked again after conversion to absolute coordinates.
            if (item.Kind == WorkspaceItemKind.Polyline && item.PolylinePoints.Count >= 2)
            {
                var points = GetAbsolutePolylinePoints(item);
                if (points.Count >= 2)
                {
                    paths.Add((item, points));
                }
            }
        }

        if (paths.Count == 0)
        {
            DrawTagGeneratorPreviewError(canvas, "La geometria del puzzle non è disponibile.");
            return;
        }

        // The bounding box of all drawable points together drives both the scale and the centring
        // below.
        var minX = paths.SelectMany(path => path.Points).Min(point => point.X);
        var minY = paths.SelectMany(path => path.Points).Min(point => point.Y);
        var maxX = paths.SelectMany(path => path.Points).Max(point => point.X);
        var maxY = paths.SelectMany(path => path.Points).Max(point => point.Y);
        // The floor of 1 keeps the divisions below finite when the geometry is flat, for example
        // when all points share one X.
        var width = Math.Max(1, maxX - minX);
        var height = Math.Max(1, maxY - minY);
        // A canvas that has not been laid out yet reports an ActualWidth of 0, so a default size
        // of 520×420 is used instead.
        var canvasWidth = canvas.ActualWidth > 1 ? canvas.ActualWidth : 520;
        var canvasHeight = canvas.ActualHeight > 1 ? canvas.ActualHeight : 420;
        const double margin = 28;
        // Worked example: on a 520×420 canvas the margins leave 464×364; geometry 200×100 gives
        // min(464/200, 364/100) = min(2.32, 3.64) = 2.32. The 0.01 floor keeps the scale positive
        // when the canvas is smaller than its margins.
        var scale = Math.Min(Math.Max(0.01, (canvasWidth - margin * 2) / width), Math.Max(0.01, (canvasHeight - margin * 2) / height));
        // Centres the scaled box: with width 200 and scale 2.32, (520 − 464)/2 = 28, so the point
        // at minX lands at canvas X 28.
        var originX = (canvasWidth - width * scale) * 0.5 - minX * scale;
        var originY = (canvasHeight - height * scale) * 0.5 - minY * scale;
        var cutBrush = new SolidColorBrush(Color.FromRgb(255, 86, 92));
        var cornerBrush = new SolidColorBrush(Color.FromRgb(255, 174, 92));
        var baseBrush = new SolidColorBrush(Color.FromRgb(112, 196, 255));
        var labelBrush = new SolidColorBrush(Color.FromRgb(194, 205, 222));

        // Places a translated caption at the top-left corner of the combined bounds of every path
        // whose name contains the given text, offset 4 px inward. Does nothing when no path
        // matches; paths with a null name never match.
        void AddGroupLabel(string contains, string label)
        {
            var labelPoints = paths.Where(path => path.Item.Name?.Contains(contains, StringComparison.OrdinalIgnoreCase) == true).SelectMany(path => path.Points).ToList();
            if (labelPoints.Count == 0)
            {
                return;
            }

            var labelMinX = labelPoints.Min(point => point.X);
            var labelMinY = labelPoints.Min(point => point.Y);
            var text = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = labelBrush,
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromArgb(170, 23, 28, 36)),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(text, originX + labelMinX * scale + 4);
            Canvas.SetTop(text, originY + labelMinY * scale + 4);
            canvas.Children.Add(text);
        }

        foreach (var (item, points) in paths)
        {
            // Name tests are case-insensitive. When a name matches both "cornice" and "base
            // posteriore", the cornice colour wins, and any name matching neither is drawn in the
            // cut colour.
            var isCornice = item.Name?.Contains("cornice", StringComparison.OrdinalIgnoreCase) == true;
            var isBase = item.Name?.Contains("base posteriore", StringComparison.OrdinalIgnoreCase) == true;
            var isBorder = item.Name?.Contains("bordo esterno", StringComparison.OrdinalIgnoreCase) == true;
            var brush = isCornice ? cornerBrush : isBase ? baseBrush : cutBrush;
            var polyline = new System.Windows.Shapes.Polyline
            {
                Stroke = brush,
                StrokeThickness = isBorder || isCornice || isBase ? 1.7 : 1.15,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            if (isBase)
            {
                polyline.StrokeDashArray = new DoubleCollection { 5, 3 };
            }

            foreach (var point in points)
            {
                polyline.Points.Add(new Point(originX + point.X * scale, originY + point.Y * scale));
            }

            // A WPF Polyline does not close itself, so closed items repeat their first point, but
            // only when there are more than two points.
            if (item.IsClosedPolyline && points.Count > 2)
            {
                var first = points[0];
                polyline.Points.Add(new Point(originX + first.X * scale, originY + first.Y * scale));
            }

            canvas.Children.Add(polyline);
        }

        // Labels are added after all polylines so they sit above them in the canvas's default
        // child order.
        AddGroupLabel("cornice", "Cornice");
        AddGroupLabel("base posteriore", "Base");
    }

    /// <summary>
    /// Returns cut items: the optional outer border first, then vertical seams, then horizontal
    /// seams, or heart seams for the heart shape. Columns and rows must be positive; zero makes the
    /// cell size infinite.
    /// </summary>
    private static List<WorkspaceItem> BuildPuzzleWorkspaceItems(double startX, double startY, double width, double height, int columns, int rows, double tabRatio, double curveStrength, bool randomize, bool includeOuterBorder, PuzzleOuterShape outerShape, double cornerRadius, int randomSeed)
    {
        var items = new List<WorkspaceItem>();
        var cellWidth = width / columns;
        var cellHeight = height / rows;
        // When not randomizing, the seed comes only from grid and size, so equal inputs give the
        // same pattern. Multiplication binds tighter than ^, and unchecked lets the products wrap.
        // Example: 4 columns, 3 rows, 100×50 gives 1588 ^ 2733 ^ 1000 ^ 850 = 3107.
        var stablePatternSeed = unchecked(
            columns * 397 ^
            rows * 911 ^
            (int)Math.Round(width * 10) ^
            (int)Math.Round(height * 17));
        var patternRandom = randomize ? new Random(randomSeed) : new Random(stablePatternSeed);

        // The heart outline is built once and used both as the border and as the clipping polygon
        // for the seams.
        List<Point>? heartPolygon = outerShape == PuzzleOuterShape.Heart
            ? BuildHeartPuzzleOuterBorder(startX, startY, width, height)
            : null;

        if (includeOuterBorder)
        {
            // The plain rectangle lists its start corner again at the end, and the item is also
            // marked closed.
            var outer = CreateOpenOrClosedPolylineFromAbsolutePoints(
                outerShape switch
                {
                    PuzzleOuterShape.RoundedRectangle => BuildRoundedPuzzleOuterBorder(startX, startY, width, height, cornerRadius),
                    PuzzleOuterShape.Heart => heartPolygon ?? BuildHeartPuzzleOuterBorder(startX, startY, width, height),
                    _ => new List<Point>
                    {
                        new(startX, startY),
                        new(startX + width, startY),
                        new(startX + width, startY + height),
                        new(startX, startY + height),
                        new(startX, startY)
                    }
                },
                closed: true);
            outer.Name = "Puzzle - bordo esterno " + GetPuzzleOuterShapeLabel(outerShape);
            outer.Operation = OperationKind.Cut;
            items.Add(outer);
        }

        // Heart puzzles take a separate seam path and return here, so the grid loops below are
        // never reached for them.
        if (outerShape == PuzzleOuterShape.Heart && heartPolygon is not null)
        {
            AddHeartPuzzleInternalSeams(items, startX, startY, width, height, columns, rows, cellWidth, cellHeight, tabRatio, curveStrength, randomize, patternRandom, heartPolygon);
            return items;
        }

        // Seams run only along interior lines: 4 columns give seams at column 1, 2 and 3, each
        // spanning the full height.
        for (var column = 1; column < columns; column++)
        {
            var x = startX + column * cellWidth;
            var seam = heartPolygon is null ? new List<Point> { new(x, startY) } : new List<Point>();

            for (var row = 0; row < rows; row++)
            {
                var y0 = startY + row * cellHeight;
                var y1 = y0 + cellHeight;
                if (heartPolygon is not null && !PuzzleHasAreaOnBothSidesOfVerticalSeam(x, y0, y1, cellWidth, heartPolygon))
                {
                    continue;
                }

                // The cell's start point is added only when the seam does not already end at y0
                // (within 0.01). This avoids a duplicate where the previous cell stopped.
                if (seam.Count == 0 || Math.Abs(seam[^1].Y - y0) > 0.01)
                {
                    AddPointIfDifferent(seam, new Point(x, y0));
                }

                // The boolean marks this as a vertical seam, so the same (column, row) can get a
                // different side for its horizontal seam.
                var polarity = ComputePuzzlePolarity(column, row, true, randomize, patternRandom);
                if (heartPolygon is not null)
                {
                    polarity = ChoosePuzzleVerticalPolarity(x, y0, y1, polarity, cellWidth, cellHeight, tabRatio, curveStrength, heartPolygon);
                    if (polarity == 0)
                    {
                        AddPointIfDifferent(seam, new Point(x, y1));
                        continue;
                    }
                }

                AppendPuzzleVerticalCell(seam, x, y0, y1, polarity, cellWidth, cellHeight, tabRatio, curveStrength, patternRandom, randomize);
            }

            // Without a clipping polygon the whole seam becomes one item. The minimum length of
            // 0.38 of the smaller cell side applies to each piece.
            AddPuzzleSeamItems(items, seam, $"Puzzle - taglio verticale {column}", heartPolygon, Math.Min(cellWidth, cellHeight) * 0.38);
        }

        // Mirror of the vertical pass: one seam per interior row line, built column by column from
        // left to right.
        for (var row = 1; row < rows; row++)
        {
            var y = startY + row * cellHeight;
            var seam = heartPolygon is null ? new List<Point> { new(startX, y) } : new List<Point>();

            for (var column = 0; column < columns; column++)
            {
                var x0 = startX + column * cellWidth;
                var x1 = x0 + cellWidth;
                if (heartPolygon is not null && !PuzzleHasAreaOnBothSidesOfHorizontalSeam(x0, x1, y, cellHeight, heartPolygon))
                {
                    continue;
                }

                if (seam.Count == 0 || Math.Abs(seam[^1].X - x0) > 0.01)
                {
                    AddPointIfDifferent(seam, new Point(x0, y));
                }

                var polarity = ComputePuzzlePolarity(column, row, false, randomize, patternRandom);
                if (heartPolygon is not null)
                {
                    polarity = ChoosePuzzleHorizontalPolarity(x0, x1, y, polarity, cellWidth, cellHeight, tabRatio, curveStrength, heartPolygon);
                    if (polarity == 0)
                    {
                        AddPointIfDifferent(seam, new Point(x1, y));
                        continue;
                    }
                }

                AppendPuzzleHorizontalCell(seam, x0, x1, y, polarity, cellWidth, cellHeight, tabRatio, curveStrength, patternRandom, randomize);
            }

            AddPuzzleSeamItems(items, seam, $"Puzzle - taglio orizzontale {row}", heartPolygon, Math.Min(cellWidth, cellHeight) * 0.38);
        }

        return items;
    }

    /// <summary>
    /// Gives the text appended to the border item's name. Any shape other than rounded or heart
    /// gets the rectangular label.
    /// </summary>
    private static string GetPuzzleOuterShapeLabel(PuzzleOuterShape shape)
    {
        return shape switch
        {
            PuzzleOuterShape.RoundedRectangle => "arrotondata",
            PuzzleOuterShape.Heart => "cuore",
            _ => "rettangolare"
        };
    }

    /// <summary>
    /// With a polygon the seam is clipped into pieces; without one it is kept whole. Pieces with
    /// fewer than two points or shorter than minimumLength are dropped, and each kept piece becomes
    /// an open cut item.
    /// </summary>
    private static void AddPuzzleSeamItems(List<WorkspaceItem> items, List<Point> seam, string baseName, IReadOnlyList<Point>? clippingPolygon, double minimumLength = 0)
    {
        var pieces = clippingPolygon is null
            ? new List<List<Point>> { seam }
            : ClipPolylineToPolygon(seam, clippingPolygon);
        var partIndex = 1;
        foreach (var piece in pieces)
        {
            if (piece.Count < 2 || GetPuzzlePolylineLength(piece) < minimumLength)
            {
                continue;
            }

            var item = CreateOpenOrClosedPolylineFromAbsolutePoints(piece, closed: false);
            // The "parte n" suffix is used whenever clipping gave more than one piece, even if
            // only one survives. Numbering counts kept pieces only, so a lone survivor is "parte
            // 1".
            item.Name = pieces.Count == 1 ? baseName : $"{baseName} parte {partIndex}";
            item.Operation = OperationKind.Cut;
            items.Add(item);
            partIndex++;
        }
    }

    /// <summary>
    /// For each interior grid line, finds the spans inside the heart and builds one continuous seam
    /// per span, each later clipped to the heart. Example: cells 40×30 give cellSize 30, endMargin
    /// 5.4, tabSpanMinimum 22.2 and horizontalMargin 0.54.
    /// </summary>
    private static void AddHeartPuzzleInternalSeams(List<WorkspaceItem> items, double startX, double startY, double width, double height, int columns, int rows, double cellWidth, double cellHeight, double tabRatio, double curveStrength, bool randomize, Random random, IReadOnlyList<Point> polygon)
    {
        var cellSize = Math.Min(cellWidth, cellHeight);
        var endMargin = Math.Max(2, cellSize * 0.18);
        var tabSpanMinimum = Math.Max(7, cellSize * 0.74);
        var horizontalMargin = Math.Max(0.25, cellSize * 0.018);

        for (var column = 1; column < columns; column++)
        {
            var x = startX + column * cellWidth;
            // One grid line can cross the heart in several disjoint spans, for example above the
            // dip between the two lobes, and each span becomes its own seam.
            var intervals = GetPuzzlePolygonVerticalIntervals(x, polygon);
            var partIndex = 1;
            foreach (var interval in intervals)
            {
                // Each span is pulled in from the outline by horizontalMargin and clamped to the
                // grid rectangle. Spans shorter than endMargin afterwards are skipped.
                var y0 = Math.Max(interval.Start + horizontalMargin, startY);
                var y1 = Math.Min(interval.End - horizontalMargin, startY + height);
                if (y1 - y0 < endMargin)
                {
                    continue;
                }

                var seam = BuildHeartPuzzleVerticalContinuousSeam(x, y0, y1, startY, rows, cellHeight, column, cellWidth, tabRatio, curveStrength, randomize, random, polygon, endMargin, tabSpanMinimum);
                if (seam.Count >= 2)
                {
                    // The first seam on a line keeps the plain name; later ones get ".2", ".3" and
                    // so on. Only spans that produced a seam advance partIndex.
                    AddPuzzleSeamItems(items, seam, partIndex == 1 ? $"Puzzle cuore - taglio verticale {column}" : $"Puzzle cuore - taglio verticale {column}.{partIndex}", polygon, endMargin);
                    partIndex++;
                }
            }
        }

        for (var row = 1; row < rows; row++)
        {
            var y = startY + row * cellHeight;
            var intervals = GetPuzzlePolygonHorizontalIntervals(y, polygon);
            var partIndex = 1;
            foreach (var interval in intervals)
            {
                var x0 = Math.Max(interval.Start + horizontalMargin, startX);
                var x1 = Math.Min(interval.End - horizontalMargin, startX + width);
                if (x1 - x0 < endMargin)
                {
                    continue;
                }

                var seam = BuildHeartPuzzleHorizontalContinuousSeam(x0, x1, y, startX, columns, cellWidth, row, cellHeight, tabRatio, curveStrength, randomize, random, polygon, endMargin, tabSpanMinimum);
                if (seam.Count >= 2)
                {
                    AddPuzzleSeamItems(items, seam, partIndex == 1 ? $"Puzzle cuore - taglio orizzontale {row}" : $"Puzzle cuore - taglio orizzontale {row}.{partIndex}", polygon, endMargin);
                    partIndex++;
                }
            }
        }
    }

    /// <summary>
    /// Collects the Y values where the vertical line at x crosses the polygon's edges; the last
    /// vertex wraps to the first, so the polygon is treated as closed. Edges parallel to the line
    /// are skipped. The half-open test [min, max) counts a vertex shared by two edges only once.
    /// Example: edge (0,0)–(10,20) at x = 5 gives t = 0.5 and Y = 10.
    /// </summary>
    private static List<PuzzleLineInterval> GetPuzzlePolygonVerticalIntervals(double x, IReadOnlyList<Point> polygon)
    {
        var cuts = new List<double>();
        for (var index = 0; index < polygon.Count; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Count];
            if (Math.Abs(a.X - b.X) < 0.000001)
            {
                continue;
            }

            var min = Math.Min(a.X, b.X);
            var max = Math.Max(a.X, b.X);
            if (x < min || x >= max)
            {
                continue;
            }

            var t = (x - a.X) / (b.X - a.X);
            if (t < -0.000001 || t > 1.000001)
            {
                continue;
            }

            cuts.Add(a.Y + (b.Y - a.Y) * t);
        }

        return BuildPuzzleIntervalsFromCuts(cuts);
    }

    /// <summary>
    /// Same crossing collection as the vertical version with the axes swapped: X values where the
    /// horizontal line at y meets non-horizontal edges.
    /// </summary>
    private static List<PuzzleLineInterval> GetPuzzlePolygonHorizontalIntervals(double y, IReadOnlyList<Point> polygon)
    {
        var cuts = new List<double>();
        for (var index = 0; index < polygon.Count; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Count];
            if (Math.Abs(a.Y - b.Y) < 0.000001)
            {
                continue;
            }

            var min = Math.Min(a.Y, b.Y);
            var max = Math.Max(a.Y, b.Y);
            if (y < min || y >= max)
            {
                continue;
            }

            var t = (y - a.Y) / (b.Y - a.Y);
            if (t < -0.000001 || t > 1.000001)
            {
                continue;
            }

            cuts.Add(a.X + (b.X - a.X) * t);
        }

        return BuildPuzzleIntervalsFromCuts(cuts);
    }

    /// <summary>
    /// Pairs the sorted crossings by the even-odd rule: cuts 10, 30, 50, 80 give inside spans 10–30
    /// and 50–80. Crossings closer than 0.05 collapse into one, a trailing unpaired cut is ignored,
    /// and spans no longer than 0.25 are dropped. Fewer than two cuts
    /// yields no span.
    /// </summary>
    private static List<PuzzleLineInterval> BuildPuzzleIntervalsFromCuts(List<double> cuts)
    {
        var intervals = new List<PuzzleLineInterval>();
        if (cuts.Count < 2)
        {
            return intervals;
        }

        // Sorting is done in place on the caller's list.
        cuts.Sort();
        var uniqueCuts = new List<double>();
        foreach (var cut in cuts)
        {
            // Each cut is compared with the last kept cut, not the previous raw one: 1.00, 1.04,
            // 1.08 keeps 1.00 and 1.08, since 1.04 is within 0.05 of 1.00 but 1.08 is not.
            if (uniqueCuts.Count == 0 || Math.Abs(uniqueCuts[^1] - cut) > 0.05)
            {
                uniqueCuts.Add(cut);
            }
        }

        for (var index = 0; index + 1 < uniqueCuts.Count; index += 2)
        {
            var start = uniqueCuts[index];
            var end = uniqueCuts[index + 1];
            if (end - start > 0.25)
            {
                intervals.Add(new PuzzleLineInterval(start, end));
            }
        }

        return intervals;
    }

    /// <summary>
    /// Walks the grid rows from top to bottom, trimming each row band to [yStart, yEnd]. Bands
    /// overlapping by 0.05 or less are skipped. A band gets a tab only when a side fits and the
    /// band is at least minimumTabLength long; otherwise a straight run to its end is added.
    /// Example: yStart 12 with 30-high rows gives a first band of 12–30, 18 long, which is under
    /// 22.2 and so stays straight.
    /// </summary>
    private static List<Point> BuildHeartPuzzleVerticalContinuousSeam(double x, double yStart, double yEnd, double gridStartY, int rows, double cellHeight, int column, double cellWidth, double tabRatio, double curveStrength, bool randomize, Random random, IReadOnlyList<Point> polygon, double minimumVisibleLength, double minimumTabLength)
    {
        var points = new List<Point> { new(x, yStart) };
        for (var row = 0; row < rows; row++)
        {
            var y0 = gridStartY + row * cellHeight;
            var y1 = y0 + cellHeight;
            var start = Math.Max(yStart, y0);
            var end = Math.Min(yEnd, y1);
            if (end - start <= 0.05)
            {
                continue;
            }

            if (Math.Abs(points[^1].Y - start) > 0.01)
            {
                AddPointIfDifferent(points, new Point(x, start));
            }

            var preferredPolarity = ComputePuzzlePolarity(column, row, true, randomize, random);
            var polarity = ChooseHeartPuzzleVerticalPolarity(x, start, end, preferredPolarity, cellWidth, cellHeight, tabRatio, curveStrength, polygon);
            if (polarity != 0 && end - start >= minimumTabLength)
            {
                AppendHeartPuzzleVerticalSegmentUniform(points, x, start, end, polarity, cellWidth, cellHeight, tabRatio, curveStrength, random, randomize);
            }
            else
            {
                AddPointIfDifferent(points, new Point(x, end));
            }
        }

        // Makes sure the seam ends exactly at yEnd even when the last band was skipped.
        AddPointIfDifferent(points, new Point(x, yEnd));
        return points;
    }

    /// <summary>
    /// Horizontal counterpart: walks the columns from left to right across [xStart, xEnd] with the
    /// same band, tab and straight-run rules.
    /// </summary>
    private static List<Point> BuildHeartPuzzleHorizontalContinuousSeam(double xStart, double xEnd, double y, double gridStartX, int columns, double cellWidth, int row, double cellHeight, double tabRatio, double curveStrength, bool randomize, Random random, IReadOnlyList<Point> polygon, double minimumVisibleLength, double minimumTabLength)
    {
        var points = new List<Point> { new(xStart, y) };
        for (var column = 0; column < columns; column++)
        {
            var x0 = gridStartX + column * cellWidth;
            var x1 = x0 + cellWidth;
            var start = Math.Max(xStart, x0);
            var end = Math.Min(xEnd, x1);
            if (end - start <= 0.05)
            {
                continue;
            }

            if (Math.Abs(points[^1].X - start) > 0.01)
            {
                AddPointIfDifferent(points, new Point(start, y));
            }

            var preferredPolarity = ComputePuzzlePolarity(column, row, false, randomize, random);
            var polarity = ChooseHeartPuzzleHorizontalPolarity(start, end, y, preferredPolarity, cellWidth, cellHeight, tabRatio, curveStrength, polygon);
            if (polarity != 0 && end - start >= minimumTabLength)
            {
                AppendHeartPuzzleHorizontalSegmentUniform(points, start, end, y, polarity, cellWidth, cellHeight, tabRatio, curveStrength, random, randomize);
            }
            else
            {
                AddPointIfDifferent(points, new Point(end, y));
            }
        }

        AddPointIfDifferent(points, new Point(xEnd, y));
        return points;
    }

    /// <summary>
    /// Tries the preferred side, then the opposite one. A return of 0 tells the caller to draw this
    /// band straight.
    /// </summary>
    private static int ChooseHeartPuzzleVerticalPolarity(double x, double y0, double y1, int preferredPolarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
    {
        if (PuzzleHeartVerticalTabFits(x, y0, y1, preferredPolarity, cellWidth, cellHeight, tabRatio, curveStrength, polygon))
        {
            return preferredPolarity;
        }

        var opposite = -preferredPolarity;
        return PuzzleHeartVerticalTabFits(x, y0, y1, opposite, cellWidth, cellHeight, tabRatio, curveStrength, polygon) ? opposite : 0;
    }

    /// <summary>
    /// Same preferred-then-opposite choice for a horizontal band; 0 means neither side fits.
    /// </summary>
    private static int ChooseHeartPuzzleHorizontalPolarity(double x0, double x1, double y, int preferredPolarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
    {
        if (PuzzleHeartHorizontalTabFits(x0, x1, y, preferredPolarity, cellWidth, cellHeight, tabRatio, curveStrength, polygon))
        {
            return preferredPolarity;
        }

        var opposite = -preferredPolarity;
        return PuzzleHeartHorizontalTabFits(x0, x1, y, opposite, cellWidth, cellHeight, tabRatio, curveStrength, polygon) ? opposite : 0;
    }

    /// <summary>
    /// Rejects bands shorter than 1.35 times the tab span. Then probes nine points roughly tracing
    /// the tab: the seam centre, a point just across the seam, the neck, both bulge points, the
    /// tip, and two seam points 18% in from each end. All of them must be inside the heart by the
    /// margin. Example: baseSize 30 gives span 13.2, minimum length 17.82 and margin 1.35.
    /// </summary>
    private static bool PuzzleHeartVerticalTabFits(double x, double y0, double y1, int polarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
    {
        var length = y1 - y0;
        if (length <= 0.001)
        {
            return false;
        }

        var baseSize = Math.Min(cellWidth, cellHeight);
        var minimumSpan = PuzzleHeartTabSpan(baseSize, length) * 1.35;
        if (length < minimumSpan)
        {
            return false;
        }

        // Zero polarity counts as positive here, so a tab is always probed toward +X or −X.
        var sign = polarity >= 0 ? 1.0 : -1.0;
        var centerY = (y0 + y1) * 0.5;
        var outerX = PuzzleHeartTabDepth(baseSize, cellWidth, length, tabRatio, curveStrength);
        var span = PuzzleHeartTabSpan(baseSize, length);
        var halfSpan = span * 0.44;
        var halfSpanAtBulge = span * 0.76;
        var midX = outerX * 0.32;
        var margin = Math.Max(0.65, baseSize * 0.045);

        return PuzzleAllProbePointsSafelyInside(new[]
        {
            new Point(x, centerY),
            new Point(x - sign * margin, centerY),
            new Point(x + sign * midX, centerY - halfSpan * 0.5),
            new Point(x + sign * outerX * 0.88, centerY - halfSpanAtBulge * 0.32),
            new Point(x + sign * outerX, centerY),
            new Point(x + sign * outerX * 0.88, centerY + halfSpanAtBulge * 0.32),
            new Point(x + sign * midX, centerY + halfSpan * 0.5),
            new Point(x, y0 + length * 0.18),
            new Point(x, y1 - length * 0.18)
        }, polygon, margin);
    }

    /// <summary>
    /// Same fit test with the axes swapped: the tab bulges toward +Y or −Y from the seam at y.
    /// </summary>
    private static bool PuzzleHeartHorizontalTabFits(double x0, double x1, double y, int polarity, double cellWidth, double cellHeight, double tabRatio, double curveStrength, IReadOnlyList<Point> polygon)
    {
        var length = x1 - x0;
        if (length <= 0.001)
        {
            return false;
        }

        var baseSize = Math.Min(cellWidth, cellHeight);
        var minimumSpan = PuzzleHeartTabSpan(baseSize, length) * 1.35;
        if (length < minimumSpan)
        {
            return false;
        }

        var sign = polarity >= 0 ? 1.0 : -1.0;
        var centerX = (x0 + x1) * 0.5;
        var outerY = PuzzleHeartTabDepth(baseSize, cellHeight, length, tabRatio, curveStrength);
        var span = PuzzleHeartTabSpan(baseSize, length);
        var halfSpan = span * 0.44;
        var halfSpanAtBulge = span * 0.76;
        var midY = outerY * 0.32;
        var margin = Math.Max(0.65, baseSize * 0.045);

        return PuzzleAllProbePointsSafelyInside(new[]
        {
            new Point(centerX, y),
            new Point(centerX, y - sign * margin),
            new Point(centerX - halfSpan * 0.5, y + sign * midY),
            new Point(centerX - halfSpanAtBulge * 0.32, y + sign * outerY * 0.88),
            new Point(centerX, y + sign * outerY),
            new Point(centerX + halfSpanAtBulge * 0.32, y + sign * outerY * 0.88),
            new Point(centerX + halfSpan * 0.5, y + sign * midY),
            new Point(x0 + length * 0.18, y),
            new Point(x1 - length * 0.18, y)
        }, polygon, margin);
    }

    /// <summary>
    /// Depth is baseSize × tabRatio × curveStrength × 0.92, passed to Clamp with bounds 2.2 and 27%
    /// of the cell size across the seam. Example: 30 × 0.2 × 1 × 0.92 = 5.52, which stays between
    /// 2.2 and 10.8 for 40-wide cells.
    /// </summary>
    private static double PuzzleHeartTabDepth(double baseSize, double oppositeCellSize, double length, double tabRatio, double curveStrength)
    {
        return Clamp(baseSize * tabRatio * curveStrength * 0.92, 2.2, oppositeCellSize * 0.27);
    }

    /// <summary>
    /// For a positive baseSize, 0.44 × baseSize already lies within the 0.38–0.5 bounds, so the
    /// span is 0.44 of the smaller cell side: 13.2 for 30.
    /// </summary>
    private static double PuzzleHeartTabSpan(double baseSize, double length)
    {
        return Clamp(baseSize * 0.44, baseSize * 0.38, baseSize * 0.5);
    }
}
