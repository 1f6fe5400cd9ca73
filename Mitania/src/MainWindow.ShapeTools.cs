/*
 * Builds the node-editing flyout for the workspace toolbar, draws the small vector icons its
 * buttons show, and handles the main tool buttons' highlighting and tool-selection clicks.
 * BuildNodesToolFlyout creates five buttons through CreateNodesFlyoutButton, and each button's
 * click either goes to contextual help or closes the flyout and then runs its node or path action.
 * Colors come from _uiPreferences.Theme at the moment each builder runs, so popups and brushes
 * made earlier keep the theme they were built with. Icons are drawn mostly in white on a 20×20
 * canvas scaled to 16×16, and in the light theme their white parts are repainted with the dark
 * foreground brush. The shape-tool handlers close the shape popup and switch the current tool
 * through SetCurrentTool.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Returns a new, unopened popup each call; the caller decides when to set IsOpen. With
    /// StaysOpen false the popup closes on its own when the user clicks outside it.
    /// </summary>
    private Popup BuildNodesToolFlyout()
    {
        var flyout = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4)
        };

        flyout.Children.Add(CreateNodesFlyoutButton(
            "Modifica nodi",
            CreateEditNodesIcon(),
            NodesTool_Click));

        flyout.Children.Add(CreateNodesFlyoutButton(
            "Elimina nodo attivo",
            CreateDeleteNodeIcon(),
            DeleteActiveNode_Click));

        flyout.Children.Add(CreateNodesFlyoutButton(
            "Apri percorso",
            CreateOpenPathIcon(),
            OpenSelectedPath_Click));

        flyout.Children.Add(CreateNodesFlyoutButton(
            "Chiudi percorso",
            CreateClosePathIcon(),
            CloseSelectedPath_Click));

        flyout.Children.Add(CreateNodesFlyoutButton(
            "Inverti direzione percorso",
            CreateReversePathIcon(),
            ReverseSelectedPath_Click));

        // The shadow is fainter in the light theme (0.16 opacity against 0.35) so it doesn't look
        // heavy on a pale background.
        var border = new Border
        {
            Background = GetToolFlyoutBackgroundBrush(),
            BorderBrush = GetToolFlyoutBorderBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(3),
            Child = flyout,
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 2,
                Opacity = _uiPreferences.Theme == ThemeMode.Light ? 0.16 : 0.35,
                Color = Colors.Black
            }
        };

        // AllowsTransparency lets the rounded corners and the drop shadow show through instead of
        // a solid rectangle. With Top placement, the -8 offset lifts the flyout 8 units above
        // NodesToolButton so it doesn't touch the button.
        return new Popup
        {
            AllowsTransparency = true,
            Placement = PlacementMode.Top,
            PlacementTarget = NodesToolButton,
            StaysOpen = false,
            PopupAnimation = PopupAnimation.Fade,
            Child = border,
            VerticalOffset = -8
        };
    }

    /// <summary>
    /// The tooltip text has two roles: Loc.T translates it for display, and the raw string
    /// identifies the button when contextual help is asked for.
    /// </summary>
    private Button CreateNodesFlyoutButton(string tooltip, UIElement icon, RoutedEventHandler action)
    {
        var button = new Button
        {
            Width = 34,
            Height = 32,
            Margin = new Thickness(2, 0, 2, 0),
            Padding = new Thickness(0),
            ToolTip = Loc.T(tooltip),
            Content = icon
        };

        // TryFindResource gives null when the style is missing, so the pattern check falls back to
        // hard-coded dark colors.
        if (TryFindResource("DockToolButtonStyle") is Style dockButtonStyle)
            button.Style = dockButtonStyle;
        else
        {
            button.Background = new SolidColorBrush(Color.FromRgb(32, 36, 43));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 70, 84));
            button.Foreground = Brushes.White;
        }

        // Sets local brush values, which take precedence over any values from the style above.
        ApplyToolFlyoutButtonTheme(button, icon);

        // The order matters. Contextual help gets the click first, and if it takes it the event is
        // marked handled and the node action never runs. Otherwise the flyout closes before the
        // action runs.
        button.Click += (s, e) =>
        {
            if (TryHandleContextualHelpFlyoutSelection(tooltip, CloseNodesToolFlyout))
            {
                e.Handled = true;
                return;
            }

            CloseNodesToolFlyout();
            action(s, e);
        };

        return button;
    }

    /// <summary>
    /// Each of these getters returns a new brush on every call, so a theme change only shows on
    /// elements built afterwards.
    /// </summary>
    private Brush GetToolFlyoutBackgroundBrush() =>
        _uiPreferences.Theme == ThemeMode.Light
            ? new SolidColorBrush(Color.FromRgb(248, 250, 252))
            : new SolidColorBrush(Color.FromRgb(18, 22, 28));

    private Brush GetToolFlyoutBorderBrush() =>
        _uiPreferences.Theme == ThemeMode.Light
            ? new SolidColorBrush(Color.FromRgb(188, 200, 214))
            : new SolidColorBrush(Color.FromRgb(84, 104, 128));

    private Brush GetToolFlyoutButtonForegroundBrush() =>
        _uiPreferences.Theme == ThemeMode.Light
            ? new SolidColorBrush(Color.FromRgb(28, 37, 50))
            : Brushes.White;

    private Brush GetToolFlyoutButtonBackgroundBrush() =>
        _uiPreferences.Theme == ThemeMode.Light
            ? new SolidColorBrush(Color.FromRgb(241, 245, 249))
            : new SolidColorBrush(Color.FromRgb(32, 36, 43));

    private Brush GetToolFlyoutButtonBorderBrush() =>
        _uiPreferences.Theme == ThemeMode.Light
            ? new SolidColorBrush(Color.FromRgb(174, 187, 203))
            : new SolidColorBrush(Color.FromRgb(58, 70, 84));

    /// <summary>
    /// The icons are drawn in white for dark backgrounds, so only the light theme needs their white
    /// parts swapped for the dark foreground. In the dark theme the icons are left as drawn.
    /// </summary>
    private void ApplyToolFlyoutButtonTheme(Button button, UIElement icon)
    {
        Brush foreground = GetToolFlyoutButtonForegroundBrush();
        button.Foreground = foreground;
        button.Background = GetToolFlyoutButtonBackgroundBrush();
        button.BorderBrush = GetToolFlyoutButtonBorderBrush();

        if (_uiPreferences.Theme == ThemeMode.Light)
        {
            RecolorWhiteIconParts(icon, foreground);
        }
    }

    /// <summary>
    /// Walks the visual tree depth first, starting at the icon. The element itself is recolored
    /// first, then each child in turn.
    /// </summary>
    private static void RecolorWhiteIconParts(DependencyObject element, Brush replacementBrush)
    {
        if (element is Shape shape)
        {
            // Only exactly opaque white brushes are replaced. Accent colors such as SkyBlue,
            // IndianRed and LightGreen keep their color in both themes.
            if (IsPlainWhiteBrush(shape.Stroke))
                shape.Stroke = replacementBrush;

            if (IsPlainWhiteBrush(shape.Fill))
                shape.Fill = replacementBrush;
        }
        else if (element is TextBlock textBlock && IsPlainWhiteBrush(textBlock.Foreground))
        {
            textBlock.Foreground = replacementBrush;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childCount; i++)
            RecolorWhiteIconParts(VisualTreeHelper.GetChild(element, i), replacementBrush);
    }

    /// <summary>
    /// A null or non-solid brush gives false. The comparison includes alpha, so a semi-transparent
    /// white doesn't count as plain white.
    /// </summary>
    private static bool IsPlainWhiteBrush(Brush? brush)
        => brush is SolidColorBrush solid && solid.Color == Colors.White;

    // ---------------------------
    // ICONE VETTORIALI CANVAS
    // ---------------------------

    private static Viewbox CreateEditNodesIcon()
    {
        // Coordinates below are in the 20×20 canvas space; WrapIcon scales them by 0.8 to 16×16.
        var canvas = CreateIconCanvas();

        // A cubic Bézier from (5,15) to (15,15) whose control points pull it up toward y=6,
        // forming an arch.
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M5,15 C7,6 13,6 15,15"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        // AddIconNode positions by top-left corner, so each 3.4 dot's center is 1.7 further in.
        // For example, (3.5,13.5) centers at (5.2,15.2), right on the curve's start at (5,15).
        AddIconNode(canvas, 3.5, 13.5);
        AddIconNode(canvas, 8.3, 4);
        AddIconNode(canvas, 13.2, 13.5);

        // A small plus sign centered at (10,17), with both strokes 4 units long, below the arch.
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M8,17 L12,17 M10,15 L10,19"),
            Stroke = Brushes.SkyBlue,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        return WrapIcon(canvas);
    }

    /// <summary>
    /// Draws a two-segment path, a white dot on each of its three points, and a red cross on top.
    /// </summary>
    private static Viewbox CreateDeleteNodeIcon()
    {
        var canvas = CreateIconCanvas();

        canvas.Children.Add(new Line
        {
            X1 = 5,
            Y1 = 15,
            X2 = 10,
            Y2 = 5,
            Stroke = Brushes.White,
            StrokeThickness = 1.3
        });

        canvas.Children.Add(new Line
        {
            X1 = 10,
            Y1 = 5,
            X2 = 15,
            Y2 = 15,
            Stroke = Brushes.White,
            StrokeThickness = 1.3
        });

        // The 4-unit dots are placed by top-left corner, so (3,13) centers at (5,15), the first
        // line's start. The other two center on (10,5) and (15,15).
        var node1 = new Ellipse { Width = 4, Height = 4, Fill = Brushes.White };
        Canvas.SetLeft(node1, 3);
        Canvas.SetTop(node1, 13);
        canvas.Children.Add(node1);

        var node2 = new Ellipse { Width = 4, Height = 4, Fill = Brushes.White };
        Canvas.SetLeft(node2, 8);
        Canvas.SetTop(node2, 3);
        canvas.Children.Add(node2);

        var node3 = new Ellipse { Width = 4, Height = 4, Fill = Brushes.White };
        Canvas.SetLeft(node3, 13);
        Canvas.SetTop(node3, 13);
        canvas.Children.Add(node3);

        // The cross is added last so it draws over the path and nodes. Its diagonals run from
        // (6,6) to (14,14) and from (14,6) to (6,14).
        canvas.Children.Add(new Line
        {
            X1 = 6,
            Y1 = 6,
            X2 = 14,
            Y2 = 14,
            Stroke = Brushes.IndianRed,
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        canvas.Children.Add(new Line
        {
            X1 = 14,
            Y1 = 6,
            X2 = 6,
            Y2 = 14,
            Stroke = Brushes.IndianRed,
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        return WrapIcon(canvas);
    }

    /// <summary>
    /// Draws an unclosed four-point polyline with a node on each point, plus two blue dashes at the
    /// top.
    /// </summary>
    private static Viewbox CreateOpenPathIcon()
    {
        var canvas = CreateIconCanvas();

        var path = new Polyline
        {
            Points = new PointCollection
            {
                new Point(4, 14),
                new Point(8, 5),
                new Point(14, 7),
                new Point(16, 15)
            },
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent
        };

        canvas.Children.Add(path);

        // Each dot is offset 1.5 up and left of its point to line up with the polyline. For
        // example, (2.5,12.5) centers at (4.2,14.2), near the first point (4,14).
        AddIconNode(canvas, 2.5, 12.5);
        AddIconNode(canvas, 6.5, 3.5);
        AddIconNode(canvas, 12.5, 5.5);
        AddIconNode(canvas, 14.5, 13.5);

        // Two short blue strokes at y=4, one from x 3 to 7 and one from x 13 to 17, on either side
        // of the top.
        canvas.Children.Add(new Line
        {
            X1 = 3,
            Y1 = 4,
            X2 = 7,
            Y2 = 4,
            Stroke = Brushes.SkyBlue,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        canvas.Children.Add(new Line
        {
            X1 = 13,
            Y1 = 4,
            X2 = 17,
            Y2 = 4,
            Stroke = Brushes.SkyBlue,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        return WrapIcon(canvas);
    }

    /// <summary>
    /// A Polygon joins its last point back to its first, so the triangle's outline is closed.
    /// </summary>
    private static Viewbox CreateClosePathIcon()
    {
        var canvas = CreateIconCanvas();

        var path = new Polygon
        {
            Points = new PointCollection
            {
                new Point(5, 15),
                new Point(10, 4),
                new Point(16, 15)
            },
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent
        };

        canvas.Children.Add(path);

        AddIconNode(canvas, 3.5, 13.5);
        AddIconNode(canvas, 8.5, 2.5);
        AddIconNode(canvas, 14.5, 13.5);

        // A 7-unit green ring placed at (6.5,11.5) centers on (10,15). That point lies on the
        // closing edge from (16,15) back to (5,15).
        var closeNode = new Ellipse
        {
            Width = 7,
            Height = 7,
            Stroke = Brushes.LightGreen,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent
        };

        canvas.Children.Add(closeNode);
        Canvas.SetLeft(closeNode, 6.5);
        Canvas.SetTop(closeNode, 11.5);

        return WrapIcon(canvas);
    }

    /// <summary>
    /// Draws two curved strokes pointing opposite ways, each ending in a filled triangular
    /// arrowhead.
    /// </summary>
    private static Viewbox CreateReversePathIcon()
    {
        var canvas = CreateIconCanvas();

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M5,11 C5,6 9,4 13,5"),
            Stroke = Brushes.White,
            StrokeThickness = 1.6,
            Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        // The arrowhead's tip is at (13,5), the end point of the upper curve, so it points along
        // that curve's end.
        canvas.Children.Add(new Polygon
        {
            Points = new PointCollection
            {
                new Point(13, 5),
                new Point(10.5, 2.8),
                new Point(10.8, 7.2)
            },
            Fill = Brushes.White
        });

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M15,9 C15,14 11,16 7,15"),
            Stroke = Brushes.White,
            StrokeThickness = 1.6,
            Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });

        // The tip is at (7,15), the end of the lower curve, making the two arrows form a reversing
        // loop.
        canvas.Children.Add(new Polygon
        {
            Points = new PointCollection
            {
                new Point(7, 15),
                new Point(9.5, 17.2),
                new Point(9.2, 12.8)
            },
            Fill = Brushes.White
        });

        return WrapIcon(canvas);
    }

    /// <summary>
    /// Every icon uses this fixed 20-unit space, so all the coordinates in the icon builders assume
    /// it.
    /// </summary>
    private static Canvas CreateIconCanvas()
        => new()
        {
            Width = 20,
            Height = 20
        };

    /// <summary>
    /// The Viewbox scales the 20-unit canvas to 16 units. A 1.5 stroke therefore renders at about
    /// 1.2 units.
    /// </summary>
    private static Viewbox WrapIcon(Canvas canvas)
        => new()
        {
            Width = 16,
            Height = 16,
            Child = canvas
        };

    /// <summary>
    /// left and top set the dot's bounding box, not its center. Callers subtract 1.7 from the point
    /// they want to mark.
    /// </summary>
    private static void AddIconNode(Canvas canvas, double left, double top)
    {
        var node = new Ellipse
        {
            Width = 3.4,
            Height = 3.4,
            Fill = Brushes.White
        };

        Canvas.SetLeft(node, left);
        Canvas.SetTop(node, top);
        canvas.Children.Add(node);
    }

    /// <summary>
    /// Recomputes every toolbar button's colors from the current tool and theme. New brushes are
    /// made on each call, so it can run again right after a theme switch.
    /// </summary>
    private void UpdateToolButtonsVisualState()
    {
        bool isLight = _uiPreferences.Theme == ThemeMode.Light;
        var activeBackground = isLight
            ? new SolidColorBrush(Color.FromRgb(205, 223, 245))
            : new SolidColorBrush(Color.FromRgb(53, 71, 93));
        var activeBorder = isLight
            ? new SolidColorBrush(Color.FromRgb(0, 120, 212))
            : new SolidColorBrush(Color.FromRgb(120, 171, 245));
        var normalBackground = isLight
            ? new SolidColorBrush(Color.FromRgb(245, 247, 250))
            : new SolidColorBrush(Color.FromRgb(34, 38, 44));
        var normalBorder = isLight
            ? new SolidColorBrush(Color.FromRgb(174, 187, 203))
            : new SolidColorBrush(Color.FromRgb(58, 64, 72));

        // Foreground depends only on the theme, not on whether the button is active.
        void Apply(Button button, bool active)
        {
            button.Background = active ? activeBackground : normalBackground;
            button.BorderBrush = active ? activeBorder : normalBorder;
            button.Foreground = isLight
                ? new SolidColorBrush(Color.FromRgb(30, 37, 48))
                : Brushes.White;
        }

        Apply(SelectToolButton, _currentTool == WorkspaceTool.Select);
        Apply(PanToolButton, _currentTool == WorkspaceTool.Pan);
        // One button covers rectangles, regular polygons and ellipses, so it stays highlighted
        // whichever of those is current.
        Apply(RectToolButton, _currentTool == WorkspaceTool.Rectangle || _currentTool == WorkspaceTool.RegularPolygon || _currentTool == WorkspaceTool.Ellipse);
        Apply(LineToolButton, _currentTool == WorkspaceTool.Line);
        Apply(TextToolButton, _currentTool == WorkspaceTool.Text);
        Apply(ScissorToolButton, _currentTool == WorkspaceTool.Scissor);
        Apply(NodesToolButton, _currentTool == WorkspaceTool.Nodes);
        Apply(MeasureToolButton, _currentTool == WorkspaceTool.Measure);
    }

    private void SelectTool_Click(object sender, RoutedEventArgs e)
    {
        SetCurrentTool(WorkspaceTool.Select);
    }

    private void PanTool_Click(object sender, RoutedEventArgs e)
    {
        SetCurrentTool(WorkspaceTool.Pan);
    }

    /// <summary>
    /// The popup is closed before switching so it doesn't stay open over the canvas after a choice.
    /// </summary>
    private void RectTool_Click(object sender, RoutedEventArgs e)
    {
        ShapeToolPopup.IsOpen = false;
        SetCurrentTool(WorkspaceTool.Rectangle);
    }

    /// <summary>
    /// Marks the click handled so it goes no further. The other two tool flyouts are closed so at
    /// most one is open, then the shape popup toggles.
    /// </summary>
    private void ShapeToolButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        CloseNodesToolFlyout();
        CloseMeasureToolFlyout();
        ShapeToolPopup.IsOpen = !ShapeToolPopup.IsOpen;
    }

    /// <summary>
    /// Each handler passes its side count: 3, 5, 6, 8 or 10.
    /// </summary>
    private void TriangleTool_Click(object sender, RoutedEventArgs e) => SetRegularPolygonTool(3);
    private void PentagonTool_Click(object sender, RoutedEventArgs e) => SetRegularPolygonTool(5);
    private void HexagonTool_Click(object sender, RoutedEventArgs e) => SetRegularPolygonTool(6);
    private void OctagonTool_Click(object sender, RoutedEventArgs e) => SetRegularPolygonTool(8);
    private void DecagonTool_Click(object sender, RoutedEventArgs e) => SetRegularPolygonTool(10);
    private void StarTool_Click(object sender, RoutedEventArgs e) => SetRegularStarTool(false);
    private void DoubleStarTool_Click(object sender, RoutedEventArgs e) => SetRegularStarTool(true);

    /// <summary>
    /// Any shape still waiting for typed dimensions is cancelled first, so it doesn't carry over to
    /// the new tool.
    /// </summary>
    private void SetRegularPolygonTool(int sides)
    {
        if (IsPendingShapeDimensionCreation())
            CancelNumericShapeCreation(null);

        // The side count is clamped to 3–64, so 2 becomes 3 and 100 becomes 64. The count and kind
        // are stored before the tool switch.
        _regularPolygonSides = Math.Clamp(sides, 3, 64);
        _regularShapeKind = RegularShapeKind.Polygon;
        ShapeToolPopup.IsOpen = false;
        SetCurrentTool(WorkspaceTool.RegularPolygon);
    }
}
