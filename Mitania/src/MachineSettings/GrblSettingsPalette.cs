/*
 * Holds the named brushes the GRBL settings dialogs paint with, and builds a full set for either a
 * dark or a light theme. Create assigns all fifteen brushes in both branches. The named-colour
 * defaults therefore only matter when a palette is built directly with an initializer that leaves
 * some properties out. Because every property is init-only, a palette cannot change after
 * construction. This lets the button factory capture one in its event handlers without the colours
 * shifting underneath it.
 */
using System.Windows.Media;

namespace Mitania.MachineSettings;

internal sealed class GrblSettingsPalette
{
    public Brush WindowBackground { get; init; } = Brushes.White;

    public Brush PanelBackground { get; init; } = Brushes.White;

    public Brush PanelInnerBackground { get; init; } = Brushes.WhiteSmoke;

    public Brush InputBackground { get; init; } = Brushes.White;

    public Brush PrimaryText { get; init; } = Brushes.Black;

    public Brush SecondaryText { get; init; } = Brushes.DimGray;

    public Brush Border { get; init; } = Brushes.Gray;

    public Brush Accent { get; init; } = Brushes.DodgerBlue;

    public Brush AccentSoft { get; init; } = Brushes.LightBlue;

    public Brush Success { get; init; } = Brushes.SeaGreen;

    public Brush Warning { get; init; } = Brushes.DarkOrange;

    public Brush Danger { get; init; } = Brushes.IndianRed;

    public Brush ButtonBackground { get; init; } = Brushes.Gainsboro;

    public Brush ButtonHover { get; init; } = Brushes.LightGray;

    public Brush DisabledText { get; init; } = Brushes.Gray;

    /// <summary>
    /// A false value yields the dark set. Both branches list the same properties in the same order,
    /// so adding a brush means adding it to each branch.
    /// </summary>
    public static GrblSettingsPalette Create(bool lightTheme)
    {
        if (!lightTheme)
        {
            return new GrblSettingsPalette
            {
                WindowBackground = Brush("#FF11151B"),
                PanelBackground = Brush("#FF1A2028"),
                PanelInnerBackground = Brush("#FF12171E"),
                InputBackground = Brush("#FF0D1117"),
                PrimaryText = Brush("#FFF0F5FB"),
                SecondaryText = Brush("#FFAAB7C7"),
                Border = Brush("#FF384454"),
                Accent = Brush("#FF44B8FF"),
                AccentSoft = Brush("#FF17344A"),
                Success = Brush("#FF55D59B"),
                Warning = Brush("#FFFFB44D"),
                Danger = Brush("#FFFF6E7B"),
                ButtonBackground = Brush("#FF252D38"),
                ButtonHover = Brush("#FF303B49"),
                DisabledText = Brush("#FF748294"),
            };
        }

        return new GrblSettingsPalette
        {
            WindowBackground = Brush("#FFF4F7FA"),
            PanelBackground = Brush("#FFFFFFFF"),
            PanelInnerBackground = Brush("#FFF0F4F8"),
            InputBackground = Brush("#FFFFFFFF"),
            PrimaryText = Brush("#FF1B222C"),
            SecondaryText = Brush("#FF526275"),
            Border = Brush("#FFC1CDDA"),
            Accent = Brush("#FF087CC1"),
            AccentSoft = Brush("#FFD9ECF8"),
            Success = Brush("#FF16835B"),
            Warning = Brush("#FFB66B00"),
            Danger = Brush("#FFB43E48"),
            ButtonBackground = Brush("#FFE3EAF1"),
            ButtonHover = Brush("#FFD7E2EC"),
            DisabledText = Brush("#FF8997A7"),
        };
    }

    /// <summary>
    /// Parses an #AARRGGBB string through WPF's ColorConverter into a new SolidColorBrush. Every
    /// call here uses FF alpha, so all palette colours are fully opaque.
    /// </summary>
    private static SolidColorBrush Brush(string value)
        => new((Color)ColorConverter.ConvertFromString(value));
}
