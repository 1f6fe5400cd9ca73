/*
 * Lays out dialog controls and parsing helpers, and reorders straight smart-fill segments to cut
 * travel between them. OptimizeSmartFillPathOrder folds each two-point segment's direction into
 * one orientation and groups segments by it. It then projects each segment onto its group's axis
 * and passes the group to BuildSmartFillTracks, which gathers segments into scan rows and bands
 * and chains matching bands of neighbouring rows into tracks. A greedy loop then takes tracks one
 * at a time, trying four zig-zag traversals of each and picking the one whose start is closest to
 * the current pen position. Any input it cannot classify comes back as copies in the original
 * order.
 */
using System.Globalization;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace Mitania;

public partial class MainWindow : Window
{
    private static ControlTemplate BuildButtonTemplate()
    {
        // Binds to the TemplatedParent so each button's own Background, BorderBrush, Padding and
        // content drive the template; without this the factories would hold fixed values.
        System.Windows.Data.Binding TemplatedParentBinding(DependencyProperty property) => new()
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            Path = new PropertyPath(property)
        };

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, TemplatedParentBinding(BackgroundProperty));
        border.SetBinding(Border.BorderBrushProperty, TemplatedParentBinding(BorderBrushProperty));
        border.SetBinding(Border.BorderThicknessProperty, TemplatedParentBinding(BorderThicknessProperty));
        // The corner radius is fixed at 3 and is not read from the button.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // ContentPresenter has no Padding, so the button's Padding is applied as the presenter's
        // Margin.
        content.SetBinding(MarginProperty, TemplatedParentBinding(PaddingProperty));
        content.SetBinding(ContentPresenter.ContentProperty, TemplatedParentBinding(ContentProperty));
        content.SetBinding(ContentPresenter.ContentTemplateProperty, TemplatedParentBinding(ContentTemplateProperty));
        border.AppendChild(content);

        return new ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };
    }

    /// <summary>
    /// The label goes in column 0 and the input in column 1 of the given row, so the grid must
    /// already define that row and two columns.
    /// </summary>
    private static void AddFormRow(Grid grid, int row, string label, UIElement input)
    {
        var text = new TextBlock
        {
            Text = Loc.T(label),
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 10, 0)
        };
        Grid.SetRow(text, row);
        grid.Children.Add(text);
        UIElement editedInput = input;
        // FrameworkElement inputs are wrapped by CreateGeneratorMeasurementEditor, which gets the
        // untranslated label; other UIElements are added as they are.
        if (input is FrameworkElement element)
        {
            editedInput = CreateGeneratorMeasurementEditor(label, element);
        }

        Grid.SetRow(editedInput, row);
        Grid.SetColumn(editedInput, 1);
        grid.Children.Add(editedInput);
    }

    /// <summary>
    /// Fails if the expression cannot be evaluated; zero is rejected here but accepted by
    /// TryParseNonNegative.
    /// </summary>
    private static bool TryParsePositive(string text, out double value) =>
        TryEvaluateNumericInput(text, out value) && value > 0;

    private static bool TryParseNonNegative(string text, out double value) =>
        TryEvaluateNumericInput(text, out value) && value >= 0;

    /// <summary>
    /// Accepts the closed range -5 to 5, so both 5 and -5 pass.
    /// </summary>
    private static bool TryParseSignedJointTolerance(string text, out double value) =>
        TryEvaluateNumericInput(text, out value) && value >= -5 && value <= 5;

    /// <summary>
    /// Example: kerf 0.2 and tolerance 0.05 give 0.15; a tolerance larger than the kerf gives a
    /// negative fit.
    /// </summary>
    private static double GetEffectiveJointFitFromKerfAndTolerance(double kerf, double tolerance) =>
        kerf - tolerance;

    /// <summary>
    /// NaN, infinities and magnitudes up to 0.0001 become 0. Otherwise the value is clamped to the
    /// range from -max(0, negativeLimit) to max(0, positiveLimit), so the negative limit is passed
    /// as a magnitude. Example: limits 0.5 and 0.2 turn -0.3 into -0.2 and 0.7 into 0.5.
    /// </summary>
    private static double ClampSignedJointFit(double requested, double positiveLimit, double negativeLimit)
    {
        if (double.IsNaN(requested) || double.IsInfinity(requested) || Math.Abs(requested) <= 0.0001) return 0;
        var positive = Math.Max(0, positiveLimit);
        return Math.Max(-Math.Max(0, negativeLimit), Math.Min(positive, requested));
    }

    /// <summary>
    /// Keeps up to two decimals, drops trailing zeros and always uses a dot: 2.0 gives "2" and
    /// 0.126 gives "0.13".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any side outside the four named ones gets the generic "lato".
    /// </summary>
    private static string SideLabel(RectangleSide side) => side switch
    {
        RectangleSide.Top => "alto",
        RectangleSide.Right => "destra",
        RectangleSide.Bottom => "basso",
        RectangleSide.Left => "sinistra",
        _ => "lato"
    };

    private static List<List<Point>> OptimizeSmartFillPathOrder(
        IReadOnlyList<List<Point>> sourcePaths)
    {
        // Each early return gives new inner lists, so callers never share lists with the input on
        // these paths.
        if (sourcePaths.Count < 2)
        {
            return sourcePaths.Select(path => path.ToList()).ToList();
        }

        var descriptors = new List<(List<Point> Path, int Index, double Angle)>();
        for (var index = 0; index < sourcePaths.Count; index++)
        {
            var path = sourcePaths[index];
            // Only plain two-point lines can be reordered; one polyline anywhere leaves the whole
            // set in its original order.
            if (path.Count != 2)
            {
                return sourcePaths.Select(item => item.ToList()).ToList();
            }

            var delta = path[1] - path[0];
            if (delta.Length <= 0.0001)
            {
                continue;
            }

            // Folds the angle into [0, π) so a segment and its reverse share an orientation; for
            // example atan2 = -3π/4 becomes π/4.
            var angle = Math.Atan2(delta.Y, delta.X);
            while (angle < 0)
            {
                angle += Math.PI;
            }

            while (angle >= Math.PI)
            {
                angle -= Math.PI;
            }

            descriptors.Add((path, index, angle));
        }

        // A zero-length segment was skipped above, so this mismatch sends the whole set back
        // unchanged.
        if (descriptors.Count != sourcePaths.Count)
        {
            return sourcePaths.Select(item => item.ToList()).ToList();
        }

        var groups = descriptors
            .GroupBy(segment => NormalizeSmartFillAngleKey(segment.Angle))
            .Select(group =>
            {
                // Averages doubled angles so orientations on either side of the 0/π wrap do not
                // average to π/2. Example: 0.01 and π-0.01 give sines that cancel and cosines near
                // 2, so the result is about 0.
                var cosDouble = group.Sum(segment => Math.Cos(segment.Angle * 2));
                var sinDouble = group.Sum(segment => Math.Sin(segment.Angle * 2));
                var canonicalAngle = 0.5 * Math.Atan2(sinDouble, cosDouble);
                if (canonicalAngle < 0)
                {
                    canonicalAngle += Math.PI;
                }

                return new SmartFillOrientationGroup
                {
                    AngleKey = group.Key,
                    FirstSourceIndex = group.Min(segment => segment.Index),
                    AngleRadians = canonicalAngle
                };
            })
            .OrderBy(group => group.FirstSourceIndex)
            .ToList();
        var groupLookup = groups.ToDictionary(group => group.AngleKey);
        foreach (var descriptor in descriptors)
        {
            var path = descriptor.Path;
            var sourceIndex = descriptor.Index;
            var key = NormalizeSmartFillAngleKey(descriptor.Angle);
            if (!groupLookup.TryGetValue(key, out var group))
            {
                return sourcePaths.Select(item => item.ToList()).ToList();
            }

            // U is a position along the group's axis; Row is the midpoint's offset along the
            // normal and identifies the scan line.
            var axis = new Vector(Math.Cos(group.AngleRadians), Math.Sin(group.AngleRadians));
            var normal = new Vector(-axis.Y, axis.X);
            var projection0 = DotSmartFill(path[0], axis);
            var projection1 = DotSmartFill(path[1], axis);
            // LowPoint is the end with the smaller projection, so a later traversal can draw the
            // segment in either direction.
            var startIsLow = projection0 <= projection1;
            group.Segments.Add(new SmartFillSegmentDescriptor
            {
                SourcePath = path,
                LowPoint = startIsLow ? path[0] : path[1],
                HighPoint = startIsLow ? path[1] : path[0],
                MinU = Math.Min(projection0, projection1),
                MaxU = Math.Max(projection0, projection1),
                Row = (DotSmartFill(path[0], normal) + DotSmartFill(path[1], normal)) / 2,
                SourceIndex = sourceIndex
            });
        }

        // Travel starts at the first input point and carries over from one orientation group to
        // the next.
        var currentPoint = sourcePaths[0][0];
        var orderedPaths = new List<List<Point>>(sourcePaths.Count);
        foreach (var group in groups)
        {
            var orderedTracks = BuildSmartFillTracks(group.Segments)
                .OrderBy(track => track.CreationOrder)
                .ToList();
            while (orderedTracks.Count > 0)
            {
                var bestIndex = 0;
                SmartFillTraversalVariant? bestTraversal = null;
                var bestCost = double.PositiveInfinity;
                // Above 300 remaining tracks only the first in creation order is tried, which caps
                // the quadratic search. A cost must beat the best by more than 1e-6, so ties go to
                // earlier tracks and earlier variants.
                var candidateCount = orderedTracks.Count > 300
                    ? 1
                    : orderedTracks.Count;
                for (var candidateIndex = 0; candidateIndex < candidateCount; candidateIndex++)
                {
                    foreach (var traversal in BuildSmartFillTraversalVariants(orderedTracks[candidateIndex]))
                    {
                        var cost = SmartFillDistance(currentPoint, traversal.Start);
                        if (cost + 0.000001 < bestCost)
                        {
                            bestCost = cost;
                            bestIndex = candidateIndex;
                            bestTraversal = traversal;
                        }
                    }
                }

                var bestTrack = orderedTracks[bestIndex];
                // If no variant was recorded, the track's first variant is used.
                var selected = bestTraversal ?? BuildSmartFillTraversalVariants(bestTrack).First();
                orderedPaths.AddRange(selected.Paths);
                currentPoint = selected.End;
                orderedTracks.RemoveAt(bestIndex);
            }
        }

        // Final guard: unless every input segment was placed, the original order is returned as
        // copies.
        return orderedPaths.Count == sourcePaths.Count
            ? orderedPaths
            : sourcePaths.Select(path => path.ToList()).ToList();
    }

    private static List<SmartFillTrack> BuildSmartFillTracks(
        IReadOnlyList<SmartFillSegmentDescriptor> sourceSegments)
    {
        var rows = new List<List<SmartFillSegmentDescriptor>>();
        // A segment joins the current row when its Row is within 0.025 of that row's running
        // average, so a row's position can drift slowly as segments are added.
        foreach (var segment in sourceSegments
                     .OrderBy(segment => segment.Row)
                     .ThenBy(segment => segment.MinU))
        {
            if (rows.Count == 0)
            {
                rows.Add([segment]);
                continue;
            }

            var currentRow = rows[^1];
            var currentRowAverage = currentRow.Average(item => item.Row);
            if (Math.Abs(segment.Row - currentRowAverage) <= 0.025)
            {
                currentRow.Add(segment);
            }
            else
            {
                rows.Add([segment]);
            }
        }

        // Every row holds at least one segment, so every band list has a first band. Row gaps of
        // 0.025 or less are ignored, and the median of the rest, or 0.2 if none remain, sets
        // maxAllowedGap = max(0.08, 1.8 × gap). Example: a median of 0.5 allows gaps up to 0.9.
        var rowBandLists = rows
            .Select(BuildSmartFillRowBands)
            .ToList();
        var positiveRowGaps = new List<double>();
        for (var index = 1; index < rowBandLists.Count; index++)
        {
            var gap = rowBandLists[index][0].Row - rowBandLists[index - 1][0].Row;
            if (gap > 0.025)
            {
                positiveRowGaps.Add(gap);
            }
        }

        var typicalRowGap = positiveRowGaps.Count == 0
            ? 0.2
            : MedianSmartFill(positiveRowGaps);
        var maxAllowedGap = Math.Max(0.08, typicalRowGap * 1.8);

        var tracks = new List<SmartFillTrack>();
        var activeBands = new List<(SmartFillTrack Track, SmartFillRowBand Band)>();
        var nextTrackOrder = 0;
        double? previousRow = null;
        foreach (var rowBands in rowBandLists)
        {
            var currentRow = rowBands[0].Row;
            var gapToPrevious = previousRow.HasValue
                ? currentRow - previousRow.Value
                : 0;
            // A row further than maxAllowedGap + 0.025 from the previous row matches nothing, so
            // each of its bands starts a new track.
            var continuityAccepted = !previousRow.HasValue ||
                gapToPrevious <= maxAllowedGap + 0.025;
            // Bands match when their U ranges overlap after widening by max(0.08, 2.5 × row gap);
            // for example, a gap of 0.2 widens them by 0.5.
            var localSearchDistance = Math.Max(
                0.08,
                Math.Abs(gapToPrevious) * 2.5);
            var matchedPreviousIndices = rowBands
                .Select(_ => new List<int>())
                .ToList();
            var matchCountForPreviousTrack = new int[activeBands.Count];

            if (continuityAccepted)
            {
                for (var currentIndex = 0; currentIndex < rowBands.Count; currentIndex++)
                {
                    var currentBand = rowBands[currentIndex];
                    for (var previousIndex = 0; previousIndex < activeBands.Count; previousIndex++)
                    {
                        var previousBand = activeBands[previousIndex].Band;
                        var overlapsWithLocalSearch =
                            currentBand.MinU <= previousBand.MaxU + localSearchDistance &&
                            currentBand.MaxU >= previousBand.MinU - localSearchDistance;
                        if (!overlapsWithLocalSearch) continue;
                        matchedPreviousIndices[currentIndex].Add(previousIndex);
                        matchCountForPreviousTrack[previousIndex]++;
                    }
                }
            }

            var nextActiveBands = new List<(SmartFillTrack Track, SmartFillRowBand Band)>();
            for (var currentIndex = 0; currentIndex < rowBands.Count; currentIndex++)
            {
                var band = rowBands[currentIndex];
                var matches = matchedPreviousIndices[currentIndex];
                SmartFillTrack track;
                // A band extends a track only on a one-to-one match. Splits and merges start new
                // tracks, so each track holds at most one band per row.
                if (matches.Count == 1 && matchCountForPreviousTrack[matches[0]] == 1)
                {
                    track = activeBands[matches[0]].Track;
                }
                else
                {
                    track = new SmartFillTrack
                    {
                        CreationOrder = nextTrackOrder++
                    };
                    tracks.Add(track);
                }

                track.Bands.Add(band);
                nextActiveBands.Add((track, band));
            }

            // Only the latest row's bands stay active, so a track cannot skip over a row.
            activeBands = nextActiveBands;
            previousRow = currentRow;
        }

        return tracks;
    }

    /// <summary>
    /// Sorted by MinU, a segment starts a new band when it begins more than 3.0 past the current
    /// band's MaxU; otherwise it extends that band, whose Row becomes the mean of its segments.
    /// </summary>
    private static List<SmartFillRowBand> BuildSmartFillRowBands(
        List<SmartFillSegmentDescriptor> rowSegments)
    {
        var bands = new List<SmartFillRowBand>();
        foreach (var segment in rowSegments.OrderBy(segment => segment.MinU))
        {
            if (bands.Count == 0 || segment.MinU - bands[^1].MaxU > 3.0)
            {
                var band = new SmartFillRowBand
                {
                    Row = segment.Row,
                    MinU = segment.MinU,
                    MaxU = segment.MaxU
                };
                band.Segments.Add(segment);
                bands.Add(band);
                continue;
            }

            var current = bands[^1];
            current.Segments.Add(segment);
            current.Row = current.Segments.Average(item => item.Row);
            current.MinU = Math.Min(current.MinU, segment.MinU);
            current.MaxU = Math.Max(current.MaxU, segment.MaxU);
        }

        return bands;
    }

    private static IEnumerable<SmartFillTraversalVariant> BuildSmartFillTraversalVariants(
        SmartFillTrack track)
    {
        // An empty track yields no variants. Otherwise there are four: rows in stored or reversed
        // order, each with either starting direction.
        if (track.Bands.Count == 0)
        {
            yield break;
        }

        yield return BuildSmartFillTraversalVariant(track, false, true);
        yield return BuildSmartFillTraversalVariant(track, false, false);
        yield return BuildSmartFillTraversalVariant(track, true, true);
        yield return BuildSmartFillTraversalVariant(track, true, false);
    }

    private static SmartFillTraversalVariant BuildSmartFillTraversalVariant(
        SmartFillTrack track,
        bool reverseRows,
        bool startLowToHigh)
    {
        IEnumerable<SmartFillRowBand> rows = reverseRows
            ? track.Bands.AsEnumerable().Reverse()
            : track.Bands;
        var paths = new List<List<Point>>();
        var rowIndex = 0;
        foreach (var row in rows)
        {
            // Directions alternate by row to make a zig-zag: with startLowToHigh true, row 0 runs
            // low to high, row 1 high to low, and so on.
            var forwardPath = rowIndex % 2 == 0
                ? startLowToHigh
                : !startLowToHigh;
            // On a reversed row, segments are sorted by descending MaxU and each is drawn from
            // HighPoint to LowPoint.
            var segments = forwardPath
                ? row.Segments.OrderBy(segment => segment.MinU)
                : row.Segments.OrderByDescending(segment => segment.MaxU);
            foreach (var segment in segments)
            {
                paths.Add(forwardPath
                    ? [segment.LowPoint, segment.HighPoint]
                    : [segment.HighPoint, segment.LowPoint]);
            }

            rowIndex++;
        }

        // Every band holds a segment, so paths is never empty. Start and End are what the greedy
        // step measures against.
        return new SmartFillTraversalVariant
        {
            Paths = paths,
            Start = paths[0][0],
            End = paths[^1][^1]
        };
    }
}
