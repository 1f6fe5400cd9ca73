using System.Windows;

namespace Mitania;

/// <summary>
/// Keeps a window inside the screen's work area: the maximum size is the work area less the margin
/// on each side, and the minimum and current sizes are lowered to fit it. A size that already fits
/// is left as the XAML or the caller gave it.
/// </summary>
internal static class ResponsiveWindowSizing
{
    public static void Attach(Window window, double minWidth, double minHeight, double margin)
        => Apply(window, minWidth, minHeight, double.PositiveInfinity, double.PositiveInfinity, margin);

    public static void AttachDialogBounds(
        Window window,
        double minWidth,
        double minHeight,
        double maxWidth,
        double maxHeight,
        double margin = 24)
        => Apply(window, minWidth, minHeight, maxWidth, maxHeight, margin);

    private static void Apply(
        Window window,
        double minWidth,
        double minHeight,
        double maxWidth,
        double maxHeight,
        double margin)
    {
        var workArea = SystemParameters.WorkArea;
        // Math.Max keeps the limits at least 1 on a tiny work area; e.g. 1366x728 with a margin of
        // 10 gives 1346x708.
        maxWidth = Math.Min(maxWidth, Math.Max(1, workArea.Width - 2 * margin));
        maxHeight = Math.Min(maxHeight, Math.Max(1, workArea.Height - 2 * margin));

        // Min limits are set first and never above the new max, which WPF would let win over
        // MaxWidth.
        window.MinWidth = Math.Min(minWidth, maxWidth);
        window.MinHeight = Math.Min(minHeight, maxHeight);
        window.MaxWidth = maxWidth;
        window.MaxHeight = maxHeight;
        // A size left to SizeToContent is not touched, so the window keeps sizing to its content.
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(Math.Max(window.Width, window.MinWidth), maxWidth);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(Math.Max(window.Height, window.MinHeight), maxHeight);
    }
}
