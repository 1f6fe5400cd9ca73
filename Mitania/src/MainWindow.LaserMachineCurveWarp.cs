/*
 * Bends rectangle outlines along a circular arc and handles where a laser job starts on the
 * machine. To bend an outline, it flattens the outline into polylines, warps every point with
 * WarpRectanglePointAlongCircularArcRaw, splits edges in half until they follow the curve, then
 * shifts the result so its bounds centre matches the source centre.
 * MapRectangleControlPointThroughCurve applies the same warp and the same shift to a single canvas
 * point. Other helpers build chamfered, rounded and concave-corner rectangles, convert start-mode
 * and anchor preferences, and turn canvas paths into machine paths. A user origin counts as
 * confirmed only while _confirmedUserOriginSessionKey matches the current session key, and homing
 * clears that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the flattened source unwarped, with positionCorrection left at zero, when there are
    /// no figures, the width is 0.001 or less, the curve amount is 0.001 or less in size, or the
    /// sweep is near zero.
    /// </summary>
    private static PathGeometry WarpRectangleGeometryAlongCircularArc(Geometry source, double curveAmountMm, double curveCenterOffsetMm, double referenceHeight, out Vector positionCorrection)
    {
        positionCorrection = new Vector(0, 0);
        // This evaluates to 0.0075. The same value is the flattening tolerance and the largest
        // midpoint error allowed when an edge is split.
        double warpTolerance = Math.Max(0.003, 0.0075);
        PathGeometry flat = source.GetFlattenedPathGeometry(warpTolerance, ToleranceType.Absolute);
        Rect sourceBounds = flat.Bounds;
        if (flat.Figures.Count == 0 || sourceBounds.IsEmpty || sourceBounds.Width <= 0.001 || Math.Abs(curveAmountMm) <= 0.001)
        {
            return flat;
        }

        // A sweep at or below 1e-6 radians, including any negative value, also leaves the geometry
        // flat.
        double sweep = GetTextCurveSweepRadians(curveAmountMm, referenceHeight);
        if (sweep <= 0.000001)
        {
            return flat;
        }

        var warped = new PathGeometry
        {
            FillRule = flat.FillRule
        };

        foreach (var figure in flat.Figures)
        {
            // Only PolyLineSegment and LineSegment contribute points. Any other segment type in
            // the flattened figure is skipped.
            var polyline = new List<Point> { figure.StartPoint };
            foreach (var segment in figure.Segments)
            {
                if (segment is PolyLineSegment polyLine)
                {
                    polyline.AddRange(polyLine.Points);
                }
                else if (segment is LineSegment line)
                {
                    polyline.Add(line.Point);
                }
            }

            // Figures with fewer than two points are left out of the warped geometry entirely.
            if (polyline.Count < 2)
            {
                continue;
            }

            var warpedPoints = new List<Point>();
            // The start point is warped on its own here, because AddWarpedSegmentToPolyline
            // appends only the end point of each edge it is given.
            warpedPoints.Add(WarpRectanglePointAlongCircularArcRaw(polyline[0], sourceBounds, curveAmountMm, curveCenterOffsetMm, referenceHeight));
            for (int i = 1; i < polyline.Count; i++)
            {
                AddWarpedSegmentToPolyline(polyline[i - 1], polyline[i], sourceBounds, curveAmountMm, curveCenterOffsetMm, referenceHeight, warpTolerance, 0, warpedPoints);
            }

            if (figure.IsClosed)
            {
                // The closing edge is warped and subdivided explicitly, so the closed outline
                // follows the arc. Relying on IsClosed would join the ends with a straight chord.
                // The edge is skipped when the ends already coincide within 0.0001.
                if ((polyline[^1] - polyline[0]).Length > 0.0001)
                {
                    AddWarpedSegmentToPolyline(polyline[^1], polyline[0], sourceBounds, curveAmountMm, curveCenterOffsetMm, referenceHeight, warpTolerance, 0, warpedPoints);
                }
            }

            // Each output figure holds a single PolyLineSegment. Its points are the warped points
            // after the start point.
            var outFigure = new PathFigure
            {
                StartPoint = warpedPoints[0],
                IsClosed = figure.IsClosed,
                IsFilled = figure.IsFilled
            };

            var polylineSegment = new PolyLineSegment();
            for (int i = 1; i < warpedPoints.Count; i++)
            {
                polylineSegment.Points.Add(warpedPoints[i]);
            }

            outFigure.Segments.Add(polylineSegment);
            warped.Figures.Add(outFigure);
        }

        // The fill rule copied from the source is replaced by EvenOdd in the output.
        warped.FillRule = FillRule.EvenOdd;
        Rect warpedBounds = warped.Bounds;
        if (!warpedBounds.IsEmpty && warpedBounds.Width > double.Epsilon && warpedBounds.Height > double.Epsilon)
        {
            // Example: a source centre of (50, 10) and a warped centre of (50, 14) give a
            // correction of (0, -4). Every point is moved by it, so the bent shape stays centred
            // where the flat one was. The caller gets the same vector through positionCorrection.
            double sourceCenterX = sourceBounds.Left + (sourceBounds.Width * 0.5);
            double sourceCenterY = sourceBounds.Top + (sourceBounds.Height * 0.5);
            double warpedCenterX = warpedBounds.Left + (warpedBounds.Width * 0.5);
            double warpedCenterY = warpedBounds.Top + (warpedBounds.Height * 0.5);

            positionCorrection = new Vector(sourceCenterX - warpedCenterX, sourceCenterY - warpedCenterY);
            // A squared length of 1e-8 is a shift of 0.0001. Anything smaller is not applied, but
            // it is still reported through positionCorrection.
            if (positionCorrection.LengthSquared > 0.00000001)
            {
                foreach (var figure in warped.Figures)
                {
                    figure.StartPoint += positionCorrection;
                    foreach (PathSegment segment in figure.Segments)
                    {
                        if (segment is PolyLineSegment poly)
                        {
                            for (int i = 0; i < poly.Points.Count; i++)
                            {
                                poly.Points[i] += positionCorrection;
                            }
                        }
                        else if (segment is LineSegment line)
                        {
                            line.Point += positionCorrection;
                        }
                    }
                }
            }
        }
        warped.Transform = Transform.Identity;
        return warped;
    }

    private Point MapRectangleControlPointThroughCurve(WorkspaceItem item, Point canvasPoint)
    {
        // Maps a canvas point onto the curved rectangle so control points sit on the drawn
        // outline. Items that are not rectangles, or whose curve amount is 0.001 or less in size,
        // return the point unchanged.
        if (item.Kind != WorkspaceItemKind.Rectangle || Math.Abs(item.TextCurveAmount) <= 0.001)
        {
            return canvasPoint;
        }

        var visualMargins = GetJointVisualMargins(item);
        // The local origin is the item position moved out by the male-joint margins. Points are
        // warped relative to that corner, because the flat rectangle geometry is built in that
        // frame.
        double left = item.X - visualMargins.Left;
        double top = item.Y - visualMargins.Top;
        Geometry source = BuildFlatRectangleGeometry(item, 0);
        Rect sourceBounds = source.GetFlattenedPathGeometry(0.08, ToleranceType.Absolute).Bounds;
        if (sourceBounds.IsEmpty || sourceBounds.Width <= 0.001)
        {
            return canvasPoint;
        }

        // The reference height includes the top and bottom joint margins and never drops below
        // 0.1.
        double referenceHeight = Math.Max(0.1, item.Height + visualMargins.Top + visualMargins.Bottom);
        // The whole outline is warped only to obtain its recentering offset. The geometry itself
        // is discarded, and the point gets the same shift as the drawn shape.
        _ = WarpRectangleGeometryAlongCircularArc(source, item.TextCurveAmount, item.TextCurveCenterOffset, referenceHeight, out var curveCentering);
        Point mapped = WarpRectanglePointAlongCircularArcRaw(new Point(canvasPoint.X - left, canvasPoint.Y - top), sourceBounds, item.TextCurveAmount, item.TextCurveCenterOffset, referenceHeight);
        return new Point(left + mapped.X + curveCentering.X, top + mapped.Y + curveCentering.Y);
    }

    private static Geometry BuildChamferedRectangleGeometry(double x, double y, double width, double height, double chamfer)
    {
        // The chamfer is clamped to half the shorter side. For example, width 20, height 10 and
        // chamfer 8 give a chamfer of 5. A chamfer of 0.001 or less falls back to a plain
        // rectangle.
        chamfer = Math.Clamp(chamfer, 0, Math.Min(width, height) * 0.5);
        if (chamfer <= 0.001)
        {
            return BuildRoundedRectangleGeometry(x, y, width, height, 0);
        }

        double right = x + width;
        double bottom = y + height;
        // Eight corner-cut points, clockwise from the top edge, form the octagonal outline.
        var points = new[]
        {
            new Point(x + chamfer, y),
            new Point(right - chamfer, y),
            new Point(right, y + chamfer),
            new Point(right, bottom - chamfer),
            new Point(right - chamfer, bottom),
            new Point(x + chamfer, bottom),
            new Point(x, bottom - chamfer),
            new Point(x, y + chamfer)
        };

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], true, true);
            for (int i = 1; i < points.Length; i++)
            {
                context.LineTo(points[i], true, false);
            }

            // Freeze comes after Close because the stream content is committed only when the
            // context closes. A frozen geometry is read-only and can be shared across threads.
            context.Close();
            geometry.Freeze();
            return geometry;
        }
    }

    private static Geometry BuildRoundedRectangleGeometry(double x, double y, double width, double height, double radius)
    {
        // The radius is clamped to half the shorter side. A radius of zero gives zero-size arcs,
        // which means square corners.
        radius = Math.Clamp(radius, 0, Math.Min(width, height) * 0.5);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(x + radius, y), true, true);
            context.LineTo(new Point(x + width - radius, y), true, false);
            // Clockwise arcs from edge to edge have their centre inside the rectangle, so the
            // corners bulge outward.
            context.ArcTo(new Point(x + width, y + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(new Point(x + width, y + height - radius), true, false);
            context.ArcTo(new Point(x + width - radius, y + height), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(new Point(x + radius, y + height), true, false);
            context.ArcTo(new Point(x, y + height - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(new Point(x, y + radius), true, false);
            context.ArcTo(new Point(x + radius, y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);

            context.Close();
            geometry.Freeze();
            return geometry;
        }
    }

    private static Geometry BuildConcaveCornerRectangleGeometry(double x, double y, double width, double height, double radius)
    {
        // A radius of 0.001 or less falls back to a square rectangle.
        radius = Math.Clamp(radius, 0, Math.Min(width, height) * 0.5);
        if (radius <= 0.001)
        {
            return BuildRoundedRectangleGeometry(x, y, width, height, 0);
        }

        double right = x + width;
        double bottom = y + height;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(x + radius, y), true, true);
            context.LineTo(new Point(right - radius, y), true, false);
            // Counterclockwise arcs have their centre on the rectangle's own corner, so each
            // corner is scooped inward by a quarter circle.
            context.ArcTo(new Point(right, y + radius), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
            context.LineTo(new Point(right, bottom - radius), true, false);
            context.ArcTo(new Point(right - radius, bottom), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
            context.LineTo(new Point(x + radius, bottom), true, false);
            context.ArcTo(new Point(x, bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
            context.LineTo(new Point(x, y + radius), true, false);
            context.ArcTo(new Point(x + radius, y), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);

            context.Close();
            geometry.Freeze();
            return geometry;
        }
    }

    private static JointVisualMargins GetJointVisualMargins(WorkspaceItem item)
    {
        // Only a male joint adds margin on its side, equal to its depth with negatives clamped to
        // 0. A female joint, or a side with no joint, adds nothing.
        double left = item.GetJoint(RectangleSide.Left)?.Mode == JointMode.Male ? Math.Max(0, item.GetJoint(RectangleSide.Left)!.Depth) : 0;
        double top = item.GetJoint(RectangleSide.Top)?.Mode == JointMode.Male ? Math.Max(0, item.GetJoint(RectangleSide.Top)!.Depth) : 0;
        double right = item.GetJoint(RectangleSide.Right)?.Mode == JointMode.Male ? Math.Max(0, item.GetJoint(RectangleSide.Right)!.Depth) : 0;
        double bottom = item.GetJoint(RectangleSide.Bottom)?.Mode == JointMode.Male ? Math.Max(0, item.GetJoint(RectangleSide.Bottom)!.Depth) : 0;
        return new JointVisualMargins(left, top, right, bottom);
    }

    /// <summary>
    /// Appends the warped edge after its start point. The edge is halved until the warped middle
    /// lies within the tolerance of the warped chord, the edge is shorter than 0.001 or the depth
    /// reaches 18.
    /// </summary>
    private static void AddWarpedSegmentToPolyline(Point from, Point to, Rect bounds, double curveAmountMm, double curveCenterOffsetMm, double referenceHeight, double tolerance, int depth, List<Point> output)
    {
        // Both ends and the midpoint are warped again at every recursion level. The midpoint is
        // taken in flat coordinates before warping.
        Point warpedStart = WarpRectanglePointAlongCircularArcRaw(from, bounds, curveAmountMm, curveCenterOffsetMm, referenceHeight);
        Point warpedEnd = WarpRectanglePointAlongCircularArcRaw(to, bounds, curveAmountMm, curveCenterOffsetMm, referenceHeight);
        Point mid = new((from.X + to.X) * 0.5, (from.Y + to.Y) * 0.5);
        Point warpedMid = WarpRectanglePointAlongCircularArcRaw(mid, bounds, curveAmountMm, curveCenterOffsetMm, referenceHeight);
        Vector chord = warpedEnd - warpedStart;
        // The error is the distance from the warped midpoint to the nearest point on the warped
        // chord, with the projection clamped to the segment. A chord shorter than 1e-6 uses the
        // distance to its start instead. Example: a chord from (0,0) to (10,0) with the midpoint
        // at (5, 0.02) gives an error of 0.02, which is over 0.0075, so the edge is split.
        double error = chord.LengthSquared <= 1e-12
            ? (warpedMid - warpedStart).Length
            : (warpedMid - (warpedStart + chord * Math.Clamp(Vector.Multiply(warpedMid - warpedStart, chord) / chord.LengthSquared, 0.0, 1.0))).Length;
        // Only the warped end is appended, because the start is already in the output. A depth
        // limit of 18 allows at most 2^18 pieces per edge.
        if (depth >= 18 || error <= tolerance || (to - from).Length <= 0.001)
        {
            AddPointIfDifferent(output, warpedEnd);
            return;
        }

        // The first half is recursed before the second, so points are appended in path order.
        AddWarpedSegmentToPolyline(from, mid, bounds, curveAmountMm, curveCenterOffsetMm, referenceHeight, tolerance, depth + 1, output);
        AddWarpedSegmentToPolyline(mid, to, bounds, curveAmountMm, curveCenterOffsetMm, referenceHeight, tolerance, depth + 1, output);
    }

    private static void AddPointIfDifferent(List<Point> points, Point point)
    {
        // The first point is always added. Later points are added only if they differ from the
        // last one by more than 0.01 on at least one axis.
        if (points.Count == 0)
        {
            points.Add(point);
            return;
        }

        Point last = points[^1];
        if (Math.Abs(last.X - point.X) > 0.01 || Math.Abs(last.Y - point.Y) > 0.01)
        {
            points.Add(point);
        }
    }

    private static LaserJobStartMode ParseLaserJobStartModePreference(string? value)
    {
        // Matching ignores case and surrounding spaces. A null or unrecognised value falls back to
        // AbsoluteCoordinates.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "current-position" => LaserJobStartMode.CurrentPosition,
            "user-origin" => LaserJobStartMode.UserOrigin,
            _ => LaserJobStartMode.AbsoluteCoordinates
        };
    }

    private static string GetLaserJobStartModePreferenceValue(LaserJobStartMode mode)
    {
        // This is the inverse of ParseLaserJobStartModePreference. "absolute" is not listed there,
        // but the parser's default maps it back to AbsoluteCoordinates.
        return mode switch
        {
            LaserJobStartMode.CurrentPosition => "current-position",
            LaserJobStartMode.UserOrigin => "user-origin",
            _ => "absolute"
        };
    }

    private static LaserJobStartAnchor ParseLaserJobStartAnchorPreference(string? value)
    {
        // A null or unrecognised value becomes TopLeft, matching the "top-left" default written by
        // GetLaserJobStartAnchorPreferenceValue.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "top-center" => LaserJobStartAnchor.TopCenter,
            "top-right" => LaserJobStartAnchor.TopRight,
            "middle-left" => LaserJobStartAnchor.MiddleLeft,
            "center" => LaserJobStartAnchor.Center,
            "middle-right" => LaserJobStartAnchor.MiddleRight,
            "bottom-left" => LaserJobStartAnchor.BottomLeft,
            "bottom-center" => LaserJobStartAnchor.BottomCenter,
            "bottom-right" => LaserJobStartAnchor.BottomRight,
            _ => LaserJobStartAnchor.TopLeft
        };
    }

    private static string GetLaserJobStartAnchorPreferenceValue(LaserJobStartAnchor anchor)
    {
        return anchor switch
        {
            LaserJobStartAnchor.TopCenter => "top-center",
            LaserJobStartAnchor.TopRight => "top-right",
            LaserJobStartAnchor.MiddleLeft => "middle-left",
            LaserJobStartAnchor.Center => "center",
            LaserJobStartAnchor.MiddleRight => "middle-right",
            LaserJobStartAnchor.BottomLeft => "bottom-left",
            LaserJobStartAnchor.BottomCenter => "bottom-center",
            LaserJobStartAnchor.BottomRight => "bottom-right",
            _ => "top-left"
        };
    }

    private static string GetLaserJobStartModeDisplayName(LaserJobStartMode mode)
    {
        // These are Italian text labels for the status bar and the placement description.
        return mode switch
        {
            LaserJobStartMode.CurrentPosition => "Posizione attuale",
            LaserJobStartMode.UserOrigin => "Origine utente",
            _ => "Coordinate assolute (G54)"
        };
    }

    private static string GetLaserJobStartAnchorDisplayName(LaserJobStartAnchor anchor)
    {
        return anchor switch
        {
            LaserJobStartAnchor.TopCenter => "alto centro",
            LaserJobStartAnchor.TopRight => "alto destra",
            LaserJobStartAnchor.MiddleLeft => "centro sinistra",
            LaserJobStartAnchor.Center => "centro",
            LaserJobStartAnchor.MiddleRight => "centro destra",
            LaserJobStartAnchor.BottomLeft => "basso sinistra",
            LaserJobStartAnchor.BottomCenter => "basso centro",
            LaserJobStartAnchor.BottomRight => "basso destra",
            _ => "alto sinistra"
        };
    }

    private static (double X, double Y) GetLaserJobStartAnchorFactors(LaserJobStartAnchor anchor)
    {
        // The factors are fractions of the bounds' width and height, measured from the top-left
        // corner.
        return anchor switch
        {
            LaserJobStartAnchor.TopCenter => (0.5, 0.0),
            LaserJobStartAnchor.TopRight => (1.0, 0.0),
            LaserJobStartAnchor.MiddleLeft => (0.0, 0.5),
            LaserJobStartAnchor.Center => (0.5, 0.5),
            LaserJobStartAnchor.MiddleRight => (1.0, 0.5),
            LaserJobStartAnchor.BottomLeft => (0.0, 1.0),
            LaserJobStartAnchor.BottomCenter => (0.5, 1.0),
            LaserJobStartAnchor.BottomRight => (1.0, 1.0),
            _ => (0.0, 0.0)
        };
    }

    private static Point GetLaserJobStartAnchorCanvasPoint(Rect bounds, LaserJobStartAnchor anchor)
    {
        // Empty bounds map to the canvas origin. Otherwise, for example, bounds at (10, 20) sized
        // 100×50 with BottomCenter give (60, 70).
        if (bounds.IsEmpty)
        {
            return new Point(0, 0);
        }

        var (normalizedX, normalizedY) = GetLaserJobStartAnchorFactors(anchor);
        return new Point(
            bounds.Left + bounds.Width * normalizedX,
            bounds.Top + bounds.Height * normalizedY);
    }

    private Point CanvasPointToUnclampedJobMachinePoint(Point canvasPoint)
    {
        var (objectAreaWidthMm, objectAreaHeightMm) = GetConfiguredMachineArea();
        // Origin index 1 keeps the canvas axes, 2 mirrors both, and 3 mirrors X only. Any other
        // index mirrors Y only. Example: in a 400×300 area, canvas point (50, 20) becomes (50,
        // 280) under the default. No clamping is applied, so points outside the area stay outside.
        return GetConfiguredMachineOriginIndex() switch
        {
            1 => new Point(
                canvasPoint.X,
                canvasPoint.Y),
            2 => new Point(
                objectAreaWidthMm - canvasPoint.X,
                objectAreaHeightMm - canvasPoint.Y),
            3 => new Point(
                objectAreaWidthMm - canvasPoint.X,
                canvasPoint.Y),
            _ => new Point(
                canvasPoint.X,
                objectAreaHeightMm - canvasPoint.Y)
        };
    }

    private Point GetLaserJobStartAnchorMachinePoint(Rect canvasBounds, LaserJobStartAnchor anchor)
    {
        var anchorCanvas = GetLaserJobStartAnchorCanvasPoint(canvasBounds, anchor);
        return CanvasPointToUnclampedJobMachinePoint(anchorCanvas);
    }

    private List<Point> ConvertCanvasPathToJobMachinePath(List<Point> canvasPath, LaserJobOptions options, Rect jobCanvasBounds)
    {
        // Absolute mode hands off to ConvertCanvasPathToMachinePath. The other modes convert
        // without clamping, then subtract the anchor's machine point, so the anchor becomes (0,
        // 0). Example: anchor (60, 230) and point (70, 240) give (10, 10).
        if (options.StartMode == LaserJobStartMode.AbsoluteCoordinates)
        {
            return ConvertCanvasPathToMachinePath(canvasPath);
        }

        var absolutePath = canvasPath.Select(CanvasPointToUnclampedJobMachinePoint).ToList();
        if (absolutePath.Count == 0)
        {
            return absolutePath;
        }

        Point anchorPoint = GetLaserJobStartAnchorMachinePoint(jobCanvasBounds, options.StartAnchor);
        return absolutePath
            .Select(point => new Point(point.X - anchorPoint.X, point.Y - anchorPoint.Y))
            .ToList();
    }

    private static string GetLaserJobWorkCoordinateCommand(LaserJobOptions options)
    {
        // A user origin runs on work coordinate system G55. Every other mode uses G54.
        return options.StartMode == LaserJobStartMode.UserOrigin ? "G55" : "G54";
    }

    private bool ShouldHomeOnConnectForLaserJob(LaserJobOptions options)
    {
        // A job started from the current position never homes on connect, because homing would
        // move the head away from that position.
        return options.StartMode != LaserJobStartMode.CurrentPosition && _appConfig.Machine.HomeOnConnect;
    }

    private string GetLaserUserOriginSessionKey(LaserJobOptions options)
    {
        // The key combines the connection session, the trimmed upper-case profile name or a
        // placeholder, and the rotary state. Changing any of these makes a saved user origin count
        // as unconfirmed.
        string profileKey = string.IsNullOrWhiteSpace(_appConfig.Machine.ProfileName)
            ? "<profilo>"
            : _appConfig.Machine.ProfileName.Trim().ToUpperInvariant();
        string rotaryKey = options.RotaryEnabled
            ? "ROTARY:" + NormalizeRotaryMode(options.RotaryMode).ToUpperInvariant()
            : "ROTARY:OFF";
        return $"{options.Connection.SessionKey}|{profileKey}|{rotaryKey}";
    }

    private bool IsUserOriginConfirmedForCurrentSession(LaserJobOptions options)
    {
        // The comparison ignores case, and an empty stored key never matches.
        return options.StartMode == LaserJobStartMode.UserOrigin
            && !string.IsNullOrWhiteSpace(_confirmedUserOriginSessionKey)
            && string.Equals(_confirmedUserOriginSessionKey, GetLaserUserOriginSessionKey(options), StringComparison.OrdinalIgnoreCase);
    }

    private void InvalidateConfirmedUserOrigin()
    {
        _confirmedUserOriginSessionKey = string.Empty;
    }

    private void HandleHomingPerformedDuringLaserStream()
    {
        void ApplyHomingStateChange()
        {
            // Whether an origin was confirmed is read before the key is cleared, because that
            // choice decides which message is logged.
            bool hadConfirmedUserOrigin = !string.IsNullOrWhiteSpace(_confirmedUserOriginSessionKey);
            InvalidateConfirmedUserOrigin();
            InvalidateLaserFrameAfterMachineMove(hadConfirmedUserOrigin
                ? "L'homing eseguito alla connessione ha invalidato l'origine utente precedente."
                : "L'homing eseguito alla connessione ha ricostruito le coordinate macchina.");
            if (hadConfirmedUserOrigin)
            {
                AppendMainLaserLog("Origine utente da reimpostare dopo l'homing eseguito dallo streamer.");
            }
            UpdateMainJobOriginUi();
        }

        // This can be called from the streaming thread. Work off the UI thread is marshalled with
        // a synchronous Invoke, so the state is updated before the caller continues.
        if (Dispatcher.CheckAccess())
        {
            ApplyHomingStateChange();
            return;
        }

        Dispatcher.Invoke(ApplyHomingStateChange);
    }

    private void InvalidateLaserFrameAfterMachineMove(string? reason = null)
    {
        // Clearing this flag means the frame test must be run again. The phase text changes only
        // when no job is running, so the live job status is not overwritten.
        _mainLaserFrameExecuted = false;
        if (!_mainLaserJobRunning && MainJobPhaseTextBlock is not null)
        {
            MainJobPhaseTextBlock.Text = Loc.T("Cornice da ripetere");
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            AppendMainLaserLog(reason + " Il test cornice precedente non è più valido.");
        }
    }

    private bool TryValidateLaserJobOriginForExecution(LaserJobOptions options, out string error)
    {
        // Only UserOrigin mode is checked. The session confirmation is checked first, then, if
        // homing on connect is configured, whether this connection and profile are homed.
        if (options.StartMode != LaserJobStartMode.UserOrigin)
        {
            error = string.Empty;
            return true;
        }

        if (!IsUserOriginConfirmedForCurrentSession(options))
        {
            error = "Origine utente non confermata per il collegamento macchina attuale. Porta la testa nel punto desiderato e premi 'Imposta origine utente qui' prima di eseguire cornice o lavorazione.";
            return false;
        }

        if (_appConfig.Machine.HomeOnConnect && !GrblAutoHomingService.IsHomed(options.Connection, _appConfig.Machine.ProfileName))
        {
            error = "Origine utente bloccata: l'homing configurato non risulta valido per questa sessione. Esegui prima l'homing, riposiziona la testa e salva di nuovo l'origine utente.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private bool ValidateLaserJobOriginForExecution(LaserJobOptions options, string title)
    {
        // On failure the reason goes to the laser log, the status bar and a warning box, and false
        // is returned so the caller stops.
        if (TryValidateLaserJobOriginForExecution(options, out string error))
        {
            return true;
        }

        AppendMainLaserLog("BLOCCATO: " + error);
        UpdateStatus(error);
        Mitania.Localization.LocalizedMessageBox.Show(error, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private bool IsFrameMandatoryForLaserJob(LaserJobOptions options)
    {
        // Every mode except absolute coordinates requires a frame, whatever the configuration
        // says.
        return _appConfig.Machine.RequireFrameBeforeStart || options.StartMode != LaserJobStartMode.AbsoluteCoordinates;
    }

    private static string GetLaserJobCoordinateModeDescription(LaserJobOptions options)
    {
        return options.StartMode switch
        {
            LaserJobStartMode.CurrentPosition => "G91 relativo dalla posizione attuale",
            LaserJobStartMode.UserOrigin => "G90 assoluto su origine utente",
            _ => "G90 assoluto sul piano di lavoro G54"
        };
    }

    private static string GetLaserJobPlacementDescription(LaserJobOptions options)
    {
        if (options.StartMode == LaserJobStartMode.AbsoluteCoordinates)
        {
            return GetLaserJobStartModeDisplayName(options.StartMode);
        }

        return $"{GetLaserJobStartModeDisplayName(options.StartMode)} · punto {GetLaserJobStartAnchorDisplayName(options.StartAnchor)}";
    }

    private void MainJobStartModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard flag ignores selection changes raised while UpdateMainJobOriginUi is setting
        // the controls from code.
        if (_isUpdatingLaserJobOriginUi || sender is not ComboBox comboBox || comboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // The tag is parsed ignoring case. A missing or unparseable tag selects absolute
        // coordinates.
        if (!Enum.TryParse(item.Tag?.ToString(), true, out LaserJobStartMode mode))
        {
            mode = LaserJobStartMode.AbsoluteCoordinates;
        }

        if (_laserJobStartMode == mode)
        {
            UpdateMainJobOriginUi();
            return;
        }

        _laserJobStartMode = mode;
        _uiPreferences.JobStartMode = mode;
        PersistLaserJobOriginPreferences();
        // A new mode invalidates the previous frame test. The preference is saved before the UI is
        // refreshed.
        _mainLaserFrameExecuted = false;
        UpdateMainJobOriginUi();
        RefreshMainLaserJobPanel();
        UpdateStatus(Loc.F("FinalDynamic.063", $"Posizione lavoro: {GetLaserJobPlacementDescription(GatherMainLaserJobOptions())}."));
    }

    private void MainJobStartAnchorButton_Click(object sender, RoutedEventArgs e)
    {
        // Anchor buttons do nothing in absolute mode, because that mode places the job with no
        // anchor.
        if (_isUpdatingLaserJobOriginUi || _laserJobStartMode == LaserJobStartMode.AbsoluteCoordinates || sender is not System.Windows.Controls.Primitives.ToggleButton button)
        {
            return;
        }

        // A missing or unparseable tag falls back to TopLeft, and changing the anchor also forces
        // the frame test to be run again.
        if (!Enum.TryParse(button.Tag?.ToString(), true, out LaserJobStartAnchor anchor))
        {
            anchor = LaserJobStartAnchor.TopLeft;
        }

        _laserJobStartAnchor = anchor;
        _uiPreferences.JobStartAnchor = anchor;
        PersistLaserJobOriginPreferences();
        _mainLaserFrameExecuted = false;
        UpdateMainJobOriginUi();
        RefreshMainLaserJobPanel();
        UpdateStatus(Loc.F("Status.029", $"Punto iniziale lavoro: {GetLaserJobStartAnchorDisplayName(anchor)}."));
    }

    private async void MainJobSetUserOriginButton_Click(object sender, RoutedEventArgs e)
    {
        // An async void handler; any exception from the awaited call reaches the dispatcher
        // instead of a caller.
        await SetUserOriginAtCurrentPositionAsync();
    }

    private Task<bool> SetUserOriginAtCurrentPositionAsync()
    {
        // The overload is given the options currently gathered from the main laser job panel.
        return SetUserOriginAtCurrentPositionAsync(GatherMainLaserJobOptions());
    }
}
