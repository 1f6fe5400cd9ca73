/*
 * Generates cut-out hole patterns for the selected faces of a generated box and adds a few helpers
 * for the pattern settings controls. ValidateBox2PatternState checks the settings and compares an
 * area-based hole estimate against Box2PatternMaximumGeneratedItems.
 * CreateBoxGenerator2PatternItems then walks the selected panels in panel-local coordinates and
 * turns overlapping reserved items into exclusion rectangles. For each panel it calls
 * BuildBox2PatternPrimitives, which places shapes on fitted grids and keeps each one only if it
 * lies wholly inside the area and clear of the exclusions. Each kept shape becomes a Cut workspace
 * item in the panel's object group, and one item budget is shared across all panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Clamps the initial value into the minimum..maximum range before assigning it. Snapping
        /// is off, so the tick frequency only draws marks and the slider still takes any value in
        /// between.
        /// </summary>
        private static Slider CreateBox2PatternSlider(double minimum, double maximum, double value, double tickFrequency)
        {
            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                TickFrequency = tickFrequency,
                IsSnapToTickEnabled = false,
                Foreground = new SolidColorBrush(Color.FromRgb(49, 124, 220)),
                VerticalAlignment = VerticalAlignment.Center
            };

            return slider;
        }

        /// <summary>
        /// Every control passed in gets the same state, and disabled controls are dimmed to 0.55
        /// opacity so they look inactive. Passing no controls does nothing.
        /// </summary>
        private static void SetBox2PatternControlsEnabled(bool enabled, params UIElement[] controls)
        {
            foreach (var control in controls)
            {
                control.IsEnabled = enabled;
                control.Opacity = enabled ? 1 : 0.55;
            }
        }

        /// <summary>
        /// Builds a localized, comma-separated list of the patterned faces, such as the front/back
        /// and lid texts. The lid is listed only when the box has a top, the same rule used by
        /// panel selection and validation. If no face applies, the localized "none" text is
        /// returned instead.
        /// </summary>
        private static string GetBox2PatternFaceSummary(BoxGenerator2State state)
        {
            var faces = new List<string>();
            if (state.PatternFrontBack) faces.Add(Loc.K("Box.Pattern.Faces.FrontBack"));
            if (state.PatternLeftRight) faces.Add(Loc.K("Box.Pattern.Faces.Sides"));
            if (state.PatternTop && !state.OpenTop) faces.Add(Loc.K("Box.Pattern.Faces.Lid"));
            if (state.PatternBottom) faces.Add(Loc.K("Box.Pattern.Faces.Bottom"));
            return faces.Count == 0 ? Loc.K("Box.Pattern.Faces.None") : string.Join(", ", faces);
        }

        /// <summary>
        /// Picks how far holes stay from each panel edge. With finger joints, the fit term is the
        /// material thickness plus a quarter of the wall. Without them, it is half the wall, but at
        /// least 0.5. The result is the larger of that term and the frame width, never below 0.5.
        /// Example with joints: thickness 3, wall 2, frame 4 give a fit term of 3.5 and an inset of
        /// 4.
        /// </summary>
        private static double GetBox2PatternInset(BoxGenerator2State state)
        {
            double fitInset = state.UseFingerJoints
                ? state.Thickness + state.PatternWallThickness * 0.25
                : Math.Max(0.5, state.PatternWallThickness * 0.5);
            return Math.Max(0.5, Math.Max(state.PatternFrameWidth, fitInset));
        }

        /// <summary>
        /// Matches the exact, case-sensitive panel names against the face flags. Any other name is
        /// never patterned, and "Top" is skipped when the box is open.
        /// </summary>
        private static bool IsBox2PatternPanelSelected(BoxGenerator2State state, WorkspaceItem panel) =>
            panel.Name switch
            {
                "Front" or "Back" => state.PatternFrontBack,
                "Left" or "Right" => state.PatternLeftRight,
                "Top" => state.PatternTop && !state.OpenTop,
                "Bottom" => state.PatternBottom,
                _ => false
            };

        /// <summary>
        /// Approximates the hole count as the patterned area divided by the cell area, scaled by a
        /// per-kind density factor. With finger joints, the front/back/side height loses one
        /// thickness for the bottom and a second unless the top is open, and the width loses two
        /// thicknesses. Depth and the top/bottom sizes are used unreduced. Example: width 100,
        /// height 60, thickness 3, closed with joints, inset 4, cell 10 and front/back only give 86
        /// × 46 × 2 = 7912 mm², which becomes 80 holes.
        /// </summary>
        private static int EstimateBox2PatternItemCount(BoxGenerator2State state)
        {
            if (!state.PatternEnabled)
            {
                return 0;
            }

            // Uses the same 3 mm floor for the cell as BuildBox2PatternPrimitives.
            double cell = Math.Max(3, state.PatternCellSize);
            double inset = GetBox2PatternInset(state);
            double height = Math.Max(1, state.Height - (state.UseFingerJoints ? state.Thickness + (state.OpenTop ? 0 : state.Thickness) : 0));
            double width = Math.Max(1, state.Width - (state.UseFingerJoints ? state.Thickness * 2 : 0));
            double depth = Math.Max(1, state.Depth);
            double panelArea = 0;

            if (state.PatternFrontBack)
            {
                panelArea += Math.Max(0, width - inset * 2) * Math.Max(0, height - inset * 2) * 2;
            }
            if (state.PatternLeftRight)
            {
                panelArea += Math.Max(0, depth - inset * 2) * Math.Max(0, height - inset * 2) * 2;
            }
            if (state.PatternTop && !state.OpenTop)
            {
                panelArea += Math.Max(0, state.Width - inset * 2) * Math.Max(0, state.Depth - inset * 2);
            }
            if (state.PatternBottom)
            {
                panelArea += Math.Max(0, state.Width - inset * 2) * Math.Max(0, state.Depth - inset * 2);
            }

            // Kinds that place two strands per tile or pack shapes densely count more than one
            // item per cell. Lines makes one slot per row, so it counts far fewer.
            double multiplier = state.PatternKind switch
            {
                Box2PatternKind.BasketWeave or Box2PatternKind.Chevron => 1.7,
                Box2PatternKind.Herringbone => 1.35,
                Box2PatternKind.Concentric or Box2PatternKind.Waves => 0.8,
                Box2PatternKind.Lines => 0.15,
                _ => 1.0
            };
            // The count is rounded up, so any nonzero patterned area counts at least one hole.
            return (int)Math.Ceiling(panelArea / Math.Max(1, cell * cell) * multiplier);
        }

        /// <summary>
        /// Returns the first failing rule as a user-facing message, or null when the pattern is
        /// disabled or every rule passes. The checks run in a fixed order, so a missing face is
        /// reported before any size problem. The wall must stay below 82% of the cell. The density
        /// check runs last, after the sizes are known to be in range.
        /// </summary>
        private static string? ValidateBox2PatternState(BoxGenerator2State state)
        {
            if (!state.PatternEnabled)
            {
                return null;
            }

            // The top face counts only when the box has a top, so a pattern set only on the lid of
            // an open box fails here.
            if (!state.PatternFrontBack && !state.PatternLeftRight && !(state.PatternTop && !state.OpenTop) && !state.PatternBottom)
            {
                return "Pattern attivo: seleziona almeno una faccia.";
            }
            if (state.PatternCellSize < 3 || state.PatternCellSize > 100)
            {
                return "La cella del pattern deve essere compresa tra 3 e 100 mm.";
            }
            if (state.PatternWallThickness < 0.4 || state.PatternWallThickness >= state.PatternCellSize * 0.82)
            {
                return "Lo spessore parete deve essere almeno 0,4 mm e sensibilmente più piccolo della cella.";
            }
            if (state.PatternFrameWidth < 1 || state.PatternFrameWidth > 50)
            {
                return "La cornice del pattern deve essere compresa tra 1 e 50 mm.";
            }
            if (EstimateBox2PatternItemCount(state) > Box2PatternMaximumGeneratedItems)
            {
                // The estimate is computed again here only to show the number in the message.
                return $"Pattern troppo fitto: circa {EstimateBox2PatternItemCount(state)} fori. Aumenta la cella o limita le facce (massimo {Box2PatternMaximumGeneratedItems}).";
            }
            return null;
        }

        /// <summary>
        /// Generates the hole items for every selected panel and returns them without adding them
        /// anywhere. It does change each patterned panel, because the panel gets an ObjectGroupId
        /// when it has none, so the panel and its holes share a group. Panels are visited in
        /// baseItems order, and all of them draw from one budget of
        /// Box2PatternMaximumGeneratedItems primitives. Once the budget is used up, later panels
        /// get nothing.
        /// </summary>
        private List<WorkspaceItem> CreateBoxGenerator2PatternItems(BoxGenerator2State state, IReadOnlyList<WorkspaceItem> baseItems, IReadOnlyList<WorkspaceItem> reservedItems)
        {
            var created = new List<WorkspaceItem>();
            if (!state.PatternEnabled)
            {
                return created;
            }

            // This budget is shared across panels; each panel's builder call may use at most what
            // earlier panels left.
            int remaining = Box2PatternMaximumGeneratedItems;
            foreach (var panel in baseItems.Where(item => IsBox2PatternPanelSelected(state, item)))
            {
                if (remaining <= 0)
                {
                    break;
                }

                double inset = GetBox2PatternInset(state);
                // The area is in panel-local coordinates: (0,0) is the panel's corner, and the
                // area starts one inset in from each edge. Panels whose remaining area is narrower
                // than 2 mm in either direction are skipped.
                var area = new Rect(inset, inset, Math.Max(0, panel.Width - inset * 2), Math.Max(0, panel.Height - inset * 2));
                if (area.Width < 2 || area.Height < 2)
                {
                    continue;
                }

                var panelBounds = new Rect(panel.X, panel.Y, panel.Width, panel.Height);
                // Adds a clearance around reserved items. Example: wall 2 and thickness 3 give 2 +
                // 1.05 = 3.05 mm on every side of each overlap.
                double reserveMargin = Math.Max(0.5, state.PatternWallThickness + state.Thickness * 0.35);
                var exclusions = new List<Rect>();
                foreach (var reserved in reservedItems)
                {
                    // The panel itself may appear among the reserved items; without this skip, it
                    // would exclude its whole area.
                    if (ReferenceEquals(reserved, panel))
                    {
                        continue;
                    }

                    var bounds = GetItemBounds(reserved);
                    if (bounds.IsEmpty || !bounds.IntersectsWith(panelBounds))
                    {
                        continue;
                    }

                    // Clips the reserved item to the panel and moves it into panel-local
                    // coordinates. A zero-width or zero-height overlap is widened to 0.1 so it
                    // still blocks holes after the inflate.
                    bounds.Intersect(panelBounds);
                    var local = new Rect(bounds.Left - panel.X, bounds.Top - panel.Y, Math.Max(0.1, bounds.Width), Math.Max(0.1, bounds.Height));
                    local.Inflate(reserveMargin, reserveMargin);
                    exclusions.Add(local);
                }

                var primitives = BuildBox2PatternPrimitives(area, state.PatternKind, state.PatternCellSize, state.PatternWallThickness, state.Kerf, remaining, exclusions);
                if (primitives.Count == 0)
                {
                    continue;
                }

                // Reuses the panel's existing group, or creates a new GUID in "N" format, so all
                // holes on this panel join the panel's group.
                string groupId = string.IsNullOrWhiteSpace(panel.ObjectGroupId) ? Guid.NewGuid().ToString("N") : panel.ObjectGroupId!;
                panel.ObjectGroupId = groupId;
                int index = 1;
                foreach (var primitive in primitives)
                {
                    // Indices start at 1 and follow primitive order, so a primitive dropped as too
                    // small leaves a gap in the numbering.
                    var item = CreateBox2PatternWorkspaceItem(panel, primitive, state.PatternKind, index++, groupId);
                    if (item != null)
                    {
                        created.Add(item);
                    }
                }

                // The budget goes down by the number of primitives, including any that were
                // dropped as too small.
                remaining -= primitives.Count;
            }

            return created;
        }

        /// <summary>
        /// Converts one panel-local primitive into a Cut workspace item by adding the panel's X and
        /// Y. An ellipse becomes an ellipse item, flagged as a circle when its width and height
        /// differ by less than 0.001. Any other primitive becomes a closed polyline whose points
        /// are stored relative to its bounding box's top-left corner, with every node a corner.
        /// Shapes no larger than 0.05 mm in either direction, or polygons with fewer than 3 points,
        /// return null and are skipped by the caller.
        /// </summary>
        private static WorkspaceItem? CreateBox2PatternWorkspaceItem(WorkspaceItem panel, Box2PatternPrimitive primitive, Box2PatternKind kind, int index, string groupId)
        {
            string panelName = string.IsNullOrWhiteSpace(panel.Name) ? "Pannello" : panel.Name!;
            string displayName = $"Pattern {GetBox2PatternDisplayName(kind)} · {panelName} {index}";
            if (primitive.Kind == Box2PatternPrimitiveKind.Ellipse)
            {
                var ellipse = primitive.EllipseBounds;
                if (ellipse.Width <= 0.05 || ellipse.Height <= 0.05)
                {
                    return null;
                }
                var ellipseItem = WorkspaceItem.CreateEllipse(panel.X + ellipse.X, panel.Y + ellipse.Y, ellipse.Width, ellipse.Height, Math.Abs(ellipse.Width - ellipse.Height) < 0.001);
                ellipseItem.Name = displayName;
                ellipseItem.Operation = OperationKind.Cut;
                ellipseItem.ObjectGroupId = groupId;
                return ellipseItem;
            }

            var bounds = primitive.Bounds;
            if (bounds.IsEmpty || bounds.Width <= 0.05 || bounds.Height <= 0.05 || primitive.Points.Count < 3)
            {
                return null;
            }

            // Polyline points are made relative to the item's own X/Y origin, which is set to the
            // bounds' top-left corner below.
            var localPoints = primitive.Points.Select(point => new Point(point.X - bounds.Left, point.Y - bounds.Top)).ToList();
            return new WorkspaceItem
            {
                Kind = WorkspaceItemKind.Polyline,
                Name = displayName,
                Operation = OperationKind.Cut,
                X = panel.X + bounds.Left,
                Y = panel.Y + bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                IsClosedPolyline = true,
                PolylinePoints = localPoints,
                BezierNodeModes = localPoints.Select(_ => BezierNodeMode.Corner).ToList(),
                ObjectGroupId = groupId
            };
        }

        // A shape is kept only whole: inside the area and clear of every excluded rectangle.
        private static bool TryClipBox2PatternRectToFreeSegments(Rect rect, Rect area, IReadOnlyList<Rect>? exclusions, out Rect clippedRect)
        {
            // No real clipping happens; the out value is always the input rectangle. WPF's
            // Contains and IntersectsWith both count shared edges, so a shape touching the area
            // border passes. A shape that only touches an exclusion's border is still rejected.
            clippedRect = rect;
            return area.Contains(rect) && (exclusions == null || !exclusions.Any(exclusion => exclusion.IntersectsWith(rect)));
        }

        /// <summary>
        /// A polygon is judged by its axis-aligned bounding box, so a rotated shape must have its
        /// whole box inside the area and clear of the exclusions. The bounds start as a zero-size
        /// rectangle at the first point and grow with each Union. The points come back unchanged.
        /// </summary>
        private static bool TryClipBox2PatternPolygonToFreeSegments(List<Point> points, Rect area, IReadOnlyList<Rect>? exclusions, out List<Point> clippedPoints)
        {
            clippedPoints = points;
            if (points.Count < 3)
                return false;
            var bounds = new Rect(points[0], points[0]);
            foreach (var point in points)
                bounds.Union(point);
            return TryClipBox2PatternRectToFreeSegments(bounds, area, exclusions, out _);
        }

        /// <summary>
        /// Lays out shapes of the given kind inside the area, stopping at maxItems. A kind with no
        /// case below yields an empty list. The area is assumed to be in the same coordinates as
        /// the exclusions, panel-local for the caller above. It returns nothing when the area is 1
        /// mm or less in either direction, or when maxItems is zero or negative.
        /// </summary>
        private static List<Box2PatternPrimitive> BuildBox2PatternPrimitives(Rect area, Box2PatternKind kind, double cellSize, double wallThickness, double kerf, int maxItems, IReadOnlyList<Rect>? exclusions = null)
        {
            var result = new List<Box2PatternPrimitive>();
            if (area.Width <= 1 || area.Height <= 1 || maxItems <= 0)
            {
                return result;
            }

            double cell = Math.Max(3, cellSize);
            // The spacing between holes is the wall plus the kerf, with a negative kerf ignored.
            // It is at least 0.35 mm. Example: cell 10, wall 2 and kerf 0.2 give gap 2.2 and
            // shape 7.8.
            double gap = Math.Max(0.35, wallThickness + Math.Max(0, kerf));
            // Sets the size of each hole so that neighboring holes at the nominal pitch are one
            // gap apart, with a floor of 0.8 mm.
            double shapeSize = Math.Max(0.8, cell - gap);

            // Both helpers check the count before adding, so the result never goes over maxItems,
            // even in loops that do not check it themselves.
            void AddRect(Rect rect)
            {
                if (result.Count >= maxItems || !TryClipBox2PatternRectToFreeSegments(rect, area, exclusions, out var clippedRect))
                {
                    return;
                }
                result.Add(Box2PatternPrimitive.FromRect(clippedRect));
            }

            void AddPolygon(List<Point> points)
            {
                if (result.Count >= maxItems || !TryClipBox2PatternPolygonToFreeSegments(points, area, exclusions, out var clippedPoints))
                {
                    return;
                }
                result.Add(Box2PatternPrimitive.FromPolygon(clippedPoints));
            }

            switch (kind)
            {
                case Box2PatternKind.CircleGrid:
                {
                    // Plain grid of round holes, each described by its square bounds of one shape
                    // size centered on a fitted grid point.
                    double diameter = shapeSize;
                    foreach (var center in EnumerateBox2PatternCenters(area, diameter, diameter, cell, cell, staggerRows: false))
                    {
                        AddRect(new Rect(center.X - diameter / 2, center.Y - diameter / 2, diameter, diameter));
                    }
                    break;
                }
                case Box2PatternKind.Dots:
                {
                    // Dots are much smaller than the cell: at most 36% of it. Example: cell 10,
                    // wall 2, kerf 0 give a shape size of 8 but a dot diameter of 3.6. Alternate
                    // rows are staggered.
                    double diameter = Math.Max(0.8, Math.Min(shapeSize, cell * 0.36));
                    foreach (var center in EnumerateBox2PatternCenters(area, diameter, diameter, cell, cell, staggerRows: true))
                    {
                        AddRect(new Rect(center.X - diameter / 2, center.Y - diameter / 2, diameter, diameter));
                    }
                    break;
                }
                case Box2PatternKind.Diamond:
                {
                    // Each diamond is a square turned 45°, with vertices half the shape size
                    // above, right, below and left of the center. Alternate rows are staggered.
                    double size = shapeSize;
                    foreach (var center in EnumerateBox2PatternCenters(area, size, size, cell, cell, staggerRows: true))
                    {
                        double half = size / 2;
                        AddPolygon(new List<Point>
                        {
                            new(center.X, center.Y - half),
                            new(center.X + half, center.Y),
                            new(center.X, center.Y + half),
                            new(center.X - half, center.Y)
                        });
                    }
                    break;
                }
                case Box2PatternKind.Hex:
                {
                    // With rotation 0, the hexagon has vertices on the left and right and flat top
                    // and bottom, so it is one diameter wide and √3·radius tall. Columns step by
                    // 1.5 radii plus the gap, which lets odd columns nest half a row down.
                    // Example: diameter 7.8 gives height ≈ 6.75 and a column pitch of 5.85 + 2.2 =
                    // 8.05.
                    double diameter = shapeSize;
                    double radius = diameter / 2;
                    double height = Math.Sqrt(3) * radius;
                    double pitchX = radius * 1.5 + gap;
                    double pitchY = height + gap;
                    var columns = GetBox2FittedCenters(area.Left, area.Right, diameter, pitchX);
                    var rows = GetBox2FittedCenters(area.Top, area.Bottom, height, pitchY);
                    // Uses the fitted row pitch, which may differ from the nominal pitchY, so the
                    // odd-column half shift matches the actual rows.
                    double rowPitch = rows.Count > 1 ? rows[1] - rows[0] : pitchY;
                    for (int column = 0; column < columns.Count && result.Count < maxItems; column++)
                    {
                        if (column % 2 == 0 || rows.Count <= 1)
                        {
                            foreach (var row in rows)
                            {
                                AddPolygon(CreateRegularPolygonPoints(columns[column], row, radius, 6, 0));
                            }
                        }
                        else
                        {
                            // Odd columns run half a row pitch beyond the first and last fitted
                            // rows. Hexagons that would cross the top or bottom of the area are
                            // skipped, allowing a 0.001 tolerance.
                            double first = rows[0] - rowPitch / 2;
                            double last = rows[^1] + rowPitch / 2;
                            for (double row = first; row <= last + 0.001 && result.Count < maxItems; row += rowPitch)
                            {
                                if (row - height / 2 < area.Top - 0.001 || row + height / 2 > area.Bottom + 0.001)
                                {
                                    continue;
                                }
                                AddPolygon(CreateRegularPolygonPoints(columns[column], row, radius, 6, 0));
                            }
                        }
                    }
                    break;
                }
                case Box2PatternKind.Brick:
                {
                    // Bricks are about 1.55 cells long and 0.62 cells tall, minus the gap, with
                    // alternate rows staggered for a running bond. Example: cell 10, gap 2.2 give
                    // 13.3 × 4.0 bricks at a 15.5 × 6.2 pitch.
                    double brickLength = Math.Max(1, cell * 1.55 - gap);
                    double brickWidth = Math.Max(1, cell * 0.62 - gap);
                    double pitchX = brickLength + gap;
                    double pitchY = brickWidth + gap;
                    foreach (var center in EnumerateBox2PatternCenters(area, brickLength, brickWidth, pitchX, pitchY, staggerRows: true))
                    {
                        AddPolygon(CreateRectanglePoints(center.X - brickLength / 2, center.Y - brickWidth / 2, brickLength, brickWidth));
                    }
                    break;
                }
                case Box2PatternKind.BasketWeave:
                {
                    // Square tiles of 1.55 cells each hold two parallel strands, horizontal and
                    // vertical in a checkerboard. The strands sit 0.9 strand widths either side of
                    // the tile center, leaving 0.8 widths between them. Example: cell 10, gap 2.2
                    // give strands of 9.3 × 2.47.
                    double tileSize = cell * 1.55;
                    double strandLength = Math.Max(1, cell * 1.15 - gap);
                    double strandWidth = Math.Max(0.7, cell * 0.28 - gap * 0.15);
                    var columns = GetBox2FittedCenters(area.Left, area.Right, tileSize, tileSize);
                    var rows = GetBox2FittedCenters(area.Top, area.Bottom, tileSize, tileSize);
                    for (int row = 0; row < rows.Count && result.Count < maxItems; row++)
                    {
                        for (int column = 0; column < columns.Count && result.Count < maxItems; column++)
                        {
                            double cx = columns[column];
                            double cy = rows[row];
                            bool horizontalOver = ((row + column) % 2) == 0;
                            double strandOffset = strandWidth * 0.9;
                            if (horizontalOver)
                            {
                                AddPolygon(CreateRotatedRectanglePoints(cx, cy - strandOffset, strandLength, strandWidth, 0));
                                AddPolygon(CreateRotatedRectanglePoints(cx, cy + strandOffset, strandLength, strandWidth, 0));
                            }
                            else
                            {
                                AddPolygon(CreateRotatedRectanglePoints(cx - strandOffset, cy, strandLength, strandWidth, 90));
                                AddPolygon(CreateRotatedRectanglePoints(cx + strandOffset, cy, strandLength, strandWidth, 90));
                            }
                        }
                    }
                    break;
                }
                case Box2PatternKind.Herringbone:
                {
                    double tileSize = cell * 0.92;
                    double strandLength = Math.Max(1, cell * 1.12 - gap);
                    double strandWidth = Math.Max(0.7, cell * 0.27 - gap * 0.1);
                    // This is the axis-aligned width and height of a strand turned 45°: L·cos45 +
                    // W·sin45. It is used as the shape size when fitting the tile centers.
                    double diagonalStep = (strandLength + strandWidth) / Math.Sqrt(2);
                    var columns = GetBox2FittedCenters(area.Left, area.Right, diagonalStep, tileSize);
                    var rows = GetBox2FittedCenters(area.Top, area.Bottom, diagonalStep, tileSize);
                    for (int row = 0; row < rows.Count && result.Count < maxItems; row++)
                    {
                        for (int column = 0; column < columns.Count && result.Count < maxItems; column++)
                        {
                            // One strand per tile, turning +45° and −45° in a checkerboard to form
                            // the herringbone zigzag.
                            double angle = ((row + column) % 2) == 0 ? 45 : -45;
                            AddPolygon(CreateRotatedRectanglePoints(columns[column], rows[row], strandLength, strandWidth, angle));
                        }
                    }
                    break;
                }
                case Box2PatternKind.Chevron:
                {
                    double tilePitchX = cell * 1.55;
                    double tilePitchY = cell * 0.92;
                    double strandLength = Math.Max(1, cell * 0.82 - gap * 0.5);
                    double strandWidth = Math.Max(0.7, cell * 0.24 - gap * 0.08);
                    double angle = 35 * Math.PI / 180;
                    // These two values are the axis-aligned width and full height of one strand
                    // turned 35°. The pair placed ±xOffset apart is therefore span + 2·xOffset
                    // wide, the value passed as the shape size for fitting columns. The radian
                    // angle is used only for these extents; the strands themselves are built with
                    // 35 and −35 degrees.
                    double span = Math.Abs(Math.Cos(angle)) * strandLength + Math.Abs(Math.Sin(angle)) * strandWidth;
                    double halfThickness = Math.Abs(Math.Sin(angle)) * strandLength + Math.Abs(Math.Cos(angle)) * strandWidth;
                    double xOffset = strandLength * 0.3;
                    double rowPitch = span + xOffset * 2;
                    double columnPitch = tilePitchX;
                    var columns = GetBox2FittedCenters(area.Left, area.Right, rowPitch, columnPitch);
                    var rows = GetBox2FittedCenters(area.Top, area.Bottom, halfThickness, tilePitchY);
                    foreach (var row in rows)
                    {
                        foreach (var column in columns)
                        {
                            AddPolygon(CreateRotatedRectanglePoints(column - xOffset, row, strandLength, strandWidth, 35));
                            AddPolygon(CreateRotatedRectanglePoints(column + xOffset, row, strandLength, strandWidth, -35));
                        }
                    }
                    break;
                }
                case Box2PatternKind.Lines:
                {
                    // Full-width horizontal slots. The row count is the rounded number of cells
                    // that fit, counting one extra gap, and the height left after the gaps is
                    // split evenly. Example: height 46, gap 2.2, cell 10 give 5 rows of (46 − 8.8)
                    // / 5 = 7.44.
                    int rowCount = Math.Max(1, (int)Math.Round((area.Height + gap) / cell));
                    double rowHeight = Math.Max(0.8, (area.Height - Math.Max(0, rowCount - 1) * gap) / rowCount);
                    for (int row = 0; row < rowCount && result.Count < maxItems; row++)
                    {
                        double y = area.Top + row * (rowHeight + gap);
                        AddPolygon(CreateRectanglePoints(area.Left, y, area.Width, rowHeight));
                    }
                    break;
                }
                case Box2PatternKind.Concentric:
                {
                    // Rings of small square cuts around the area center. The first radius is 0.65
                    // cells, each later ring is one cell further out, and rings stop at the
                    // smaller half-extent minus half a stroke. Each ring has about circumference /
                    // cell points, with a minimum of 8. Example: cell 10 gives radius 6.5 with 8
                    // points, then radius 16.5 with 11.
                    double stroke = Math.Max(0.8, Math.Min(shapeSize, cell * 0.30));
                    double centerX = area.Left + area.Width / 2;
                    double centerY = area.Top + area.Height / 2;
                    double maxX = Math.Max(0, area.Width / 2 - stroke / 2);
                    double maxY = Math.Max(0, area.Height / 2 - stroke / 2);
                    double step = cell * 0.65;
                    for (double radius = step; radius <= Math.Min(maxX, maxY) + 0.001 && result.Count < maxItems; radius += cell)
                    {
                        int points = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * radius / cell));
                        for (int point = 0; point < points && result.Count < maxItems; point++)
                        {
                            double angle = 2 * Math.PI * point / points;
                            double x = centerX + Math.Cos(angle) * radius;
                            double y = centerY + Math.Sin(angle) * radius;
                            AddRect(new Rect(x - stroke / 2, y - stroke / 2, stroke, stroke));
                        }
                    }
                    break;
                }
                case Box2PatternKind.Waves:
                {
                    // Short horizontal slots whose centers follow a sine across each row, with a
                    // wavelength of 2.2 cells. Odd rows are shifted by π, so neighboring rows are
                    // in opposite phase. Rows are fitted using the slot height plus the full
                    // up-and-down swing.
                    double amplitude = Math.Max(1, Math.Min(shapeSize, cell * 0.58));
                    double height = Math.Max(0.7, Math.Min(shapeSize * 0.45, cell * 0.22));
                    double lobeOffset = cell * 0.28;
                    double rowGap = height + lobeOffset * 2;
                    var rows = GetBox2FittedCenters(area.Top, area.Bottom, rowGap, cell);
                    var columns = GetBox2FittedCenters(area.Left, area.Right, amplitude, cell * 0.72);
                    for (int row = 0; row < rows.Count && result.Count < maxItems; row++)
                    {
                        double phase = row % 2 == 0 ? 0 : Math.PI;
                        foreach (var x in columns)
                        {
                            double normalized = (x - area.Left) / Math.Max(1, cell * 2.2);
                            double y = rows[row] + Math.Sin(normalized * Math.PI * 2 + phase) * lobeOffset;
                            AddRect(new Rect(x - amplitude / 2, y - height / 2, amplitude, height));
                        }
                    }
                    break;
                }
                case Box2PatternKind.Hilbert:
                {
                    // Picks a Hilbert grid of side 2, 4, 8 or 16: the largest power of two no
                    // larger than the number of whole cells across the shorter side, never above
                    // 16. Example: an area of 86 × 46 with cell 10 allows 4 cells, which gives
                    // order 2 and side 4. The grid cells stretch to fill the area.
                    int maximumCells = Math.Max(2, (int)Math.Floor(Math.Min(area.Width, area.Height) / cell));
                    int order = 1;
                    while ((1 << (order + 1)) <= maximumCells && order < 4)
                    {
                        order++;
                    }
                    int side = 1 << order;
                    double cellWidth = area.Width / side;
                    double cellHeight = area.Height / side;
                    double stroke = Math.Max(0.8, Math.Min(shapeSize, cellWidth * 0.38));
                    double vertical = Math.Max(0.8, Math.Min(shapeSize, cellHeight * 0.38));
                    // Places one rectangle per grid cell in Hilbert-curve order, so when maxItems
                    // cuts the list short, the kept rectangles follow a contiguous stretch of the
                    // curve.
                    for (int index = 0; index < side * side && result.Count < maxItems; index++)
                    {
                        var (column, row) = HilbertIndexToPoint(side, index);
                        double x = area.Left + (column + 0.5) * cellWidth;
                        double y = area.Top + (row + 0.5) * cellHeight;
                        AddPolygon(CreateRectanglePoints(x - stroke / 2, y - vertical / 2, stroke, vertical));
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Spreads centers along one axis so the first shape touches the minimum and the last
        /// touches the maximum. The pitch is adjusted from the nominal value to divide the free
        /// length evenly. Example: 0..86, shape 7.8, pitch 10 give a free length of 78.2, 8 steps
        /// of 9.775, and 9 centers from 3.9 to 82.1. If the shape does not fit, a single centered
        /// position is returned, and the containment check may later reject its shape.
        /// </summary>
        private static List<double> GetBox2FittedCenters(double minimum, double maximum, double shapeSize, double nominalPitch)
        {
            var centers = new List<double>();
            shapeSize = Math.Max(0.1, shapeSize);
            nominalPitch = Math.Max(0.5, nominalPitch);
            double available = Math.Max(0, maximum - minimum - shapeSize);
            if (available <= 0.001)
            {
                centers.Add((minimum + maximum) / 2);
                return centers;
            }

            int gaps = Math.Max(1, (int)Math.Round(available / nominalPitch));
            double actualPitch = available / gaps;
            double first = minimum + shapeSize / 2;
            for (int index = 0; index <= gaps; index++)
            {
                centers.Add(first + index * actualPitch);
            }
            return centers;
        }

        /// <summary>
        /// Lazily yields grid centers, with rows and columns fitted independently. Unstaggered
        /// rows, even rows, and grids with one column use the fitted columns. Odd staggered rows
        /// shift by half the actual column pitch, run from half a pitch before the first column to
        /// half a pitch after the last, and drop points whose shape would cross the left or right
        /// edge. The 0.001 tolerance absorbs rounding in the repeated additions.
        /// </summary>
        private static IEnumerable<Point> EnumerateBox2PatternCenters(Rect area, double shapeWidth, double shapeHeight, double nominalPitchX, double nominalPitchY, bool staggerRows)
        {
            var baseX = GetBox2FittedCenters(area.Left, area.Right, shapeWidth, nominalPitchX);
            var rows = GetBox2FittedCenters(area.Top, area.Bottom, shapeHeight, nominalPitchY);
            double actualPitchX = baseX.Count > 1 ? baseX[1] - baseX[0] : nominalPitchX;
            double halfWidth = shapeWidth / 2;

            for (int row = 0; row < rows.Count; row++)
            {
                if (!staggerRows || row % 2 == 0 || baseX.Count <= 1)
                {
                    foreach (var x in baseX)
                    {
                        yield return new Point(x, rows[row]);
                    }
                    continue;
                }

                double half = actualPitchX / 2;
                double first = baseX[0] - half;
                double last = baseX[^1] + half;
                for (double x = first; x <= last + 0.001; x += actualPitchX)
                {
                    if (x - halfWidth < area.Left - 0.001 || x + halfWidth > area.Right + 0.001)
                    {
                        continue;
                    }
                    yield return new Point(x, rows[row]);
                }
            }
        }

        /// <summary>
        /// Corners in order top-left, top-right, bottom-right, bottom-left, in y-down coordinates.
        /// </summary>
        private static List<Point> CreateRectanglePoints(double x, double y, double width, double height) =>
            new()
            {
                new Point(x, y),
                new Point(x + width, y),
                new Point(x + width, y + height),
                new Point(x, y + height)
            };

        /// <summary>
        /// Builds the corners of a length × width rectangle centered on the origin, with length
        /// along X, then rotates them by the angle and moves them to the center. Because Y points
        /// down on screen, a positive angle turns the rectangle clockwise as drawn.
        /// </summary>
        private static List<Point> CreateRotatedRectanglePoints(double centerX, double centerY, double length, double width, double angleDegrees)
        {
            double halfLength = length / 2;
            double halfWidth = width / 2;
            double rad = angleDegrees * Math.PI / 180;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            return new List<Point>
            {
                new Point(-halfLength, -halfWidth),
                new Point(halfLength, -halfWidth),
                new Point(halfLength, halfWidth),
                new Point(-halfLength, halfWidth)
            }.Select(point => new Point(centerX + point.X * cos - point.Y * sin, centerY + point.X * sin + point.Y * cos)).ToList();
        }

        /// <summary>
        /// Vertices are evenly spaced, starting at the rotation angle measured from +X. With
        /// rotation 0, the first vertex sits at (centerX + radius, centerY).
        /// </summary>
        private static List<Point> CreateRegularPolygonPoints(double centerX, double centerY, double radius, int sides, double rotationDegrees)
        {
            var points = new List<Point>();
            double rotation = rotationDegrees * Math.PI / 180;
            for (int index = 0; index < sides; index++)
            {
                double angle = rotation + 2 * Math.PI * index / sides;
                points.Add(new Point(centerX + Math.Cos(angle) * radius, centerY + Math.Sin(angle) * radius));
            }
            return points;
        }

        /// <summary>
        /// Converts a position d along a Hilbert curve on an n × n grid, with n a power of two and
        /// d in 0..n²−1, to a column and row. It reads two bits of d per level, turns the partial
        /// point into the right quadrant orientation, then adds that level's offset. Example: n 2
        /// maps d 0, 1, 2, 3 to (0,0), (0,1), (1,1), (1,0).
        /// </summary>
        private static (int X, int Y) HilbertIndexToPoint(int n, int d)
        {
            int x = 0;
            int y = 0;
            int t = d;
            for (int s = 1; s < n; s *= 2)
            {
                int rx = 1 & (t / 2);
                int ry = 1 & (t ^ rx);
                RotateHilbertPoint(s, ref x, ref y, rx, ry);
                x += s * rx;
                y += s * ry;
                t /= 4;
            }
            return (x, y);
        }

        /// <summary>
        /// When ry is 0, the sub-square is reoriented. If rx is 1, the point is first mirrored
        /// through the center of the s × s block, and then x and y are swapped.
        /// </summary>
        private static void RotateHilbertPoint(int n, ref int x, ref int y, int rx, int ry)
        {
            if (ry != 0)
            {
                return;
            }
            if (rx == 1)
            {
                x = n - 1 - x;
                y = n - 1 - y;
            }

            int temp = x;
            x = y;
            y = temp;
        }
    }
}
