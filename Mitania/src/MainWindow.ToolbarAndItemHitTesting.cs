/*
 * Decides whether a GRBL reply from the time calibration reports an error or alarm. It stores and
 * formats the calibration result, and it sets which top-toolbar items and separators are shown,
 * based on edition features, user-hidden ids and compact mode. It also finds the workspace item
 * under a viewport point, trying checks in a fixed order: centre anchors, then text items, then
 * shape outlines by kind, then an optional smallest-bounds fallback. Each check runs from the end
 * of `_workspaceItems`, so later entries win. Finally, it can replace a line, rectangle, circle or
 * ellipse with an editable polyline in the same list and canvas slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mitania.Licensing;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns true as soon as any line, once trimmed, starts with "error:" or "alarm:" in any
    /// letter case. For example, "ok\r\nALARM:x" is fatal because its second line matches.
    /// </summary>
    private static bool IsTimeCalibrationFatalTerminalGrblResponse(string text)
    {
        // Null, empty or whitespace-only replies are never fatal, and this guard also keeps the
        // Split call below from running on null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var rawLine in SplitTimeCalibrationGrblLines(text))
        {
            // Trimming is needed because a leading space would otherwise stop the prefix from
            // matching.
            var line = rawLine.Trim();
            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("alarm:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits on both CR and LF and drops empty entries, so "\r\n" pairs and blank lines add no
    /// empty strings. For example, "ok\r\n\r\nerror:x" gives two entries.
    /// </summary>
    private static string[] SplitTimeCalibrationGrblLines(string text)
    {
        return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Writes the factor, both durations and the completion time into the machine config and sets
    /// the model version to 2. The fields are set before SaveAppConfigurationToDisk, so the saved
    /// file holds the new values, and the log entry is written only after the save call returns.
    /// </summary>
    private void ApplyLaserTimeCalibrationResult(LaserTimeCalibrationResult result)
    {
        _appConfig.Normalize();
        _appConfig.Machine.TimeEstimateCorrectionFactor = result.CorrectionFactor;
        _appConfig.Machine.TimeEstimateModelVersion = 2;
        _appConfig.Machine.TimeEstimateLastCalibrationUtc = result.CompletedUtc;
        _appConfig.Machine.TimeEstimateLastTheoreticalSeconds = result.TheoreticalSeconds;
        _appConfig.Machine.TimeEstimateLastMeasuredSeconds = result.MeasuredSeconds;
        SaveAppConfigurationToDisk();
        // The factor uses invariant culture with up to three decimals (1.23456 becomes "1.235",
        // 1.0 becomes "1"). The seconds use the interpolation's current culture.
        CrashReportService.TrackAction($"Calibrazione tempo lavorazione salvata | fattore x{result.CorrectionFactor.ToString("0.###", CultureInfo.InvariantCulture)} | teorico {result.TheoreticalSeconds:0.0}s | reale {result.MeasuredSeconds:0.0}s");
    }

    /// <summary>
    /// Both durations go through FormatMainLaserTime and the factor uses the same invariant "0.###"
    /// format as the log line. The interpolated text is built before the call whether or not it
    /// ends up used.
    /// </summary>
    private static string FormatLaserTimeCalibrationResult(LaserTimeCalibrationResult result)
    {
        var theoretical = FormatMainLaserTime(TimeSpan.FromSeconds(result.TheoreticalSeconds));
        var measured = FormatMainLaserTime(TimeSpan.FromSeconds(result.MeasuredSeconds));
        var factor = result.CorrectionFactor.ToString("0.###", CultureInfo.InvariantCulture);
        return Loc.F(
            "TimeCalibration.ResultBody",
            $"Calibrazione tempo salvata.\n\nTempo teorico prova: {theoretical}\nTempo reale misurato: {measured}\nFattore correzione: x{factor}\n\nDa ora Vectorforge userà questo fattore nella simulazione e nella lavorazione reale.");
    }

    /// <summary>
    /// The switch is ordinal and case-sensitive, so ids must already be lowercase, as
    /// NormalizeHiddenTopToolbarItemIds produces them. Ids not listed here, such as "history",
    /// "align" or "mirror", are always available.
    /// </summary>
    private bool IsTopToolbarItemAvailableForCurrentEdition(string id)
    {
        return id switch
        {
            "simulation" => IsProFeatureAvailable(ProductFeature.JobSimulation),
            "camera-overlay" => IsProFeatureAvailable(ProductFeature.CameraCalibration),
            "camera-vision" => IsProFeatureAvailable(ProductFeature.CameraVision),
            "live-canvas" => IsProFeatureAvailable(ProductFeature.Remote),
            "nesting" => IsProFeatureAvailable(ProductFeature.Nesting),
            "four-way-symmetry" => IsProFeatureAvailable(ProductFeature.FourWaySymmetry),
            "cut-pattern" => IsProFeatureAvailable(ProductFeature.AdvancedCam),
            "material-thickness" => IsProFeatureAvailable(ProductFeature.MaterialThicknessAdapter),
            "assembly-check" => IsProFeatureAvailable(ProductFeature.Assembly3D),
            _ => true
        };
    }

    /// <summary>
    /// Null input gives an empty list. Blank values are dropped, the rest are trimmed and
    /// lowercased, and only ids found in TopToolbarPreferenceDefinitions are kept, in first-seen
    /// order without duplicates. If "nesting" is a defined id, [" Nesting ", "nesting", "bogus",
    /// ""] becomes ["nesting"].
    /// </summary>
    private static List<string> NormalizeHiddenTopToolbarItemIds(IEnumerable<string>? values)
    {
        // The set ignores case, so lowercased values still match definition ids written in mixed
        // case.
        var knownIds = TopToolbarPreferenceDefinitions
            .Select(definition => definition.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (values ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToLowerInvariant())
            .Where(knownIds.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Ids not listed return null, and ApplyTopToolbarPreferencesToUi skips those definitions.
    /// </summary>
    private FrameworkElement? GetTopToolbarPreferenceElement(string id)
    {
        return id switch
        {
            "history" => HistoryToolbarButton,
            "simulation" => LaserJobSimulationToolbarButton,
            "camera-overlay" => CameraOverlayToolbarButton,
            "camera-vision" => CameraVisionToolbarButton,
            "live-canvas" => LiveCanvasToolbarButton,
            "align" => AlignToolbarMenu,
            "distribute" => DistributeToolbarMenu,
            "duplicate" => DuplicateToolbarButton,
            "nesting" => NestingToolbarMenu,
            "mirror" => MirrorToolbarMenu,
            "four-way-symmetry" => FourWaySymmetryToolbarButton,
            "array" => ArrayToolbarMenu,
            "cut-pattern" => CutPatternToolbarButton,
            "material-thickness" => MaterialThicknessAdapterToolbarButton,
            "assembly-check" => AssemblyCheckToolbarButton,
            _ => null
        };
    }

    /// <summary>
    /// The normalized list is written back to the preferences, so unknown or duplicate ids do not
    /// survive one apply. An item is shown only if its feature is available, the user has not
    /// hidden it, and, in compact mode, its id is in CompactTopToolbarItemIds. In compact mode, an
    /// unhidden id outside that set is collapsed.
    /// </summary>
    private void ApplyTopToolbarPreferencesToUi()
    {
        var hiddenIds = NormalizeHiddenTopToolbarItemIds(_uiPreferences.HiddenTopToolbarItems);
        _uiPreferences.HiddenTopToolbarItems = hiddenIds;
        var hiddenSet = hiddenIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var compactMode = _uiPreferences.CompactInterfaceMode;
        foreach (var definition in TopToolbarPreferenceDefinitions)
        {
            var element = GetTopToolbarPreferenceElement(definition.Id);
            if (element == null)
            {
                continue;
            }

            var isVisible = IsTopToolbarItemAvailableForCurrentEdition(definition.Id) &&
                            !hiddenSet.Contains(definition.Id) &&
                            (!compactMode || CompactTopToolbarItemIds.Contains(definition.Id));
            element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // This button is set apart from the definitions loop. Its visibility depends only on the
        // feature check, not on the hidden list or compact mode.
        if (VirtualSheetsToolbarButton != null)
        {
            VirtualSheetsToolbarButton.Visibility = IsProFeatureAvailable(ProductFeature.VirtualSheets) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The overflow menu appears only in compact mode.
        if (CompactToolbarMoreMenu != null)
        {
            CompactToolbarMoreMenu.Visibility = compactMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // The toolbar counts as customized whenever some item may be missing: a user-hidden id,
        // compact mode, or a definition unavailable in this edition. Only then are separators
        // recomputed from the visible items.
        RefreshTopToolbarSeparators(
            hiddenSet.Count > 0 ||
            compactMode ||
            TopToolbarPreferenceDefinitions.Any(definition => !IsTopToolbarItemAvailableForCurrentEdition(definition.Id)));
    }

    /// <summary>
    /// Without customization every separator is shown. Otherwise all separators are collapsed, then
    /// the children are walked in order, keeping the last separator seen since the previous visible
    /// item. That separator is shown only when visible items lie on both sides of it, so leading,
    /// trailing and back-to-back separators stay hidden. Example: [A, sep1, B hidden, sep2, C]
    /// shows only sep2.
    /// </summary>
    private void RefreshTopToolbarSeparators(bool toolbarIsCustomized)
    {
        if (TopToolbarItemsHost == null)
        {
            return;
        }

        // The children are copied into a list, so every pass walks the same order.
        var children = TopToolbarItemsHost.Children.Cast<UIElement>().ToList();
        if (!toolbarIsCustomized)
        {
            foreach (var child in children)
            {
                if (IsTopToolbarSeparator(child))
                {
                    child.Visibility = Visibility.Visible;
                }
            }

            return;
        }

        foreach (var child in children)
        {
            if (IsTopToolbarSeparator(child))
            {
                child.Visibility = Visibility.Collapsed;
            }
        }

        var hasVisibleItemBefore = false;
        Border? pendingSeparator = null;
        foreach (var child in children)
        {
            if (IsTopToolbarSeparator(child))
            {
                // A later separator replaces the pending one, so a run of separators between two
                // visible items produces exactly one.
                pendingSeparator = (Border)child;
            }
            else if (child.Visibility == Visibility.Visible)
            {
                if (hasVisibleItemBefore && pendingSeparator != null)
                {
                    pendingSeparator.Visibility = Visibility.Visible;
                }

                hasVisibleItemBefore = true;
                pendingSeparator = null;
            }
        }
    }

    /// <summary>
    /// A separator is recognized by shape alone: a Border with no child and a width of 1 within
    /// 0.001. A Border with an automatic (NaN) width never matches, because the NaN comparison is
    /// false.
    /// </summary>
    private static bool IsTopToolbarSeparator(UIElement element)
    {
        return element is Border border && border.Child == null && Math.Abs(border.Width - 1d) < 0.001d;
    }

    private static Cursor NodeEditCursor => Cursors.Pen;

    /// <summary>
    /// Maps the canvas point to the viewport and uses the viewport hit test without the bounds
    /// fallback.
    /// </summary>
    private WorkspaceItem? GetItemAtCanvasPoint(Point canvasPoint)
    {
        return GetItemAtViewportPoint(CanvasToScreen(canvasPoint), false);
    }

    /// <summary>
    /// Text items are tried before other kinds, so overlapping text wins over a shape even when the
    /// shape comes later in the list. The bounds fallback runs only when requested and nothing else
    /// matched.
    /// </summary>
    private WorkspaceItem? GetItemAtViewportPoint(Point viewportPoint, bool allowBoundsFallback = false)
    {
        var anchorItem = GetCenterAnchorItemAtViewportPoint(viewportPoint);
        if (anchorItem != null)
        {
            return anchorItem;
        }

        for (var index = _workspaceItems.Count - 1; index >= 0; index--)
        {
            var item = _workspaceItems[index];
            if (item.Kind == WorkspaceItemKind.Text && IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item) && IsTextItemHitAtViewportPoint(item, viewportPoint))
            {
                return item;
            }
        }

        for (var index = _workspaceItems.Count - 1; index >= 0; index--)
        {
            var item = _workspaceItems[index];
            if (IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item) && item.Kind != WorkspaceItemKind.Text && IsItemHitAtViewportPoint(item, viewportPoint))
            {
                return item;
            }
        }

        if (!allowBoundsFallback)
        {
            return null;
        }

        return GetSmallestBoundsFallbackItemAtViewportPoint(viewportPoint);
    }

    /// <summary>
    /// The hit radius in viewport pixels is max(8, 10 × handle scale): a scale of 0.5 gives 8 and
    /// 1.5 gives 15. For a single unlocked, visible selection, the point is tested against its
    /// rotation centre. For several selected items that are all visible and unlocked, it is tested
    /// against the centre of the normalized selection bounds, and the primary _selectedItem is
    /// returned rather than the item under the point. After that come the anchor points of selected
    /// items, then those of any item.
    /// </summary>
    private WorkspaceItem? GetCenterAnchorItemAtViewportPoint(Point viewportPoint)
    {
        var hitRadius = Math.Max(8d, 10d * GetSelectionHandlePreferenceScale());
        var selected = GetSelectedItems();
        if (selected.Count == 1 &&
            _selectedItem != null &&
            ReferenceEquals(selected[0], _selectedItem) &&
            IsItemVisible(_selectedItem) &&
            !IsItemLocked(_selectedItem))
        {
            var center = GetItemRotationCenter(_selectedItem);
            var screenCenter = CanvasToScreen(center);
            if ((viewportPoint - screenCenter).Length <= hitRadius)
            {
                return _selectedItem;
            }
        }

        if (selected.Count > 1 &&
            _selectedItem != null &&
            selected.All(item => IsItemVisible(item) && !IsItemLocked(item)))
        {
            var selectionBounds = NormalizeSelectionAdornerBounds(GetSelectionBounds());
            if (!selectionBounds.IsEmpty)
            {
                var center = new Point(selectionBounds.Left + selectionBounds.Width / 2d, selectionBounds.Top + selectionBounds.Height / 2d);
                var screenCenter = CanvasToScreen(center);
                if ((viewportPoint - screenCenter).Length <= hitRadius)
                {
                    return _selectedItem;
                }
            }
        }

        for (var index = _workspaceItems.Count - 1; index >= 0; index--)
        {
            var item = _workspaceItems[index];
            if (IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item) && IsItemSelected(item) && IsViewportPointNearItemCenterAnchor(item, viewportPoint, hitRadius))
            {
                return item;
            }
        }

        for (var index = _workspaceItems.Count - 1; index >= 0; index--)
        {
            var item = _workspaceItems[index];
            if (IsItemVisible(item) && IsConstructionGeometryHitTestEnabled(item) && IsViewportPointNearItemCenterAnchor(item, viewportPoint, hitRadius))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Distances are compared after CanvasToScreen, so the radius stays a fixed number of viewport
    /// pixels at any zoom. Any single anchor within the radius counts.
    /// </summary>
    private bool IsViewportPointNearItemCenterAnchor(WorkspaceItem item, Point viewportPoint, double hitRadius)
    {
        foreach (var anchor in GetItemAnchorPoints(item))
        {
            var screenAnchor = CanvasToScreen(anchor);
            if ((viewportPoint - screenAnchor).Length <= hitRadius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lines and polylines are tested against their rotated segments. Rectangles, circles and
    /// ellipses are tested against their outline only, so a click in their interior misses here.
    /// Any other kind matches its screen bounds grown by 1.5 px.
    /// </summary>
    private bool IsItemHitAtViewportPoint(WorkspaceItem item, Point viewportPoint)
    {
        if (item.Kind == WorkspaceItemKind.Line)
        {
            var endpoints = ApplyItemRotation(
                new List<Point>
                {
                    new Point(item.X, item.Y),
                    new Point(item.X + item.Width, item.Y + item.Height)
                },
                item);
            var start = CanvasToScreen(endpoints[0]);
            var end = CanvasToScreen(endpoints[1]);
            var tolerance = GetStrokeSelectionHitToleranceViewportPixels();
            // Growing the box is needed for horizontal or vertical lines, whose box would
            // otherwise have zero height or width and reject every point. The cheap box test runs
            // before the segment distance.
            var segmentBounds = new Rect(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
            segmentBounds.Inflate(tolerance, tolerance);
            if (!segmentBounds.Contains(viewportPoint))
            {
                return false;
            }

            return DistanceFromPointToSegment(viewportPoint, start, end) <= tolerance;
        }

        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            var tolerance = GetStrokeSelectionHitToleranceViewportPixels();
            List<Point> absolutePoints;
            // Closed polylines with corner treatment are tested against their flattened treated
            // outline, not their raw vertices, so a rounded corner is hit where it is drawn.
            if (item.IsClosedPolyline && HasAnyShapeCornerTreatment(item))
            {
                // Flattening tolerance is 0.75 viewport px expressed in canvas units, clamped
                // between 0.02 and 0.25.
                var flattenTolerance = Math.Clamp(GetCanvasToleranceFromViewportPixels(viewportPoint, 0.75d), 0.02d, 0.25d);
                absolutePoints = BuildCornerTreatedPolylineAbsolutePoints(item, flattenTolerance);
            }
            else
            {
                absolutePoints = GetAbsolutePolylinePoints(item);
            }

            var screenPoints = ApplyItemRotation(absolutePoints, item)
                .Select(point => CanvasToScreen(point))
                .ToList();
            for (var index = 0; index < screenPoints.Count - 1; index++)
            {
                if (DistanceFromPointToSegment(viewportPoint, screenPoints[index], screenPoints[index + 1]) <= tolerance)
                {
                    return true;
                }
            }

            // The closing segment from the last point back to the first counts only for closed
            // polylines with more than two points.
            return item.IsClosedPolyline &&
                   screenPoints.Count > 2 &&
                   DistanceFromPointToSegment(viewportPoint, screenPoints[screenPoints.Count - 1], screenPoints[0]) <= tolerance;
        }

        if (item.Kind == WorkspaceItemKind.Rectangle)
        {
            return IsRectangleOutlineHitAtViewportPoint(item, viewportPoint);
        }

        if (item.Kind == WorkspaceItemKind.Circle || item.Kind == WorkspaceItemKind.Ellipse)
        {
            return IsEllipseOutlineHitAtViewportPoint(item, viewportPoint);
        }

        // This fallback covers every kind not handled above, for example text reached through this
        // method.
        var screenBounds = CanvasRectToScreen(GetItemBounds(item));
        screenBounds.Inflate(1.5d, 1.5d);
        return screenBounds.Contains(viewportPoint);
    }

    /// <summary>
    /// The Rect built from two points fixes the corner order itself, so the result stays valid even
    /// if the canvas-to-screen mapping flips an axis.
    /// </summary>
    private Rect CanvasRectToScreen(Rect canvasRect) => new(CanvasToScreen(canvasRect.TopLeft), CanvasToScreen(canvasRect.BottomRight));

    /// <summary>
    /// The floor is 5 viewport pixels, and a handle scale of 2 raises it to 10.
    /// </summary>
    private double GetStrokeSelectionHitToleranceViewportPixels()
    {
        return Math.Max(5d, 5d * GetSelectionHandlePreferenceScale());
    }

    /// <summary>
    /// Lines are skipped. Among the items whose screen bounds, grown by 2 px, contain the point,
    /// the smallest area wins, so a small shape inside a large one is picked. Because the
    /// comparison is strict, a tie keeps the earlier match, which is the later list entry.
    /// </summary>
    private WorkspaceItem? GetSmallestBoundsFallbackItemAtViewportPoint(Point viewportPoint)
    {
        WorkspaceItem? bestItem = null;
        var bestArea = double.PositiveInfinity;
        for (var index = _workspaceItems.Count - 1; index >= 0; index--)
        {
            var item = _workspaceItems[index];
            if (!IsItemVisible(item) || !IsConstructionGeometryHitTestEnabled(item) || item.Kind == WorkspaceItemKind.Line)
            {
                continue;
            }

            var screenBounds = CanvasRectToScreen(GetItemBounds(item));
            screenBounds.Inflate(2d, 2d);
            if (!screenBounds.Contains(viewportPoint))
            {
                continue;
            }

            var area = Math.Max(0.001d, screenBounds.Width * screenBounds.Height);
            if (area < bestArea)
            {
                bestArea = area;
                bestItem = item;
            }
        }

        return bestItem;
    }

    /// <summary>
    /// Rectangles with custom geometry take the path-based test. Otherwise the point is moved into
    /// unrotated item-local space and rejected if it lies outside the rectangle grown by the
    /// tolerance. It is then a hit when the nearest of the four edges is within tolerance. With
    /// width 100, height 50 and tolerance 1, local (50, 25) is 25 from every edge and misses, while
    /// (99.5, 25) is 0.5 away and hits.
    /// </summary>
    private bool IsRectangleOutlineHitAtViewportPoint(WorkspaceItem item, Point viewportPoint)
    {
        if (RectangleHasCustomGeometry(item))
        {
            return IsCurvedRectangleGeometryHitAtViewportPoint(item, viewportPoint);
        }

        var localPoint = ViewportPointToItemLocalPoint(item, viewportPoint);
        var width = Math.Max(0.001d, item.Width);
        var height = Math.Max(0.001d, item.Height);
        // The tolerance is 4 viewport pixels converted to canvas units, with a floor of 0.35
        // canvas units.
        var tolerance = Math.Max(0.35d, GetCanvasToleranceFromViewportPixels(viewportPoint, 4d));
        if (localPoint.X < -tolerance || localPoint.Y < -tolerance || localPoint.X > width + tolerance || localPoint.Y > height + tolerance)
        {
            return false;
        }

        return Math.Min(
                   Math.Min(Math.Abs(localPoint.X), Math.Abs(localPoint.X - width)),
                   Math.Min(Math.Abs(localPoint.Y), Math.Abs(localPoint.Y - height))) <= tolerance;
    }

    /// <summary>
    /// First comes a quick check against screen bounds grown by at least 5 px. The built geometry
    /// sits in local space shifted by the joint visual margins, so the unrotated point is measured
    /// from item.X - margins.Left and item.Y - margins.Top. The stroke test uses a pen twice the
    /// tolerance wide, and when TextCurveAmount is not zero the filled area also counts.
    /// </summary>
    private bool IsCurvedRectangleGeometryHitAtViewportPoint(WorkspaceItem item, Point viewportPoint)
    {
        var screenBounds = CanvasRectToScreen(GetItemBounds(item));
        var inflate = Math.Max(5d, GetStrokeSelectionHitToleranceViewportPixels());
        screenBounds.Inflate(inflate, inflate);
        if (!screenBounds.Contains(viewportPoint))
        {
            return false;
        }

        try
        {
            var geometry = BuildRectangleGeometry(item, 0d);
            if (geometry == null || geometry.Bounds.IsEmpty)
            {
                return false;
            }

            var canvasPoint = ScreenToCanvas(viewportPoint);
            if (Math.Abs(item.RotationDegrees) > 0.0001d)
            {
                canvasPoint = RotatePoint(canvasPoint, GetItemRotationCenter(item), -item.RotationDegrees);
            }

            var margins = GetJointVisualMargins(item);
            var localPoint = new Point(canvasPoint.X - (item.X - margins.Left), canvasPoint.Y - (item.Y - margins.Top));
            var tolerance = Math.Max(0.35d, GetCanvasToleranceFromViewportPixels(viewportPoint, 5d));
            var pen = new Pen(Brushes.Black, tolerance * 2d);
            if (geometry.StrokeContains(pen, localPoint, tolerance, ToleranceType.Absolute))
            {
                return true;
            }

            return Math.Abs(item.TextCurveAmount) > 0.001d && geometry.FillContains(localPoint, tolerance, ToleranceType.Absolute);
        }
        catch
        {
            // The bounds check above has already passed at this point, so any exception while
            // building or testing the geometry counts as a hit.
            return screenBounds.Contains(viewportPoint);
        }
    }

    /// <summary>
    /// The text geometry is checked for fill first, then for a stroke band of twice the tolerance.
    /// Clicks inside glyphs or close to their edges hit, and the gaps between letters do not. As
    /// with rectangles, an exception after the bounds check counts as a hit.
    /// </summary>
    private bool IsTextItemHitAtViewportPoint(WorkspaceItem item, Point viewportPoint)
    {
        var screenBounds = CanvasRectToScreen(GetItemBounds(item));
        screenBounds.Inflate(2d, 2d);
        if (!screenBounds.Contains(viewportPoint))
        {
            return false;
        }

        try
        {
            var geometry = BuildTextGeometry(item, 0d, true);
            if (geometry == null || geometry.Bounds.IsEmpty)
            {
                return false;
            }

            var localPoint = ViewportPointToItemLocalPoint(item, viewportPoint);
            var tolerance = Math.Max(0.35d, GetCanvasToleranceFromViewportPixels(viewportPoint, 4d));
            if (geometry.FillContains(localPoint, tolerance, ToleranceType.Absolute))
            {
                return true;
            }

            var pen = new Pen(Brushes.Black, tolerance * 2d);
            return geometry.StrokeContains(pen, localPoint, tolerance, ToleranceType.Absolute);
        }
        catch
        {
            return screenBounds.Contains(viewportPoint);
        }
    }

    /// <summary>
    /// The normalized radius r = sqrt((dx/rx)² + (dy/ry)²) is 1 exactly on the outline, and |r − 1|
    /// × min(rx, ry) approximates the distance to it. For a circle 20 wide, local (10, 2) gives r =
    /// 0.8 and a distance of 2, a miss with tolerance 1, while (10, 0.5) gives 0.5, a hit. On an
    /// ellipse with rx = 20 and ry = 10, a point d outside along the x axis scores d/2, so the hit
    /// band is wider at the ends of the long axis.
    /// </summary>
    private bool IsEllipseOutlineHitAtViewportPoint(WorkspaceItem item, Point viewportPoint)
    {
        var screenBounds = CanvasRectToScreen(GetItemBounds(item));
        screenBounds.Inflate(4d, 4d);
        if (!screenBounds.Contains(viewportPoint))
        {
            return false;
        }

        var localPoint = ViewportPointToItemLocalPoint(item, viewportPoint);
        var radiusX = Math.Max(0.001d, item.Width / 2d);
        var radiusY = Math.Max(0.001d, item.Height / 2d);
        var dx = localPoint.X - radiusX;
        var dy = localPoint.Y - radiusY;
        var distance = Math.Abs(Math.Sqrt(dx * dx / (radiusX * radiusX) + dy * dy / (radiusY * radiusY)) - 1d) * Math.Min(radiusX, radiusY);
        var tolerance = Math.Max(0.35d, GetCanvasToleranceFromViewportPixels(viewportPoint, 4d));
        return distance <= tolerance;
    }

    /// <summary>
    /// Undoes the item rotation about its rotation centre, then subtracts the item origin, so (0,
    /// 0) is the item's unrotated top-left. Rotations of 0.0001° or less are skipped.
    /// </summary>
    private Point ViewportPointToItemLocalPoint(WorkspaceItem item, Point viewportPoint)
    {
        var canvasPoint = ScreenToCanvas(viewportPoint);
        if (Math.Abs(item.RotationDegrees) > 0.0001d)
        {
            var center = GetItemRotationCenter(item);
            canvasPoint = RotatePoint(canvasPoint, center, -item.RotationDegrees);
        }

        return new Point(canvasPoint.X - item.X, canvasPoint.Y - item.Y);
    }

    /// <summary>
    /// Converts a horizontal viewport distance at that point into canvas units by mapping two
    /// points. At 4 viewport pixels per canvas unit, 4 px gives 1. A non-finite result, or one of
    /// 0.0001 or less, falls back to 1.
    /// </summary>
    private double GetCanvasToleranceFromViewportPixels(Point viewportPoint, double viewportPixels)
    {
        var origin = ScreenToCanvas(viewportPoint);
        var offset = ScreenToCanvas(new Point(viewportPoint.X + viewportPixels, viewportPoint.Y));
        var tolerance = Math.Abs(offset.X - origin.X);
        if (!double.IsFinite(tolerance) || !(tolerance > 0.0001d))
        {
            return 1d;
        }

        return tolerance;
    }

    /// <summary>
    /// Projects p onto segment ab and clamps the factor to [0, 1], so past either end the distance
    /// is measured to the nearest endpoint. With a(0,0), b(10,0) and p(15,3), t = 1.5 clamps to 1
    /// and the distance is √34 ≈ 5.83. A segment with squared length of 0.0001 or less is treated
    /// as the point a.
    /// </summary>
    private static double DistanceFromPointToSegment(Point p, Point a, Point b)
    {
        var segment = b - a;
        var toPoint = p - a;
        var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        if (lengthSquared <= 0.0001d)
        {
            return (p - a).Length;
        }

        var t = Math.Max(0d, Math.Min(1d, (toPoint.X * segment.X + toPoint.Y * segment.Y) / lengthSquared));
        var projection = a + segment * t;
        return (p - projection).Length;
    }

    /// <summary>
    /// Uses the same clamped projection factor as DistanceFromPointToSegment, returning 0 for a
    /// segment too short to project onto. With a(0,0), b(10,0) and p(5,3), it returns 0.5.
    /// </summary>
    private static double GetSegmentProjectionFactor(Point p, Point a, Point b)
    {
        var segment = b - a;
        var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        if (lengthSquared <= 0.0001d)
        {
            return 0d;
        }

        var toPoint = p - a;
        return Math.Max(0d, Math.Min(1d, (toPoint.X * segment.X + toPoint.Y * segment.Y) / lengthSquared));
    }

    /// <summary>
    /// Existing polylines go through EnsureEditablePolylineTransformBaked. Other kinds are turned
    /// into absolute points: two endpoints for a line, the rectangle outline, or 96 points for an
    /// ellipse or circle. The rotation is applied to those points, and RotationDegrees is not among
    /// the copied properties. The new item keeps the original Id and takes its place at the same
    /// list index and canvas child index.
    /// </summary>
    private WorkspaceItem ConvertItemToEditablePolyline(WorkspaceItem item)
    {
        if (item.Kind == WorkspaceItemKind.Polyline)
        {
            return EnsureEditablePolylineTransformBaked(item);
        }

        var absolutePoints = item.Kind switch
        {
            WorkspaceItemKind.Line => new List<Point>
            {
                new Point(item.X, item.Y),
                new Point(item.X + item.Width, item.Y + item.Height)
            },
            WorkspaceItemKind.Rectangle => BuildEditableRectanglePolylinePoints(item),
            WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle => BuildEllipsePolylinePoints(item, 96),
            _ => new List<Point>()
        };
        // Kinds with no case above produce no points, and the original item is returned unchanged.
        if (absolutePoints.Count < 2)
        {
            return item;
        }

        // Only a line stays open; rectangle and ellipse outlines become closed polylines.
        var isClosed = item.Kind != WorkspaceItemKind.Line;
        absolutePoints = ApplyItemRotationToAbsolutePoints(item, absolutePoints);
        var polyline = new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            Id = item.Id,
            Name = item.Name,
            Operation = item.Operation,
            LayerId = item.LayerId,
            StrokeThickness = item.StrokeThickness,
            IsClosedPolyline = isClosed,
            LockAspectRatio = item.LockAspectRatio,
            LockWidth = item.LockWidth,
            LockHeight = item.LockHeight,
            IsSlotItem = item.IsSlotItem,
            SlotGroupId = item.SlotGroupId,
            BooleanCompoundGroupId = item.BooleanCompoundGroupId,
            ObjectGroupId = item.ObjectGroupId,
            SlotAnchorItemId = item.SlotAnchorItemId,
            SlotTargetSide = item.SlotTargetSide,
            SlotOffsetAlong = item.SlotOffsetAlong,
            SlotSpan = item.SlotSpan,
            SlotDepth = item.SlotDepth,
            SlotInset = item.SlotInset,
            CutPatternMode = item.CutPatternMode,
            CutPatternTabWidthMm = item.CutPatternTabWidthMm,
            CutPatternTabCount = item.CutPatternTabCount,
            CutPatternPerforationCutMm = item.CutPatternPerforationCutMm,
            CutPatternPerforationGapMm = item.CutPatternPerforationGapMm,
            WorkSpeedOverride = item.WorkSpeedOverride,
            PowerPercentOverride = item.PowerPercentOverride,
            ManualCutOrderIndex = item.ManualCutOrderIndex,
            HasManualStartPoint = item.HasManualStartPoint,
            ManualStartPoint = item.ManualStartPoint
        };
        SetPolylineFromAbsolutePoints(polyline, NormalizePathPoints(absolutePoints, isClosed), isClosed);

        // The index is read before removal so the polyline goes back into the same slot. If the
        // item was not in the list (index −1), the polyline is appended instead.
        var index = _workspaceItems.IndexOf(item);
        if (item.Visual != null)
        {
            WorkspaceCanvas.Children.Remove(item.Visual);
        }

        _workspaceItems.Remove(item);
        if (index < 0 || index > _workspaceItems.Count)
        {
            _workspaceItems.Add(polyline);
            index = _workspaceItems.Count - 1;
        }
        else
        {
            _workspaceItems.Insert(index, polyline);
        }

        var visual = CreateVisualForItem(polyline);
        polyline.Visual = visual;
        // The child index is clamped to the child count so Insert cannot go out of range.
        WorkspaceCanvas.Children.Insert(Math.Min(index, WorkspaceCanvas.Children.Count), visual);
        ApplyItemToVisual(polyline, true, true);
        return polyline;
    }

    /// <summary>
    /// The tool-path outline is used when it has at least 3 points. Otherwise, or if it throws, the
    /// four unrotated corners are returned in the order top-left, top-right, bottom-right,
    /// bottom-left. The caller applies rotation afterwards.
    /// </summary>
    private List<Point> BuildEditableRectanglePolylinePoints(WorkspaceItem item)
    {
        try
        {
            var toolPath = BuildAbsoluteRectangleGeometryToolPath(item);
            if (toolPath.Count >= 3)
            {
                return toolPath;
            }
        }
        catch
        {
        }

        return new List<Point>
        {
            new Point(item.X, item.Y),
            new Point(item.X + item.Width, item.Y),
            new Point(item.X + item.Width, item.Y + item.Height),
            new Point(item.X, item.Y + item.Height)
        };
    }

    /// <summary>
    /// Returns the same list instance when it is empty or the rotation is 0.0001° or less.
    /// Otherwise it rotates every point by +RotationDegrees about the rotation centre, the opposite
    /// turn to ViewportPointToItemLocalPoint.
    /// </summary>
    private List<Point> ApplyItemRotationToAbsolutePoints(WorkspaceItem item, List<Point> absolutePoints)
    {
        if (absolutePoints.Count == 0 || Math.Abs(item.RotationDegrees) <= 0.0001d)
        {
            return absolutePoints;
        }

        var center = GetItemRotationCenter(item);
        return absolutePoints
            .Select(point => RotatePoint(point, center, item.RotationDegrees))
            .ToList();
    }
}
