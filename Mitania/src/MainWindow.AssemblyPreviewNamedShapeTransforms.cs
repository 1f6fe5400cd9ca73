/*
 * Builds 3D placement transforms for an assembly preview of three named shapes: a pyramid, a small
 * house and a box. Each builder finds its panels by case-insensitive substrings in the item names,
 * checks the panel count and the dimensions, and keeps the base panel at identity. Each other
 * panel gets a frame-mapping transform from its flat 2D source position to a 3D target position.
 * Preview coordinates come from subtracting the origin and negating Y, so a larger 2D Y gives a
 * smaller preview Y. A builder returns true only when every input panel received exactly one
 * transform.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow : Window
{
        /// <summary>
        /// Accepts a base, four faces and an optional flat top closure. The face height and the top
        /// position are measured from the first face only; each face then hinges on the midpoint of
        /// one base edge and tilts inward so that its top meets the others above the base centre.
        /// </summary>
        private static bool TryCreateAssemblyPreviewNamedPyramidTransforms(
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            Point origin,
            double thickness,
            out Dictionary<WorkspaceItem, Transform3D> transforms)
        {
            transforms = new Dictionary<WorkspaceItem, Transform3D>();
            // Five panels means no closure and six means one closure; anything else, or a
            // non-positive thickness, is rejected before any matching is done.
            if (panels.Count is < 5 or > 6 || thickness <= 0.001)
            {
                return false;
            }

            var baseSpecimen = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "piramide - base"));
            // Sorting the faces by name fixes which base edge each face index hinges on: index i
            // pairs with basePoints[i], targetHingeNormals[i] and targetTangents[i].
            var faceSpecimens = panels
                .Where(panel => HasAssemblyPreviewPanelName(panel, "piramide - faccia"))
                .OrderBy(panel => panel.Item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var closure = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "piramide - chiusura piana superiore"));
            // Requiring panels.Count to equal 5 plus the closure rejects inputs that hold any
            // panel matching none of the three names.
            if (baseSpecimen is null || faceSpecimens.Count != 4 || panels.Count != 5 + (closure is null ? 0 : 1))
            {
                return false;
            }

            var baseRect = baseSpecimen.Bounds;
            var side = Math.Min(baseRect.Width, baseRect.Height);
            // The base must be nearly square and larger than four thicknesses. For example, with
            // thickness 3 the tolerance is max(0.75, 1.2) = 1.2, and the shorter side must exceed
            // 12.
            if (side <= thickness * 4 || Math.Abs(baseRect.Width - baseRect.Height) > Math.Max(0.75, thickness * 0.4))
            {
                return false;
            }

            var firstFace = faceSpecimens[0];
            var sourceCenterX = firstFace.Bounds.Left + firstFace.Bounds.Width / 2;
            // These Z values are still 2D drawing Y values, which grow downward. The root line
            // sits one thickness above the bottom of the face bounds, so tangentZ below is the
            // drawn slant height from the root to the top.
            var baseRootZ = firstFace.Bounds.Bottom - thickness;
            var topSide = closure?.Bounds.Width ?? 0;
            double topZ;
            if (closure is null)
            {
                // Without a closure the face is a triangle. Its tip is the outline point closest
                // to the horizontal centre, and on a tie the one with the smallest Y, which is the
                // highest in the drawing.
                topZ = firstFace.Outline
                    .OrderBy(point => Math.Abs(point.X - sourceCenterX))
                    .ThenBy(point => point.Y)
                    .First()
                    .Y;
            }
            else
            {
                // With a closure the face is a trapezoid. The candidate top edges are
                // near-horizontal edges (|ΔY| ≤ 0.05) that are longer than a thickness and lie
                // within the upper 35% of the face bounds.
                var horizontalEdges = new List<(Point Start, Point End, double Length)>();
                for (var index = 0; index < firstFace.Outline.Count; index++)
                {
                    var start = firstFace.Outline[index];
                    // The modulo wraps the last point back to the first, so the closing edge of
                    // the outline is also tested.
                    var end = firstFace.Outline[(index + 1) % firstFace.Outline.Count];
                    var length = Distance2D(start, end);
                    if (Math.Abs(start.Y - end.Y) <= 0.05 && length > thickness)
                    {
                        var y = (start.Y + end.Y) * 0.5;
                        if (y <= firstFace.Bounds.Top + firstFace.Bounds.Height * 0.35)
                        {
                            horizontalEdges.Add((start, end, length));
                        }
                    }
                }

                // The edge chosen is the candidate whose length is closest to the closure width,
                // so it is the edge the closure must cover.
                var topEdge = horizontalEdges
                    .OrderBy(edge => Math.Abs(edge.Length - topSide))
                    .FirstOrDefault();
                // When there is no candidate, FirstOrDefault returns the default tuple with Length
                // 0, and this check rejects it.
                if (topEdge.Length <= 0.001)
                {
                    return false;
                }

                topZ = (topEdge.Start.Y + topEdge.End.Y) / 2;
            }

            // Pythagoras gives the vertical height from the drawn slant height and the inward run.
            // For example, with side 100, no closure and tangentZ 60, lateralTip is 50 and the
            // height is √(3600 − 2500) ≈ 33.2.
            var tangentZ = baseRootZ - topZ;
            var lateralTip = (side - topSide) / 2;
            var rawSlopeLength2 = tangentZ * tangentZ - lateralTip * lateralTip;
            if (tangentZ <= lateralTip || rawSlopeLength2 <= 0.01)
            {
                return false;
            }

            var slopeLength = Math.Sqrt(rawSlopeLength2);
            // The hinges and the closure are placed relative to Z = thickness/2, the base panel's
            // mid-plane.
            var apexZ = thickness / 2;
            var rect = baseRect;
            var baseMinX = rect.Left - origin.X;
            var baseMaxX = rect.Right - origin.X;
            // Y is negated, so baseMinY comes from the 2D top edge and is numerically larger than
            // baseMaxY. For example, with top 10, bottom 110 and origin 0, baseMinY is −10 and
            // baseMaxY is −110.
            var baseMinY = -(rect.Top - origin.Y);
            var baseMaxY = -(rect.Bottom - origin.Y);
            var baseCenterX = (baseMinX + baseMaxX) / 2;
            var baseCenterY = (baseMinY + baseMaxY) / 2;

            transforms[baseSpecimen.Item] = Transform3D.Identity;
            // These are the midpoints of the base edges in the order 2D top, right, 2D bottom,
            // left, which is the hinge point for face index 0 to 3.
            var basePoints = new[]
            {
                new Point3D(baseCenterX, baseMinY, apexZ),
                new Point3D(baseMaxX, baseCenterY, apexZ),
                new Point3D(baseCenterX, baseMaxY, apexZ),
                new Point3D(baseMinX, baseCenterY, apexZ)
            };
            // Each vector runs along its base edge and serves as the target hinge axis. The face's
            // source X axis is paired with it.
            var targetHingeNormals = new[]
            {
                new Vector3D(1, 0, 0),
                new Vector3D(0, -1, 0),
                new Vector3D(-1, 0, 0),
                new Vector3D(0, 1, 0)
            };
            // Each vector points from its edge toward the base centre. For index 0 the edge is at
            // baseMinY, the larger Y, so inward is −Y.
            var targetTangents = new[]
            {
                new Vector3D(0, -1, 0),
                new Vector3D(-1, 0, 0),
                new Vector3D(0, 1, 0),
                new Vector3D(1, 0, 0)
            };

            for (var faceIndex = 0; faceIndex < faceSpecimens.Count; faceIndex++)
            {
                var face = faceSpecimens[faceIndex];
                // The source hinge is the midpoint of the face's root line, one thickness above
                // the bottom of its bounds, taken at Z 0.
                var specimenRootZ = face.Bounds.Bottom - thickness;
                var specimenRootCenter = ToPreviewPoint3D(
                    new Point(face.Bounds.Left + face.Bounds.Width / 2, specimenRootZ),
                    origin,
                    0);
                var targetTangent = targetTangents[faceIndex];
                // The slope runs from the hinge up the face: lateralTip inward and slopeLength up.
                // Crossing the hinge axis with the slope gives the normal of the tilted face.
                var targetSlope = targetTangent * lateralTip + new Vector3D(0, 0, slopeLength);
                NormalizeOrDefault(ref targetSlope, new Vector3D(0, 0, 1));
                var targetFaceNormal = Vector3D.CrossProduct(targetHingeNormals[faceIndex], targetSlope);
                NormalizeOrDefault(ref targetFaceNormal, new Vector3D(0, 0, 1));

                // The flat sheet's X and Z axes are paired with the hinge axis and the tilted face
                // normal. The root line therefore lands on the base edge and the face leans
                // inward.
                transforms[face.Item] = CreatePreviewFrameMappingTransform(
                    specimenRootCenter,
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1),
                    basePoints[faceIndex],
                    targetHingeNormals[faceIndex],
                    targetFaceNormal);
            }

            if (closure is not null)
            {
                // The closure keeps its axes unchanged and is only moved so that its centre sits
                // above the base centre at the top height.
                var specimenTopCenter = new Point(
                    closure.Bounds.Left + closure.Bounds.Width / 2,
                    closure.Bounds.Top + closure.Bounds.Height / 2);
                transforms[closure.Item] = CreatePreviewFrameMappingTransform(
                    ToPreviewPoint3D(specimenTopCenter, origin, 0),
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1),
                    new Point3D(baseCenterX, baseCenterY, apexZ + slopeLength),
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1));
            }

            // A face Item shared by two panels would collapse into one dictionary key, and then
            // this check fails.
            return transforms.Count == panels.Count;
        }

        /// <summary>
        /// Requires exactly seven unrotated panels, one per named role. Four walls stand inside the
        /// base outline and two roof panels lean against a ridge above the base centre.
        /// </summary>
        private static bool TryCreateAssemblyPreviewNamedChristmasHouseTransforms(
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            Point origin,
            double thickness,
            out Dictionary<WorkspaceItem, Transform3D> transforms)
        {
            transforms = new Dictionary<WorkspaceItem, Transform3D>();
            // These are captured by MountRoof and must be assigned before it is called, which
            // happens just before the mounting calls.
            Point3D ridgeCenter;
            double roofPanelLength;
            // Local functions cannot capture an out parameter, so they write through this alias of
            // the same dictionary.
            var result = transforms;
            if (panels.Count != 7 || thickness <= 0.001)
            {
                return false;
            }

            var basePanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - base"));
            var frontPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - fronte"));
            var backPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - retro"));
            var leftPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - lato sinistro"));
            var rightPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - lato destro"));
            var roofLeftPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - tetto sinistro"));
            var roofRightPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "casetta - tetto destro"));
            if (basePanel is null || frontPanel is null || backPanel is null || leftPanel is null ||
                rightPanel is null || roofLeftPanel is null || roofRightPanel is null)
            {
                return false;
            }

            // If one item matches several role names, the set ends up smaller than seven and the
            // count check rejects it.
            var expectedPanels = new HashSet<WorkspaceItem>
            {
                basePanel.Item,
                frontPanel.Item,
                backPanel.Item,
                leftPanel.Item,
                rightPanel.Item,
                roofLeftPanel.Item,
                roofRightPanel.Item
            };
            if (expectedPanels.Count != panels.Count || expectedPanels.Any(item => Math.Abs(item.RotationDegrees) > 0.01))
            {
                transforms.Clear();
                return false;
            }

            var baseRect = basePanel.Bounds;
            var halfThickness = thickness / 2;
            var outerWidth = baseRect.Width;
            var outerDepth = baseRect.Height;
            var storeyInnerWidth = outerWidth - thickness * 2;
            var storeyInnerDepth = outerDepth - thickness * 2;
            // The roof eave overhang is at least 5 units, or 1.6 thicknesses along the slope and
            // 1.8 thicknesses along the depth when those are larger.
            var roofEaveX = Math.Max(thickness * 1.6, 5);
            var roofEaveY = Math.Max(thickness * 1.8, 5);
            var roofSlope = roofLeftPanel.Bounds.Width - roofEaveX;
            var halfBodyWidth = storeyInnerWidth / 2;
            // The slope run is the roof panel width minus the eave, and the vertical roof rise is
            // √(slope² − halfBodyWidth²). For example, with width 100 and thickness 4, the inner
            // width is 92 and the half is 46; a roof width of 66.4 gives a slope of 60, so the
            // rise is √1484 ≈ 38.5.
            var roofRadicand = roofSlope * roofSlope - halfBodyWidth * halfBodyWidth;
            var wallHeight = Math.Min(leftPanel.Bounds.Height, rightPanel.Bounds.Height) - thickness;
            // Both roof panels must match in size within max(0.5, 0.35·thickness). Their height
            // must equal the inner depth plus two eaves within max(1, 0.75·thickness); with
            // thickness 4 and inner depth 72, that is 86.4 ± 3.
            if (outerWidth <= thickness * 3 || outerDepth <= thickness * 3 || storeyInnerWidth <= thickness ||
                storeyInnerDepth <= thickness || roofSlope <= halfBodyWidth || roofRadicand <= 0.01 ||
                wallHeight <= thickness ||
                Math.Abs(roofLeftPanel.Bounds.Width - roofRightPanel.Bounds.Width) > Math.Max(0.5, thickness * 0.35) ||
                Math.Abs(roofLeftPanel.Bounds.Height - roofRightPanel.Bounds.Height) > Math.Max(0.5, thickness * 0.35) ||
                Math.Abs(roofLeftPanel.Bounds.Height - (storeyInnerDepth + roofEaveY * 2)) > Math.Max(1, thickness * 0.75))
            {
                transforms.Clear();
                return false;
            }

            var roofHeight = Math.Sqrt(roofRadicand);
            bool MountWall(
                AssemblyPreviewPanel3D panel,
                Point3D targetRootCenter,
                Vector3D targetTangent)
            {
                // The wall pivots about the midpoint of the line one thickness above the bottom of
                // its bounds. The wall normal is the target tangent crossed with +Z, so the sheet
                // normal turns horizontal.
                var sourceRootZ = panel.Bounds.Bottom - thickness;
                var sourceRootCenter = ToPreviewPoint3D(
                    new Point(panel.Bounds.Left + panel.Bounds.Width / 2, sourceRootZ),
                    origin,
                    0);
                var normalizedTangent = targetTangent;
                NormalizeOrDefault(ref normalizedTangent, new Vector3D(1, 0, 0));
                var targetNormal = Vector3D.CrossProduct(normalizedTangent, new Vector3D(0, 0, 1));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0, -1, 0));
                result[panel.Item] = CreatePreviewFrameMappingTransform(
                    sourceRootCenter,
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1),
                    targetRootCenter,
                    normalizedTangent,
                    targetNormal);
                return true;
            }

            bool MountRoof(AssemblyPreviewPanel3D panel, bool isLeft)
            {
                var sourceHingeCenter = ToPreviewPoint3D(
                    new Point(panel.Bounds.Left + panel.Bounds.Width / 2, panel.Bounds.Top + panel.Bounds.Height / 2),
                    origin,
                    0);
                // Because halfBodyWidth² + roofHeight² = roofSlope², this vector already has unit
                // length. The left vector rises toward +X and the right vector falls toward +X.
                var slopeDirection = isLeft
                    ? new Vector3D(halfBodyWidth / roofSlope, 0, roofHeight / roofSlope)
                    : new Vector3D(halfBodyWidth / roofSlope, 0, -roofHeight / roofSlope);
                NormalizeOrDefault(ref slopeDirection, isLeft ? new Vector3D(1, 0, 1) : new Vector3D(1, 0, -1));
                // Each roof panel's centre sits half its full width, eave included, from the ridge
                // along its slope. The left panel lands on the −X side and the right on the +X
                // side.
                var targetHingeCenter = isLeft
                    ? ridgeCenter - slopeDirection * (roofPanelLength / 2)
                    : ridgeCenter + slopeDirection * (roofPanelLength / 2);
                var targetTangent = slopeDirection;
                var targetSurfaceNormal = Vector3D.CrossProduct(targetTangent, new Vector3D(0, 1, 0));
                NormalizeOrDefault(ref targetSurfaceNormal, new Vector3D(0, 0, 1));
                result[panel.Item] = CreatePreviewFrameMappingTransform(
                    sourceHingeCenter,
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1),
                    targetHingeCenter,
                    targetTangent,
                    targetSurfaceNormal);
                return true;
            }

            var baseMinX = baseRect.Left - origin.X;
            var baseMaxX = baseRect.Right - origin.X;
            var baseMinY = -(baseRect.Top - origin.Y);
            var baseMaxY = -(baseRect.Bottom - origin.Y);
            var baseCenterX = (baseMinX + baseMaxX) / 2;
            var baseCenterY = (baseMinY + baseMaxY) / 2;
            var storeyCenterZ = halfThickness;
            // The ridge sits above the base mid-plane by the wall height (the shorter side panel
            // minus a thickness) plus the roof rise.
            ridgeCenter = new Point3D(baseCenterX, baseCenterY, storeyCenterZ + wallHeight + roofHeight);
            roofPanelLength = roofLeftPanel.Bounds.Width;

            transforms[basePanel.Item] = Transform3D.Identity;
            // Each wall is centred half a thickness inside its base edge; on the Y sides, inward
            // is −halfThickness at baseMinY and +halfThickness at baseMaxY because of the Y
            // negation. The tangent directions run around the base so that tangent × Z points
            // outward.
            MountWall(frontPanel, new Point3D(baseCenterX, baseMinY - halfThickness, storeyCenterZ), new Vector3D(1, 0, 0));
            MountWall(backPanel, new Point3D(baseCenterX, baseMaxY + halfThickness, storeyCenterZ), new Vector3D(-1, 0, 0));
            MountWall(leftPanel, new Point3D(baseMinX + halfThickness, baseCenterY, storeyCenterZ), new Vector3D(0, 1, 0));
            MountWall(rightPanel, new Point3D(baseMaxX - halfThickness, baseCenterY, storeyCenterZ), new Vector3D(0, -1, 0));
            MountRoof(roofLeftPanel, true);
            MountRoof(roofRightPanel, false);

            return transforms.Count == panels.Count;
        }

        /// <summary>
        /// Accepts five walls and floor panels plus an optional lid, all unrotated rectangles
        /// matched by English or Italian role words. Walls are mounted inside the floor outline at
        /// a height set by their bottom joint, and the lid height comes from the mounted front
        /// wall.
        /// </summary>
        private static bool TryCreateAssemblyPreviewNamedBoxTransforms(
            IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
            IReadOnlyList<AssemblyPreviewPanel3D> panels,
            IReadOnlyDictionary<WorkspaceItem, AssemblyPreviewPanel3D> panelByItem,
            AssemblyPreviewPanel3D basePanel,
            Point origin,
            double thickness,
            out Dictionary<WorkspaceItem, Transform3D> transforms)
        {
            transforms = new Dictionary<WorkspaceItem, Transform3D>();
            if (panels.Count is < 5 or > 6 || thickness <= 0.001)
            {
                return false;
            }

            var bottomPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "bottom", "base", "fondo", "pavimento"));
            var frontPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "front", "fronte", "anteriore"));
            var backPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "back", "retro", "posteriore"));
            var leftPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "left", "sinistra", "sinistro"));
            var rightPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "right", "destra", "destro"));
            var topPanel = panels.FirstOrDefault(panel => HasAssemblyPreviewPanelName(panel, "top", "coperchio", "lid", "cover"));
            if (bottomPanel is null || frontPanel is null || backPanel is null || leftPanel is null || rightPanel is null)
            {
                return false;
            }

            var expectedPanels = new HashSet<WorkspaceItem>
            {
                bottomPanel.Item,
                frontPanel.Item,
                backPanel.Item,
                leftPanel.Item,
                rightPanel.Item
            };
            if (topPanel is not null)
            {
                expectedPanels.Add(topPanel.Item);
            }

            // One item matching two roles shrinks the set below the panel count, as does any panel
            // that matches no role.
            if (expectedPanels.Count != panels.Count ||
                expectedPanels.Any(item => item.Kind != WorkspaceItemKind.Rectangle) ||
                expectedPanels.Any(item => Math.Abs(item.RotationDegrees) > 0.01))
            {
                return false;
            }

            var boxRect = bottomPanel.Bounds;
            if (boxRect.IsEmpty || boxRect.Width <= thickness * 2 || boxRect.Height <= thickness * 2)
            {
                return false;
            }

            var halfThickness = thickness / 2;
            var boxMinX = boxRect.Left - origin.X;
            var boxMaxX = boxRect.Right - origin.X;
            var boxMinY = -(boxRect.Top - origin.Y);
            var boxMaxY = -(boxRect.Bottom - origin.Y);
            var boxCenterX = (boxMinX + boxMaxX) / 2;
            var boxCenterY = (boxMinY + boxMaxY) / 2;

            transforms[bottomPanel.Item] = Transform3D.Identity;
            var result = transforms;
            double FrontRootZ(AssemblyPreviewPanel3D wall)
            {
                var joint = wall.Item.GetJoint(RectangleSide.Bottom);
                // Every wall uses this, not only the front. A Female bottom joint puts the wall
                // root half a thickness below Z 0, and any other case puts it half a thickness
                // above.
                return joint?.Mode == JointMode.Female ? -halfThickness : halfThickness;
            }
            bool MountWall(
                AssemblyPreviewPanel3D wall,
                Point3D targetRootCenter,
                Vector3D targetTangent)
            {
                // The source root is the bottom edge of the item rectangle, taken from the Item
                // fields rather than from Bounds, and converted to preview coordinates.
                var startPoint = new Point(wall.Item.X, wall.Item.Y + wall.Item.Height);
                var endPoint = new Point(wall.Item.X + wall.Item.Width, wall.Item.Y + wall.Item.Height);
                var previewStart = ToPreviewPoint3D(startPoint, origin, 0);
                var previewEnd = ToPreviewPoint3D(endPoint, origin, 0);
                var sourceRootCenter = new Point3D(
                    (previewStart.X + previewEnd.X) / 2,
                    (previewStart.Y + previewEnd.Y) / 2,
                    0);
                var sourceTangent = previewEnd - previewStart;
                sourceTangent.Z = 0;
                // A zero-width wall or a zero target direction cannot define a frame, so the wall
                // is rejected.
                if (sourceTangent.Length <= 0.001 || targetTangent.Length <= 0.001)
                {
                    return false;
                }

                sourceTangent.Normalize();
                // targetTangent is a struct parameter, so normalizing it changes only this local
                // copy.
                targetTangent.Normalize();
                var targetNormal = Vector3D.CrossProduct(targetTangent, new Vector3D(0, 0, 1));
                NormalizeOrDefault(ref targetNormal, new Vector3D(0, 1, 0));
                result[wall.Item] = CreatePreviewFrameMappingTransform(
                    sourceRootCenter,
                    sourceTangent,
                    new Vector3D(0, 0, 1),
                    targetRootCenter,
                    targetTangent,
                    targetNormal);
                return true;
            }

            // The short-circuit stops at the first wall that fails. Clear then discards the
            // identity for the floor and any walls already mounted, so a false result leaves an
            // empty dictionary.
            if (!MountWall(frontPanel, new Point3D(boxCenterX, boxMinY - halfThickness, FrontRootZ(frontPanel)), new Vector3D(1, 0, 0)) ||
                !MountWall(backPanel, new Point3D(boxCenterX, boxMaxY + halfThickness, FrontRootZ(backPanel)), new Vector3D(-1, 0, 0)) ||
                !MountWall(leftPanel, new Point3D(boxMinX + halfThickness, boxCenterY, FrontRootZ(leftPanel)), new Vector3D(0, 1, 0)) ||
                !MountWall(rightPanel, new Point3D(boxMaxX - halfThickness, boxCenterY, FrontRootZ(rightPanel)), new Vector3D(0, -1, 0)))
            {
                transforms.Clear();
                return false;
            }

            if (topPanel is not null)
            {
                // The midpoint of the front wall's 2D top edge, passed through that wall's own
                // transform, gives the height of the wall top in 3D.
                var frontTopMidpoint = new Point(frontPanel.Item.X + frontPanel.Item.Width / 2, frontPanel.Item.Y);
                var frontTopZ = transforms[frontPanel.Item].Transform(ToPreviewPoint3D(frontTopMidpoint, origin, 0)).Z;
                var topJoint = frontPanel.Item.GetJoint(RectangleSide.Top);
                // A Female top joint on the front wall lowers the lid by half a thickness; any
                // other case raises it by half a thickness.
                var topSurfaceZ = topJoint?.Mode == JointMode.Female ? frontTopZ - halfThickness : frontTopZ + halfThickness;
                var topCenter = ToPreviewPoint3D(
                    new Point(topPanel.Bounds.Left + topPanel.Bounds.Width / 2, topPanel.Bounds.Top + topPanel.Bounds.Height / 2),
                    origin,
                    0);
                // The lid's sheet normal is paired with −Z, so the lid is flipped face-down and
                // centred over the box.
                transforms[topPanel.Item] = CreatePreviewFrameMappingTransform(
                    topCenter,
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, 1),
                    new Point3D(boxCenterX, boxCenterY, topSurfaceZ),
                    new Vector3D(1, 0, 0),
                    new Vector3D(0, 0, -1));
            }

            return transforms.Count == panels.Count;
        }

        private static bool HasAssemblyPreviewPanelName(AssemblyPreviewPanel3D panel, params string[] tokens)
        {
            // A null name is treated as empty. A panel matches when any token occurs anywhere in
            // its name, compared ordinally and ignoring case.
            var name = panel.Item.Name ?? string.Empty;
            return tokens.Any(token => name.Contains(token, StringComparison.OrdinalIgnoreCase));
        }
}
