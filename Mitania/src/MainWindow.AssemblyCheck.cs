/*
 * Draws assembly-check results on the workspace canvas as overlays that cannot be clicked. A
 * selected row gets a dashed outline for each of its features, coloured by the row's state. Its
 * matching features are outlined in a second, fixed colour, and numbered pair badges are added
 * when the row has a pair number. Every element added is recorded in _assemblyCheckHighlights, and
 * ClearAssemblyCheckHighlights removes exactly those. Distance and midpoint helpers use plain
 * Euclidean geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace Mitania;

public partial class MainWindow
{
    private void HighlightAssemblyCheckRow(AssemblyCheckRow row)
    {
        // Ok and Warning each get their own accent, and any other state falls through to the third
        // brush, so a new enum value is drawn like an error.
        var accentBrush = row.State switch
        {
            AssemblyCheckState.Ok => new SolidColorBrush(Color.FromRgb(62, 210, 124)),
            AssemblyCheckState.Warning => new SolidColorBrush(Color.FromRgb(255, 190, 70)),
            _ => new SolidColorBrush(Color.FromRgb(255, 72, 72))
        };

        // A non-empty group takes precedence over the single Feature, so both are never drawn for
        // one row. Error outlines are thicker: 2.4 against 1.8 for groups, and 2.2 against 1.5 for
        // single features.
        if (row.FeatureGroup is { Count: > 0 })
        {
            foreach (var feature in row.FeatureGroup)
            {
                AddAssemblyCheckHighlight(feature, accentBrush, row.State == AssemblyCheckState.Error ? 2.4 : 1.8);
            }
        }
        else if (row.Feature != null)
        {
            AddAssemblyCheckHighlight(row.Feature, accentBrush, row.State == AssemblyCheckState.Error ? 2.2 : 1.5);
        }

        var arrowBrush = new SolidColorBrush(Color.FromRgb(77, 182, 255));
        // Matches follow the same group-over-single rule but always use the same brush whatever
        // the row's state.
        if (row.MatchGroup is { Count: > 0 })
        {
            foreach (var feature in row.MatchGroup)
            {
                AddAssemblyCheckHighlight(feature, arrowBrush, 1.6);
            }
        }
        else if (row.Match != null)
        {
            AddAssemblyCheckHighlight(row.Match, arrowBrush, 1.25);
        }

        if (row.PairNumber > 0)
        {
            AddAssemblyCheckPairNumberLabels(row);
        }
    }

    private void AddAssemblyCheckPairNumberLabels(AssemblyCheckRow row)
    {
        // This guard repeats the caller's check, so calling the method directly with a zero or
        // negative pair number adds nothing.
        if (row.PairNumber <= 0)
        {
            return;
        }

        var label = row.PairNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var featureBrush = new SolidColorBrush(Color.FromRgb(62, 210, 124));
        var matchBrush = new SolidColorBrush(Color.FromRgb(77, 182, 255));

        // Only group members get badges. A row that has just a single Feature or Match shows no
        // number even when PairNumber is positive.
        if (row.FeatureGroup is not null)
        {
            foreach (var feature in row.FeatureGroup)
            {
                AddAssemblyCheckPairNumberLabel(feature, label, featureBrush);
            }
        }

        if (row.MatchGroup is not null)
        {
            foreach (var feature in row.MatchGroup)
            {
                AddAssemblyCheckPairNumberLabel(feature, label, matchBrush);
            }
        }
    }

    private void AddAssemblyCheckPairNumberLabel(AssemblyCheckFeature feature, string label, Brush accentBrush)
    {
        var zoomScale = GetWorkspaceZoomScale();
        // This is the world-space size of one on-screen unit at the current zoom.
        var mmPerWorldUnit = 1 / zoomScale;
        var center = feature.Center;
        var label16mm = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(235, 18, 22, 28)),
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1.35),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            }
        };
        ApplyWorkspaceInverseZoomLayoutTransform(label16mm, zoomScale);
        // Subtracting half of 16/zoomScale centres the badge on the feature. At zoomScale 2 the
        // offset is 4 world units left and up.
        Canvas.SetLeft(label16mm, center.X - (16 * mmPerWorldUnit / 2));
        Canvas.SetTop(label16mm, center.Y - (16 * mmPerWorldUnit / 2));
        // This value is int.MaxValue minus 5, which places badges above the outlines drawn at
        // int.MaxValue minus 10.
        Panel.SetZIndex(label16mm, 2147483642);
        WorkspaceCanvas.Children.Add(label16mm);
        // The badge is tracked so that ClearAssemblyCheckHighlights can remove it along with the
        // outlines.
        _assemblyCheckHighlights.Add(label16mm);
    }

    private void AddAssemblyCheckHighlight(AssemblyCheckFeature feature, Brush brush, double strokeThickness)
    {
        var element = CreateAssemblyCheckFeatureHighlight(feature, brush, strokeThickness);
        // A null result, such as an empty slot bounds, is skipped, so nothing untracked ever
        // reaches the canvas.
        if (element == null)
        {
            return;
        }

        element.IsHitTestVisible = false;
        Panel.SetZIndex(element, 2147483637);
        WorkspaceCanvas.Children.Add(element);
        _assemblyCheckHighlights.Add(element);
    }

    private FrameworkElement? CreateAssemblyCheckFeatureHighlight(AssemblyCheckFeature feature, Brush brush, double strokeThickness)
    {
        if (feature.Kind == AssemblyCheckFeatureKind.Slot)
        {
            // For a polyline with points, the outline uses the bounding box of its absolute
            // points. Otherwise it uses the item's stored position and size.
            var bounds = feature.Item.Kind == WorkspaceItemKind.Polyline && feature.Item.PolylinePoints.Count > 0
                ? GetBoundsFromPoints(GetAbsolutePolylinePoints(feature.Item))
                : new Rect(feature.Item.X, feature.Item.Y, feature.Item.Width, feature.Item.Height);
            if (bounds.IsEmpty)
            {
                return null;
            }

            var rectangle = new System.Windows.Shapes.Rectangle
            {
                Width = bounds.Width,
                Height = bounds.Height,
                Stroke = brush,
                StrokeThickness = strokeThickness,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent,
                RadiusX = 1.5,
                RadiusY = 1.5
            };

            Canvas.SetLeft(rectangle, bounds.Left);
            Canvas.SetTop(rectangle, bounds.Top);
            return rectangle;
        }

        // Every joint is drawn as a dashed segment from Start to End.
        var line = new System.Windows.Shapes.Line
        {
            X1 = feature.Start.X,
            Y1 = feature.Start.Y,
            X2 = feature.End.X,
            Y2 = feature.End.Y,
            Stroke = brush,
            StrokeThickness = strokeThickness,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };

        return line;
    }

    /// <summary>
    /// Removes only the elements this file added and then empties the list, so the next highlight
    /// starts from nothing.
    /// </summary>
    private void ClearAssemblyCheckHighlights()
    {
        if (_assemblyCheckHighlights.Count == 0)
        {
            return;
        }

        foreach (var element in _assemblyCheckHighlights)
        {
            WorkspaceCanvas.Children.Remove(element);
        }

        _assemblyCheckHighlights.Clear();
    }

    private static Point Midpoint(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>
    /// Returns the straight-line distance; for example, (0,0) to (3,4) gives sqrt(9+16) = 5.
    /// </summary>
    private static double AssemblyCheckDistance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
