/*
 * Builds the assembly preview's rotation gizmo and turns assembly-check rows into 3D pair labels,
 * panel-to-panel edges and link strips. BuildAssemblyPreviewPairLabels3D maps each feature of a
 * numbered row onto a panel through ResolvePreviewOwnerItem, marking match-group features as the
 * second side. BuildAssemblyPreviewPairEdges3D and CreateAssemblyPreviewPairLinkModels then group
 * those labels by pair number. The edges builder pairs panels across the two sides, while the link
 * builder averages each side's transformed positions and joins them with a flat quad.
 * BuildAssemblyPreviewDisplayPanelLabels instead yields one centre label per panel, numbered by
 * panel order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using TextAlignment = System.Windows.TextAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Mitania;
public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Returns the framed widget and exposes its inner 128x128 canvas through the out parameter;
    /// the frame is 142 wide because 128 plus 7 padding on each side gives 142.
    /// </summary>
    private Border CreateAssemblyPreviewRotationGizmo(out Canvas canvas)
    {
        // A transparent background, unlike a null one, makes the whole canvas area hit-testable.
        // Most children below switch hit testing off, so pointer input lands on the canvas itself
        // or the sphere.
        Canvas gizmoCanvas = new Canvas
        {
            Width = 128.0,
            Height = 128.0,
            Background = Brushes.Transparent
        };
        // Children are stacked in insertion order, so each axis draws a wide translucent casing
        // first, then the thin solid line over it, then the label badge on top. The 20x20 badge is
        // placed by its top-left corner at (labelX, labelY).
        void AddAxisLine(Point a, Point b, Color color, string label, double labelX, double labelY)
        {
            Line casing = new Line
            {
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y,
                Stroke = new SolidColorBrush(Color.FromArgb(82, color.R, color.G, color.B)),
                StrokeThickness = 8.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            gizmoCanvas.Children.Add(casing);
            Line axisLine = new Line
            {
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            gizmoCanvas.Children.Add(axisLine);
            Border border = new Border
            {
                Width = 20.0,
                Height = 20.0,
                CornerRadius = new CornerRadius(10.0),
                Background = new SolidColorBrush(Color.FromArgb(220, 8, 12, 18)),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(1.6),
                Child = new TextBlock
                {
                    Text = Loc.T(label),
                    Foreground = Brushes.White,
                    FontSize = 11.0,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                },
                IsHitTestVisible = false
            };
            gizmoCanvas.Children.Add(border);
            Canvas.SetLeft(border, labelX);
            Canvas.SetTop(border, labelY);
        }
        canvas = gizmoCanvas;
        // The hand cursor is set on the frame, so it shows over the whole widget including the
        // padding.
        Border gizmoFrame = new Border
        {
            Width = 142.0,
            Height = 142.0,
            CornerRadius = new CornerRadius(18.0),
            Background = new SolidColorBrush(Color.FromArgb(160, 12, 16, 22)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 100, 114, 134)),
            BorderThickness = new Thickness(1.0),
            Padding = new Thickness(7.0),
            Child = gizmoCanvas,
            Cursor = Cursors.Hand
        };
        // The 92-wide sphere placed at (18, 18) has its centre at (64, 64), the middle of the
        // canvas where the X and Z axes cross.
        gizmoCanvas.Children.Add(new Ellipse
        {
            Width = 92.0,
            Height = 92.0,
            Stroke = new SolidColorBrush(Color.FromArgb(210, 225, 232, 242)),
            StrokeThickness = 1.6,
            Fill = new RadialGradientBrush(Color.FromArgb(72, 230, 240, 255), Color.FromArgb(24, 70, 82, 104))
            {
                Center = new Point(0.35, 0.28),
                GradientOrigin = new Point(0.28, 0.22),
                RadiusX = 0.72,
                RadiusY = 0.72
            }
        });
        // Children[Count - 1] is the ellipse just added; this holds only while nothing else is
        // added between the Add and these two calls.
        Canvas.SetLeft(gizmoCanvas.Children[gizmoCanvas.Children.Count - 1], 18.0);
        Canvas.SetTop(gizmoCanvas.Children[gizmoCanvas.Children.Count - 1], 18.0);
        // X runs horizontally along y = 64 from 18 to 110, and its badge at (108, 54) is centred
        // at (118, 64), just past the line's end. Y is the diagonal from (32, 96) to (96, 28),
        // with its badge centred at (102, 30). Z runs vertically along x = 64, with its badge
        // centred at (64, 116).
        AddAxisLine(new Point(18.0, 64.0), new Point(110.0, 64.0), Color.FromRgb(235, 74, 74), "X", 108.0, 54.0);
        AddAxisLine(new Point(32.0, 96.0), new Point(96.0, 28.0), Color.FromRgb(74, 215, 112), "Y", 92.0, 20.0);
        AddAxisLine(new Point(64.0, 18.0), new Point(64.0, 110.0), Color.FromRgb(76, 154, 255), "Z", 54.0, 106.0);
        // Added after the axes so the 12-wide hub dot, placed at (58, 58) and thus centred on (64,
        // 64), covers the point where the lines cross.
        gizmoCanvas.Children.Add(new Ellipse
        {
            Width = 12.0,
            Height = 12.0,
            Fill = new SolidColorBrush(Color.FromArgb(235, 240, 245, byte.MaxValue)),
            Stroke = new SolidColorBrush(Color.FromArgb(210, 8, 12, 18)),
            StrokeThickness = 1.2,
            IsHitTestVisible = false
        });
        Canvas.SetLeft(gizmoCanvas.Children[gizmoCanvas.Children.Count - 1], 58.0);
        Canvas.SetTop(gizmoCanvas.Children[gizmoCanvas.Children.Count - 1], 58.0);
        // The caption sits in the top-left corner and ignores hit testing like the axis parts.
        TextBlock textBlock = new TextBlock
        {
            Text = Loc.T("ROT"),
            Foreground = new SolidColorBrush(Color.FromArgb(210, 220, 228, 240)),
            FontSize = 10.0,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false
        };
        gizmoCanvas.Children.Add(textBlock);
        Canvas.SetLeft(textBlock, 6.0);
        Canvas.SetTop(textBlock, 4.0);
        return gizmoFrame;
    }

    /// <summary>
    /// A feature found on a part that is not itself a panel (a slot cut into it, for example)
    /// counts for the panel the owner map points it at.
    /// </summary>
    private static WorkspaceItem ResolvePreviewOwnerItem(WorkspaceItem item, IReadOnlySet<WorkspaceItem> panelItems, IReadOnlyDictionary<WorkspaceItem, WorkspaceItem> featureOwnerMap)
    {
        if (item == null)
        {
            return null;
        }
        // A panel resolves to itself before the owner map is consulted, so a panel listed in the
        // map is never redirected.
        if (panelItems.Contains(item))
        {
            return item;
        }
        // Only one level of mapping is followed. The result is null when there is no map, no
        // entry, or the mapped owner is not itself a panel.
        return featureOwnerMap != null && featureOwnerMap.TryGetValue(item, out WorkspaceItem owner) && panelItems.Contains(owner) ? owner : null;
    }

    /// <summary>
    /// Produces one label per feature that resolves to a panel, carrying the row's pair number so
    /// that both halves of a pair can later be found by grouping.
    /// </summary>
    private List<AssemblyPreviewPairLabel3D> BuildAssemblyPreviewPairLabels3D(IReadOnlyList<AssemblyCheckRow> rows, IReadOnlyList<AssemblyPreviewPanel3D> panels, IReadOnlyDictionary<WorkspaceItem, WorkspaceItem> featureOwnerMap = null)
    {
        if (rows == null || rows.Count == 0 || panels.Count == 0)
        {
            return new List<AssemblyPreviewPairLabel3D>();
        }
        // Panel items go into a set so each feature lookup in ResolvePreviewOwnerItem is a hash
        // check.
        HashSet<WorkspaceItem> panelItems = new HashSet<WorkspaceItem>(from panel in panels
                                                                       select panel.Item);
        List<AssemblyPreviewPairLabel3D> labels3D = new List<AssemblyPreviewPairLabel3D>();
        // Rows with a pair number of zero or less are skipped, so an unpaired row never yields
        // labels.
        foreach (AssemblyCheckRow assemblyRow in rows.Where((AssemblyCheckRow row) => row.PairNumber > 0))
        {
            // FeatureGroup features become first-side labels (IsSecondSide false) and MatchGroup
            // features become second-side labels. Features whose item resolves to no panel are
            // dropped silently.
            if (assemblyRow.FeatureGroup != null)
            {
                foreach (AssemblyCheckFeature feature in assemblyRow.FeatureGroup)
                {
                    WorkspaceItem panelItem = ResolvePreviewOwnerItem(feature.Item, panelItems, featureOwnerMap);
                    if (panelItem != null)
                    {
                        labels3D.Add(new AssemblyPreviewPairLabel3D(panelItem, feature.Center, feature.Start, feature.End, feature.Kind, feature.Gender, assemblyRow.PairNumber, false));
                    }
                }
            }
            // A row without a match group still keeps the first-side labels added above.
            if (assemblyRow.MatchGroup == null)
            {
                continue;
            }
            foreach (AssemblyCheckFeature matchFeature in assemblyRow.MatchGroup)
            {
                WorkspaceItem matchPanelItem = ResolvePreviewOwnerItem(matchFeature.Item, panelItems, featureOwnerMap);
                if (matchPanelItem != null)
                {
                    labels3D.Add(new AssemblyPreviewPairLabel3D(matchPanelItem, matchFeature.Center, matchFeature.Start, matchFeature.End, matchFeature.Kind, matchFeature.Gender, assemblyRow.PairNumber, IsSecondSide: true));
                }
            }
        }
        return labels3D;
    }

    /// <summary>
    /// Builds the panel-to-panel connections for each pair number from the labels, keeping each
    /// panel's labels with the edge.
    /// </summary>
    private static List<AssemblyPreviewPairEdge3D> BuildAssemblyPreviewPairEdges3D(IReadOnlyList<AssemblyPreviewPairLabel3D> labels)
    {
        List<AssemblyPreviewPairEdge3D> edges = new List<AssemblyPreviewPairEdge3D>();
        foreach (IGrouping<int, AssemblyPreviewPairLabel3D> pairGroup in labels.GroupBy((AssemblyPreviewPairLabel3D label) => label.PairNumber))
        {
            // Labels of each side are grouped per panel, so several features of one side on the
            // same panel share a single edge endpoint.
            List<IGrouping<WorkspaceItem, AssemblyPreviewPairLabel3D>> firstSideGroups = (from label in pairGroup
                                                                                          where !label.IsSecondSide
                                                                                          select label).GroupBy((AssemblyPreviewPairLabel3D label) => label.Item).ToList();
            List<IGrouping<WorkspaceItem, AssemblyPreviewPairLabel3D>> secondSideGroups = (from label in pairGroup
                                                                                           where label.IsSecondSide
                                                                                           select label).GroupBy((AssemblyPreviewPairLabel3D label) => label.Item).ToList();
            // Every first-side panel is joined to every second-side panel except itself. For
            // example, first-side labels on panels A and B with second-side labels on C give edges
            // A-C and B-C. If both sides lie only on A, no edge is made.
            foreach (IGrouping<WorkspaceItem, AssemblyPreviewPairLabel3D> firstGroup in firstSideGroups)
            {
                foreach (IGrouping<WorkspaceItem, AssemblyPreviewPairLabel3D> secondGroup in secondSideGroups)
                {
                    if (firstGroup.Key != secondGroup.Key)
                    {
                        edges.Add(new AssemblyPreviewPairEdge3D(pairGroup.Key, firstGroup.Key, firstGroup.ToList(), secondGroup.Key, secondGroup.ToList()));
                    }
                }
            }
            // The fallback below runs only when the cross-side pass made no edge for this pair
            // number.
            if (edges.Any((AssemblyPreviewPairEdge3D edge) => edge.PairNumber == pairGroup.Key))
            {
                continue;
            }
            // The fallback ignores sides and takes the first two panels in order of first
            // appearance. GroupBy keeps that order, so a pair whose labels all lie first on A and
            // then on B gets the edge A-B. A pair touching one panel gets no edge.
            List<IGrouping<WorkspaceItem, AssemblyPreviewPairLabel3D>> firstTwoPanelGroups = (from @group in pairGroup.GroupBy((AssemblyPreviewPairLabel3D label) => label.Item)
                                                                                             where @group.Any()
                                                                                             select @group).Take(2).ToList();
            if (firstTwoPanelGroups.Count == 2 && firstTwoPanelGroups[0].Key != firstTwoPanelGroups[1].Key)
            {
                edges.Add(new AssemblyPreviewPairEdge3D(pairGroup.Key, firstTwoPanelGroups[0].Key, firstTwoPanelGroups[0].ToList(), firstTwoPanelGroups[1].Key, firstTwoPanelGroups[1].ToList()));
            }
        }
        return edges;
    }

    /// <summary>
    /// Replaces pair labels with one label per panel at the centre of its bounds, numbered by
    /// position in the panel list (panelIndex + 1) rather than by pair number.
    /// </summary>
    private static IReadOnlyList<AssemblyPreviewPairLabel3D> BuildAssemblyPreviewDisplayPanelLabels(IReadOnlyList<AssemblyPreviewPairLabel3D> visibleLabels, IReadOnlyList<AssemblyPreviewPanel3D> panels, bool isolatePair)
    {
        if (panels.Count == 0)
        {
            return Array.Empty<AssemblyPreviewPairLabel3D>();
        }
        // With isolatePair set, only panels that carry at least one visible label get a display
        // label. Otherwise every panel gets one.
        HashSet<WorkspaceItem> isolatedPairPanels = (isolatePair ? new HashSet<WorkspaceItem>(visibleLabels.Select((AssemblyPreviewPairLabel3D label) => label.Item)) : null);
        List<AssemblyPreviewPairLabel3D> labels = new List<AssemblyPreviewPairLabel3D>();
        for (int panelIndex = 0; panelIndex < panels.Count; panelIndex++)
        {
            AssemblyPreviewPanel3D panel = panels[panelIndex];
            if (isolatedPairPanels != null && !isolatedPairPanels.Contains(panel.Item))
            {
                continue;
            }
            // Kind and gender are borrowed from the first visible label on the panel, falling back
            // to Slot and Unknown when the panel has none.
            AssemblyPreviewPairLabel3D sourceLabel = visibleLabels.FirstOrDefault((AssemblyPreviewPairLabel3D label) => label.Item == panel.Item);
            // The bounds centre serves as centre, start and end alike; for example, left 10 with
            // width 40 gives x = 30.
            Point location = new Point(panel.Bounds.Left + panel.Bounds.Width / 2.0, panel.Bounds.Top + panel.Bounds.Height / 2.0);
            labels.Add(new AssemblyPreviewPairLabel3D(panel.Item, location, location, location, sourceLabel?.Kind ?? AssemblyCheckFeatureKind.Slot, sourceLabel?.Gender ?? AssemblyCheckFeatureGender.Unknown, panelIndex + 1, false));
        }
        return labels;
    }

    /// <summary>
    /// A lazy iterator that yields at most one link strip per pair number. Each strip joins the
    /// averaged first-side position to the averaged second-side position.
    /// </summary>
    private IEnumerable<GeometryModel3D> CreateAssemblyPreviewPairLinkModels(IReadOnlyList<AssemblyPreviewPairLabel3D> labels, Point origin, double z, IReadOnlyDictionary<WorkspaceItem, Transform3D> panelTransforms)
    {
        foreach (IGrouping<int, AssemblyPreviewPairLabel3D> pairGroup in labels.GroupBy((AssemblyPreviewPairLabel3D label) => label.PairNumber))
        {
            List<AssemblyPreviewPairLabel3D> firstSideLabels = (from label in pairGroup
                                                                where !label.IsSecondSide
                                                                select label).ToList();
            List<AssemblyPreviewPairLabel3D> secondSideLabels = (from label in pairGroup
                                                                 where label.IsSecondSide
                                                                 select label).ToList();
            // A pair lacking labels on either side gets no link.
            if (firstSideLabels.Count != 0 && secondSideLabels.Count != 0)
            {
                Point3D firstPoint = AveragePreviewLabelPoint(firstSideLabels, origin, z, panelTransforms);
                Point3D secondPoint = AveragePreviewLabelPoint(secondSideLabels, origin, z, panelTransforms);
                // Coincident averages produce null from the model builder and are skipped, so no
                // zero-length strip is yielded.
                if (CreateAssemblyPreviewPairLinkModel(firstPoint, secondPoint, pairGroup.Key) is GeometryModel3D model)
                {
                    yield return model;
                }
            }
        }
    }

    /// <summary>
    /// Projects each label into preview space, applies its panel's transform if one exists, and
    /// returns the arithmetic mean of the results.
    /// </summary>
    private static Point3D AveragePreviewLabelPoint(IReadOnlyList<AssemblyPreviewPairLabel3D> labels, Point origin, double z, IReadOnlyDictionary<WorkspaceItem, Transform3D> panelTransforms)
    {
        double x = 0.0;
        double y = 0.0;
        double depth = 0.0;
        foreach (AssemblyPreviewPairLabel3D label in labels)
        {
            Point3D point = ToPreviewPoint3D(label.Position, origin, z);
            // Labels whose panel has no transform are averaged in untransformed preview
            // coordinates.
            if (panelTransforms.TryGetValue(label.Item, out var transform))
            {
                point = transform.Transform(point);
            }
            x += point.X;
            y += point.Y;
            depth += point.Z;
        }
        // Max(1, ...) guards the division, so an empty list yields (0, 0, 0).
        double divisor = Math.Max(1, labels.Count);
        return new Point3D(x / divisor, y / divisor, depth / divisor);
    }

    /// <summary>
    /// Builds a flat rectangle 1.8 wide (twice halfWidth) running from a to b. It returns null when
    /// the points are closer than 0.001.
    /// </summary>
    private GeometryModel3D CreateAssemblyPreviewPairLinkModel(Point3D a, Point3D b, int pairNumber)
    {
        Vector3D delta = b - a;
        if (delta.Length <= 0.001)
        {
            return null;
        }
        delta.Normalize();
        // The helper axis must not be nearly parallel to the direction, or the cross product
        // collapses. Z is used unless the direction's component along Z exceeds 0.92 in magnitude,
        // in which case Y is used. For direction (1, 0, 0), crossing with Z gives (0, -1, 0), so
        // the strip lies in the XY plane.
        Vector3D axis = ((Math.Abs(Vector3D.DotProduct(delta, new Vector3D(0.0, 0.0, 1.0))) > 0.92) ? new Vector3D(0.0, 1.0, 0.0) : new Vector3D(0.0, 0.0, 1.0));
        Vector3D normal = Vector3D.CrossProduct(delta, axis);
        // A last-resort width direction is used if the cross product still comes out near zero.
        if (normal.Length <= 0.001)
        {
            normal = new Vector3D(1.0, 0.0, 0.0);
        }
        normal.Normalize();
        double halfWidth = 0.9;
        // The corners go around the rectangle in order a+, b+, b-, a-, so the triangles 0-1-2 and
        // 0-2-3 cover it without overlap.
        Point3D p0 = a + normal * halfWidth;
        Point3D p1 = b + normal * halfWidth;
        Point3D p2 = b - normal * halfWidth;
        Point3D p3 = a - normal * halfWidth;
        MeshGeometry3D meshGeometry3D = new MeshGeometry3D
        {
            Positions = new Point3DCollection { p0, p1, p2, p3 },
            TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
        };
        // The diffuse layer gives the translucent yellow base, and the emissive layer at lower
        // alpha adds brightness regardless of scene lighting. Using the same material as
        // BackMaterial keeps the strip visible from both faces.
        Color baseColor = Color.FromArgb(185, 255, 224, 92);
        MaterialGroup material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(new SolidColorBrush(baseColor)));
        material.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(95, baseColor.R, baseColor.G, baseColor.B))));
        return new GeometryModel3D(meshGeometry3D, material)
        {
            BackMaterial = material
        };
    }
}
