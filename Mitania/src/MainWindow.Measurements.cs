/*
 * Draws pinned linear and angle measurements onto WorkspaceCanvas as WPF shapes and wires up their
 * hover, click, context-menu and label-drag behavior. Each render method computes geometry from
 * the annotation's points, builds brushes from its color (brightened and more opaque when
 * selected), and creates dashed lines, arrowheads, markers, wide transparent hit areas and a label
 * badge. It then passes them in one batch to AddPinnedMeasurementVisuals, which gives them a
 * shared z-index and records them in _pinnedMeasureElements. Hit areas and badges are listed in
 * _pinnedMeasurementInteractiveElements, and badges are also kept in
 * _pinnedMeasurementLabelBadges, so label visibility can be recomputed from
 * _hoveredPinnedMeasurement and the user preferences. Thicknesses and sizes are divided by the
 * zoom scale, with a floor of 0.05, so shapes keep a steady on-screen size as zoom changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Draws the dashed measured segment plus a horizontal and a vertical leg, which together form
    /// a right triangle showing the X and Y components of the distance.
    /// </summary>
    private void RenderPinnedLinearMeasurement(PinnedMeasurementAnnotation measurement)
    {
        // Distance-constraint measurements refresh their Start/End first; if that refresh reports
        // failure, nothing is drawn for this measurement.
        if (measurement.Kind == PinnedMeasurementKind.DistanceConstraint &&
            !UpdateDistanceConstraintMeasurementGeometry(measurement))
        {
            return;
        }

        var start = measurement.Start;
        var end = measurement.End;
        var line = end - start;
        var length = line.Length;
        // Segments of 0.05 units or less are skipped entirely, which also keeps atan2, arrowheads
        // and the hit line away from degenerate vectors.
        if (length <= 0.05)
        {
            return;
        }

        // Degrees from the positive X axis, in the range -180 to 180; with WPF's downward Y, a
        // line from (0,0) to (10,10) gives 45 and points down-right on screen.
        var angle = Math.Atan2(line.Y, line.X) * 180.0 / Math.PI;
        var text = measurement.Kind == PinnedMeasurementKind.DistanceConstraint
            ? FormatDistanceConstraintMeasurementText(measurement)
            : FormatPinnedMeasurementText(measurement.Index, length, line, angle);
        var zoom = GetWorkspaceZoomScale();
        var isSelected = ReferenceEquals(_selectedPinnedMeasurement, measurement);
        var strokeScale = GetPinnedMeasurementStrokeScale(measurement);
        // Selection raises alpha (245 vs 205 for the main stroke, 125 vs 78 for the legs) on top
        // of the white blend done inside CreatePinnedMeasurementBrush.
        var mainBrush = CreatePinnedMeasurementBrush(measurement, isSelected, isSelected ? (byte)245 : (byte)205);
        var secondaryBrush = CreatePinnedMeasurementBrush(measurement, isSelected, isSelected ? (byte)125 : (byte)78);
        // The hit area registers itself as interactive and attaches the mouse handlers, so it must
        // exist before the visuals are added.
        var hitArea = CreatePinnedMeasurementLineHitArea(measurement, start, end, zoom);

        // Dividing by zoom keeps the line thin on screen: an unselected line at zoom 2 with stroke
        // scale 1 is 0.82 / 2 = 0.41 canvas units thick.
        Line measureLine = new()
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = mainBrush,
            StrokeThickness = (isSelected ? 1.1 : 0.82) / Math.Max(0.05, zoom) * strokeScale,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false
        };

        // Horizontal leg from the start to (end.X, start.Y); the vertical leg below continues from
        // that corner down or up to the end.
        Line horizontal = new()
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = start.Y,
            Stroke = secondaryBrush,
            StrokeThickness = (isSelected ? 0.62 : 0.42) / Math.Max(0.05, zoom) * strokeScale,
            StrokeDashArray = [2, 4],
            IsHitTestVisible = false
        };

        Line vertical = new()
        {
            X1 = end.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = secondaryBrush,
            StrokeThickness = (isSelected ? 0.62 : 0.42) / Math.Max(0.05, zoom) * strokeScale,
            StrokeDashArray = [2, 4],
            IsHitTestVisible = false
        };

        // The arrowheads are optional; without them an empty collection keeps the element list
        // code below uniform.
        var arrowheads = measurement.ShowArrowheads
            ? CreatePinnedLinearArrowheads(
                measurement,
                start,
                end,
                mainBrush,
                zoom,
                strokeScale)
            : [];

        var startMarker = CreatePinnedMeasureMarker(start, mainBrush, zoom);
        var endMarker = CreatePinnedMeasureMarker(end, mainBrush, zoom);

        // The badge is stored in the label dictionary before it is positioned; registration
        // replaces any earlier badge for the same measurement and applies the current visibility.
        var labelBadge = CreatePinnedMeasurementLabelBadge(measurement, text);
        RegisterPinnedMeasurementLabelBadge(measurement, labelBadge);
        var labelPoint = GetPinnedMeasurementLabelPoint(measurement, zoom);
        Canvas.SetLeft(labelBadge, labelPoint.X);
        Canvas.SetTop(labelBadge, labelPoint.Y);
        // Visibility of the badge was already set by RegisterPinnedMeasurementLabelBadge
        // via UpdatePinnedMeasurementLabelVisibility — don't re-set it here.

        var measurementElements = new List<FrameworkElement>
        {
            horizontal,
            vertical,
            hitArea,
            measureLine
        };
        // All elements share one z-index, so the order they are added sets the paint order: the
        // legs, hit area and line go first, then arrowheads, then markers, and the badge last so
        // it sits on top.
        measurementElements.AddRange(arrowheads);
        measurementElements.AddRange([
            startMarker,
            endMarker,
            labelBadge
        ]);
        AddPinnedMeasurementVisuals(measurementElements.ToArray());
    }

    /// <summary>
    /// Start is the vertex; End and AngleSecondEnd are the tips of the two arms.
    /// </summary>
    private void RenderPinnedAngleMeasurement(PinnedMeasurementAnnotation measurement)
    {
        var vertex = measurement.Start;
        var firstEnd = measurement.End;
        var secondEnd = measurement.AngleSecondEnd;
        var firstArm = firstEnd - vertex;
        var secondArm = secondEnd - vertex;
        var firstLength = firstArm.Length;
        var secondLength = secondArm.Length;
        // The measurement is drawn only if both arms are longer than 0.05 units.
        if (firstLength <= 0.05 || secondLength <= 0.05)
        {
            return;
        }

        var angleDegrees = GetSmallestAngleDegrees(firstArm, secondArm);
        // The format "0.#" keeps at most one decimal, e.g. "#3  ∠ 42.5°" or "#3  ∠ 90°".
        var text = $"#{measurement.Index}  ∠ {angleDegrees:0.#}°";
        var zoom = GetWorkspaceZoomScale();
        // The arc radius is 35% of the shorter arm, held between 10 and 34 screen-sized units. At
        // zoom 1, arms of 40 and 100 give 14; arms of 200 and 300 give 70, clamped to 34.
        var arcRadius = Math.Clamp(Math.Min(firstLength, secondLength) * 0.35, 10.0 / zoom, 34.0 / zoom);
        var isSelected = ReferenceEquals(_selectedPinnedMeasurement, measurement);
        var strokeScale = GetPinnedMeasurementStrokeScale(measurement);
        var mainBrush = CreatePinnedMeasurementBrush(measurement, isSelected, isSelected ? (byte)245 : (byte)205);
        // The rays use a secondary brush here (alpha 130/82) while the arc gets the main brush, so
        // the arc reads as the measured quantity.
        var secondaryBrush = CreatePinnedMeasurementBrush(measurement, isSelected, isSelected ? (byte)130 : (byte)82);
        // One transparent hit line per arm, plus an arc hit area below, so the measurement can be
        // clicked anywhere along its drawn shape.
        var firstHitArea = CreatePinnedMeasurementLineHitArea(measurement, vertex, firstEnd, zoom);
        var secondHitArea = CreatePinnedMeasurementLineHitArea(measurement, vertex, secondEnd, zoom);

        Line firstRay = new()
        {
            X1 = vertex.X,
            Y1 = vertex.Y,
            X2 = firstEnd.X,
            Y2 = firstEnd.Y,
            Stroke = secondaryBrush,
            StrokeThickness = (isSelected ? 0.92 : 0.62) / Math.Max(0.05, zoom) * strokeScale,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false
        };

        Line secondRay = new()
        {
            X1 = vertex.X,
            Y1 = vertex.Y,
            X2 = secondEnd.X,
            Y2 = secondEnd.Y,
            Stroke = secondaryBrush,
            StrokeThickness = (isSelected ? 0.92 : 0.62) / Math.Max(0.05, zoom) * strokeScale,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false
        };

        // The arc hit area reuses the arc geometry with a wide transparent stroke, so clicks near
        // the arc select the measurement.
        var arcHitArea = CreatePinnedAngleArcHitArea(measurement, vertex, firstArm, secondArm, arcRadius, zoom);
        var arc = CreatePinnedAngleArc(vertex, firstArm, secondArm, arcRadius, mainBrush, zoom, isSelected, strokeScale);
        var arrowheads = measurement.ShowArrowheads
            ? CreatePinnedAngleArrowheads(vertex, firstArm, secondArm, arcRadius, mainBrush, zoom, strokeScale)
            : [];
        var vertexMarker = CreatePinnedMeasureMarker(vertex, mainBrush, zoom);
        var firstMarker = CreatePinnedMeasureMarker(firstEnd, mainBrush, zoom);
        var secondMarker = CreatePinnedMeasureMarker(secondEnd, mainBrush, zoom);
        var labelBadge = CreatePinnedMeasurementLabelBadge(measurement, text);
        RegisterPinnedMeasurementLabelBadge(measurement, labelBadge);
        var labelPoint = GetPinnedMeasurementLabelPoint(measurement, zoom);
        Canvas.SetLeft(labelBadge, labelPoint.X);
        Canvas.SetTop(labelBadge, labelPoint.Y);
        // No explicit Visibility set here — RegisterPinnedMeasurementLabelBadge handles it.

        var measurementElements = new List<FrameworkElement>
        {
            firstHitArea,
            secondHitArea,
            arcHitArea,
            firstRay,
            secondRay,
            arc
        };
        // Paint order is hit areas at the bottom, then rays and arc, arrowheads, markers and the
        // badge on top.
        measurementElements.AddRange(arrowheads);
        measurementElements.AddRange([
            vertexMarker,
            firstMarker,
            secondMarker,
            labelBadge
        ]);
        AddPinnedMeasurementVisuals(measurementElements.ToArray());
    }

    /// <summary>
    /// NaN, infinite, zero or negative scales fall back to 1.0. Valid ones are clamped between
    /// 0.4 and 3.0.
    /// </summary>
    private static double GetPinnedMeasurementStrokeScale(PinnedMeasurementAnnotation measurement)
    {
        // A NaN compares false with <= 0, so it needs its own check; infinities are also rejected
        // before clamping.
        if (double.IsNaN(measurement.StrokeScale) ||
            double.IsInfinity(measurement.StrokeScale) ||
            measurement.StrokeScale <= 0)
        {
            return 1.0;
        }

        // Out-of-range finite values are clamped, e.g. 5 becomes 3.0 and 0.1 becomes 0.4.
        return Math.Clamp(measurement.StrokeScale, 0.4, 3.0);
    }

    /// <summary>
    /// An empty or whitespace ColorHex uses a default string; text that cannot be parsed falls
    /// through to an RGB fallback with the same channel values.
    /// </summary>
    private static Color GetPinnedMeasurementBaseColor(PinnedMeasurementAnnotation measurement)
    {
        var rawColor = string.IsNullOrWhiteSpace(measurement.ColorHex)
            ? "#FFFFD668"
            : measurement.ColorHex.Trim();

        // ColorConverter throws on malformed text; the empty catch turns that into the fallback
        // color instead of breaking rendering.
        try
        {
            var color = ColorConverter.ConvertFromString(rawColor);
            if (color is Color converted)
            {
                return converted;
            }
        }
        catch
        {
        }

        return Color.FromRgb(0xFF, 0xD6, 0x68);
    }

    /// <summary>
    /// The alpha passed in replaces whatever alpha the parsed color had, so the annotation's own
    /// alpha never reaches the brush.
    /// </summary>
    private static SolidColorBrush CreatePinnedMeasurementBrush(PinnedMeasurementAnnotation measurement, bool isSelected, byte alpha = 255)
    {
        var color = GetPinnedMeasurementBaseColor(measurement);
        if (isSelected)
        {
            // Moves 22% of the way toward white. For example, a channel of 0x68 (104) becomes
            // round(104 + 151 * 0.22) = 137.
            color = BlendColor(color, Colors.White, 0.22);
        }

        color.A = alpha;
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Blends linearly per channel and keeps the source alpha; each channel is rounded and clamped
    /// into the byte range.
    /// </summary>
    private static Color BlendColor(Color source, Color target, double amount)
    {
        static byte Blend(byte a, byte b, double amount) =>
            (byte)Math.Clamp(Math.Round(a + (b - a) * amount), 0, 255);

        // Clamping the amount keeps each result between the source and target channels.
        amount = Math.Clamp(amount, 0, 1);
        return Color.FromArgb(
            source.A,
            Blend(source.R, target.R, amount),
            Blend(source.G, target.G, amount),
            Blend(source.B, target.B, amount));
    }

    /// <summary>
    /// Builds two filled triangles, one at each end of the segment, each with its tip on the
    /// endpoint and its base set back along the line toward the middle.
    /// </summary>
    private static List<FrameworkElement> CreatePinnedLinearArrowheads(
        PinnedMeasurementAnnotation measurement,
        Point start,
        Point end,
        Brush fill,
        double zoomScale,
        double strokeScale)
    {
        var direction = end - start;
        if (direction.Length <= 0.05)
        {
            return [];
        }

        // After normalizing, the perpendicular (-y, x) gives the half-width offset for the two
        // base corners.
        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X);
        var safeZoom = Math.Max(0.05, zoomScale);
        // At zoom 1 and scale 1, each triangle is 5 units long and 5 wide (2.5 each side); the
        // stroke scale is clamped separately to 0.75–2.2 so arrowheads never get too small or too
        // large.
        var arrowLength = 5.0 / safeZoom * Math.Clamp(strokeScale, 0.75, 2.2);
        var arrowWidth = 2.5 / safeZoom * Math.Clamp(strokeScale, 0.75, 2.2);

        var startArrow = new Polygon
        {
            Fill = fill,
            Stroke = Brushes.Transparent,
            IsHitTestVisible = false,
            Points =
            [
                start,
                start + direction * arrowLength + normal * arrowWidth,
                start + direction * arrowLength - normal * arrowWidth
            ]
        };

        var endArrow = new Polygon
        {
            Fill = fill,
            Stroke = Brushes.Transparent,
            IsHitTestVisible = false,
            Points =
            [
                end,
                end - direction * arrowLength + normal * arrowWidth,
                end - direction * arrowLength - normal * arrowWidth
            ]
        };

        return [startArrow, endArrow];
    }

    /// <summary>
    /// Places arrowheads at both ends of the angle arc using the same start angle, sweep and
    /// direction logic as CreatePinnedAngleArc, so they line up with the drawn arc.
    /// </summary>
    private static List<FrameworkElement> CreatePinnedAngleArrowheads(
        Point vertex,
        Vector armA,
        Vector armB,
        double radius,
        Brush fill,
        double zoomScale,
        double strokeScale)
    {
        var startAngle = Math.Atan2(armA.Y, armA.X);
        // When the normalized angle difference exceeds π, the arc runs the other way with 2π minus
        // that sweep, so it follows the smaller opening. In WPF's downward-Y space, Clockwise
        // means the angle increases.
        var sweep = NormalizeRadians(Math.Atan2(armB.Y, armB.X) - startAngle);
        var sweepDirection = SweepDirection.Clockwise;
        if (sweep > Math.PI)
        {
            sweep = 2.0 * Math.PI - sweep;
            sweepDirection = SweepDirection.Counterclockwise;
        }

        // For example, arm A at 0 and arm B at 300° give a mirrored sweep of 60° counterclockwise,
        // so the end angle is -60°, matching arm B's direction.
        var endAngle = sweepDirection == SweepDirection.Clockwise
            ? startAngle + sweep
            : startAngle - sweep;
        var start = new Point(
            vertex.X + Math.Cos(startAngle) * radius,
            vertex.Y + Math.Sin(startAngle) * radius);
        var end = new Point(
            vertex.X + Math.Cos(endAngle) * radius,
            vertex.Y + Math.Sin(endAngle) * radius);

        // These tangents point in the direction of travel along the arc; they are unit vectors
        // built from sin and cos, negated when the sweep is counterclockwise.
        var startTangent = sweepDirection == SweepDirection.Clockwise
            ? new Vector(-Math.Sin(startAngle), Math.Cos(startAngle))
            : new Vector(Math.Sin(startAngle), -Math.Cos(startAngle));
        var endTangent = sweepDirection == SweepDirection.Clockwise
            ? new Vector(-Math.Sin(endAngle), Math.Cos(endAngle))
            : new Vector(Math.Sin(endAngle), -Math.Cos(endAngle));
        if (startTangent.Length <= 0.0001 || endTangent.Length <= 0.0001)
        {
            return [];
        }

        startTangent.Normalize();
        endTangent.Normalize();

        // The start tip points along the travel direction and the end tip points back against it,
        // so each head's body lies just outside its end of the arc.
        return
        [
            CreatePinnedMeasurementArrowhead(start, startTangent, fill, zoomScale, strokeScale),
            CreatePinnedMeasurementArrowhead(end, -endTangent, fill, zoomScale, strokeScale)
        ];
    }

    /// <summary>
    /// Builds one triangle with its tip at the given point and its body extending back along the
    /// reversed direction; a near-zero direction falls back to +X.
    /// </summary>
    private static Polygon CreatePinnedMeasurementArrowhead(
        Point tip,
        Vector direction,
        Brush fill,
        double zoomScale,
        double strokeScale)
    {
        if (direction.Length <= 0.0001)
        {
            direction = new Vector(1, 0);
        }

        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X);
        var safeZoom = Math.Max(0.05, zoomScale);
        // These heads are slightly smaller than the linear ones (4.6 by 2.3 at zoom 1 versus 5 by
        // 2.5).
        var arrowLength = 4.6 / safeZoom * Math.Clamp(strokeScale, 0.75, 2.2);
        var arrowWidth = 2.3 / safeZoom * Math.Clamp(strokeScale, 0.75, 2.2);

        return new Polygon
        {
            Fill = fill,
            Stroke = Brushes.Transparent,
            IsHitTestVisible = false,
            Points =
            [
                tip,
                tip - direction * arrowLength + normal * arrowWidth,
                tip - direction * arrowLength - normal * arrowWidth
            ]
        };
    }

    /// <summary>
    /// Builds an open, unfilled arc of the given radius around the vertex from arm A's direction to
    /// arm B's, with the same sweep choice as the arrowheads.
    /// </summary>
    private Path CreatePinnedAngleArc(
        Point vertex,
        Vector armA,
        Vector armB,
        double radius,
        Brush stroke,
        double zoomScale,
        bool isSelected,
        double strokeScale = 1.0)
    {
        var startAngle = Math.Atan2(armA.Y, armA.X);
        var sweep = NormalizeRadians(Math.Atan2(armB.Y, armB.X) - startAngle);
        var sweepDirection = SweepDirection.Clockwise;
        if (sweep > Math.PI)
        {
            sweep = 2.0 * Math.PI - sweep;
            sweepDirection = SweepDirection.Counterclockwise;
        }

        var endAngle = sweepDirection == SweepDirection.Clockwise
            ? startAngle + sweep
            : startAngle - sweep;
        var start = new Point(
            vertex.X + Math.Cos(startAngle) * radius,
            vertex.Y + Math.Sin(startAngle) * radius);
        var end = new Point(
            vertex.X + Math.Cos(endAngle) * radius,
            vertex.Y + Math.Sin(endAngle) * radius);

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };
        // A circular ArcSegment (equal radii, no rotation) from the start point to the end point
        // in the chosen direction.
        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Size(radius, radius),
            IsLargeArc = sweep > Math.PI,
            SweepDirection = sweepDirection,
            RotationAngle = 0
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        // The stroke scale is clamped to the same 0.4–3.0 range that
        // GetPinnedMeasurementStrokeScale uses.
        return new Path
        {
            Data = geometry,
            Stroke = stroke,
            StrokeThickness = (isSelected ? 1.0 : 0.7) / Math.Max(0.05, zoomScale) * Math.Clamp(strokeScale, 0.4, 3.0),
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// The line is invisible but 9 screen-sized units thick; WPF hit-tests a Transparent stroke
    /// (unlike a null one), so it catches clicks near a thin visible line.
    /// </summary>
    private Line CreatePinnedMeasurementLineHitArea(PinnedMeasurementAnnotation measurement, Point start, Point end, double zoomScale)
    {
        var hitArea = new Line
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = Brushes.Transparent,
            StrokeThickness = Math.Max(0.05, 9.0 / Math.Max(0.05, zoomScale)),
            Cursor = Cursors.Hand,
            ToolTip = Loc.T("Click: seleziona quota | Click destro: opzioni quota"),
            IsHitTestVisible = true
        };
        AttachPinnedMeasurementHitBehavior(hitArea, measurement);
        return hitArea;
    }

    private Path CreatePinnedAngleArcHitArea(
        PinnedMeasurementAnnotation measurement,
        Point vertex,
        Vector armA,
        Vector armB,
        double radius,
        double zoomScale)
    {
        // Passing isSelected false and the default stroke scale does not matter here, because the
        // thickness is overwritten right after.
        var hitArea = CreatePinnedAngleArc(vertex, armA, armB, radius, Brushes.Transparent, zoomScale, false);
        hitArea.StrokeThickness = Math.Max(0.05, 9.0 / Math.Max(0.05, zoomScale));
        hitArea.Cursor = Cursors.Hand;
        hitArea.ToolTip = Loc.T("Click: seleziona quota angolare | Click destro: opzioni quota");
        hitArea.IsHitTestVisible = true;
        AttachPinnedMeasurementHitBehavior(hitArea, measurement);
        return hitArea;
    }

    /// <summary>
    /// Hovering marks the measurement as hovered so its label can show, and leaving defers the
    /// un-hover check. Both clicks select the measurement and set Handled so the event does not
    /// reach handlers further up the tree.
    /// </summary>
    private void AttachPinnedMeasurementHitBehavior(FrameworkElement element, PinnedMeasurementAnnotation measurement)
    {
        RegisterPinnedMeasurementInteractiveElement(measurement, element);

        element.MouseEnter += (_, _) =>
        {
            _hoveredPinnedMeasurement = measurement;
            UpdatePinnedMeasurementLabelVisibility(measurement);
        };
        element.MouseLeave += (_, _) => QueuePinnedMeasurementHoverLeaveCheck(measurement);

        element.MouseLeftButtonDown += (_, e) =>
        {
            SelectPinnedMeasurement(measurement, true);
            e.Handled = true;
        };
        element.MouseRightButtonDown += (_, e) =>
        {
            SelectPinnedMeasurement(measurement, true);
            // The right-click menu is built fresh each time and anchored to the element that was
            // clicked.
            var menu = CreatePinnedMeasurementContextMenu(measurement);
            menu.PlacementTarget = element;
            menu.IsOpen = true;
            e.Handled = true;
        };
    }

    /// <summary>
    /// Keeps one list per measurement, created on first registration; it records every element
    /// whose hover should keep the label visible.
    /// </summary>
    private void RegisterPinnedMeasurementInteractiveElement(PinnedMeasurementAnnotation measurement, FrameworkElement element)
    {
        if (!_pinnedMeasurementInteractiveElements.TryGetValue(measurement, out var elements))
        {
            elements = [];
            _pinnedMeasurementInteractiveElements[measurement] = elements;
        }

        elements.Add(element);
    }

    /// <summary>
    /// Only one badge per measurement is kept, and a new one replaces the old. The badge also
    /// counts as interactive, so moving onto it keeps the hover alive.
    /// </summary>
    private void RegisterPinnedMeasurementLabelBadge(
        PinnedMeasurementAnnotation measurement,
        Border labelBadge)
    {
        _pinnedMeasurementLabelBadges[measurement] = labelBadge;
        RegisterPinnedMeasurementInteractiveElement(measurement, labelBadge);
        UpdatePinnedMeasurementLabelVisibility(measurement);
    }

    /// <summary>
    /// The global CAD label switch can hide labels outright; otherwise a label shows if the
    /// preference is on or the pointer is over this measurement.
    /// </summary>
    private bool ShouldShowPinnedMeasurementLabel(PinnedMeasurementAnnotation measurement)
    {
        if (!ShouldShowCadMeasurementLabels())
        {
            return false;
        }

        return _uiPreferences.ShowPinnedMeasurementLabels ||
               ReferenceEquals(_hoveredPinnedMeasurement, measurement);
    }

    private void UpdatePinnedMeasurementLabelVisibility(PinnedMeasurementAnnotation measurement)
    {
        if (!_pinnedMeasurementLabelBadges.TryGetValue(measurement, out var labelBadge))
        {
            return;
        }

        var visible = ShouldShowPinnedMeasurementLabel(measurement);
        labelBadge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Hit testing follows visibility, so a hidden badge takes no clicks or drags.
        labelBadge.IsHitTestVisible = visible;
    }

    private void UpdateAllPinnedMeasurementLabelVisibility()
    {
        // Iterates over a copied key list rather than the live dictionary view.
        foreach (var measurement in _pinnedMeasurementLabelBadges.Keys.ToList())
        {
            UpdatePinnedMeasurementLabelVisibility(measurement);
        }
    }

    /// <summary>
    /// Mouse-leave fires before the next element's mouse-enter, so the check is deferred at Input
    /// priority. By the time it runs, IsMouseOver shows whether the pointer moved onto another
    /// element of the same measurement (for example from a line onto its badge), in which case the
    /// label stays.
    /// </summary>
    private void QueuePinnedMeasurementHoverLeaveCheck(PinnedMeasurementAnnotation measurement)
    {
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (_pinnedMeasurementInteractiveElements.TryGetValue(measurement, out var elements) &&
                    elements.Any(element => element.IsMouseOver))
                {
                    return;
                }

                // Clears the hover only if it still points at this measurement, so a newer hover
                // on a different measurement is not undone.
                if (ReferenceEquals(_hoveredPinnedMeasurement, measurement))
                {
                    _hoveredPinnedMeasurement = null;
                }

                UpdatePinnedMeasurementLabelVisibility(measurement);
            }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Creates the draggable label badge. Unlike the hit areas, its context menu is created up
    /// front and assigned through the ContextMenu property.
    /// </summary>
    private Border CreatePinnedMeasurementLabelBadge(PinnedMeasurementAnnotation measurement, string text)
    {
        var zoom = GetWorkspaceZoomScale();
        var label = new TextBlock
        {
            Text = Loc.T(text),
            IsHitTestVisible = true
        };

        var labelBadge = new Border
        {
            Child = label,
            ToolTip = Loc.T("Click: seleziona quota | Trascina: sposta etichetta | Click destro: opzioni quota"),
            Cursor = Cursors.SizeAll,
            ContextMenu = CreatePinnedMeasurementContextMenu(measurement),
            IsHitTestVisible = true
        };
        ApplyWorkspaceOverlayLabelStyle(labelBadge, label, zoom, compensateForWorkspaceZoom: true);
        // Set again after styling so the Border, not its TextBlock, is the hit target for
        // dragging, tooltips and the menu.
        labelBadge.IsHitTestVisible = true;
        label.IsHitTestVisible = false;

        labelBadge.MouseEnter += (_, _) =>
        {
            _hoveredPinnedMeasurement = measurement;
            // Opacity is forced to full on both enter and leave, overriding any opacity set
            // elsewhere.
            labelBadge.Opacity = 1.0;
            UpdatePinnedMeasurementLabelVisibility(measurement);
        };
        labelBadge.MouseLeave += (_, _) =>
        {
            labelBadge.Opacity = 1.0;
            QueuePinnedMeasurementHoverLeaveCheck(measurement);
        };

        // Preview (tunneling) events start, track and finish a drag on the badge before bubbling
        // handlers see the mouse input.
        labelBadge.PreviewMouseLeftButtonDown += (_, e) => BeginPinnedMeasurementLabelDrag(measurement, labelBadge, e);
        labelBadge.PreviewMouseMove += (_, e) => UpdatePinnedMeasurementLabelDrag(e);
        labelBadge.PreviewMouseLeftButtonUp += (_, e) => EndPinnedMeasurementLabelDrag(e);
        // If mouse capture is lost during a drag, the drag is cancelled, but only when this badge
        // is the one being dragged.
        labelBadge.LostMouseCapture += (_, _) =>
        {
            if (ReferenceEquals(_draggedPinnedMeasurementLabel, labelBadge))
            {
                CancelPinnedMeasurementLabelDrag();
            }
        };

        return labelBadge;
    }

    /// <summary>
    /// Gives every element the same z-index of 3980, adds it to WorkspaceCanvas, and records it in
    /// _pinnedMeasureElements in the same order.
    /// </summary>
    private void AddPinnedMeasurementVisuals(params FrameworkElement[] elements)
    {
        foreach (var element in elements)
        {
            Panel.SetZIndex(element, 3980);
            WorkspaceCanvas.Children.Add(element);
            _pinnedMeasureElements.Add(element);
        }
    }
}
