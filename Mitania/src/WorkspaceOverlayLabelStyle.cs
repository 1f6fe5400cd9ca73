namespace Mitania;

/// <summary>
/// Tokens puntuales de contraste del workspace.
/// </summary>
internal static class WorkspaceOverlayLabelStyle
{
    /// <summary>
    /// Colour channels are 0–255 bytes; an alpha of 185 leaves the label background partly
    /// transparent.
    /// </summary>
    internal const byte BackgroundAlpha = 185;
    internal const byte BackgroundRed = 17;
    internal const byte BackgroundGreen = 22;
    internal const byte BackgroundBlue = 28;

    internal const byte BorderAlpha = 155;
    internal const byte BorderRed = 90;
    internal const byte BorderGreen = 180;
    internal const byte BorderBlue = 255;

    internal const string FontFamilyName = "Segoe UI";
    internal const double FontSize = 11.5;
    /// <summary>
    /// Minimum values set the lower bound when a label has to shrink, for example the font goes
    /// from 11.5 down to no less than 10.5.
    /// </summary>
    internal const double MinimumFontSize = 10.5;
    internal const double LineHeight = 13.5;
    internal const double MinimumLineHeight = 12;
    internal const double HorizontalTextMargin = 4;
    internal const double VerticalTextMargin = 1.5;
    internal const double BorderThickness = 0.75;
    internal const double MinimumBorderThickness = 0.55;
    internal const double CornerRadius = 3.5;

    /// <summary>
    /// Below 68 by 23 there is too little room to place a normal label; prominent labels need 98 by
    /// 30.
    /// </summary>
    internal const double MinimumPlacementWidth = 68;
    internal const double MinimumPlacementHeight = 23;
    internal const double AnchorOffset = 7;

    internal const double ProminentFontSize = 13.5;
    internal const double ProminentLineHeight = 16;
    internal const double ProminentHorizontalTextMargin = 6;
    internal const double ProminentVerticalTextMargin = 3;
    internal const double ProminentBorderThickness = 0.9;
    internal const double ProminentCornerRadius = 4.5;
    internal const double ProminentMinimumPlacementWidth = 98;
    internal const double ProminentMinimumPlacementHeight = 30;
    /// <summary>
    /// Space kept clear for the dynamic input box, 360 wide by 50 high, so labels do not cover it.
    /// </summary>
    internal const double DynamicInputReservedWidth = 360;
    internal const double DynamicInputReservedHeight = 50;
}
