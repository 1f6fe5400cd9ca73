/*
 * Handles hit-testing and dragging for several selection handles on the workspace: the
 * corner-radius handle of rectangles and polylines, the per-node handles of a text wave, the
 * curvature handle of text and rectangles, and the resize handles of the selection adorner. Hit
 * tests convert canvas points to viewport points with CanvasToScreen and compare distances against
 * radii multiplied by GetSelectionHandlePreferenceScale. A drag starts in a Begin method, which
 * stores start state in shared fields, sets _interactionMode, captures the mouse and overrides the
 * cursor. Apply methods then read that state on each move, write the item, and refresh the visual,
 * selection and inspector. Curvature moves are throttled to the workspace frame rate through one
 * queued dispatcher operation, which a Flush applies at once and a Cancel drops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsDataFormats = System.Windows.DataFormats;
using WindowsDragEventArgs = System.Windows.DragEventArgs;
using WindowsDragDrop = System.Windows.DragDrop;
using WindowsIDataObject = System.Windows.IDataObject;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsKeyEventArgs = System.Windows.Input.KeyEventArgs;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingImage = System.Drawing.Image;
using DrawingColor = System.Drawing.Color;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingFont = System.Drawing.Font;
using SysPath = System.IO.Path;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using MediaSize = System.Windows.Size;
using MediaRect = System.Windows.Rect;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaPen = System.Windows.Media.Pen;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaRectangleGeometry = System.Windows.Media.RectangleGeometry;
using MediaEllipseGeometry = System.Windows.Media.EllipseGeometry;
using MediaLineGeometry = System.Windows.Media.LineGeometry;
using MediaPolyLineSegment = System.Windows.Media.PolyLineSegment;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Slider = System.Windows.Controls.Slider;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Panel = System.Windows.Controls.Panel;
using TextBlock = System.Windows.Controls.TextBlock;
using Image = System.Windows.Controls.Image;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using MenuItem = System.Windows.Controls.MenuItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Polyline = System.Windows.Shapes.Polyline;
using Timer = System.Windows.Threading.DispatcherTimer;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns the canvas point where the corner-radius measurement line starts. For a polyline it
    /// is the anchor from TryGetPolylineCornerHandleGeometry when that call succeeds. In every
    /// other case it is the top-right corner of bounds, mapped through the curve when the handle is
    /// curved and then rotated with the item. Empty bounds, or a rotation within 0.01 degrees, skip
    /// the rotation.
    /// </summary>
    private System.Windows.Point GetRectangleCornerRadiusAnchorPoint(Rect bounds, WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Polyline &&
            TryGetPolylineCornerHandleGeometry(item, out MediaPoint polylineAnchor, out Vector _))
        {
            return polylineAnchor;
        }

        MediaPoint corner = new MediaPoint(bounds.Right, bounds.Top);
        if (!IsRectangleCornerHandleCurved(item))
        {
            if (bounds.IsEmpty || Math.Abs(item.RotationDegrees) <= 0.01)
            {
                return corner;
            }

            // In the straight case the corner rotates around the centre of the passed bounds. For
            // example, bounds at (0,0) sized 100×50 give a centre of (50,25).
            MediaPoint center = new MediaPoint(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
            return RotatePoint(corner, center, item.RotationDegrees);
        }

        // In the curved case the corner is first mapped through the curve in unrotated space. The
        // result is then rotated around GetItemRotationCenter instead of the bounds centre.
        MediaPoint curvedCorner = MapRectangleControlPointThroughCurve(item, corner);
        if (bounds.IsEmpty || Math.Abs(item.RotationDegrees) <= 0.01)
        {
            return curvedCorner;
        }

        return RotatePoint(curvedCorner, GetItemRotationCenter(item), item.RotationDegrees);
    }

    /// <summary>
    /// True when the viewport point lies within 12 screen units of the handle, times the preference
    /// scale. At scale 1.5, for example, the hit radius is 18. Returns false when nothing is
    /// selected, when the item cannot use the handle, or when the reference bounds are empty.
    /// </summary>
    private bool IsRectangleCornerRadiusHandleAtViewportPoint(System.Windows.Point viewportPoint)
    {
        if (_selectedItem is null || !CanUseRectangleCornerRadiusHandle(_selectedItem))
        {
            return false;
        }

        Rect bounds = GetRectangleCornerRadiusReferenceBounds(_selectedItem);
        if (bounds.IsEmpty)
        {
            return false;
        }

        MediaPoint handle = CanvasToScreen(GetRectangleCornerRadiusHandlePoint(bounds, _selectedItem));
        return (viewportPoint - handle).Length <= 12.0 * GetSelectionHandlePreferenceScale();
    }

    /// <summary>
    /// A wider hover test that decides whether the radius measurement is shown. It is true within
    /// 16 scaled units of the handle or of its anchor, or within 10 scaled units of the segment
    /// joining them. Both endpoints are converted to viewport space first, so all distances are
    /// screen distances.
    /// </summary>
    private bool IsRectangleCornerRadiusMeasurementHoverAtViewportPoint(System.Windows.Point viewportPoint)
    {
        if (_selectedItem is null || !CanUseRectangleCornerRadiusHandle(_selectedItem))
        {
            return false;
        }

        Rect bounds = GetRectangleCornerRadiusReferenceBounds(_selectedItem);
        if (bounds.IsEmpty)
        {
            return false;
        }

        MediaPoint handle = CanvasToScreen(GetRectangleCornerRadiusHandlePoint(bounds, _selectedItem));
        MediaPoint anchor = CanvasToScreen(GetRectangleCornerRadiusAnchorPoint(bounds, _selectedItem));
        double handlePreferenceScale = GetSelectionHandlePreferenceScale();
        double pointHoverRadius = 16.0 * handlePreferenceScale;
        double segmentHoverDistance = 10.0 * handlePreferenceScale;

        if ((viewportPoint - handle).Length <= pointHoverRadius ||
            (viewportPoint - anchor).Length <= pointHoverRadius)
        {
            return true;
        }

        return DistanceFromPointToSegment(viewportPoint, anchor, handle) <= segmentHoverDistance;
    }

    /// <summary>
    /// Hover is forced false while any interaction mode is active. The flag is written, and a Skia
    /// redraw queued, only when the hover state actually changes, so mouse moves that keep the same
    /// state cause no render.
    /// </summary>
    private void UpdateRectangleCornerRadiusMeasurementHover(System.Windows.Point viewportPoint)
    {
        bool hovered = _interactionMode == WorkspaceInteractionMode.None &&
                       IsRectangleCornerRadiusMeasurementHoverAtViewportPoint(viewportPoint);
        if (_isRectangleCornerRadiusMeasurementHovered == hovered)
        {
            return;
        }

        _isRectangleCornerRadiusMeasurementHovered = hovered;
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Uses the same change-only rule: a redraw is queued only if the flag was set.
    /// </summary>
    private void ClearRectangleCornerRadiusMeasurementHover()
    {
        if (!_isRectangleCornerRadiusMeasurementHovered)
        {
            return;
        }

        _isRectangleCornerRadiusMeasurementHovered = false;
        QueueSkiaWorkspaceRenderRefresh();
    }

    /// <summary>
    /// Builds the label drawn next to the handle. While numeric input is active, the chamfer flag
    /// comes from the numeric-edit state instead of the item, so the label follows the mode being
    /// typed.
    /// </summary>
    private string GetRectangleCornerRadiusMeasurementText(WorkspaceItem item)
    {
        bool chamfered = _shapeCornerNumericInputActive
            ? _shapeCornerNumericEditChamfered
            : GetPrimaryShapeCornerChamfered(item);

        // The typed-entry label applies only to the selected item, and an empty or whitespace
        // buffer shows "_" as a placeholder. In corner selection mode the label names how many
        // corners will change; otherwise it addresses all corners and mentions TAB for choosing
        // them.
        if (_shapeCornerNumericInputActive && ReferenceEquals(item, _selectedItem))
        {
            string input = string.IsNullOrWhiteSpace(_shapeCornerNumericInputBuffer) ? "_" : _shapeCornerNumericInputBuffer;
            if (_shapeCornerSelectionModeActive)
            {
                string cornerLabel = _shapeCornerSelectedIndices.Count == 1
                    ? "1 angolo"
                    : $"{_shapeCornerSelectedIndices.Count} angoli";
                return chamfered
                    ? cornerLabel + " · Smusso " + input + " mm · INVIO"
                    : cornerLabel + " · R " + input + " mm · INVIO";
            }

            return chamfered
                ? "Tutti · Smusso " + input + " mm · TAB: scegli · INVIO"
                : "Tutti · R " + input + " mm · TAB: scegli · INVIO";
        }

        // When corners have mixed individual treatments, the primary corner value is shown and the
        // mixed-corners suffix is appended. Otherwise the clamped uniform radius is shown. A value
        // within 0.001 of zero counts as a sharp corner.
        bool mixedCorners = HasIndividualShapeCornerTreatments(item);
        double value = mixedCorners ? GetPrimaryShapeCornerValue(item) : GetClampedRectangleCornerRadius(item);
        string suffix = mixedCorners ? " · angoli misti" : string.Empty;

        if (Math.Abs(value) <= 0.001)
        {
            if (chamfered)
            {
                return "Smusso · 0 mm" + suffix;
            }

            return item.Kind == WorkspaceItemKind.Rectangle
                ? "Angolo vivo · 90°" + suffix
                : "Angoli vivi · R 0 mm" + suffix;
        }

        // Chamfer values are shown as magnitudes. Rectangles also state the 45° cut angle.
        if (chamfered)
        {
            return item.Kind == WorkspaceItemKind.Rectangle
                ? $"Smusso · {Math.Abs(value):0.##} mm · 45°{suffix}"
                : $"Smusso · {Math.Abs(value):0.##} mm{suffix}";
        }

        // A negative radius denotes a concave corner, and the sign is dropped for display. For
        // example, -3.456 on a rectangle reads "Concavo · R 3.46 mm · arco 90°".
        string shapeLabel = value < 0.0 ? "Concavo" : "Arrotondato";
        return item.Kind == WorkspaceItemKind.Rectangle
            ? $"{shapeLabel} · R {Math.Abs(value):0.##} mm · arco 90°{suffix}"
            : $"{shapeLabel} · R {Math.Abs(value):0.##} mm{suffix}";
    }

    /// <summary>
    /// Switches all corners between chamfer and rounded mode after saving an undo state. The call
    /// is ignored when nothing is selected, when the item is unsupported, or when it is locked.
    /// </summary>
    private void ToggleRectangleCornerStyleFromHandle()
    {
        if (_selectedItem is null || !CanUseRectangleCornerRadiusHandle(_selectedItem) || IsItemLocked(_selectedItem))
        {
            return;
        }

        SaveStateForUndo("ToggleRectangleCornerStyleFromHandle");
        double currentValue = GetPrimaryShapeCornerValue(_selectedItem);
        bool chamfered = !GetPrimaryShapeCornerChamfered(_selectedItem);
        // Clearing individual treatments first makes the toggle replace any mixed per-corner setup
        // with one uniform setting.
        ClearIndividualShapeCornerTreatments(_selectedItem);
        _selectedItem.IsRectangleCornerChamfered = chamfered;
        // Chamfers cannot be negative, so a concave value keeps its magnitude when switching to
        // chamfer: -4 becomes 4. Switching to rounding keeps the value as it is. The value is then
        // clamped to [0, max] for a chamfer or [-max, max] for rounding; with a max of 10, a value
        // of 12 becomes 10.
        _selectedItem.RectangleCornerRadius = chamfered && currentValue < 0.0 ? Math.Abs(currentValue) : currentValue;
        double maxRadius = GetMaxRectangleCornerRadius(_selectedItem);
        _selectedItem.RectangleCornerRadius = _selectedItem.IsRectangleCornerChamfered
            ? Math.Clamp(_selectedItem.RectangleCornerRadius, 0.0, maxRadius)
            : Math.Clamp(_selectedItem.RectangleCornerRadius, -maxRadius, maxRadius);

        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus(_selectedItem.IsRectangleCornerChamfered
            ? "Maniglia angoli: modalità SMUSSO. Trascina per regolare oppure premi TAB durante il trascinamento per inserire i millimetri."
            : "Maniglia angoli: modalità ARROTONDAMENTO. Trascina per regolare oppure premi TAB durante il trascinamento per inserire il raggio.");
    }

    /// <summary>
    /// Starts a corner-radius drag at canvasPoint after resetting any numeric input. It stores the
    /// start point, the start chamfer mode and the start signed radius. That radius is clamped to
    /// [0, max] when chamfered and to [-max, max] otherwise. It then enters RectangleCornerRadius
    /// mode with mouse capture, and the measurement stays visible during the drag.
    /// </summary>
    private void BeginRectangleCornerRadiusDrag(System.Windows.Point canvasPoint)
    {
        if (_selectedItem is null || !CanUseRectangleCornerRadiusHandle(_selectedItem))
        {
            return;
        }

        ResetShapeCornerNumericInputState();
        _rectangleCornerRadiusDragTracking = true;
        _isRectangleCornerRadiusMeasurementHovered = true;
        // Curved rectangles and all polylines are dragged along a linear axis. Straight rectangles
        // instead use the diagonal pointer delta in ApplyRectangleCornerRadiusFromCurrentPoint.
        _rectangleCornerRadiusDragUsesCurvedLinearAxis =
            IsRectangleCornerHandleCurved(_selectedItem) || _selectedItem.Kind == WorkspaceItemKind.Polyline;

        Rect bounds = GetRectangleCornerRadiusReferenceBounds(_selectedItem);
        double maxRadius = GetMaxRectangleCornerRadius(_selectedItem);
        _rectangleCornerRadiusDragStartCanvasPoint = canvasPoint;
        double startValue = GetPrimaryShapeCornerValue(_selectedItem);
        _rectangleCornerRadiusDragStartChamfered = GetPrimaryShapeCornerChamfered(_selectedItem);
        _rectangleCornerRadiusDragStartSignedRadius = Math.Clamp(
            startValue,
            _rectangleCornerRadiusDragStartChamfered ? 0.0 : -maxRadius,
            maxRadius);

        if (_rectangleCornerRadiusDragUsesCurvedLinearAxis)
        {
            // A polyline takes its axis from its own geometry. When that query fails, or for a
            // curved rectangle, the rectangle branch stores the starting handle distance and axis,
            // so later moves can add the projected delta to that distance.
            if (_selectedItem.Kind == WorkspaceItemKind.Polyline &&
                TryGetPolylineCornerHandleGeometry(_selectedItem, out MediaPoint _, out Vector polylineAxis))
            {
                _rectangleCornerRadiusDragAxis = polylineAxis;
            }
            else
            {
                _rectangleCornerRadiusDragStartHandleDistance =
                    GetRectangleCornerRadiusHandleDistance(_rectangleCornerRadiusDragStartSignedRadius, maxRadius);
                _rectangleCornerRadiusDragAxis = GetCurvedRectangleCornerRadiusHandleAxis(bounds, _selectedItem);
            }
        }

        _interactionMode = WorkspaceInteractionMode.RectangleCornerRadius;
        WorkspaceCanvas.CaptureMouse();
        Mouse.OverrideCursor = Cursors.Hand;
        UpdateStatus(_rectangleCornerRadiusDragStartChamfered
            ? "Modifica smusso: trascina per regolare. Tenendo premuto il mouse, premi TAB per inserire la misura esatta."
            : _selectedItem.Kind == WorkspaceItemKind.Polyline
                ? "Modifica raggio: trascina per arrotondare tutti i vertici. Tenendo premuto il mouse, premi TAB per inserire la misura esatta."
                : "Modifica angoli: trascina per regolare. Tenendo premuto il mouse, premi TAB per inserire il raggio esatto.");
    }

    /// <summary>
    /// Turns the current pointer position into a new uniform corner value. Nothing happens while
    /// typed numeric input is active. Polylines, straight rectangles and curved rectangles each use
    /// their own mapping, and all three share the chamfer clamp and the write step below.
    /// </summary>
    private void ApplyRectangleCornerRadiusFromCurrentPoint(System.Windows.Point canvasPoint)
    {
        if (_shapeCornerNumericInputActive || _selectedItem is null || !CanUseRectangleCornerRadiusHandle(_selectedItem))
        {
            return;
        }

        Rect bounds = GetRectangleCornerRadiusReferenceBounds(_selectedItem);
        double maxRadius = GetMaxRectangleCornerRadius(_selectedItem);
        // When the maximum radius is 0.001 or less there is no range to adjust, so the item is
        // left unchanged.
        if (bounds.IsEmpty || maxRadius <= 0.001)
        {
            return;
        }

        double radius;
        if (_selectedItem.Kind == WorkspaceItemKind.Polyline)
        {
            // The polyline axis is read again on every move through the out parameter, so the
            // projection follows the current geometry. The branch stops if the drag was not
            // started as a linear-axis drag or if either geometry query fails.
            if (!_rectangleCornerRadiusDragTracking ||
                !_rectangleCornerRadiusDragUsesCurvedLinearAxis ||
                !TryGetPolylineCornerHandleGeometry(_selectedItem, out MediaPoint _, out _rectangleCornerRadiusDragAxis) ||
                !TryGetPolylineCornerHandleTravelFactors(_selectedItem, out double _, out double handleTravelFactor))
            {
                return;
            }

            // Vector.Multiply of two vectors is their dot product, which gives the pointer travel
            // along the axis. Dividing by the travel factor, which has a floor of 0.0001 to avoid
            // a zero divisor, converts handle travel into radius. For example, a start of 2, a
            // projection of 6 and a factor of 2 give 5 before clamping.
            double projectedDelta = Vector.Multiply(canvasPoint - _rectangleCornerRadiusDragStartCanvasPoint, _rectangleCornerRadiusDragAxis);
            double travelFactor = Math.Max(0.0001, handleTravelFactor);
            radius = Math.Clamp(
                _rectangleCornerRadiusDragStartSignedRadius + projectedDelta / travelFactor,
                _rectangleCornerRadiusDragStartChamfered ? 0.0 : -maxRadius,
                maxRadius);
            if (Math.Abs(radius) < 0.01)
            {
                radius = 0.0;
            }
        }
        else if (!IsRectangleCornerHandleCurved(_selectedItem))
        {
            // For a straight rectangle, both points are rotated back around the bounds centre so
            // the delta is measured in the item's own axes.
            MediaPoint currentPoint = canvasPoint;
            MediaPoint startPoint = _rectangleCornerRadiusDragStartCanvasPoint;
            if (Math.Abs(_selectedItem.RotationDegrees) > 0.01)
            {
                MediaPoint center = new MediaPoint(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
                currentPoint = RotatePoint(canvasPoint, center, -_selectedItem.RotationDegrees);
                startPoint = RotatePoint(_rectangleCornerRadiusDragStartCanvasPoint, center, -_selectedItem.RotationDegrees);
            }

            Vector delta = currentPoint - startPoint;
            // Moving the top-right handle left or down raises the radius by half of (-dx + dy).
            // For example, a delta of (-4, 6) adds (4 + 6) / 2 = 5. Moving right and up lowers it
            // into concave values. Results under 0.05 snap to zero.
            double radiusDelta = (-delta.X + delta.Y) * 0.5;
            radius = Math.Clamp(_rectangleCornerRadiusDragStartSignedRadius + radiusDelta, -maxRadius, maxRadius);
            if (Math.Abs(radius) < 0.05)
            {
                radius = 0.0;
            }
        }
        else
        {
            // If the drag state was not set up as a linear-axis drag, the first move initialises
            // it from the current point and the current clamped radius, then returns without
            // changing the item. Later moves use that stored state.
            if (!_rectangleCornerRadiusDragTracking || !_rectangleCornerRadiusDragUsesCurvedLinearAxis)
            {
                _rectangleCornerRadiusDragTracking = true;
                _rectangleCornerRadiusDragUsesCurvedLinearAxis = true;
                _rectangleCornerRadiusDragStartCanvasPoint = canvasPoint;
                _rectangleCornerRadiusDragStartHandleDistance = GetRectangleCornerRadiusHandleDistance(
                    Math.Clamp(GetClampedRectangleCornerRadius(_selectedItem), -maxRadius, maxRadius),
                    maxRadius);
                _rectangleCornerRadiusDragAxis = GetCurvedRectangleCornerRadiusHandleAxis(bounds, _selectedItem);
                return;
            }

            // The projection along the axis is divided by √2 before it is added to the start
            // handle distance. For instance, a projection of 14.14 adds about 10.
            // GetRectangleCornerRadiusFromHandleDistance then turns the distance back into a
            // radius.
            double projectedDelta = Vector.Multiply(canvasPoint - _rectangleCornerRadiusDragStartCanvasPoint, _rectangleCornerRadiusDragAxis);
            double handleDistance = _rectangleCornerRadiusDragStartHandleDistance + projectedDelta / Math.Sqrt(2.0);
            radius = GetRectangleCornerRadiusFromHandleDistance(handleDistance, maxRadius);
            if (Math.Abs(radius) < 0.01)
            {
                radius = 0.0;
            }
        }

        // A drag that began in chamfer mode never produces a negative value, whichever branch
        // computed the radius.
        if (_rectangleCornerRadiusDragStartChamfered)
        {
            radius = Math.Clamp(radius, 0.0, maxRadius);
        }

        // The method returns early when there are no individual treatments, the chamfer mode
        // matches, and the uniform radius differs by at most 1e-06. This avoids refreshing
        // visuals, inspector and status on moves that change nothing.
        if (!HasIndividualShapeCornerTreatments(_selectedItem) &&
            _selectedItem.IsRectangleCornerChamfered == _rectangleCornerRadiusDragStartChamfered &&
            Math.Abs(_selectedItem.RectangleCornerRadius - radius) <= 1e-06)
        {
            return;
        }

        // Any per-corner treatments are dropped, so the drag always results in one uniform value
        // for all corners.
        ClearIndividualShapeCornerTreatments(_selectedItem);
        _selectedItem.IsRectangleCornerChamfered = _rectangleCornerRadiusDragStartChamfered;
        _selectedItem.RectangleCornerRadius = radius;
        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus(_rectangleCornerRadiusDragStartChamfered
            ? Loc.F("FinalDynamic.046", $"Smusso angoli: {radius:0.##} mm. Premi TAB per inserire un valore preciso.")
            : radius < 0.0
                ? $"Angoli concavi: {Math.Abs(radius):0.##} mm. Premi TAB per inserire un valore preciso."
                : $"Arrotondamento angoli: {radius:0.##} mm. Premi TAB per inserire un valore preciso.");
    }

    /// <summary>
    /// Returns the canvas positions of the wave nodes. Node i sits at fraction t = i/(count-1)
    /// across the reference bounds, 9 units below the bottom edge plus its stored offset, and is
    /// then rotated around the item's rotation centre. With 5 nodes, t is 0, 0.25, 0.5, 0.75 and 1;
    /// a single node sits at the left edge.
    /// </summary>
    private IReadOnlyList<System.Windows.Point> GetTextWaveNodeCanvasPoints(WorkspaceItem item)
    {
        if (item.Kind != WorkspaceItemKind.Text || !item.IsTextWaveEnabled)
        {
            return Array.Empty<MediaPoint>();
        }

        // Offsets are ensured before the loop because it reads one offset per node index. The
        // result is empty for non-text items, a disabled wave, or bounds of zero width.
        EnsureTextWaveNodeOffsets(item);
        Rect bounds = GetTextCurveReferenceBounds(item);
        if (bounds.IsEmpty || bounds.Width <= 0.001)
        {
            return Array.Empty<MediaPoint>();
        }

        MediaPoint rotationCenter = GetItemRotationCenter(item);
        List<MediaPoint> points = new List<MediaPoint>(item.TextWaveNodeCount);
        for (int index = 0; index < item.TextWaveNodeCount; index++)
        {
            double t = item.TextWaveNodeCount <= 1 ? 0.0 : (double)index / (item.TextWaveNodeCount - 1);
            MediaPoint node = new MediaPoint(bounds.Left + bounds.Width * t, bounds.Bottom + 9.0 + item.TextWaveNodeOffsets[index]);
            points.Add(RotatePoint(node, rotationCenter, item.RotationDegrees));
        }

        return points;
    }

    /// <summary>
    /// Samples the guide curve drawn through the nodes using max(32, nodes × 12) segments, which
    /// yields sampleCount + 1 points. For example, 4 nodes give 48 segments and 49 points. Each
    /// vertical offset comes from EvaluateTextWaveOffset at t, on the same baseline 9 units below
    /// the bounds that the nodes use.
    /// </summary>
    private IReadOnlyList<System.Windows.Point> GetTextWaveGuideCanvasPoints(WorkspaceItem item)
    {
        if (item.Kind != WorkspaceItemKind.Text || !item.IsTextWaveEnabled)
        {
            return Array.Empty<MediaPoint>();
        }

        EnsureTextWaveNodeOffsets(item);
        Rect bounds = GetTextCurveReferenceBounds(item);
        if (bounds.IsEmpty || bounds.Width <= 0.001)
        {
            return Array.Empty<MediaPoint>();
        }

        int sampleCount = Math.Max(32, item.TextWaveNodeCount * 12);
        MediaPoint rotationCenter = GetItemRotationCenter(item);
        List<MediaPoint> points = new List<MediaPoint>(sampleCount + 1);
        for (int index = 0; index <= sampleCount; index++)
        {
            double t = (double)index / sampleCount;
            MediaPoint sample = new MediaPoint(
                bounds.Left + bounds.Width * t,
                bounds.Bottom + 9.0 + EvaluateTextWaveOffset(item.TextWaveNodeOffsets, t));
            points.Add(RotatePoint(sample, rotationCenter, item.RotationDegrees));
        }

        return points;
    }

    /// <summary>
    /// Returns the index of the wave node under the viewport point, or -1 when there is none. It
    /// requires exactly one selected item, which must be an unlocked text item with the wave
    /// enabled. Nodes are searched from last to first, so where nodes overlap the higher index
    /// wins.
    /// </summary>
    private int GetTextWaveNodeAtViewportPoint(System.Windows.Point viewportPoint)
    {
        if (_selectedItem is null ||
            _selectedItem.Kind != WorkspaceItemKind.Text ||
            !_selectedItem.IsTextWaveEnabled ||
            IsItemLocked(_selectedItem) ||
            GetSelectedItems().Count != 1)
        {
            return -1;
        }

        IReadOnlyList<MediaPoint> nodes = GetTextWaveNodeCanvasPoints(_selectedItem);
        double hitRadius = 12.0 * GetSelectionHandlePreferenceScale();
        for (int index = nodes.Count - 1; index >= 0; index--)
        {
            MediaPoint screenNode = CanvasToScreen(nodes[index]);
            if ((viewportPoint - screenNode).Length <= hitRadius)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Starts dragging one wave node. The index is checked against the offsets list only after the
    /// list is ensured, then stored for the Apply calls. The status line shows the node number
    /// counted from one.
    /// </summary>
    private void BeginTextWaveNodeDrag(int nodeIndex)
    {
        if (_selectedItem is null || _selectedItem.Kind != WorkspaceItemKind.Text || !_selectedItem.IsTextWaveEnabled)
        {
            return;
        }

        EnsureTextWaveNodeOffsets(_selectedItem);
        if (nodeIndex < 0 || nodeIndex >= _selectedItem.TextWaveNodeOffsets.Count)
        {
            return;
        }

        _activeTextWaveNodeIndex = nodeIndex;
        _interactionMode = WorkspaceInteractionMode.TextWaveNode;
        WorkspaceCanvas.CaptureMouse();
        Mouse.OverrideCursor = Cursors.SizeNS;
        UpdateStatus(Loc.F("Status.108", $"Onda testo: trascina il nodo {nodeIndex + 1}/{_selectedItem.TextWaveNodeCount} verso l'alto o il basso."));
    }

    /// <summary>
    /// Sets the active node's offset from the pointer's vertical position in the item's unrotated
    /// frame, measured from the same baseline 9 units below the bounds. Only Y is used, so
    /// horizontal pointer movement never shifts a node along the text.
    /// </summary>
    private void ApplyTextWaveNodeFromCurrentPoint(System.Windows.Point canvasPoint)
    {
        if (_selectedItem is null ||
            _selectedItem.Kind != WorkspaceItemKind.Text ||
            !_selectedItem.IsTextWaveEnabled ||
            _activeTextWaveNodeIndex < 0)
        {
            return;
        }

        EnsureTextWaveNodeOffsets(_selectedItem);
        if (_activeTextWaveNodeIndex >= _selectedItem.TextWaveNodeOffsets.Count)
        {
            return;
        }

        Rect bounds = GetTextCurveReferenceBounds(_selectedItem);
        if (bounds.IsEmpty)
        {
            return;
        }

        MediaPoint localPoint = RotatePoint(canvasPoint, GetItemRotationCenter(_selectedItem), -_selectedItem.RotationDegrees);
        double baseline = bounds.Bottom + 9.0;
        // The offset range scales with the text height but never falls below 20. A height of 10
        // gives ±30, a height of 4 gives ±20, and values under 0.03 snap to zero.
        double maxOffset = Math.Max(20.0, bounds.Height * 3.0);
        double offset = Math.Clamp(localPoint.Y - baseline, -maxOffset, maxOffset);
        if (Math.Abs(offset) < 0.03)
        {
            offset = 0.0;
        }

        _selectedItem.TextWaveNodeOffsets[_activeTextWaveNodeIndex] = offset;
        ApplyItemToVisual(_selectedItem, true, true);
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateStatus(Loc.F("Status.109", $"Onda testo · nodo {_activeTextWaveNodeIndex + 1}: {offset:0.##} mm."));
    }

    /// <summary>
    /// The curvature anchor is the bottom centre of the text-curve reference bounds, rotated with
    /// the item around its rotation centre.
    /// </summary>
    private System.Windows.Point GetTextCurveAnchorPoint(WorkspaceItem item)
    {
        Rect bounds = GetTextCurveReferenceBounds(item);
        return RotatePoint(
            new MediaPoint(bounds.Left + bounds.Width / 2.0, bounds.Bottom),
            GetItemRotationCenter(item),
            item.RotationDegrees);
    }

    /// <summary>
    /// The handle hangs below the bottom centre by the base canvas offset plus the current
    /// TextCurveAmount, so it moves with the curvature. The point is then rotated with the item.
    /// </summary>
    private System.Windows.Point GetTextCurveHandlePoint(Rect bounds, WorkspaceItem item)
    {
        Rect referenceBounds = GetTextCurveReferenceBounds(item);
        return RotatePoint(
            new MediaPoint(
                referenceBounds.Left + referenceBounds.Width / 2.0,
                referenceBounds.Bottom + GetTextCurveHandleBaseOffsetCanvas() + item.TextCurveAmount),
            GetItemRotationCenter(item),
            item.RotationDegrees);
    }

    /// <summary>
    /// Hit test for the curvature handle with a radius of 12 times the preference scale. It applies
    /// to rectangles and to text without the wave, and only for a single unlocked selection with
    /// non-empty item bounds.
    /// </summary>
    private bool IsTextCurveHandleAtViewportPoint(System.Windows.Point viewportPoint)
    {
        if (_selectedItem is null ||
            (_selectedItem.Kind != WorkspaceItemKind.Text && _selectedItem.Kind != WorkspaceItemKind.Rectangle) ||
            (_selectedItem.Kind == WorkspaceItemKind.Text && _selectedItem.IsTextWaveEnabled) ||
            IsItemLocked(_selectedItem) ||
            GetSelectedItems().Count != 1)
        {
            return false;
        }

        Rect bounds = GetItemBounds(_selectedItem);
        if (bounds.IsEmpty)
        {
            return false;
        }

        MediaPoint handle = CanvasToScreen(GetTextCurveHandlePoint(bounds, _selectedItem));
        return (viewportPoint - handle).Length <= 12.0 * GetSelectionHandlePreferenceScale();
    }

    /// <summary>
    /// Starts a curvature drag, using the same eligibility rules as the hit test. Any queued apply
    /// is cancelled, cached live layouts are cleared, the mouse is captured, and the render
    /// snapshot and interaction performance mode are refreshed.
    /// </summary>
    private void BeginTextCurveDrag()
    {
        if (_selectedItem is null ||
            (_selectedItem.Kind != WorkspaceItemKind.Text && _selectedItem.Kind != WorkspaceItemKind.Rectangle) ||
            (_selectedItem.Kind == WorkspaceItemKind.Text && _selectedItem.IsTextWaveEnabled) ||
            IsItemLocked(_selectedItem))
        {
            return;
        }

        CancelQueuedTextCurve();
        // Setting the last-apply time to DateTime.MinValue makes the throttle see a long-elapsed
        // interval, so the first queued move is applied without waiting.
        _lastTextCurveApplyUtc = DateTime.MinValue;
        ClearCurvedRectangleLiveDragLayouts();
        _interactionMode = WorkspaceInteractionMode.TextCurve;
        WorkspaceCanvas.CaptureMouse();
        Mouse.OverrideCursor = Cursors.Hand;
        RefreshSkiaWorkspaceRenderSnapshot();
        UpdateWorkspaceInteractionPerformanceMode();
        string itemLabel = _selectedItem.Kind == WorkspaceItemKind.Rectangle ? "rettangolo" : "testo";
        UpdateStatus(Loc.F("Status.110", $"Curvatura {itemLabel}: trascina la maniglia su/giù fino a 360°. Posizione e rotazione restano invariate."));
    }

    /// <summary>
    /// Derives the curvature amount from the pointer's Y in the unrotated frame, relative to the
    /// handle base (bottom plus base offset). It is clamped to ±GetTextCurveMaximumAmount(height),
    /// and changes of 0.0001 or less are ignored. The centre offset is reset to zero before that
    /// check, so it is reset even when the method returns early.
    /// </summary>
    private void ApplyTextCurveFromCurrentPoint(System.Windows.Point canvasPoint)
    {
        if (_selectedItem is null ||
            (_selectedItem.Kind != WorkspaceItemKind.Text && _selectedItem.Kind != WorkspaceItemKind.Rectangle))
        {
            return;
        }

        Rect bounds = GetTextCurveReferenceBounds(_selectedItem);
        if (bounds.IsEmpty || bounds.Width <= 0.001)
        {
            return;
        }

        MediaPoint localPoint = RotatePoint(canvasPoint, GetItemRotationCenter(_selectedItem), -_selectedItem.RotationDegrees);
        double maxAmount = GetTextCurveMaximumAmount(bounds.Height);
        // Position and rotation are captured before the amount changes and written back
        // afterwards, keeping the item in place while it bends.
        double rotationDegrees = _selectedItem.RotationDegrees;
        double x = _selectedItem.X;
        double y = _selectedItem.Y;
        _selectedItem.TextCurveCenterOffset = 0.0;
        double amount = Math.Clamp(localPoint.Y - (bounds.Bottom + GetTextCurveHandleBaseOffsetCanvas()), -maxAmount, maxAmount);
        if (Math.Abs(amount - _selectedItem.TextCurveAmount) <= 0.0001)
        {
            return;
        }

        _selectedItem.TextCurveAmount = amount;
        _selectedItem.X = x;
        _selectedItem.Y = y;
        _selectedItem.RotationDegrees = rotationDegrees;
        // Only the item visual is updated on each move. Selection visuals and the inspector are
        // not refreshed here, unlike the corner and wave handlers.
        ApplyItemToVisual(_selectedItem, false, true);
        double sweepDegrees = GetTextCurveSweepDegrees(_selectedItem.TextCurveAmount, bounds.Height);
        string itemLabel = _selectedItem.Kind == WorkspaceItemKind.Rectangle ? "rettangolo" : "testo";
        UpdateStatus(Loc.F("FinalDynamic.087", $"Curvatura {itemLabel}: {sweepDegrees:0.#}° · posizione bloccata."));
    }

    /// <summary>
    /// Throttles curvature moves. The latest point is always stored, and if an operation is already
    /// pending or executing the call returns, because that operation reads the stored point when it
    /// runs. A limit of 20, 30 or 60 fps is honoured; any other value counts as 60.
    /// </summary>
    private void QueueTextCurveFromCurrentPoint(System.Windows.Point canvasPoint)
    {
        _queuedTextCurveCanvasPoint = canvasPoint;

        if (_queuedTextCurveOperation is
            { Status: System.Windows.Threading.DispatcherOperationStatus.Pending or
                       System.Windows.Threading.DispatcherOperationStatus.Executing })
        {
            return;
        }

        int frameRateLimit = GetWorkspaceFrameRateLimit();
        int targetFrameRate = frameRateLimit is 20 or 30 or 60 ? frameRateLimit : 60;
        // The wait is the frame period minus the time since the last apply. At 30 fps, a period of
        // 33.3 ms with 10 ms elapsed leaves 23.3 ms. When the wait is already zero or negative,
        // the apply is scheduled at once.
        TimeSpan remaining = TimeSpan.FromSeconds(1.0 / targetFrameRate) - (DateTime.UtcNow - _lastTextCurveApplyUtc);
        if (remaining <= TimeSpan.Zero)
        {
            ScheduleQueuedTextCurveApply();
            return;
        }

        // The timer is created on first use and restarted on every call, so only one tick is ever
        // pending. Its interval has a floor of 1 ms.
        _textCurveThrottleTimer ??= CreateTextCurveThrottleTimer();
        _textCurveThrottleTimer.Stop();
        _textCurveThrottleTimer.Interval = remaining < TimeSpan.FromMilliseconds(1)
            ? TimeSpan.FromMilliseconds(1)
            : remaining;
        _textCurveThrottleTimer.Start();
    }

    /// <summary>
    /// The timer acts as a one-shot by stopping itself on each tick before scheduling the apply.
    /// The 16 ms interval is replaced by QueueTextCurveFromCurrentPoint before the timer is
    /// started.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer CreateTextCurveThrottleTimer()
    {
        System.Windows.Threading.DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };

        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ScheduleQueuedTextCurveApply();
        };

        return timer;
    }

    /// <summary>
    /// Posts at most one apply operation, at Render priority. The callback clears the field first
    /// so a new operation can be queued. It skips the work if the drag has ended or the selection
    /// is gone, applies the latest stored point, and records the time for the throttle.
    /// </summary>
    private void ScheduleQueuedTextCurveApply()
    {
        if (_queuedTextCurveOperation is
            { Status: System.Windows.Threading.DispatcherOperationStatus.Pending or
                       System.Windows.Threading.DispatcherOperationStatus.Executing })
        {
            return;
        }

        _queuedTextCurveOperation = Dispatcher.BeginInvoke((Action)(() =>
        {
            _queuedTextCurveOperation = null;
            if (_interactionMode != WorkspaceInteractionMode.TextCurve ||
                _selectedItem is null)
            {
                return;
            }

            ApplyTextCurveFromCurrentPoint(_queuedTextCurveCanvasPoint);
            _lastTextCurveApplyUtc = DateTime.UtcNow;
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Applies the final point synchronously. It stops the timer and aborts a still-pending
    /// operation, but an executing one is only forgotten. It then applies the given point if the
    /// TextCurve drag is still active, so the last position is never lost to the throttle.
    /// </summary>
    private void FlushQueuedTextCurveFromCurrentPoint(System.Windows.Point canvasPoint)
    {
        _textCurveThrottleTimer?.Stop();

        if (_queuedTextCurveOperation is
            { Status: System.Windows.Threading.DispatcherOperationStatus.Pending })
        {
            _queuedTextCurveOperation.Abort();
        }

        _queuedTextCurveOperation = null;

        if (_interactionMode != WorkspaceInteractionMode.TextCurve ||
            _selectedItem is null)
        {
            return;
        }

        ApplyTextCurveFromCurrentPoint(canvasPoint);
        _lastTextCurveApplyUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Performs the same timer and queue cleanup as the flush but applies nothing.
    /// </summary>
    private void CancelQueuedTextCurve()
    {
        _textCurveThrottleTimer?.Stop();

        if (_queuedTextCurveOperation is
            { Status: System.Windows.Threading.DispatcherOperationStatus.Pending })
        {
            _queuedTextCurveOperation.Abort();
        }

        _queuedTextCurveOperation = null;
    }

    /// <summary>
    /// Hit-tests the resize handles on the axis-aligned selection adorner bounds. Corners are
    /// checked first as circles of 10 scaled units, in the order top-left, top-right, bottom-left,
    /// bottom-right. Corners therefore win over edges, and earlier corners win over later ones on
    /// tiny selections.
    /// </summary>
    private ResizeHandleKind GetResizeHandleAtViewportPoint(System.Windows.Point viewportPoint)
    {
        if (_selectedItem is null)
        {
            return ResizeHandleKind.None;
        }

        Rect bounds = GetSelectionAdornerBounds();
        if (bounds.IsEmpty)
        {
            return ResizeHandleKind.None;
        }

        // Hit-test screen sizes stay constant while zooming.
        double handlePreferenceScale = GetSelectionHandlePreferenceScale();
        const double cornerHitSize = 10.0;
        const double edgeHitWidth = 8.0;
        const double edgeHitLength = 6.0;

        MediaPoint topLeft = CanvasToScreen(new MediaPoint(bounds.Left, bounds.Top));
        MediaPoint topRight = CanvasToScreen(new MediaPoint(bounds.Right, bounds.Top));
        MediaPoint bottomLeft = CanvasToScreen(new MediaPoint(bounds.Left, bounds.Bottom));
        MediaPoint bottomRight = CanvasToScreen(new MediaPoint(bounds.Right, bounds.Bottom));

        double cornerHit = cornerHitSize * handlePreferenceScale;
        if ((viewportPoint - topLeft).Length <= cornerHit)
        {
            return ResizeHandleKind.TopLeft;
        }

        if ((viewportPoint - topRight).Length <= cornerHit)
        {
            return ResizeHandleKind.TopRight;
        }

        if ((viewportPoint - bottomLeft).Length <= cornerHit)
        {
            return ResizeHandleKind.BottomLeft;
        }

        if ((viewportPoint - bottomRight).Length <= cornerHit)
        {
            return ResizeHandleKind.BottomRight;
        }

        // Edge handles at the side midpoints are rectangles 8 units along the edge and 6 units
        // across it, both scaled. At scale 1, the top handle accepts points within 8 horizontally
        // and 6 vertically of the top midpoint; the left and right handles swap the two axes.
        double edgeWidth = edgeHitWidth * handlePreferenceScale;
        double edgeLength = edgeHitLength * handlePreferenceScale;
        MediaPoint top = CanvasToScreen(new MediaPoint(bounds.Left + bounds.Width / 2.0, bounds.Top));
        MediaPoint right = CanvasToScreen(new MediaPoint(bounds.Right, bounds.Top + bounds.Height / 2.0));
        MediaPoint bottom = CanvasToScreen(new MediaPoint(bounds.Left + bounds.Width / 2.0, bounds.Bottom));
        MediaPoint left = CanvasToScreen(new MediaPoint(bounds.Left, bounds.Top + bounds.Height / 2.0));

        if (Math.Abs(viewportPoint.X - top.X) <= edgeWidth && Math.Abs(viewportPoint.Y - top.Y) <= edgeLength)
        {
            return ResizeHandleKind.Top;
        }

        if (Math.Abs(viewportPoint.X - right.X) <= edgeLength && Math.Abs(viewportPoint.Y - right.Y) <= edgeWidth)
        {
            return ResizeHandleKind.Right;
        }

        if (Math.Abs(viewportPoint.X - bottom.X) <= edgeWidth && Math.Abs(viewportPoint.Y - bottom.Y) <= edgeLength)
        {
            return ResizeHandleKind.Bottom;
        }

        if (Math.Abs(viewportPoint.X - left.X) <= edgeLength && Math.Abs(viewportPoint.Y - left.Y) <= edgeWidth)
        {
            return ResizeHandleKind.Left;
        }

        return ResizeHandleKind.None;
    }
}
