/*
 * Converts shape elements from an imported XML document into workspace items: ellipses, regular
 * polygons, straight lines, text and general paths. Each creator reads local coordinates from
 * attributes, maps them through the matrix it is given, and returns a list that is empty when the
 * input is unusable. Paths come from one of three places: inline V child elements, compact vertex
 * and primitive lists held in an ExternalImportContext by id, or a path-data string parsed with
 * WPF's Geometry. Primitive lists are chained into figures by following shared vertex indices.
 * Path-data segments become cubic Bezier segments, and the code falls back to flattened curve
 * figures when an unsupported segment type appears. A shape that carries only a VertID finds its
 * vertices only after a list with that id has been stored, either by
 * RegisterExternalGeometryDefinitions or by an earlier ReadExternalVertices call.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using WpfBrush = System.Windows.Media.Brush;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfButton = System.Windows.Controls.Button;
using WpfColorDialog = System.Windows.Forms.ColorDialog;
using WpfDialogResult = System.Windows.Forms.DialogResult;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfPen = System.Windows.Media.Pen;
using WpfPoint = System.Windows.Point;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSize = System.Windows.Size;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Builds the ellipse in local coordinates, centred on the origin with radii rx and ry, and
        /// lets the transform place it. The result holds at most one item.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalEllipseItems(XElement shape, Matrix transform)
        {
            double? rx = ReadExternalDoubleAttribute(shape, "Rx", "RX", "RadiusX", "R");
            // The R name appears in both lookups, and ry also falls back to rx. A shape carrying
            // only R or only Rx therefore gets equal radii.
            double? ry = ReadExternalDoubleAttribute(shape, "Ry", "RY", "RadiusY", "R") ?? rx;
            // The pattern "is not > 0" rejects null, zero, negative and NaN radii alike.
            if (rx is not > 0 || ry is not > 0)
            {
                return new List<WorkspaceItem>();
            }

            // When the transform has no rotation or skew, a native ellipse item can be made. Its
            // size is the radius times the length of each matrix row. For example, scales of 2 and
            // 3, a translation of (10,20), rx 5 and ry 4 give centre (10,20), width 20, height 24,
            // left 0 and top 8.
            if (IsExternalAxisAlignedTransform(transform))
            {
                var center = transform.Transform(new WpfPoint(0, 0));
                double scaleX = Math.Sqrt(transform.M11 * transform.M11 + transform.M12 * transform.M12);
                double scaleY = Math.Sqrt(transform.M21 * transform.M21 + transform.M22 * transform.M22);
                double width = Math.Max(0.1, Math.Abs(rx.Value * scaleX) * 2.0);
                double height = Math.Max(0.1, Math.Abs(ry.Value * scaleY) * 2.0);
                // The last argument is true when width and height differ by less than 0.01, and
                // the item's Kind then decides the name below.
                var item = WorkspaceItem.CreateEllipse(center.X - width / 2.0, center.Y - height / 2.0, width, height, Math.Abs(width - height) < 0.01);
                item.Name = item.Kind == WorkspaceItemKind.Circle ? "Forma circolare importata" : "Ellisse importata";
                return new List<WorkspaceItem> { item };
            }

            // A rotated or skewed ellipse cannot be an axis-aligned item, so it is approximated by
            // Bezier segments. Transforming only the control points is exact because an affine map
            // sends a cubic Bezier curve to the curve of the mapped control points.
            var transformedSegments = CreateEllipseBezierSegments(0, 0, rx.Value, ry.Value)
                .Select(segment => new BezierPathSegment
                {
                    Start = transform.Transform(segment.Start),
                    Control1 = transform.Transform(segment.Control1),
                    Control2 = transform.Transform(segment.Control2),
                    End = transform.Transform(segment.End)
                })
                .ToList();
            var curveFigure = new CurvePathFigureData
            {
                IsClosed = true,
                HasCurves = true,
                BezierSegments = transformedSegments,
                Points = BuildBezierRepresentativePoints(transformedSegments, true)
            };
            // If the curve figure yields no item, the result is an empty list rather than null.
            var polyline = CreateWorkspaceItemFromCurveFigure(curveFigure);
            if (polyline is null)
            {
                return new List<WorkspaceItem>();
            }

            polyline.Name = "Ellisse importata";
            return new List<WorkspaceItem> { polyline };
        }

        /// <summary>
        /// Places the vertices evenly on an ellipse with radii rx and ry, starting at angle -π/2,
        /// which is the point (0, -ry). With 4 sides and rx = ry = 10, the local points are
        /// (0,-10), (10,0), (0,10) and (-10,0) before the transform.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalPolygonItems(XElement shape, Matrix transform)
        {
            double? rx = ReadExternalDoubleAttribute(shape, "Rx", "RX", "RadiusX", "R");
            double? ry = ReadExternalDoubleAttribute(shape, "Ry", "RY", "RadiusY", "R") ?? rx;
            int? sides = ReadExternalIntAttribute(shape, "N", "Sides", "sides");
            // Fewer than 3 sides, or a missing or unparsable side count, produces no item.
            if (rx is not > 0 || ry is not > 0 || sides is not >= 3)
            {
                return new List<WorkspaceItem>();
            }

            // Side counts above ShapeCornerMaximumPointCount are reduced to that maximum instead
            // of being rejected.
            int pointCount = Math.Clamp(sides.Value, 3, ShapeCornerMaximumPointCount);
            var points = new List<WpfPoint>();
            for (int i = 0; i < pointCount; i++)
            {
                double angle = -Math.PI / 2.0 + (2.0 * Math.PI * i) / pointCount;
                var local = new WpfPoint(Math.Cos(angle) * rx.Value, Math.Sin(angle) * ry.Value);
                points.Add(transform.Transform(local));
            }

            var item = WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(points);
            item.Name = "Poligono importato";
            return new List<WorkspaceItem> { item };
        }

        /// <summary>
        /// Needs all four endpoint coordinates. If any one is missing, the shape is handled as a
        /// generic path instead.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalLineItems(XElement shape, Matrix transform, ExternalImportContext context)
        {
            double? x1 = ReadExternalDoubleAttribute(shape, "X1", "x1");
            double? y1 = ReadExternalDoubleAttribute(shape, "Y1", "y1");
            double? x2 = ReadExternalDoubleAttribute(shape, "X2", "x2");
            double? y2 = ReadExternalDoubleAttribute(shape, "Y2", "y2");
            if (x1 is null || y1 is null || x2 is null || y2 is null)
            {
                return CreateExternalPathItems(shape, transform, context);
            }

            var p1 = transform.Transform(new WpfPoint(x1.Value, y1.Value));
            var p2 = transform.Transform(new WpfPoint(x2.Value, y2.Value));
            // CreateLine receives the start point and the offset to the end. Endpoints (10,10) and
            // (40,30) give start (10,10) and extent (30,20).
            var item = WorkspaceItem.CreateLine(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
            item.Name = "Linea importata";
            return new List<WorkspaceItem> { item };
        }

        private static List<WorkspaceItem> CreateExternalTextItems(XElement shape, Matrix transform, ExternalImportContext context)
        {
            string? text = ReadExternalAttribute(shape, "Str", "Text", "text", "Value");
            if (string.IsNullOrWhiteSpace(text))
            {
                // An element with no usable text is still imported, as whatever path geometry it
                // contains.
                return CreateExternalFallbackPathItems(shape, transform, context);
            }

            // Without a height attribute, the size defaults to 18 and is
            // never below 1.
            double fontSize = Math.Max(1.0, ReadExternalDoubleAttribute(shape, "H", "Height", "FontSize") ?? 18.0);
            // The transformed local origin acts as the text anchor. The item's top edge is placed
            // one font size above it.
            var origin = transform.Transform(new WpfPoint(0, 0));
            var item = WorkspaceItem.CreateText(origin.X, origin.Y - fontSize, text);
            item.FontSize = fontSize;
            // Width and height are rough estimates: 0.65 font sizes per character and 1.35 font
            // sizes of height. "Hello" at size 20 gives 65 by 27.
            item.Width = Math.Max(0.1, text.Length * fontSize * 0.65);
            item.Height = Math.Max(0.1, fontSize * 1.35);
            item.Name = "Testo importato";
            string? externalFont = ReadExternalAttribute(shape, "Font", "font");
            string? fontFamily = ParseExternalFontFamily(externalFont);
            // The family is the first comma-separated field of the Font attribute. Segoe UI is
            // used when that field is absent or blank.
            item.FontFamilyName = string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily;
            ApplyExternalTextFontStyle(item, shape, externalFont);
            // Rotation is set only when the helper reports one; otherwise the item keeps the
            // rotation CreateText gave it.
            if (TryGetExternalRotationDegrees(transform, out double rotation))
            {
                item.RotationDegrees = rotation;
            }
            // A placement centre is recorded in the context, keyed by the new item, only when a
            // BackupPath child yields finite bounds.
            if (TryGetExternalTextPlacementCenter(shape, transform, context, out var placementCenter))
            {
                context.TextPlacementCenters[item] = placementCenter;
            }
            return new List<WorkspaceItem> { item };
        }

        /// <summary>
        /// Finds a centre for the text from its BackupPath child. The child is converted in its own
        /// untransformed coordinates, the centre of its bounds is taken, and only that point is
        /// mapped to the page.
        /// </summary>
        private static bool TryGetExternalTextPlacementCenter(XElement textShape, Matrix textTransform, ExternalImportContext context, out WpfPoint placementCenter)
        {
            placementCenter = default;
            // Matches the first direct child whose local name is BackupPath, ignoring case and
            // namespace.
            var backupPath = textShape.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "BackupPath", StringComparison.OrdinalIgnoreCase));
            if (backupPath is null)
            {
                return false;
            }

            // The identity matrix keeps the bounds in the backup path's local space, so only the
            // centre point is transformed below.
            var backupItems = CreateExternalPathItems(backupPath, Matrix.Identity, context);
            if (backupItems.Count == 0)
            {
                return false;
            }

            var backupBounds = GetItemsBounds(backupItems);
            // Empty bounds, or any non-finite edge or size, would give a meaningless centre, so
            // none is reported.
            if (backupBounds.IsEmpty || !double.IsFinite(backupBounds.Left) || !double.IsFinite(backupBounds.Top) || !double.IsFinite(backupBounds.Width) || !double.IsFinite(backupBounds.Height))
            {
                return false;
            }

            var backupCenter = new WpfPoint(backupBounds.Left + backupBounds.Width * 0.5, backupBounds.Top + backupBounds.Height * 0.5);
            string? backupXForm = ReadExternalElementValue(backupPath, "XForm") ?? ReadExternalAttribute(backupPath, "XForm");
            // When the backup path has its own XForm, that transform replaces the text's
            // transform; the two are not combined.
            var backupTransform = string.IsNullOrWhiteSpace(backupXForm) ? textTransform : ReadExternalXForm(backupPath);
            placementCenter = backupTransform.Transform(backupCenter);
            // The out value is assigned even when it is not finite, but false is returned in that
            // case, so callers must check the result first.
            return double.IsFinite(placementCenter.X) && double.IsFinite(placementCenter.Y);
        }

        /// <summary>
        /// Explicit Bold and Italic attributes win over values taken from the comma-separated font
        /// descriptor. When neither source says anything, the text is regular.
        /// </summary>
        private static void ApplyExternalTextFontStyle(WorkspaceItem item, XElement shape, string? fontDescriptor)
        {
            bool? fontAttributeBold = ReadExternalBoolAttribute(shape, "Bold", "bold");
            bool? fontAttributeItalic = ReadExternalBoolAttribute(shape, "Italic", "italic");
            bool fontDescriptorBold = false;
            bool fontDescriptorItalic = false;
            if (!string.IsNullOrWhiteSpace(fontDescriptor))
            {
                var fontParts = fontDescriptor.Split(',');
                // The fifth descriptor field is a weight. Values above 100 count as bold from 600,
                // smaller values from 63. So 700 and 70 are bold, while 400 and 50 are not.
                if (fontParts.Length > 4 && double.TryParse(fontParts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double weight))
                {
                    fontDescriptorBold = weight > 100 ? weight >= 600 : weight >= 63;
                }

                // A nonzero integer in the sixth field means italic. A missing or unparsable field
                // leaves italic off.
                if (fontParts.Length > 5 && int.TryParse(fontParts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int italic))
                {
                    fontDescriptorItalic = italic != 0;
                }
            }

            item.IsFontBold = fontAttributeBold ?? fontDescriptorBold;
            item.IsFontItalic = fontAttributeItalic ?? fontDescriptorItalic;
        }

        private static string? ParseExternalFontFamily(string? font)
        {
            if (string.IsNullOrWhiteSpace(font))
            {
                return null;
            }

            // Takes the first comma-separated field and trims it, so " Arial ,12,0" gives "Arial".
            // A blank first field gives null.
            string familyName = font.Split(',').FirstOrDefault() ?? string.Empty;
            familyName = familyName.Trim();
            return familyName.Length == 0 ? null : familyName;
        }

        /// <summary>
        /// Tries path data on the shape itself first. Only if that yields nothing does it recurse
        /// into child shapes, giving each one the parent transform combined with its own XForm.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalFallbackPathItems(XElement shape, Matrix transform, ExternalImportContext context)
        {
            var items = CreateExternalPathDataItems(shape, transform);
            if (items.Count > 0)
            {
                return items;
            }

            foreach (var child in EnumerateExternalChildShapes(shape))
            {
                items.AddRange(CreateExternalPathItems(child, CombineSvgTransforms(transform, ReadExternalXForm(child)), context));
            }

            return items;
        }

        /// <summary>
        /// Precedence: vertices with primitives are chained into figures; vertices without
        /// primitives become one polyline; with no vertices at all, the path-data string is used.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalPathItems(XElement shape, Matrix transform, ExternalImportContext context)
        {
            var vertices = ReadExternalVertices(shape, context);
            if (vertices.Count > 0)
            {
                var primitives = ReadExternalPrimitives(shape, context);
                if (primitives.Count > 0)
                {
                    return CreateExternalPrimitivePathItems(vertices, primitives, transform);
                }

                // Whether the polyline is closed comes from IsExternalLineClosedPath, not from
                // comparing the first and last points.
                bool isClosed = IsExternalLineClosedPath(shape, context);
                var sourcePoints = vertices.Select(vertex => transform.Transform(vertex.Point)).ToList();
                var items = new List<WorkspaceItem>();
                // The figure list holds exactly one entry, so the loop body runs once.
                var figures = new List<List<WpfPoint>> { sourcePoints };
                foreach (var figurePoints in figures)
                {
                    WorkspaceItem? sourcePolylineItem = CreateExternalPolylineItem(figurePoints, isClosed);
                    if (sourcePolylineItem is null)
                    {
                        continue;
                    }

                    sourcePolylineItem.Name = sourcePolylineItem.IsClosedPolyline ? "Percorso importato" : "Linea importata";
                    items.Add(sourcePolylineItem);
                }

                return items;
            }

            return CreateExternalPathDataItems(shape, transform);
        }

        /// <summary>
        /// Chains primitives into connected figures. Primitives pointing at vertex indices out of
        /// range, or whose two ends are the same vertex, are dropped first. Each outer pass starts
        /// a figure at the lowest unused primitive and follows connections until none remains.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalPrimitivePathItems(IReadOnlyList<ExternalVertex> vertices, IReadOnlyList<ExternalPrimitive> primitives, Matrix transform)
        {
            var items = new List<WorkspaceItem>();
            var validPrimitives = primitives
                .Where(primitive => primitive.StartIndex >= 0 && primitive.StartIndex < vertices.Count && primitive.EndIndex >= 0 && primitive.EndIndex < vertices.Count && primitive.StartIndex != primitive.EndIndex)
                .ToList();
            var used = new bool[validPrimitives.Count];

            while (true)
            {
                // A result of -1 means every valid primitive already belongs to a figure.
                int first = Array.FindIndex(used, value => !value);
                if (first < 0)
                {
                    break;
                }

                var segments = new List<BezierPathSegment>();
                var points = new List<WpfPoint>();
                bool hasCurveSegment = false;
                // The lowest unused primitive starts at this vertex and every lower one is used.
                // The first search step therefore always picks it in the forward direction.
                int currentVertex = validPrimitives[first].StartIndex;

                while (true)
                {
                    // The reverse flag is set when the next primitive only ends at the current
                    // vertex, so it is walked backwards.
                    int next = FindNextExternalPrimitive(validPrimitives, used, currentVertex, out bool reverse);
                    if (next < 0)
                    {
                        break;
                    }

                    ExternalPrimitive primitive = validPrimitives[next];
                    BezierPathSegment segment = CreateExternalPrimitiveBezierSegment(vertices, primitive, transform, reverse);
                    // Only the first segment contributes its start point; each later segment adds
                    // just its end.
                    if (points.Count == 0)
                    {
                        points.Add(segment.Start);
                    }

                    segments.Add(segment);
                    points.Add(segment.End);
                    hasCurveSegment |= primitive.IsBezier;
                    used[next] = true;
                    // The walk moves to the far end of the primitive taken. For primitives 0→1,
                    // 2→1 and 2→3, the walk takes 0→1, then 2→1 reversed, which moves to vertex 2,
                    // then 2→3, giving points 0, 1, 2, 3. The inner loop ends because each step
                    // marks one primitive used.
                    currentVertex = reverse ? primitive.StartIndex : primitive.EndIndex;
                }

                AddExternalPrimitiveFigure(items, segments, points, hasCurveSegment);
            }

            return items;
        }

        /// <summary>
        /// Forward matches anywhere in the list are preferred over reversed ones; ties go to the
        /// lowest index.
        /// </summary>
        private static int FindNextExternalPrimitive(IReadOnlyList<ExternalPrimitive> primitives, IReadOnlyList<bool> used, int currentVertex, out bool reverse)
        {
            for (int i = 0; i < primitives.Count; i++)
            {
                if (!used[i] && primitives[i].StartIndex == currentVertex)
                {
                    reverse = false;
                    return i;
                }
            }

            for (int i = 0; i < primitives.Count; i++)
            {
                if (!used[i] && primitives[i].EndIndex == currentVertex)
                {
                    reverse = true;
                    return i;
                }
            }

            reverse = false;
            return -1;
        }

        /// <summary>
        /// Walking a primitive backwards swaps its endpoints and its control roles, so the end
        /// vertex's InControl becomes the first control. A missing control defaults to its own
        /// anchor point.
        /// </summary>
        private static BezierPathSegment CreateExternalPrimitiveBezierSegment(IReadOnlyList<ExternalVertex> vertices, ExternalPrimitive primitive, Matrix transform, bool reverse)
        {
            ExternalVertex start = vertices[primitive.StartIndex];
            ExternalVertex end = vertices[primitive.EndIndex];
            if (!reverse)
            {
                var startPoint = transform.Transform(start.Point);
                var endPoint = transform.Transform(end.Point);
                if (!primitive.IsBezier)
                {
                    return CreateStraightExternalBezierSegment(startPoint, endPoint);
                }

                return new BezierPathSegment
                {
                    Start = startPoint,
                    Control1 = transform.Transform(start.OutControl ?? start.Point),
                    Control2 = transform.Transform(end.InControl ?? end.Point),
                    End = endPoint
                };
            }

            var revStart = transform.Transform(end.Point);
            var revEnd = transform.Transform(start.Point);
            if (!primitive.IsBezier)
            {
                return CreateStraightExternalBezierSegment(revStart, revEnd);
            }

            return new BezierPathSegment
            {
                Start = revStart,
                Control1 = transform.Transform(end.InControl ?? end.Point),
                Control2 = transform.Transform(start.OutControl ?? start.Point),
                End = revEnd
            };
        }

        private static void AddExternalPrimitiveFigure(List<WorkspaceItem> items, IReadOnlyList<BezierPathSegment> segments, IReadOnlyList<WpfPoint> points, bool figureHasBezier)
        {
            // Figures without segments are dropped.
            if (segments.Count == 0 || points.Count < 2)
            {
                return;
            }

            // Closure is decided by geometry: the figure counts as closed when its last point is
            // within 0.01 of its first.
            bool isClosed = AreExternalPointsNear(points[0], points[points.Count - 1], 0.01);

            // One Bezier primitive makes the whole figure a Bezier item. All-straight figures
            // become plain polylines built from their endpoints.
            WorkspaceItem? item = figureHasBezier
                ? CreateExternalBezierItem(segments, isClosed)
                : CreateExternalPolylineItem(points, isClosed);
            if (item is not null)
            {
                item.Name = item.IsClosedPolyline ? "Percorso importato" : "Linea importata";
                items.Add(item);
            }
        }

        private static WorkspaceItem? CreateExternalBezierItem(IReadOnlyList<BezierPathSegment> segments, bool isClosed)
        {
            if (segments.Count == 0)
            {
                return null;
            }

            var item = new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                IsClosedPolyline = isClosed,
                StrokeThickness = DefaultWorkspaceStrokeThickness
            };
            // Math.Max(12, 16) evaluates to 16.
            ApplyBezierSegmentsToPolylineItem(item, segments, isClosed, Math.Max(12, 16));
            return item;
        }

        /// <summary>
        /// Represents a straight segment as a cubic Bezier with controls at one third and two
        /// thirds of the way. From (0,0) to (3,6) the controls are (1,2) and (2,4).
        /// </summary>
        private static BezierPathSegment CreateStraightExternalBezierSegment(WpfPoint start, WpfPoint end)
        {
            return new BezierPathSegment
            {
                Start = start,
                Control1 = new WpfPoint(start.X + (end.X - start.X) / 3.0, start.Y + (end.Y - start.Y) / 3.0),
                Control2 = new WpfPoint(start.X + (end.X - start.X) * 2.0 / 3.0, start.Y + (end.Y - start.Y) * 2.0 / 3.0),
                End = end
            };
        }

        /// <summary>
        /// Exact degree elevation of a quadratic curve: each cubic control lies two thirds of the
        /// way from an endpoint toward the quadratic control. Start (0,0), control (3,3) and end
        /// (6,0) give controls (2,2) and (4,2).
        /// </summary>
        private static BezierPathSegment CreateCubicFromQuadraticExternalSegment(WpfPoint start, WpfPoint control, WpfPoint end)
        {
            return new BezierPathSegment
            {
                Start = start,
                Control1 = new WpfPoint(start.X + (control.X - start.X) * 2.0 / 3.0, start.Y + (control.Y - start.Y) * 2.0 / 3.0),
                Control2 = new WpfPoint(end.X + (control.X - end.X) * 2.0 / 3.0, end.Y + (control.Y - end.Y) * 2.0 / 3.0),
                End = end
            };
        }

        /// <summary>
        /// Parses the string with WPF's path mini-language and turns each figure into one item. Any
        /// exception during parsing or conversion yields an empty list.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalPathDataItems(XElement shape, Matrix transform)
        {
            string? data = ReadExternalAttribute(shape, "d", "D", "PathData", "Data") ?? ReadExternalElementValue(shape, "PathData", "Data", "D");
            if (string.IsNullOrWhiteSpace(data))
            {
                return new List<WorkspaceItem>();
            }

            try
            {
                // Converting to a PathGeometry exposes figures and typed segments even when the
                // parsed geometry is a stream geometry.
                var geometry = PathGeometry.CreateFromGeometry(Geometry.Parse(data));
                var items = new List<WorkspaceItem>();
                foreach (var figure in geometry.Figures)
                {
                    // Two parallel records are kept for each figure: Bezier segments for curved
                    // output, and endpoints for plain polyline output.
                    var start = transform.Transform(figure.StartPoint);
                    var current = start;
                    var points = new List<WpfPoint> { start };
                    var segments = new List<BezierPathSegment>();
                    bool hasCurveSegment = false;
                    bool unsupportedSegment = false;
                    foreach (var segment in figure.Segments)
                    {
                        switch (segment)
                        {
                            case PolyLineSegment polyLine:
                                foreach (var point in polyLine.Points)
                                {
                                    var transformed = transform.Transform(point);
                                    segments.Add(CreateStraightExternalBezierSegment(current, transformed));
                                    points.Add(transformed);
                                    current = transformed;
                                }

                                break;

                            case LineSegment lineSegment:
                                {
                                    var transformed = transform.Transform(lineSegment.Point);
                                    segments.Add(CreateStraightExternalBezierSegment(current, transformed));
                                    points.Add(transformed);
                                    current = transformed;
                                    break;
                                }

                            case BezierSegment bezierSegment:
                                {
                                    var control1 = transform.Transform(bezierSegment.Point1);
                                    var control2 = transform.Transform(bezierSegment.Point2);
                                    var transformed = transform.Transform(bezierSegment.Point3);
                                    segments.Add(new BezierPathSegment { Start = current, Control1 = control1, Control2 = control2, End = transformed });
                                    points.Add(transformed);
                                    current = transformed;
                                    hasCurveSegment = true;
                                    break;
                                }

                            case PolyBezierSegment polyBezierSegment:
                                // Points are taken in groups of three; an incomplete trailing
                                // group is ignored.
                                for (int i = 0; i + 2 < polyBezierSegment.Points.Count; i += 3)
                                {
                                    var control1 = transform.Transform(polyBezierSegment.Points[i]);
                                    var control2 = transform.Transform(polyBezierSegment.Points[i + 1]);
                                    var transformed = transform.Transform(polyBezierSegment.Points[i + 2]);
                                    segments.Add(new BezierPathSegment { Start = current, Control1 = control1, Control2 = control2, End = transformed });
                                    points.Add(transformed);
                                    current = transformed;
                                    hasCurveSegment = true;
                                }

                                break;

                            case QuadraticBezierSegment quadraticSegment:
                                {
                                    var control = transform.Transform(quadraticSegment.Point1);
                                    var transformed = transform.Transform(quadraticSegment.Point2);
                                    segments.Add(CreateCubicFromQuadraticExternalSegment(current, control, transformed));
                                    points.Add(transformed);
                                    current = transformed;
                                    hasCurveSegment = true;
                                    break;
                                }

                            case PolyQuadraticBezierSegment polyQuadraticSegment:
                                // Points are taken in pairs, control then end; an unpaired last
                                // point is ignored.
                                for (int i = 0; i + 1 < polyQuadraticSegment.Points.Count; i += 2)
                                {
                                    var control = transform.Transform(polyQuadraticSegment.Points[i]);
                                    var transformed = transform.Transform(polyQuadraticSegment.Points[i + 1]);
                                    segments.Add(CreateCubicFromQuadraticExternalSegment(current, control, transformed));
                                    points.Add(transformed);
                                    current = transformed;
                                    hasCurveSegment = true;
                                }

                                break;

                            // Any other segment type, such as ArcSegment, stops processing of this
                            // figure.
                            default:
                                unsupportedSegment = true;
                                break;
                        }

                        if (unsupportedSegment)
                        {
                            break;
                        }
                    }

                    if (unsupportedSegment)
                    {
                        // One unsupported segment makes the whole string be re-imported through
                        // flattening. Items already built from earlier figures are discarded.
                        return CreateExternalFlattenedPathDataItems(data, transform);
                    }

                    // A closed figure that ends away from its start gets an explicit straight
                    // closing segment, using the same 0.01 tolerance as elsewhere.
                    if (figure.IsClosed && !AreExternalPointsNear(current, start, 0.01))
                    {
                        segments.Add(CreateStraightExternalBezierSegment(current, start));
                        points.Add(start);
                    }

                    WorkspaceItem? item = hasCurveSegment
                        ? CreateExternalBezierItem(segments, figure.IsClosed)
                        : CreateExternalPolylineItem(points, figure.IsClosed);
                    if (item is null)
                    {
                        continue;
                    }

                    item.Name = item.IsClosedPolyline ? "Percorso importato" : "Linea importata";
                    items.Add(item);
                }

                return items;
            }
            catch
            {
                return new List<WorkspaceItem>();
            }
        }

        /// <summary>
        /// Re-parses the same string and lets ExtractCurvePathFigures produce curve figures, with
        /// each point mapped through the transform. Any exception again yields an empty list.
        /// </summary>
        private static List<WorkspaceItem> CreateExternalFlattenedPathDataItems(string data, Matrix transform)
        {
            try
            {
                var geometry = Geometry.Parse(data);
                var items = new List<WorkspaceItem>();
                foreach (var figure in ExtractCurvePathFigures(geometry, point => transform.Transform(point), false, 0.015))
                {
                    var item = CreateWorkspaceItemFromCurveFigure(figure);
                    if (item is null)
                    {
                        continue;
                    }

                    item.Name = item.IsClosedPolyline ? "Percorso importato" : "Linea importata";
                    items.Add(item);
                }

                return items;
            }
            catch
            {
                return new List<WorkspaceItem>();
            }
        }

        /// <summary>
        /// Walks every descendant shape element and stores vertex lists under VertID and primitive
        /// lists under PrimID. A repeated id overwrites the earlier list.
        /// </summary>
        private static void RegisterExternalGeometryDefinitions(XElement root, ExternalImportContext context)
        {
            foreach (var shape in root.Descendants().Where(IsExternalShapeElement))
            {
                int? vertexId = ReadExternalIntAttribute(shape, "VertID", "vertID");
                string? vertexList = ReadExternalElementValue(shape, "VertList") ?? ReadExternalAttribute(shape, "VertList");
                if (vertexId is not null && !string.IsNullOrWhiteSpace(vertexList))
                {
                    var vertices = ReadCompactExternalVertices(vertexList);
                    if (vertices.Count > 0)
                    {
                        context.VertexLists[vertexId.Value] = vertices;
                    }
                }

                int? primitiveId = ReadExternalIntAttribute(shape, "PrimID", "primID");
                string? primitiveList = ReadExternalElementValue(shape, "PrimList") ?? ReadExternalAttribute(shape, "PrimList");
                if (primitiveId is not null && !string.IsNullOrWhiteSpace(primitiveList))
                {
                    // The closed-line flag is recorded from the raw list text, even when the list
                    // then parses to no primitives.
                    if (IsExternalLineClosedPrimitiveList(primitiveList))
                    {
                        context.ClosedLinePrimitiveLists.Add(primitiveId.Value);
                    }

                    var primitives = ReadCompactExternalPrimitives(primitiveList);
                    if (primitives.Count > 0)
                    {
                        context.PrimitiveLists[primitiveId.Value] = primitives;
                    }
                }
            }
        }

        /// <summary>
        /// Precedence: inline V children, then a VertList on the shape, then a list cached under
        /// the shape's VertID. If none applies, the result is empty.
        /// </summary>
        private static List<ExternalVertex> ReadExternalVertices(XElement shape, ExternalImportContext context)
        {
            // V elements lacking a readable x or y are skipped, not treated as errors.
            var namedVertices = shape.Elements()
                .Where(element => string.Equals(element.Name.LocalName, "V", StringComparison.OrdinalIgnoreCase))
                .Select(ReadExternalVertexElement)
                .Where(vertex => vertex is not null)
                .Cast<ExternalVertex>()
                .ToList();
            if (namedVertices.Count > 0)
            {
                return namedVertices;
            }

            string? vertexList = ReadExternalElementValue(shape, "VertList") ?? ReadExternalAttribute(shape, "VertList");
            if (!string.IsNullOrWhiteSpace(vertexList))
            {
                var parsedVertices = ReadCompactExternalVertices(vertexList);
                int? parsedVertexId = ReadExternalIntAttribute(shape, "VertID", "vertID");
                if (parsedVertexId is not null && parsedVertices.Count > 0)
                {
                    // Caching here lets later shapes that carry only this VertID reuse the parsed
                    // list.
                    context.VertexLists[parsedVertexId.Value] = parsedVertices;
                }

                return parsedVertices;
            }

            int? vertexId = ReadExternalIntAttribute(shape, "VertID", "vertID");
            if (vertexId is not null && context.VertexLists.TryGetValue(vertexId.Value, out var cachedVertices))
            {
                return cachedVertices;
            }

            return new List<ExternalVertex>();
        }

        private static ExternalVertex? ReadExternalVertexElement(XElement element)
        {
            // Accepts vx, x or X for the position. Control points c0 and c1 become OutControl and
            // InControl.
            double? x = ReadExternalDoubleAttribute(element, "vx", "x", "X");
            double? y = ReadExternalDoubleAttribute(element, "vy", "y", "Y");
            if (x is null || y is null)
            {
                return null;
            }

            return new ExternalVertex
            {
                Point = new WpfPoint(x.Value, y.Value),
                OutControl = ReadExternalOptionalPoint(element, "c0x", "c0y"),
                InControl = ReadExternalOptionalPoint(element, "c1x", "c1y")
            };
        }

        private static WpfPoint? ReadExternalOptionalPoint(XElement element, string xName, string yName)
        {
            double? x = ReadExternalDoubleAttribute(element, xName);
            double? y = ReadExternalDoubleAttribute(element, yName);
            // A control point exists only when both its coordinates parse; one of them alone gives
            // null.
            return x is not null && y is not null ? new WpfPoint(x.Value, y.Value) : null;
        }

        /// <summary>
        /// A child's own transform applies first and its parent's after, so the child matrix is
        /// multiplied on the left.
        /// </summary>
        private static System.Windows.Media.Matrix CombineSvgTransforms(System.Windows.Media.Matrix parent, System.Windows.Media.Matrix local) =>
            System.Windows.Media.Matrix.Multiply(local, parent);
    }
}
