/*
 * Builds parallel offset outlines for closed workspace shapes and text, and lets secondary windows
 * take on the main window's light theme. Shape outlines come from BuildBooleanGeometry or
 * BuildTextGeometry and are flattened into closed point figures. OffsetClosedPolygon shifts every
 * edge by a signed distance and rebuilds each corner as a round, bevel or miter join, switching to
 * clipped handling where the shifted edges cross. External text offsets take a different route:
 * the text is widened with a pen and unioned with itself. Results that pass the size and area
 * checks become closed polylines, and small factories build the dark controls for the offset
 * dialog. A class-wide Loaded handler, registered once, themes owned windows and records each
 * prepared window until it closes.
 */
using SkiaSharp;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Runtime;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Data;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input.Manipulations;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.Windows.Threading;
using Viewport3D = System.Windows.Controls.Viewport3D;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Point = System.Windows.Point;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Rectangle = System.Windows.Shapes.Rectangle;
using IOPath = System.IO.Path;
using ManualJsonSerializationAttribute = System.Text.Json.Serialization.JsonSerializableAttribute;
using ManualSourceGenerationModeAttribute = System.Text.Json.Serialization.JsonSourceGenerationMode;
using ManualJsonSerializerContextAttribute = System.Text.Json.Serialization.JsonSerializerContext;
using ManualSourceGenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode;
using OpenCvPoint = OpenCvSharp.Point;
using OpenCvNativeAttribute = OpenCvSharp.Cv2;

