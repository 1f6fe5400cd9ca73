/*
 * Builds a light palette from window resources, falling back to fixed colors, and walks a window's
 * logical, popup and visual trees to recolor controls. Dark drawing surfaces, previews and dark
 * colored regions are left dark, and their text is forced to a readable light color instead. Combo
 * boxes, their items and tab items get event hooks only once, marked by attached properties, so
 * the theme can be applied again without stacking handlers. The rest of the file opens release
 * notes from the version badge, applies performance preferences (frame-rate cap, raster preview
 * quality, simplified canvas rendering, software render mode), applies the compact layout and
 * resets the dock layout.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Net.Http;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Mitania;

public partial class MainWindow : Window
{
    #region Temi – palette owned per una shell Windows effettivamente leggibile

    /// <summary>
    /// Property defaults apply only to a bare instance; GetOwnedLightThemePalette sets all
    /// seventeen properties in its initializer.
    /// </summary>
    private sealed class OwnedLightThemePalette
    {
        public Brush WindowBackground { get; set; } = Brushes.White;
        public Brush PrimaryText { get; set; } = Brushes.Black;
        public Brush SecondaryText { get; set; } = Brushes.DimGray;
        public Brush InputBackground { get; set; } = Brushes.White;
        public Brush InputForeground { get; set; } = Brushes.Black;
        public Brush InputBorder { get; set; } = Brushes.Gray;
        public Brush SelectedBackground { get; set; } = Brushes.LightBlue;
        public Brush PanelBackground { get; set; } = Brushes.White;
        public Brush SoftPanelBackground { get; set; } = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF6));
        public Brush AppBorder { get; set; } = Brushes.Gray;
        public Brush ButtonBackground { get; set; } = new SolidColorBrush(Color.FromRgb(0xE1, 0xE7, 0xEE));
        public Brush ButtonBorder { get; set; } = Brushes.Gray;
        public Brush MenuBackground { get; set; } = new SolidColorBrush(Color.FromRgb(0xE5, 0xEA, 0xF1));
        public Brush MenuForeground { get; set; } = Brushes.Black;
        public Brush MenuPopupBackground { get; set; } = Brushes.White;
        public Brush MenuHoverBackground { get; set; } = Brushes.LightBlue;
        public Brush SelectedToolBackground { get; set; } = Brushes.LightBlue;
    }

    /// <summary>
    /// Built on the first call and cached in _ownedLightThemePalette; later calls return the same
    /// brushes even if the resources change afterwards.
    /// </summary>
    private OwnedLightThemePalette GetOwnedLightThemePalette()
        => _ownedLightThemePalette ??= new OwnedLightThemePalette
        {
            WindowBackground = OwnedThemeBrush("WindowBackgroundBrush", Color.FromRgb(244, 247, 250)),
            PrimaryText = OwnedThemeBrush("PrimaryTextBrush", Color.FromRgb(27, 34, 44)),
            SecondaryText = OwnedThemeBrush("MutedTextBrush", Color.FromRgb(82, 98, 117)),
            InputBackground = OwnedThemeBrush("InputBackgroundBrush", Colors.White),
            InputForeground = OwnedThemeBrush("InputForegroundBrush", Color.FromRgb(24, 31, 40)),
            InputBorder = OwnedThemeBrush("InputBorderBrush", Color.FromRgb(169, 182, 198)),
            SelectedBackground = OwnedThemeBrush("MenuPressedBackgroundBrush", Color.FromRgb(205, 216, 229)),
            PanelBackground = OwnedThemeBrush("SecondaryPanelBackgroundBrush", Colors.White),
            SoftPanelBackground = OwnedThemeBrush("PanelInnerBackgroundBrush", Color.FromRgb(238, 242, 246)),
            AppBorder = OwnedThemeBrush("AppBorderBrush", Color.FromRgb(194, 205, 217)),
            ButtonBackground = OwnedThemeBrush("ActionButtonBackgroundBrush", Color.FromRgb(225, 231, 238)),
            ButtonBorder = OwnedThemeBrush("ActionButtonBorderBrush", Color.FromRgb(174, 187, 202)),
            MenuBackground = OwnedThemeBrush("MenuBackgroundBrush", Color.FromRgb(229, 234, 241)),
            MenuForeground = OwnedThemeBrush("MenuForegroundBrush", Color.FromRgb(24, 30, 38)),
            MenuPopupBackground = OwnedThemeBrush("MenuPopupBackgroundBrush", Color.FromRgb(248, 250, 253)),
            MenuHoverBackground = OwnedThemeBrush("MenuHoverBackgroundBrush", Color.FromRgb(218, 226, 236)),
            SelectedToolBackground = OwnedThemeBrush("SelectedToolBackgroundBrush", Color.FromRgb(215, 233, 251))
        };

    /// <summary>
    /// Overriding the SystemColors keys in the window resources makes default templates that read
    /// system brushes (selection highlight, window and control faces) use the palette. Highlighted
    /// text uses the input foreground, not white, because the selected background is light.
    /// </summary>
    private static void ApplyLightThemeWindowShell(Window window, OwnedLightThemePalette palette)
    {
        window.Background = palette.WindowBackground;
        window.Foreground = palette.PrimaryText;
        window.Resources[SystemColors.WindowBrushKey] = palette.InputBackground;
        window.Resources[SystemColors.ControlBrushKey] = palette.InputBackground;
        window.Resources[SystemColors.ControlTextBrushKey] = palette.InputForeground;
        window.Resources[SystemColors.WindowTextBrushKey] = palette.InputForeground;
        window.Resources[SystemColors.HighlightBrushKey] = palette.SelectedBackground;
        window.Resources[SystemColors.HighlightTextBrushKey] = palette.InputForeground;
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, so deep trees cannot overflow the call
    /// stack. A node can be reached through both the logical and the visual tree, so the seen set
    /// matches by reference rather than by any overridden Equals.
    /// </summary>
    private void ApplyLightThemeVisualTree(DependencyObject root, OwnedLightThemePalette palette)
    {
        var stack = new Stack<(DependencyObject Node, bool ProtectedVisual)>();
        var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        stack.Push((root, false));

        while (stack.Count > 0)
        {
            var (node, parentProtected) = stack.Pop();
            // Add returns false for a node already seen, so each node is themed once.
            if (!seen.Add(node))
                continue;

            // Protection is inherited: once an ancestor starts a dark surface, every descendant
            // keeps light text.
            bool protectedVisual = parentProtected || StartsProtectedVisualSurface(node);
            ApplyLightThemeToElement(node, palette, protectedVisual);

            // A preview root is themed itself, but its children are never pushed, so drawn content
            // underneath is left alone.
            if (IsPreviewSurfaceRoot(node))
                continue;

            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                stack.Push((child, protectedVisual));

            // A popup's content sits in its own visual tree, so the Child is pushed explicitly.
            if (node is Popup { Child: { } popupChild })
                stack.Push((popupChild, protectedVisual));

            // VisualTreeHelper throws InvalidOperationException for nodes that are not Visual or
            // Visual3D, such as logical-only text elements. Those nodes are still themed; only
            // their visual children are skipped.
            try
            {
                int childCount = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < childCount; i++)
                    stack.Push((VisualTreeHelper.GetChild(node, i), protectedVisual));
            }
            catch (InvalidOperationException)
            {
                // Alcuni elementi della shell non supportano l'ispezione visuale.
            }
        }
    }

    /// <summary>
    /// Branches are tested in order, and most return on the first match. CheckBox and RadioButton
    /// must come before ButtonBase because they derive from it. The specific controls must come
    /// before the generic Control branch.
    /// </summary>
    private void ApplyLightThemeToElement(DependencyObject element, OwnedLightThemePalette palette, bool protectedVisual)
    {
        if (element is TextBoxBase textBox)
        {
            textBox.Background = palette.InputBackground;
            textBox.Foreground = palette.InputForeground;
            textBox.BorderBrush = palette.InputBorder;
            textBox.CaretBrush = palette.InputForeground;
            textBox.SelectionBrush = palette.SelectedBackground;
            return;
        }

        if (element is PasswordBox passwordBox)
        {
            passwordBox.Background = palette.InputBackground;
            passwordBox.Foreground = palette.InputForeground;
            passwordBox.BorderBrush = palette.InputBorder;
            passwordBox.CaretBrush = palette.InputForeground;
            return;
        }

        if (element is ComboBox combo)
        {
            ThemeLightComboBox(combo, palette);
            return;
        }

        if (element is ComboBoxItem comboItem)
        {
            ThemeLightComboBoxItem(comboItem, palette);
            return;
        }

        if (element is TabItem tabItem)
        {
            ThemeLightTabItem(tabItem, palette);
            return;
        }

        if (element is CheckBox checkBox)
        {
            // On a protected surface the label is forced to white. Elsewhere the existing color is
            // mapped to its light-theme counterpart.
            checkBox.Foreground = protectedVisual
                ? Brushes.White
                : MapLightForeground(checkBox.Foreground, palette.PrimaryText, palette.SecondaryText);
            return;
        }

        if (element is RadioButton radioButton)
        {
            radioButton.Foreground = protectedVisual
                ? Brushes.White
                : MapLightForeground(radioButton.Foreground, palette.PrimaryText, palette.SecondaryText);
            return;
        }

        if (element is ButtonBase button)
        {
            // ThemeLightButton receives the palette brushes directly, so it stays independent of
            // the palette type.
            ThemeLightButton(button, palette.ButtonBackground, palette.ButtonBorder, palette.PrimaryText);
            return;
        }

        if (element is DataGrid grid)
        {
            grid.Background = palette.PanelBackground;
            grid.Foreground = palette.PrimaryText;
            grid.BorderBrush = palette.AppBorder;
            grid.RowBackground = palette.PanelBackground;
            grid.AlternatingRowBackground = palette.SoftPanelBackground;
            return;
        }

        if (element is ListBox listBox)
        {
            listBox.Background = palette.PanelBackground;
            listBox.Foreground = palette.PrimaryText;
            listBox.BorderBrush = palette.AppBorder;
            return;
        }

        if (element is ListView listView)
        {
            listView.Background = palette.PanelBackground;
            listView.Foreground = palette.PrimaryText;
            listView.BorderBrush = palette.AppBorder;
            return;
        }

        if (element is Menu menu)
        {
            menu.Background = palette.MenuBackground;
            menu.Foreground = palette.MenuForeground;
            return;
        }

        if (element is MenuItem menuItem)
        {
            menuItem.Foreground = palette.MenuForeground;
            // Only a neutral dark background is replaced, so a deliberately colored menu item
            // keeps its color.
            if (IsNeutralDarkBrush(menuItem.Background))
                menuItem.Background = palette.MenuPopupBackground;
            return;
        }

        if (element is Control control)
        {
            // On protected surfaces the background stays dark. The border is still replaced when
            // it is neutral dark.
            if (!protectedVisual && IsNeutralDarkBrush(control.Background))
                control.Background = palette.SoftPanelBackground;
            if (IsNeutralDarkBrush(control.BorderBrush))
                control.BorderBrush = palette.AppBorder;
            control.Foreground = protectedVisual
                ? Brushes.White
                : MapLightForeground(control.Foreground, palette.PrimaryText, palette.SecondaryText);
        }

        if (element is Border border)
        {
            // A border keeps its dark fill when its direct child is a preview surface. Otherwise
            // near-black becomes the panel color and lighter grays become the soft panel color.
            // Example: RGB(90,90,90) has luminance about 0.10, which is neutral dark but not below
            // 0.08, so it gets SoftPanelBackground.
            if (!ContainsPreviewSurface(border.Child) && IsNeutralDarkBrush(border.Background))
                border.Background = IsVeryDarkBrush(border.Background) ? palette.PanelBackground : palette.SoftPanelBackground;
            if (IsNeutralDarkBrush(border.BorderBrush))
                border.BorderBrush = palette.AppBorder;
        }
        else if (element is Panel panel && panel is not Canvas && !protectedVisual && IsNeutralDarkBrush(panel.Background))
        {
            // Canvas is excluded because its background is part of the drawing surface.
            panel.Background = IsVeryDarkBrush(panel.Background) ? palette.PanelBackground : palette.SoftPanelBackground;
        }

        // Text inside a protected surface is only brightened when too dark. Elsewhere it goes
        // through the accent and gray mapping.
        if (element is TextBlock textBlock)
            textBlock.Foreground = protectedVisual
                ? EnsureReadableOnDark(textBlock.Foreground)
                : MapLightForeground(textBlock.Foreground, palette.PrimaryText, palette.SecondaryText);
        else if (element is TextElement textElement)
            textElement.Foreground = protectedVisual
                ? EnsureReadableOnDark(textElement.Foreground)
                : MapLightForeground(textElement.Foreground, palette.PrimaryText, palette.SecondaryText);
    }

    /// <summary>
    /// Brushes and SystemColors overrides are reapplied on every call. The drop-down hook is
    /// attached only once, guarded by LightComboHookedProperty.
    /// </summary>
    private void ThemeLightComboBox(ComboBox combo, OwnedLightThemePalette palette)
    {
        combo.Background = palette.InputBackground;
        combo.Foreground = palette.InputForeground;
        combo.BorderBrush = palette.InputBorder;
        combo.Resources[SystemColors.WindowBrushKey] = palette.InputBackground;
        combo.Resources[SystemColors.ControlBrushKey] = palette.InputBackground;
        combo.Resources[SystemColors.ControlTextBrushKey] = palette.InputForeground;
        combo.Resources[SystemColors.HighlightBrushKey] = palette.SelectedBackground;
        combo.Resources[SystemColors.HighlightTextBrushKey] = palette.InputForeground;

        if ((bool)combo.GetValue(LightComboHookedProperty!))
            return;
        combo.SetValue(LightComboHookedProperty!, true);

        // Item containers exist only once the drop-down opens. The work is therefore queued at
        // Loaded priority, after generation. ContainerFromItem gives null for items without a
        // container, and those are skipped.
        combo.DropDownOpened += (_, _) => combo.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            foreach (var item in combo.Items)
            {
                if (combo.ItemContainerGenerator.ContainerFromItem(item) is ComboBoxItem comboItem)
                    ThemeLightComboBoxItem(comboItem, palette);
            }

            // ApplyTemplate makes sure the template parts exist before PART_Popup is looked up by
            // name.
            combo.ApplyTemplate();
            if (combo.Template.FindName("PART_Popup", combo) is Popup popup && popup.Child is not null)
                ApplyLightThemeVisualTree(popup.Child, palette);
        });
    }

    /// <summary>
    /// Sets the current colors, then attaches handlers once, guarded by
    /// LightComboItemHookedProperty. The handlers capture the palette passed on that first call.
    /// </summary>
    private static void ThemeLightComboBoxItem(ComboBoxItem item, OwnedLightThemePalette palette)
    {
        item.Foreground = palette.InputForeground;
        item.Background = item.IsSelected ? palette.SelectedBackground : palette.InputBackground;

        if ((bool)item.GetValue(LightComboItemHookedProperty!))
            return;
        item.SetValue(LightComboItemHookedProperty!, true);

        item.Selected += (_, _) => item.Background = palette.SelectedBackground;
        item.Unselected += (_, _) => item.Background = palette.InputBackground;
        // Hover uses the menu hover color unless the item is selected. MouseLeave restores the
        // selected or input color, so hover never hides the selection.
        item.MouseEnter += (_, _) => item.Background = item.IsSelected ? palette.SelectedBackground : palette.MenuHoverBackground;
        item.MouseLeave += (_, _) => item.Background = item.IsSelected ? palette.SelectedBackground : palette.InputBackground;
    }

    /// <summary>
    /// A selected tab uses the tool selection color and the others use the button face. The routed
    /// Selected and Unselected handlers, attached once, keep this in step as the selection changes.
    /// </summary>
    private static void ThemeLightTabItem(TabItem item, OwnedLightThemePalette palette)
    {
        item.Background = item.IsSelected ? palette.SelectedToolBackground : palette.ButtonBackground;
        item.BorderBrush = palette.ButtonBorder;
        item.Foreground = palette.PrimaryText;

        if ((bool)item.GetValue(LightTabItemHookedProperty!))
            return;
        item.SetValue(LightTabItemHookedProperty!, true);

        item.AddHandler(Selector.SelectedEvent, new RoutedEventHandler((_, _) => item.Background = palette.SelectedToolBackground));
        item.AddHandler(Selector.UnselectedEvent, new RoutedEventHandler((_, _) => item.Background = palette.ButtonBackground));
    }

    /// <summary>
    /// A button with no background, with the static Brushes.Transparent instance (compared by
    /// reference), or with a neutral dark background gets the full palette look. A colored button
    /// keeps its background and only gets a foreground that contrasts with it.
    /// </summary>
    private static void ThemeLightButton(ButtonBase button, Brush background, Brush border, Brush foreground)
    {
        if (button.Background is null
            || button.Background == Brushes.Transparent
            || IsNeutralDarkBrush(button.Background))
        {
            button.Background = background;
            button.BorderBrush = border;
            button.Foreground = foreground;
            return;
        }

        if (button.Background is SolidColorBrush solid)
        {
            // The threshold is 0.52. Example: pure blue (0,0,255) has luminance 0.072, so its text
            // turns white. RGB(255,200,0) is about 0.63, so it keeps the dark primary text.
            button.Foreground = RelativeLuminance(solid.Color) < 0.52 ? Brushes.White : foreground;
        }
        else
        {
            button.Foreground = foreground;
        }

        if (IsNeutralDarkBrush(button.BorderBrush))
            button.BorderBrush = border;
    }

    /// <summary>
    /// TryFindResource searches this element, its ancestors and the application resources. A
    /// missing key, or a resource that is not a Brush, yields a new solid brush with the fallback
    /// color.
    /// </summary>
    private Brush OwnedThemeBrush(string key, Color fallback)
        => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    /// <summary>
    /// A non-solid brush is returned unchanged, and null becomes primary. A fully transparent color
    /// is kept. The accent ranges are then tested in order and the first match wins. Example:
    /// (255,140,0) hits the first range and becomes (122,75,0). (220,60,60) fails the first range
    /// on green and becomes (151,42,53).
    /// </summary>
    private static Brush MapLightForeground(Brush? source, Brush primary, Brush secondary)
    {
        if (source is not SolidColorBrush brush)
            return source ?? primary;

        var c = brush.Color;
        if (c.A == 0)
            return source;

        // Preserva il significato degli accenti prima di decolorarli: blu online,
        // arancio custodia, verde successo e rosso errore restano riconoscibili.
        if (c.R >= 190 && c.G >= 135 && c.B <= 165)
            return new SolidColorBrush(Color.FromRgb(122, 75, 0));
        if (c.R >= 185 && c.G <= 145 && c.B <= 165)
            return new SolidColorBrush(Color.FromRgb(151, 42, 53));
        if (c.B >= 175 && c.R <= 175 && c.B > c.R)
            return new SolidColorBrush(Color.FromRgb(11, 91, 145));
        if (c.G >= 155 && c.R <= 175 && c.B <= 180 && c.G > c.R)
            return new SolidColorBrush(Color.FromRgb(22, 106, 57));

        // Light low-saturation grays, which are meant for a dark background, are turned dark.
        // Example: white has max 255 and spread 0, so it becomes primary. (160,160,160) passes no
        // accent test because G is not greater than R, has max 160, and so becomes secondary. Dark
        // or saturated colors are already readable on light and stay as they are.
        int max = Math.Max(c.R, Math.Max(c.G, c.B));
        int min = Math.Min(c.R, Math.Min(c.G, c.B));
        int spread = max - min;
        if (max >= 145 && spread <= 72)
            return max >= 215 ? primary : secondary;

        return source;
    }

    /// <summary>
    /// A solid color below 0.46 luminance becomes white. Null also becomes white. Non-solid and
    /// already light brushes are returned unchanged.
    /// </summary>
    private static Brush EnsureReadableOnDark(Brush? source)
    {
        if (source is SolidColorBrush brush && RelativeLuminance(brush.Color) < 0.46)
            return Brushes.White;
        return source ?? Brushes.White;
    }

    /// <summary>
    /// A neutral dark color is opaque enough (only alpha 0 is excluded), has no channel above 120
    /// and has a channel spread of at most 38, with luminance below 0.28. Example: (30,30,30)
    /// qualifies. (100,20,20) fails because its spread is 80.
    /// </summary>
    private static bool IsNeutralDarkBrush(Brush? brush)
    {
        if (brush is not SolidColorBrush solid || solid.Color.A == 0)
            return false;
        var c = solid.Color;
        int max = Math.Max(c.R, Math.Max(c.G, c.B));
        int min = Math.Min(c.R, Math.Min(c.G, c.B));
        return max <= 120 && (max - min) <= 38 && RelativeLuminance(c) < 0.28;
    }

    /// <summary>
    /// Alpha is not considered, only the RGB luminance.
    /// </summary>
    private static bool IsVeryDarkBrush(Brush? brush)
        => brush is SolidColorBrush solid && RelativeLuminance(solid.Color) < 0.08;

    /// <summary>
    /// Only the direct child is inspected, not deeper descendants. Type names are matched as
    /// case-insensitive substrings, so SKElement and any type whose name contains Viewport count.
    /// </summary>
    private static bool ContainsPreviewSurface(DependencyObject? child)
    {
        if (child is null)
            return false;
        if (child is Canvas or Image or Viewport3D)
            return true;
        var typeName = child.GetType().Name;
        return typeName.Contains("SKElement", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Viewport", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same tests as ContainsPreviewSurface, plus any FrameworkElement whose Name contains
    /// "Preview". An unnamed element has an empty Name and does not match.
    /// </summary>
    private static bool IsPreviewSurfaceRoot(DependencyObject element)
    {
        if (element is Canvas or Image or Viewport3D)
            return true;
        var typeName = element.GetType().Name;
        if (typeName.Contains("SKElement", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Viewport", StringComparison.OrdinalIgnoreCase))
            return true;
        return element is FrameworkElement fe && fe.Name.Contains("Preview", StringComparison.OrdinalIgnoreCase);
    }

    private static bool StartsProtectedVisualSurface(DependencyObject element)
    {
        if (element is Canvas or Image or Viewport3D)
            return true;
        if (element is FrameworkElement fe)
        {
            var typeName = element.GetType().Name;
            if (typeName.Contains("SKElement", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Viewport", StringComparison.OrdinalIgnoreCase)
                || fe.Name.Contains("Preview", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A dark but colored background also starts protection. Example: (0,60,140) has a max of
        // 140, which is above 120, so it is not neutral. Its luminance is about 0.05, below 0.45,
        // so its subtree keeps light text. Neutral dark backgrounds are excluded because they get
        // lightened instead.
        Brush? ownBackground = element switch
        {
            Border border => border.Background,
            Panel panel => panel.Background,
            Control control => control.Background,
            _ => null
        };
        return ownBackground is SolidColorBrush solid
            && !IsNeutralDarkBrush(ownBackground)
            && RelativeLuminance(solid.Color) < 0.45;
    }

    /// <summary>
    /// Each sRGB channel is linearized, then weighted; the weights sum to 1, so the result runs
    /// from 0 for black to 1 for white. Example: gray 128 gives about 0.216.
    /// </summary>
    private static double RelativeLuminance(Color color)
    {
        static double Channel(byte v)
        {
            double x = v / 255.0;
            return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }
    #endregion

    private async void VersionBadge_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the click from reaching the workspace underneath.
        e.Handled = true;
        string version = GetCurrentProductVersion();
        Mouse.OverrideCursor = Cursors.Wait;
        PatchNotesWindow? window = null;
        try
        {
            // La storia viene letta all’apertura della finestra, non all’avvio
            // dell’app: un ritardo di rete non deve rallentare il workspace.
            ReleaseHistoryDocument releaseHistory = await LoadReleaseHistoryAsync(version);
            // The wait cursor is cleared before the modal dialog so it is not shown over the
            // dialog. The finally block clears it again if loading throws.
            Mouse.OverrideCursor = null;
            // The dialog is told whether the light theme is active so it can match the window.
            window = new PatchNotesWindow(releaseHistory, version, _uiPreferences.Theme == ThemeMode.Light)
            {
                Owner = this
            };
            window.ShowDialog();
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
    #region Preferenze prestazioni e layout compact

    /// <summary>
    /// Only 20, 30 or 60 are accepted. Any other stored value, including an unexpected one, yields
    /// 0.
    /// </summary>
    private int GetWorkspaceFrameRateLimit()
    {
        return _uiPreferences.WorkspaceFrameRateLimit is 20 or 30 or 60
            ? _uiPreferences.WorkspaceFrameRateLimit
            : 0;
    }

    private WorkspaceRasterPreviewQuality GetWorkspaceRasterPreviewQuality()
    {
        return _uiPreferences.RasterPreviewQuality;
    }

    /// <summary>
    /// These are the modes in which the pointer continuously changes geometry or the view.
    /// </summary>
    private bool IsWorkspaceInteractionEligibleForSimplifiedRendering()
    {
        return _interactionMode is
            WorkspaceInteractionMode.Create or
            WorkspaceInteractionMode.NodeDrag or
            WorkspaceInteractionMode.Drag or
            WorkspaceInteractionMode.Resize or
            WorkspaceInteractionMode.SelectionBox or
            WorkspaceInteractionMode.Pan;
    }

    private void UpdateWorkspaceInteractionPerformanceMode()
    {
        // With no overlay there is nothing to switch, so the call is a no-op.
        if (WorkspaceGridOverlay is null)
            return;

        // Se l'opzione non è attiva forziamo sempre il rendering pieno.
        bool simplifiedRendering =
            _uiPreferences.SimplifyCanvasDuringInteraction &&
            IsWorkspaceInteractionEligibleForSimplifiedRendering();
        // When the flag is unchanged the method returns without invalidating, so repeated calls in
        // the same state cost no redraw.
        if (WorkspaceGridOverlay.SimplifiedRendering == simplifiedRendering)
            return;

        WorkspaceGridOverlay.SimplifiedRendering = simplifiedRendering;
        WorkspaceGridOverlay.InvalidateVisual();
    }

    private void ApplyPerformanceRuntimePreferences()
    {
        // La modalita grafica e' una variabile di processo di WPF. Il toggle nelle
        // Impostazioni gli assegna subito il valore prescelto dall'utente.
        RenderOptions.ProcessRenderMode = _uiPreferences.GraphicsCompatibilityMode
            ? System.Windows.Interop.RenderMode.SoftwareOnly
            : System.Windows.Interop.RenderMode.Default;

        if (WorkspaceGridOverlay is not null)
        {
            WorkspaceGridOverlay.RasterPreviewQuality = GetWorkspaceRasterPreviewQuality();
            UpdateWorkspaceInteractionPerformanceMode();
            // This invalidation is unconditional because the raster quality may have changed even
            // when UpdateWorkspaceInteractionPerformanceMode found the flag unchanged and returned
            // early.
            WorkspaceGridOverlay.InvalidateVisual();
        }

        ApplyCompactInterfacePreference();
    }
    /// <summary>
    /// Layout compatto
    /// Questo è un livello di presentazione indipendente dalle geometrie: aggiorna
    /// dock, toolbar superiore e margini della sidebar destra.
    /// </summary>
    private void ApplyCompactInterfacePreference()
    {
        // Dock visibility is applied first, then the dock hosts are sized and the toolbar is
        // updated. The right sidebar layout is recomputed last, so it sees the margin just set.
        ApplyCompactDockVisibility();
        UpdateUiDockHostSizes();
        ApplyTopToolbarPreferencesToUi();

        if (RightSidebarRootStackPanel is not null)
        {
            // Compact mode uses margins of 6/5 instead of 10/8.
            RightSidebarRootStackPanel.Margin = _uiPreferences.CompactInterfaceMode
                ? new Thickness(6, 5, 6, 5)
                : new Thickness(10, 8, 10, 8);
        }

        UpdateRightSidebarLayout();
    }
    #endregion

    private void ResetUiLayoutFromSettings()
    {
        // Il reset e' locale e immediato.
        _uiDockLayoutState = MainWindow.UiDockLayoutState.CreateDefault();
        ApplyUiDockLayoutState();
        ApplyCompactInterfacePreference();
        SaveUiDockLayoutState();
        UpdateStatus("Layout UI ripristinato.");
    }
}
