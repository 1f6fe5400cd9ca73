/*
 * Turns workspace items into three kinds of output: SVG text in millimetre units, a PNG bitmap and
 * a printed page. It also handles defaults, clamping, validation, layout, a summary and a canvas
 * preview for a fill-interval laser test. SVG export picks one element per item kind, formats
 * every number through SvgNum and attaches a rotate/mirror transform around the item's rotation
 * center. PNG export and printing share BuildWorkspaceDrawingVisual, which paints a white page,
 * maps the padded bounds to the origin at a given scale and draws each item in its layer color or
 * in black. The fill-interval summary and preview both call CalculateFillIntervalTestLayout, so
 * the footprint they report and the grid they draw come from the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfImage = System.Windows.Controls.Image;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfPath = System.Windows.Shapes.Path;
using Forms = System.Windows.Forms;
using CvSize = OpenCvSharp.Size;
using CvPoint = OpenCvSharp.Point;
using CvRect = OpenCvSharp.Rect;
using NumericsVector2 = System.Numerics.Vector2;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// The root element states width and height in mm and uses the same numbers for the
        /// viewBox, so one user unit is one millimetre. The caller chooses which items are
        /// exported; this method does no visibility or construction-geometry filtering.
        /// </summary>
        private string BuildWorkspaceSvg(IReadOnlyList<WorkspaceItem> exportItems)
        {
            Rect bounds = GetWorkspaceItemsBounds(exportItems);
            // Pads the bounds by 5 units on each side. For example, bounds X=10, Y=20, W=100, H=50
            // give the viewBox "5 15 110 60" and a size of 110mm × 60mm.
            double padding = 5;
            double x = bounds.X - padding;
            double y = bounds.Y - padding;
            double width = bounds.Width + padding * 2;
            double height = bounds.Height + padding * 2;

            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{SvgNum(width)}mm\" height=\"{SvgNum(height)}mm\" viewBox=\"{SvgNum(x)} {SvgNum(y)} {SvgNum(width)} {SvgNum(height)}\">");
            // This rectangle spans exactly the padded viewBox, has no fill and has no stroke
            // attribute.
            builder.AppendLine($"  <rect x=\"{SvgNum(x)}\" y=\"{SvgNum(y)}\" width=\"{SvgNum(width)}\" height=\"{SvgNum(height)}\" fill=\"none\"/>");

            foreach (WorkspaceItem item in exportItems)
            {
                string color = ColorToSvgHex(GetLayerColorForItem(item));
                // Stroke width has a floor of 0.1, so a zero or negative thickness still exports a
                // visible line.
                string stroke = $"stroke=\"{color}\" stroke-width=\"{SvgNum(Math.Max(0.1, item.StrokeThickness))}\"";
                // Only text gets a fill in the layer color; every geometric shape is exported as
                // an outline.
                string fill = item.Kind == WorkspaceItemKind.Text ? $"fill=\"{color}\"" : "fill=\"none\"";
                string transform = BuildSvgTransform(item);
                // When there is no rotation and no mirroring, the transform attribute is left out
                // entirely rather than written empty.
                string transformAttribute = string.IsNullOrWhiteSpace(transform) ? string.Empty : $" transform=\"{transform}\"";

                switch (item.Kind)
                {
                    case WorkspaceItemKind.Rectangle:
                        // A rectangle with per-corner treatments is written as a closed polygon
                        // built from its absolute tool path. If that path has fewer than three
                        // points, nothing is written for the item.
                        if (HasIndividualShapeCornerTreatments(item))
                        {
                            List<Point> toolPath = BuildAbsoluteRectangleGeometryToolPath(item);

                            if (toolPath.Count >= 3)
                            {
                                string rectanglePathData = "M " + string.Join(" L ", toolPath.Select(point => SvgNum(point.X) + " " + SvgNum(point.Y))) + " Z";
                                builder.AppendLine($"  <path d=\"{rectanglePathData}\" {stroke} fill=\"none\"{transformAttribute}/>");
                            }
                        }
                        else
                        {
                            // The radius is clamped to ±half the shorter side, and a negative
                            // value selects concave corners. For example, a 40×20 rectangle with
                            // radius 15 is clamped to 10, and radius -15 becomes -10.
                            double cornerRadius = Math.Clamp(item.RectangleCornerRadius, -Math.Min(item.Width, item.Height) * 0.5, Math.Min(item.Width, item.Height) * 0.5);

                            // The chamfer flag is checked before the sign, and the absolute value
                            // is used, so a negative radius with the chamfer flag still produces a
                            // chamfer. Radii within ±0.001 skip this branch.
                            if (item.IsRectangleCornerChamfered && Math.Abs(cornerRadius) > 0.001)
                            {
                                string chamferPathData = BuildChamferedRectangleSvgPath(item.X, item.Y, item.Width, item.Height, Math.Abs(cornerRadius));
                                builder.AppendLine($"  <path d=\"{chamferPathData}\" {stroke} fill=\"none\"{transformAttribute}/>");
                            }
                            else if (cornerRadius < -0.001)
                            {
                                // Only a radius below -0.001 reaches this branch. The path
                                // receives the magnitude, and the concave bites are drawn as
                                // polylines rather than as SVG arc commands.
                                string concavePathData = BuildConcaveRectangleSvgPath(item.X, item.Y, item.Width, item.Height, Math.Abs(cornerRadius));
                                builder.AppendLine($"  <path d=\"{concavePathData}\" {stroke} fill=\"none\"{transformAttribute}/>");
                            }
                            else
                            {
                                // rx and ry are floored at 0, so a radius between -0.001 and 0
                                // still gives square corners.
                                builder.AppendLine($"  <rect x=\"{SvgNum(item.X)}\" y=\"{SvgNum(item.Y)}\" width=\"{SvgNum(item.Width)}\" height=\"{SvgNum(item.Height)}\" rx=\"{SvgNum(Math.Max(0, cornerRadius))}\" ry=\"{SvgNum(Math.Max(0, cornerRadius))}\" {stroke} fill=\"none\"{transformAttribute}/>");
                            }
                        }

                        break;

                    case WorkspaceItemKind.Ellipse:
                    case WorkspaceItemKind.Circle:
                        // Circles share the ellipse output, with Width and Height used as
                        // diameters. A circle whose width and height differ is therefore exported
                        // as an ellipse with unequal radii.
                        builder.AppendLine($"  <ellipse cx=\"{SvgNum(item.X + item.Width / 2)}\" cy=\"{SvgNum(item.Y + item.Height / 2)}\" rx=\"{SvgNum(item.Width / 2)}\" ry=\"{SvgNum(item.Height / 2)}\" {stroke} fill=\"none\"{transformAttribute}/>");
                        break;

                    case WorkspaceItemKind.Line:
                        // A line runs from (X, Y) to (X+Width, Y+Height). Negative extents give
                        // lines that run left or up.
                        builder.AppendLine($"  <line x1=\"{SvgNum(item.X)}\" y1=\"{SvgNum(item.Y)}\" x2=\"{SvgNum(item.X + item.Width)}\" y2=\"{SvgNum(item.Y + item.Height)}\" {stroke}{transformAttribute}/>");
                        break;

                    case WorkspaceItemKind.Polyline:
                        // Only closed, corner-editable polylines with at least one corner
                        // treatment take this path. 0.015 is passed as the second argument of the
                        // point builder.
                        if (item.IsClosedPolyline && IsCornerEditableClosedPolyline(item) && HasAnyShapeCornerTreatment(item))
                        {
                            List<Point> polylineToolPath = BuildCornerTreatedPolylineAbsolutePoints(item, 0.015);

                            if (polylineToolPath.Count >= 3)
                            {
                                string polylinePathData = "M " + string.Join(" L ", polylineToolPath.Select(point => SvgNum(point.X) + " " + SvgNum(point.Y))) + " Z";
                                builder.AppendLine($"  <path d=\"{polylinePathData}\" {stroke} fill=\"none\"{transformAttribute}/>");
                            }
                        }
                        else
                        {
                            // Polyline points are relative to the item origin and are shifted by X
                            // and Y here. A comma joins x and y within a pair, and a space
                            // separates the pairs.
                            string points = string.Join(" ", item.PolylinePoints.Select(p => SvgNum(item.X + p.X) + "," + SvgNum(item.Y + p.Y)));
                            // A closed polyline becomes a polygon, so the closing edge is implied
                            // and the first point is not repeated.
                            string tag = item.IsClosedPolyline ? "polygon" : "polyline";
                            builder.AppendLine($"  <{tag} points=\"{points}\" {stroke} fill=\"none\"{transformAttribute}/>");
                        }

                        break;

                    case WorkspaceItemKind.Text:
                        // HTML encoding escapes characters such as <, & and quotes so the text
                        // cannot break the XML. Null text produces an empty element.
                        string text = WebUtility.HtmlEncode(item.Text ?? string.Empty);
                        // A blank family name falls back to a fixed default family, which is
                        // encoded in the same way.
                        string fontFamily = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(item.FontFamilyName) ? "Segoe UI" : item.FontFamilyName);
                        string bold = item.IsFontBold ? " font-weight=\"700\"" : string.Empty;
                        string italic = item.IsFontItalic ? " font-style=\"italic\"" : string.Empty;
                        // SVG text y is the baseline, while the item position is treated as the
                        // top. The baseline is therefore placed one font size below Y, and both
                        // the offset and the size have a floor of 1.
                        builder.AppendLine($"  <text x=\"{SvgNum(item.X)}\" y=\"{SvgNum(item.Y + Math.Max(1, item.FontSize))}\" font-family=\"{fontFamily}\" font-size=\"{SvgNum(Math.Max(1, item.FontSize))}\" {fill}{bold}{italic}{transformAttribute}>{text}</text>");
                        break;

                    case WorkspaceItemKind.Image:
                        // Image content is not embedded. Only its frame is exported, as a dashed
                        // outline.
                        builder.AppendLine($"  <rect x=\"{SvgNum(item.X)}\" y=\"{SvgNum(item.Y)}\" width=\"{SvgNum(item.Width)}\" height=\"{SvgNum(item.Height)}\" {stroke} stroke-dasharray=\"2 2\" fill=\"none\"{transformAttribute}/>");
                        break;
                }
            }

            builder.AppendLine("</svg>");
            return builder.ToString();
        }

        /// <summary>
        /// The decimal-places preference is clamped to 0..6. Each '#' drops trailing zeros: with 3
        /// decimals, 1.23456 becomes "1.235" and 4.0 becomes "4". Invariant culture keeps '.' as
        /// the decimal separator under any UI locale, which the SVG syntax requires.
        /// </summary>
        private string SvgNum(double value)
        {
            int decimals = Math.Clamp(_uiPreferences.ExportCoordinateDecimals, 0, 6);
            string format = decimals == 0 ? "0" : "0." + new string('#', decimals);
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds an octagon whose corner cuts have legs equal to chamfer. The chamfer is clamped
        /// to half the shorter side so opposite cuts cannot cross.
        /// </summary>
        private string BuildChamferedRectangleSvgPath(double x, double y, double width, double height, double chamfer)
        {
            chamfer = Math.Clamp(chamfer, 0.0, Math.Min(width, height) * 0.5);
            double right = x + width;
            double bottom = y + height;
            Point[] points =
            [
                new Point(x + chamfer, y),
                new Point(right - chamfer, y),
                new Point(right, y + chamfer),
                new Point(right, bottom - chamfer),
                new Point(right - chamfer, bottom),
                new Point(x + chamfer, bottom),
                new Point(x, bottom - chamfer),
                new Point(x, y + chamfer)
            ];
            // The path starts on the top edge just past the top-left cut. It runs right, down,
            // left and up in screen coordinates, with y growing downward.
            StringBuilder builder = new StringBuilder("M " + SvgNum(points[0].X) + " " + SvgNum(points[0].Y));

            for (int i = 1; i < points.Length; i++)
            {
                builder.Append($" L {SvgNum(points[i].X)} {SvgNum(points[i].Y)}");
            }

            builder.Append(" Z");
            return builder.ToString();
        }

        private string BuildConcaveRectangleSvgPath(double x, double y, double width, double height, double radius)
        {
            // Each corner is replaced by a quarter-circle bite centred on the corner itself. The
            // radius is clamped so that the bites on one side never overlap.
            radius = Math.Clamp(radius, 0.0, Math.Min(width, height) * 0.5);
            double right = x + width;
            double bottom = y + height;
            List<Point> points =
            [
                new Point(x + radius, y),
                new Point(right - radius, y)
            ];
            // The arc is centred on the top-right corner and swept from 180° to 90°. At 180° the
            // point is (right-r, y), which matches the previous point. At 90° it is (right, y+r),
            // because positive sine moves down on screen.
            AddConcaveSvgArcPoints(points, right, y, radius, 180, 90, 10);
            // Straight-edge endpoints are added only when they differ from the arc end. They
            // coincide when the radius equals half the side, so no duplicate point is added then.
            AddSvgPointIfDifferent(points, new Point(right, bottom - radius));
            // Bottom-right corner: -90° gives (right, bottom-r) and -180° gives (right-r, bottom).
            AddConcaveSvgArcPoints(points, right, bottom, radius, -90, -180, 10);
            AddSvgPointIfDifferent(points, new Point(x + radius, bottom));
            // Bottom-left corner: 0° gives (x+r, bottom) and -90° gives (x, bottom-r).
            AddConcaveSvgArcPoints(points, x, bottom, radius, 0, -90, 10);
            AddSvgPointIfDifferent(points, new Point(x, y + radius));
            // Top-left corner: the sweep from 90° back to 0° ends at (x+r, y), the starting point.
            // That last point is only compared with the previous point, not with the start, and Z
            // closes the figure.
            AddConcaveSvgArcPoints(points, x, y, radius, 90, 0, 10);

            StringBuilder builder = new StringBuilder("M " + SvgNum(points[0].X) + " " + SvgNum(points[0].Y));

            for (int i = 1; i < points.Count; i++)
            {
                builder.Append($" L {SvgNum(points[i].X)} {SvgNum(points[i].Y)}");
            }

            builder.Append(" Z");
            return builder.ToString();
        }

        /// <summary>
        /// Splits the sweep into at least three equal steps. The loop starts at index 1, so the
        /// start angle itself is never added and the caller must already have a point there. With
        /// 10 segments over 90°, a point is added every 9°, ending exactly at endDegrees.
        /// </summary>
        private static void AddConcaveSvgArcPoints(List<Point> points, double centerX, double centerY, double radius, double startDegrees, double endDegrees, int segments)
        {
            int count = Math.Max(3, segments);

            for (int index = 1; index <= count; index++)
            {
                double t = (double)index / count;
                double angle = (startDegrees + (endDegrees - startDegrees) * t) * Math.PI / 180.0;
                AddSvgPointIfDifferent(points, new Point(centerX + Math.Cos(angle) * radius, centerY + Math.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Drops a point only when it lies within 0.001 of the last point on both axes. Earlier
        /// points are not checked.
        /// </summary>
        private static void AddSvgPointIfDifferent(List<Point> points, Point point)
        {
            if (points.Count > 0)
            {
                Point last = points[points.Count - 1];

                if (Math.Abs(last.X - point.X) < 0.001 && Math.Abs(last.Y - point.Y) < 0.001)
                {
                    return;
                }
            }

            points.Add(point);
        }

        private static string ColorToSvgHex(Color color)
        {
            // Writes #RRGGBB in uppercase hex and drops alpha. For example, R=255, G=128, B=0
            // gives "#FF8000".
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Rotation and mirroring both pivot on GetItemRotationCenter. SVG applies the rightmost
        /// transform to the shape first, so the mirror is applied before the rotation, which is the
        /// same order DrawWorkspaceItem gets by pushing the rotation first.
        /// </summary>
        private string BuildSvgTransform(WorkspaceItem item)
        {
            List<string> parts = new List<string>();
            Point center = GetItemRotationCenter(item);
            double centerX = center.X;
            double centerY = center.Y;

            // Rotations within ±0.001° are left out, so an unrotated, unmirrored item yields an
            // empty string.
            if (Math.Abs(item.RotationDegrees) > 0.001)
            {
                parts.Add($"rotate({SvgNum(item.RotationDegrees)} {SvgNum(centerX)} {SvgNum(centerY)})");
            }

            if (item.IsMirroredHorizontal || item.IsMirroredVertical)
            {
                double scaleX = item.IsMirroredHorizontal ? -1 : 1;
                double scaleY = item.IsMirroredVertical ? -1 : 1;
                // Mirroring about the center is done by moving the center to the origin, flipping
                // the sign of the axis and moving back.
                parts.Add($"translate({SvgNum(centerX)} {SvgNum(centerY)}) scale({SvgNum(scaleX)} {SvgNum(scaleY)}) translate({SvgNum(-centerX)} {SvgNum(-centerY)})");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Output is fixed at 4 pixels per unit with 96 DPI metadata and 5 units of padding. For
        /// example, bounds of 100×50 produce a (110·4)×(60·4) = 440×240 bitmap.
        /// </summary>
        private void ExportWorkspacePreviewPng(string path, bool keepLayerColors, IReadOnlyList<WorkspaceItem> exportItems)
        {
            Rect bounds = GetWorkspaceItemsBounds(exportItems);
            double padding = 5;
            double scale = 4;
            DrawingVisual visual = BuildWorkspaceDrawingVisual(bounds, padding, keepLayerColors, scale, exportItems);

            // Rounding up keeps partial pixels, and the floor of 1 gives empty or degenerate
            // bounds a valid bitmap size.
            int pixelWidth = Math.Max(1, (int)Math.Ceiling((bounds.Width + padding * 2) * scale));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling((bounds.Height + padding * 2) * scale));
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(visual);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));

            // File.Create replaces any existing file at the path.
            using (FileStream stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        private void PrintWorkspace(bool keepLayerColors)
        {
            // Nothing is printed unless at least one visible, non-construction item exists.
            // Otherwise an information message explains that construction geometry is excluded.
            if (!_workspaceItems.Any(item => IsItemVisible(item) && !item.IsConstructionGeometry))
            {
                Localization.LocalizedMessageBox.Show("Non ci sono geometrie normali da stampare. Le geometrie di costruzione non vengono incluse nell'output.", "Stampa", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PrintDialog dialog = new PrintDialog();

            // Closing or cancelling the dialog returns without printing or updating the status.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Uses the parameterless bounds overload, unlike the exports, which measure only the
            // items they are given.
            Rect bounds = GetWorkspaceItemsBounds();
            double padding = 10;
            // Each axis fit divides the printable area by the padded size. Max(1, …) guards
            // against division by zero, and the smaller factor keeps the aspect ratio. For
            // example, a 768×1056 area and bounds of 200×100 with padding 10 give min(768/220,
            // 1056/120) ≈ 3.49.
            double fitScaleX = dialog.PrintableAreaWidth / Math.Max(1, bounds.Width + padding * 2);
            double fitScaleY = dialog.PrintableAreaHeight / Math.Max(1, bounds.Height + padding * 2);
            // The scale has a floor of 0.1, so huge drawings are not shrunk below one tenth even
            // if they then overflow the page.
            double scale = Math.Max(0.1, Math.Min(fitScaleX, fitScaleY));

            DrawingVisual visual = BuildWorkspaceDrawingVisual(bounds, padding, keepLayerColors, scale);
            // The print job name differs between color and black-only output.
            dialog.PrintVisual(visual, keepLayerColors ? "Vectorforge - stampa colori" : "Vectorforge - stampa solo nero");
            UpdateStatus(keepLayerColors ? "Stampa colori inviata." : "Stampa solo nero inviata.");
        }

        /// <summary>
        /// Used by printing: takes the workspace items that are visible and not construction
        /// geometry, then defers to the list overload.
        /// </summary>
        private DrawingVisual BuildWorkspaceDrawingVisual(Rect bounds, double padding, bool keepLayerColors, double scale)
        {
            List<WorkspaceItem> items = _workspaceItems
                .Where(item => IsItemVisible(item) && !item.IsConstructionGeometry)
                .ToList();

            return BuildWorkspaceDrawingVisual(bounds, padding, keepLayerColors, scale, items);
        }

        /// <summary>
        /// Paints a white rectangle over the whole output, then draws every item inside a
        /// scale-then-translate transform pair. Transforms pushed later apply to coordinates first,
        /// so each point is shifted by padding minus the bounds origin and then scaled. For
        /// example, with bounds X=10, padding 5 and scale 4, an item at x=10 lands at (10-10+5)·4 =
        /// 20.
        /// </summary>
        private DrawingVisual BuildWorkspaceDrawingVisual(Rect bounds, double padding, bool keepLayerColors, double scale, IReadOnlyList<WorkspaceItem> items)
        {
            DrawingVisual visual = new DrawingVisual();

            using (DrawingContext dc = visual.RenderOpen())
            {
                double outputWidth = (bounds.Width + padding * 2) * scale;
                double outputHeight = (bounds.Height + padding * 2) * scale;
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, outputWidth, outputHeight));

                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.PushTransform(new TranslateTransform(-bounds.X + padding, -bounds.Y + padding));

                foreach (WorkspaceItem item in items)
                {
                    // Black-only output ignores layer colors completely, including for text.
                    Color color = keepLayerColors ? GetLayerColorForItem(item) : Colors.Black;
                    DrawWorkspaceItem(dc, item, color);
                }

                // These two pops match the scale and translate pushed above, leaving the context
                // balanced before it is closed.
                dc.Pop();
                dc.Pop();
            }

            return visual;
        }

        private void DrawWorkspaceItem(DrawingContext dc, WorkspaceItem item, Color color)
        {
            // Uses the same 0.1 stroke floor as the SVG export, so the preview, PNG and print line
            // weights agree with the vector output.
            Pen pen = new Pen(new SolidColorBrush(color), Math.Max(0.1, item.StrokeThickness));
            Brush brush = new SolidColorBrush(color);
            Point rotationCenter = GetItemRotationCenter(item);

            // Pushed even at 0° and without mirror, so the two Pops at the end always have matching pushes.
            dc.PushTransform(new RotateTransform(item.RotationDegrees, rotationCenter.X, rotationCenter.Y));
            dc.PushTransform(new ScaleTransform(item.IsMirroredHorizontal ? -1 : 1, item.IsMirroredVertical ? -1 : 1, rotationCenter.X, rotationCenter.Y));

            switch (item.Kind)
            {
                case WorkspaceItemKind.Rectangle:
                    // Custom rectangle geometry is built in local coordinates. It is placed by
                    // translating to the item origin minus the left and top joint margins, then
                    // popped so the next item is unaffected.
                    if (RectangleHasCustomGeometry(item))
                    {
                        JointVisualMargins jointMargins = GetJointVisualMargins(item);
                        dc.PushTransform(new TranslateTransform(item.X - jointMargins.Left, item.Y - jointMargins.Top));
                        dc.DrawGeometry(null, pen, BuildRectangleGeometry(item, 0));
                        dc.Pop();
                    }
                    else
                    {
                        dc.DrawRectangle(null, pen, new Rect(item.X, item.Y, item.Width, item.Height));
                    }

                    break;

                case WorkspaceItemKind.Ellipse:
                case WorkspaceItemKind.Circle:
                    // Width and Height are treated as diameters around the box center, as in the
                    // SVG ellipse.
                    dc.DrawEllipse(null, pen, new Point(item.X + item.Width / 2, item.Y + item.Height / 2), item.Width / 2, item.Height / 2);
                    break;

                case WorkspaceItemKind.Line:
                    dc.DrawLine(pen, new Point(item.X, item.Y), new Point(item.X + item.Width, item.Y + item.Height));
                    break;

                case WorkspaceItemKind.Polyline:
                    // A polyline needs at least two points to draw anything in this method.
                    if (item.PolylinePoints.Count > 1)
                    {
                        if (item.IsClosedPolyline && IsCornerEditableClosedPolyline(item) && HasAnyShapeCornerTreatment(item))
                        {
                            // Corner-treated geometry is relative to the item origin, so it is
                            // drawn under a translation to (X, Y).
                            dc.PushTransform(new TranslateTransform(item.X, item.Y));
                            dc.DrawGeometry(null, pen, BuildCornerTreatedPolylineGeometry(item, 0));
                            dc.Pop();
                        }
                        else
                        {
                        List<Point> points = item.PolylinePoints.Select(point => new Point(item.X + point.X, item.Y + point.Y)).ToList();

                            if (points.Count > 1)
                            {
                                StreamGeometry geometry = new StreamGeometry();
                                using (StreamGeometryContext context = geometry.Open())
                                {
                                    // isFilled false gives an outline only. isClosed adds the
                                    // segment back to the first point for closed polylines.
                                    context.BeginFigure(points[0], isFilled: false, isClosed: item.IsClosedPolyline);
                                    context.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
                                }
                                // Freezing makes the geometry unmodifiable, which WPF requires
                                // before sharing it across threads and which lets rendering avoid
                                // change tracking.
                                geometry.Freeze();
                                dc.DrawGeometry(null, pen, geometry);
                            }
                        }
                    }

                    break;

                case WorkspaceItemKind.Text:
                    // The window's DPI supplies pixelsPerDip, which FormattedText needs to lay out
                    // glyphs at the display scale.
                    double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                    Typeface typeface = new Typeface(
                        ResolveFontFamily(item.FontFamilyName),
                        item.IsFontItalic ? FontStyles.Italic : FontStyles.Normal,
                        item.IsFontBold ? FontWeights.Bold : FontWeights.Normal,
                        FontStretches.Normal);
                    FormattedText formattedText = new FormattedText(
                        item.Text ?? string.Empty,
                        CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        Math.Max(1, item.FontSize),
                        brush,
                        pixelsPerDip);
                    // FormattedText is anchored at its top-left, so text is drawn at (X, Y)
                    // directly, unlike the baseline offset used in the SVG.
                    dc.DrawText(formattedText, new Point(item.X, item.Y));
                    break;

                case WorkspaceItemKind.Image:
                    // Images appear only as a solid outline of their frame; the bitmap content is
                    // not drawn.
                    dc.DrawRectangle(null, pen, new Rect(item.X, item.Y, item.Width, item.Height));
                    break;
            }

            // Pops the scale and the rotation pushed at the top. They were pushed unconditionally,
            // so the count always matches.
            dc.Pop();
            dc.Pop();
        }

        private void ApplyFillIntervalTestDefaults(LaserTestSettings settings)
        {
            // The default speed depends on whether the configured laser counts as CO2: 12000 for
            // CO2, 4000 otherwise.
            bool isCo2 = LaserSpeedUnits.IsCo2(_appConfig.Machine.LaserType);
            settings.FillIntervalSpeed = isCo2 ? 12000.0 : 4000.0;
            settings.FillIntervalPowerPercent = 15.0;
            settings.FillIntervalSteps = 9;
            // The defaults give 9 samples spaced between 0.08 and 0.16 mm in uniform-fill mode,
            // all inside the ranges NormalizeFillIntervalTestSettings allows.
            settings.FillIntervalMinMm = 0.08;
            settings.FillIntervalMaxMm = 0.16;
            settings.FillIntervalSampleSizeMm = 15.0;
            settings.FillIntervalMode = FillIntervalTestMode.UniformFill;
            settings.FillIntervalOverscanPercent = 5.0;
        }

        /// <summary>
        /// Clamps every field to a fixed range and then swaps min and max if they are reversed. For
        /// example, min 0.3 and max 0.1 become 0.1 and 0.3. Equal values stay equal and are later
        /// rejected by ValidateFillIntervalTestSettings.
        /// </summary>
        private static void NormalizeFillIntervalTestSettings(LaserTestSettings settings)
        {
            settings.FillIntervalSpeed = Math.Clamp(settings.FillIntervalSpeed, 1.0, 20000.0);
            settings.FillIntervalPowerPercent = Math.Clamp(settings.FillIntervalPowerPercent, 0.1, 100.0);
            settings.FillIntervalSteps = Math.Clamp(settings.FillIntervalSteps, 2, 21);
            settings.FillIntervalMinMm = Math.Clamp(settings.FillIntervalMinMm, 0.05, 2.0);
            settings.FillIntervalMaxMm = Math.Clamp(settings.FillIntervalMaxMm, 0.05, 2.0);
            settings.FillIntervalSampleSizeMm = Math.Clamp(settings.FillIntervalSampleSizeMm, 5.0, 40.0);
            settings.FillIntervalOverscanPercent = Math.Clamp(settings.FillIntervalOverscanPercent, 0.0, 50.0);

            if (settings.FillIntervalMaxMm < settings.FillIntervalMinMm)
            {
                (settings.FillIntervalMinMm, settings.FillIntervalMaxMm) = (settings.FillIntervalMaxMm, settings.FillIntervalMinMm);
            }
        }

        /// <summary>
        /// Uses at most five columns, and rows are rounded up. For 9 steps of 15 mm this gives 5 ×
        /// 2. The width is 12 + 75 + 20 = 107 mm. The height is 24 plus 2 × 22 +
        /// 5.
        /// </summary>
        private static FillIntervalTestLayout CalculateFillIntervalTestLayout(LaserTestSettings settings)
        {
            // Fills rows of up to five columns and rounds the row count up. For example, 12 steps
            // of 20 mm give 5 columns and 3 rows, a width of 12 + 100 + 20 = 132 and a height of
            // 24 + 3·27 + 10 = 115.
            int columns = Math.Min(5, Math.Max(1, settings.FillIntervalSteps));
            int rows = Math.Max(1, (int)Math.Ceiling(settings.FillIntervalSteps / (double)columns));
            const double gap = 5.0;
            double margin = 6.0;
            double titleHeight = 12.0;
            double gridX = 6.0;
            double gridY = 18.0;
            double sampleLabelHeight = 7.0;
            double totalWidth = margin * 2.0 + columns * settings.FillIntervalSampleSizeMm + Math.Max(0, columns - 1) * gap;
            // The fixed 24 equals GridY (18) plus Margin (6). Each row holds one sample plus its
            // label band, and gaps appear only between rows.
            double totalHeight = 24.0 + rows * (settings.FillIntervalSampleSizeMm + sampleLabelHeight) + Math.Max(0, rows - 1) * gap;

            return new FillIntervalTestLayout
            {
                TotalWidth = totalWidth,
                TotalHeight = totalHeight,
                Margin = margin,
                TitleHeight = titleHeight,
                GridX = gridX,
                GridY = gridY,
                Gap = gap,
                SampleLabelHeight = sampleLabelHeight,
                Columns = columns,
                Rows = rows
            };
        }

        private static double GetFillIntervalTestValue(LaserTestSettings settings, int index)
        {
            // The interval for a sample index comes from InterpolateLaserTest over the min..max
            // range and the step count.
            return InterpolateLaserTest(settings.FillIntervalMinMm, settings.FillIntervalMaxMm, settings.FillIntervalSteps, index);
        }

        private static double FillIntervalToLpi(double intervalMm)
        {
            // Converts a spacing in mm to lines per inch. The 0.000001 floor keeps a zero or
            // negative interval from dividing by zero.
            return SvgMillimetresPerInch / Math.Max(0.000001, intervalMm);
        }

        private string ValidateFillIntervalTestSettings(LaserTestSettings settings)
        {
            // Checks run in a fixed order and the first failure's message is returned. A null
            // result means the settings pass.
            if (settings.FillIntervalSteps < 2)
            {
                return "Per il test intervallo servono almeno due campioni.";
            }

            if (settings.FillIntervalMaxMm <= settings.FillIntervalMinMm)
            {
                return "L'intervallo massimo deve essere maggiore dell'intervallo minimo.";
            }

            if (settings.FillIntervalMinMm >= settings.FillIntervalSampleSizeMm)
            {
                return "L'intervallo minimo deve essere più piccolo del lato del campione.";
            }

            // Dither mode is limited by FillIntervalRasterMaxLpi. The smallest interval gives the
            // highest LPI, so only the minimum is checked, with a 0.001 tolerance. The message
            // reports the smallest allowed interval, obtained by the inverse conversion.
            if (settings.FillIntervalMode == FillIntervalTestMode.DitherImage && FillIntervalToLpi(settings.FillIntervalMinMm) > FillIntervalRasterMaxLpi + 0.001)
            {
                double minimumIntervalMm = SvgMillimetresPerInch / FillIntervalRasterMaxLpi;
                return $"Per l'immagine dithering l'intervallo minimo deve essere almeno {Fmt(minimumIntervalMm)} mm ({Fmt(FillIntervalRasterMaxLpi)} LPI massimi). Usa 0,09 mm o un valore maggiore.";
            }

            return null;
        }

        private string BuildFillIntervalTestSummary(LaserTestSettings settings)
        {
            FillIntervalTestLayout layout = CalculateFillIntervalTestLayout(settings);
            string modeName = settings.FillIntervalMode == FillIntervalTestMode.DitherImage
                ? "immagine dithering"
                : "riempimento uniforme";
            // minLpi comes from the smallest interval, so it is the larger LPI value, and the
            // range text shows it first.
            double minLpi = FillIntervalToLpi(settings.FillIntervalMinMm);
            double maxLpi = FillIntervalToLpi(settings.FillIntervalMaxMm);
            // Overscan appears in the summary only in uniform-fill mode.
            string overscan = settings.FillIntervalMode == FillIntervalTestMode.UniformFill ? " · overscan " + Fmt(settings.FillIntervalOverscanPercent) + "%" : string.Empty;

            return $"Intervallo riempimento · {modeName} · {settings.FillIntervalSteps} campioni {Fmt(settings.FillIntervalMinMm)}-{Fmt(settings.FillIntervalMaxMm)} mm " +
                $"({Math.Round(minLpi):0}-{Math.Round(maxLpi):0} LPI) · {FormatSpeedForCurrentUnit(settings.FillIntervalSpeed)} · {Fmt(settings.FillIntervalPowerPercent)}%{overscan} · " +
                $"ingombro {Fmt(layout.TotalWidth)} × {Fmt(layout.TotalHeight)} mm.";
        }

        private void DrawFillIntervalTestPreview(System.Windows.Controls.Canvas canvas, double x, double y, double width, double height, LaserTestSettings settings)
        {
            FillIntervalTestLayout layout = CalculateFillIntervalTestLayout(settings);
            // Separate axis scales place the grid origin. Sample squares use the smaller scale so
            // they stay square and fit both dimensions.
            double scaleX = width / Math.Max(1.0, layout.TotalWidth);
            double scaleY = height / Math.Max(1.0, layout.TotalHeight);
            double previewScale = Math.Min(scaleX, scaleY);
            double previewSampleSize = settings.FillIntervalSampleSizeMm * previewScale;
            double previewGap = layout.Gap * previewScale;
            double gridX = x + layout.GridX * scaleX;
            double gridY = y + layout.GridY * scaleY;

            AddPreviewText(canvas, "INTERVALLO RIEMPIMENTO", x + 5, y + 4, 10, FontWeights.SemiBold);

            for (int index = 0; index < settings.FillIntervalSteps; index++)
            {
                // Samples fill row by row. For example, with 5 columns, index 7 lands at row 1,
                // column 2.
                int row = index / layout.Columns;
                int column = index % layout.Columns;
                double sampleX = gridX + column * (previewSampleSize + previewGap);
                // The row pitch includes the label band under each sample, scaled the same way as
                // the sample side.
                double sampleY = gridY + row * ((settings.FillIntervalSampleSizeMm + layout.SampleLabelHeight) * previewScale + previewGap);
                double interval = GetFillIntervalTestValue(settings, index);
                double lpi = FillIntervalToLpi(interval);
                // Dither mode shows a horizontal dark-to-light gradient, while uniform fill shows
                // a translucent solid blue.
                Brush fill = settings.FillIntervalMode == FillIntervalTestMode.DitherImage
                    ? new LinearGradientBrush(Color.FromRgb(25, 25, 25), Color.FromRgb(238, 238, 238), new Point(0, 0.5), new Point(1, 0.5))
                    : new SolidColorBrush(Color.FromArgb(105, 95, 190, 255));
                var rect = new System.Windows.Shapes.Rectangle { Width = previewSampleSize, Height = previewSampleSize, Stroke = _laserTestPreviewEngraveBrush, StrokeThickness = 0.8, Fill = fill };
                System.Windows.Controls.Canvas.SetLeft(rect, sampleX);
                System.Windows.Controls.Canvas.SetTop(rect, sampleY);
                canvas.Children.Add(rect);

                // Labels show the interval with two decimals in invariant culture, followed by the
                // rounded LPI. Their font sizes follow the preview scale but are clamped so they
                // stay readable on tiny or large canvases.
                AddPreviewText(canvas, interval.ToString("0.00", CultureInfo.InvariantCulture) + " mm", sampleX, sampleY + previewSampleSize + 1.0, Math.Clamp(1.7 * previewScale, 6.0, 8.5), FontWeights.Normal);
                AddPreviewText(canvas, $"{Math.Round(lpi):0} LPI", sampleX, sampleY + previewSampleSize + Math.Clamp(3.2 * previewScale, 7.0, 10.0), Math.Clamp(1.5 * previewScale, 5.5, 8.0), FontWeights.Normal);
            }
        }
    }
}
