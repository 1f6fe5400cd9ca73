/*
 * Builds a movable dock of buttons that insert accessory shapes next to a generated Christmas
 * house front, and computes the roof slots that receive the house's male joints.
 * BuildChristmasHouseAccessoryDockContent fills the stack panel with a drag handle, button groups
 * and separators. Each button captures the front item and settings and calls one Insert method.
 * That method sizes its shapes from the settings, places them through
 * GetChristmasAccessoryDropPoint and passes the list to AddChristmasAccessoryItems, which adds
 * them as one undo step. Hiding swaps the buttons for an open button, and reopening rebuilds from
 * the last stored front and settings. The roof slot helpers share one sizing and placement rule,
 * so the protected zones match the cut slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Mitania
{
    // =====================================================================
    // UI DOCK FOR CHRISTMAS HOUSE ACCESSORIES
    // =====================================================================
    public partial class MainWindow
    {
        /// <summary>
        /// Clears and rebuilds the whole dock on every call, so buttons bound to an earlier front
        /// or settings never survive. Each lambda captures the front and settings passed to this
        /// call.
        /// </summary>
        private void BuildChristmasHouseAccessoryDockContent(WorkspaceItem front, ChristmasHouseSettings settings)
        {
            // With no stack panel there is nothing to fill, so the method returns without touching
            // any state.
            if (_christmasHouseAccessoryDockStackPanel == null) return;
            _christmasHouseAccessoryDockStackPanel.Children.Clear();

            // The colored part is the drag handle: it makes the panel movable.
            var dragHandle = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromRgb(38, 45, 54)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(77, 91, 108)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll,
                Child = new TextBlock
                {
                    Text = Loc.T("⋮⋮ Elementi casetta"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The same UiDock drag handlers are used in the hidden state, so the panel stays
            // movable in both states.
            dragHandle.PreviewMouseLeftButtonDown += UiDockDragHandle_PreviewMouseLeftButtonDown;
            dragHandle.PreviewMouseMove += UiDockDragHandle_PreviewMouseMove;
            dragHandle.PreviewMouseLeftButtonUp += UiDockDragHandle_PreviewMouseLeftButtonUp;
            // The stored handle lets ApplyChristmasHouseAccessoryDockVisualMode find this exact
            // Border by reference; a handle created later replaces it.
            _christmasHouseAccessoryDockDragHandle = dragHandle;
            _christmasHouseAccessoryDockStackPanel.Children.Add(dragHandle);

            // The Insert methods compare these style strings as they stand: "Arco" (ignoring case)
            // gives arch points, "Doppia porta" adds a divider line, and every other style gets a
            // rectangle.
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Porta arco", () => InsertChristmasDoorAccessory(front, settings, "Arco"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Porta rett.", () => InsertChristmasDoorAccessory(front, settings, "Rettangolare"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Doppia porta", () => InsertChristmasDoorAccessory(front, settings, "Doppia porta"));
            AddChristmasAccessorySeparator(_christmasHouseAccessoryDockStackPanel);

            // "Croce" is matched ignoring case, but "Arco" and "Tonda" go through a case-sensitive
            // switch; "Rettangolare" falls to the switch's default rectangle.
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Finestra croce", () => InsertChristmasWindowAccessory(front, settings, "Croce"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Finestra rett.", () => InsertChristmasWindowAccessory(front, settings, "Rettangolare"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Finestra arco", () => InsertChristmasWindowAccessory(front, settings, "Arco"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Finestra tonda", () => InsertChristmasWindowAccessory(front, settings, "Tonda"));
            AddChristmasAccessorySeparator(_christmasHouseAccessoryDockStackPanel);

            // "Stella" and "Cuore" are matched ignoring case; "Fiocco neve" reaches the final else
            // branch and becomes a snowflake.
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Stella", () => InsertChristmasOrnamentAccessory(front, settings, "Stella"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Cuore", () => InsertChristmasOrnamentAccessory(front, settings, "Cuore"));
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Fiocco neve", () => InsertChristmasOrnamentAccessory(front, settings, "Fiocco neve"));
            AddChristmasAccessorySeparator(_christmasHouseAccessoryDockStackPanel);

            // InsertChristmasRoofAccessory builds geometry only for "Comignolo"; any other style
            // only posts a status message.
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Comignolo 3D", () => InsertChristmasRoofAccessory(front, settings, "Comignolo"));
            AddChristmasAccessorySeparator(_christmasHouseAccessoryDockStackPanel);
            // isCloseButton gives this button a wider left gap and a tag, so the visual mode can
            // keep that gap in either orientation.
            AddChristmasAccessoryDockButton(_christmasHouseAccessoryDockStackPanel, "Nascondi", () => HideChristmasHouseAccessoryDockModule(), isCloseButton: true);
            // Runs last because it restyles the children already in the panel; the zone comes from
            // the stored dock state under the module key.
            ApplyChristmasHouseAccessoryDockVisualMode(GetUiDockModuleState("generator.christmas.house.elements").Zone);
        }

        /// <summary>
        /// Sets the horizontal-mode sizes; ApplyChristmasHouseAccessoryDockVisualMode later
        /// overwrites MinWidth, Width and Margin for the current orientation.
        /// </summary>
        private void AddChristmasAccessoryDockButton(Panel root, string text, Action action, bool isCloseButton = false)
        {
            var button = MakeButton(text, false);
            button.MinWidth = 76;
            button.Margin = isCloseButton ? new Thickness(18, 0, 2, 0) : new Thickness(2, 0, 2, 0);
            button.Padding = new Thickness(7, 3, 7, 3);
            if (isCloseButton)
            {
                // The tag is the only way the visual mode tells the close button apart from the
                // others.
                button.Tag = ChristmasAccessoryCloseButtonTag;
                button.ToolTip = Loc.T("Nasconde il pannello senza perderlo: resta un mini-pulsante per riaprirlo.");
            }
            button.Click += (_, _) => action();
            root.Children.Add(button);
        }

        /// <summary>
        /// A 1 × 24 vertical rule in horizontal mode; the tag lets the visual mode turn it into a
        /// 78 × 1 horizontal rule when docked vertically.
        /// </summary>
        private void AddChristmasAccessorySeparator(Panel root)
        {
            root.Children.Add(new Border
            {
                Tag = ChristmasAccessorySeparatorTag,
                Width = 1,
                Height = 24,
                Margin = new Thickness(6, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(72, 82, 96))
            });
        }

        /// <summary>
        /// Reduces the content to a handle and an open button but does not change the module's
        /// Visibility. It also needs the module field, because the visual mode it calls returns
        /// early without it.
        /// </summary>
        private void HideChristmasHouseAccessoryDockModule()
        {
            if (_christmasHouseAccessoryDockModule == null || _christmasHouseAccessoryDockStackPanel == null) return;
            _christmasHouseAccessoryDockStackPanel.Children.Clear();
            // A new handle is needed because Children.Clear removed the old one; its zero margin
            // is replaced when the visual mode runs below.
            var dragHandle = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromRgb(38, 45, 54)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(77, 91, 108)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll,
                Child = new TextBlock
                {
                    Text = Loc.T("⋮⋮ Elementi casetta"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            dragHandle.PreviewMouseLeftButtonDown += UiDockDragHandle_PreviewMouseLeftButtonDown;
            dragHandle.PreviewMouseMove += UiDockDragHandle_PreviewMouseMove;
            dragHandle.PreviewMouseLeftButtonUp += UiDockDragHandle_PreviewMouseLeftButtonUp;
            _christmasHouseAccessoryDockDragHandle = dragHandle;
            _christmasHouseAccessoryDockStackPanel.Children.Add(dragHandle);

            // The open button has no tag, so the visual mode styles it as an ordinary button and
            // replaces its 8-unit left margin.
            var openButton = MakeButton("Apri", false);
            openButton.MinWidth = 76;
            openButton.Margin = new Thickness(8, 0, 2, 0);
            openButton.Padding = new Thickness(7, 3, 7, 3);
            openButton.Click += (_, _) => ReopenChristmasHouseAccessoryDockModule();
            _christmasHouseAccessoryDockStackPanel.Children.Add(openButton);
            ApplyChristmasHouseAccessoryDockVisualMode(GetUiDockModuleState("generator.christmas.house.elements").Zone);
            UpdateStatus("Pannello elementi casetta ridotto. Usa il pulsante Apri per riaprirlo o trascinalo dai puntini.");
        }

        /// <summary>
        /// Depends on the last front and settings stored elsewhere; the null checks come first so
        /// that .Value on the nullable settings cannot throw.
        /// </summary>
        private void ReopenChristmasHouseAccessoryDockModule()
        {
            if (_lastChristmasHouseAccessoryFront == null || _lastChristmasHouseAccessorySettings == null)
            {
                UpdateStatus("Nessuna casetta recente da riaprire. Genera una casetta natalizia prima di usare il pannello elementi.");
                return;
            }

            BuildChristmasHouseAccessoryDockContent(_lastChristmasHouseAccessoryFront, _lastChristmasHouseAccessorySettings.Value);
            // Setting Visible also restores a module that was collapsed by other code, not only
            // one reduced by HideChristmasHouseAccessoryDockModule.
            if (_christmasHouseAccessoryDockModule != null) _christmasHouseAccessoryDockModule.Visibility = Visibility.Visible;
            UpdateStatus("Pannello elementi casetta riaperto.");
        }

        /// <summary>
        /// Restyles existing children only, so it must follow any rebuild. Vertical mode holds the
        /// module between 98 and 118 wide; horizontal mode allows 0 to 980.
        /// </summary>
        private void ApplyChristmasHouseAccessoryDockVisualMode(UiDockZone zone)
        {
            if (_christmasHouseAccessoryDockModule == null || _christmasHouseAccessoryDockStackPanel == null) return;

            bool vertical = IsUiDockVerticalVisualMode("generator.christmas.house.elements", zone);
            _christmasHouseAccessoryDockModule.MinWidth = vertical ? 98 : 0;
            _christmasHouseAccessoryDockModule.MaxWidth = vertical ? 118 : 980;
            _christmasHouseAccessoryDockStackPanel.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Left;

            foreach (UIElement child in _christmasHouseAccessoryDockStackPanel.Children)
            {
                // Separators are matched by tag through Equals, so a tag object that compares
                // equal also matches.
                if (child is Border separator && Equals(separator.Tag, ChristmasAccessorySeparatorTag))
                {
                    separator.Width = vertical ? 78 : 1;
                    separator.Height = vertical ? 1 : 24;
                    separator.Margin = vertical ? new Thickness(0, 8, 0, 8) : new Thickness(6, 0, 6, 0);
                    separator.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
                }
                else if (child is Border dragHandle && ReferenceEquals(dragHandle, _christmasHouseAccessoryDockDragHandle))
                {
                    dragHandle.Width = vertical ? 88 : double.NaN;
                    dragHandle.MinHeight = vertical ? 32 : 0;
                    dragHandle.Margin = vertical ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 8, 0);
                    dragHandle.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                    if (dragHandle.Child is TextBlock tb)
                    {
                        // Replaces the Loc.T title set at build with localized keys: stacked on
                        // two lines when vertical, on one line when horizontal.
                        tb.Text = vertical ? "⋮⋮\n" + Loc.K("House.Elements") : "⋮⋮ " + Loc.K("House.ElementsTitle");
                        tb.TextAlignment = TextAlignment.Center;
                    }
                }
                else if (child is Button button)
                {
                    // The close button keeps its extra gap in both modes: 12 above it when
                    // vertical, 18 to its left when horizontal.
                    bool close = Equals(button.Tag, ChristmasAccessoryCloseButtonTag);
                    button.MinWidth = vertical ? 78 : 76;
                    button.Width = vertical ? 84 : double.NaN;
                    button.Margin = vertical
                        ? new Thickness(0, close ? 12 : 2, 0, close ? 0 : 2)
                        : new Thickness(close ? 18 : 2, 0, 2, 0);
                    button.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                }
            }
        }

        /// <summary>
        /// X spreads the free wall width by localXFactor, and Y starts below the roof and spreads
        /// the free wall height by localYFactor, at least 2. Example: Width 100, WallHeight 80, a
        /// 22 × 40 door, factors 0.5 and 1.0 give X = front.X + 39 and Y = front.Y + RoofHeight +
        /// 40, so the door's bottom sits on the wall's bottom edge.
        /// </summary>
        private Point GetChristmasAccessoryDropPoint(WorkspaceItem front, ChristmasHouseSettings settings, double width, double height, double localXFactor, double localYFactor)
        {
            double localX = front.X + (settings.Width - width) * localXFactor;
            // When the shape is taller than the wall, the product is negative and Math.Max keeps
            // the shape 2 below the roof line.
            double localY = front.Y + settings.RoofHeight + Math.Max(2, (settings.WallHeight - height) * localYFactor);
            return new Point(localX, localY);
        }

        /// <summary>
        /// An empty list returns before the undo snapshot, so no empty undo step is recorded. The
        /// snapshot is taken before any item is added, so one undo removes the whole insertion.
        /// </summary>
        private void AddChristmasAccessoryItems(IReadOnlyList<WorkspaceItem> items, string status)
        {
            if (items.Count == 0) return;
            SaveStateForUndo("AddChristmasAccessoryItems");
            foreach (var item in items) AddWorkspaceItem(item, updateOperationPanel: true, queueSkiaRefresh: true);
            // Only the first item is selected, even when the insertion adds several items.
            SelectItem(items[0]);
            RefreshSelectionVisuals();
            WorkspaceGridOverlay?.InvalidateVisual();
            UpdateStatus(status);
        }

        private void InsertChristmasDoorAccessory(WorkspaceItem front, ChristmasHouseSettings settings, string style)
        {
            // Width 100 and Thickness 3 give a door width of 22 within [15, 45]; WallHeight 80
            // gives a height of 40 within [24, 65.6].
            double width = Math.Clamp(settings.Width * 0.22, Math.Max(12, settings.Thickness * 5), settings.Width * 0.45);
            double height = Math.Clamp(settings.WallHeight * 0.50, Math.Max(24, settings.Thickness * 8), settings.WallHeight * 0.82);
            var p = GetChristmasAccessoryDropPoint(front, settings, width, height, 0.5, 1.0); // sits on floor line
            // All items of one insertion share this group id, so they stay linked as one compound.
            string groupId = Guid.NewGuid().ToString("N");
            var items = new List<WorkspaceItem>();
            var pts = style.Equals("Arco", StringComparison.OrdinalIgnoreCase) ? BuildChristmasArchPoints(width, height, 16) : BuildChristmasRectPoints(width, height);
            items.Add(CreateChristmasDecorationPolyline("Casetta elemento - porta " + style.ToLowerInvariant(), p.X, p.Y, pts, groupId, OperationKind.Cut, true));
            // The divider runs the full door height at the middle of the opening, and it is
            // engraved rather than cut, so both door halves stay attached.
            if (style.Equals("Doppia porta", StringComparison.OrdinalIgnoreCase))
            {
                double vx = p.X + width * 0.5;
                items.Add(CreateChristmasDecorationLine("Casetta elemento - separazione doppia porta", vx, p.Y, vx, p.Y + height, groupId, OperationKind.Engrave));
            }
            AddChristmasAccessoryItems(items, "Elemento casetta inserito: porta " + style.ToLowerInvariant() + ".");
        }

        private void InsertChristmasWindowAccessory(WorkspaceItem front, ChristmasHouseSettings settings, string style)
        {
            // Width 100 gives a window width of 16 within [12, 34]; WallHeight 80 and Thickness 3
            // give a height of 17.6 within [12, 28.8]. The 0.35 Y factor places the window in the
            // upper part of the wall.
            double width = Math.Clamp(settings.Width * 0.16, Math.Max(10, settings.Thickness * 4), settings.Width * 0.34);
            double height = Math.Clamp(settings.WallHeight * 0.22, Math.Max(10, settings.Thickness * 4), settings.WallHeight * 0.36);
            var p = GetChristmasAccessoryDropPoint(front, settings, width, height, 0.5, 0.35);
            string groupId = Guid.NewGuid().ToString("N");
            var items = new List<WorkspaceItem>();
            if (style.Equals("Croce", StringComparison.OrdinalIgnoreCase))
                AddChristmasCrossWindowCutouts(items, p.X, p.Y, width, height, settings.Thickness, groupId, "Casetta elemento - finestra croce");
            else
            {
                var pts = style switch
                {
                    "Arco" => BuildChristmasArchPoints(width, height, 12),
                    "Tonda" => BuildChristmasEllipsePoints(width, height, 32),
                    _ => BuildChristmasRectPoints(width, height)
                };
                items.Add(CreateChristmasDecorationPolyline("Casetta elemento - finestra " + style.ToLowerInvariant(), p.X, p.Y, pts, groupId, OperationKind.Cut, true));
            }
            AddChristmasAccessoryItems(items, "Elemento casetta inserito: finestra " + style.ToLowerInvariant() + ".");
        }

        private void InsertChristmasOrnamentAccessory(WorkspaceItem front, ChristmasHouseSettings settings, string style)
        {
            // The ornament is square and scales with the house width within 8 to 24: Width 100
            // gives 12. The 0.08 Y factor places it just under the roof.
            double size = Math.Clamp(settings.Width * 0.12, 8, 24);
            var p = GetChristmasAccessoryDropPoint(front, settings, size, size, 0.5, 0.08);
            string groupId = Guid.NewGuid().ToString("N");
            var items = new List<WorkspaceItem>();
            if (style.Equals("Stella", StringComparison.OrdinalIgnoreCase))
                items.Add(CreateChristmasDecorationPolyline("Casetta ornamento - stella", p.X, p.Y, BuildChristmasStarPoints(size, size, 5, 0.46), groupId, OperationKind.Cut, true));
            else if (style.Equals("Cuore", StringComparison.OrdinalIgnoreCase))
                items.Add(CreateChristmasDecorationPolyline("Casetta ornamento - cuore", p.X, p.Y, BuildChristmasHeartPoints(size, size), groupId, OperationKind.Cut, true));
            else
                AddChristmasSnowflakeOrnament(items, p.X, p.Y, size, groupId);
            AddChristmasAccessoryItems(items, "Elemento casetta inserito: " + style.ToLowerInvariant() + ".");
        }

        private void InsertChristmasRoofAccessory(WorkspaceItem front, ChristmasHouseSettings settings, string style)
        {
            // Styles other than the chimney add nothing: the method posts a status message and
            // returns before any undo snapshot.
            if (!style.Equals("Comignolo", StringComparison.OrdinalIgnoreCase))
            {
                UpdateStatus("Le tegole ora vengono generate automaticamente sulle due falde del tetto. Non serve inserirle dal pannello.");
                return;
            }

            string groupId = Guid.NewGuid().ToString("N");
            var items = new List<WorkspaceItem>();
            // Math.Clamp throws when its lower bound exceeds its upper one, so each upper bound is
            // raised to at least the lower one: a narrow house or thick stock gets the minimum
            // size. With Width 100, Depth 80, WallHeight 80 and Thickness 3, the result is
            // 18 × 19.2 × 27.2.
            double chimneyWidth = Math.Clamp(settings.Width * 0.18, Math.Max(14, settings.Thickness * 5), Math.Max(Math.Max(14, settings.Thickness * 5), Math.Min(34, settings.Width * 0.36)));
            double chimneyDepth = Math.Clamp(settings.Depth * 0.24, Math.Max(12, settings.Thickness * 4), Math.Max(Math.Max(12, settings.Thickness * 4), Math.Min(30, settings.Depth * 0.44)));
            double chimneyHeight = Math.Clamp(settings.WallHeight * 0.34, Math.Max(26, settings.Thickness * 9), Math.Max(Math.Max(26, settings.Thickness * 9), Math.Max(34, settings.WallHeight * 0.62)));
            // The roof rise across the chimney width uses RoofHeight over half the house width.
            // With the example above and RoofHeight 50: 18 × 50 / 50 = 18, clamped to [2.4,
            // 11.424] gives 11.424, so rightHeight = max(15, 27.2 − 11.424) = 15.776.
            double sourceSlopeHeight = Math.Clamp(chimneyWidth * settings.RoofHeight / Math.Max(1, settings.Width * 0.5), settings.Thickness * 0.8, chimneyHeight * 0.42);
            double rightHeight = Math.Max(settings.Thickness * 5, chimneyHeight - sourceSlopeHeight);
            double fitComp = settings.FitCompensation;
            // Pieces are spaced at least 8 apart, or at 0.75 of the house gap when that is larger.
            double gap = Math.Max(settings.Gap * 0.75, 8);
            // The chimney pieces are laid out to the right of the front panel, clear of its width.
            double baseX = front.X + settings.Width + gap;
            double baseY = front.Y + settings.RoofHeight * 0.20;
            // Each female edge is built from the same male segments as the matching sloped-panel
            // side, so the tabs and slots line up at assembly.
            var leftMale = MakeHouseMaleSegments(chimneyHeight, settings.Thickness, fitComp);
            var rightMale = MakeHouseMaleSegments(rightHeight, settings.Thickness, fitComp);
            var unusedAxis = new Vector(0, 1);
            var firstBase = MakeHouseEdge(JointMode.Male, settings.Thickness, fitComp, leftMale);
            var secondBase = MakeHouseEdge(JointMode.Male, settings.Thickness, fitComp, rightMale);
            var topFemale = MakeHouseEdge(JointMode.Female, settings.Thickness, fitComp, MakeHouseFemaleSegments(leftMale, chimneyHeight, chimneyHeight, unusedAxis, unusedAxis, fitComp));
            var bottomFemale = MakeHouseEdge(JointMode.Female, settings.Thickness, fitComp, MakeHouseFemaleSegments(rightMale, rightHeight, rightHeight, unusedAxis, unusedAxis, fitComp));

            // Both sloped panels are identical. The left side is rightHeight tall with secondBase
            // tabs and the right side is chimneyHeight tall with firstBase tabs, so the bottom
            // edge slopes by the difference.
            items.Add(CreateChristmasChimneySlopedPanel("Comignolo 3D - lato inclinato A", baseX, baseY, chimneyWidth, rightHeight, chimneyHeight, secondBase, firstBase, groupId));
            items.Add(CreateChristmasChimneySlopedPanel("Comignolo 3D - lato inclinato B", baseX + chimneyWidth + gap, baseY, chimneyWidth, rightHeight, chimneyHeight, secondBase, firstBase, groupId));
            // The low and high sides are chimneyDepth wide, with female edges on the left and
            // right only; they sit one row below the sloped panels.
            items.Add(CreateChristmasDecorationPolyline("Comignolo 3D - lato basso", baseX, baseY + chimneyHeight + gap, CreateChristmasHouseRectPanelPoints(chimneyDepth, rightHeight, null, bottomFemale, null, bottomFemale), groupId, OperationKind.Cut, true));
            items.Add(CreateChristmasDecorationPolyline("Comignolo 3D - lato alto", baseX + chimneyDepth + gap, baseY + chimneyHeight + gap, CreateChristmasHouseRectPanelPoints(chimneyDepth, chimneyHeight, null, topFemale, null, topFemale), groupId, OperationKind.Cut, true));

            // Sloped roof slots for the chimney.
            double wallSlotLength = Math.Max(settings.Thickness + fitComp * 2, settings.Thickness * 1.35);
            double wallSlotWidth = Math.Max(chimneyDepth * 0.78, settings.Thickness * 5);
            double roofSlotWidth = Math.Max(chimneyWidth * 0.5, settings.Thickness * 5);
            // The slot row starts below the side-panel row, past the taller of the two side
            // heights, plus extra gap.
            double chimneyRoofTop = baseY + chimneyHeight + Math.Max(rightHeight, chimneyHeight) + gap * 2.2;
            items.Add(CreateChristmasDecorationPolyline("Comignolo 3D - asola tetto bassa", baseX, chimneyRoofTop, BuildChristmasRoofChimneySlotPoints(wallSlotWidth, wallSlotLength, settings.RoofHeight, settings.Width), groupId, OperationKind.Cut, true));
            // The second slot is shifted right by the larger of roofSlotWidth and one slot width
            // plus a gap, so the two slots never overlap.
            items.Add(CreateChristmasDecorationPolyline("Comignolo 3D - asola tetto alta", baseX + Math.Max(roofSlotWidth, wallSlotWidth + gap), chimneyRoofTop, BuildChristmasRoofChimneySlotPoints(wallSlotWidth, wallSlotLength, settings.RoofHeight, settings.Width), groupId, OperationKind.Cut, true));
            AddChristmasAccessoryItems(items, "Comignolo 3D inserito: 4 lati con incastri da casetta, lato alto/lato basso e base inclinata per tetto spiovente.");
        }

        /// <summary>
        /// Builds a quadrilateral from the top-left corner. The top edge is straight, the right
        /// edge p2→p3 and the left edge p4→p1 get joints, and the bottom edge p3→p4 slopes when the
        /// two heights differ. AddPointIfDifferent skips repeated corners.
        /// </summary>
        private static WorkspaceItem CreateChristmasChimneySlopedPanel(string name, double x, double y, double width, double leftHeight, double rightHeight, ChristmasHouseEdge left, ChristmasHouseEdge right, string groupId)
        {
            var points = new List<Point>();
            var p1 = new Point(0, 0);
            var p2 = new Point(width, 0);
            var p3 = new Point(width, rightHeight);
            var p4 = new Point(0, leftHeight);
            points.Add(p1);
            AddPointIfDifferent(points, p2);
            AppendChristmasHouseEdge(points, p2, p3, new Vector(1, 0), right);
            AddPointIfDifferent(points, p4);
            AppendChristmasHouseEdge(points, p4, p1, new Vector(-1, 0), left);
            var item = CreateChristmasHousePolyline(name, x, y, points);
            // The group id is set on the item so the panel joins the same boolean compound as the
            // other chimney pieces.
            item.BooleanCompoundGroupId = groupId;
            return item;
        }

        /// <summary>
        /// Walks the rectangle clockwise, passing each edge its outward normal: top (0,−1), right
        /// (1,0), bottom (0,1), left (−1,0).
        /// </summary>
        private static List<Point> CreateChristmasHouseRectPanelPoints(double width, double height, ChristmasHouseEdge? top, ChristmasHouseEdge? right, ChristmasHouseEdge? bottom, ChristmasHouseEdge? left)
        {
            var points = new List<Point>();
            var p1 = new Point(0, 0);
            var p2 = new Point(width, 0);
            var p3 = new Point(width, height);
            var p4 = new Point(0, height);
            points.Add(p1);
            AppendChristmasHouseEdge(points, p1, p2, new Vector(0, -1), top);
            AppendChristmasHouseEdge(points, p2, p3, new Vector(1, 0), right);
            AppendChristmasHouseEdge(points, p3, p4, new Vector(0, 1), bottom);
            AppendChristmasHouseEdge(points, p4, p1, new Vector(-1, 0), left);
            // The left edge ends back at p1, so a closing point within 0.001 of the first is
            // dropped to avoid a duplicate vertex.
            if (points.Count > 1 && Math.Abs(points[0].X - points[^1].X) < 0.001 && Math.Abs(points[0].Y - points[^1].Y) < 0.001) points.RemoveAt(points.Count - 1);
            return points;
        }

        /// <summary>
        /// Returns a parallelogram whose left side is lowered by the roof rise across its length.
        /// Example: length 15, roofHeight 50, houseWidth 100 gives 15, clamped to [0.4, 11.25] as
        /// 11.25, so the corners are (0,11.25), (15,0), (15,width), (0,width+11.25).
        /// </summary>
        private static List<Point> BuildChristmasRoofChimneySlotPoints(double length, double width, double roofHeight, double houseWidth)
        {
            double slope = Math.Clamp(length * roofHeight / Math.Max(1, houseWidth * 0.5), 0.4, length * 0.75);
            return new List<Point>
            {
                new Point(0, slope),
                new Point(length, 0),
                new Point(length, width),
                new Point(0, width + slope)
            };
        }

        /// <summary>
        /// Cuts one rectangular slot per male segment along the roof slope, centred on slotY. The
        /// slot sizing and placement must stay the same as in BuildChristmasRoofSlotProtectedZones,
        /// or the protected zones will no longer cover the slots.
        /// </summary>
        private static void AddChristmasRoofSlotsToPanel(List<WorkspaceItem> items, WorkspaceItem roofPanel, IReadOnlyList<JointSegmentData> maleSegments, double slotY, double roofSlopeLength, bool peakOnRightSide, bool segmentStartsAtPeak, double thickness, double fitCompensation, string groupId, string label)
        {
            double slotWidth = Math.Max(0.1, thickness);
            // Thickness 3 gives slots 3 wide and at least 4.2 long; the length floor of 3 applies
            // to thin stock.
            double slotLength = Math.Max(thickness * 1.4, 3);
            foreach (var segment in maleSegments)
            {
                double fit = ClampSignedJointFit(fitCompensation, Math.Max(0, segment.Length - 0.2), Math.Max(0, segment.Length * 0.5));
                // The slot length is the segment length reduced by the fit, but never below
                // slotLength; for example, a segment of 10 with a fit of 0.2 gives 9.8.
                double length = Math.Max(slotLength, segment.Length - fit);
                double x = GetChristmasRoofSlotX(roofPanel, segment, roofSlopeLength, peakOnRightSide, segmentStartsAtPeak, fit * 0.5, length);
                double centeredY = slotY - slotWidth * 0.5;
                // The segment start formatted into the name keeps the slots of one panel apart.
                var item = CreateChristmasDecorationPolyline(label + " " + Fmt(segment.Start), x, centeredY, BuildChristmasRectPoints(length, slotWidth), groupId, OperationKind.Cut, true);
                MarkChristmasRoofSlot(item, roofPanel, segment, length, slotWidth, groupId);
                items.Add(item);
            }
        }

        private static List<Rect> BuildChristmasRoofSlotProtectedZones(WorkspaceItem roofPanel, IReadOnlyList<JointSegmentData> maleSegments, double slotY, double roofSlopeLength, bool peakOnRightSide, bool segmentStartsAtPeak, double thickness, double fitCompensation)
        {
            var result = new List<Rect>();
            double slotWidth = Math.Max(0.1, thickness);
            double slotLength = Math.Max(thickness * 1.4, 3);
            // Each zone is the slot grown by max(1.5, 0.75 × thickness) on every side: with
            // thickness 3, a 9.8 × 3 slot becomes a 14.3 × 7.5 zone.
            double protection = Math.Max(1.5, thickness * 0.75);
            foreach (var segment in maleSegments)
            {
                double fit = ClampSignedJointFit(fitCompensation, Math.Max(0, segment.Length - 0.2), Math.Max(0, segment.Length * 0.5));
                double length = Math.Max(slotLength, segment.Length - fit);
                double x = GetChristmasRoofSlotX(roofPanel, segment, roofSlopeLength, peakOnRightSide, segmentStartsAtPeak, fit * 0.5, length);
                double centeredY = slotY - slotWidth * 0.5;
                result.Add(new Rect(x - protection, centeredY - protection, length + protection * 2.0, slotWidth + protection * 2.0));
            }
            return result;
        }

        /// <summary>
        /// guide is the distance along the slope from the peak to the segment; segments measured
        /// from the eave are mirrored as slope − start − length. The slotWidth parameter receives
        /// the slot's length along the slope.
        /// </summary>
        private static double GetChristmasRoofSlotX(WorkspaceItem roofPanel, JointSegmentData segment, double roofSlopeLength, bool peakOnRightSide, bool segmentStartsAtPeak, double fitCompensation, double slotWidth)
        {
            // The 0.001 floor keeps the clamp range valid when the slope length is zero or
            // negative.
            double slope = Math.Max(0.001, roofSlopeLength);
            double guide = segmentStartsAtPeak ? segment.Start : slope - segment.Start - segment.Length;
            guide = Math.Clamp(guide, 0, slope);

            // With the peak on the right, the position is measured leftward from the panel's right
            // edge, and the slot length is subtracted so the slot ends at guide. Example: panel X
            // 0, Width 60, guide 40, slot 9.8 and compensation 0.1 give X = 10.3.
            if (peakOnRightSide)
                return roofPanel.X + roofPanel.Width - guide - slotWidth + fitCompensation;

            return roofPanel.X + guide - fitCompensation;
        }
    }
}
