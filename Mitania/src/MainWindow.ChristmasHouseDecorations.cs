/*
 * Generates the workspace items for a slotted Christmas house made of flat cut panels, plus two
 * circle-tool handlers. CreateChristmasHouseGeneratorItems derives tab and slot edges from the
 * settings and lays the roof, side, gable and base panels out side by side, separated by the gap.
 * It then adds slots and tile strokes to each roof panel and, last, the door and windows on the
 * front panel. Each roof panel and the front panel carry a BooleanCompoundGroupId that their
 * decoration items share. The shape builders return points in local coordinates, and the caller
 * supplies the placement offset.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Mitania;

public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Engraves staggered rows of cup-shaped tile strokes across a roof panel, leaving out any tile
    /// whose padded bounds touch a protected zone. With Thickness 3 the clamps give margin 3.45,
    /// tileWidth 7.65, rowDepth 7.95, tileHeight about 5.72 and interlock about 1.76.
    /// </summary>
    private static void AddChristmasRoofTilesToPanel(
        System.Collections.Generic.List<MainWindow.WorkspaceItem> items,
        MainWindow.WorkspaceItem roofPanel,
        MainWindow.ChristmasHouseSettings settings,
        bool flipRows,
        System.Collections.Generic.IReadOnlyList<System.Windows.Rect> protectedZones = null)
    {
        // Reuses the panel's existing group id when one is set, so the tiles join the same
        // compound group as the slots already added to that panel.
        var tileGroup = string.IsNullOrWhiteSpace(roofPanel.BooleanCompoundGroupId)
            ? Guid.NewGuid().ToString("N")
            : roofPanel.BooleanCompoundGroupId;
        roofPanel.BooleanCompoundGroupId = tileGroup;

        // Margin applied on every side of the panel. If the panel is narrower than twice this
        // margin, Math.Max collapses right onto left, and no column can pass the interlock check.
        var slotHeight = Math.Clamp(settings.Thickness * 1.15, 3, 7);
        var topMargin = Math.Clamp(settings.Thickness * 1.15, 3, 7);
        var left = roofPanel.X + slotHeight;
        var right = roofPanel.X + Math.Max(slotHeight, roofPanel.Width - slotHeight);
        var top = roofPanel.Y + topMargin;
        var bottom = roofPanel.Y + Math.Max(topMargin, roofPanel.Height - topMargin);
        Math.Max(4, right - left);
        Math.Max(4, bottom - top);

        var tileWidth = Math.Clamp(settings.Thickness * 2.55, 6.2, 10.5);
        var rowDepth = Math.Clamp(settings.Thickness * 2.65, 6.8, 11.5);
        var tileHeight = Math.Clamp(rowDepth * 0.72, 4.2, 8);
        var interlock = Math.Clamp(tileWidth * 0.23, 0.9, 2.1);
        var mirror = flipRows;
        var row = 0;
        // The first row is centred vertically in the first row depth. A row is still placed while
        // its top is at or above bottom minus a quarter tile height, so the last row may run up to
        // three quarters of a tile past the bottom margin.
        for (var y = top + (rowDepth - tileHeight) * 0.5; y <= bottom - tileHeight * 0.25; y += rowDepth)
        {
            // Every even row is shifted by half a tile, which gives the brick-like stagger.
            var offset = row % 2 == 0 ? tileWidth * 0.5 : 0;
            var col = 0;
            // Scanning starts one tile to the left and ends one tile to the right of the area, so
            // the half-tile offset can never leave an uncovered edge. Rejected positions still
            // advance col, so the number in each name matches the grid column rather than the
            // count of placed tiles.
            for (var x = left + offset - tileWidth; x <= right + tileWidth; x += tileWidth)
            {
                // A cup bulges up to interlock on one side of x. Keeping x at least interlock
                // inside both edges holds the stroke within the area, whichever way it is
                // mirrored.
                if (x < left + interlock || x > right - interlock)
                {
                    col++;
                    continue;
                }
                // The box spans x ± interlock with 1.2 of padding on every side. It therefore
                // covers the cup in either mirror direction, with a small clearance from slots.
                var tileBounds = new System.Windows.Rect(x - interlock - 1.2, y - 1.2, (interlock * 2) + 2.4, tileHeight + 2.4);
                // A null zone list means nothing is excluded.
                if (protectedZones is not null && protectedZones.Any(zone => zone.IntersectsWith(tileBounds)))
                {
                    col++;
                    continue;
                }
                // Ten steps produce eleven points from the tile top down to its bottom.
                var cupPoints = BuildChristmasRoofTileVerticalCup(tileHeight, interlock, mirror, 10);
                items.Add(CreateChristmasDecorationPolyline($"Casetta tetto - coppo verticale {row + 1}-{col + 1}", x, y, cupPoints, tileGroup, MainWindow.OperationKind.Engrave, false));
                col++;
            }
            row++;
        }
    }

    /// <summary>
    /// Samples a half sine wave. Y runs linearly from 0 to height, and x = sin(π·progress)·bulge,
    /// so the curve starts and ends on x = 0 and peaks at mid-height. For example, with height 6,
    /// bulge 2 and 10 steps, point 5 is (2, 3). Step counts below 5 are raised to 5, and the list
    /// always holds sampleCount + 1 points.
    /// </summary>
    private static System.Collections.Generic.List<System.Windows.Point> BuildChristmasRoofTileVerticalCup(double height, double bulge, bool mirror, int steps)
    {
        var points = new System.Collections.Generic.List<System.Windows.Point>();
        var sampleCount = Math.Max(5, steps);
        // Mirroring negates x, so the cup bows toward negative x instead.
        var direction = mirror ? -1 : 1;
        for (var i = 0; i <= sampleCount; i++)
        {
            var progress = i / (double)sampleCount;
            var localY = height * progress;
            var localX = Math.Sin(Math.PI * progress) * bulge * direction;
            points.Add(new System.Windows.Point(localX, localY));
        }
        return points;
    }

    /// <summary>
    /// Engraves a six-armed snowflake centred in a size-by-size box at (x, y). Arms are 60° apart,
    /// starting straight up because y grows downward. Each arm gets two twigs starting at 62% of
    /// its length and turned ±0.72π from the arm, so they point back toward the centre. With size
    /// 20, the arms are 9.2 long, the twigs 2.4 long, and the twigs begin about 5.7 from the
    /// centre.
    /// </summary>
    private static void AddChristmasSnowflakeOrnament(System.Collections.Generic.List<MainWindow.WorkspaceItem> items, double x, double y, double size, string groupId)
    {
        var cx = x + (size * 0.5);
        var cy = y + (size * 0.5);
        var arm = size * 0.46;
        var branch = size * 0.12;
        for (var i = 0; i < 6; i++)
        {
            var angle = -Math.PI / 2 + (i * Math.PI / 3);
            var endX = cx + (Math.Cos(angle) * arm);
            var endY = cy + (Math.Sin(angle) * arm);
            items.Add(CreateChristmasDecorationLine($"Casetta ornamento - fiocco neve raggio {i + 1}", cx, cy, endX, endY, groupId, MainWindow.OperationKind.Engrave));
            var branchStartX = cx + (Math.Cos(angle) * arm * 0.62);
            var branchStartY = cy + (Math.Sin(angle) * arm * 0.62);
            var leftAngle = angle + (Math.PI * 0.72);
            var rightAngle = angle - (Math.PI * 0.72);
            items.Add(CreateChristmasDecorationLine($"Casetta ornamento - fiocco neve rametto {i + 1}A", branchStartX, branchStartY, branchStartX + (Math.Cos(leftAngle) * branch), branchStartY + (Math.Sin(leftAngle) * branch), groupId, MainWindow.OperationKind.Engrave));
            items.Add(CreateChristmasDecorationLine($"Casetta ornamento - fiocco neve rametto {i + 1}B", branchStartX, branchStartY, branchStartX + (Math.Cos(rightAngle) * branch), branchStartY + (Math.Sin(rightAngle) * branch), groupId, MainWindow.OperationKind.Engrave));
        }
        // The centre star sits in a box of side 2·center, drawn from cx − center so that it is
        // centred on the flake. The inner ratio of 0.82 gives it shallow points.
        var center = size * 0.16;
        items.Add(CreateChristmasDecorationPolyline("Casetta ornamento - fiocco neve centro", cx - center, cy - center, BuildChristmasStarPoints(center * 2, center * 2, 6, 0.82), groupId, MainWindow.OperationKind.Engrave, true));
    }

    /// <summary>
    /// Returns 2·points vertices that alternate between the outer and the inner radius, with the
    /// first outer point straight up. The outer radius is half the smaller box side, so a
    /// non-square box gives a round star centred in the box. Point counts below 3 are raised to 3,
    /// and the ratio is clamped to 0.15–0.85. For example, width 10, height 8, 5 points and ratio
    /// 0.5 give radii 4 and 2, with vertices 36° apart starting at (5, 0).
    /// </summary>
    private static System.Collections.Generic.List<System.Windows.Point> BuildChristmasStarPoints(double width, double height, int points, double innerRatio)
    {
        var list = new System.Collections.Generic.List<System.Windows.Point>();
        var cx = width * 0.5;
        var cy = height * 0.5;
        var outerRadius = Math.Min(width, height) * 0.5;
        var innerRadius = outerRadius * Math.Clamp(innerRatio, 0.15, 0.85);
        for (var i = 0; i < Math.Max(3, points) * 2; i++)
        {
            var radius = i % 2 == 0 ? outerRadius : innerRadius;
            var angle = -Math.PI / 2 + (Math.PI * 2 * i / (Math.Max(3, points) * 2));
            list.Add(new System.Windows.Point(cx + (Math.Cos(angle) * radius), cy + (Math.Sin(angle) * radius)));
        }
        return list;
    }

    /// <summary>
    /// Samples the parametric heart curve x = 16·sin³t, y = 13cos t − 5cos 2t − 2cos 3t − cos 4t at
    /// 40 angles, 9° apart. It maps the curve into the box through (x+17)/34 and (17−y)/34, which
    /// flips y so that the lobes sit at the top. At t = 0 the notch lands at (0.5w, 12/34·h), and
    /// at t = π the tip lands at (0.5w, h). The first point is not repeated at the end.
    /// </summary>
    private static System.Collections.Generic.List<System.Windows.Point> BuildChristmasHeartPoints(double width, double height)
    {
        var points = new System.Collections.Generic.List<System.Windows.Point>();
        var sampleCount = 40;
        for (var i = 0; i < sampleCount; i++)
        {
            var t = Math.PI * 2 * i / sampleCount;
            var x = 16 * Math.Pow(Math.Sin(t), 3);
            var y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
            points.Add(new System.Windows.Point(((x + 17) / 34) * width, ((17 - y) / 34) * height));
        }
        return points;
    }

    /// <summary>
    /// Adds the cut door, an optional centre line and evenly spaced windows to the front panel, all
    /// in one new group that also replaces the panel's own group id. When WindowCount is zero or
    /// less, only the door items are added.
    /// </summary>
    private static void AddChristmasHouseDecorations(System.Collections.Generic.List<MainWindow.WorkspaceItem> items, MainWindow.WorkspaceItem front, MainWindow.ChristmasHouseSettings settings, double frontX, double frontY)
    {
        if (!settings.GenerateDecorations)
        {
            return;
        }

        var decorationGroup = Guid.NewGuid().ToString("N");
        front.BooleanCompoundGroupId = decorationGroup;
        var inset = Math.Max(4, settings.Thickness * 2);
        // Vertical offsets are measured from the front panel's top: the roof gable covers 0 to
        // RoofHeight, and the wall runs below it down to wallBottomY.
        var roofBottomY = settings.RoofHeight;
        var wallBottomY = settings.RoofHeight + settings.WallHeight;

        // The door is centred horizontally and stands on the wall bottom. For example, Width 100
        // and DoorWidth 20 put it 40 in from frontX.
        var doorX = frontX + ((settings.Width - settings.DoorWidth) * 0.5);
        var doorY = frontY + wallBottomY - settings.DoorHeight;
        // Only the style "Arco", in any letter case, gives an arched door with 12 samples. Every
        // other style, including "Doppia porta", gives a rectangle.
        var doorPoints = string.Equals(settings.DoorStyle, "Arco", StringComparison.OrdinalIgnoreCase)
            ? BuildChristmasArchPoints(settings.DoorWidth, settings.DoorHeight, 12)
            : BuildChristmasRectPoints(settings.DoorWidth, settings.DoorHeight);
        items.Add(CreateChristmasDecorationPolyline("Casetta - porta", doorX, doorY, doorPoints, decorationGroup, MainWindow.OperationKind.Cut, true));
        // A double door is shown as an engraved vertical line through the door's centre, over its
        // full height.
        if (string.Equals(settings.DoorStyle, "Doppia porta", StringComparison.OrdinalIgnoreCase))
        {
            var centerX = doorX + (settings.DoorWidth * 0.5);
            items.Add(CreateChristmasDecorationLine("Casetta - linea doppia porta", centerX, doorY, centerX, doorY + settings.DoorHeight, decorationGroup, MainWindow.OperationKind.Engrave));
        }

        if (settings.WindowCount <= 0)
        {
            return;
        }

        // The first window starts at the left inset and the last ends at the right inset. For
        // example, Width 100 and Thickness 3 give an inset of 6 and 88 available; three windows 16
        // wide leave gaps of 20, so they sit at 6, 42 and 78, and the last ends at 94.
        var availableWidth = settings.Width - (inset * 2);
        var windowsWidth = settings.WindowCount * settings.WindowWidth;
        var gap = settings.WindowCount > 1 ? (availableWidth - windowsWidth) / (settings.WindowCount - 1) : 0;
        var startX = frontX + inset;
        // The window is centred vertically in the wall above the door, below the roof line plus
        // the inset. For example, WallHeight 60, DoorHeight 30, inset 6 and WindowHeight 12 give a
        // space of 18, so windowY = RoofHeight + 6 + 3.
        var wallFreeHeight = settings.WallHeight - settings.DoorHeight;
        var windowSpace = Math.Max(settings.WindowHeight, wallFreeHeight - (inset * 2));
        var windowY = roofBottomY + inset + Math.Max(0, (windowSpace - settings.WindowHeight) * 0.5);
        var screenY = frontY + windowY;
        for (var i = 0; i < settings.WindowCount; i++)
        {
            // A single window is centred on the panel instead of being pinned to the inset.
            var x = settings.WindowCount == 1
                ? frontX + ((settings.Width - settings.WindowWidth) * 0.5)
                : startX + (i * (settings.WindowWidth + gap));
            // This switch compares the style exactly. "Arco" gives an arch, "Tonda" gives a
            // 28-sample ellipse, and every other value gives a rectangle.
            var points = settings.WindowStyle switch
            {
                "Arco" => BuildChristmasArchPoints(settings.WindowWidth, settings.WindowHeight, 10),
                "Tonda" => BuildChristmasEllipsePoints(settings.WindowWidth, settings.WindowHeight, 28),
                _ => BuildChristmasRectPoints(settings.WindowWidth, settings.WindowHeight)
            };
            items.Add(CreateChristmasDecorationPolyline($"Casetta - finestra {i + 1}", x, screenY, points, decorationGroup, MainWindow.OperationKind.Cut, true));
            // A "Croce" window keeps its rectangular outline and then gets its cross cutouts from
            // the helper, which uses this window's name as a prefix.
            if (string.Equals(settings.WindowStyle, "Croce", StringComparison.OrdinalIgnoreCase))
            {
                AddChristmasCrossWindowCutouts(items, x, screenY, settings.WindowWidth, settings.WindowHeight, settings.Thickness, decorationGroup, $"Casetta - finestra {i + 1}");
            }
        }
    }

    /// <summary>
    /// Builds the full house: segment lists for each edge length, male tab edges and female slot
    /// edges, panel placement, roof slots and tiles, then the front decorations. Some female edges
    /// use the same segment list as a male edge; for example, topFemale and topTab both come from
    /// leftSegments. Changing which list feeds an edge can therefore break the match between mating
    /// edges.
    /// </summary>
    private System.Collections.Generic.List<MainWindow.WorkspaceItem> CreateChristmasHouseGeneratorItems(MainWindow.ChristmasHouseSettings settings)
    {
        var width = settings.Width;
        var depth = settings.Depth;
        var wallHeight = settings.WallHeight;
        var roofHeight = settings.RoofHeight;
        var thickness = settings.Thickness;
        var fit = settings.FitCompensation;
        var gap = settings.Gap;
        var roofSlopeLength = settings.RoofSlopeLength;
        // The side walls and the base depth include two wall thicknesses on top of the inner
        // depth.
        var roofPanelWidth = depth + (thickness * 2);
        var frontSegments = MakeHouseMaleSegments(width, thickness, fit);
        var rearSegments = MakeHouseMaleSegments(width, thickness, fit);
        var leftSegments = MakeHouseMaleSegments(wallHeight, thickness, fit);
        var rightSegments = MakeHouseMaleSegments(wallHeight, thickness, fit);
        var topSegments = MakeHouseMaleSegments(wallHeight, thickness, fit);
        var bottomSegments = MakeHouseMaleSegments(wallHeight, thickness, fit);
        var leftRoofSegments = MakeHouseMaleSegments(roofPanelWidth, thickness, fit);
        var rightRoofSegments = MakeHouseMaleSegments(roofPanelWidth, thickness, fit);
        var frontRoofSlotSegments = MakeHouseMaleSegments(roofSlopeLength, thickness, fit);
        var rearRoofSlotSegments = MakeHouseMaleSegments(roofSlopeLength, thickness, fit);
        var leftRoofSlotSegments = MakeHouseMaleSegments(roofSlopeLength, thickness, fit);
        var rightRoofSlotSegments = MakeHouseMaleSegments(roofSlopeLength, thickness, fit);
        var outward = new System.Windows.Vector(1, 0);
        var inward = new System.Windows.Vector(-1, 0);
        var downward = new System.Windows.Vector(0, 1);
        var upward = new System.Windows.Vector(0, -1);
        var frontTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, frontSegments);
        var rearTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, rearSegments);
        var topTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, leftSegments);
        var leftTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, rightSegments);
        var rightTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, topSegments);
        var bottomTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, bottomSegments);
        var leftRoofLeftTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, leftRoofSegments);
        var leftRoofRightTab = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, rightRoofSegments);
        var leftRoofFrontSlot = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, frontRoofSlotSegments);
        var rightRoofFrontSlot = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, rearRoofSlotSegments);
        var leftRoofRearSlot = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, leftRoofSlotSegments);
        var rightRoofRearSlot = MakeHouseEdge(MainWindow.JointMode.Male, thickness, fit, rightRoofSlotSegments);
        _ = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(frontSegments, width, width, inward, outward, fit));
        _ = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(rearSegments, width, width, inward, inward, fit));
        _ = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(leftRoofSegments, roofPanelWidth, roofPanelWidth, inward, upward, fit));
        _ = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(rightRoofSegments, roofPanelWidth, roofPanelWidth, inward, downward, fit));
        var topFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(leftSegments, wallHeight, wallHeight, upward, upward, fit));
        var leftFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(bottomSegments, wallHeight, wallHeight, downward, downward, fit));
        var rightFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(rightSegments, wallHeight, wallHeight, downward, upward, fit));
        var bottomFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(topSegments, wallHeight, wallHeight, upward, downward, fit));
        // The margins above and below the roof slots are never less than 5. A roof panel is the
        // slope length plus the bottom margin long, and the depth plus two top margins wide.
        var topHeight = Math.Max(thickness * 1.8, 5);
        var bottomHeight = Math.Max(thickness * 1.6, 5);
        var roofPanelOuterHeight = roofSlopeLength + bottomHeight;
        var mainWidth = depth + (topHeight * 2);
        // Panel positions chain with the gap. For example, depth 60, Thickness 3, gap 5 and width
        // 100 give roofPanelWidth 66, mainWidth 70.8, leftY 75.8, frontY 71, rightY 176 and rearX
        // 247.
        var leftX = 0.0;
        var leftY = mainWidth + gap;
        var frontY = roofPanelWidth + gap;
        var rightY = frontY + width + gap;
        var rearX = rightY + roofPanelWidth + gap;
        var wallsY = leftY + roofHeight;
        var baseTop = leftY + roofHeight + wallHeight + gap;
        var items = new System.Collections.Generic.List<MainWindow.WorkspaceItem>();
        // The two roof panels have the same size; the second is offset from the first by one panel
        // length plus the gap.
        var leftRoofPanel = CreateChristmasHouseRectPanel("Casetta - tetto sinistro", frontY, leftX, roofPanelOuterHeight, mainWidth, null, null, null, null);
        var rightRoofPanel = CreateChristmasHouseRectPanel("Casetta - tetto destro", frontY + roofPanelOuterHeight + gap, leftX, roofPanelOuterHeight, mainWidth, null, null, null, null);
        items.Add(leftRoofPanel);
        items.Add(rightRoofPanel);
        // Each roof panel gets its own group, so its slots and tiles combine only with that panel.
        // The tile routine later reuses these ids.
        var leftRoofChristmasDecorationGroup = Guid.NewGuid().ToString("N");
        var rightRoofChristmasDecorationGroup = Guid.NewGuid().ToString("N");
        leftRoofPanel.BooleanCompoundGroupId = leftRoofChristmasDecorationGroup;
        rightRoofPanel.BooleanCompoundGroupId = rightRoofChristmasDecorationGroup;
        // The front slot sits half a thickness inside the top margin, and the rear slot sits the
        // inner depth further on. The right panel's slot positions are copied from these values,
        // which are computed from leftRoofPanel.Y.
        var leftRoofFrontSlotY = leftRoofPanel.Y + topHeight + thickness * 0.5;
        var cut = leftRoofPanel.Y + topHeight + depth - thickness * 0.5;
        var leftRoofRearSlotY = cut;
        var rightRoofFrontSlotY = leftRoofFrontSlotY;
        var rightRoofRearSlotY = cut;
        AddChristmasRoofSlotsToPanel(items, leftRoofPanel, frontRoofSlotSegments, leftRoofFrontSlotY, roofSlopeLength, true, false, thickness, fit, leftRoofChristmasDecorationGroup, "Casetta tetto sinistro - asola fronte");
        AddChristmasRoofSlotsToPanel(items, leftRoofPanel, rightRoofSlotSegments, leftRoofRearSlotY, roofSlopeLength, true, true, thickness, fit, leftRoofChristmasDecorationGroup, "Casetta tetto sinistro - asola retro");
        AddChristmasRoofSlotsToPanel(items, rightRoofPanel, rearRoofSlotSegments, rightRoofFrontSlotY, roofSlopeLength, false, true, thickness, fit, rightRoofChristmasDecorationGroup, "Casetta tetto destro - asola fronte");
        AddChristmasRoofSlotsToPanel(items, rightRoofPanel, leftRoofSlotSegments, rightRoofRearSlotY, roofSlopeLength, false, false, thickness, fit, rightRoofChristmasDecorationGroup, "Casetta tetto destro - asola retro");
        // The protected zones use exactly the same arguments as the matching slot calls above, so
        // tiles are left out where the slots are. Any change to a slot call must be mirrored here.
        var leftRoofTileProtectedZones = new System.Collections.Generic.List<System.Windows.Rect>();
        leftRoofTileProtectedZones.AddRange(BuildChristmasRoofSlotProtectedZones(leftRoofPanel, frontRoofSlotSegments, leftRoofFrontSlotY, roofSlopeLength, true, false, thickness, fit));
        leftRoofTileProtectedZones.AddRange(BuildChristmasRoofSlotProtectedZones(leftRoofPanel, rightRoofSlotSegments, leftRoofRearSlotY, roofSlopeLength, true, true, thickness, fit));
        var rightRoofTileProtectedZones = new System.Collections.Generic.List<System.Windows.Rect>();
        rightRoofTileProtectedZones.AddRange(BuildChristmasRoofSlotProtectedZones(rightRoofPanel, rearRoofSlotSegments, rightRoofFrontSlotY, roofSlopeLength, false, true, thickness, fit));
        rightRoofTileProtectedZones.AddRange(BuildChristmasRoofSlotProtectedZones(rightRoofPanel, leftRoofSlotSegments, rightRoofRearSlotY, roofSlopeLength, false, false, thickness, fit));
        // The right roof passes true, so its tile cups bow the opposite way to the left roof's.
        AddChristmasRoofTilesToPanel(items, leftRoofPanel, settings, false, leftRoofTileProtectedZones);
        AddChristmasRoofTilesToPanel(items, rightRoofPanel, settings, true, rightRoofTileProtectedZones);
        items.Add(CreateChristmasHouseRectPanel("Casetta - lato sinistro", leftX, wallsY, roofPanelWidth, wallHeight, null, leftFemale, leftRoofLeftTab, topFemale));
        var frontPanel = CreateChristmasHouseGablePanel("Casetta - fronte", frontY, leftY, settings, leftRoofFrontSlot, rightRoofFrontSlot, leftTab, frontTab, topTab);
        items.Add(frontPanel);
        items.Add(CreateChristmasHouseRectPanel("Casetta - lato destro", rightY, wallsY, roofPanelWidth, wallHeight, null, bottomFemale, leftRoofRightTab, rightFemale));
        items.Add(CreateChristmasHouseGablePanel("Casetta - retro", rearX, leftY, settings, leftRoofRearSlot, rightRoofRearSlot, bottomTab, rearTab, rightTab));
        // The base is the front width plus two thicknesses by roofPanelWidth. Its female edges
        // reuse the front, rear and roof segment lists, but with the base's own edge lengths.
        var baseX = width + (thickness * 2.0);
        var baseY = roofPanelWidth;
        var frontBottomFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(frontSegments, width, baseX, inward, outward, fit));
        var rearBottomFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(rearSegments, width, baseX, inward, inward, fit));
        var leftBottomFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(leftRoofSegments, roofPanelWidth, baseY, inward, upward, fit));
        var rightBottomFemale = MakeHouseEdge(MainWindow.JointMode.Female, thickness, fit, MakeHouseFemaleSegments(rightRoofSegments, roofPanelWidth, baseY, inward, downward, fit));
        items.Add(CreateChristmasHouseRectPanel("Casetta - base", frontY - thickness, baseTop, baseX, baseY, frontBottomFemale, rightBottomFemale, rearBottomFemale, leftBottomFemale));
        // Decorations come last, at the same two coordinates passed for the front gable panel, and
        // they replace that panel's group id.
        AddChristmasHouseDecorations(items, frontPanel, settings, frontY, leftY);
        return items;
    }
    /// <summary>
    /// Gestisce l'evento: CircleTool_Click.
    /// </summary>
    private void CircleTool_Click(object sender, RoutedEventArgs e) => SetCurrentTool(WorkspaceTool.Circle);

    /// <summary>
    /// Gestisce l'evento: AddCircle_Click.
    /// </summary>
    private void AddCircle_Click(object sender, RoutedEventArgs e)
    {
        // The undo snapshot is taken before the collection changes.
        SaveStateForUndo("AddCircle_Click");
        var index = _workspaceItems.Count;
        // Each new circle is offset diagonally by 10 for every existing item. With three items it
        // appears at (160, 160), 90 by 90.
        var item = WorkspaceItem.CreateEllipse(130 + index * 10, 130 + index * 10, 90, 90, true);
        ApplyConstructionModeToNewItem(item);
        AddWorkspaceItem(item, true, true);
        SelectItem(item);
        // After adding the circle, the tool switches back to Select.
        SetCurrentTool(WorkspaceTool.Select);
    }
}
