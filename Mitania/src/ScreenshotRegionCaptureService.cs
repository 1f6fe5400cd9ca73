using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Drawing = System.Drawing;

namespace Mitania;

/// <summary>
/// Screenshots for bug reports. The report window steps aside (minimised) so the user can open
/// what to show; F8 then captures the region of the program window that is active, Escape
/// cancels. The capture is a PNG in the temporary folder, which the caller deletes.
/// </summary>
internal static class ScreenshotRegionCaptureService
{
    public static async Task<string?> CaptureScreenToTemporaryPngAsync(Window owner)
    {
        var previousState = owner.WindowState;
        owner.WindowState = WindowState.Minimized;
        try
        {
            if (await WaitForKeyAsync(Key.F8, Key.Escape) != Key.F8)
                return null;

            using var bitmap = CopyFromScreen(GetActiveWindowRegion());
            var path = Path.Combine(Path.GetTempPath(), $"vectorforge_screenshot_{Guid.NewGuid():N}.png");
            bitmap.Save(path, Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        finally
        {
            owner.WindowState = previousState;
            owner.Activate();
        }
    }

    /// <summary>
    /// Completes with the first of the keys pressed in any window of the application; that key
    /// press is cancelled, so it does nothing else. A cancelled token stops the wait.
    /// </summary>
    internal static Task<Key> WaitForKeyAsync(params Key[] keys) => WaitForKeyAsync(CancellationToken.None, keys);

    internal static Task<Key> WaitForKeyAsync(CancellationToken cancellationToken, params Key[] keys)
    {
        var completion = new TaskCompletionSource<Key>();
        void OnInput(object sender, PreProcessInputEventArgs e)
        {
            if (e.StagingItem.Input is not KeyEventArgs args || args.RoutedEvent != Keyboard.PreviewKeyDownEvent || !keys.Contains(args.Key))
                return;
            e.Cancel();
            InputManager.Current.PreProcessInput -= OnInput;
            completion.TrySetResult(args.Key);
        }

        InputManager.Current.PreProcessInput += OnInput;
        // The registration runs on the thread that cancels; the key handler belongs to the UI
        // thread, so it is removed there.
        cancellationToken.Register(() => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            InputManager.Current.PreProcessInput -= OnInput;
            completion.TrySetCanceled(cancellationToken);
        }));
        return completion.Task;
    }

    /// <summary>
    /// The client area of the active window (or of the main window when none is active), in
    /// screen pixels.
    /// </summary>
    internal static Drawing.Rectangle GetActiveWindowRegion()
    {
        var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive)
            ?? Application.Current.MainWindow;
        var dpi = VisualTreeHelper.GetDpi(window);
        var topLeft = window.PointToScreen(new Point(0, 0));
        return new Drawing.Rectangle(
            (int)Math.Round(topLeft.X),
            (int)Math.Round(topLeft.Y),
            Math.Max(1, (int)Math.Round(window.ActualWidth * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Round(window.ActualHeight * dpi.DpiScaleY)));
    }

    internal static Drawing.Bitmap CopyFromScreen(Drawing.Rectangle region)
    {
        var bitmap = new Drawing.Bitmap(region.Width, region.Height, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Drawing.Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(region.Location, Drawing.Point.Empty, region.Size);
        return bitmap;
    }
}
