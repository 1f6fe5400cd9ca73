/*
 * Draws a scaled top-down preview of a maze onto a WPF canvas, and separately checks whether
 * workspace items extend past the configured machine area. DrawMazePreview clears the canvas and
 * fits the maze's Width by Depth into it. It then draws the outer border, the interior walls from
 * the layout's two wall grids, and finally the start and finish markers through
 * AddMazePreviewMarker. The bounds check does no drawing; it reads the machine area and each
 * item's bounds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Line = System.Windows.Shapes.Line;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private static void DrawMazePreview(Canvas canvas, MazeGeneratorState state, MazeLayout layout)
        {
            canvas.Children.Clear();
            // Before layout the canvas can report a zero size, so a dimension of 10 or less falls
            // back to 620 by 500.
            var width = canvas.ActualWidth > 10d ? canvas.ActualWidth : 620d;
            var height = canvas.ActualHeight > 10d ? canvas.ActualHeight : 500d;
            var padding = 34d;
            // One scale fits both axes inside 34 px of padding, e.g. a 620x500 canvas and a
            // 200x100 maze give min(552/200, 432/100) = 2.76; Max(1, ...) keeps a zero maze size
            // from dividing by zero.
            var scale = Math.Min((width - padding * 2) / Math.Max(1d, state.Width), (height - padding * 2) / Math.Max(1d, state.Depth));
            // The floor of 0.1 keeps shapes at a positive size when the canvas is smaller than
            // twice the padding.
            scale = Math.Max(0.1d, scale);
            var previewWidth = state.Width * scale;
            var previewHeight = state.Depth * scale;
            var left = (width - previewWidth) / 2d;
            var top = (height - previewHeight) / 2d;
            // Wall coordinates start inside the border, offset by the wall thickness converted
            // from maze units to pixels.
            var innerLeft = left + state.Thickness * scale;
            var innerTop = top + state.Thickness * scale;

            var border = new Rectangle
            {
                Width = previewWidth,
                Height = previewHeight,
                Fill = new SolidColorBrush(Color.FromRgb(42, 51, 64)),
                Stroke = new SolidColorBrush(Color.FromRgb(120, 139, 166)),
                StrokeThickness = Math.Max(2d, state.Thickness * scale)
            };
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            canvas.Children.Add(border);

            Brush wallBrush = new SolidColorBrush(Color.FromRgb(130, 205, 255));
            double wallStroke = Math.Max(2d, state.Thickness * scale);
            for (var row = 0; row < layout.Rows; row++)
            {
                // A vertical wall lies between column c and c+1, so the last column has none and
                // the border draws the right edge.
                for (var column = 0; column < layout.Columns - 1; column++)
                {
                    if (!layout.VerticalWalls[row, column]) continue;
                    var x = innerLeft + (column + 1) * layout.CellWidth * scale;
                    var y1 = innerTop + row * layout.CellDepth * scale;
                    var y2 = innerTop + (row + 1) * layout.CellDepth * scale;
                    canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = y1, Y2 = y2, Stroke = wallBrush, StrokeThickness = wallStroke });
                }
            }

            // A horizontal wall lies between row r and r+1, so this loop stops one row short of
            // Rows.
            for (var row = 0; row < layout.Rows - 1; row++)
            {
                for (var column = 0; column < layout.Columns; column++)
                {
                    if (!layout.HorizontalWalls[row, column]) continue;
                    var y = innerTop + (row + 1) * layout.CellDepth * scale;
                    var x1 = innerLeft + column * layout.CellWidth * scale;
                    var x2 = innerLeft + (column + 1) * layout.CellWidth * scale;
                    canvas.Children.Add(new Line { X1 = x1, X2 = x2, Y1 = y, Y2 = y, Stroke = wallBrush, StrokeThickness = wallStroke });
                }
            }

            // The start marker is centred in cell (0,0), and the finish marker in the layout's
            // exit cell, half a cell in on each axis.
            AddMazePreviewMarker(canvas, innerLeft + layout.CellWidth * scale / 2d, innerTop + layout.CellDepth * scale / 2d, "S", Color.FromRgb(80, 210, 130));
            AddMazePreviewMarker(canvas, innerLeft + (layout.ExitColumn + 0.5d) * layout.CellWidth * scale, innerTop + (layout.ExitRow + 0.5d) * layout.CellDepth * scale, "F", Color.FromRgb(255, 112, 112));
        }

        private static void AddMazePreviewMarker(Canvas canvas, double centerX, double centerY, string text, Color color)
        {
            var marker = new Ellipse
            {
                Width = 24,
                Height = 24,
                Fill = new SolidColorBrush(color),
                Stroke = Brushes.White,
                StrokeThickness = 1d
            };
            // The 24 px circle is shifted by its 12 px radius so that it centres on the given
            // point.
            Canvas.SetLeft(marker, centerX - 12d);
            Canvas.SetTop(marker, centerY - 12d);
            canvas.Children.Add(marker);

            var label = new TextBlock
            {
                Text = Loc.T(text),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Width = 24,
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(label, centerX - 12d);
            // The label spans the circle's width with centred text, and sits 8 px above the centre
            // so it lands roughly in the middle.
            Canvas.SetTop(label, centerY - 8d);
            canvas.Children.Add(label);
        }

        private bool MazeGeneratorHasItemsOutsideMachineGrid(IReadOnlyList<WorkspaceItem> items)
        {
            var (areaWidth, areaHeight) = GetConfiguredMachineArea();
            // Without a finite, positive machine area there is nothing to compare against, so the
            // result is false.
            if (!IsFinitePositive(areaWidth) || !IsFinitePositive(areaHeight)) return false;
            var area = new Rect(0, 0, areaWidth, areaHeight);
            // Inflating by 0.25 on every side lets items that touch or slightly cross the edge
            // pass, e.g. the area runs from -0.25 to width+0.25.
            area.Inflate(0.25, 0.25);
            foreach (var item in items)
            {
                var bounds = GetItemBounds(item);
                // Empty or nearly zero-sized bounds are skipped and never count as outside.
                if (bounds.IsEmpty || bounds.Width <= 0.001 || bounds.Height <= 0.001) continue;
                // Since both rectangles are axis-aligned, testing the top-left and bottom-right
                // corners is enough; the first item with either corner outside returns true.
                if (!area.Contains(new Point(bounds.Left, bounds.Top)) || !area.Contains(new Point(bounds.Right, bounds.Bottom))) return true;
            }
            return false;
        }
    }
}
