/*
 * Draws outline previews of workspace items onto a WPF canvas, and converts G-code and GRBL
 * setting enums to and from short text tokens. Every preview shape uses the same mapping from
 * workspace units to canvas pixels: add the offset to the item position, multiply by the scale,
 * then add the canvas origin. Kinds without a case in the switch add nothing to the canvas. Each
 * parser maps null, blank or unrecognised text to a default value, so a bad setting never throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Adds at most one shape for the item to the canvas. For example, item.X = 10, offsetX =
        /// 5, scale = 2 and originX = 100 place the left edge at 100 + 15 * 2 = 130. The stroke
        /// brush is supplied by the caller, and every fill is transparent, so only outlines show.
        /// </summary>
        private void DrawFramePreviewItem(Canvas canvas, WorkspaceItem item, double offsetX, double offsetY, double scale, double originX, double originY, Brush stroke)
        {
            var x = originX + (item.X + offsetX) * scale;
            var y = originY + (item.Y + offsetY) * scale;
            // Width and height are clamped to at least one pixel, so zero, tiny or negative sizes
            // still draw a visible shape.
            var width = Math.Max(1.0, item.Width * scale);
            var height = Math.Max(1.0, item.Height * scale);

            switch (item.Kind)
            {
                case WorkspaceItemKind.Rectangle:
                {
                    // The corner radius goes through the same scale and is clamped at zero, so a
                    // negative radius draws square corners.
                    var rectangle = new Rectangle
                    {
                        Width = width,
                        Height = height,
                        Stroke = stroke,
                        StrokeThickness = 1.15,
                        RadiusX = Math.Max(0.0, item.RectangleCornerRadius * scale),
                        RadiusY = Math.Max(0.0, item.RectangleCornerRadius * scale),
                        Fill = Brushes.Transparent
                    };
                    Canvas.SetLeft(rectangle, x);
                    Canvas.SetTop(rectangle, y);
                    canvas.Children.Add(rectangle);
                    break;
                }
                case WorkspaceItemKind.Ellipse:
                // Circle uses the ellipse path with independent width and height, so a circle item
                // with unequal sides draws as an ellipse.
                case WorkspaceItemKind.Circle:
                {
                    var ellipse = new Ellipse
                    {
                        Width = width,
                        Height = height,
                        Stroke = stroke,
                        StrokeThickness = 1.15,
                        Fill = Brushes.Transparent
                    };
                    Canvas.SetLeft(ellipse, x);
                    Canvas.SetTop(ellipse, y);
                    canvas.Children.Add(ellipse);
                    break;
                }
                case WorkspaceItemKind.Line:
                {
                    // Here Width and Height act as signed deltas from the start point, and the
                    // unclamped values are used, so a line can run up or left.
                    var line = new Line
                    {
                        X1 = x,
                        Y1 = y,
                        X2 = originX + (item.X + offsetX + item.Width) * scale,
                        Y2 = originY + (item.Y + offsetY + item.Height) * scale,
                        Stroke = stroke,
                        StrokeThickness = 1.0
                    };
                    canvas.Children.Add(line);
                    break;
                }
                case WorkspaceItemKind.Polyline:
                {
                    // A polyline needs at least two points; with fewer, nothing is drawn.
                    if (item.PolylinePoints.Count < 2)
                    {
                        break;
                    }

                    var pointCollection = new PointCollection();
                    foreach (var point in item.PolylinePoints)
                    {
                        // Polyline points are relative to the item's X and Y, so each point gets
                        // the item position added before the shared mapping.
                        pointCollection.Add(new Point(
                            originX + (item.X + offsetX + point.X) * scale,
                            originY + (item.Y + offsetY + point.Y) * scale));
                    }

                    // A closed polyline becomes a Polygon, which joins the last point back to the
                    // first.
                    if (item.IsClosedPolyline)
                    {
                        var polygon = new Polygon
                        {
                            Points = pointCollection,
                            Stroke = stroke,
                            StrokeThickness = 1.05,
                            Fill = Brushes.Transparent
                        };
                        canvas.Children.Add(polygon);
                    }
                    else
                    {
                        var polyline = new Polyline
                        {
                            Points = pointCollection,
                            Stroke = stroke,
                            StrokeThickness = 1.05,
                            Fill = Brushes.Transparent
                        };
                        canvas.Children.Add(polyline);
                    }

                    break;
                }
                case WorkspaceItemKind.Text:
                {
                    // Blank text is skipped before any geometry is built.
                    if (string.IsNullOrWhiteSpace(item.Text))
                    {
                        break;
                    }

                    var geometry = BuildBooleanTextGeometry(item);
                    // Nothing is drawn when the text geometry is empty or has empty bounds.
                    if (ReferenceEquals(geometry, Geometry.Empty) || geometry.Bounds.IsEmpty)
                    {
                        break;
                    }

                    // The transforms run in order: shift by the offset in workspace units, then
                    // scale, then shift by the canvas origin in pixels. This matches the formula
                    // the other shapes use.
                    var transform = new TransformGroup();
                    transform.Children.Add(new TranslateTransform(offsetX, offsetY));
                    transform.Children.Add(new ScaleTransform(scale, scale));
                    transform.Children.Add(new TranslateTransform(originX, originY));

                    var path = new System.Windows.Shapes.Path
                    {
                        Data = geometry,
                        Stroke = stroke,
                        StrokeThickness = 1.0 / Math.Max(0.01, scale),
                        Fill = Brushes.Transparent,
                        RenderTransform = transform
                    };

                    canvas.Children.Add(path);
                    break;
                }
                default:
                {
                    // The Frame preview intentionally shows only visible outline geometry.
                    break;
                }
            }
        }

        /// <summary>
        /// Straight-line distance between two points; for example, (0,0) and (3,4) give 5.
        /// </summary>
        private static double FrameDistance(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static GCodeLaserTravelStrategy ParseGCodeLaserTravelStrategy(string? value)
        {
            // Null becomes empty, then the text is trimmed and lowercased, so " Full-Off "
            // matches. Anything else falls back to Automatic.
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "full-off" => GCodeLaserTravelStrategy.FullLaserOff,
                "continuous-s0" => GCodeLaserTravelStrategy.ContinuousS0,
                _ => GCodeLaserTravelStrategy.Automatic
            };
        }

        private static string SerializeGCodeLaserTravelStrategy(GCodeLaserTravelStrategy value)
        {
            // Writes the tokens that ParseGCodeLaserTravelStrategy reads; Automatic and any other
            // value give "automatic".
            return value switch
            {
                GCodeLaserTravelStrategy.FullLaserOff => "full-off",
                GCodeLaserTravelStrategy.ContinuousS0 => "continuous-s0",
                _ => "automatic"
            };
        }

        private static GCodeMultiPassStrategy ParseGCodeMultiPassStrategy(string? value)
        {
            // Uses the same normalising as the travel strategy; unknown text gives Automatic.
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "layer-pass" => GCodeMultiPassStrategy.CompleteLayerPass,
                "object-passes" => GCodeMultiPassStrategy.CompleteObjectPasses,
                _ => GCodeMultiPassStrategy.Automatic
            };
        }

        private static string SerializeGCodeMultiPassStrategy(GCodeMultiPassStrategy value)
        {
            return value switch
            {
                GCodeMultiPassStrategy.CompleteLayerPass => "layer-pass",
                GCodeMultiPassStrategy.CompleteObjectPasses => "object-passes",
                _ => "automatic"
            };
        }

        private static GCodeArcFitMode ParseGCodeArcFitMode(string? value)
        {
            // Unknown or blank text gives ExactGeometryOnly, not Off. The off token is the shared
            // LaserPreflightModeOff constant, compared after the input is lowercased.
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                LaserPreflightModeOff => GCodeArcFitMode.Off,
                "advanced" => GCodeArcFitMode.AdvancedRecognition,
                _ => GCodeArcFitMode.ExactGeometryOnly
            };
        }

        private static string SerializeGCodeArcFitMode(GCodeArcFitMode value)
        {
            return value switch
            {
                GCodeArcFitMode.ExactGeometryOnly => "exact",
                GCodeArcFitMode.AdvancedRecognition => "advanced",
                _ => LaserPreflightModeOff
            };
        }

        private static GrblStreamingMode ParseGrblStreamingMode(string? value)
        {
            // This compares ignoring case but does not trim. Only "compatible" selects Compatible;
            // null, padded or other text gives Buffered.
            return string.Equals(value, "compatible", StringComparison.OrdinalIgnoreCase)
                ? GrblStreamingMode.Compatible
                : GrblStreamingMode.Buffered;
        }

        private static string SerializeGrblStreamingMode(GrblStreamingMode value)
        {
            // Any value other than Buffered is written as "compatible".
            return value == GrblStreamingMode.Buffered ? "buffered" : "compatible";
        }

        private static GrblRxBufferSizeMode ParseGrblRxBufferSizeMode(string? value)
        {
            // Manual is chosen only on a case-insensitive match with the shared
            // InterfaceResolutionProfileManual constant. Anything else, including null, gives
            // Automatic.
            return string.Equals(value, InterfaceResolutionProfileManual, StringComparison.OrdinalIgnoreCase)
                ? GrblRxBufferSizeMode.Manual
                : GrblRxBufferSizeMode.Automatic;
        }

        private static string SerializeGrblRxBufferSizeMode(GrblRxBufferSizeMode value)
        {
            // Manual is written as that same constant, so parsing it gives Manual again.
            return value == GrblRxBufferSizeMode.Manual
                ? InterfaceResolutionProfileManual
                : "automatic";
        }
    }
}
