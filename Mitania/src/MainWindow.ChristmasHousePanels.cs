/*
 * Builds the flat cut layout and the 3D preview for a small gable-roofed house made of panels
 * joined by tabs and slots. The preview projects rotated walls, roof slopes, wall elements and a
 * chimney onto a WPF canvas, drawing them from farthest to nearest, and returns the projection so
 * pointer positions can be mapped back. The generation side reads and checks the dialog's settings
 * and builds panel outlines whose edges carry male or female joint segments. It also places door,
 * window and ornament cut-outs on the wall panels by the same layout arithmetic the generator
 * uses, and adds the chimney pieces beside the base panel. Every outline becomes a closed polyline
 * item normalised to its bounding box.
 */
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using SysColor = System.Windows.Media.Color;
using SysDrawingColor = System.Drawing.Color;
using SysDrawingPointF = System.Drawing.PointF;
using SysPoint = System.Windows.Point;
using SysRectangle = System.Windows.Shapes.Rectangle;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Draws the chimney as a box standing on the roof slope: only its front, right side and top
    /// are painted. The caller adds it after the depth-sorted layers, so it covers them. Its sizes
    /// use the same formulas as the generated chimney pieces.
    /// </summary>
    private static void DrawChristmasHousePreviewChimney(Canvas canvas, ChristmasHousePreviewProjection projection, ChristmasHouseSettings settings, double position)
    {
        // The upper bound is always at least the lower bound, so Math.Clamp, which throws when min
        // exceeds max, cannot fail. Example with Width 100 and Thickness 3: 100 × 0.18 = 18, lower
        // bound max(14, 15) = 15, upper bound max(15, min(34, 36)) = 34, giving 18.
        var chimneyWidth = Math.Clamp(settings.Width * 0.18, Math.Max(14, settings.Thickness * 5), Math.Max(Math.Max(14, settings.Thickness * 5), Math.Min(34, settings.Width * 0.36)));
        var chimneyDepth = Math.Clamp(settings.Depth * 0.24, Math.Max(12, settings.Thickness * 4), Math.Max(Math.Max(12, settings.Thickness * 4), Math.Min(30, settings.Depth * 0.44)));
        // Unlike width and depth, the height's upper bound takes the larger of 34 and 62% of the
        // wall height. For example, WallHeight 100 and Thickness 3 give 34, clamped between 27 and
        // 62, so 34.
        var chimneyHeight = Math.Clamp(settings.WallHeight * 0.34, Math.Max(26, settings.Thickness * 9), Math.Max(Math.Max(26, settings.Thickness * 9), Math.Max(34, settings.WallHeight * 0.62)));
        // Position is a fraction of the house width, kept between 18% and 82% so the chimney stays
        // clear of the eaves.
        var centerX = Math.Clamp(position, 0.18, 0.82) * settings.Width;
        var centerY = projection.Depth * 0.6;
        // Roof height above the chimney centre: the full RoofHeight at the ridge (mid-width),
        // falling linearly to 0 at either eave. Example: Width 100 and centerX 30 give |30 − 50| /
        // 50 = 0.4, so roofZ = WallHeight + 0.6 × RoofHeight. Max(1, …) guards against a zero
        // width.
        var roofZ = settings.WallHeight + settings.RoofHeight * (1 - Math.Min(1, Math.Abs(centerX - settings.Width * 0.5) / Math.Max(1, settings.Width * 0.5)));
        var left = centerX - chimneyWidth * 0.5;
        var right = centerX + chimneyWidth * 0.5;
        var front = centerY - chimneyDepth * 0.5;
        var back = centerY + chimneyDepth * 0.5;
        // The base starts one unit below the roof surface, so it shows no gap above the slope.
        var bottom = roofZ - 1;
        var top = roofZ + chimneyHeight;
        var fill = new SolidColorBrush(SysColor.FromRgb(92, 69, 65));
        var stroke = new SolidColorBrush(SysColor.FromRgb(238, 170, 146));

        // The painter shares one canvas, projection and pair of brushes across the three faces;
        // the local function only shortens the calls.
        var painter = new ChristmasHousePreviewFacePainter { canvas = canvas, projection = projection, fill = fill, stroke = stroke };
        void DrawFace((double X, double Y, double Z)[] face) => painter.DrawFace(face);

        // Front face at y = front.
        DrawFace(new (double X, double Y, double Z)[] { (left, front, bottom), (right, front, bottom), (right, front, top), (left, front, top) });
        // Right side face at x = right.
        DrawFace(new (double X, double Y, double Z)[] { (right, front, bottom), (right, back, bottom), (right, back, top), (right, front, top) });
        // Top cap at z = top.
        DrawFace(new (double X, double Y, double Z)[] { (left, front, top), (right, front, top), (right, back, top), (left, back, top) });
    }

    // Front and rear walls span the house width, the side walls its inner depth.
    private static double GetChristmasHouseAccessoryFaceWidth(string face, ChristmasHouseSettings settings) =>
        face is "Lato sinistro" or "Lato destro" ? settings.Depth : settings.Width;

    /// <summary>
    /// Top-left corner of the wall area of the panel that carries the face, in the sheet layout of
    /// the generator: the gables have their roof triangle above the wall, and the side walls start
    /// one thickness in, past the front panel they overlap.
    /// </summary>
    private static SysPoint GetChristmasHouseAccessoryPanelWallOrigin(string face, ChristmasHouseSettings settings)
    {
        // Layout offsets mirror the generator's sheet. The roof panels are Depth plus two
        // thicknesses wide, and the first row is Depth plus twice max(1.8 × Thickness, 5) tall.
        // The wall row starts below it, after Gap and the gable's roof triangle. Example with
        // Depth 80, Thickness 3, Gap 5, Width 100, RoofHeight 40: wallsY = 90.8 + 5 + 40 = 135.8,
        // front x 91, right side x 199, back x 287.
        double roofPanelWidth = settings.Depth + settings.Thickness * 2;
        double mainWidth = settings.Depth + Math.Max(settings.Thickness * 1.8, 5) * 2;
        double wallsY = mainWidth + settings.Gap + settings.RoofHeight;
        double frontX = roofPanelWidth + settings.Gap;
        double rightX = frontX + settings.Width + settings.Gap;
        // Any face name not listed falls back to the front panel, matching
        // GetChristmasHouseAccessoryFaceWidth and FindChristmasHouseAccessoryPanel.
        return face switch
        {
            "Retro" => new SysPoint(rightX + roofPanelWidth + settings.Gap, wallsY),
            "Lato sinistro" => new SysPoint(settings.Thickness, wallsY),
            "Lato destro" => new SysPoint(rightX + settings.Thickness, wallsY),
            _ => new SysPoint(frontX, wallsY)
        };
    }

    /// <summary>
    /// Draws the assembled house (walls, gables on front and back, the two roof slopes along the
    /// depth) turned by the dialog's yaw and pitch and fitted to the canvas, with the wall
    /// elements on their faces (tagged for dragging; the selected one gets a resize handle) and the
    /// chimney. Layers are painted from the farthest to the nearest. Returns the projection, so
    /// pointer positions can be mapped back onto the faces.
    /// </summary>
    private static ChristmasHousePreviewProjection DrawChristmasHouseAssemblyPreview(Canvas canvas, ChristmasHouseSettings settings, ChristmasHouseGeneratorUiState uiState)
    {
        // Each call rebuilds the whole preview from scratch, so it is repeated on every change of
        // settings, view or elements.
        canvas.Children.Clear();
        // The dialog stores angles in degrees; the scene needs radians for Math.Cos and Math.Sin.
        double yaw = uiState.PreviewYawDegrees * Math.PI / 180.0;
        double pitch = uiState.PreviewPitchDegrees * Math.PI / 180.0;
        // The scene holds the trigonometry of the view, the list of layers collected before
        // painting, the shared edge brush and the UI state used to find the selected element.
        var scene = new ChristmasHousePreviewScene
        {
            width = settings.Width,
            depth = settings.Depth,
            totalH = settings.WallHeight + settings.RoofHeight,
            cosYaw = Math.Cos(yaw),
            sinYaw = Math.Sin(yaw),
            cosPitch = Math.Cos(pitch),
            sinPitch = Math.Sin(pitch),
            layers = new List<ChristmasHousePreviewLayer>(),
            edge = new SolidColorBrush(SysColor.FromRgb(238, 220, 196)),
            uiState = uiState
        };

        double w = settings.Width, d = settings.Depth, wh = settings.WallHeight, top = settings.WallHeight + settings.RoofHeight;
        // Before layout the canvas has no size, so a fixed 520 x 420 area is assumed.
        double canvasWidth = canvas.ActualWidth > 20 ? canvas.ActualWidth : 520;
        double canvasHeight = canvas.ActualHeight > 20 ? canvas.ActualHeight : 420;
        // The ten corners include both ridge ends. They are rotated only to find the 2D extent
        // that fits the drawing to the canvas.
        var corners = new (double X, double Y, double Z)[]
        {
            (0, 0, 0), (w, 0, 0), (w, d, 0), (0, d, 0), (0, 0, wh), (w, 0, wh), (w, d, wh), (0, d, wh), (w * 0.5, 0, top), (w * 0.5, d, top)
        }.Select(pt => scene.Rotate(pt.X, pt.Y, pt.Z)).ToList();
        double minX = corners.Min(pt => pt.X), maxX = corners.Max(pt => pt.X);
        double minY = corners.Min(pt => pt.Y), maxY = corners.Max(pt => pt.Y);
        // Fits the rotated extent into the canvas minus a 20-pixel margin on each side, then
        // applies the zoom, floored at 0.1. Example: a 520 × 420 canvas and an extent of 200 × 150
        // give min(480 / 200, 380 / 150) = 2.4 at zoom 1. Max(1, …) avoids dividing by a zero
        // extent.
        double scale = Math.Min((canvasWidth - 40) / Math.Max(1, maxX - minX), (canvasHeight - 40) / Math.Max(1, maxY - minY)) * Math.Max(0.1, uiState.PreviewZoom);
        // The offsets move the centre of the rotated extent to the canvas centre, for example 260
        // − centreX × scale horizontally.
        scene.projection = new ChristmasHousePreviewProjection(w, d, wh, settings.RoofHeight, scale,
            canvasWidth * 0.5 - (minX + maxX) * 0.5 * scale, canvasHeight * 0.5 - (minY + maxY) * 0.5 * scale,
            scene.cosYaw, scene.sinYaw, scene.cosPitch, scene.sinPitch);

        var wallFill = new SolidColorBrush(SysColor.FromRgb(176, 128, 86));
        var sideFill = new SolidColorBrush(SysColor.FromRgb(150, 106, 70));
        var roofFill = new SolidColorBrush(SysColor.FromRgb(120, 52, 48));
        // Front gable as one pentagon, from the ground corners up to the ridge point at y = 0.
        scene.AddLayer(wallFill, new (double X, double Y, double Z)[] { (0, 0, 0), (w, 0, 0), (w, 0, wh), (w * 0.5, 0, top), (0, 0, wh) });
        // Back gable, the same outline at y = d.
        scene.AddLayer(wallFill, new (double X, double Y, double Z)[] { (0, d, 0), (w, d, 0), (w, d, wh), (w * 0.5, d, top), (0, d, wh) });
        // Left and right walls are rectangles at x = 0 and x = w, in a darker fill than the
        // gables.
        scene.AddLayer(sideFill, new (double X, double Y, double Z)[] { (0, 0, 0), (0, d, 0), (0, d, wh), (0, 0, wh) });
        scene.AddLayer(sideFill, new (double X, double Y, double Z)[] { (w, 0, 0), (w, d, 0), (w, d, wh), (w, 0, wh) });
        // The two roof slopes run the full depth from each eave up to the ridge line at mid-width.
        scene.AddLayer(roofFill, new (double X, double Y, double Z)[] { (0, 0, wh), (0, d, wh), (w * 0.5, d, top), (w * 0.5, 0, top) });
        scene.AddLayer(roofFill, new (double X, double Y, double Z)[] { (w, 0, wh), (w, d, wh), (w * 0.5, d, top), (w * 0.5, 0, top) });

        var accessoryFill = new SolidColorBrush(SysColor.FromRgb(255, 214, 120));
        var selectedStroke = new SolidColorBrush(SysColor.FromRgb(80, 180, 255));
        // Each wall element becomes a tagged layer, so hit tests on the canvas can tell which
        // element, or which resize handle, was pressed.
        foreach (var accessory in uiState.Accessories)
        {
            // Face coordinates: u along the face as seen from outside, v up from the ground.
            double faceWidth = GetChristmasHouseAccessoryFaceWidth(accessory.Face, settings);
            (double X, double Y, double Z) OnFace(double u, double v) => accessory.Face switch
            {
                "Retro" => (w - u, d, v),
                "Lato sinistro" => (0, d - u, v),
                "Lato destro" => (w, u, v),
                _ => (u, 0, v)
            };
            // CenterX is a fraction of the face width; Width and Height are absolute sizes.
            // CenterY is measured down from the top of the wall, hence 1 − CenterY. Example: wh
            // 100, CenterY 0.3 and Height 20 give upper = 70 + 10 = 80 and lower = 60. This
            // matches the generator, where y grows downward from the top of the panel.
            double left = accessory.CenterX * faceWidth - accessory.Width * 0.5;
            double right = left + accessory.Width;
            double upper = wh * (1 - accessory.CenterY) + accessory.Height * 0.5;
            double lower = upper - accessory.Height;
            var body = new[] { OnFace(left, lower), OnFace(right, lower), OnFace(right, upper), OnFace(left, upper) };
            bool selected = uiState.SelectedAccessoryId.HasValue && scene.IsSelectedAccessory(accessory);
            // Slightly nearer than its face, so it is painted just after it.
            double bodyDepth = scene.AverageDepth(body) - 0.01;
            scene.layers.Add(new ChristmasHousePreviewLayer
            {
                Points = body.Select(pt => scene.Project(pt.X, pt.Y, pt.Z)).ToList(),
                Fill = accessoryFill,
                Stroke = selected ? selectedStroke : scene.edge,
                StrokeThickness = selected ? 2.2 : 1.15,
                Depth = bodyDepth,
                Tag = new ChristmasHousePreviewAccessoryTag(accessory.Id)
            });
            // The handle is a small square in the lower right corner of the element, 20% of its
            // smaller side but at least 2 units. It is given a slightly smaller depth than the
            // body, so it is painted after it.
            if (selected)
            {
                double handle = Math.Max(2, Math.Min(accessory.Width, accessory.Height) * 0.2);
                var corner = new[] { OnFace(right - handle, lower), OnFace(right, lower), OnFace(right, lower + handle), OnFace(right - handle, lower + handle) };
                scene.layers.Add(new ChristmasHousePreviewLayer
                {
                    Points = corner.Select(pt => scene.Project(pt.X, pt.Y, pt.Z)).ToList(),
                    Fill = selectedStroke,
                    Stroke = selectedStroke,
                    Depth = bodyDepth - 0.01,
                    Tag = new ChristmasHousePreviewAccessoryTag(accessory.Id, isResizeHandle: true)
                });
            }
        }

        // Layers are painted in descending Depth, so the farthest come first and nearer ones cover
        // them.
        foreach (var layer in scene.layers.OrderByDescending(layer => layer.Depth))
        {
            canvas.Children.Add(new Polygon
            {
                Points = new PointCollection(layer.Points),
                Fill = layer.Fill,
                Stroke = layer.Stroke,
                StrokeThickness = layer.StrokeThickness,
                Tag = layer.Tag,
                // Only the wall elements take the pointer; a press on a face starts a rotation.
                IsHitTestVisible = layer.Tag != null
            });
        }

        // The chimney is drawn after all the sorted layers, on the projection just computed.
        if (uiState.IncludeChimney)
        {
            DrawChristmasHousePreviewChimney(canvas, scene.projection, settings, uiState.ChimneyPosition);
        }

        // The caller keeps this projection to convert pointer positions back into face
        // coordinates.
        return scene.projection;
    }

    // The element is shrunk to its face if needed and then kept whole inside it.
    private static void ClampChristmasHouseAccessory(ChristmasHouseAccessoryPlacement accessory, ChristmasHouseSettings settings)
    {
        // Max(1, …) keeps the divisions below from dividing by zero. Because Width is clamped to
        // at most faceWidth, halfX is at most 0.5, so the centre clamp always has a valid range.
        // Example: faceWidth 100, Width 30 and CenterX 0.9 give halfX 0.15, so CenterX becomes
        // 0.85.
        double faceWidth = Math.Max(1, GetChristmasHouseAccessoryFaceWidth(accessory.Face, settings));
        double wallHeight = Math.Max(1, settings.WallHeight);
        accessory.Width = Math.Clamp(accessory.Width, 0.1, faceWidth);
        accessory.Height = Math.Clamp(accessory.Height, 0.1, wallHeight);
        double halfX = accessory.Width * 0.5 / faceWidth;
        double halfY = accessory.Height * 0.5 / wallHeight;
        accessory.CenterX = Math.Clamp(accessory.CenterX, halfX, 1 - halfX);
        accessory.CenterY = Math.Clamp(accessory.CenterY, halfY, 1 - halfY);
    }

    /// <summary>
    /// Maps a face name to the name of the generated panel; an unknown face maps to the front.
    /// Matching is exact and ordinal, and the first match wins.
    /// </summary>
    private static WorkspaceItem? FindChristmasHouseAccessoryPanel(IReadOnlyList<WorkspaceItem> items, string face)
    {
        var name = face switch
        {
            "Retro" => "Casetta - retro",
            "Lato sinistro" => "Casetta - lato sinistro",
            "Lato destro" => "Casetta - lato destro",
            _ => "Casetta - fronte"
        };

        return items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Adds the cut-outs for each placed element onto its wall panel. Elements whose panel was not
    /// generated are skipped.
    /// </summary>
    private static void AddChristmasHousePlacedAccessories(List<WorkspaceItem> generated, ChristmasHouseSettings settings, IReadOnlyList<ChristmasHouseAccessoryPlacement> accessories)
    {
        foreach (var accessory in accessories)
        {
            var panel = FindChristmasHouseAccessoryPanel(generated, accessory.Face);
            if (panel == null)
            {
                continue;
            }

            // The found panel is only checked for existence; its own X and Y are not read. The
            // position comes from GetChristmasHouseAccessoryPanelWallOrigin, so that layout must
            // match where the generator placed the panels.
            var faceWidth = GetChristmasHouseAccessoryFaceWidth(accessory.Face, settings);
            var localX = accessory.CenterX * faceWidth - accessory.Width / 2.0;
            // CenterY × WallHeight counts down from the top of the wall area, the same convention
            // as the preview.
            var localY = accessory.CenterY * settings.WallHeight - accessory.Height / 2.0;
            var origin = GetChristmasHouseAccessoryPanelWallOrigin(accessory.Face, settings);
            var x = origin.X + localX;
            var y = origin.Y + localY;
            // One new group id per element ties together all of its pieces, such as the four
            // quadrants of a cross window.
            var groupId = Guid.NewGuid().ToString("N");

            // Doors: an arch with 18 arc steps, or a rectangle for a double door or any other
            // style. A double door also gets an engraved line down its middle.
            if (accessory.Kind == "Porta")
            {
                var doorPoints = accessory.Style switch
                {
                    "Arco" => BuildChristmasArchPoints(accessory.Width, accessory.Height, 18),
                    "Doppia porta" => BuildChristmasRectPoints(accessory.Width, accessory.Height),
                    _ => BuildChristmasRectPoints(accessory.Width, accessory.Height)
                };

                generated.Add(CreateChristmasDecorationPolyline($"Casetta elemento - porta {accessory.Style.ToLowerInvariant()}",
                    x, y, doorPoints, groupId, OperationKind.Cut, true));

                if (accessory.Style == "Doppia porta")
                {
                    var guideX = x + accessory.Width / 2.0;
                    generated.Add(CreateChristmasDecorationLine("Casetta elemento - separazione doppia porta", guideX, y, guideX, y + accessory.Height, groupId, OperationKind.Engrave));
                }
            }
            else if (accessory.Kind == "Finestra")
            {
                // A cross window is cut as four quadrant holes. The other window styles are one
                // outline: an arch with 14 steps, an ellipse with 32 points, or a rectangle for
                // any other style.
                if (accessory.Style == "Croce")
                {
                    AddChristmasCrossWindowCutouts(generated, x, y, accessory.Width, accessory.Height, settings.Thickness, groupId, "Casetta elemento - finestra croce");
                }
                else
                {
                    var windowPoints = accessory.Style switch
                    {
                        "Arco" => BuildChristmasArchPoints(accessory.Width, accessory.Height, 14),
                        "Tonda" => BuildChristmasEllipsePoints(accessory.Width, accessory.Height, 32),
                        _ => BuildChristmasRectPoints(accessory.Width, accessory.Height)
                    };

                    generated.Add(CreateChristmasDecorationPolyline($"Casetta elemento - finestra {accessory.Style.ToLowerInvariant()}",
                        x, y, windowPoints, groupId, OperationKind.Cut, true));
                }
            }
            else
            {
                if (accessory.Style == "Stella")
                {
                    generated.Add(CreateChristmasDecorationPolyline("Casetta ornamento - stella",
                        x, y, BuildChristmasStarPoints(accessory.Width, accessory.Height, 5, 0.46), groupId, OperationKind.Cut, true));
                }
                else if (accessory.Style == "Cuore")
                {
                    generated.Add(CreateChristmasDecorationPolyline("Casetta ornamento - cuore",
                        x, y, BuildChristmasHeartPoints(accessory.Width, accessory.Height), groupId, OperationKind.Cut, true));
                }
                else
                {
                    AddChristmasSnowflakeOrnament(generated, x, y, Math.Min(accessory.Width, accessory.Height), groupId);
                }
            }
        }
    }

    /// <summary>
    /// Adds the chimney pieces to the sheet: two sloped sides with male edges, a low and a high
    /// side with matching female edges, and two roof slot pieces. All share one group id. Placement
    /// depends on the bounds of the items already generated, so nothing is added to an empty list.
    /// </summary>
    private static void AddChristmasHouseGeneratedChimney(List<WorkspaceItem> generated, ChristmasHouseSettings settings, double position)
    {
        if (generated.Count == 0)
        {
            return;
        }

        var groupId = Guid.NewGuid().ToString("N");
        // Same size formulas as the preview chimney, so the preview and the cut pieces agree.
        var chimneyWidth = Math.Clamp(settings.Width * 0.18, Math.Max(14, settings.Thickness * 5), Math.Max(Math.Max(14, settings.Thickness * 5), Math.Min(34, settings.Width * 0.36)));
        var chimneyDepth = Math.Clamp(settings.Depth * 0.24, Math.Max(12, settings.Thickness * 4), Math.Max(Math.Max(12, settings.Thickness * 4), Math.Min(30, settings.Depth * 0.44)));
        var chimneyHeight = Math.Clamp(settings.WallHeight * 0.34, Math.Max(26, settings.Thickness * 9), Math.Max(Math.Max(26, settings.Thickness * 9), Math.Max(34, settings.WallHeight * 0.62)));
        // The slot height is the roof's drop across the chimney width: chimneyWidth × RoofHeight /
        // (Width / 2), clamped to 0.8 × Thickness … 0.42 × height. Example with Width 100,
        // RoofHeight 40, WallHeight 100, Thickness 3: width 18, height 34, drop 14.4, clamped to
        // 14.28.
        var chimneySlotHeight = Math.Clamp(chimneyWidth * settings.RoofHeight / Math.Max(1, settings.Width * 0.5), settings.Thickness * 0.8, chimneyHeight * 0.42);
        // The riser is the short side of the sloped panels, kept at least five thicknesses.
        // Continuing the example: max(15, 34 − 14.28) = 19.72.
        var chimneyRiserHeight = Math.Max(settings.Thickness * 5, chimneyHeight - chimneySlotHeight);
        var fitCompensation = settings.FitCompensation;
        // Spacing between chimney pieces is at least 8 units and at least three thicknesses,
        // whatever Gap is set to.
        var gap = Math.Max(Math.Max(settings.Gap, 8), settings.Thickness * 3);
        // Bounds of everything already on the sheet, with Y growing downward, so top here is the
        // lowest bottom edge.
        var left = generated.Min(item => item.X);
        var right = generated.Max(item => item.X + item.Width);
        var top = generated.Max(item => item.Y + item.Height);
        var slotW = Math.Max(settings.Thickness + fitCompensation * 2, settings.Thickness * 1.35);
        var runnerHeight = Math.Max(chimneyDepth * 0.78, settings.Thickness * 5);
        var joinWidth = Math.Max(chimneyWidth * 0.5, settings.Thickness * 5);
        // These block sizes only feed the decision about which side of the base panel gets the
        // chimney; pieceBlockW is the widest row they estimate.
        var pieceW = chimneyWidth * 2 + gap;
        var pieceH = chimneyDepth * 2 + gap;
        var pieceBlockH = runnerHeight * 2 + Math.Max(gap, joinWidth);
        var pieceBlockW = Math.Max(pieceW, Math.Max(pieceH, pieceBlockH));

        var baseItem = generated.FirstOrDefault(item => string.Equals(item.Name, "Casetta - base", StringComparison.Ordinal));
        double chimneyPlacementLeft;
        double chimneyPlacementTop;
        // Next to the base panel: it goes on the right if it stays within the current right bound
        // (0.01 tolerance) or overflows less than on the left. Without a base panel the pieces go
        // below everything.
        if (baseItem != null)
        {
            var packedRightX = baseItem.X + baseItem.Width + gap;
            var packedLeftX = baseItem.X - gap - pieceBlockW;
            var wouldRightOverflow = Math.Max(0, packedRightX + pieceBlockW - right);
            var wouldLeftOverflow = Math.Max(0, left - packedLeftX);
            var useRightSide = wouldRightOverflow <= 0.01 || wouldRightOverflow <= wouldLeftOverflow;

            chimneyPlacementLeft = useRightSide ? packedRightX : packedLeftX;
            chimneyPlacementTop = baseItem.Y;
        }
        else
        {
            chimneyPlacementLeft = left;
            chimneyPlacementTop = top + gap;
        }

        // The full-height edge and the riser edge get their own tab patterns, because the tabs are
        // laid out from each edge's length.
        var heightMaleSegments = MakeHouseMaleSegments(chimneyHeight, settings.Thickness, fitCompensation);
        var riserMaleSegments = MakeHouseMaleSegments(chimneyRiserHeight, settings.Thickness, fitCompensation);
        // Male and female edges run in the same direction, so the dot product is positive, the
        // mating is not mutual and the slots are not read from the far end.
        var chimneyDirection = new Vector(0, 1);

        var chimneyRun = new ChristmasHouseEdge
        {
            Mode = JointMode.Male,
            Thickness = settings.Thickness,
            FitCompensation = fitCompensation,
            Segments = heightMaleSegments
        };
        var chimneyRiser = new ChristmasHouseEdge
        {
            Mode = JointMode.Male,
            Thickness = settings.Thickness,
            FitCompensation = fitCompensation,
            Segments = riserMaleSegments
        };

        var chimneyRapid = new ChristmasHouseEdge
        {
            Mode = JointMode.Female,
            Thickness = settings.Thickness,
            FitCompensation = fitCompensation,
            Segments = MakeHouseFemaleSegments(heightMaleSegments, chimneyHeight, chimneyHeight, chimneyDirection, chimneyDirection, fitCompensation)
        };
        var chimneyRiserRapid = new ChristmasHouseEdge
        {
            Mode = JointMode.Female,
            Thickness = settings.Thickness,
            FitCompensation = fitCompensation,
            Segments = MakeHouseFemaleSegments(riserMaleSegments, chimneyRiserHeight, chimneyRiserHeight, chimneyDirection, chimneyDirection, fitCompensation)
        };

        // The two sloped sides are identical and placed side by side, each with a riser edge and a
        // full-height edge.
        generated.Add(CreateChristmasChimneySlopedPanel("Comignolo 3D - lato inclinato A",
            chimneyPlacementLeft, chimneyPlacementTop,
            chimneyWidth, chimneyRiserHeight, chimneyHeight,
            chimneyRiser, chimneyRun, groupId));

        generated.Add(CreateChristmasChimneySlopedPanel("Comignolo 3D - lato inclinato B",
            chimneyPlacementLeft + chimneyWidth + gap, chimneyPlacementTop,
            chimneyWidth, chimneyRiserHeight, chimneyHeight,
            chimneyRiser, chimneyRun, groupId));

        // The next row starts below the taller of the two side heights.
        var wideY = chimneyPlacementTop + Math.Max(chimneyRiserHeight, chimneyHeight) + gap;
        // The low and high sides are rectangles of chimney depth with female edges on their right
        // and left sides, mated to the riser and full-height male edges.
        generated.Add(CreateChristmasDecorationPolyline("Comignolo 3D - lato basso",
            chimneyPlacementLeft, wideY, CreateChristmasHouseRectPanelPoints(chimneyDepth, chimneyRiserHeight, null, chimneyRiserRapid, null, chimneyRiserRapid), groupId));

        var highSideX = chimneyPlacementLeft + chimneyDepth + gap;
        generated.Add(CreateChristmasDecorationPolyline("Comignolo 3D - lato alto",
            highSideX, wideY, CreateChristmasHouseRectPanelPoints(chimneyDepth, chimneyHeight, null, chimneyRapid, null, chimneyRapid), groupId));

        var slotTopY = wideY + Math.Max(chimneyRiserHeight, chimneyHeight) + gap;
        // The second slot piece is spaced at least joinWidth from the first.
        var roofJoinHoleGap = Math.Max(gap, joinWidth);
        generated.Add(CreateChristmasDecorationPolyline("Comignolo 3D - asola tetto bassa",
            chimneyPlacementLeft, slotTopY,
            BuildChristmasRoofChimneySlotPoints(runnerHeight, slotW, settings.RoofHeight, settings.Width), groupId));

        generated.Add(CreateChristmasDecorationPolyline("Comignolo 3D - asola tetto alta",
            chimneyPlacementLeft + runnerHeight + roofJoinHoleGap, slotTopY,
            BuildChristmasRoofChimneySlotPoints(runnerHeight, slotW, settings.RoofHeight, settings.Width), groupId));
    }

    /// <summary>
    /// Parses and validates the dialog. On any failure it returns false with an Italian message in
    /// error and settings left at default. Kerf and gap may be zero; the joint tolerance may be
    /// negative.
    /// </summary>
    private static bool TryReadChristmasHouseSettings(
        TextBox widthBox,
        TextBox depthBox,
        TextBox wallHeightBox,
        TextBox roofHeightBox,
        TextBox thicknessBox,
        TextBox kerfBox,
        TextBox toleranceBox,
        TextBox gapBox,
        CheckBox decorationsCheck,
        ComboBox doorStyleBox,
        ComboBox windowStyleBox,
        TextBox windowCountBox,
        TextBox doorWidthBox,
        TextBox doorHeightBox,
        TextBox windowWidthBox,
        TextBox windowHeightBox,
        out ChristmasHouseSettings settings,
        out string? error)
    {
        settings = default;
        error = null;

        if (!TryParsePositive(widthBox.Text, out var width) ||
            !TryParsePositive(depthBox.Text, out var depth) ||
            !TryParsePositive(wallHeightBox.Text, out var wallHeight) ||
            !TryParsePositive(roofHeightBox.Text, out var roofHeight) ||
            !TryParsePositive(thicknessBox.Text, out var thickness) ||
            !TryParseNonNegative(kerfBox.Text, out var kerf) ||
            !TryParseSignedJointTolerance(toleranceBox.Text, out var jointTolerance) ||
            !TryParseNonNegative(gapBox.Text, out var gap))
        {
            error = "Inserisci valori numerici validi. La tolleranza incastro accetta anche valori negativi.";
            return false;
        }

        var decorations = decorationsCheck.IsChecked == true;
        var doorStyle = doorStyleBox.SelectedItem as string ?? "Arco";
        var windowStyle = windowStyleBox.SelectedItem as string ?? "Rettangolare";
        // With decorations off, these defaults are kept and the window count stays 0. Example:
        // Width 100, WallHeight 100, Thickness 3 give a door of 22 × 52 and windows of 16 × 22.
        var windowCount = 0;
        var doorWidth = Math.Max(thickness * 4, width * 0.22);
        var doorHeight = Math.Max(thickness * 8, wallHeight * 0.52);
        var windowWidth = Math.Max(thickness * 4, width * 0.16);
        var windowHeight = Math.Max(thickness * 4, wallHeight * 0.22);

        // Only with decorations on are the count and the door and window sizes read from their
        // boxes, replacing the defaults.
        if (decorations)
        {
            if (!int.TryParse((windowCountBox.Text ?? string.Empty).Trim(), out windowCount) || windowCount < 0)
            {
                error = "Numero finestre non valido. Usa 0 o un numero positivo, non la numerologia creativa.";
                return false;
            }

            if (!TryParsePositive(doorWidthBox.Text, out doorWidth) ||
                !TryParsePositive(doorHeightBox.Text, out doorHeight) ||
                !TryParsePositive(windowWidthBox.Text, out windowWidth) ||
                !TryParsePositive(windowHeightBox.Text, out windowHeight))
            {
                error = "Misure porta/finestre non valide.";
                return false;
            }
        }

        // Each of width, depth and wall height must be at least eight thicknesses, and the roof
        // height at least four. With Thickness 3 that is 24 and 12.
        if (width < thickness * 8 || depth < thickness * 8 || wallHeight < thickness * 8 || roofHeight < thickness * 4)
        {
            error = "Misure troppo piccole rispetto allo spessore. Aumenta la casetta o riduci il materiale.";
            return false;
        }

        // The effective joint fit combines kerf and tolerance. Its magnitude may not exceed 0.8 ×
        // Thickness, for example 2.4 for 3 mm material.
        var fit = GetEffectiveJointFitFromKerfAndTolerance(kerf, jointTolerance);
        if (Math.Abs(fit) > thickness * 0.8)
        {
            error = $"Compensazione incastro troppo alta ({Fmt(fit)} mm) rispetto allo spessore {Fmt(thickness)} mm.";
            return false;
        }

        if (decorations && !ValidateChristmasHouseDecorations(width, wallHeight, thickness, doorWidth, doorHeight,
            windowWidth, windowHeight, windowCount, out error))
        {
            return false;
        }

        settings = new ChristmasHouseSettings(
            width, depth, wallHeight, roofHeight, thickness, kerf, jointTolerance, gap,
            decorations, doorStyle, windowStyle, windowCount, doorWidth, doorHeight, windowWidth, windowHeight);
        return true;
    }

    private static ChristmasHouseEdge MakeHouseEdge(JointMode mode, double thickness, double fitCompensation, IReadOnlyList<JointSegmentData> segments) =>
        new()
        {
            Mode = mode,
            Thickness = thickness,
            FitCompensation = fitCompensation,
            Segments = segments
        };

    /// <summary>
    /// Tab layout for one edge of the given length, using the joint settings for the thickness with
    /// the fit compensation overridden.
    /// </summary>
    private static List<JointSegmentData> MakeHouseMaleSegments(double length, double thickness, double fitCompensation)
    {
        var settings = JointSettings.FromThickness(thickness);
        settings.FitCompensation = fitCompensation;
        return BuildMaleJointSegments(length, settings);
    }

    private static List<JointSegmentData> MakeHouseFemaleSegments(
        IReadOnlyList<JointSegmentData> maleSegments,
        double maleLength,
        double femaleLength,
        Vector maleDirection,
        Vector femaleDirection,
        double fitCompensation)
    {
        // WPF Vector multiplication is the dot product, so edges running in opposite directions
        // count as mutual.
        var mutual = maleDirection * femaleDirection < 0;
        return BuildMatedFemaleJointSegments(maleSegments, maleLength, femaleLength, mutual, fitCompensation);
    }

    /// <summary>
    /// The slots sit where the teeth of the male edge land: centred on the female edge, and read
    /// from the far end when the two edges run in opposite directions. The fit compensation is
    /// applied when the edge is drawn, so the slots keep the teeth's nominal size here.
    /// </summary>
    private static List<JointSegmentData> BuildMatedFemaleJointSegments(IReadOnlyList<JointSegmentData> maleSegments, double maleLength, double femaleLength, bool mutual, double fitCompensation)
    {
        // Centres the male pattern on the female edge. Example: male 40, female 50 give offset 5.
        // A tooth at 10 with length 8 becomes a slot at 15, or at 5 + (40 − 10 − 8) = 27 when
        // mutual. Slots wholly outside the edge are dropped, and sorting restores increasing order
        // after the mutual reversal.
        double offset = (femaleLength - maleLength) * 0.5;
        return maleSegments
            .Select(tooth => new JointSegmentData
            {
                Start = offset + (mutual ? maleLength - tooth.Start - tooth.Length : tooth.Start),
                Length = tooth.Length
            })
            .Where(slot => slot.Start + slot.Length > 0 && slot.Start < femaleLength)
            .OrderBy(slot => slot.Start)
            .ToList();
    }

    /// <summary>
    /// Appends the points from start to end, expecting start already in the list. A missing or
    /// empty edge, or a failed segment layout, gives a straight line to end.
    /// </summary>
    private static void AppendChristmasHouseEdge(List<SysPoint> points, SysPoint start, SysPoint end, Vector outwardNormal, ChristmasHouseEdge? edge)
    {
        if (edge is null || edge.Segments.Count == 0)
        {
            AddPointIfDifferent(points, end);
            return;
        }

        // The edge's stored segments are drawn with fresh settings for its thickness, overriding
        // mode and fit compensation.
        var settings = JointSettings.FromThickness(edge.Thickness);
        settings.Mode = edge.Mode;
        settings.FitCompensation = edge.FitCompensation;
        if (!TryAppendStoredJointSegments(points, start, end, outwardNormal, settings, edge.Segments))
        {
            AddPointIfDifferent(points, end);
        }
    }

    /// <summary>
    /// Modifies points in place. A closing point equal to the first (within 0.001) is removed,
    /// because the item is flagged as closed. Points must not be empty, since Min and Max throw on
    /// an empty sequence.
    /// </summary>
    private static WorkspaceItem CreateChristmasHousePolyline(string name, double x, double y, List<SysPoint> points)
    {
        if (points.Count > 1)
        {
            var dx = points[0].X - points[^1].X;
            var dy = points[0].Y - points[^1].Y;
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
            {
                points.RemoveAt(points.Count - 1);
            }
        }

        // Points are shifted so their bounding box starts at 0,0. The item's X and Y absorb the
        // shift, so the absolute position is unchanged. Width and Height are at least 1 for
        // degenerate outlines.
        var minX = points.Min(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxX = points.Max(p => p.X);
        var maxY = points.Max(p => p.Y);
        for (var i = 0; i < points.Count; i++)
        {
            points[i] = new SysPoint(points[i].X - minX, points[i].Y - minY);
        }

        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            X = x + minX,
            Y = y + minY,
            Width = Math.Max(1, maxX - minX),
            Height = Math.Max(1, maxY - minY),
            IsClosedPolyline = true,
            PolylinePoints = points,
            Name = name,
            Operation = OperationKind.Cut,
            StrokeThickness = DefaultWorkspaceStrokeThickness
        };
    }

    private static WorkspaceItem CreateChristmasHouseRectPanel(
        string name,
        double x,
        double y,
        double width,
        double height,
        ChristmasHouseEdge? top,
        ChristmasHouseEdge? right,
        ChristmasHouseEdge? bottom,
        ChristmasHouseEdge? left)
    {
        // Corners go clockwise on screen (Y down): top, right, bottom, left, each with its outward
        // normal, so joint tabs point away from the panel. The final edge ends back at p0, which
        // the polyline helper then drops.
        var points = new List<SysPoint>();
        var p0 = new SysPoint(0, 0);
        var p1 = new SysPoint(width, 0);
        var p2 = new SysPoint(width, height);
        var p3 = new SysPoint(0, height);

        points.Add(p0);
        AppendChristmasHouseEdge(points, p0, p1, new Vector(0, -1), top);
        AppendChristmasHouseEdge(points, p1, p2, new Vector(1, 0), right);
        AppendChristmasHouseEdge(points, p2, p3, new Vector(0, 1), bottom);
        AppendChristmasHouseEdge(points, p3, p0, new Vector(-1, 0), left);

        return CreateChristmasHousePolyline(name, x, y, points);
    }

    private static WorkspaceItem CreateChristmasHouseGablePanel(
        string name,
        double x,
        double y,
        ChristmasHouseSettings settings,
        ChristmasHouseEdge? leftRoof,
        ChristmasHouseEdge? rightRoof,
        ChristmasHouseEdge? rightSide,
        ChristmasHouseEdge? bottom,
        ChristmasHouseEdge? leftSide)
    {
        var width = settings.Width;
        var roofHeight = settings.RoofHeight;
        var wallHeight = settings.WallHeight;
        var points = new List<SysPoint>();
        // The gable's y runs down from the ridge: the eaves sit at y = roofHeight and the wall
        // bottom at roofHeight + wallHeight.
        var t = new SysPoint(0, roofHeight);
        var peak = new SysPoint(width * 0.5, 0);
        var r = new SysPoint(width, roofHeight);
        var br = new SysPoint(width, roofHeight + wallHeight);
        var bl = new SysPoint(0, roofHeight + wallHeight);

        // Each vector is perpendicular to its roof slope and points up and outward. For the left
        // slope, direction (w/2, −roofHeight) · (−roofHeight, −w/2) = 0.
        var roofLeftNormal = new Vector(-roofHeight, -width * 0.5);
        var roofRightNormal = new Vector(roofHeight, -width * 0.5);

        points.Add(t);
        AppendChristmasHouseEdge(points, t, peak, roofLeftNormal, leftRoof);
        AppendChristmasHouseEdge(points, peak, r, roofRightNormal, rightRoof);
        AppendChristmasHouseEdge(points, r, br, new Vector(1, 0), rightSide);
        AppendChristmasHouseEdge(points, br, bl, new Vector(0, 1), bottom);
        AppendChristmasHouseEdge(points, bl, t, new Vector(-1, 0), leftSide);

        return CreateChristmasHousePolyline(name, x, y, points);
    }

    /// <summary>
    /// The requested index is clamped into range. An empty list leaves the box with no selection.
    /// </summary>
    private static ComboBox MakeDarkComboBox(IEnumerable<string> values, int selectedIndex)
    {
        var combo = Box2Combo(values.ToArray());
        combo.Margin = new Thickness(0, 2, 0, 2);
        combo.MinHeight = 26;
        combo.MaxDropDownHeight = 320;
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = Math.Clamp(selectedIndex, 0, combo.Items.Count - 1);
        }

        return combo;
    }

    private static bool ValidateChristmasHouseDecorations(
        double width,
        double wallHeight,
        double thickness,
        double doorWidth,
        double doorHeight,
        double windowWidth,
        double windowHeight,
        int windowCount,
        out string? error)
    {
        // Margin and spacing are both at least 4 and at least two thicknesses. The checks stop at
        // the first failure with a message.
        error = null;
        var margin = Math.Max(4.0, thickness * 2.0);
        var gap = Math.Max(4.0, thickness * 2.0);
        var availableWidth = width - margin * 2.0;

        if (doorWidth > width - margin * 2.0)
        {
            error = $"Porta troppo larga: {Fmt(doorWidth)} mm. Con fronte {Fmt(width)} mm entra massimo circa {Fmt(width - margin * 2.0)} mm.";
            return false;
        }

        if (doorHeight > wallHeight - margin * 2.0)
        {
            error = $"Porta troppo alta: {Fmt(doorHeight)} mm. Con parete {Fmt(wallHeight)} mm entra massimo circa {Fmt(wallHeight - margin * 2.0)} mm.";
            return false;
        }

        // No windows means only the door has to fit.
        if (windowCount == 0)
        {
            return true;
        }

        if (windowWidth > width - margin * 2.0)
        {
            error = $"Finestre troppo larghe: {Fmt(windowWidth)} mm. Sul fronte resta spazio utile {Fmt(width - margin * 2.0)} mm.";
            return false;
        }

        // Windows must fit above the door with three margins: below the door's top, between, and
        // at the top of the wall.
        var maxWindowTop = wallHeight - doorHeight - margin * 3.0;
        if (windowHeight > maxWindowTop)
        {
            error = $"Finestre troppo alte: {Fmt(windowHeight)} mm. Sopra la porta resta spazio utile circa {Fmt(Math.Max(0, maxWindowTop))} mm.";
            return false;
        }

        // A row of n windows needs n widths plus n − 1 gaps. Example: available 80, window 20, gap
        // 6: 4 windows need 98. The reported maximum is floor((80 + 6) / 26) = 3, which needs 72.
        var totalWidthNeeded = windowCount * windowWidth + Math.Max(0, windowCount - 1) * gap;
        if (totalWidthNeeded > availableWidth)
        {
            var fits = Math.Max(0, (int)Math.Floor((availableWidth + gap) / (windowWidth + gap)));
            error = $"{windowCount} finestre non entrano: servono {Fmt(totalWidthNeeded)} mm, disponibili {Fmt(availableWidth)} mm. Con queste misure ne entrano al massimo {fits}.";
            return false;
        }

        return true;
    }

    private static List<SysPoint> BuildChristmasRectPoints(double width, double height) =>
    [
        new SysPoint(0, 0),
        new SysPoint(width, 0),
        new SysPoint(width, height),
        new SysPoint(0, height)
    ];

    /// <summary>
    /// Traces an arch from the bottom left, up the left side, over a half circle and down the right
    /// side; the open bottom is closed by the closed polyline. The radius is the smaller of half
    /// the width and 55% of the height, so the top of the arc touches y = 0. When the height limits
    /// the radius, flat shoulders link the arc to the sides.
    /// </summary>
    private static List<SysPoint> BuildChristmasArchPoints(double width, double height, int arcSteps = 12)
    {
        var radius = Math.Min(width * 0.5, height * 0.55);
        var springY = radius;
        var points = new List<SysPoint>
        {
            new(0, height),
            new(0, springY)
        };

        var center = new SysPoint(width * 0.5, springY);
        // Interior arc points only: angles run from π toward 0, and the two ends are the explicit
        // spring points.
        for (var i = 1; i < arcSteps; i++)
        {
            var angle = Math.PI - Math.PI * i / arcSteps;
            points.Add(new SysPoint(center.X + Math.Cos(angle) * radius, center.Y - Math.Sin(angle) * radius));
        }

        points.Add(new SysPoint(width, springY));
        points.Add(new SysPoint(width, height));
        return points;
    }

    /// <summary>
    /// Evenly spaced points on the inscribed ellipse, without repeating the first point.
    /// </summary>
    private static List<SysPoint> BuildChristmasEllipsePoints(double width, double height, int steps = 32)
    {
        var points = new List<SysPoint>();
        var cx = width * 0.5;
        var cy = height * 0.5;
        for (var i = 0; i < steps; i++)
        {
            var angle = Math.PI * 2 * i / steps;
            points.Add(new SysPoint(cx + Math.Cos(angle) * width * 0.5, cy + Math.Sin(angle) * height * 0.5));
        }

        return points;
    }

    /// <summary>
    /// Builds the closed cut item, then overrides its group, operation and closed flag.
    /// </summary>
    private static WorkspaceItem CreateChristmasDecorationPolyline(
        string name,
        double x,
        double y,
        List<SysPoint> points,
        string? groupId,
        OperationKind operation = OperationKind.Cut,
        bool closed = true)
    {
        var item = CreateChristmasHousePolyline(name, x, y, points);
        item.BooleanCompoundGroupId = groupId;
        item.Operation = operation;
        item.IsClosedPolyline = closed;
        return item;
    }

    /// <summary>
    /// Marks an item as a slot anchored to the roof panel by id. The offset along the edge comes
    /// from the source segment's start, with no target side and no inset.
    /// </summary>
    private static void MarkChristmasRoofSlot(WorkspaceItem slot, WorkspaceItem roofPanel, JointSegmentData sourceSegment, double slotWidth, double slotHeight, string groupId)
    {
        slot.IsSlotItem = true;
        slot.SlotGroupId = groupId;
        slot.SlotAnchorItemId = roofPanel.Id;
        slot.SlotTargetSide = null;
        slot.SlotOffsetAlong = sourceSegment.Start;
        slot.SlotSpan = slotWidth;
        slot.SlotDepth = slotHeight;
        slot.SlotInset = 0;
    }

    /// <summary>
    /// An open two-point polyline normalised to its bounding box, as an engrave or guide line by
    /// default.
    /// </summary>
    private static WorkspaceItem CreateChristmasDecorationLine(string name, double x1, double y1, double x2, double y2, string? groupId, OperationKind operation = OperationKind.Guide)
    {
        var minX = Math.Min(x1, x2);
        var minY = Math.Min(y1, y2);
        var points = new List<SysPoint>
        {
            new(x1 - minX, y1 - minY),
            new(x2 - minX, y2 - minY)
        };

        return new WorkspaceItem
        {
            Kind = WorkspaceItemKind.Polyline,
            X = minX,
            Y = minY,
            Width = Math.Max(1, Math.Abs(x2 - x1)),
            Height = Math.Max(1, Math.Abs(y2 - y1)),
            IsClosedPolyline = false,
            PolylinePoints = points,
            Name = name,
            Operation = operation,
            StrokeThickness = DefaultWorkspaceStrokeThickness,
            BooleanCompoundGroupId = groupId
        };
    }

    private static void AddChristmasCrossWindowCutouts(
        List<WorkspaceItem> items,
        double x,
        double y,
        double width,
        double height,
        double thickness,
        string groupId,
        string namePrefix)
    {
        // The bar between the four holes is 0.9 thickness, kept between 1.2 and 28% of the smaller
        // side. Example: 30 × 40 with Thickness 3 gives a bar of 2.7 and quadrants of 13.65 ×
        // 18.65.
        var crossGap = Math.Clamp(thickness * 0.9, 1.2, Math.Min(width, height) * 0.28);
        var quadrantWidth = (width - crossGap) * 0.5;
        var quadrantHeight = (height - crossGap) * 0.5;
        // If a quadrant would be under 1 unit, a single rectangle is cut instead of four holes.
        if (quadrantWidth < 1 || quadrantHeight < 1)
        {
            items.Add(CreateChristmasDecorationPolyline(namePrefix, x, y, BuildChristmasRectPoints(width, height), groupId));
            return;
        }

        items.Add(CreateChristmasDecorationPolyline($"{namePrefix} foro alto sinistra", x, y, BuildChristmasRectPoints(quadrantWidth, quadrantHeight), groupId));
        items.Add(CreateChristmasDecorationPolyline($"{namePrefix} foro alto destra", x + quadrantWidth + crossGap, y, BuildChristmasRectPoints(quadrantWidth, quadrantHeight), groupId));
        items.Add(CreateChristmasDecorationPolyline($"{namePrefix} foro basso sinistra", x, y + quadrantHeight + crossGap, BuildChristmasRectPoints(quadrantWidth, quadrantHeight), groupId));
        items.Add(CreateChristmasDecorationPolyline($"{namePrefix} foro basso destra", x + quadrantWidth + crossGap, y + quadrantHeight + crossGap, BuildChristmasRectPoints(quadrantWidth, quadrantHeight), groupId));
    }
}
