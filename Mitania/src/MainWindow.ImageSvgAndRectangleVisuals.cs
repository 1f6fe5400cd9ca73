/*
 * Handles three jobs for workspace items. It joins a newly drawn line with touching lines and open
 * polylines into one polyline. It builds the visual for an image item: a loaded bitmap, a small
 * SVG renderer that turns path, rect, circle, ellipse, line, polygon and polyline elements into
 * WPF shapes, or a placeholder with crossed lines and a label. It also builds the outline geometry
 * of rectangle items, which can be bent along a circular arc. Merging works on absolute point
 * lists and only writes back to items, canvas children and selection once the final path is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Shapes = System.Windows.Shapes;
using Point = System.Windows.Point;

namespace Mitania
{
public partial class MainWindow : Window
{
/// <summary>
/// Gives a path's endpoints in workspace coordinates. A Line's second point is its origin plus
/// Width/Height, so a negative Width or Height puts the end left of or above the start. Any kind
/// other than Line or Polyline gives an empty list, which TryMergePathPoints rejects because it
/// needs at least two points.
/// </summary>
private static List<Point> GetAbsolutePathPoints(WorkspaceItem item)
{
return item.Kind switch
{
WorkspaceItemKind.Line => new List<Point>
{
new Point(item.X, item.Y),
new Point(item.X + item.Width, item.Y + item.Height)
},
WorkspaceItemKind.Polyline => GetAbsolutePolylinePoints(item),
_ => new List<Point>()
};
}
private static List<Point> ReversePoints(IReadOnlyList<Point> points)
{
// Copies first so the caller's list is never reversed in place.
var reversed = points.ToList();
reversed.Reverse();
return reversed;
}

/// <summary>
/// skipFirst drops source[0], the point that coincides with the joint. Any remaining point within
/// 0.01 of the last point already in target is also dropped, so the joint is not duplicated.
/// </summary>
private static void AppendPoints(List<Point> target, IReadOnlyList<Point> source, bool skipFirst)
{
for (var index = skipFirst ? 1 : 0; index < source.Count; index++)
{
var point = source[index];
if (target.Count == 0 || !ArePointsNear(target[^1], point, 0.01))
target.Add(point);
}
}

/// <summary>
/// Tries four endpoint pairings with tolerance 12 in a fixed order: end-to-start, end-to-end,
/// start-to-end, start-to-start. The first match wins, and each one builds a new list rather than
/// changing current. Example: current (0,0),(50,0) and candidate (55,3),(80,3), if near within 12,
/// give (0,0),(50,0),(80,3). The candidate's joint point is dropped and current's end is kept.
/// </summary>
private bool TryMergePathPoints(List<Point> current, WorkspaceItem candidate, out List<Point>? merged)
{
merged = current;
// Closed polylines are never extended. On this and every other false return, merged is left
// pointing at current.
if (candidate.Kind == WorkspaceItemKind.Polyline && candidate.IsClosedPolyline) return false;
var candidatePoints = GetAbsolutePathPoints(candidate);
if (candidatePoints.Count < 2 || current.Count < 2) return false;
var currentStart = current[0];
var currentEnd = current[^1];
var candidateStart = candidatePoints[0];
var candidateEnd = candidatePoints[^1];
if (ArePointsNear(currentEnd, candidateStart, 12d)) { merged = current.ToList(); AppendPoints(merged, candidatePoints, skipFirst: true); return true; }
if (ArePointsNear(currentEnd, candidateEnd, 12d)) { merged = current.ToList(); AppendPoints(merged, ReversePoints(candidatePoints), skipFirst: true); return true; }
// When current's start is the touching end, the candidate goes first, so the joined path runs in
// one continuous direction.
if (ArePointsNear(currentStart, candidateEnd, 12d)) { merged = candidatePoints.ToList(); AppendPoints(merged, current, skipFirst: true); return true; }
// Both starts touch, so the candidate is reversed to put its start last, next to current's start.
if (ArePointsNear(currentStart, candidateStart, 12d)) { merged = ReversePoints(candidatePoints); AppendPoints(merged, current, skipFirst: true); return true; }
return false;
}

/// <summary>
/// Removes consecutive points within 0.01 of each other. For a closed path with more than two
/// points, it also drops a last point lying within AdvancedLineMinimumSegmentMm of the first,
/// because the closed flag already implies that segment.
/// </summary>
private static List<Point> NormalizePathPoints(IReadOnlyList<Point> points, bool isClosed)
{
var normalized = new List<Point>();
foreach (var point in points)
{
if (normalized.Count == 0 || !ArePointsNear(normalized[^1], point, 0.01))
normalized.Add(point);
}
if (isClosed && normalized.Count > 2 && ArePointsNear(normalized[0], normalized[^1], AdvancedLineMinimumSegmentMm))
normalized.RemoveAt(normalized.Count - 1);
return normalized;
}

/// <summary>
/// Only acts on Line items. Each pass merges at most one neighbour and then restarts, because the
/// merged path has new endpoints that may now reach items already checked. The loop stops after a
/// full pass with no merge. Absorbed items leave both the canvas and _workspaceItems.
/// </summary>
private void MergeCreatedLineItem(WorkspaceItem lineItem)
{
if (lineItem.Kind != WorkspaceItemKind.Line) return;
var currentPoints = GetAbsolutePathPoints(lineItem);
var hasMerged = false;
bool changed;
do
{
changed = false;
// Iterates a snapshot so that removing a merged candidate from _workspaceItems does not break the
// enumeration.
foreach (var candidate in _workspaceItems.ToList())
{
if (candidate == lineItem) continue;
if (candidate.Kind is not WorkspaceItemKind.Line and not WorkspaceItemKind.Polyline) continue;
if (!TryMergePathPoints(currentPoints, candidate, out var merged) || merged == null) continue;
currentPoints = merged;
if (candidate.Visual is not null) WorkspaceCanvas.Children.Remove(candidate.Visual);
_workspaceItems.Remove(candidate);
// Clears the selection if it pointed at the removed item.
if (ReferenceEquals(_selectedItem, candidate)) _selectedItem = null;
hasMerged = true;
changed = true;
break;
}
} while (changed);

// A path counts as closed when it has more than two points and its ends fall within the same
// tolerance of 12 used for merging.
var closed = currentPoints.Count > 2 && ArePointsNear(currentPoints[0], currentPoints[^1], 12d);
currentPoints = NormalizePathPoints(currentPoints, closed);
// A line that neither merged nor closed stays a Line. Its ends are snapped to existing nodes, and
// Width/Height are recomputed as end minus start, so they may be negative.
if (!hasMerged && !closed)
{
var normalizedStart = SnapToExistingNode(currentPoints[0], lineItem, null);
var normalizedEnd = SnapToExistingNode(currentPoints[^1], lineItem, null);
lineItem.X = normalizedStart.X;
lineItem.Y = normalizedStart.Y;
lineItem.Width = normalizedEnd.X - normalizedStart.X;
lineItem.Height = normalizedEnd.Y - normalizedStart.Y;
ApplyItemToVisual(lineItem);
return;
}
// Otherwise the original line is replaced by a new polyline. The name counts items after the
// line's removal, and the stroke thickness is at least 0.5.
if (lineItem.Visual is not null) WorkspaceCanvas.Children.Remove(lineItem.Visual);
_workspaceItems.Remove(lineItem);
var polylineItem = new WorkspaceItem
{
Kind = WorkspaceItemKind.Polyline,
Name = $"Forma {_workspaceItems.Count + 1}",
StrokeThickness = Math.Max(0.5, lineItem.StrokeThickness)
};
SetPolylineFromAbsolutePoints(polylineItem, currentPoints, closed);
AddWorkspaceItem(polylineItem);
SelectItem(polylineItem);
}

/// <summary>
/// The border clips its content. UpdateImageVisual fills the inner grid.
/// </summary>
private Border CreateImageVisual(WorkspaceItem item)
{
var border = new Border
{
BorderBrush = new SolidColorBrush(Color.FromRgb(160, 169, 180)),
BorderThickness = new Thickness(1),
Background = Brushes.Transparent,
ClipToBounds = true,
SnapsToDevicePixels = true
};
var grid = new Grid();
border.Child = grid;
UpdateImageVisual(item, border, grid);
return border;
}

/// <summary>
/// The grid is cleared first, so each call replaces earlier content. An SVG that fails to render
/// falls through to the placeholder. A bitmap that fails to load sets IsSvgPlaceholder, so the
/// placeholder reads "SVG", and later calls take the SVG branch if the extension is .svg.
/// </summary>
private void UpdateImageVisual(WorkspaceItem item, Border border, Grid grid)
{
grid.Children.Clear();
grid.Background = Brushes.Transparent;
grid.Clip = null;

if (!string.IsNullOrWhiteSpace(item.ImagePath) && File.Exists(item.ImagePath))
{
if (item.IsSvgPlaceholder && string.Equals(System.IO.Path.GetExtension(item.ImagePath), ".svg", StringComparison.OrdinalIgnoreCase))
{
if (TryCreateSvgVisual(item.ImagePath, out var svgVisual) && svgVisual != null)
{
grid.Children.Add(svgVisual);
border.BorderBrush = new SolidColorBrush(Color.FromRgb(100, 118, 145));
return;
}
}
else
{
try
{
var bitmap = new BitmapImage();
bitmap.BeginInit();
// OnLoad decodes the whole file during EndInit, so the stream is not kept open afterwards. Freeze
// then makes the bitmap immutable.
bitmap.CacheOption = BitmapCacheOption.OnLoad;
bitmap.UriSource = new Uri(item.ImagePath, UriKind.Absolute);
bitmap.EndInit();
bitmap.Freeze();

grid.Children.Add(new System.Windows.Controls.Image
{
Source = bitmap,
Stretch = Stretch.Fill,
SnapsToDevicePixels = true
});
border.BorderBrush = new SolidColorBrush(Color.FromRgb(100, 118, 145));
// The mask clip is applied only on the bitmap path, not to SVG or placeholder content.
ApplyImageMaskClipToLegacyVisual(item, grid);
return;
}
catch
{
item.IsSvgPlaceholder = true;
}
}
}

border.BorderBrush = new SolidColorBrush(Color.FromRgb(125, 138, 156));
grid.Children.Add(new Shapes.Rectangle
{
Stroke = new SolidColorBrush(Color.FromRgb(101, 116, 138)),
StrokeThickness = 1,
Fill = Brushes.Transparent,
Margin = new Thickness(8)
});

var placeholder = new Canvas
{
IsHitTestVisible = false
};
// The cross is drawn 18 units inside the item. Math.Max stops the far ends from passing back over
// 18 on small items; for example, a width of 30 gives X2 = 18.
placeholder.Children.Add(new Line
{
X1 = 18.0,
Y1 = 18.0,
X2 = Math.Max(18.0, item.Width - 18.0),
Y2 = Math.Max(18.0, item.Height - 18.0),
Stroke = new SolidColorBrush(Color.FromRgb(108, 126, 149)),
StrokeThickness = 1
});
placeholder.Children.Add(new Line
{
X1 = Math.Max(18.0, item.Width - 18.0),
Y1 = 18.0,
X2 = 18.0,
Y2 = Math.Max(18.0, item.Height - 18.0),
Stroke = new SolidColorBrush(Color.FromRgb(108, 126, 149)),
StrokeThickness = 1
});
grid.Children.Add(placeholder);

var label = new StackPanel
{
VerticalAlignment = VerticalAlignment.Center,
HorizontalAlignment = HorizontalAlignment.Center,
Margin = new Thickness(8)
};
label.Children.Add(new TextBlock
{
Text = item.IsSvgPlaceholder ? "SVG" : Loc.K("Item.Image"),
Foreground = Brushes.White,
FontWeight = FontWeights.Bold,
FontSize = 14,
HorizontalAlignment = HorizontalAlignment.Center,
TextAlignment = TextAlignment.Center
});
// MaxWidth stays at 50 or more, so narrow items still show a trimmed file name.
label.Children.Add(new TextBlock
{
Text = System.IO.Path.GetFileName(item.ImagePath ?? string.Empty),
Foreground = new SolidColorBrush(Color.FromRgb(215, 222, 231)),
FontSize = 10,
Margin = new Thickness(0, 4, 0, 0),
TextAlignment = TextAlignment.Center,
TextTrimming = TextTrimming.CharacterEllipsis,
MaxWidth = Math.Max(50, item.Width - 16)
});
grid.Children.Add(label);
}

/// <summary>
/// The file is parsed here and parsed again in ReadSvgSize. Every descendant at any depth is
/// converted on its own, using only its own attributes. The canvas gets the viewBox or width/height
/// size, at least 1 by 1, and the Fill Viewbox stretches it to the item. Any exception, or no
/// recognised element, returns false.
/// </summary>
private bool TryCreateSvgVisual(string filePath, out FrameworkElement? visual)
{
visual = null;

try
{
var document = XDocument.Load(filePath);
var root = document.Root;
if (root is null) return false;

var (documentWidth, documentHeight) = ReadSvgSize(filePath);
var normalizedWidth = Math.Max(1.0, documentWidth);
var normalizedHeight = Math.Max(1.0, documentHeight);

var canvas = new Canvas
{
Width = normalizedWidth,
Height = normalizedHeight,
Background = Brushes.Transparent,
ClipToBounds = true,
IsHitTestVisible = false
};
foreach (var element in root.Descendants())
{
var child = TryCreateSvgElement(element);
if (child is not null) canvas.Children.Add(child);
}
if (canvas.Children.Count == 0) return false;

var viewbox = new Viewbox
{
Stretch = Stretch.Fill,
Child = canvas,
IsHitTestVisible = false
};
visual = viewbox;
return true;
}
catch
{
return false;
}
}

private FrameworkElement? TryCreateSvgElement(XElement element)
{
// Matches on the lowercased local name, so the SVG namespace prefix plays no part.
var name = element.Name.LocalName.ToLowerInvariant();
switch (name)
{
case "path":
var pathData = element.Attribute("d")?.Value;
if (string.IsNullOrWhiteSpace(pathData)) return null;
try
{
// Uses the WPF path mini-language parser. A failure drops only this element.
var geometry = Geometry.Parse(pathData);
var path = new Shapes.Path
{
Data = geometry,
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = ParseSvgBrush(element.Attribute("fill")?.Value, Colors.Transparent),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
ApplyCommonSvgStyle(path, element);
return path;
}
catch
{
return null;
}
case "rect":
var rect = new Shapes.Rectangle
{
Width = ParseSvgLength(element.Attribute("width")?.Value, 0),
Height = ParseSvgLength(element.Attribute("height")?.Value, 0),
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = ParseSvgBrush(element.Attribute("fill")?.Value, Colors.Transparent),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
Canvas.SetLeft(rect, ParseSvgLength(element.Attribute("x")?.Value, 0));
Canvas.SetTop(rect, ParseSvgLength(element.Attribute("y")?.Value, 0));
ApplyCommonSvgStyle(rect, element);
return rect;
case "circle":
// A circle is placed by its bounding box, whose top-left is the centre minus r.
var radius = ParseSvgLength(element.Attribute("r")?.Value, 0);
var circle = new Shapes.Ellipse
{
Width = radius * 2,
Height = radius * 2,
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = ParseSvgBrush(element.Attribute("fill")?.Value, Colors.Transparent),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
Canvas.SetLeft(circle, ParseSvgLength(element.Attribute("cx")?.Value, 0) - radius);
Canvas.SetTop(circle, ParseSvgLength(element.Attribute("cy")?.Value, 0) - radius);
ApplyCommonSvgStyle(circle, element);
return circle;
case "ellipse":
var rx = ParseSvgLength(element.Attribute("rx")?.Value, 0);
var ry = ParseSvgLength(element.Attribute("ry")?.Value, 0);
var ellipse = new Shapes.Ellipse
{
Width = rx * 2,
Height = ry * 2,
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = ParseSvgBrush(element.Attribute("fill")?.Value, Colors.Transparent),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
Canvas.SetLeft(ellipse, ParseSvgLength(element.Attribute("cx")?.Value, 0) - rx);
Canvas.SetTop(ellipse, ParseSvgLength(element.Attribute("cy")?.Value, 0) - ry);
ApplyCommonSvgStyle(ellipse, element);
return ellipse;
case "line":
var line = new Line
{
X1 = ParseSvgLength(element.Attribute("x1")?.Value, 0),
Y1 = ParseSvgLength(element.Attribute("y1")?.Value, 0),
X2 = ParseSvgLength(element.Attribute("x2")?.Value, 0),
Y2 = ParseSvgLength(element.Attribute("y2")?.Value, 0),
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
ApplyCommonSvgStyle(line, element);
return line;
case "polygon":
case "polyline":
// polygon and polyline share point parsing. An empty point list skips the element.
var points = ParseSvgPoints(element.Attribute("points")?.Value);
if (points.Count == 0) return null;
if (name == "polygon")
{
var polygon = new Shapes.Polygon
{
Points = points,
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = ParseSvgBrush(element.Attribute("fill")?.Value, Colors.Transparent),
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
ApplyCommonSvgStyle(polygon, element);
return polygon;
}
else
{
// A polyline is never filled, whatever its fill attribute says.
var polyline = new Shapes.Polyline
{
Points = points,
Stroke = ParseSvgBrush(element.Attribute("stroke")?.Value, Colors.White),
Fill = Brushes.Transparent,
StrokeThickness = ParseSvgLength(element.Attribute("stroke-width")?.Value, 1)
};
ApplyCommonSvgStyle(polyline, element);
return polyline;
}
default:
return null;
}
}

private void ApplyCommonSvgStyle(Shapes.Shape shape, XElement element)
{
shape.SnapsToDevicePixels = true;
// Unparseable opacity is ignored. Parsed values are clamped to 0..1.
if (double.TryParse(element.Attribute("opacity")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
shape.Opacity = Math.Max(0, Math.Min(1, opacity));
}

/// <summary>
/// An empty value gives the fallback colour, and "none" gives Transparent. Anything else goes
/// through WPF's BrushConverter, which handles names and #hex, and a conversion failure also gives
/// the fallback.
/// </summary>
private static Brush ParseSvgBrush(string? value, Color fallback)
{
if (string.IsNullOrWhiteSpace(value))
return new SolidColorBrush(fallback);

var normalized = value.Trim();
if (string.Equals(normalized, "none", StringComparison.OrdinalIgnoreCase))
return Brushes.Transparent;

try
{
return (Brush)new BrushConverter().ConvertFromString(normalized)!;
}
catch
{
return new SolidColorBrush(fallback);
}
}

/// <summary>
/// The element coordinates are in the SVG's user units, so the viewBox extent is the size; without
/// a usable viewBox the width and height attributes are used.
/// </summary>
private static (double Width, double Height) ReadSvgSize(string filePath)
{
var root = XDocument.Load(filePath).Root;
// Commas, tabs, newlines and spaces all count as separators, and empty entries are dropped.
var viewBox = root?.Attribute("viewBox")?.Value.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
if (viewBox is { Length: 4 } &&
double.TryParse(viewBox[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var viewWidth) &&
double.TryParse(viewBox[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var viewHeight) &&
viewWidth > 0 && viewHeight > 0)
return (viewWidth, viewHeight);

return (ParseSvgLength(root?.Attribute("width")?.Value, 0), ParseSvgLength(root?.Attribute("height")?.Value, 0));
}

/// <summary>
/// Reads the leading number of an SVG length. A unit suffix ("px", "mm", "%") is dropped, and a
/// missing or unparseable value gives the fallback.
/// </summary>
private static double ParseSvgLength(string? value, double fallback)
{
if (string.IsNullOrWhiteSpace(value))
return fallback;

// Only the leading numeric part is parsed, including an exponent. For example, "12.5mm" gives
// 12.5, and "abc" gives the fallback.
var match = System.Text.RegularExpressions.Regex.Match(value.Trim(), @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
? parsed
: fallback;
}

/// <summary>
/// Tokens are read in x,y pairs. A trailing odd token is ignored, and a pair is skipped if either
/// half fails to parse. For example, "0,0 10,5 7" gives (0,0),(10,5).
/// </summary>
private static PointCollection ParseSvgPoints(string? value)
{
var points = new PointCollection();
if (string.IsNullOrWhiteSpace(value))
return points;

var tokens = value.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
for (var index = 0; index + 1 < tokens.Length; index += 2)
{
if (double.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
double.TryParse(tokens[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
{
points.Add(new Point(x, y));
}
}

return points;
}

private Geometry BuildRectangleGeometry(WorkspaceItem item, double inset = 0d)
{
var flatGeometry = BuildFlatRectangleGeometry(item, inset);
// Curve amounts within 0.001 of zero give the flat geometry unchanged. The warp's reference height
// includes the top and bottom joint margins, with a minimum of 0.1.
if (Math.Abs(item.TextCurveAmount) <= 0.001d) return flatGeometry;
var margins = GetJointVisualMargins(item);
var referenceHeight = Math.Max(0.1d, item.Height + margins.Top + margins.Bottom);
return WarpRectangleGeometryAlongCircularArc(flatGeometry, item.TextCurveAmount, item.TextCurveCenterOffset, referenceHeight);
}

/// <summary>
/// Inset shrinks each side, leaving at least 0.1, and the origin is shifted by the joint margins
/// plus the inset. Corner handling goes in this order: per-corner treatments, then one uniform
/// radius. The uniform radius becomes a chamfer, a rounded corner when non-negative, or a concave
/// corner when negative. Joint geometry forces the radius to 0.
/// </summary>
private Geometry BuildFlatRectangleGeometry(WorkspaceItem item, double inset = 0d)
{
var margins = GetJointVisualMargins(item);
var width = Math.Max(0.1, item.Width - inset * 2d);
var height = Math.Max(0.1, item.Height - inset * 2d);
var left = margins.Left + inset;
var top = margins.Top + inset;
if (!RectangleHasJointGeometry(item) && HasIndividualShapeCornerTreatments(item))
return BuildIndividualRectangleCornerGeometry(item, left, top, width, height);
var requestedCornerRadius = RectangleHasJointGeometry(item)
    ? 0
    : GetClampedRectangleCornerRadius(item);
// The radius is clamped to half the shorter side. For example, a 20 by 10 rectangle with radius 8
// uses 5.
var cornerRadius = Math.Min(Math.Abs(requestedCornerRadius), Math.Min(width, height) * 0.5);
if (cornerRadius > 0.001)
{
if (item.IsRectangleCornerChamfered)
return BuildChamferedRectangleGeometry(left, top, width, height, cornerRadius);
if (requestedCornerRadius >= 0)
return BuildRoundedRectangleGeometry(left, top, width, height, cornerRadius);
return BuildConcaveCornerRectangleGeometry(left, top, width, height, cornerRadius);
}
// With no corner treatment, the outline is walked top-left, top-right, bottom-right, bottom-left,
// which is clockwise on screen. Each edge is passed its outward normal so joints can insert
// points.
var points = new List<Point>();
var topLeft = new Point(margins.Left + inset, margins.Top + inset);
var topRight = new Point(margins.Left + inset + width, margins.Top + inset);
var bottomRight = new Point(margins.Left + inset + width, margins.Top + inset + height);
var bottomLeft = new Point(margins.Left + inset, margins.Top + inset + height);
points.Add(topLeft);
AppendJointedEdgeStable(points, topLeft, topRight, new Vector(0, -1), item, RectangleSide.Top);
AppendJointedEdgeStable(points, topRight, bottomRight, new Vector(1, 0), item, RectangleSide.Right);
AppendJointedEdgeStable(points, bottomRight, bottomLeft, new Vector(0, 1), item, RectangleSide.Bottom);
AppendJointedEdgeStable(points, bottomLeft, topLeft, new Vector(-1, 0), item, RectangleSide.Left);

var geometry = new StreamGeometry();
using (var context = geometry.Open())
{
context.BeginFigure(points[0], isFilled: true, isClosed: true);
for (var index = 1; index < points.Count; index++) context.LineTo(points[index], isStroked: true, isSmoothJoin: false);
}
geometry.Freeze();
return geometry;
}

/// <summary>
/// Bends the rectangle around an arc whose radius is width divided by the sweep, so the full width
/// spans the sweep angle. A point's x becomes an angle about a centre offset by
/// curveCenterOffsetMm. Its distance from the baseline (the top for a positive amount, the bottom
/// for a negative one) is carried along the radial direction. cosineOffset keeps the farther
/// endpoint on the baseline. Example: width 100 centred and sweep 1 give radius 100, and the centre
/// of the baseline moves 100·(1−cos 0.5) ≈ 12.24 units.
/// </summary>
private static Point WarpRectanglePointAlongCircularArcRaw(
Point point,
Rect bounds,
double curveAmountMm,
double curveCenterOffsetMm,
double referenceHeight)
{
var sweepRadians = GetTextCurveSweepRadians(curveAmountMm, referenceHeight);
// Empty or near-zero-width bounds, or a negligible sweep, return the point unchanged.
if (bounds.IsEmpty || bounds.Width <= 0.001 || sweepRadians <= 1e-6) return point;
var direction = Math.Sign(curveAmountMm);
var radius = Math.Max(0.0001, bounds.Width / sweepRadians);
var arcCenterX = bounds.Left + bounds.Width * 0.5 + curveCenterOffsetMm;
var baselineY = direction > 0 ? bounds.Top : bounds.Bottom;
var leftAngle = (bounds.Left - arcCenterX) / radius;
var rightAngle = (bounds.Right - arcCenterX) / radius;
var endpointAngle = Math.Abs(leftAngle) >= Math.Abs(rightAngle) ? leftAngle : rightAngle;
var cosineOffset = Math.Cos(endpointAngle);
var angle = (point.X - arcCenterX) / radius;
var normalOffset = point.Y - baselineY;
var baseX = arcCenterX + radius * Math.Sin(angle);
var baseY = baselineY + direction * radius * (Math.Cos(angle) - cosineOffset);
var tangentX = direction * normalOffset * Math.Sin(angle);
var tangentY = normalOffset * Math.Cos(angle);
return new Point(baseX + tangentX, baseY + tangentY);
}

/// <summary>
/// Calls the overload that also reports an extra output value, and discards that value.
/// </summary>
private static PathGeometry WarpRectangleGeometryAlongCircularArc(
Geometry source,
double curveAmountMm,
double curveCenterOffsetMm,
double referenceHeight)
=> WarpRectangleGeometryAlongCircularArc(source, curveAmountMm, curveCenterOffsetMm, referenceHeight, out _);
}
}
