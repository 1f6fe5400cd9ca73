using System;
using System.Windows;

namespace Mitania;

/// <summary>
/// Keeps a dialog inside the work area of the desktop.
/// </summary>
internal static class SafeWindowLauncher
{
    /// <summary>
    /// Caps the size at the work area and moves the window so that none of it lies outside.
    /// Runs after layout (from Loaded), when the actual size is known.
    /// </summary>
    internal static void Fit(Window window)
    {
        Rect area = SystemParameters.WorkArea;
        window.MaxWidth = area.Width;
        window.MaxHeight = area.Height;
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - Math.Min(window.ActualWidth, area.Width)));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - Math.Min(window.ActualHeight, area.Height)));
    }
}
