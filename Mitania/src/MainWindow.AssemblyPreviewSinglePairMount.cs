/*
 * Builds the 3D transforms and floating number labels for the assembly preview.
 * CreateAssemblyPreviewPairLabelVisual places a camera-facing numbered disc at a label's posed
 * position. CreateAssemblyPreviewSinglePairMountTransforms poses the panels of one selected pair
 * number relative to their fixed partners. CreateAssemblyPreviewAutoAssemblyTransforms lays out
 * every panel. Both layout methods first try the same four Try… layout builders in the same order.
 * The single-pair path reuses a successful layout as a relative pose, and otherwise picks the
 * lowest ScoreAssemblyPreviewSinglePairPose candidate. The full assembly falls back to a universal
 * constraint solver, then to greedy mounting from a base panel, and ends with a fixed chain of
 * refinement passes on one shared dictionary.
 */
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using Path = System.IO.Path;
using SysPoint = System.Drawing.Point;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfDashStyle = System.Windows.Media.DashStyle;
using WpfDrawing = System.Windows.Media.Drawing;
using WpfFormattedText = System.Windows.Media.FormattedText;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfImage = System.Windows.Controls.Image;
using WpfLine = System.Windows.Shapes.Line;
using WpfPen = System.Windows.Media.Pen;
using SysMessageBox = System.Windows.MessageBox;
using System.Windows.Shapes;
using SkiaSharp;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns a square quad of labelWorldSize units, centred on the label's posed position and
    /// turned to face the camera. It hosts a 28x28 round badge showing the pair number as its
    /// texture.
    /// </summary>
    private Viewport2DVisual3D CreateAssemblyPreviewPairLabelVisual(
        AssemblyPreviewPairLabel3D label,
        System.Windows.Point origin,
        double z,
        Transform3D transform,
        PerspectiveCamera camera,
        IReadOnlyDictionary<WorkspaceItem, Transform3D> panelTransforms)
    {
        // Side length of the quad in preview world units. Each corner sits half of it (6.5) along
        // the right and up axes from the centre.
        const double labelWorldSize = 13.0;
        var centerWorld = ToPreviewPoint3D(label.Position, origin, z);
        // Moves the label with its panel's pose so it stays on the folded panel. A label whose
        // item has no entry keeps its flat position.
        if (panelTransforms.TryGetValue(label.Item, out var labelPanelTransform))
        {
            centerWorld = labelPanelTransform.Transform(centerWorld);
        }

        // The view transform is applied next, so the centre is in the same space as
        // camera.Position when the facing direction is computed.
        var centerView = transform.Transform(centerWorld);
        var toCamera = camera.Position - centerView;
        // Fallback for a camera sitting on the label, since normalizing a near-zero vector would
        // give NaN components.
        if (toCamera.Length <= 0.001)
        {
            toCamera = new System.Windows.Media.Media3D.Vector3D(0, -1, 1);
        }

        toCamera.Normalize();
        var upHint = camera.UpDirection;
        if (upHint.Length <= 0.001)
        {
            upHint = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
        }

        upHint.Normalize();
        // Removes the part of the up hint that lies along the view direction, leaving an up axis
        // perpendicular to the line of sight. Example: up (0,0,1) with toCamera (0,0.6,0.8) gives
        // (0,-0.48,0.36) before normalizing.
        upHint -= System.Windows.Media.Media3D.Vector3D.DotProduct(upHint, toCamera) * toCamera;
        // A zero result means the camera looks straight along its up direction. In that case the
        // world Z axis is used instead.
        if (upHint.Length <= 0.001)
        {
            upHint = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
        }

        upHint.Normalize();
        // With right = up × toCamera, the frame (right, up, toCamera) is right-handed, so the
        // quad's front face points at the camera.
        var right = System.Windows.Media.Media3D.Vector3D.CrossProduct(upHint, toCamera);
        if (right.Length <= 0.001)
        {
            // Last fallback when up and toCamera are still parallel after the Z substitution, so
            // the cross product is zero.
            right = new System.Windows.Media.Media3D.Vector3D(1, 0, 0);
        }

        right.Normalize();
        var labelUp = upHint;

        // The corners run bottom-left, bottom-right, top-right, top-left. Texture v is 1 at the
        // bottom because image rows grow downward, which keeps the number upright. Triangles 0-1-2
        // and 0-2-3 wind counter-clockwise as seen from the camera.
        var p0 = centerView - right * (labelWorldSize / 2.0) - labelUp * (labelWorldSize / 2.0);
        var p1 = centerView + right * (labelWorldSize / 2.0) - labelUp * (labelWorldSize / 2.0);
        var p2 = centerView + right * (labelWorldSize / 2.0) + labelUp * (labelWorldSize / 2.0);
        var p3 = centerView - right * (labelWorldSize / 2.0) + labelUp * (labelWorldSize / 2.0);
        var labelMesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection { p0, p1, p2, p3 },
            TextureCoordinates = new System.Windows.Media.PointCollection
            {
                new System.Windows.Point(0, 1),
                new System.Windows.Point(1, 1),
                new System.Windows.Point(1, 0),
                new System.Windows.Point(0, 0)
            },
            TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
        };
        // The border colour marks whether the label belongs to the second side of the pair.
        var accent = label.IsSecondSide
            ? WpfColor.FromRgb(0x4d, 0xb6, 0xff)
            : WpfColor.FromRgb(0x3e, 0xd2, 0x7c);
        var material = new System.Windows.Media.Media3D.DiffuseMaterial
        {
            Brush = System.Windows.Media.Brushes.White
        };
        // Without this flag the quad would render plain white instead of showing the hosted
        // Border.
        Viewport2DVisual3D.SetIsVisualHostMaterial(material, true);

        // The 28-pixel square with corner radius 14 renders as a circle, stretched onto the
        // 13-unit quad through the texture coordinates.
        FrameworkElement visual = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new WpfCornerRadius(14),
            Background = new SolidColorBrush(WpfColor.FromArgb(0xF5, 0x0D, 0x11, 0x18)),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(2),
            Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 3,
                ShadowDepth = 0,
                Opacity = 0.55
            },
            Child = new TextBlock
            {
                Text = label.PairNumber.ToString(CultureInfo.InvariantCulture),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            }
        };

        return new Viewport2DVisual3D
        {
            Geometry = labelMesh,
            Material = material,
            Visual = visual
        };
    }

    /// <summary>
    /// Returns transforms keyed by the moving item of each edge of the selected pair, expressed
    /// relative to the fixed item. Fixed items get no entry. The result is empty when no label has
    /// the selected number, fewer than two panels exist, or no edge forms.
    /// </summary>
    private static Dictionary<WorkspaceItem, Transform3D> CreateAssemblyPreviewSinglePairMountTransforms(
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        int selectedPairNumber,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        System.Windows.Point origin,
        double thickness)
    {
        var transforms = new Dictionary<WorkspaceItem, Transform3D>();
        var pairLabels = labels
            .Where(label => label.PairNumber == selectedPairNumber)
            .ToList();
        if (pairLabels.Count == 0 || panels.Count < 2)
        {
            return transforms;
        }

        // Edges are built from the selected labels only and then filtered by number again.
        var pairEdges = BuildAssemblyPreviewPairEdges3D(pairLabels)
            .Where(edge => edge.PairNumber == selectedPairNumber)
            .ToList();
        if (pairEdges.Count == 0)
        {
            return transforms;
        }

        var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
        // The base panel is chosen from the edges of all labels, so it does not depend on which
        // pair is selected.
        var basePanel = ChooseAssemblyPreviewBasePanel(panels, BuildAssemblyPreviewPairEdges3D(labels));
        Dictionary<WorkspaceItem, Transform3D>? globalTransforms = null;
        var allPairEdges = BuildAssemblyPreviewPairEdges3D(labels);
        // Layout builders are tried in the same order as in
        // CreateAssemblyPreviewAutoAssemblyTransforms. The first one that succeeds supplies
        // globalTransforms, and the later ones are not called.
        if (TryCreateAssemblyPreviewNamedPyramidTransforms(panels, origin, thickness, out var pyramidTransforms))
        {
            globalTransforms = pyramidTransforms;
        }
        else if (TryCreateAssemblyPreviewNamedChristmasHouseTransforms(panels, origin, thickness, out var christmasHouseTransforms))
        {
            globalTransforms = christmasHouseTransforms;
        }
        else if (TryCreateAssemblyPreviewNamedBoxTransforms(
                     allPairEdges,
                     panels,
                     panelByItem,
                     basePanel,
                     origin,
                     thickness,
                     out var namedBoxTransforms))
        {
            globalTransforms = namedBoxTransforms;
        }
        else if (TryCreateAssemblyPreviewArchitecturalShellTransforms(
                     allPairEdges,
                     panels,
                     panelByItem,
                     basePanel,
                     origin,
                     thickness,
                     out var shellTransforms))
        {
            globalTransforms = shellTransforms;
        }

        foreach (var edge in pairEdges)
        {
            var firstItem = edge.FirstItem;
            var firstLabels = edge.FirstLabels;
            var secondItem = edge.SecondItem;
            var secondLabels = edge.SecondLabels;
            // Swaps the sides so the base panel is always the fixed first item. When both or
            // neither side is the base panel, the edge keeps its own order.
            if (ReferenceEquals(secondItem, basePanel.Item) && !ReferenceEquals(firstItem, basePanel.Item))
            {
                (firstItem, secondItem) = (secondItem, firstItem);
                (firstLabels, secondLabels) = (secondLabels, firstLabels);
            }

            // Edges that mention an item missing from panels are ignored.
            if (!panelByItem.TryGetValue(firstItem, out var firstPanel) ||
                !panelByItem.TryGetValue(secondItem, out var secondPanel))
            {
                continue;
            }

            // When the global layout posed both panels, the moving panel receives its pose in the
            // fixed panel's frame. The pair then shows the same relative fold while the fixed
            // panel stays unmoved.
            if (globalTransforms != null &&
                globalTransforms.TryGetValue(firstItem, out var fixedTransform) &&
                globalTransforms.TryGetValue(secondItem, out var movingTransform))
            {
                transforms[secondItem] = CreateAssemblyPreviewRelativeTransform(fixedTransform, movingTransform);
                continue;
            }

            // Without a global layout, candidates are searched exhaustively. The lowest score
            // wins, and on ties the earliest candidate is kept.
            var best = Transform3D.Identity;
            var bestScore = double.PositiveInfinity;
            foreach (var candidate in CreateAssemblyPreviewAttachToTransformedTargetCandidates(
                         secondPanel,
                         secondLabels,
                         firstLabels,
                         origin,
                         thickness,
                         Transform3D.Identity))
            {
                var score = ScoreAssemblyPreviewSinglePairPose(
                    candidate,
                    secondPanel,
                    firstPanel,
                    secondLabels,
                    firstLabels,
                    origin,
                    thickness);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // A pose is stored only when some candidate scored finitely. Otherwise the moving
            // panel gets no entry and stays flat.
            if (!double.IsInfinity(bestScore) && !double.IsNaN(bestScore))
            {
                transforms[secondItem] = best;
            }
        }

        return transforms;
    }

    /// <summary>
    /// Composes moving then the inverse of fixed, giving the moving pose in the fixed panel's local
    /// frame. Example: fixed translate (10,0,0) and moving translate (10,5,0) give translate
    /// (0,5,0). A singular fixed matrix returns the moving transform unchanged.
    /// </summary>
    private static Transform3D CreateAssemblyPreviewRelativeTransform(Transform3D fixedTransform, Transform3D movingTransform)
    {
        // Matrix3D is a struct, so inverting this copy leaves fixedTransform untouched.
        var inverse = fixedTransform.Value;
        if (!inverse.HasInverse)
        {
            return movingTransform;
        }

        inverse.Invert();
        var group = new Transform3DGroup();
        // Transform3DGroup applies children in insertion order, so moving runs first and the
        // inverse second.
        group.Children.Add(movingTransform);
        group.Children.Add(new MatrixTransform3D(inverse));
        return group;
    }

    /// <summary>
    /// Lower is better. The score is a weighted sum of the edge-constraint error plus penalties for
    /// a panel folding downward, facing into its partner, sinking below the floor or drifting off
    /// the joint.
    /// </summary>
    private static double ScoreAssemblyPreviewSinglePairPose(
        Transform3D candidate,
        AssemblyPreviewPanel3D movingPanel,
        AssemblyPreviewPanel3D fixedPanel,
        IReadOnlyList<AssemblyPreviewPairLabel3D> movingLabels,
        IReadOnlyList<AssemblyPreviewPairLabel3D> fixedLabels,
        System.Windows.Point origin,
        double thickness)
    {
        // Edge mismatch is weighted by 1200 below.
        var edgeScore = ScoreAssemblyPreviewConstraint(candidate, movingLabels, fixedLabels, origin, thickness, Transform3D.Identity);
        // Label and panel centres all share the joint-plane Z, so the offsets below compare
        // directions in that plane before the candidate moves them.
        var movingLabelCenter = AverageRawPreviewPoint(movingLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
        var fixedLabelCenter = AverageRawPreviewPoint(fixedLabels, origin, AssemblyPreviewJointPlaneZ(thickness));
        var movingPanelCenter = new System.Windows.Point(
            movingPanel.Bounds.Left + movingPanel.Bounds.Width / 2.0,
            movingPanel.Bounds.Top + movingPanel.Bounds.Height / 2.0);
        var fixedPanelCenter = new System.Windows.Point(
            fixedPanel.Bounds.Left + fixedPanel.Bounds.Width / 2.0,
            fixedPanel.Bounds.Top + fixedPanel.Bounds.Height / 2.0);
        var transformedJointCenter = candidate.Transform(movingLabelCenter);
        var transformedPanelCenter = candidate.Transform(ToPreviewPoint3D(movingPanelCenter, origin, AssemblyPreviewJointPlaneZ(thickness)));
        var fixedPanelPoint = ToPreviewPoint3D(fixedPanelCenter, origin, AssemblyPreviewJointPlaneZ(thickness));
        // panelOffset points from the moved joint to the moved panel centre. fixedOffset points
        // from the fixed joint to the fixed panel centre in the flat layout.
        var panelOffset = transformedPanelCenter - transformedJointCenter;
        var fixedOffset = fixedPanelPoint - fixedLabelCenter;
        var movingNormal = candidate.Transform(new System.Windows.Media.Media3D.Vector3D(0, 0, 1));
        NormalizeOrDefault(ref panelOffset, new System.Windows.Media.Media3D.Vector3D(0, 0, 1));
        NormalizeOrDefault(ref fixedOffset, new System.Windows.Media.Media3D.Vector3D(1, 0, 0));
        // A zero normal falls back to pointing away from the fixed panel, which is the direction
        // that escapes the outward penalty below.
        NormalizeOrDefault(ref movingNormal, -fixedOffset);

        var score = edgeScore.Score * 1200.0;
        // panelAbove is the upward share of the moved panel's direction from its joint, at most 1
        // after normalizing.
        var panelAbove = System.Windows.Media.Media3D.Vector3D.DotProduct(panelOffset, new System.Windows.Media.Media3D.Vector3D(0, 0, 1));
        if (panelAbove < 0)
        {
            // Downward folds get a large flat penalty plus a quadratic term. Example: -0.5 gives
            // 750000 + 0.25 × 250000 = 812500.
            score += 750000 + panelAbove * panelAbove * 250000;
        }
        else
        {
            // Upward folds pay less the more vertical they are. Example: 0.6 gives 0.4 × 18000 =
            // 7200, and fully vertical gives 0.
            score += (1.0 - Math.Min(1.0, panelAbove)) * 18000;
        }

        // A positive dot means the moved face normal points toward the fixed panel's body.
        // Example: 0.5 adds 220000 + 0.25 × 120000 = 250000.
        var outwardDot = System.Windows.Media.Media3D.Vector3D.DotProduct(movingNormal, fixedOffset);
        if (outwardDot > 0)
        {
            score += 220000 + outwardDot * outwardDot * 120000;
        }

        // Finds the lowest Z of the moved outline at z = 0. An empty outline leaves +∞, which adds
        // no penalty.
        var minZ = double.PositiveInfinity;
        foreach (var point in movingPanel.Outline)
        {
            minZ = Math.Min(minZ, candidate.Transform(ToPreviewPoint3D(point, origin, 0.0)).Z);
        }

        // The allowed sink is one unit or 1.15 × thickness, whichever is deeper. Example:
        // thickness 3 allows Z down to -3.45, and a minZ of -5.45 sinks 2, adding 4 × 90000 =
        // 360000.
        var allowedSinkZ = -Math.Max(1.0, thickness * 1.15);
        if (minZ < allowedSinkZ)
        {
            var sink = allowedSinkZ - minZ;
            score += sink * sink * 90000;
        }

        // Squared distance between the moved and fixed joint centres keeps the labelled edges
        // together.
        score += (transformedJointCenter - fixedLabelCenter).LengthSquared * 6000;
        return score;
    }


    /// <summary>
    /// Averages the mapped label positions at depth z. Dividing by Math.Max(1, Count) makes an
    /// empty list yield (0,0,0) instead of NaN.
    /// </summary>
    private static System.Windows.Media.Media3D.Point3D AverageRawPreviewPoint(
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        System.Windows.Point origin,
        double z = 0)
    {
        double x = 0;
        double y = 0;
        double depth = 0;
        foreach (var label in labels)
        {
            var point = ToPreviewPoint3D(label.Position, origin, z);
            x += point.X;
            y += point.Y;
            depth += point.Z;
        }

        var divisor = Math.Max(1, labels.Count);
        return new System.Windows.Media.Media3D.Point3D(x / divisor, y / divisor, depth / divisor);
    }

    /// <summary>
    /// Rotates about hingeAxis through source by angle in degrees, then translates so the rotated
    /// source lands on target.
    /// </summary>
    private static Transform3D CreateSinglePairCandidateTransform(
        System.Windows.Media.Media3D.Point3D source,
        System.Windows.Media.Media3D.Point3D target,
        System.Windows.Media.Media3D.Vector3D hingeAxis,
        double angle)
    {
        var rotation = new RotateTransform3D(
            new AxisAngleRotation3D(hingeAxis, angle),
            source);
        // Because the rotation centre is source, rotatedSource equals source, so delta is simply
        // target minus source.
        var rotatedSource = rotation.Transform(source);
        var delta = target - rotatedSource;
        var group = new Transform3DGroup();
        group.Children.Add(rotation);
        group.Children.Add(new TranslateTransform3D(delta));
        return group;
    }

    /// <summary>
    /// With two or more labels, the axis runs between the two farthest-apart label positions,
    /// flattened to the XY plane and not normalized. Example: labels at (0,0), (10,0) and (4,1)
    /// pick the first two, 10 apart. The labels list must not be empty.
    /// </summary>
    private static System.Windows.Media.Media3D.Vector3D ComputePairHingeAxis(
        IReadOnlyList<AssemblyPreviewPairLabel3D> labels,
        AssemblyPreviewPanel3D panel,
        System.Windows.Point origin)
    {
        if (labels.Count >= 2)
        {
            var bestDistance = -1.0;
            var bestA = labels[0].Position;
            var bestB = labels[1].Position;
            for (var i = 0; i < labels.Count; i++)
            {
                for (var j = i + 1; j < labels.Count; j++)
                {
                    var distance = Distance2D(labels[i].Position, labels[j].Position);
                    // Using <= keeps the first pair found when distances tie.
                    if (distance <= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    bestA = labels[i].Position;
                    bestB = labels[j].Position;
                }
            }

            var a = ToPreviewPoint3D(bestA, origin, 0.0);
            var b = ToPreviewPoint3D(bestB, origin, 0.0);
            var axis = b - a;
            axis.Z = 0;
            return axis;
        }

        // Single label: an offset from the panel centre that is mostly horizontal gives a Y hinge
        // axis. Otherwise the hinge axis is X.
        var label = labels[0];
        var panelCenter = new System.Windows.Point(
            panel.Bounds.Left + panel.Bounds.Width / 2.0,
            panel.Bounds.Top + panel.Bounds.Height / 2.0);
        var outward = label.Position - panelCenter;
        return Math.Abs(outward.X) > Math.Abs(outward.Y)
            ? new System.Windows.Media.Media3D.Vector3D(0, 1, 0)
            : new System.Windows.Media.Media3D.Vector3D(1, 0, 0);
    }

    /// <summary>
    /// Returns one transform per posed panel. Panels that cannot be placed get no entry.
    /// </summary>
    private static Dictionary<WorkspaceItem, Transform3D> CreateAssemblyPreviewAutoAssemblyTransforms(
        IReadOnlyList<AssemblyPreviewPairEdge3D> edges,
        IReadOnlyList<AssemblyPreviewPanel3D> panels,
        System.Windows.Point origin,
        double thickness)
    {
        var transforms = new Dictionary<WorkspaceItem, Transform3D>();
        if (panels.Count == 0)
        {
            return transforms;
        }

        var panelByItem = panels.ToDictionary(panel => panel.Item, panel => panel);
        var basePanel = ChooseAssemblyPreviewBasePanel(panels, edges);
        // The first layout builder that succeeds wins outright, and none of the later steps run.
        if (TryCreateAssemblyPreviewNamedPyramidTransforms(
                panels,
                origin,
                thickness,
                out var pyramidTransforms))
        {
            return pyramidTransforms;
        }

        if (TryCreateAssemblyPreviewNamedChristmasHouseTransforms(
                panels,
                origin,
                thickness,
                out var houseTransforms))
        {
            return houseTransforms;
        }

        if (TryCreateAssemblyPreviewNamedBoxTransforms(
                edges,
                panels,
                panelByItem,
                basePanel,
                origin,
                thickness,
                out var namedBoxTransforms))
        {
            return namedBoxTransforms;
        }

        if (TryCreateAssemblyPreviewArchitecturalShellTransforms(
                edges,
                panels,
                panelByItem,
                basePanel,
                origin,
                thickness,
                out var architecturalTransforms))
        {
            return architecturalTransforms;
        }

        var universalTransforms = CreateAssemblyPreviewUniversalConstraintTransforms(
            edges,
            panels,
            panelByItem,
            basePanel,
            origin,
            thickness);
        // The universal result is accepted once it covers at least the non-roof panel count, with
        // a minimum of 2. Example: 6 panels with 1 roof-like need 5 entries.
        var expectedNonRoofPanels = Math.Max(2, panels.Count(panel => !LooksLikeAssemblyPreviewRoofPanel(panel)));
        if (universalTransforms.Count >= expectedNonRoofPanels)
        {
            return universalTransforms;
        }

        // Greedy fallback: the base panel is fixed at depth 0, and each round mounts one more
        // panel onto already mounted ones.
        transforms[basePanel.Item] = Transform3D.Identity;

        var graphDepth = new Dictionary<WorkspaceItem, int> { [basePanel.Item] = 0 };
        var mounted = new HashSet<WorkspaceItem> { basePanel.Item };
        // Bounds the loop. Example: 5 panels and 6 edges give max(16, 5 × 7) = 35 rounds.
        var stepLimit = Math.Max(16, panels.Count * Math.Max(4, edges.Count + 1));

        // Roof-like panels never join mounted. When any exist, the loop ends only when a round
        // finds no candidates, the confidence check stops it, or the step limit runs out.
        while (mounted.Count < panels.Count && stepLimit-- > 0)
        {
            var candidates = new List<AssemblyPreviewMountCandidate>();
            foreach (var panel in panels)
            {
                // Roof panels are skipped here and placed later by
                // MountAssemblyPreviewRoofPanelsWithPhysicalSlots.
                if (mounted.Contains(panel.Item) || LooksLikeAssemblyPreviewRoofPanel(panel))
                {
                    continue;
                }

                var constraints = BuildAssemblyPreviewMountedConstraints(
                    panel,
                    edges,
                    transforms,
                    panelByItem);
                // Panels with no constraint against the current transforms wait for a later round.
                if (constraints.Count == 0)
                {
                    continue;
                }

                // Smallest known depth among the targets, with 8 standing for targets that have no
                // recorded depth.
                var targetDepth = constraints
                    .Select(constraint => graphDepth.TryGetValue(constraint.TargetItem, out var depth) ? depth : 8)
                    .DefaultIfEmpty(8)
                    .Min();
                var connectsToBase = constraints.Any(constraint => ReferenceEquals(constraint.TargetItem, basePanel.Item));
                // Under a strict number lock, seeds are kept unrefined and scored only by strict
                // number error. Otherwise each seed is refined and scored in context.
                var strictLock = HasAssemblyPreviewStrictNumberLock(constraints);

                foreach (var seed in GenerateAssemblyPreviewMountCandidates(panel, constraints, origin, thickness))
                {
                    Transform3D candidateTransform;
                    double candidateScore;
                    if (strictLock)
                    {
                        candidateTransform = seed;
                        candidateScore = ScoreAssemblyPreviewStrictNumberError(candidateTransform, constraints, origin, thickness) * 1000.0;
                    }
                    else
                    {
                        var refined = RefineAssemblyPreviewCandidateToMountedConstraints(seed, constraints, origin, thickness);
                        candidateTransform = refined;
                        candidateScore = ScoreAssemblyPreviewMountedPanelCandidate(
                            panel,
                            refined,
                            constraints,
                            transforms,
                            panels,
                            mounted,
                            origin,
                                        thickness,
                                        targetDepth,
                                        connectsToBase);
                    }

                    candidates.Add(new AssemblyPreviewMountCandidate(
                        panel.Item,
                        candidateTransform,
                        candidateScore,
                        constraints[0].TargetItem,
                        constraints.Count));
                }
            }

            if (candidates.Count == 0)
            {
                break;
            }

            // Candidates with more constraints win before score is compared, so a two-constraint
            // fit beats any single-constraint fit.
            var next = candidates
                .OrderByDescending(candidate => candidate.ConstraintCount)
                .ThenBy(candidate => candidate.Score)
                .First();
            var confidenceLimit = ComputeAssemblyPreviewConfidenceLimit(thickness, next.ConstraintCount);
            // Stopping happens only for a single-constraint winner above the limit. Winners with
            // two or more constraints are always accepted.
            if (next.Score > confidenceLimit && next.ConstraintCount < 2)
            {
                break;
            }

            transforms[next.Item] = next.Transform;
            mounted.Add(next.Item);
            // Depth follows the first constraint's target and defaults to 0 when that target has
            // no depth.
            var parentDepth = graphDepth.TryGetValue(next.TargetItem, out var mountedDepth) ? mountedDepth : 0;
            graphDepth[next.Item] = parentDepth + 1;
        }

        // The passes run in this fixed order on the same dictionary, each seeing the previous
        // pass's results, so reordering them changes the final layout.
        RefineAssemblyPreviewMountedTransformsByStrictNumbers(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        AttachAssemblyPreviewWallsRigidlyToBaseEdges(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        MountAssemblyPreviewRoofPanelsWithPhysicalSlots(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        StabilizeAssemblyPreviewMountedTransformsToCleanPlanes(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        LockAssemblyPreviewMountedEdgesToPhysicalMates(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        WeldAssemblyPreviewMountedSeamsWithRigidFit(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        EnforceAssemblyPreviewOrthogonalHingeSeams(
            transforms,
            panels,
            edges,
            basePanel.Item,
            origin,
            thickness);
        return transforms;
    }
}