#nullable disable
namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Grows text outward by distanceMm. It strokes the text outline with a pen twice that wide,
    /// which reaches distanceMm on each side of the outline, and unions the stroke with the filled
    /// glyphs. For example, 1.5 mm gives a 3.0 mm pen. Flattened closed figures that fail
    /// IsValidOffsetPolygon are dropped. Empty text, or any exception, yields an empty list instead
    /// of an error.
    /// </summary>
    private List<List<Point>> BuildTextExternalOffsetFigures(WorkspaceItem textItem, double distanceMm, OffsetJoinMode joinMode)
    {
        try
        {
            Geometry textGeometry = BuildBooleanTextGeometry(textItem);
            if (textGeometry.IsEmpty() || textGeometry.Bounds.IsEmpty)
                return new List<List<Point>>();

            // Any join mode other than Round or Bevel becomes a miter, with MiterLimit 4 capping
            // how far sharp glyph corners can spike.
            PenLineJoin bridgeLineJoin = joinMode switch
            {
                OffsetJoinMode.Round => PenLineJoin.Round,
                OffsetJoinMode.Bevel => PenLineJoin.Bevel,
                _ => PenLineJoin.Miter
            };

            // The 0.01 floor keeps the pen width positive when the distance is zero or negative.
            var bridgePen = new System.Windows.Media.Pen(
                System.Windows.Media.Brushes.Black,
                Math.Max(0.01, distanceMm * 2.0))
            {
                LineJoin = bridgeLineJoin,
                MiterLimit = 4,
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            };
            Geometry bridge = textGeometry.GetWidenedPathGeometry(bridgePen, 0.06, ToleranceType.Absolute);
            PathGeometry combined = Geometry.Combine(
                textGeometry,
                bridge,
                GeometryCombineMode.Union,
                null,
                0.06,
                ToleranceType.Absolute);
            // Flattening at 0.02 turns curves into short straight segments, so every figure can be
            // read as a plain point list.
            PathGeometry flattened = combined.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
            return ExtractClosedFigurePoints(flattened)
                .Select(points => NormalizePathPoints(points, true))
                .Where(IsValidOffsetPolygon)
                .ToList();
        }
        catch
        {
            return new List<List<Point>>();
        }
    }

    /// <summary>
    /// Accepts a figure only if it still has at least 3 points after normalizing, an absolute area
    /// of at least 0.001, and a bounding box at least 0.01 wide and 0.01 tall. A sliver 5 long and
    /// 0.005 tall therefore fails even though its area passes.
    /// </summary>
    private static bool IsValidOffsetPolygon(IReadOnlyList<Point> points)
    {
        List<Point> normalized = NormalizePathPoints(points, true);
        if (normalized.Count < 3)
            return false;
        if (Math.Abs(GetSignedPolygonArea(normalized)) < 0.001)
            return false;
        double minX = normalized.Min(point => point.X);
        double minY = normalized.Min(point => point.Y);
        double maxX = normalized.Max(point => point.X);
        double maxY = normalized.Max(point => point.Y);
        return maxX - minX >= 0.01 && maxY - minY >= 0.01;
    }

    /// <summary>
    /// Applies the same checks as IsValidOffsetPolygon and then builds a closed polyline item. On
    /// any failure, including an exception from the factory, it returns false with item set to
    /// null.
    /// </summary>
    private static bool TryCreateOffsetWorkspaceItem(IReadOnlyList<Point> absolutePoints, out WorkspaceItem item)
    {
        item = null;
        List<Point> normalized = NormalizePathPoints(absolutePoints, true);
        // A last point within 0.01 of the first point repeats the start, so it is removed before
        // the polyline is built as closed.
        if (normalized.Count > 2 && ArePointsNear(normalized[0], normalized[normalized.Count - 1], 0.01))
            normalized.RemoveAt(normalized.Count - 1);
        if (normalized.Count < 3 || Math.Abs(GetSignedPolygonArea(normalized)) < 0.001)
            return false;

        double minX = normalized.Min(point => point.X);
        double minY = normalized.Min(point => point.Y);
        double maxX = normalized.Max(point => point.X);
        double maxY = normalized.Max(point => point.Y);
        if (maxX - minX < 0.01 || maxY - minY < 0.01)
            return false;

        try
        {
            item = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(normalized);
            return true;
        }
        catch
        {
            item = null;
            return false;
        }
    }

    /// <summary>
    /// Polylines qualify only when closed with at least 3 points. Every kind not listed here, such
    /// as a line or image, is rejected.
    /// </summary>
    private static bool IsOffsetSupported(WorkspaceItem item)
    {
        return item.Kind switch
        {
            WorkspaceItemKind.Rectangle => true,
            WorkspaceItemKind.Circle => true,
            WorkspaceItemKind.Ellipse => true,
            WorkspaceItemKind.Polyline => item.IsClosedPolyline && item.PolylinePoints.Count >= 3,
            WorkspaceItemKind.Text => true,
            _ => false
        };
    }

    /// <summary>
    /// Gives the item's outline as closed canvas-space point figures with at least 3 points each.
    /// Text is built in local coordinates, then shifted by item.X/Y and rotated point by point.
    /// Other kinds get their placement from BuildBooleanGeometry's transform. Empty geometry or any
    /// exception yields an empty list.
    /// </summary>
    private List<List<Point>> GetOffsetSourceFigures(WorkspaceItem item)
    {
        Geometry geometry;
        try
        {
            if (item.Kind == WorkspaceItemKind.Text)
            {
                Geometry textGeometry = BuildTextGeometry(item, 0.0, true);
                if (textGeometry.IsEmpty())
                    return new List<List<Point>>();
                return ExtractClosedFigurePoints(textGeometry.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute))
                    .Select(points => ApplyItemRotation(points.Select(point => new Point(item.X + point.X, item.Y + point.Y)).ToList(), item))
                    .Select(points => NormalizePathPoints(points, true))
                    .Where(points => points.Count >= 3)
                    .ToList();
            }

            geometry = BuildBooleanGeometry(item);
            if (geometry is null || geometry.IsEmpty())
                return new List<List<Point>>();
            return ExtractClosedFigurePoints(geometry.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute))
                .Select(points => NormalizePathPoints(points, true))
                .Where(points => points.Count >= 3)
                .ToList();
        }
        catch
        {
            return new List<List<Point>>();
        }
    }

    /// <summary>
    /// The item's outline in canvas coordinates, with position and rotation applied, for boolean
    /// operations and offsets. Rectangle geometry starts at the joint margins, so it is moved
    /// back by them. Lines and images enclose no area and give an empty geometry.
    /// </summary>
    private Geometry BuildBooleanGeometry(WorkspaceItem item)
    {
        Geometry local;
        double originX = item.X;
        double originY = item.Y;
        switch (item.Kind)
        {
            case WorkspaceItemKind.Rectangle:
                // The margins are subtracted below because the rectangle geometry is built with
                // the joint margins already included.
                var margins = GetJointVisualMargins(item);
                local = BuildRectangleGeometry(item);
                originX -= margins.Left;
                originY -= margins.Top;
                break;
            case WorkspaceItemKind.Ellipse:
            case WorkspaceItemKind.Circle:
                local = new EllipseGeometry(new Rect(0, 0, item.Width, item.Height));
                break;
            case WorkspaceItemKind.Polyline:
                local = BuildPolylineGeometry(item);
                break;
            case WorkspaceItemKind.Text:
                local = BuildTextGeometry(item, 0.0, true);
                break;
            default:
                return Geometry.Empty;
        }

        if (local.IsEmpty())
        {
            return Geometry.Empty;
        }

        // TransformGroup applies its children in order, so the translation happens first and the
        // rotation acts on already-placed coordinates around the returned center.
        var transform = new TransformGroup();
        transform.Children.Add(new TranslateTransform(originX, originY));
        // Rotations of 0.01 degrees or less are treated as none, and no rotate step is added.
        if (Math.Abs(item.RotationDegrees) > 0.01)
        {
            Point center = GetItemRotationCenter(item);
            transform.Children.Add(new RotateTransform(item.RotationDegrees, center.X, center.Y));
        }

        // The placement is set as the wrapper's Transform instead of being set on local.
        var placed = new PathGeometry();
        placed.AddGeometry(local);
        placed.Transform = transform;
        return placed;
    }

    private Geometry BuildBooleanTextGeometry(WorkspaceItem textItem) => BuildBooleanGeometry(textItem);

    /// <summary>
    /// Offsets a closed polygon by signedDistanceMm, with the sign picking the side, and returns
    /// null when the input or the result is degenerate. A null result comes from fewer than 3
    /// points, a distance or area under 0.001, any edge shorter than 0.001, or a result with fewer
    /// than 3 points or near-zero area.
    /// </summary>
    private static List<Point> OffsetClosedPolygon(IReadOnlyList<Point> sourcePoints, double signedDistanceMm, OffsetJoinMode joinMode)
    {
        List<Point> source = NormalizePathPoints(sourcePoints, true);
        if (source.Count < 3 || Math.Abs(signedDistanceMm) < 0.001)
            return null;

        double area = GetSignedPolygonArea(source);
        if (Math.Abs(area) < 0.001)
            return null;

        int count = source.Count;
        var normals = new List<Vector>(count);
        var shiftedA = new List<Point>(count);
        var shiftedB = new List<Point>(count);
        // For each edge, the unit normal is flipped by the sign of the area, so a given signed
        // distance moves to the same side whatever the winding. For example, edge (0,0)->(10,0)
        // with positive area has normal (0,-1), and a distance of 2 gives the shifted edge
        // (0,-2)->(10,-2).
        for (int i = 0; i < count; i++)
        {
            Point a = source[i];
            Point b = source[(i + 1) % count];
            Vector direction = b - a;
            if (direction.Length < 0.001)
                return null;
            direction.Normalize();
            Vector normal = area > 0
                ? new Vector(direction.Y, -direction.X)
                : new Vector(-direction.Y, direction.X);
            Vector shift = normal * signedDistanceMm;
            normals.Add(normal);
            shiftedA.Add(a + shift);
            shiftedB.Add(b + shift);
        }

        // Each corner i joins the end of the previous shifted edge (shiftedB) to the start of the
        // current one (shiftedA). The raw edge vectors serve as the line directions for any
        // intersection.
        var result = new List<Point>();
        for (int i = 0; i < count; i++)
        {
            int previousIndex = (i - 1 + count) % count;
            Point corner = source[i];
            Point previousOffsetPoint = shiftedB[previousIndex];
            Point currentOffsetPoint = shiftedA[i];

            Vector previousEdge = source[i] - source[previousIndex];
            Vector nextEdge = source[(i + 1) % count] - source[i];
            // Corners that are collinear or degenerate count as neither convex nor reflex, so they
            // take the ordinary join below. A convex corner under a negative offset, or a reflex
            // corner under a positive one, has its two shifted edges crossing, and that needs the
            // clipped handling.
            bool convexCorner = IsConvexPolygonCorner(source[previousIndex], corner, source[(i + 1) % count], area);
            bool reflexCorner = IsConvexPolygonCorner(source[previousIndex], corner, source[(i + 1) % count], -area);
            bool isInternalForNegativeOffset = (signedDistanceMm < 0 && convexCorner) || (signedDistanceMm > 0 && reflexCorner);
            if (isInternalForNegativeOffset)
            {
                AddInternalConvexCorner(
                    result,
                    corner,
                    shiftedA[previousIndex],
                    previousEdge,
                    shiftedA[i],
                    nextEdge,
                    previousOffsetPoint,
                    currentOffsetPoint,
                    signedDistanceMm,
                    joinMode);
                continue;
            }

            switch (joinMode)
            {
                case OffsetJoinMode.Round:
                    AppendRoundOffsetCorner(result, corner, previousOffsetPoint, currentOffsetPoint, Math.Abs(signedDistanceMm));
                    break;
                case OffsetJoinMode.Bevel:
                    AddOffsetPoint(result, previousOffsetPoint);
                    AddOffsetPoint(result, currentOffsetPoint);
                    break;
                default:
                    // Miter is the default for any join mode other than Round or Bevel.
                    AddMiterOrSafeCorner(result, corner, shiftedA[previousIndex], previousEdge, shiftedA[i], nextEdge, previousOffsetPoint, currentOffsetPoint, signedDistanceMm);
                    break;
            }
        }

        // Joins can emit points that coincide or fold back, so the result is normalized and
        // checked again before it is returned.
        result = NormalizePathPoints(result, true);
        if (result.Count < 3 || Math.Abs(GetSignedPolygonArea(result)) < 0.001)
            return null;
        return result;
    }

    /// <summary>
    /// The corner is convex when the turn from the incoming to the outgoing edge, measured by the
    /// sign of their cross product, has the same sign as the polygon's signed area. Passing the
    /// negated area tests for a reflex corner instead. A cross product or area below 1e-6 returns
    /// false, so straight corners are neither convex nor reflex.
    /// </summary>
    private static bool IsConvexPolygonCorner(Point previous, Point current, Point next, double polygonSignedArea)
    {
        var incoming = current - previous;
        var outgoing = next - current;
        double cross = Cross(incoming, outgoing);
        if (Math.Abs(cross) < 0.000001 || Math.Abs(polygonSignedArea) < 0.000001)
            return false;
        return Math.Sign(cross) == Math.Sign(polygonSignedArea);
    }

    /// <summary>
    /// Handles corners where the two shifted edges cross. The crossing point of the two infinite
    /// offset lines replaces the pair of offset points there. Parallel lines, or a crossing farther
    /// from the original corner than the limit, fall back to the two offset points.
    /// </summary>
    private static void AddInternalConvexCorner(
        List<Point> target,
        Point original,
        Point previousLinePoint,
        Vector previousDirection,
        Point currentLinePoint,
        Vector currentDirection,
        Point previousOffsetPoint,
        Point currentOffsetPoint,
        double signedDistanceMm,
        OffsetJoinMode joinMode)
    {
        if (!TryIntersectInfiniteLines(previousLinePoint, previousDirection, currentLinePoint, currentDirection, out Point intersection))
        {
            AddOffsetPoint(target, previousOffsetPoint);
            AddOffsetPoint(target, currentOffsetPoint);
            return;
        }

        // The limit is the larger of 20 and ten times the distance: 20 for a distance of 1, 50 for
        // a distance of 5.
        double maxExtension = Math.Max(20.0, Math.Abs(signedDistanceMm) * 10.0);
        if ((intersection - original).Length > maxExtension)
        {
            // Nearly parallel edges can create an enormous internal point (the
            // “cloud” artifact). In that case the local edges are already
            // consecutive, so add only the two natural offset points.
            AddOffsetPoint(target, previousOffsetPoint);
            AddOffsetPoint(target, currentOffsetPoint);
            return;
        }
        if (joinMode == OffsetJoinMode.Miter)
        {
            AddOffsetPoint(target, intersection);
            return;
        }

        Vector unitPrevious = previousDirection;
        Vector unitCurrent = currentDirection;
        if (unitPrevious.Length < 0.001 || unitCurrent.Length < 0.001)
        {
            AddOffsetPoint(target, intersection);
            return;
        }
        unitPrevious.Normalize();
        unitCurrent.Normalize();

        // Internal round joins follow the rounded exterior of the original
        // corner instead of engulfing the whole notch. The radius is the same
        // as the corresponding external round join, and the endpoints remain
        // on the parallel offset lines.
        double radius = Math.Max(0.05, Math.Abs(signedDistanceMm));
        // With radius 2 and the two lines meeting at X, the joint starts 2 back from X along the
        // previous edge and ends 2 forward from X along the current edge.
        Point exteriorTangentPrevious = intersection - unitPrevious * radius;
        Point exteriorTangentCurrent = intersection + unitCurrent * radius;
        if (joinMode == OffsetJoinMode.Bevel)
        {
            AddOffsetPoint(target, exteriorTangentPrevious);
            AddOffsetPoint(target, exteriorTangentCurrent);
            return;
        }

        // The intersection is the Bezier control point, so the curve is tangent to both offset
        // lines at its endpoints.
        AppendQuadraticRoundedCorner(target, exteriorTangentPrevious, intersection, exteriorTangentCurrent, radius);
    }

    /// <summary>
    /// Samples a quadratic Bezier at evenly spaced t values, including both ends. The segment count
    /// is ceil(1.5 * radius) held between 4 and 18, so radius 2 gives 4 segments (5 points) and
    /// radius 20 gives 18. Points within 0.01 of the previous one are skipped by AddOffsetPoint.
    /// </summary>
    private static void AppendQuadraticRoundedCorner(List<Point> target, Point start, Point control, Point end, double radius)
    {
        int segments = Math.Max(4, Math.Min(18, (int)Math.Ceiling(radius * 1.5)));
        for (int i = 0; i <= segments; i++)
        {
            double t = i / (double)segments;
            double inverse = 1.0 - t;
            double x = inverse * inverse * start.X + 2.0 * inverse * t * control.X + t * t * end.X;
            double y = inverse * inverse * start.Y + 2.0 * inverse * t * control.Y + t * t * end.Y;
            AddOffsetPoint(target, new Point(x, y));
        }
    }

    /// <summary>
    /// The miter join uses the crossing of the two shifted edge lines when that point lies within
    /// max(20, 10 * |distance|) of the original corner. Otherwise, including when the lines are
    /// parallel, it bevels with the two offset points, so a very sharp corner cannot produce a long
    /// spike.
    /// </summary>
    private static void AddMiterOrSafeCorner(
        List<Point> target,
        Point original,
        Point previousLinePoint,
        Vector previousDirection,
        Point currentLinePoint,
        Vector currentDirection,
        Point previousOffsetPoint,
        Point currentOffsetPoint,
        double signedDistanceMm)
    {
        if (TryIntersectInfiniteLines(previousLinePoint, previousDirection, currentLinePoint, currentDirection, out Point intersection))
        {
            double maxExtension = Math.Max(20.0, Math.Abs(signedDistanceMm) * 10.0);
            if ((intersection - original).Length <= maxExtension)
            {
                AddOffsetPoint(target, intersection);
                return;
            }
        }

        AddOffsetPoint(target, previousOffsetPoint);
        AddOffsetPoint(target, currentOffsetPoint);
    }

    /// <summary>
    /// Draws an arc around the original corner from the previous offset point to the current one.
    /// Both points lie |distance| from the corner, because each was shifted along a unit normal, so
    /// the arc meets them exactly. A radius under 0.001 degenerates to those two points.
    /// </summary>
    private static void AppendRoundOffsetCorner(List<Point> target, Point center, Point start, Point end, double radius)
    {
        if (radius < 0.001)
        {
            AddOffsetPoint(target, start);
            AddOffsetPoint(target, end);
            return;
        }

        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
        // Normalizing the angle difference makes the arc take the shorter way round.
        double delta = NormalizeAngleDelta(endAngle - startAngle);
        // Uses one segment per pi/12 radians (15 degrees), held between 2 and 16. A 100-degree
        // turn is about 1.745 radians, which gives 7 segments and 8 points.
        int segments = Math.Max(2, Math.Min(16, (int)Math.Ceiling(Math.Abs(delta) / 0.26179938779914940)));

        for (int i = 0; i <= segments; i++)
        {
            double fraction = i / (double)segments;
            double angle = startAngle + delta * fraction;
            var point = new Point(
                center.X + Math.Cos(angle) * radius,
                center.Y + Math.Sin(angle) * radius);
            AddOffsetPoint(target, point);
        }
    }

    /// <summary>
    /// Wraps an angle difference into the range (-pi, pi]. For example, 3pi/2 becomes -pi/2.
    /// </summary>
    private static double NormalizeAngleDelta(double delta)
    {
        while (delta <= -Math.PI)
            delta += Math.PI * 2.0;
        while (delta > Math.PI)
            delta -= Math.PI * 2.0;
        return delta;
    }

    /// <summary>
    /// Only the last point is compared, so a duplicate of an earlier point, including the first, is
    /// still appended.
    /// </summary>
    private static void AddOffsetPoint(List<Point> target, Point point)
    {
        if (target.Count > 0 && ArePointsNear(target[target.Count - 1], point, 0.01))
            return;
        target.Add(point);
    }

    /// <summary>
    /// Solves p + t*r = q + u*s using cross products, with t = cross(q - p, s) / cross(r, s). For
    /// example, p=(0,0), r=(1,0), q=(5,-3), s=(0,1) gives t=5 and the point (5,0). Near-parallel
    /// lines, with |cross(r,s)| &lt; 1e-6, return false with intersection left at p, as does any
    /// NaN or infinite result.
    /// </summary>
    private static bool TryIntersectInfiniteLines(Point p, Vector r, Point q, Vector s, out Point intersection)
    {
        intersection = p;
        double denominator = Cross(r, s);
        if (Math.Abs(denominator) < 0.000001)
            return false;
        double t = Cross(q - p, s) / denominator;
        intersection = p + (r * t);
        return !double.IsNaN(intersection.X)
            && !double.IsNaN(intersection.Y)
            && !double.IsInfinity(intersection.X)
            && !double.IsInfinity(intersection.Y);
    }

    /// <summary>
    /// This is the z component of the 2D cross product. Its sign tells which way b turns relative
    /// to a.
    /// </summary>
    private static double Cross(Vector a, Vector b) => (a.X * b.Y) - (a.Y * b.X);
    private static bool TryParsePositiveOffsetDistance(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // The generic parser intentionally preserves negative values
        // (rectangle/circle resize, transform guides, etc.). Offset uses a
        // signed distance after the user chooses Inside/Outside, so a field
        // value must always be interpreted as a positive distance here.
        return TryEvaluateNumericInput(text.Trim().Replace(',', '.'), out value) && value > 0.001 && value < 10000;
    }

    /// <summary>
    /// Each call creates new brushes, so every text box gets its own fixed dark colors.
    /// </summary>
    private static TextBox CreateOffsetTextBox(string text)
    {
        return new TextBox
        {
            Text = text,
            Height = 28,
            Padding = new Thickness(7, 3, 7, 3),
            Background = new SolidColorBrush(Color.FromRgb(17, 19, 23)),
            Foreground = new SolidColorBrush(Color.FromRgb(242, 244, 247)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(64, 72, 84)),
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Builds a dark combo box filled with labels. The SystemColors keys are overridden in the
    /// combo's own resources, so only its popup background and row highlight change. Named styles
    /// are applied if they can be found. The item container style is based on
    /// DarkComboBoxItemStyle, or on nothing when that style is missing.
    /// </summary>
    private ComboBox CreateOffsetComboBox(IEnumerable<string> labels, int selectedIndex)
    {
        var background = new SolidColorBrush(Color.FromRgb(17, 19, 23));
        var foreground = new SolidColorBrush(Color.FromRgb(242, 244, 247));
        var borderBrush = new SolidColorBrush(Color.FromRgb(64, 72, 84));
        var popupBackground = new SolidColorBrush(Color.FromRgb(22, 26, 32));
        // A combo dropdown highlights its current/focused row with the
        // system highlight color rather than the control foreground brush.
        // Keep that highlight blue and the unfocused selection dark themed.
        var selectedItemBackground = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        var inactiveSelectionBackground = new SolidColorBrush(Color.FromRgb(45, 52, 62));
        var combo = new ComboBox
        {
            Height = 28,
            Background = background,
            Foreground = foreground,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            FontSize = 11,
            FocusVisualStyle = null,
        };

        combo.Resources[SystemColors.WindowBrushKey] = popupBackground;
        combo.Resources[SystemColors.ControlBrushKey] = popupBackground;
        combo.Resources[SystemColors.HighlightBrushKey] = selectedItemBackground;
        combo.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
        combo.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = inactiveSelectionBackground;
        combo.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;

        if (TryFindResource("SmallDarkComboStyle") is Style comboStyle)
            combo.Style = comboStyle;

        var itemStyle = TryFindResource("DarkComboBoxItemStyle") as Style;
        var styleWithControlTemplate = new Style(typeof(ComboBoxItem), itemStyle);
        styleWithControlTemplate.Setters.Add(new Setter(Control.BackgroundProperty, background));
        styleWithControlTemplate.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        styleWithControlTemplate.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        combo.ItemContainerStyle = styleWithControlTemplate;

        foreach (string label in labels)
        {
            combo.Items.Add(label);
        }
        // Out-of-range indexes are clamped into the list, so index 5 with three labels selects the
        // last one.
        combo.SelectedIndex = Math.Clamp(selectedIndex, 0, combo.Items.Count - 1);
        return combo;
    }

    /// <summary>
    /// The text is localized through Loc.T. Primary buttons use blue fill and border colors, and
    /// the others use dark gray.
    /// </summary>
    private static Button CreateOffsetDialogButton(string text, bool primary)
    {
        return new Button
        {
            Content = Loc.T(text),
            MinWidth = 86,
            Height = 30,
            Padding = new Thickness(12, 4, 12, 4),
            Background = new SolidColorBrush(primary ? Color.FromRgb(37, 99, 235) : Color.FromRgb(34, 38, 44)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(primary ? Color.FromRgb(96, 165, 250) : Color.FromRgb(58, 64, 72)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Puts the localized label in column 0 and the control in column 1 of the same row. The
    /// caller's grid must define those columns and rows. Any margin already set on the control is
    /// replaced.
    /// </summary>
    private static void AddOffsetField(Grid grid, int row, string label, FrameworkElement control)
    {
        var text = new TextBlock
        {
            Text = Loc.T(label),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 8)
        };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        control.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }

    private void InitializeOwnedWindowThemeAdapter()
    {
        // Dialog/modal windows are intentionally Application-owned resources
        // (Help, report, console, camera, activation, etc.).  MainWindow's
        // visual tree theme switch does not descend into them, so install one
        // process-wide load hook that mirrors the current MainWindow palette on
        // every non-main, non-dedicated-theme window before it is visible.
        if (_ownedWindowThemeHandlerRegistered)
            return;

        // The flag is set before registering, so a repeated call returns early and cannot add a
        // second class handler.
        _ownedWindowThemeHandlerRegistered = true;
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OwnedWindow_Loaded),
            handledEventsToo: true);
    }

    /// <summary>
    /// Runs for every Window in the process. It skips the main window, windows with their own
    /// theme, windows already prepared, and any case where no MainWindow owner is found or that
    /// owner is not in Light theme. A prepared window is recorded so that a later Loaded event does
    /// not re-theme it, and the record is dropped when the window closes. The shell is themed
    /// before the visual tree, both from the owner's palette.
    /// </summary>
    private static void OwnedWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || window is MainWindow || IsWindowWithDedicatedTheme(window))
            return;
        if (PreparedLightWindows.TryGetValue(window, out _))
            return;

        MainWindow owner = FindMainWindowOwner(window);
        if (owner is null || owner._uiPreferences.Theme != ThemeMode.Light)
            return;

        PreparedLightWindows.Add(window, PreparedMarker);
        window.Closed += (_, _) => PreparedLightWindows.Remove(window);
        OwnedLightThemePalette palette = owner.GetOwnedLightThemePalette();
        ApplyLightThemeWindowShell(window, palette);
        owner.ApplyLightThemeVisualTree(window, palette);
    }

    /// <summary>
    /// Walks up the Owner chain to the first MainWindow. If there is none, it falls back to the
    /// application's main window when that is a MainWindow, and otherwise returns null.
    /// </summary>
    private static MainWindow FindMainWindowOwner(Window window)
    {
        for (Window current = window.Owner; current is not null; current = current.Owner)
        {
            if (current is MainWindow main)
                return main;
        }
        return System.Windows.Application.Current?.MainWindow as MainWindow;
    }

    /// <summary>
    /// These windows keep their own look. One is matched by an exact, case-sensitive title string,
    /// and the rest by their type.
    /// </summary>
    private static bool IsWindowWithDedicatedTheme(Window window)
    {
        return string.Equals(window.Title, "Impostazioni", StringComparison.Ordinal)
            || window is CameraSetupWindow
            || window is GCodeFileWindow
            || window is BugReportWindow
            || window is LicenseActivationWindow
            || window is GrblConsoleWindow
            || window is VectorforgeHelpWindow
            || window is SplashWindow;
    }
}
