using OpenCvSharp;

namespace Mitania.Tests;

// Calibration and frame capture through the camera part's own engine and frame source.
public class CameraTests
{
    // Draws a 4x4 ArUco marker (6x6 cells with its border) from the engine's own cell table.
    private static void DrawMarker(Mat image, int id, Func<double, double, Point2d> map, double left, double top, double side)
    {
        var cells = CameraCalibrationEngine.BuildArucoMarkerCells(id);
        var cell = side / 6;
        for (var row = 0; row < 6; row++)
        {
            for (var column = 0; column < 6; column++)
            {
                if (!cells[row, column])
                {
                    continue;
                }

                var x = left + column * cell;
                var y = top + row * cell;
                var corners = new[] { map(x, y), map(x + cell, y), map(x + cell, y + cell), map(x, y + cell) }
                    .Select(p => new Point((int)Math.Round(p.X), (int)Math.Round(p.Y)));
                image.FillConvexPoly(corners, Scalar.Black, LineTypes.Link8);
            }
        }
    }

    [OpenCvFact]
    public void LensCalibrationFromArucoBoardViewsFindsTheCameraUnderTheWarningThreshold()
    {
        // The 5 x 4 lens board in board units (side 1, gap 0.35), seen by a pinhole camera from
        // several poses.
        var size = new Size(1280, 960);
        const double focal = 1100;
        var samples = new List<CharucoLensSample>();
        var poses = new[] { (0.0, 0.0), (0.35, 0.0), (-0.35, 0.0), (0.0, 0.35), (0.0, -0.35), (0.25, 0.25), (-0.25, 0.3), (0.3, -0.25) };
        foreach (var (rx, ry) in poses)
        {
            Cv2.Rodrigues(new[] { rx, ry, 0.1 }, out var r, out _);
            Point2d Project(double x, double y)
            {
                // Board centred on the optical axis, 9 board units away.
                var (bx, by) = (x - 3.2, y - 2.525);
                var cx = r[0, 0] * bx + r[0, 1] * by;
                var cy = r[1, 0] * bx + r[1, 1] * by;
                var cz = r[2, 0] * bx + r[2, 1] * by + 9;
                return new Point2d(focal * cx / cz + size.Width / 2.0, focal * cy / cz + size.Height / 2.0);
            }

            using var view = new Mat(size, MatType.CV_8UC3, Scalar.White);
            for (var id = 0; id < 20; id++)
            {
                DrawMarker(view, id, Project, id % 5 * 1.35, id / 5 * 1.35, 1);
            }

            Assert.True(CameraCalibrationEngine.TryDetectLensAruco(view, out var corners, out var ids, out _));
            Assert.Equal(Enumerable.Range(0, 20), ids);
            samples.Add(new CharucoLensSample { Corners = corners, Ids = ids });
        }

        var result = CameraCalibrationEngine.CalibrateLensAruco(samples, size);

        Assert.InRange(result.RmsErrorPixels, 0, 1.5);
        Assert.InRange(result.CameraMatrix[0, 0], focal * 0.95, focal * 1.05);
        Assert.InRange(result.CameraMatrix[0, 2], size.Width / 2.0 - 40, size.Width / 2.0 + 40);
        Assert.Throws<InvalidOperationException>(() => CameraCalibrationEngine.CalibrateLensAruco(samples.Take(5).ToList(), size));
    }

    [OpenCvFact]
    public void GuidedArucoAlignmentMapsTheEngravedMarkersBackToTheWorkspace()
    {
        // The four guided markers as the engraver places them on a 400 x 300 mm bed, photographed
        // at 3 px/mm, rotated by 6 degrees and shifted by (90, 70) px.
        const double width = 400, height = 300, angle = 6 * Math.PI / 180;
        Point2d ToImage(double x, double y) => new(
            90 + 3 * (x * Math.Cos(angle) - y * Math.Sin(angle)),
            70 + 3 * (x * Math.Sin(angle) + y * Math.Cos(angle)));
        using var photo = new Mat(1100, 1400, MatType.CV_8UC3, Scalar.White);
        var targets = CameraCalibrationEngine.BuildGuidedArucoTargets(width, height);
        foreach (var (id, target, side) in targets)
        {
            DrawMarker(photo, id, ToImage, target.X - side / 2, target.Y - side / 2, side);
        }

        var result = CameraCalibrationEngine.CalibrateGuidedAruco(photo, new Rect2d(), width, height);

        Assert.InRange(result.MaxErrorMm, 0, 1.0);
        var corner = CameraCalibrationEngine.ProjectWorkspacePointToImage(new Point2d(width, height), result.HomographyToWorkspaceMm);
        var expected = ToImage(width, height);
        Assert.InRange(corner.X, expected.X - 3, expected.X + 3);
        Assert.InRange(corner.Y, expected.Y - 3, expected.Y + 3);

        // A photo with a marker missing is refused, not calibrated from three points.
        using var partial = new Mat(1100, 1400, MatType.CV_8UC3, Scalar.White);
        foreach (var (id, target, side) in targets.Skip(1))
        {
            DrawMarker(partial, id, ToImage, target.X - side / 2, target.Y - side / 2, side);
        }

        Assert.Throws<InvalidOperationException>(() => CameraCalibrationEngine.CalibrateGuidedAruco(partial, new Rect2d(), width, height));
    }

    [OpenCvFact]
    public async Task FrameSourceOverAVideoFileDeliversFrames()
    {
        var video = Path.Combine(Path.GetTempPath(), $"mitania-camera-{Guid.NewGuid():N}.avi");
        try
        {
            using (var writer = new VideoWriter(video, FourCC.MJPG, 15, new Size(320, 240)))
            {
                Assert.True(writer.IsOpened());
                for (var i = 0; i < 90; i++)
                {
                    using var frame = new Mat(240, 320, MatType.CV_8UC3, new Scalar(i * 2, 100, 200));
                    writer.Write(frame);
                }
            }

            using var source = new CameraFrameSource();
            await source.StartAsync(new CameraProfileConfiguration { SourceKind = "network", NetworkStreamUrl = video });

            Mat latest = new();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!source.TryGetLatestFrame(out latest, out _) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }

            using (latest)
            {
                Assert.False(latest.Empty());
                Assert.Equal(320, latest.Width);
                Assert.Equal(240, latest.Height);
            }

            // At the end of the file the capture loop gives up and says so. Stop comes after the
            // loop has ended: releasing a capture while its loop is still reading it is not safe.
            while (source.IsRunning && DateTime.UtcNow < deadline.AddSeconds(10))
            {
                await Task.Delay(50);
            }

            Assert.False(source.IsRunning);
            Assert.NotEmpty(source.LastError);
        }
        finally
        {
            File.Delete(video);
        }
    }
}
