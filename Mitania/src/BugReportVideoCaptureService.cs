using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Mitania.Licensing;
using OpenCvSharp;
using Drawing = System.Drawing;
using Rect = System.Windows.Rect;
using Size = OpenCvSharp.Size;
using Window = System.Windows.Window;

namespace Mitania;

/// <summary>
/// A finished screen recording: an MJPEG AVI in the temporary folder.
/// </summary>
internal sealed record BugReportVideoRecording(string FilePath, TimeSpan Duration, int Width, int Height, int FrameCount);

/// <summary>
/// Screen videos for bug reports. The report window steps aside (minimised); F7 starts recording
/// the active program window, F7 again stops, F9 cancels. A recording stops by itself after
/// 60 seconds. Frames are taken 5 times a second and scaled to at most 1280 pixels wide.
/// </summary>
internal static class BugReportVideoCaptureService
{
    private const double FramesPerSecond = 5;
    private const int MaximumWidthPixels = 1280;
    private static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(60);

    public static async Task<BugReportVideoRecording?> RecordAsync(Window owner)
    {
        var previousState = owner.WindowState;
        owner.WindowState = WindowState.Minimized;
        string? path = null;
        BugReportVideoRecording? recording = null;
        try
        {
            if (await ScreenshotRegionCaptureService.WaitForKeyAsync(Key.F7, Key.F9) != Key.F7)
                return null;

            var region = ScreenshotRegionCaptureService.GetActiveWindowRegion();
            path = Path.Combine(Path.GetTempPath(), $"vectorforge_video_{Guid.NewGuid():N}.avi");
            using var stop = new CancellationTokenSource(MaximumDuration);
            var keyTask = ScreenshotRegionCaptureService.WaitForKeyAsync(stop.Token, Key.F7, Key.F9);
            var writing = Task.Run(() => WriteFrames(path, region, stop.Token));
            // A key, the time limit or a failing writer ends the recording; a writer failure is
            // thrown by the await below.
            await Task.WhenAny(keyTask, writing);
            stop.Cancel();
            var written = await writing;
            if (keyTask.IsCompletedSuccessfully && keyTask.Result == Key.F9)
                return null;

            recording = written;
            return recording;
        }
        finally
        {
            // A cancelled or failed recording leaves no file behind.
            if (recording is null && path is not null)
                TryDelete(path);
            owner.WindowState = previousState;
            owner.Activate();
        }
    }

    /// <summary>
    /// Reads the recording into the attachment sent with the report; the temporary file is then
    /// deleted.
    /// </summary>
    public static BugReportVideoAttachmentItem CreateAttachment(BugReportVideoRecording recording)
    {
        var bytes = File.ReadAllBytes(recording.FilePath);
        TryDelete(recording.FilePath);
        var fileName = $"Vectorforge_video_{DateTime.Now:yyyyMMdd_HHmmss}.avi";
        return new BugReportVideoAttachmentItem
        {
            FileName = fileName,
            // Example: 2 516 582 bytes give "2.4 MB".
            SizeLabel = bytes.Length >= 1024 * 1024
                ? $"{bytes.Length / (1024.0 * 1024.0):0.0} MB"
                : $"{Math.Max(1, bytes.Length / 1024)} KB",
            DetailsLabel = $"{recording.Duration:m\\:ss} · {recording.Width}×{recording.Height} · {recording.FrameCount} frame",
            Payload = new BugReportAttachmentPayload
            {
                FileName = fileName,
                ContentType = "video/x-msvideo",
                DataBase64 = Convert.ToBase64String(bytes)
            }
        };
    }

    /// <summary>
    /// A play symbol on a dark rounded square, 48 units wide, frozen so it can be shared.
    /// </summary>
    public static ImageSource CreateVideoPreviewIcon()
    {
        var frame = new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(50, 58, 69)),
            new Pen(new SolidColorBrush(Color.FromRgb(68, 139, 194)), 2),
            new RectangleGeometry(new Rect(1, 1, 46, 46), 6, 6));
        var play = new GeometryDrawing(Brushes.White, null, Geometry.Parse("M 19,14 L 35,24 L 19,34 Z"));
        var icon = new DrawingImage(new DrawingGroup { Children = { frame, play } });
        icon.Freeze();
        return icon;
    }

    private static BugReportVideoRecording WriteFrames(string path, Drawing.Rectangle region, CancellationToken stop)
    {
        // The frame size is kept even, which the MJPEG writer expects; e.g. 1921x1001 at scale
        // 1280/1921 gives 1280x666.
        var scale = Math.Min(1.0, (double)MaximumWidthPixels / region.Width);
        var size = new Size(Math.Max(2, (int)(region.Width * scale) / 2 * 2), Math.Max(2, (int)(region.Height * scale) / 2 * 2));
        using var writer = new VideoWriter(path, FourCC.FromString("MJPG"), FramesPerSecond, size);
        if (!writer.IsOpened())
            throw new IOException(Loc.T("Non è stato possibile creare il file video."));

        var interval = TimeSpan.FromSeconds(1 / FramesPerSecond);
        var clock = Stopwatch.StartNew();
        var frames = 0;
        while (!stop.IsCancellationRequested)
        {
            using (var bitmap = ScreenshotRegionCaptureService.CopyFromScreen(region))
            {
                var data = bitmap.LockBits(new Drawing.Rectangle(Drawing.Point.Empty, bitmap.Size), Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    using var bgra = Mat.FromPixelData(bitmap.Height, bitmap.Width, MatType.CV_8UC4, data.Scan0, data.Stride);
                    using var bgr = new Mat();
                    Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
                    using var scaled = new Mat();
                    Cv2.Resize(bgr, scaled, size, 0, 0, InterpolationFlags.Area);
                    writer.Write(scaled);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }

            frames++;
            // Each frame is due at frames × interval from the start, so a slow capture does not
            // push the later ones back.
            var wait = interval * frames - clock.Elapsed;
            if (wait > TimeSpan.Zero)
                stop.WaitHandle.WaitOne(wait);
        }

        return new BugReportVideoRecording(path, clock.Elapsed, size.Width, size.Height, frames);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Temporary file: nothing to show the user.
        }
    }
}
