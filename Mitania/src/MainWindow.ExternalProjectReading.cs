/*
 * Imports an external XML laser project into the workspace by turning its shapes, shared primitive
 * lists, transforms and cut settings into workspace items and layers. OpenExternalProjectFromPath
 * loads the document and fills an ExternalImportContext with cut settings, geometry definitions
 * and imported items. It then snapshots the current project and calls
 * ReplaceWorkspaceWithOpenedExternalProject, which builds one layer per used cut index plus
 * fallback layers per operation. If that replacement throws, the saved state is restored before
 * the error is shown. The small static readers handle attributes, child elements, numbers,
 * booleans, compact vertex and primitive strings, XForm matrices and polyline or rectangle
 * creation for the import code.
 */
using Microsoft.Win32;
using OpenCvSharp;
using SkiaSharp;
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Xml.Linq;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using Matrix = System.Windows.Media.Matrix;
using DFont = System.Drawing.Font;
using DFontFamily = System.Drawing.FontFamily;
using DFontStyle = System.Drawing.FontStyle;
using DBrushes = System.Drawing.Brushes;
using DColor = System.Drawing.Color;
using DRectangle = System.Drawing.Rectangle;
using DImage = System.Drawing.Image;
using Mitania.Localization;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGridCellEditEndingEventArgs = System.Windows.Controls.DataGridCellEditEndingEventArgs;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ResizeMode = System.Windows.ResizeMode;
using Rectangle = System.Windows.Shapes.Rectangle;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using SKColor = SkiaSharp.SKColor;
using SKCanvas = SkiaSharp.SKCanvas;
using SKPaint = SkiaSharp.SKPaint;
using SKPath = SkiaSharp.SKPath;
using SKPathOp = SkiaSharp.SKPathOp;
using SKRect = SkiaSharp.SKRect;
using SKSamplingOptions = SkiaSharp.SKSamplingOptions;
using SKTextAlign = SkiaSharp.SKTextAlign;
namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Takes the CAM preview overlay off the workspace: the tracked elements and anything else
        /// tagged as part of it.
        /// </summary>
        private void ClearCamPreviewOverlay()
        {
            // The canvas may not exist yet. The tracked list is still cleared below, so it never
            // keeps references to elements from an earlier preview.
            if (WorkspaceCanvas != null)
            {
                foreach (FrameworkElement element in _camPreviewOverlayElements)
                {
                    WorkspaceCanvas.Children.Remove(element);
                }

                // This also removes overlay elements that carry the overlay tag but were never
                // tracked. ToList takes a snapshot first, because removing from Children while
                // enumerating it would invalidate the enumerator.
                foreach (FrameworkElement tagged in WorkspaceCanvas.Children.OfType<FrameworkElement>().Where(element => Equals(element.Tag, CamPreviewOverlayTag)).ToList())
                {
                    WorkspaceCanvas.Children.Remove(tagged);
                }
            }

            _camPreviewOverlayElements.Clear();
        }

        /// <summary>
        /// Splits the compact text at each uppercase V; the text up to the next V or the end is one
        /// vertex body. A body must begin with two numbers, x and y. Optional c0x/c0y and c1x/c1y
        /// tokens become the out and in control points. Example: "V10 20c0x1c0y2V30 40" yields
        /// (10,20) with out control (1,2), then (30,40) with no controls. Bodies whose leading pair
        /// does not parse are skipped.
        /// </summary>
        private static List<ExternalVertex> ReadCompactExternalVertices(string? compact)
        {
            var vertices = new List<ExternalVertex>();
            foreach (Match match in Regex.Matches(compact, @"V(?<body>.*?)(?=V|$)", RegexOptions.Singleline))
            {
                var body = match.Groups["body"].Value;
                // The number pattern accepts an optional sign, integer or decimal forms including
                // a leading dot, and an exponent. It is anchored to the start of the body after
                // optional whitespace.
                var pointMatch = Regex.Match(body, @"^\s*(?<x>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)\s+(?<y>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)", RegexOptions.CultureInvariant);
                if (pointMatch.Success &&
                    TryParseExternalDouble(pointMatch.Groups["x"].Value, out var x) &&
                    TryParseExternalDouble(pointMatch.Groups["y"].Value, out var y))
                {
                    vertices.Add(new ExternalVertex
                    {
                        Point = new Point(x, y),
                        OutControl = ReadCompactExternalPoint(body, "c0x", "c0y"),
                        InControl = ReadCompactExternalPoint(body, "c1x", "c1y")
                    });
                }
            }

            return vertices;
        }

        /// <summary>
        /// Both coordinates are required. If only the x token or only the y token is present, the
        /// control point is null.
        /// </summary>
        private static Point? ReadCompactExternalPoint(string body, string xToken, string yToken)
        {
            var x = ReadCompactExternalNumber(body, xToken);
            var y = ReadCompactExternalNumber(body, yToken);
            return x.HasValue && y.HasValue ? new Point(x.Value, y.Value) : null;
        }

        private static double? ReadCompactExternalNumber(string body, string token)
        {
            // Takes the first occurrence of the escaped token directly followed by a number. A
            // token with no number after it gives null.
            var match = Regex.Match(body, Regex.Escape(token) + @"(?<value>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)", RegexOptions.CultureInvariant);
            return match.Success && TryParseExternalDouble(match.Groups["value"].Value, out var result) ? result : null;
        }

        /// <summary>
        /// Primitives come from three sources, in priority order: child P elements, then a compact
        /// PrimList (the element value before the attribute), then a list registered earlier under
        /// this shape's PrimID. A shape that only references a PrimID resolves only if the defining
        /// shape was read before it. Otherwise the result is an empty list.
        /// </summary>
        private static List<ExternalPrimitive> ReadExternalPrimitives(XElement shape, ExternalImportContext context)
        {
            var primitives = shape.Elements()
                .Where(element => string.Equals(element.Name.LocalName, "P", StringComparison.OrdinalIgnoreCase))
                .Select(ReadExternalPrimitiveElement)
                .Where(primitive => primitive.HasValue)
                .Select(primitive => primitive!.Value)
                .ToList();

            // When any P child parses, the compact list and PrimID are ignored entirely and
            // nothing is registered in the context.
            if (primitives.Count > 0)
            {
                return primitives;
            }

            var compact = ReadExternalElementValue(shape, "PrimList") ?? ReadExternalAttribute(shape, "PrimList");
            if (!string.IsNullOrWhiteSpace(compact))
            {
                var primitiveId = ReadExternalIntAttribute(shape, "PrimID", "primID");
                // The closed flag is recorded even when the compact text yields no primitives.
                if (primitiveId.HasValue && IsExternalLineClosedPrimitiveList(compact))
                {
                    context.ClosedLinePrimitiveLists.Add(primitiveId.Value);
                }

                var compactPrimitives = ReadCompactExternalPrimitives(compact);
                // Only non-empty lists are registered. A later shape with the same PrimID
                // overwrites the earlier entry.
                if (primitiveId.HasValue && compactPrimitives.Count > 0)
                {
                    context.PrimitiveLists[primitiveId.Value] = compactPrimitives;
                }

                return compactPrimitives;
            }

            var referencedId = ReadExternalIntAttribute(shape, "PrimID", "primID");
            return referencedId.HasValue && context.PrimitiveLists.TryGetValue(referencedId.Value, out var referencedPrimitives)
                ? referencedPrimitives
                : new List<ExternalPrimitive>();
        }

        /// <summary>
        /// A path counts as closed if its own compact list carries the closed marker, or if the
        /// PrimID it references was flagged when its defining shape was read.
        /// </summary>
        private static bool IsExternalLineClosedPath(XElement shape, ExternalImportContext context)
        {
            var compact = ReadExternalElementValue(shape, "PrimList") ?? ReadExternalAttribute(shape, "PrimList");
            if (!string.IsNullOrWhiteSpace(compact) && IsExternalLineClosedPrimitiveList(compact))
            {
                return true;
            }

            var referencedId = ReadExternalIntAttribute(shape, "PrimID", "primID");
            return referencedId.HasValue && context.ClosedLinePrimitiveLists.Contains(referencedId.Value);
        }

        /// <summary>
        /// Plain case-insensitive substring test anywhere in the text, not a parsed token.
        /// </summary>
        private static bool IsExternalLineClosedPrimitiveList(string compact)
        {
            return compact.IndexOf("LineClosed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both endpoint indexes are required, and a missing one drops the primitive. Name variants
        /// match case-insensitively and may also come from child elements through
        /// ReadExternalScalarValue. The type is read from attributes only and defaults to "L".
        /// </summary>
        private static ExternalPrimitive? ReadExternalPrimitiveElement(XElement element)
        {
            var p0 = ReadExternalIntAttribute(element, "p0", "P0", "start", "Start");
            var p1 = ReadExternalIntAttribute(element, "p1", "P1", "end", "End");
            if (!p0.HasValue || !p1.HasValue)
            {
                return null;
            }

            var type = ReadExternalAttribute(element, "T", "type", "Type") ?? "L";
            return new ExternalPrimitive(type, p0.Value, p1.Value);
        }

        private static List<ExternalPrimitive> ReadCompactExternalPrimitives(string compact)
        {
            var primitives = new List<ExternalPrimitive>();
            // Each letter followed by two integers separated by whitespace or commas forms one
            // primitive. Example: "L0 1 B1,2" gives (L,0,1) and (B,1,2). Letters not followed by
            // two integers are skipped.
            foreach (Match match in Regex.Matches(compact, @"(?<type>[A-Za-z])\s*(?<p0>-?\d+)[\s,]+(?<p1>-?\d+)", RegexOptions.CultureInvariant))
            {
                // Digit runs beyond the int range fail TryParse, and that primitive is dropped.
                if (int.TryParse(match.Groups["p0"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p0) &&
                    int.TryParse(match.Groups["p1"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p1))
                {
                    primitives.Add(new ExternalPrimitive(match.Groups["type"].Value, p0, p1));
                }
            }

            return primitives;
        }

        /// <summary>
        /// Non-finite points are dropped first, and fewer than two survivors give null. Any
        /// exception from construction also gives null, so callers treat the shape as unusable
        /// rather than failing the import.
        /// </summary>
        private static WorkspaceItem? CreateExternalPolylineItem(IReadOnlyList<Point> points, bool forceClosed = false)
        {
            var cleaned = points
                .Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y))
                .ToList();
            if (cleaned.Count < 2)
            {
                return null;
            }

            // Closure uses a per-axis 0.01 tolerance. Example: (0,0),(10,0),(10,10),(0.005,0) is
            // treated as closed because the last point lies within 0.01 of the first.
            var closed = forceClosed || AreExternalPointsNear(cleaned[0], cleaned[^1], 0.01);
            try
            {
                return closed
                    ? WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(cleaned)
                    : CreateOpenPolylineFromAbsolutePoints(cleaned);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Succeeds only for exactly four points whose every edge, including the wrap from the last
        /// point back to the first, is horizontal or vertical. The rectangle is the bounding box of
        /// the four points.
        /// </summary>
        private static bool TryCreateAxisAlignedRectangle(IReadOnlyList<Point> points, out WorkspaceItem? rectangle)
        {
            rectangle = null;
            if (points.Count != 4 || !IsExternalAxisAlignedPolygon(points))
            {
                return false;
            }

            var minX = points.Min(point => point.X);
            var minY = points.Min(point => point.Y);
            var maxX = points.Max(point => point.X);
            var maxY = points.Max(point => point.Y);
            // Sizes are floored at 0.1. Example: (0,0),(5,0),(5,0),(0,0) passes the edge test and
            // becomes a 5 by 0.1 rectangle.
            var width = Math.Max(0.1, maxX - minX);
            var height = Math.Max(0.1, maxY - minY);
            if (width <= 0.01 || height <= 0.01)
            {
                return false;
            }

            rectangle = WorkspaceItem.CreateRectangle(minX, minY, width, height);
            return true;
        }

        /// <summary>
        /// An edge fails only when both its x and y change by more than 0.01. The modulo joins the
        /// last point back to the first.
        /// </summary>
        private static bool IsExternalAxisAlignedPolygon(IReadOnlyList<Point> points)
        {
            for (var index = 0; index < points.Count; index++)
            {
                var start = points[index];
                var end = points[(index + 1) % points.Count];
                if (Math.Abs(start.X - end.X) > 0.01 && Math.Abs(start.Y - end.Y) > 0.01)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the off-diagonal terms are tested, so scaling, translation and mirroring still
        /// count as axis-aligned.
        /// </summary>
        private static bool IsExternalAxisAlignedTransform(Matrix transform)
        {
            return Math.Abs(transform.M12) <= 0.01 && Math.Abs(transform.M21) <= 0.01;
        }

        /// <summary>
        /// The angle comes from the first row (M11, M12), giving degrees in (-180, 180]. Example:
        /// M11=0, M12=1 gives 90. A first row shorter than 0.01 is rejected because its direction
        /// is meaningless.
        /// </summary>
        private static bool TryGetExternalRotationDegrees(Matrix transform, out double degrees)
        {
            degrees = 0;
            var length = Math.Sqrt((transform.M11 * transform.M11) + (transform.M12 * transform.M12));
            if (length <= 0.01)
            {
                return false;
            }

            degrees = Math.Atan2(transform.M12, transform.M11) * 180.0 / Math.PI;
            return double.IsFinite(degrees);
        }

        /// <summary>
        /// XForm may be an element or an attribute. It is split on whitespace and commas, and
        /// tokens that are not finite numbers are discarded. The first six values go to the Matrix
        /// constructor as M11, M12, M21, M22, OffsetX, OffsetY. Example: "1 0 0 1 5 7" translates
        /// by (5,7). Fewer than six values give identity, and any extra values are ignored.
        /// </summary>
        private static Matrix ReadExternalXForm(XElement element)
        {
            var raw = ReadExternalElementValue(element, "XForm") ?? ReadExternalAttribute(element, "XForm");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Matrix.Identity;
            }

            var values = Regex.Split(raw.Trim(), @"[\s,]+")
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => TryParseExternalDouble(part, out var value) ? value : double.NaN)
                .Where(double.IsFinite)
                .ToArray();
            return values.Length >= 6
                ? new Matrix(values[0], values[1], values[2], values[3], values[4], values[5])
                : Matrix.Identity;
        }

        /// <summary>
        /// Returns the first matching attribute in document order, not in the order of the names.
        /// Matching uses the local name case-insensitively, so namespaces are ignored. An empty
        /// value is returned as is.
        /// </summary>
        private static string? ReadExternalAttribute(XElement element, params string[] names)
        {
            foreach (var attribute in element.Attributes())
            {
                if (names.Any(name => string.Equals(attribute.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return attribute.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// XElement.Value concatenates the text of all descendants of the matching child.
        /// </summary>
        private static string? ReadExternalElementValue(XElement element, params string[] names)
        {
            foreach (var child in element.Elements())
            {
                if (names.Any(name => string.Equals(child.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return child.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Lookup order: a non-blank attribute first, then the first matching child's Value
        /// attribute, then that child's text. Example: &lt;Speed Value="300"/&gt; yields "300". A
        /// blank result at each stage falls through, ending in null.
        /// </summary>
        private static string? ReadExternalScalarValue(XElement element, params string[] names)
        {
            var attributeValue = ReadExternalAttribute(element, names);
            if (!string.IsNullOrWhiteSpace(attributeValue))
            {
                return attributeValue;
            }

            var child = element.Elements()
                .FirstOrDefault(e => names.Any(name => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)));
            if (child is null)
            {
                return null;
            }

            var valueAttribute = child.Attributes()
                .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, "Value", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(valueAttribute?.Value))
            {
                return valueAttribute.Value;
            }

            return string.IsNullOrWhiteSpace(child.Value) ? null : child.Value;
        }

        private static double? ReadExternalDoubleAttribute(XElement element, params string[] names)
        {
            var raw = ReadExternalScalarValue(element, names);
            return raw is not null && TryParseExternalDouble(raw, out var value) ? value : null;
        }

        /// <summary>
        /// Accepts plain integer text, or a double within 1e-6 of a whole number. "3.0" gives 3,
        /// while "3.5" gives null.
        /// </summary>
        private static int? ReadExternalIntAttribute(XElement element, params string[] names)
        {
            var raw = ReadExternalScalarValue(element, names);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            if (TryParseExternalDouble(raw, out var doubleValue))
            {
                var rounded = Math.Round(doubleValue);
                if (Math.Abs(doubleValue - rounded) <= 0.000001)
                {
                    return (int)rounded;
                }
            }

            return null;
        }

        /// <summary>
        /// Tri-state result: 1/true/yes, 0/false/no, and null for anything else after trimming,
        /// such as "on".
        /// </summary>
        private static bool? ReadExternalBoolAttribute(XElement element, params string[] names)
        {
            var raw = ReadExternalScalarValue(element, names);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.Ordinal) ||
                string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(raw, "0", StringComparison.Ordinal) ||
                string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return null;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on every locale. NumberStyles.Float has no
        /// thousands flag, so "1,5" fails. NaN and infinities return false, and callers must ignore
        /// result when the method returns false.
        /// </summary>
        private static bool TryParseExternalDouble(string? value, out double result)
        {
            result = 0;
            return !string.IsNullOrWhiteSpace(value) &&
                   double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
                   double.IsFinite(result);
        }

        /// <summary>
        /// Box test on each axis separately, not Euclidean distance.
        /// </summary>
        private static bool AreExternalPointsNear(Point a, Point b, double tolerance)
        {
            return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        }

        /// <summary>
        /// Returns true only when the file produced at least one item and the workspace was
        /// replaced. Every failure path shows a message and returns false. The current workspace is
        /// untouched until the replacement step.
        /// </summary>
        private bool OpenExternalProjectFromPath(string filePath)
        {
            try
            {
                // A missing file or malformed XML throws here, and the outer catch reports it.
                var xdoc = XDocument.Load(filePath, LoadOptions.None);
                if (xdoc.Root is null)
                {
                    LocalizedMessageBox.Show(this, "Il progetto esterno è vuoto o non valido.", "Apri progetto esterno", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var context = new ExternalImportContext();
                // A later cut setting with the same Index overwrites an earlier one.
                foreach (var setting in ReadExternalCutSettings(xdoc))
                {
                    context.CutSettings[setting.Index] = setting;
                }

                var openedSettings = ReadOpenedExternalLayerSettings(xdoc);
                // Geometry definitions are registered in the context before any root shape is
                // imported.
                RegisterExternalGeometryDefinitions(xdoc.Root, context);

                foreach (var root in EnumerateExternalRootShapes(xdoc.Root))
                {
                    ImportExternalShape(root, Matrix.Identity, null, context);
                }

                InferExternalGenericLineOperationsFromGeometry(context);
                PrepareExternalTextMetricSizing(context);
                // This check runs after inference and sizing but before anything in the workspace
                // changes, so an empty import leaves the current project intact.
                if (context.Items.Count == 0)
                {
                    LocalizedMessageBox.Show(this, "Il progetto esterno non contiene forme supportate da Vectorforge.", "Apri progetto esterno", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // Coordinate normalization applies to every import. Centering on the machine area
                // happens only for bitmap-only projects.
                NormalizeExternalProjectCoordinateSystem(context.Items);
                if (IsExternalBitmapOnlyProject(context.Items))
                {
                    CenterExternalItemsOnConfiguredMachineArea(context.Items);
                }

                // The current project, both history stacks, the path fields and the flags are
                // captured here because the replacement clears all of them.
                var projectData = CreateWorkspaceProjectData();
                var previousUndo = _undoStack.ToArray();
                var previousRedo = _redoStack.ToArray();
                var previousProjectPath = _currentProjectFilePath;
                var previousExternalPath = _openedExternalProjectSourcePath;
                var previousRecoveredPath = _recoveredOriginalProjectPath;
                var previousProjectWasRecovered = _projectWasRecovered;
                var previousHadUnsavedChanges = _projectHasUnsavedChanges;

                // Recovery tracking stays off during the replacement and any restore. The finally
                // block re-enables it even when an exception is rethrown.
                _suppressRecoveryTracking = true;
                try
                {
                    try
                    {
                        ReplaceWorkspaceWithOpenedExternalProject(context, openedSettings);
                    }
                    catch
                    {
                        // The old state is put back first, and then the exception is rethrown so
                        // the outer catch shows the error and returns false.
                        TryRestoreWorkspaceAfterFailedExternalOpen(
                            projectData,
                            previousUndo,
                            previousRedo,
                            previousProjectPath,
                            previousExternalPath,
                            previousRecoveredPath,
                            previousProjectWasRecovered,
                            previousHadUnsavedChanges);
                        throw;
                    }
                }
                finally
                {
                    _suppressRecoveryTracking = false;
                }

                // The workspace is no longer bound to a native project file; only the external
                // source path is kept.
                _currentProjectFilePath = null;
                _openedExternalProjectSourcePath = filePath;
                NotifyProjectOpenedOrResetForRecovery();
                AddRecentProject(filePath);
                RememberDialogFolder(filePath, FileDialogFolderKind.Project);
                UpdateWindowTitle();
                UpdateStatus(Loc.F("Status.027", $"Progetto esterno aperto: {System.IO.Path.GetFileName(filePath)} · {context.Items.Count} oggetti · {_workspaceLayers.Count} layer"));
                CrashReportService.TrackAction($"Apri progetto esterno | file {System.IO.Path.GetFileName(filePath)} | oggetti {context.Items.Count} | layer {_workspaceLayers.Count} | non supportate {context.UnsupportedShapeCount}");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown after a restore, ends here with the
                // exception message.
                LocalizedMessageBox.Show(this, Loc.F("Dynamic.045", $"Apertura progetto esterno non riuscita.\n{ex.Message}"), "Apri progetto esterno", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Reloads the saved project data and rebuilds both stacks. Stack.ToArray lists the top
        /// first, so pushing from the last element to the first restores the original order.
        /// Example: push A then B, and ToArray gives [B, A]; pushing A then B again leaves B on
        /// top. Errors are swallowed so they cannot replace the exception the caller rethrows.
        /// </summary>
        private void TryRestoreWorkspaceAfterFailedExternalOpen(
            WorkspaceProjectData projectData,
            IReadOnlyList<WorkspaceSnapshot> undoHistory,
            IReadOnlyList<WorkspaceSnapshot> redoHistory,
            string? currentProjectPath,
            string? externalSourcePath,
            string? recoveredOriginalPath,
            bool wasRecovered,
            bool hadUnsavedChanges)
        {
            try
            {
                LoadWorkspaceProject(projectData);

                _undoStack.Clear();
                for (var index = undoHistory.Count - 1; index >= 0; index--)
                {
                    _undoStack.Push(undoHistory[index]);
                }

                _redoStack.Clear();
                for (var index = redoHistory.Count - 1; index >= 0; index--)
                {
                    _redoStack.Push(redoHistory[index]);
                }

                _currentProjectFilePath = currentProjectPath;
                _openedExternalProjectSourcePath = externalSourcePath;
                _recoveredOriginalProjectPath = recoveredOriginalPath;
                _projectWasRecovered = wasRecovered;
                _projectHasUnsavedChanges = hadUnsavedChanges;
                UpdateWindowTitle();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empties the workspace (overlays, draft, item visuals, sheets, measurements, guides,
        /// history, selection and layers). It then builds layers from the import, assigns every
        /// item to a layer, adds the items and refreshes the view. Layers are assigned before items
        /// are added.
        /// </summary>
        private void ReplaceWorkspaceWithOpenedExternalProject(
            ExternalImportContext context,
            IReadOnlyDictionary<int, ExternalOpenedLayerSettings> openedSettings)
        {
            ClearCamPreviewOverlay();
            ClearManualPerforationDraft(true);

            // A ToList snapshot is iterated, and visuals are removed from the canvas before the
            // item list is cleared.
            foreach (var item in _workspaceItems.ToList())
            {
                if (item.Visual is not null)
                {
                    WorkspaceCanvas.Children.Remove(item.Visual);
                }
            }
            _workspaceItems.Clear();
            ClearVirtualWorkspaceSheets();
            ClearPinnedMeasurements(false);
            ClearAssemblyGuideState();
            _undoStack.Clear();
            _redoStack.Clear();
            SelectItem(null);

            // The layer list is emptied after the reset regardless of what the reset leaves in it,
            // so only imported layers remain.
            ResetWorkspaceLayersForNewProject();
            _workspaceLayers.Clear();
            _selectedLayerId = null;

            var createdLayersByCut = CreateOpenedExternalWorkspaceLayers(context, openedSettings);
            var fallbackLayers = new Dictionary<OperationKind, WorkspaceLayer>();
            foreach (var item in context.Items)
            {
                WorkspaceLayer layer;
                // The item's cut index must be recorded, non-null and backed by a created layer;
                // otherwise a fallback layer is used.
                if (context.ItemCutIndexes.TryGetValue(item, out var cutIndex) && cutIndex.HasValue && createdLayersByCut.TryGetValue(cutIndex.Value, out var cutLayer))
                {
                    layer = cutLayer;
                }
                else
                {
                    // Guide, EngraveFill and Engrave are kept, and every other operation maps to
                    // Cut. One fallback layer per resulting kind is created on first need. Its
                    // order is the current layer count, which places it after the cut layers.
                    var operation = item.Operation == OperationKind.Guide
                        ? OperationKind.Guide
                        : (item.Operation == OperationKind.EngraveFill ? OperationKind.EngraveFill : (item.Operation == OperationKind.Engrave ? OperationKind.Engrave : OperationKind.Cut));
                    if (!fallbackLayers.TryGetValue(operation, out var fallbackLayer))
                    {
                        fallbackLayer = CreateOpenedExternalFallbackLayer(operation, _workspaceLayers.Count);
                        _workspaceLayers.Add(fallbackLayer);
                        fallbackLayers[operation] = fallbackLayer;
                    }
                    layer = fallbackLayer;
                }

                AssignItemToImportedLayer(item, layer, true);
            }

            NormalizeLayerOrders();
            // Selects the layer with the lowest Order, or null when no layers exist.
            _selectedLayerId = _workspaceLayers
                .OrderBy(layer => layer.Order)
                .FirstOrDefault()?.Id;

            AddWorkspaceItemsBatch(context.Items, false, false);
            EnsureWorkspaceSurfaceSize();
            FitWorkspaceToView();
            RefreshLayerRowsPanel();
            UpdateOperationPanelUI();
            RefreshSelectionVisuals();
            QueueSkiaWorkspaceRenderRefresh();
        }

        /// <summary>
        /// Creates layers only for cut indexes actually used by items, in ascending index order
        /// with orders 0, 1, 2 and so on. Example: items using indexes 5 and 2 give the layer for 2
        /// order 0 and the layer for 5 order 1. Missing cut settings default the operation to Cut.
        /// </summary>
        private Dictionary<int, WorkspaceLayer> CreateOpenedExternalWorkspaceLayers(
            ExternalImportContext context,
            IReadOnlyDictionary<int, ExternalOpenedLayerSettings> openedSettings)
        {
            var usedCutIndexes = context.ItemCutIndexes.Values
                .Where(index => index.HasValue)
                .Select(index => index!.Value)
                .ToHashSet();

            var result = new Dictionary<int, WorkspaceLayer>();
            var order = 0;
            foreach (var cutIndex in usedCutIndexes.OrderBy(value => value))
            {
                context.CutSettings.TryGetValue(cutIndex, out var cutSetting);
                openedSettings.TryGetValue(cutIndex, out var opened);
                // Without opened settings for the index, a default settings object carrying only
                // the index is used.
                opened ??= new ExternalOpenedLayerSettings { Index = cutIndex };

                var operation = cutSetting?.Operation ?? OperationKind.Cut;
                var isImage = cutSetting?.IsImageMode == true;
                // Engrave and EngraveFill both start from engrave defaults. The real operation is
                // written back below, so EngraveFill is preserved.
                var layer = isImage
                    ? CreateDefaultImageLayer(order)
                    : CreateDefaultLayer(operation is OperationKind.Engrave or OperationKind.EngraveFill ? OperationKind.Engrave : operation, order);

                layer.Id = Guid.NewGuid().ToString("N");
                layer.Name = BuildOpenedExternalLayerName(cutIndex, cutSetting?.Name);
                // Color fallback chain: the imported color, then the palette entry for the index,
                // then the next free layer color.
                layer.Color = NormalizeImportedLayerColor(cutSetting?.Color) ?? GetExternalPaletteColor(cutIndex) ?? GetNextAvailableLayerColor();
                layer.Operation = isImage ? OperationKind.Engrave : operation;
                // Values are clamped: speed at least 0.001, power within 0 to 100, at least one
                // pass, and a non-finite kerf becomes 0.
                layer.WorkSpeed = Math.Max(0.001, opened.WorkSpeedMmMin);
                layer.PowerPercent = Math.Clamp(opened.PowerPercent, 0d, 100d);
                layer.Passes = Math.Max(1, opened.Passes);
                layer.IsOutputEnabled = opened.IsOutputEnabled;
                layer.EnableAirAssist = opened.EnableAirAssist;
                layer.KerfOffset = double.IsFinite(opened.KerfOffset) ? opened.KerfOffset : 0d;
                // Forced constant power selects the M3 laser mode, and anything else selects M4.
                layer.LaserMode = opened.ForceConstantPower ? LayerLaserModeM3 : LayerLaserModeM4;
                if (isImage)
                {
                    layer.IsImageLayer = true;
                    layer.ImageMaxPowerPercent = Math.Clamp(opened.PowerPercent, 0d, 100d);
                    // Minimum power is clamped to 0 to 100 and capped at the maximum. Example: max
                    // 60 and min 80 give min 60. PowerPercent then mirrors the maximum.
                    layer.ImageMinPowerPercent = Math.Min(Math.Clamp(cutSetting?.MinPowerPercent ?? 0d, 0d, 100d), layer.ImageMaxPowerPercent);
                    layer.PowerPercent = layer.ImageMaxPowerPercent;
                    layer.ImageDirectMode = false;
                }
                else if (operation == OperationKind.EngraveFill)
                {
                    // Fill spacing is kept within 0.05 to 5 and overscan within 0 to 50 percent.
                    // Smart traversal and the outline pass are switched off.
                    layer.FillSpacing = Math.Clamp(opened.FillSpacing, 0.05, 5d);
                    layer.FillAngleDegrees = NormalizeLayerFillAngle(opened.FillAngleDegrees);
                    layer.FillCrossHatch = opened.FillCrossHatch;
                    layer.FillSmartTraversal = false;
                    layer.FillOverscanEnabled = opened.FillOverscanEnabled;
                    layer.FillOverscanPercent = Math.Clamp(opened.FillOverscanPercent, 0d, 50d);
                    layer.FillOutlineEnabled = false;
                }
                // The order counter advances once per created layer, so orders stay contiguous.
                layer.Order = order++;
                _workspaceLayers.Add(layer);
                result[cutIndex] = layer;
            }

            return result;
        }

        /// <summary>
        /// Fallback layers get a fixed name prefix plus the operation label. EngraveFill layers get
        /// fixed fill defaults: 0.1 spacing with 2.5 percent overscan.
        /// </summary>
        private WorkspaceLayer CreateOpenedExternalFallbackLayer(OperationKind operation, int order)
        {
            var layer = CreateDefaultLayer(operation is OperationKind.Engrave or OperationKind.EngraveFill ? OperationKind.Engrave : operation, order);
            layer.Id = Guid.NewGuid().ToString("N");
            layer.Name = "Esterno - " + GetOperationLabel(operation);
            layer.Operation = operation;
            layer.Order = order;
            if (operation == OperationKind.EngraveFill)
            {
                layer.FillSpacing = 0.1d;
                layer.FillSmartTraversal = false;
                layer.FillOverscanEnabled = true;
                layer.FillOverscanPercent = 2.5d;
                layer.FillOutlineEnabled = false;
            }
            return layer;
        }
    }
}
