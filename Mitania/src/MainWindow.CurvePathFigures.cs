/*
 * Builds the themed "applying settings" progress dialog, runs the one-time startup sequence and
 * the workspace fit after first render, and turns WPF geometries into figure data that become
 * workspace polylines. For the conversion, a geometry is first turned into a PathGeometry. Each
 * figure is then read exactly as a chain of cubic Bézier segments, with quadratic and arc segments
 * rewritten as cubics. A figure that cannot be read that way falls back to flattening, so only
 * that figure becomes plain line points. Curved figures also get sample points at the start, the
 * end and the x/y extrema of each cubic. The same math backs the ellipse, adaptive-subdivision and
 * arc-step helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using OpenCvSharp;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using IDataObject = System.Windows.IDataObject;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Application = System.Windows.Application;
using NumericTextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using Drawing = System.Drawing;
using PixelFormat = System.Windows.Media.PixelFormat;
using Window = System.Windows.Window;
namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only constructs the dialog and does not show it. The caller owns showing and closing it.
        /// Colours come from a light palette when the theme is Light and from a dark palette for
        /// any other theme.
        /// </summary>
        private Window CreateSettingsApplyProgressDialog(Window owner)
        {
            bool isLight = _uiPreferences.Theme == ThemeMode.Light;
            Brush background = new SolidColorBrush(isLight ? Color.FromRgb(248, 250, 252) : Color.FromRgb(24, 28, 36));
            Brush borderBrush = new SolidColorBrush(isLight ? Color.FromRgb(198, 206, 218) : Color.FromRgb(63, 74, 92));
            Brush titleForeground = new SolidColorBrush(isLight ? Color.FromRgb(27, 33, 43) : Color.FromRgb(236, 240, 246));
            Brush messageForeground = new SolidColorBrush(isLight ? Color.FromRgb(86, 96, 112) : Color.FromRgb(168, 177, 192));

            // The bar is indeterminate because nothing here reports a progress value.
            ProgressBar progressBar = new()
            {
                IsIndeterminate = true,
                Height = 8,
                Margin = new Thickness(0, 14, 0, 0)
            };

            StackPanel content = new() { Margin = new Thickness(22) };
            content.Children.Add(new TextBlock
            {
                Text = Loc.T("Modifica impostazioni in corso..."),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleForeground,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = Loc.T("Attendi un momento: il programma sta applicando e salvando le modifiche."),
                Foreground = messageForeground,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
            content.Children.Add(progressBar);

            // The width is fixed at 460 and the height follows the content, so the wrapped message
            // text decides how tall the dialog is.
            Window dialog = new()
            {
                Owner = owner,
                Title = Loc.T("Impostazioni"),
                Width = 460,
                MinWidth = 380,
                MinHeight = 170,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
                Background = background
            };
            // The Border repeats the window background and adds the one-pixel outline in the
            // theme's border colour.
            dialog.Content = new Border
            {
                Background = background,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Child = content
            };
            ResponsiveWindowSizing.AttachDialogBounds(dialog, 380, 170, 580, 420, 24);
            return dialog;
        }

        /// <summary>
        /// Runs on every ContentRendered. The workspace fit is tried each time, but the startup
        /// block below runs once. The flag is set before that block starts, so a later render does
        /// not repeat it even if the block leaves early.
        /// </summary>
        private void MainWindow_ContentRendered(object? sender, EventArgs e)
        {
            ApplyStartupWorkspaceFitIfNeeded();

            if (_initialStartupTasksCompleted) return;

            _initialStartupTasksCompleted = true;
            ApplyPersistedConfigurationToUi();
            ApplyUiPreferencesToScene();
            // When the first-run gate is not handled elsewhere and the configuration is still
            // incomplete, the window closes. In that case the homing monitor, connection runtime
            // and update check never start.
            if (!_startupGateHandledExternally && !EnsureFirstRunConfigurationCompleted())
            {
                Close();
                return;
            }
            StartAutomaticHomingMonitor();
            StartMachineConnectionPreferencesRuntime();
            // The splash is closed once the window has rendered; the check runs in the background.
            _ = CheckForUpdatesAfterSplashAsync();

            // The fit is queued again at Background priority so it runs after pending layout. By
            // then the workspace border may have the non-zero size it lacked during the first
            // call.
            Dispatcher.BeginInvoke(new Action(() => ApplyStartupWorkspaceFitIfNeeded()), DispatcherPriority.Background);
        }

        /// <summary>
        /// Fits the workspace at most once after startup. The pending flag is cleared only after
        /// FitWorkspaceToView has actually run. While the window is not loaded or the host border
        /// has zero width or height, it stays pending so a later SizeChanged or the queued call can
        /// retry.
        /// </summary>
        private void ApplyStartupWorkspaceFitIfNeeded()
        {
            if (!_startupWorkspaceFitPending || !IsLoaded || WorkspaceHostBorder == null)
                return;

            if (WorkspaceHostBorder.ActualWidth <= 0 || WorkspaceHostBorder.ActualHeight <= 0)
                return;

            FitWorkspaceToView();
            _startupWorkspaceFitPending = false;
        }

        /// <summary>
        /// Resizes before load are ignored. While the startup fit is still pending, that fit
        /// replaces the pan clamp and selection refresh. Those two steps run only on resizes after
        /// the fit has happened.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            EnsureWorkspaceSurfaceSize();
            if (_startupWorkspaceFitPending)
            {
                ApplyStartupWorkspaceFitIfNeeded();
                return;
            }

            ClampWorkspacePan();
            RefreshSelectionVisuals();
        }


        /// <summary>
        /// Returns an empty list for a null or empty geometry or empty bounds. Points pass through
        /// pointTransform (identity when null) and then through the PathGeometry's own Transform.
        /// If CreateFromGeometry throws, the whole geometry is flattened instead of read figure by
        /// figure.
        /// </summary>
        private static List<CurvePathFigureData> ExtractCurvePathFigures(
            Geometry geometry,
            Func<Point, Point>? pointTransform = null,
            bool forceClosed = false,
            double fallbackToleranceMm = 0.015)
        {
            List<CurvePathFigureData> results = new();
            if (geometry == null || geometry == Geometry.Empty)
                return results;

            Rect bounds = geometry.Bounds;
            if (bounds.IsEmpty)
                return results;

            Func<Point, Point> callerTransform = pointTransform ?? (point => point);
            PathGeometry pathGeometry;
            try
            {
                pathGeometry = PathGeometry.CreateFromGeometry(geometry);
            }
            catch
            {
                return ExtractFlattenedCurvePathFigures(geometry, callerTransform, forceClosed, fallbackToleranceMm);
            }
            // The figures of the converted geometry are in pre-transform coordinates, so its
            // Transform matrix is captured here and applied to every extracted point.
            Matrix geometryMatrix = pathGeometry.Transform?.Value ?? Matrix.Identity;

            Point TransformPoint(Point point)
            {
                Point baseTransformed = callerTransform(point);
                return geometryMatrix.IsIdentity ? baseTransformed : geometryMatrix.Transform(baseTransformed);
            }

            foreach (PathFigure pathFigure in pathGeometry.Figures)
            {
                // A figure is rejected when it has an unsupported segment type, a malformed
                // poly-segment or too few points. Only that figure is flattened, and the other
                // figures keep their exact cubics.
                if (TryExtractCurvePathFigure(pathFigure, TransformPoint, forceClosed, out CurvePathFigureData curveData))
                    results.Add(curveData);
                else
                    results.AddRange(ExtractFlattenedCurvePathFigures(new PathGeometry(new[] { pathFigure }), TransformPoint, forceClosed, fallbackToleranceMm));
            }

            return results;
        }

        /// <summary>
        /// Rebuilds a geometry so it holds only BezierSegment and LineSegment figures, with all
        /// coordinates already transformed. The source fill rule is kept, or EvenOdd is used when
        /// conversion throws. Curved figures become cubics starting at the first segment's start.
        /// Line-only figures become line segments through their points. Every figure is marked
        /// filled.
        /// </summary>
        private static PathGeometry CreateMaterializedCurvePathGeometry(Geometry geometry)
        {
            PathGeometry output = new();
            if (geometry == null || geometry == Geometry.Empty || geometry.Bounds.IsEmpty)
                return output;

            try { output.FillRule = PathGeometry.CreateFromGeometry(geometry).FillRule; }
            catch { output.FillRule = FillRule.EvenOdd; }

            foreach (CurvePathFigureData data in ExtractCurvePathFigures(geometry, null, false, 0.015))
            {
                if (data.HasCurves && data.BezierSegments.Count > 0)
                {
                    PathFigure cubicFigure = new()
                    {
                        StartPoint = data.BezierSegments[0].Start,
                        IsClosed = data.IsClosed,
                        IsFilled = true
                    };
                    foreach (BezierPathSegment segment in data.BezierSegments)
                        cubicFigure.Segments.Add(new BezierSegment(segment.Control1, segment.Control2, segment.End, true));
                    output.Figures.Add(cubicFigure);
                    continue;
                }

                // A figure with fewer than two points would give no segment, so it is skipped.
                if (data.Points.Count < 2)
                    continue;

                PathFigure figure = new()
                {
                    StartPoint = data.Points[0],
                    IsClosed = data.IsClosed,
                    IsFilled = true
                };
                for (int index = 1; index < data.Points.Count; index++)
                    figure.Segments.Add(new LineSegment(data.Points[index], true));
                output.Figures.Add(figure);
            }

            // The point coordinates already include the source geometry's matrix, so the output
            // carries an identity transform.
            output.Transform = Transform.Identity;
            return output;
        }

        /// <summary>
        /// Returns false, leaving data null, when a segment type is not handled, a poly-Bézier
        /// point count is not a multiple of 3, a poly-quadratic count is odd, or the figure has no
        /// segments. It also returns false when fewer than 3 (closed) or 2 (open) points remain
        /// after normalizing. `current` stays in untransformed coordinates, and each point is
        /// transformed only when it is stored.
        /// </summary>
        private static bool TryExtractCurvePathFigure(
            PathFigure figure,
            Func<Point, Point> transform,
            bool forceClosed,
            out CurvePathFigureData data)
        {
            data = null!;
            Point figureStart = figure.StartPoint;
            Point current = figureStart;
            List<Point> linePoints = new() { transform(figureStart) };
            List<BezierPathSegment> cubicSegments = new();
            bool hasCurves = false;

            // Every line is stored twice: as a straight cubic, and in linePoints. linePoints is
            // used only when the figure has no curves. Points within 0.0005 of
            // the previous one are not repeated.
            void AddLine(Point end)
            {
                Point transformedStart = transform(current);
                Point transformedEnd = transform(end);
                cubicSegments.Add(CreateStraightBezierSegment(transformedStart, transformedEnd));
                if (linePoints.Count == 0 || !ArePointsNear(linePoints[^1], transformedEnd, 0.0005))
                    linePoints.Add(transformedEnd);
                current = end;
            }

            // Adding even one cubic sets hasCurves. That switches the whole figure to cubic output
            // and to extrema-based sample points.
            void AddCubic(Point control1, Point control2, Point end)
            {
                cubicSegments.Add(new BezierPathSegment
                {
                    Start = transform(current),
                    Control1 = transform(control1),
                    Control2 = transform(control2),
                    End = transform(end)
                });
                current = end;
                hasCurves = true;
            }

            foreach (PathSegment segmentBase in figure.Segments)
            {
                switch (segmentBase)
                {
                    case LineSegment line:
                        AddLine(line.Point);
                        break;

                    case PolyLineSegment polyLine:
                        foreach (Point pt in polyLine.Points)
                            AddLine(pt);
                        break;

                    case BezierSegment cubic:
                        AddCubic(cubic.Point1, cubic.Point2, cubic.Point3);
                        break;

                    case PolyBezierSegment polyBezier:
                        // Points must come in triples (control1, control2, end). Any other count
                        // rejects the figure, so the caller flattens it.
                        if (polyBezier.Points.Count % 3 != 0)
                            return false;
                        for (int index = 0; index < polyBezier.Points.Count; index += 3)
                            AddCubic(polyBezier.Points[index], polyBezier.Points[index + 1], polyBezier.Points[index + 2]);
                        break;

                    case QuadraticBezierSegment quadratic:
                    {
                        // Quadratic-to-cubic degree elevation: C1 = P0 + 2/3(Q − P0) and C2 = P2 +
                        // 2/3(Q − P2). For example, P0 (0,0), Q (3,3), P2 (6,0) give C1 (2,2) and
                        // C2 (4,2). This is done in untransformed coordinates, which is why
                        // `current` is kept raw.
                        Point control1 = new(
                            current.X + (quadratic.Point1.X - current.X) * 2.0 / 3.0,
                            current.Y + (quadratic.Point1.Y - current.Y) * 2.0 / 3.0);
                        Point control2 = new(
                            quadratic.Point2.X + (quadratic.Point1.X - quadratic.Point2.X) * 2.0 / 3.0,
                            quadratic.Point2.Y + (quadratic.Point1.Y - quadratic.Point2.Y) * 2.0 / 3.0);
                        AddCubic(control1, control2, quadratic.Point2);
                        break;
                    }

                    case PolyQuadraticBezierSegment polyQuadratic:
                        // Points come in (control, end) pairs, so an odd count rejects the figure.
                        if (polyQuadratic.Points.Count % 2 != 0)
                            return false;
                        for (int index = 0; index < polyQuadratic.Points.Count; index += 2)
                        {
                            Point quadControl = polyQuadratic.Points[index];
                            Point quadEnd = polyQuadratic.Points[index + 1];
                            Point control1 = new(
                                current.X + (quadControl.X - current.X) * 2.0 / 3.0,
                                current.Y + (quadControl.Y - current.Y) * 2.0 / 3.0);
                            Point control2 = new(
                                quadEnd.X + (quadControl.X - quadEnd.X) * 2.0 / 3.0,
                                quadEnd.Y + (quadControl.Y - quadEnd.Y) * 2.0 / 3.0);
                            AddCubic(control1, control2, quadEnd);
                        }
                        break;

                    case ArcSegment arc:
                    {
                        // An empty result means a zero radius or coinciding endpoints. The arc is
                        // then kept as a straight line to its end point.
                        var arcPieces = ConvertArcToCubicSegments(current, arc);
                        if (arcPieces.Count == 0)
                        {
                            AddLine(arc.Point);
                            break;
                        }
                        foreach (var (control1, control2, end) in arcPieces)
                            AddCubic(control1, control2, end);
                        break;
                    }

                    default:
                        return false;
                }
            }

            // Closed figures get an explicit closing line when the last transformed point is more
            // than 0.0005 from the start. The closing edge then appears in both the cubic list and
            // the line points.
            bool isClosed = forceClosed || figure.IsClosed;
            if (isClosed && !ArePointsNear(transform(current), transform(figureStart), 0.0005))
                AddLine(figureStart);

            if (cubicSegments.Count == 0)
                return false;

            // Curved figures are sampled at segment ends and axis extrema. Line-only figures use
            // the deduplicated line points.
            var representativePoints = hasCurves
                ? BuildBezierRepresentativePoints(cubicSegments, isClosed)
                : linePoints;
            representativePoints = NormalizePathPoints(representativePoints, isClosed);
            if (representativePoints.Count < (isClosed ? 3 : 2))
                return false;

            data = new CurvePathFigureData
            {
                IsClosed = isClosed,
                HasCurves = hasCurves,
                Points = representativePoints,
                BezierSegments = hasCurves ? cubicSegments : new List<BezierPathSegment>()
            };
            return true;
        }

        /// <summary>
        /// Flattens to line points with an absolute tolerance clamped to 0.002–0.1. For example,
        /// 0.5 becomes 0.1 and 0.001 becomes 0.002. Only LineSegment and PolyLineSegment entries
        /// are read. If anything throws, the figures collected so far are returned, which may be
        /// none.
        /// </summary>
        private static List<CurvePathFigureData> ExtractFlattenedCurvePathFigures(
            Geometry geometry,
            Func<Point, Point> transform,
            bool forceClosed,
            double toleranceMm)
        {
            var data = new List<CurvePathFigureData>();

            try
            {
                double clampedToleranceMm = Math.Clamp(toleranceMm, 0.002, 0.1);
                var pathGeometry = geometry.GetFlattenedPathGeometry(clampedToleranceMm, ToleranceType.Absolute);
                // The flattened geometry can carry its own Transform, which is applied after the
                // caller's transform just as in the exact path.
                Matrix geometryMatrix = pathGeometry.Transform?.Value ?? Matrix.Identity;

                Point TransformPoint(Point point)
                {
                    Point baseTransformed = transform(point);
                    return geometryMatrix.IsIdentity ? baseTransformed : geometryMatrix.Transform(baseTransformed);
                }

                foreach (var fig in pathGeometry.Figures)
                {
                    var pts = new List<Point>();
                    pts.Add(TransformPoint(fig.StartPoint));

                    foreach (var seg in fig.Segments)
                    {
                        if (seg is LineSegment ls)
                        {
                            pts.Add(TransformPoint(ls.Point));
                        }
                        else if (seg is PolyLineSegment pls)
                        {
                            foreach (var p in pls.Points)
                                pts.Add(TransformPoint(p));
                        }
                    }

                    bool isClosed = forceClosed || fig.IsClosed;
                    pts = NormalizePathPoints(pts, isClosed);
                    // Figures are kept only with at least 3 points when closed and 2 when open,
                    // after NormalizePathPoints.
                    if (pts.Count >= (isClosed ? 3 : 2))
                    {
                        data.Add(new CurvePathFigureData
                        {
                            IsClosed = isClosed,
                            HasCurves = false,
                            Points = pts
                        });
                    }
                }
            }
            catch
            {
            }

            return data;
        }

        /// <summary>
        /// Emits the first start point, then for each cubic the points at interior parameters where
        /// dx/dt or dy/dt is zero, then the segment end. Points within 1e-7 of the previous one are
        /// dropped. For (0,0),(0,1),(1,1),(1,0), only y has an interior root, at t = 0.5, giving
        /// (0,0), (0.5,0.75), (1,0).
        /// </summary>
        private static List<Point> BuildBezierRepresentativePoints(IReadOnlyList<BezierPathSegment> segments, bool isClosed)
        {
            List<Point> points = new();
            if (segments.Count == 0) return points;

            points.Add(segments[0].Start);
            foreach (BezierPathSegment segment in segments)
            {
                // The SortedSet keeps parameters ascending, so points follow the curve, and it
                // merges a root shared by the x and y axes.
                SortedSet<double> rootSet = new();
                AddCubicDerivativeRoots(segment.Start.X, segment.Control1.X, segment.Control2.X, segment.End.X, rootSet);
                AddCubicDerivativeRoots(segment.Start.Y, segment.Control1.Y, segment.Control2.Y, segment.End.Y, rootSet);

                foreach (double t in rootSet)
                {
                    Point candidate = EvaluateCubicBezier(segment.Start, segment.Control1, segment.Control2, segment.End, t);
                    if (!ArePointsNear(points[^1], candidate, 0.0000001))
                        points.Add(candidate);
                }

                if (!ArePointsNear(points[^1], segment.End, 0.0000001))
                    points.Add(segment.End);
            }

            // For closed figures, a last point that repeats the first is removed so the closing
            // edge is implied.
            if (isClosed && points.Count > 2 && ArePointsNear(points[0], points[^1], 0.0000001))
                points.RemoveAt(points.Count - 1);

            return points;
        }

        /// <summary>
        /// Writes one coordinate of the cubic as a·t³ + b·t² + c·t + p0, so its derivative is 3a·t²
        /// + 2b·t + c. Only roots strictly between 0 and 1 are added, because the endpoints are
        /// emitted separately. For p = 0,1,1,0, a is 0, so the linear branch gives −3/−6 = 0.5.
        /// </summary>
        private static void AddCubicDerivativeRoots(double p0, double p1, double p2, double p3, ISet<double> target)
        {
            double a = -p0 + 3.0 * p1 - 3.0 * p2 + p3;
            double b = 3.0 * p0 - 6.0 * p1 + 3.0 * p2;
            double c = -3.0 * p0 + 3.0 * p1;

            double derivativeA = 3.0 * a;
            double derivativeB = 2.0 * b;
            double derivativeC = c;

            // When the quadratic coefficient is effectively zero, the derivative is linear. If
            // both leading coefficients vanish, the coordinate is linear in t and has no extremum.
            if (Math.Abs(derivativeA) <= 1e-12)
            {
                if (Math.Abs(derivativeB) <= 1e-12) return;
                double linearRoot = -derivativeC / derivativeB;
                if (linearRoot > 0.0 && linearRoot < 1.0) target.Add(linearRoot);
                return;
            }

            double discriminant = derivativeB * derivativeB - 4.0 * derivativeA * derivativeC;
            // A negative discriminant means the derivative never reaches zero, so the coordinate
            // is monotonic on the segment.
            if (discriminant < 0.0) return;

            double sqrtDisc = Math.Sqrt(Math.Max(0.0, discriminant));
            double denominatorValue = 2.0 * derivativeA;
            double rootA = (-derivativeB + sqrtDisc) / denominatorValue;
            double rootB = (-derivativeB - sqrtDisc) / denominatorValue;

            if (rootA > 0.0 && rootA < 1.0) target.Add(rootA);
            if (rootB > 0.0 && rootB < 1.0) target.Add(rootB);
        }

        /// <summary>
        /// Curved figures become a Polyline item with the cubic segments applied. Line-only figures
        /// become a closed or open polyline from their absolute points. Any exception during
        /// creation yields null, so callers must handle a missing item.
        /// </summary>
        private static WorkspaceItem? CreateWorkspaceItemFromCurveFigure(CurvePathFigureData figure)
        {
            try
            {
                if (figure.HasCurves && figure.BezierSegments.Count > 0)
                {
                    var curvedItem = new WorkspaceItem
                    {
                        Kind = WorkspaceItemKind.Polyline,
                        IsClosedPolyline = figure.IsClosed,
                        StrokeThickness = DefaultWorkspaceStrokeThickness
                    };
                    ApplyBezierSegmentsToPolylineItem(curvedItem, figure.BezierSegments, figure.IsClosed, 16);
                    return curvedItem;
                }

                return figure.IsClosed
                    ? WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(figure.Points)
                    : CreateOpenPolylineFromAbsolutePoints(figure.Points);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Controls sit at 1/3 and 2/3 of the chord, so the cubic traces the straight line. For
        /// example, (0,0)→(3,6) gives controls (1,2) and (2,4).
        /// </summary>
        private static BezierPathSegment CreateStraightBezierSegment(Point start, Point end)
        {
            return new BezierPathSegment
            {
                Start = start,
                Control1 = new Point(start.X + (end.X - start.X) / 3.0, start.Y + (end.Y - start.Y) / 3.0),
                Control2 = new Point(start.X + (end.X - start.X) * 2.0 / 3.0, start.Y + (end.Y - start.Y) * 2.0 / 3.0),
                End = end
            };
        }

        /// <summary>
        /// Approximates an ellipse with eight 45° cubics, starting at angle 0. Each control point
        /// is offset along the tangent by 4/3·tan(π/16) ≈ 0.2652 of the tangent vector.
        /// </summary>
        private static List<BezierPathSegment> CreateEllipseBezierSegments(double centerX, double centerY, double radiusX, double radiusY)
        {
            Point Map(double angle) => new(centerX + radiusX * Math.Cos(angle), centerY + radiusY * Math.Sin(angle));
            Vector Tangent(double angle) => new(-radiusX * Math.Sin(angle), radiusY * Math.Cos(angle));

            // Map and Tangent capture radiusX and radiusY as variables, so they see these absolute
            // values when called. A radius of 1e-6 or less returns an empty list.
            radiusX = Math.Abs(radiusX);
            radiusY = Math.Abs(radiusY);
            if (radiusX <= 1e-6 || radiusY <= 1e-6)
                return new List<BezierPathSegment>();

            const double arcStep = Math.PI / 4.0;
            double handle = 4.0 / 3.0 * Math.Tan(arcStep / 4.0);
            List<BezierPathSegment> result = new(8);
            for (int step = 0; step < 8; step++)
            {
                double startAngle = step * arcStep;
                double endAngle = (step + 1) * arcStep;
                Point start = Map(startAngle);
                // The last segment ends at Map(0) exactly, so the ellipse closes without rounding
                // drift from 2π.
                Point end = step == 7 ? Map(0.0) : Map(endAngle);
                Vector startTangent = Tangent(startAngle);
                Vector endTangent = Tangent(endAngle);
                result.Add(new BezierPathSegment
                {
                    Start = start,
                    Control1 = start + startTangent * handle,
                    Control2 = end - endTangent * handle,
                    End = end
                });
            }

            return result;
        }

        /// <summary>
        /// Converts an ArcSegment starting at `start` into cubic pieces of at most 90°. Each piece
        /// is returned as (control1, control2, end), and its start is the previous end. An empty
        /// list is returned for a zero radius or when start and end coincide within 1e-7.
        /// </summary>
        private static List<(Point Control1, Point Control2, Point End)> ConvertArcToCubicSegments(Point start, ArcSegment arc)
        {
            var segments = new List<(Point, Point, Point)>();
            Point end = arc.Point;
            double rx = Math.Abs(arc.Size.Width);
            double ry = Math.Abs(arc.Size.Height);

            if (rx <= 1e-7 || ry <= 1e-7 || ArePointsNear(start, end, 1e-7))
                return segments;

            // Implementation adapted from the SVG endpoint-parameter to center-parameter algorithm.
            double phi = arc.RotationAngle * Math.PI / 180.0;
            double cosPhi = Math.Cos(phi);
            double sinPhi = Math.Sin(phi);

            // Half the start−end difference, rotated by −phi, places the start point in the
            // ellipse's own axis-aligned frame.
            double dx2 = (start.X - end.X) * 0.5;
            double dy2 = (start.Y - end.Y) * 0.5;

            double x1Prime = cosPhi * dx2 + sinPhi * dy2;
            double y1Prime = -sinPhi * dx2 + cosPhi * dy2;

            // A lambda above 1 means the radii are too small to join the endpoints, so both radii
            // are scaled by √lambda. For example, rx = ry = 1 from (0,0) to (4,0) gives lambda 4,
            // and the radii become 2.
            double lambda = (x1Prime * x1Prime) / (rx * rx) + (y1Prime * y1Prime) / (ry * ry);
            if (lambda > 1.0)
            {
                double scaleFactor = Math.Sqrt(lambda);
                rx *= scaleFactor;
                ry *= scaleFactor;
            }

            double rxSq = rx * rx;
            double rySq = ry * ry;
            double x1PrimeSq = x1Prime * x1Prime;
            double y1PrimeSq = y1Prime * y1Prime;

            double numerator = rxSq * rySq - rxSq * y1PrimeSq - rySq * x1PrimeSq;
            double denominator = rxSq * y1PrimeSq + rySq * x1PrimeSq;
            // After scaling, the numerator can go slightly negative from rounding, so it is
            // floored at 0. The denominator floor avoids dividing by zero.
            numerator = Math.Max(0.0, numerator);
            denominator = Math.Max(1e-12, denominator);

            bool isClockwise = arc.SweepDirection == SweepDirection.Clockwise;
            // Of the two possible centres, the sign selects the one that matches the large-arc and
            // sweep flags.
            double sign = (arc.IsLargeArc == isClockwise ? -1.0 : 1.0);
            double coef = sign * Math.Sqrt(numerator / denominator);

            double cxPrime = coef * (rx * y1Prime / ry);
            double cyPrime = coef * (-(ry * x1Prime) / rx);

            double cx = cosPhi * cxPrime - sinPhi * cyPrime + (start.X + end.X) * 0.5;
            double cy = sinPhi * cxPrime + cosPhi * cyPrime + (start.Y + end.Y) * 0.5;

            Point MapEllipsePoint(double x, double y)
            {
                double rotatedX = cosPhi * rx * x - sinPhi * ry * y;
                double rotatedY = sinPhi * rx * x + cosPhi * ry * y;
                return new Point(cx + rotatedX, cy + rotatedY);
            }

            // u and v point from the centre to the start and end on the unit circle, after the
            // radii are divided out.
            double ux = (x1Prime - cxPrime) / rx;
            double uy = (y1Prime - cyPrime) / ry;
            double vx = (-x1Prime - cxPrime) / rx;
            double vy = (-y1Prime - cyPrime) / ry;

            double theta1 = Math.Atan2(uy, ux);
            // SignedVectorAngle treats the dot product as a cosine. That holds here because u and
            // v have unit length.
            double deltaTheta = SignedVectorAngle(ux, uy, vx, vy);

            // The sweep is forced negative for counter-clockwise arcs and positive for clockwise
            // ones. A delta of −π/2 on a clockwise arc becomes 3π/2.
            if (!isClockwise && deltaTheta > 0.0)
                deltaTheta -= 2.0 * Math.PI;
            else if (isClockwise && deltaTheta < 0.0)
                deltaTheta += 2.0 * Math.PI;

            // Uses one piece per started quarter turn: 3π/2 gives 3 pieces, π gives 2, and 100°
            // gives 2 pieces of 50°.
            int pieceCount = Math.Max(1, (int)Math.Ceiling(Math.Abs(deltaTheta) / (Math.PI / 2.0)));
            double step = deltaTheta / pieceCount;

            for (int pieceIndex = 0; pieceIndex < pieceCount; pieceIndex++)
            {
                double startAngle = theta1 + step * pieceIndex;
                double endAngle = startAngle + step;
                double handle = 4.0 / 3.0 * Math.Tan(step / 4.0);

                double cos1 = Math.Cos(startAngle);
                double sin1 = Math.Sin(startAngle);
                double cos2 = Math.Cos(endAngle);
                double sin2 = Math.Sin(endAngle);

                // Each control point is the unit-circle point moved along its tangent by the
                // handle. It is then scaled by the radii, rotated by phi and shifted to the
                // centre.
                Point control1 = MapEllipsePoint(cos1 - handle * sin1, sin1 + handle * cos1);
                Point control2 = MapEllipsePoint(cos2 + handle * sin2, sin2 - handle * cos2);
                // The last piece ends exactly at arc.Point rather than at a recomputed point, so
                // the arc meets the next segment without drift.
                Point pieceEnd = pieceIndex == pieceCount - 1 ? end : MapEllipsePoint(cos2, sin2);
                segments.Add((control1, control2, pieceEnd));
            }

            return segments;
        }

        /// <summary>
        /// Appends points approximating a cubic by halving it until it is flat. Only piece ends are
        /// appended, so the caller must have added `start` already. Tolerance is clamped to
        /// 0.002–0.2. Splitting stops at depth 18 or when the control polygon is 1e-3 long or less.
        /// An end within 0.0005 of the last point is not added.
        /// </summary>
        private static void AppendAdaptiveCubicCurvePoints(
            List<Point> target,
            Point start,
            Point control1,
            Point control2,
            Point end,
            double toleranceMm,
            int depth = 0)
        {
            double tolerance = Math.Clamp(toleranceMm, 0.002, 0.2);
            const int maximumDepth = 18;
            double chordLength = (end - start).Length;
            double controlPolygonLength =
                (control1 - start).Length +
                (control2 - control1).Length +
                (end - control2).Length;
            double flatness = Math.Max(
                DistancePointToInfiniteLine(control1, start, end),
                DistancePointToInfiniteLine(control2, start, end));
            // A piece is flat when both control points lie within tolerance of the chord's line
            // and the control polygon exceeds the chord by at most twice the tolerance.
            bool controlPointsAreFlat =
                flatness <= tolerance &&
                controlPolygonLength - chordLength <= tolerance * 2.0;
            if (depth >= maximumDepth || controlPointsAreFlat || controlPolygonLength <= 1e-3)
            {
                if (target.Count == 0 || !ArePointsNear(target[^1], end, 0.0005))
                    target.Add(end);
                return;
            }

            // De Casteljau split at t = 0.5, where p0123 is the curve midpoint. The left half is
            // recursed first so the points stay in curve order.
            Point p01 = new((start.X + control1.X) * 0.5, (start.Y + control1.Y) * 0.5);
            Point p12 = new((control1.X + control2.X) * 0.5, (control1.Y + control2.Y) * 0.5);
            Point p23 = new((control2.X + end.X) * 0.5, (control2.Y + end.Y) * 0.5);
            Point p012 = new((p01.X + p12.X) * 0.5, (p01.Y + p12.Y) * 0.5);
            Point p123 = new((p12.X + p23.X) * 0.5, (p12.Y + p23.Y) * 0.5);
            Point p0123 = new((p012.X + p123.X) * 0.5, (p012.Y + p123.Y) * 0.5);

            AppendAdaptiveCubicCurvePoints(target, start, p01, p012, p0123, tolerance, depth + 1);
            AppendAdaptiveCubicCurvePoints(target, p0123, p123, p23, end, tolerance, depth + 1);
        }


        /// <summary>
        /// Counts chord steps so that each step's sagitta r(1 − cos(θ/2)) stays within the
        /// tolerance, which is clamped to 0.002–0.1. That gives a maximum step of 2·acos(1 − s/r).
        /// For r = 10 and s = 0.1 the step is about 0.2831 rad, so a full circle needs ⌈22.2⌉ = 23
        /// steps. The result lies in 2–4096, and degenerate input gives 2.
        /// </summary>
        private static int CalculateCurveArcSubdivisionCount(
            double radiusMm,
            double sweepRadians,
            double toleranceMm)
        {
            double absoluteRadius = Math.Abs(radiusMm);
            double absoluteSweep = Math.Abs(sweepRadians);
            double allowedSagitta = Math.Clamp(toleranceMm, 0.002, 0.1);
            if (absoluteRadius <= 1e-6 || absoluteSweep <= 1e-6)
                return 2;

            double maxStepRadians = 2.0 * Math.Acos(
                Math.Clamp(1.0 - allowedSagitta / absoluteRadius, -1.0, 1.0));
            if (!double.IsFinite(maxStepRadians) || maxStepRadians <= 1e-6)
                return 2;

            return Math.Clamp(
                (int)Math.Ceiling(absoluteSweep / maxStepRadians),
                2,
                4096);
        }

        /// <summary>
        /// Returns the angle from u to v in [−π, π], with the sign taken from the 2D cross product.
        /// The dot clamp keeps rounding inside the domain of Acos.
        /// </summary>
        private static double SignedVectorAngle(double ux, double uy, double vx, double vy)
        {
            double dot = Math.Clamp(ux * vx + uy * vy, -1.0, 1.0);
            double angle = Math.Acos(dot);
            double cross = ux * vy - uy * vx;
            return cross < 0.0 ? -angle : angle;
        }
    }
}
