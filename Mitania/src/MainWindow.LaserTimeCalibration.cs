/*
 * Builds the geometry for laser test patterns and measures how much slower or faster a real
 * machine runs than the time estimate says. For test patterns, a stroke font gives glyph segments
 * in a unit cell, closed polylines become workspace items, and groups of items are centred on the
 * machine area. For calibration, the click handler runs its checks and confirmations on the UI
 * thread, then starts a background task. That task builds a G-code path that keeps the laser off,
 * gets a theoretical duration from the runtime estimate profile, and sends each line while waiting
 * for "ok". It then polls until the machine reports Idle and divides the measured time by the
 * theoretical time to get a clamped correction factor. Lines must go out one at a time, because
 * each one waits for its own terminal reply before the next is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    // Stroke-font glyphs in a unit cell, one (x1, y1, x2, y2) segment per stroke.
    private static IEnumerable<(double, double, double, double)> GetLaserTestStrokeCharSegments(char ch)
    {
        // Coordinates lie in a 0..1 cell with y growing downward: the serif of '1' sits near y
        // 0.05 at the top and '.' sits at y 0.9 near the bottom. Any character without a case
        // here, such as lowercase letters, 'B', 'J' or a space, falls to the default arm and is
        // drawn as a plain box.
        return ch switch
        {
            '0' => new[] { StrokeSegment(0.12, 0.05, 0.88, 0.05), StrokeSegment(0.88, 0.05, 0.88, 0.95), StrokeSegment(0.88, 0.95, 0.12, 0.95), StrokeSegment(0.12, 0.95, 0.12, 0.05) },
            '1' => new[] { StrokeSegment(0.5, 0.05, 0.5, 0.95), StrokeSegment(0.34, 0.22, 0.5, 0.05), StrokeSegment(0.34, 0.95, 0.66, 0.95) },
            '2' => new[] { StrokeSegment(0.12, 0.08, 0.88, 0.08), StrokeSegment(0.88, 0.08, 0.88, 0.48), StrokeSegment(0.88, 0.48, 0.12, 0.95), StrokeSegment(0.12, 0.95, 0.88, 0.95) },
            '3' => new[] { StrokeSegment(0.12, 0.08, 0.88, 0.08), StrokeSegment(0.88, 0.08, 0.88, 0.95), StrokeSegment(0.12, 0.5, 0.88, 0.5), StrokeSegment(0.12, 0.95, 0.88, 0.95) },
            '4' => new[] { StrokeSegment(0.14, 0.08, 0.14, 0.5), StrokeSegment(0.14, 0.5, 0.88, 0.5), StrokeSegment(0.88, 0.08, 0.88, 0.95) },
            '5' => new[] { StrokeSegment(0.88, 0.08, 0.12, 0.08), StrokeSegment(0.12, 0.08, 0.12, 0.5), StrokeSegment(0.12, 0.5, 0.88, 0.5), StrokeSegment(0.88, 0.5, 0.88, 0.95), StrokeSegment(0.88, 0.95, 0.12, 0.95) },
            '6' => new[] { StrokeSegment(0.88, 0.08, 0.12, 0.08), StrokeSegment(0.12, 0.08, 0.12, 0.95), StrokeSegment(0.12, 0.5, 0.88, 0.5), StrokeSegment(0.88, 0.5, 0.88, 0.95), StrokeSegment(0.88, 0.95, 0.12, 0.95) },
            '7' => new[] { StrokeSegment(0.12, 0.08, 0.88, 0.08), StrokeSegment(0.88, 0.08, 0.38, 0.95) },
            '8' => new[] { StrokeSegment(0.12, 0.05, 0.88, 0.05), StrokeSegment(0.88, 0.05, 0.88, 0.95), StrokeSegment(0.88, 0.95, 0.12, 0.95), StrokeSegment(0.12, 0.95, 0.12, 0.05), StrokeSegment(0.12, 0.5, 0.88, 0.5) },
            '9' => new[] { StrokeSegment(0.88, 0.95, 0.88, 0.05), StrokeSegment(0.88, 0.05, 0.12, 0.05), StrokeSegment(0.12, 0.05, 0.12, 0.5), StrokeSegment(0.12, 0.5, 0.88, 0.5), StrokeSegment(0.12, 0.95, 0.88, 0.95) },
            'A' => new[] { StrokeSegment(0.1, 0.95, 0.5, 0.05), StrokeSegment(0.5, 0.05, 0.9, 0.95), StrokeSegment(0.26, 0.55, 0.74, 0.55) },
            'C' => new[] { StrokeSegment(0.88, 0.1, 0.18, 0.1), StrokeSegment(0.18, 0.1, 0.18, 0.9), StrokeSegment(0.18, 0.9, 0.88, 0.9) },
            'D' => new[] { StrokeSegment(0.18, 0.08, 0.18, 0.92), StrokeSegment(0.18, 0.08, 0.72, 0.2), StrokeSegment(0.72, 0.2, 0.72, 0.8), StrokeSegment(0.72, 0.8, 0.18, 0.92) },
            'E' => new[] { StrokeSegment(0.84, 0.08, 0.16, 0.08), StrokeSegment(0.16, 0.08, 0.16, 0.92), StrokeSegment(0.16, 0.5, 0.74, 0.5), StrokeSegment(0.16, 0.92, 0.84, 0.92) },
            'F' => new[] { StrokeSegment(0.16, 0.08, 0.16, 0.92), StrokeSegment(0.16, 0.08, 0.86, 0.08), StrokeSegment(0.16, 0.5, 0.74, 0.5) },
            'G' => new[] { StrokeSegment(0.86, 0.12, 0.2, 0.12), StrokeSegment(0.2, 0.12, 0.2, 0.9), StrokeSegment(0.2, 0.9, 0.86, 0.9), StrokeSegment(0.86, 0.9, 0.86, 0.56), StrokeSegment(0.86, 0.56, 0.54, 0.56) },
            'H' => new[] { StrokeSegment(0.16, 0.08, 0.16, 0.92), StrokeSegment(0.84, 0.08, 0.84, 0.92), StrokeSegment(0.16, 0.5, 0.84, 0.5) },
            'I' => new[] { StrokeSegment(0.2, 0.08, 0.8, 0.08), StrokeSegment(0.5, 0.08, 0.5, 0.92), StrokeSegment(0.2, 0.92, 0.8, 0.92) },
            'K' => new[] { StrokeSegment(0.16, 0.08, 0.16, 0.92), StrokeSegment(0.84, 0.08, 0.16, 0.5), StrokeSegment(0.16, 0.5, 0.84, 0.92) },
            'L' => new[] { StrokeSegment(0.16, 0.08, 0.16, 0.92), StrokeSegment(0.16, 0.92, 0.84, 0.92) },
            'M' => new[] { StrokeSegment(0.14, 0.92, 0.14, 0.08), StrokeSegment(0.14, 0.08, 0.5, 0.52), StrokeSegment(0.5, 0.52, 0.86, 0.08), StrokeSegment(0.86, 0.08, 0.86, 0.92) },
            'N' => new[] { StrokeSegment(0.16, 0.92, 0.16, 0.08), StrokeSegment(0.16, 0.08, 0.84, 0.92), StrokeSegment(0.84, 0.92, 0.84, 0.08) },
            'O' => new[] { StrokeSegment(0.18, 0.08, 0.82, 0.08), StrokeSegment(0.82, 0.08, 0.82, 0.92), StrokeSegment(0.82, 0.92, 0.18, 0.92), StrokeSegment(0.18, 0.92, 0.18, 0.08) },
            'P' => new[] { StrokeSegment(0.16, 0.92, 0.16, 0.08), StrokeSegment(0.16, 0.08, 0.82, 0.08), StrokeSegment(0.82, 0.08, 0.82, 0.5), StrokeSegment(0.82, 0.5, 0.16, 0.5) },
            'Q' => new[] { StrokeSegment(0.18, 0.08, 0.82, 0.08), StrokeSegment(0.82, 0.08, 0.82, 0.92), StrokeSegment(0.82, 0.92, 0.18, 0.92), StrokeSegment(0.18, 0.92, 0.18, 0.08), StrokeSegment(0.58, 0.66, 0.9, 0.96) },
            'R' => new[] { StrokeSegment(0.16, 0.92, 0.16, 0.08), StrokeSegment(0.16, 0.08, 0.82, 0.08), StrokeSegment(0.82, 0.08, 0.82, 0.48), StrokeSegment(0.82, 0.48, 0.16, 0.48), StrokeSegment(0.16, 0.48, 0.86, 0.92) },
            'S' => new[] { StrokeSegment(0.84, 0.1, 0.18, 0.1), StrokeSegment(0.18, 0.1, 0.18, 0.5), StrokeSegment(0.18, 0.5, 0.84, 0.5), StrokeSegment(0.84, 0.5, 0.84, 0.9), StrokeSegment(0.84, 0.9, 0.18, 0.9) },
            'T' => new[] { StrokeSegment(0.1, 0.08, 0.9, 0.08), StrokeSegment(0.5, 0.08, 0.5, 0.92) },
            'U' => new[] { StrokeSegment(0.16, 0.08, 0.16, 0.78), StrokeSegment(0.16, 0.78, 0.34, 0.92), StrokeSegment(0.34, 0.92, 0.66, 0.92), StrokeSegment(0.66, 0.92, 0.84, 0.78), StrokeSegment(0.84, 0.78, 0.84, 0.08) },
            'V' => new[] { StrokeSegment(0.1, 0.08, 0.5, 0.92), StrokeSegment(0.5, 0.92, 0.9, 0.08) },
            'W' => new[] { StrokeSegment(0.1, 0.08, 0.28, 0.92), StrokeSegment(0.28, 0.92, 0.5, 0.5), StrokeSegment(0.5, 0.5, 0.72, 0.92), StrokeSegment(0.72, 0.92, 0.9, 0.08) },
            'X' => new[] { StrokeSegment(0.14, 0.08, 0.86, 0.92), StrokeSegment(0.86, 0.08, 0.14, 0.92) },
            'Y' => new[] { StrokeSegment(0.12, 0.08, 0.5, 0.5), StrokeSegment(0.88, 0.08, 0.5, 0.5), StrokeSegment(0.5, 0.5, 0.5, 0.92) },
            'Z' => new[] { StrokeSegment(0.12, 0.08, 0.88, 0.08), StrokeSegment(0.88, 0.08, 0.12, 0.92), StrokeSegment(0.12, 0.92, 0.88, 0.92) },
            '/' => new[] { StrokeSegment(0.82, 0.05, 0.18, 0.95) },
            '-' => new[] { StrokeSegment(0.18, 0.52, 0.82, 0.52) },
            '+' => new[] { StrokeSegment(0.5, 0.24, 0.5, 0.78), StrokeSegment(0.24, 0.51, 0.76, 0.51) },
            '.' => new[] { StrokeSegment(0.45, 0.9, 0.55, 0.9) },
            '%' => new[]
            {
                StrokeSegment(0.2, 0.18, 0.32, 0.18), StrokeSegment(0.32, 0.18, 0.32, 0.3), StrokeSegment(0.32, 0.3, 0.2, 0.3), StrokeSegment(0.2, 0.3, 0.2, 0.18),
                StrokeSegment(0.78, 0.7, 0.9, 0.7), StrokeSegment(0.9, 0.7, 0.9, 0.82), StrokeSegment(0.9, 0.82, 0.78, 0.82), StrokeSegment(0.78, 0.82, 0.78, 0.7),
                StrokeSegment(0.86, 0.16, 0.18, 0.88)
            },
            '(' => new[] { StrokeSegment(0.7, 0.08, 0.4, 0.24), StrokeSegment(0.4, 0.24, 0.4, 0.76), StrokeSegment(0.4, 0.76, 0.7, 0.92) },
            ')' => new[] { StrokeSegment(0.3, 0.08, 0.6, 0.24), StrokeSegment(0.6, 0.24, 0.6, 0.76), StrokeSegment(0.6, 0.76, 0.3, 0.92) },
            _ => new[] { StrokeSegment(0.18, 0.08, 0.82, 0.08), StrokeSegment(0.82, 0.08, 0.82, 0.92), StrokeSegment(0.82, 0.92, 0.18, 0.92), StrokeSegment(0.18, 0.92, 0.18, 0.08) }
        };
    }

    /// <summary>
    /// Only packs four numbers into a tuple, which keeps the glyph table above compact.
    /// </summary>
    private static (double, double, double, double) StrokeSegment(double x1, double y1, double x2, double y2) => (x1, y1, x2, y2);

    private MainWindow.WorkspaceItem CreateLaserTestClosedPolyline(
        IEnumerable<System.Windows.Point> points,
        string name,
        MainWindow.OperationKind operation,
        double? speedOverride,
        double? powerOverride)
    {
        // Materialising the points reads the input only once and gives a list that the closing
        // point can be appended to.
        var closedPoints = points.ToList();

        // The first point is appended only when the ends are not already within 0.001 of each
        // other by ArePointsNear, so a closed input does not get a duplicate end point. An empty
        // sequence stays empty.
        if (closedPoints.Count > 0 && !ArePointsNear(closedPoints[0], closedPoints[closedPoints.Count - 1], 0.001))
        {
            closedPoints.Add(closedPoints[0]);
        }

        var item = MainWindow.WorkspaceItem.CreateClosedPolylineFromAbsolutePoints(closedPoints);
        item.Name = name;
        item.Operation = operation;
        item.WorkSpeedOverride = speedOverride;
        item.PowerPercentOverride = powerOverride;
        // Every test polyline gets the same fixed stroke thickness, whatever operation or
        // overrides it carries.
        item.StrokeThickness = 0.45;

        return item;
    }

    /// <summary>
    /// Moves the whole group by one shared offset, so the items keep their positions relative to
    /// each other. An empty list or empty bounds leaves every item untouched.
    /// </summary>
    private void CenterLaserTestItemsOnMachine(IReadOnlyList<MainWindow.WorkspaceItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        var bounds = GetLaserTestItemsBounds(items);

        if (bounds.IsEmpty)
        {
            return;
        }

        // A missing config or machine section falls back to a 400 mm area, and the size never
        // drops below 1 mm.
        var width = Math.Max(1.0, _appConfig?.Machine?.WorkAreaWidthMm ?? 400.0);
        var height = Math.Max(1.0, _appConfig?.Machine?.WorkAreaHeightMm ?? 400.0);

        // Example: with a 400 mm width and a 100 mm wide group, targetX = (400 - 100) / 2 = 150. A
        // group 420 mm wide would give -10, which is raised to an 8 mm margin, so the group
        // overflows on the far side instead.
        var targetX = Math.Max(8.0, (width - bounds.Width) / 2.0);
        var targetY = Math.Max(8.0, (height - bounds.Height) / 2.0);

        // The offset moves the group's current top-left corner onto the target, so moving each
        // item by it keeps the layout intact.
        var offsetX = targetX - bounds.X;
        var offsetY = targetY - bounds.Y;

        foreach (var item in items)
        {
            item.X += offsetX;
            item.Y += offsetY;
        }
    }

    /// <summary>
    /// Takes the union of each item's X/Y/Width/Height box. With no items the infinite seeds stay
    /// in place and Rect.Empty is returned, which CenterLaserTestItemsOnMachine treats as nothing
    /// to move.
    /// </summary>
    private Rect GetLaserTestItemsBounds(IReadOnlyList<MainWindow.WorkspaceItem> items)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        foreach (var item in items)
        {
            minX = Math.Min(minX, item.X);
            minY = Math.Min(minY, item.Y);
            maxX = Math.Max(maxX, item.X + item.Width);
            maxY = Math.Max(maxY, item.Y + item.Height);
        }

        if (double.IsInfinity(minX) || double.IsInfinity(minY) || double.IsInfinity(maxX) || double.IsInfinity(maxY))
        {
            return Rect.Empty;
        }

        return new Rect(new System.Windows.Point(minX, minY), new System.Windows.Point(maxX, maxY));
    }

    /// <summary>
    /// Spreads values linearly from min at index 0 to max at index count - 1. Example: min 10, max
    /// 50, count 5, index 2 gives t = 0.5 and a result of 30. A count of 1 or less returns min and
    /// avoids dividing by zero. The index is not clamped, so an index past count - 1 gives a value
    /// beyond max.
    /// </summary>
    private static double InterpolateLaserTest(double min, double max, int count, int index)
    {
        if (count <= 1)
        {
            return min;
        }

        var t = (double)index / (count - 1);
        return min + (max - min) * t;
    }

    private async void MainJobCalibrateTimeButton_Click(object sender, RoutedEventArgs e)
    {
        // Both the time calibration feature and machine movement must be available, and both
        // prompts use the calibration feature name.
        if (!await EnsureFeatureAvailableAsync(
                Mitania.Licensing.ProductFeature.TimeCalibration,
                Loc.K("TimeCalibration.FeatureName")))
        {
            return;
        }

        if (!await EnsureFeatureAvailableAsync(
                Mitania.Licensing.ProductFeature.MachineMovement,
                Loc.K("TimeCalibration.FeatureName")))
        {
            return;
        }

        if (BlockLaserActionWhileAutomaticHoming(Loc.K("TimeCalibration.HomingOperation")))
        {
            return;
        }

        // A job that is already streaming owns the laser connection, so calibration is refused
        // rather than run alongside it.
        if (_mainLaserJobRunning)
        {
            LocalizedMessageBox.Show(
                Loc.K("TimeCalibration.BusyBody"),
                Loc.K("TimeCalibration.TitleShort"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var options = GatherMainLaserJobOptions();

        if (!IsLaserConnectionConfigured(options))
        {
            LocalizedMessageBox.Show(
                GetLaserConnectionValidationError(options),
                Loc.K("TimeCalibration.TitleShort"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Only an explicit Yes continues. Closing the dialog or answering No ends the handler
        // without touching the machine.
        if (LocalizedMessageBox.Show(
                Loc.K("TimeCalibration.WarningBody"),
                Loc.K("TimeCalibration.TitleFull"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The homing check runs again after the modal confirmation, because automatic homing may
        // have started while the dialog was open.
        if (BlockLaserActionWhileAutomaticHoming(Loc.K("TimeCalibration.HomingOperation")))
        {
            return;
        }

        if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync(Loc.K("TimeCalibration.GuideOperation")))
        {
            return;
        }

        // The console's serial use is released before the calibration session acquires the
        // connection below.
        ReleaseGrblConsoleSerialForLaserUse(Loc.K("TimeCalibration.ConsoleReleaseReason"));

        try
        {
            AppendMainLaserLog(Loc.F("TimeCalibration.LogStart", $"> Calibrazione tempo su {GetLaserConnectionDisplayName(options)}"));
            // The run is shown with an expected duration of 35 seconds.
            BeginMainLaserRun(TimeSpan.FromSeconds(35), Loc.K("TimeCalibration.RunLabel"), false, null);

            // The log callback goes through Dispatcher.BeginInvoke because the calibration calls
            // it from a thread-pool thread, and the UI log may only be touched on the dispatcher
            // thread.
            var result = await RunLaserTimeCalibrationAsync(
                options.Connection,
                options.MachineWidth,
                options.MachineHeight,
                options.TravelSpeed,
                options.WorkSpeed,
                message => Dispatcher.BeginInvoke(new Action(() => AppendMainLaserLog(message))));

            // The result is applied before the run is marked finished and the panel is refreshed,
            // so the refreshed panel shows the new factor.
            ApplyLaserTimeCalibrationResult(result);
            FinishMainLaserRun(Loc.K("TimeCalibration.Completed"));
            RefreshMainLaserJobPanel();

            LocalizedMessageBox.Show(
                FormatLaserTimeCalibrationResult(result),
                Loc.K("TimeCalibration.Completed"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, whether a GRBL rejection, a timeout, a homing failure or a connection
            // error, ends the run as failed and is shown to the user instead of propagating out of
            // the async void handler.
            FinishMainLaserRun(Loc.K("TimeCalibration.Failed"));
            AppendMainLaserLog(Loc.F("TimeCalibration.FailedLog", $"Calibrazione tempo fallita: {ex.Message}"));
            LocalizedMessageBox.Show(
                Loc.F("TimeCalibration.FailedBody", $"Calibrazione tempo non riuscita.\n{ex.Message}"),
                Loc.K("TimeCalibration.TitleShort"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task<MainWindow.LaserTimeCalibrationResult> RunLaserTimeCalibrationAsync(
        GrblConnectionConfiguration sourceConnection,
        double machineWidthMm,
        double machineHeightMm,
        double travelSpeedMmMin,
        double workSpeedMmMin,
        Action<string> log)
    {
        // The config values and the connection are read here on the calling thread, before
        // Task.Run, so the background work uses these captured values.
        var homeOnConnect = _appConfig.Machine.HomeOnConnect;
        var machineProfile = _appConfig.Machine.ProfileName;
        var connection = sourceConnection.Clone();

        return await Task.Run(async () =>
        {
            // A non-positive speed falls back to a default, and the result is then clamped.
            // Example: travel 0 becomes 3000, travel 20000 becomes 12000, and work 30 becomes 60.
            var travelSpeed = Math.Clamp(travelSpeedMmMin > 0 ? travelSpeedMmMin : 3000.0, 300.0, 12000.0);
            var workSpeed = Math.Clamp(workSpeedMmMin > 0 ? workSpeedMmMin : 600.0, 60.0, 6000.0);

            var gcode = BuildLaserTimeCalibrationGCode(travelSpeed, workSpeed);

            // The correction factor is set to 1.0 so the estimate is the raw one. Otherwise the
            // factor being measured would already be folded into the theoretical time it is
            // compared against.
            var jobOptions = new MainWindow.LaserJobOptions
            {
                Connection = connection,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                TravelSpeed = travelSpeed,
                WorkSpeed = workSpeed,
                EngraveWorkSpeed = workSpeed,
                TimeEstimateCorrectionFactor = 1.0
            };

            var profile = BuildMainLaserRuntimeEstimateProfile(jobOptions, gcode, MainWindow.LaserJobTimeEstimate.Empty);
            // The floor of 0.1 s keeps the later division away from zero.
            var theoreticalSeconds = Math.Max(0.1, profile.DetailedEstimate.RawTotalTime.TotalSeconds);

            // The lease is disposed when the task body exits, whether it returns normally or
            // throws.
            using var lease = await GrblConnectionSessionManager.AcquireAsync(connection, CancellationToken.None).ConfigureAwait(false);

            var port = lease.Connection;
            var stopwatch = new Stopwatch();

            log(lease.Reused
                ? Loc.F("TimeCalibration.SessionReused", $"Calibrazione tempo: sessione esistente riutilizzata {connection.DisplayName}.")
                : Loc.F("TimeCalibration.ConnectionOpened", $"Calibrazione tempo: collegamento aperto {connection.DisplayName}."));

            // The short pause and buffer discard drop stale bytes, so the first reply read belongs
            // to the first calibration line.
            Thread.Sleep(250);
            TryDiscardConnectionBuffers(port);

            // Homing runs before the stopwatch starts, so its duration is not counted in the
            // measured time. A failed homing aborts the calibration with the homing message.
            if (homeOnConnect)
            {
                var homing = await GrblAutoHomingService.EnsureHomedAsync(
                    port,
                    connection,
                    machineProfile,
                    true,
                    log,
                    CancellationToken.None).ConfigureAwait(false);

                if (!homing.Success)
                {
                    throw new InvalidOperationException(homing.Message);
                }

                TryDiscardConnectionBuffers(port);
            }

            // The measured time covers both sending every line and waiting for Idle.
            stopwatch.Start();

            // Each line blocks until GRBL answers "ok", and an error, an alarm or a missing reply
            // throws out of the task.
            foreach (var line in ParseGcodeLines(gcode))
            {
                WriteLineAndRequireOk(port, line, log);
            }

            // In GRBL, "ok" only means a line was accepted into the planner, so motion can still
            // be running after the last "ok". Waiting for Idle captures the real end of motion,
            // allowing up to 90 s.
            WaitForGrblIdle(port, log, TimeSpan.FromSeconds(90));
            stopwatch.Stop();

            var measuredSeconds = Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
            // Example: 25 s measured against 20 s theoretical gives a factor of 1.25. When the
            // theoretical time sits at the 0.1 s floor the factor is 1.0, and a ratio of 6 would
            // be clamped to 4.
            var factor = theoreticalSeconds > 0.1 ? measuredSeconds / theoreticalSeconds : 1.0;
            factor = Math.Clamp(factor, 0.25, 4.0);

            log(Loc.F(
                "TimeCalibration.LogResult",
                $"Calibrazione tempo: teorico {FormatMainLaserTime(TimeSpan.FromSeconds(theoreticalSeconds))}, reale {FormatMainLaserTime(TimeSpan.FromSeconds(measuredSeconds))}, fattore x{factor.ToString("0.###", CultureInfo.InvariantCulture)}."));

            // Network connections report a BaudRate of 0, matching the job options built above.
            return new MainWindow.LaserTimeCalibrationResult
            {
                TheoreticalSeconds = theoreticalSeconds,
                MeasuredSeconds = measuredSeconds,
                CorrectionFactor = factor,
                PortName = connection.DisplayName,
                BaudRate = connection.Kind == GrblConnectionKind.Serial ? connection.BaudRate : 0,
                CompletedUtc = DateTime.UtcNow
            };
        });
    }

    /// <summary>
    /// Every move is relative and each one is later undone, so the head ends where it started. The
    /// travel square is 20 mm, then come a 60x30 work rectangle, a 45 mm out-and-back in X and a 20
    /// mm out-and-back in Y. Because of this the final G0 X0 Y0 moves nothing.
    /// </summary>
    private static string BuildLaserTimeCalibrationGCode(double travelSpeedMmMin, double workSpeedMmMin)
    {
        var builder = new StringBuilder();

        builder.AppendLine("; Vectorforge time calibration - LASER OFF");
        // M5 here and S0 on every G1 keep laser power at zero for the whole timed path.
        builder.AppendLine("M5");
        builder.AppendLine("G21");
        // Relative mode lets the pattern run from wherever the head currently sits, without
        // needing absolute coordinates.
        builder.AppendLine("G91");
        builder.AppendLine($"G0 F{Fmt(travelSpeedMmMin)}");
        builder.AppendLine("G0 X20 Y0");
        builder.AppendLine("G0 X0 Y20");
        builder.AppendLine("G0 X-20 Y0");
        builder.AppendLine("G0 X0 Y-20");
        // The feed is set once on its own G1 line and stays modal for all the work moves that
        // follow.
        builder.AppendLine($"G1 F{Fmt(workSpeedMmMin)}");
        builder.AppendLine("G1 X60 Y0 S0");
        builder.AppendLine("G1 X0 Y30 S0");
        builder.AppendLine("G1 X-60 Y0 S0");
        builder.AppendLine("G1 X0 Y-30 S0");
        builder.AppendLine("G1 X45 Y0 S0");
        builder.AppendLine("G1 X-45 Y0 S0");
        builder.AppendLine("G1 X0 Y20 S0");
        builder.AppendLine("G1 X0 Y-20 S0");
        builder.AppendLine($"G0 F{Fmt(travelSpeedMmMin)}");
        builder.AppendLine("G0 X0 Y0");
        // Absolute mode is restored so that jobs sent after calibration are not read as relative.
        builder.AppendLine("G90");
        builder.AppendLine("M5");

        return builder.ToString();
    }

    /// <summary>
    /// The response is logged with its line breaks flattened. An error or alarm reply becomes an
    /// IOException. Anything else without an "ok" line, including an empty reply after the 4 s
    /// wait, becomes a TimeoutException.
    /// </summary>
    private static void WriteLineAndRequireOk(IGrblConnection port, string line, Action<string> log)
    {
        port.Write(line + "\n");
        log("> " + line);

        var response = WaitForGrblTerminalResponse(port, TimeSpan.FromSeconds(4));

        if (!string.IsNullOrWhiteSpace(response))
        {
            log("< " + response.Replace("\r", " ").Replace("\n", " ").Trim());
        }

        if (IsTimeCalibrationFatalTerminalGrblResponse(response))
        {
            throw new IOException(Loc.F("TimeCalibration.GrblRejected", $"GRBL ha rifiutato la riga di calibrazione: {response}"));
        }

        if (!IsTimeCalibrationOkTerminalGrblResponse(response))
        {
            throw new TimeoutException(Loc.K("TimeCalibration.NoOkResponse"));
        }
    }

    /// <summary>
    /// Chunks are added to one buffer because a reply can arrive split across several reads. The
    /// method returns as soon as the buffer holds an ok or fatal line, and on the deadline it
    /// returns whatever was gathered, which may be empty.
    /// </summary>
    private static string WaitForGrblTerminalResponse(IGrblConnection port, TimeSpan timeout)
    {
        var buffer = new StringBuilder();
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (port.BytesToRead > 0)
                {
                    buffer.Append(port.ReadExisting());

                    var text = buffer.ToString();

                    if (IsTimeCalibrationTerminalGrblResponse(text))
                    {
                        return text.Trim();
                    }
                }
            }
            catch
            {
            }

            Thread.Sleep(5);
        }

        return buffer.ToString().Trim();
    }

    /// <summary>
    /// Each pass sends a status query, waits 180 ms, reads, and then sleeps 70 ms, so it polls
    /// about every quarter second, roughly 360 times in 90 s. All replies are kept so the timeout
    /// message can quote them.
    /// </summary>
    private static void WaitForGrblIdle(IGrblConnection port, Action<string> log, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        var responses = new StringBuilder();

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Realtime status report query ('?').
                port.WriteRealtime(63);
                Thread.Sleep(180);

                var text = port.ReadExisting();

                if (!string.IsNullOrWhiteSpace(text))
                {
                    responses.Append(text);

                    // Each poll's chunk is checked on its own. The Idle state ends the wait, while
                    // an alarm state or a fatal reply throws an IOException, which escapes because
                    // only TimeoutException is caught here.
                    if (text.Contains("<Idle", StringComparison.OrdinalIgnoreCase))
                    {
                        log(Loc.K("TimeCalibration.IdleComplete"));
                        return;
                    }

                    if (text.Contains("<Alarm", StringComparison.OrdinalIgnoreCase)
                        || IsTimeCalibrationFatalTerminalGrblResponse(text))
                    {
                        throw new IOException(Loc.F("TimeCalibration.GrblAlarm", $"GRBL ha segnalato errore/allarme durante attesa Idle: {text.Trim()}"));
                    }
                }
            }
            catch (TimeoutException)
            {
            }

            Thread.Sleep(70);
        }

        // The text of this exception carries everything that was read during the wait.
        throw new TimeoutException(Loc.F("TimeCalibration.IdleTimeout", $"La macchina non è tornata Idle entro il tempo previsto. Ultima risposta: {responses.ToString().Trim()}"));
    }

    /// <summary>
    /// The input and output discards are tried separately, so a failure on one still lets the other
    /// run. Both failures are ignored.
    /// </summary>
    private static void TryDiscardConnectionBuffers(IGrblConnection connection)
    {
        try
        {
            connection.DiscardInBuffer();
        }
        catch
        {
        }

        try
        {
            connection.DiscardOutBuffer();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A reply is terminal once it holds either an "ok" line or a fatal line.
    /// WaitForGrblTerminalResponse uses this test to decide when to stop reading.
    /// </summary>
    private static bool IsTimeCalibrationTerminalGrblResponse(string text)
    {
        return IsTimeCalibrationOkTerminalGrblResponse(text) || IsTimeCalibrationFatalTerminalGrblResponse(text);
    }

    /// <summary>
    /// Only a line that is exactly "ok" after trimming counts, in any letter case. Text that merely
    /// contains "ok" inside a longer line does not match, and null or blank input returns false.
    /// </summary>
    private static bool IsTimeCalibrationOkTerminalGrblResponse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var line in SplitTimeCalibrationGrblLines(text))
        {
            if (string.Equals(line.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
