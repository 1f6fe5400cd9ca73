/*
 * Rearranges the current selection on the workspace in one of two ways. The first is an evenly
 * spaced layout that wraps into rows or columns. The second is a compact nesting layout that can
 * try several rotations per unit. Both paths collect the selected items, group them into
 * arrangement units and wrap each unit in a PlannedSelectionMove. They compute every move's Delta
 * first, save one undo state, then apply all moves and refresh the selection visuals, inspector,
 * operation panel and status text. The orientation builders give each nesting unit a set of
 * rotation deltas, each with its rotated bounds and, where possible, a polygon contour. The
 * contour helpers clean point lists, measure polygon area and derive edge-aligned angles. The
 * fields _cadNestingKeepTextAndImagesUpright and _cadNestingPackingMode steer nesting, and the
 * last anchor and rotation choices are stored in fields.
 */
using Microsoft.Win32;
using OpenCvSharp;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using Point = System.Windows.Point;
using WpfClipboard = System.Windows.Clipboard;
using WpfApplication = System.Windows.Application;
using WpfCursors = System.Windows.Input.Cursors;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfLine = System.Windows.Shapes.Line;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;
using WpfVector = System.Windows.Vector;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfSize = System.Windows.Size;
using WpfSound = System.Media.SystemSounds;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColorConvertedBitmap = System.Windows.Media.Imaging.ColorConvertedBitmap;
using WpfCursor = System.Windows.Input.Cursor;
using WpfStretch = System.Windows.Media.Stretch;
using WpfRect = System.Windows.Rect;
using SystemColor = System.Drawing.Color;
using WpfDashStyles = System.Drawing.Drawing2D.DashStyle;
using WpfDashStyle = System.Drawing.Drawing2D.DashStyle;
using WpfLineStyle = System.Drawing.Drawing2D.DashStyle;
using WinformsBitmap = System.Drawing.Bitmap;
using WinformsFont = System.Drawing.Font;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Needs at least three arrangement units. Every planned move starts with a zero delta, and
    /// ApplyWrappedLayout fills in the real offsets.
    /// </summary>
    private void DistributeSelectedItems(bool horizontal)
    {
        var selected = GetSelectedItems();
        var units = BuildSelectionArrangementUnits(selected);
        if (units.Count < 3)
        {
            UpdateStatus("Seleziona almeno tre oggetti o gruppi da distribuire.");
            return;
        }

        // Units are sorted in reading order for the chosen direction: horizontal sorts by Top then
        // Left, so units on one visual row keep their left-to-right order; vertical sorts by Left
        // then Top.
        var ordered = units
            .Select(unit => new PlannedSelectionMove(unit.Items, unit.Bounds, new Vector(0, 0)))
            .OrderBy(entry => horizontal ? entry.OriginalBounds.Top : entry.OriginalBounds.Left)
            .ThenBy(entry => horizontal ? entry.OriginalBounds.Left : entry.OriginalBounds.Top)
            .ToList();

        var workArea = GetWorkspaceBoundsForCadSelectionTools();
        // Deltas are computed from the work area first, then passed to
        // ConstrainPlannedMovesToWorkspace, so nothing moves until the whole plan is settled.
        ApplyWrappedLayout(ordered, workArea, horizontal);
        ConstrainPlannedMovesToWorkspace(ordered, workArea);

        // The undo state is saved after planning but before the first ApplyPlannedSelectionMove,
        // so it holds the positions from before the distribution.
        SaveStateForUndo("DistributeSelectedItems");
        foreach (var entry in ordered)
            ApplyPlannedSelectionMove(entry);

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        UpdateStatus(horizontal
            ? Loc.F("FinalDynamic.043", $"Oggetti distribuiti orizzontalmente con {CadSelectionSafeSpacingMm:0.##} mm tra loro e {CadSelectionWorkspaceEdgeMarginMm:0.##} mm dal bordo. Se non entrano, vanno a capo.")
            : $"Oggetti distribuiti verticalmente con {CadSelectionSafeSpacingMm:0.##} mm tra loro e {CadSelectionWorkspaceEdgeMarginMm:0.##} mm dal bordo. Se non entrano, passano alla colonna successiva.");
    }

    /// <summary>
    /// Nesting needs at least two valid units. The triggeredByPresetChange flag only adds a note to
    /// the final status message.
    /// </summary>
    private void CompactNestSelectedItems(
        NestingAnchorMode anchorMode,
        bool allowQuarterTurnRotation,
        bool triggeredByPresetChange = false)
    {
        // If the licensing check fails, the method returns before reading the selection or
        // touching any state.
        if (!EnsureFeatureAvailable(Licensing.ProductFeature.Nesting, "Nesting automatico"))
            return;

        var selectedItems = GetSelectedItems();
        // Construction geometry is filtered out before grouping. The number filtered out is
        // reported in both the failure message and the success message.
        var selected = selectedItems
            .Where(item => !item.IsConstructionGeometry)
            .ToList();
        var ignoredConstructionCount = selectedItems.Count - selected.Count;
        var units = BuildSelectionArrangementUnits(selected);
        if (units.Count < 2)
        {
            UpdateStatus(ignoredConstructionCount > 0
                ? "Il nesting ignora le geometrie di costruzione. Seleziona almeno due oggetti normali da ottimizzare."
                : "Seleziona almeno due oggetti o gruppi da ottimizzare con il nesting.");
            return;
        }

        var workArea = GetWorkspaceBoundsForCadSelectionTools();
        // A unit with one item gets orientations built from that item's own shape. A multi-item
        // group is treated as its bounding rectangle and may rotate only if every member passes
        // CanRotateItemForNesting. Units whose bounds are 0.0001 or less in width or height are
        // then dropped.
        var planned = units
            .Select(unit => new PlannedSelectionMove(
                unit.Items,
                unit.Bounds,
                new Vector(0, 0),
                unit.Items.Count == 1
                    ? BuildNestingOrientations(unit.Items[0], unit.Bounds, allowQuarterTurnRotation && CanRotateItemForNesting(unit.Items[0]))
                    : BuildGroupNestingOrientations(unit.Bounds, allowQuarterTurnRotation && unit.Items.All(CanRotateItemForNesting))))
            .Where(move => move.OriginalBounds.Width > 0.0001 && move.OriginalBounds.Height > 0.0001)
            .ToList();

        // The count is checked again because dropping zero-size units can leave fewer than two,
        // even though the first check passed.
        if (planned.Count < 2)
        {
            UpdateStatus("La selezione non ha abbastanza oggetti con dimensioni valide per il nesting.");
            return;
        }

        // The anchor mode and rotation flag are stored before the layout is attempted, so they are
        // kept even when the nesting fails below.
        _lastCadNestingAnchorMode = anchorMode;
        _lastCadNestingAllowQuarterTurnRotation = allowQuarterTurnRotation;

        // Besides the plan, the layout returns the gap actually used, whether everything fits the
        // work area, and a label for the packing mode. All three feed only the status message.
        var compactPlan = BuildBestCompactNestingLayout(planned, workArea, anchorMode, allowQuarterTurnRotation, _cadNestingPackingMode, out var usedGap, out var fitsInsideWorkArea, out var packingLabel);
        if (compactPlan is null || compactPlan.Count == 0)
        {
            UpdateStatus("Nesting non riuscito: area di lavoro o selezione non valida.");
            return;
        }

        SaveStateForUndo("CompactNestSelectedItems");
        var rotatedCount = 0;
        foreach (var entry in compactPlan)
        {
            // Entries whose rotation delta is more than 0.01 degrees count as rotated. Smaller
            // deltas are treated as no rotation in the reported count.
            if (Math.Abs(entry.RotationDeltaDegrees) > 0.01)
                rotatedCount++;

            ApplyPlannedSelectionMove(entry);
        }

        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();

        var resultBounds = GetPlannedMovesBounds(compactPlan);
        var fitText = fitsInsideWorkArea ? "tutto dentro la griglia" : "attenzione: la selezione è troppo grande per entrare tutta nell'area utile";
        var rotationText = allowQuarterTurnRotation ? $", orientamento ottimizzato: {rotatedCount} oggetti{GetNestingRotationProtectionStatus()}" : ", rotazione disattivata";
        var presetAppliedText = triggeredByPresetChange ? " Parametri aggiornati e nesting riapplicato." : string.Empty;
        // If the used gap equals the configured spacing within 0.001 mm, only that value is shown.
        // Otherwise the message gives both the requested spacing and the reduced one.
        var spacingText = Math.Abs(usedGap - CadSelectionSafeSpacingMm) <= 0.001
            ? $"distanza {usedGap:0.##} mm"
            : $"distanza richiesta {CadSelectionSafeSpacingMm:0.##} mm, ridotta a {usedGap:0.##} mm per provare a far entrare la selezione";
        var ignoredText = ignoredConstructionCount > 0 ? Loc.F("Status.095", $" {ignoredConstructionCount} geometrie di costruzione ignorate.") : string.Empty;
        UpdateStatus(Loc.F("Status.096", $"Nesting compatto applicato ({GetNestingAnchorLabel(anchorMode)}, {packingLabel}): {planned.Count} oggetti/gruppi, {spacingText}, margine bordo {CadSelectionWorkspaceEdgeMarginMm:0.##} mm, area usata {resultBounds.Width:0.#} x {resultBounds.Height:0.#} mm{rotationText}, {fitText}.{ignoredText}{presetAppliedText}"));
    }


    /// <summary>
    /// The candidate deltas are built in this order: 0; then 90 when rotation is allowed and the
    /// item is not a rotation-invariant circle; then, for ellipses and polylines, the edge-aligned
    /// deltas and a sweep in ShapeAwareNestingAngularStepDegrees steps. The list is normalized,
    /// de-duplicated with NestingAngleComparer and capped at 16. Because Take(16) follows this
    /// order, a contour with many edges can fill the cap before any sweep angle is reached.
    /// </summary>
    private IReadOnlyList<NestingOrientation> BuildNestingOrientations(
        WorkspaceItem item,
        WpfRect originalBounds,
        bool allowRotation)
    {
        var angleDeltas = new List<double> { 0d };

        if (allowRotation && !IsRotationInvariantCircleBounds(item, GetRawItemBounds(item)))
        {
            angleDeltas.Add(90d);

            if (item.Kind is WorkspaceItemKind.Ellipse or WorkspaceItemKind.Polyline)
            {
                var currentContour = BuildItemNestingContour(item, item.RotationDegrees);
                if (currentContour is not null && currentContour.Count >= 3)
                    angleDeltas.AddRange(GetEdgeAlignedNestingRotationDeltas(currentContour));

                for (var angle = ShapeAwareNestingAngularStepDegrees; angle < 359.9999; angle += ShapeAwareNestingAngularStepDegrees)
                    angleDeltas.Add(angle);
            }
        }

        var results = new List<NestingOrientation>();
        var distinctDeltas = angleDeltas
            .Select(NormalizeDegrees)
            .Distinct(NestingAngleComparer.Instance)
            .Take(16);

        foreach (var rotationDelta in distinctDeltas)
        {
            var absoluteRotation = NormalizeDegrees(item.RotationDegrees + rotationDelta);
            var contour = BuildItemNestingContour(item, absoluteRotation);
            // A valid contour of at least three points gives the bounds. Without one, delta 0
            // reuses the original bounds and any other delta asks GetItemBoundsForRotation.
            var bounds = contour is not null && contour.Count >= 3
                ? CreateGeometryBounds(contour)
                : Math.Abs(rotationDelta) <= 0.01
                    ? originalBounds
                    : GetItemBoundsForRotation(item, absoluteRotation);

            // Orientations with empty or near-zero bounds are skipped, so they never reach the
            // layout.
            if (bounds.IsEmpty || bounds.Width <= 0.0001 || bounds.Height <= 0.0001)
                continue;

            results.Add(new NestingOrientation(rotationDelta, bounds, contour));
        }

        // If every candidate was skipped, a single unrotated orientation with no contour is
        // returned, so callers always get at least one entry.
        if (results.Count == 0)
            results.Add(new NestingOrientation(0d, originalBounds, null));

        return results;
    }

    /// <summary>
    /// The group's rectangle is rotated about its center. For example, bounds at (0,0) sized 40x10
    /// have center (20,5); after 90 degrees the corners span x 15..25 and y -15..25, which gives
    /// bounds 10x40 at (15,-15).
    /// </summary>
    private static IReadOnlyList<NestingOrientation> BuildGroupNestingOrientations(WpfRect originalBounds, bool allowRotation)
    {
        var angleDeltas = new List<double> { 0d };
        if (allowRotation)
            angleDeltas.Add(90d);

        var center = new Point(
            originalBounds.Left + originalBounds.Width / 2d,
            originalBounds.Top + originalBounds.Height / 2d);
        var originalContour = BuildRectanglePolygon(originalBounds);
        var results = new List<NestingOrientation>();

        foreach (var rotationDelta in angleDeltas
                     .Select(NormalizeDegrees)
                     .Distinct(NestingAngleComparer.Instance)
                     .Take(16))
        {
            // ToList gives each orientation its own contour list, even in the unrotated case.
            var contour = Math.Abs(rotationDelta) <= 0.0001
                ? originalContour.ToList()
                : originalContour.Select(point => RotatePoint(point, center, rotationDelta)).ToList();
            var bounds = CreateGeometryBounds(contour);
            if (bounds.IsEmpty || bounds.Width <= 0.0001 || bounds.Height <= 0.0001)
                continue;

            results.Add(new NestingOrientation(rotationDelta, bounds, contour));
        }

        return results.Count > 0
            ? results
            : new[] { new NestingOrientation(0d, originalBounds, originalContour) };
    }

    /// <summary>
    /// Closed straight-edge polylines get their exact points. Otherwise the shape is approximated
    /// from the raw bounds: four corners for rectangles, or a 28-point ellipse polygon for ellipses
    /// and for the other polylines. That shape is rotated about the item's rotation center, and any
    /// other kind returns null.
    /// </summary>
    private List<Point>? BuildItemNestingContour(WorkspaceItem item, double absoluteRotationDegrees)
    {
        if (item.Kind == WorkspaceItemKind.Polyline && CanBuildPolylineNestingContour(item))
            return NormalizeNestingContour(BuildPolylineNestingContour(item, absoluteRotationDegrees));

        var rawBounds = GetRawItemBounds(item);
        if (rawBounds.IsEmpty || rawBounds.Width <= 0.0001 || rawBounds.Height <= 0.0001)
            return null;

        var center = GetItemRotationCenter(item);
        List<Point>? localShape = item.Kind switch
        {
            WorkspaceItemKind.Rectangle => new List<Point>
            {
                new(rawBounds.Left, rawBounds.Top),
                new(rawBounds.Right, rawBounds.Top),
                new(rawBounds.Right, rawBounds.Bottom),
                new(rawBounds.Left, rawBounds.Bottom)
            },
            WorkspaceItemKind.Ellipse or WorkspaceItemKind.Polyline => BuildEllipsePolygon(rawBounds, 28),
            _ => null
        };

        if (localShape is null)
            return null;

        // Rotation is skipped for angles within 0.0001 degrees of zero, so an unrotated item keeps
        // its exact raw coordinates.
        if (Math.Abs(absoluteRotationDegrees) > 0.0001)
            localShape = localShape.Select(point => RotatePoint(point, center, absoluteRotationDegrees)).ToList();

        return NormalizeNestingContour(localShape);
    }

    private bool CanBuildPolylineNestingContour(WorkspaceItem item)
    {
        // An exact contour is built only for closed, straight-segment polylines with 3 to
        // 256 points. Other polylines fall back to the polygon built from
        // their raw bounds.
        if (item.Kind != WorkspaceItemKind.Polyline ||
            !item.IsClosedPolyline ||
            item.BezierSegments.Count > 0 ||
            item.PolylinePoints.Count < 3 ||
            item.PolylinePoints.Count > 256)
        {
            return false;
        }

        // Points are offset by the item's X and Y only. Mirroring and rotation are left out
        // because this check tests validity alone.
        var workspacePoints = item.PolylinePoints
            .Select(point => new Point(item.X + point.X, item.Y + point.Y))
            .ToList();
        workspacePoints = NormalizeNestingContour(workspacePoints);

        // A near-zero signed area rejects collinear or degenerate outlines, even when they have
        // three or more distinct points.
        return workspacePoints.Count >= 3 &&
               Math.Abs(GetNestingPolygonSignedArea(workspacePoints)) > 0.0001;
    }

    /// <summary>
    /// Mirroring reflects each point across the rotation center before it is rotated. For example,
    /// with center X = 50 a point at X = 30 becomes X = 70.
    /// </summary>
    private List<Point> BuildPolylineNestingContour(WorkspaceItem item, double absoluteRotationDegrees)
    {
        var rotationCenter = GetItemRotationCenter(item);
        var workspacePoints = new List<Point>(item.PolylinePoints.Count);
        foreach (var localPoint in item.PolylinePoints)
        {
            var point = new Point(item.X + localPoint.X, item.Y + localPoint.Y);
            if (item.IsMirroredHorizontal)
                point.X = 2d * rotationCenter.X - point.X;
            if (item.IsMirroredVertical)
                point.Y = 2d * rotationCenter.Y - point.Y;

            if (Math.Abs(absoluteRotationDegrees) > 0.0001)
                point = RotatePoint(point, rotationCenter, absoluteRotationDegrees);

            workspacePoints.Add(point);
        }

        return NormalizeNestingContour(workspacePoints);
    }

    /// <summary>
    /// Removes consecutive points closer than 0.0001 and drops a closing point that repeats the
    /// first. For example, (0,0),(0,0),(10,0),(10,10),(0,0) becomes (0,0),(10,0),(10,10).
    /// </summary>
    private static List<Point> NormalizeNestingContour(IEnumerable<Point> sourcePoints)
    {
        var results = new List<Point>();
        foreach (var point in sourcePoints)
        {
            if (results.Count == 0 || (results[^1] - point).Length > 0.0001)
                results.Add(point);
        }

        if (results.Count > 1 && (results[0] - results[^1]).Length <= 0.0001)
            results.RemoveAt(results.Count - 1);

        return results;
    }

    /// <summary>
    /// Uses the shoelace formula, where the sign shows the winding direction. For the square
    /// (0,0),(1,0),(1,1),(0,1), the cross terms sum to 2, so the area is 1.
    /// </summary>
    private static double GetNestingPolygonSignedArea(IReadOnlyList<Point> points)
    {
        var area = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area * 0.5d;
    }

    /// <summary>
    /// The four quarter turns always come first. Each edge then adds the rotations that lay it
    /// horizontal or vertical, plus those rotations plus 180. For example, an edge along (10,10)
    /// has an angle of 45: rotating by -45 (normalized) lays it flat, and rotating by 45 makes it
    /// upright.
    /// </summary>
    private static IEnumerable<double> GetEdgeAlignedNestingRotationDeltas(IReadOnlyList<Point> contour)
    {
        yield return 0d;
        yield return 90d;
        yield return 180d;
        yield return 270d;

        for (var index = 0; index < contour.Count; index++)
        {
            var start = contour[index];
            var end = contour[(index + 1) % contour.Count];
            var edge = end - start;
            // Edges with a squared length of 0.000001 or less give no usable angle and are
            // skipped.
            if (edge.LengthSquared <= 0.000001)
                continue;

            var edgeAngle = Math.Atan2(edge.Y, edge.X) * 180d / Math.PI;
            var horizontalDelta = NormalizeDegrees(-edgeAngle);
            var verticalDelta = NormalizeDegrees(90d - edgeAngle);

            yield return horizontalDelta;
            yield return NormalizeDegrees(horizontalDelta + 180d);
            yield return verticalDelta;
            yield return NormalizeDegrees(verticalDelta + 180d);
        }
    }

    /// <summary>
    /// Rotation is limited only when the upright-protection setting is on; then text and image
    /// items are excluded.
    /// </summary>
    private bool CanRotateItemForNesting(WorkspaceItem item)
    {
        if (!_cadNestingKeepTextAndImagesUpright)
            return true;

        return item.Kind is not WorkspaceItemKind.Text and not WorkspaceItemKind.Image;
    }

    /// <summary>
    /// Produces the status suffix that matches the current upright-protection setting.
    /// </summary>
    private string GetNestingRotationProtectionStatus()
    {
        return _cadNestingKeepTextAndImagesUpright
            ? ", testi/immagini protetti"
            : ", tutti i tipi liberi";
    }

    /// <summary>
    /// Places each unit at a running cursor, spacing units CadSelectionSafeSpacingMm apart. Units
    /// are measured by LayoutBounds, and Delta is the offset from those bounds to the cursor. A
    /// row's height, or a column's width, is the largest size placed in it. For example, with Left
    /// 0, Right 100, spacing 5 and three units 40 wide, the units land at x 0, 45, and then on a
    /// new row at x 0, because 90 + 40 exceeds 100.
    /// </summary>
    private static void ApplyWrappedLayout(List<PlannedSelectionMove> ordered, WpfRect workspaceBounds, bool horizontal)
    {
        if (ordered.Count == 0)
            return;

        var limitRight = workspaceBounds.Right;
        var limitBottom = workspaceBounds.Bottom;
        var nextX = workspaceBounds.Left;
        var nextY = workspaceBounds.Top;
        var currentStride = 0d;

        foreach (var move in ordered)
        {
            var bounds = move.LayoutBounds;
            var width = bounds.Width;
            var height = bounds.Height;

            if (horizontal)
            {
                // A row wraps only when the cursor is already past the left edge. This means a
                // unit wider than the work area is still placed at the start of a row instead of
                // causing empty rows.
                if (nextX > workspaceBounds.Left + 0.0001 && nextX + width > limitRight)
                {
                    nextX = workspaceBounds.Left;
                    nextY += currentStride + CadSelectionSafeSpacingMm;
                    currentStride = 0d;
                }

                move.Delta = new Vector(nextX - bounds.Left, nextY - bounds.Top);
                nextX += width + CadSelectionSafeSpacingMm;
                currentStride = Math.Max(currentStride, height);
            }
            else
            {
                // This is the vertical mirror of the row wrap: columns wrap at the bottom edge and
                // advance by the widest unit plus the spacing.
                if (nextY > workspaceBounds.Top + 0.0001 && nextY + height > limitBottom)
                {
                    nextY = workspaceBounds.Top;
                    nextX += currentStride + CadSelectionSafeSpacingMm;
                    currentStride = 0d;
                }

                move.Delta = new Vector(nextX - bounds.Left, nextY - bounds.Top);
                nextY += height + CadSelectionSafeSpacingMm;
                currentStride = Math.Max(currentStride, width);
            }
        }
    }
}
